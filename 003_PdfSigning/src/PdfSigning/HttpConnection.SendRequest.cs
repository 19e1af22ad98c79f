/*
 * Sends one HTTP/3 request over a shared session. It prepares or reuses the connection, then
 * builds the headers and sends them on a newly opened stream. Any body parts follow on that
 * stream: a payload buffer, a remote stream or a source path. It then flushes, closes the stream
 * and, unless keep-alive is set, the session, before it checks the response status.
 * BodyUploadAsync separately copies a readable stream to the connection monitor in chunks.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.Core;

#pragma warning disable CS0168, CS0219

namespace PdfSigning {

	internal partial class HttpConnection: TransferSession {
		/// <summary>
		/// Reads Output until ReadAsync returns 0 and writes each chunk to the connection monitor,
		/// in buffers sized by it. Any failure is rethrown as a PdfException that names UploadName.
		/// </summary>
		async Task BodyUploadAsync(ByteStream Output, string UploadName, bool CloseOnError) {
			try {
				LogDebug2("Sending Body", InfoCategory);
				int count = 0;
				byte[] buffer = null;
				buffer = new byte[connectionMonitor.GetBufferSize()];
				while((count = await Output.ReadAsync(buffer, 0, buffer.Length)) > 0) {
					if(logLevel >= 3) {
						LogWarning(StringUtil.ToLogString(StringUtil.FormatBytes(8, buffer, 0, count, true)), SectionRequestBody);
					}

					await connectionMonitor.WriteAsync(buffer, 0, count, false);
				}

				buffer = null;
			} catch(Exception ex) {
				string message = "Cannot upload " + UploadName + ": " + PdfException.GetMessage(ex);

				throw new PdfException(ex, ErrorInvalidState, message);
			}

			finally {
				// The close runs after success as well as after failure, whenever CloseOnError is
				// set.
				if(CloseOnError) {
					// An IOException from Close is swallowed, so it cannot replace the upload's
					// own exception.
					try {
						Output.Close();
					} catch(IOException ex) {
					}
				}
			}
		}

		async Task SendRequestAsync(string Url, bool MeasureUpload) {
			// Clearing the headers and the send buffer keeps state from an earlier request out of
			// this one.
			headers.Clear();
			sendBuffer.Reset();
			if(!IsConnected()) {
				PrepareRequest(Url);
			} else {
				LogInfo("Already Connected. Sending Request: " + Url + " (HTTP " + httpVersion + ") to " + GetRequestUrl());
			}

			if(proxyPassword.Length > 0) {
				Url = proxyPassword;
			}

			if(!IsModeEnabled()) {
				throw new PdfException(ErrorFirewallBlocked, "Plaintext URLs are not supported over HTTP/3.");
			}

			if(!IsConnected()) {
				await http3Session.ConnectAsync();
				LogWarning("Remote Host IP: " + http3Session.GetRemoteAddress(), InfoCategory);
			}

			bool sendBody = false;
			long connectionId = -1;
			try {
				long uploadSize = 0;
				// Size is counted only when both conditions hold, for example a data length of 100
				// plus a 20-byte payload gives 120.
				if(MeasureUpload && NeedsAuthentication()) {
					uploadSize = GetDataLength() + (payloadBuffer == null ? 0 : payloadBuffer.Length);
				}

				ObjectList headers = await http3Session.BuildHeadersAsync(urlScheme, Url, (isDisposed ? proxyList : serverPath));
				connectionId = http3Session.OpenStream();
				bodyBuffer = await ReadAllBytesAsync(Url);
				string headerText = "";
				// Names and values sit at even and odd indexes, so [a, 1, b, 2] yields "a: 1\r\nb:
				// 2\r\n".
				for(int i = 0;i < headers.Count;i += 2) {
					headerText += (string)headers[i] + ": " + (string)headers[i + 1] + "\r\n";
				}

				bodyBuffer = textEncoder.Encode(headerText);
				LogWarning("Sending Headers", InfoCategory);
				if(logLevel >= 3) {
					headerText = ReplaceAuthorization(headerText);
					LogWarning(headerText, SectionRequestHeaders);
				}

				// The header frame ends the stream only when no body will follow.
				sendBody = (uploadSize > 0 || (isRedirected && RemoteStream != null));
				await http3Session.SendHeadersAsync(connectionId, headers, !sendBody);
				if(sendBody) {
					LogDebug2("Upload Size: " + uploadSize, InfoCategory);
					Segments[0].TotalSize = uploadSize;
					BytesWritten = 0;
					if(contentType.Length == 0 || isProxied) {
						OnProgress(0);
					}

					if(payloadBuffer != null && payloadBuffer.Length > 0) {
						LogDebug2("Preparing PostData", InfoCategory);
						await http3Session.SendDataAsync(connectionId, new ByteArrayContent(payloadBuffer), true);
					}

					if(RemoteStream != null) {
						await http3Session.SendDataAsync(connectionId, RemoteStream, closeRemoteStream);
						if(closeRemoteStream) {
							RemoteStream = null;
						}
					} else if(SourcePath != null && SourcePath.Length > 0) {
						try {
							await http3Session.SendDataAsync(connectionId, ByteStream.FromContent(new ContentWrapper(ByteStream.FromBuffer(new ByteBuffer(SourcePath)))), true);
						} catch(IOException ex) {
							throw new PdfException((Exception)ex, ErrorInvalidState, "Cannot open AttachedFile: " + PdfException.GetMessage(ex));
						}
					}
				} else if(isProxied) {
					OnProgress(0);
				}

				LogDebug2("Request Sent", InfoCategory);
				await FlushAsync(true);
				// Disconnects repeatedly until the connection drops or statusCode reaches 4.
				while(IsConnected() && statusCode != 4) {
					await DisconnectAsync2();
				}

				headers = null;
			} catch(Exception ex) {
				// The session is aborted on any failure before the wrapped exception propagates.
				http3Session.Abort();
				throw new PdfException(ex);
			}

			try {
				if(connectionId >= 0) {
					await http3Session.CloseStreamAsync(connectionId);
				}

				if(!keepAlive) {
					await http3Session.CloseAsync();
				}

				ValidateResponseStatus();
			}

			finally {
				// This matches the condition under which OnProgress(0) fired, so start and
				// completion events come in pairs.
				if((sendBody && contentType.Length == 0) || isProxied) {
					OnComplete(0);
				}
			}
		}

	}

}
