/*
 * Encodes three sequence shapes: one with optional context tags [0] to [3], one with three content
 * fields, and one pairing an algorithm identifier with an octet string. OptionalTagged handles
 * each child in four steps: it peeks the tag, opens the element, decodes by tag and closes it. As
 * a result, fields may come in any order on read but are written in tag order.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
    class OptionalTagged
    {
        public void ReadTagged(Asn1Reader a)
        {
            a.BeginSequence();

            while (a.HasMoreChildren())
            {
                int ch = a.PeekTagByte();

                a.ExpectTag(ch);

                // Tags other than 0xA0 to 0xA3 leave the switch with no field set before
                // EndElement is called.
                switch (ch)
                {
                    case 0xA0:
                        Primary = new AlgorithmIdentifier();
                        Primary.ReadFrom(a);
                        break;

                    case 0xA1:
                        Secondary = new AlgorithmIdentifier();
                        Secondary.ReadFrom(a);
                        break;

                    case 0xA2:
                        Level = a.DecodeInt32();
                        break;

                    case 0xA3:
                        Payload = a.ReadContent();
                        break;
                }

                a.EndElement();
            }

            a.EndSequence();
        }

        public void WriteTagged(Asn1Writer a)
        {
            a.BeginSequence();

            if (Primary != null)
            {
                a.BeginElement(0xA0);
                Primary.WriteTo(a);
                a.EndElement();
            }

            if (Secondary != null)
            {
                a.BeginElement(0xA1);
                Secondary.WriteTo(a);
                a.EndElement();
            }

            // Level defaults to 0x14 and is omitted while it still equals that value. A Level of
            // 0x14 that was read from input is therefore dropped on write.
            if (Level != 0x14)
            {
                a.BeginElement(0xA2);
                a.WriteInteger(Level);
                a.EndElement();
            }

            if (Payload != null)
            {
                a.BeginElement(0xA3);
                a.WriteElement(2, Payload);
                a.EndElement();
            }

            a.EndSequence();
        }


        public AlgorithmIdentifier Primary;
        public int Level = 0x14;
        public AlgorithmIdentifier Secondary;
        public byte[] Payload;
    }

    class TripleBlob
    {
        public void ReadTriple(Asn1Reader a)
        {
            a.BeginSequence();

            First = a.ReadContent();
            Second = a.ReadContent();
            Third = a.ReadContent();

            // A fourth child, if present, is read and discarded, so it is not written back.
            if (a.HasMoreChildren())
            {
                a.ReadContent();
            }

            a.EndSequence();
        }

        public void WriteTriple(Asn1Writer a)
        {
            a.BeginSequence();

            // All three fields are written with tag 2, whatever tag they had on input.
            a.WriteElement(2, First);
            a.WriteElement(2, Second);
            a.WriteElement(2, Third);

            a.EndSequence();
        }

        public byte[] First;
        public byte[] Second;
        public byte[] Third;
    }

    class EncryptedContent
    {
        public void ReadEncrypted(Asn1Reader a)
        {
            a.BeginSequence();

            Algorithm.ReadFrom(a);

            Data = a.ReadRawContent();

            a.EndSequence();
        }


        public void WriteEncrypted(Asn1Writer a)
        {
            a.BeginSequence();

            Algorithm.WriteTo(a);

            a.WriteOctetString(Data);

            a.EndSequence();
        }


        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Data = new byte[0];
    }
}
