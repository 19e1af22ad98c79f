/*
 * Computes a SHA1 digest incrementally on a BCrypt hash handle. UpdateRange feeds a range and,
 * when flagged final, finishes the hash and keeps the digest for GetHash. Finish clears the stored
 * digest and calls Update with the algorithm name.
 */
namespace PdfSigning
{
    using System;

    internal partial class Sha1BCryptHash : IDigestSink
    {
        private IntPtr _hashHandle = IntPtr.Zero;
        private string _algorithmName = "SHA1";
        private byte[] _hash = new byte[0];
        private static AlgorithmHandleCache _algorithmCache = new AlgorithmHandleCache();

        public void UpdateRange(byte[] a, int b, int c, bool d)
        {
            this.HashBlock(a, b, c);
            if (d)
            {
                this._hash = this.FinishHashCore();
            }
        }

        public void HashBlock(byte[] a, int b, int c)
        {
            byte[] lpBuffer;
            // HashData reads from the buffer start, so a partial range is copied out first, while
            // a whole array at offset zero is passed directly.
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

        private byte[] FinishHashCore()
        {
            // The digest size comes from the handle's hash-length property, so the buffer matches
            // what the native hash reports.
            int count = BitConverter.ToInt32(BCryptNative2.GetProperty(this._hashHandle, BCryptNative2.HashLengthProperty), 0);
            byte[] pbOutput = new byte[count];
            int errorCode = BCryptNative2.FinishHash(this._hashHandle, pbOutput, count, 0);
            if (errorCode != 0)
            {
                throw new PdfException(0x3ed, "Cannot finish hash. Error: " + errorCode.ToString());
            }
            return pbOutput;
        }

        public void Finish()
        {
            this._hash = new byte[0];
            this.Update(this._algorithmName);
        }

        public byte[] GetHash() => 
            this._hash;
    }
}
