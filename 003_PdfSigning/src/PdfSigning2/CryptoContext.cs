namespace PdfSigning2
{
    using System;
    using System.IO;

    /// <summary>
    /// One client stream of an HTTP/2 session (RFC 9113): the request HEADERS, the request body as
    /// DATA frames within the stream's flow-control window, and the response data, whose bytes are
    /// given back to the peer's windows with WINDOW_UPDATE frames and handed to the transport
    /// (NotifyTransport with the DATA frame type, or RST_STREAM on a reset). After a reset the
    /// stream has no session.
    /// </summary>
    internal class CryptoContext
    {
        private Http2Session session;
        private int streamId;
        private int sendWindow;
        private readonly MemoryStream pending = new MemoryStream();
        private bool endPending;
        private bool localClosed;
        private bool remoteClosed;

        /// <summary>
        /// The request header fields (HeaderField) the HEADERS frame encodes.
        /// </summary>
        public App.CertificateStorage.ObjectList requestHeaders = new App.CertificateStorage.ObjectList();

        public CryptoContext(Http2Session owner)
        {
            session = owner;
            sendWindow = owner.GetStreamWindowSize();
        }

        public Http2Session GetSession()
        {
            return session;
        }

        public void SetStreamId(int value)
        {
            streamId = value;
        }

        public int GetStreamId()
        {
            return streamId;
        }

        /// <summary>
        /// Sends the request headers in one HEADERS frame; with endStream the request has no body.
        /// </summary>
        public void SendHeaders(App.CertificateStorage.ObjectList headers, bool endStream)
        {
            requestHeaders = headers;
            Http2HeadersFrame frame = new Http2HeadersFrame(this);
            frame.SetStreamId(streamId);
            frame.SetEndHeadersFlag();
            if (endStream)
                frame.SetEndStreamFlag();
            session.SendFrame(frame.Serialize());
            session.LogFrame("Send HTTP/2 Frame type is HeadersFrame(" + Http2Frame.HeadersFrameType + ").", "HTTP2");
            localClosed = endStream;
        }

        /// <summary>
        /// Queues request body bytes and sends what the window allows; endStream marks the last.
        /// </summary>
        public void SendData(byte[] buffer, int offset, int length, bool endStream)
        {
            if (localClosed)
                throw new EngineException(Http2Frame.StreamClosed, "STREAM_CLOSED: The request was already ended.");
            pending.Write(buffer, offset, length);
            endPending |= endStream;
            Flush();
        }

        /// <summary>
        /// Sends queued body bytes as DATA frames of at most the session's frame size, while the
        /// stream window lasts; the last frame of an ended body carries END_STREAM.
        /// </summary>
        public void Flush()
        {
            if (session == null || localClosed)
                return;
            byte[] data = pending.ToArray();
            int offset = 0;
            while (offset < data.Length && sendWindow > 0)
            {
                int count = Math.Min(Math.Min(data.Length - offset, session.GetMaxFrameSize()), sendWindow);
                bool last = endPending && offset + count == data.Length;
                SendDataFrame(data, offset, count, last);
                offset += count;
                sendWindow -= count;
            }
            if (endPending && data.Length == 0)
                SendDataFrame(data, 0, 0, true);
            pending.SetLength(0);
            pending.Write(data, offset, data.Length - offset);
        }

        private void SendDataFrame(byte[] data, int offset, int count, bool last)
        {
            Http2DataFrame frame = new Http2DataFrame();
            frame.SetStreamId(streamId);
            frame.SetDataRange(data, offset, count);
            if (last)
            {
                frame.SetEndStream();
                localClosed = true;
            }
            byte[] bytes = frame.Serialize();
            session.SendBytes(bytes, 0, bytes.Length, Http2Frame.DataFrameType);
            session.LogFrame("Send HTTP/2 Frame type is DataFrame(" + Http2Frame.DataFrameType + ").", "HTTP2");
        }

        /// <summary>
        /// The peer gave the stream window more room (a WINDOW_UPDATE for this stream).
        /// </summary>
        public void AddSendWindow(int increment)
        {
            sendWindow += increment;
            Flush();
        }

        /// <summary>
        /// Response body bytes for this stream: the bytes are given back to the stream and
        /// connection windows and handed to the transport; endStream closes the remote side.
        /// </summary>
        public void ReceiveData(byte[] data, int length, bool endStream)
        {
            if (session == null)
                return;
            if (remoteClosed)
                throw new EngineException(Http2Frame.StreamClosed, "STREAM_CLOSED: Data received after the end of the stream.");
            if (length > 0)
            {
                SendWindowUpdate(streamId, length);
                SendWindowUpdate(0, length);
                byte[] payload = new byte[length];
                Array.Copy(data, payload, length);
                session.NotifyTransport(Http2Frame.DataFrameType, payload);
            }
            remoteClosed = endStream;
        }

        private void SendWindowUpdate(int id, int increment)
        {
            Http2Frame frame = new Http2Frame();
            frame.SetFrameType(Http2Frame.WindowUpdateFrameType);
            frame.SetStreamId(id);
            frame.SetPayload(new byte[] { (byte)((increment >> 24) & 0x7f), (byte)(increment >> 16), (byte)(increment >> 8), (byte)increment });
            session.SendFrame(frame.Serialize());
        }

        /// <summary>
        /// The operation timed out: the stream is cancelled with RST_STREAM (CANCEL), the
        /// transport told, and the stream leaves its session.
        /// </summary>
        public void OnTimeout()
        {
            if (session == null)
                return;
            Http2Frame frame = new Http2Frame();
            frame.SetFrameType(Http2Frame.RstStreamFrameType);
            frame.SetStreamId(streamId);
            frame.SetPayload(new byte[] { 0, 0, 0, (byte)Http2Frame.Cancel });
            session.SendFrame(frame.Serialize());
            session.LogFrame("Send HTTP/2 Frame type is RstStreamFrame(" + Http2Frame.RstStreamFrameType + ").", "HTTP2");
            session.NotifyTransport(Http2Frame.RstStreamFrameType, Http2Frame.Cancel);
            localClosed = remoteClosed = true;
            pending.SetLength(0);
            session = null;
        }
    }
}
