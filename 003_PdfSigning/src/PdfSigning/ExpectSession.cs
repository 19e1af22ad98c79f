/*
 * Holds the option settings of an expect-style session (timeouts, threading, culture, log level,
 * recording), reads and writes them by name in ProcessConfigAsync, and uses them while waiting.
 * Timeouts work through two clock values: UpdateTimeoutDeadline stamps the start, and
 * WaitTimeoutAsync turns it into a remaining delay, which YieldAndPumpAsync rejects once it is
 * negative. Poll ticks restart that stamp unless AbsoluteTimeout is set. Expect and send traffic
 * can be recorded as a Tcl expect script, written to a file (RecordToFile) and/or an in-memory
 * buffer (RecordToString). StartRecording must run before data is recorded for the file to receive
 * it.
 */
using App.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfSigning {
    internal class ExpectSession : SecurityProviderBase {
        private string typeName;

        private ObjectList objectList = new ObjectList();

        protected internal bool useDaemonThreads = true;
        /// <summary>
        /// Scale factor applied to timeoutMs in WaitTimeoutAsync: the TimeoutInMilliseconds option
        /// switches it between 1 and the default 1000.
        /// </summary>
        protected internal int timeoutInMilliseconds = 1000;
        private static bool defaultGuiAvailable = true;

        private bool useMasterThread = true;
        private bool useCustomAwtEventQueue = true;
        internal static string[] logLabels = {
    "CLIENT",
    "SERVER",
    "INFO",
  };

        internal const int ModeNone = 0;
        internal const int ModeRecord = 1;
        internal const int ModeReplay = 2;

        internal const int LevelError = 0;
        internal const int LevelWarning = 1;
        internal const int LevelInfo = 2;
        internal const int LevelDebug = 3;
        private string recordToFile = "";
        private string threadCulture = "";
        private string threadUiCulture = "";
        /// <summary>
        /// The default of 1 equals LevelWarning.
        /// </summary>
        private int logLevel = 1;
        private static bool guiHostLoaded = false;
        private static object guiHost = null;
        protected internal FlaggedValue sessionState;
        protected internal int timeoutMs;
        /// <summary>
        /// Clock stamp of when the current timeout period began; 0 means no timeout is running.
        /// </summary>
        protected internal long timeoutDeadlineTicks;
        protected internal bool absoluteTimeout;
        protected internal int pollInterval;
        /// <summary>
        /// Clock stamp of the last poll; 0 when pollInterval is 0.
        /// </summary>
        protected internal long lastPollTicks;
        protected internal Thread workerThread;
        protected internal bool synchronizeEvents;
        private bool guiAvailable;

        /// <summary>
        /// Recording sinks: the file opened by StartRecording and the in-memory buffer created by
        /// the RecordToString option; either may be null and then is skipped.
        /// </summary>
        private CertFileWriter recordFile;
        protected internal ByteBuffer recorder;

        /// <summary>
        /// GUI availability starts as whether the creating thread has a SynchronizationContext; if
        /// that check throws, the static default is used, and a PdfException from OnStateChanged is
        /// swallowed so construction still succeeds.
        /// </summary>
        internal ExpectSession(object sender) : base(sender) {
            try {
                try {
                    OnStateChanged(SynchronizationContext.Current != null);
                } catch (Exception) {
                    OnStateChanged(defaultGuiAvailable);
                }
            } catch (PdfException) {
            }
        }

        internal void ClearSyncState() {
        }

        internal void AttachThread(Thread thread) {
        }

        internal virtual void OnStarted() {
        }

        /// <summary>
        /// Calls to this method are removed by the compiler in builds without DEBUG; it only caches
        /// the runtime type name on first use.
        /// </summary>
        [Conditional("DEBUG")]
        public void LogTypeName(string message) {
            if (typeName == null)
                typeName = GetType().Name;
        }

        protected internal void SetUseMasterThread(bool value) {
            useMasterThread = value;
        }
        protected internal bool GetUseMasterThread() {
            return useMasterThread;
        }

        protected internal void SetSynchronizeEvents(bool value) { synchronizeEvents = value; }
        protected internal bool GetSynchronizeEvents() { return synchronizeEvents; }

        public virtual int GetLogLevel() { return logLevel; }

        public virtual void SetLogLevel(int value) { logLevel = value; }
        internal Thread GetWorkerThread() {
            return workerThread;
        }

        public string GetThreadCulture() { return threadCulture; }
        public void SetThreadCulture(string value) { threadCulture = value; }
        public string GetThreadUiCulture() { return threadUiCulture; }
        public void SetThreadUiCulture(string value) { threadUiCulture = value; }

        /// <summary>
        /// Each known option follows one pattern: a bare key returns the current value as a string,
        /// and a key with a value stores it and returns an empty string. Unknown names are passed
        /// on to the base class.
        /// </summary>
        protected internal override async Task<string> ProcessConfigAsync(ConfigLine option) {
            if (option.HasName("AbsoluteTimeout")) {
                if (option.IsBareKey()) { return GetAbsoluteTimeout().ToString() ?? ""; }
                SetAbsoluteTimeout(option.GetBoolValue());
                return "";
            }
            if (option.HasName("UseMasterThread")) {
                if (option.IsBareKey()) { return GetUseMasterThread().ToString() ?? ""; }
                SetUseMasterThread(option.GetBoolValue());
                return "";
            }
            if (option.HasName("SynchronizeEvents")) {
                if (option.IsBareKey()) { return GetSynchronizeEvents().ToString() ?? ""; }
                SetSynchronizeEvents(option.GetBoolValue());
                return "";
            }
            if (option.HasName("TimeoutInMilliseconds")) {
                // Reports true only when the scale factor is 1; setting true selects 1, and false
                // restores 1000.
                if (option.IsBareKey()) { return (timeoutInMilliseconds == 1).ToString() ?? ""; }
                timeoutInMilliseconds = option.GetBoolValue() ? 1 : 1000;
                return "";
            }
            if (option.HasName("GuiAvailable")) {
                // IsLegacyMode returns the same guiAvailable flag that OnStateChanged sets, so
                // this reads back what was written.
                if (option.IsBareKey()) { return IsLegacyMode().ToString() ?? ""; }
                OnStateChanged(option.GetBoolValue());
                return "";
            }
            if (option.HasName("RecordToFile")) {
                if (option.IsBareKey()) { return GetRecordToFile(); }
                SetRecordToFile(option.GetRawValue());
                return "";
            }
            if (option.HasName("RecordToString")) {
                // A bare key returns everything recorded so far as a string. The value "on" (any
                // case) starts a new, empty buffer, and any other value drops the buffer.
                if (option.IsBareKey()) { return recorder == null ? "" : StringUtil.FromBytes(recorder.ToArray()); }
                if (StringUtil.EqualsIgnoreCase(option.GetValue(), "on"))
                    recorder = new ByteBuffer();
                else
                    recorder = null;
                return "";
            }
            if (option.HasName("UseCustomAWTEventQueue")) {
                if (option.IsBareKey()) { return GetUseCustomAwtEventQueue().ToString() ?? ""; }
                SetUseCustomAwtEventQueue(option.GetBoolValue());
                return "";
            }
            if (option.HasName("ThreadCulture")) {
                if (option.IsBareKey()) { return GetThreadCulture(); }
                SetThreadCulture(option.GetRawValue());
                return "";
            }
            if (option.HasName("ThreadUICulture")) {
                if (option.IsBareKey()) { return GetThreadUiCulture(); }
                SetThreadUiCulture(option.GetRawValue());
                return "";
            }
            if (option.HasName("UseDaemonThreads")) {
                if (option.IsBareKey()) { return useDaemonThreads.ToString() ?? ""; }
                useDaemonThreads = option.GetBoolValue();
                return "";
            }
            if (option.HasName("LogLevel")) {
                if (option.IsBareKey()) { return GetLogLevel().ToString() ?? ""; }
                SetLogLevel(option.GetIntValue());
                return "";
            }
            return await base.ProcessConfigAsync(option);
        }

        public virtual void SetAbsoluteTimeout(bool value) { absoluteTimeout = value; }
        public virtual bool GetAbsoluteTimeout() { return absoluteTimeout; }
        public void SetRecordToFile(string value) { recordToFile = value; }
        public string GetRecordToFile() { return recordToFile; }
        public virtual void SetTimeoutMs(int value) {
            lock (SyncRoot) {
                // The cap keeps timeoutMs times the scale factor inside int: 2147483 × 1000 =
                // 2,147,483,000, below int.MaxValue of 2,147,483,647.
                if (value > 2147483) { value = 2147483; }
                timeoutMs = value;
                CoreUtilities.Ignore(SyncRoot);
            }
        }
        public virtual int GetTimeoutMs() { return timeoutMs; }
        /// <summary>
        /// Changing the interval restamps lastPollTicks before the subclass hook runs, so the hook
        /// sees the new poll state.
        /// </summary>
        public void SetPollInterval(int value) {
            pollInterval = value;
            UpdateLastPoll();
            OnPollIntervalChanged(value);
        }
        protected virtual void OnPollIntervalChanged(int value) { }
        public int GetPollInterval() { return pollInterval; }

        public bool GetUseCustomAwtEventQueue() { return useCustomAwtEventQueue; }
        public void SetUseCustomAwtEventQueue(bool value) { useCustomAwtEventQueue = value; }

        /// <summary>
        /// Under the lock, clears sync state when events are synchronized, starts a new timeout
        /// period and clears any pending exception, so an error from the previous operation is not
        /// thrown again.
        /// </summary>
        internal virtual void ResetSession() {
            lock (SyncRoot) {
                if (synchronizeEvents) {
                    ClearSyncState();
                }
                UpdateTimeoutDeadline();
                PendingException = null;
            }
        }

        internal virtual void UpdateTimeoutDeadline() {
            UpdateLastPoll();
            // Zero timeoutMs leaves the deadline at 0, which WaitTimeoutAsync treats as no
            // deadline.
            timeoutDeadlineTicks = timeoutMs == 0 ? 0 : Clock.Now2();
        }

        internal virtual void UpdateLastPoll() { lastPollTicks = pollInterval == 0 ? 0 : Clock.Now2(); }

        public virtual async Task InterruptAsync() {
            await RaiseInterruptAsync();
        }

        /// <summary>
        /// Stores an error with code 301 under the lock instead of throwing it.
        /// </summary>
        internal virtual async Task RaiseInterruptAsync() {
            lock (SyncRoot) {
                SetError(new PdfException(301, "Interrupted."));
                CoreUtilities.Ignore(SyncRoot);
            }
        }

        public virtual async Task PumpOnceAsync() {
            await YieldAndPumpAsync(50);
        }

        /// <summary>
        /// Without GUI event pumping, waits at least one millisecond before the pump so repeated
        /// calls do not spin.
        /// </summary>
        public override async Task YieldAsync() {
            if (!(guiAvailable && GuiHost.IsAvailable)) {
                await Task.Delay(1);
            }
            await YieldAndPumpAsync(50);
        }

        public virtual async Task WaitTimeoutAsync() {
            // Remaining time = start stamp + timeoutMs × factor − now, or 100 when no deadline is
            // set. For example, start 10000, timeoutMs 5, factor 1000 and now 14000 gives 1000; at
            // now 16000 it gives −1000, and YieldAndPumpAsync throws the Timeout error.
            int delay = timeoutDeadlineTicks == 0 ? 100 : (int)(timeoutDeadlineTicks + timeoutMs * timeoutInMilliseconds - Clock.Now2());
            await YieldAndPumpAsync(delay);
        }

        private object LoadGuiHost() {
            return null;
        }

        /// <summary>
        /// Loads the host once per process, because the loaded flag and the host are static. The
        /// flag is set before loading, so a load that throws is not retried, and the method returns
        /// null in that case.
        /// </summary>
        private object GetGuiHost() {
            try {
                if (!guiHostLoaded) {
                    guiHostLoaded = true;
                    guiHost = LoadGuiHost();
                }
                return guiHost;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Dispose runs synchronously, so the interrupt task is posted rather than awaited.
        /// </summary>
        public override void DisposeCore(bool disposing) { if (disposing && !IsDisposed) { AsyncResultHelper.Post(RaiseInterruptAsync()); } }
        /// <summary>
        /// Under the lock, false is stored as is; a request for true keeps the flag true only when
        /// GetGuiHost yields null.
        /// </summary>
        public override void OnStateChanged(bool value) {
            lock (SyncRoot) {
                guiAvailable = value;
                if (value) {
                    guiAvailable = GetGuiHost() == null;
                }
            }
        }
        public override bool IsLegacyMode() {
            return guiAvailable;
        }

        /// <summary>
        /// Unless the timeout is absolute, each poll tick restarts a running timeout period, so the
        /// limit measures time since the last activity. With AbsoluteTimeout the original start
        /// stamp is kept.
        /// </summary>
        public virtual void OnPollTick(int value) {
            UpdateLastPoll();
            if (!absoluteTimeout && timeoutDeadlineTicks != 0)
                UpdateTimeoutDeadline();
        }

        /// <summary>
        /// Performs the same checks that open YieldAndPumpAsync, without pumping or yielding.
        /// </summary>
        internal virtual void ValidateTimeout(int delay) {
            if (delay < 0)
                throw new PdfException(201, "Timeout.");
            ThrowPendingException();
        }

        /// <summary>
        /// A negative delay means the deadline has passed. Pending errors such as an interrupt are
        /// checked before and after yielding, so they surface promptly. A zero delay pumps GUI
        /// events but does not yield.
        /// </summary>
        internal virtual async Task YieldAndPumpAsync(int delay) {
            if (delay < 0)
                throw new PdfException(201, "Timeout.");
            ThrowPendingException();
            if (guiAvailable && GuiHost.IsAvailable)
                GuiHost.DoEvents();
            if (delay > 0) {
                // With a SynchronizationContext the thread yields in place and execution stays on
                // that context's thread; otherwise Task.Yield lets the continuation resume later.
                SynchronizationContext context = SynchronizationContext.Current;
                if (context != null)
                    Thread.Yield();
                else
                    await Task.Yield();
            }
            ThrowPendingException();
        }

        /// <summary>
        /// Any earlier file is closed first, and an empty RecordToFile path means no file. The
        /// in-memory buffer is emptied but kept, so RecordToString stays enabled.
        /// </summary>
        internal void StartRecording() {
            StopRecording();
            if (recordToFile.Length > 0) {
                try {
                    recordFile = new CertFileWriter(recordToFile, true, FileShare.ReadWrite);
                } catch (IOException) {
                    throw new PdfException(ErrorInvalidPadding, "Error opening file specified by RecordToFile.");
                }
            }
            if (recorder != null)
                recorder.Clear();
        }

        internal void StopRecording() {
            if (recordFile != null) {
                try {
                    recordFile.Close();
                } catch (IOException) {
                    // Ignore
                } finally {
                    // Setting the field to null in finally means a failed Close still counts as
                    // stopped, and WriteRecordBytes then skips the file.
                    recordFile = null;
                }
            }
        }

        /// <summary>
        /// Bytes go to the file first and then to the buffer. A file write error becomes a
        /// PdfException and stops the buffer write for that chunk.
        /// </summary>
        internal void WriteRecordBytes(byte[] data) {
            if (recordFile != null) {
                try {
                    recordFile.Write(data);
                } catch (IOException) {
                    throw new PdfException(ErrorAuthenticationFailed, "Error writing recorded data to file.");
                }
            }
            if (recorder != null)
                recorder.Write(data);
        }

        internal void RecordData(int kind, byte[] data) {
            RecordSegment(kind, data, 0, data.Length);
        }

        /// <summary>
        /// Does nothing when there is no sink or the length is 0. A slice is copied only when it is
        /// not the whole array. Kinds other than 0 and 1 are ignored.
        /// </summary>
        internal void RecordSegment(int kind, byte[] data, int offset, int length) {
            if (recordFile != null || recorder != null) {
                if (length > 0) {
                    if (offset != 0 || length != data.Length)
                        data = StringUtil.SubArray(data, offset, length);
                    // Data counts as binary if it has any CR or LF that is not part of a CRLF
                    // pair. In that case line breaks are escaped as well, and send uses -binary
                    // instead of -nonewline.
                    bool binary = !HasOnlyCrLf(data);
                    switch (kind) {

                    case 0: //Expect
                        WriteRecordBytes(StringUtil.ToBytes("\r\nexpect -exact \""));
                        WriteEscapedBytes(data, binary);
                        WriteRecordBytes(StringUtil.ToBytes("\"\r\n"));
                        break;
                    case 1: //Send
                        WriteRecordBytes(binary ? StringUtil.ToBytes("\r\nsend -binary \"") : StringUtil.ToBytes("\r\nsend -nonewline \""));
                        WriteEscapedBytes(data, binary);
                        WriteRecordBytes(StringUtil.ToBytes("\"\r\n"));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes bytes one at a time into a Tcl double-quoted string, reusing a one-byte array for
        /// single characters.
        /// </summary>
        internal void WriteEscapedBytes(byte[] data, bool binary) {
            byte[] single = new byte[1];
            for (int i = 0; i < data.Length; i++) {
                char ch = (char)data[i];
                // Bytes below space or above 'z' are written as octal escapes, except CR and LF in
                // text data, which are copied raw.
                if (ch < '\u0020' || ch > '\u007A') { //low ascii or high ascii
                    if (!binary) {
                        switch (ch) {
                        case '\r':
                        case '\n':
                            single[0] = data[i];
                            WriteRecordBytes(single);
                            continue;
                        }
                    }
                    // Each byte from 0 to 255 fits in three octal digits. For example, ESC (27)
                    // gives (27>>6)&7=0, (27>>3)&7=3 and 27&7=3, written as \033, and 255 becomes
                    // \377.
                    int value = data[i];
                    string octal = "\\" + ((value >> 6) & 7).ToString() +
                        ((value >> 3) & 7).ToString() +
                        (value & 7).ToString();
                    WriteRecordBytes(StringUtil.ToBytes(octal));
                } else { //printable chars
                    switch (ch) { // Tcl escaped characters
                    case '\\': case '$': case '"':
                    case '{': case '}': case '[': case ']':
                        WriteRecordBytes(StringUtil.ToBytes("\\"));
                        break;
                    }
                    single[0] = data[i];
                    WriteRecordBytes(single);
                }
            }
        }


        /// <summary>
        /// Returns true when every CR is directly followed by LF and no LF stands alone, and also
        /// when the data has no line breaks. For example, "a\r\nb" is true, while "a\nb" and a
        /// trailing lone "\r" are false.
        /// </summary>
        private bool HasOnlyCrLf(byte[] data) {
            for (int i = 0; i < data.Length; i++) {
                if (data[i] == '\r') {
                    if (i + 1 < data.Length && data[i + 1] == '\n')
                        i++;
                    else
                        return false;
                } else if (data[i] == '\n') {
                    return false;
                }
            }
            return true;
        }
    }
}
