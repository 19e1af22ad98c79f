/*
 * Reads and writes a two-way choice of issuer form. One form is a version-2 issuer structure
 * tagged [0] (tag byte 160); the other is a plain list of general names. Decoding sets only one of
 * the two fields.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    class AttributeCertIssuer
    {
        public List<GeneralName> IssuerNames;
        public AttributeCertIssuerV2 V2Issuer;

        public void Decode(Asn1Reader reader)
        {
            // 160 is the context-specific constructed [0] tag byte; any other tag is taken as the
            // start of the untagged name list.
            if (reader.PeekTagByte() == 160) {
                V2Issuer = new AttributeCertIssuerV2();
                V2Issuer.DecodeTagged(reader, 160);
            }
            else {
                IssuerNames = new List<GeneralName>();
                GeneralName.ReadList(reader, IssuerNames);
            }
        }

        public void Encode(Asn1Writer writer)
        {
            // If both fields are set, the name list wins and V2Issuer is ignored.
            if (IssuerNames != null) {
                GeneralName.WriteList(IssuerNames, writer);
            }
            else if (V2Issuer != null) {
                V2Issuer.EncodeTagged(writer, 160);
            }
            else throw new PdfException(445, "AttCertIssuer must be specified.");
        }
    }
}
