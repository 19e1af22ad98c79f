namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// The 36-byte MD5 || SHA-1 digest that TLS 1.0 and 1.1 sign with RSA.
    /// </summary>
    internal class Md5Sha1Hash : HashAlgorithm
    {
        private Md5Hash md5 = new Md5Hash();
        private Sha1Hash sha1 = new Sha1Hash();

        public Md5Sha1Hash()
        {
            HashSizeValue = 288;
        }

        public override void Initialize()
        {
            md5.Initialize();
            sha1.Initialize();
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            md5.TransformBlock(data, offset, count, null, 0);
            sha1.TransformBlock(data, offset, count, null, 0);
        }

        protected override byte[] HashFinal()
        {
            md5.TransformFinalBlock(new byte[0], 0, 0);
            sha1.TransformFinalBlock(new byte[0], 0, 0);
            byte[] digest = new byte[36];
            Array.Copy(md5.Hash, 0, digest, 0, 16);
            Array.Copy(sha1.Hash, 0, digest, 16, 20);
            return digest;
        }
    }
}
