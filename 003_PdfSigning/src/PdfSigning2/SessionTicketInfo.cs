using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS session ticket together with its age
    /// </summary>
    internal class SessionTicketInfo
    {
        public int ticketAge;
        public bool isTls13 = true;
        public byte[] ticket = PdfConstants.EmptyBytes;

        public SessionTicketInfo(bool tls13) { isTls13 = tls13; }

        /// <summary>
        /// Parse out the session ticket from the supplied input.  This should be the message
        /// body, meaning that any message handler will not include the initial 4 byte header
        /// </summary>
        /// <param name="message">the message bytes</param>
        /// <param name="offset">the read position, updated after parsing</param>
        public void Parse(byte[] message, int[] offset)
        {
            PacketBuffer uiBuffer = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            // The age is read as a two-byte value here.
            ticketAge = uiBuffer.ReadInt16();
            ticket = uiBuffer.ReadBytes(uiBuffer.ReadInt16());

            // Sets offset to the absolute position rather than adding to it.
            offset[0] = uiBuffer.GetPosition();
        }

        public byte[] Serialize()
        {
            PacketBuffer uiBuffer = new PacketBuffer();

            uiBuffer.WriteUInt16(ticketAge);
            uiBuffer.WriteUInt16(ticket.Length);
            if (ticket.Length != 0)
            {
                uiBuffer.WriteBytes(ticket);
            }

            return uiBuffer.ToArray();
        }
    }
}
