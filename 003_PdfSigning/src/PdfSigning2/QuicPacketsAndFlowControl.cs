/*
 * Models QUIC-style packets together with the flow-control and congestion accounting that
 * surrounds sending and receiving them. Packet.ParsePacket reads the first byte's top bit and the
 * four-byte version field, then builds a subclass. For encrypted types, that subclass's ReadFrom
 * reads the header, removes header protection, recovers the full packet number and decrypts the
 * frames with a PacketProtector taken from the TlsHandshake. WriteTo runs the reverse: it writes
 * the truncated packet number, encrypts the frames, and then masks the header. StreamFlowControl
 * forwards each received offset, byte read and byte sent to the shared ConnectionFlowControl, so
 * both per-stream and connection limits apply. CongestionController and both flow-control classes
 * read the RttEstimator that the ConnectionContext hands out.
 */
using System;

using App.CertificateStorage;

namespace PdfSigning2 {
  /// <summary>
  /// Base for every packet kind. It holds the first header byte (Flags), the full packet number and
  /// the frame list, and it provides the protection and encryption steps that subclasses call from
  /// ReadFrom and WriteTo.
  /// </summary>
  internal class Packet {
    public const int MaxPayloadSize = 1500;
    public const int LongHeaderFlag = 128;
    public const int InitialType = 192;
    public const int ZeroRttType = 208;
    public const int HandshakeType = 224;
    public const int RetryType = 240;
    /// <summary>
    /// These draft constants have the same values as the plain type constants above. ParsePacket
    /// does not use them; it maps types for the second accepted version with literal numbers
    /// instead.
    /// </summary>
    public const int ZeroRttTypeDraft = 208;
    public const int HandshakeTypeDraft = 224;
    public const int RetryTypeDraft = 240;
    public const int InitialTypeDraft = 192;
    public const int VersionNegotiationType = 64;
    /// <summary>
    /// Full, untruncated packet number. It is set through SetPacketNumber before writing, or
    /// recovered by RemoveHeaderProtection while reading.
    /// </summary>
    protected internal long PacketNumber;
    /// <summary>
    /// Stays null until AddFrame or a decryption fills it. GetFrameCount, HasAckElicitingFrame and
    /// AppendFrames all treat null as an empty list.
    /// </summary>
    protected internal ObjectList Frames;
    public int GetFlags() {
      return Flags;
    }

    public long GetPacketNumber() {
      return PacketNumber;
    }

    public void SetPacketNumber(long packetNumber) {
      PacketNumber = packetNumber;
    }

    public int GetFrameCount() {
      if (Frames != null) {
        return Frames.Count;
      }
      return 0;
    }

    public int GetLength() {
      return Length;
    }

    public ObjectList GetFrames() {
      return Frames;
    }

    /// <summary>
    /// The header form is bit 128 of the first byte. Because Flags defaults to 128, a plain Packet
    /// counts as long-header.
    /// </summary>
    public bool IsLongHeader() {
      return (Flags & LongHeaderFlag) == LongHeaderFlag;
    }

    public void AddFrame(Frame frame) {
      if (Frames == null) {
        Frames = new ObjectList();
      }
      Frames.Add(frame);
    }

    public virtual int GetPacketType() {
      return -1;
    }

    public bool HasAckElicitingFrame() {
      for (int i = 0; Frames != null && i < Frames.Count; i++) {
        if (((Frame)Frames[i]).IsAckEliciting()) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Every frame except ACK and CONNECTION_CLOSE counts as retransmittable. A null or empty list
    /// gives false.
    /// </summary>
    public virtual bool HasRetransmittableFrames() {
      for (int i = 0; Frames != null && i < Frames.Count; i++) {
        Frame frame = (Frame)Frames[i];
        if (!(frame is AckFrame) && !(frame is ConnectionCloseFrame)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Reads the first byte and the following four bytes by index from the current position. A zero
    /// version yields 128, and otherwise the upper nibble picks the type. For example, first byte
    /// 0xE3 &amp; 240 = 224 gives HandshakeType. A first byte with the top bit clear yields 64.
    /// </summary>
    public static int ReadHeaderType(VarIntBuffer buffer) {
      int position = buffer.GetPosition();
      int firstByte = buffer.GetByte(position) & 255;
			
      if ((firstByte & LongHeaderFlag) == LongHeaderFlag) {
        // long header
        if (buffer.GetInt32(position + 1) == 0) {
          return LongHeaderFlag;
        } else if ((firstByte & 240) == InitialType) {
          return InitialType;
        } else if ((firstByte & 240) == ZeroRttType) {
          return ZeroRttType;
        } else if ((firstByte & 240) == HandshakeType) {
          return HandshakeType;
        } else if ((firstByte & 240) == RetryType) {
          return RetryType;
        }
      } else {
        return VersionNegotiationType;
			}
      
      return -1;
    }

    /// <summary>
    /// For version 1, the upper nibble maps 192 to Initial, 208 to 0-RTT, 224 to Handshake and 240
    /// to Retry. For the second accepted version the same nibbles are rotated: 208 is Initial, 224
    /// is 0-RTT, 240 is Handshake and 192 is Retry, which matches the flags each constructor picks.
    /// Any other nonzero version throws with code 1001.
    /// </summary>
    public static Packet ParsePacket(VarIntBuffer buffer, TlsHandshake handshake) {
      int position = buffer.GetPosition();
      int firstByte = buffer.GetByte(position) & 255;
		
      if ((firstByte & LongHeaderFlag) == LongHeaderFlag) {
        // long header
        int version = buffer.GetInt32(position + 1);
        if (version == 0) {
          VersionNegotiationPacket negotiation = new VersionNegotiationPacket();
          negotiation.ReadFrom(buffer, handshake);
          return negotiation;
        }
        LongHeaderPacket packet = null;
        if (version == 1L) {
          if ((firstByte & 240) == 192) {
            packet = new InitialPacket(version);
          } else if ((firstByte & 240) == 208) {
            packet = new ZeroRttPacket(version);
          } else if ((firstByte & 240) == 224) {
            packet = new HandshakePacket(version);
          } else if ((firstByte & 240) == 240) {
            packet = new RetryPacket(version);
          }
          packet.ReadFrom(buffer, handshake);
          return packet;
        }
        if (version == 1798521807L) {
          if ((firstByte & 240) == 208) {
            packet = new InitialPacket(version);
          } else if ((firstByte & 240) == 224) {
            packet = new ZeroRttPacket(version);
          } else if ((firstByte & 240) == 240) {
            packet = new HandshakePacket(version);
          } else if ((firstByte & 240) == 192) {
            packet = new RetryPacket(version);
          }
          packet.ReadFrom(buffer, handshake);
          return packet;
        }
        // Reached only when the version is neither zero nor one of the two accepted values.
        throw new EngineException(1001, "Unsupported QUIC Version: " + version.ToString());
      } else {
        ShortHeaderPacket shortPacket = new ShortHeaderPacket();
        shortPacket.ReadFrom(buffer, handshake);
        return shortPacket;
			}
    }

    public virtual void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
    }

    public virtual void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
    }

    /// <summary>
    /// The varint length field covers the packet-number bytes, the ciphertext and the 16-byte tag.
    /// A negative value, or one longer than the bytes left, is rejected before decrypting. Any
    /// decryption or parse failure is rethrown as an EngineException carrying the inner message.
    /// </summary>
    protected internal void ReadEncryptedPayload(VarIntBuffer buffer, int headerStart, PacketProtector protector) {
      long payloadLength = buffer.ReadVarInt();
      if (payloadLength < 0L || payloadLength > buffer.GetRemainingLength()) {
        throw new EngineException("Invalid payload length: " + payloadLength.ToString());
      }
			try {
      	DecryptPayload(buffer, headerStart, (int)payloadLength, protector);
			} catch (Exception ex) {
				throw new EngineException("Failed to parse payload: " + EngineException.GetErrorMessage(ex));
			}
    }

    /// <summary>
    /// Short-header packets have no length field. They unmask and read the packet number first, so
    /// that the key phase bit can be checked before a decryption key is chosen.
    /// </summary>
    protected internal void ReadProtectedPacketNumber(VarIntBuffer buffer, int headerStart, PacketProtector protector) {
      PacketNumber = RemoveHeaderProtection(buffer, headerStart, protector);
    }

    /// <summary>
    /// Expects header protection to be removed already, with the position just past the packet
    /// number. The associated data is the header from headerStart through that position, unmasked
    /// packet number included. Example: payloadLength 100 with a 2-byte packet number leaves 82
    /// ciphertext bytes and a 16-byte tag.
    /// </summary>
    protected internal void DecryptFrames(VarIntBuffer buffer, int headerStart, int payloadLength, PacketProtector protector) {
      int packetNumberLength = (Flags & 3) + 1;
      CheckCiphertextLength(buffer, payloadLength, packetNumberLength);
      byte[] header = buffer.GetBytes(headerStart, buffer.GetPosition() - headerStart);
      byte[] nonce = ComputeNonce(protector.Iv, PacketNumber);
      byte[] ciphertext = buffer.ReadBytes(payloadLength - packetNumberLength - 16);
      byte[] tag = buffer.ReadBytes(16);
      byte[] plaintext = protector.Decrypt(ciphertext, header, nonce, tag);
      Frames = Frame.ParseFrames(plaintext);
    }

    /// <summary>
    /// The length field is frame bytes plus packet-number length plus the 16-byte tag. For example,
    /// 50 frame bytes with a 1-byte number gives 67. EncryptPayload recomputes the packet-number
    /// length with the same arguments, so the written length and the actual bytes agree.
    /// </summary>
    protected internal void WriteEncryptedPayload(VarIntBuffer buffer, int headerStart, PacketProtector protector) {
      byte[] payload = SerializeFrames();
      int length = payload.Length + GetPacketNumberLength(PacketNumber, protector) + 16;
      buffer.WriteVarInt(length);
			try {
      	EncryptPayload(buffer, headerStart, payload, protector);
			} catch (Exception ex) {
				throw new EngineException(ex);
			}
    }

    /// <summary>
    /// Used for short-header packets, which carry no length field; the protected payload runs to
    /// the end of what is written.
    /// </summary>
    protected internal void WriteEncryptedPayloadUnsized(VarIntBuffer buffer, int headerStart, PacketProtector protector) {
      byte[] payload = SerializeFrames();
			try {
      	EncryptPayload(buffer, headerStart, payload, protector);
			} catch (Exception ex) {
				throw new EngineException(ex);
			}
    }

    protected internal void AppendFrames(System.Text.StringBuilder builder) {
      if (Frames != null && Frames.Count > 0) {
        for (int i = 0; i < Frames.Count; i++) {
          Frame frame = (Frame)Frames[i];
          builder.Append(" " + frame.ToString());
        }
      }
    }

    /// <summary>
    /// Requires a ciphertext length of zero or more, and requires that the ciphertext plus the
    /// 16-byte tag fit in the remaining bytes.
    /// </summary>
    private void CheckCiphertextLength(VarIntBuffer buffer, int payloadLength, int packetNumberLength) {
      int ciphertextLength = payloadLength - packetNumberLength - 16;
      if (ciphertextLength < 0 || ciphertextLength + 16 > buffer.GetRemainingLength()) {
        throw new EngineException("Invalid payload length: " + payloadLength.ToString());
      }
    }

    /// <summary>
    /// Same steps as DecryptFrames, preceded by header-protection removal. Afterwards, the unmasked
    /// first byte in Flags supplies the packet-number length.
    /// </summary>
    private void DecryptPayload(VarIntBuffer buffer, int headerStart, int payloadLength, PacketProtector protector) {
      PacketNumber = RemoveHeaderProtection(buffer, headerStart, protector);
      int packetNumberLength = (Flags & 3) + 1;
      CheckCiphertextLength(buffer, payloadLength, packetNumberLength);
      byte[] header = buffer.GetBytes(headerStart, buffer.GetPosition() - headerStart);
      byte[] nonce = ComputeNonce(protector.Iv, PacketNumber);
      byte[] ciphertext = buffer.ReadBytes(payloadLength - packetNumberLength - 16);
      byte[] tag = buffer.ReadBytes(16);
      byte[] plaintext = protector.Decrypt(ciphertext, header, nonce, tag);
      Frames = Frame.ParseFrames(plaintext);
    }

    /// <summary>
    /// The order matters. The truncated number and its length bits are written first, so the
    /// associated data is the unmasked header. The payload is then encrypted and its output
    /// appended. Masking comes last because the mask sample is taken from the ciphertext.
    /// </summary>
    private void EncryptPayload(VarIntBuffer buffer, int headerStart, byte[] payload, PacketProtector protector) {
      int offset = buffer.GetPosition();
      int packetNumberLength = GetPacketNumberLength(PacketNumber, protector);
      // Packet numbers are written in 1 to 4 bytes, truncated to the low bits.
      if (packetNumberLength == 1) {
        buffer.WriteByte((int)(PacketNumber & 255L));
      } else if (packetNumberLength == 2) {
        buffer.WriteUInt16((int)(PacketNumber & 65535L));
      } else if (packetNumberLength == 3) {
        buffer.WriteInt24((int)(PacketNumber & 16777215L));
      } else if (packetNumberLength == 4) {
        buffer.WriteUInt32(PacketNumber);
			}
      // Packs the length minus one into the low two bits of the byte written to the buffer; a
      // 2-byte number sets the bits to 01. The Flags field itself is left as it was.
      int flags = Flags | (byte)(packetNumberLength - 1);
      buffer.SetByte(headerStart, (byte)(flags & 255));
      byte[] header = buffer.GetBytes(headerStart, buffer.GetPosition() - headerStart);
      byte[] nonce = ComputeNonce(protector.Iv, PacketNumber);
      byte[] encrypted = protector.Encrypt(payload, header, nonce);
      buffer.WriteBytes(encrypted);
      ApplyHeaderProtection(buffer, headerStart, offset, protector);
    }

    /// <summary>
    /// Entered with the position at the packet-number start. The 16-byte sample always begins 4
    /// bytes past that point, whatever the real number length, so at least 20 bytes must remain.
    /// Long headers unmask the low 4 bits of the first byte, while short headers unmask 5, which
    /// includes the key phase bit.
    /// </summary>
    private long RemoveHeaderProtection(VarIntBuffer buffer, int headerStart, PacketProtector protector) {
      int offset = buffer.GetPosition();
      if (buffer.GetRemainingLength() < 20) {
        throw new EngineException("Packet too short for header protection sample");
      }
      byte[] sample = buffer.GetBytes(offset + 4, 16);
      byte[] mask = protector.ApplyHeaderMask(sample);
      if (IsLongHeader()) {
        Flags ^= mask[0] & 15;
      } else {
        Flags ^= mask[0] & 31;
			}
      // Writes the unmasked first byte back, so that the header slice later used as associated
      // data matches what the sender encrypted with.
      buffer.SetByte(headerStart, (byte)(Flags & 255));
      int lengthBits = Flags & 3;
      offset = buffer.GetPosition();
      long truncated;
      // Unmasks the packet-number bytes in place with mask bytes 1 to 4, then reads them, which
      // advances the position past the number.
      for (int i = 0; i <= lengthBits; i++) {
        buffer.SetByte(offset + i, (byte)((buffer.GetByte(offset + i) ^ mask[1 + i]) & 255));
      }

      truncated = 0L;
      if (lengthBits == 0) {
        truncated = buffer.ReadByte() & 255;
      } else if (lengthBits == 1) {
        truncated = buffer.ReadInt16() & 65535;
      } else if (lengthBits == 2) {
        truncated = buffer.ReadInt24();
      } else if (lengthBits == 3) {
        truncated = buffer.ReadInt32();
			}
      
      return DecodePacketNumber(truncated, lengthBits + 1, protector);
    }

    /// <summary>
    /// Mirrors RemoveHeaderProtection. The number length is read from the still-unmasked first byte
    /// before that byte's low bits are masked, and the number bytes are then XORed in place.
    /// </summary>
    private void ApplyHeaderProtection(VarIntBuffer buffer, int headerStart, int packetNumberOffset, PacketProtector protector) {
      int firstByte = buffer.GetByte(headerStart);
      int lengthBits = firstByte & 3;
      byte[] sample = buffer.GetBytes(packetNumberOffset + 4, 16);
      byte[] mask = protector.ApplyHeaderMask(sample);
      if (IsLongHeader()) {
        firstByte ^= mask[0] & 15;
      } else {
        firstByte ^= mask[0] & 31;
			}
      buffer.SetByte(headerStart, (byte)(firstByte & 255));
      for (int i = 0; i <= lengthBits; i++) {
        buffer.SetByte(packetNumberOffset + i, (byte)((buffer.GetByte(packetNumberOffset + i) ^ mask[1 + i]) & 255));
      }
    }

    /// <summary>
    /// Computes the distance from protector.PacketNumber, or packetNumber + 1 when that field is
    /// negative, and counts the bits needed to hold it. Example: a range of 300 halves eight times
    /// before reaching 1, giving bits = 9 and (9 + 7) / 8 = 2 bytes. A range of 255 gives 8 bits,
    /// which is 1 byte.
    /// </summary>
    private int GetPacketNumberLength(long packetNumber, PacketProtector protector) {
      long range = ((protector.PacketNumber >= 0L) ? (packetNumber - protector.PacketNumber) : (packetNumber + 1L));
      int bits;
      for (bits = 1; range > 1L; bits++) {
        range >>= 1;
      }

      return (bits + 7) / 8;
    }

    /// <summary>
    /// Rebuilds the full number nearest to expected = protector.PacketNumber + 1. Example: expected
    /// 300 with 1-byte truncated value 250 gives window 256, half 128, and candidate (300 &amp;
    /// ~255) | 250 = 506. Since 506 &gt; 428, the method returns 506 - 256 = 250. The 2^62 bound
    /// stops the upward adjustment from exceeding the packet-number space.
    /// </summary>
    private long DecodePacketNumber(long truncated, int length, PacketProtector protector) {
      int bits = length * 8;
      long expected = protector.PacketNumber + 1L;
      long window = 1L << bits;
      long halfWindow = window / 2L;
      long mask = window - 1;
      long candidate = (expected & ~mask | truncated);
      if (candidate <= expected - halfWindow && candidate < 4611686018427387904L - window) {
        return candidate + window;
      }

      if (candidate > expected + halfWindow && candidate >= window) {
        return candidate - window;
      }

      return candidate;
    }

    /// <summary>
    /// Places the 8-byte packet number in the last 8 bytes of a zeroed array the size of the IV,
    /// then XORs in the whole IV. This assumes the IV is at least 8 bytes long.
    /// </summary>
    private byte[] ComputeNonce(byte[] iv, long packetNumber) {
      byte[] nonce = new byte[iv.Length];
      StringHelper.PutLong(packetNumber, nonce, nonce.Length - 8, 8);
      for (int i = 0; i < nonce.Length; i++) {
        nonce[i] ^= iv[i];
      }

      return nonce;
    }

    /// <summary>
    /// Smallest byte count from 1 to 4 that holds the absolute PacketNumber, or -1 for values above
    /// 32 bits.
    /// </summary>
    private int GetEncodedPacketNumberLength() {
      if (PacketNumber <= 255L) {
        return 1;
      }

      if (PacketNumber <= 65535L) {
        return 2;
      }

      if (PacketNumber <= 16777215L) {
        return 3;
      }

      if (PacketNumber <= 4294967295L) {
        return 4;
      }

      return -1;
    }

    /// <summary>
    /// Writes each frame in list order into a fresh buffer. The result is the plaintext that gets
    /// encrypted.
    /// </summary>
    private byte[] SerializeFrames() {
      VarIntBuffer buffer = new VarIntBuffer();
      for (int i = 0; i < Frames.Count; i++) {
        ((Frame)Frames[i]).Write(buffer);
      }

      return buffer.ToArray();
    }

    protected internal void TraceMessage(string message) {
    }

    /// <summary>
    /// First header byte as held in memory. Each subclass constructor sets its type bits, and
    /// ReadFrom overwrites the field with the received byte.
    /// </summary>
    protected internal int Flags = 128;
    /// <summary>
    /// Stays -1 until ReadFrom or WriteTo has run.
    /// </summary>
    protected internal int Length = -1;
  }
  /// <summary>
  /// Long-header layout: flags (1 byte), version (4), destination ID length (1), destination ID,
  /// source ID length (1), source ID.
  /// </summary>
  internal class LongHeaderPacket : Packet {
    protected internal long Version;
    public long GetVersion() {
      return Version;
    }

    public byte[] GetSourceConnectionId() {
      return SourceConnectionId;
    }

    public byte[] GetDestinationConnectionId() {
      return DestinationConnectionId;
    }

    public void SetVersion(long version) {
      Version = version;
    }

    public void SetSourceConnectionId(byte[] connectionId) {
      SourceConnectionId = connectionId;
    }

    public void SetDestinationConnectionId(byte[] connectionId) {
      DestinationConnectionId = connectionId;
    }

    /// <summary>
    /// The version is masked to an unsigned 32-bit value. A zero-length connection ID becomes the
    /// shared empty array instead of a fresh read.
    /// </summary>
    protected internal void ReadHeader(VarIntBuffer buffer) {
      Flags = buffer.ReadByte() & 255;
      Version = buffer.ReadInt32() & 4294967295L;
      int idLength = buffer.ReadByte() & 255;
      if (idLength == 0) {
        DestinationConnectionId = PdfConstants.EmptyBytes;
			} else {
        DestinationConnectionId = buffer.ReadBytes(idLength);
			}
      
      idLength = buffer.ReadByte() & 255;
      if (idLength == 0) {
        SourceConnectionId = PdfConstants.EmptyBytes;
      } else {
        SourceConnectionId = buffer.ReadBytes(idLength);
			}
    }

    /// <summary>
    /// Each connection-ID length is written as a single byte in front of the ID.
    /// </summary>
    protected internal void WriteHeader(VarIntBuffer buffer) {
      buffer.WriteByte(Flags);
      buffer.WriteUInt32(Version);
      buffer.WriteByte(DestinationConnectionId.Length);
      buffer.WriteBytes(DestinationConnectionId);
      buffer.WriteByte(SourceConnectionId.Length);
      buffer.WriteBytes(SourceConnectionId);
    }

    protected internal void AppendHeader(System.Text.StringBuilder builder) {
      builder.Append("Ver(0x" + StringHelper.ToHex(Version, 4) + "), Src(" + ProtocolHelpers.ToHexString(SourceConnectionId) + "), Dest(" + ProtocolHelpers.ToHexString(DestinationConnectionId) + ")");
    }

    protected internal byte[] DestinationConnectionId = PdfConstants.EmptyBytes;
    protected internal byte[] SourceConnectionId = PdfConstants.EmptyBytes;
  }
  /// <summary>
  /// After the long header, the body is a run of 4-byte version numbers that fills the rest of the
  /// buffer.
  /// </summary>
  internal class VersionNegotiationPacket : LongHeaderPacket {
    private long[] SupportedVersions;
    public VersionNegotiationPacket() { }

    public VersionNegotiationPacket(long[] versions) {
      Flags = 128;
      SupportedVersions = versions;
    }

    public long[] GetSupportedVersions() {
      return SupportedVersions;
    }

    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      WriteHeader(buffer);
      for (int i = 0; i < SupportedVersions.Length; i++) {
        buffer.WriteUInt32(SupportedVersions[i]);
      }
      Length = buffer.GetPosition();
    }

    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      ReadHeader(buffer);
      // The count is remaining / 4, so with 10 bytes left two versions are read and the trailing 2
      // bytes stay unread.
      SupportedVersions = new long[buffer.GetRemainingLength() / 4];
      for (int i = 0; i < SupportedVersions.Length; i++) {
        SupportedVersions[i] = buffer.ReadInt32() & 4294967295L;
			}
      
      Length = buffer.GetPosition();
    }
    
    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[VERSION_NEG] ");
      AppendHeader(builder);
      builder.Append(", SupportedVers(");
      for (int i = 0; i < SupportedVersions.Length; i++) {
        builder.Append((i > 0)?", ":"");
        builder.Append(StringHelper.ToHex(SupportedVersions[i], 4));
      }

      builder.Append(")");
      return builder.ToString();
    }
  }
  /// <summary>
  /// Initial packets carry a varint-length token between the header and the encrypted payload. The
  /// constructor uses flags 192 for version 1 and 208 for the other accepted version, matching
  /// ParsePacket.
  /// </summary>
  internal class InitialPacket : LongHeaderPacket {
    public byte[] GetToken() {
      return Token;
    }

    public void SetToken(byte[] token) {
      Token = token;
    }

    private byte[] Token = PdfConstants.EmptyBytes;
    public InitialPacket(long version) {
      Flags = (version == 1798521807L) ? 208 : 192;
      SetVersion(version);
    }

    public override int GetPacketType() {
      return 0;
    }

    /// <summary>
    /// Writes with the client Initial protector, while ReadFrom decrypts with the server one.
    /// </summary>
    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      WriteHeader(buffer);
      buffer.WriteByteArray(Token);
      WriteEncryptedPayload(buffer, start, handshake.GetClientInitialProtector());
      Length = buffer.GetPosition() - start;
    }

    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      ReadHeader(buffer);
      long tokenLength = buffer.ReadVarInt();
      // The token length must be zero or more and must fit in the remaining bytes before anything
      // is read.
      if (tokenLength < 0L || tokenLength > buffer.GetRemainingLength()) {
        throw new EngineException("Invalid token length: " + tokenLength.ToString());
      }
      Token = buffer.ReadBytes((int)tokenLength);
      ReadEncryptedPayload(buffer, start, handshake.GetServerInitialProtector());
      Length = buffer.GetPosition() - start;
    }

    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[INITIAL    ] ");
      AppendHeader(builder);
      builder.Append(", Token(" + ProtocolHelpers.ToHexString(Token) + ")");
      builder.Append(", PkNum(" + PacketNumber + ")");
      AppendFrames(builder);
      return builder.ToString();
    }
  }
  /// <summary>
  /// Retry packets are not encrypted. Everything after the header except the last 16 bytes is the
  /// token, and those 16 bytes are the integrity tag.
  /// </summary>
  internal class RetryPacket : LongHeaderPacket {
    private byte[] RetryHeaderBytes = PdfConstants.EmptyBytes;
    private byte[] Token = PdfConstants.EmptyBytes;
    private byte[] IntegrityTag = PdfConstants.EmptyBytes;
    public RetryPacket(long version) {
      Flags = (version == 1798521807L) ? 192 : 240;
      SetVersion(version);
    }

    public byte[] GetRetryHeaderBytes() {
      return RetryHeaderBytes;
    }

    public byte[] GetToken() {
      return Token;
    }

    public void SetToken(byte[] token) {
      Token = token;
    }

    public byte[] GetIntegrityTag() {
      return IntegrityTag;
    }

    public void SetIntegrityTag(byte[] tag) {
      IntegrityTag = tag;
    }

    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      WriteHeader(buffer);
      buffer.WriteBytes(Token);
      buffer.WriteBytes(IntegrityTag);
      Length = buffer.GetPosition();
    }

    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      ReadHeader(buffer);
      // Example: 40 bytes after the header gives a 24-byte token and a 16-byte tag. Fewer than 16
      // bytes throws.
      int tokenLength = buffer.GetRemainingLength() - 16;
      if (tokenLength < 0) {
        throw new EngineException("Invalid retry packet length: " + buffer.GetRemainingLength().ToString());
      }
      Token = buffer.ReadBytes(tokenLength);
      // Keeps the bytes from the packet start through the token, which is the whole packet minus
      // its tag.
      RetryHeaderBytes = buffer.GetBytes(start, buffer.GetPosition() - start);
      IntegrityTag = buffer.ReadRemaining();
      Length = buffer.GetPosition() - start;
    }

    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[RETRY      ] ");
      AppendHeader(builder);
      builder.Append(", Token(" + ProtocolHelpers.ToHexString(Token) + ")");
      return builder.ToString();
    }
  }
  /// <summary>
  /// Handshake packets use the handshake-level protectors. ReadFrom derives those protectors on
  /// each call before decrypting.
  /// </summary>
  internal class HandshakePacket : LongHeaderPacket {
    public HandshakePacket(long version) {
      Flags = (version == 1798521807L) ? 240 : 224;
      SetVersion(version);
    }

    public override int GetPacketType() {
      return 1;
    }

    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      WriteHeader(buffer);
      WriteEncryptedPayload(buffer, start, handshake.GetClientHandshakeProtector());
      Length = buffer.GetPosition() - start;
    }

    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      ReadHeader(buffer);
      try {
        handshake.CreateHandshakeProtectors();
			} catch (Exception ex) {
        throw new EngineException("Failed to compute handshake keys: " + EngineException.GetErrorMessage(ex));
			}
      
      ReadEncryptedPayload(buffer, start, handshake.GetServerHandshakeProtector());
      Length = buffer.GetPosition() - start;
    }

    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[HANDSHAKE  ] ");
      AppendHeader(builder);
      builder.Append(", PkNum(" + PacketNumber.ToString() + ")");
      AppendFrames(builder);
      return builder.ToString();
    }
  }
  /// <summary>
  /// The constructor uses flags 208 for version 1 and 224 for the other accepted version. Writing
  /// uses GetInitialProtector, while reading uses GetInitialProtectorCopy.
  /// </summary>
  internal class ZeroRttPacket : LongHeaderPacket {
    public ZeroRttPacket(long version) {
      Flags = (version == 1798521807L) ? 224 : 208;
      SetVersion(version);
    }

    public override int GetPacketType() {
      return 2;
    }

    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      WriteHeader(buffer);
      WriteEncryptedPayload(buffer, start, handshake.GetInitialProtector());
      Length = buffer.GetPosition() - start;
    }

    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      ReadHeader(buffer);
      ReadEncryptedPayload(buffer, start, handshake.GetInitialProtectorCopy());
      Length = buffer.GetPosition() - start;
    }

    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[0-RTT      ] ");
      AppendHeader(builder);
      builder.Append(", PkNum(" + PacketNumber.ToString() + ")");
      AppendFrames(builder);
      return builder.ToString();
    }
  }
  /// <summary>
  /// The short header has bit 64 set and no version or length field. On receipt, the destination ID
  /// is read as a fixed 8 bytes.
  /// </summary>
  internal class ShortHeaderPacket : Packet {
    protected internal byte[] DestinationConnectionId = PdfConstants.EmptyBytes;
    public ShortHeaderPacket() {
      Flags = 64;
    }

    public override int GetPacketType() {
      return 2;
    }

    public byte[] GetDestinationConnectionId() {
      return DestinationConnectionId;
    }

    public void SetDestinationConnectionId(byte[] connectionId) {
      DestinationConnectionId = connectionId;
    }

    public override void WriteTo(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      // The key phase from the handshake goes into bit 2, which has the value 4.
      Flags |= handshake.GetKeyPhase() << 2;
      buffer.WriteByte(Flags);
      buffer.WriteBytes(DestinationConnectionId);
      try {
        handshake.CreateApplicationProtectors();
      } catch (Exception ex) {
        throw new EngineException("Failed to compute app keys: " + EngineException.GetErrorMessage(ex));
      }
      WriteEncryptedPayloadUnsized(buffer, start, handshake.GetClientAppProtector());
      Length = buffer.GetPosition() - start;
    }

    /// <summary>
    /// Header protection is removed with the current server application protector before the key
    /// phase bit is known. If a key update is pending and its time has passed, the update ends.
    /// Before that time, packets numbered below the update's packet number decrypt with the
    /// previous protector. With no update pending, a key phase bit that differs from the
    /// handshake's rotates the keys and starts an update at this packet number.
    /// </summary>
    public override void ReadFrom(VarIntBuffer buffer, TlsHandshake handshake) {
      int start = buffer.GetPosition();
      Flags = buffer.ReadByte() & 255;
      DestinationConnectionId = buffer.ReadBytes(8);
      try {
        handshake.CreateApplicationProtectors();
        } catch (Exception ex) {
              throw new EngineException("Failed to compute app keys: " + EngineException.GetErrorMessage(ex));
      }
      PacketProtector protector = handshake.GetServerAppProtector();
      // Taken before the packet number is read, so the count includes the number bytes.
      // DecryptFrames subtracts them again.
      int payloadLength = buffer.GetRemainingLength();
      try {
        ReadProtectedPacketNumber(buffer, start, protector);
        if (handshake.IsKeyUpdatePending()) {
          if (ArrayUtil.CurrentTimeMillis() >= handshake.GetKeyUpdateTime()) {
            handshake.EndKeyUpdate();
          } else {
            protector = ((PacketNumber < handshake.GetKeyUpdatePacketNumber()) ? handshake.GetPreviousProtector() : protector);
          }
				} else if ((Flags & 4) >> 2 != handshake.GetKeyPhase()) {
          handshake.UpdateKeys();
          handshake.BeginKeyUpdate(PacketNumber, (Flags & 4) >> 2);
          protector = handshake.GetServerAppProtector();
				}
        DecryptFrames(buffer, start, payloadLength, protector);
			} catch (Exception ex) {
				throw new EngineException(ex);
			}

      Length = buffer.GetPosition() - start;
    }

    public override string ToString() {
      System.Text.StringBuilder builder = new System.Text.StringBuilder();
      builder.Append("[APP        ] ");
      builder.Append("PkNum(" + PacketNumber.ToString() + ") ");
      builder.Append("KeyPhaseBit(" + ((Flags & 4) >> 2) + ")");
      AppendFrames(builder);
      return builder.ToString();
    }
  }
  internal class PlaceholderPacket {
    public  PlaceholderPacket() {
    }
  }
  /// <summary>
  /// Tracks send credit, which is bytes sent against the peer's absolute limit SendWindow3. It also
  /// tracks receive credit: bytes read and the highest received offset against the advertised limit
  /// ReceiveWindow3. ReceiveWindowSize3 is the increment added to bytes read when a new limit is
  /// advertised.
  /// </summary>
  internal class FlowControlBase {
    private const string LogPrefix = "[FLOW CONTROL] ";
    protected internal long BytesSent3;
    protected internal long SendWindow3;
    protected internal long BlockedOffset3 = 0L;
    protected internal long BytesRead3;
    protected internal long HighestReceivedOffset;
    protected internal long ReceiveWindow3;
    protected internal long ReceiveWindowSize3;
    protected internal long MaxReceiveWindowSize;
    protected internal long LastWindowUpdateTime = 0L;
    protected internal long BytesReadAtLastUpdate;
    protected internal ConnectionContext Connection;
    protected internal RttEstimator Rtt;
    public FlowControlBase(ConnectionContext connection) {
      Connection = connection;
      Rtt = Connection.GetRttEstimator();
    }

    public bool IsSendWindowExhausted() {
      return GetSendWindowAvailable() == 0L;
    }

    public long GetBlockedOffset() {
      return BlockedOffset3;
    }

    /// <summary>
    /// Returns true once per distinct limit at which sending is blocked. Example: with a limit of
    /// 1000 and 1000 bytes sent, the first call records 1000 and returns true. Later calls return
    /// false until the limit grows and is used up again.
    /// </summary>
    public bool TryUpdateBlockedOffset() {
      if (GetSendWindowAvailable() != 0L || SendWindow3 == BlockedOffset3) {
        return false;
      }
      BlockedOffset3 = SendWindow3;
      return true;
    }

    /// <summary>
    /// Clamped at zero when more than the limit has been counted as sent.
    /// </summary>
    public virtual long GetSendWindowAvailable() {
      if (BytesSent3 > SendWindow3) {
        return 0L;
      }
      return SendWindow3 - BytesSent3;
    }

    /// <summary>
    /// Only raises the limit, so smaller or duplicate offsets arriving late are ignored.
    /// </summary>
    public void UpdateSendWindow(long offset) {
      if (offset > SendWindow3) {
        SendWindow3 = offset;
        LogFlowControl("On update send window");
			}
      
    }

    public virtual void AddBytesSent(long count) {
      BytesSent3 += count;
    }

    /// <summary>
    /// The first read starts the auto-tune clock, so the elapsed-time check in
    /// AutoTuneReceiveWindow has a start point.
    /// </summary>
    public virtual void AddBytesRead(long count) {
      if (BytesRead3 == 0L) {
        MarkWindowUpdated(ArrayUtil.CurrentTimeMillis());
			}
      
      BytesRead3 += count;
    }

    /// <summary>
    /// Returns 0 when no update is due; otherwise it returns the new absolute limit. Example: with
    /// window 1000, size 1000 and 800 bytes read, the 200 bytes of credit left are at most 250, so
    /// the new limit is 1800 unless auto-tuning grew the size first.
    /// </summary>
    public virtual long GetWindowUpdate() {
      if (!ShouldUpdateWindow()) {
        return 0L;
      }
      AutoTuneReceiveWindow();
      ReceiveWindow3 = BytesRead3 + ReceiveWindowSize3;
      return ReceiveWindow3;
    }

    /// <summary>
    /// An update is due once the unused credit falls to a quarter of the window size or less.
    /// </summary>
    protected internal virtual bool ShouldUpdateWindow() {
      return (ReceiveWindow3 - BytesRead3) <= (ReceiveWindowSize3 * 0.25);
    }

    /// <summary>
    /// Acts only after more than half a window has been consumed since the last mark. The size
    /// doubles, capped at MaxReceiveWindowSize, when that consumption took less than 4 × fraction ×
    /// smoothed RTT. Example: size 1000, 600 bytes and RTT 50 give a threshold of 120; if 100 has
    /// elapsed, the size becomes 2000.
    /// </summary>
    protected internal void AutoTuneReceiveWindow() {
      long bytesSinceUpdate = BytesRead3 - BytesReadAtLastUpdate;
      if (bytesSinceUpdate <= ReceiveWindowSize3 / 2L) {
        return;
      }
      int smoothedRtt = Rtt.GetSmoothedRtt();
      if (smoothedRtt == 0) {
        return;
			}
      
      float fraction = (float)bytesSinceUpdate / (float)ReceiveWindowSize3;
      long now = ArrayUtil.CurrentTimeMillis();
      if (now - LastWindowUpdateTime < 4f * fraction * smoothedRtt) {
        ReceiveWindowSize3 = Math.Min(2L * ReceiveWindowSize3, MaxReceiveWindowSize);
			}
      
      MarkWindowUpdated(now);
    }

    protected internal void MarkWindowUpdated(long time) {
      LastWindowUpdateTime = time;
      BytesReadAtLastUpdate = BytesRead3;
    }

    protected internal bool IsReceiveWindowExceeded() {
      return HighestReceivedOffset > ReceiveWindow3;
    }

    public void LogFlowControl(string message) {
      if (Connection.IsFlowControlLoggingEnabled()) {
        Connection.Log(LogPrefix + message + ", " + ToString());
      }
    }

    public override string ToString() {
      return string.Concat(new string[] {
                  "BytesSent(", BytesSent3.ToString(), "), SendWindo", "w(", SendWindow3.ToString(), "), BlockedOff", "set(", BlockedOffset3.ToString(),
                  "), BytesRead(", BytesRead3.ToString(), "), ReceiveWindow(", ReceiveWindow3.ToString(), "), Receive", "Window", "Size(",
                  ReceiveWindowSize3.ToString(), ")"
                });
    }
  }

  /// <summary>
  /// Connection-wide limits. The receive limit and size start at receiveWindow, and SendWindow3
  /// stays 0 until UpdateSendWindow raises it.
  /// </summary>
  internal class ConnectionFlowControl : FlowControlBase {
    public ConnectionFlowControl(ConnectionContext connection, long receiveWindow, long maxReceiveWindow) : base(connection) {
      ReceiveWindow3 = receiveWindow;
      ReceiveWindowSize3 = receiveWindow;
      MaxReceiveWindowSize = maxReceiveWindow;
    }

    /// <summary>
    /// Receives the per-stream deltas of new data. The running total is updated before the check,
    /// and exceeding the advertised limit throws code 1004.
    /// </summary>
    public void ReceiveConnectionBytes(long count) {
      HighestReceivedOffset += count;
      if (IsReceiveWindowExceeded()) {
        throw new EngineException(1004, "Received " + HighestReceivedOffset.ToString() + " bytes for the connection, allowed " + ReceiveWindow3.ToString() + " bytes");
			}
      
    }

    /// <summary>
    /// Connection-level updates are queued with false and -1, which marks them as not tied to any
    /// stream.
    /// </summary>
    public override void AddBytesRead(long count) {
      base.AddBytesRead(count);
      if (ShouldUpdateWindow()) {
        LogFlowControl("On should update receive window");
        Connection.QueueWindowUpdate(false, -1L);
			}
      
    }

    public override long GetWindowUpdate() {
      return base.GetWindowUpdate();
    }

    /// <summary>
    /// Grows the window size only, caps it at the maximum, and restarts the auto-tune measurement.
    /// </summary>
    public void UpdateReceiveWindow(long size) {
      if (size > ReceiveWindowSize3) {
        ReceiveWindowSize3 = Math.Min(size, MaxReceiveWindowSize);
        MarkWindowUpdated(ArrayUtil.CurrentTimeMillis());
      }
      
    }

    public override string ToString() {
      return "Connection " + base.ToString();
    }
  }
  /// <summary>
  /// Per-stream limits layered on the shared connection controller. Received, read and sent byte
  /// counts are passed on to it.
  /// </summary>
  internal class StreamFlowControl : FlowControlBase {
    private ConnectionFlowControl ConnectionFlow;
    private long StreamId;
    private bool FinalOffsetReceived;
    public StreamFlowControl(ConnectionContext connection, long streamId, long receiveWindow, long maxReceiveWindow, long sendWindow) : base(connection) {
      ConnectionFlow = connection.GetConnectionFlowControl();
      StreamId = streamId;
      FinalOffsetReceived = false;
      ReceiveWindow3 = receiveWindow;
      ReceiveWindowSize3 = receiveWindow;
      MaxReceiveWindowSize = maxReceiveWindow;
      SendWindow3 = sendWindow;
    }

    /// <summary>
    /// Offset is the end offset of received data. Once a final offset is known, a different final
    /// offset or any larger offset throws code 1003. A final offset below data already seen also
    /// throws. Other repeated or older offsets are ignored. Example: highest 100 and offset 150
    /// credit 50 new bytes to the connection.
    /// </summary>
    public void ReceiveStreamData(long offset, bool isFinal) {
      long newBytes;
      if (FinalOffsetReceived) {
        if (isFinal && offset != HighestReceivedOffset) {
          string message = "Received inconsisten" + "t f" + "i" + "nal offset" + " for s" + "t" + "ream " + StreamId.ToString() + ", o" + "l" + "d:" + " " + HighestReceivedOffset.ToString() + ", ne" + "w:" + " " + offset.ToString() + " bytes";
          throw new EngineException(1003, message);
        }

        if (offset > HighestReceivedOffset) {
          string message = "received" + " of" + "fset " + offset.ToString() + " fo" + "r s" + "tream " + StreamId.ToString() + ", " + "but " + "fina" + "l offset" + " w" + "as al" + "rea" + "dy" + " re" + "ceived a" + "t " + HighestReceivedOffset.ToString();
          throw new EngineException(1003, message);
        }
			}
      
      if (isFinal) {
        FinalOffsetReceived = true;
			}
      
      if (offset == HighestReceivedOffset) {
        return;
			}
      
      if (offset <= HighestReceivedOffset) {
        if (isFinal) {
          string message = "received" + " f" + "i" + "nal offset" + " " + offset.ToString() + " for " + "st" + "ream" + " " + StreamId.ToString() + ", " + "but" + " already recei" + "ved" + " of" + "fset " + HighestReceivedOffset.ToString() + " before";
          throw new EngineException(1003, message);
        }

        return;
			}
      
      newBytes = offset - HighestReceivedOffset;
      HighestReceivedOffset = offset;
      if (IsReceiveWindowExceeded()) {
        string message = "rece" + "ive" + "d ";
        throw new EngineException(1004, message + offset.ToString() + " bytes on st" + "ream" + " " + StreamId.ToString() + ", " + "al" + "lo" + "wed" + " " + ReceiveWindow3.ToString() + " bytes");
      }

      // Reached only after the stream check passes, so the connection counts the same new bytes
      // the stream accepted.
      ConnectionFlow.ReceiveConnectionBytes(newBytes);
    }

    /// <summary>
    /// The stream queues its own update only while no final offset is known. The connection always
    /// counts the bytes, which may queue a connection update.
    /// </summary>
    public override void AddBytesRead(long count) {
      base.AddBytesRead(count);
      if (ShouldUpdateStreamWindow()) {
        LogFlowControl("On should update receive window");
        Connection.QueueWindowUpdate(true, StreamId);
			}
     
      ConnectionFlow.AddBytesRead(count);
    }

    /// <summary>
    /// Credits the connection with bytes received but not read on this stream, and leaves the
    /// stream's own count unchanged. Example: highest offset 500 with 300 read adds 200 at
    /// connection level.
    /// </summary>
    public void SyncConnectionBytesRead() {
      long unread = HighestReceivedOffset - BytesRead3;
      if (unread > 0L) {
        ConnectionFlow.AddBytesRead(unread);
			}
      
    }

    public override void AddBytesSent(long count) {
      base.AddBytesSent(count);
      ConnectionFlow.AddBytesSent(count);
    }

    /// <summary>
    /// Sending is limited by whichever of the stream or connection credit is smaller.
    /// </summary>
    public override long GetSendWindowAvailable() {
      return Math.Min(base.GetSendWindowAvailable(), ConnectionFlow.GetSendWindowAvailable());
    }

    public bool ShouldUpdateStreamWindow() {
      return !FinalOffsetReceived && base.ShouldUpdateWindow();
    }

    /// <summary>
    /// If auto-tuning grew the stream window, the connection window is asked to grow to 1.5 times
    /// the new size; a stream size going from 1000 to 2000 requests 3000. Once the final offset is
    /// known, no stream update is sent.
    /// </summary>
    public override long GetWindowUpdate() {
      if (FinalOffsetReceived) {
        return 0L;
			}
      
      long previousSize = ReceiveWindowSize3;
      long update = base.GetWindowUpdate();
      if (ReceiveWindowSize3 > previousSize) {
        ConnectionFlow.UpdateReceiveWindow((long)(1.5 * ReceiveWindowSize3));
			}
      
      return update;
    }

    public override string ToString() {
      return string.Concat(new string[] {
                  "StreamID", "(", StreamId.ToString(), "), ",
                  base.ToString()
                });
    }
  }

  /// <summary>
  /// Window-based congestion control. BytesInFlight rises on send and falls on ack, loss or
  /// discard. The window grows in slow start or congestion avoidance and shrinks on congestion
  /// events. State is kept only for log output.
  /// </summary>
  internal class CongestionController {
    private const string SlowStartState = "Slow Start";
    private const string RecoveryState = "Recovery";
    private const string CongestionAvoidanceState = "Congestion Avoidance";
    private const string LogPrefix = "[CONGESTION CONTROL] ";
    private long BytesInFlight;
    private long CongestionWindow;
    private long RecoveryStartTime;
    private long BytesAckedInAvoidance;
    private ConnectionContext Connection;
    private RttEstimator Rtt;
    private int MaxDatagramSize = 1200;
    /// <summary>
    /// Starting the threshold at the largest long keeps the controller in slow start until the
    /// first congestion event.
    /// </summary>
    private long SlowStartThreshold = 0x7fffffffffffffffL;
    private string State = "Slow Start";
    public CongestionController(ConnectionContext connection) {
      Connection = connection;
      Rtt = Connection.GetRttEstimator();
      CongestionWindow = GetInitialWindow();
    }

    /// <summary>
    /// Can go negative when a window reduction leaves more bytes in flight than the new window.
    /// </summary>
    public long GetAvailableWindow() {
      return CongestionWindow - BytesInFlight;
    }

    public void OnPacketSent(int size) {
      if (BytesInFlight == 0L) {
        LogCongestion("on c" + "on" + "g" + "e" + "stion co" + "n" + "t" + "roller ini" + "tia" + "lized");
			}
      
      BytesInFlight = BytesInFlight + size;
    }

    public void OnPacketsAcked(ObjectList packets) {
      for (int i = 0; i < packets.Count; i++) {
        OnPacketAcked((SentPacket)packets[i]);
      }
    }

    /// <summary>
    /// Packets not counted as in flight are ignored. Growth is skipped while the connection is
    /// application-limited, or for packets sent at or before the recovery start. Slow start adds
    /// the acked size. Avoidance adds one datagram for each full window of acked bytes: with a
    /// 12000 window, 12000 cumulative acked bytes raise it to 13200 and any excess is carried over.
    /// </summary>
    public void OnPacketAcked(SentPacket packet) {
      if (!packet.IsInFlight) {
        return;
			}
      
      BytesInFlight -= packet.Size;
      if (Connection.IsApplicationLimited()) {
        return;
			}
      
      if (IsInRecovery(packet.SendTime)) {
        return;
			}
      
      if (CongestionWindow < SlowStartThreshold) {
        State = SlowStartState;
        CongestionWindow = CongestionWindow + packet.Size;
      } else {
        State = CongestionAvoidanceState;
        BytesAckedInAvoidance += packet.Size;
        if (BytesAckedInAvoidance >= CongestionWindow) {
          BytesAckedInAvoidance -= CongestionWindow;
          CongestionWindow += MaxDatagramSize;
        }
        
      }

      LogCongestion("On packet acked");
    }

    /// <summary>
    /// One reduction per recovery period, because losses of packets sent at or before the recovery
    /// start are ignored. Example: a 12000 window gives threshold 6000 and window 6000, while 3000
    /// gives threshold 1500 and the 2400 floor.
    /// </summary>
    public void OnCongestionEvent(long sendTime) {
      if (IsInRecovery(sendTime)) {
        return;
			}
      
      State = RecoveryState;
      RecoveryStartTime = ArrayUtil.CurrentTimeMillis();
      SlowStartThreshold = CongestionWindow / 2L;
      CongestionWindow = Math.Max(SlowStartThreshold, GetMinimumWindow());
      Connection.NotifyCongestionEvent();
      LogCongestion("on c" + "on" + "g" + "ess" + "ion" + " eve" + "nt");
    }

    /// <summary>
    /// The congestion event is keyed to the latest send time among lost in-flight packets.
    /// Persistent congestion is judged only over packets sent after the first RTT sample. When it
    /// is found, the window drops to the minimum and the recovery start is cleared to 0, so later
    /// acks can grow the window again.
    /// </summary>
    public void OnPacketsLost(ObjectList packets) {
      long lastSendTime = 0L;
      ObjectList lostAfterFirstSample;

      for (int i = 0; i < packets.Count; i++) {
        SentPacket packet = (SentPacket)packets[i];
        if (packet.IsInFlight) {
          BytesInFlight -= packet.Size;
          lastSendTime = Math.Max(lastSendTime, packet.SendTime);
				}
      }

      if (lastSendTime != 0L) {
        OnCongestionEvent(lastSendTime);
			}
      
      if (Rtt.GetFirstSampleTime() == 0L) {
        return;
			}
      
      lostAfterFirstSample = new ObjectList();
      for (int i = 0; i < packets.Count; i++) {
        SentPacket packet = (SentPacket)packets[i];
        if (packet.SendTime > Rtt.GetFirstSampleTime()) {
          lostAfterFirstSample.Add(packet);
				}
      }

      if (IsPersistentCongestion(lostAfterFirstSample)) {
        CongestionWindow = GetMinimumWindow();
        RecoveryStartTime = 0L;
        State = SlowStartState;
        LogCongestion("on " + "packet" + " lost" + " (Per" + "si" + "sten" + "t co" + "nges" + "t" + "ion" + " is d" + "etected" + ")");
			}
    }

    /// <summary>
    /// Removes bytes from flight with no congestion response.
    /// </summary>
    public void OnPacketsDiscarded(ObjectList packets) {
      for (int i = 0; i < packets.Count; i++) {
        SentPacket packet = (SentPacket)packets[i];
        if (packet.IsInFlight) {
          BytesInFlight -= packet.Size;
				}
      }
    }

    /// <summary>
    /// RecoveryStartTime begins at 0, so a send time of 0 also counts as inside recovery.
    /// </summary>
    private bool IsInRecovery(long sendTime) {
      return sendTime <= RecoveryStartTime;
    }

    /// <summary>
    /// Walks the list backward, requiring consecutive packet numbers and summing the send-time
    /// gaps. It returns true once the sum exceeds three probe timeouts, and false at the first
    /// numbering gap. Example: with PTO 200 the duration is 600, and packets 5, 6 and 7 sent at 0,
    /// 400 and 800 reach 800 &gt; 600, giving true.
    /// </summary>
    private bool IsPersistentCongestion(ObjectList lost) {
      if (Rtt.GetFirstSampleTime() == 0L) {
        return false;
			}
      
      if (lost.Count < 2) {
        return false;
			}
      
      long duration = GetPersistentCongestionDuration();
      long span = 0L;
      SentPacket later = (SentPacket)lost[lost.Count - 1];
      for (int i = lost.Count - 2; i >= 0; i--) {
        SentPacket earlier = (SentPacket)lost[i];
        if (later.PacketNumber == earlier.PacketNumber + 1L) {
          span += later.SendTime - earlier.SendTime;
          if (span > duration) {
            return true;
					}
        } else {
          return false;
				}
        
        later = earlier;
      }

      return false;
    }

    /// <summary>
    /// Ten datagrams of 1200, which is 12000 bytes; the minimum below is 2400.
    /// </summary>
    private int GetInitialWindow() {
      return 10 * MaxDatagramSize;
    }

    private int GetMinimumWindow() {
      return 2 * MaxDatagramSize;
    }

    private long GetPersistentCongestionDuration() {
      return Rtt.GetProbeTimeout(Connection.GetPeerTransportParameters().MaxAckDelay) * 3L;
    }

    public void LogCongestion(string message) {
      if (Connection.IsCongestionLoggingEnabled()) {
        Connection.Log(LogPrefix + message + ", " + ToString());
			}
    }

    public override string ToString() {
      return string.Concat(new string[] {
                  "State(", State, "), BytesInFlight(", BytesInFlight.ToString(), "), Congestion", "Window(", CongestionWindow.ToString(), "), Slo", "wStart", "Thr", "esh(",
                  SlowStartThreshold.ToString(), "), CongestionR", "ecovery", "St", "ar", "t", "Time", "(", RecoveryStartTime.ToString(), ")"
                });
    }
  }
  /// <summary>
  /// Before any sample, it reports 333 for smoothed RTT and 166 for variation. FirstSampleTime
  /// stays 0 until the first UpdateRtt, and callers use that zero to mean no sample yet.
  /// </summary>
  internal class RttEstimator {
    private const int InitialRtt = 333;
    private int SmoothedRtt;
    private int RttVariation;
    private int LatestRtt;
    private int MinRtt = 2147483647;
    private long FirstSampleTime;
    /// <summary>
    /// The first sample sets smoothed to latest and variation to latest / 2. Later, ack delay is
    /// subtracted only while the result stays above the minimum, and the deviation uses the old
    /// smoothed value. Example: smoothed 100, variation 50 and latest 140 give deviation 40,
    /// smoothed (700 + 140) / 8 = 105 and variation (150 + 40) / 4 = 47.
    /// </summary>
    public void UpdateRtt(int latestRtt, int ackDelay) {
      if (FirstSampleTime == 0L) {
        FirstSampleTime = ArrayUtil.CurrentTimeMillis();
			}
      
      LatestRtt = latestRtt;
      if (latestRtt < MinRtt) {
        MinRtt = latestRtt;
			}
      
      if (SmoothedRtt == 0) {
        SmoothedRtt = latestRtt;
        RttVariation = latestRtt / 2;
      } else {
        if (MinRtt + ackDelay < LatestRtt) {
          latestRtt = LatestRtt - ackDelay;
				}
        
        int deviation = Math.Abs(SmoothedRtt - latestRtt);
        SmoothedRtt = (7 * SmoothedRtt + latestRtt) / 8;
        RttVariation = (3 * RttVariation + deviation) / 4;
      }
      
    }

    /// <summary>
    /// Before any sample, this is 333 + 664 + maxAckDelay. The Max keeps the variation term at
    /// least 1.
    /// </summary>
    public long GetProbeTimeout(long maxAckDelay) {
      return GetSmoothedRtt() + Math.Max(4 * GetRttVariation(), 1) + maxAckDelay;
    }

    public int GetSmoothedRtt() {
      if (SmoothedRtt == 0) {
        return InitialRtt;
			}
      
      return SmoothedRtt;
    }

    public int GetRttVariation() {
      if (RttVariation == 0) {
        return 166;
			}
      
      return RttVariation;
    }

    public int GetLatestRtt() {
      return LatestRtt;
    }

    public long GetFirstSampleTime() {
      return FirstSampleTime;
    }

    public override string ToString() {
      return string.Concat(new string[] {
                  "[RTT]:" + " m" + "in_" + "rt" + "t(",
                  MinRtt.ToString(),
                  "), smoo",
                  "thed_",
                  "rtt", "(", SmoothedRtt.ToString(), "), rttv", "ar(", RttVariation.ToString(),
                  "), l", "ate", "st_r", "tt", "(", LatestRtt.ToString(), ")"
                });
    }
  }
}
