/*
 * Models a SEQUENCE and converts it to and from DER. It holds a version, a SET of digest
 * algorithms, encapsulated content, optional certificates under [0], optional revocation entries
 * under [1], and a SET of SignerInfo entries. Helper methods parse raw certificate or request
 * bytes and append them, creating the optional lists on first use. Encode writes each optional
 * list whenever it is non-null, so the lists themselves, not their contents, decide whether the
 * [0] and [1] elements appear.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    class SignedData2
    {
        public int Version;
        /// <summary>
        /// Decode appends to DigestAlgorithms and SignerInfos without clearing them, so decoding
        /// twice into one instance accumulates entries.
        /// </summary>
        public List<AlgorithmIdentifier> DigestAlgorithms = new List<AlgorithmIdentifier>();
        public EncapsulatedContentInfo EncapContent = new EncapsulatedContentInfo();
        /// <summary>
        /// Null means the [0] element is absent; a non-null empty list still encodes as an empty
        /// [0] element.
        /// </summary>
        public List<CertificateChoices> Certificates;
        public List<CertificateChoice2> RevocationInfos;
        public List<SignerInfo> SignerInfos = new List<SignerInfo>();

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Version = reader.DecodeInt32();
            reader.BeginSet();
            while (reader.HasMoreChildren()) {
                AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
                algorithm.ReadFrom(reader);
                DigestAlgorithms.Add(algorithm);
            }
            reader.EndSet();
            EncapContent.Decode(reader);
            // Certificates are checked before revocation entries, matching the order in which
            // Encode writes them.
            if (reader.PeekTagByte() == 160) {
                reader.ExpectTag(160);
                Certificates = new List<CertificateChoices>();
                while (reader.HasMoreChildren()) {
                    CertificateChoices certificate = new CertificateChoices();
                    certificate.ReadChoice(reader);
                    Certificates.Add(certificate);
                }
                reader.EndElement();
            }
            if (reader.PeekTagByte() == 161) {
                reader.ExpectTag(161);
                RevocationInfos = new List<CertificateChoice2>();
                while (reader.HasMoreChildren()) {
                    CertificateChoice2 revocationInfo = new CertificateChoice2();
                    revocationInfo.Decode(reader);
                    RevocationInfos.Add(revocationInfo);
                }
                reader.EndElement();
            }
            // After the optional blocks, the signer infos SET is required.
            reader.BeginSet();
            while (reader.HasMoreChildren()) {
                SignerInfo signerInfo = new SignerInfo();
                signerInfo.Decode(reader);
                SignerInfos.Add(signerInfo);
            }
            reader.EndSet();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteInteger(Version);
            writer.BeginSet();
            for (int i = 0; i < DigestAlgorithms.Count; i++) {
                DigestAlgorithms[i].WriteTo(writer);
            }
            writer.EndSet();
            EncapContent.Encode(writer);
            if (Certificates != null) {
                writer.BeginElement(160);
                for (int i = 0; i < Certificates.Count; i++) {
                    Certificates[i].WriteChoice(writer);
                }
                writer.EndElement();
            }
            if (RevocationInfos != null) {
                writer.BeginElement(161);
                for (int i = 0; i < RevocationInfos.Count; i++) {
                    RevocationInfos[i].Encode(writer);
                }
                writer.EndElement();
            }
            writer.BeginSet();
            for (int i = 0; i < SignerInfos.Count; i++) {
                SignerInfos[i].Encode(writer);
            }
            writer.EndSet();
            writer.EndSequence();
        }

        public void AddCertificate(byte[] data)
        {
            // The list is created before the bytes are parsed, so it exists even if parsing the
            // certificate fails.
            if (Certificates == null) {
                Certificates = new List<CertificateChoices>();
            }
            Asn1Reader reader = new Asn1Reader(data);
            CertificateChoices choice = new CertificateChoices();
            // The data must be a complete certificate encoding that SignedCertificate.Read
            // accepts; it is stored in the certificate branch of the choice.
            choice.Certificate = new SignedCertificate();
            choice.Certificate.Read(reader);
            Certificates.Add(choice);
        }

        public void AddRevocationInfoFromBytes(byte[] data)
        {
            // Parsing happens before AddRevocationInfo, so if Read throws, RevocationInfos is left
            // unchanged.
            OcspSingleRequest request = new OcspSingleRequest();
            Asn1Reader reader = new Asn1Reader(data);
            request.Read(reader);
            AddRevocationInfo(request);
        }

        public void AddRevocationInfo(OcspSingleRequest request)
        {
            if (RevocationInfos == null) {
                RevocationInfos = new List<CertificateChoice2>();
            }
            CertificateChoice2 choice = new CertificateChoice2();
            // The request goes into the Certificate branch, which CertificateChoice2 writes in the
            // request's own untagged encoding.
            choice.Certificate = request;
            RevocationInfos.Add(choice);
        }

        public void AddOtherCertificate(byte[] data)
        {
            if (RevocationInfos == null) {
                RevocationInfos = new List<CertificateChoice2>();
            }
            // The entry is stored in RevocationInfos under the Other branch, which
            // CertificateChoice2 encodes with tag 161 and recognizes again by that tag on decode.
            CertificateChoice2 choice = new CertificateChoice2();
            OtherCertificate other = new OtherCertificate();
            other.Oid = "1.3.6.1.5.5.7.16.2";
            // OtherCertificate writes these bytes verbatim, so they must already be a complete DER
            // element.
            other.Data = data;
            choice.Other = other;
            RevocationInfos.Add(choice);
        }
    }
}
