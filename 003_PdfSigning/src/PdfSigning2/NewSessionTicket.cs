/*
 * Builds and reads TLS 1.3 new session ticket messages. The SessionStateProtector class seals
 * session state into an opaque ticket and opens it again. NewSessionTicket holds the lifetime,
 * age-add, nonce, ticket and extensions, and keeps the early-data size inside an EarlyData
 * extension; when isTls13 is false, Parse and Serialize handle no fields at all.
 * SessionStateProtector encrypts a packed record of version, suite, secret, time and flags under a
 * process-wide random key and appends an HMAC-SHA256 tag, which Unprotect checks before it
 * decrypts.
 */
using App.CertificateStorage;
using System.Security.Cryptography;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates a SSL/TLS new session ticket message sent either by a client or server
    /// </summary>
    internal class NewSessionTicket
    {

        public int ticketAgeAdd;
        public bool isTls13 = true;
        public int ticketLifetime = 604800; // ticket lifetime seconds (7 days)
        public byte[] ticketNonce = PdfConstants.EmptyBytes; // ticket nonce
        public byte[] ticket = PdfConstants.EmptyBytes; // ticket
        public ExtensionList Extensions = new ExtensionList();

        public NewSessionTicket(bool tls13) {
            isTls13 = tls13;
            // Each instance starts with its own age-add value, taken from four random bytes read
            // as a big-endian int; Parse overwrites it with the value received.
            ticketAgeAdd = StringHelper.ReadBigEndian(CryptoProvider.GenerateRandomBytes(4), 0, 4);
        }

        public void SetMaxEarlyDataSize(int size)
        {
            // The first call creates the EarlyData extension, adding one extension to the
            // serialized message; later calls rewrite its four-byte value.
            Extensions.FindOrCreate(TlsExtension.EarlyData, true).SetMaxEarlyDataSize(size);
        }

        public int GetMaxEarlyDataSize()
        {
            TlsExtension exElement = Extensions.Find(TlsExtension.EarlyData);
            if (exElement != null)
            {
                return exElement.GetMaxEarlyDataSize();
            }
            // When there is no EarlyData extension, the size is reported as 0.
            return 0;
        }

        /// <summary>
        /// Parse out the new session ticket message from the supplied input.  This should be the message
        /// body, meaning that any message handler will not include the initial 4 byte header
        /// </summary>
        /// <param name="message">the message bytes</param>
        /// <param name="offset">the read position, advanced after parsing</param>
        public void Parse(byte[] message, int[] offset)
        {
            int nLength = 0;
            PacketBuffer uiBuffer = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            if (isTls13)
            {
                ticketLifetime = uiBuffer.ReadInt32();
                ticketAgeAdd = uiBuffer.ReadInt32();
                nLength = uiBuffer.ReadByte();
                // A zero-length nonce leaves ticketNonce unchanged, and it is empty only on a
                // fresh instance.
                if (nLength > 0)
                {
                    ticketNonce = uiBuffer.ReadBytes(nLength);
                }
                nLength = uiBuffer.ReadInt16();
                ticket = uiBuffer.ReadBytes(nLength);
                Extensions.Parse(uiBuffer);
            }

            offset[0] += uiBuffer.GetPosition();
        }

        // populates buffer for writing
        public byte[] Serialize()
        {
            PacketBuffer uiBuffer = new PacketBuffer();

            if (isTls13)
            {
                uiBuffer.WriteInt32(ticketLifetime);
                uiBuffer.WriteInt32(ticketAgeAdd);
                uiBuffer.WriteByte(ticketNonce.Length);
                if (ticketNonce.Length != 0)
                {
                    uiBuffer.WriteBytes(ticketNonce);
                }
                // The write order must mirror Parse: lifetime, age-add, nonce length and nonce,
                // 16-bit ticket length and ticket, then extensions.
                uiBuffer.WriteUInt16(ticket.Length);
                uiBuffer.WriteBytes(ticket);
                uiBuffer.WriteBytes(Extensions.Serialize());
            }

            return uiBuffer.ToArray();
        }
    }

    /// <summary>
    /// Encapsulates state for our stateless session resumption/tickets.
    /// </summary>
    internal class SessionStateProtector
    {
        private const string TicketKeyLabel = "TLS13 Ticket Key";

        private const CipherMode TicketCipherMode = (CipherMode)6;

        /// <summary>
        /// One 32-byte key is created per process at type initialization and shared by every
        /// instance. The first 16 bytes key AES and the last 16 key the HMAC. Tickets sealed in an
        /// earlier process therefore fail the MAC check.
        /// </summary>
        private static byte[] ticketKey = CryptoProvider.GenerateRandomBytes(32);

        public int protocolVersion; // protocol version
        public int cipherSuite; // cipher selection
        public byte[] masterSecret;
        
        public int createdTime;
        public int flags;

        public SessionStateProtector()
        {
            protocolVersion = 0x0304; // TLS 1.3

            createdTime = (int)StringHelper.UnixTimeNow();
            flags = 0;
        }

        public SessionStateProtector(int version, int suite, byte[] secret)
            : this()
        {
            this.protocolVersion = version;
            this.cipherSuite = suite;
            this.masterSecret = secret;
        }

        public byte[] Protect()
        {
            byte[] serverAesKey = StringHelper.SliceBytes(SessionStateProtector.ticketKey, 0, 16);
            byte[] serverHmacKey = StringHelper.SliceBytes(SessionStateProtector.ticketKey, 16, 16);
            // Each ticket gets a fresh 16-byte IV, which is stored in clear next to the ciphertext
            // so Unprotect can read it back.
            byte[] serverIv = CryptoProvider.GenerateRandomBytes(16);

            // The plaintext is laid out as a 2-byte version, 2-byte suite, 2-byte secret length,
            // the secret, a 4-byte created time and 4-byte flags. A 48-byte secret therefore makes
            // 62 bytes. masterSecret must be set before Protect is called.
            PacketBuffer uiBufferTicket = new PacketBuffer();
            uiBufferTicket.WriteUInt16(protocolVersion); // version
            uiBufferTicket.WriteUInt16(cipherSuite);
            uiBufferTicket.WriteUInt16(masterSecret.Length);
            uiBufferTicket.WriteBytes(masterSecret);
            uiBufferTicket.WriteInt32(createdTime);
            uiBufferTicket.WriteInt32(flags);

            CryptoProvider aesAlg = new CryptoProvider();
            aesAlg.InitializeSymmetric("AES", serverAesKey, serverIv, false, TicketCipherMode, PaddingMode.None);
            byte[] encryptedTicket = aesAlg.DecryptBlocks(uiBufferTicket.ToArray(), 0, uiBufferTicket.GetDataLength(), true);

            PacketBuffer uiBuffer = new PacketBuffer();
            // The output is laid out as the 16-character label, the IV, a 16-bit ciphertext
            // length, the ciphertext, and then a 32-byte HMAC.
            uiBuffer.WriteBytes(StringHelper.GetBytes(SessionStateProtector.TicketKeyLabel));
            uiBuffer.WriteBytes(serverIv);
            uiBuffer.WriteUInt16(encryptedTicket.Length);
            uiBuffer.WriteBytes(encryptedTicket);

            CryptoProvider hmacAlg = new CryptoProvider();
            hmacAlg.InitializeHmac("HMACSHA256", serverHmacKey);
            // The tag is computed over everything written so far and then appended, so it covers
            // the label, IV, length and ciphertext.
            hmacAlg.AppendHmacData(uiBuffer.ToArray(), true);
            uiBuffer.WriteBytes(hmacAlg.FinishHmac());

            return uiBuffer.ToArray();
        }

        public void Unprotect(byte[] protectedTicket)
        {
            byte[] serverAesKey = StringHelper.SliceBytes(SessionStateProtector.ticketKey, 0, 16);
            byte[] serverHmacKey = StringHelper.SliceBytes(SessionStateProtector.ticketKey, 16, 16);

            PacketBuffer uiBuffer = new PacketBuffer(protectedTicket, 0, protectedTicket.Length);
            // The 16 label bytes are skipped without being compared; only the MAC decides whether
            // the ticket is accepted.
            uiBuffer.ReadBytes(16); // identifier
            byte[] serverIv = uiBuffer.ReadBytes(16);
            byte[] encryptedTicket = uiBuffer.ReadBytes(uiBuffer.ReadInt16());
            byte[] mac = uiBuffer.ReadBytes(32);

            // The MACed prefix is 16 label bytes + 16 IV bytes + 2 length bytes = 34 plus the
            // ciphertext. With a 64-byte ciphertext, the tag covers bytes 0 to 97 and is read from
            // bytes 98 to 129.
            byte[] calcmac = StringHelper.SliceBytes(protectedTicket, 0, 34 + encryptedTicket.Length);
            CryptoProvider aesHmacAlg = new CryptoProvider();
            aesHmacAlg.InitializeHmac("HMACSHA256", serverHmacKey);
            aesHmacAlg.AppendHmacData(calcmac, true);
            // The MAC is checked before decryption and before any field is assigned, so a rejected
            // ticket leaves this instance unchanged.
            if (!StringHelper.BytesMatch(aesHmacAlg.FinishHmac(), mac))
            {
                throw new EngineException("Invalid ticket mac");
            }

            CryptoProvider aesAlg = new CryptoProvider();
            aesAlg.InitializeSymmetric("AES", serverAesKey, serverIv, false, TicketCipherMode, PaddingMode.None);

            uiBuffer = new PacketBuffer(aesAlg.DecryptBlocks(encryptedTicket, 0, encryptedTicket.Length, true));

            // The fields are read back in the same order Protect wrote them.
            protocolVersion = uiBuffer.ReadInt16();
            cipherSuite = uiBuffer.ReadInt16();
            masterSecret = uiBuffer.ReadBytes(uiBuffer.ReadInt16());

            createdTime = uiBuffer.ReadInt32();
            flags = uiBuffer.ReadInt32();
        }
    }
}
