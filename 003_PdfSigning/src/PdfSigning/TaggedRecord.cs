using System;

using System.Collections.Generic;
using System.Security.Cryptography;


namespace PdfSigning
{
    /// <summary>
    /// A version and options, followed by optional fields identified by their universal tag.
    /// </summary>
    class TaggedRecord
    {
        public void ReadTaggedRecord(Asn1Reader a)
        {
            a.BeginSequence();

            Version = a.DecodeInt32();
            Options.Decode(a);

            // Elements may come in any order; unknown ones are read and dropped, so they are lost
            // on write.
            while (a.HasMoreChildren())
            {
                switch (a.PeekTagByte())
                {
                    case 6:
                        Label = a.ReadOid();
                        break;
                    case 2:
                        Length = a.ReadInt64();
                        break;
                    case 1:
                        Flag = a.ReadBoolean();
                        break;

                    case 0xA0:
                        Items = new List<Extension2>();
                        Extension2.ReadListTagged(a, 0xA0, Items);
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
            Options.Encode(a);

            // Defaults are left out on write: an empty label, a zero length, a false flag and null
            // items are not emitted.
            if (Label != null && Label.Length > 0)
            {
                a.WriteOid(Label);
            }


            // A length of 0 that was present in the input is therefore dropped on re-encoding.
            if (Length != 0)
            {
                a.WriteInteger64(Length);
            }

            if (Flag)
            {
                a.WriteBoolean(Flag);
            }

            if (Items != null)
            {
                Extension2.WriteListTagged(Items, 0xA0, a);
            }

            a.EndSequence();
        }


        public int Version = 1;
        public DigestAlgorithmIdentifier Options = new DigestAlgorithmIdentifier();
        public string Label;
        public long Length;
        public bool Flag;
        public List<Extension2> Items;
    }
}
