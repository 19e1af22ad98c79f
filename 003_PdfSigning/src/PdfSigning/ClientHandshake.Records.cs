/*
 * Decrypts and encrypts record bodies for the handshake object's active read and write states, and
 * holds helpers for sending, flushing, closing, error reporting and reading pending bytes.
 * DecryptRecordAsync and EncryptRecordAsync read a header of type byte, 16-bit version and 16-bit
 * length from the buffer they receive, then take an AEAD path or a MAC-and-padding path depending
 * on the cipher. The useServerKeys flag changes the layout: the content type moves inside the
 * encrypted data and the nonce comes from ApplySequenceToNonce. Each call consumes one sequence
 * number from the matching state, so records must be processed in order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class ClientHandshake : IStreamBuffer
	{
		/// <summary>
		/// Returns a new buffer holding type, version, plaintext length and plaintext; any
		/// integrity failure sends an alert and throws PdfException instead.
		/// </summary>
		internal async Task<TlsBuffer> DecryptRecordAsync(TlsBuffer payload)
		{
			TlsBuffer result = new TlsBuffer();
			var contentType = payload.ReadByte();
			var version = payload.ReadInt16();
			int length = payload.ReadInt16();

			if (activeContext.ReadState.Cipher.IsAead())
			{

				TlsBuffer nonce = new TlsBuffer();
				TlsBuffer additionalData = new TlsBuffer();
				byte[] cipherText = SecurityProviderBase.EmptyBytes;
				byte[] tag = SecurityProviderBase.EmptyBytes;

				if (useServerKeys)
				{
					// The ciphertext size is taken from the remaining payload bytes, not from the
					// header length; the header length only gates the minimum size here and goes
					// into the additional data.
					if (length > activeContext.ReadState.Cipher.GetTagLength())
					{
						var iv = activeContext.ReadState.GetIv();
						long sequence = activeContext.ReadState.NextSequenceNumber();
						nonce.WriteBytes(ApplySequenceToNonce(iv, sequence));
						cipherText = payload.ReadBytes(payload.GetRemaining() - activeContext.ReadState.Cipher.GetTagLength());
						tag = payload.ReadBytes(activeContext.ReadState.Cipher.GetTagLength());
						additionalData.WriteByte(contentType);
						additionalData.WriteInt16(version);
						additionalData.WriteUInt16(length);
					}
					else
					{
						await SendAlertAsync(2, 50);
						throw new PdfException(AlertCodeInternal, "AEAD encrypted packet is too short.");
					}
				}
				else
				{
					// Here the record starts with an 8-byte explicit nonce, so it must hold at
					// least 8 bytes plus the tag.
					if (length < 8 + activeContext.ReadState.Cipher.GetTagLength())
					{
						await SendAlertAsync(2, 50);
						throw new PdfException(AlertCodeInternal, "AEAD encrypted packet is too short.");
					}

					long sequenceNumber = activeContext.ReadState.NextSequenceNumber();
					byte[] explicitNonce = payload.ReadBytes(8);
					// For example, header length 40 with a 16-byte tag leaves 40 - 8 - 16 = 16
					// ciphertext bytes.
					int cipherTextLength = length - 8 - activeContext.ReadState.Cipher.GetTagLength();

					nonce.WriteBytes(activeContext.ReadState.Cipher.GetImplicitIv());
					nonce.WriteBytes(explicitNonce);

					// The additional data is built from the sequence number and the header fields,
					// but with the ciphertext length rather than the header length.
					additionalData.WriteInt64(sequenceNumber);
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					additionalData.WriteUInt16(cipherTextLength);

					cipherText = payload.ReadBytes(cipherTextLength);
					tag = payload.ReadBytes(activeContext.ReadState.Cipher.GetTagLength());
				}

				try
				{
					activeContext.ReadState.Cipher.Init(nonce.ToArray(), additionalData.ToArray(), tag);

					if (debugEnabled)
					{
						WriteHexDump("AEAD decrypt Nonce", nonce.ToArray());
						WriteHexDump("AEAD decrypt additional_data", additionalData.ToArray());
						WriteHexDump("AEAD decrypt tag", tag);
						WriteHexDump("AEAD encrypted data", cipherText);
					}

					byte[] byData = activeContext.ReadState.Cipher.Decrypt(cipherText);
					WriteHexDump("PlainText from Decrypted", byData);

					// The decrypted data ends with the real content type followed by zero bytes;
					// trailing zeros are counted, the last nonzero byte becomes the type, and both
					// are cut off. If every byte is zero, the index is -1, which throws and is
					// reported as a decrypt failure by the catch below.
					if (useServerKeys)
					{
						int zeroCount = 0;
						for (int index = byData.Length - 1; index >= 0; index--)
						{
							if (byData[index] != 0)
							{
								break;
							}
							zeroCount++;
						}
						var realContentType = byData[byData.Length - zeroCount - 1];

						if (debugEnabled)
						{
							LogDebug("Data realContentType:" + realContentType.ToString());
						}

						byData = StringUtil.SubArray(byData, 0, byData.Length - zeroCount - 1);
						result.WriteByte(realContentType);
					}
					else
					{
						result.WriteByte(contentType);
					}

					result.WriteInt16(version);

					WriteHexDump("AEAD decrypted plaintext", byData);

					result.WriteUInt16(byData.Length);
					result.WriteBytes(byData);
				}
				catch (Exception ex)
				{
					if (debugEnabled)
					{
						LogDebug("AEAD decrypt failed. (" + PdfException.GetMessage(ex) + ")");
					}
					await SendAlertAsync(2, ChangeCipherSpecContentType);
					throw new PdfException(AlertCodeInternal, "AEAD decrypt failed.");
				}
			}
			else
			{
				result.WriteByte(contentType);
				result.WriteInt16(version);

				byte[] byClearData = payload.ReadBytes(length);
				WriteHexDump("Encrypted data", byClearData);
				byte[] byDecryptedData = activeContext.ReadState.Cipher.Decrypt(byClearData);
				WriteHexDump("Decrypted data", byDecryptedData);

				int byDecryptedDataLength = byDecryptedData.Length;
				int paddingLength = 0;
				int extraLength = 0;
				int paddingMismatch = 0;

				int macLength = activeContext.ReadState.Cipher.GetMacLength();

				// Block ciphers end the plaintext with a padding length byte; an explicit IV adds
				// one block at the front that is skipped but counted in the size checks.
				if (!activeContext.ReadState.Cipher.IsStreamCipher())
				{
					if (activeContext.UsesExplicitIv())
					{
						extraLength = extraLength + activeContext.ReadState.Cipher.GetBlockSize();
					}

					if (byDecryptedDataLength < extraLength + macLength + 1)
					{
						await SendAlertAsync(2, ChangeCipherSpecContentType);
						throw new PdfException(AlertCodeInternal, "Invalid padding found in encrypted packet");
					}

					// Example: 64 decrypted bytes, a 16-byte explicit IV and a 20-byte MAC, with a
					// last byte of 7, give 8 padding bytes, so dataLength is 64 - 20 - 8 = 36 and
					// the payload is the 20 bytes starting at offset 16.
					paddingLength = (byDecryptedData[byDecryptedDataLength - 1] & 0xff);

					if (paddingLength + 1 > byDecryptedDataLength - extraLength - macLength)
					{
						// Keep processing so that the record is rejected after the MAC check
						paddingMismatch = 1;
						paddingLength = 0;
					}
				}
				else if (byDecryptedDataLength < macLength)
				{
					await SendAlertAsync(2, ChangeCipherSpecContentType);
					throw new PdfException(AlertCodeInternal, "Invalid MAC found in encrypted packet");
				}

				// dataLength counts from the start of the decrypted bytes, so it still includes
				// the explicit IV block; later offsets subtract extraLength.
				int dataLength = byDecryptedDataLength - macLength - (activeContext.ReadState.Cipher.IsStreamCipher() ? 0 : paddingLength + 1);
				long sequence = activeContext.ReadState.NextSequenceNumber();

				// The MAC is recomputed over the payload with this record's sequence number and
				// header type, and its result is compared byte for byte with the MAC bytes that
				// follow the data.
				byte[] byMAC = EncryptRecord(activeContext.ReadState, byDecryptedData, 0 + extraLength, dataLength - extraLength, sequence, contentType);

				if (!activeContext.ReadState.Cipher.IsStreamCipher() && activeContext.VerifiesPadding())
				{
					// Every padding byte must equal the padding length; differences are ORed into
					// paddingMismatch.
					for (var j = byDecryptedDataLength - 2; j >= byDecryptedDataLength - 1 - paddingLength; j--)
					{
						paddingMismatch |= byDecryptedData[j] ^ (byte)paddingLength;
					}
				}
			   
				int macMismatch = 0;
				for (var j = 0; j < macLength; j++)
				{
					macMismatch |= byDecryptedData[dataLength + j] ^ byMAC[j];
				}

				// Padding and MAC differences are gathered with OR and checked once, so both kinds
				// of failure leave through the same alert and message.
				if ((paddingMismatch | macMismatch) != 0)
				{
					await SendAlertAsync(2, ChangeCipherSpecContentType);
					throw new PdfException(AlertCodeInternal, "Invalid MAC found in encrypted packet");
				}

				result.WriteUInt16(dataLength - extraLength);
				result.WriteRange(byDecryptedData, 0 + extraLength, dataLength - extraLength);
			}

			result.Reset();
			return result;
		}

		/// <summary>
		/// Reads one plaintext record from payload, encrypts it with the write state and sends the
		/// resulting record through ProcessApplicationDataAsync.
		/// </summary>
		internal async Task EncryptRecordAsync(TlsBuffer payload)
		{
			var contentType = payload.ReadByte();
			var byteType = contentType;
			var version = payload.ReadInt16();

			// With useServerKeys the outer header type is replaced and the original type is kept
			// in byteType to be placed inside the encrypted data.
			if (useServerKeys)
			{
				contentType = 23;
			}
			var length = payload.ReadInt16();

			TlsBuffer plainBuffer = new TlsBuffer();

			var blockSize = activeContext.WriteState.Cipher.GetBlockSize();

			var data = payload.ReadBytes(length);

			if (useServerKeys)
			{
				WriteHexDump("AEAD plainText", data);
				// paddingNum is 0, so the inner plaintext is just the data followed by the
				// original type byte.
				var paddingNum = 0;

				byte[] plaintextWithPadding = new byte[data.Length + 1 + paddingNum];
				System.Array.Copy(data, 0, plaintextWithPadding, 0, data.Length);
				plaintextWithPadding[data.Length] = byteType;
				for (int i = 0; i < paddingNum; i++)
				{
					plaintextWithPadding[data.Length + i + 1] = 0;
				}
				data = plaintextWithPadding;
				WriteHexDump("AEAD plainTextWithPadding", plaintextWithPadding);
			}

			TlsBuffer outputBuffer = CreateHandshakeMessage(contentType, version);
			if (activeContext.WriteState.Cipher.IsAead())
			{
				TlsBuffer nonce = new TlsBuffer();
				TlsBuffer additionalData = new TlsBuffer();

				long sequence = activeContext.WriteState.NextSequenceNumber();
				if (useServerKeys)
				{
					var iv = activeContext.WriteState.GetIv();
					nonce.WriteBytes(ApplySequenceToNonce(iv, sequence));
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					// The additional data carries the final record length, plaintext plus tag,
					// matching what the receiving side reads from the header.
					additionalData.WriteUInt16(data.Length + activeContext.WriteState.Cipher.GetTagLength());
				}
				else
				{
					// Without useServerKeys the nonce is the state IV followed by the 8-byte
					// sequence number, and that same sequence is written in front of the
					// ciphertext, hence the length of 8 plus the encrypted size.
					nonce.WriteBytes(activeContext.WriteState.GetIv());
					nonce.WriteInt64(sequence);
					additionalData.WriteInt64(sequence);
					additionalData.WriteByte(contentType);
					additionalData.WriteInt16(version);
					additionalData.WriteUInt16(length);
				}

				activeContext.WriteState.Cipher.Init(nonce.ToArray(), additionalData.ToArray(), null);

				if (debugEnabled)
				{
					WriteHexDump("AEAD encrypt Nonce", nonce.ToArray());
					WriteHexDump("AEAD encrypt additional_data", additionalData.ToArray());
				}

				var encryptedData = activeContext.WriteState.Cipher.Encrypt(data);

				WriteHexDump("AEAD encrypted data+tag", encryptedData);
				if (useServerKeys)
				{
					outputBuffer.WriteUInt16(encryptedData.Length);
					outputBuffer.WriteBytes(encryptedData);
				}
				else
				{
					outputBuffer.WriteUInt16(8 + encryptedData.Length);
					outputBuffer.WriteInt64(sequence);
					outputBuffer.WriteBytes(encryptedData);
				}

				await ProcessApplicationDataAsync(outputBuffer);
			}
			else
			{
				if (!activeContext.WriteState.Cipher.IsStreamCipher() && activeContext.UsesExplicitIv())
				{
					// An explicit IV is one random block placed before the data and encrypted with
					// it.
					var blockFirst = CryptoEngine.GenerateRandomBytes(blockSize);
					plainBuffer.WriteBytes(blockFirst);
				}

				plainBuffer.WriteBytes(data);

				long sequence = activeContext.WriteState.NextSequenceNumber();
				WriteEncryptedRecord(data, plainBuffer, sequence, contentType);

				if (!activeContext.WriteState.Cipher.IsStreamCipher())
				{
					var messageLength = plainBuffer.GetLength();
					// The length counts everything in plainBuffer after WriteEncryptedRecord. With
					// 16-byte blocks and 37 bytes, (37 + 1) % 16 is 6, so 10 padding bytes plus
					// the length byte bring it to 48; with 31 bytes the result is 16, reset to 0,
					// and only the length byte is added.
					var toPadding = blockSize - (messageLength + 1) % blockSize;
					if (toPadding == blockSize)
					{
						toPadding = 0;
					}

					// Set padding data
					for (var i = 0; i < toPadding; i++)
					{
						plainBuffer.AppendByte(toPadding);
					}

					plainBuffer.AppendByte(toPadding);
				}

				var byteInput = plainBuffer.ToArray();
				WriteHexDump("Plain", byteInput);

				var encrypteData = activeContext.WriteState.Cipher.Encrypt(byteInput);
				WriteHexDump("Encrypted", encrypteData);

				outputBuffer.WriteUInt16(encrypteData.Length);
				outputBuffer.WriteBytes(encrypteData);

				await ProcessApplicationDataAsync(outputBuffer);
			}

			if (resumeSession == true)
			{
				TraceRecord(payload, outputBuffer, true);
			}
		}

		internal async Task SendBufferAsync()
		{
			// The field is cleared before sending, so a later call does not send the same buffer
			// again.
			var buffer = receiveBuffer;
			receiveBuffer = null;
			await ProcessApplicationDataAsync(buffer);
			return;
		}

		/// <summary>
		/// Flushes the handshake listener only when callbacks are set.
		/// </summary>
		internal async Task AwaitPendingWriteAsync()
		{
			if (sslCallbacks != null)
			{
				await handshakeListener.FlushAsync();
			}

			return;
		}

		/// <summary>
		/// A ConnectionManager callback receives the error and it is kept in lastException before
		/// the listener is closed.
		/// </summary>
		internal async Task CloseConnectionAsync(PdfException error)
		{
			if (sslCallbacks != null && sslCallbacks is ConnectionManager)
			{
				var manager = (ConnectionManager)sslCallbacks;

				lastException = error;
				manager.OnHandshakeFinished(error);
			}

			if (handshakeListener != null)
			{
				await handshakeListener.CloseAsync();
			}

			return;
		}

		/// <summary>
		/// Wraps failures that are not PdfException, records the error on the listener, reports the
		/// code and original message to a SecurityProviderBase callback, and sends an alert unless
		/// the handshake is already closed.
		/// </summary>
		internal async Task HandleFailureAsync(Exception failure)
		{
			PdfException exception;

			if (failure is PdfException)
			{
				exception = (PdfException)failure;
			}
			else
			{
				exception = new PdfException(failure);
			}

			if (handshakeListener != null)
			{
				handshakeListener.SetError(exception);
			}

			if (sslCallbacks != null && sslCallbacks is SecurityProviderBase)
			{
				var provider = (SecurityProviderBase)sslCallbacks;

				provider.OnError(exception.GetCode(), failure.Message);
			}

			if (handshakeState != HandshakeStateClosed)
			{
				await SendAlertAsync(exception);
			}

			return;
		}

		/// <summary>
		/// Fills pendingAppData completely; whenever a read returns no bytes, ReadServerHelloAsync
		/// runs before the next read attempt.
		/// </summary>
		internal async Task ReadRecordsAsync()
		{
			if (handshakeListener == null || pendingAppData == null)
			{
				return;
			}

			int bytesRead = 0;
			while (bytesRead < pendingAppData.Length)
			{
				var read = await ReadBytesAsync(pendingAppData, bytesRead, pendingAppData.Length - bytesRead);

				bytesRead += read;

				if (read != 0)
				{
					continue;
				}
				await ReadServerHelloAsync();
			}
		}
	}
}
