/*
 * Holds one side's transport parameters and converts them to and from a sequence of tag, length
 * and value entries written with variable-length integers. Encode always writes the stream and
 * data limits, the idle timeout, the payload size and the connection id limit. It adds the other
 * entries only when they are set or differ from their defaults, and it starts with an extra entry
 * of random bytes. Decode first resets the limits to the values that apply when the peer omits
 * them, then reads entries until the buffer is empty. SetDefaults restores most of the field
 * initializers.
 */
using System;
using App.Core;

namespace PdfSigning
{
	internal class TransportParameters
	{
		public const int OriginalDestinationConnectionIdTag = 0;
		public const int MaxIdleTimeoutTag = 1;
		public const int StatelessResetTokenTag = 2;
		public const int MaxUdpPayloadSizeTag = 3;
		public const int InitialMaxDataTag = 4;
		public const int InitialMaxStreamDataBidiLocalTag = 5;
		public const int InitialMaxStreamDataBidiRemoteTag = 6;
		public const int InitialMaxStreamDataUniTag = 7;
		public const int InitialMaxStreamsBidiTag = 8;
		public const int InitialMaxStreamsUniTag = 9;
		public const int AckDelayExponentTag = 10;
		public const int MaxAckDelayTag = 11;
		public const int DisableActiveMigrationTag = 12;
		public const int PreferredAddressTag = 13;
		public const int ActiveConnectionIdLimitTag = 14;
		public const int RetrySourceConnectionIdTag = 15;
		/// <summary>
		/// Not a tag: this is the required length in bytes of a stateless reset token.
		/// </summary>
		public const int ResetTokenLength = 16;
		public const int VersionInformationTag = 17;

		public const int DefaultAckDelayExponent = 3;
		/// <summary>
		/// Encode compares MaxAckDelay against this value, not against the field's own initializer.
		/// </summary>
		public const int DefaultMaxAckDelay = 25;

		public byte[] OriginalDestinationConnectionId = SecurityProviderBase.EmptyBytes;
		public int MaxIdleTimeout = 30000;
		public byte[] StatelessResetToken = SecurityProviderBase.EmptyBytes;
		public int MaxUdpPayloadSize = 1252;
		public int InitialMaxData = 786432;
		public int InitialMaxStreamDataBidiLocal = 524288;
		public int InitialMaxStreamDataBidiRemote = 524288;
		public int InitialMaxStreamDataUni = 524288;
		public int InitialMaxStreamsBidi = 100;
		public int InitialMaxStreamsUni = 100;
		public int AckDelayExponent = 3;
		public int MaxAckDelay = 26;
		public int ActiveConnectionIdLimit = 4;
		public byte[] InitialSourceConnectionId = SecurityProviderBase.EmptyBytes;
		public byte[] RetrySourceConnectionId = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// -1 means no version is set, in which case Encode omits the version entry.
		/// </summary>
		public long Version = -1L;
		public long[] OtherVersions = new long[0];
		public bool DisableActiveMigration;
		public int Reserved;

		public byte[] Encode()
		{
			PacketBuffer buffer = new PacketBuffer();
			// The extra entry's id and length are computed from helper lengths, and its value is
			// fresh random bytes, so each encoding differs.
			int reservedId = 27 + 31 * ProtocolUtil.VarIntLength(100);
			int reservedLength = ProtocolUtil.VarIntLength(ResetTokenLength);
			buffer.WriteVarInt(reservedId);
			buffer.WriteVarInt(reservedLength);
			buffer.WriteBytes(CryptoEngine.GenerateRandomBytes(reservedLength));
			// Each of these calls writes the tag and then the value in the sized form that
			// ReadSizedVarInt reads back.
			buffer.WriteVarIntThenSized(5L, InitialMaxStreamDataBidiLocal);
			buffer.WriteVarIntThenSized(6L, InitialMaxStreamDataBidiRemote);
			buffer.WriteVarIntThenSized(7L, InitialMaxStreamDataUni);
			buffer.WriteVarIntThenSized(4L, InitialMaxData);
			buffer.WriteVarIntThenSized(8L, InitialMaxStreamsBidi);
			buffer.WriteVarIntThenSized(9L, InitialMaxStreamsUni);
			buffer.WriteVarIntThenSized(1L, MaxIdleTimeout);
			buffer.WriteVarIntThenSized(3L, MaxUdpPayloadSize);
			// With the field's initializer of 26, this entry is written; it is omitted only when
			// the value is 25.
			if (MaxAckDelay != DefaultMaxAckDelay)
			{
				buffer.WriteVarIntThenSized(11L, MaxAckDelay);
			}
			// An exponent of 3 is the default and is not written.
			if (AckDelayExponent != 3)
			{
				buffer.WriteVarIntThenSized(10L, AckDelayExponent);
			}
			if (DisableActiveMigration)
			{
				// A flag entry: the tag followed by a zero length and no value.
				buffer.WriteVarInt(12L);
				buffer.WriteVarInt(0L);
			}
			// The token is written only when it is exactly 16 bytes long; otherwise the entry is
			// left out.
			if (StatelessResetToken.Length == ResetTokenLength)
			{
				buffer.WriteVarInt(2L);
				buffer.WriteVarInt(16L);
				buffer.WriteBytes(StatelessResetToken);
			}
			// Empty ids are left out rather than written with zero length.
			if (OriginalDestinationConnectionId.Length != 0)
			{
				buffer.WriteVarInt(0L);
				buffer.WriteLengthPrefixedBytes(OriginalDestinationConnectionId);
			}
			buffer.WriteVarIntThenSized(14L, ActiveConnectionIdLimit);
			if (InitialSourceConnectionId.Length != 0)
			{
				buffer.WriteVarInt(15L);
				buffer.WriteLengthPrefixedBytes(InitialSourceConnectionId);
			}
			// Written only when a version is set and the list has at least one entry; the length
			// is 4 bytes for the chosen version plus 4 for each listed one, e.g. 3 others give 16.
			if (Version > 0 && OtherVersions.Length > 0)
			{
				buffer.WriteVarInt(17L);
				buffer.WriteVarInt(4 * OtherVersions.Length + 4);
				buffer.WriteUInt32(Version);
				for (int i = 0; i < OtherVersions.Length; i++)
				{
					buffer.WriteUInt32(OtherVersions[i]);
				}
			}
			return buffer.ToArray();
		}

		public void Decode(byte[] data)
		{
			PacketBuffer buffer = new PacketBuffer(data);
			// Limits the peer leaves out must read as zero (and the payload size as 65527), so
			// they are reset before reading. AckDelayExponent, MaxAckDelay and the byte fields
			// keep their earlier values when absent.
			MaxIdleTimeout = 0;
			MaxUdpPayloadSize = 65527;
			InitialMaxData = 0;
			InitialMaxStreamDataBidiLocal = 0;
			InitialMaxStreamDataBidiRemote = 0;
			InitialMaxStreamDataUni = 0;
			InitialMaxStreamsBidi = 0;
			InitialMaxStreamsUni = 0;
			ActiveConnectionIdLimit = 0;
			while (buffer.Remaining() > 0)
			{
				// The casts to int keep only the low 32 bits of larger values.
				int tag = (int)buffer.ReadVarInt();
				switch (tag)
				{
				case 0:
					OriginalDestinationConnectionId = buffer.ReadBytes((int)buffer.ReadVarInt());
					break;
				case 1:
					MaxIdleTimeout = (int)buffer.ReadSizedVarInt();
					break;
				case 2:
					StatelessResetToken = buffer.ReadBytes((int)buffer.ReadVarInt());
					break;
				case 3:
					MaxUdpPayloadSize = (int)buffer.ReadSizedVarInt();
					break;
				case 4:
					InitialMaxData = (int)buffer.ReadSizedVarInt();
					break;
				case 5:
					InitialMaxStreamDataBidiLocal = (int)buffer.ReadSizedVarInt();
					break;
				case 6:
					InitialMaxStreamDataBidiRemote = (int)buffer.ReadSizedVarInt();
					break;
				case 7:
					InitialMaxStreamDataUni = (int)buffer.ReadSizedVarInt();
					break;
				case 8:
					InitialMaxStreamsBidi = (int)buffer.ReadSizedVarInt();
					break;
				case 9:
					InitialMaxStreamsUni = (int)buffer.ReadSizedVarInt();
					break;
				case 10:
					AckDelayExponent = (int)buffer.ReadSizedVarInt();
					break;
				case 11:
					MaxAckDelay = (int)buffer.ReadSizedVarInt();
					break;
				case 12:
					// Any non-zero length is rejected with an exception.
					if (buffer.ReadVarInt() != 0L)
					{
						throw new PdfException(-1, "wrong length for disable_active_migration");
					}
					DisableActiveMigration = true;
					break;
				case 13:
					// The entry's value is read and discarded.
					buffer.ReadBytes((int)buffer.ReadVarInt());
					break;
				case 14:
					ActiveConnectionIdLimit = (int)buffer.ReadSizedVarInt();
					break;
				case 15:
					InitialSourceConnectionId = buffer.ReadBytes((int)buffer.ReadVarInt());
					break;
				case 17:
				{
					PacketBuffer versionBuffer = new PacketBuffer(buffer.ReadBytes((int)buffer.ReadVarInt()));
					Version = versionBuffer.ReadUInt32();
					// Each version takes four bytes: a 12-byte value gives Version plus two
					// others, and leftover bytes short of four are ignored.
					OtherVersions = new long[versionBuffer.Remaining() / 4];
					for (int i = 0; i < OtherVersions.Length; i++)
					{
						OtherVersions[i] = versionBuffer.ReadUInt32();
					}
					break;
				}
				default:
					// Unknown tags, including 16, are skipped using their length prefix.
					buffer.ReadBytes((int)buffer.ReadVarInt());
					break;
				}
			}
		}

		/// <summary>
		/// Leaves RetrySourceConnectionId, Version and OtherVersions unchanged.
		/// </summary>
		public void SetDefaults()
		{
			OriginalDestinationConnectionId = SecurityProviderBase.EmptyBytes;
			MaxIdleTimeout = 30000;
			StatelessResetToken = SecurityProviderBase.EmptyBytes;
			MaxUdpPayloadSize = 1252;
			InitialMaxData = 786432;
			InitialMaxStreamDataBidiLocal = 524288;
			InitialMaxStreamDataBidiRemote = 524288;
			InitialMaxStreamDataUni = 524288;
			InitialMaxStreamsBidi = 100;
			InitialMaxStreamsUni = 100;
			AckDelayExponent = 3;
			MaxAckDelay = 26;
			DisableActiveMigration = false;
			Reserved = 0;
			ActiveConnectionIdLimit = 4;
			InitialSourceConnectionId = SecurityProviderBase.EmptyBytes;
		}

		public override string ToString()
		{
			// preferred_address is printed as a fixed placeholder because its value is never
			// stored.
			return "original_destination_connection_id(" + ProtocolUtil.ToHex(OriginalDestinationConnectionId) + ") max_idle_timeout(" + MaxIdleTimeout.ToString() + ") stateless_reset_token(" + ProtocolUtil.ToHex(StatelessResetToken) + ") max_udp_payload_size(" + MaxUdpPayloadSize.ToString() + ") initial_max_data(" + InitialMaxData.ToString() + ") initial_max_stream_data_bidi_local(" + InitialMaxStreamDataBidiLocal.ToString() + ") initial_max_stream_data_bidi_remote(" + InitialMaxStreamDataBidiRemote.ToString() + ") initial_max_stream_data_uni(" + InitialMaxStreamDataUni.ToString() + ") initial_max_streams_bidi(" + InitialMaxStreamsBidi.ToString() + ") initial_max_streams_uni(" + InitialMaxStreamsUni.ToString() + ") ack_delay_exponent(" + AckDelayExponent.ToString() + ") max_ack_delay(" + MaxAckDelay.ToString() + ") disable_active_migration(" + DisableActiveMigration.ToString() + ") preferred_address(...) active_connection_id_limit(" + ActiveConnectionIdLimit.ToString() + ") initial_source_connection_id(" + ProtocolUtil.ToHex(InitialSourceConnectionId) + ") retry_source_connection_id(" + ProtocolUtil.ToHex(RetrySourceConnectionId) + ") version_information(" + Version.ToString() + ", " + ProtocolUtil.ToLongArrayString(OtherVersions) + ")";
		}
	}
}
