/*
 * Encodes a status header and the structures that wrap it or sit beside it. StringSequence holds
 * an integer status, an optional sequence of UTF-8 strings and an optional bit string stored as a
 * string. EncapsulatedInfo pairs that header with an optional content info, read through
 * IndefiniteContentInfo so that its bytes can be replayed. ContentRecord captures the raw bytes of
 * an OID and a raw element, and OptionalChoice holds at most one of three tagged alternatives.
 * Writes follow the read order and rely on null fields to mark absent parts.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    /// <summary>
    /// A status code, then an optional sequence of UTF-8 status strings, then optional failure-info bits.
    /// </summary>
    class StringSequence
    {
        public void ReadHeader(Asn1Reader a)
        {
            a.BeginSequence();

            // StatusCode is -1 until read; the writer always emits it, so -1 itself gets encoded if
            // nothing was read.
            StatusCode = a.DecodeInt32();

            if (a.HasMoreChildren())
            {
                // A 0x30 tag marks the string sequence; without it, a remaining child is read
                // directly as the bit string.
                if (a.PeekTagByte() == 48)
                {
                    a.BeginSequence();
                    Strings = new List<string>();
                    while (a.HasMoreChildren())
                    {
                        Strings.Add(a.ReadUtf8String());
                    }

                    a.EndSequence();
                }

                if (a.HasMoreChildren())
                {
                    // The bit string is turned into a string by StringUtil.FromBitString here and
                    // back by ToBitString on write.
                    FailInfo = StringUtil.FromBitString(a.ReadBitString());
                }
            }

            a.EndSequence();
        }


        public void WriteHeader(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteInteger(StatusCode);

            // A null Strings list omits the sequence, while an empty one writes an empty sequence.
            if (Strings != null)
            {
                a.BeginSequence();
                for (int i = 0; i < Strings.Count; i++)
                {
                    a.WriteUtf8String(Strings[i]);
                }

                a.EndSequence();
            }

            if (FailInfo != null)
            {
                a.WriteBitString(StringUtil.ToBitString(FailInfo));
            }

            a.EndSequence();
        }


        public List<string> Strings;
        public string FailInfo;
        public int StatusCode = -1;
    }


    class EncapsulatedInfo
    {
        public void ReadEncapsulated(Asn1Reader a)
        {
            a.BeginSequence();

            Header.ReadHeader(a);

            if (a.HasMoreChildren())
            {
                // IndefiniteContentInfo is used so that the content's bytes are recorded during
                // the read and written back unchanged.
                Content = new IndefiniteContentInfo();
                Content.ReadContentInfo(a);
            }

            a.EndSequence();
        }


        public void WriteEncapsulated(Asn1Writer a)
        {
            a.BeginSequence();

            Header.WriteHeader(a);

            if (Content != null)
            {
                Content.WriteContentInfo(a);
            }

            a.EndSequence();
        }


        public StringSequence Header = new StringSequence();
        public IndefiniteContentInfo Content;
    }


    class ContentRecord
    {
        public void ReadRecord(Asn1Reader a)
        {
            a.BeginRawData();

            a.BeginSequence();

            Identifier = a.ReadOid();
            Body = a.ReadRawElement();

            a.EndSequence();

            // Trailer keeps the raw bytes captured since BeginRawData, but WriteRecord re-encodes
            // from Identifier and Body and does not use it.
            Trailer = a.EndRawData();
        }

        public void WriteRecord(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOid(Identifier);
            a.WriteRaw(Body);

            a.EndSequence();
        }


        public string Identifier = "";
        public byte[] Body = new byte[0];
        public byte[] Trailer = new byte[0];
    }

    class OptionalChoice
    {
        public void ReadOptionalChoice(Asn1Reader a)
        {
            a.BeginSequence();

            if (a.HasMoreChildren())
            {
                // The peeked tag is opened before dispatch and EndElement closes it after any
                // branch, so an unknown tag is opened and closed with no field set.
                int ch = a.PeekTagByte();
                a.ExpectTag(ch);

                if (ch == 0xA0)
                {
                    a.BeginSequence();
                    CertificateItems = new List<OcspSingleRequest>();
                    while (a.HasMoreChildren())
                    {
                        OcspSingleRequest a1 = new OcspSingleRequest();
                        a1.Read(a);
                        CertificateItems.Add(a1);
                    }

                    a.EndSequence();
                }
                else if (ch == 0xA1)
                {
                    a.BeginSequence();
                    RevocationItems = new List<BasicOcspResponse>();
                    while (a.HasMoreChildren())
                    {
                        BasicOcspResponse rq = new BasicOcspResponse();
                        rq.ReadFrom(a);
                        RevocationItems.Add(rq);
                    }

                    a.EndSequence();
                }
                else if (ch == 0xA2)
                {
                    // The [2] alternative holds the record directly, with no extra sequence around
                    // it.
                    RecordValue = new ContentRecord();
                    RecordValue.ReadRecord(a);
                }


                a.EndElement();
            }

            a.EndSequence();
        }


        public void WriteOptionalChoice(Asn1Writer a)
        {
            a.BeginSequence();

            uint v;

            // Only one alternative is written, checked in the order [0], [1], [2], even if more
            // than one field is set. With none set, an empty sequence is written.
            if (CertificateItems != null)
            {
                a.BeginElement(0xA0);

                a.BeginSequence();

                v = (uint)CertificateItems.Count;
                for (int i = 0; i < CertificateItems.Count; i++)
                {
                    (CertificateItems[i]).Write(a);
                }

                a.EndSequence();

                a.EndElement();
            }
            else if (RevocationItems != null)
            {
                a.BeginElement(0xA1);

                a.BeginSequence();

                // The count is taken once before the loop, so the list must not change size while
                // it is being written.
                v = (uint)RevocationItems.Count;

                for (int i = 0; i < v; i++)
                {
                    (RevocationItems[i]).WriteTo(a);
                }

                a.EndSequence();

                a.EndElement();
            }
            else if (RecordValue != null)
            {
                a.BeginElement(0xA2);

                RecordValue.WriteRecord(a);

                a.EndElement();
            }

            a.EndSequence();
        }


        public List<OcspSingleRequest> CertificateItems;
        public List<BasicOcspResponse> RevocationItems;
        public ContentRecord RecordValue;
    }
}
