/*
 * Wraps streamed content in a CMS signed-data envelope, and converts bytes to and from
 * quoted-printable form. CmsSigningStream encodes the envelope twice. The first encoding, at
 * construction, uses a zeroed digest and supplies the header. The second, made after the content
 * has passed through the digesting source, supplies the trailer with the real digest. Reads yield
 * the header, then octet-string chunks of content, then the trailer. QuotedPrintableDecoder
 * carries an unfinished escape over between calls, and QuotedPrintableEncodingStream buffers lines
 * from its source so it can insert soft breaks.
 */
using System;
using App.Core;
using System.Threading.Tasks;
using System.Threading;
namespace PdfSigning
{
	/// <summary>
	/// Holds signing inputs as plain fields; the strings start empty and data starts as
	/// SecurityProviderBase.EmptyBytes.
	/// </summary>
	internal class SigningOptions
	{
		public Certificate2 Certificate;
		public byte[] data = SecurityProviderBase.EmptyBytes;
		public string subject = "";
		public string issuer = "";
		public string reason = "";
		public string location = "";
		public SigningOptions()
		{
		}
	}

	/// <summary>
	/// Readable stream whose output is a complete signed-data encoding: a header, then the source's
	/// bytes as octet-string segments, then a trailer holding signer infos built from the digest
	/// the source computed.
	/// </summary>
	internal class CmsSigningStream : ByteStream
	{
		/// <summary>
		/// Read states advance in the order header, content, trailer, done; the value 2 is not
		/// used.
		/// </summary>
		private const int StateHeader = 0;

		private const int StateContent = 1;

		private const int StateTrailer = 3;

		private const int StateDone = 4;

		/// <summary>
		/// Room for the tag byte, one length-form byte and up to four length bytes put before each
		/// content chunk.
		/// </summary>
		private const int MaxOctetHeaderLength = 6;

		/// <summary>
		/// The source is read for content and, at end of content, asked for the digest of
		/// everything it delivered.
		/// </summary>
		private DigestVerifyingStream source;

		private int digestAlgorithm;

		private int signaturePolicy;

		private bool useSignedAttributes;

		private bool includeCertificates;

		private bool includeSigningTime;

		private bool includeChain;

		private bool includeSigningCertificate;

		private int length;

		private byte[] buffer;

		private byte[] header;

		private byte[] trailer;

		/// <summary>
		/// position and length index into buffer; a refill happens only once position reaches
		/// length.
		/// </summary>
		private int position;

		private int state;

		private ObjectList certificates;

		private IFileWriter logger;

		private string contentType = "1.2.840.113549.1.7.1";

		/// <summary>
		/// The first BuildEnvelope call runs with header still null, so it is a non-final pass that
		/// fixes the header bytes used for streaming. Its digest is a zero-filled array sized by
		/// the algorithm code (for example 20 bytes for code 1, 64 for code 6); any other code
		/// leaves it null.
		/// </summary>
		internal CmsSigningStream(DigestVerifyingStream source, bool useSignedAttributes, bool includeCertificates, bool includeChain, int digestAlgorithm, ObjectList certificates, bool includeSigningTime, bool includeSigningCertificate, int signaturePolicy, string contentType, IFileWriter logger)
		{
			this.source = source;
			this.useSignedAttributes = useSignedAttributes;
			this.includeCertificates = includeCertificates;
			this.includeChain = includeChain;
			this.digestAlgorithm = digestAlgorithm;
			this.certificates = certificates;
			this.includeSigningTime = includeSigningTime;
			this.includeSigningCertificate = includeSigningCertificate;
			this.signaturePolicy = signaturePolicy;
			this.contentType = contentType;
			this.logger = logger;
			byte[] placeholder = null;
			if (digestAlgorithm == 1)
			{
				placeholder = new byte[20];
			}
			else
			{
				if (digestAlgorithm == 2)
				{
					placeholder = new byte[16];
				}
				else
				{
					if (digestAlgorithm == 4)
					{
						placeholder = new byte[32];
					}
					else
					{
						if (digestAlgorithm == 5)
						{
							placeholder = new byte[48];
						}
						else
						{
							if (digestAlgorithm == 6)
							{
								placeholder = new byte[64];
							}
							else
							{
								if (digestAlgorithm == 3)
								{
									placeholder = new byte[28];
								}
							}
						}
					}
				}
			}
			this.BuildEnvelope(placeholder);
		}

		/// <summary>
		/// Returns -1 only when a refill produces no bytes, which happens once the state has passed
		/// done.
		/// </summary>
		public override int ReadByte()
		{
			if (this.position >= this.length)
			{
				this.Fill();
				if (this.length == 0)
				{
					return -1;
				}
			}
			return this.buffer[this.position++] & 255;
		}

		public override int Read(byte[] data)
		{
			return this.Read(data, 0, data.Length);
		}

		/// <summary>
		/// Asynchronous twin of Fill with identical state steps; only the content read awaits the
		/// source.
		/// </summary>
		private async Task FillAsync()
		{
			this.position = 0;
			this.length = 0;
			if (this.state == StateHeader)
			{
				// A copy is emitted so that later changes to header do not alter bytes already
				// handed out.
				this.buffer = StringUtil.CopyBytes(this.header);
				this.length = this.buffer.Length;
				this.state = StateContent;
				return;
			}
			if (this.state == StateContent)
			{
				this.buffer = new byte[65536];
				this.length = await this.source.ReadAsync(this.buffer);
				if (this.length > 0)
				{
					// Each chunk becomes its own definite-length octet string inside the
					// indefinite content. For a full 65536-byte read the header is 04 83 01 00 00,
					// so 5 bytes are prepended and length becomes 65541.
					byte[] array = new byte[this.length + MaxOctetHeaderLength];
					int num = CmsSigningStream.WriteOctetStringHeader(array, this.length);
					Array.Copy(this.buffer, 0, array, num, this.length);
					this.buffer = array;
					this.length += num;
					return;
				}
				// No return here: with the content exhausted, control falls through so the trailer
				// is produced in this same call.
				this.state = StateTrailer;
			}
			if (this.state == StateTrailer)
			{
				byte[] digest = null;
				if (this.digestAlgorithm != 0)
				{
					digest = this.source.GetDigest();
				}
				this.BuildEnvelope(digest);
				this.buffer = StringUtil.CopyBytes(this.trailer);
				this.length = this.buffer.Length;
				this.state = StateDone;
				CmsSigningStream.Log(this.logger, 1, "Signing complete", "INFO");
			}
		}

		/// <summary>
		/// Produces the next piece of output for the current state and advances the state. After
		/// done it leaves length at 0, which callers treat as end of stream.
		/// </summary>
		private void Fill()
		{
			this.position = 0;
			this.length = 0;
			if (this.state == StateHeader)
			{
				this.buffer = StringUtil.CopyBytes(this.header);
				this.length = this.buffer.Length;
				this.state = StateContent;
				return;
			}
			if (this.state == StateContent)
			{
				this.buffer = new byte[65536];
				this.length = this.source.Read(this.buffer);
				if (this.length > 0)
				{
					byte[] array = new byte[this.length + MaxOctetHeaderLength];
					int num = CmsSigningStream.WriteOctetStringHeader(array, this.length);
					Array.Copy(this.buffer, 0, array, num, this.length);
					this.buffer = array;
					this.length += num;
					return;
				}
				this.state = StateTrailer;
			}
			if (this.state == StateTrailer)
			{
				byte[] digest = null;
				if (this.digestAlgorithm != 0)
				{
					// The digest is only requested after the source returned 0, so it covers every
					// content byte already emitted; code 0 sends a null digest.
					digest = this.source.GetDigest();
				}
				this.BuildEnvelope(digest);
				this.buffer = StringUtil.CopyBytes(this.trailer);
				this.length = this.buffer.Length;
				this.state = StateDone;
				CmsSigningStream.Log(this.logger, 1, "Signing complete", "INFO");
			}
		}

		/// <summary>
		/// Encodes the whole envelope and splits it at HeaderLength. The header comes first, then
		/// the trailer. The header already emitted is the one from the constructor's pass; only the
		/// trailer of the final pass is used. isFinal is false on the first call and true on every
		/// later one.
		/// </summary>
		private void BuildEnvelope(byte[] digest)
		{
			bool isFinal = this.header != null;
			EncodedPart part = CmsSigningStream.BuildSignedData(null, digest, this.useSignedAttributes, this.includeCertificates, this.includeChain, this.digestAlgorithm, this.certificates, this.includeSigningTime, this.includeSigningCertificate, this.signaturePolicy, this.contentType, isFinal, null, null, this.logger);
			this.header = StringUtil.SubArray(part.Bytes, 0, part.HeaderLength);
			this.trailer = StringUtil.SubArray(part.Bytes, part.HeaderLength, part.Bytes.Length - part.HeaderLength);
		}

		/// <summary>
		/// Builds version-1 signed data with one digest algorithm and one signer info per
		/// certificate in the list, then wraps it in an outer ContentInfo whose type is the
		/// signed-data identifier. A null content gives an indefinite octet stream that later
		/// chunks fill; otherwise the content is embedded in one octet string.
		/// </summary>
		private static EncodedPart BuildSignedData(byte[] content, byte[] digest, bool useSignedAttributes, bool includeCertificates, bool includeChain, int digestAlgorithm, ObjectList certificates, bool includeSigningTime, bool includeSigningCertificate, int signaturePolicy, string contentType, bool isFinal, AttributeSet signedAttributes, AttributeSet unsignedAttributes, IFileWriter logger)
		{
			DigestAlgorithmEntry digestEntry = DetachedSignStream.GetDigestAlgorithm(digestAlgorithm);
			SignedDataContent2 signedData = new SignedDataContent2();
			signedData.Version.Value = 1;
			signedData.DigestAlgorithms.AddChild(digestEntry);
			signedData.ContentInfo.contentTypeOid.Value = contentType;
			if (content == null)
			{
				signedData.ContentInfo.contentTag.Content = new IndefiniteOctetStream();
			}
			else
			{
				signedData.ContentInfo.contentTag.Content = new Asn1OctetString(content);
			}
			signedData.ContentInfo.contentTag.SetEncoded(true);
			signedData.CertificateSetTag.SetEncoded(includeCertificates);
			// The algorithm is logged on the non-final pass, and each certificate's issuer on the
			// final one, so each message appears once per signature.
			if (!isFinal)
			{
				CmsSigningStream.Log(logger, 1, "Using signature hash algorithm: " + digestEntry.algorithmId.Value + " (" + AlgorithmNameNormalizer.GetName(digestEntry.algorithmId.Value) + ")", "SIGN");
			}
			CertificateSet certificateSet = new CertificateSet();
			for (int i = 0; i < certificates.Count; i++)
			{
				Certificate2 certificate = (Certificate2)certificates[i];
				if (isFinal)
				{
					CmsSigningStream.Log(logger, 1, "Signing with certificate \"" + CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuerIdentifier()) + "\"", "SIGN");
				}
				EncryptedContentInfo signerAlgorithm = DetachedSignStream.GetSignerAlgorithm(certificate);
				if (includeCertificates)
				{
					DetachedSignStream.AddCertificates(certificateSet, certificate, signerAlgorithm, includeChain);
				}
				signedData.SignerInfos.AddChild(DetachedSignStream.CreateSignerInfo(digest, digestEntry, useSignedAttributes, signerAlgorithm, certificate, includeSigningTime, includeSigningCertificate, signaturePolicy, "", signedAttributes, unsignedAttributes, contentType));
			}
			// The filled set replaces the tag object only when certificates are included;
			// otherwise the tag stays marked as not encoded.
			if (includeCertificates)
			{
				signedData.CertificateSetTag = certificateSet;
			}
			SignedDataVerifier.LogCertificates(logger, "SIGN", signedData);
			SignedDataVerifier.LogSignerInfos(logger, "SIGN", signedData);
			return new ContentInfoDecoder
			{
				contentTypeOid = 
				{
					Value = "1.2.840.113549.1.7.2"
				},
				contentTag = 
				{
					Content = signedData
				}
			}.EncodeToBuffer();
		}

		/// <summary>
		/// One-shot variant: returns the whole encoding, with no header and trailer split, and
		/// passes the caller's attribute sets through.
		/// </summary>
		public static byte[] Sign(byte[] content, byte[] digest, bool useSignedAttributes, bool includeCertificates, bool includeChain, int digestAlgorithm, ObjectList certificates, bool includeSigningTime, bool includeSigningCertificate, int signaturePolicy, string contentType, bool isFinal, AttributeSet signedAttributes, AttributeSet unsignedAttributes, IFileWriter logger)
		{
			return CmsSigningStream.BuildSignedData(content, digest, useSignedAttributes, includeCertificates, includeChain, digestAlgorithm, certificates, includeSigningTime, includeSigningCertificate, signaturePolicy, contentType, isFinal, signedAttributes, unsignedAttributes, logger).Bytes;
		}

		/// <summary>
		/// Keeps refilling until count bytes are copied or the stream ends, so a short result means
		/// end of data; at the end it returns 0 rather than -1.
		/// </summary>
		public override int Read(byte[] data, int offset, int count)
		{
			int num = 0;
			while (num < count)
			{
				if (this.position >= this.length)
				{
					this.Fill();
				}
				if (this.length <= 0)
				{
					break;
				}
				int num2 = Math.Min(count - num, this.length - this.position);
				Array.Copy(this.buffer, this.position, data, offset + num, num2);
				num += num2;
				this.position += num2;
			}
			return num;
		}

		public override async Task<int> ReadAsync(byte[] data)
		{
			return await this.ReadAsync(data, 0, data.Length);
		}

		public override async Task<int> ReadAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			int num = 0;
			while (num < count)
			{
				if (this.position >= this.length)
				{
					await this.FillAsync();
				}
				if (this.length <= 0)
				{
					break;
				}
				int num2 = Math.Min(count - num, this.length - this.position);
				Array.Copy(this.buffer, this.position, data, offset + num, num2);
				num += num2;
				this.position += num2;
			}
			return num;
		}

		/// <summary>
		/// Adds the bytes left in the current buffer to what the source reports, and clamps
		/// negative totals to 0. It ignores the header and trailer not yet produced.
		/// </summary>
		public override int Available()
		{
			int num = this.length - this.position + this.source.Available();
			if (num <= 0)
			{
				return 0;
			}
			return num;
		}

		public override void Flush()
		{
			this.source.Close();
		}

		/// <summary>
		/// Writes an ASN.1 octet-string tag (4) and a length, and returns the bytes written.
		/// Lengths below 128 use one byte. Otherwise the first byte is 0x80 plus the count of
		/// significant length bytes, followed by those bytes high first. For example, 300 (0x012C)
		/// gives 04 82 01 2C and returns 4.
		/// </summary>
		private static int WriteOctetStringHeader(byte[] target, int contentLength)
		{
			int num = 0;
			target[num++] = 4;
			if (contentLength < 128)
			{
				target[num++] = (byte)contentLength;
			}
			else
			{
				int num2 = 0;
				for (int i = 0; i < 4; i++)
				{
					if (contentLength >> 8 * i != 0)
					{
						num2 = i + 1;
					}
				}
				target[num++] = (byte)(num2 | 128);
				int num3 = num2;
				while (num3 > 0)
				{
					target[num++] = (byte)(contentLength >> 8 * (num3 - 1) & 255);
					num3--;
				}
			}
			return num;
		}

		/// <summary>
		/// Writes only if a writer exists, its GetPosition() is at least level, and IsComplete() is
		/// true.
		/// </summary>
		private static void Log(IFileWriter writer, int level, string message, string category)
		{
			if (writer != null && writer.GetPosition() >= level && writer.IsComplete())
			{
				writer.SetNamedValue(level, message, category);
			}
		}
	}

	/// <summary>
	/// Decodes quoted-printable incrementally. Bytes that cannot yet be decoded (an '=' near the
	/// end of the input) are kept in pending and prepended to the next call's input.
	/// </summary>
	internal class QuotedPrintableDecoder
	{
		internal byte[] pending = new byte[0];

		public QuotedPrintableDecoder()
		{
		}

		/// <summary>
		/// Literal bytes pass through unchanged. "=" followed by CR LF is a soft break and produces
		/// nothing. "=" followed by two hex digits in either case becomes one byte; for example
		/// "=3d" gives 3&lt;&lt;4 | 13 = 0x3D. Any other escape throws.
		/// </summary>
		public byte[] Decode(byte[] data, int offset, int count)
		{
			byte[] array = new byte[1];
			byte[] array2 = new byte[this.pending.Length + count];
			Array.Copy(this.pending, 0, array2, 0, this.pending.Length);
			Array.Copy(data, offset, array2, this.pending.Length, count);
			ByteBuffer output = new ByteBuffer();
			int num;
			int i = 0;
			byte[] array3 = new byte[2];
			while (i < array2.Length)
			{
				int num2 = i;
				num = array2[num2++];
				if (num == 61)
				{
					// Each break exits with i still at the '=', so the whole incomplete escape is
					// saved to pending.
					if (num2 >= array2.Length)
					{
						break;
					}
					int first = array2[num2++];
					// A second '=' is accepted only when CR LF follows it; the byte after the CR
					// LF is then taken as the first hex digit.
					if (first == 61)
					{
						if (num2 + 2 >= array2.Length)
						{
							break;
						}
						if (array2[num2++] != 13 || array2[num2++] != 10)
						{
							throw new PdfException(1, "Protocol error.");
						}
						first = array2[num2++];
					}
					array3[0] = (byte)first;
					if (num2 >= array2.Length)
					{
						break;
					}
					array3[1] = array2[num2++];
					if (array3[0] == 13 && array3[1] == 10)
					{
						i = num2;
						continue;
					}
					if (((array3[0] >= 48 && array3[0] <= 57) || (array3[0] >= 65 && array3[0] <= 70) || (array3[0] >= 97 && array3[0] <= 102)) && ((array3[1] >= 48 && array3[1] <= 57) || (array3[1] >= 65 && array3[1] <= 70) || (array3[1] >= 97 && array3[1] <= 102)))
					{
						// Hex digits are turned into values by subtracting 87 for lowercase, 55
						// for uppercase and 48 for decimal digits.
						byte b2 = (byte)(array3[0] - ((array3[0] > 96) ? 87 : ((array3[0] > 64) ? 55 : 48)) << 4 & 240);
						b2 |= (byte)(array3[1] - ((array3[1] > 96) ? 87 : ((array3[1] > 64) ? 55 : 48)) & 15);
						array[0] = (byte)(b2 & 255);
						output.Write(array, 0, 1);
					}
					else
					{
						throw new PdfException(1, "Protocol error.");
					}
				}
				else
				{
					output.WriteByte(num);
				}
				i = num2;
			}
			this.pending = StringUtil.SubArray(array2, i, array2.Length - i);
			return output.ToArray();
		}
	}

	/// <summary>
	/// Encodes a source stream as quoted-printable, with lines of at most 76 characters before the
	/// break. Source CR LF pairs become hard breaks. Lines that grow too long are split with a
	/// trailing '=' soft break.
	/// </summary>
	internal class QuotedPrintableEncodingStream : ByteStream
	{
		private const int BufferSize = 16384;

		/// <summary>
		/// Fill stops once output passes this mark; the 100-byte gap leaves room for the line flush
		/// that can follow each check.
		/// </summary>
		private const int FillThreshold = 16284;

		private int readOffset;

		private int outputLength;

		private int lineLength;

		private ByteStream source;

		private byte[] outputBuffer = new byte[16384];

		/// <summary>
		/// A byte already read from the source when Fill stopped early. It is consumed first on the
		/// next Fill, and -1 means there is none.
		/// </summary>
		private int pendingByte = -1;

		private byte[] lineBuffer = new byte[128];

		private static byte[] HexDigits = new byte[]
		{
			48,
			49,
			50,
			51,
			52,
			53,
			54,
			55,
			56,
			57,
			65,
			66,
			67,
			68,
			69,
			70
		};

		public QuotedPrintableEncodingStream(ByteStream source)
		{
			this.source = source;
		}

		/// <summary>
		/// Refills only when the buffer is empty, and returns at most what is buffered, so one call
		/// may return fewer than count bytes. End of data is reported as -1.
		/// </summary>
		public override int Read(byte[] data, int offset, int count)
		{
			if (this.outputLength == 0)
			{
				this.readOffset = 0;
				this.Fill();
				if (this.outputLength == 0)
				{
					return -1;
				}
			}
			int num = (this.outputLength > count) ? count : this.outputLength;
			Array.Copy(this.outputBuffer, this.readOffset, data, offset, num);
			this.readOffset += num;
			this.outputLength -= num;
			return num;
		}

		/// <summary>
		/// For overlong lines, the split point is the first '=' found from index 73 up to
		/// lineLength-3, so that an escape is not cut; otherwise the split is at 75. For example,
		/// an escape starting at 74 moves whole to the next line. The rest of the line is shifted
		/// to the front and kept. A full line instead ends with trailing space or tab rewritten as
		/// =20 or =09. Both cases end with CR LF.
		/// </summary>
		private void FlushLine()
		{
			int num = 75;
			if (this.lineLength > 76)
			{
				for (int i = 73; i < this.lineLength - 2; i++)
				{
					if (this.lineBuffer[i] == 61)
					{
						num = i;
						break;
					}
				}
				Array.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputLength, num);
				this.outputLength += num;
				this.lineLength -= num;
				this.outputBuffer[this.outputLength++] = 61;
				Array.Copy(this.lineBuffer, num, this.lineBuffer, 0, this.lineLength);
			}
			else
			{
				if (this.lineLength > 0)
				{
					Array.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputLength, this.lineLength);
					this.outputLength += this.lineLength;
					this.lineLength = 0;
					byte b = this.outputBuffer[this.outputLength - 1];
					if (b == 32 || b == 9)
					{
						this.outputBuffer[this.outputLength - 1] = 61;
						this.outputBuffer[this.outputLength++] = QuotedPrintableEncodingStream.HexDigits[b >> 4 & 15];
						this.outputBuffer[this.outputLength++] = QuotedPrintableEncodingStream.HexDigits[b & 15];
					}
				}
			}
			this.outputBuffer[this.outputLength++] = 13;
			this.outputBuffer[this.outputLength++] = 10;
		}

		/// <summary>
		/// Bytes 33 to 126 except '=', plus space and tab, are copied literally; every other byte
		/// becomes =XX in uppercase hex. A CR not followed by LF is encoded as =0D, and the byte
		/// read after it is processed next through num2.
		/// </summary>
		private void Fill()
		{
			int num = -1;
			int num2 = -1;
			if (this.pendingByte == -1)
			{
				num = this.source.ReadByte();
			}
			else
			{
				num = this.pendingByte;
				this.pendingByte = -1;
			}
			while (num != -1)
			{
				if (num == 13 && (num2 = this.source.ReadByte()) == 10)
				{
					this.FlushLine();
					num2 = -1;
					num = this.source.ReadByte();
					if (this.outputLength > FillThreshold)
					{
						this.pendingByte = num;
						break;
					}
					continue;
				}
				if ((num >= 32 && num <= 60) || (num >= 62 && num <= 126) || num == 9)
				{
					this.lineBuffer[this.lineLength++] = (byte)num;
				}
				else
				{
					this.lineBuffer[this.lineLength++] = 61;
					this.lineBuffer[this.lineLength++] = QuotedPrintableEncodingStream.HexDigits[num >> 4 & 15];
					this.lineBuffer[this.lineLength++] = QuotedPrintableEncodingStream.HexDigits[num & 15];
				}
				if (this.lineLength > 76)
				{
					this.FlushLine();
				}
				if (num2 == -1)
				{
					num = this.source.ReadByte();
				}
				else
				{
					num = num2;
					num2 = -1;
				}
				if (this.outputLength > FillThreshold)
				{
					this.pendingByte = num;
					break;
				}
			}
			// Once the source is exhausted, the last partial line is output without a CR LF; if a
			// byte is pending, the line is kept for the next Fill.
			if (this.pendingByte == -1 && this.lineLength > 0)
			{
				Array.Copy(this.lineBuffer, 0, this.outputBuffer, this.outputLength, this.lineLength);
				this.outputLength += this.lineLength;
				this.lineLength = 0;
			}
		}

		public override int ReadByte()
		{
			if (this.outputLength == 0)
			{
				this.readOffset = 0;
				this.Fill();
				if (this.outputLength == 0)
				{
					return -1;
				}
			}
			this.outputLength--;
			return this.outputBuffer[this.readOffset++] & 255;
		}

		/// <summary>
		/// Same logic as Read, with the synchronous Fill run inline.
		/// </summary>
		public override async Task<int> ReadAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			if (this.outputLength == 0)
			{
				this.readOffset = 0;
				this.Fill();
				if (this.outputLength == 0)
				{
					return -1;
				}
			}
			int num = (this.outputLength > count) ? count : this.outputLength;
			Array.Copy(this.outputBuffer, this.readOffset, data, offset, num);
			this.readOffset += num;
			this.outputLength -= num;
			return num;
		}

		public override int Read(byte[] data)
		{
			return this.Read(data, 0, data.Length);
		}

		public override void Flush()
		{
			this.source.Flush();
		}

		public override async Task<int> ReadAsync(byte[] data)
		{
			return await this.ReadAsync(data, 0, data.Length);
		}
	}
}
