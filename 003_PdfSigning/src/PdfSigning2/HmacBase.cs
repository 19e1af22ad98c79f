/*
 * Computes HMAC over a pluggable hash as H((K xor opad) || H((K xor ipad) || message)), using two
 * hash instances and key pads prepared once per key. Create maps exact uppercase names to the
 * concrete subclasses, and each subclass only passes a hash name and key to the constructor here.
 * Block size, hash pair and pads must be set up in that order, since the key step writes into pads
 * sized by the block and may hash a long key with the inner hash. HashCore buffers message data
 * into whole blocks, and the outer hash runs only in HashFinal.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning2 {
    /// <summary>
    /// Internal Object. Part of the core cryptographic engine.
    /// </summary>
    internal abstract class HmacBase : KeyedHashAlgorithm {
        private const int InnerPadByte = 0x36;
        private const int OuterPadByte = 0x5C;
        private bool hashing;
        private HashAlgorithm innerHash, outerHash;
        private string hashName;
        private byte[] innerPad, outerPad;
        private byte[] buffer;
        private int bufferCount, blockSize = 64;
        public static HashAlgorithm CreateDefault() { return Create("HMACSHA1"); }
        public static HashAlgorithm Create(string algname) {
            // Name matching is ordinal, so "hmacsha1" or any unlisted name throws.
            if(StringHelper.EqualsOrdinal(algname, "HMACSHA1")) return new HmacSha1();
            else if(StringHelper.EqualsOrdinal(algname, "HMACMD5")) return new HmacMd5();
            else if(StringHelper.EqualsOrdinal(algname, "HMACSHA224")) return new HmacSha224();
            else if(StringHelper.EqualsOrdinal(algname, "HMACSHA256")) return new HmacSha256();
            else if(StringHelper.EqualsOrdinal(algname, "HMACSHA384")) return new HmacSha384();
            else if(StringHelper.EqualsOrdinal(algname, "HMACSHA512")) return new HmacSha512();
            else if(StringHelper.EqualsOrdinal(algname, "HMACRIPEMD160")) return new HmacRipemd160();
            else throw new CryptographicException("Keyed hash algorithm "+algname+" is not supported.");
        }
        protected HmacBase(string hashAlgName) : this(hashAlgName, null) {}
        protected HmacBase(string hashAlgName, byte[] key) {
            ConfigureBlockSize(hashAlgName);
            InitializeHashes(hashAlgName);
            ApplyKey(key); // Key expansion
        }
        public void ConfigureBlockSize(string name) {
            if(StringHelper.EqualsOrdinal(name, "SHA1")) blockSize = 64;
            else if(StringHelper.EqualsOrdinal(name, "SHA224")) blockSize = 64;
            else if(StringHelper.EqualsOrdinal(name, "SHA256")) blockSize = 64;
            else if(StringHelper.EqualsOrdinal(name, "SHA384")) blockSize = 128;
            else if(StringHelper.EqualsOrdinal(name, "SHA512")) blockSize = 128;
            else if(StringHelper.EqualsOrdinal(name, "MD5")) blockSize = 64;
            else if(StringHelper.EqualsOrdinal(name, "RIPEMD160")) blockSize = 64;
            else if(StringHelper.EqualsOrdinal(name, "BLAKE2S")) blockSize = 64;
            else throw new CryptographicException("Keyed hash algorithm "+name+" is not supported.");
            // The pads are reallocated on every call, so the key has to be applied again
            // afterwards, as the constructor and the HashName setter do.
            innerPad = new byte[blockSize];
            outerPad = new byte[blockSize];
        }
        public string GetHashName() { return hashName; }
        public void InitializeHashes(string name) {
            hashName = name;
            innerHash = CreateHashAlgorithm(hashName);
            outerHash = CreateHashAlgorithm(hashName);
            hashing = false;
            // The HMAC output size equals the underlying hash size, for example 256 bits and a
            // 32-byte HashValue for SHA256.
            HashSizeValue = CryptoHelpers.GetHashSize(outerHash);
            HashValue = new byte[HashSizeValue/8];
        }
        protected virtual HashAlgorithm CreateHashAlgorithm(string name) {
            return CryptoHelpers.CreateHashAlgorithm(name);
        }
        public override byte[] Key {
            get { return base.Key; }
            set { ApplyKey(value); }
        }
        public void ApplyKey(byte[] key) {
            // The key is fixed once HashCore has fed the inner pad; Initialize clears the flag and
            // allows a new key.
            if(hashing) throw new CryptographicException("Cannot set key once hashing has begun.");
            // A null key becomes empty, which leaves the pads as plain 0x36 and 0x5C bytes; a key
            // longer than the block is replaced by its hash (a 100-byte key under SHA256 becomes
            // 32 bytes); any other key is copied and zero-filled to the block length.
            if(key == null) KeyValue = new byte[0];
            else if(key.Length > blockSize) KeyValue = innerHash.ComputeHash(key);
            else KeyValue = (byte[])key.Clone();
            for (int i = 0; i < blockSize; i++) innerPad[i] = outerPad[i] = (byte)(0x00);
            Array.Copy(KeyValue, 0, innerPad, 0, KeyValue.Length);
            Array.Copy(KeyValue, 0, outerPad, 0, KeyValue.Length);
            for(int i = 0; i < blockSize; i++) {
                innerPad[i] ^= InnerPadByte;
                outerPad[i] ^= OuterPadByte;
            }
        }
        public string HashName {
            get { return GetHashName(); }
            // Setting HashName recreates the hashes, resizes the pads to the new block size and
            // applies the stored key to them again.
            set { ConfigureBlockSize(value); InitializeHashes(value); ApplyKey(KeyValue); }
        }
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }
        public override void Initialize() {
            hashing = false;
            bufferCount = 0;
            innerHash.Initialize();
            outerHash.Initialize();
        }
        protected override void HashCore(byte[] rgb, int ib, int cb) {
            // The first data call starts the inner hash with the inner pad and allocates the block
            // buffer.
            if (!hashing) {
                innerHash.Initialize();
                innerHash.TransformBlock(innerPad, 0, blockSize, innerPad, 0);
                buffer = new byte[blockSize];
                hashing = true;
            }
            int offset = 0;
            // Input is gathered into block-sized chunks: each full buffer goes to the inner hash
            // and a partial tail stays buffered for HashFinal, so with a 64-byte block 100 bytes
            // give one transform and 36 bytes kept.
            while (offset < cb) {
                int count = Math.Min(buffer.Length - bufferCount, cb - offset);
                Array.Copy(rgb, ib + offset, buffer, bufferCount, count);
                bufferCount += count;
                offset += count;
                if (bufferCount == buffer.Length) {
                    innerHash.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                    bufferCount = 0;
                }
            }
        }
        protected override byte[] HashFinal() {
            // The buffered tail closes the inner hash, and its digest is then hashed after the
            // outer pad.
            innerHash.TransformFinalBlock(buffer, 0, bufferCount);
            bufferCount = 0;
            byte[] innerResult = CryptoHelpers.GetHashValue(innerHash);
            outerHash.Initialize();
            outerHash.TransformBlock(outerPad, 0, blockSize, outerPad, 0);
            outerHash.TransformFinalBlock(innerResult, 0, innerResult.Length);
            Array.Copy(CryptoHelpers.GetHashValue(outerHash), 0, HashValue, 0, HashSizeValue/8);
            return HashValue;
        }
    }
}
