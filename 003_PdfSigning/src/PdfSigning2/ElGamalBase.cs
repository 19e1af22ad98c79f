/*
 * Implements ElGamal public-key encryption over the engine's BigNumber type behind the
 * AsymmetricAlgorithm surface. ElGamalBase is a name-based factory and abstract contract;
 * ElGamalCipher keeps the prime p, generator g, public value y and private value x as shared state
 * read by import, export, key generation and both cipher directions. Keys come either from
 * ImportElGamalParameters or from GenerateKeys when an export finds no generator, and both cipher
 * methods throw until one of these has run. Encryption pads the message into a 0x00 0x02 block and
 * returns the pair (g^k, m*y^k) mod p; decryption reverses both steps.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal abstract class ElGamalBase : AsymmetricAlgorithm {
        public override void FromXmlString(string xml) {}
        public override string ToXmlString(bool includePrivateParameters) { return ""; }
        public static AsymmetricAlgorithm CreateDefault() {
            return CreateByName("ElGamal");
        }
        /// <summary>
        /// Matching is exact and case-sensitive; only "ElGamal" yields an instance, and any other
        /// name throws.
        /// </summary>
        public static AsymmetricAlgorithm CreateByName(string algname) {
            if(algname.Equals("ElGamal")) return new ElGamalCipher();
            else throw new CryptographicException("ElGamal implementation "+algname+" is not supported.");
        }
        public abstract byte[] DecryptData(byte[][] rgb);
        public abstract byte[][] EncryptData(byte[] rgb);
        public abstract ElGamalParameters ExportElGamalParameters(bool includePrivateParameters);
        public abstract void ImportElGamalParameters(ElGamalParameters parameters);
        protected ElGamalBase() {}
    }

    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class ElGamalCipher : ElGamalBase {
        private BigNumber prime;
        private BigNumber generator;
        private BigNumber publicValue;
        private BigNumber privateValue;

        public ElGamalCipher() {
            // Key sizes from 512 to 4096 bits in steps of 64 are accepted; 1024 is the size
            // GenerateKeys uses when nothing else has set one.
            LegalKeySizesValue = new KeySizes[]{ new KeySizes(512, 4096, 64)};
            KeySizeValue = 1024;
        }
        public override byte[] DecryptData(byte[][] rgb) { return DecryptPayload(rgb); }
        public override byte[][] EncryptData(byte[] rgb) { return EncryptPayload(rgb); }
        public override ElGamalParameters ExportElGamalParameters(bool includePrivateParameters) {
            // With no key loaded, export generates one on the spot through GenerateKeys(true), so
            // the exponent t there is built from KeySizeValue-1.
            if(generator == null) GenerateKeys(true);
            ElGamalParameters ret = new ElGamalParameters();
            ret.Prime = CryptoHelpers.ExportBigNumberTrimmed(prime);
            ret.Generator = CryptoHelpers.ExportBigNumberTrimmed(generator);
            ret.PublicValue = CryptoHelpers.ExportBigNumberTrimmed(publicValue);
            if(includePrivateParameters) ret.PrivateValue = CryptoHelpers.ExportBigNumberTrimmed(privateValue);
            return ret;
        }
        /// <summary>
        /// Internal Member. Part of the core cryptographic engine.
        /// </summary>
        public ElGamalParameters ExportParametersOrGenerate(bool includePrivateParameters, bool onlyPublicKey) {
            // With onlyPublicKey false and no key, keys are generated with the smaller size from
            // GetExponentSize; with onlyPublicKey true the call falls through to
            // ExportElGamalParameters, which generates through GenerateKeys(true) instead.
            if(generator == null && !onlyPublicKey) GenerateKeys(false);
            return ExportElGamalParameters(includePrivateParameters);
        }
        public override void ImportElGamalParameters(ElGamalParameters parameters) {
            BigNumber parsedPrime = null;
            // The prime is parsed as a positive big-endian number; one whose low 32 bits (LowInt32)
            // are zero is rejected, together with a missing generator or public value.
            if(parameters.Prime == null || ((parsedPrime = new BigNumber(1, parameters.Prime)).LowInt32() == 0)
                || parameters.Generator == null || parameters.PublicValue == null)
                throw new CryptographicException("Specified ElGamal parameters are invalid.");
            // KeySizeValue follows the imported prime, so the random k values drawn later in
            // EncryptPayload are sized from it rather than from the default 1024.
            KeySizeValue = parsedPrime.SizeInBits();
            prime = parsedPrime;
            generator = new BigNumber(1, parameters.Generator);
            if(parameters.PublicValue != null) publicValue = new BigNumber(1, parameters.PublicValue);
            // The private value is optional; without it the instance can still encrypt, but
            // DecryptPayload throws.
            if(parameters.PrivateValue != null) privateValue = new BigNumber(1, parameters.PrivateValue);
        }
        public override string KeyExchangeAlgorithm { get { return null; } }
        public override string SignatureAlgorithm { get { return "http://www.w3.org/2000/09/xmldsig#elgamal"; } }
        ~ElGamalCipher() {
            Dispose(false);
        }
        protected override void Dispose(bool disposing) {}
        /// <summary>
        /// Expects rgb as the pair produced by EncryptPayload: rgb[0] = c1 and rgb[1] = c2, each
        /// parsed as a positive number.
        /// </summary>
        private byte[] DecryptPayload(byte[][] rgb) {
            if(rgb == null) throw new ArgumentNullException("rgb");
            if(rgb.Length != 2) throw new CryptographicException("Invlid ElGamal data.");
            if(generator == null) throw new CryptographicException("ElGamal parameters not set.");
            if(privateValue == null) throw new CryptographicException("Cannot decrypt without a private key.");

            int keylen = (prime.SizeInBits() + 7)/8;
            BigNumber c1 = new BigNumber(1, rgb[0]);
            BigNumber c2 = new BigNumber(1, rgb[1]);
            // For prime p, raising c1 to p-1-x equals c1^-x mod p, so multiplying by c2 and
            // reducing recovers the padded message m = c2 / c1^x.
            byte[] ret = c1.PowMod(prime.Minus(BigNumber.OneNumber).Minus(privateValue), prime).Times(c2).Reduce(prime).ToUnsignedBytes();
            if(ret.Length > keylen) throw new CryptographicException("Invalid cipher text length.");
            // The first byte is treated as the padding type, and the search for the zero delimiter
            // starts after it.
            if(ret[0] > 2) throw new CryptographicException("Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.");
            int i=1;
            while(i < ret.Length && ret[i] != 0) i++;
            // At least eight padding bytes are required, matching EncryptPayload's limit of
            // keylen-11 message bytes; for a 127-byte result starting with the 2 marker and a
            // delimiter at i = 106, data gets 127 - 106 - 1 = 20 bytes.
            if(i < 9) throw new CryptographicException("Inadequate amount of padding in encrypted message.");
            if(i == ret.Length) throw new CryptographicException("No delimiter between padding and encrypted data found.");
            byte[] data = new byte[ret.Length - i - 1];
            Array.Copy(ret, i+1, data, 0, data.Length);
            return data;
        }
        /// <summary>
        /// Internal Member. Part of the core cryptographic engine.
        /// </summary>
        public byte[][] EncryptPayload(byte[] rgb) {
            if(rgb == null) throw new ArgumentNullException("rgb");
            if(generator == null) throw new CryptographicException("ElGamal parameters not set.");
            int keylen = (prime.SizeInBits() + 7)/8;
            // The block is 0x00, 0x02, random non-zero padding, 0x00, message; with keylen 128 (a
            // 1024-bit prime) the message may be up to 117 bytes, which leaves exactly 8 padding
            // bytes.
            if(rgb.Length > keylen-11) throw new CryptographicException("Message too long.");
            byte[] rndpad = new byte[keylen];
            rndpad[1] = 2;
            // Random bytes fill indices 2 up to keylen-len-2 and any zeros among them become 1, so
            // the only zero after the marker is the delimiter at keylen-len-1; for keylen 128 and
            // a 20-byte message that is padding at 2..106, the delimiter at 107 and the message at
            // 108..127.
            CryptoHelpers.FillRandomBytesDefault(rndpad, 2, keylen - rgb.Length-3);
            for(int ix = 2; ix < keylen - rgb.Length-1; ix++)
                if(rndpad[ix] == 0) rndpad[ix] = 1;
            Array.Copy(rgb, 0, rndpad, keylen-rgb.Length, rgb.Length);
            BigNumber m = new BigNumber(1, rndpad);
            // If the first k is greater than p-1 it is drawn once more, and the second draw is
            // used without another comparison.
            BigNumber k = new BigNumber(1, CryptoHelpers.GenerateRandomBytes(KeySizeValue-1));
            if(k.CompareWith(prime.Minus(BigNumber.OneNumber)) > 0)
                k = new BigNumber(1, CryptoHelpers.GenerateRandomBytes(KeySizeValue-1));
            // The first half is c1 = g^k mod p.
            byte[][] ret = new byte[][]{ generator.PowMod(k, prime).ToUnsignedBytes(), null};
            // c2 = m * y^k mod p
            BigNumber kres = publicValue.PowMod(k, prime);
            ret[1] = m.Times(kres).Reduce(prime).ToUnsignedBytes();
            return ret;
        }
        /// <summary>
        /// Internal Member. Part of the core cryptographic engine.
        /// </summary>
        public void ClearKeys() {
            // After clearing, EncryptPayload and DecryptPayload throw until keys are imported
            // again, while either export method generates a fresh key pair.
            prime = generator = publicValue = privateValue = null;
        }
        /// <summary>
        /// Part of the core cryptographic engine.
        /// </summary>
        private void GenerateKeys(bool onlyPublicKey) {
            RandomSource rng = new RandomSource();
            int primesize = KeySizeValue-1;
            // onlyPublicKey true sizes t at KeySizeValue-1; false takes the smaller size from
            // GetExponentSize, for example 165 for a 1024-bit key.
            if(!onlyPublicKey) primesize = GetExponentSize(KeySizeValue);
            BigNumber t = new BigNumber(primesize, 100, rng);
            prime = new BigNumber(KeySizeValue, 100, rng); // generate a new large prime
            BigNumber one,gmodp;
            // Candidate generators are drawn until neither g^2 nor g^t mod p has low 32 bits equal
            // to 1.
            do {
                generator = new BigNumber(KeySizeValue/2, rng);
                one = generator.PowMod(new BigNumber(2, rng), prime);
                gmodp = generator.PowMod(t, prime);
            } while(one.LowInt32() == 1 || gmodp.LowInt32() == 1);
            // x is redrawn until it is below p-1, and y = g^x mod p is then derived from the final
            // x.
            do {
                privateValue = new BigNumber(KeySizeValue, rng);
            } while(privateValue.CompareWith(prime.Minus(BigNumber.OneNumber)) >= 0);
            publicValue = generator.PowMod(privateValue, prime);
        }
        private int GetExponentSize(int keysize) {
            // The first bracket whose upper bound the key size does not exceed decides the result;
            // sizes above 5120 fall through to keysize/8+200.
            if(keysize <= 512) return 119;
            else if(keysize <=  768) return 145;
            else if(keysize <= 1024) return 165;
            else if(keysize <= 1280) return 183;
            else if(keysize <= 1536) return 198;
            else if(keysize <= 1792) return 212;
            else if(keysize <= 2048) return 225;
            else if(keysize <= 2304) return 237;
            else if(keysize <= 2560) return 249;
            else if(keysize <= 2816) return 249;
            else if(keysize <= 3072) return 259;
            else if(keysize <= 3328) return 269;
            else if(keysize <= 3584) return 279;
            else if(keysize <= 3840) return 288;
            else if(keysize <= 4096) return 296;
            else if(keysize <= 4352) return 305;
            else if(keysize <= 4608) return 313;
            else if(keysize <= 4864) return 320;
            else if(keysize <= 5120) return 328;
            else if(keysize <= 2560) return 335;
            else return keysize/8+200;
        }
    }

    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class ElGamalParameters {
        /// <summary>
        /// Each number is held as unsigned bytes and read back on import with new BigNumber(1,
        /// ...), which parses it as a positive big-endian value.
        /// </summary>
        public byte[] Prime;
        public byte[] Generator;
        public byte[] PublicValue;
        public byte[] PrivateValue;
    }
}
