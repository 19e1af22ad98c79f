/*
 * Handles the record layer of a TLS-style handshake: it chooses the protocol version, checks
 * configured algorithm and group lists, moves records in and out, and dumps records as hex for
 * diagnostics. Incoming records enter ProcessRecordAsync. It decrypts them when the active context
 * is ready, reads the five-byte header or merges held-back handshake bytes, optionally traces
 * them, and dispatches on the content type. Outgoing data in SendRecordAsync is joined with any
 * leftover bytes under stateLock before processing. Once handshakeState reaches 0x14 and a
 * handshake listener exists, the data paths switch to the listener's hashing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class ClientHandshake : IStreamBuffer {
        /// <summary>
        /// Formats data as rows of 16 hex pairs followed by a printable-ASCII column and emits the
        /// result through RaiseStatus. It does nothing unless debugEnabled is set, so the string
        /// building costs nothing in normal runs.
        /// </summary>
        internal void WriteHexDump(string title, byte[] data) {
            if (!debugEnabled) {
                return;
            }
            string text = "==" + title + "==(" + data.Length.ToString() + " bytes)\r\n";
            string hexDigits = "0123456789ABCDEF";
            string ascii = "";
            for (int i = 0; i < data.Length; i++) {
                // Splits each byte into its high and low nibbles to index hexDigits; for example
                // 0x4A gives index 4 and then 10, producing "4A ".
                text = text + hexDigits[(data[i] & 0xFF) >> 4].ToString() + hexDigits[data[i] & 0x0F].ToString() + " ";
                // Bytes below PrintableMinimum or above 0x7E are shown as a dot, so control and
                // non-ASCII bytes cannot break the text column.
                if (data[i] < PrintableMinimum || data[i] > 0x7E) {
                    ascii += ".";
                } else {
                    ascii += ((char)data[i]).ToString();
                }
                // After every 16th byte the ASCII column is appended and a new row starts.
                if ((i + 1) % 16 == 0) {
                    text = text + "    " + ascii + "\r\n";
                    ascii = "";
                }
            }
            // A partial last row is padded with three spaces per missing byte so its ASCII column
            // lines up with the full rows; with 20 bytes, 4 remain and 12 pads are added. Empty
            // data skips this step and yields only the header line.
            if (ascii.Length > 0) {
                for (int j = 0; j < 16 - ascii.Length; j++) {
                    text += "   ";
                }
                text = text + "    " + ascii;
            }
            RaiseStatus(text);
        }
        /// <summary>
        /// Builds a readable trace of one record, but only when resumeSession is set. The trace has
        /// a header naming the direction, content and byte count, then a hex dump of the encrypted
        /// bytes when given, then the plaintext dump.
        /// </summary>
        internal void TraceRecord(TlsBuffer record, TlsBuffer encrypted, bool outgoing) {
            if (!resumeSession) {
                return;
            }
            byte[] plain = record.ToByteArray();
            byte[] raw = encrypted != null ? encrypted.ToByteArray() : SecurityProviderBase.EmptyBytes;
            TextBuilder output = new TextBuilder();
            TextBuilder description = new TextBuilder();
            // Byte 0 is the record content type; for handshake records byte 5 is read as the
            // message type because the record header occupies bytes 0 to 4.
            int contentType = plain[0];
            if (contentType == 0x16) {
                int handshakeType = plain[5];
                switch (handshakeType) {
                case 0x01:
                    description.SetText("Handshake Protocol: Client Hello");
                    break;
                case 0x02:
                    description.SetText("Handshake Protocol: Server Hello");
                    break;
                case 0x0b:
                    description.SetText("Handshake Protocol: Certificate");
                    break;
                case 0x0c:
                    description.SetText("Handshake Protocol: Server Key Exchange");
                    break;
                case 0x0d:
                    description.SetText("Handshake Protocol: Certificate Request");
                    break;
                case 0x0f:
                    description.SetText("Handshake Protocol: Certificate Verify");
                    break;
                case 0x0e:
                    description.SetText("Handshake Protocol: Server Hello Done");
                    break;
                case 0x10:
                    description.SetText("Handshake Protocol: Client Key Exchange");
                    break;
                case 0x14:
                    description.SetText("Handshake Protocol: Finished");
                    break;
                case 0x0:
                    description.SetText("Handshake Protocol: Hello Request");
                    break;
                case 0x04:
                    description.SetText("Handshake Protocol: New Session Ticket");
                    break;
                case 0x08:
                    description.SetText("Handshake Protocol: Encrypted Extensions");
                    break;
                case 0x05:
                    description.SetText("Handshake Protocol: End of Early Data");
                    break;
                default:
                    // Unrecognised message types are still reported, with their number, rather
                    // than dropped.
                    description.AppendFormat("Handshake Protocol: Unknown (%d)", new object[] { handshakeType });
                    break;
                }
            } else if (contentType == ChangeCipherSpecContentType) {
                description.SetText("ChangeCipherSpecProtocol: ChangeCipherSpec");
            } else if (contentType == 0x15) {
                description.SetText("Alert");
            } else if (contentType == 0x17) {
                description.SetText("Application Data Protocol: Application Data");
            } else {
                description.AppendFormat("Unknown SSL Content Type (%d)", new object[] { contentType });
            }
            // The reported size is the encrypted length when encrypted bytes exist and are
            // non-empty; otherwise it is the plaintext length.
            output.AppendFormat("[TLS] %s %s (%d bytes)\r\n", new object[] { outgoing ? "Outgoing" : "Incoming", description.GetText(), raw.Length != 0 ? raw.Length : plain.Length });
            if (encrypted != null) {
                output.AppendHexDump(raw);
                output.AppendFormat("\r\n-----Decrypted (%d bytes)-----\r\n", new object[] { plain.Length });
            }
            output.AppendHexDump(plain);
            RaiseStatus(output.GetText());
        }
        /// <summary>
        /// True for the four listed group identifiers and for whatever value ReadStateWaiting
        /// holds.
        /// </summary>
        public static bool IsEcdheGroupId(int group) {
            return group == 0x17 || group == 0x18 || group == 0x19 || group == 0x1D || group == ReadStateWaiting;
        }
        /// <summary>
        /// Checks a comma-separated list of hash-signature pairs. Each pair must split into exactly
        /// two parts at a dash, and both halves are compared case-insensitively against fixed
        /// names, with "all" allowed on either side. Null or blank input returns an empty string,
        /// and a valid list is returned trimmed with its original case. For example "SHA256-RSA,
        /// sha1-ecdsa" passes, while "sha256" (no dash) or "sha256-ed25519" throws PdfException
        /// 0xCA.
        /// </summary>
        public static string ValidateTls12SignatureAlgorithms(string value) {
            if (value == null) {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0) {
                return "";
            }
            string[] items = StringUtil.Split(value, ",", true, false);
            for (int i = 0; i < items.Length; i++) {
                string[] parts = StringUtil.Split(items[i], "-", true, false);
                if (parts.Length == 2) {
                    string hash = parts[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    string signature = parts[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    // The condition is true when either half is outside its allowed set, so one
                    // bad half rejects the whole value.
                    if (!hash.Equals("none") && !hash.Equals("md5") && !hash.Equals("sha1") && !hash.Equals("sha224") && !hash.Equals("sha256") && !hash.Equals("sha384") && !hash.Equals("sha512") && !hash.Equals("all") || !signature.Equals("anonymous") && !signature.Equals("rsa") && !signature.Equals("dsa") && !signature.Equals("ecdsa") && !signature.Equals("all")) {
                        throw new PdfException(0xCA, "Invalid TLS12SignatureAlgorithms value '" + items[i] + "'.");
                    }
                } else {
                    throw new PdfException(0xCA, "Invalid TLS12SignatureAlgorithms value '" + items[i] + "'.");
                }
            }
            return value;
        }
        /// <summary>
        /// Uses the same null, blank and return rules as the TLS 1.2 validator. Each comma item is
        /// accepted only when SignatureSchemesTls13Default.Contains finds it, without splitting it
        /// into halves.
        /// </summary>
        public static string ValidateTls13SignatureAlgorithms(string value) {
            if (value == null) {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0) {
                return "";
            }
            string[] items = StringUtil.Split(value, ",", true, false);
            for (int i = 0; i < items.Length; i++) {
                if (!SignatureSchemesTls13Default.Contains(items[i])) {
                    throw new PdfException(0xCA, "Invalid TLS13SignatureAlgorithms value '" + items[i] + "'.");
                }
            }
            return value;
        }
        /// <summary>
        /// allGroups picks the list that each item is checked against with Contains:
        /// SupportedGroupNamesAll when true, otherwise EcdheCurvesTls12. The first item not found
        /// throws PdfException 0xCA naming that item.
        /// </summary>
        public static string ValidateSupportedGroups(string value, bool allGroups) {
            if (value == null) {
                return "";
            }
            value = value.Trim();
            if (value.Length == 0) {
                return "";
            }
            string[] items = StringUtil.Split(value, ",", true, false);
            string allowed = allGroups ? SupportedGroupNamesAll : EcdheCurvesTls12;
            for (int i = 0; i < items.Length; i++) {
                if (!allowed.Contains(items[i])) {
                    throw new PdfException(0xCA, "Invalid TLSSupportedGroups value '" + items[i] + "'.");
                }
            }
            return value;
        }

        /// <summary>
        /// Shared point-format list with a single entry of 0.
        /// </summary>
        public static int[] EcPointFormats = new int[] { 0 };

        // ===================================================================================================
        // Determine what protocol version to use for the version requested by the client.
        // ===================================================================================================
        internal async Task<short> SelectVersionAsync(short clientVersion) {

            // Picks the highest enabled version that is not above clientVersion, testing from
            // newest to oldest; for example a client asking for 771 with only mask C enabled gets
            // 770. Either mask D or mask E enables 771 here, and this method never returns 772.
            short version;
            
            // Any version below SSL 3.0 is refused at once, before any alert is sent.
            if (clientVersion < Ssl30Version)
                throw new PdfException(AlertCodeLevel, "SSL 2.0 not supported");

            // Check if TLS v1.2 is enabled
            if ((HasVersionMaskD() || HasVersionMaskE()) && clientVersion >= 771) version = (short)771;
            // Check if TLS v1.1 is enabled
            else if (HasVersionMaskC() && clientVersion >= 770) version = (short)770;
            // Check if TLS v1.0 is enabled
            else if (HasVersionMaskB() && clientVersion >= 769) version = (short)769;
            // Check if SSL v3 is enabled
            else if (HasVersionMaskA() && clientVersion >= Ssl30Version) version = (short)Ssl30Version;
            else {
                // When no enabled version is at or below the client's, an alert is sent before the
                // exception is thrown. The message reports the lowest enabled version, taken from
                // GetMinSupportedVersion.
                await SendAlertAsync(2, 40);
                throw new PdfException(NoCertificateError, "Client wants " + GetVersionName(clientVersion) + " protocol, but the lowest enabled protocol is " + GetVersionName(GetMinSupportedVersion()));
            }
            
            return version; 
        }
//  - end SelectVersionAsync -
        
        // ========================================================================================================================
        // Determine what protocol version to use from the versions offered in the ClientHello.
        // ========================================================================================================================
        internal async Task<short> NegotiateVersionAsync(ClientHello hello, bool fallback) {
            
            // Like SelectVersionAsync, this rejects a ClientHello version below SSL 3.0 without
            // sending an alert.
            if (hello.Version < Ssl30Version)
                throw new PdfException(AlertCodeLevel, "SSL 2.0 not supported");

            // Loop through the client's protocol choices, choose the first one that is enabled
            int[] offered = hello.GetOfferedVersions(); string clientVersions = "";
            // Walks the offered versions in the client's order and returns the first enabled one,
            // so the client's preference wins over the server's. With fallback set, 772 is
            // skipped; for example an offer of [772, 771] with fallback true and mask D enabled
            // returns 771.
            for (int i = 0; i < offered.Length; i++) {
                
                int candidate = offered[i];
                // Check if TLS v1.3 is enabled (not when falling back)
                if (!fallback && candidate == 772 && HasVersionMaskE()) { 
                	return (short)candidate;
                // Check if TLS v1.2 is enabled
                } else if (candidate == 771 && HasVersionMaskD()) {       
                    return (short)candidate;
                // Check if TLS v1.1 is enabled
                } else if (candidate == 770 && HasVersionMaskC()) {
                    return (short)candidate;
                // Check if TLS v1.0 is enabled
                } else if (candidate == 769 && HasVersionMaskB()) {
                    return (short)candidate;
                // Check if SSL v3 is enabled
                } else if (candidate == Ssl30Version && HasVersionMaskA()) {
                    return (short)candidate;
                }
                
                // Add the description
                if (clientVersions.Length > 0) clientVersions += ",";
                // Only rejected candidates reach this point, so the message lists exactly the
                // versions that could not be used.
                clientVersions += GetVersionName((short)candidate);
            }

            // Reached when nothing matched, including an empty offer list; in that case the
            // message ends with an empty list of versions.
            await SendAlertAsync(2, 40);
            
            throw new PdfException(NoCertificateError, "Negotiate SSL version failed: client wants " + clientVersions); // handshake_failure alert
        }
//  - end NegotiateVersionAsync -


        // ========================================================================================================================
        // SendRecordAsync: Write data record(s)
        // ========================================================================================================================
        internal async Task SendRecordAsync(byte[] data, int offset, int count) {

            // A zero count does nothing: no processing happens and the listener is not changed.
            if (count != 0) {
                Exception error = null;
                TlsBuffer record = null;

                // stateLock guards the read of leftoverBytes. The buffer is sized for the leftover
                // plus the new bytes, so earlier unconsumed data is processed ahead of the new
                // range.
                lock (stateLock) {
                    int leftover = leftoverBytes != null ? leftoverBytes.Length : 0;
                    record = new TlsBuffer(leftover+count);
                    if (leftover>0) record.WriteBytes(leftoverBytes);
                    record.WriteRange(data, offset, count);
                }

                // Errors are captured here and handled after the try block, so
                // HandleExceptionAsync runs before the caller sees the failure.
                try {
                    await ProcessIncomingRecordAsync(record);
                } catch (Exception ex) {
                    error = ex;
                }
                if (error != null) {
                    await HandleExceptionAsync(error);

                    // A PdfException is rethrown unchanged; any other exception is wrapped, so
                    // callers only ever see PdfException.
                    if (error is PdfException)
                        throw error;
                    throw new PdfException(error);
                } else {
                    // When processing succeeds with handshakeState at 0x14, the listener's hashing
                    // is turned on.
                    if (handshakeState == 0x14 && handshakeListener != null) {
                        handshakeListener.SetHashEnabled(true);
                    }

                }
            }
        }
//  - end SendRecordAsync -



        // ========================================================================================================================
        // ReceiveDataAsync: Pass data on once the handshake is complete
        // ========================================================================================================================
        internal async Task ReceiveDataAsync(byte[] buffer, int offset, int length, int count) {

            // After the handshake reaches 0x14 with a listener, data goes only to the listener's
            // hash processing and is not written through WriteRecordAsync.
            if (handshakeState == 0x14 && handshakeListener != null) {
                await handshakeListener.ProcessHashRangeAsync(buffer, offset, length, count, length);
                return;
            }

            // Holds the write until the handshake completes by reading server messages. The loop
            // also stops when shutdownPending is set, and the write is then still attempted.
            while (IsHandshakeIncomplete() && !shutdownPending) {
                await ReadServerHelloAsync();
            }

            try {
                await WriteRecordAsync(buffer, offset, length, count);
            } catch (Exception ex) {
                // Follows the same error pattern as SendRecordAsync, except that the bare throw
                // keeps the original stack trace of a PdfException.
                await HandleExceptionAsync(ex);

                if (ex is PdfException)
                    throw;
                throw new PdfException(ex);
            }
        }
//  - end ReceiveDataAsync -



        // ========================================================================================================================
        // ProcessRecordAsync: Process a record received from the network connection.  Decryption and
        //   numerous other checks are also performed.
        // ========================================================================================================================
        internal async Task ProcessRecordAsync(TlsBuffer input) {

            int contentType, recordVersion;
            TlsBuffer record = input;
            // recordCopy stays empty unless tracing captures the still-encrypted bytes, which lets
            // TraceRecord show both forms.
            TlsBuffer recordCopy = new TlsBuffer();
            
            // While handshakeState equals ChangeCipherSpecContentType, the whole raw record is
            // handed to ReadBytesAsync, and no header parsing or dispatch happens.
            if (handshakeState == ChangeCipherSpecContentType) {
                await ReadBytesAsync(record.GetRawData(), 0, record.GetDataLength());
                return;
            }
            // The content type is peeked from byte 0 before decryption, because it decides whether
            // decryption happens.
            contentType = record.GetByte(0);
            
            if (activeContext != null) {
                // Records are decrypted through ReceiveMessageAsync only when the active context
                // has its primary hash built. When useServerKeys is set, only application-data
                // records (0x17) are decrypted.
                if (activeContext.HasPrimaryHashBuilt() && !(useServerKeys && contentType != 0x17)) {
                    if (resumeSession) recordCopy.WriteBytes(input.ToByteArray());
                    record = await ReceiveMessageAsync(record);
                }
            }

            if (activeContext != null)
                recordVersion = activeContext.ProtocolVersion;
            else if (pendingContext!=null)
                recordVersion = pendingContext.ProtocolVersion;
            else {
                recordVersion = GetMaxSupportedVersion();
            }
            
            {
                int length = 0;
                
                // Held-back handshake bytes are joined with this record's body after its five-byte
                // header. The result is treated as a handshake record of the combined length, and
                // pendingBytes is cleared so it is used only once.
                if (pendingBytes != null) {
                    byte[] data = TlsConstants.ConcatBytes(pendingBytes, record.GetBytesFrom(5));
                    record = new TlsBuffer(data);
                    contentType = 0x16;  // Handshake Protocol
                    length = data.Length;
                    pendingBytes = null;
                } else {
                    // Reads the type byte, skips the two-byte version and reads the two-byte
                    // length, which leaves the buffer positioned at the body for the handlers.
                    contentType = record.ReadByte(); record.ReadInt16(); length = record.ReadInt16();
                }
                
                if (resumeSession) TraceRecord(record, recordCopy.GetDataLength()>0 ? recordCopy : null, false);
                
                switch (contentType) {
                case 0x16: await ProcessEncryptedRecordAsync(record, length); break;    // Handshake Protocol
                case 0x15: await ProcessCertificateAsync(record); break;          // Alert Protocol
                case 0x14: // Change Cipher Spec Protocol
                    // When isClientRole is false, a ChangeCipherSpec that arrives while
                    // pendingContext._o7b is null goes to LogAndFailAsync before the read context
                    // is switched.
                    if (!isClientRole && pendingContext._o7b==null) await LogAndFailAsync("ChangeCipherSpec");
                    ChangeReadContext();
                    break;
                case 0x17: await SendRecordFragmentAsync(record, length); break;    // Application Data Protocol
                default:
                    // An unknown content type is tolerated only while handshakeState is 2, where
                    // the original undecrypted input is passed to ReadFinishedAsync; in any other
                    // state it raises PdfException.
                    if (handshakeState == 2) {
                        await ReadFinishedAsync(input);
                    } else throw new PdfException(AlertCodeLevel, "SSL data packet with unknown Content Type");
                    break;
                }
            }
        }
//  - end ProcessRecordAsync -
    }
}
