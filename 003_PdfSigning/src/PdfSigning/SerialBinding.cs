/*
 * Encodes a chain of nested sequences: an extension made of an OID and a raw value, and a binding
 * of an algorithm identifier and an octet string. Above these sit an extension set of an OID, one
 * binding and an optional sequence of extensions, and a choice between that set and an ASN.1 NULL.
 * Reads and writes mirror each other field for field, using HasMoreChildren on read and null
 * checks on write for the optional parts.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    class Extension3
    {
        public void ReadExtension(Asn1Reader a)
        {
            a.BeginSequence();

            Oid = a.ReadOid();
            Value = a.ReadRawElement();

            a.EndSequence();
        }


        public void WriteExtension(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOid(Oid);
            a.WriteRaw(Value);

            a.EndSequence();
        }


        public string Oid = "";
        public byte[] Value = new byte[0];
    }

    class SerialBinding
    {
        public void ReadSerialBinding(Asn1Reader a)
        {
            a.BeginSequence();

            Algorithm.ReadFrom(a);
            Serial = a.ReadContent();

            a.EndSequence();
        }

        public void WriteSerialBinding(Asn1Writer a)
        {
            a.BeginSequence();

            Algorithm.WriteTo(a);

            a.WriteOctetString(Serial);

            a.EndSequence();
        }


        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public byte[] Serial = new byte[0];
    }

    class ExtensionSet2
    {
        public void ReadExtensionSet(Asn1Reader a)
        {
            a.BeginSequence();

            Oid = a.ReadOid();
            // The binding must come directly after the OID; it is not optional.
            SerialBinding.ReadSerialBinding(a);

            // Extensions stays null when nothing follows the binding, while a list that was read
            // empty is written as an empty sequence.
            if (a.HasMoreChildren())
            {
                Extensions = new List<Extension3>();
                a.BeginSequence();
                while (a.HasMoreChildren())
                {
                    Extension3 attr = new Extension3();
                    attr.ReadExtension(a);
                    Extensions.Add(attr);
                }

                a.EndSequence();
            }

            a.EndSequence();
        }

        public void WriteExtensionSet(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOid(Oid);
            SerialBinding.WriteSerialBinding(a);

            if (Extensions != null)
            {
                a.BeginSequence();
                for (int i = 0; i < Extensions.Count; i++)
                {
                    (Extensions[i]).WriteExtension(a);
                }

                a.EndSequence();
            }
            
            a.EndSequence();
        }


        public string Oid = "";
        public SerialBinding SerialBinding = new SerialBinding();
        public List<Extension3> Extensions;
    }

    class CertificateChoice
    {
        public void ReadCertificateChoice(Asn1Reader a)
        {
            // Tag 5 is NULL. Only NullBytes is set and ExtensionSetValue stays null, so the write
            // side emits NULL again.
            if (a.PeekTagByte() == 5)
            {
                a.ReadNull();
                NullBytes = new byte[0];
                return;
            }

            ExtensionSetValue = new ExtensionSet2();
            ExtensionSetValue.ReadExtensionSet(a);
        }

        public void WriteCertificateChoice(Asn1Writer a)
        {
            if (ExtensionSetValue != null)
            {
                ExtensionSetValue.WriteExtensionSet(a);
                return;
            }

            // Any instance without an ExtensionSetValue writes NULL, including one that was never
            // read; NullBytes is not consulted.
            a.WriteNull();
        }


        public ExtensionSet2 ExtensionSetValue;
        public byte[] NullBytes;
    }
}
