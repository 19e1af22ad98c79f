/*
 * Parses and builds a signed-data SEQUENCE: version, a SET of digest algorithms, the encapsulated
 * content, two optional certificate collections under tags 160 and 161, then the SET of signer
 * infos. The collections stay null when absent on read and are written only when non-null. An
 * empty but non-null list therefore produces an empty tagged element. Each Add helper creates the
 * matching list on first use and appends one parsed or wrapped entry.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class SignedData
{
public List<AlgorithmIdentifier> DigestAlgorithms = new List<AlgorithmIdentifier>();
	public int Version;
	public EncapsulatedContentInfo EncapsulatedContent = new EncapsulatedContentInfo();
	/// <summary>
	/// Filled from the 160 element; each entry is a CertificateChoice4.
	/// </summary>
	public List<CertificateChoice4> OtherCertificates;
	/// <summary>
	/// Filled from the 161 element, holding OcspCertId entries or OID-tagged other data.
	/// </summary>
	public List<CertificateChoice3> Certificates;
	public List<SignerInfo> SignerInfos = new List<SignerInfo>();
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		Version = parser.ReadInt32();
		parser.BeginSet();
		// ReadFrom appends to DigestAlgorithms and SignerInfos, so reading into a reused instance
		// keeps the earlier entries.
		while (parser.HasMoreChildren())
		{
			AlgorithmIdentifier algorithm = new AlgorithmIdentifier();
			algorithm.ReadFrom(parser);
			DigestAlgorithms.Add(algorithm);
		}
		parser.EndSet();
		EncapsulatedContent.ReadEncapsulated(parser);
		// The optional collections are checked in fixed order, 160 before 161. Each loop reads
		// entries until the tagged element has no children left.
		if (parser.PeekTag() == 160)
		{
			parser.BeginElement(160);
			OtherCertificates = new List<CertificateChoice4>();
			while (parser.HasMoreChildren())
			{
				CertificateChoice4 otherCertificate = new CertificateChoice4();
				otherCertificate.ReadFrom(parser);
				OtherCertificates.Add(otherCertificate);
			}
			parser.EndElement();
		}
		if (parser.PeekTag() == 161)
		{
			parser.BeginElement(161);
			Certificates = new List<CertificateChoice3>();
			while (parser.HasMoreChildren())
			{
				CertificateChoice3 certificate = new CertificateChoice3();
				certificate.ReadFrom(parser);
				Certificates.Add(certificate);
			}
			parser.EndElement();
		}
		parser.BeginSet();
		while (parser.HasMoreChildren())
		{
			SignerInfo signerInfo = new SignerInfo();
			signerInfo.ReadFrom(parser);
			SignerInfos.Add(signerInfo);
		}
		parser.EndSet();
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		builder.WriteInt32(Version);
		builder.BeginSet();
		for (int i = 0; i < DigestAlgorithms.Count; i++)
		{
			DigestAlgorithms[i].WriteTo(builder);
		}
		builder.EndSet();
		EncapsulatedContent.WriteEncapsulated(builder);
		if (OtherCertificates != null)
		{
			builder.BeginElement(160);
			for (int i = 0; i < OtherCertificates.Count; i++)
			{
				OtherCertificates[i].WriteTo(builder);
			}
			builder.EndElement();
		}
		if (Certificates != null)
		{
			builder.BeginElement(161);
			for (int i = 0; i < Certificates.Count; i++)
			{
				Certificates[i].WriteTo(builder);
			}
			builder.EndElement();
		}
		builder.BeginSet();
		for (int i = 0; i < SignerInfos.Count; i++)
		{
			SignerInfos[i].WriteTo(builder);
		}
		builder.EndSet();
		builder.EndSequence();
	}
	public void AddAttributeCertificate(byte[] data)
	{
		if (OtherCertificates == null)
		{
			OtherCertificates = new List<CertificateChoice4>();
		}
		// The bytes must form one encoding that Certificate4.ReadFrom can parse; the result is
		// stored as the CertificateValue choice.
		AsnParser parser = new AsnParser(data);
		CertificateChoice4 choice = new CertificateChoice4();
		choice.CertificateValue = new Certificate4();
		choice.CertificateValue.ReadFrom(parser);
		OtherCertificates.Add(choice);
	}
	public void AddCertificateFromBytes(byte[] data)
	{
		OcspCertId certificate = new OcspCertId();
		AsnParser parser = new AsnParser(data);
		certificate.DecodeFrom(parser);
		// The bytes are decoded before AddCertificate runs, so a parse failure leaves Certificates
		// unchanged.
		AddCertificate(certificate);
	}
	public void AddCertificate(OcspCertId certificate)
	{
		if (Certificates == null)
		{
			Certificates = new List<CertificateChoice3>();
		}
		CertificateChoice3 choice = new CertificateChoice3();
		choice.CertificateData = certificate;
		Certificates.Add(choice);
	}
	public void AddOtherCertificate(byte[] data)
	{
		if (Certificates == null)
		{
			Certificates = new List<CertificateChoice3>();
		}
		CertificateChoice3 choice = new CertificateChoice3();
		OidAndData other = new OidAndData();
		// The data is wrapped under this fixed OID, and CertificateChoice3 later writes it under
		// tag 161.
		other.Oid = "1.3.6.1.5.5.7.16.2";
		other.Data = data;
		choice.OtherCertificate = other;
		Certificates.Add(choice);
	}
}
}
