/*
 * Base type for QUIC packets, holding flags, packet number and frames plus the shared
 * packet-protection steps. ParsePacket reads the first byte and version, builds the matching
 * subtype and lets it read itself. Subtypes call ParseProtectedPayload, or ReadPacketNumber then
 * DecryptPayload, when reading, and WriteSizedPayload or WritePayload when writing. These helpers
 * remove or apply header protection, encode and decode truncated packet numbers against the cipher
 * state's packetNumber, and build each nonce from the cipher's IV. Removing header protection
 * rewrites the buffer in place.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning
{
	internal class Packet
	{
		public const int MaxDatagramSize = 1500;
		public const int LongHeaderBit  = 0x80;
		public const int InitialPacketTypeV1  = 0xC0;
		public const int ZeroRttPacketTypeV1  = 0xD0;
		public const int HandshakePacketTypeV1  = 0xE0;
		public const int RetryPacketTypeV1  = 0xF0;
		public const int ZeroRttPacketTypeV2   = 0xD0;
		public const int HandshakePacketTypeV2  = 0xE0;
		public const int RetryPacketTypeV2  = 0xF0;
		public const int InitialPacketTypeV2  = 0xC0;
		public const int ShortHeaderPacketType = 0x40;

		protected internal long PacketNumber;
		protected internal ObjectList Frames;

		public int GetFlags()
		{
			return Flags;
		}

		public long GetPacketNumber()
		{
			return PacketNumber;
		}

		public void SetPacketNumber(long a)
		{
			PacketNumber = a;
		}

		public int GetFrameCount()
		{
			if (Frames != null) return Frames.Count;
			return 0;
		}

		public int GetEncodedLength()
		{
			return EncodedLength;
		}

		public ObjectList GetFrames()
		{
			return Frames;
		}

		public bool IsLongHeader()
		{
			return (Flags & LongHeaderBit) == LongHeaderBit;
		}

		/// <summary>
		/// Frames is created on first add, so GetFrames returns null for a packet with no frames
		/// while GetFrameCount returns 0.
		/// </summary>
		public void AddFrame(Frame a)
		{
			if (Frames == null) Frames = new ObjectList();
			Frames.Add(a);
		}

		public virtual int GetEncryptionLevel()
		{
			return -1;
		}

		/// <summary>
		/// This check defers to each frame's own IsAckEliciting. IsAckEliciting below instead
		/// counts every frame other than AckFrame and ConnectionCloseFrame. Both return false when
		/// there are no frames.
		/// </summary>
		public bool HasAckElicitingFrame()
		{
			for (int a = 0; Frames != null && a < Frames.Count; ++a)
			{
				if (((Frame)Frames[a]).IsAckEliciting())
				{
					return true;
				}
			}
			return false;
		}

		public virtual bool IsAckEliciting()
		{
			for (int a = 0; Frames != null && a < Frames.Count; ++a)
			{
				var b = (Frame)Frames[a];
				if (!(b is AckFrame) && !(b is ConnectionCloseFrame))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Classifies the packet at the current position without moving it. Version zero gives
		/// LongHeaderBit for version negotiation; otherwise the high nibble picks a V1 type. A long
		/// header with nibble 0x8 to 0xB gives -1, and any byte without the long bit gives
		/// ShortHeaderPacketType.
		/// </summary>
		public static int PeekPacketType(PacketBuffer a)
		{
			int b = a.GetPosition();
			int c = a.GetByte(b) & 0xff;
			if ((c & LongHeaderBit)  == LongHeaderBit)
			{
				if (a.GetInt(b + 1) == 0x00)
				{
					return LongHeaderBit;
				}
				if ((c & 0xF0) == (InitialPacketTypeV1 & 0xF0))
				{
					return InitialPacketTypeV1;
				}
				if ((c & 0xF0) == (ZeroRttPacketTypeV1 & 0xF0))
				{
					return ZeroRttPacketTypeV1;
				}
				if ((c & 0xF0) == (HandshakePacketTypeV1 & 0xF0))
				{
					return HandshakePacketTypeV1;
				}
				if ((c & 0xF0) == (RetryPacketTypeV1 & 0xF0))
				{
					return RetryPacketTypeV1;
				}
			}
			else
			{
				return ShortHeaderPacketType;
			}
			return -1;
		}

		public static Packet ParsePacket(PacketBuffer a, TlsConnection b)
		{
			int c = a.GetPosition();
			int d = a.GetByte(c) & 0xff;
			if ((d & LongHeaderBit) == LongHeaderBit)
			{
				int e = a.GetInt(c + 1);
				// Version 0 means version negotiation, which is recognised before any type bits
				// are examined.
				if (e == 0x00)
				{
					var a2 = new VersionNegotiationPacket();
					a2.ReadFrom(a, b);
					return a2;
				}
				else if (e == 0x01)
				{
					// For version 1, the high nibble of the first byte maps directly to the V1
					// type constants.
					LongHeaderPacket f = null;
					if ((d & 0xF0) == (InitialPacketTypeV1 & 0xF0))
					{
						f = new InitialPacket(e);
					}
					else if ((d & 0xF0) == (ZeroRttPacketTypeV1 & 0xF0))
					{
						f = new ZeroRttPacket(e);
					}
					else if ((d & 0xF0) == (HandshakePacketTypeV1 & 0xF0))
					{
						f = new HandshakePacket(e);
					}
					else if ((d & 0xF0) == (RetryPacketTypeV1 & 0xF0))
					{
						f = new RetryPacket(e);
					}
					f.ReadFrom(a, b);
					return f;
				}
				else if (e == 0x6B3343CF)
				{
					// For version 0x6B3343CF the nibbles map differently: 0xD to Initial, 0xE to
					// 0-RTT, 0xF to Handshake and 0xC to Retry. This matches the flags each
					// constructor writes for that version.
					LongHeaderPacket f = null;
					if ((d & 0xF0) == (ZeroRttPacketTypeV1 & 0xF0))
					{
						f = new InitialPacket(e);
					}
					else if ((d & 0xF0) == (HandshakePacketTypeV1 & 0xF0))
					{
						f = new ZeroRttPacket(e);
					}
					else if ((d & 0xF0) == (RetryPacketTypeV1 & 0xF0))
					{
						f = new HandshakePacket(e);
					}
					else if ((d & 0xF0) == (InitialPacketTypeV1 & 0xF0))
					{
						f = new RetryPacket(e);
					}
					f.ReadFrom(a, b);
					return f;
				}
				else
				{
					// Any other version is rejected with code 0x3E9.
					throw new PdfException(0x3E9, "Unsupported QUIC Version: " + e);
				}
			}
			// A first byte without the long-header bit parses as a short-header packet.
			var f2 = new ShortHeaderPacket();
			f2.ReadFrom(a, b);
			return f2;
		}

		public virtual void ReadFrom(PacketBuffer a, TlsConnection b) { }
		public virtual void WriteTo(PacketBuffer a, TlsConnection b) { }

		/// <summary>
		/// Flags defaults to the long-header bit, and EncodedLength stays -1 until a read or write
		/// sets it.
		/// </summary>
		protected internal int Flags = LongHeaderBit;
		protected internal int EncodedLength = -1;

		protected internal void ParseProtectedPayload(PacketBuffer a, int b, CipherState2 c)
		{
			// The length varint covers the packet number, frames and tag. It is bounds-checked
			// against the remaining bytes before the cast to int.
			long l = a.ReadVarInt();
			if (l < 0 || l > a.GetRemaining())
			{
				throw new PdfException("Invalid payload length: " + l);
			}
			int d = (int)l;
			try
			{
				ReadAndDecryptPayload(a, b, d, c);
			}
			catch (Exception ex)
			{
				throw new PdfException("Failed to parse payload: " + PdfException.GetMessage(ex));
			}
		}

		protected internal void ReadPacketNumber(PacketBuffer a, int b, CipherState2 c)
		{
			PacketNumber = RemoveHeaderProtection(a, b, c);
		}

		protected internal void DecryptPayload(PacketBuffer a, int b, int c, CipherState2 d)
		{
			// The two low flag bits, readable only after header protection is removed, give the
			// packet number length minus one.
			int e = ((Flags & 3) + 1);
			CheckPayloadLength(a, c, e);
			// The associated data is every byte from the packet start through the packet number,
			// taken after unmasking.
			byte[] o = a.GetBytes(b, a.GetPosition() - b);
			byte[] p = BuildNonce(d.iv, PacketNumber);
			// The ciphertext is the length minus the packet number bytes and the 16-byte tag. For
			// example, a length of 118 with a 2-byte packet number leaves 100 ciphertext bytes.
			byte[] t5 = a.ReadBytes(c - e - 16);
			byte[] z0 = a.ReadBytes(16);
			// SealPayload receives the ciphertext, associated data, nonce and tag, and the bytes
			// it returns are parsed as frames.
			byte[] q1 = d.SealPayload(t5, o, p, z0);
			Frames = Frame.ParseFrames(q1);
		}

		protected internal void WriteSizedPayload(PacketBuffer a, int b, CipherState2 c)
		{
			byte[] d = SerializeFrames();
			// The length field counts packet number bytes, frame bytes and a 16-byte tag. Example:
			// 100 frame bytes with a 2-byte packet number give 100 + 2 + 16 = 118.
			int e = d.Length + GetPacketNumberLength(PacketNumber, c) + 16;
			a.WriteVarInt(e);
			try
			{
				EncryptPayload(a, b, d, c);
			}
			catch (Exception ex)
			{
				throw new PdfException(ex);
			}
		}

		protected internal void WritePayload(PacketBuffer a, int b, CipherState2 c)
		{
			byte[] d = SerializeFrames();
			int e = d.Length + GetPacketNumberSize() + 16;
			try
			{
				EncryptPayload(a, b, d, c);
			}
			catch (Exception ex)
			{
				throw new PdfException(ex);
			}
		}

		protected internal void AppendFrames(StringBuilder a)
		{
			if (Frames != null && Frames.Count > 0)
			{
				for (int b = 0; b < Frames.Count; ++b)
				{
					var c = (Frame)Frames[b];
					a.Append(" " + c.ToString());
				}
			}
		}

		/// <summary>
		/// Runs the same steps as ReadPacketNumber followed by DecryptPayload, for packets whose
		/// length field bounds the payload.
		/// </summary>
		void ReadAndDecryptPayload(PacketBuffer a, int b, int c, CipherState2 d)
		{
			PacketNumber = RemoveHeaderProtection(a, b, d);
			int e = ((Flags & 3) + 1);
			CheckPayloadLength(a, c, e);
			byte[] o = a.GetBytes(b, a.GetPosition() - b);
			byte[] p = BuildNonce(d.iv, PacketNumber);
			byte[] t5 = a.ReadBytes(c - e - 16);
			byte[] z0 = a.ReadBytes(16);
			byte[] q1 = d.SealPayload(t5, o, p, z0);
			Frames = Frame.ParseFrames(q1);
		}

		void CheckPayloadLength(PacketBuffer a, int c, int e)
		{
			// c is the length field and e is the packet number length. What follows the packet
			// number must hold at least the 16-byte tag and must not exceed the bytes left in the
			// buffer.
			if (c - e < 16 || c - e > a.GetRemaining())
			{
				throw new PdfException("Invalid payload length: " + c);
			}
		}

		void EncryptPayload(PacketBuffer a, int b, byte[] c, CipherState2 d)
		{
			// e marks where the packet number starts. Header protection later takes its sample
			// relative to this offset.
			int e = a.GetPosition();
			int o = GetPacketNumberLength(PacketNumber, d);
			if (o == 1)
			{
				a.WriteByte((int)(PacketNumber & 0xFF));
			}
			else if (o == 2)
			{
				a.WriteShort((int)(PacketNumber & 0xFFFF));
			}
			else if (o == 3)
			{
				a.WriteInt24((int)(PacketNumber & 0xFFFFFF));
			}
			else if (o == 4)
			{
				a.WriteInt(PacketNumber);
			}
			// The packet number length minus one goes into the two low bits of the first byte in
			// the buffer, while the Flags field keeps its own value.
			int p = Flags | (byte)(o - 1);
			a.SetByte(b, (byte)(p & 0xFF));
			// The associated data is the header from the start through the packet number, taken
			// before any protection is applied.
			byte[] t5 = a.GetBytes(b, a.GetPosition() - b);
			byte[] z0 = BuildNonce(d.iv, PacketNumber);
			byte[] q1 = d.OpenPayload(c, t5, z0);
			a.WriteBytes(q1);
			// Header protection is applied last because its sample comes from the encrypted
			// payload just written.
			ApplyHeaderProtection(a, b, e, d);
		}

		long RemoveHeaderProtection(PacketBuffer a, int b, CipherState2 c)
		{
			int d = a.GetPosition();
			// The 16-byte sample starts 4 bytes after the packet number offset, which is the
			// current position. This lets it be taken before the packet number length is known.
			byte[] e = a.GetBytes(d + 4, 16);
			byte[] o = c.ApplyHeaderMask(e);
			// Long headers mask the low 4 bits of the first byte and short headers the low 5. The
			// unmasked byte is written back, so later reads of the associated data see it.
			if (IsLongHeader())
			{
				Flags ^= o[0] & 0x0F;
			}
			else
			{
				Flags ^= o[0] & 0x1F;
			}
			a.SetByte(b, (byte)(Flags & 0xFF));
			int p = Flags & 0x03;
			d = a.GetPosition();
			// Only as many packet number bytes as the unmasked length bits name are XORed, using
			// mask bytes 1 onward.
			for (int t5 = 0; t5 <= p; ++t5)
			{
				a.SetByte(d + t5, (byte)((a.GetByte(d + t5) ^ o[1 + t5]) & 0xFF));
			}
			long z0 = 0;
			if (p == 0)
			{
				z0 = a.ReadByte() & 0xFF;
			}
			else if (p == 1)
			{
				z0 = a.ReadShort() & 0xFFFF;
			}
			else if (p == 2)
			{
				z0 = a.ReadInt24();
			}
			else if (p == 3)
			{
				z0 = a.ReadInt();
			}
			return DecodePacketNumber(z0, p + 1, c);
		}

		void ApplyHeaderProtection(PacketBuffer a, int b, int c, CipherState2 d)
		{
			int e = a.GetByte(b);
			int o = e & 0x03;
			byte[] p = a.GetBytes(c + 4, 16);
			byte[] t5 = d.ApplyHeaderMask(p);
			if (IsLongHeader())
			{
				e ^= t5[0] & 0x0F;
			}
			else
			{
				e ^= t5[0] & 0x1F;
			}
			a.SetByte(b, (byte)(e & 0xFF));
			for (int z0 = 0; z0 <= o; ++z0)
			{
				a.SetByte(c + z0, (byte)((a.GetByte(c + z0) ^ t5[1 + z0]) & 0xFF));
			}
		}

		int GetPacketNumberLength(long a, CipherState2 b)
		{
			// The count of bits needed for the distance from the cipher state's packetNumber is
			// rounded up to whole bytes. For example, 5 with packetNumber 2 gives 3, which needs 2
			// bits and so 1 byte. With packetNumber below 0, 300 gives 301, which needs 9 bits and
			// so 2 bytes.
			long c = b.packetNumber < 0 ? a + 1 : a - b.packetNumber;
			int d = 1;
			for (; c > 1; c >>= 1, ++d) ;
			return (d + 7) / 8;
		}

		long DecodePacketNumber(long a, int b, CipherState2 c)
		{
			// Picks the value nearest the expected next number whose low bits equal the truncated
			// ones. For example, packetNumber 250 gives an expected 251; with 1 byte and truncated
			// value 2 the window is 256, the candidate is 2, and 2 <= 251 - 128, so 258 is
			// returned.
			int d = b * 8;
			long e = c.packetNumber + 1;
			long o = 1L << d;
			long p = o / 2;
			long t5 = o - 1;
			long z0 = (e & ~t5) | a;
			// The 0x4000000000000000 bound keeps the upward correction inside the 62-bit packet
			// number range, and the >= o test keeps the downward one from going negative.
			if (z0 <= e - p && z0 < 0x4000000000000000L - o) return z0 + o;
			if (z0 > e + p && z0 >= o) return z0 - o;
			return z0;
		}

		byte[] BuildNonce(byte[] a, long b)
		{
			var c = new byte[a.Length];
			// The packet number fills the last 8 bytes of a zeroed array as long as the IV, and
			// the whole array is then XORed with the IV.
			StringUtil.PutLong(b, c, c.Length - 8, 8);
			for (int d = 0; d < c.Length; ++d)
			{
				c[d] ^= a[d];
			}
			return c;
		}

		/// <summary>
		/// Returns the smallest size from 1 to 4 bytes that holds the packet number, or -1 above 32
		/// bits.
		/// </summary>
		int GetPacketNumberSize()
		{
			if (PacketNumber <= 255) return 1;
			if (PacketNumber <= 65535) return 2;
			if (PacketNumber <= 16777215) return 3;
			if (PacketNumber <= 4294967295) return 4;
			return -1;
		}

		byte[] SerializeFrames()
		{
			var a = new PacketBuffer();
			// Frames are serialized in list order into a fresh buffer.
			for (int b = 0; b < Frames.Count; ++b)
			{
				((Frame)Frames[b]).Write(a);
			}
			return a.ToArray();
		}

		protected internal void OnTrace(string a)
		{
		}
	}
}
