/*
 * Buffers incoming socket bytes in a circular array and cuts them into packets for the host:
 * CR/LF-terminated lines, records ending in a byte delimiter, or chunks of a set size. Bytes enter
 * through BufferIncoming, ComputeHashSlice or OnDataRead, which move WriteEnd. ProcessReceived
 * then extracts packets lying between ReadStart and WriteEnd, hands each to DeliverData and moves
 * ReadStart past it. Outgoing writes pass through an optional IPdfStream filter before the virtual
 * WriteRaw. Subclasses must supply socket opening, raw writes, readability and state reset, since
 * the base versions throw; the other virtual callbacks forward events to the SecureTcpClient host.
 * After a remote close the connection enters ModeDrained, so bytes still buffered are delivered
 * before filter cleanup and the disconnect notice.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Threading;
using App.CertificateStorage;

namespace PdfSigning2
{
    internal abstract class BufferedSocketConnection : PdfConstants, IHashEngine
    {

        /// <summary>
        /// Error codes carried by the EngineException values thrown here: CodeAlreadyConnected and
        /// CodeAlreadyConnecting from Connect, CodeDroppedByRemote from ChangeConnection,
        /// CodeNotConnected from SendRange and CodeWouldBlock from SendInternal.
        /// </summary>
        public const int CodeSocketOpen = 100;
        public const int CodeAlreadyConnected = 104;
        public const int CodeConnectFailed  = 106;
        public const int CodeSocketClosing   = 101;
        public const int CodeSocketError  = 102;
        public const int CodeWouldBlock = 135;

        public const int CodeTimeout = 5001;
        public const int CodeAborted = 5002;

        private const int MillisPerSecond = 1000;
        public const int CodeAlreadyConnecting = 1105;
        public const int CodeNotConnected = 1117;
        public const int CodeRemoteReset = 1119;
        public const int CodeDroppedByRemote = 1120;

        public const int MaxRetryCount = 15;

        public const long RateWindowMs = 1000L * 60;      // reset speed calculation every minute

        /// <summary>
        /// ConnectionState is compared against both constant families. 0 (ModeDirect) is the closed
        /// case that makes a full ProcessReceived return at once. 1 (StateActive) is what
        /// IsConnected reports as connected. 2 (ModeDrained) marks a remote close while buffered
        /// bytes may still be waiting. connectMode uses StateIdle to mean that ChangeConnection
        /// waits for the connection and StateActive to mean it returns without waiting.
        /// </summary>
        protected const int StateIdle = 0;
        protected const int StateActive = 1;

        protected const int ModeDirect = 0;
        protected const int ModeAsync = 1;
        /// <summary>
        /// Entered from OnDataRead on a zero-byte read, or from SetHashEnabled on a remote close
        /// with autoReconnect set. A full ProcessReceived in this state discards unmatched
        /// leftovers and, once the buffer is empty, resets the filter and reports LastError.
        /// </summary>
        protected const int ModeDrained = 2;

        /// <summary>
        /// Every event callback, timeout, wait and data-segment record goes through this host.
        /// Release sets it to null.
        /// </summary>
        protected SecureTcpClient Host = null;

        /// <summary>
        /// Connect refuses to run while ActiveSocket is non-null, and SendRange refuses while it is
        /// null. ProcessReceived stops its loop as soon as ActiveSocket differs from the socket it
        /// started with.
        /// </summary>
        protected Socket ActiveSocket = null;
         protected Socket OwnerSocket = null;

        protected bool ReadyToWrite = false;

        /// <summary>
        /// Set by ProcessHashRange after each raw write, and passed as the type argument by
        /// UpdateHash.
        /// </summary>
        protected int OutgoingType = 0;

        /// <summary>
        /// 65537 bytes by default: one slot always stays empty, so 65536 bytes can be buffered at
        /// most (see GetFreeSpace).
        /// </summary>
        protected byte[] RingBuffer = null; // read buffer
        /// <summary>
        /// When non-null, every extracted packet is copied into this array instead of a new one,
        /// and its true length goes to Host.eventDataLength. The array must therefore hold at least
        /// the largest packet size.
        /// </summary>
        protected byte[] CallerBuffer = null;

        /// <summary>
        /// Unread bytes run from ReadStart up to, but not including, WriteEnd, and may wrap past
        /// the end of RingBuffer. ReadStart == WriteEnd means the buffer is empty. ReadCursor lies
        /// between the two and remembers how far ReadLine or MatchDelimiter have scanned, so a
        /// later call resumes there instead of rescanning.
        /// </summary>
        protected int ReadStart = 0; // start of this packet (and receive data)
        protected int ReadCursor = 0; // current char pointer
        protected int WriteEnd = 0; // end of buffer (bytes received)

        /// <summary>
        /// Starts at ModeDirect (0), so a full ProcessReceived does nothing until the state changes
        /// to active or drained.
        /// </summary>
        protected int ConnectionState = ModeDirect;

        /// <summary>
        /// Set by the first non-empty OnDataRead. AttachFilter uses it to decide whether the filter
        /// reads from RingBuffer or from FilterBuffer.
        /// </summary>
        protected bool DataReceived = false;
        protected bool IsClosing = false;

        protected Thread WorkerThread = null;

        protected EngineException LastError;

        /// <summary>
        /// ProcessReceived closes the connection once, after a pass that leaves the buffer empty,
        /// only while both flags are set. SetCloseWhenDrained clears CloseRequested.
        /// </summary>
        protected bool CloseWhenDrained = false;
        protected bool CloseRequested = false;

        protected bool KeepAlive = false;

        /// <summary>
        /// Chosen by ChangeConnection. It decides whether OnConnected and OnFailed wake waiters and
        /// whether OnFailed stores the error as Host.PendingException.
        /// </summary>
        private int connectMode = 0;    // StateIdle: wait until connected

        private bool allowReconnect = false;
        private bool secured = false;

        private bool eventDriven = false;

        private int maxReceiveSize = 0;  // maximum packet length, 0 for none

        /// <summary>
        /// Bytes counted in the current rate window. GetCurrentRate divides it by the elapsed
        /// seconds and clears it each time the window expires.
        /// </summary>
        protected long ByteWindow = 0L;
        protected long TotalBytesRead = 0L; // current speed counters
        /// <summary>
        /// Zero or less turns rate limiting off: GetCurrentRate then returns -1 and WaitForRate
        /// returns at once.
        /// </summary>
        private long readRateLimit = 0L;   // local speed limit 
        private long rateMeasureStart = 0L;   // last timer (for speed calculation)
        protected long RateWindowStart = 0L; // last speed reset;

        /// <summary>
        /// Guards ProcessReceived against re-entry, for example when a data handler calls back into
        /// this object. A second call made while it is set only wakes waiters on SyncRoot and
        /// returns.
        /// </summary>
        private bool inProcess = false;
        private bool autoReconnect = false;
        private bool detachOnError = false;

        /// <summary>
        /// AttachFilter sets this only when no data has been received yet. The next OnDataRead then
        /// hands the filter bytes taken from RingBuffer at ReadStart, once, instead of from
        /// FilterBuffer.
        /// </summary>
        protected bool UseDirectBuffer = false;  // should we care for buffered leftovers
        /// <summary>
        /// Set when the filter is dropped by DetachFilter or SetHashEnabled. The next non-empty
        /// OnDataRead then copies its bytes from FilterBuffer back into the ring and clears all
        /// filter state.
        /// </summary>
        protected bool ReplayPending = false; // buffered data cleanup flag

        protected IPdfStream Filter = null; // buffered layer
        protected byte[] FilterBuffer = null; // buffered proc buffer

        /// <summary>
        /// Snapshot of the filter's attributes, taken whenever the filter is removed, so
        /// GetFilterState can still report it after Filter becomes null.
        /// </summary>
        private Hashtable filterState = null;

        /// <summary>
        /// Used as the blocking flag for SendRange, and restored on the socket by DetachFilter
        /// after AttachFilter forced blocking mode.
        /// </summary>
        protected bool BlockingMode = true;  // blocking reads
        /// <summary>
        /// While false, ProcessReceived stops before extracting packets, so incoming bytes stay
        /// buffered until SetEnabled(true) processes them.
        /// </summary>
        protected bool EnabledFlag = true;  // deliver data

        protected bool ReceiveEnabled = true;

        /// <summary>
        /// Upper bound for a delimiter-mode packet and exact size of a block-mode packet, unless a
        /// smaller positive maxReceiveSize applies.
        /// </summary>
        private int readChunkSize = 2048;
        /// <summary>
        /// Holds CR (0x0D) or LF (0x0A) after ReadLine ends a line, so the next ProcessReceived
        /// pass can skip an LF that directly follows a CR. -1 means nothing is pending.
        /// </summary>
        private int lastLineTerminator = -1;
        /// <summary>
        /// An empty delimiter skips MatchDelimiter and lets ReadBlock deliver whatever is buffered,
        /// even less than a full chunk.
        /// </summary>
        private byte[] delimiter = PdfConstants.EmptyBytes;

        /// <summary>
        /// The ring starts empty, with all three indices at 0. ActiveSocket stays null until it is
        /// set, so Connect is allowed right away.
        /// </summary>
        public BufferedSocketConnection(SecureTcpClient host, Socket ownerSocket, object owner)
            : base(owner)
        {
            Host = host;
            OwnerSocket = ownerSocket;
            RingBuffer = new byte[65537];
        }

        /// <summary>
        /// Drops the references to the host and the owner socket before the base release. After
        /// this, of the callbacks only NotifyError checks Host for null.
        /// </summary>
        public override void Release(bool disposing)
        {
            Host = null;
            OwnerSocket = null;
            base.Release(disposing);
        }

        /// <summary>
        /// Disconnects first, which resets the filter and notifies the host if a socket is active,
        /// then forgets the active socket. Passing something other than a Socket makes the cast
        /// throw InvalidCastException, while null is accepted.
        /// </summary>
        public void SetOwnerSocket(Object socket)
        {
            ChangeConnection(false, false);
            ActiveSocket = null;
            OwnerSocket = (Socket)socket;
        }

        public void SetActiveSocket(Object socket)
        {
            ActiveSocket = (Socket)socket;
        }

        public object GetActiveSocket()
        {
            return ActiveSocket;
        }

        public bool HasNoSocket()
        {
            return (ActiveSocket == null);
        }

        public bool IsEnabled()
        {
            lock (SyncRoot) {  return EnabledFlag;  }
        }

        /// <summary>
        /// This setter and the framing setters below change their value under SyncRoot and then run
        /// a full ProcessReceived while enabled, so bytes already buffered are cut again under the
        /// new rule right away.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            lock (SyncRoot)
            {
                EnabledFlag = enabled;
                if (enabled) ProcessNow();
            }
        }

        public bool GetAllowReconnect()
        {
             return allowReconnect;  // no lock needed for boolean
        }

        public void SetAllowReconnect(bool value)
        {
             allowReconnect = value;
        }

        public bool IsSecuredFlag()
        {
             return secured;
        }

        public void SetSecured(bool value)
        {
             secured = value;
        }

        public bool IsEventDriven()
        {
             return eventDriven;
        }

        public void SetEventDriven(bool value)
        {
            lock (SyncRoot)
            {
               eventDriven = value;
                if (EnabledFlag) ProcessNow();
            }
        }

        public byte[] GetDelimiter()
        {
            lock (SyncRoot) {  return delimiter;  }
        }
        
        public void SetDelimiter(byte[] value)
        {
            lock (SyncRoot)
            {
               delimiter = value;
                if (EnabledFlag) ProcessNow();
            }
        }

        public int GetReadChunkSize()
        {
            lock (SyncRoot) {  return readChunkSize;  }
        }

        /// <summary>
        /// A chunk must fit beside the one slot that always stays empty, so for example a chunk
        /// size of 70000 replaces the ring with a 70001-byte array.
        /// </summary>
        public void SetReadChunkSize(int size)
        {
            lock (SyncRoot)
            {
                    if ( size >= RingBuffer.Length)
                        RingBuffer = new byte[size+1];

                    readChunkSize = size;
                if (EnabledFlag) ProcessNow();
            }
        }

        public int GetMaxReceiveSize()
        {
            lock (SyncRoot) {  return maxReceiveSize;  }
        }

        /// <summary>
        /// Zero means no extra cap. A positive value lowers the effective chunk size used by
        /// MatchDelimiter and ReadBlock, for example min(512, 2048) = 512.
        /// </summary>
        public void SetMaxReceiveSize(int size)
        {
            lock (SyncRoot)
            {
                maxReceiveSize = size;
                if (EnabledFlag) ProcessNow();
            }
        }

        public bool IsCloseWhenDrained()
        {
            return CloseWhenDrained;
        }

        /// <summary>
        /// Clearing CloseRequested here means a close request made before this call cannot fire
        /// under the new setting.
        /// </summary>
        public void SetCloseWhenDrained(bool value)
        {
             CloseRequested = false;
             CloseWhenDrained = value;
        }

        public bool IsKeepAlive()
        {
            return KeepAlive;
        }

        public void SetKeepAlive(bool value)
        {
             KeepAlive = value;
        }

        public int GetOutgoingType()
        {
            return OutgoingType;
        }

        public long GetReadRateLimit()  // bps speed limit
        {
            return readRateLimit;
        }

        public void SetReadRateLimit(long limit)
        {
            readRateLimit = limit;
        }

        public bool IsReceiveEnabled()
        {
            return ReceiveEnabled;
        }

        public void SetReceiveEnabled(bool value)
        {
            ReceiveEnabled = value;
        }

        /// <summary>
        /// Prefers the live filter's attributes and caches them. Without a filter it returns the
        /// last snapshot, which may be null.
        /// </summary>
        public Hashtable GetFilterState()
        {
            if (Filter != null) filterState = Filter.GetAttributes();
            return filterState;
        }

        /// <summary>
        /// Unlike the individual setters, this takes no lock and does not reprocess buffered data.
        /// </summary>
        public void Configure(byte[] terminator, int chunkSize, bool enabled)
        {
            delimiter = terminator;

            readChunkSize = chunkSize;
            EnabledFlag = enabled;
        }

        /// <summary>
        /// Accepts only what fits in the contiguous free space, so the caller must offer the rest
        /// again. Example: with 537 bytes free before the array end, offering 1000 copies 537,
        /// moves WriteEnd from 65000 to 0 and returns 537. It then runs a partial ProcessReceived.
        /// </summary>
        public int BufferIncoming(byte[] data, int offset, int count)
        {
            int accepted = Math.Min(count, GetFreeSpace()); // only allow reads up to the buffer size.
            Array.Copy(data, offset, RingBuffer, WriteEnd, accepted);
            Host.RecordDataSegment(1, data, offset, accepted);

            WriteEnd = WrapIndex(WriteEnd, accepted);

            DrainReceive();
            return accepted;
        }

        /// <summary>
        /// A partial pass: it runs even in the ModeDirect state, extracts complete packets, and
        /// stops when none is left without the drained-state cleanup or OnReadable.
        /// </summary>
        public void DrainReceive()
        {
            ProcessReceived(false);
        }

        /// <summary>
        /// A full pass: nothing happens in ModeDirect. In ModeDrained it also discards leftovers
        /// and finishes the close, and in the active state it ends by calling OnReadable.
        /// </summary>
        public void ProcessNow()
        {
            ProcessReceived(true);
        }

        /// <summary>
        /// The existing socket is checked and the connection changed under the same lock. Without
        /// it, two callers could both see a null ActiveSocket and open twice. A non-zero
        /// Host.TimeoutCount makes the call wait until connected.
        /// </summary>
        public void Connect(bool connect)
        {
            lock (SyncRoot)
            {
                if (connect && ActiveSocket != null)
                {
                    if (ActiveSocket.Connected)
                        throw new EngineException(CodeAlreadyConnected, "Already connected. If you want to reconnect, close the current connection first.");
                    else
                        throw new EngineException(CodeAlreadyConnecting, "Already connecting. If you want to reconnect, close the current connection first.");
                }
                ChangeConnection(connect, (Host.TimeoutCount != 0));
            }
        }

        /// <summary>
        /// Connecting calls the subclass's OpenSocket. In wait mode it then polls until
        /// ConnectionState becomes StateActive. Disconnecting with no active socket does nothing.
        /// </summary>
        public void ChangeConnection(bool connect, bool waitForConnection)
        {
            if (connect) // connecting...
            {
                // Writes stay refused until something sets ReadyToWrite again, because
                // non-blocking sends check it.
                connectMode = (waitForConnection) ? StateIdle : StateActive;
                ReadyToWrite = false;

                try
                {
                    OpenSocket();

                    if (connectMode == StateIdle)
                    {
                        // Each turn yields through Host.WaitForTimeout. A socket that becomes null
                        // while waiting counts as dropped by the remote side and ends the wait
                        // with CodeDroppedByRemote.
                        while (!IsConnected()) // loop until we are really connected
                        {
                            if (ActiveSocket == null)
                                throw new EngineException(CodeDroppedByRemote, "Connection dropped by remote host.");

                            Host.WaitForTimeout();  // yield CPU
                        }
                    }
                }
                catch (EngineException e)
                {
                    // Computed before ResetFilter runs, from the state at the moment of failure.
                    // The pending error is reported only if the remote side had closed and unread
                    // bytes remained.
                    bool replay = (ConnectionState == ModeDrained && HasBufferedData()); // yes if connection prematurely closed and some unread buffered data

                    ResetFilter();// cleanup upon error

                    if (replay) NotifyError(LastError); // signal error upon reading the last buffered data

                    throw e;
                }
            }
            else // disconnecting...
            {
                // Resetting the filter before notifying lets the host see a connection with its
                // filter already removed and its state reset.
                if (ActiveSocket == null)
                    return;
                ResetFilter();
                NotifyError(LastError);
            }
        }

        public void SendAll(byte[] data)
        {
            SendRange(data, 0, data.Length);
        }

        /// <summary>
        /// Only the connection check holds the lock. The send itself runs outside it, in async
        /// mode, blocking only if BlockingMode is set.
        /// </summary>
        public void SendRange(byte[] data, int offset, int count)
        {
            lock (SyncRoot)
            {
                if ( ActiveSocket == null)
                    throw new EngineException(CodeNotConnected, "Action impossible while not connected.");
            }
            SendInternal(data, offset, count, ModeAsync, BlockingMode);
        }

        // write with processing delay
        public void SendWithMode(byte[] data, int offset, int count, int mode)
        {
            SendInternal(data, offset, count, mode, true);
        }

        /// <summary>
        /// ReadyToWrite acts as a one-shot permit: a non-blocking send is allowed only once after
        /// it is set, and every send clears it. A refused send first tells the host to clear its
        /// ready-to-send state, then throws CodeWouldBlock.
        /// </summary>
        public void SendInternal(byte[] data, int offset, int count, int mode, bool blocking)
        {
            lock (SyncRoot)
            {
                if (!ReadyToWrite && !blocking)
                {
                    OnWouldBlock();
                    throw new EngineException(CodeWouldBlock, "Operation would block.");
                }
                ReadyToWrite = false; // reset OnReadyToSend one-time event
            }

            // Direction 0 marks outgoing bytes here, while incoming bytes are recorded with 1. The
            // record is made before any filtering, so it logs the caller's plain bytes.
            Host.RecordDataSegment(0, data, offset, count);

            // With a filter present the bytes go only to the filter, and WriteRaw is skipped.
            if (Filter != null)
            {
                Filter.WriteBytesAt(data, offset, count, mode);
                return;
            }

            WriteRaw(data, offset, count, mode, blocking);
        }

        // ----------------
        // Circular buffer:

        protected void CopyFromRing(byte[] target, int count) // get count bytes from the ring buffer
        {
            // When WriteEnd lies after ReadStart the unread bytes cannot wrap, so a single copy is
            // enough.
            if (WriteEnd > ReadStart)
            {
                Array.Copy(RingBuffer, ReadStart, target, 0, count);
                return;
            }

            if (ReadStart + count <= RingBuffer.Length)
            {
                Array.Copy(RingBuffer, ReadStart, target, 0, count);
                return;
            }
                
            // Example with a 65537-byte ring: ReadStart 65530 and count 10 copy 7 bytes from the
            // tail, then rest = 10 - 7 = 3 bytes from index 0.
            Array.Copy(RingBuffer, ReadStart, target, 0, RingBuffer.Length - ReadStart);

            int rest = count - (RingBuffer.Length - ReadStart);
            Array.Copy(RingBuffer, 0, target, RingBuffer.Length - ReadStart, rest);
        }

        /// <summary>
        /// Scans from ReadCursor for the terminator. It returns the bytes before it with matched
        /// set to true and ReadCursor moved past the terminator, so the terminator is consumed but
        /// not delivered. Example: "AB\r\n" with terminator "\r\n" and ReadStart 0 fails at 0 and
        /// 1, matches at 2, and gives scan = 4, length 4 - 2 = 2, packet "AB". It returns null when
        /// no match is possible yet, leaving ReadCursor at the last position tried.
        /// </summary>
        protected byte[] MatchDelimiter(byte[] terminator, ref bool matched)  // returns the next terminated packet located in the ring buffer or null if none found
        {
            int position = ReadCursor;   // temporary pointer
            int advance = 0; // advance distance
            int length = terminator.Length;

            byte[] found = null; // found buffer

            // The limit lets a packet without a terminator be cut off at the chunk size, capped by
            // maxReceiveSize. That packet is returned with matched still false.
            int limit = GetReadChunkSize();

            if (GetMaxReceiveSize() > 0)  // maximum packet length?
                 limit = Math.Min(GetMaxReceiveSize(), limit); // [1..2] don't wait for remaining terminator chars after we reach the threshold, return
                                         //          the packet right away

            while ((position = FindOffset(ReadCursor, advance, length)) != -1)
            {
                ReadCursor = position;
                // ReadCursor moves one byte at a time, so it reaches exactly ReadStart + limit.
                // FindOffset admits that position only while a terminator's length of bytes
                // follows it. If fewer are buffered, ReadBlock in ProcessReceived delivers the
                // full chunk instead.
                if (limit > 0 && WrapIndex(ReadCursor, -ReadStart) == limit) // return [1] if the accumulated packet length reached the threshold
                {
                    // The cut packet ends at the limit, and ReadCursor stays there, so
                    // ProcessReceived moves ReadStart to exactly that point.
                    if (CallerBuffer != null) {
                        found = CallerBuffer;
                        Host.eventDataLength = limit; // SetLength() preserves the underlying array if it has enough reserve 
                    } else
                        found = new byte[limit];

                    CopyFromRing(found, limit);
                    break;
                }

                int scan = ReadCursor;  // if we don't have the [1] case, we look for a terminator match
                int matchedCount = 0;
                // The comparison wraps through WrapIndex, so a terminator split across the end of
                // the ring is still found. FindOffset has already ensured that enough bytes exist
                // to compare.
                while ( matchedCount < length && RingBuffer[scan] == terminator[matchedCount]) {
                    scan = WrapIndex(scan, 1);
                    matchedCount++;
                } // search

                if (matchedCount == length)
                {
                    // Distance from ReadStart to just past the terminator, minus the terminator's
                    // length.
                    int packetLength = WrapIndex(scan, -ReadStart) - length; // received packet length (minus the terminator itself)
                       if ( CallerBuffer != null) {
                            found = CallerBuffer;
                            Host.eventDataLength = packetLength;
                       } else
                            found = new byte[packetLength];

                    CopyFromRing(found, packetLength);
                    ReadCursor = scan;
                    matched = true;
                    break;
                }

                advance = 1; // advance the search start one char the next time

            }

            return found;
        }
        
        /// <summary>
        /// Returns start + advance, wrapped, when at least needed unread bytes lie from there to
        /// WriteEnd, and -1 otherwise. With needed = 0 it always returns the advanced position.
        /// </summary>
        protected int FindOffset(int start, int advance, int needed)
        {
            int position = WrapIndex(start, advance);
            return (WrapIndex(WriteEnd, -position) >= needed) ? position : -1;
        }
        
        /// <summary>
        /// Wraps only once, so it is correct only for |delta| smaller than the ring length. That
        /// holds for every index difference used here. Example with 65537: WrapIndex(5, -65530) =
        /// -65525 + 65537 = 12 bytes between ReadStart 65530 and WriteEnd 5.
        /// </summary>
        protected int WrapIndex(int index, int delta)
        {
            int result = index + delta;
            
            if (result < 0)
                result += RingBuffer.Length;
            else if (result >= RingBuffer.Length)
                result -= RingBuffer.Length;
            
            return result;
        }
        
        /// <summary>
        /// Delivers bytes up to the first CR or LF, without the terminator. For "OK\r\n" it finds
        /// CR at 2, moves ReadCursor to 3 and returns length 3 - 0 - 1 = 2. The LF is skipped on
        /// the next pass through lastLineTerminator. A bare terminator yields an empty line.
        /// </summary>
        protected byte[] ReadLine()
        {
            int position = ReadCursor;   // temporary pointer

            int advance = 0; // advance distance

            byte[] found = null; // found buffer

            while ((position = FindOffset(ReadCursor, advance, 1)) != -1)
            {
                ReadCursor = position;

                int current = RingBuffer[ReadCursor];

                if (current == 0x0A  ||  current == 0x0D) // LF | CR
                {
                    ReadCursor = WrapIndex(ReadCursor, +1); // [not including the terminator]
                    int lineLength = WrapIndex(ReadCursor, -ReadStart) - 1;
                        if ( CallerBuffer!= null ) {
                            found = CallerBuffer;
                            Host.eventDataLength = lineLength; // SetLength() preserves the underlying array if it has enough reserve 
                        } else
                            found = new byte[lineLength];

                    CopyFromRing(found, lineLength);

                    // Remembered so that CRLF counts as a single line end, while a lone CR or LF
                    // still ends a line.
                    lastLineTerminator = current;
                    break;
                }

                advance = 1; // advance the search start one char the next time
            }

            return found;
        }

        /// <summary>
        /// A full chunk is returned whenever one is buffered. Without a delimiter, any smaller
        /// remainder is returned too. With a delimiter, a short remainder waits for more data and
        /// null is returned.
        /// </summary>
        protected byte[] ReadBlock()
        {
            byte[] block;

            int size = GetReadChunkSize();

            if (GetMaxReceiveSize() > 0)  // maximum packet length?
                size = Math.Min(GetMaxReceiveSize(), size); // adjust to the new threshold

                // Example: chunk size 2048 and 5000 bytes buffered give a 2048-byte block.
                // ReadCursor moves to ReadStart + 2048, and the loop in ProcessReceived then takes
                // the next block.
                if (WrapIndex(WriteEnd, -ReadStart) >= size) // at least a full chunk
                {
                    if ( CallerBuffer != null) {
                        block = CallerBuffer;
                        Host.eventDataLength = size; // SetLength() preserves the underlying array if it has enough reserve 
                     } else
                        block = new byte[size];

                    CopyFromRing(block, size);
                    ReadCursor = WrapIndex(ReadStart, size);
                    return block;
                }

                else if (delimiter.Length == 0)
                {
                    // ProcessReceived calls this only when bytes are buffered, so the remainder
                    // here is at least one byte.
                    int available = (WrapIndex(WriteEnd, -ReadStart)); // arbitrary length packet - send whatever we have got
                       if ( CallerBuffer != null) {
                            block = CallerBuffer;
                            Host.eventDataLength = available; // SetLength() preserves the underlying array if it has enough reserve 
                       } else
                            block = new byte[available];

                   CopyFromRing(block, available);
                   // The whole buffer is consumed, so ProcessReceived sets ReadStart to WriteEnd
                   // and the ring is empty again.
                   ReadCursor = WriteEnd;
                   return block;
                }

                return null;
            }
        
        /// <summary>
        /// Counts only the space that is contiguous from WriteEnd, so the writers never need to
        /// split a copy. Example: ReadStart 100 and WriteEnd 65000 give 537. Once WriteEnd wraps to
        /// 0, the next call gives 100 - 0 - 1 = 99.
        /// </summary>
        protected int GetFreeSpace() // returns the maximum length that we can write non-destructively
        {
            int free;
            if (WriteEnd >= ReadStart)
            {
                free = RingBuffer.Length - WriteEnd;
                if (ReadStart == 0)
                    free--; // keeps a full buffer distinguishable from an empty one
            }
            else
            {
                // The -1 stops WriteEnd from catching up with ReadStart, which would make a full
                // ring look empty.
                free = ReadStart - WriteEnd - 1;
            }
            return free;
        }

        protected bool HasBufferedData()
        {
            return (ReadStart != WriteEnd);
        }
        
        /// <summary>
        /// Connected means ConnectionState equals StateActive (1), which the wait loop in
        /// ChangeConnection polls.
        /// </summary>
        protected bool IsConnected()
        {
            lock (SyncRoot) {  return (ConnectionState == StateActive); }
        }

        /// <summary>
        /// The filter is flushed only while the connection is neither closed nor drained. Its
        /// attributes are saved for GetFilterState before it is dropped. ResetState runs under the
        /// lock whether or not a filter was present.
        /// </summary>
        protected void ResetFilter()
        {
            lock (SyncRoot)
            {
                if (Filter != null) // BufferedLayer shut down
                {
                    if (ConnectionState != ModeDirect && ConnectionState != ModeDrained) Filter.FlushStream();

                    filterState = Filter.GetAttributes();
                    Filter = null;

                    FilterBuffer = null;
                    ReplayPending = UseDirectBuffer = false;
                }
                ResetState();
            }
        }

        /// <summary>
        /// In wait mode it wakes threads waiting on SyncRoot. It then reports the connect with a
        /// null error. If a socket is still present afterwards, it calls OnDisconnected, which by
        /// default forwards to Host.OnWritable.
        /// </summary>
        protected void OnConnected()
        {
            if (connectMode == StateIdle)
                SystemUtilities.NotifyAllWaiters(SyncRoot); // pulse

            Host.RefreshTimeout(0);
            ReportError(null); // error

            if (ActiveSocket != null) // still connected? (not in case of a connection failure)
                OnDisconnected();
        }

        /// <summary>
        /// Only the first error is kept in Host.PendingException while a caller waits to connect.
        /// Waiters are always woken afterwards so the failure can reach them.
        /// </summary>
        protected void OnFailed(EngineException error)
        {
            if (connectMode == StateIdle && Host.PendingException == null) Host.PendingException = error;

            ReportError(error); // error
            
            SystemUtilities.NotifyAllWaiters(SyncRoot); // pulse
        }

        /// <summary>
        /// Blocks by polling Host.WaitForTimeout while the measured rate is above readRateLimit. A
        /// negative rate means no limit and returns at once.
        /// </summary>
        protected void WaitForRate()
        {
            long rate = GetCurrentRate();
            if (rate < 0L) return; // negative value means no speed limit

            while (rate > readRateLimit)
            {
                Host.WaitForTimeout(); // yield CPU
                rate = GetCurrentRate();
            }
        }
        
        /// <summary>
        /// A positive count means new bytes: they have been read either into the ring at WriteEnd,
        /// or into FilterBuffer while a filter is attached or just dropped. Zero or less signals a
        /// remote close. Any exception is swallowed, so a network event handler never sees one.
        /// </summary>
        protected void OnDataRead(int count)
        {
            try
            {
                if (count > 0)
                {
                    TotalBytesRead += count; // accumulate some counters

                    if (Filter != null) // BufferedLayer in place
                    {
                        // The first read after an early AttachFilter hands the filter bytes
                        // already in the ring at ReadStart. Later reads use FilterBuffer.
                        if (UseDirectBuffer)
                        {
                            Filter.WriteBytes(RingBuffer, ReadStart, count);
                            UseDirectBuffer = false;
                        }
                        else
                        {
                            Filter.WriteBytes(FilterBuffer, 0, count); // feedback
                        }
                        // Filtered bytes never move WriteEnd here. They reach the ring only
                        // through the filter's own callbacks, such as ComputeHashSlice.
                        count = 0;
                    }

                    // The filter has just been removed, so its buffered leftovers move into the
                    // ring as ordinary incoming data.
                    if (ReplayPending) // BufferedLayer has just been closed (during Close())
                    {
                        if (FilterBuffer != null) // still has content
                        {
                            // Bytes left in FilterBuffer after the filter closes are copied back
                            // into the ring in runs that fit the free space, so the copy neither
                            // crosses the end of RingBuffer nor overwrites unread bytes.
                            int done = 0;
                            while (done < count)
                            {
                                int run = Math.Min(count - done, GetFreeSpace());
                                // A full ring is first drained through a full ProcessReceived. If
                                // that frees no space, the copy stops and the remaining leftover
                                // bytes are not copied.
                                if (run <= 0)
                                {
                                    ProcessNow();
                                    run = Math.Min(count - done, GetFreeSpace());
                                    if (run <= 0) break;
                                }
                                Array.Copy(FilterBuffer, done, RingBuffer, WriteEnd, run);
                                Host.RecordDataSegment(1, RingBuffer, WriteEnd, run);
                                WriteEnd = WrapIndex(WriteEnd, run);
                                done += run;
                            }
                        }
                        count = 0;
                        ReplayPending = false;
                        filterState = null;
                        Filter = null;
                        FilterBuffer = null;
                    }

                    // Raw reads are logged here. Filtered or replayed bytes have already set count
                    // to 0, so WriteEnd does not move for them.
                    if (Filter == null)
                        Host.RecordDataSegment(1, RingBuffer, WriteEnd, count);

                    WriteEnd = WrapIndex(WriteEnd, count); // adjust indexes
                    DataReceived = true;

                }
                else if (ConnectionState != ModeDirect) // 0 bytes read, for either stateful connection or a UDP packet: disconnect
                {
                    // This branch is skipped when the state is ModeDirect (0), so a connection
                    // that is already closed is not marked drained.
                    ConnectionState = ModeDrained; // remote disconnect pending (we'll fall again into the buffered data clean-up mode)
                }

                // Runs in every case, so new bytes are framed and delivered at once, and a
                // drained, empty buffer finishes the close.
                ProcessNow();
            } catch { }
        }

        // ----
        // Methods executed upon network events (will not throw an exception):
        private void ProcessReceived(bool fullProcess)
        {
            // This check happens before the re-entry guard, so a full pass on a closed connection
            // has no effect.
            if (fullProcess && ConnectionState == ModeDirect) // closed case
                return;

            // note: the data event handler can call some event functions, Write() included
            //       we check if this method is being used recursively, and defer incoming calls
            //       to the core loop in case.

            if (inProcess || (Host.CurrentThread != null && Thread.CurrentThread != Host.CurrentThread))
            {
                // Waking waiters lets the running pass, or the host's own thread, pick up the new
                // bytes, instead of extracting here.
                SystemUtilities.NotifyAllWaiters(SyncRoot);
                return;
            }
            inProcess = true; // run mutually exclusive

            try
            {
                Socket socket = ActiveSocket; // inside read/inside write
                // The loop ends as soon as the socket is replaced or cleared, for example by a
                // DeliverData handler that disconnects.
                while (socket == ActiveSocket)
                {
                    // A pending CR waits until at least one more byte arrives, so the following LF
                    // can be checked.
                    if (lastLineTerminator != -1)
                    {
                        if (!HasBufferedData())
                            break;

                        // FindOffset with needed = 0 just moves one byte forward, consuming the LF
                        // of a CRLF pair.
                        if (lastLineTerminator == 0x0D && RingBuffer[ReadCursor] == 0x0A) // CRLF
                            ReadStart = ReadCursor = FindOffset(ReadCursor, 1, 0); // advance over the buffered LF

                        lastLineTerminator = -1;
                    }

                    if (!EnabledFlag)
                        break;

                    byte[] packet;
                    // Extraction order: a line in event-driven mode first, then a delimiter
                    // packet, then a chunk. The first success is delivered and the loop starts
                    // over from the new ReadStart.
                    if (HasBufferedData()) // have data in a packet
                    {
                        if (IsEventDriven()) // line mode
                        {
                            if ((packet = ReadLine()) != null)
                            {
                                ReadStart = ReadCursor;
                                // When CallerBuffer was reused, its array length is not the packet
                                // length, so the length stored in Host.eventDataLength is reported
                                // instead.
                                Host.RefreshTimeout(packet == CallerBuffer ? Host.eventDataLength : packet.Length);
                                DeliverData(packet, true);
                                continue;
                            }
                        }

                        if (delimiter.Length != 0) // terminator specified
                        {
                            bool matched = false;
                            if ((packet = MatchDelimiter(delimiter, ref matched)) != null)
                            {
                                ReadStart = ReadCursor;
                                Host.RefreshTimeout(packet == CallerBuffer ? Host.eventDataLength : packet.Length);
                                DeliverData(packet, matched);
                                continue;
                            }
                        }

                        if ((packet = ReadBlock()) != null)
                        {
                            ReadStart = ReadCursor;
                            Host.RefreshTimeout(packet == CallerBuffer ? Host.eventDataLength : packet.Length);
                            DeliverData(packet, false);
                            continue;
                        }
                    }

                    // A partial pass stops once no complete packet remains. Only a full pass in
                    // ModeDrained goes on to discard the remainder.
                    if (!fullProcess) break; // Read mode

                    if (ConnectionState != ModeDrained) break;

                    // else: FlushRecv mode...
                    ReadStart = ReadCursor = WriteEnd; // skip whatever remains in the buffer, return it anyway
                    // The unmatched remainder is dropped, leaving the buffer empty so the drained
                    // cleanup below can run.
                    break;
                    
                } // while

            } finally
            {
                inProcess = false;
                // CloseRequested is cleared before ChangeConnection, so the close runs only once
                // even if it leads back into this method.
                if (CloseWhenDrained && CloseRequested && !HasBufferedData()) // Real close when remote closed early
                {
                    CloseRequested = false; // do once
                    ChangeConnection(false, false);
                }
            }

            // The close finishes only when a full pass leaves nothing buffered. LastError is
            // reported once and then cleared.
            if (fullProcess && ConnectionState == ModeDrained && !HasBufferedData())  // buffered data read complete
            {
                ResetFilter();
                NotifyError(LastError);
                LastError = null;
            }
            
            // In the active state the subclass is asked to read further, which can lead back here
            // through OnDataRead.
            if (fullProcess && ConnectionState == StateActive)
                OnReadable(); // read next bytes if any
        }
        
        /// <summary>
        /// Returns bytes per second over the current measurement, -1 when no limit is set, and 0
        /// when no time has passed. The one-minute window is reset before the limit is checked, so
        /// it rolls over even without a limit.
        /// </summary>
        private long GetCurrentRate()
        {
            long now;

            lock (SyncRoot)
            {
                now = ArrayUtil.GetTickCount();

                if ((now - RateWindowStart) > RateWindowMs) // we met the one-minute time mark, reset all value
                {
                    rateMeasureStart = now;
                    RateWindowStart = now;
                    
                    ByteWindow = 0L;
               }
                
                if (readRateLimit <= 0L)
                {
                    return -1L; // indicates no speed limit
                }

                if ((now - rateMeasureStart) <= 0L)
                {
                    return 0L; // too soon to set the limit
                }

                if (ByteWindow < 0L )
                {
                    ByteWindow = 0L;
                }

                // Example: 30000 bytes over 2000 ms give 30000 / 2.0 = 15000 bytes per second.
                return (long)(ByteWindow/((now - rateMeasureStart)/1000.0));
            }
        }

        // --------------------------
        // Connection virtual interface:
        protected virtual bool CheckReadiness()
        {
            // The base versions of this method and the next four throw NotSupportedException, so a
            // subclass must override each one it uses. ChangeConnection relies on OpenSocket and
            // ResetFilter on ResetState.
            throw new System.NotSupportedException();
        }

        protected virtual void OpenSocket()
        {
            throw new System.NotSupportedException();
        }

        protected virtual void ResetState()
        {
            throw new System.NotSupportedException();
        }

        public virtual void OnReadable()
        {
            throw new System.NotSupportedException();
        }

        public virtual void WriteRaw(byte[] data, int offset, int count, int mode, bool blocking)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// A null error means a successful connect, as OnConnected passes it. OnFailed passes the
        /// failure.
        /// </summary>
        public virtual void ReportError(EngineException error)
        {
            Host.OnConnected(error);
        }

        public virtual void NotifyError(EngineException error)
        {
            if (Host != null) Host.OnDisconnected(error);
        }

        public virtual void DeliverData(byte[] data, bool complete)
        {
            Host.OnDataArrived(data, complete);
        }

        public virtual void ReportHostError(EngineException error)
        {
            Host.OnWriteError(error);
        }

        /// <summary>
        /// Named as a disconnect hook, but the base version reports the connection as writable to
        /// the host.
        /// </summary>
        public virtual void OnDisconnected()
        {
            Host.OnWritable();
        }
        
        public virtual void OnWouldBlock()
        {
            Host.ClearReadyToSend();
        }

        public virtual void SendControl(int type, byte[] data)
        {
            Host.OnBytesTransferred(type, data);
        }

        //==========

        public int ComputeHashSlice(byte[] data, int offset, int count)
        {
            // Same as BufferIncoming except that it runs a full ProcessReceived. The filter can
            // feed decoded bytes back through here, which only accepts what fits and returns the
            // count taken.
            int accepted = Math.Min(count, GetFreeSpace()); // only allow reads up to the buffer size.
            Array.Copy(data, offset, RingBuffer, WriteEnd, accepted);
            Host.RecordDataSegment(1, data, offset, accepted);

            WriteEnd = WrapIndex(WriteEnd, accepted);

            ProcessNow();

            return accepted;
        }

        /// <summary>
        /// The write is always blocking. The type is stored after the write, so a later UpdateHash
        /// call sends with it.
        /// </summary>
        public void ProcessHashRange(byte[] data, int offset, int count, int mode, int outgoingType)
        {
            WriteRaw(data, offset, count, mode, true);
            OutgoingType = outgoingType;
        }

        /// <summary>
        /// Forwards data to the host as a transfer of the type last stored by ProcessHashRange.
        /// OutgoingType is 0 until then.
        /// </summary>
        public void UpdateHash(byte[] data)
        {
            SendControl(OutgoingType, data);
        }

        public void SetHashAlgorithm(EngineException value)
        {
        }

        public void FinalizeHash()
        {
        }

        /// <summary>
        /// Drops the filter and marks its leftover bytes for replay through the next OnDataRead,
        /// saving its attributes first. It then wakes threads waiting on SyncRoot.
        /// </summary>
        public void SetHashEnabled(bool remoteClosed)
        {
            lock (SyncRoot)
            {
                ReplayPending = true;
                UseDirectBuffer = false;
                if (Filter != null) // this is not the same as checking ReplayPending==FALSE!
                {
                    filterState = Filter.GetAttributes();
                    Filter = null;
                }
                SystemUtilities.NotifyAllWaiters(SyncRoot);
            }

            // Only with autoReconnect set does a remote close switch to ModeDrained, so buffered
            // data is flushed and the close is reported by a later full pass.
            if (remoteClosed && autoReconnect)
                ConnectionState = ModeDrained;
        }

        /// <summary>
        /// Yields once through the host's wait.
        /// </summary>
        public void ResetHash()
        {
            Host.WaitForTimeout();
        }
        
        public IPdfStream GetFilter()
        {
            return Filter;
        }
        
        public void SetAutoReconnect(bool value)
        {
            autoReconnect = value;
        }
        
        public bool GetAutoReconnect()
        {
            return autoReconnect;
        }

        public void SetDetachOnError(bool value)
        {
            detachOnError = value;
        }
        
        public bool GetDetachOnError()
        {
            return detachOnError;
        }
        
        /// <summary>
        /// Requires an active socket, which is switched to blocking mode. If data already arrived,
        /// the filter will read from FilterBuffer; otherwise its first read comes directly from the
        /// ring. inProcess is cleared before OnReadable so the next pass is not deferred as a
        /// re-entry.
        /// </summary>
        public void AttachFilter(IPdfStream filter, int bufferSize)
        {
            ActiveSocket.Blocking = true;
            FilterBuffer = new byte[bufferSize];
            UseDirectBuffer = (!DataReceived);
            ReplayPending = false;
            Filter = filter;
            Filter.SetHashHandler(this);
            
            if (DataReceived)
            {
                inProcess = false;
                OnReadable();
            }
        }

        // -------



        public void DetachFilter()
        {
            // Without detachOnError, the filter is dropped at once and its leftovers are marked
            // for replay. With detachOnError, the filter is only flushed and stays attached, and
            // the loop below waits until Filter becomes null.
            lock (SyncRoot)
            {
                if (Filter != null)
                {
                    if (detachOnError)
                    {
                        Filter.FlushStream(); // BufferedLayer flush-and-close (leave the leftovers alone)

                    }else
                    {
                        filterState = Filter.GetAttributes(); // BufferedLayer close (clean up the leftovers)
                        Filter = null;
                        ReplayPending = true;
                        UseDirectBuffer = false;
                    }
                }
                // Polls Host.WaitForTimeout while still holding SyncRoot. In the non-error branch
                // Filter is already null, so the loop ends at once.
                while (Filter != null)
                {
                    Host.WaitForTimeout(); // BufferedLayer: wait patiently for the object to go away...
                }
            }
            // Undoes AttachFilter's switch to blocking mode once the filter is gone.
            if (ActiveSocket != null) ActiveSocket.Blocking = BlockingMode; // re-enable
        }

        /// <summary>
        /// Reports whether any bytes have been read since the flag was last cleared. SetPendingData
        /// lets the caller change it, which also affects where AttachFilter makes the filter read
        /// from.
        /// </summary>
        public bool IsPendingData()
        {
            return DataReceived;
        }

        public void SetPendingData(bool value)
        {
            DataReceived = value;
        }
    }
}
