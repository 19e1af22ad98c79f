/*
 * Wraps a native NCrypt DSA key handle behind IDsaKeyOps and converts between that handle and
 * DSAParameters. SetParameters imports parameters. GetParameters returns the cached copy without
 * touching the handle. GetParametersFor exports the private blob, first calling GenerateKey with
 * its argument when no handle exists. ReadKeyBlob parses either of two native blob layouts.
 * SignHash and VerifyHash work on the handle directly and throw if it is still zero.
 */
namespace PdfSigning
{
    using System;
    using System.Security.Cryptography;

    internal partial class DsaCng : IDsaKeyOps
    {
        /// <summary>
        /// Refilled by ReadKeyBlob on each export and returned unchanged by GetCachedParameters.
        /// </summary>
        private DSAParameters _parameters;
        private IntPtr _keyHandle = IntPtr.Zero;
        private static string _algorithmName = "DSA";

        public DsaCng()
        {
        }

        public void ImportKeyParameters(DSAParameters a)
        {
            this.ImportParametersCore(a);
        }

        public DSAParameters GetCachedParameters()
        {
            return this._parameters;
        }

        public DSAParameters ExportKeyParameters(int a) => 
            this.ExportParametersFromHandle(a, true);

        /// <summary>
        /// b chooses a private or public blob request, and every export overwrites _parameters.
        /// </summary>
        public DSAParameters ExportParametersFromHandle(int a, bool b)
        {
            if (this._keyHandle == IntPtr.Zero)
            {
                this.GenerateKey(a);
            }
            this.ReadKeyBlob(b, ref this._parameters);
            return this._parameters;
        }

        void IDsaKeyOps.SetParameters(DSAParameters a) => 
            this.ImportKeyParameters(a);

        DSAParameters IDsaKeyOps.GetParameters() => 
            this.GetCachedParameters();

        DSAParameters IDsaKeyOps.GetParametersFor(int a) => 
            this.ExportKeyParameters(a);

        /// <summary>
        /// Uses the two-call NCrypt export: the first call passes a null buffer to learn the blob
        /// size, and the second fills a buffer of that size. The blob's leading four bytes, not the
        /// requested type, decide the layout and whether X is read.
        /// </summary>
        private void ReadKeyBlob(bool a, ref DSAParameters b)
        {
            uint num = 0;
            int pcbResult = 0;
            string szBlobType = a ? BCryptNative2.DsaPrivateBlob : BCryptNative2.DsaPublicBlob;
            num = NCryptNative.ExportKey(this._keyHandle, IntPtr.Zero, szBlobType, IntPtr.Zero, null, 0, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            byte[] pbOutput = new byte[pcbResult];
            num = NCryptNative.ExportKey(this._keyHandle, IntPtr.Zero, szBlobType, IntPtr.Zero, pbOutput, pbOutput.Length, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            b = new DSAParameters();
            string str2 = "";
            int num3 = 0;
            bool flag = false;
            // Four magic values are accepted. The first two use the fixed-width layout, the V2
            // ones carry explicit seed and group lengths, and anything else throws.
            if (ByteBuffer.RangeEquals(pbOutput, 0, BCryptNative2.DsaPublicMagic, num3, 4))
            {
                str2 = BCryptNative2.DsaPublicBlob;
            }
            else if (ByteBuffer.RangeEquals(pbOutput, 0, BCryptNative2.DsaPrivateMagic, num3, 4))
            {
                str2 = BCryptNative2.DsaPrivateBlob;
            }
            else if (ByteBuffer.RangeEquals(pbOutput, 0, BCryptNative2.DsaPublicMagicV2, num3, 4))
            {
                flag = true;
                str2 = BCryptNative2.DsaPublicBlob;
            }
            else if (ByteBuffer.RangeEquals(pbOutput, 0, BCryptNative2.DsaPrivateMagicV2, num3, 4))
            {
                flag = true;
                str2 = BCryptNative2.DsaPrivateBlob;
            }
            else
            {
                throw new PdfException("Specified DSA keys are invalid.");
            }
            num3 += 4;
            // Fixed layout: magic, key length (little-endian), counter (big-endian), 20-byte Seed,
            // 20-byte Q, then P, G and Y of key length, and a 20-byte X for private blobs. For a
            // 128-byte key, Seed starts at 12, Q at 32, P at 52, G at 180, Y at 308 and X at 436.
            if (!flag)
            {
                int length = (int) StringUtil.ReadLittleEndian(pbOutput, num3, 4);
                num3 += 4;
                b.Counter = (int) StringUtil.ReadBigEndian(pbOutput, num3, 4);
                num3 += 4;
                b.Seed = new byte[20];
                Array.Copy(pbOutput, num3, b.Seed, 0, 20);
                num3 += 20;
                b.Q = new byte[20];
                Array.Copy(pbOutput, num3, b.Q, 0, 20);
                num3 += 20;
                b.P = new byte[length];
                Array.Copy(pbOutput, num3, b.P, 0, length);
                num3 += length;
                b.G = new byte[length];
                Array.Copy(pbOutput, num3, b.G, 0, length);
                num3 += length;
                b.Y = new byte[length];
                Array.Copy(pbOutput, num3, b.Y, 0, length);
                num3 += length;
                if (str2 == BCryptNative2.DsaPrivateBlob)
                {
                    b.X = new byte[20];
                    Array.Copy(pbOutput, num3, b.X, 0, 20);
                }
            }
            else
            {
                // In the V2 layout the key length follows the magic. The offset then skips that
                // field and eight more bytes to reach the little-endian seed length and group
                // length, followed by the big-endian counter.
                int num5 = (int) StringUtil.ReadLittleEndian(pbOutput, num3, 4);
                num3 += 12;
                int num6 = (int) StringUtil.ReadLittleEndian(pbOutput, num3, 4);
                num3 += 4;
                int num7 = (int) StringUtil.ReadLittleEndian(pbOutput, num3, 4);
                num3 += 4;
                b.Counter = (int) StringUtil.ReadBigEndian(pbOutput, num3, 4);
                num3 += 4;
                // Seed uses the seed length, Q and X the group length, and P, G and Y the key
                // length. For key 256, seed 32 and group 32: Seed starts at 28, Q at 60, P at 92,
                // G at 348, Y at 604 and X at 860.
                b.Seed = new byte[num6];
                Array.Copy(pbOutput, num3, b.Seed, 0, num6);
                num3 += num6;
                b.Q = new byte[num7];
                Array.Copy(pbOutput, num3, b.Q, 0, num7);
                num3 += num7;
                b.P = new byte[num5];
                Array.Copy(pbOutput, num3, b.P, 0, num5);
                num3 += num5;
                b.G = new byte[num5];
                Array.Copy(pbOutput, num3, b.G, 0, num5);
                num3 += num5;
                b.Y = new byte[num5];
                Array.Copy(pbOutput, num3, b.Y, 0, num5);
                num3 += num5;
                if (str2 == BCryptNative2.DsaPrivateBlob)
                {
                    b.X = new byte[num7];
                    Array.Copy(pbOutput, num3, b.X, 0, num7);
                }
            }
            // A counter of -1 is normalized to Counter 0 with no Seed.
            if (b.Counter == -1)
            {
                b.Counter = 0;
                b.Seed = null;
            }
        }

        /// <summary>
        /// Uses the same two-call pattern as the export: the first call reports the signature size,
        /// and the second writes a signature of that size, which is returned as NCrypt produced it.
        /// </summary>
        public byte[] SignHash(byte[] a, string b, int c)
        {
            byte[] buffer = null;
            uint num = 0;
            int pcbResult = 0;
            if (this._keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified DSA keys are invalid.");
            }
            num = NCryptNative.SignHash(this._keyHandle, IntPtr.Zero, a, a.Length, null, 0, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            buffer = new byte[pcbResult];
            num = NCryptNative.SignHash(this._keyHandle, IntPtr.Zero, a, a.Length, buffer, buffer.Length, out pcbResult, 0);
            if (num != 0)
            {
                this.CheckError(num);
            }
            return buffer;
        }

        /// <summary>
        /// The arguments reach VerifySignature as b then a, the reverse of their own order. Any
        /// nonzero status yields false instead of an exception.
        /// </summary>
        public bool VerifyHash(byte[] a, byte[] b, string c)
        {
            if (this._keyHandle == IntPtr.Zero)
            {
                throw new PdfException("Specified DSA keys are invalid.");
            }
            return (NCryptNative.VerifySignature(this._keyHandle, IntPtr.Zero, b, b.Length, a, a.Length, 0) == 0);
        }

        /// <summary>
        /// Turns a nonzero NCrypt status into a PdfException. Four known codes get a message, and
        /// any other is shown in hex, so status 0x1 reads "Inner Error: 0x1". Zero returns
        /// silently.
        /// </summary>
        private void CheckError(uint a)
        {
            if (a != 0)
            {
                if (a == 0x80090026)
                {
                    throw new PdfException("Inner Error: The supplied handle is invalid.");
                }
                if (a == 0x80090028)
                {
                    throw new PdfException("Inner Error: The buffer supplied to a function was too small.");
                }
                if (a == 0x80090029)
                {
                    throw new PdfException("Inner Error: The requested operation is not supported.");
                }
                if (a == 0x80090027)
                {
                    throw new PdfException("Inner Error: The parameter is incorrect.");
                }
                throw new PdfException("Inner Error: 0x" + Convert.ToString((long) a, 0x10));
            }
        }
    }
}
