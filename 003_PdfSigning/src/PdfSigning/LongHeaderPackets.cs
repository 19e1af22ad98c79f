/*
 * Models QUIC long-header packets and the short-header packet, each moving its fields between a
 * PacketBuffer and the object. LongHeaderPacket reads and writes the shared prefix: first byte,
 * 32-bit version and two length-prefixed connection IDs. Each subtype then handles its own body.
 * It takes the client-side cipher from TlsConnection when writing and the server-side cipher when
 * reading, and leaves encryption, header protection and frame parsing to helpers in Packet.
 * ShortHeaderPacket also follows the key phase bit to choose between current, previous and rotated
 * application keys.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning
{
	internal class LongHeaderPacket : Packet
	{
		protected internal long Version;
		protected internal byte[] DestinationConnectionId = SecurityProviderBase.EmptyBytes;
		protected internal byte[] SourceConnectionId = SecurityProviderBase.EmptyBytes;
		public long GetVersion()
		{
			return Version;
		}

		public byte[] GetSourceConnectionId()
		{
			return SourceConnectionId;
		}

		public byte[] GetDestinationConnectionId()
		{
			return DestinationConnectionId;
		}

		public void SetVersion(long a)
		{
			Version = a;
		}

		public void SetSourceConnectionId(byte[] a)
		{
			SourceConnectionId = a;
		}

		public void SetDestinationConnectionId(byte[] a)
		{
			DestinationConnectionId = a;
		}

		protected internal void ReadHeader(PacketBuffer a)
		{
			// The version is masked to 32 bits, so a value with the high bit set reads as a large
			// positive long rather than a negative one.
			Flags = a.ReadByte() & 0xFF;
			Version = a.ReadInt() & 0xFFFFFFFF;
			int b = a.ReadByte() & 0xFF;
			// A zero length byte maps to the shared empty array instead of a zero-byte read, so an
			// empty ID matches the field's default.
			if (b == 0)
			{
				DestinationConnectionId = SecurityProviderBase.EmptyBytes;
			}
			else
			{
				DestinationConnectionId = a.ReadBytes(b);
			}
			b = a.ReadByte() & 0xFF;
			if (b == 0)
			{
				SourceConnectionId = SecurityProviderBase.EmptyBytes;
			}
			else
			{
				SourceConnectionId = a.ReadBytes(b);
			}
		}

		protected internal void WriteHeader(PacketBuffer a)
		{
			a.WriteByte(Flags);
			a.WriteInt(Version);
			// Each ID is written as a one-byte length followed by its bytes, mirroring the order
			// ReadHeader expects.
			a.WriteByte(DestinationConnectionId.Length);
			a.WriteBytes(DestinationConnectionId);
			a.WriteByte(SourceConnectionId.Length);
			a.WriteBytes(SourceConnectionId);
		}

		protected internal void AppendHeaderInfo(StringBuilder a)
		{
			a.Append("Ver(0x" + StringUtil.FormatHex(Version, 4) + "), Src(" + ProtocolUtil.ToHex(SourceConnectionId) + "), Dest(" + ProtocolUtil.ToHex(DestinationConnectionId) + ")");
		}
	}

	/// <summary>
	/// Carries a list of 32-bit versions after the header and has no packet number, length field or
	/// encryption. The parameterless constructor serves parsing; the other builds a packet to send.
	/// </summary>
	internal class VersionNegotiationPacket : LongHeaderPacket
	{
		long[] supportedVersions;

		public VersionNegotiationPacket()
		{
		}

		public VersionNegotiationPacket(long[] a)
		{
			Flags = Packet.LongHeaderBit;
			supportedVersions = a;
		}

		public long[] GetSupportedVersions()
		{
			return supportedVersions;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			WriteHeader(a);
			for (int i = 0; i < supportedVersions.Length; ++i)
			{
				a.WriteInt(supportedVersions[i]);
			}
			// EncodedLength here is the buffer's absolute position, not a difference from a start
			// offset as in the encrypted packet types.
			EncodedLength = a.GetPosition();
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			ReadHeader(a);
			// Everything after the header is read as 4-byte versions. For example, 10 remaining
			// bytes give 2 versions and leave 2 bytes unread.
			supportedVersions = new long[a.GetRemaining() / 4];
			for (int i = 0; i < supportedVersions.Length; ++i)
			{
				supportedVersions[i] = a.ReadInt() & 0xFFFFFFFF;
			}
			EncodedLength = a.GetPosition();
		}

		public string ToString16()
		{
			var a = new StringBuilder();
			a.Append("[VERSION_NEG] ");
			AppendHeaderInfo(a);
			a.Append(", SupportedVers(");
			for (int i = 0; i < supportedVersions.Length; ++i)
			{
				a.Append(i > 0 ? ", " : "");
				a.Append(StringUtil.FormatHex(supportedVersions[i], 4));
			}
			a.Append(")");
			return a.ToString();
		}
	}

	/// <summary>
	/// Initial packets carry a token before the sized, encrypted payload. Writing uses the client
	/// initial cipher and reading uses the server initial cipher.
	/// </summary>
	internal class InitialPacket : LongHeaderPacket
	{
		byte[] token = SecurityProviderBase.EmptyBytes;

		public byte[] GetToken()
		{
			return token;
		}

		public void SetToken(byte[] a)
		{
			token = a;
		}

		public InitialPacket(long a)
		{
			// The type bits depend on the version: ZeroRttPacketTypeV2 for 0x6B3343CF and
			// InitialPacketTypeV1 otherwise. ParsePacket applies the matching mapping when
			// reading.
			Flags = a == 0x6B3343CF ? Packet.ZeroRttPacketTypeV2 : Packet.InitialPacketTypeV1;
			SetVersion(a);
		}

		public override int GetEncryptionLevel()
		{
			return 0;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			// The start position is kept so that header protection can rewrite the first byte and
			// EncodedLength measures this packet alone.
			int c = a.GetPosition();
			WriteHeader(a);
			a.WriteLengthPrefixedBytes(token);
			WriteSizedPayload(a, c, b.ClientInitialCipherAccess());
			EncodedLength = a.GetPosition() - c;
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			ReadHeader(a);
			// The token length is a varint. It is checked against the remaining bytes before the
			// cast to int, so a negative or oversized value fails before any bytes are read.
			long d = a.ReadVarInt();
			if (d < 0 || d > a.GetRemaining())
			{
				throw new PdfException("Invalid token length: " + d);
			}
			token = a.ReadBytes((int)d);
			ParseProtectedPayload(a, c, b.ServerInitialCipherAccess());
			EncodedLength = a.GetPosition() - c;
		}

		public string ToString11()
		{
			var a = new StringBuilder();
			a.Append("[INITIAL    ] ");
			AppendHeaderInfo(a);
			a.Append(", Token(" + ProtocolUtil.ToHex(token) + ")");
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);
			return a.ToString();
		}
	}

	/// <summary>
	/// Retry packets have no packet number or encryption. After the header come a token and a final
	/// 16-byte integrity tag.
	/// </summary>
	internal class RetryPacket : LongHeaderPacket
	{
		byte[] headerBytes = SecurityProviderBase.EmptyBytes;
		byte[] token = SecurityProviderBase.EmptyBytes;
		byte[] integrityTag = SecurityProviderBase.EmptyBytes;

		public RetryPacket(long a)
		{
			// As with the other long-header constructors, version 0x6B3343CF selects different
			// type bits, here InitialPacketTypeV1.
			Flags = a == 0x6B3343CF ? Packet.InitialPacketTypeV1 : Packet.RetryPacketTypeV1;
			SetVersion(a);
		}

		public byte[] GetHeaderBytes()
		{
			return headerBytes;
		}

		public byte[] GetToken()
		{
			return token;
		}

		public void SetToken(byte[] a)
		{
			token = a;
		}

		public byte[] GetIntegrityTag()
		{
			return integrityTag;
		}

		public void SetIntegrityTag(byte[] a)
		{
			integrityTag = a;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			WriteHeader(a);
			a.WriteBytes(token);
			a.WriteBytes(integrityTag);
			EncodedLength = a.GetPosition();
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			ReadHeader(a);
			if (a.GetRemaining() < 16)
			{
				throw new PdfException("Invalid retry packet length: " + a.GetRemaining());
			}
			// All but the last 16 bytes are the token. headerBytes then copies everything from the
			// packet start through the token's end, that is, all but the tag. For example, 40
			// bytes after the header give a 24-byte token and a 16-byte tag.
			token = a.ReadBytes(a.GetRemaining() - 16);
			headerBytes = a.GetBytes(c, a.GetPosition() - c);
			integrityTag = a.ReadRemaining();
			EncodedLength = a.GetPosition() - c;
		}

		public string ToString3()
		{
			var a = new StringBuilder();
			a.Append("[RETRY      ] ");
			AppendHeaderInfo(a);
			a.Append(", Token(" + ProtocolUtil.ToHex(token) + ")");
			return a.ToString();
		}
	}

	internal class HandshakePacket : LongHeaderPacket
	{
		public HandshakePacket(long a)
		{
			// Version 0x6B3343CF writes RetryPacketTypeV1 bits here, matching the mapping
			// ParsePacket uses for that version.
			Flags = a == 0x6B3343CF ? Packet.RetryPacketTypeV1 : Packet.HandshakePacketTypeV1;
			SetVersion(a);
		}

		public override int GetEncryptionLevel()
		{
			return 1;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			WriteHeader(a);
			WriteSizedPayload(a, c, b.ClientHandshakeCipherAccess());
			EncodedLength = a.GetPosition() - c;
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			ReadHeader(a);
			try
			{
				// Handshake keys are derived before the payload is parsed. Any failure is rethrown
				// as a PdfException that carries the original message.
				b.DeriveHandshakeKeys();
			}
			catch (Exception ex)
			{
				throw new PdfException("Failed to compute handshake keys: " + PdfException.GetMessage(ex));
			}
			ParseProtectedPayload(a, c, b.ServerHandshakeCipherAccess());
			EncodedLength = a.GetPosition() - c;
		}

		public string ToString14()
		{
			var a = new StringBuilder();
			a.Append("[HANDSHAKE  ] ");
			AppendHeaderInfo(a);
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);
			return a.ToString();
		}
	}

	internal class ZeroRttPacket : LongHeaderPacket
	{
		public ZeroRttPacket(long a)
		{
			Flags = a == 0x6B3343CF ? Packet.HandshakePacketTypeV1 : Packet.ZeroRttPacketTypeV1;
			SetVersion(a);
		}

		public override int GetEncryptionLevel()
		{
			return 2;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			WriteHeader(a);
			// 0-RTT payloads use InitialCipher for writing and InitialCipherState for reading, not
			// the handshake or application ciphers.
			WriteSizedPayload(a, c, b.InitialCipher());
			EncodedLength = a.GetPosition() - c;
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			ReadHeader(a);
			ParseProtectedPayload(a, c, b.InitialCipherState());
			EncodedLength = a.GetPosition() - c;
		}

		public string ToString22()
		{
			var a = new StringBuilder();
			a.Append("[0-RTT      ] ");
			AppendHeaderInfo(a);
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);
			return a.ToString();
		}
	}

	/// <summary>
	/// Short-header packets have no version or length field, so the payload runs to the end of the
	/// buffer. The destination ID is written as is but always read as exactly 8 bytes.
	/// </summary>
	internal class ShortHeaderPacket : Packet
	{
		protected internal byte[] DestinationConnectionId = SecurityProviderBase.EmptyBytes;

		public ShortHeaderPacket()
		{
			Flags = ShortHeaderPacketType;
		}

		public override int GetEncryptionLevel()
		{
			return 2;
		}

		public byte[] GetDestinationConnectionId()
		{
			return DestinationConnectionId;
		}

		public void SetDestinationConnectionId(byte[] a)
		{
			DestinationConnectionId = a;
		}

		public override void WriteTo(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			// The current key phase from TlsConnection is placed in bit 0x04 of the first byte
			// before that byte is written.
			Flags |= b.GetKeyPhase() << 2;
			a.WriteByte(Flags);
			a.WriteBytes(DestinationConnectionId);
			try
			{
				b.DeriveApplicationKeys();
			}
			catch (Exception ex)
			{
				throw new PdfException("Failed to compute app keys: " + PdfException.GetMessage(ex));
			}
			// WritePayload writes no length field, unlike WriteSizedPayload in the long-header
			// types.
			WritePayload(a, c, b.ClientApplicationCipherAccess());
			EncodedLength = a.GetPosition() - c;
		}

		public override void ReadFrom(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			Flags = a.ReadByte() & 0xFF;
			DestinationConnectionId = a.ReadBytes(8);
			CipherState2 keys;
			try
			{
				b.DeriveApplicationKeys();
			}
			catch (Exception ex)
			{
				throw new PdfException("Failed to compute app keys: " + PdfException.GetMessage(ex));
			}
			keys = b.ServerApplicationCipherAccess();
			// n counts every byte after the destination ID: packet number, ciphertext and the
			// 16-byte tag.
			int n = a.GetRemaining();
			try
			{
				// Header protection has to be removed first, because the packet number and key
				// phase bit are only readable after that.
				ReadPacketNumber(a, c, keys);
				// Once the key update time has passed, the update ends and the current keys are
				// used. Before that, packets numbered below the one that started the update still
				// decrypt with the previous cipher.
				if (b.IsKeyUpdating())
				{
					if (Clock.Now2() >= b.GetKeyUpdateTime())
					{
						b.EndKeyUpdate();
					}
					else
					{
						keys = PacketNumber < b.GetKeyUpdatePacketNumber() ? b.GetPreviousCipher() : keys;
					}
				}
				else if (((Flags & 0x04) >> 2) != b.GetKeyPhase())
				{
					// With no update in progress, a key phase bit that differs from the current
					// phase starts one. The keys rotate, the packet number and new phase are
					// recorded, and this packet decrypts with the new server keys.
					b.RotateKeys();
					b.StartKeyUpdate(PacketNumber,  ((Flags & 0x04) >> 2));
					keys = b.ServerApplicationCipherAccess();
				}
				DecryptPayload(a, c, n, keys);
			}
			catch (Exception ex)
			{
				// Any failure in unmasking, key selection or decryption is wrapped in a
				// PdfException.
				throw new PdfException(ex);
			}
			EncodedLength = a.GetPosition() - c;
		}

		public string ToString8()
		{
			var a = new StringBuilder();
			a.Append("[APP        ] ");
			a.Append("PkNum(" + PacketNumber + ") ");
			a.Append("KeyPhaseBit(" + ((Flags & 0x04) >> 2) + ")");
			AppendFrames(a);
			return a.ToString();
		}
	}
}
