/*
 * Drives an SSPI client authentication exchange and then protects messages with the resulting
 * context. NegotiateToken is the entry point: when either handle is null it first acquires
 * outbound credentials, then produces the first token from an empty input or the next token from
 * the peer's. It can add channel bindings read from a TLS context. The caller owns the credential
 * and context handles, which are passed by reference and replaced along the way, and FreeHandles
 * or ReleaseHandles end them. Once a context exists, EncryptData and DecryptData wrap and unwrap
 * messages, and the Get helpers read names, a session key and a string attribute from it.
 */
using System;
using System.Runtime.InteropServices;

using nsoftware.Sys.Internal.Public;
namespace Apple.NativeInterop {
	#pragma warning disable CS1591
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	internal partial class SspiHelper : SecurityBase {

		public const uint RequestUseSuppliedFlag = 0x00010000;
		public const uint DelegateFlag = 0x00000001;
		public const uint ConnectionFlag = 0x00000800;
		public const uint MutualAuthFlag = 0x0002;
		public const uint ConfidentialityFlag = 0x00000010;
		public const uint ExtraContextFlag = 0x00400000;

		/// <summary>
		/// Same bits as the -2147483647 that EncryptData passes for wrapOnly, which is 0x80000001
		/// read as a signed int, and the mask DecryptData tests.
		/// </summary>
		public const uint WrapNoEncryptFlag = 0x80000001;


		/// <summary>
		/// Deletes whichever handles are present and leaves both as new empty SecHandle objects,
		/// not null. NegotiateToken acquires credentials only when a handle is null, so it will not
		/// acquire again after this call.
		/// </summary>
		internal static void FreeHandles(ref SecHandle credentials, ref SecHandle context) {
			if (context != null) {
				DeleteSecurityContext(context);
			}
			context = new SecHandle();
			if (credentials != null) {
				FreeCredentialsHandle(credentials);
			}
			credentials = new SecHandle();
		}
		/// <summary>
		/// Same cleanup, but leaves both handles null, so the next NegotiateToken call acquires
		/// fresh credentials.
		/// </summary>
		internal static void ReleaseHandles(ref SecHandle credentials, ref SecHandle context) {
			if (context != null) {
				DeleteSecurityContext(context);
				context = null;
			}
			if (credentials != null) {
				FreeCredentialsHandle(credentials);
				credentials = null;
			}
		}

		/// <summary>
		/// Reads attribute 1 into a wrapper holding a pointer and decodes it as an ANSI string. A
		/// null context or any nonzero status gives an empty string.
		/// </summary>
		internal static unsafe string GetContextName(SecHandle context) {
			if (context == null)
				return string.Empty;

			HandleWrapper names;

			if (QueryContextAttributes(context, 1, &names) != 0) // win32 success is zero
				return string.Empty;
			
			return Marshal.PtrToStringAnsi(names.Handle);
		}
		/// <summary>
		/// Same pattern as GetContextName, queried on the credentials handle.
		/// </summary>
		internal static unsafe string GetCredentialName(SecHandle credentials) {
			if (credentials == null)
				return string.Empty;

			HandleWrapper names;

			if (QueryCredentialsAttributes(credentials, 1, &names) != 0) // win32 success is zero
				return string.Empty;

			return Marshal.PtrToStringAnsi(names.Handle);
		}
		/// <summary>
		/// Reads attribute 9 as a length and a pointer and copies that many bytes out. A null
		/// context or a failed query gives an empty array, never null.
		/// </summary>
		internal static unsafe byte[] GetSessionKey(SecHandle context) {
			byte[] key = new byte[0];

			ScopeEntry sessionKey;
			
			if (context != null && QueryContextAttributes(context, 9, &sessionKey) == 0) // win32 success is zero
			{
				key = new byte[sessionKey.Length];
				Marshal.Copy(sessionKey.Buffer, key, 0, (int)sessionKey.Length);
			}

			return key;
		}

		/// <summary>
		/// Like GetContextName but for attribute 27, decoded as UTF-16; a null context or a failed
		/// query gives an empty string.
		/// </summary>
		internal static unsafe string GetContextUnicodeString(SecHandle context) {
			HandleHolder value;
			if (context != null && QueryContextAttributes(context, 27, &value) == 0) // win32 success is zero
				return Marshal.PtrToStringUni(value.Handle);
			else
				return "";
		}

		/// <summary>
		/// One step of the exchange. inputToken must not be null: an empty array starts the
		/// exchange, and anything else continues it. status receives the last native status, and
		/// the return is the token to send, or null when there is none.
		/// </summary>
		internal static byte[] NegotiateToken(string package, string targetName, string user, string domain, string password, byte[] inputToken, bool useTargetName, ref SecHandle credentials, ref SecHandle context, ref SecHandle tlsContext, bool useChannelBindings, int contextRequirements, ref int status) {

			if (credentials == null || context == null)
				AcquireCredentials((useTargetName ? targetName : null), package, user, domain, password, useTargetName, ref credentials, ref context);

			if (inputToken.Length != 0)
				return ContinueToken(targetName, inputToken, useTargetName, ref credentials, ref context, ref tlsContext, useChannelBindings, (uint)contextRequirements, ref status);
			else
				return CreateInitialToken(targetName, ref credentials, ref context, ref tlsContext, useChannelBindings, (uint)contextRequirements, ref status);
		}

		/// <summary>
		/// Builds the first token. null is the existing context and context is the new one, so the
		/// provider fills the empty handle AcquireCredentials created. Output goes into a
		/// 16384-byte buffer. A negative status throws. The token is copied out only for status 0
		/// or 0x00090312, so other success codes, and empty output, return null.
		/// </summary>
		private static unsafe byte[] CreateInitialToken(string targetName, ref SecHandle credentials, ref SecHandle context, ref SecHandle tlsContext, bool useChannelBindings, uint contextRequirements, ref int status)	{
			SecBufferDesc outputDesc, inputDesc;
			SecBuffer outputBuffer, bindingsBuffer;

			uint contextAttributes = 0;
			ulong expiry = 0;

			byte[] token = null;
			byte[] buffer = new byte[16384];

			// Locking on targetName serialises calls that share that string instance; a null
			// targetName throws here.
			lock (targetName) {
				fixed (byte* bufferPtr = buffer) {
					outputBuffer.pvBuffer = bufferPtr;
					outputBuffer.BufferType = 2 /*SECBUFFER_TOKEN*/;
					outputBuffer.cbBuffer = buffer.Length;
					outputDesc.cBuffers = 1;
					outputDesc.pBuffers = &outputBuffer;
					outputDesc.ulVersion = 0;	//SECBUFFER_VERSION

					// The bindings come from the TLS context and are the only input buffer of this
					// first call.
					if (useChannelBindings && tlsContext != null) {
						SecPkgContext_Bindings bindings;
						status = QueryContextAttributes(tlsContext, 26, &bindings); //SECPKG_ATTR_ENDPOINT_BINDINGS              
						if (status < 0) {
							throw new SystemException(string.Format("Error querying Channel Bindings token for TLS ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
						}

						inputDesc.cBuffers = 1;
						inputDesc.pBuffers = &bindingsBuffer;
						inputDesc.ulVersion = 0;

						bindingsBuffer.BufferType = 14; //SECBUFFER_CHANNEL_BINDINGS		
						bindingsBuffer.cbBuffer = (int)bindings.BindingsLength;
						bindingsBuffer.pvBuffer = (byte*)bindings.Bindings;
						status = InitializeSecurityContext(credentials, null, targetName, contextRequirements, 0, 0x00000010, &inputDesc, 0, context, &outputDesc, ref contextAttributes, ref expiry);
					} else {
						status = InitializeSecurityContext(credentials, null, targetName, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, null, 0, context, &outputDesc, ref contextAttributes, ref expiry);
					}

					if (status < 0) {
						throw new SystemException(String.Format("Could not initialize security context ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
					} else if (status == 0 || status == 0x00090312) //SEC_I_CONTINUE_NEEDED
					  {
						if (outputBuffer.cbBuffer != 0) {
							token = new byte[outputBuffer.cbBuffer];
							Array.Copy(buffer, 0, token, 0, token.Length);
						}
					}

				}
			}

			return token;
		}

		/// <summary>
		/// Wraps data with context. It works on a copy of data, so the caller's array is left
		/// alone, along with a 4096-byte token buffer and a padding buffer as long as the data. The
		/// provider sets each cbBuffer to what it used, and the result is token, data and padding
		/// joined at those sizes: 60 token bytes, 100 data bytes and 0 padding give 160 bytes. A
		/// negative status throws.
		/// </summary>
		public static unsafe byte[] EncryptData(SecHandle context, bool wrapOnly, byte[] data, int sequenceNumber)
		{
			SecBufferDesc desc;

			SecBuffer[] buffers = new SecBuffer[3];
			byte[] tokenBytes = new byte[4096];
			byte[] paddingBytes = new byte[data.Length];
			byte[] dataBytes = new byte[data.Length];

			Array.Copy(data, dataBytes, data.Length);

			fixed (SecBuffer* buffersPtr = buffers) {
				fixed (byte* dataPtr = dataBytes, tokenPtr = tokenBytes, paddingPtr = paddingBytes) {
					buffers[0] = new SecBuffer();
					buffers[0].pvBuffer = tokenPtr;
					buffers[0].cbBuffer = tokenBytes.Length;
					buffers[0].BufferType = 2;

					//SECBUFFER_TOKEN

					buffers[1] = new SecBuffer();
					buffers[1].pvBuffer = dataPtr;
					buffers[1].cbBuffer = dataBytes.Length;
					buffers[1].BufferType = 1;

					//SECBUFFER_DATA

					buffers[2] = new SecBuffer();
					buffers[2].pvBuffer = paddingPtr;
					buffers[2].cbBuffer = paddingBytes.Length;
					buffers[2].BufferType = 9;

					//SECBUFFER_PADDING

					desc.cBuffers = (uint)buffers.Length;
					desc.pBuffers = buffersPtr;
					desc.ulVersion = 0;

					// wrapOnly passes -2147483647, which as a uint is 0x80000001, the
					// WrapNoEncryptFlag value; otherwise 0 is passed. sequenceNumber is passed as
					// given.
					int status = EncryptMessage(context, (uint)(wrapOnly ? -2147483647 : 0/*KERB_WRAP_NO_ENCRYPT*/), &desc, (uint)sequenceNumber);
					if (status < 0) {
						throw new SystemException(string.Format("Error Encrypting Data ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
					}

					byte[] result = new byte[buffers[0].cbBuffer + buffers[1].cbBuffer + buffers[2].cbBuffer];
					Array.Copy(tokenBytes, result, buffers[0].cbBuffer);
					Array.Copy(dataBytes, 0, result, buffers[0].cbBuffer, buffers[1].cbBuffer);
					Array.Copy(paddingBytes, 0, result, buffers[0].cbBuffer + buffers[1].cbBuffer, buffers[2].cbBuffer);

					return result;
				}
			}
		}

		/// <summary>
		/// Unwraps one message. The whole input is a single stream buffer and the data buffer
		/// starts empty, so the provider sets its pointer and size. wrapOnly reports whether the
		/// returned quality of protection has any bit of 0x80000001 set. A negative status throws.
		/// </summary>
		public static unsafe byte[] DecryptData(SecHandle context, byte[] data, int sequenceNumber, ref bool wrapOnly)
		{
			SecBufferDesc desc;
			SecBuffer[] buffers = new SecBuffer[2];

			fixed (SecBuffer* buffersPtr = buffers) {
				fixed (byte* dataPtr = data) {
					buffers[0] = new SecBuffer();
					buffers[0].pvBuffer = dataPtr;
					buffers[0].cbBuffer = data.Length;
					buffers[0].BufferType = 10;

					//SECBUFFER_STREAM

					buffers[1] = new SecBuffer();
					buffers[1].pvBuffer = null;
					buffers[1].cbBuffer = 0;
					buffers[1].BufferType = 1;

					//SECBUFFER_DATA

					desc.cBuffers = (uint)buffers.Length;
					desc.pBuffers = buffersPtr;
					desc.ulVersion = 0;

					uint qualityOfProtection = 0;
					int status = DecryptMessage(context, &desc, (uint)sequenceNumber, ref qualityOfProtection);
					if (status < 0) {
						throw new SystemException(String.Format("Error decrypting message data ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
					}

					wrapOnly = (qualityOfProtection & 0x80000001) != 0;
					byte[] result = new byte[buffers[1].cbBuffer];

					// The copy happens while data is still pinned, since buffers[1] may point into
					// it.
					Marshal.Copy(new IntPtr(buffers[1].pvBuffer), result, 0, buffers[1].cbBuffer);

					return result;
				}
			}
		}

		/// <summary>
		/// SEC_WINNT_AUTH_IDENTITY_W: user, domain and password with their lengths in characters,
		/// then the character-set flag.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct AuthIdentity {
			public IntPtr User;
			public int UserLength;
			public IntPtr Domain;
			public int DomainLength;
			public IntPtr Password;
			public int PasswordLength;
			public int Flags;
		}

		/// <summary>
		/// Acquires outbound credentials of package for user (the logged-on user when user is empty)
		/// and starts an empty context for the first token. With useTargetName the credentials are
		/// bound to principal.
		/// </summary>
		private static void AcquireCredentials(string principal, string package, string user, string domain, string password, bool useTargetName, ref SecHandle credentials, ref SecHandle context) {
			IntPtr identity = IntPtr.Zero;
			IntPtr userText = IntPtr.Zero, domainText = IntPtr.Zero, passwordText = IntPtr.Zero;
			try {
				// The strings go to unmanaged UTF-16 memory, with lengths counted in characters. A
				// null domain or password becomes an empty string of length 0.
				if (!string.IsNullOrEmpty(user)) {
					AuthIdentity auth = new AuthIdentity();
					userText = Marshal.StringToHGlobalUni(user);
					domainText = Marshal.StringToHGlobalUni(domain == null ? "" : domain);
					passwordText = Marshal.StringToHGlobalUni(password == null ? "" : password);
					auth.User = userText;
					auth.UserLength = user.Length;
					auth.Domain = domainText;
					auth.DomainLength = domain == null ? 0 : domain.Length;
					auth.Password = passwordText;
					auth.PasswordLength = password == null ? 0 : password.Length;
					// SEC_WINNT_AUTH_IDENTITY_UNICODE
					auth.Flags = 2;
					identity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(AuthIdentity)));
					Marshal.StructureToPtr(auth, identity, false);
				}
				// The new handle is stored into credentials only after a successful call, so on
				// failure both ref parameters keep their old values.
				SecHandle newCredentials = new SecHandle();
				ulong expiry = 0;
				// SECPKG_CRED_OUTBOUND
				int status = AcquireCredentialsHandle(useTargetName ? principal : null, package, 2, IntPtr.Zero, identity, IntPtr.Zero, IntPtr.Zero, newCredentials, ref expiry);
				if (status < 0) {
					throw new SystemException(string.Format("Could not acquire credentials ({0:X8}): {1}", status, QosNativeMethods.FormatErrorMessage(status)));
				}
				credentials = newCredentials;
				context = new SecHandle();
			}
			finally {
				// Every unmanaged copy is freed even when acquisition throws, and the password
				// copy is zeroed before it is freed.
				if (identity != IntPtr.Zero) Marshal.FreeHGlobal(identity);
				if (userText != IntPtr.Zero) Marshal.FreeHGlobal(userText);
				if (domainText != IntPtr.Zero) Marshal.FreeHGlobal(domainText);
				if (passwordText != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(passwordText);
			}
		}

		/// <summary>
		/// The next token of an exchange already started: inputToken (the peer's last token) goes in,
		/// with the TLS channel bindings when asked for, and the context is updated in place. Returns
		/// null when the provider has nothing more to send.
		/// </summary>
		private static unsafe byte[] ContinueToken(string targetName, byte[] inputToken, bool useTargetName, ref SecHandle credentials, ref SecHandle context, ref SecHandle tlsContext, bool useChannelBindings, uint contextRequirements, ref int status) {
			SecBufferDesc outputDesc, inputDesc;
			SecBuffer outputBuffer;
			// Two input slots on the stack; the second counts only when channel bindings are
			// added.
			SecBuffer* inputBuffers = stackalloc SecBuffer[2];
			uint contextAttributes = 0;
			ulong expiry = 0;
			byte[] token = null;
			byte[] buffer = new byte[16384];

			fixed (byte* bufferPtr = buffer, inputPtr = inputToken) {
				outputBuffer.pvBuffer = bufferPtr;
				outputBuffer.BufferType = 2 /*SECBUFFER_TOKEN*/;
				outputBuffer.cbBuffer = buffer.Length;
				outputDesc.cBuffers = 1;
				outputDesc.pBuffers = &outputBuffer;
				outputDesc.ulVersion = 0;

				inputBuffers[0].pvBuffer = inputPtr;
				inputBuffers[0].BufferType = 2 /*SECBUFFER_TOKEN*/;
				inputBuffers[0].cbBuffer = inputToken.Length;
				inputDesc.cBuffers = 1;
				inputDesc.pBuffers = inputBuffers;
				inputDesc.ulVersion = 0;

				if (useChannelBindings && tlsContext != null) {
					SecPkgContext_Bindings bindings;
					status = QueryContextAttributes(tlsContext, 26, &bindings); //SECPKG_ATTR_ENDPOINT_BINDINGS
					if (status < 0) {
						throw new SystemException(string.Format("Error querying Channel Bindings token for TLS ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
					}
					inputBuffers[1].BufferType = 14; //SECBUFFER_CHANNEL_BINDINGS
					inputBuffers[1].cbBuffer = (int)bindings.BindingsLength;
					inputBuffers[1].pvBuffer = (byte*)bindings.Bindings;
					inputDesc.cBuffers = 2;
				}

				// context is both the existing and the new context, so the provider updates the
				// same handle. targetName is passed only with useTargetName.
				status = InitializeSecurityContext(credentials, context, useTargetName ? targetName : null, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, &inputDesc, 0, context, &outputDesc, ref contextAttributes, ref expiry);
				// Only negative values throw; a positive status such as continue-needed stays in
				// status for the caller.
				if (status < 0) {
					throw new SystemException(String.Format("Could not initialize security context ({0:X8}): {1}", status, QosNativeMethods.GetLastErrorMessage()));
				}
				if (outputBuffer.cbBuffer != 0) {
					token = new byte[outputBuffer.cbBuffer];
					Array.Copy(buffer, 0, token, 0, token.Length);
				}
			}
			return token;
		}
	}
	#pragma warning restore CS1591

}
