/*
 * Computes a keyed hash for KeyedHashAlgorithm by feeding data to a native BCrypt hash handle and
 * reading the digest back from it. The constructor only stores the algorithm name and key. The
 * handle is set up on the first HashCore call, so the key in place when hashing starts is the one
 * used.
 */
namespace PdfSigning
{
    using System;
    using System.Security.Cryptography;

    internal partial class BCryptKeyedHashBase : KeyedHashAlgorithm
    {
        private readonly string _algorithmName;
        private IntPtr _hashHandle = IntPtr.Zero;
        private static AlgorithmHandleCache _algorithmCache = new AlgorithmHandleCache();

        protected BCryptKeyedHashBase(string a, byte[] b)
        {
            this._algorithmName = a;
            // A null key becomes an empty array, so base.Key is never assigned null.
            if (b == null)
            {
                b = new byte[0];
            }
            base.Key = b;
            base.HashSizeValue = CryptoHelper2.GetHashDigestBits(a);
        }

        protected override void HashCore(byte[] a, int b, int c)
        {
            if (this._hashHandle == IntPtr.Zero)
            {
                this.CreateHash(this._algorithmName, base.Key);
            }
            byte[] lpBuffer;
            // HashData takes no offset and reads from the buffer start, so a partial range is
            // copied out first. For example, offset 4 and count 10 of a 64-byte array copies 10
            // bytes.
            if ((b == 0) && (a.Length == c))
            {
                lpBuffer = a;
            }
            else
            {
                lpBuffer = new byte[c];
                Array.Copy(a, b, lpBuffer, 0, c);
            }
            int errorCode = BCryptNative2.HashData(this._hashHandle, lpBuffer, c, 0);
            if (errorCode != 0)
            {
                throw new PdfException(0x3ed, "Cannot hash data. Error: " + errorCode.ToString());
            }
        }

        protected override byte[] HashFinal()
        {
            // The output size comes from the handle's hash-length property, not from
            // HashSizeValue.
            int count = BitConverter.ToInt32(BCryptNative2.GetProperty(this._hashHandle, BCryptNative2.HashLengthProperty), 0);
            byte[] pbOutput = new byte[count];
            int errorCode = BCryptNative2.FinishHash(this._hashHandle, pbOutput, count, 0);
            if (errorCode != 0)
            {
                throw new PdfException(0x3ed, "Cannot finish hash. Error: " + errorCode.ToString());
            }
            return pbOutput;
        }
    }
}
