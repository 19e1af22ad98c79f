/*
 * Encodes small ASN.1 building blocks: an attribute made of an OID and a raw value, an algorithm
 * identity with an optional nested sequence of attributes, a digest entry pairing an octet string
 * with optional issuer and serial data, and a set of digest entries followed by an optional
 * sequence of algorithm identities. Each Read method consumes one element from the Asn1Reader, and
 * each Write method emits the matching structure. On read, optional parts are detected with
 * HasMoreChildren; on write, with a null check. A null list means absent, while an empty list is
 * written as an empty sequence.
 */
using System;

using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    class Attribute2
    {
        public void ReadAttribute(Asn1Reader a)
        {
            a.BeginSequence();

            Type = a.ReadOid();
            // Value holds whatever ReadRawElement returns and is written back through WriteRaw, so
            // the attribute value is never interpreted here.
            Value = a.ReadRawElement();

            a.EndSequence();
        }


        public void WriteAttribute(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOid(Type);
            a.WriteRaw(Value);

            a.EndSequence();
        }


        public string Type = "";
        public byte[] Value = new byte[0];
    }


    class AlgorithmIdentity
    {
        public void ReadAlgorithmIdentity(Asn1Reader a)
        {
            a.BeginSequence();

            Oid = a.ReadOid();

            // Any element after the OID is taken as the attribute sequence. Attributes stays null
            // when there is none, so the write side omits it.
            if (a.HasMoreChildren())
            {
                Attributes = new List<Attribute2>();
                a.BeginSequence();
                while (a.HasMoreChildren())
                {
                    Attribute2 attr = new Attribute2();
                    attr.ReadAttribute(a);
                    Attributes.Add(attr);
                }

                a.EndSequence();
            }

            a.EndSequence();
        }

        public void WriteAlgorithmIdentity(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOid(Oid);

            if (Attributes != null)
            {
                a.BeginSequence();
                for (int i = 0; i < Attributes.Count; i++)
                {
                    (Attributes[i]).WriteAttribute(a);
                }

                a.EndSequence();
            }

            a.EndSequence();
        }


        /// <summary>
        /// ReadAll reads at the reader's current level until no children remain; the caller opens
        /// and closes the enclosing sequence around it.
        /// </summary>
        public static void ReadAll(Asn1Reader a, List<AlgorithmIdentity> b)
        {
            while (a.HasMoreChildren())
            {
                AlgorithmIdentity attrMsg = new AlgorithmIdentity();
                attrMsg.ReadAlgorithmIdentity(a);
                b.Add(attrMsg);
            }
        }

        public static void WriteAll(List<AlgorithmIdentity> a, Asn1Writer b)
        {
            // Iterate through each message and write it.
            for (int i = 0; i < a.Count; i++)
            {
                (a[i]).WriteAlgorithmIdentity(b);
            }
        }


        public string Oid = "";
        public List<Attribute2> Attributes;
    }


    class DigestEntry
    {
        public void ReadDigestEntry(Asn1Reader a)
        {
            a.BeginSequence();

            Digest = a.ReadContent();

            // Parameters is created only when a further child follows the digest, so a null value
            // is written back as absent.
            if (a.HasMoreChildren())
            {
                Parameters = new IssuerSerial();
                Parameters.Read(a);
            }

            a.EndSequence();
        }


        public void WriteDigestEntry(Asn1Writer a)
        {
            a.BeginSequence();

            a.WriteOctetString(Digest);

            if (Parameters != null)
            {
                Parameters.Write(a);
            }

            a.EndSequence();
        }


        public byte[] Digest = new byte[0];
        public IssuerSerial Parameters;
    }

    class DigestAlgorithmSet2
    {
        public void ReadSet(Asn1Reader a)
        {
            a.BeginSequence();

            a.BeginSequence();
            while (a.HasMoreChildren())
            {
                DigestEntry msg = new DigestEntry();
                msg.ReadDigestEntry(a);
                Entries.Add(msg);
            }

            a.EndSequence();

            // Algorithms is read only if something follows the entries sequence. A list that is
            // present but empty writes an empty sequence, unlike null.
            if (a.HasMoreChildren())
            {
                Algorithms = new List<AlgorithmIdentity>();
                a.BeginSequence();
                AlgorithmIdentity.ReadAll(a, Algorithms);
                a.EndSequence();
            }

            a.EndSequence();
        }


        public void WriteSet(Asn1Writer a)
        {
            a.BeginSequence();

            a.BeginSequence();
            // Iterate through each message and write it.
            for (int i = 0; i < Entries.Count; i++)
            {
                (Entries[i]).WriteDigestEntry(a);
            }

            a.EndSequence();


            if (Algorithms != null)
            {
                a.BeginSequence();
                AlgorithmIdentity.WriteAll(Algorithms, a);
                a.EndSequence();
            }

            a.EndSequence();
        }


        public List<DigestEntry> Entries = new List<DigestEntry>();
        public List<AlgorithmIdentity> Algorithms;
    }
}
