/*
 * Supplies three symmetric algorithm providers and their transforms: a 64-bit-block cipher built
 * on Rc2Cipher, an RC4 stream cipher, and a 128-to-256-bit-block cipher built on RijndaelCipher.
 * Each algorithm class sets its legal and default sizes, fills keys and IVs from
 * CryptoHelper2.GenerateRandomBytes, and passes key, IV, mode and padding to its encryptor or
 * decryptor. Each transform overrides EncryptBlock or DecryptBlock to change the inherited
 * workingBlock in place. The SecurityProviderBase flags widen the allowed key sizes and decide
 * whether RC4 transforms can be created at all.
 */
namespace PdfSigning {
    using System.Security.Cryptography;

	/// <summary>
	/// Summary description for RC2.
	/// </summary>
	internal class Cipher64Algorithm : ExtendedSymmetricAlgorithm {

		public Cipher64Algorithm() {
			// Keys run from 112 to 128 bits in 8-bit steps, or from 8 bits when
			// AllowWeakKeyLengths is set.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(SecurityProviderBase.AllowWeakKeyLengths ? 8 : 112, 128, 8) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			// The default key size follows the same flag: 64 bits when it is set, otherwise 128
			// bits, which lies inside the legal range set above.
			KeySizeValue = SecurityProviderBase.AllowWeakKeyLengths ? 64 : 128;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey() {
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
		}
     
		public override void GenerateIV() {
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			return new Cipher64Decryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			return new Cipher64Encryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
		}

	}

	// RC2Transform
	internal class Cipher64Decryptor : DecryptionTransform {

		private int[] keySchedule;

		internal Cipher64Decryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			keySchedule = Rc2Cipher.ExpandKey(key);
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock() {
			// CFB and OFB only run the block cipher forward to make a keystream, so decryption in
			// those modes calls EncryptInPlace as well.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
				Rc2Cipher.EncryptInPlace(workingBlock, keySchedule);
			}
			else {
				Rc2Cipher.DecryptInPlace(workingBlock, keySchedule);
			}
		}
	}

	// RC2Transform
	internal class Cipher64Encryptor : EncryptionTransform {

		private int[] keySchedule;

		internal Cipher64Encryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, cipherMode, padding, feedbackSize) {
			keySchedule = Rc2Cipher.ExpandKey(key);
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
    	}

		protected override void EncryptBlock() {
			Rc2Cipher.EncryptInPlace(workingBlock, keySchedule);
		}
	}

	// RC4
	internal class Rc4Algorithm : ExtendedSymmetricAlgorithm {
		
		public Rc4Algorithm() {
			// The legal block sizes run from 8 to 2048 bits, but the default block size is 64
			// bits, so GenerateIV yields 8 random bytes.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(SecurityProviderBase.AllowWeakKeyLengths ? 8 : 112, 2048, 8) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(8, 2048, 8) };
			
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
			KeySizeValue = 128;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey() {
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
       	}

		public override void GenerateIV() {
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			// Both factory methods throw a CryptographicException unless AllowWeakAlgorithms is
			// set, so no RC4 transform exists without that flag.
			if (SecurityProviderBase.AllowWeakAlgorithms) {
				return new Rc4Decryptor(key, iv, ModeValue, PaddingValue);
			} else {
				throw new System.Security.Cryptography.CryptographicException("RC4 is deprecated.");
			}
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			if (SecurityProviderBase.AllowWeakAlgorithms) {
				return new Rc4Encryptor(key, iv, ModeValue, PaddingValue);
			} else {
				throw new System.Security.Cryptography.CryptographicException("RC4 is deprecated.");
			}
		}

	}
	
	// RC4Transform
	internal class Rc4Encryptor : EncryptionTransform {

		/// <summary>
		/// The generator keeps its permutation and indices across EncryptBlock calls, so each block
		/// consumes the next keystream bytes rather than restarting the stream.
		/// </summary>
		private Rc4KeystreamGenerator keystream = new Rc4KeystreamGenerator();

		internal Rc4Encryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding) : base(iv, 8, 8, cipherMode, padding, 8) {
			keystream.SetKey(key);
			singleShot = true;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void EncryptBlock() {
			Rc4Helper.XorWithKeystream(workingBlock, keystream);
		}
	}

	// RC4Transform
	internal class Rc4Decryptor : DecryptionTransform {

		private Rc4KeystreamGenerator keystream = new Rc4KeystreamGenerator();

		internal Rc4Decryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding) : base(iv, 8, 8, cipherMode, padding, 8) {
			keystream.SetKey(key);
			singleShot = true;
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock() {
			Rc4Helper.ApplyKeystream(workingBlock, keystream);
		}
	} 

	// RC4
	internal class Rc4Helper : Rc4Algorithm {

		/// <summary>
		/// Fills a scratch buffer of data.Length keystream bytes, then XORs it into data. For
		/// example, 0x41 XOR keystream byte 0x0F gives 0x4E. Applying the same keystream bytes
		/// again gives back 0x41.
		/// </summary>
		internal static void XorWithKeystream (byte[] data, Rc4KeystreamGenerator generator) {

			byte[] c = new byte[data.Length];
			generator.GetBytes(c);

			for (int j = 0; j < data.Length; j++) {
				data[j] ^= c[j];
          	}
     	}
   
		/// <summary>
		/// Decryption is the same XOR as encryption, so this only delegates.
		/// </summary>
		internal static void ApplyKeystream (byte[] data, Rc4KeystreamGenerator generator) {
			// XOR
			XorWithKeystream(data, generator);
		}

	} // class RC4


	/// <summary>
	/// Implements the RC4 key schedule and output generator behind the RandomNumberGenerator
	/// interface. Its output is fully determined by the key and by how many bytes have been drawn
	/// so far.
	/// </summary>
	internal class Rc4KeystreamGenerator : RandomNumberGenerator {

		/// <summary>
		/// state holds the 256-entry permutation, and indices holds the two stream positions
		/// between GetBytes calls.
		/// </summary>
		private int[] state = new int[256];
		private int[] indices = new int[2];

		public Rc4KeystreamGenerator() {
			indices[0] = indices[1] = 0;
		}

		public void SetKey (byte[] key) {

			// The positions are reset even when the key is rejected below.
			indices[0] = indices[1] = 0;

			// A null or empty key leaves state exactly as it was before the call.
			if (key == null || key.Length == 0 ) {
				return;
			}

			// initialize state
			int i, j;
			for (i = 0; i < 256; i++) {
				state[i] = i;
			}
      
			j = 0;
			int k = 0;
			for (i = 0; i < 256; i++) {
				// The key bytes are reused cyclically. With a 5-byte key, i = 7 reads key[2]. Each
				// step swaps state[i] with state[j], so state stays a permutation of 0 to 255.
				j = (j + state[i] + key[i % key.Length]) & 255;
				k = state[i];
				state[i] = state[j];
				state[j] = k;
			}
		}

		/// <summary>
		/// Returns the live array, not a copy. Any change a caller makes to it alters later
		/// keystream output.
		/// </summary>
		public int[] GetState() {
			return state;
		}

		/// <summary>
		/// GetBytes and GetNonZeroBytes produce the same keystream, and no byte value is filtered
		/// out.
		/// </summary>
		public override void GetBytes(byte[] data) {
			GetNonZeroBytes(data);
		}

		public override void GetNonZeroBytes(byte[] data) {
			if (data == null || data.Length == 0 ) {
				return;
			}

			// generate pseudo random byte stream
			int x = indices[0];
			int y = indices[1];
			int z = 0;

			// Each output byte advances x by one, moves y by state[x], swaps those two entries,
			// and emits the entry at (state[x] + state[y]) mod 256.
			for (int i = 0; i < data.Length; i++) {
				x = (x + 1) & 255;
				y = (y + state[x]) & 255;

				z = state[x];
				state[x] = state[y];
				state[y] = z;
         
				data[i] = (byte) (state[(state[x] + state[y]) & 255] & 255);
			}

			// Saving x and y lets the stream continue where it stopped. Drawing 8 bytes and then 8
			// more gives the same 16 bytes as a single 16-byte draw.
			indices[0] = x;
			indices[1] = y;
		}
	}

	/// <summary>
	/// Summary description for Rijndael.
	/// </summary>
	internal class Block128Algorithm : ExtendedSymmetricAlgorithm {
		public Block128Algorithm() {
			// The legal key and block sizes are 128, 192 and 256 bits. The defaults are a 256-bit
			// key and a 128-bit block in CBC mode with no padding.
			LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
			
			BlockSizeValue = 128;
			FeedbackSizeValue = 128;
			KeySizeValue = 256;
			ModeValue = CipherMode.CBC;
			PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey() {
			SetKey(CryptoHelper2.GenerateRandomBytes(KeySizeValue / 8));
		}

		public override void GenerateIV() {
			SetIV(CryptoHelper2.GenerateRandomBytes(BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
			// The block size is passed in bytes, so the default of 128 bits becomes 16.
			return new RoundKeyDecryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
		}

		public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
			return new RoundKeyEncryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
		}
	}

	// RijndaelTransform
	internal class RoundKeyDecryptor : DecryptionTransform {

		/// <summary>
		/// rounds is overwritten by the value ExpandRoundKeys returns, and blockSize is overwritten
		/// by blockBytes. The initial values are only used if those assignments never run.
		/// </summary>
		private uint[] roundKeys = new uint[120];
		private int blockSize = 16;
		private int rounds = 10;

		internal RoundKeyDecryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, cipherMode, padding, feedbackSize) {
			blockSize = blockBytes;

			// In CFB and OFB this keeps the schedule written to the third argument, the same one
			// the encryptor uses with EncryptWithRoundKeys. Other modes keep the fourth-argument
			// schedule for DecryptWithRoundKeys. The schedule that is not needed goes into a
			// throwaway array.
			if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
				rounds = RijndaelCipher.ExpandRoundKeys(key, blockBytes, roundKeys, new uint[120]);
			}
			else {
				rounds = RijndaelCipher.ExpandRoundKeys(key, blockBytes, new uint[120], roundKeys);
			}
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
		}

		protected override void DecryptBlock() {
			if (mode == CipherMode.CFB || mode == CipherMode.OFB) {
				RijndaelCipher.EncryptWithRoundKeys(workingBlock, roundKeys, rounds, blockSize);
			}
			else {
				RijndaelCipher.DecryptWithRoundKeys(workingBlock, roundKeys, rounds, blockSize);
			}
		}
	}

	// RijndaelTransform
	internal class RoundKeyEncryptor : EncryptionTransform {

		private uint[] roundKeys = new uint[120];
		private int blockSize = 16;
		private int rounds = 10;

		internal RoundKeyEncryptor(byte[] key, byte[] iv, CipherMode cipherMode, PaddingMode padding, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, cipherMode, padding, feedbackSize) {
			blockSize = blockBytes;
			rounds = RijndaelCipher.ExpandRoundKeys(key, blockBytes, roundKeys, new uint[120]);
			canReuseTransform = true;
			canTransformMultipleBlocks = true;
    	}

		protected override void EncryptBlock() {
			RijndaelCipher.EncryptWithRoundKeys(workingBlock, roundKeys, rounds, blockSize);
		}
	}
}
