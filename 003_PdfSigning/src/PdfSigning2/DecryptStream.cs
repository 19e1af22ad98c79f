/*
 * Decrypts a CMS enveloped message fed in pieces and writes the plaintext to an output sink.
 * ProcessInput strips PEM armour or detected base64, then hands the bytes to a ContentInfo2
 * decoder that holds this object as its IStreamWriter. Ciphertext arriving in WriteStreamBytes is
 * decrypted in block-aligned batches, or held whole when the transform is incremental (GCM).
 * FinishDecrypt must follow the last ProcessInput call; it flushes held bytes, runs the final
 * transform and writes the final block.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Sockets;
namespace PdfSigning2
{
	internal partial class DecryptStream : IStreamWriter
	{
		//Buffer size
		private const int DetectionBufferSize = 512;
		private string contentType;
		private IStreamSink sink;
		private ContentInfo2 contentInfo;
		//crypto
		private System.Security.Cryptography.ICryptoTransform transform;
		//Used to keep track of cipher buffer
		private int pendingCount;
		private byte[] pendingBlock;
		//Crypto buffer
		private int bufferedCount;
		private byte[] inputBuffer = new byte[ 65536 ];
		private Base64Decoder base64Decoder;
		private App.CertificateStorage.ObjectList certificates = new App.CertificateStorage.ObjectList();
		protected internal Hashtable oidNames = new Hashtable();
		private bool detectEncoding = true;
		/// <summary>
		/// Bytes from earlier ProcessInput calls not yet consumed by contentInfo; they are
		/// prepended to the next input.
		/// </summary>
		private byte[] remainder = new byte[ 0 ];
		private string recipientIssuer;
		private string contentName;
		/// <summary>
		/// When set, a failing TransformFinalBlock in FinishDecrypt is not thrown and an empty
		/// final block is written; SetAutoDecrypt clears it.
		/// </summary>
		private bool decryptFailed;
		private bool strictMode;
		private int recipientIndex;
		//Base64
		private ByteBuffer2 detectionBuffer = new ByteBuffer2();
		private IDocumentLogger documentLogger;
		//debug
		private IDataStream logger;
		private PemBlockParser pemParser = new PemBlockParser();
		//gcm
		private bool isAuthenticated;
		private ByteBuffer2 authBuffer;
		private string recipientSerial = "";
		private bool autoDecrypt = true;
		private ByteBuffer2 workBuffer = new ByteBuffer2();
		/// <summary>
		/// The certificate must exist and have a stored key (10222). At least one of issuer, serial
		/// or the certificate's own serial must be non-empty (10201).
		/// </summary>
		internal DecryptStream(IDocumentLogger docLogger, IStreamSink output, Certificate2 certificate, string issuer, string serial)
		{
			this.documentLogger = docLogger;
			this.sink = output;
			this.certificates.Clear();
			this.certificates.Add(certificate);
			this.contentInfo = new ContentInfo2(((IStreamWriter)(this)));
			this.recipientIssuer = issuer;
			this.recipientSerial = serial;
			this.autoDecrypt = true;
			//
			this.decryptFailed = false;
			//
			SystemUtilities.SetSynchronized(this.oidNames, "1.2.840.113549.1.9.1", "E");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.3", "CN");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.6", "C");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.7", "L");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.8", "S");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.9", "STREET");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.10", "O");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.11", "OU");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.12", "T");
			SystemUtilities.SetSynchronized(this.oidNames, "2.5.4.17", "PostalCode");
			//
			if (certificate == null || !(certificate.HasStoredKey()))
			{
				throw new EngineException(10222, "No digital id was specified.");
			}
			//
			//is the specified certificate identifiable?
			System.String serialNumber = certificate.GetSerialNumber();
			if (issuer == null || issuer.Length == 0)
			{
				if (serial == null || serial.Length == 0)
				{
					if (serialNumber == null || serialNumber.Length == 0)
					{
						throw new EngineException(10201, "No recipient info could be matched with this certificate.  Please select another certificate or set the RecipientCert configuration.");
					}
				}
			}
		}
		//
		public void AddCertificate(Certificate2 certificate)
		{
			this.certificates.Add(certificate);
		}
		//
		public string GetContentType()
		{
			return this.contentType;
		}
		//
		public string GetContentName()
		{
			return this.contentName;
		}
		//
		public void SetAutoDecrypt(bool value)
		{
			this.autoDecrypt = value;
			this.decryptFailed = false;
		}
		//
		public bool IsDecryptFailed()
		{
			if(this.decryptFailed)
				return true;
			return false;
		}
		//
		public void SetStrictMode(bool value)
		{
			this.strictMode = value;
		}
		//
		public void SetLogger(IDataStream value)
		{
			this.logger = value;
		}
		//
		public int GetRecipientIndex()
		{
			return this.recipientIndex;
		}
		//
		public int ProcessInput(byte[] input, int offset, int count)
		{
			// When the PEM parser takes the input, work continues on its buffer; a zero length
			// means nothing was handed over yet, so 0 is returned.
			if(this.pemParser.Feed(input, offset, count))
			{
				input = this.pemParser.GetBuffer();
				offset = this.pemParser.GetOffset();
				count = this.pemParser.GetLength();
				//
				if(count == 0)
				{
					return 0;
				}
				//
				if(this.pemParser.IsComplete())
				{
					Log(this.logger, 1, "INFO", "Input message PEM encoded");
				}
				//
				if(this.base64Decoder == null)
				{
					// A complete PEM block is base64 text, so a decoder is created once and
					// content detection is switched off.
					if(this.pemParser.IsComplete())
					{
						this.detectEncoding = false;
						this.base64Decoder = new Base64Decoder();
					}
				}
			}
			//
			if(this.detectEncoding)
			{
				// Input is held until 512 bytes have been gathered, so early calls return 0. The
				// buffer is then set to null, so later calls skip this step.
				if(this.detectionBuffer != null)
				{
					//
					this.detectionBuffer.AppendRange(input, offset, offset + count);
					//
					if(this.detectionBuffer.GetLength() < DetectionBufferSize)
					{
						return 0;
					}
					//
					input = this.detectionBuffer.ToArray();
					offset = 0;
					count = input.Length;
					this.detectionBuffer = null;
				}
				//
				if (MimeSecurityReader.IsPlainTextBlock(input, offset, count))
				{
					Log(this.logger, 1, "INFO", "Input message Base64 encoded");
					//
					this.base64Decoder = new Base64Decoder();
				}
				this.detectEncoding = false;
			}
			if(this.base64Decoder != null)
			{
				//
				input = this.base64Decoder.Decode(input, offset, count);
				//
				offset = 0;
				count = input.Length;
			}
			// The return counts bytes consumed from remainder plus input, not from input alone.
			// Example: 10 left over, 100 new and 90 consumed leaves 20 and returns 90.
			byte[] combined = new byte[(this.remainder.Length + count)];
			App.CertificateStorage.ArrayUtil.Copy(this.remainder, 0, combined, 0, this.remainder.Length);
			App.CertificateStorage.ArrayUtil.Copy(input, offset, combined, this.remainder.Length, count);
			//
			int consumed = this.contentInfo.Decode(combined, 0);
			this.remainder = new byte[(combined.Length - consumed)];
			App.CertificateStorage.ArrayUtil.Copy(combined, consumed, this.remainder, 0, combined.Length - consumed);
			//
			return consumed;
		}
		//
		public void WriteStreamBytes(byte[] data, int offset, int count)
		{
			// The decryptor is created on the first ciphertext chunk, and its type fixes the path
			// for the whole message.
			if(this.transform == null)
			{
				this.CreateDecryptor();
				//
				this.isAuthenticated = (this.transform is IIncrementalCryptoTransform);
				if (this.isAuthenticated)
				{
					this.authBuffer = new ByteBuffer2();
				}
			}
			///
			if(this.isAuthenticated)
			{
				this.BufferAuthenticatedData(data, offset, count);
				return;
			}
			//
			if (this.bufferedCount + count >= this.inputBuffer.Length)
			{
				byte[] block = new byte[(this.bufferedCount + count)];
				App.CertificateStorage.ArrayUtil.Copy(this.inputBuffer, 0, block, 0, this.bufferedCount);
				App.CertificateStorage.ArrayUtil.Copy(data, offset, block, this.bufferedCount, count);
				//
				this.DecryptBlocks(block, 0, block.Length);
				//
				this.bufferedCount = 0;
				return;
			}
			App.CertificateStorage.ArrayUtil.Copy(data, offset, this.inputBuffer, this.bufferedCount, count);
			this.bufferedCount += count;
		}
		//
		private void BufferAuthenticatedData(byte[] data, int offset, int count)
		{
			this.authBuffer.AppendRange(data, offset, offset + count);
		}
		//
		private void FinishAuthenticated()
		{
			SignedDataWithAttributes signedData = ((SignedDataWithAttributes)(this.contentInfo.ExplicitContent.Inner));
			byte[] nonce = ((PbeParameters2)(signedData.Body.Digest.Parameters)).Salt.content;
			byte[] tag = signedData.ContentDigest.content;
			ByteBuffer2 aad = new ByteBuffer2();
			// The AAD is rebuilt from the header and content of SignedAttributes. An
			// indefinite-length header (second byte 0x80) gets two zero end-of-contents bytes, and
			// a leading 0xA1 tag becomes the SET tag 0x31.
			if (signedData.SignedAttributes.RawEncoding != null)
			{
				byte[] header = signedData.SignedAttributes.RawEncoding;
				aad.Append(header);
				aad.Append(signedData.SignedAttributes.content);
				if ((header.Length == 2) && (header[1] == 0x80))
				{
					aad.Append(new byte[ 2 ]);
				}
				if (aad.GetByte(0) == 0xA1)
				{
					aad.GetBuffer()[ 0 ] = (byte)0x31;
				}
			}
			//
			try
			{
				// The tag length is given in bits, e.g. a 16-byte tag gives 128.
				if (PdfConstants.UseCng)
				{
					((CngAesBase.CngDecryptor)this.transform).ProcessAad(nonce, aad.ToArray(), tag, tag.Length * 8);
				}
				else
				{
					((GcmAlgorithm.GcmDecryptor)this.transform).ProcessAad(nonce, aad.ToArray(), tag, tag.Length * 8);
				}
			}
			catch (Exception ex)
			{
				throw new EngineException(10284, "Failed to decrypt AES-GCM encrypted data: " + EngineException.FormatMessage(ex));
			}
			//
			byte[] plain = PdfConstants.EmptyBytes;
			try
			{
				// All ciphertext was held in authBuffer, so plaintext is released only after the
				// tag has been supplied, in one final write.
				plain = this.transform.TransformFinalBlock(this.authBuffer.GetBuffer(), 0, this.authBuffer.GetLength());
			}
			catch (Exception ex)
			{
				throw new CryptoException(10220, "Unknown AES-GCM crypto error: " + EngineException.FormatMessage(ex));
			}
			//
			this.sink.WriteStreamBlock(plain, 0, plain.Length, true);
		}
		//
		private static bool IssuerMatches(string issuerDn, NameWithExtensions issuerSerial)
		{
			string expected = CertificateHelper.NormalizeDn(CertificateHelper.ToBase64(issuerSerial.Name.Entries));
			string actual = CertificateHelper.NormalizeDn(issuerDn);
			return expected.Equals(actual);
		}
		//
		private int FindCertificateIndex(NameWithExtensions issuerSerial, byte[] keyIdentifier, App.CertificateStorage.ObjectList candidates, string[] matchedIssuer)
		{
			// Takes the first candidate whose serial and issuer both match, or whose subject key
			// identifier equals keyIdentifier. Returns -1 for an empty list or no match, and sets
			// matchedIssuer[0] only on an issuer and serial match.
			int found = -1;
			if ((candidates == null) || (candidates.Count == 0))
			{
				return -1;
			}
			byte[] serialBytes = new BigNumber(1, issuerSerial.SerialNumber.content).ToByteArray();
			for (var index = 0; (index < candidates.Count); index += 1)
			{
				Certificate2 digitalId = ((Certificate2)(candidates[index]));
				//if we have also issuerSerial
				string serial = digitalId.GetSerialNumber();
				// Odd-length hex serials get a leading zero to convert into whole bytes, e.g. ABC
				// becomes 0ABC.
				serial = (((serial.Length % 2) != 1) ? serial : ("0" + serial));
				if (!StringHelper.IsNullOrEmpty(serial))
				{
					byte[] certSerial = StringHelper.HexToBytes(serial);
					if (CertificateHelper.BigIntegersEqual(serialBytes, certSerial)
					&& IssuerMatches(digitalId.GetIssuerDn(), issuerSerial))
					{
						found = index;
						matchedIssuer[0] = digitalId.GetIssuerDn();
						break;
					}
				}
				byte[] subjectKeyId = digitalId.GetSubjectKeyIdentifier();
				if ((subjectKeyId != null) && (subjectKeyId.Length != 0) && BytesEqual(keyIdentifier, subjectKeyId))
				{
					found = index;
					break;
				}
			}
			return found;
		}
		//
		public static void LogRecipients(IDataStream target, SignedDataContent content, string label)
		{
			// Writes only at verbosity 2 or more; the encrypted key bytes appear only at level 3.
			if (target == null || target.GetPosition() < 2 || !target.IsComplete())
				return;
			//
			Log(target, 2, label, "RecipientInfo count: " + content.Signers.ChildCount().ToString());
			for (var index = 0; index < content.Signers.ChildCount(); index += 1)
			{
				EncryptedContentInfo info = (EncryptedContentInfo)content.Signers.GetChild(index);
				Log(target, 2, label, "-----BEGIN RecipientInfo " + index.ToString() + "-----");
				Log(target, 2, label, "CMSVersion      : " + (info.Version.intValue).ToString());
				if (info.ImplicitOctets.content.Length != 0)
				{
					Log(target, 2, label, "SubjectKeyIdentifier   : " + StringHelper.ToHex(info.ImplicitOctets.content));
				}
				else
				{
					Log(target, 2, label, "Issuer          : " + CertificateHelper.ToBase64(info.VersionZeroBody.Name.Entries));
					Log(target, 2, label, "SerialNumber    : " + StringHelper.ToHex(info.VersionZeroBody.SerialNumber.content));
				}
				Log(target, 2, label, "KeyEncryptionAlg: " + info.ContentAlgorithm.AlgorithmOid.oidString + " (" + CertificateHelper.GetOidName(info.ContentAlgorithm.AlgorithmOid.oidString) + ")");
				Log(target, 3, label, "EncryptedKey    : (" + info.EncryptedContent.content.Length.ToString() + " bytes) " + StringHelper.ToHex(info.EncryptedContent.content));
				Log(target, 2, label, "-----END RecipientInfo " + index.ToString() + "-----");
			}
			Log(target, 2, label, "ContentEncryptionAlg: " + content.Body.Digest.AlgorithmOid.oidString + " (" + CertificateHelper.GetOidName(content.Body.Digest.AlgorithmOid.oidString) + ") ");
		}
		//
		public void FinishDecrypt()
		{
			// A block the PEM parser still holds is processed first, so the decoder sees the end
			// of the message.
			byte[] pending = this.pemParser.TakeBlock();
			if (pending != null)
			{
				this.ProcessInput(pending, 0, pending.Length);
			}
			if (this.detectEncoding)
			{
				// Input shorter than 512 bytes never left the detection buffer. Setting the field
				// to null before feeding it makes ProcessInput run detection on these bytes
				// instead of buffering them again.
				if(this.detectionBuffer != null && this.detectionBuffer.GetLength() > 0)
				{
					byte[] buffered = this.detectionBuffer.ToArray();
					//
					this.detectionBuffer = null;
					//
					this.ProcessInput(buffered, 0, buffered.Length);
				}
			}
			//
			if (this.isAuthenticated)
			{
				// GCM data is decrypted only here, and only once the decoder has completed the
				// whole structure; otherwise 447 is thrown.
				if (!this.contentInfo.complete)
				{
					throw new CryptoException(447, "No more data.");
				}
				//
				this.FinishAuthenticated();
				return;
			}
			//flush what is still buffered
			if (this.bufferedCount > 0)
			{
				this.DecryptBlocks(this.inputBuffer, 0, this.bufferedCount);
			}
			//
			if(!(this.contentInfo.complete)){
				throw new CryptoException(447, "No more data.");
			}
			//
			byte[] finalBlock = PdfConstants.EmptyBytes;
			//
			try
			{
				finalBlock = this.transform.TransformFinalBlock(this.pendingBlock, 0, this.pendingCount);
			}
			catch
			{
				if(!(this.decryptFailed))
				{
					throw new CryptoException(10192, "Could not decode message.");
				}
			}
			this.sink.WriteStreamBlock(finalBlock, 0, finalBlock.Length, true);
		}
		//
		private void DecryptBlocks(byte[] data, int offset, int count)
		{
			this.workBuffer.Clear();
			//
			this.workBuffer.AppendRange(this.pendingBlock, 0, this.pendingCount);
			this.workBuffer.AppendRange(data, offset, offset + count);
			//
			this.pendingCount = (this.workBuffer.GetLength() % this.transform.InputBlockSize);
			this.pendingCount = ((this.pendingCount > 0) ? this.pendingCount : this.transform.InputBlockSize);
			int length = (this.workBuffer.GetLength() - this.pendingCount);
			App.CertificateStorage.ArrayUtil.Copy(this.workBuffer.ToArray(), length, this.pendingBlock, 0, this.pendingCount);
			if (length > 0)
			{
				byte[] output = new byte[ length ];
				int written = 0;
				try
				{
					written = this.transform.TransformBlock(this.workBuffer.ToArray(), 0, length, output, 0);
				}
				catch (Exception ex)
				{
					throw new CryptoException(10220, "Unknown crypto error: " + EngineException.FormatMessage(ex));
				}
				//
				this.sink.WriteStreamBlock(output, 0, written, false);
			}
		}
		//
		public static bool BytesEqual(byte[] first, byte[] second)
		{
			// Two nulls count as equal; one null or differing lengths do not.
			if ((first == null) && (second == null))
			{
				return true;
			}
			if ((first == null) || (second == null))
			{
				return false;
			}
			if (first.Length != second.Length)
			{
				return false;
			}
			for (int index = 0; (index < first.Length); index += 1)
			{
				if (first[index] != second[index])
				{
					return false;
				}
			}
			return true;
		}
		//LOGGING
		private static void Log(IDataStream target, int level, string label, string message)
		{
			if(target != null && target.GetPosition() >= level && target.IsComplete())
			{
				target.SetBlockName(level, message, label);
			}
		}
	}
}
