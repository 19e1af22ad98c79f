/*
 * Models HTTP/3 frames as a type code plus a payload byte array, with one subclass per known frame
 * type. Write calls EncodePayload to rebuild the payload from the fields, then writes the varint
 * type and the payload. Read copies the bytes and, when there are any, calls DecodePayload to fill
 * the fields. ParseFrame takes one frame off the front of a receive buffer, returns null and
 * rewinds when the frame is incomplete, and skips unknown types. It also removes consumed bytes,
 * so the buffer always starts at the next unread frame.
 */
using System;
using System.Text;

namespace PdfSigning2 {
	class Http3Frame // Frame
	{
		// HTTP3 Frame Types
		public const int DataType = 0;
		public const int HeadersType = 1;
		public const int CancelPushType = 3;
		public const int SettingsType = 4;
		public const int PushPromiseType = 5;
		public const int GoAwayType = 7;
		public const int MaxPushIdType = 13;

		/// <summary>
		/// Each subclass constructor sets this; the base class never assigns it, so it holds 0
		/// until a subclass does.
		/// </summary>
		protected internal long frameType;
		/// <summary>
		/// Starts as the empty array; SetPayloadBytes turns null into the empty array as well.
		/// </summary>
		protected internal byte[] payload = PdfConstants.EmptyBytes;
		public long GetFrameType() {
			return frameType;
		}
		/// <summary>
		/// EncodePayload runs first so the payload matches the current fields; DATA and HEADERS do
		/// not override it and keep the payload as set.
		/// </summary>
		public void Write(VarIntBuffer buffer) {
			EncodePayload();
			buffer.WriteVarInt(frameType);
			buffer.WriteByteArray(payload);
		}
		/// <summary>
		/// An empty payload skips DecodePayload, so the fields keep their defaults; for example, a
		/// CancelPushFrame read from zero bytes reports push id -1.
		/// </summary>
		public void Read(byte[] data) {
			payload = StringHelper.DuplicateBytes(data);
			if (payload.Length > 0) {
				DecodePayload();
			}
		}
		protected internal virtual void EncodePayload() {
			// Prepare payload
		}
		protected internal virtual void DecodePayload() {
			// After payload is set, this function will be called to get values of all members 
		}
		/// <summary>
		/// Stores a copy, so later changes to the caller's array do not reach the frame.
		/// </summary>
		protected internal void SetPayloadBytes(byte[] data) {
			if (data is null) {
				payload = PdfConstants.EmptyBytes;
				return;
			}
			payload = StringHelper.DuplicateBytes(data);
		}
		/// <summary>
		/// Returns null when fewer than two bytes are buffered, when a varint cannot be read, or
		/// when fewer than length payload bytes remain. In the last two cases the position goes
		/// back to start, so a retry after more data rereads the header. With one-byte varints, 01
		/// 03 aa bb cc yields a HEADERS frame with payload aa bb cc and an empty buffer, while 01
		/// 03 aa yields null. Type and length are narrowed to int.
		/// </summary>
		public static Http3Frame ParseFrame(VarIntBuffer buffer) {
			if (buffer.GetDataLength() < 0x02) {
				return null;
			}

			int type = -1;
			int length = -1;
			int start = buffer.GetPosition();
			Http3Frame frame = null;
			try {
				type = (int)buffer.ReadVarInt();
				length = (int)buffer.ReadVarInt();
			}
			catch (Exception) {
				buffer.SetPosition(start);
				return null;
			}

			if (buffer.GetRemainingLength() < length) {
				buffer.SetPosition(start);
				return null;
			}

			switch (type) {
				case DataType: {
						frame = new DataFrame();
						break;
					}
				case HeadersType: {
						frame = new HeadersFrame();
						break;
					}
				case CancelPushType: {
						frame = new CancelPushFrame();
						break;
					}
				case SettingsType: {
						frame = new SettingsFrame();
						break;
					}
				case PushPromiseType: {
						frame = new PushPromiseFrame();
						break;
					}
				case GoAwayType: {
						frame = new GoAwayFrame();
						break;
					}
				case MaxPushIdType: {
						frame = new MaxPushIdFrame();
						break;
					}
				default: {
						if (length > 0) {
							// An unknown frame is skipped whole, its bytes removed, and parsing
							// recurses on the rest, so unknown frames before a known one are
							// passed over.
							buffer.ReadBytes(length); // Discard body of unknown frame
						}
						buffer.RemoveRange(0, buffer.GetPosition());
						buffer.ResetPosition();
						// Try next frame payload in same packet
						return ParseFrame(buffer);
					}
			}

			// ReadBytes moves past the payload. Everything before the position is then removed and
			// the position set to 0, leaving the next frame at the start for the caller's loop.
			frame.Read(buffer.ReadBytes(length));
			buffer.RemoveRange(0, buffer.GetPosition());
			buffer.ResetPosition();

			return frame;
		}
	}

	class DataFrame : Http3Frame // Data 
	{
		public DataFrame() {
			frameType = Http3Frame.DataType;
		}
		/// <summary>
		/// Returns the stored array itself, not a copy.
		/// </summary>
		public byte[] GetData() {
			return payload;
		}
		public void SetData(byte[] data) {
			SetPayloadBytes(data);
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.Data] " + "Length(" + payload.Length + ")" + ", " + "Payload(" + StringHelper.ToHexText(payload) + ")");

			return text.ToString();
		}
	}
	class HeadersFrame : Http3Frame // Headers
	{
		public HeadersFrame() {
			frameType = Http3Frame.HeadersType;
		}
		public byte[] GetFieldSection() {
			return payload;
		}
		public void SetFieldSection(byte[] data) {
			SetPayloadBytes(data);
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.Headers] " + "Length(" + payload.Length + ")" + ", " + "EncodedFieldSection(" + StringHelper.ToHexText(payload) + ")");
			return text.ToString();
		}
	}
	/// <summary>
	/// The payload is a single push id varint; the push id stays -1 until it is set or decoded.
	/// </summary>
	class CancelPushFrame : Http3Frame { // Peer sends CancelPush
		private long pushId = -1;

		public CancelPushFrame() {
			frameType = Http3Frame.CancelPushType;
		}
		public long GetPushId() {
			return pushId;
		}
		public void SetPushId(long value) {
			pushId = value;
		}
		protected internal override void EncodePayload() {
			VarIntBuffer buffer = new VarIntBuffer();
			buffer.WriteVarInt(pushId);
			SetPayloadBytes(buffer.ToArray());
		}
		protected internal override void DecodePayload() {
			VarIntBuffer buffer = new VarIntBuffer(payload);
			pushId = buffer.ReadVarInt();
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.CancelPush] " + "Length(" + payload.Length + ")" + ", " + "PushId(" + pushId + ")");
			return text.ToString();
		}
	}
	class SettingsFrame : Http3Frame {
		private const int MaxFieldSectionSizeId = 0x06;
		private const int QpackMaxTableCapacityId = 0x01;
		private const int QpackBlockedStreamsId = 0x07;

		private long qpackMaxTableCapacity = 0;
		private long maxFieldSectionSize = -1;
		private long qpackMaxBlockedStreams = 10;

		public SettingsFrame() {
			frameType = Http3Frame.SettingsType;
		}
		public long GetMaxFieldSectionSize() {
			return maxFieldSectionSize;
		}
		public void SetMaxFieldSectionSize(long value) {
			maxFieldSectionSize = value;
		}
		public long GetQpackMaxTableCapacity() {
			return qpackMaxTableCapacity;
		}
		public void SetQpackMaxTableCapacity(long value) {
			qpackMaxTableCapacity = value;
		}
		public long GetQpackMaxBlockedStreams() {
			return qpackMaxBlockedStreams;
		}
		public void SetQpackMaxBlockedStreams(long value) {
			qpackMaxBlockedStreams = value;
		}
		/// <summary>
		/// Each setting is written as an id varint and a value varint, and only when set. Max field
		/// section size is written when it is 0 or more; the two QPACK values only when above zero.
		/// With the defaults, only blocked streams 10 is sent. Http3Connection's values, capacity
		/// 1048576 and blocked streams 10, give two pairs.
		/// </summary>
		protected internal override void EncodePayload() {
			// Prepare payload
			VarIntBuffer buffer = new VarIntBuffer();
			if (maxFieldSectionSize >= 0) {
				buffer.WriteVarInt(MaxFieldSectionSizeId);
				buffer.WriteVarInt(maxFieldSectionSize);
			}

			if (qpackMaxTableCapacity > 0) {
				buffer.WriteVarInt(QpackMaxTableCapacityId);
				buffer.WriteVarInt(qpackMaxTableCapacity);
			}

			if (qpackMaxBlockedStreams > 0) {
				buffer.WriteVarInt(QpackBlockedStreamsId);
				buffer.WriteVarInt(qpackMaxBlockedStreams);
			}

			SetPayloadBytes(buffer.ToArray());
		}
		/// <summary>
		/// Reads id/value pairs until the payload ends; values under unrecognized ids are read and
		/// dropped. Settings missing from the frame keep their defaults: capacity 0, max field
		/// section size -1, blocked streams 10.
		/// </summary>
		protected internal override void DecodePayload() {
			// After payload is set, this function will be called to get values of all members 
			VarIntBuffer buffer = new VarIntBuffer(payload);
			while (buffer.GetRemainingLength() > 0) {
				long id = buffer.ReadVarInt();
				long value = buffer.ReadVarInt();
				if (id == MaxFieldSectionSizeId) {
					maxFieldSectionSize = value;
				}
				else if (id == QpackMaxTableCapacityId) {
					qpackMaxTableCapacity = value;
				}
				else if (id == QpackBlockedStreamsId) {
					qpackMaxBlockedStreams = value;
				}
			}
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.Settings] " + "Length(" + payload.Length + ")" + ", " + "MaxFieldSectionSize(" + maxFieldSectionSize + "), ");
			text.Append("QPackMaxTableCapacity(" + qpackMaxTableCapacity + "), " + "QPackMaxBlockedStreams(" + qpackMaxBlockedStreams + ")");

			return text.ToString();
		}
	}
	class PushPromiseFrame : Http3Frame { // Peer sends PushPromise
		private long pushId = -1;
		/// <summary>
		/// Stored by reference in SetFieldSection, unlike payload, which SetPayloadBytes copies.
		/// </summary>
		private byte[] fieldSection = PdfConstants.EmptyBytes;

		public PushPromiseFrame() {
			frameType = Http3Frame.PushPromiseType;
		}
		public long GetPushId() {
			return pushId;
		}
		public void SetPushId(long value) {
			pushId = value;
		}
		public byte[] GetFieldSection() {
			return fieldSection;
		}
		public void SetFieldSection(byte[] value) {
			fieldSection = value;
		}
		/// <summary>
		/// The payload is the push id varint followed directly by the field section bytes.
		/// </summary>
		protected internal override void EncodePayload() {
			VarIntBuffer buffer = new VarIntBuffer();
			buffer.WriteVarInt(pushId);
			byte[] head = buffer.ToArray();
			byte[] data = new byte[head.Length + fieldSection.Length];
			System.Buffer.BlockCopy(head, 0, data, 0, head.Length);
			System.Buffer.BlockCopy(fieldSection, 0, data, head.Length, fieldSection.Length);
			SetPayloadBytes(data);
		}
		/// <summary>
		/// Everything after the leading push id varint is taken as the field section.
		/// </summary>
		protected internal override void DecodePayload() {
			VarIntBuffer buffer = new VarIntBuffer(payload);
			pushId = buffer.ReadVarInt();
			fieldSection = buffer.ReadBytes(buffer.GetRemainingLength());
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.PushPromiseFrame] " + "Length(" + payload.Length + ")" + ", " + "PushId(" + pushId + "), " + "EncodedFieldSection(" + StringHelper.ToHexText(fieldSection) + ")");
			return text.ToString();
		}
	}
	class GoAwayFrame : Http3Frame { // Peer sends Goaway
		/// <summary>
		/// The payload is a single varint identifier; it stays -1 until set or decoded.
		/// </summary>
		private long streamId = -1L;

		public GoAwayFrame() {
			frameType = Http3Frame.GoAwayType;
		}
		public long GetStreamId() {
			return streamId;
		}
		public void SetStreamId(long value) {
			streamId = value;
		}
		protected internal override void EncodePayload() {
			VarIntBuffer buffer = new VarIntBuffer();
			buffer.WriteVarInt(streamId);
			SetPayloadBytes(buffer.ToArray());
		}
		protected internal override void DecodePayload() {
			VarIntBuffer buffer = new VarIntBuffer(payload);
			streamId = buffer.ReadVarInt();
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.Goaway] " + "Length(" + payload.Length + ")" + ", " + "PushId/StreamId(" + streamId + ")");
			return text.ToString();
		}
	}
	class MaxPushIdFrame : Http3Frame {
		private long maxPushId = -1;
		public MaxPushIdFrame() {
			frameType = Http3Frame.MaxPushIdType;
		}
		public long GetMaxPushId() {
			return maxPushId;
		}
		public void SetMaxPushId(long value) {
			maxPushId = value;
		}
		/// <summary>
		/// The payload is one varint; Http3Connection sets it from its own maxPushId before
		/// sending.
		/// </summary>
		protected internal override void EncodePayload() {
			VarIntBuffer buffer = new VarIntBuffer();
			buffer.WriteVarInt(maxPushId);
			SetPayloadBytes(buffer.ToArray());
		}
		protected internal override void DecodePayload() {
			VarIntBuffer buffer = new VarIntBuffer(payload);
			maxPushId = buffer.ReadVarInt();
		}
		public override String ToString() {
			StringBuilder text = new StringBuilder();
			text.Append("[Http3.MaxPushId] " + "Length(" + payload.Length + ")" + ", " + "PushId(" + maxPushId + ")");
			return text.ToString();
		}
	}
}
