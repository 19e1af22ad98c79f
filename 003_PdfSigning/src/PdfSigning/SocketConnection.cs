/*
 * Buffers bytes received on a socket in a ring buffer and cuts them into frames (lines,
 * delimiter-terminated records or size-limited chunks), which it passes to the owning
 * ConnectionManager through DispatchReceivedAsync. A receive completion enters through
 * OnReceiveCompleted, is ordered against other completions and KeepAliveAsync through the
 * receiveGate handshake in ProcessCompletionAsync, advances WriteIndex in CloseSocketAsync, and is
 * then drained by ProcessBufferAsync, which moves ReadIndex forward frame by frame. While an
 * IStreamBuffer session is attached, outgoing data goes to the session instead of WriteCoreAsync,
 * and incoming bytes go to it instead of into the framing. Connecting, disconnecting and the
 * actual send are left to subclasses through virtual hooks that throw NotSupportedException here.
 * KeepAliveAsync and ReleaseWaiters coordinate polling loops through shared TaskCompletionSource
 * fields.
 */
namespace PdfSigning {
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Ring-buffer indices and most flags are volatile because they are touched from thread-pool
    /// continuations started with Task.Run; the only locking shown is SyncRoot in KeepAliveAsync
    /// and the short writeLock section in ProcessBufferAsync.
    /// </summary>
    internal abstract class SocketConnection : SecurityProviderBase, IAsyncStream
    {
        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from builds without the DEBUG symbol;
        /// the label is built only once, from the host's type name and hash code, whatever a is.
        /// </summary>
        [Conditional("DEBUG")]
        public void SetDebugLabel(string a)
        {
            if (debugLabel == null) {
                debugLabel = Host.GetType().Name + "[" + Host.GetHashCode().ToString() + "]";
            }
        }
        /// <summary>
        /// Error codes carried by PdfException; the ones thrown in this class are
        /// AlreadyConnectedCode, AlreadyConnectingCode, ConnectionDroppedCode, NotConnectedCode and
        /// WouldBlockCode.
        /// </summary>
        public const int ErrorCodeOk = 100;
        public const int ErrorCodeWouldBlockPending = 101;
        public const int ErrorCodeAlreadyClosed = 102;
        public const int AlreadyConnectedCode = 104;
        public const int ErrorCodeReset = 106;
        public const int WouldBlockCode = 135;
        public const int ReadTimeoutCode = 5001;
        public const int WriteTimeoutCode = 5002;
        public const int AlreadyConnectingCode = 1105;
        public const int NotConnectedCode = 1117;
        public const int ClosedByPeerCode = 1119;
        public const int ConnectionDroppedCode = 1120;
        public const int RetryLimit = 15;
        /// <summary>
        /// Once more than this has passed since RateLastSample, GetCurrentRate restarts the window
        /// with a zero byte count.
        /// </summary>
        public const long RateWindowMs = 60000;  // ms
        /// <summary>
        /// StateActive and ModeWrite are both 1, and StateIdle and ModeRead are both 0, so tests
        /// for either name match the same State; ModeClosing (2) is set when a receive completes
        /// with no bytes.
        /// </summary>
        protected const int StateIdle = 0x0;
        protected const int StateActive = 0x1;
        protected const int ModeRead = 0x0;
        protected const int ModeWrite = 0x1;
        protected const int ModeClosing = 0x2;
        protected ConnectionManager Host;
        /// <summary>
        /// Only completions whose UserToken is this socket are processed, and ProcessBufferAsync
        /// stops draining as soon as it changes.
        /// </summary>
        protected volatile Socket ActiveSocket;
        protected Socket Socket;
        /// <summary>
        /// Cleared by connecting and by every accepted send; while it is false, a send with the
        /// blocking flag off fails with WouldBlockCode.
        /// </summary>
        protected volatile bool CanSend;
        protected int LastTransferCount;
        /// <summary>
        /// Circular receive buffer: ReadIndex is the first unconsumed byte, WriteIndex is where the
        /// next received byte goes, and ReadPos is the scan cursor of ReadLine and ReadUntilMatch,
        /// which can run ahead of ReadIndex across calls until a frame is taken. One slot always
        /// stays free, so ReadIndex == WriteIndex means empty.
        /// </summary>
        protected byte[] RingBuffer;
        /// <summary>
        /// When set, frames are copied into this array instead of a new one, and the frame length
        /// travels through Host.lastError because the array's own Length does not give it.
        /// </summary>
        protected byte[] UserBuffer;
        protected volatile int ReadIndex;
        protected volatile int ReadPos;
        protected volatile int WriteIndex;
        protected int State;
        /// <summary>
        /// Set once received bytes have been buffered; AttachSessionAsync uses it to decide whether
        /// the session is first fed from RingBuffer.
        /// </summary>
        protected volatile bool IsReady;
        /// <summary>
        /// When true, abort and reset socket errors are still kept in LastError by
        /// ProcessReceiveAsync; when false they are dropped.
        /// </summary>
        protected volatile bool IgnoreErrors;
        protected Thread ReceiveThread;
        /// <summary>
        /// Latest receive-side error; the disconnect path and the closing branch of
        /// ProcessBufferAsync pass it to NotifyErrorAsync and clear it.
        /// </summary>
        protected PdfException LastError;
        /// <summary>
        /// When ReconnectEnabled and ReconnectPending are both set, ProcessBufferAsync runs the
        /// disconnect path of ConnectCoreAsync once the buffer is empty; SetReconnectEnabled always
        /// clears ReconnectPending.
        /// </summary>
        protected bool ReconnectEnabled;
        protected bool ReconnectPending;
        protected bool KeepOpen;
        /// <summary>
        /// 0 when the host's ConnectMode was nonzero at connect time; in mode 0 connecting waits
        /// for State to reach ModeWrite, and errors are stored on the host.
        /// </summary>
        int connectMode;
        bool started;
        bool stopping;
        bool lineMode;
        int maxReadLength;
        /// <summary>
        /// GetCurrentRate divides BytesInWindow by the time since rateWindowStart to get bytes per
        /// second, which MonitorRateAsync compares against rateLimit.
        /// </summary>
        protected long BytesInWindow;
        protected long ReceivedTotal;
        long rateLimit;
        long rateWindowStart;
        protected long RateLastSample;
        /// <summary>
        /// Reentrancy flag: only one ProcessBufferAsync pass drains at a time.
        /// </summary>
        protected volatile bool IsReading;
        bool reconnectable;
        bool autoFlush;
        /// <summary>
        /// IsSessionPendingInit means the next received bytes go to the session from RingBuffer at
        /// ReadIndex; IsSessionPending means the session was detached and the next received bytes
        /// in PendingBuffer must be copied back into RingBuffer.
        /// </summary>
        protected bool IsSessionPendingInit;
        protected bool IsSessionPending;
        /// <summary>
        /// While non-null, sends go through the session, and received bytes are handed to it
        /// instead of being framed.
        /// </summary>
        protected volatile IStreamBuffer Session;
        protected byte[] PendingBuffer;
        /// <summary>
        /// Snapshot of the session table taken whenever a session is dropped, so GetSessionState
        /// still has something after a detach.
        /// </summary>
        Hashtable sessionTable;
        string debugLabel;
        protected volatile bool BlockingMode = true;
        protected volatile bool SendEnabled = true;
        protected bool AutoReconnect = true;
        /// <summary>
        /// Chunk size used by ReadAvailable and ReadUntilMatch, lowered by maxReadLength when that
        /// is positive.
        /// </summary>
        int bufferSize = 2048;
        /// <summary>
        /// Terminator byte (10 or 13) of the last line ReadLine returned, or -1; kept so an LF
        /// arriving after a CR in a later pass is skipped rather than read as an empty line.
        /// </summary>
        int lastLineEnding = -1;
        /// <summary>
        /// Empty means no delimiter framing, and ReadAvailable then returns every buffered byte.
        /// </summary>
        byte[] delimiter = EmptyBytes;
        /// <summary>
        /// These small holders let completing a captured TaskCompletionSource be passed to Task.Run
        /// as a method group, so continuations waiting on it do not run inline on the completing
        /// thread.
        /// </summary>
        class CloseSignal2 { public TaskCompletionSource<int> Signal; public void Complete() { Signal.TrySetResult(0); } }
        /// <summary>
        /// True while a KeepAliveAsync pass runs; rechecked under SyncRoot so only one pass
        /// proceeds.
        /// </summary>
        volatile bool ticking;
        /// <summary>
        /// Completed by ReleaseWaiters to cut short the 1 ms delay inside KeepAliveAsync, and
        /// awaited by later KeepAliveAsync calls before they start.
        /// </summary>
        volatile TaskCompletionSource<int> tickSignal;
        /// <summary>
        /// A completion installs this while it processes, later completions await it, and
        /// KeepAliveAsync takes and completes it to let them through.
        /// </summary>
        volatile TaskCompletionSource<int> receiveGate;
        /// <summary>
        /// Both semaphores allow one holder; writeLock only guards the IsReading test-and-set in
        /// ProcessBufferAsync.
        /// </summary>
        protected SemaphoreSlim readLock = new SemaphoreSlim(1, 1);
        protected SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        class ReadySignal { public TaskCompletionSource<int> Signal; public void Complete() { Signal.TrySetResult(1); } }
        /// <summary>
        /// RingBuffer starts at 65537 bytes, so with the one slot that stays free it holds 65536
        /// unread bytes; SetBufferSize enlarges it when a chunk would not fit.
        /// </summary>
        public SocketConnection(ConnectionManager a, Socket b, object c) : base(c)
        {
            Host = a;
            Socket = b;
            RingBuffer = new byte[65537];
        }
        /// <summary>
        /// When set, receive completions wait on it before processing their bytes;
        /// AttachSessionAsync completes and clears it once the session is attached.
        /// </summary>
        protected volatile TaskCompletionSource<int> CloseSignal;

        /// <summary>
        /// Completes tickSignal on the thread pool to wake a KeepAliveAsync pass, unless
        /// Host.CancelIfRequested returns true.
        /// </summary>
        protected void ReleaseWaiters()
        {
            var z = Host;
            if (z != null && z.CancelIfRequested()) return;

            Task.Run(CompleteTickSignal);
        }

        protected bool UsesLock;
        /// <summary>
        /// One pass of a cooperative wait, used by polling loops such as the disconnect path of
        /// ConnectCoreAsync, and a no-op without an ActiveSocket. It waits out any running pass's
        /// tickSignal, lets only one caller through via ticking, releases any completion held on
        /// receiveGate, and with a &gt; 0 waits up to 1 ms or until ReleaseWaiters completes the
        /// new tickSignal. Pending exceptions and cancellation are checked before and after the
        /// wait.
        /// </summary>
        public async Task KeepAliveAsync(int a)
        {
            var b = new ReadySignal();
            {
                if (ActiveSocket != null) {
                    Host?.ThrowIfCancellationRequested();
                    b.Signal = tickSignal;
                    if (b.Signal != null) await b.Signal.Task;

                    ThrowPendingException();
                    if (ticking) return;

                    // Rechecking under SyncRoot stops two callers that both passed the unlocked
                    // check from starting a pass; the loser returns at once.
                    lock (SyncRoot) {
                        Host?.ThrowIfCancellationRequested();
                        if (ticking) return;
                        ticking = true;
                    }

                    // Taking the gate and nulling the field in one step means a held completion is
                    // released exactly once, and the completion that installed the gate later sees
                    // the field changed and does not release it again.
                    b.Signal = Interlocked.Exchange(ref receiveGate, null);
                    if (b.Signal != null && !b.Signal.Task.IsCompleted)
                        Task.Run(b.Complete);

                    // Publishing h.Signal as tickSignal lets ReleaseWaiters end the wait early;
                    // afterwards it is cleared and, if the delay won, completed so no one who read
                    // it from tickSignal stays blocked.
                    if (a > 0) {
                        var h = new DelayRace();
                        {
                            h.Signal = new TaskCompletionSource<int>();
                            tickSignal = h.Signal;
                            h.CompletedTask = await Task.WhenAny(Task.Delay(1), h.Signal.Task);
                            tickSignal = null;
                            Task.Run(h.CompleteIfPending);
                        }
                    }
                    ticking = false;
                    ThrowPendingException();
                    Host?.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// CompleteIfPending completes the signal only when the delay, not the signal, won the
        /// race.
        /// </summary>
        class DelayRace { public Task CompletedTask; public TaskCompletionSource<int> Signal; public void CompleteIfPending() { if (CompletedTask != Signal.Task && !Signal.Task.IsCompleted) Signal.TrySetResult(0); } }
        /// <summary>
        /// Unsubscribes itself so these event args run this handler at most once, disposes and
        /// ignores completions for a socket that is no longer ActiveSocket, and copies the byte
        /// count and error out before handing the rest to ProcessCompletionAsync on the thread
        /// pool.
        /// </summary>
        protected void OnReceiveCompleted(object a, SocketAsyncEventArgs b)
        {
            var c = new SocketEventState();
            {
                c.EventArgs = b;
                c.Owner = this;
                c.EventArgs.Completed -= OnReceiveCompleted;
                ReleaseWaiters();

                c.Socket = c.EventArgs.UserToken as Socket;
                if (c.Socket != ActiveSocket) {
                    c.EventArgs.Dispose();
                    return;
                }

                c.BytesReceived = c.EventArgs.BytesTransferred;
                c.Error = c.EventArgs.SocketError;
                Task.Run(c.ProcessCompletionAsync);
            }
        }
        /// <summary>
        /// Carries one completion's results across the Task.Run hop, because the event args are
        /// disposed before the bytes are processed.
        /// </summary>
        class SocketEventState
        {
            public SocketAsyncEventArgs EventArgs;
            public SocketConnection Owner;
            public int BytesReceived;
            public SocketError Error;
            public Socket Socket;

            /// <summary>
            /// Waits on CloseSignal if one is set, then either installs its own receiveGate or
            /// awaits the one already present. After ProcessReceiveAsync, a completion that
            /// installed the gate and still finds it in place clears and completes it, releasing
            /// completions queued behind it; if KeepAliveAsync already took the gate, the
            /// references differ and nothing more is done.
            /// </summary>
            internal async Task ProcessCompletionAsync()
            {
                var t = new SendGate();
                {
                    EventArgs.Dispose();
                    Owner.ReleaseWaiters();

                    var q = Owner.CloseSignal;
                    if (q != null) {
                        await q.Task;
                        Owner.ReleaseWaiters();
                    }

                    t.Gate = new TaskCompletionSource<int>();
                    bool va = false;
                    var oldTcs = Interlocked.CompareExchange(ref Owner.receiveGate, t.Gate, null);
                    if (oldTcs != null) {
                        // a piggyback tick is in progress, it will eventually replace the tcs, we only need to await instead of doing a ticker again
                        va = true;
                        t.Gate = oldTcs;
                    }
                    if (va) {
                        await t.Gate.Task;
                        Owner.ReleaseWaiters();
                    }

                    await Owner.ProcessReceiveAsync(BytesReceived, Error, Socket);

                    Owner.ReleaseWaiters();

                    if (!va && t.Gate == Owner.receiveGate) {
                        Owner.receiveGate = null;

                        Task.Run(t.Release);

                        Owner.ReleaseWaiters();
                    }
                }
            }
        }

        class SendGate { public TaskCompletionSource<int> Gate; public void Release() { if (!Gate.Task.IsCompleted) Gate.TrySetResult(0); } }

        /// <summary>
        /// Records a failed receive only while IsErrorLogged() is true. Codes 995, 10052, 10053 and
        /// 10054 are SocketError OperationAborted, NetworkReset, ConnectionAborted and
        /// ConnectionReset, and are dropped unless IgnoreErrors is set. The count always goes on to
        /// CloseSocketAsync, so a failed receive reporting zero bytes still moves a non-idle
        /// connection to ModeClosing.
        /// </summary>
        private async Task ProcessReceiveAsync(int a, SocketError b, Socket c)
        {
            var d = b;
            if (d != SocketError.Success && IsErrorLogged()) {
                SocketException e = new SocketException((int)d);
                int f = (int)d;
                if (f == 995 || f == 10052 || f == 10053 || f == 10054) {
                    if (!IgnoreErrors) e = null;
                }
                if (e != null)
                    LastError = new PdfException(e);
            }
            await CloseSocketAsync(a, c);
        }

        /// <summary>
        /// Host is null afterwards, so members that dereference Host without a null check, such as
        /// HandleErrorAsync and WriteAsync, must not run after disposal.
        /// </summary>
        public override void DisposeCore(bool a)
        {
            Host = null;
            Socket = null;
            base.DisposeCore(a);
        }
        /// <summary>
        /// ConnectCoreAsync(false, false) runs synchronously up to its first await that does not
        /// complete at once, so its disconnect handling still sees the old socket; the task is
        /// handed to Post, not awaited, and its polling loop ends once ActiveSocket is null.
        /// </summary>
        public void AttachSocket(object a)
        {
            App.Core.AsyncResultHelper.Post(ConnectCoreAsync(false, false));
            ActiveSocket = null;
            Socket = (Socket)a;
        }
        public void SetActiveSocket(object a)
        { ActiveSocket = (Socket)a; }
        public object GetActiveSocket()
        { return ActiveSocket; }
        public bool IsSocketNull()
        { return ActiveSocket == null; }
        public bool IsSendEnabled()
        { return SendEnabled; }
        /// <summary>
        /// ProcessBufferAsync stops dispatching while SendEnabled is false, so turning it on drains
        /// what accumulated.
        /// </summary>
        public async Task SetSendEnabledAsync(bool a)
        {
            SendEnabled = a;
            if (a) await FlushQueueAsync();
        }
        public bool IsStarted()
        { return started; }
        public void SetStarted(bool a)
        { started = a; }
        public bool IsStopping()
        { return stopping; }
        public void SetStopping(bool a)
        { stopping = a; }
        public bool IsLineMode()
        { return lineMode; }
        /// <summary>
        /// Each framing setter posts an unawaited drain pass, so bytes already buffered are framed
        /// under the new rule.
        /// </summary>
        public void SetLineMode(bool a)
        {
            lineMode = a;
            if (SendEnabled) App.Core.AsyncResultHelper.Post(FlushQueueAsync());
        }
        public byte[] GetDelimiter()
        {
            return delimiter;
        }
        public void SetDelimiter(byte[] a)
        {
            delimiter = a;
            if (SendEnabled) App.Core.AsyncResultHelper.Post(FlushQueueAsync());
        }
        public int GetBufferSize()
        { return bufferSize; }
        /// <summary>
        /// A chunk of a bytes needs a + 1 slots because one slot always stays free, so the array is
        /// replaced by one of that size.
        /// </summary>
        public void SetBufferSize(int a)
        {
            if (a >= RingBuffer.Length) RingBuffer = new byte[a + 1];
            bufferSize = a;
            if (SendEnabled) App.Core.AsyncResultHelper.Post(FlushQueueAsync());
        }
        public int GetMaxReadLength()
        { return maxReadLength; }
        public void SetMaxReadLength(int a)
        {
            maxReadLength = a;
            if (SendEnabled) App.Core.AsyncResultHelper.Post(FlushQueueAsync());
        }
        public bool IsReconnectEnabled()
        { return ReconnectEnabled; }
        public void SetReconnectEnabled(bool a)
        {
            ReconnectPending = false;
            ReconnectEnabled = a;
        }
        public bool IsKeepOpen()
        { return KeepOpen; }
        public void SetKeepOpen(bool a)
        { KeepOpen = a; }
        public int GetLastTransferCount()
        { return LastTransferCount; }
        public long GetRateLimit()
        { return rateLimit; }
        public void SetRateLimit(long a)
        { rateLimit = a; }
        /// <summary>
        /// Backed by AutoReconnect; ProcessReceiveAsync records socket errors only while it is
        /// true.
        /// </summary>
        public bool IsErrorLogged()
        { return AutoReconnect; }
        public void SetErrorLogged(bool a)
        { AutoReconnect = a; }

        public virtual async Task HandleErrorAsync(PdfException a)
        {
            await Host.SendAlertAsync(a);
        }
        public virtual async Task NotifyErrorAsync(PdfException a)
        {
            if (Host != null) await Host.NotifyFailureAsync(a);
        }
        /// <summary>
        /// Refreshes the snapshot from a live session; otherwise returns the table saved when the
        /// last session was dropped, or null if none was.
        /// </summary>
        public Hashtable GetSessionState()
        {
            if (Session != null) sessionTable = Session.GetTable();
            return sessionTable;
        }
        /// <summary>
        /// Unlike the single setters, sets delimiter, chunk size and SendEnabled without resizing
        /// RingBuffer or starting a drain pass.
        /// </summary>
        public void SetBuffer(byte[] a, int b, bool c)
        {
            delimiter = a;
            bufferSize = b;
            SendEnabled = c;
        }
        /// <summary>
        /// b is true for lines and for delimiter-terminated records, and false for size-limited or
        /// raw chunks.
        /// </summary>
        public virtual async Task DispatchReceivedAsync(byte[] a, bool b)
        {
            await Host.WriteRecordAsync(StringUtil.CopyBytes(a), b);
        }

        /// <summary>
        /// Takes at most the contiguous free space at WriteIndex and returns how many bytes it
        /// took, possibly fewer than c or 0 when full, so callers must resubmit the rest. Example
        /// with length 65537: ReadIndex 10 and WriteIndex 65530 leave 7 free, so a 20-byte call
        /// takes 7 and WriteIndex wraps to 0.
        /// </summary>
        public async Task<int> WriteAsync(byte[] a, int b, int c)
        {
            int d;
            {
                d = Math.Min(c, GetFreeSpace());
                Array.Copy(a, b, RingBuffer, WriteIndex, d);
                Host.TraceData(1, a, b, d);
                WriteIndex = WrapIndex(WriteIndex, d);
                await FlushAsync3();
            }

            return d;
        }
        /// <summary>
        /// Drains even when State is StateIdle and without the closing or ModeWrite follow-up that
        /// FlushQueueAsync applies.
        /// </summary>
        public Task FlushAsync3()
        {
            return ProcessBufferAsync(false);
        }
        public Task FlushQueueAsync()
        {
            return ProcessBufferAsync(true);
        }

        /// <summary>
        /// With a true and a socket already present, it throws AlreadyConnectedCode if that socket
        /// reports Connected and AlreadyConnectingCode otherwise; a nonzero Host.ConnectMode
        /// becomes b = true, which ConnectCoreAsync maps to connectMode 0.
        /// </summary>
        public Task ConnectAsync(bool a)
        {
            if (a && ActiveSocket != null)
            {
                if (ActiveSocket.Connected)
                    throw new PdfException(AlreadyConnectedCode, "Already connected. If you want to reconnect, close the current connection first.");
                throw new PdfException(AlreadyConnectingCode, "Already connecting. If you want to reconnect, close the current connection first.");
            }
            return ConnectCoreAsync(a, Host.ConnectMode != 0);
        }

        /// <summary>
        /// a true is the connect path; a false is the disconnect path, which returns at once
        /// without an ActiveSocket or while State is StateIdle.
        /// </summary>
        public async Task ConnectCoreAsync(bool a, bool b)
        {
            if (a)
            {
                connectMode = b ? 0 : 1;
                CanSend = false;

                try
                {
                    PdfException caught = null;
                    try
                    {
                        await OnBeforeConnectAsync();
                        if (connectMode == 0)
                        {
                            // In connectMode 0 it waits one host tick at a time until State
                            // becomes ModeWrite, failing once both socket and session are gone: a
                            // pending host exception first, else LastError, else
                            // ConnectionDroppedCode.
                            while (!IsRetrying())
                            {
                                if (ActiveSocket == null && Session == null)
                                {
                                    if (LastError == null)
                                        throw new PdfException(ConnectionDroppedCode, "Connection dropped by remote host.");
                                    Host.ThrowPendingException();
                                    throw LastError;
                                }
                                await Host.WaitTickAsync();
                            }
                        }
                    }
                    catch (PdfException e)
                    {
                        caught = e;
                    }

                    // hadData is taken before ClearSessionAsync, so a connection already closing
                    // with unread bytes reports LastError through NotifyErrorAsync before the
                    // original exception is rethrown.
                    if (caught != null)
                    {
                        bool hadData = State == ModeClosing && HasUnreadData();
                        await ClearSessionAsync();
                        if (hadData)
                            await NotifyErrorAsync(LastError);
                        throw caught;
                    }
                }
                finally
                {
                    // readLock is released whenever UsesLock is set although this method never
                    // waits on it, so it must be held on entry then; with a maximum count of 1 an
                    // extra Release throws SemaphoreFullException.
                    if (UsesLock) readLock.Release();
                }
                return;
            }

            if (ActiveSocket == null || State == StateIdle) return;

            // ex keeps an error recorded before the session was cleared; one that appears only
            // during ClearSessionAsync is reported unless it is an abort or reset code, and
            // LastError is cleared either way; NotifyErrorAsync runs even with null.
            var ex = LastError;

            await ClearSessionAsync();

            if (ex == null && LastError != null)
            {
                var k = LastError.GetCode();
                if (k == 995 || k == 10052 || k == 10053 || k == 10054)
                {
                    LastError = null;
                }
                else ex = LastError;
                LastError = null;
            }
            await NotifyErrorAsync(ex);

            // Polls KeepAliveAsync until ActiveSocket becomes null.
            while (ActiveSocket != null)
                await KeepAliveAsync(1);
        }

        public Task SendAllAsync(byte[] a)
        {
            return SendRangeAsync(a, 0, a.Length);
        }

        /// <summary>
        /// Only this entry checks for a connection; SendRangeFlaggedAsync always sends in blocking
        /// mode and skips the check.
        /// </summary>
        public async Task SendRangeAsync(byte[] a, int b, int c)
        {
            if (ActiveSocket == null)
                throw new PdfException(NotConnectedCode, "Action impossible while not connected.");
            await SendOperationAsync(a, b, c, 1, BlockingMode);
        }

        public Task SendRangeFlaggedAsync(byte[] a, int b, int c, int d)
        {
            return SendOperationAsync(a, b, c, d, true);
        }

        /// <summary>
        /// b is the blocking flag: with CanSend false a non-blocking send runs OnWouldBlock and
        /// fails with WouldBlockCode. Every accepted send clears CanSend, and the bytes go to
        /// Session.ReadAsyncChunk with flag e when a session is attached, else to WriteCoreAsync.
        /// </summary>
        public async Task SendOperationAsync(byte[] a, int c, int d, int e, bool b)
        {
            if (!CanSend && !b) {
                OnWouldBlock();
                throw new PdfException(WouldBlockCode, "Operation would block.");
            }
            CanSend = false;
            Host.TraceData(0, a, c, d);
            if (Session != null) await Session.ReadAsyncChunk(a, c, d, e);
            else await WriteCoreAsync(a, c, d, e, b);
        }

        public virtual Task WriteCoreAsync(byte[] a, int b, int c, int d, bool e)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies b bytes from ReadIndex, not ReadPos, into the front of a: one run when
        /// contiguous, two when they wrap. Example with length 65537: ReadIndex 65530, WriteIndex 3
        /// and b 10 copy 7 bytes from the tail and 3 from index 0.
        /// </summary>
        protected void CopyFromRingBuffer(byte[] a, int b)
        {
            if (WriteIndex > ReadIndex)
            {
                Array.Copy(RingBuffer, ReadIndex, a, 0, b);
            }
            else
            {
                if ((ReadIndex + b) <= RingBuffer.Length)
                {
                    Array.Copy(RingBuffer, ReadIndex, a, 0, b);
                }
                else
                {
                    Array.Copy(RingBuffer, ReadIndex, a, 0, RingBuffer.Length - ReadIndex);
                    int c = b - (RingBuffer.Length - ReadIndex);
                    Array.Copy(RingBuffer, 0, a, RingBuffer.Length - ReadIndex, c);
                }
            }
        }

        /// <summary>
        /// Scans from ReadPos, only at positions where the whole delimiter is already buffered.
        /// Returns the bytes before the delimiter with b set and ReadPos past it, or, when the scan
        /// reaches g bytes past ReadIndex, g bytes with b unchanged; null means neither yet, and
        /// ReadPos remembers how far the scan got.
        /// </summary>
        protected byte[] ReadUntilMatch(byte[] a, ref bool b)
        {
            int c = ReadPos;
            int d = 0;
            var e = a.Length;
            byte[] f = null;
            // g of 0, when both sizes are 0, turns the size cut off.
            int g = GetBufferSize();
            if (GetMaxReadLength() > 0)
                g = Math.Min(GetMaxReadLength(), g);
            // d is 0 on the first iteration so the byte at ReadPos is examined again, then 1 to
            // step one byte at a time.
            while ((c = FindReadableIndex(ReadPos, d, e)) != -1)
            {
                ReadPos = c;

                if (g > 0 && WrapIndex(ReadPos, -ReadIndex) == g)
                {
                    if (UserBuffer != null)
                    {
                        f = UserBuffer;
                        Host.lastError = g;
                    }
                    else
                        f = new byte[g];
                    CopyFromRingBuffer(f, g);
                    break;
                }

                int i = ReadPos;
                int j;
                for (j = 0; j < e && RingBuffer[i] == a[j]; j++, i = WrapIndex(i, 1)) 
                { }
                // Example: delimiter CR LF, ReadIndex 0, bytes 'h', 'i', CR, LF at 0 to 3: the
                // match is at ReadPos 2, i ends at 4, and k = 4 - 0 - 2 = 2, the length of "hi".
                if (j == e)
                {
                    // the end index segment
                    int k = WrapIndex(i, -ReadIndex) - e;
                    if (UserBuffer != null)
                    {
                        f = UserBuffer;
                        Host.lastError = k;
                    }
                    else
                        f = new byte[k];
                    CopyFromRingBuffer(f, k);
                    ReadPos = i;
                    b = true;
                    break;
                }
                else
                    d = 1;
            }
            return f;
        }

        /// <summary>
        /// Returns a + b wrapped, or -1 when fewer than c bytes lie from there to WriteIndex.
        /// Example: WriteIndex 5, a 3, b 1 gives position 4 with one byte, so c = 1 returns 4 and c
        /// = 2 returns -1; c = 0 never returns -1.
        /// </summary>
        protected int FindReadableIndex(int a, int b, int c)
        {
            var d = WrapIndex(a, b);
            if (WrapIndex(WriteIndex, -d) < c)
                return -1;
            return d;
        }

        /// <summary>
        /// Corrects only one wrap, so a must be in range and b no larger than the length. Example
        /// with length 65537: WrapIndex(65535, 5) = 3 and WrapIndex(2, -5) = 65534; WrapIndex(x,
        /// -ReadIndex) is the byte count from ReadIndex to x.
        /// </summary>
        protected int WrapIndex(int a, int b)
        {
            var c = a + b;
            if (c < 0)
                c += RingBuffer.Length;
            else if (c >= RingBuffer.Length)
                c -= RingBuffer.Length;
            return c;
        }

        /// <summary>
        /// Returns the bytes up to the first CR or LF, without it, and moves ReadPos past it.
        /// Example: ReadIndex 10 with 'a', 'b', LF at 10 to 12 gives ReadPos 13 and d = 13 - 10 - 1
        /// = 2. Without a terminator it returns null with ReadPos on the last buffered byte, so the
        /// next call resumes there.
        /// </summary>
        protected byte[] ReadLine()
        {
            int a = ReadPos;
            int b = 0;
            byte[] c = null;
            while ((a = FindReadableIndex(ReadPos, b, 1)) != -1)
            {
                ReadPos = a;
                int ch = RingBuffer[ReadPos];
                if (ch == 10 || ch == 13)
                {
                    ReadPos = WrapIndex(ReadPos, 1);
                    int d = WrapIndex(ReadPos, -ReadIndex) - 1;
                    if (UserBuffer != null)
                    {
                        c = UserBuffer;
                        Host.lastError = d;
                    }
                    else
                        c = new byte[d];
                    CopyFromRingBuffer(c, d);
                    lastLineEnding = ch;
                    break;
                }

                b = 1;
            }
            return c;
        }

        /// <summary>
        /// Returns one full chunk when at least the limit is buffered, or, with no delimiter, every
        /// buffered byte; with a delimiter and less than a chunk it returns null to wait. Example:
        /// limit 2048 and 5000 buffered bytes give 2048 and move ReadPos 2048 past ReadIndex.
        /// </summary>
        protected byte[] ReadAvailable()
        {
            var a = GetBufferSize();
            if (GetMaxReadLength() > 0)
                a = Math.Min(GetMaxReadLength(), a);
            byte[] b;
            if (WrapIndex(WriteIndex, -ReadIndex) >= a)
            {
                if (UserBuffer != null)
                {
                    b = UserBuffer;
                    Host.lastError = a;
                }
                else
                    b = new byte[a];
                CopyFromRingBuffer(b, a);
                ReadPos = WrapIndex(ReadIndex, a);
            }
            else if (delimiter.Length == 0)
            {
                var c = WrapIndex(WriteIndex, -ReadIndex);
                if (UserBuffer != null)
                {
                    b = UserBuffer;
                    Host.lastError = c;
                }
                else
                    b = new byte[c];
                CopyFromRingBuffer(b, c);
                ReadPos = WriteIndex;
            }
            else
                b = null;
            return b;
        }

        /// <summary>
        /// Counts only up to the array end, so a copy of this size at WriteIndex never wraps. The
        /// kept-free slot is the last array slot when ReadIndex is 0, else the one before
        /// ReadIndex. Example with length 65537: indices 0 and 0 give 65536; ReadIndex 100 and
        /// WriteIndex 40 give 59.
        /// </summary>
        protected int GetFreeSpace()
        {
            var a = 0;
            if (WriteIndex >= ReadIndex)
            {
                a = RingBuffer.Length - WriteIndex;
                if (ReadIndex == 0) a--;
            }
            else a = ReadIndex - WriteIndex - 1;
            return a;
        }

        /// <summary>
        /// Equal indices mean empty because GetFreeSpace never lets WriteIndex reach ReadIndex.
        /// </summary>
        public bool HasUnreadData()
        {
            return ReadIndex != WriteIndex;
        }

        /// <summary>
        /// True when State is 1, the value shared by ModeWrite and StateActive.
        /// </summary>
        protected bool IsRetrying()
        {
            return State == ModeWrite;
        }

        /// <summary>
        /// The session is completed only while the connection is neither idle nor closing, and its
        /// table is saved before it is dropped; OnAfterDisconnectAsync runs whether or not there
        /// was a session.
        /// </summary>
        protected async Task ClearSessionAsync()
        {
            if (Session != null)
            {
                var a = Session;
                if (State != StateIdle && State != ModeClosing)
                    await a.CompleteAsync();
                sessionTable = a.GetTable();
                Session = null;
                PendingBuffer = null;
                IsSessionPending = IsSessionPendingInit = false;
            }
            await OnAfterDisconnectAsync();
        }

        /// <summary>
        /// Resets the host's last read count, passes null to HandleErrorAsync, which forwards it to
        /// Host.SendAlertAsync, then calls OnConnectedAsync if a socket is still present.
        /// </summary>
        protected async Task ReconnectAsync()
        {
            if (connectMode == 0) ReleaseWaiters();
            Host.SetLastReadCount(0);
            await HandleErrorAsync(null);
            if (ActiveSocket != null)
            {
                await OnConnectedAsync();
            }
        }

        /// <summary>
        /// In connectMode 0 the host keeps the first error: a later one does not replace a pending
        /// exception.
        /// </summary>
        protected async Task ReportErrorAsync(PdfException a)
        {
            if (connectMode == 0 && Host.PendingException == null)
                Host.SetError(a);

            await HandleErrorAsync(a);

            await CoreUtilities.YieldAsync(SyncRoot);
        }

        /// <summary>
        /// Returns at once when no limit is set (rate -1); otherwise waits one host tick at a time
        /// until the rate is at or below rateLimit.
        /// </summary>
        protected async Task MonitorRateAsync()
        {
            var a = GetCurrentRate();
            if (a < 0) return;
            while (a > rateLimit)
            {
                await Host.WaitTickAsync();
                a = GetCurrentRate();
            }
        }

        /// <summary>
        /// Ignores results for any socket but ActiveSocket. Otherwise bytes go to an attached
        /// session, or WriteIndex advances by a without copying, so the receive must already have
        /// placed them at WriteIndex; zero bytes move a non-idle connection to ModeClosing. A drain
        /// pass follows, and exceptions go to SetError instead of propagating.
        /// </summary>
        protected async Task CloseSocketAsync(int a, Socket b)
        {
            try
            {
                if (b == ActiveSocket)
                {
                    if (a > 0)
                    {
                        ReceivedTotal += a;
                        var c = Session;
                        if (c != null)
                        {
                            // Setting a to 0 below keeps session-bound bytes out of the ring.
                            if (IsSessionPendingInit)
                            {
                                await c.ReadAsync(RingBuffer, ReadIndex, a);
                                IsSessionPendingInit = false;
                            }
                            else
                            {
                                var d = PendingBuffer;
                                if (d != null)
                                    await c.ReadAsync(d, 0, a);
                            }
                            a = 0;
                        }

                        // After a detach, this receive's bytes are in PendingBuffer and are copied
                        // back into the ring before framing resumes.
                        if (IsSessionPending)
                        {
                            if (PendingBuffer != null)
                            {
                                // Copied in contiguous runs that fit the free space, so the copy
                                // neither crosses the end of RingBuffer nor overwrites unread bytes.
                                int n = 0;
                                while (n < a)
                                {
                                    // When the ring is full a drain pass runs to free room; if it
                                    // frees none the loop stops, leaving the rest uncopied.
                                    // Example: 300 bytes with 200 free at the array end go in as
                                    // 200, then up to 100 after WriteIndex wraps to 0.
                                    int m = Math.Min(a - n, GetFreeSpace());
                                    if (m <= 0)
                                    {
                                        await FlushQueueAsync();
                                        m = Math.Min(a - n, GetFreeSpace());
                                        if (m <= 0) break;
                                    }
                                    Array.Copy(PendingBuffer, n, RingBuffer, WriteIndex, m);
                                    Host.TraceData(1, RingBuffer, WriteIndex, m);
                                    WriteIndex = WrapIndex(WriteIndex, m);
                                    n += m;
                                }
                            }
                            a = 0;

                            IsSessionPending = false;
                            Session = null;
                            PendingBuffer = null;
                        }

                        // Session-bound bytes are not traced here; after the copy-back a is 0
                        // because that copy already traced them.
                        if (Session == null)
                            Host.TraceData(1, RingBuffer, WriteIndex, a);

                        WriteIndex = WrapIndex(WriteIndex, a);
                        IsReady = true;
                    }
                    else if (State != StateIdle)
                        State = ModeClosing;

                    await FlushQueueAsync();
                }
            }
            catch (Exception e) { SetError(e); }
        }

        /// <summary>
        /// Clock values are compared with RateWindowMs and divided by 1E3, so they are treated as
        /// milliseconds. Example: 30000 bytes counted 1500 ms after rateWindowStart give 30000 /
        /// 1.5 = 20000 bytes per second.
        /// </summary>
        long GetCurrentRate()
        {
            var a = App.Core.Clock.Now2();
            if (a - RateLastSample > RateWindowMs)
            {
                RateLastSample = rateWindowStart = a;
                BytesInWindow = 0;
            }
            if (rateLimit <= 0)
                return -1;
            if (a - rateWindowStart <= 0)
                return 0;
            if (BytesInWindow < 0) BytesInWindow = 0;
            return (long)(BytesInWindow / ((a - rateWindowStart) / 1E3));
        }
        /// <summary>
        /// ActiveSocket must be set; it stays blocking until DetachSessionAsync restores
        /// BlockingMode. Receives now go to the session through a 20480-byte PendingBuffer, and
        /// AttachSink runs before CloseSignal is completed, releasing held completions. If data was
        /// already buffered, IsReading is reset and OnFlushAsync runs.
        /// </summary>
        public async Task AttachSessionAsync(IStreamBuffer a)
        {
            var k = new CloseSignal2();
            ActiveSocket.Blocking = true;
            PendingBuffer = new byte[20480];
            IsSessionPendingInit = !IsReady;
            IsSessionPending = false;
            Session = a;
            await Session.AttachSink(this);

            k.Signal = CloseSignal;
            if (k.Signal != null) { Task.Run(k.Complete); CloseSignal = null; }

            if (IsReady)
            {
                IsReading = false;
                await OnFlushAsync();
            }
        }

        protected virtual bool CanConnect() { throw new NotSupportedException(); }

        protected virtual Task OnBeforeConnectAsync() { throw new NotSupportedException(); }

        public virtual Task OnFlushAsync() { throw new NotSupportedException(); }

        protected virtual Task OnAfterDisconnectAsync() { throw new NotSupportedException(); }

        /// <summary>
        /// Drains frames to DispatchReceivedAsync while ActiveSocket stays the same, each consumed
        /// by moving ReadIndex to ReadPos. With a true it skips idle connections, drops unframed
        /// bytes when closing, then clears the session and reports LastError once a closing buffer
        /// is empty, or calls OnFlushAsync in ModeWrite.
        /// </summary>
        private async Task ProcessBufferAsync(bool a)
        {
            Exception ex = null;
            if (a && State == StateIdle) return;
            // A call that finds a pass already running wakes waiters and leaves the data to that
            // pass.
            await writeLock.WaitAsync(Host.CancelToken);
            if (IsReading)
            {
                writeLock.Release();
                ReleaseWaiters();
                return;
            }
            IsReading = true;
            writeLock.Release();
            try
            {
                var current = ActiveSocket;
                byte[] d;
                while (current == ActiveSocket)
                {
                    if (lastLineEnding != -1)
                    {
                        if (!HasUnreadData())
                            break;
                        if (lastLineEnding == 13 && RingBuffer[ReadPos] == 10)
                            ReadIndex = ReadPos = FindReadableIndex(ReadPos, 1, 0);
                        lastLineEnding = -1;
                    }
                    // above part is when last time the line ending was the last byte in the buffer so we needed to see that it was followed by something to be sure that we want to replace it

                    if (!SendEnabled) break;
                    // Framing order is a line in line mode, then a delimiter match, then
                    // ReadAvailable; each frame's length goes to SetLastReadCount, taken from
                    // Host.lastError when UserBuffer was filled.
                    if (HasUnreadData())
                    {
                        if (IsLineMode() && (d = ReadLine()) != null)
                        {
                            ReadIndex = ReadPos;
                            Host.SetLastReadCount(d == UserBuffer ? Host.lastError : d.Length);
                            await DispatchReceivedAsync(d, true);
                            continue;
                        }
                        if (delimiter.Length > 0)
                        {
                            bool va = false;
                            if ((d = ReadUntilMatch(delimiter, ref va)) != null)
                            {
                                ReadIndex = ReadPos;
                                Host.SetLastReadCount(d == UserBuffer ? Host.lastError : d.Length);
                                await DispatchReceivedAsync(d, va);
                                continue;
                            }
                        }
                        if ((d = ReadAvailable()) != null)
                        {
                            ReadIndex = ReadPos;
                            Host.SetLastReadCount(d == UserBuffer ? Host.lastError : d.Length);
                            await DispatchReceivedAsync(d, false);
                            continue;
                        }
                    }
                    // When closing, bytes that form no frame are dropped so the buffer counts as
                    // empty below.
                    if (a && State == ModeClosing)
                    {
                        ReadIndex = WriteIndex; ReadPos = WriteIndex;
                    }
                    break;
                }
            }
            catch (Exception e_)
            {
                ex = e_;
            }
            // IsReading is cleared and a pending reconnect runs before a caught exception is
            // rethrown with its original stack.
            IsReading = false;
            if (ReconnectEnabled && ReconnectPending && !HasUnreadData())
            {
                ReconnectPending = false;
                await ConnectCoreAsync(false, false);
            }
            if (ex != null)
                ExceptionDispatchInfo.Capture(ex).Throw();

            if (a && State == ModeClosing && !HasUnreadData())
            {
                await ClearSessionAsync();
                await NotifyErrorAsync(LastError);
                LastError = null;
            }
            if (a && State == ModeWrite)
            {
                await OnFlushAsync();
                ReleaseWaiters();
            }
        }

        public virtual void OnError(PdfException a)
        {
            Host.AbortIfConnected(a);
        }

        /// <summary>
        /// Base behavior closes the host; ReconnectAsync calls this when a socket is still present.
        /// </summary>
        public virtual Task OnConnectedAsync()
        {
            return Host.CloseAsync();
        }

        public virtual void OnWouldBlock()
        {
            Host.ClearRenegotiation();
        }

        public virtual async Task SendCommandAsync(int a, byte[] b)
        {
            await Host.ReceiveDataAsync(a, b);
        }

        /// <summary>
        /// Same contiguous append as WriteAsync, but drains through FlushQueueAsync, so nothing
        /// more runs while idle.
        /// </summary>
        public async Task<int> ReadAsyncBytes(byte[] a, int b, int c)
        {
            var d = Math.Min(c, GetFreeSpace());
            int e;
            Array.Copy(a, b, RingBuffer, WriteIndex, d);
            Host.TraceData(1, a, b, d);
            WriteIndex = WrapIndex(WriteIndex, d);
            await FlushQueueAsync();
            e = d;
            return e;
        }

        /// <summary>
        /// Records e after the blocking write so WriteBytesSync can pass it to SendCommandAsync.
        /// </summary>
        public async Task WriteAsyncBlock(byte[] a, int b, int c, int d, int e)
        {
            await WriteCoreAsync(a, b, c, d, true);
            LastTransferCount = e;
        }

        /// <summary>
        /// Blocks the calling thread until SendCommandAsync finishes; Task.Run keeps its
        /// continuations off the caller's synchronization context, and GetResult rethrows the
        /// original exception.
        /// </summary>
        public void WriteBytesSync(byte[] a)
        {
            var n = LastTransferCount;
            Task.Run(() => SendCommandAsync(n, a)).GetAwaiter().GetResult();
        }

        public void SetSink(PdfException a)
        {
        }

        public async Task FlushAsync()
        {
        }

        /// <summary>
        /// Saves the table and sets IsSessionPending so the next receive's PendingBuffer bytes are
        /// copied back into the ring; with a true on a reconnectable connection State becomes
        /// ModeClosing.
        /// </summary>
        public void SetAutoFlush(bool a)
        {
            IsSessionPending = true;
            IsSessionPendingInit = false;
            if (Session != null)
                sessionTable = Session.GetTable();
            Session = null;
            if (a && reconnectable) State = ModeClosing;
        }
        /// <summary>
        /// Only waits one host tick.
        /// </summary>
        public Task DisposeAsync()
        {
            return Host.WaitTickAsync();
        }
        public IStreamBuffer GetSession()
        { return Session; }
        public void SetReconnectable(bool a)
        { reconnectable = a; }
        public bool IsReconnectable()
        { return reconnectable; }
        public void SetAutoFlush2(bool a)
        { autoFlush = a; }
        public bool IsAutoFlush()
        { return autoFlush; }

        /// <summary>
        /// With autoFlush the session is completed and the loop waits, one host tick at a time,
        /// until Session is cleared elsewhere; otherwise it is dropped directly as in SetAutoFlush.
        /// The socket then gets BlockingMode back.
        /// </summary>
        public async Task DetachSessionAsync()
        {
            if (Session != null)
            {
                if (autoFlush) await Session.CompleteAsync();
                else
                {
                    sessionTable = Session.GetTable();
                    Session = null; IsSessionPending = true;
                    IsSessionPendingInit = false;
                }
            }
            while (Session != null)
                await Host.WaitTickAsync();
            if (ActiveSocket != null)
                ActiveSocket.Blocking = BlockingMode;
        }
        public bool IsWaiting()
        {
            return IsReady;
        }
        /// <summary>
        /// SetWaiting(false) makes the next AttachSessionAsync feed the session from RingBuffer
        /// first.
        /// </summary>
        public void SetWaiting(bool a)
        {
            IsReady = a;
        }

        /// <summary>
        /// Reads tickSignal once into a local so a concurrent reset to null between check and
        /// completion cannot cause a null dereference.
        /// </summary>
        private void CompleteTickSignal()
        {
            var h = tickSignal; if (h != null && !h.Task.IsCompleted)
                h.TrySetResult(0);
        }
    }

}
