/*
 * Runs the client side of an HTTP/2 connection on top of a wrapped HttpConnection. It holds the
 * size and window settings, sends the preface, a SETTINGS frame and a WINDOW_UPDATE frame on
 * connect, and hands per-request stream work to one Http2Session at a time. While timeoutSeconds
 * is positive, each send path moves a millisecond deadline forward, and CheckPingTimeoutAsync
 * resets the session once the clock passes that deadline. ResetState restores the defaults and
 * runs both in the constructor and in Reset. Logging, sending and dispatch all go through the
 * wrapped connection, so they must not be called after Detach.
 */
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
    internal class Http2Connection
    {
        /// <summary>
        /// Returns null until StartSessionAsync has run, and again after each ResetState.
        /// </summary>
        public Http2Session GetSession()
        {
            return session;
        }

        public HeaderTable GetReceivedFrames()
        {
            return receivedFrames;
        }

        public HeaderTable GetSentFrames()
        {
            return sentFrames;
        }

        public int GetPendingWriteCount()
        {
            return connection.GetLogLevel();
        }

        public int GetMaxFrameSize()
        {
            return maxFrameSize;
        }

        public int GetConnectionId()
        {
            return connectionId;
        }

        public int GetMaxConcurrentStreams()
        {
            return maxConcurrentStreams;
        }

        public int GetMaxWindowSize()
        {
            return maxWindowSize;
        }

        public int GetInitialWindowSize()
        {
            return initialWindowSize;
        }

        public int GetReadBufferSize()
        {
            return readBufferSize;
        }

        public int GetWriteBufferSize()
        {
            return writeBufferSize;
        }

        public string GetLastMessage()
        {
            return lastMessage;
        }

        public int GetTimeoutSeconds()
        {
            return timeoutSeconds;
        }

        /// <summary>
        /// None of these setters checks its range. Values read by ConnectAsync, such as
        /// maxConcurrentStreams, only reach the peer if they are set before it runs.
        /// </summary>
        public void SetMaxFrameSize
        (
            int value
        )
        {
            maxFrameSize = value;
            return;
        }

        public void SetConnectionId
        (
            int value
        )
        {
            connectionId = value;
            return;
        }

        public void SetMaxConcurrentStreams
        (
            int value
        )
        {
            maxConcurrentStreams = value;
            return;
        }

        public void SetMaxWindowSize
        (
            int value
        )
        {
            maxWindowSize = value;
            return;
        }

        public void SetInitialWindowSize
        (
            int value
        )
        {
            initialWindowSize = value;
            return;
        }

        public void SetReadBufferSize
        (
            int value
        )
        {
            readBufferSize = value;
            return;
        }

        public void SetWriteBufferSize
        (
            int value
        )
        {
            writeBufferSize = value;
            return;
        }

        public void SetLastMessage
        (
            string value
        )
        {
            lastMessage = value;
            return;
        }

        /// <summary>
        /// A value of 0 or less turns the deadline logic off. A new value takes effect at the next
        /// send, when the deadline is recomputed.
        /// </summary>
        public void SetTimeoutSeconds
        (
            int value
        )
        {
            timeoutSeconds = value;
            return;
        }

        /// <summary>
        /// This becomes true only after all three connect steps have completed without throwing.
        /// </summary>
        public bool IsPrefaceSent()
        {
            return prefaceSent;
        }

        /// <summary>
        /// Both tables are emptied by ResetState.
        /// </summary>
        private HeaderTable receivedFrames = new HeaderTable();
        private HeaderTable sentFrames = new HeaderTable();
        /// <summary>
        /// StartSessionAsync adds 2 after each session, so streams get ids 1, 3, 5 and so on.
        /// </summary>
        private int nextStreamId = 1;             // Http2 stream identifier.
        private int maxFrameSize = 4096;
        private int maxConcurrentStreams = 100;   // Max concurrent streams.
        /// <summary>
        /// This one value is sent twice by ConnectAsync: as the initial window size in SETTINGS and
        /// as the WINDOW_UPDATE increment. ResetState does not restore it.
        /// </summary>
        private int maxWindowSize = 2097152;
        private int initialWindowSize = 65535;
        private int readBufferSize = 16384;
        private int writeBufferSize = 32768;
        public const int InvalidStreamId = -1;
        private string lastMessage = "";
        public const int DefaultFrameSize = 4096;
        /// <summary>
        /// ConnectAsync adds maxWindowSize to this, so the default becomes 65535 + 2097152 =
        /// 2162687.
        /// </summary>
        public int connectionWindow = 65535;
        public int receiveWindow = 65535;
        private HttpConnection connection = null;
        /// <summary>
        /// This is the fixed HTTP/2 client connection preface, which goes out before any frame.
        /// </summary>
        private const string ConnectionPreface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";
        private Http2Session session = null;
        private bool prefaceSent = false;
        private int connectionId = 0;
        private int timeoutSeconds = 0;            // Http2 operation timeout interval("sec").
        /// <summary>
        /// The deadline is in Clock.Now2 milliseconds. For example, with timeoutSeconds = 30 each
        /// send sets it to now + 30000.
        /// </summary>
        private long timeoutDeadline = 0;          // Http2 operation timeout time for stream.

        // Constructor.
        internal Http2Connection
        (
            HttpConnection baseSocket
        )
        {
            connection = baseSocket;

            // The field initializers already hold these defaults, so this call mainly makes
            // construction and Reset follow the same path.
            ResetState();

            return;
        }

        public void Detach()
        {
            // This clears only the link. The session and counters are left in place.
            connection = null;

            return;
        }

        // For Http2 initialize.
        public void ResetState()
        {
            // readBufferSize, maxWindowSize, receiveWindow, timeoutSeconds and lastMessage are not
            // restored here, so their values survive a reset.
            session = null;
            receivedFrames.Reset();
            sentFrames.Reset();

            nextStreamId = 1;
            maxFrameSize = DefaultFrameSize;
            maxConcurrentStreams = 100;
            initialWindowSize = 65535;
            writeBufferSize = 32768;
            prefaceSent = false;
            connectionId = 0;
            connectionWindow = 65535;

            return;
        }

        // Http2 connection.
        public async Task ConnectAsync()
        {
            // Send connection preface.
            await connection.SendLineAsync(ConnectionPreface);

            // Send settings frame - Set initial values to the "Settings" table.
            SettingsFrame settingsFrame = new SettingsFrame();
            // The order of preface, then SETTINGS, then WINDOW_UPDATE is kept by awaiting each
            // send before the next one starts.
            settingsFrame.SetMaxConcurrentStreams(maxConcurrentStreams);
            settingsFrame.SetInitialWindowSize(maxWindowSize);

            // Send data.
            await SendRawAsync(settingsFrame.Serialize());

            LogFrame("Send HTTP/2 Frame type is SettingsFrame(" + settingsFrame.GetFrameType().ToString() + ").", "HTTP2");

            // Send Windows_Update frame.
            WindowUpdateFrame windowUpdateFrame = new WindowUpdateFrame();
            windowUpdateFrame.SetWindowSizeIncrement(maxWindowSize);

            // Send data.
            await SendRawAsync(windowUpdateFrame.Serialize());

            LogFrame("Send HTTP/2 Frame type is WindowUpdateFrame(" + windowUpdateFrame.GetFrameType().ToString() + ").", "HTTP2");

            // The local window counter grows by the same amount that was just announced to the
            // peer.
            connectionWindow += maxWindowSize;

            prefaceSent = true;
        }

        // 
        // This method should only get called by the client, not the server.
        // 
        public async Task StartSessionAsync
        (
            ObjectList headers,
            bool endStream
        )
        {
            // Any earlier session is replaced, not closed.
            session = new Http2Session(this);
            session.SetStreamId(nextStreamId);

            // The id is read before the increment. If StartAsync throws, nextStreamId is not
            // advanced and the same id is used again on the next call.
            await session.StartAsync(headers, endStream);

            // Increase stream number step: +2.
            nextStreamId += 2;
        }

        // Send Http2 frame.
        public async Task SendStreamAsync
        (
            byte[] data,
            int offset,
            int length,
            bool endStream
        )
        {
            // This needs a session from StartSessionAsync first. When the session has no current
            // stream, the data is dropped without any error.
            if (session.GetCurrentStream() != null)
            {
                // Send stream data.
                await session.SendStreamAsync(data, offset, length, endStream);
            }
        }

        // Check for timeout in Http2 connection.
        public async Task CheckPingTimeoutAsync()
        {
            // With the default timeoutSeconds of 0, this check does nothing.
            if (timeoutSeconds > 0)
            {
                // The deadline is set only by the send methods, so a long gap between sends also
                // counts as a timeout.
                if (session != null && Clock.Now2() > timeoutDeadline)
                {
                    // Reset Http2 stream.
                    await session.ResetAsync();
                }
            }
        }

        public async Task CloseSessionAsync()
        {
            // Pending data is flushed only while a current stream exists. Otherwise the call
            // returns without doing anything.
            if (session.GetCurrentStream() != null)
            {
                // Send pending stream data.
                await session.SendPendingAsync();
            }
        }

        // For Http2 close.
        public void Reset()
        {
            ResetState();

            return;
        }

        public async Task ReadPrefaceAsync()
        {
            await connection.DisconnectAsync2();
        }

        // Send Http2 connection preface.
        public async Task SendRawAsync
        (
            byte[] data
        )
        {
            // Timeout check.
            if (timeoutSeconds > 0) timeoutDeadline = Clock.Now2() + (timeoutSeconds * 1000);

            // The whole array is sent with flags value 1 through SendFrameAsync, which sets the
            // same deadline again.
            await SendFrameAsync(data, 0, data.Length, 1);
        }

        // Send data.
        public async Task SendFrameAsync
        (
            byte[] data,
            int offset,
            int length,
            int flags
        )
        {
            // Timeout check.
            if (timeoutSeconds > 0) timeoutDeadline = Clock.Now2() + (timeoutSeconds * 1000);

            // The bytes and flags go to the wrapped connection unchanged.
            await connection.SendBlockAsync(data, offset, length, flags);
        }

        public async Task SendDataAsync
        (
            byte[] data,
            int length,
            bool endStream
        )
        {
            // Timeout check.
            if (timeoutSeconds > 0) timeoutDeadline = Clock.Now2() + (timeoutSeconds * 1000);

            // Unlike SendStreamAsync, this also checks for a null session. A call made before a
            // session exists is ignored, but the deadline has still been pushed forward.
            if (session != null && session.GetCurrentStream() != null)
            {
                // Send stream data.
                await session.SendDataAsync(data, length, endStream);
            }
        }

        public async Task ForwardRequestAsync
        (
            int eventId,
            object args
        )
        {
            // The event id and args are passed through to the wrapped connection untouched.
            await connection.DispatchAsync(eventId, args);
        }

        // Log Http2 information.
        public void LogEvent
        (
            string message,
            string category
        )
        {
            // This goes to the connection's status log, while LogFrame writes to its debug log.
            // ConnectAsync uses LogFrame with the category "HTTP2".
            connection.LogStatus(message, category);

            return;
        }

        public void LogFrame
        (
            string message,
            string category
        )
        {
            connection.LogDebug2(message, category);

            return;
        }
    }
}
