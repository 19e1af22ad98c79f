/*
 * Decodes and encodes one entry of a certificate set, whose form is chosen by its first tag byte.
 * 160 gives an extended certificate, 161 a version 1 attribute certificate, 162 a version 2
 * attribute certificate, 163 an other certificate, and any other tag a plain X.509 certificate.
 * ReadChoice sets exactly one field. WriteChoice emits the first non-null field in that same order
 * and throws when none is set.
 */
using System;

namespace PdfSigning
{
    internal class CertificateChoices
    {
        public SignedCertificate Certificate;
        public ExtendedCertificate ExtendedCertificate;
        public AttributeCertificateV1 AttributeCertificateV1;
        public AttributeCertificateV2 AttributeCertificateV2;
        public HashedIdentifier OtherCertificate;

        public void ReadChoice(Asn1Reader reader)
        {
            int tag = reader.PeekTagByte();
            if (tag == 160)
            {
                ExtendedCertificate = new ExtendedCertificate();
                ExtendedCertificate.ReadTagged(reader, tag);
            }
            else if (tag == 161)
            {
                // The [1] element is taken as raw bytes and parsed with its own Asn1Reader, so a
                // parse exception is swallowed without touching the outer reader. After a failure
                // the field stays set to whatever was read before the exception.
                byte[] data = reader.ReadRawElement();
                try
                {
                    Asn1Reader inner = new Asn1Reader(data);
                    AttributeCertificateV1 = new AttributeCertificateV1();
                    AttributeCertificateV1.ReadTagged(inner, tag);
                }
                catch (Exception)
                {
                }
            }
            else if (tag == 162)
            {
                AttributeCertificateV2 = new AttributeCertificateV2();
                AttributeCertificateV2.ReadTagged(reader, tag);
            }
            else if (tag == 163)
            {
                OtherCertificate = new HashedIdentifier();
                OtherCertificate.DecodeTagged(reader, tag);
            }
            else
            {
                // Any tag other than 160 to 163 goes to SignedCertificate, whose Read begins with
                // BeginSequence.
                Certificate = new SignedCertificate();
                Certificate.Read(reader);
            }
        }

        public void WriteChoice(Asn1Writer writer)
        {
            if (ExtendedCertificate != null)
            {
                ExtendedCertificate.WriteTagged(writer, 160);
            }
            else if (AttributeCertificateV1 != null)
            {
                AttributeCertificateV1.WriteTagged(writer, 161);
            }
            else if (AttributeCertificateV2 != null)
            {
                AttributeCertificateV2.WriteTagged(writer, 162);
            }
            else if (OtherCertificate != null)
            {
                OtherCertificate.EncodeTagged(writer, 163);
            }
            else if (Certificate != null)
            {
                Certificate.Write(writer);
            }
            else
            {
                throw new PdfException(445, "Empty CertificateChoices");
            }
        }
    }
}
