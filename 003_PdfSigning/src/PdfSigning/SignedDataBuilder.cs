/*
 * Assembles a CMS signedData structure for a PDF signature. A public build method sets the content
 * type, creates the payload and hands it to InitializeSignedData. InitializeSignedData records the
 * digest algorithm, embeds certificates and revocation entries, and adds one SignerInfo, which
 * FillSignerInfo completes. Set the configuration fields, including HashAlgorithm, before
 * building, because each step reads them. FillSignerInfo DER-encodes the signed attributes and,
 * when ExternalSigner is present, passes those bytes to it to produce the signature value.
 */
namespace PdfSigning
{
	class SignedDataBuilder : DocumentBase
	{
		public Certificate2 Signer;
		/// <summary>
		/// When this list is null or empty, only the signer's certificate is embedded; otherwise
		/// these certificates are embedded instead, and the signer's certificate is added only if
		/// it is in the list.
		/// </summary>
		public System.Collections.Generic.List<Certificate2> Recipients;
		public System.Collections.Generic.List<OcspSingleRequest> ExtraAttributes;
		public System.Collections.Generic.List<byte[]> CertificateBlobs;
		/// <summary>
		/// These attributes are appended in order after contentType and messageDigest, so they fall
		/// inside the bytes that get signed.
		/// </summary>
		public AttributeSet Certificates;
		public bool UsePss;
		/// <summary>
		/// When this is null, FillSignerInfo leaves SignerInfo.Signature unset.
		/// </summary>
		public IPdfSaver ExternalSigner;
		public void BuildSignedData(byte[] data, ContentInfo contentInfo)
		{
			// The data argument goes unchanged into the messageDigest attribute, so the caller
			// must pass a digest already computed with HashAlgorithm.
			contentInfo.ContentType = "1.2.840.113549.1.7.2";
			contentInfo.SignedPayload = new SignedData2();
			InitializeSignedData(data, contentInfo.SignedPayload);
		}
		
		public void BuildDetachedSignedData(byte[] data, ContentInfo contentInfo)
		{
			// The value that PdfUtil.ComputeHmac returns for data under HashAlgorithm becomes the
			// messageDigest attribute, and the raw data is then stored as the encapsulated
			// content.
			byte[] digest = PdfUtil.ComputeHmac(HashAlgorithm, data);
			contentInfo.ContentType = "1.2.840.113549.1.7.2";
			contentInfo.SignedPayload = new SignedData2();
			InitializeSignedData(digest, contentInfo.SignedPayload);
			contentInfo.SignedPayload.EncapContent.Content = data;
		}
		
		private void InitializeSignedData(byte[] digest, SignedData2 signedData)
		{
			signedData.Version = 1;
			AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier();
			digestAlgorithm.AlgorithmOid = AlgorithmNameNormalizer.GetOid(HashAlgorithm);
			digestAlgorithm.Parameters = SecurityProviderBase.EmptyBytes;
			signedData.DigestAlgorithms.Add(digestAlgorithm);
			signedData.EncapContent.ContentType = "1.2.840.113549.1.7.1";
			if (null == Recipients || Recipients.Count == 0)
			{
				// The signer's encoding is passed through a new Certificate2, and that copy's
				// encoding is the one embedded.
				Certificate2 signerCopy = new Certificate2(9, Signer.GetEncodedData(), "", "*");
				signedData.AddCertificate(signerCopy.GetEncodedData());
			}
			else
			{
				for (int i = 0; i < Recipients.Count; i++)
				{
					signedData.AddCertificate(Recipients[i].GetEncodedData());
				}
			}
			if (null != ExtraAttributes)
			{
				for (int i = 0; i < ExtraAttributes.Count; i++)
				{
					signedData.AddRevocationInfo(ExtraAttributes[i]);
				}
			}
			if (null != CertificateBlobs)
			{
				for (int i = 0; i < CertificateBlobs.Count; i++)
				{
					signedData.AddOtherCertificate(CertificateBlobs[i]);
				}
			}
			SignerInfo newSignerInfo = new SignerInfo();
			signedData.SignerInfos.Add(newSignerInfo);
			// FillSignerInfo works on the last entry of SignerInfos, which is the one just added.
			SignerInfo signerInfo = App.Core.ArrayHelper.GetLast<SignerInfo>(signedData.SignerInfos);
			FillSignerInfo(digest, signerInfo);
		}
		
		private void FillSignerInfo(byte[] digest, SignerInfo signerInfo)
		{
			Asn1Writer writer = new Asn1Writer();
			int digestId = PdfUtil.DigestAlgorithmId(HashAlgorithm);
			int hashSize = CryptoEngine.GetHashSizeById(digestId);
			string digestOid = AlgorithmNameNormalizer.GetOid(HashAlgorithm);
			signerInfo.Version = 1;
			signerInfo.DigestAlgorithm.AlgorithmOid = digestOid;
			signerInfo.DigestAlgorithm.Parameters = SecurityProviderBase.EmptyBytes;
			int keyKind = Signer.GetKeyAlgorithmKind();
			SignedCertificate certificate = new SignedCertificate();
			Asn1Reader reader = new Asn1Reader(Signer.GetEncodedData());
			certificate.Read(reader);
			signerInfo.Sid.IssuerAndSerialNumber = new IssuerAndSerial();
			signerInfo.Sid.IssuerAndSerialNumber.IssuerName = certificate.TbsCertificate.Issuer;
			signerInfo.Sid.IssuerAndSerialNumber.SerialNumber = certificate.TbsCertificate.SerialNumber;
			signerInfo.SignedAttributes = new AttributeSet();
			// The contentType attribute names id-data, matching the encapsulated content type set
			// in InitializeSignedData.
			signerInfo.SignedAttributes.BeginAttribute("1.2.840.113549.1.9.3").WriteOid("1.2.840.113549.1.7.1");
			signerInfo.SignedAttributes.EndAttribute();
			writer.WriteOctetString(digest);
			signerInfo.SignedAttributes.AddAttribute("1.2.840.113549.1.9.4", writer.ToArray());
			if (null != Certificates)
			{
				for (int i = 0; i < Certificates.GetAttributeCount(); i++)
				{
					signerInfo.SignedAttributes.AddAttributeEntry(Certificates.GetAttribute(i));
				}
			}
			// Reset discards the messageDigest octet string, so the writer then holds only the
			// signed-attributes encoding that is signed later.
			writer.Reset();
			// Signed attributes are encoded under the SET tag for signing, then switched back to
			// the context [0] tag they carry inside SignerInfo.
			signerInfo.SignedAttributes.Tag = 49;
			signerInfo.SignedAttributes.Encode(writer);
			signerInfo.SignedAttributes.Tag = 160;
			// Key kind 3 takes the EC public key OID and kind 4 reuses the certificate's own
			// signature algorithm; other keys get either RSA-PSS or a PKCS#1 OID chosen by digest
			// id.
			if (3 == keyKind)
			{
				signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.10045.2.1";
			}
			else if (4 == keyKind)
			{
				signerInfo.SignatureAlgorithm.AlgorithmOid = certificate.SignatureAlgorithm.AlgorithmOid;
			}
			else if (UsePss)
			{
				signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.10";
				signerInfo.SignatureAlgorithm.ParsedParameters = new OptionalTagged();
				OptionalTagged pssParameters = (OptionalTagged)signerInfo.SignatureAlgorithm.ParsedParameters;
				pssParameters.Primary = new AlgorithmIdentifier();
				pssParameters.Primary.AlgorithmOid = digestOid;
				pssParameters.Secondary = new AlgorithmIdentifier();
				pssParameters.Secondary.AlgorithmOid = digestOid;
				// The PSS hash and mask hash both use the signing digest, and Level takes the
				// digest size reported by CryptoEngine.
				pssParameters.Level = hashSize;
			}
			else
			{
				switch (digestId)
				{
					case 23:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.5";
						break;
					case 26:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.14";
						break;
					case 25:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.11";
						break;
					case 30:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.12";
						break;
					case 27:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.13";
						break;
					case 24:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.4";
						break;
					// Digest ids not listed above fall back to the plain rsaEncryption OID.
					default:
						signerInfo.SignatureAlgorithm.AlgorithmOid = "1.2.840.113549.1.1.1";
						break;
				}
				signerInfo.SignatureAlgorithm.Parameters = SecurityProviderBase.EmptyBytes;
			}
			if (null != ExternalSigner)
			{
				// The external signer receives the SET-tagged signed-attributes bytes, not the
				// content digest.
				signerInfo.Signature = ExternalSigner.Encrypt(Signer, writer.ToArray(), HashAlgorithm, UsePss);
			}
		}
		
		/// <summary>
		/// This name drives the digest OID, the digest id and the algorithm passed to
		/// ExternalSigner.
		/// </summary>
		public string HashAlgorithm = "SHA256";
	}
}
