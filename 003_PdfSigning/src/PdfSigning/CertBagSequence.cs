/*
 * A SEQUENCE of a certificate type OID and a [0]-tagged value. Decoding reads the OID first. Only
 * the X.509 certificate type OID leads to decoding the tagged content as an X509CertificateValue;
 * any other OID throws error 224.
 */
namespace PdfSigning
{
    class CertBagSequence : Asn1Element2
    {
        internal CertificateTypeOid ContentTypeOid = new CertificateTypeOid();
        /// <summary>
        /// 160 is the constructed context-specific tag [0] that wraps the certificate value.
        /// </summary>
        internal ExplicitTagWrapper Wrapped = new ExplicitTagWrapper(160);

        public CertBagSequence()
            : base()
        {
            ExpectedTag = 48;
        }

        public override void Encode(DerStream output)
        {
            DerStream inner = new DerStream();
            ContentTypeOid.Encode(inner);
            Wrapped.Encode(inner);
            inner.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(inner.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            offset = ContentTypeOid.DecodeFrom(data, offset);
            if (!ContentTypeOid.IsComplete)
            {
                return offset;
            }
            // The comparison is an exact string match, and the literal equals
            // X509CertificateBagOid in AlgorithmNameNormalizer.
            if (ContentTypeOid.ObjectId.Equals("1.2.840.113549.1.9.22.1"))
            {
                offset = Wrapped.DecodeWith(data, offset, new X509CertificateValue());
                if (!Wrapped.IsComplete)
                {
                    return offset;
                }
            }
            else
            {
                throw new PdfException(224, "Unrecognized Content-Type object identifier " + ContentTypeOid.ObjectId);
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
    }
}
