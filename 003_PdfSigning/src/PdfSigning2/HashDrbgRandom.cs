/*
 * A Hash_DRBG-style deterministic random generator behind RandomNumberGenerator keeps a secret
 * seed V (seedValue) and a constant C (seedConstant), derived with DeriveSeed and advanced by
 * hashing after every request. The first non-empty GetBytes or Generate call instantiates it
 * lazily from RandomSource entropy plus the optional nonce and personalization. Later calls reseed
 * only when the counter passes 2^48 or prediction resistance is on. Output comes from HashGen,
 * which hashes successive increments of a copy of V, and AddTo supplies the big-endian modular
 * addition behind every state update.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal class HashDrbgRandom : RandomNumberGenerator {
        private static byte[] ZeroByte = new byte[]{0};
        private static byte[] OneByte = new byte[]{1};
        private RandomSource entropySource;
        private HashAlgorithm _alg;
        private int seedLength;
        private int entropyLength;
        private byte[] nonce;
        private byte[] personalization;
        private bool predictionResistance;
        private byte[] seedValue;
        private byte[] seedConstant;
        private long reseedCounter;
        /// <summary>
        /// The default instance uses SHA-256 with a 440-bit seed and 32 bytes of entropy per
        /// seeding, with no nonce or personalization.
        /// </summary>
        public HashDrbgRandom() {
            _alg = CryptoHelpers.CreateHashAlgorithm("sha256");
            seedLength = 440;
            entropyLength = 32;
            nonce = null;
            personalization = null;
            predictionResistance = false;
            reseedCounter = 0;
        }
        public HashDrbgRandom(string name, byte[] nonce, byte[] personalization, int securityStrength, bool predictionResistance) {
            string nameu = name.ToLower(CultureInfo.InvariantCulture);
            _alg = CryptoHelpers.CreateHashAlgorithm(nameu);
            this.nonce = nonce;
            this.personalization = personalization;
            // Entropy length is the strength rounded up to whole bytes, for example 256 gives 32
            // and 112 gives 14.
            entropyLength = (securityStrength + 7) / 8;
            this.predictionResistance = predictionResistance;
            reseedCounter = 0;
            // Seed length depends on the hash: 440 bits (55 bytes) for the first group of names
            // and 888 bits (111 bytes) for sha384 and sha512; any other name is rejected.
            if(nameu.Equals("sha1") || nameu.Equals("sha224") || nameu.Equals("sha256") ||
                    nameu.Equals("sha512/224") || nameu.Equals("sha512/256")) seedLength = 440;
            else if(nameu.Equals("sha384") || nameu.Equals("sha512")) seedLength = 888;
            else throw new CryptographicException("Could not create Hash_DRBG: \""+name+"\" not supported.");
        }
        /// <summary>
        /// Zero bytes in the output are replaced with fresh non-zero bytes.
        /// </summary>
        public override void GetNonZeroBytes(byte[] data) {
            GetBytes(data);
            byte[] one = new byte[1];
            for(int i = 0; i < data.Length; i++) {
                // Each draw is a full generate call, so every replacement byte also advances the
                // state.
                while(data[i] == 0) { GetBytes(one); data[i] = one[0]; }
            }
        }
        public override void GetBytes(byte[] data) { Generate(data, null); }
        public void Generate(byte[] rndBytes, byte[] addtnlInput) {
            // An empty request returns before instantiation, so it neither consumes entropy nor
            // advances the state; any failure inside is rethrown as EngineException carrying only
            // the message.
            if(rndBytes.Length == 0) return;
            try {
                if(entropySource == null) Instantiate();
                GenerateCore(rndBytes, addtnlInput);
            } catch(System.Exception e) { throw new EngineException(e.Message); }
        }
        private void Instantiate() {
            entropySource = new RandomSource();
            byte[] entropy = GetEntropy();
            // The first seed hashes entropy || nonce || personalization; DeriveSeed skips parts
            // that are null.
            UpdateState(entropy, nonce, personalization, null);
        }
        private void Reseed(byte[] addtnlInput) {
            byte[] entropy = GetEntropy();
            // A reseed hashes 0x01 || V || fresh entropy || additional input, and UpdateState then
            // derives C again and resets the counter to 1.
            UpdateState(OneByte, seedValue, entropy, addtnlInput);
        }
        private void GenerateCore(byte[] rndBytes, byte[] addtnlInput) {
            // Requests above 2^19 bits (65536 bytes) are refused.
            if(rndBytes.Length*8 > 1<<19) throw new CryptographicException("Invalid data length");
            if(reseedCounter > 1L<<48 || predictionResistance) Reseed(addtnlInput);
            byte[] prefix = new byte[1];
            if(addtnlInput != null) {
                // first update the seed
                prefix[0] = 0x02;
                // With additional input, V += H(0x02 || V || input) before any output is produced.
                _alg.Initialize();
                _alg.TransformBlock(prefix, 0, 1, null, 0);
                _alg.TransformBlock(seedValue, 0, seedValue.Length, null, 0);
                _alg.TransformFinalBlock(addtnlInput, 0, addtnlInput.Length);
                CryptoHelpers.GetHashValue(_alg);
                AddTo(seedValue, CryptoHelpers.GetHashValue(_alg));
            }
            // get random bytes
            HashGen(rndBytes);
            // finish the operation
            prefix[0] = 0x03;
            // After output, V += H(0x03 || V) + C + counter, where the counter is added as its low
            // 32 bits in four big-endian bytes and is read before it is incremented.
            _alg.Initialize();
            _alg.TransformBlock(prefix, 0, 1, null, 0);
            _alg.TransformFinalBlock(seedValue, 0, seedValue.Length);
            byte[] temp = new byte[]{(byte)(reseedCounter >> 24), (byte)(reseedCounter>>16), (byte)(reseedCounter>>8), (byte)reseedCounter };
            AddTo(seedValue, CryptoHelpers.GetHashValue(_alg));
            AddTo(seedValue, seedConstant);
            AddTo(seedValue, temp);
            reseedCounter += 1;
        }
        private void UpdateState(byte[] temp, byte[] input1, byte[] input2, byte[] input3) {
            // seedValue must be set first because seedConstant is hashed from it behind a 0x00
            // prefix.
            seedValue = DeriveSeed(temp, input1, input2, input3);
            seedConstant = DeriveSeed(ZeroByte, seedValue, null, null);
            reseedCounter = 1;
        }
        private byte[] GetEntropy() {
            byte[] temp = new byte[entropyLength];
            entropySource.NextBytes(temp);
            return temp;
        }
        private void HashGen(byte[] rndBytes) {
            int dataLen = rndBytes.Length;
            int hashLen = CryptoHelpers.GetHashSize(_alg)/8;
            // l is the number of hash blocks needed: 40 bytes with 32-byte SHA-256 output gives l
            // = 2, and the copies take 32 and then 8 bytes.
            int l = (dataLen + hashLen - 1) / hashLen;
            // Output hashes a copy of V that is incremented by 1 after each block, so V itself is
            // not changed by this step.
            byte[] data = new byte[seedValue.Length];
            Array.Copy(seedValue, 0, data, 0, seedValue.Length);
            _alg.Initialize();
            int pos = 0;
            for(int i=0; i <= l; i++) {
                int len = (dataLen - pos > hashLen) ? hashLen : dataLen - pos;
                Array.Copy(_alg.ComputeHash(data), 0, rndBytes, pos, len);
                pos += len;
                AddTo(data, OneByte);
            }
        }
        private byte[] DeriveSeed(byte[] temp, byte[] input1, byte[] input2, byte[] input3) {
            byte counterByte = 1;
            int hashLen = CryptoHelpers.GetHashSize(_alg)/8;
            // For SHA-256 with seedLength 440 there are 55 output bytes and l = 2: the first hash
            // fills 32 bytes and the second the remaining 23.
            int l = (seedLength/8 + hashLen - 1) / hashLen;
            int pos = 0;
            byte[] pad = new byte[5];
            byte[] hash = new byte[seedLength/8];
            for(int counter=1; counter <= l; counter += 1) {
                // Each block hashes the counter byte || seedLength as four big-endian bytes (440
                // gives 00 00 01 B8) || the non-null inputs in order.
                pad[0] = counterByte;
                pad[1] = (byte)(seedLength >> 24);
                pad[2] = (byte)(seedLength >> 16);
                pad[3] = (byte)(seedLength >> 8);
                pad[4] = (byte)seedLength;
                _alg.Initialize();
                _alg.TransformBlock(pad, 0, 5, null, 0);
                if(temp != null) _alg.TransformBlock(temp, 0, temp.Length, null, 0);
                if(input1 != null) _alg.TransformBlock(input1, 0, input1.Length, null, 0);
                if(input2 != null) _alg.TransformBlock(input2, 0, input2.Length, null, 0);
                if(input3 != null) _alg.TransformBlock(input3, 0, input3.Length, null, 0);
                int len = (pos + hashLen > hash.Length) ? hash.Length - pos : hashLen;
                _alg.TransformFinalBlock(PdfConstants.EmptyBytes, 0, 0);
                Array.Copy(CryptoHelpers.GetHashValue(_alg), 0, hash, pos, len);
                pos += len;
                counterByte += 1;
            }
            return hash;
        }
        /// <summary>
        /// Adds b into a in place as big-endian unsigned numbers aligned at their last bytes; the
        /// final carry is dropped, so the sum is modulo 2^(8*a.Length), and b must be no longer
        /// than a. Example: a = {00, FF} and b = {01} give {01, 00}.
        /// </summary>
        private void AddTo(byte[] a, byte[] b) {
            // a += b
            int carry = 0;
            int w;
            for(int i = 1; i <= b.Length; i++) {
                w = (a[a.Length-i] & 0xff) + (b[b.Length-i] & 0xff) + carry;
                carry = w > 0xff ? 1 : 0;
                a[a.Length-i] = (byte)w;
            }
            for(int i = b.Length+1; i <= a.Length; i++) {
                w = (a[a.Length-i] & 0xff) + carry;
                carry = w > 0xff ? 1 : 0;
                a[a.Length-i] = (byte)w;
            }
        }
    }
}
