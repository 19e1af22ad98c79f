/*
 * Parses a signed DER structure laid out like an X.509 certificate revocation list. Its body holds
 * an optional version, an algorithm identifier, an issuer name, one or two times, an optional
 * entry list and an optional context [0] element, followed by an algorithm and a bit-string
 * signature. Body fields are read by position with an index that advances only past elements
 * actually present.
 */
namespace PdfSigning
{
    using App.Core;
    using System.Security.Cryptography.X509Certificates;

    internal class SignedDataInfo
    {
        public int Version;
        public string Issuer;
        /// <summary>
        /// Holds the body's first time, expanded by GetExpandedTime.
        /// </summary>
        public string DigestAlgorithm;
        /// <summary>
        /// The body's second time, set only when it is a UTCTime; otherwise it stays null.
        /// </summary>
        public string SigningTime;
        public byte[] Digest;
        public byte[] SignatureValue;
        public AlgorithmIdentifier CertificateChain = new AlgorithmIdentifier();
        /// <summary>
        /// Raw bytes of the first element of each entry.
        /// </summary>
        public App.Core.ObjectList CertificateBlobs = new App.Core.ObjectList();
        /// <summary>
        /// Expanded time text from the second element of each entry.
        /// </summary>
        public App.Core.ObjectList CertificateNames = new App.Core.ObjectList();

        public void Parse(byte[] data)
        {
            DerStream root = new DerStream(data);
            root.ParseStructure();
            DerStream body = root.GetChild(0);
            body.ParseStructure();
            this.Digest = body.GetData();
            int i = 0;
            // Tag 2 is an INTEGER, so the version is read only when the body starts with one;
            // otherwise i stays 0 and the algorithm is read first.
            if (body.GetChild(i).GetTag() == 2)
            {
                this.Version = body.GetChild(i++).ReadIntegerAt(0);
            }

            CertificateChain.ReadFrom(new Asn1Reader(body.GetChild(i++).GetData()));
            RdnSequenceCollection issuerName = new RdnSequenceCollection();
            issuerName.DecodeComplete(body.GetChild(i++).GetData());
            this.Issuer = CertificateBuilder.NormalizeDistinguishedName(CertificateBuilder.EncodeBuffer(issuerName));
            Asn1Time2 firstTime = new Asn1Time2();
            firstTime.DecodeComplete(body.GetChild(i++).GetData());
            this.DigestAlgorithm = firstTime.GetExpandedTime();
            if (i < body.GetChildCount() && body.GetChild(i).GetTag() == 23)
            {
                Asn1Time2 secondTime = new Asn1Time2();
                secondTime.DecodeComplete(body.GetChild(i++).GetData());
                this.SigningTime = secondTime.GetExpandedTime();
            }

            // Tag 48 is a SEQUENCE: the entry list, where each entry is [bytes, time, optional
            // extra element].
            if (i < body.GetChildCount() && body.GetChild(i).GetTag() == 48)
            {
                DerStream entries = body.GetChild(i++);
                entries.ParseStructure();
                for (int j = 0; j < entries.GetChildCount(); j++)
                {
                    DerStream entry = entries.GetChild(j);
                    entry.ParseStructure();
                    byte[] blob = entry.GetChild(0).ReadBytesAt(0);
                    this.CertificateBlobs.Add(blob);
                    Asn1Time2 entryTime = new Asn1Time2(StringUtil.GetAsciiString(entry.GetChild(1).ReadBytesAt(0)));
                    string entryName = entryTime.GetExpandedTime();
                    this.CertificateNames.Add(entryName);
                    if (entry.GetChildCount() > 2)
                    {
                        entry.GetChild(2).ReadBytesAt(0);
                    }
                }
            }

            // Tag 160 is a constructed context [0] element; it is read past without keeping its
            // contents.
            if (i < body.GetChildCount() && body.GetChild(i).GetTag() == 160)
            {
                body.GetChild(i++).ReadBytesAt(0);
            }

            root.GetChild(1).ReadBytesAt(0);
            // Root child 1 is read past, and child 2 is taken as the bit-string signature.
            this.SignatureValue = root.GetChild(2).ReadBitString();
        }
    }
}
