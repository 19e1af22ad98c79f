using System;

using System.Collections.Generic;
using System.Security.Cryptography;


namespace PdfSigning
{
    /// <summary>
    /// A version and message imprint, followed by optional fields identified by their universal tag.
    /// </summary>
    class TaggedRecord
    {
        public void ReadTaggedRecord(Asn1Reader a)
        {
            a.BeginSequence();

            Version = a.DecodeInt32();
            MessageImprint.Decode(a);

            // Elements may come in any order; unknown ones are read and dropped, so they are lost
            // on write.
            while (a.HasMoreChildren())
            {
                switch (a.PeekTagByte())
                {
                    case 6:
                        PolicyId = a.ReadOid();
                        break;
                    case 2:
                        Nonce = a.ReadInt64();
                        break;
                    case 1:
                        CertReq = a.ReadBoolean();
                        break;

                    case 0xA0:
                        Extensions = new List<Extension2>();
                        Extension2.ReadListTagged(a, 0xA0, Extensions);
                        break;

                    default:
                        a.ReadRawElement();
                        break;
                }
            }

            a.EndSequence();
        }


        public void WriteTaggedRecord(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteInteger(Version);
            MessageImprint.Encode(a);

            // Defaults are left out on write: an empty policy, a zero nonce, a false certReq and null
            // extensions are not emitted.
            if (PolicyId != null && PolicyId.Length > 0)
            {
                a.WriteOid(PolicyId);
            }


            // A nonce of 0 that was present in the input is therefore dropped on re-encoding.
            if (Nonce != 0)
            {
                a.WriteInteger64(Nonce);
            }

            if (CertReq)
            {
                a.WriteBoolean(CertReq);
            }

            if (Extensions != null)
            {
                Extension2.WriteListTagged(Extensions, 0xA0, a);
            }

            a.EndSequence();
        }


        public int Version = 1;
        public DigestAlgorithmIdentifier MessageImprint = new DigestAlgorithmIdentifier();
        public string PolicyId;
        public long Nonce;
        public bool CertReq;
        public List<Extension2> Extensions;
    }
}
