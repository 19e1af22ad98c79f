/*
 * Handles individual TLS/SSL handshake messages: server renegotiation requests, Diffie-Hellman and
 * elliptic-curve server key exchange parameters, certificate requests in a legacy and an
 * extension-based form, and SSL2-format ClientHello records. Handlers that take a TlsBuffer read
 * its fields in wire order and store results on pendingContext (Session, LocalSignatureScheme,
 * CertificateRequested, randoms and hash contexts) for later handshake steps. The key exchange
 * handlers cut the raw parameter bytes out of the buffer and pass them, with a chosen hash name
 * and PSS flag, to WriteHandshakeMessageAsync. Failures surface as alerts, PdfException throws or
 * LogAndFailAsync calls.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class ClientHandshake : IStreamBuffer
	{
		/// <summary>
		/// Acts only when handshakeState equals HandshakeStateClosed; in any other state the
		/// request is logged and dropped without reply. If IsSslV3Allowed is false, an alert with
		/// level 1 is sent instead of renegotiating.
		/// </summary>
		protected internal virtual async Task OnHelloRequestAsync()
		{
			this.RaiseStatus("HelloRequest message received; server wants to renegotiate connection");
			bool flag = this.handshakeState != HandshakeStateClosed;
			if (flag)
			{
				return;
			}
			bool flag2 = !this.IsSslV3Allowed();
			if (flag2)
			{
				this.RaiseStatus("Renegotiate is disabled. Send NO_RENEGOTIATION alert message.");
				await this.SendAlertAsync(1, 100);
				return;
			}
			await this.NegotiateVersionAsync2();
		}

		/// <summary>
		/// Reads three fields in order, each as a 16-bit length followed by that many bytes: the
		/// prime, a value passed to _sb, and the peer value. start marks where they begin so the
		/// exact bytes can be cut out below.
		/// </summary>
		protected internal virtual async Task OnServerDhKeyExchangeAsync(TlsBuffer reader)
		{
			ClientCertificateSet keyParams = ClientCertificateSet.CreateDh();
			int start = reader.GetPosition();
			keyParams.SetPrime(reader.ReadBytes(reader.ReadInt16()));
			keyParams._sb(reader.ReadBytes(reader.ReadInt16()));
			keyParams.SetPeerValue(reader.ReadBytes(reader.ReadInt16()));
			// Unless weak keys are allowed (allowWeakCiphers holds the allow-weak-DH-keys
			// setting), a prime shorter than 1024 bits (for example 128 bytes * 8 = 1024 passes,
			// 127 bytes = 1016 fails) is fatal: alert level 2 is sent before the exception, so the
			// peer learns why the handshake ends.
			bool flag = !this.allowWeakCiphers && keyParams.GetPrime().Length * 8 < 1024;
			if (flag)
			{
				await this.SendAlertAsync(2, 47);
				throw new PdfException(AlertCodeInternal, "Received a weak ephemeral Diffie-Hellman key (less than 1024 bits) in Server Key Exchange handshake message.");
			}
			// The slice covers exactly the three parameter fields as received, so it must be taken
			// before the scheme field is read.
			int num = reader.GetPosition() - start;
			byte[] signedParams = reader.GetBytes(start, num);
			// For anonymous key exchange nothing more is read: no scheme, no
			// WriteHandshakeMessageAsync call, proxyUser unchanged; only Session is set.
			bool flag2 = this.pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange();
			if (!flag2)
			{
				bool usePss = false;
				// Before TLS 1.2 the hash is MD5SHA1 for RSA-signed transforms and SHA1 otherwise.
				// Under TLS 1.2 a 16-bit scheme is read; RSA transforms first switch to SHA256, or
				// SHA384 when HashAlgorithmIndex is 2, and a recognised scheme then overrides
				// that.
				string hashName = (this.pendingContext.PrimaryHashContext.Transform.HasRsaSignature() ? "MD5SHA1" : "SHA1");
				bool flag3 = this.pendingContext.IsTls12();
				if (flag3)
				{
					int scheme = reader.ReadInt16();
					bool flag4 = this.pendingContext.PrimaryHashContext.Transform.HasRsaSignature();
					if (flag4)
					{
						hashName = "SHA256";
						bool flag5 = this.pendingContext.HashAlgorithmIndex == 2;
						if (flag5)
						{
							hashName = "SHA384";
						}
					}
					// The values from 2052 to 2059 also set usePss. An unrecognised value only
					// raises a status, so the earlier hash stays: a non-RSA transform with an
					// unknown scheme keeps SHA1.
					bool flag6 = scheme == 513;
					if (flag6)
					{
						hashName = "SHA1";
					}
					else if (scheme == 1281)
					{
						hashName = "SHA384";
					}
					else
					{
						bool flag7 = scheme == 1025;
						if (flag7)
						{
							hashName = "SHA256";
						}
						else
						{
							bool flag8 = scheme == 1537;
							if (flag8)
							{
								hashName = "SHA512";
							}
							else
							{
								bool flag9 = scheme == 2052 || scheme == 2057;
								if (flag9)
								{
									hashName = "SHA256";
									usePss = true;
								}
								else
								{
									bool flag10 = scheme == 2053 || scheme == 2058;
									if (flag10)
									{
										hashName = "SHA384";
										usePss = true;
									}
									else
									{
										bool flag11 = scheme == 2054 || scheme == 2059;
										if (flag11)
										{
											hashName = "SHA512";
											usePss = true;
										}
										else
										{
											this.RaiseStatus("onServerDHKeyExchange: Unknown hash algorithm value 0x" + StringUtil.ToHex(scheme));
										}
									}
								}
							}
						}
					}
				}
				// The reader is passed on positioned just after the scheme field under TLS 1.2, or
				// just after the parameters otherwise.
				await this.WriteHandshakeMessageAsync(signedParams, reader, hashName, usePss);
				this.proxyUser = this.FormatKeyLogLabel(this.pendingContext._zfh, hashName, usePss);
			}
			// Set on both the anonymous and the signed path, and only after the weak-prime check
			// has passed.
			this.pendingContext.Session = keyParams;
		}

		protected internal virtual async Task OnServerEcdhKeyExchangeAsync(TlsBuffer reader)
		{
			ClientCertificateSet ecParams = ClientCertificateSet.CreateEcdh();
			int start = reader.GetPosition();
			// Only curve type 3 is accepted. The masks keep the group id within 0-65535 and the
			// point length within 0-255. Any other type byte throws without sending an alert.
			byte b = reader.ReadByte();
			bool b2 = b == 3;
			if (b2)
			{
				int group = reader.ReadInt16() & 65535;
				this.RaiseStatus("Selected Group: " + TlsConstants.GetGroupName(group));
				byte[] point = reader.ReadBytes(reader.ReadByte() & 255);
				// The cast goes through object, so if ecParams is not an EccKeyExchange at run
				// time it throws InvalidCastException.
				EccKeyExchange eccKeyExchange = (EccKeyExchange)(object)ecParams;
				eccKeyExchange.SetNamedCurve(group, false);
				eccKeyExchange.SetPeerValue(point);
			}
			else
			{
				throw new PdfException("Unsupported curve type: " + b.ToString());
			}
			int num = reader.GetPosition() - start;
			byte[] signedParams = reader.GetBytes(start, num);
			bool flag = this.pendingContext.PrimaryHashContext.Transform.IsAnonymousKeyExchange();
			if (!flag)
			{
				bool usePss = false;
				string hashName = (this.pendingContext.PrimaryHashContext.Transform.HasRsaSignature() ? "MD5SHA1" : "SHA1");
				bool flag2 = this.pendingContext.IsTls12();
				if (flag2)
				{
					// num2 is the first byte and num3 both bytes as one 16-bit value. First bytes
					// 1 to 6 pick a hash whatever the second byte is. Otherwise num3 is checked
					// against the PSS values: bytes 0x08 0x04 give num2 = 8 (no hash match) and
					// num3 = 8 << 8 | 4 = 2052, so SHA256 with usePss.
					int num2 = (int)reader.ReadByte();
					int num3 = num2 << 8 | (int)reader.ReadByte();
					bool flag3 = num2 == 1;
					if (flag3)
					{
						hashName = "MD5";
					}
					else
					{
						bool flag4 = num2 == 2;
						if (flag4)
						{
							hashName = "SHA1";
						}
						else
						{
							bool flag5 = num2 == 3;
							if (flag5)
							{
								hashName = "SHA224";
							}
							else
							{
								bool flag6 = num2 == 4;
								if (flag6)
								{
									hashName = "SHA256";
								}
								else
								{
									bool flag7 = num2 == 5;
									if (flag7)
									{
										hashName = "SHA384";
									}
									else
									{
										bool flag8 = num2 == 6;
										if (flag8)
										{
											hashName = "SHA512";
										}
										else
										{
											bool flag9 = num3 == 2052 || num3 == 2057;
											if (flag9)
											{
												hashName = "SHA256";
												usePss = true;
											}
											else
											{
												bool flag10 = num3 == 2053 || num3 == 2058;
												if (flag10)
												{
													hashName = "SHA384";
													usePss = true;
												}
												else
												{
													bool flag11 = num3 == 2054 || num3 == 2059;
													if (flag11)
													{
														hashName = "SHA512";
														usePss = true;
													}
													else
													{
														// Unlike the DH handler there is no RSA-specific
														// SHA256 or SHA384 step, so an unknown value keeps
														// MD5SHA1 or SHA1.
														this.RaiseStatus("onServerECDHKeyExchange: Unknown hash algorithm value 0x" + StringUtil.ToHex(num3));
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
				await this.WriteHandshakeMessageAsync(signedParams, reader, hashName, usePss);
				this.proxyUser = this.FormatKeyLogLabel(this.pendingContext._zfh, hashName, usePss);
			}
			this.pendingContext.Session = ecParams;
		}

		/// <summary>
		/// Requires handshakeState 1 and otherwise reports through LogAndFailAsync. Reads a
		/// one-byte count of one-byte type values, then a 16-bit length whose bytes are skipped.
		/// Only CertificateRequested is recorded, and handshakeState is left as it is.
		/// </summary>
		protected virtual async Task OnCertificateRequestLegacyAsync(TlsBuffer reader)
		{
			this.RaiseStatus("CertificateRequest message received");
			bool flag = this.handshakeState != 1;
			if (flag)
			{
				await this.LogAndFailAsync("CertificateRequest");
			}
			int num = reader.ReadByte() & 65535;
			int[] array = new int[num];
			for (int i = 0; i < num; i++)
			{
				array[i] = reader.ReadByte();
			}
			int num2 = reader.ReadInt16();
			reader.ReadBytes(num2);
			this.pendingContext.CertificateRequested = true;
		}

		protected virtual async Task OnCertificateRequestAsync(TlsBuffer reader)
		{
			this.RaiseStatus("CertificateRequest message received");
			// Parse reads the whole buffer starting at the reader's current position, which is
			// passed in a one-element array.
			bool flag = this.handshakeState != ReadStateData;
			if (flag)
			{
				await this.LogAndFailAsync("CertificateRequest");
			}
			CertificateRequest request = new CertificateRequest();
			request.Parse(reader.ToByteArray(), new int[]
			{
				reader.GetPosition()
			});
			this.pendingContext.CertificateRequestContext = request.RequestContext;
			bool flag2 = false;
			// Only extension types 13 and 50 pick a scheme; others are logged and skipped. Type 50
			// takes precedence: once it sets flag2, a later type 13 no longer overwrites
			// LocalSignatureScheme, while a type 50 after a type 13 replaces that choice.
			for (int i = 0; i < request.Extensions.GetCount(); i++)
			{
				TlsExtension extension = request.Extensions.GetExtensionAt(i);
				bool flag3 = extension.Type == 13 || extension.Type == 50;
				if (flag3)
				{
					App.Core.ObjectList requestedSchemes = extension.GetSignatureAlgorithms();
					App.Core.ObjectList matchingSchemes = ClientHandshake.SelectSupportedGroups(this.clientOptions, this.keyExchangeModes);
					bool flag4 = matchingSchemes.Count == 0;
					if (flag4)
					{
						await this.SendAlertMessageAsync(40, "Invalid signature schemes: " + this.keyExchangeModes);
					}
					// Takes the first scheme in the server's order that the local list also holds:
					// requested [2052, 1025] against local [1025, 2052] yields 2052. A num of 0
					// means no match.
					int num = 0;
					for (int j = 0; j < requestedSchemes.Count; j++)
					{
						int num2 = (int)requestedSchemes[j];
						for (int k = 0; k < matchingSchemes.Count; k++)
						{
							bool flag5 = num2 == (int)matchingSchemes[k];
							if (flag5)
							{
								num = num2;
								break;
							}
						}
						bool flag6 = num > 0;
						if (flag6)
						{
							break;
						}
					}
					bool flag7 = num == 0;
					if (flag7)
					{
						await this.SendAlertMessageAsync(109, "No matching signature scheme.");
					}
					bool flag8 = extension.Type == 50;
					if (flag8)
					{
						bool flag9 = this.debugEnabled;
						if (flag9)
						{
							this.LogDebug("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG_CERT):" + TlsConstants.GetSignatureSchemeName(num));
						}
						flag2 = true;
						this.pendingContext.LocalSignatureScheme = num;
					}
					else
					{
						bool flag10 = !flag2;
						if (flag10)
						{
							bool flag11 = this.debugEnabled;
							if (flag11)
							{
								this.LogDebug("Selected Tls13_OurSignatureScheme(EXT_SIG_ALG):" + TlsConstants.GetSignatureSchemeName(num));
							}
							this.pendingContext.LocalSignatureScheme = num;
						}
					}
				}
				else
				{
					this.RaiseStatus("Unknown extension \"" + extension.Type.ToString() + "\" in the CertificateRequest, ignore it.");
				}
			}
			// Unlike the legacy handler, this handler advances the state to 3.
			this.handshakeState = 3;
			this.pendingContext.CertificateRequested = true;
		}

		protected internal virtual async Task OnSsl2ClientHelloAsync(TlsBuffer reader)
		{
			this.RaiseStatus("ClientHello (SSL2) message received");
			// The body is a 16-bit version, then three 16-bit lengths for cipher specs, session id
			// and challenge, then those blocks in that order. A version below Ssl30Version is
			// rejected before pendingContext is replaced.
			short num = reader.ReadInt16();
			bool flag = num < Ssl30Version;
			if (flag)
			{
				throw new PdfException(AlertCodeLevel, "SSL2 not supported");
			}
			this.pendingContext = this.CreateClientContext();
			this.pendingContext.ClientVersion = num;
			short num2 = await this.SelectVersionAsync(num);
			this.pendingContext.ProtocolVersion = num2;
			// Each cipher spec is three bytes, so 9 bytes of specs give 3 entries read with
			// ReadInt24.
			int num6 = reader.ReadInt16() / 3;
			int num4 = reader.ReadInt16();
			int num21 = reader.ReadInt16();
			int[] array = new int[num6];
			for (int i = 0; i < num6; i++)
			{
				array[i] = reader.ReadInt24();
			}
			this.RaiseStatus(ClientHandshake.DescribeCipherSuites(array));
			CipherSuite cipherSuite = CipherSuite.SelectSuite(array, this.clientOptions, null, this.hostnameFilter, this.isClientSide, this.allowWeakCiphers, false, num2);
			bool flag2 = cipherSuite == null;
			if (flag2)
			{
				await this.SendAlertAsync(2, 40);
				throw new PdfException(AlertCodeLevel, "Could not agree on a cipher suite");
			}
			this.RaiseStatus(ClientHandshake.DescribeSelectedVersion(num2));
			this.RaiseStatus("Selected Cipher Suite: " + cipherSuite);
			// The session id must still be read to move the reader past it, but SessionId receives
			// fresh bytes from CreateRandomBytes instead.
			byte[] array2 = reader.ReadBytes(num4);
			array2 = this.CreateRandomBytes();
			byte[] array3 = reader.ReadBytes(num21);
			// ClientRandom always ends up PrintableMinimum bytes long. A challenge needs at least
			// 16 bytes. A shorter challenge is right-aligned after leading zeros, so 16 bytes fill
			// the last 16 positions. A longer one keeps only its last PrintableMinimum bytes.
			bool flag3 = num21 < 16;
			if (flag3)
			{
				throw new PdfException(AlertCodeLevel, "SSL2 ClientHello challenge too short");
			}
			bool flag4 = num21 >= 16 && num21 < PrintableMinimum;
			if (flag4)
			{
				byte[] array4 = new byte[PrintableMinimum];
				Array.Copy(array3, 0, array4, array4.Length - num21, num21);
				array3 = array4;
			}
			else
			{
				bool flag5 = num21 > PrintableMinimum;
				if (flag5)
				{
					byte[] array5 = new byte[PrintableMinimum];
					Array.Copy(array3, array3.Length - array5.Length, array5, 0, array5.Length);
					array3 = array5;
				}
			}
			this.pendingContext.SessionId = array2;
			this.pendingContext.ClientRandom = array3;
			// Both hash contexts take their algorithm from the chosen suite, with key version 0,
			// before SetHashAlgorithmIndex runs.
			this.pendingContext.PrimaryHashContext.SetAlgorithmFrom(cipherSuite);
			this.pendingContext.SecondaryHashContext.SetAlgorithmFrom(cipherSuite);
			this.pendingContext.PrimaryHashContext.SetKeyVersion(0);
			this.pendingContext.SecondaryHashContext.SetKeyVersion(0);
			this.pendingContext.SetHashAlgorithmIndex();
			await this.ProcessSessionTicketAsync(null);
		}
	}
}
