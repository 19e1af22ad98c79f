/*
 * Holds the to-be-signed body of an X.509 certificate and converts it to and from DER in a fixed
 * field order. The order is: optional explicit version, serial number, signature algorithm,
 * issuer, validity, subject and public key, then optional unique ids and extensions. Read and
 * Write mirror each other. The query methods look up extensions by OID and compare two bodies by
 * the fields that identify a certificate.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class TbsCertificate
    {
        /// <summary>
        /// 0 when the [0] version wrapper is absent; Write omits the wrapper when this is 0.
        /// </summary>
        public int Version;
        public byte[] SerialNumber = SecurityProviderBase.EmptyBytes;
        public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
        public OrderedName Issuer = new OrderedName();
        public Validity Validity = new Validity();
        public OrderedName Subject = new OrderedName();
        public PublicKeyInfo PublicKeyInfo = new PublicKeyInfo();
        public byte[] IssuerUniqueId;
        public byte[] SubjectUniqueId;
        public List<Extension2> Extensions;

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            int tag = reader.PeekTagByte();
            // 160 is the constructed [0] wrapper that explicitly holds the version INTEGER.
            if (tag == 160)
            {
                reader.ExpectTag(160);
                Version = reader.DecodeInt32();
                reader.EndElement();
            }
            else
            {
                Version = 0;
            }
            SerialNumber = reader.ReadOctetString();
            SignatureAlgorithm.ReadFrom(reader);
            Issuer.ReadSequence(reader);
            Validity.Read(reader);
            Subject.ReadSequence(reader);
            PublicKeyInfo.Read(reader);
            // Trailing optional parts may come in any order: [1] (129) issuer unique id, [2] (130)
            // subject unique id, and [3] (163), an explicit wrapper around the extension SEQUENCE.
            // Any other tag throws error 446.
            while (reader.HasMoreChildren())
            {
                tag = reader.PeekTagByte();
                if (tag == 129)
                {
                    IssuerUniqueId = reader.ReadBitString();
                }
                else
                {
                    if (tag == 130)
                    {
                        SubjectUniqueId = reader.ReadBitString();
                    }
                    else
                    {
                        if (tag == 163)
                        {
                            reader.ExpectTag(tag);
                            Extensions = new List<Extension2>();
                            Extension2.ReadList(reader, Extensions);
                            reader.EndElement();
                        }
                        else
                        {
                            throw new PdfException(446, "Unsupported TBSCertificate tag " + tag.ToString());
                        }
                    }
                }
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            // A version of 0 writes no wrapper, so a body whose input carried an explicit 0 comes
            // out without that wrapper.
            if (Version != 0)
            {
                writer.BeginElement(160);
                writer.WriteInteger(Version);
                writer.EndElement();
            }
            writer.WriteIntegerBytes(SerialNumber);
            SignatureAlgorithm.WriteTo(writer);
            Issuer.WriteSequence(writer);
            Validity.Write(writer);
            Subject.WriteSequence(writer);
            PublicKeyInfo.Write(writer);
            if (IssuerUniqueId != null)
            {
                // Unique ids go out as bit strings carrying their context tag directly, matching
                // how Read takes them.
                writer.WriteBitStringWithPadding(129, IssuerUniqueId);
            }
            if (SubjectUniqueId != null)
            {
                writer.WriteBitStringWithPadding(130, SubjectUniqueId);
            }
            // Extensions need both the [3] wrapper and the inner SEQUENCE, matching the two steps
            // in Read.
            if (Extensions != null)
            {
                writer.BeginElement(163);
                Extension2.WriteList(Extensions, writer);
                writer.EndElement();
            }
            writer.EndSequence();
        }

        public List<string> GetCriticalOids()
        {
            Extension2 extension = FindExtension("2.5.29.37");
            if (extension == null)
            {
                return null;
            }
            List<string> oids = new List<string>();
            Asn1Reader reader = new Asn1Reader(extension.Value);
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                oids.Add(reader.ReadOid());
            }
            reader.EndSequence();
            return oids;
        }

        /// <summary>
        /// Returns the first extension whose OID equals the argument exactly. Returns null when no
        /// extension matches or there is no extension list.
        /// </summary>
        public Extension2 FindExtension(string oid)
        {
            if (Extensions == null)
            {
                return null;
            }
            for (int i = 0; i < Extensions.Count; i++)
            {
                Extension2 extension = Extensions[i];
                if (extension.Oid.Equals(oid))
                {
                    return extension;
                }
            }
            return null;
        }

        public bool MatchesIdentity(TbsCertificate other)
        {
            // Two bodies match when the serial bytes, both validity times, the public key, the
            // issuer and the subject all agree. Names compare without regard to entry order, and
            // the signature algorithm and extensions are not compared.
            return StringUtil.BytesEqual(other.SerialNumber, SerialNumber) && other.Validity.NotAfter.Equals(Validity.NotAfter) && other.Validity.NotBefore.Equals(Validity.NotBefore) && other.PublicKeyInfo.Equals(PublicKeyInfo) && other.Issuer.Equals(Issuer) && other.Subject.Equals(Subject);
        }
    }
}
