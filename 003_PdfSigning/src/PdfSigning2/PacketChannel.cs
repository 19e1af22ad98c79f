/*
 * Sends and receives length-prefixed packets over a TCP connection to the remote endpoint that the
 * host supplies. WriteData puts a four-byte length in front of each payload and reconnects when
 * the host's address or port differs from the current one. If no connection results, it queues the
 * bytes in pendingData, which OnFlush later sends. Incoming bytes collect in a buffer per
 * "host:port" key until a whole packet is present, which then goes to host.DeliverPacket.
 * SetActive resets those buffers, and deactivating also closes the connection.
 */
using System;

namespace PdfSigning2 {
    internal class PacketChannel : SecureTcpClient
    {
        private ChannelHost host;
        private IBookmarkSink bookmarkSink;
        /// <summary>
        /// Maps each "host:port" key to the bytes received from it that do not yet form a whole
        /// packet.
        /// </summary>
        private System.Collections.Hashtable receiveBuffers = new System.Collections.Hashtable();
        private bool active;
        private ByteBuffer2 pendingData = new ByteBuffer2();

        public PacketChannel(object owner, object config, ChannelHost channelHost) : base(null, config)
        {
            host = channelHost;
            if (owner is IBookmarkSink)
            {
                bookmarkSink = (IBookmarkSink)owner;
            }
        }
        public bool IsActive()
        {
            return active;
        }

        public void SetActive(bool value)
        {
            // Only activating a channel that is already active throws; setting false again is
            // allowed.
            if (IsActive() & (value == true))
            {
                throw new EngineException(104, "Control is already Active.");
            }

            active = value;
            // Replacing the table on any state change discards partly received packets.
            receiveBuffers = new System.Collections.Hashtable();

            if (value == false)
            {
                CloseConnection(false);
            }
        }
        public void WriteData(byte[] data, int length)
        {
            if (data == null || length == 0)
            {
                return;
            }
            // The prefix holds the payload length, and length + 4 bytes are sent from the combined
            // array, so a 10-byte payload goes out as 14 bytes.
            data = StringHelper.Concat(StringHelper.IntToBytes(length), data);
            length = length + 4;

            string addr = host.GetRemoteHost();
            int port = host.GetRemotePort();

            WaitMilliseconds(0);
            if (IsConnected())
            {
                // An existing connection is reused only while it points at the endpoint the host
                // currently reports.
                if (!GetRemoteHost().Equals(addr) || GetRemotePort() != port)
                {
                    CloseConnection(false);
                    SetRemoteHost(addr);
                    SetRemotePort(port);
                    OpenConnection();
                }
            }
            else
            {
                SetDelay(host.GetActivityTimeout());
                SetLingerTime(host.GetCloseTimeout());
                SetRemoteHost(addr);
                SetRemotePort(port);

                OpenConnection();
            }
            if (IsConnected())
            {
                SendBytesRange(data, 0, length);
                return;
            }
            // Reached only when connecting failed; OnFlush sends these bytes later.
            pendingData.Write(data, 0, length);
        }
        private void CloseConnection(bool value)
        {
            // The timeout is 60 while the connected state changes, then goes back to the host's
            // timeout.
            SetTimeout(60);
            SetConnected(value);
            SetTimeout(host.GetTimeout());
        }
        private void OpenConnection()
        {
            SetLocalPort(0);
            // The timeout stays 0 until HandleControl gets code 0, which restores the host's
            // timeout.
            SetTimeout(0);
            SetConnected(true);
        }

        private void ProcessIncoming(byte[] data, string remoteHost, int remotePort)
        {
            string tmpkey = remoteHost + ":" + Convert.ToString(remotePort);
            ByteBuffer2 t = null;
            if (!receiveBuffers.ContainsKey(tmpkey))
            {
                t = new ByteBuffer2();
                SystemUtilities.SetSynchronized(receiveBuffers, tmpkey, t);
            }
            else
            {
                t = (ByteBuffer2)SystemUtilities.GetSynchronized(receiveBuffers, tmpkey);
            }

            t.Append(data);
            // With 10 bytes buffered and a prefix of 6, a 6-byte packet is delivered and 10 bytes
            // removed; with only 7 bytes, the loop waits for more data.
            while (t.Length() >= 4)
            {
                byte[] buffered = t.ToArray();
                int length = StringHelper.BytesToInt(buffered, 0, 4);
                // A negative prefix cannot be framed, so everything buffered for this endpoint is
                // dropped.
                if (length < 0)
                {
                    t.Clear();
                    return;
                }
                // The long arithmetic keeps length + 4 from overflowing when the prefix is near
                // int.MaxValue.
                if ((long)t.Length() >= (long)length + 4)
                {
                    byte[] packet = new byte[length];
                    Array.Copy(buffered, 4, packet, 0, length);
                    host.DeliverPacket(packet, remoteHost, remotePort);
                    t.Remove(0, length + 4);
                }
                else
                {
                    return;
                }
            }
            
        }
        public override void HandleControl(int code, string text)
        {
            if (code == 0)
            {
                    SetTimeout(host.GetTimeout());
            }
        }

        public override void OnDataReceived(byte[] data, bool last)
        {
            ProcessIncoming(data, GetRemoteHost(), GetRemotePort());
        }
        public override void OnStatusLine(int code, string text)
        {
            // Status lines are forwarded only when the owner passed to the constructor implements
            // IBookmarkSink.
            if (bookmarkSink != null)
            {
                bookmarkSink.SetBookmarkTitle(code, text);
            }
        }
        public override void OnFlush()
        {
            if (pendingData != null)
            {
                // All queued bytes go out in a single Send, and the queue is then emptied.
                if (pendingData.Length() > 0)
                {
                    Send(pendingData.ToArray());
                    pendingData.Clear();
                }
            }
        }
    }
}
