/*
 * Decrypts an enveloped message that arrives in chunks and writes the plaintext to an output
 * stream. ProcessInput strips PEM armor or bare Base64 when it finds them, then passes the bytes
 * to a ContentInfoDecoder, which is built with this instance as its writer; any bytes the decoder
 * has not used yet are kept for the next call. WriteAsync takes the encrypted content and sets up
 * the cipher on its first call. In authenticated mode it keeps all of the content for one final
 * decrypt; otherwise it decrypts whole blocks and always holds the last block back. Finish or
 * FinishAsync must run after all input: they flush any data still held for PEM or Base64 handling,
 * decrypt what is left, and write it with the final flag set.
 */
using System;
using System.Collections;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class EnvelopedDecryptor: IAsyncWriter
	{
		/// <summary>
		/// Number of input bytes collected before deciding whether the raw input is Base64 text.
		/// </summary>
		private const int Base64ProbeLength = 512;
		private IAsyncStreamOps output;
		private ContentInfoDecoder decoder;
		private ICryptoTransform transform;
		/// <summary>
		/// Number of valid bytes in pendingBlock, the held-back tail that goes to
		/// TransformFinalBlock at the end; it starts at 0.
		/// </summary>
		private int pendingCount;
		private byte[] pendingBlock;
		/// <summary>
		/// Number of bytes waiting in inputBuffer for block decryption in the non-authenticated
		/// mode.
		/// </summary>
		private int bufferedCount;
		private Base64Decoder base64Decoder;
		private string innerContentType;
		private string recipientId;
		private string contentFileName;
		private bool tolerateBadPadding;
		private bool logCipherDetails;
		private int matchedRecipientIndex;
		private ITextEvents owner;
		private IFileWriter logger;
		private bool isAuthenticated;
		private ByteBuffer authenticatedData;
		private Utilities.ByteArrayList recipients = new Utilities.ByteArrayList();
		protected internal Hashtable oidNames = new Hashtable();
		/// <summary>
		/// Bytes that the decoder did not use in the last ProcessInput call; they go in front of
		/// the next chunk.
		/// </summary>
		private byte[] leftover = new byte[0];
		private byte[] inputBuffer = new byte[65536];
		/// <summary>
		/// Base64 detection runs only once per message, and it is turned off early when a PEM body
		/// is seen.
		/// </summary>
		private bool checkBase64 = true;
		/// <summary>
		/// Collects the first input bytes for the Base64 check; it is set to null once they have
		/// been used.
		/// </summary>
		private ByteBuffer base64Probe = new ByteBuffer();
		private PemStreamFilter pemFilter = new PemStreamFilter();
		private string recipientOptions = "";
		private bool requireMatch = true;
		private ByteBuffer workBuffer = new ByteBuffer();

		/// <summary>
		/// The recipient certificate is added to the list before it is checked, so the throw for a
		/// missing private key comes after that add. The OID map turns distinguished-name attribute
		/// OIDs into short labels such as CN and OU.
		/// </summary>
		internal EnvelopedDecryptor(ITextEvents parent, IAsyncStreamOps mInput, Certificate2 rec, string oDig, string op)
		{
			owner = parent;
			output = mInput;
			recipients.Clear();
			recipients.Add(rec);
			decoder = new ContentInfoDecoder(this);
			recipientId=oDig;
			recipientOptions = op;

            requireMatch = true;
            tolerateBadPadding = false;
            CoreUtilities.SyncSet(oidNames, "1.2.840.113549.1.9.1","E");
            CoreUtilities.SyncSet(oidNames, "2.5.4.3","CN");
            CoreUtilities.SyncSet(oidNames, "2.5.4.6","C");
            CoreUtilities.SyncSet(oidNames, "2.5.4.7","L");
            CoreUtilities.SyncSet(oidNames, "2.5.4.8","S");
            CoreUtilities.SyncSet(oidNames, "2.5.4.9", "STREET");
            CoreUtilities.SyncSet(oidNames, "2.5.4.10", "O");
            CoreUtilities.SyncSet(oidNames, "2.5.4.11", "OU");
            CoreUtilities.SyncSet(oidNames, "2.5.4.12", "T");
            CoreUtilities.SyncSet(oidNames, "2.5.4.17", "PostalCode");

            if (rec == null || !rec.HasPrivateKey())
                throw new PdfException(10222, "No digital id was specified.");

            // The message is rejected only when oDig, op and this certificate value are all null
            // or empty.
            string ca = rec.GetSignatureAlgorithmName();
            if (
                (oDig == null || oDig.Length == 0)
                && (op == null || op.Length == 0)
                && (ca==null || ca.Length==0))
            {
                throw new PdfException(10201, "No recipient info could be matched with this certificate.  Please select another certificate or set the RecipientCert configuration.");
            }
		}

		public void AddRecipientCertificate(Certificate2 rec)
		{
			recipients.Add(rec);
		}

		public string GetInnerContentType()
		{
			return innerContentType;
		}

		public string GetContentFileName()
		{
			return contentFileName;
		}

        public void SetRequireMatch(bool dMO)
        {
            requireMatch = dMO;
			// Any call here also turns tolerateBadPadding off.
			tolerateBadPadding = false;
        }

        public bool GetTolerateBadPadding()
        {
            return tolerateBadPadding;
        }

        public void SetLogCipherDetails(bool vc)
        {
            logCipherDetails=vc;
        }

        public void SetLogger(IFileWriter logger)
        {
            this.logger = logger;
        }

        public int GetMatchedRecipientIndex()
        {
			return matchedRecipientIndex;
        }

        /// <summary>
        /// Returns how many bytes of the joined leftover-plus-input buffer the decoder used. It
        /// returns 0 while the PEM filter produces no output or while the Base64 probe still holds
        /// fewer than 512 bytes.
        /// </summary>
        public int ProcessInput(byte[] inBuffer, int offset, int iNum)
        {
			// Fill buffer with pem stripped out
			if (pemFilter.ProcessChunk(inBuffer,offset,iNum))
			{
				inBuffer = pemFilter.GetOutputBuffer();
				offset = pemFilter.GetOutputOffset();
				iNum = pemFilter.GetOutputCount();
				if (iNum==0)
                {
					return 0;
                }
				if (pemFilter.IsInPemBody())
				{
					Log(logger,1,"INFO","Input message PEM encoded");
				}
				if (base64Decoder == null)
				{
					// A PEM body is always Base64, so the probe is skipped and decoding starts at
					// once.
					if (pemFilter.IsInPemBody())
					{
						checkBase64=false;
						base64Decoder=new Base64Decoder();
					}
				}
			}

			// Must remove Base64 encoding because the message does not have CR/LFs
			if (checkBase64)
			{
				if (base64Probe!=null)
				{
                    // The probe gathers chunks until it holds at least Base64ProbeLength bytes.
                    // For example, chunks of 300 and then 300 bytes return 0 first, and then the
                    // full 600 bytes are checked together.
                    base64Probe.WriteRange(inBuffer,offset,offset+iNum);
					if (base64Probe.GetLength() < Base64ProbeLength)
					{
						return 0;
					}
					inBuffer=base64Probe.ToArray();
					offset=0;
					iNum=inBuffer.Length;
					base64Probe=null;
				}

				// Only the first probed buffer is checked; whatever is decided here holds for the
				// rest of the stream.
				if (SecureMimeProcessor.IsAsciiHeaderText(inBuffer,offset,iNum))
				{
					Log(logger,1,"INFO","Input message Base64 encoded");
                    base64Decoder = new Base64Decoder();
				}
				checkBase64=false;
			}

			if (base64Decoder!=null)
			{
				inBuffer=base64Decoder.Decode(inBuffer,offset,iNum);
				offset=0;
				iNum=inBuffer.Length;
			}

			// seperate out the data before the message
			byte[] NC = new byte[leftover.Length+iNum];
			System.Array.Copy(leftover,0,NC,0,leftover.Length);
			System.Array.Copy(inBuffer,offset,NC,leftover.Length,iNum);
			// DecodeFrom returns the number of bytes it used. The rest is copied into leftover, so
			// an ASN.1 element split across chunks can be finished on the next call.
			int next = decoder.DecodeFrom(NC,0);

			// get the missing data from asn1
			leftover = new byte[NC.Length-next];
			System.Array.Copy(NC,next,leftover,0,NC.Length-next);

			return next;
        }

	  public async Task WriteAsync(byte[] inBuffer, int offset, int iNum)
	  {
	    if (transform == null)
	    {
	      InitializeCipher();
	      // An IDisposableTransform transform selects the authenticated path. That path cannot
	      // decrypt block by block, so all of the ciphertext is kept until Finish.
	      isAuthenticated = transform is IDisposableTransform;
	      if (isAuthenticated)
	        authenticatedData = new ByteBuffer();
	    }
	    if (isAuthenticated)
	    {
	      BufferAuthenticatedData(inBuffer, offset, iNum);
	    }
	    else
	    {
				// if the input buffer doesn't have enough room in it, process the data now.
				if (bufferedCount + iNum >= inputBuffer.Length)
				{
					byte[] NC = new byte[bufferedCount+iNum];
					System.Array.Copy(inputBuffer,0,NC,0,bufferedCount);
					System.Array.Copy(inBuffer,offset,NC,bufferedCount,iNum);
					await ProcessBlocksAsync(NC, 0, NC.Length);
					bufferedCount = 0;
				}
				else
				{
	      System.Array.Copy(inBuffer, offset, inputBuffer, bufferedCount, iNum);
	      bufferedCount += iNum;
				}
	    }
	  }

		private void BufferAuthenticatedData(byte[] inBuffer, int offset, int iNum)
		{
			authenticatedData.WriteRange(inBuffer, offset,	offset+iNum);
		}

		/// <summary>
		/// Builds the additional authenticated data from the certificates element, writing its
		/// header and its content. An indefinite-length header (two bytes ending in 0x80) gets an
		/// end-of-contents marker 00 00. An implicit [1] tag (0xA1) is changed to a universal SET
		/// tag (0x31), so the bytes are hashed as a SET. When HeaderBytes is null, an empty buffer
		/// is returned.
		/// </summary>
		private ByteBuffer BuildAuthenticatedAttributes(SignedDataWithExtras ei0)
		{
			ByteBuffer dncd = new ByteBuffer();
			if (ei0.certificates.HeaderBytes != null)
			{
				byte[] NC = ei0.certificates.HeaderBytes;

				dncd.Write(NC);
				dncd.Write(ei0.certificates.Content);
                if (NC.Length == 2 && NC[1] == 0x80)
                {
                    dncd.Write(new byte[] { 0, 0 });
                }
                if (dncd.GetByte(0) == (byte)(0xa1))
                {
                    dncd.GetBuffer()[0] = 0x31;
                }
			}
			return dncd;
		}

		private byte[] DecryptAuthenticatedContent()
		{
			SignedDataWithExtras ei0 = (SignedDataWithExtras)decoder.contentTag.Value;
			// The nonce from the content-encryption algorithm parameters is the IV, and the
			// encapsulated content is given as the tag. Its length is passed in bits, so a 16-byte
			// tag gives 128.
			byte[] ivArray = ((KeyAgreementInfo)ei0.signedAttributes.EncryptionAlgorithm.Parameters).Nonce.Content;
			byte[] encryption = ei0.encapsulated.Content;
			ByteBuffer dncd = BuildAuthenticatedAttributes(ei0);

			try
			{
                // The FIPS setting decides which GCM implementation the transform is cast to; both
                // take the same UpdateAad arguments.
                if (SecurityProviderBase.UseFipsCompliantApi)
                    ((CngBlockCipher.CngEncryptor)transform).UpdateAad(ivArray, dncd.ToArray(), encryption, encryption.Length * 8);
                else
                    ((GcmCipherFallback.IGcmCipherV2)transform).UpdateAad(ivArray, dncd.ToArray(), encryption, encryption.Length * 8);
			}
			catch (Exception e) { throw new PdfException(10284, "Failed to decrypt AES-GCM encrypted data: " + PdfException.DescribeException(e)); }

			byte[] ib = SecurityProviderBase.EmptyBytes;
			try
			{
				// All of the buffered ciphertext is decrypted in one final call.
				ib = transform.TransformFinalBlock(authenticatedData.GetBuffer(), 0, authenticatedData.GetLength());
			} 
			catch (Exception e) { throw new SmimeException(10220, "Unknown AES-GCM crypto error: " + PdfException.DescribeException(e)); }
			return ib;
		}

	  private void DecryptFinal()
		{
			byte[] ib = DecryptAuthenticatedContent();
      output.WriteBytes(ib, 0, ib.Length, true);
   }

	  private async Task DecryptFinalAsync()
		{
			byte[] ib = DecryptAuthenticatedContent();
      await output.WriteBytesAsync(ib, 0, ib.Length, true);
   }

   /// <summary>
   /// Both distinguished names are normalized and then compared as exact strings.
   /// </summary>
   static bool IssuerMatches(string issuer, RecipientIdentifier chain)
   {
       string certSN = CertificateBuilder.NormalizeDistinguishedName(CertificateBuilder.EncodeBuffer(chain.Issuer.Encoded));
       string rSN = CertificateBuilder.NormalizeDistinguishedName(issuer);

       return certSN.Equals(rSN);

   }

   /// <summary>
   /// Returns the index of the first certificate whose serial number and issuer match the
   /// identifier, or whose subject key identifier equals ski; it returns -1 when none match or the
   /// list is empty. matched must hold at least one slot; it is filled only on a serial-and-issuer
   /// match.
   /// </summary>
   private int FindRecipient(RecipientIdentifier chain, byte[] ski, Utilities.ByteArrayList list, string[] matched)
		{
            int cNum = -1;

			if (list==null || list.Count==0)
			{
				return -1;
			}

			// The serial number is read as an unsigned big integer, so a leading sign byte does
			// not stop a match.
			byte[] subKeyId = new BigNumber(1, chain.SerialNumber.Content).ToByteArray();
			for (int i=0 ; i<list.Count ; ++i)
			{
				Certificate2 rec = (Certificate2)list[i];
				string SN = rec.GetSignatureAlgorithmName();
				// The certificate value is used as hex and padded to an even length. For example,
				// "ABC" becomes "0ABC", which gives the bytes 0x0A, 0xBC.
				SN = (SN.Length%2==1) ? "0" + SN : SN;
                if (!StringUtil.HasNonHexChars(SN))
                { // Lets check here for the serial number of this certificate
                    byte[] sn = StringUtil.HexToBytes(SN);
                    // The bytes are compared as integers, not byte by byte, so leading zero bytes
                    // do not matter.
                    if (CertificateBuilder.BytesEqualAsIntegers(subKeyId, sn) && IssuerMatches(rec.GetIssuerIdentifier(),chain))
                    {
                        cNum = i;
                        matched[0] = rec.GetIssuerIdentifier();
                        break;
                    }
                }
                byte[] recipID = rec.GetSubjectKeyIdentifier();
				if (recipID!=null && recipID.Length>0 && BytesEqual(ski, recipID))
				{
                    cNum = i;
                    break;
				}

			}
			return cNum;
		}

		/// <summary>
		/// Writes nothing unless the logger exists, reports level 2 or more, and IsComplete is
		/// true. Encrypted keys are written only at level 3.
		/// </summary>
		public static void LogRecipientInfo(IFileWriter log, SignedDataContent cd2, string method)
		{
			if (log==null || log.GetPosition() < 2 || !log.IsComplete())
			{
				return;
			}

			Log(log,2,method,"RecipientInfo count: " + (cd2.signerInfos.GetCount().ToString()));
			for (int i=0 ; i<cd2.signerInfos.GetCount() ; ++i)
			{
				SignerIdentifier2 ri = (SignerIdentifier2)cd2.signerInfos.GetItem(i);
				Log(log,2,method,"-----BEGIN RecipientInfo " + i + "-----");
				Log(log,2,method,"CMSVersion      : " + (ri.version.Value)) ;
				// An empty subject key identifier means the recipient is named by issuer and
				// serial number instead.
				if (ri.subjectKeyIdentifier.Content.Length != 0)
				{
					Log(log,2,method,"SubjectKeyIdentifier   : " + (StringUtil.BytesToHex(ri.subjectKeyIdentifier.Content)));
				}
				else
				{
					Log(log,2,method,"Issuer          : " + (CertificateBuilder.EncodeBuffer(ri.issuerAndSerial.Issuer.Encoded)));
					Log(log,2,method,"SerialNumber    : " + (StringUtil.BytesToHex(ri.issuerAndSerial.SerialNumber.Content)));
				}
				Log(log,2,method,"KeyEncryptionAlg: " + ri.digestAlgorithm.Algorithm.Value + " (" + CertificateBuilder.GetOidName(ri.digestAlgorithm.Algorithm.Value) + ")");
				Log(log,3,method,"EncryptedKey    : (" + ri.signatureAlgorithm.Content.Length + " bytes) " + StringUtil.BytesToHex(ri.signatureAlgorithm.Content));
				Log(log,2,method,"-----END RecipientInfo " + i + "-----");
			}
			Log(log,2,method,"ContentEncryptionAlg: " + cd2.signedAttributes.EncryptionAlgorithm.Algorithm.Value + " (" + CertificateBuilder.GetOidName(cd2.signedAttributes.EncryptionAlgorithm.Algorithm.Value) + ") ");
		}

        /// <summary>
        /// Pushes through input that was still held back: a PEM block the filter finished but had
        /// not yet returned, and a Base64 probe shorter than 512 bytes.
        /// </summary>
        private void FlushPendingInput()
        {
            byte[] inBuffer = pemFilter.TakeCompletedBlock();
            if (inBuffer != null)
            {
                ProcessInput(inBuffer, 0, inBuffer.Length);
            }
            
            if (checkBase64 && base64Probe!=null && base64Probe.GetLength() > 0)
            {
                inBuffer = base64Probe.ToArray();
                // The probe is cleared before the call, so ProcessInput runs the Base64 check on
                // these bytes at once instead of buffering them and returning 0.
                base64Probe = null;

                ProcessInput(inBuffer, 0, inBuffer.Length);

            }
        }

        /// <summary>
        /// The decoder must have finished the structure. If the final transform throws and
        /// tolerateBadPadding is set, the error is dropped and the empty result is returned.
        /// </summary>
        private byte[] DecryptLastBlock()
        {
            if (!decoder.IsComplete)
            {
                throw new SmimeException(447, "No more data.");
            }
            byte[] ib = SecurityProviderBase.EmptyBytes;
            try
            {
                ib = transform.TransformFinalBlock(pendingBlock, 0, pendingCount);
            }
            catch (Exception)
            {
                if (!tolerateBadPadding)
                {
                    throw new SmimeException(10192, "Could not decode message.");
                }
            }
            return ib;
        }

        /// <summary>
        /// The order matters: held-back input is flushed first, so any content it produces reaches
        /// the buffers before the final decrypt.
        /// </summary>
        public void Finish()
        {
            FlushPendingInput();

            if (isAuthenticated)
            {
                if (!decoder.IsComplete)
                {
                    throw new SmimeException(447,"No more data.");
                }
                DecryptFinal();
                return;
            }

            // Any bytes left in inputBuffer are decrypted before the held-back block, so the
            // output stays in order.
            if (bufferedCount > 0)
            {
                ProcessBlocks(inputBuffer, 0, bufferedCount);
            }

            byte[] ib = DecryptLastBlock();
            // The final flag marks this write as the last piece of output.
            output.WriteBytes(ib, 0, ib.Length, true);
        }

		/// <summary>
		/// Does the same work as Finish, but the writes are asynchronous.
		/// </summary>
		public async Task FinishAsync()
		{
            FlushPendingInput();

            if (isAuthenticated)
            {
                if (!decoder.IsComplete)
                {
                    throw new SmimeException(447,"No more data.");
                }
		  await DecryptFinalAsync();
                return;
            }

		if (bufferedCount > 0)
		{
			await ProcessBlocksAsync(inputBuffer, 0, bufferedCount);
		}

            byte[] ib = DecryptLastBlock();
                await output.WriteBytesAsync(ib, 0, ib.Length, true);

        }

		/// <summary>
		/// Puts the previous held-back block and the new input into workBuffer. It keeps the last
		/// partial block, or a whole block when the length divides evenly, and returns how many
		/// bytes can be decrypted now. For example, with 16-byte blocks, 16 held bytes plus 40 new
		/// bytes make 56; 8 are kept and 48 are returned. A total of 48 keeps 16 and returns 32.
		/// </summary>
		private int PrepareBlocks(byte[] inBuffer, int offset, int iNum)
		{
		  workBuffer.Clear();
		  workBuffer.WriteRange(pendingBlock, 0, pendingCount);
		  workBuffer.WriteRange(inBuffer, offset, offset+iNum);
			pendingCount = workBuffer.GetLength() % transform.InputBlockSize;
			pendingCount = (pendingCount>0) ? pendingCount : transform.InputBlockSize;
			int 	dif = workBuffer.GetLength() - pendingCount;
		  System.Array.Copy(workBuffer.ToArray(),dif,pendingBlock,0,pendingCount);
			return dif;
		}

		/// <summary>
		/// Decrypts the first dif bytes of workBuffer into outBytes and returns how many bytes were
		/// written. Any cipher failure is rethrown as an SmimeException.
		/// </summary>
		private int TransformBlocks(int dif, byte[] outBytes)
		{
			try 
			{ 
                return transform.TransformBlock(workBuffer.ToArray(),0,dif,outBytes,0); 
			} 
            catch (Exception e) { throw new SmimeException(10220, "Unknown crypto error: " + PdfException.DescribeException(e)); }
		}

		private void ProcessBlocks(byte[] inBuffer, int offset, int iNum)
		{
			int dif = PrepareBlocks(inBuffer, offset, iNum);
		  // When the total is smaller than one block, dif is 0 and nothing is decrypted yet.
		  if (dif > 0)
			{
				byte[] outBytes = new byte[dif];
				int numBytes = TransformBlocks(dif, outBytes);
                output.WriteBytes(outBytes, 0, numBytes, false);
	   }
	}

		private async Task ProcessBlocksAsync(byte[] inBuffer, int offset, int iNum)
		{
			int dif = PrepareBlocks(inBuffer, offset, iNum);
		  if (dif > 0)
			{
				byte[] outBytes = new byte[dif];
				int numBytes = TransformBlocks(dif, outBytes);
                await output.WriteBytesAsync(outBytes, 0, numBytes, false);
	   }
	}

		/// <summary>
		/// Two null arrays count as equal, and one null array is never equal to an array. Otherwise
		/// the arrays must have the same length and the same bytes; the loop stops at the first
		/// difference.
		/// </summary>
		public static bool BytesEqual (byte[] ba1, byte[] ba2)
		{
			if (ba1==null && ba2==null)
			{
				return true;
			}
			if (ba1==null || ba2==null)
			{
				return false;
			}
			if (ba1.Length != ba2.Length)
			{
				return false;
			}
			for (int i=0 ; i<ba1.Length ; ++i)
			{
				if (ba1[i] != ba2[i])
				{
					return false;
				}
			}
			return true;
		}

	   /// <summary>
	   /// The logger's GetPosition acts as the verbosity threshold. For example, a level-3 message
	   /// is written only when it returns 3 or more and the logger reports IsComplete.
	   /// </summary>
	   private static void Log(IFileWriter log, int indent, string method,string message)
	   {
		if (log!=null && log.GetPosition() >= indent && log.IsComplete())
		{
			log.SetNamedValue(indent,message,method);
		}
	   }
	}
}
