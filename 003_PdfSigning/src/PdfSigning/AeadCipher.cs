/*
 * Encrypts and decrypts data with a sector-tweaked block scheme, either in place per sector or as
 * an ICryptoTransform. The key is split into a data half and a tweak half. Each sector number is
 * encrypted with the tweak half to give a 16-byte tweak, and every block is XORed with that tweak
 * before and after the data-key block operation. The tweak is doubled after each block, and a new
 * sector starts every SectorSize bytes. A trailing partial block is handled by ciphertext
 * stealing, so output length equals input length. Sector position and tweak persist between calls,
 * so successive TransformBlock calls continue one running stream.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
    internal class AeadCipher : ICryptoTransform, IDisposable
    {
        private const int BlockLength = 16;
        private uint[] tweakKeys;
        private byte[] tweak;
        /// <summary>
        /// Sector whose tweak is current; it is incremented automatically once a sector's worth of
        /// blocks has been processed.
        /// </summary>
        private long sectorNumber;
        /// <summary>
        /// Blocks processed under the current tweak; ComputeTweak resets it to 0.
        /// </summary>
        private int sectorBlock;
        private bool encrypting, disposed;
        private uint[] encryptKeys = new uint[64], decryptKeys = new uint[64];
        /// <summary>
        /// Overwritten by the round count the data-key expansion returns; the tweak key is
        /// encrypted with the same count.
        /// </summary>
        private int rounds = 10;
        protected byte[] buffer;
        /// <summary>
        /// Bytes per sector; the tweak moves to the next sector after SectorSize / 16 blocks, e.g.
        /// 512 gives 32 blocks.
        /// </summary>
        public int SectorSize = 512;

        internal AeadCipher(byte[] key)
        {
            // The first half of the key drives the data blocks and the second half the tweak, e.g.
            // a 32-byte key gives two 16-byte halves.
            int halfLength = key.Length / 2;
            tweakKeys = new uint[64];
            // The tweak key's decryption schedule is not kept because the tweak is only ever
            // encrypted.
            uint[] tweakDecryptKeys = new uint[64];

            buffer = new byte[BlockLength];
            rounds = AesCipher.ExpandKey(key, 0, halfLength, encryptKeys, decryptKeys);
            AesCipher.ExpandKey(key, halfLength, halfLength, tweakKeys, tweakDecryptKeys);
        }

        /// <summary>
        /// Sets the direction; the one-argument constructor leaves encrypting false, meaning
        /// decryption, until EncryptSector or DecryptSector sets it.
        /// </summary>
        internal AeadCipher(byte[] key, bool encrypt) : this(key)
        { encrypting = encrypt; }

        public bool IsReusable()
        { return true; }

        public bool SupportsMultipleBlocks()
        { return true; }

        public int GetInputBlockSize()
        { return BlockLength; }

        public int GetOutputBlockSize()
        { return BlockLength; }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount,
            byte[] outputBuffer, int outputOffset)
        {
            // Only whole blocks are consumed: 40 input bytes process 32 and return 32, leaving the
            // rest for the next call or TransformFinalBlock.
            inputCount = (inputCount / BlockLength) * BlockLength;
            Transform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset, false);
            return inputCount;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // Output has the input's length; a tail of one full block plus 1–15 bytes is handled
            // by stealing, while 1–15 bytes alone throw.
            byte[] result = new byte[inputCount];
            Transform(inputBuffer, inputOffset, inputCount, result, 0, true);
            return result;
        }

        public void EncryptSector(byte[] data, long sector)
        { encrypting = true; SetSectorNumber(sector); Transform(data, 0, data.Length, data, 0, true); }

        public void DecryptSector(byte[] data, long sector)
        { encrypting = false; SetSectorNumber(sector); Transform(data, 0, data.Length, data, 0, true); }

        public void SetSectorNumber(long sector)
        { sectorNumber = sector; tweak = new byte[BlockLength]; ComputeTweak(); }

        public void SetSectorSize(int size) { SectorSize = size; }

        private void ComputeTweak()
        {
            // Starts a sector: the sector number is written into the tweak buffer and encrypted
            // with the tweak key.
            sectorBlock = 0;
            StringUtil.WriteInt64(sectorNumber, tweak, 0, BlockLength);
            AesCipher.EncryptBlock(tweak, tweakKeys, rounds);
        }

        private void MultiplyTweak()
        {
            // Doubles the 128-bit tweak with byte 0 least significant. Each byte shifts left one
            // bit and takes the carry from the byte before it. A bit shifted out of byte 15 is
            // folded back as 135 into byte 0. For example, tweak[15] = 0x80 with the rest zero
            // becomes all zeros except tweak[0] = 135.
            byte carry = 0, nextCarry = 0;
            for (int i = 0; i < BlockLength; i++)
            {
                nextCarry = (byte)((tweak[i] >> 7) & 1);
                tweak[i] = (byte)(((tweak[i] << 1) + carry) & 0xFF);
                carry = nextCarry;
            }
            if (nextCarry != 0)
            {
                tweak[0] ^= 135;
            }
        }

        private void ProcessBuffer()
        {
            if (encrypting)
            { AesCipher.EncryptBlock(buffer, encryptKeys, rounds); }
            else
            { AesCipher.DecryptBlock(buffer, decryptKeys, rounds); }
        }

        private void Transform(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, bool final)
        {
            // Input must be empty or at least one block; a non-final call also needs a whole
            // number of blocks.
            if (count == 0) return;
            if (count < BlockLength) throw new CryptographicException("Invalid Input.");

            int blockCount = count / BlockLength;
            int remainder = count % BlockLength;
            if (!final && remainder > 0) throw new CryptographicException("Invalid Input.");

            // With a remainder, the last full block is held back for stealing. For example, 40
            // bytes give blockCount 2 and remainder 8, so the loop handles bytes 0–15 and the
            // stealing step handles bytes 16–39.
            int fullBlocks = (remainder == 0) ? blockCount : (blockCount - 1);
            // With no sector set yet, the tweak starts from the current sectorNumber, which is 0
            // unless set.
            if (tweak == null)
            { tweak = new byte[BlockLength]; ComputeTweak(); }
            int block = 0;
            for (int remaining = count; (block < fullBlocks && remaining > 0); remaining -= BlockLength, block++)
            {
                Array.Copy(input, inputOffset, buffer, 0, BlockLength); inputOffset += BlockLength;
                // Because ComputeTweak resets sectorBlock, this fires when sectorBlock reaches
                // SectorSize / 16, e.g. before the 33rd block of a 512-byte sector, switching to
                // the next sector's tweak.
                if ((sectorBlock % (SectorSize / BlockLength) == 0) && (sectorBlock != 0))
                { sectorNumber++; ComputeTweak(); }
                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }
                ProcessBuffer();
                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }
                MultiplyTweak();
                sectorBlock++;

                Array.Copy(buffer, 0, output, outputOffset, BlockLength); outputOffset += BlockLength;
            }

            // Repeats the boundary check so a stolen tail starting at a sector boundary, or the
            // next call, uses the next sector's tweak.
            if ((sectorBlock % (SectorSize / BlockLength) == 0) && (sectorBlock != 0))
            { sectorNumber++; ComputeTweak(); }
            if (remainder > 0)
            {
                byte[] savedTweak = new byte[BlockLength];
                // Decryption swaps the order of the last two tweaks: the full block is decrypted
                // with the doubled tweak and the combined block with the current one, saved here.
                if (!encrypting)
                {
                    Array.Copy(tweak, 0, savedTweak, 0, BlockLength);
                    MultiplyTweak();
                }
                Array.Copy(input, inputOffset, buffer, 0, BlockLength); inputOffset += BlockLength;

                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }
                ProcessBuffer();
                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }
                // Encryption uses the current tweak for the full block and the doubled one for the
                // combined block.
                if (encrypting) MultiplyTweak();

                // The first remainder bytes of the processed full block become the short final
                // output. The partial input then overwrites the start of buffer, and the processed
                // block's remaining tail bytes fill out the combined block.
                byte[] stolenBytes = new byte[remainder];
                Array.Copy(buffer, 0, stolenBytes, 0, remainder);

                Array.Copy(input, inputOffset, buffer, 0, remainder);
                if (!encrypting)
                { Array.Copy(savedTweak, 0, tweak, 0, BlockLength); }
                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }
                ProcessBuffer();
                for (int i = 0; i < BlockLength; i++) { buffer[i] ^= tweak[i]; }

                // The combined block takes the full-block position and the stolen bytes follow it,
                // so the output is exactly as long as the input.
                Array.Copy(buffer, 0, output, outputOffset, BlockLength); outputOffset += BlockLength;
                Array.Copy(stolenBytes, 0, output, outputOffset, remainder);
            }
        }

        public virtual bool CanReuseTransform
        { get { return (IsReusable()); } }

        public virtual bool CanTransformMultipleBlocks
        { get { return (SupportsMultipleBlocks()); } }

        public virtual int InputBlockSize
        { get { return (GetInputBlockSize()); } }

        public virtual int OutputBlockSize
        { get { return (GetOutputBlockSize()); } }

        protected virtual void DisposeCore(bool disposing)
        { if (disposed) return; disposed = true; }

        ~AeadCipher()
        { DisposeCore(false); }

        public void Dispose()
        { DisposeCore(true); }
    }
}
