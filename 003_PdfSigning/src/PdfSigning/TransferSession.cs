/*
 * Runs a command-and-reply session on top of ConnectionManager and moves data between the
 * connection and local storage. Outgoing data comes from RemoteStream or, when that is null, from
 * the file at SourcePath. CopySourceAsync reads it in chunks and hands each chunk to
 * TransferDataAsync, which writes to a given target stream or sends on the connection. Incoming
 * bytes collect in Inbox, and TryParseHeader cuts one delimiter-terminated reply at a time into
 * ResultText, which WaitForReplyAsync waits for. Data written through WriteRange goes to
 * LocalStream or, when that is null, to the file opened by OpenTargetFile, and CloseOutputs
 * releases both.
 */
using  App.Core;

namespace PdfSigning {
    using  System;
    using  System.IO;
    using  System.Threading.Tasks;
    using  System.Globalization;
    
    /// <summary>
    /// Adds reply parsing, file and stream endpoints and progress hooks to ConnectionManager; the
    /// On* methods are empty virtual hooks for subclasses to override.
    /// </summary>
    internal class TransferSession : ConnectionManager {
        #region implementation
        /// <summary>
        /// Values for ErrorMode, read by OpenTargetFile: ModeNone rethrows an open failure,
        /// ModeFile passes it to ReportError and goes on, and any other value ignores it.
        /// </summary>
        protected internal const int ModeNone = 0;
        protected internal const int ModeFile = 1;
        /// <summary>
        /// Last complete reply line, set by TryParseHeader or SendDataAsync; it stays null while a
        /// reply is still awaited, which is the condition WaitForReplyAsync loops on.
        /// </summary>
        protected internal string ResultText;
        protected internal ByteStream RemoteStream;
        protected internal int ErrorMode;
        protected internal ByteStream LocalStream;
        private DiskFile targetFile;
        /// <summary>
        /// Holds received bytes until a full delimiter-terminated line is present; consumed lines
        /// are removed from its front.
        /// </summary>
        protected internal ByteBuffer Inbox = new ByteBuffer();
        protected internal string SourcePath = "";
        protected internal string TargetPath = "";
        protected internal ProgressTracker[] Segments = new  ProgressTracker[] {new ProgressTracker(), new ProgressTracker() };

        protected internal int Timeout;

        /// <summary>
        /// Running total of bytes reported by ReceiveDataAsync, passed as the position to
        /// OnDataBlock.
        /// </summary>
        internal long BytesWritten;
        /// <summary>
        /// Compared with GetRemotePort in UpdateEffectiveTimeout to choose the connection role.
        /// </summary>
        internal int ReadyState;

        /// <summary>
        /// Chains to the main constructor with no socket.
        /// </summary>
        internal TransferSession(Object owner, Object settings): this (owner, null, settings) { }

        internal TransferSession(Object owner, System.Net.Sockets.Socket socket, Object settings): base (owner, socket, settings) {
            SetFlowLimit(60);
            SetBuffered(true);
        }

        internal static string CombinePaths (string basePath, string name) {
            return StringUtil.CombinePath(basePath,name);
        }        


        internal override void UpdateEffectiveTimeout() {
            // The role comes from GetMode; only when that yields 0 is it derived, as 2 when the
            // remote port equals ReadyState and 1 otherwise.
            connectionRole = GetMode();
            if (connectionRole == 0)
                connectionRole = GetRemotePort() == ReadyState ? 2 : 1;
        }

        public virtual int GetTimeout3() {
            return Timeout;
        }

        public virtual void SetTimeout3(int value) {
            Timeout = value;
        }

        /// <summary>
        /// Never returns null, so callers can read it before any reply arrives without a check.
        /// </summary>
        public string GetResultText () {
            if (ResultText == null)
                return "";

            return ResultText;
        }

        public virtual string GetTargetPath () {
            return TargetPath;
        }

        public virtual void SetTargetPath (string value) {
            // A non-empty path drops any LocalStream so the file is used; an empty path leaves the
            // stream as it is. Setting a stream does not clear the path, but WriteRange prefers
            // the stream anyway.
            TargetPath = StringUtil.NormalizePath(value);
            if (TargetPath.Length != 0)
                LocalStream = null;
        }

        public ByteStream GetLocalStream() {
            return LocalStream;
        }

        public void SetLocalStream(ByteStream value) {
            LocalStream = value;
        }

        public string GetSourcePath () {
            return SourcePath;
        }

        public void SetSourcePath (string value) {
            // A non-empty path drops RemoteStream, because GetDataLength and ExecuteStreamAsync
            // check RemoteStream before the path.
            SourcePath = StringUtil.NormalizePath(value);
            if (SourcePath.Length != 0)
                RemoteStream = null;
        }

        public ByteStream GetRemoteStream () {
            return RemoteStream;
        }

        public virtual void SetRemoteStream (ByteStream value) {
            RemoteStream = value;
        }        

        /// <summary>
        /// Sets the field synchronously; the returned task is already complete when it is returned.
        /// </summary>
        public virtual async Task AssignRemoteStreamAsync (ByteStream value) {
            RemoteStream = value;
        }

        internal override void ResetTransferState() {
            base.ResetTransferState();
            bytesSent2 = 1;
        }

        /// <summary>
        /// Sends the payload in mode 1 and then waits until one reply line has been parsed into
        /// ResultText.
        /// </summary>
        internal async Task SendPayloadAsync (byte[] payload) {
            await SendFramedAsync(payload, 1);
            
            await WaitForReplyAsync();
        }

        /// <summary>
        /// Returns the header block of text: everything up to and including the line break before
        /// the first blank line, or the whole text with a CRLF added when there is no blank line.
        /// </summary>
        protected internal static string ExtractHeaders(string text) {
            if (text == null || text.Length == 0)
                return "";

            // A trailing lone CR is completed to a CRLF so the padding always forms a blank line;
            // because of the padding IndexOf always finds a match and end is never -1.
            string padded = text.EndsWith("\r", StringComparison.Ordinal) ? text + "\n\r\n" : text + "\r\n\r\n";
            int end = padded.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // end + 2 keeps the CRLF that ends the last header line and drops the blank line.
            // Example: "A: 1\r\nB: 2" pads to "A: 1\r\nB: 2\r\n\r\n", end is 10, and the first 12
            // characters are returned.
            return StringUtil.Substring(padded, 0, end + 2);
        }

        /// <summary>
        /// Builds a CRAM-MD5 style answer: the challenge is decoded by the writer, an HMAC-MD5 over
        /// it is keyed with the password bytes, and "user hexdigest" is encoded back with the same
        /// writer.
        /// </summary>
        internal byte[] BuildCramResponse(byte[] challenge, string user, string password) {
            DigestWriter writer = new DigestWriter(null, Context);
            writer.SetFormat(1);
            writer.SetLineWrap(false);
            writer.SetEncoded(challenge);
            writer.Run(1);

            byte[] digest = CryptoEngine.ComputeHmac("hmacmd5", StringUtil.ToBytes(password), writer.GetDecoded());

            string hex = "";
            for (int i = 0; i < digest.Length; i++) {
                // Each byte is masked to 0..255, written as lowercase hex and padded to two
                // digits, so 0x0A becomes "0a" and a 16-byte digest gives 32 characters.
                string part = StringUtil.ToHex(digest[i] & 255).ToLower(CultureInfo.InvariantCulture);
                hex += part.Length == 1 ? "0" + part : part;
            }

            writer.SetDecoded(StringUtil.ToBytes(user + " " + hex));
            writer.Run(2);
            return writer.GetEncoded();
        }

        /// <summary>
        /// True when received data has somewhere to go, a stream or a target path.
        /// </summary>
        protected internal bool HasData() {
            return LocalStream != null || TargetPath.Length != 0;
        }

        protected internal long GetDataLength() {
            if (RemoteStream != null) {
                try {
                    try {
                        Stream stream = RemoteStream.BaseStream;
                        // An empty MemoryStream at position 0 would report 0 remaining bytes, so
                        // the length the ByteStream itself reports is used instead when it is
                        // positive.
                        if (stream.Length == 0 && stream.Position == 0 && stream is MemoryStream && RemoteStream.GetLength() > 0)
                            return RemoteStream.GetLength();

                        // Otherwise the bytes left from the current position, e.g. Length 1000 at
                        // Position 200 gives 800.
                        return stream.Length - stream.Position;
                    } catch (IOException) {
                    }

                    // If the base stream fails with an IOException, the wrapper's own length is
                    // used; any other exception on either path yields 0.
                    return RemoteStream.GetLength();
                } catch (Exception) {
                    return 0;
                }
            }

            // Without a stream, the source file's size is used; a missing file throws rather than
            // returning 0.
            if (SourcePath != null && SourcePath.Length > 0) {
                FileInfoWrapper info = new FileInfoWrapper(SourcePath);
                if (!info.Exists())
                    throw new PdfException(FileNotFoundCode, "Specified file does not exist.");

                return info.Length;
            }

            return 0;
        }

        protected internal virtual void OpenTargetFile (long offset) {
            try {
                // Offset 0 means a fresh write, so an existing file is deleted first; a positive
                // offset resumes the existing file at that byte position.
                if (offset == 0) {
                    FileInfoWrapper info = new FileInfoWrapper(TargetPath);
                    if (info.Exists())
                        info.Delete();
                }

                targetFile = new DiskFile(TargetPath, "w");
                targetFile.SetOffset(offset);

                if (offset > 0)
                    targetFile.Seek(offset);
            } catch (IOException) {
                PdfException error = new PdfException(FileErrorCode, "Cannot open/write file \"" + TargetPath + "\".");

                // With ModeFile or an unknown mode targetFile can stay null, and later WriteRange
                // calls then write nothing unless LocalStream is set.
                switch (ErrorMode) {
                case ModeNone:
                    throw error;
                case ModeFile:
                    ReportError(error);
                    break;
                }
            }
        }

        protected internal async Task WriteBlockAsync (byte[] source, byte[] trailer) {
            await WriteRangeAsync(source, 0, source.Length, trailer);
        }

        protected internal void WriteBlock (byte[] source, byte[] trailer) {
            WriteRange (source, 0, source.Length, trailer);
        }

        /// <summary>
        /// Writes to LocalStream when set, otherwise to targetFile, and does nothing when neither
        /// exists. trailer must not be null; a non-empty one is written after the data. On an
        /// IOException both outputs are closed before the PdfException is thrown, so no
        /// half-written output stays referenced.
        /// </summary>
        protected internal async Task WriteRangeAsync(byte[] buffer, int offset, int count, byte[] trailer) {
            if (LocalStream != null) {
                try {
                    await LocalStream.WriteAsync(buffer, offset, count);
                    
                    if (trailer.Length != 0) {
                        LocalStream.WriteTrailer(trailer);
                    }
                } catch (IOException) {
                    CloseOutputs();
                    throw new PdfException(304, "Cannot write to local stream.");
                }
            } else if (targetFile != null) {
                try {
                    await targetFile.WriteAsync(buffer, offset, count);
                    
                    if (trailer.Length != 0)
                        targetFile.WriteTrailer(trailer);
                } catch (IOException) {
                    CloseOutputs();
                    throw new PdfException(304, "Cannot write file \"" + TargetPath + "\"."
                            );
                }
            }
        }

        /// <summary>
        /// Synchronous twin of WriteRangeAsync with the same choice of output and the same cleanup
        /// on failure.
        /// </summary>
        protected internal void WriteRange(byte[] buffer, int offset, int count, byte[] trailer) {
            if (LocalStream != null) {
                try {
                    LocalStream.Write(buffer, offset, count);
                    
                    if (trailer.Length != 0) {
                        LocalStream.WriteTrailer(trailer);
                    }
                } catch (IOException) {
                    CloseOutputs();
                    throw new PdfException(FileErrorCode, "Cannot write to local stream.");
                }
            } else if (targetFile != null) {
                try {
                    targetFile.Write(buffer, offset, count);
                    
                    if (trailer.Length != 0)
                        targetFile.WriteTrailer(trailer);
                } catch (IOException) {
                    CloseOutputs();
                    throw new PdfException(FileErrorCode, "Cannot write file \"" + TargetPath + "\"."
                            );
                }
            }
        }

        /// <summary>
        /// LocalStream is closed and cleared only while IsActive() is true; otherwise the stream
        /// and its reference are left as they are. targetFile is always closed and cleared. Close
        /// failures are ignored, and the finally blocks clear the references even then.
        /// </summary>
        protected internal void CloseOutputs() {
            if (LocalStream != null && IsActive())
                try {
                    LocalStream.Close();
                } catch (IOException) {
                } finally {
                    LocalStream = null;
                }

            if (targetFile != null)
                try {
                    targetFile.Close();
                } catch (IOException) {
                } finally {
                    targetFile = null;
                }
        }

        protected internal async Task ExecuteAsync (string path, int offset, int count, bool flag) {
            await ExecuteStreamAsync(path, offset, count, flag, null);
        }

        /// <summary>
        /// RemoteStream, when set, is read in place of the file at path.
        /// </summary>
        protected internal async Task ExecuteStreamAsync(string path, int offset, int count, bool flag, ByteStream stream) {
            if (RemoteStream != null) {
                await ProcessSourceAsync(RemoteStream, offset, count, flag, stream);
            } else {
                await ProcessFileAsync(path, offset, count, flag, stream);
            }
        }

        protected internal async Task ProcessAsync (string path, int offset, int count, bool flag) {
            await ProcessFileAsync(path, offset, count, flag, null);
        }

        protected internal async Task ProcessFileAsync(string path, int offset, int mode, bool flag, ByteStream stream) {
            ByteStream source = null;

            try {
                // The file at path is opened and wrapped; in mode 1 the data also passes through
                // DotUnstuffedStream before being copied.
                source = ByteStream.Wrap (new ContentWrapper(ByteStream.Open(new App.Core.ByteBuffer(path))));
                
                if (mode == 1)
                    source = new DotUnstuffedStream(source);

                await ProcessSourceAsync(source, offset, mode, flag, stream);
            } catch (IOException) {
                throw new PdfException(303, "Cannot open file \"" + TargetPath + "\".");
            } finally {
                // Close errors are swallowed here so they cannot replace an exception already
                // thrown by the copy.
                try {
                    if (source != null)
                        source.Close();
                } catch (Exception) {
                }
            }
        }

        protected internal async Task ProcessStreamAsync (ByteStream source, int offset, int mode, bool flag) {
            await ProcessSourceAsync(source, offset, mode, flag, null);
        }

        protected internal async Task ProcessSourceAsync(ByteStream source, int offset, int mode, bool flag, ByteStream target) {
            try {
                // The mode argument is passed on as CopySourceAsync's mode parameter.
                await CopySourceAsync(source, mode, target);
            } finally {
                // The source is closed when no RemoteStream is set or the session is active; with
                // a RemoteStream on an inactive session it is left open.
                if (RemoteStream == null || IsActive()) {
                    try{
                        source.Close();
                    }
                    catch (Exception) {}
                }
            }
        }

        private async Task CopySourceAsync(ByteStream source, int mode, ByteStream target) {
            byte[] data;

            // The buffer size comes from GetOutBufferSize. A value of 0 falls back to 64 KiB, which is 65536
            // bytes.
            int n = GetOutBufferSize();
            if (n == 0) 
                n = 65536;

            data = new byte[n];

            // ReadAsync signals the end with -1, not 0; each chunk of nr bytes is passed on at
            // once, so only one buffer of data is held at a time.
            for (;;) {
                int nr;

                try {
                    nr = await source.ReadAsync(data, 0, data.Length);
                } catch (IOException e) {
                    throw new PdfException(305, e.Message);
                }
                
                if (nr == -1) 
                    break;

                await TransferDataAsync(data, 0, nr, mode, target);
            }
        }

        /// <summary>
        /// Although it reads like a check, it consumes the line: on success ResultText is set and
        /// the line is removed from Inbox.
        /// </summary>
        internal bool HasHeader () {
            return TryParseHeader(true);
        }

        /// <summary>
        /// An empty delimiter from GetEolDelimiter means no line is ever found. With consume set,
        /// the text before the delimiter becomes ResultText and the line plus delimiter are
        /// removed, e.g. a 6-byte line with a 2-byte delimiter removes 8 bytes; with consume false
        /// it only reports whether a line is present.
        /// </summary>
        internal bool TryParseHeader(bool consume) {
            int index = -1;
            int nr = 0;
            byte[] token = GetEolDelimiter();
            if (token.Length != 0) {
                index = Inbox.IndexOf(token);
                nr = token.Length;
            }

            if (index != -1 & consume) {
                byte[] buffer = Inbox.GetBuffer();
                ResultText = DecodeText(buffer, 0, index);
                Inbox.Remove(0, index + nr);
            } 

            return index != -1;
        }

        internal virtual async Task WaitForReplyAsync() {
            // Wait for a single response.
            ClearResponse();
            ResultText = null;

            // A line already complete in Inbox is taken without touching the connection.
            if (Inbox.GetLength() > 0 && HasHeader())
                return;

            await FlushAsync(true);
            await ConnectAsync(0);

            // A closed connection ends the wait with LastError, or with error 32000 when none was
            // recorded.
            while (ResultText == null) {
                if (!IsConnected())
                    throw LastError == null ? new PdfException(32000, "Connection closed.") : LastError;

                await ReadIncomingAsync();
            }
        }

        /// <summary>
        /// Like WaitForReplyAsync but with a single read and no connect or loop, so ResultText can
        /// still be null on return.
        /// </summary>
        internal virtual async Task ProcessResponseAsync() {
            ClearResponse();
            ResultText = null;

            if (Inbox.GetLength() > 0 && HasHeader())
                return;

            await FlushAsync(true);
            await ReadIncomingAsync();
            await FlushAsync(false);
        }

        /// <summary>
        /// Virtual so subclasses can choose another text decoding.
        /// </summary>
        protected internal virtual string DecodeText(byte[] buffer, int offset, int count) {
            return StringUtil.GetString(buffer, offset, count);
        }

        public override async Task SendDataAsync (byte[] data, bool final) {
            // With nothing buffered, final data is taken whole as the reply without searching for
            // a delimiter.
            if (Inbox.GetLength() == 0 && final) {
                ResultText = DecodeText(data, 0, data.Length);
            } else {
                Inbox.Append(data);
                
                // Appending the delimiter to final data makes a last unterminated line parseable.
                if (final) 
                    Inbox.AppendBytes(StringUtil.CloneBytes(GetEolDelimiter()));
                
                // Without a complete line the flush is skipped and the data waits in Inbox.
                if (!HasHeader())
                    return;
            }
            
            await FlushAsync(false);
        }

        public override async Task ReceiveDataAsync (int count, byte[] data) {
            // Blocks arriving after an error are neither counted nor reported. The position passed
            // is the total after this block, e.g. blocks of 100 and 50 bytes report 100 and then
            // 150.
            if (LastError == null) {
                BytesWritten += count;
                OnDataBlock(0, BytesWritten, data);
            }
        }

        /// <summary>
        /// Returns -1 when done exceeds total; otherwise total must be positive, since a total of 0
        /// divides by zero. E.g. 250 of 1000 gives 25, with any fraction truncated.
        /// </summary>
        internal static int ComputePercent(long done, long total) {
            if (done > total)
                return -1;

            return (int)(done * 100 / total);
        }

        public override void OnStatusMessage(int code, string text) {
        }

        public virtual void OnStatusText(int code, string text) {
        }

        public virtual void OnProgress(int percent) {
        }

        public virtual void OnData(int index, long position, byte[] buffer, int offset, int count) {
            // Copies the range so OnDataBlock receives an array of exactly count bytes.
            OnDataBlock(index, position, StringUtil.Slice(buffer, offset, count));
        }

        public virtual void OnDataBlock(int index, long position, byte[] data) {
        }

        public virtual void OnComplete(int code) {
        }

        protected internal static byte[] SpaceBytes = StringUtil.GetAsciiBytes(" ");
        protected internal static byte[] DashBytes = StringUtil.GetAsciiBytes("-");
        #endregion

        #region async
        internal override async Task SendFramedAsync(byte[] data, int mode) {
            await TransferDataAsync(data, 0, data.Length, mode, null);
        }

        internal async Task SendChunksAsync(byte[] data, int mode, ByteStream target) {
            await TransferDataAsync(data, 0, data.Length, mode, target);
        }

        internal async Task SendBufferAsync2(byte[] data) {
            await SendFramedAsync(data, 1);
        }

        /// <summary>
        /// With a target the bytes are written there and, unless mode is 1, also counted and
        /// reported through ReceiveDataAsync; without one they are sent on the connection in the
        /// given mode. IOExceptions in the target branch become PdfException 304.
        /// </summary>
        internal async Task TransferDataAsync(byte[] buffer, int offset, int count, int mode, ByteStream target) {
            if (target != null) {
                try {
                    await target.WriteAsync(buffer, offset, count);

                    if (mode != 1) {
                        await ReceiveDataAsync(count, StringUtil.Slice(buffer, offset, count));
                    }
                } catch (IOException ex) {
                    throw new PdfException(304, ex.Message);
                }
            } else {
                await SendBlockAsync(buffer, offset, count, mode);
            }
        }

        internal virtual async Task CompleteTransferAsync() {
            // Does nothing while still connected; after a disconnect it flushes, discards unread
            // Inbox bytes and closes the core connection.
            if (IsConnected())
                return;

            await FlushAsync(false);

            Inbox.Clear();

            await CloseCoreAsync(true, true);
         }

        internal async Task RunLoopAsync() {
            // Reads at least once and keeps reading until the connection closes.
            await FlushAsync(true);

            do {
                await ReadIncomingAsync();
            } while (IsConnected());            
        }

        internal async Task SendLineAsync(string line) {
            await SendFromStreamAsync(line, null);
        }

        internal async Task SendFileAsync (string command, string suffix) {
            await SendCommandAsync(command, null, suffix);
        }

        internal async Task SendCommandAsync (string command, string argument, string suffix) {
            // A null command only waits for a reply. An empty or null argument is left out; e.g.
            // "CMD", "arg" and "\r\n" send "CMD arg\r\n".
            if (command != null) {
                if (argument != null && argument.Length > 0)
                    command = command + " " + argument;

                await SendLineAsync(command + suffix);
            }

            await WaitForReplyAsync();
        }

        internal async Task SendFromStreamAsync (string text, ByteStream target) {
            // Encodes with TextEncoding and sends in mode 1, so with a target the bytes are not
            // reported through ReceiveDataAsync.
            await SendChunksAsync(TextEncoding.GetBytes(text), 1, target);
        }

        internal async Task SendNamedChunkAsync(string text, int mode) {
            await SendFramedAsync (TextEncoding.GetBytes(text), mode);
        }
        #endregion
    }
}
