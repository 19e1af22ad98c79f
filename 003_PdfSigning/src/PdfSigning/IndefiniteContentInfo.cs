/*
 * Extends ContentInfo by capturing the exact bytes consumed during a read. On write, it emits
 * those bytes unchanged when any were captured and otherwise re-encodes from the fields.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    class IndefiniteContentInfo : ContentInfo
    {
        public override void ReadContentInfo(Asn1Reader a)
        {
            a.BeginRawData();
            base.ReadContentInfo(a);

            RawBytes = a.EndRawData();
        }

        public override void WriteContentInfo(Asn1Writer a)
        {
            if (RawBytes.Length > 0)
            {
                a.WriteRaw(RawBytes);
                return;
            }

            base.WriteContentInfo(a);
        }


        public byte[] RawBytes = new byte[0];
    }
}
