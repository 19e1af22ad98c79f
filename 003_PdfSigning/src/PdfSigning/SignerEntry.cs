/*
 * Encodes a sequence of signer entries followed by an optional sequence of algorithm identities.
 * Each entry holds a digest algorithm identifier, an octet string and optional issuer and serial
 * data. The reader tolerates an entry that leaves out the algorithm identifier, while the writer
 * always emits one.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    class SignerEntry
    {
        public void ReadSignerEntry(Asn1Reader a)
        {
            a.BeginSequence();

            // A 0x30 tag means the algorithm identifier is present. Otherwise only its OID is set
            // to a fixed default, which WriteTo then writes out, so the re-encoded entry gains an
            // identifier the input lacked.
            if (a.PeekTagByte() == 48)
            {
                DigestAlgorithm.ReadFrom(a);
            }
            else
            {
                DigestAlgorithm.AlgorithmOid = "2.16.840.1.101.3.4.2.1";
            }

            SignatureValue = a.ReadContent();

            // Any further child is read as the issuer and serial data.
            if (a.HasMoreChildren())
            {
                SignerParameters = new IssuerSerial();
                SignerParameters.Read(a);
            }

            a.EndSequence();
        }

        public void WriteSignerEntry(Asn1Writer a)
        {
            a.BeginSequence();

            DigestAlgorithm.WriteTo(a);

            a.WriteOctetString(SignatureValue);

            if (SignerParameters != null)
            {
                SignerParameters.Write(a);
            }


            a.EndSequence();
        }


        public AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
        public byte[] SignatureValue = new byte[0];
        public IssuerSerial SignerParameters;
    }

    class SignerInfoSet
    {
        public void ReadSet(Asn1Reader a)
        {
            a.BeginSequence();

            a.BeginSequence();
            while (a.HasMoreChildren())
            {
                SignerEntry d = new SignerEntry();
                d.ReadSignerEntry(a);
                Entries.Add(d);
            }

            a.EndSequence();

            // Algorithms stays null when nothing follows the entries, which keeps the optional
            // sequence out of the output.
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
                (Entries[i]).WriteSignerEntry(a);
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


        public List<SignerEntry> Entries = new List<SignerEntry>();
        public List<AlgorithmIdentity> Algorithms;
    }
}
