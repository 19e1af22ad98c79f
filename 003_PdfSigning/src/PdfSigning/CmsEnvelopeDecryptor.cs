/*
 * Reads a CMS structure from a byte stream, removing a PEM wrapper or base64 text encoding when
 * present. It reports one detail record per signer entry to an ITextEvents sink. DecodeStream and
 * DecodeStreamAsync run the same loop: each 4096-byte read passes through PemStreamFilter, then
 * optionally through a Base64Decoder, then into FeedDecoder, which keeps undecoded tail bytes
 * between reads. Once the decoded SignedDataContent reports its signer list complete,
 * ReadRecipientInfos emits the records and reading stops. The filter and the pending bytes are
 * instance state, so an instance follows a single stream.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal class CmsEnvelopeDecryptor
	{
		internal CmsEnvelopeDecryptor(ITextEvents events)
		{
			this.events = events;
			this.contentDecoder = new ContentInfoDecoder();
			// Maps dotted attribute OIDs to the short labels used in distinguished names.
			CoreUtilities.SyncSet(this.OidNames, "1.2.840.113549.1.9.1", "E");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.3", "CN");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.6", "C");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.7", "L");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.8", "S");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.9", "STREET");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.10", "O");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.11", "OU");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.12", "T");
			CoreUtilities.SyncSet(this.OidNames, "2.5.4.17", "PostalCode");
		}

		/// <summary>
		/// When true, ReadRecipientInfos reports the raw algorithm OID instead of resolving a
		/// cipher name from it.
		/// </summary>
		public void SetLenientRecipientMatch(bool value)
		{
			this.lenientRecipientMatch = value;
		}

		public void DecodeStream(string streamId, ByteStream source)
		{
			Base64Decoder decoder = null;
			bool detectEncoding = true;
			int count = 0;
			int offset = 0;
			byte[] readBuffer = new byte[4096];
			byte[] data;
			try
			{
				// Once a PEM header is seen, base64 decoding is used for the rest of the stream.
				// Without one, only the first chunk is tested for ASCII text, and that result
				// holds for all later chunks.
				while ((count = source.Read(readBuffer)) > 0)
				{
					data = readBuffer;
					offset = 0;
					// When ProcessChunk returns false, the raw read buffer is used unchanged.
					if (this.pemFilter.ProcessChunk(data, 0, count))
					{
						data = this.pemFilter.GetOutputBuffer();
						offset = this.pemFilter.GetOutputOffset();
						count = this.pemFilter.GetOutputCount();
						if (decoder == null && this.pemFilter.IsInPemBody())
						{
							detectEncoding = false;
							decoder = new Base64Decoder();
						}
					}
					if (detectEncoding)
					{
						if (SecureMimeProcessor.IsAsciiHeaderText(data, offset, count))
						{
							decoder = new Base64Decoder();
						}
						detectEncoding = false;
					}
					if (decoder != null)
					{
						// The decoder may hold back up to three values of an unfinished quad until
						// the next chunk.
						data = decoder.Decode(data, offset, count);
						count = data.Length;
						offset = 0;
					}
					this.FeedDecoder(data, offset, count);
					// If the stream ends before the signer list is complete, the method returns
					// without reporting anything.
					if (this.contentDecoder.contentTag.Value is SignedDataContent && ((SignedDataContent)this.contentDecoder.contentTag.Value).signerInfos.IsComplete)
					{
						this.ReadRecipientInfos();
						break;
					}
				}
			}
			catch (IOException ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Follows the same steps as DecodeStream but awaits each read, so changes to either loop
		/// must be made in both.
		/// </summary>
		public async Task DecodeStreamAsync(string streamId, ByteStream source)
		{
			Base64Decoder decoder = null;
			bool detectEncoding = true;
			int count = 0;
			int offset = 0;
			byte[] readBuffer = new byte[4096];
			byte[] data;
			try
			{
				while ((count = await source.ReadAsync(readBuffer)) > 0)
				{
					data = readBuffer;
					offset = 0;
					if (this.pemFilter.ProcessChunk(data, 0, count))
					{
						data = this.pemFilter.GetOutputBuffer();
						offset = this.pemFilter.GetOutputOffset();
						count = this.pemFilter.GetOutputCount();
						if (decoder == null && this.pemFilter.IsInPemBody())
						{
							detectEncoding = false;
							decoder = new Base64Decoder();
						}
					}
					if (detectEncoding)
					{
						if (SecureMimeProcessor.IsAsciiHeaderText(data, offset, count))
						{
							decoder = new Base64Decoder();
						}
						detectEncoding = false;
					}
					if (decoder != null)
					{
						data = decoder.Decode(data, offset, count);
						count = data.Length;
						offset = 0;
					}
					this.FeedDecoder(data, offset, count);
					if (this.contentDecoder.contentTag.Value is SignedDataContent && ((SignedDataContent)this.contentDecoder.contentTag.Value).signerInfos.IsComplete)
					{
						this.ReadRecipientInfos();
						break;
					}
				}
			}
			catch (IOException ex)
			{
				throw new PdfException(ex);
			}
		}

		/// <summary>
		/// Checks the signed content type against a fixed OID and requires at least one entry. For
		/// each entry it then passes the issuer encoding, the upper-case hex serial, the upper-case
		/// hex subject key identifier and the key algorithm to events.SetDetail.
		/// </summary>
		private void ReadRecipientInfos()
		{
			try
			{
				SignedDataContent content = (SignedDataContent)this.contentDecoder.contentTag.Value;
				if (!content.signedAttributes.ContentType.Value.Equals("1.2.840.113549.1.7.1"))
				{
					throw new PdfException(10193, "Unrecognized encrypted content type.");
				}
				if (content.signerInfos.Count() == 0)
				{
					throw new PdfException(10192, "No RecipientInfos specified.");
				}
				for (int i = 0; i < content.signerInfos.Count(); i++)
				{
					byte[] array = ((SignerIdentifier2)content.signerInfos.Get(i)).subjectKeyIdentifier.Content;
					string text = StringUtil.ToHex(((SignerIdentifier2)content.signerInfos.Get(i)).issuerAndSerial.SerialNumber.Content).ToUpper(CultureInfo.InvariantCulture);
					string text2 = CertificateBuilder.EncodeBuffer(((SignerIdentifier2)content.signerInfos.Get(i)).issuerAndSerial.Issuer.Data);
					string keyAlgorithm = content.signedAttributes.EncryptionAlgorithm.Algorithm.Value;
					if (!this.lenientRecipientMatch)
					{
						Asn1Element2 parameters = content.signedAttributes.EncryptionAlgorithm.Parameters;
						int num = 0;
						// Without an encoded integer parameter, the cipher name is resolved with 0
						// as its second argument.
						if (parameters.GetEncoded() && parameters is Asn1Integer)
						{
							num = ((Asn1Integer)parameters).GetValue();
						}
						keyAlgorithm = SecureMimeProcessor.ResolveCipherName(content.signedAttributes.EncryptionAlgorithm.Algorithm.Value, num);
					}
					this.events.SetDetail(text2, text, StringUtil.ToHex(array).ToUpper(CultureInfo.InvariantCulture), keyAlgorithm);
				}
			}
			catch (Exception ex)
			{
				// Every failure, including the checks above, is rethrown as an SmimeException with
				// code 10192. If the failure was a PdfException, its own code is appended to the
				// message.
				string text3 = "Unable to decrypt message: get recipient info - " + PdfException.GetMessage(ex);
				if (ex is PdfException)
				{
					text3 = text3 + " (Code " + ((PdfException)ex).GetCode().ToString() + ")";
				}
				throw new SmimeException(10192, text3);
			}
		}

		/// <summary>
		/// Prepends bytes left over from earlier calls, lets the content decoder consume what it
		/// can, keeps the rest and returns the consumed count. Example: 10 pending plus 100 new
		/// bytes with 80 consumed leaves 30 pending.
		/// </summary>
		private int FeedDecoder(byte[] inBytes, int offset, int length)
		{
			byte[] array = new byte[this.pending.Length + length];
			Array.Copy(this.pending, 0, array, 0, this.pending.Length);
			Array.Copy(inBytes, offset, array, this.pending.Length, length);
			int num = this.contentDecoder.DecodeFrom(array, 0);
			this.pending = new byte[array.Length - num];
			Array.Copy(array, num, this.pending, 0, array.Length - num);
			return num;
		}

		protected internal Hashtable OidNames = new Hashtable();

		private ContentInfoDecoder contentDecoder;

		private ITextEvents events;

		private bool lenientRecipientMatch;

		private PemStreamFilter pemFilter = new PemStreamFilter();

		private byte[] pending = new byte[0];
	}
}
