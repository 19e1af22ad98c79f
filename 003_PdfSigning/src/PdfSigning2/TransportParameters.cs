/*
 * Holds the transport parameters one side advertises, with default values, and converts them to
 * and from a byte form of varint-coded id and value entries. Encode first writes a leading block
 * of random values, then the parameters, leaving several out when they hold their default or are
 * empty. Decode resets most numeric limits so that missing entries read as 0, then reads entries
 * until the buffer is empty and skips unknown ids by their length. SetDefaults restores the
 * initial values so an instance can be reused.
 */
namespace PdfSigning2 {
    internal class TransportParameters {
        public const int ParamOriginalDestinationConnectionId = 0x0000; /* original connection id */
        public const int ParamMaxIdleTimeout = 0x0001; /* idle_timeout */
        public const int ParamStatelessResetToken = 0x0002; /* stateless reset token */
        public const int ParamMaxUdpPayloadSize = 0x0003; /* max_packet_size */
        public const int ParamInitialMaxData = 0x0004; /* initial_max_data */
        public const int ParamInitialMaxStreamDataBidiLocal = 0x0005; /* initial_max_stream_data_bidi_local */
        public const int ParamInitialMaxStreamDataBidiRemote = 0x0006; /* initial_max_stream_data_bidi_remote */
        public const int ParamInitialMaxStreamDataUni = 0x0007; /* initial_max_stream_data_uni */
        public const int ParamInitialMaxStreamsBidi = 0x0008; /* initial_max_streams_bidi */
        public const int ParamInitialMaxStreamsUni = 0x0009; /* initial_max_streams_uni */
        public const int ParamAckDelayExponent = 0x000a; /* ack_delay_exponent */
        public const int ParamMaxAckDelay = 0x000b; /* max_ack_delay */
        public const int ParamDisableActiveMigration = 0x000c; /* disable_active_migration */
        public const int ParamPreferredAddress = 0x000d; /* preferred_address */
        public const int ParamActiveConnectionIdLimit = 0x000e; /* active_connection_id_limit */
        public const int ParamInitialSourceConnectionId = 0x000f; /* initial_source_connection_id */
        public const int ParamRetrySourceConnectionId = 0x0010; /* retry_source_connection_id */
        public const int ParamVersionInformation = 0x0011; /* version_information */

        public const int DefaultAckDelayExponent = 3;

        public int ReservedValue;

        public const int DefaultMaxAckDelay = 25;

        public bool DisableActiveMigration;

        /*
         * Quic Transport Parameter.
         */
        public byte[] OriginalDestinationConnectionId = PdfConstants.EmptyBytes;
        public int MaxIdleTimeout = 30000;
        public byte[] StatelessResetToken = PdfConstants.EmptyBytes;
        public int MaxUdpPayloadSize = 1252;
        public int InitialMaxData = 786432;
        public int InitialMaxStreamDataBidiLocal = (1024 * 512);
        public int InitialMaxStreamDataBidiRemote = (1024 * 512);
        public int InitialMaxStreamDataUni = (1024 * 512);
        public int InitialMaxStreamsBidi = 100;
        public int InitialMaxStreamsUni = 100;
        public int AckDelayExponent = 3;
        /// <summary>
        /// This differs from DefaultMaxAckDelay, so with this value Encode writes the max ack delay
        /// entry.
        /// </summary>
        public int MaxAckDelay = 26;
        public int ActiveConnectionIdLimit = 4;

        public byte[] InitialSourceConnectionId = PdfConstants.EmptyBytes;
        public byte[] RetrySourceConnectionId = PdfConstants.EmptyBytes;
        public long ChosenVersion = -1;
        public long[] OtherVersions = new long[0];

        public byte[] Encode() {
            VarIntBuffer output = new VarIntBuffer();
            // Random lead-in: r from GenerateRandomInt(100) gives 27 + 31 * r, so r = 2 writes 89.
            // After it come a second random count and that many random bytes, all before the first
            // parameter.
            int parameters_length = 27 + 31 * ProtocolHelpers.GenerateRandomInt(100);

            int checksum = ProtocolHelpers.GenerateRandomInt(ParamRetrySourceConnectionId);
            output.WriteVarInt(parameters_length);
            output.WriteVarInt(checksum);
            output.WriteBytes(CryptoProvider.GenerateRandomBytes(checksum));
            output.WriteVarIntPair(ParamInitialMaxStreamDataBidiLocal, InitialMaxStreamDataBidiLocal);
            output.WriteVarIntPair(ParamInitialMaxStreamDataBidiRemote, InitialMaxStreamDataBidiRemote);
            output.WriteVarIntPair(ParamInitialMaxStreamDataUni, InitialMaxStreamDataUni);
            output.WriteVarIntPair(ParamInitialMaxData, InitialMaxData);
            output.WriteVarIntPair(ParamInitialMaxStreamsBidi, InitialMaxStreamsBidi);
            output.WriteVarIntPair(ParamInitialMaxStreamsUni, InitialMaxStreamsUni);
            output.WriteVarIntPair(ParamMaxIdleTimeout, MaxIdleTimeout);
            output.WriteVarIntPair(ParamMaxUdpPayloadSize, MaxUdpPayloadSize);
            // Written only when it differs from DefaultMaxAckDelay; likewise the ack delay
            // exponent is written only when it is not 3, the DefaultAckDelayExponent value.
            if (MaxAckDelay != DefaultMaxAckDelay) {
                output.WriteVarIntPair(ParamMaxAckDelay, MaxAckDelay);
            }
            if (AckDelayExponent != 3) {
                output.WriteVarIntPair(ParamAckDelayExponent, AckDelayExponent);
            }
            if (DisableActiveMigration) {
                // A flag entry, written as the id followed by a zero length, which Decode
                // requires.
                output.WriteVarInt(ParamDisableActiveMigration);
                output.WriteVarInt(0);
            }
            // The token is written only when its length equals ParamRetrySourceConnectionId, 16,
            // and that same constant is written as its length.
            if (StatelessResetToken.Length == ParamRetrySourceConnectionId) {
                output.WriteVarInt(ParamStatelessResetToken);
                output.WriteVarInt(ParamRetrySourceConnectionId);
                output.WriteBytes(StatelessResetToken);
            }
            // Connection id entries are written only when non-empty; Decode reads each back as a
            // varint length followed by that many bytes.
            if (OriginalDestinationConnectionId.Length > 0) {
                output.WriteVarInt(ParamOriginalDestinationConnectionId);
                output.WriteByteArray(OriginalDestinationConnectionId);
            }
            output.WriteVarIntPair(ParamActiveConnectionIdLimit, ActiveConnectionIdLimit);
            if (InitialSourceConnectionId.Length > 0) {
                output.WriteVarInt(ParamInitialSourceConnectionId);
                output.WriteByteArray(InitialSourceConnectionId);
            }

            // Written only when there is a chosen version and at least one other version. The
            // length covers one 4-byte chosen version plus 4 bytes for each other version; with 3
            // others that gives 16.
            if (ChosenVersion > 0 && OtherVersions.Length > 0) {
                output.WriteVarInt(ParamVersionInformation);
                output.WriteVarInt(OtherVersions.Length * 4 + 4);
                output.WriteUInt32(ChosenVersion);
                for (int i = 0; i < OtherVersions.Length; i++) {
                    output.WriteUInt32(OtherVersions[i]);
                }
            }
            return output.ToArray();
        }

        public void Decode(byte[] parameter) {
            VarIntBuffer param = new VarIntBuffer(parameter);
            // These reset values apply to entries that the input leaves out. AckDelayExponent,
            // MaxAckDelay and DisableActiveMigration are not reset and keep whatever they held.
            this.MaxIdleTimeout = 0;
            this.MaxUdpPayloadSize = 65527;
            this.InitialMaxData = 0;
            this.InitialMaxStreamDataBidiLocal = 0;
            this.InitialMaxStreamDataBidiRemote = 0;
            this.InitialMaxStreamDataUni = 0;
            this.InitialMaxStreamsBidi = 0;
            this.InitialMaxStreamsUni = 0;
            this.ActiveConnectionIdLimit = 0;
            while (param.GetRemainingLength() > 0) {
                int id = (int) param.ReadVarInt();

                switch (id) {
                    case ParamOriginalDestinationConnectionId:
                        this.OriginalDestinationConnectionId = param.ReadBytes((int) param.ReadVarInt());
                        break;
                    case ParamMaxIdleTimeout:
                        // Numeric entries are read through ReadLengthPrefixedVarInt and narrowed
                        // to int.
                        this.MaxIdleTimeout = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamStatelessResetToken:
                        this.StatelessResetToken = param.ReadBytes((int) param.ReadVarInt());
                        break;
                    case ParamMaxUdpPayloadSize:
                        this.MaxUdpPayloadSize = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxData:
                        this.InitialMaxData = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxStreamDataBidiLocal:
                        this.InitialMaxStreamDataBidiLocal = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxStreamDataBidiRemote:
                        this.InitialMaxStreamDataBidiRemote = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxStreamDataUni:
                        this.InitialMaxStreamDataUni = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxStreamsBidi:
                        this.InitialMaxStreamsBidi = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialMaxStreamsUni:
                        this.InitialMaxStreamsUni = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamAckDelayExponent:
                        this.AckDelayExponent = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamMaxAckDelay:
                        this.MaxAckDelay = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamDisableActiveMigration:
                        // Any non-zero length for this flag throws.
                        if (param.ReadVarInt() != 0x0) {
                            throw new EngineException(-1, "wrong length for disable_active_migration");
                        }
                        this.DisableActiveMigration = true;
                        break;
                    case ParamPreferredAddress:
                        // The preferred address bytes are read so that the position moves past
                        // them, and they are not kept.
                        byte[] bytes = param.ReadBytes((int) param.ReadVarInt());
                        break;
                    case ParamActiveConnectionIdLimit:
                        this.ActiveConnectionIdLimit = (int) param.ReadLengthPrefixedVarInt();
                        break;
                    case ParamInitialSourceConnectionId:
                        this.InitialSourceConnectionId = param.ReadBytes((int) param.ReadVarInt());
                        break;
                    case ParamVersionInformation:
                        // Read from a nested buffer of the given length: a 4-byte chosen version,
                        // then one version for every full 4 bytes left, so a length of 12 gives
                        // two other versions.
                        VarIntBuffer vi = new VarIntBuffer(param.ReadBytes((int) param.ReadVarInt()));
                        this.ChosenVersion = vi.ReadInt32();
                        this.OtherVersions = new long[vi.GetRemainingLength() / 4];
                        for (int i = 0; i < this.OtherVersions.Length; i++) {
                            this.OtherVersions[i] = vi.ReadInt32();
                        }
                        break;
                    default :
                        // An unknown id is skipped by reading and discarding its length-prefixed
                        // bytes, which keeps later entries aligned.
                        param.ReadBytes((int) param.ReadVarInt());
                        break;
                }
            }
        }

        /// <summary>
        /// Restores the field initializer values and clears ReservedValue; RetrySourceConnectionId,
        /// ChosenVersion and OtherVersions are left as they are.
        /// </summary>
        public void SetDefaults() {
            OriginalDestinationConnectionId = PdfConstants.EmptyBytes;
            MaxIdleTimeout = 30000;
            StatelessResetToken = PdfConstants.EmptyBytes;
            MaxUdpPayloadSize = 1252;
            InitialMaxData = 786432;
            InitialMaxStreamDataBidiLocal = (1024 * 512);
            InitialMaxStreamDataBidiRemote = (1024 * 512);
            InitialMaxStreamDataUni = (1024 * 512);
            InitialMaxStreamsBidi = 100;
            InitialMaxStreamsUni = 100;
            AckDelayExponent = 3;
            MaxAckDelay = 26;
            DisableActiveMigration = false;
            ReservedValue = 0;
            ActiveConnectionIdLimit = 4;
            InitialSourceConnectionId = PdfConstants.EmptyBytes;
        }

        /// <summary>
        /// Single-line dump for logging, with byte fields in hex and the preferred address shown
        /// only as a placeholder.
        /// </summary>
        public override string ToString() {
            return "original_destination_connection_id(" + ProtocolHelpers.ToHexString(OriginalDestinationConnectionId) + ") " +
                "max_idle_timeout(" + MaxIdleTimeout.ToString() + ") " +
                "stateless_reset_token(" + ProtocolHelpers.ToHexString(StatelessResetToken) + ") " +
                "max_udp_payload_size(" + MaxUdpPayloadSize.ToString() + ") " +
                "initial_max_data(" + InitialMaxData.ToString() + ") " +
                "initial_max_stream_data_bidi_local(" + InitialMaxStreamDataBidiLocal.ToString() + ") " +
                "initial_max_stream_data_bidi_remote(" + InitialMaxStreamDataBidiRemote.ToString() + ") " +
                "initial_max_stream_data_uni(" + InitialMaxStreamDataUni.ToString() + ") " +
                "initial_max_streams_bidi(" + InitialMaxStreamsBidi.ToString() + ") " +
                "initial_max_streams_uni(" + InitialMaxStreamsUni.ToString() + ") " +
                "ack_delay_exponent(" + AckDelayExponent.ToString() + ") " +
                "max_ack_delay(" + MaxAckDelay.ToString() + ") " +
                "disable_active_migration(" + DisableActiveMigration.ToString() + ") " +
                "preferred_address(...) " +
                "active_connection_id_limit(" + ActiveConnectionIdLimit.ToString() + ") " +
                "initial_source_connection_id(" + ProtocolHelpers.ToHexString(InitialSourceConnectionId) + ") " +
                "retry_source_connection_id(" + ProtocolHelpers.ToHexString(RetrySourceConnectionId) + ") " +
                "version_information(" + ChosenVersion.ToString() + ", " + ProtocolHelpers.FormatLongs(OtherVersions) + ")";
        }
    }
}
