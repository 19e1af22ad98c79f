/*
 * Wraps the Schannel calls of a TLS connection over SSPI. StepInitialize builds client handshake
 * tokens, ProcessHandshakeStep feeds peer bytes to the client or server side, and CopyExtraData
 * carries leftover bytes forward. Once the handshake is done, records are encrypted and decrypted
 * in place inside caller-owned byte arrays. Each method pins managed arrays or structs, lays
 * SecBuffer descriptors over them and hands them to the native call, so every pointer is valid
 * only inside its fixed block. The SecHandle passed by reference is the shared state: the
 * handshake methods replace it with the handle the provider fills in, and the alert, query and
 * crypto methods act on it. Output tokens the provider allocates are read with GetBufferBytes and
 * released with FreeBufferMemory.
 */
using System;

using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop {
	#pragma warning disable CS1591 //skip docs on internal class
    /// <summary>
    /// Static helpers only, with no fields, so every handle and buffer comes from the caller and
    /// results go back through return values and ref parameters.
    /// </summary>
    internal class SchannelHandshake {

        /// <summary>
        /// Points buffer at a four-byte token whose value is 1, hands it to ApplyControlToken on
        /// context and returns the native status unchanged. The token value lives in this method's
        /// frame, so the memory buffer points at is valid only until the method returns.
        /// </summary>
        internal static unsafe int ApplyRenegotiateToken(ref SecBuffer buffer, ref SecHandle context) {
            SecBufferDesc desc;
            desc = new SecBufferDesc();
            uint tokenValue = 1;
            // buffer is pinned because desc.pBuffers keeps its address for the native call.
            fixed (SecBuffer* bufferPtr = &buffer) {
                buffer.pvBuffer = (byte*)(&tokenValue);
                buffer.BufferType = 2;
                buffer.cbBuffer = 4;

                desc.cBuffers = 1;
                desc.pBuffers = bufferPtr;
                desc.ulVersion = 0;

                return WinSSL.ApplyControlToken.Invoke(context, ref desc);
            }
        }

        /// <summary>
        /// Queues an alert on context and then runs one more handshake step to produce it. A
        /// negative status from ApplyControlToken is returned at once; otherwise the status of the
        /// Accept call (isServer) or the Initialize call is returned. The same descriptor is the
        /// output of that step, so whatever the provider writes comes back through buffer.
        /// </summary>
        internal static unsafe int SendAlertToken(ref SecBuffer buffer, SecHandle credentials, SecHandle context, uint contextRequirements, bool isServer, bool isFatal, uint alertNumber) {
            SecBufferDesc desc;
            desc = new SecBufferDesc();
            fixed (SecBuffer* bufferPtr = &buffer) {
                SCHANNEL_ALERT_TOKEN alertToken;
                alertToken = new SCHANNEL_ALERT_TOKEN();
                alertToken.dwTokenType = 2; //SCHANNEL_ALERT

                // isFatal selects alert type 2, otherwise 1; alertNumber is passed through as
                // given.
                alertToken.dwAlertType = isFatal ? 2u : 1u;
                alertToken.dwAlertNumber = alertNumber;

                buffer.pvBuffer = (byte*)(&alertToken);
                buffer.BufferType = 2; //SECBUFFER_TOKEN

                // cbBuffer is the exact struct size, since the provider reads the token as that
                // struct.
                buffer.cbBuffer = sizeof(SCHANNEL_ALERT_TOKEN);

                desc.cBuffers = 1;
                desc.pBuffers = bufferPtr;
                desc.ulVersion = 0;

                int status = WinSSL.ApplyControlToken.Invoke(context, ref desc);
                if (status < 0)
                    return status;

                uint contextAttributes = 0;
                ulong expiry = 0;

                // No input descriptor is passed; this step works from the queued alert alone.
                if (isServer) {
                    // 0x10u is the same native data representation value the client branch passes.
                    // context is given as the existing handle and no new handle is requested.
                    status = SecurityBase.AcceptSecurityContext(credentials, context, null, contextRequirements, 0x10u, null, &desc, ref contextAttributes, ref expiry);
                } else {
                    status = SecurityBase.InitializeSecurityContext(credentials, context, null, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, null, 0, null, &desc, ref contextAttributes, ref expiry);
                }

                return status;
            }
        }

        /// <summary>
        /// Encrypts one record in place. data must already hold the plaintext at index headerSize,
        /// with headerSize bytes of room before it and trailerSize bytes after it, so its length
        /// must be at least headerSize + dataLength + trailerSize. Returns the size of the finished
        /// record, summed from the sizes EncryptMessage writes back: header 5, data 100 and a
        /// trailer reported as 32 give 137. A negative status throws NSSystemException.
        /// </summary>
        internal static unsafe int EncryptInPlace(byte[] data, int headerSize, int trailerSize, int dataLength, SecHandle context) {
            SecBufferDesc desc;
            SecBuffer[] buffers = new SecBuffer[4];

            fixed (byte* dataPtr = data) {

                buffers[0].pvBuffer = dataPtr;
                buffers[0].cbBuffer = headerSize;
                buffers[0].BufferType = 7; //SECBUFFER_STREAM_HEADER

                buffers[1].pvBuffer = dataPtr + headerSize;
                buffers[1].cbBuffer = dataLength;
                buffers[1].BufferType = 1; //SECBUFFER_DATA

                buffers[2].pvBuffer = dataPtr + headerSize + dataLength;
                buffers[2].cbBuffer = trailerSize;
                buffers[2].BufferType = 6; //SECBUFFER_STREAM_TRAILER

                buffers[3].pvBuffer = null;
                buffers[3].cbBuffer = 0;
                buffers[3].BufferType = 0; //SECBUFFER_EMPTY

                desc.ulVersion = 0; //SECBUFFER_VERSION

                desc.cBuffers = 4;
                // The SecBuffer array is pinned on its own, because desc stores only its address.
                fixed (SecBuffer* buffersPtr = buffers) {
                    desc.pBuffers = buffersPtr;

                    int status = WinSSL.EncryptMessage.Invoke(context, 0, &desc, 0);

                    if (status < 0) {
                        throw new NSSystemException("Error encrypting data: " + QosNativeMethods.FormatErrorMessage(status));
                    }
                }

                // Reads cbBuffer after the call rather than the arguments, since the provider sets
                // each size to what it actually produced.
                return buffers[0].cbBuffer + buffers[1].cbBuffer + buffers[2].cbBuffer;
            }
        }

        /// <summary>
        /// Runs one client handshake step. With input null it is the first call and no input
        /// descriptor is passed; otherwise input goes in as a single buffer of inputType. The
        /// output token starts with a null pointer and zero size, so any bytes produced are in
        /// provider memory, which pairs with GetBufferBytes and FreeBufferMemory. The returned
        /// status is not checked here.
        /// </summary>
        internal static unsafe int StepInitialize(SecHandle credentials, string targetName, uint contextRequirements, ref uint contextAttributes, ref ulong expiry, ref SecHandle context, byte[] input, uint inputType, ref SecBuffer output) {
            SecBufferDesc outputDesc;
            outputDesc = new SecBufferDesc();
            output.pvBuffer = null;
            output.BufferType = 2; //SECBUFFER_TOKEN

			output.cbBuffer = 0;

            fixed (SecBuffer* outputPtr = &output) {
                outputDesc.cBuffers = 1;
                outputDesc.pBuffers = outputPtr;
                outputDesc.ulVersion = 0;

                // A null context means no handshake yet: a fresh handle receives the new context
                // while the existing-context argument stays null. Otherwise the same handle is
                // passed as both and is updated in place.
                SecHandle newContext = (context == null) ? new SecHandle() : context;
                int status = 0;
                if (input == null) {
                    status = SecurityBase.InitializeSecurityContext(credentials, context, targetName, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, null, 0, newContext, &outputDesc, ref contextAttributes, ref expiry);
                } else {
                    fixed (byte* inputPtr = input) {
                        SecBuffer inputBuffer;
                        inputBuffer = new SecBuffer();
                        inputBuffer.BufferType = inputType;
                        inputBuffer.cbBuffer = input.Length;
                        inputBuffer.pvBuffer = inputPtr;

                        SecBufferDesc inputDesc;
                        inputDesc = new SecBufferDesc();
                        inputDesc.cBuffers = 1;
                        inputDesc.pBuffers = &inputBuffer;
                        inputDesc.ulVersion = 0;

                        status = SecurityBase.InitializeSecurityContext(credentials, context, targetName, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, &inputDesc, 0, newContext, &outputDesc, ref contextAttributes, ref expiry);
                    }
                }

                // context is replaced whatever the status, so after a failed first call it holds
                // the fresh, possibly empty, handle.
                context = newContext;

                return status;
            }
        }

        internal static unsafe IntPtr GetBufferAddress(SecBuffer buffer) {
            return (IntPtr)buffer.pvBuffer;
        }

        /// <summary>
        /// Releases output memory the provider allocated in StepInitialize or ProcessHandshakeStep;
        /// read the bytes with GetBufferBytes before calling this.
        /// </summary>
        internal static unsafe void FreeBufferMemory(SecBuffer buffer) {
            SecurityBase.FreeContextBuffer(buffer.pvBuffer);
        }

        /// <summary>
        /// Feeds the bytes from offset up to length to the client or server handshake. length is an
        /// end index, so offset 10 and length 50 pass 40 bytes starting at index 10. inputBuffers
        /// needs at least two entries; entry 1 starts empty so the provider can report unconsumed
        /// bytes there for CopyExtraData. The output token follows the same provider-allocated
        /// pattern as StepInitialize.
        /// </summary>
        internal static unsafe int ProcessHandshakeStep(byte[] data, SecBuffer[] inputBuffers, uint contextRequirements, SecHandle credentials, bool isServer, int length, int offset, ref SecBuffer output, ref SecHandle context, ref uint contextAttributes, ref ulong expiry) {
            SecBufferDesc inputDesc;
            SecBufferDesc outputDesc;

            int status;

            fixed (byte* dataPtr = data) {

                inputBuffers[0].pvBuffer = dataPtr + offset;
                inputBuffers[0].cbBuffer = length - offset;
                inputBuffers[0].BufferType = 2; //SECBUFFER_TOKEN
				inputBuffers[1].pvBuffer = null;
                inputBuffers[1].cbBuffer = 0;
                inputBuffers[1].BufferType = 0; //SECBUFFER_EMPTY

                fixed (SecBuffer* inputPtr = inputBuffers) {

                    inputDesc.cBuffers = 2;
                    inputDesc.pBuffers = inputPtr;
                    inputDesc.ulVersion = 0;

                    output.pvBuffer = null;
                    output.BufferType = 2; //SECBUFFER_TOKEN
					output.cbBuffer = 0;

                    fixed (SecBuffer* outputPtr = &output) {

                        outputDesc.cBuffers = 1;
                        outputDesc.pBuffers = outputPtr;
                        outputDesc.ulVersion = 0;

                        // Same null-context handling as StepInitialize.
                        SecHandle newContext = (context == null) ? new SecHandle() : context;

                        if (isServer) {
                            status = SecurityBase.AcceptSecurityContext(credentials, context, &inputDesc, contextRequirements, 0x10u, newContext, &outputDesc, ref contextAttributes, ref expiry);
                        } else {
                            status = SecurityBase.InitializeSecurityContext(credentials, context, null, contextRequirements, 0, 0x00000010/*SECURITY_NATIVE_DREP*/, &inputDesc, 0, newContext, &outputDesc, ref contextAttributes, ref expiry);
                        }

                        // Unlike StepInitialize, context is replaced only when the provider filled
                        // in a non-zero handle, so a failed first step leaves a null context null.
                        if (newContext.dwLower != 0 || newContext.dwUpper != 0) {
                            context = newContext;
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// After ProcessHandshakeStep, moves any unconsumed tail of the input (an extra-type count
        /// in entry 1) to data at offset and advances offset by its size. The extra bytes are the
        /// last cbBuffer bytes of the region entry 0 described: if entry 0 covered 40 bytes and 12
        /// are extra, bytes 28 to 39 of that region move to offset, and offset grows by 12. With no
        /// extra bytes nothing changes.
        /// </summary>
        internal static unsafe void CopyExtraData(byte[] data, SecBuffer[] buffers, ref int offset) {
            fixed (byte* dataPtr = data) {
                if (buffers[1].BufferType == 5 /*SECBUFFER_EXTRA*/ && buffers[1].cbBuffer > 0) {
                    byte* target = dataPtr + offset;
                    byte* source = buffers[0].pvBuffer + buffers[0].cbBuffer - buffers[1].cbBuffer;

                    KernelNativeMethods.MoveMemory(target, source, buffers[1].cbBuffer);

                    offset = offset + buffers[1].cbBuffer;
                }
            }
        }

        /// <summary>
        /// Each query pins the caller's struct so QueryContextAttributes writes straight into it,
        /// and returns the native status.
        /// </summary>
        internal static unsafe int QueryConnectionInfo(SecHandle context, ref SecPkgContext_ConnectionInfo info) {
            fixed (SecPkgContext_ConnectionInfo* infoPtr = &info) {
                return SecurityBase.QueryContextAttributes(context, 90, infoPtr); //SECPKG_ATTR_CONNECTION_INFO
            }
        }

        internal static unsafe int QuerySessionInfo(SecHandle context, ref SecPkgContext_SessionInfo info) {
            fixed (SecPkgContext_SessionInfo* infoPtr = &info) {
                return SecurityBase.QueryContextAttributes(context, 93, infoPtr); //SESSION_INFO
            }
        }

        internal static unsafe int QueryStreamSizes(SecHandle context, ref SecPkgContext_StreamSizes sizes) {
            fixed (SecPkgContext_StreamSizes* sizesPtr = &sizes) {
                return SecurityBase.QueryContextAttributes(context, 4, sizesPtr); //STREAM_SIZES
            }
        }

        /// <summary>
        /// Decrypts the bytes from offset up to length in place, with length again an end index.
        /// Entry 0 holds the whole input, and entries 1 to 3 start empty for the provider to
        /// describe the pieces it finds. buffers needs at least four entries and is read afterwards
        /// by CopyOutputBuffers. Returns the native status unchanged.
        /// </summary>
        internal static unsafe int DecryptInPlace(SecBuffer[] buffers, SecHandle context, byte[] data, int offset, int length) {
            SecBufferDesc desc;

            fixed (byte* dataPtr = data) {
                buffers[0].pvBuffer = dataPtr + offset;
                buffers[0].cbBuffer = length - offset;
                buffers[0].BufferType = 1; //SECBUFFER_DATA
                buffers[1].pvBuffer = null;
                buffers[1].cbBuffer = 0;
                buffers[1].BufferType = 0; //SECBUFFER_EMPTY
                buffers[2].pvBuffer = null;
                buffers[2].cbBuffer = 0;
                buffers[2].BufferType = 0; //SECBUFFER_EMPTY
                buffers[3].pvBuffer = null;
                buffers[3].cbBuffer = 0;
                buffers[3].BufferType = 0; //SECBUFFER_EMPTY

                desc.ulVersion = 0; //SECBUFFER_VERSION
                desc.cBuffers = 4;

                fixed (SecBuffer* buffersPtr = buffers) {
                    desc.pBuffers = buffersPtr;

                    return WinSSL.DecryptMessage.Invoke(context, &desc, 0, null);
                }
            }
        }

        /// <summary>
        /// Gathers a record after DecryptInPlace. The first data-type buffer from entry 1 on is
        /// copied to index dataLength, then the first extra-type buffer is copied right after it.
        /// dataLength ends past the plaintext and totalLength past the extra bytes: dataLength 0,
        /// 100 plaintext bytes and 20 extra bytes give 100 and 120. With no extra buffer,
        /// totalLength equals dataLength.
        /// </summary>
        internal static unsafe void CopyOutputBuffers(byte[] data, SecBuffer[] buffers, ref int dataLength, ref int totalLength) {
            fixed (byte* dataPtr = data) {
                for (int i = 1; i < buffers.Length; i++) {
                    if (buffers[i].BufferType == 1 /*SECBUFFER_DATA*/ && buffers[i].pvBuffer != null) {
                        KernelNativeMethods.MoveMemory(dataPtr + dataLength, buffers[i].pvBuffer, buffers[i].cbBuffer);
                        dataLength = dataLength + buffers[i].cbBuffer;
                        break;
                    }
                }

                totalLength = dataLength;
                for (int j = 1; j < buffers.Length; j++) {
                    if (buffers[j].BufferType == 5 /*SECBUFFER_EXTRA*/ && buffers[j].pvBuffer != null) {
                        KernelNativeMethods.MoveMemory(dataPtr + totalLength, buffers[j].pvBuffer, buffers[j].cbBuffer);
                        totalLength = totalLength + buffers[j].cbBuffer;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Native layout reached through PolicyPara.pvExtraPolicyPara in VerifyChainPolicy, so the
        /// field order must stay as declared.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SslPolicyPara {
            public int cbSize;
            public uint dwAuthType;
            public int fdwChecks;
            public IntPtr pwszServerName;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PolicyPara {
            public int cbSize;
            public int dwFlags;
            public IntPtr pvExtraPolicyPara;
        }

        /// <summary>
        /// Copies the bytes a buffer describes; an empty buffer gives an empty array.
        /// </summary>
        internal static unsafe byte[] GetBufferBytes(SecBuffer buffer) {
            if (buffer.pvBuffer == null || buffer.cbBuffer <= 0) {
                return new byte[0];
            }
            byte[] bytes = new byte[buffer.cbBuffer];
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)buffer.pvBuffer, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Reads the peer's certificate context (SECPKG_ATTR_REMOTE_CERT_CONTEXT); the caller frees
        /// it.
        /// </summary>
        internal static unsafe int QueryRemoteCertificate(SecHandle context, ref IntPtr certificate) {
            fixed (IntPtr* certificatePtr = &certificate) {
                return SecurityBase.QueryContextAttributes(context, 0x53, certificatePtr);
            }
        }

        /// <summary>
        /// Checks a chain against the SSL policy (CERT_CHAIN_POLICY_SSL) for authType (1 client,
        /// 2 server), with principal as the expected server name and sslSecurityFlags as the checks
        /// to leave out. The verdict is in status.dwError; false means the check could not run.
        /// </summary>
        internal static unsafe bool VerifyChainPolicy(string principal, IntPtr chainContext, uint authType, int sslSecurityFlags, ref CERT_CHAIN_POLICY_STATUS status) {
            // Pins principal so the server-name pointer stays valid through the native call; a
            // null principal gives a null pointer. ssl and para are locals that live for the same
            // span.
            fixed (char* serverName = principal) {
                SslPolicyPara ssl = new SslPolicyPara();
                ssl.cbSize = sizeof(SslPolicyPara);
                ssl.dwAuthType = authType;
                ssl.fdwChecks = sslSecurityFlags;
                ssl.pwszServerName = (IntPtr)serverName;
                PolicyPara para = new PolicyPara();
                para.cbSize = sizeof(PolicyPara);
                para.pvExtraPolicyPara = (IntPtr)(&ssl);
                // The caller's status struct also needs its cbSize before the call, like the two
                // parameter structs above.
                status.cbSize = sizeof(CERT_CHAIN_POLICY_STATUS);
                return CryptApi.CertVerifyCertificateChainPolicy(new IntPtr(4), chainContext, &para, ref status);
            }
        }
    }
	#pragma warning restore CS1591 //skip docs on internal class
}
