/*
 * Produces a detached S/MIME signature as a readable byte stream. The wrapped input is passed
 * through after an opening MIME boundary. Once the input reports end of data, its digest is signed
 * and appended as an application/pkcs7-signature part followed by the closing boundary. In
 * signature-only mode the input is drained without being emitted, and only the signature bytes are
 * returned. Reads draw from a single buffer that FillBuffer or FillBufferAsync refill according to
 * a small state machine, so the setters must be called before the first read. The public static
 * helpers build the CMS SignedData, one SignerInfo per certificate, and need no stream instance.
 */
using System;
using App.Core;
using System.Threading.Tasks;
using System.Threading;
namespace PdfSigning
{
	/// <summary>
	/// In multipart mode the output order is header, content chunks, signature part, then end of
	/// stream; _state drives that order and _buffer holds the chunk currently being read.
	/// </summary>
	internal class DetachedSignStream : ByteStream
	{
		internal DetachedSignStream(DigestVerifyingStream input, string boundary, bool isBinary, bool addSignedAttributes, bool includeCertificates, bool includeChain, int hashAlgorithm, ObjectList certs, bool signingOption, bool usePss, int signerIdentifierType)
		{
			this._input = input;
			// The stored boundary already carries the leading "--". For boundary "abc" the stream
			// opens with "--abc\r\n" and FillBuffer closes it with "--abc--\r\n".
			this._boundary = "--" + boundary;
			this._binary = isBinary;
			this._addSignedAttributes = addSignedAttributes;
			this._includeCertificates = includeCertificates;
			this._includeChain = includeChain;
			this._hashAlgorithm = hashAlgorithm;
			this._certificates = certs;
			this._signingOption = signingOption;
			this._usePss = usePss;
			this._signerIdentifierType = signerIdentifierType;
		}

		/// <summary>
		/// Call this before the first read: it overwrites _state, so calling it mid-stream restarts
		/// from the header or jumps to signature-only output. Passing false keeps the default
		/// multipart output.
		/// </summary>
		public void SetSignatureOnly(bool present)
		{
			this._signatureOnly = present;
			if (this._signatureOnly)
			{
				this._state = StateSignatureOnly;
				return;
			}
			this._state = StateHeader;
		}

		/// <summary>
		/// This object identifier is written as the encapsulated content type and as the
		/// content-type signed attribute; it defaults to the PKCS #7 data type.
		/// </summary>
		public void SetContentType(string signedContentType)
		{
			this._contentType = signedContentType;
		}

		public void SetLogger(IFileWriter logger)
		{
			this._logger = logger;
		}

		/// <summary>
		/// Comma-separated list parsed by CreateSignerInfo; it is used only when the signed
		/// attributes are built there rather than supplied by a caller.
		/// </summary>
		public void SetCapabilities(string capabilities)
		{
			this._capabilities = capabilities;
		}

		public override int ReadByte()
		{
			// Refill only when the current chunk is used up. A refill that leaves _length at 0
			// means StateDone was reached, so -1 signals end of stream.
			if (this._position >= this._length)
			{
				this.FillBuffer();
				if (this._length == 0)
				{
					return -1;
				}
			}
			return (int)(this._buffer[this._position++] & byte.MaxValue);
		}

		public override int Read(byte[] buf)
		{
			return this.Read(buf, 0, buf.Length);
		}

		public override Task<int> ReadAsync(byte[] buffer)
		{
			return this.ReadAsync(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Keeps refilling until count bytes are copied, so a short read from the input does not
		/// shorten the result; fewer bytes come back only at end of stream. Example: with count 100
		/// and 30 bytes left in the chunk, it copies 30, refills, then copies up to 70 more. The
		/// refill that sees the input end also builds the signature part, so signing can happen
		/// inside this call.
		/// </summary>
		public override int Read(byte[] buf, int off, int count)
		{
			int num = 0;
			while (num < count)
			{
				if (this._position >= this._length)
				{
					this.FillBuffer();
				}
				if (this._length <= 0)
				{
					break;
				}
				int num2 = Math.Min(count - num, this._length - this._position);
				Array.Copy(this._buffer, this._position, buf, off + num, num2);
				num += num2;
				this._position += num2;
			}
			return num;
		}

		/// <summary>
		/// Same loop as Read, but it refills through FillBufferAsync.
		/// </summary>
		public async override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			int num = 0;
			while (num < count)
			{
				if (this._position >= this._length)
				{
					await this.FillBufferAsync();
				}
				if (this._length <= 0)
				{
					break;
				}
				int num3 = Math.Min(count - num, this._length - this._position);
				Array.Copy(this._buffer, this._position, buffer, offset + num, num3);
				num += num3;
				this._position += num3;
			}
			return num;
		}

		public override int Available()
		{
			// Counts the bytes left in the current chunk plus what the input reports. The
			// signature part, not built yet, is not counted, and a negative sum is reported as 0.
			int num = this._length - this._position + this._input.Available();
			if (num <= 0)
			{
				return 0;
			}
			return num;
		}

		public override void Close()
		{
			// Closes only the wrapped input; the buffer and state are left as they are.
			this._input.Close();
		}

		private void FillBuffer()
		{
			// The chunk is reset before the switch, so a state that emits nothing (StateDone or
			// any unknown value) leaves _length at 0, which the readers treat as end of stream.
			this._position = (this._length = 0);
			switch (this._state)
			{
			case StateHeader:
				this._buffer = StringUtil.GetBytes(this._boundary + "\r\n");
				this._length = this._buffer.Length;
				this._state = StateContent;
				return;
			case StateContent:
				// A new 64 KiB array is allocated for each chunk; the input may fill only part of
				// it, and _length records how much.
				this._buffer = new byte[65536];
				this._length = this._input.Read(this._buffer);
				if (this._length > 0)
				{
					return;
				}
				// On end of input the same call goes on to build the signature part below, so no
				// empty chunk is returned between the content and the signature.
				this._state = StateSignature;
				break;
			// This state is reached only if an earlier attempt to build the signature part threw
			// after the state changed; the build is then retried.
			case StateSignature:
				break;
			case StateSignatureOnly:
			{
				// The content is read and discarded only so that the input's digest can be taken
				// after end of data; none of it reaches the caller.
				byte[] array2 = new byte[65536];
				int num2;
				do
				{
					num2 = this._input.Read(array2);
				}
				while (num2 > 0);
				array2 = this._input.GetDigest();
				byte[] signature2 = this.CreateSignature(array2);
				// Binary mode emits the raw encoded signature; otherwise it is converted to base64
				// text.
				this._buffer = (this._binary ? signature2 : StringUtil.EncodeBase64(signature2, 0, signature2.Length, true));
				this._length = this._buffer.Length;
				this._state = StateDone;
				DetachedSignStream.Log(this._logger, 1, "Signing complete", "INFO");
				return;
			}
			default:
				return;
			}
			// The signature part is CRLF, the boundary line, the MIME headers, a blank line, the
			// signature, a blank line, then the closing delimiter.
			ByteBuffer byteBuffer = new ByteBuffer();
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			byteBuffer.AppendString(this._boundary);
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			byteBuffer.AppendString("Content-Type: application/pkcs7-signature;  \tname=\"smime.p7s\"\r\n");
			byteBuffer.AppendString("Content-Disposition: attachment; filename=\"smime.p7s\"\r\n");
			if (this._binary)
			{
				byteBuffer.AppendString("Content-Transfer-Encoding: binary\r\n\r\n");
			}
			else
			{
				byteBuffer.AppendString("Content-Transfer-Encoding: base64\r\n\r\n");
			}
			byte[] array = null;
			// The digest is fetched only when a hash algorithm is configured; otherwise
			// CreateSignature receives null.
			if (this._hashAlgorithm != 0)
			{
				array = this._input.GetDigest();
			}
			byte[] signature = this.CreateSignature(array);
			byteBuffer.Append(this._binary ? signature : StringUtil.EncodeBase64(signature, 0, signature.Length, true));
			byteBuffer.Append(SecurityProviderBase.DoubleCrLfBytes);
			byteBuffer.AppendString(this._boundary + "--");
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			this._buffer = byteBuffer.ToArray();
			this._length = this._buffer.Length;
			this._state = StateDone;
			DetachedSignStream.Log(this._logger, 1, "Signing complete", "INFO");
		}

		/// <summary>
		/// Mirrors FillBuffer step for step and awaits only the input reads; digesting, signing and
		/// encoding still run synchronously. Keep the two methods in step when changing either.
		/// </summary>
		private async Task FillBufferAsync()
		{
			this._position = (this._length = 0);
			switch (this._state)
			{
			case StateHeader:
				this._buffer = StringUtil.GetBytes(this._boundary + "\r\n");
				this._length = this._buffer.Length;
				this._state = StateContent;
				return;
			case StateContent:
				this._buffer = new byte[65536];
				this._length = await this._input.ReadAsync(this._buffer);
				if (this._length > 0)
				{
					return;
				}
				this._state = StateSignature;
				break;
			case StateSignature:
				break;
			case StateSignatureOnly:
			{
				byte[] array2 = new byte[65536];
				int num2;
				do
				{
					num2 = await this._input.ReadAsync(array2);
				}
				while (num2 > 0);
				array2 = this._input.GetDigest();
				byte[] signature2 = this.CreateSignature(array2);
				this._buffer = (this._binary ? signature2 : StringUtil.EncodeBase64(signature2, 0, signature2.Length, true));
				this._length = this._buffer.Length;
				this._state = StateDone;
				DetachedSignStream.Log(this._logger, 1, "Signing complete", "INFO");
				return;
			}
			default:
				return;
			}
			ByteBuffer byteBuffer = new ByteBuffer();
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			byteBuffer.AppendString(this._boundary);
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			byteBuffer.AppendString("Content-Type: application/pkcs7-signature;  \tname=\"smime.p7s\"\r\n");
			byteBuffer.AppendString("Content-Disposition: attachment; filename=\"smime.p7s\"\r\n");
			if (this._binary)
			{
				byteBuffer.AppendString("Content-Transfer-Encoding: binary\r\n\r\n");
			}
			else
			{
				byteBuffer.AppendString("Content-Transfer-Encoding: base64\r\n\r\n");
			}
			byte[] array = null;
			if (this._hashAlgorithm != 0)
			{
				array = this._input.GetDigest();
			}
			byte[] signature = this.CreateSignature(array);
			byteBuffer.Append(this._binary ? signature : StringUtil.EncodeBase64(signature, 0, signature.Length, true));
			byteBuffer.Append(SecurityProviderBase.DoubleCrLfBytes);
			byteBuffer.AppendString(this._boundary + "--");
			byteBuffer.Append(SecurityProviderBase.CrLfBytes);
			this._buffer = byteBuffer.ToArray();
			this._length = this._buffer.Length;
			this._state = StateDone;
			DetachedSignStream.Log(this._logger, 1, "Signing complete", "INFO");
		}

		public byte[] CreateSignature(byte[] inputContent)
		{
			// Signs with the instance settings and no caller-supplied attribute sets, so
			// CreateSignerInfo builds its own signed attributes when _addSignedAttributes is set.
			return DetachedSignStream.BuildSignedData(inputContent, this._certificates, this._hashAlgorithm, this._addSignedAttributes, this._includeCertificates, this._includeChain, this._signingOption, this._usePss, this._signerIdentifierType, this._contentType, this._logger, this._capabilities, null, null);
		}

		public static byte[] BuildSignedData(byte[] input, ObjectList certs, int order, bool addSignedAttributes, bool includeCertificates, bool includeChain, bool signingOption, bool usePss, int signerIdentifierType, string signedContentType, IFileWriter logger, string capabilities, AttributeSet signedAttributes, AttributeSet unsignedAttributes)
		{
			byte[] array;
			try
			{
				// order selects the digest; an unknown value throws PdfException 10194 here,
				// before anything is built.
				DigestAlgorithmEntry digestAlgorithm = DetachedSignStream.CreateDigestAlgorithm(order);
				SignedDataContent2 signedData = new SignedDataContent2();
				// Version 1 SignedData with a single digest algorithm shared by every signer.
				signedData.Version.Value = 1;
				signedData.DigestAlgorithms.AddChild(digestAlgorithm);
				DetachedSignStream.Log(logger, 1, "Using signature hash algorithm: " + digestAlgorithm.algorithmId.ObjectId + " (" + AlgorithmNameNormalizer.GetAlgorithmName(digestAlgorithm.algorithmId.ObjectId) + ")", "SIGN");
				signedData.ContentInfo.contentTypeOid.ObjectId = signedContentType;
				// The content element is created but marked not encoded, which leaves eContent out
				// and keeps the signature detached; only the content type OID is written.
				signedData.ContentInfo.contentTag.Element = new Asn1Null();
				signedData.ContentInfo.contentTag.SetEncoded(false);
				signedData.CertificateSetTag.SetEncoded(includeCertificates);
				CertificateSet certificateSet = new CertificateSet();
				// Each certificate in certs becomes its own SignerInfo over the same input digest.
				// An empty list yields SignedData with no signers.
				for (int i = 0; i < certs.Count; i++)
				{
					Certificate2 certificate = (Certificate2)certs[i];
					DetachedSignStream.Log(logger, 1, "Signing with certificate \"" + CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuerIdentifier()) + "\"", "SIGN");
					EncryptedContentInfo certificateInfo = DetachedSignStream.ParseCertificate(certificate);
					SignerInfo2 item = DetachedSignStream.CreateSignerInfo(input, digestAlgorithm, addSignedAttributes, certificateInfo, certificate, signingOption, usePss, signerIdentifierType, capabilities, signedAttributes, unsignedAttributes, signedContentType);
					signedData.SignerInfos.AddChild(item);
					if (includeCertificates)
					{
						DetachedSignStream.AddCertificates(certificateSet, certificate, certificateInfo, includeChain);
					}
				}
				if (includeCertificates)
				{
					signedData.CertificateSetTag = certificateSet;
				}
				SignedDataVerifier.LogCertificates(logger, "SIGN", signedData);
				SignedDataVerifier.LogSignerInfos(logger, "SIGN", signedData);
				// Wraps the SignedData in a ContentInfo typed with the CMS signed-data OID and
				// returns its encoding.
				array = new ContentInfoDecoder
				{
					contentTypeOid = 
					{
						ObjectId = "1.2.840.113549.1.7.2"
					},
					contentTag = 
					{
						Element = signedData
					}
				}.GetEncodedBytes();
			}
			catch (Exception ex)
			{
				// PdfExceptions pass through unchanged; any other exception is wrapped with code
				// 10220, so callers see one exception type.
				if (ex is PdfException)
				{
					throw;
				}
				throw new PdfException(ex, 10220, "Unable to prepare signature: " + PdfException.GetMessage(ex));
			}
			return array;
		}

		/// <summary>
		/// Builds one SignerInfo. The value signed is the input itself when there are no signed
		/// attributes, or the digest of the encoded signed attributes when there are, so input must
		/// already be the content digest.
		/// </summary>
		public static SignerInfo2 CreateSignerInfo(byte[] input, DigestAlgorithmEntry hashAlg, bool addSignedAttributes, EncryptedContentInfo issuerSerialNumber, Certificate2 signingCert, bool signingOption, bool usePss, int signerIdentifierType, string capabilities, AttributeSet signedAttributes, AttributeSet unsignedAttributes, string contentType)
		{
			SignerInfo2 signerInfo = new SignerInfo2();
			byte[] array = input;
			if (signedAttributes != null)
			{
				// Caller-supplied attributes get content-type and message-digest added if they are
				// missing; this changes the caller's set.
				if (!signedAttributes.ContainsAttribute("1.2.840.113549.1.9.3"))
				{
					signedAttributes.BeginAttribute("1.2.840.113549.1.9.3").AddObjectIdentifier(contentType);
					signedAttributes.EndAttribute();
				}
				if (!signedAttributes.ContainsAttribute("1.2.840.113549.1.9.4"))
				{
					signedAttributes.BeginAttribute("1.2.840.113549.1.9.4").AddOctetString(input);
					signedAttributes.EndAttribute();
				}
				signerInfo.SignedAttributes = new AttributeSet();
				// The copy is taken under the [0] implicit tag (160) used inside SignerInfo. The
				// tag is then set back to SET (49, 0x31) because CMS hashes the SET OF encoding,
				// and a digest over the [0] form would not verify.
				signedAttributes.Tag = 160;
				signerInfo.SignedAttributes.CopyFrom(signedAttributes);
				signedAttributes.Tag = 49;
				array = DetachedSignStream.ComputeDigest(signedAttributes.GetEncoded(), hashAlg.algorithmId.ObjectId);
			}
			if (unsignedAttributes != null)
			{
				signerInfo.UnsignedAttributes = new AttributeSet();
				// Unsigned attributes take the [1] tag (161), and the caller's set keeps that tag
				// afterwards.
				unsignedAttributes.Tag = 161;
				signerInfo.UnsignedAttributes.CopyFrom(unsignedAttributes);
			}
			// These built-in attributes are added only when the caller gave none: content type,
			// current signing time, the content's message digest, and optional capabilities.
			if (addSignedAttributes && signedAttributes == null)
			{
				signerInfo.SignedAttributesTag.SetEncoded(true);
				PrivateKeyAttribute contentTypeAttribute = new PrivateKeyAttribute();
				contentTypeAttribute.AttributeType.ObjectId = "1.2.840.113549.1.9.3";
				Asn1ObjectIdentifier contentTypeOid = new Asn1ObjectIdentifier();
				contentTypeOid.ObjectId = contentType;
				contentTypeAttribute.Values.AddChild(contentTypeOid);
				signerInfo.SignedAttributesTag.AddChild(contentTypeAttribute);
				PrivateKeyAttribute signingTimeAttribute = new PrivateKeyAttribute();
				signingTimeAttribute.AttributeType.ObjectId = "1.2.840.113549.1.9.5";
				Asn1Time2 signingTime = new Asn1Time2();
				signingTime.SetCurrentTime();
				signingTimeAttribute.Values.AddChild(signingTime);
				signerInfo.SignedAttributesTag.AddChild(signingTimeAttribute);
				PrivateKeyAttribute messageDigestAttribute = new PrivateKeyAttribute();
				messageDigestAttribute.AttributeType.ObjectId = "1.2.840.113549.1.9.4";
				Asn1OctetString messageDigest = new Asn1OctetString();
				messageDigest.Content = array;
				messageDigestAttribute.Values.AddChild(messageDigest);
				signerInfo.SignedAttributesTag.AddChild(messageDigestAttribute);
				if (!StringUtil.IsNullOrEmpty(capabilities))
				{
					// Each comma-separated entry is "oid" or "oid-n". For "X-128" the capability
					// gets algorithm X with integer parameter 128, while "X" or "X-" leaves
					// parameters unencoded. A non-numeric n makes int.Parse throw.
					string[] array2 = StringUtil.Split(capabilities, ",");
					PrivateKeyAttribute capabilitiesAttribute = new PrivateKeyAttribute();
					capabilitiesAttribute.AttributeType.ObjectId = "1.2.840.113549.1.9.15";
					SmimeCapabilities smimeCapabilities = new SmimeCapabilities();
					for (int j = 0; j < array2.Length; j++)
					{
						string[] array3 = StringUtil.Split(array2[j], "-");
						SignerAlgorithm capability = new SignerAlgorithm();
						capability.algorithmId.ObjectId = array3[0];
						if (array3.Length > 1 && !StringUtil.IsNullOrEmpty(array3[1]))
						{
							Asn1Integer parameter = new Asn1Integer();
							parameter.Value = int.Parse(array3[1]);
							capability.parameters = parameter;
						}
						else
						{
							capability.parameters.SetEncoded(false);
						}
						smimeCapabilities.AddChild(capability);
					}
					capabilitiesAttribute.Values.AddChild(smimeCapabilities);
					signerInfo.SignedAttributesTag.AddChild(capabilitiesAttribute);
				}
				byte[] array4 = signerInfo.SignedAttributesTag.GetEncodedBytes();
				// The encoding comes out with the [0] tag, so its first byte is overwritten with
				// 0x31 (SET) before hashing, for the same reason as the caller-supplied path.
				array4[0] = 49;
				array = DetachedSignStream.ComputeDigest(array4, hashAlg.algorithmId.ObjectId);
			}
			byte[] array5;
			try
			{
				string text = AlgorithmNameNormalizer.GetAlgorithmName(hashAlg.algorithmId.ObjectId);
				// Only a PdfException from signing is rewrapped here; other exceptions rise to
				// BuildSignedData, which wraps them.
				array5 = SignatureHelper.SignHashWithOptions(signingCert, array, text, usePss, signingOption, 1);
			}
			catch (PdfException ex)
			{
				throw new PdfException(ex, 10220, "Unable to sign data");
			}
			// Type 0 identifies the signer by issuer and serial number (version 1). Type 1 uses
			// the subject key identifier (version 3), which the certificate must carry; this is
			// checked after signing. Any other value sets neither.
			if (signerIdentifierType == 0)
			{
				signerInfo.Version.Value = 1;
				signerInfo.IssuerAndSerial.Issuer = issuerSerialNumber.signedBundle.issuer;
				signerInfo.IssuerAndSerial.Issuer.RawValue = issuerSerialNumber.signedBundle.issuer.RawValue;
				signerInfo.IssuerAndSerial.SerialNumber = issuerSerialNumber.signedBundle.serialNumber;
				signerInfo.IssuerAndSerial.SerialNumber.Value = issuerSerialNumber.signedBundle.serialNumber.Content;
			}
			else if (signerIdentifierType == 1)
			{
				byte[] array6 = signingCert.GetSubjectKeyIdentifier();
				if (array6 == null || array6.Length == 0)
				{
					throw new PdfException(10198, "Certificate not contain SubjectKeyIdentifier extension");
				}
				signerInfo.Version.Value = 3;
				signerInfo.SubjectKeyIdentifier.Content = array6;
			}
			signerInfo.DigestAlgorithm = hashAlg;
			// Key kind 3 gets id-ecPublicKey whatever usePss says. Other keys get RSASSA-PSS when
			// usePss is set, with the digest OID passed for both hash positions, and rsaEncryption
			// otherwise.
			if (signingCert.GetKeyAlgorithmKind() == 3)
			{
				signerInfo.SignatureAlgorithm.algorithmId.ObjectId = "1.2.840.10045.2.1";
			}
			else if (usePss)
			{
				signerInfo.SignatureAlgorithm.algorithmId.ObjectId = "1.2.840.113549.1.1.10";
				PssParameters pssParameters = new PssParameters(hashAlg.algorithmId.ObjectId, hashAlg.algorithmId.ObjectId, -1);
				signerInfo.SignatureAlgorithm.parameters = pssParameters;
			}
			else
			{
				signerInfo.SignatureAlgorithm.algorithmId.ObjectId = "1.2.840.113549.1.1.1";
			}
			signerInfo.Signature.Content = array5;
			return signerInfo;
		}

		/// <summary>
		/// Maps order to a digest OID: 1 SHA-1, 2 MD5, 3 SHA-224, 4 SHA-256, 5 SHA-384, 6 SHA-512.
		/// Any other value, including 0, throws 10194.
		/// </summary>
		public static DigestAlgorithmEntry CreateDigestAlgorithm(int order)
		{
			DigestAlgorithmEntry digestAlgorithm = new DigestAlgorithmEntry();
			if (order == 1)
			{
				digestAlgorithm.algorithmId.ObjectId = "1.3.14.3.2.26";
			}
			else if (order == 2)
			{
				digestAlgorithm.algorithmId.ObjectId = "1.2.840.113549.2.5";
			}
			else if (order == 4)
			{
				digestAlgorithm.algorithmId.ObjectId = "2.16.840.1.101.3.4.2.1";
			}
			else if (order == 5)
			{
				digestAlgorithm.algorithmId.ObjectId = "2.16.840.1.101.3.4.2.2";
			}
			else if (order == 6)
			{
				digestAlgorithm.algorithmId.ObjectId = "2.16.840.1.101.3.4.2.3";
			}
			else
			{
				if (order != 3)
				{
					throw new PdfException(10194, "Unrecognized hash algorithm.");
				}
				digestAlgorithm.algorithmId.ObjectId = "2.16.840.1.101.3.4.2.4";
			}
			return digestAlgorithm;
		}

		/// <summary>
		/// Decodes the certificate's encoded bytes into the structure used both for the
		/// issuer-and-serial identifier and for the certificate set; any decoding failure becomes
		/// PdfException 10280.
		/// </summary>
		public static EncryptedContentInfo ParseCertificate(Certificate2 cert)
		{
			EncryptedContentInfo certificateInfo = new EncryptedContentInfo();
			try
			{
				certificateInfo.rawEncoding = cert.GetEncodedData();
				certificateInfo.DecodeComplete(certificateInfo.rawEncoding);
			}
			catch (Exception)
			{
				throw new PdfException(10280, "Unable to parse certificate.(Issuer=" + cert.GetIssuerIdentifier() + ", SerialNum=" + cert.GetSignatureAlgorithmName() + ")");
			}
			return certificateInfo;
		}

		/// <summary>
		/// Always adds the signing certificate. With includeOtherCerts it also adds chain entries
		/// from index 1 onward, skipping index 0. Nothing is deduplicated, so signers that share
		/// chain certificates add them once per signer.
		/// </summary>
		public static void AddCertificates(CertificateSet certs, Certificate2 signingCert, EncryptedContentInfo signingCertInfo, bool includeOtherCerts)
		{
			CertificateChoice3 choice = new CertificateChoice3();
			choice.SequenceOption = signingCertInfo;
			certs.AddChild(choice);
			Certificate2[] array = includeOtherCerts ? signingCert.GetChain() : null;
			if (array != null)
			{
				for (int i = 1; i < array.Length; i++)
				{
					CertificateChoice3 choice2 = new CertificateChoice3();
					EncryptedContentInfo certificateInfo = DetachedSignStream.ParseCertificate(array[i]);
					choice2.SequenceOption = certificateInfo;
					certs.AddChild(choice2);
				}
			}
		}

		/// <summary>
		/// Reverses CreateDigestAlgorithm for the six supported OIDs, giving the names
		/// CryptoEngine.ComputeHash takes; any other OID throws 10220.
		/// </summary>
		private static byte[] ComputeDigest(byte[] messageContent, string hashId)
		{
			string hashName = "";
			if (hashId.Equals("1.2.840.113549.2.5"))
			{
				hashName = "md5";
			}
			else if (hashId.Equals("1.3.14.3.2.26"))
			{
				hashName = "sha1";
			}
			else if (hashId.Equals("2.16.840.1.101.3.4.2.1"))
			{
				hashName = "sha-256";
			}
			else if (hashId.Equals("2.16.840.1.101.3.4.2.2"))
			{
				hashName = "sha-384";
			}
			else if (hashId.Equals("2.16.840.1.101.3.4.2.3"))
			{
				hashName = "sha-512";
			}
			else
			{
				if (!hashId.Equals("2.16.840.1.101.3.4.2.4"))
				{
					throw new PdfException(10220, "Unable to compute message digest.");
				}
				hashName = "sha-224";
			}
			return CryptoEngine.ComputeHash(hashName, messageContent);
		}

		private static void Log(IFileWriter logger, int level, string info, string tag)
		{
			// Writes only when a logger is set, its GetPosition() is at least level, and
			// IsComplete() returns true.
			if (logger != null && logger.GetPosition() >= level && logger.IsComplete())
			{
				logger.SetNamedValue(level, info, tag);
			}
		}

		/// <summary>
		/// State values for FillBuffer. StateSignature is entered from StateContent at end of
		/// input, and StateDone emits nothing.
		/// </summary>
		private const int StateHeader = 0;

		private const int StateContent = 1;

		private const int StateSignature = 3;

		private const int StateDone = 4;

		private const int StateSignatureOnly = 5;

		private const int StateReserved = 6;

		private DigestVerifyingStream _input;

		private string _boundary = "";

		private int _hashAlgorithm;

		private bool _binary;

		private bool _addSignedAttributes;

		private bool _includeCertificates;

		private bool _signingOption;

		private bool _usePss;

		private bool _includeChain = true;

		private int _signerIdentifierType;

		/// <summary>
		/// Defaults to the PKCS #7 data content type unless SetContentType replaces it.
		/// </summary>
		private string _contentType = "1.2.840.113549.1.7.1";

		private ObjectList _certificates = new ObjectList();

		private bool _signatureOnly;

		private string _capabilities = "";

		/// <summary>
		/// _buffer holds the current chunk, _position the next byte to hand out and _length the
		/// count of valid bytes; _position reaching _length triggers a refill.
		/// </summary>
		private int _length;

		private byte[] _buffer;

		private int _position;

		/// <summary>
		/// Starts at 0 (StateHeader), so multipart output is the default when SetSignatureOnly is
		/// never called.
		/// </summary>
		private int _state;

		private IFileWriter _logger;
	}
}
