/*
 * Base for every HTTP/2 frame type here. It owns the 9-byte frame header (24-bit payload length,
 * type byte, flags byte, 32-bit stream id) plus the raw payload. Subclasses serialize by building
 * their payload, calling SetFrameType and SetPayload, then base.Serialize. They deserialize by
 * calling base.Deserialize first, then parsing GetPayload. Callers set flags and the stream id
 * before Serialize.
 */
using System;

using App.Core;


namespace PdfSigning{
internal class Http2Frame{

/* BEGIN: Frame Type Stuff */
public const int DataType = 0b0;  // DATA accompanying request or response body
public const int HeadersType = 0b1;  // Describes the client or server request or response headers
public const int PriorityType = 0b10;  // Specifies the sender's desired priority of streams
public const int RstStreamType = 0b11;  // Allows an immediate termination of a stream
public const int SettingsType = 0b100;  // Sets and communicates configuration parameters for HTTP/2 connection
public const int PushPromiseType = 0b101;  // Notifies the peer in advance of streams the sender intends to initiate
public const int PingType = 0b110;  // Measures RTT and checks the connection alive
public const int GoAwayType = 0b111;  // Initiates shutdown of the connection and provides the last stream ID
public const int WindowUpdateType = 0b1000;  // Implements flow-control by specifying the number of bytes maybe be occupied by the connection
public const int ContinuationType = 9; /* 9 -> 0b1001, Continues a sequence of header block fragments */
/// <summary>
/// The highest type value defined above; the two aliases repeat the WINDOW_UPDATE and SETTINGS type
/// values.
/// </summary>
public const int MaxFrameType = 9;
public const int WindowUpdateAlias = 8;
public const int SettingsAlias = 4;
/* END: Frame Type Stuff */












/* BEGIN: Error Code Stuff */









public const int NoError = 0x0;





/// <summary>
/// Error codes carried by RST_STREAM and GOAWAY frames.
/// </summary>
public const int ProtocolError = 0x1;
public const int InternalError = 0x2;
public const int FlowControlError = 0x3;
public const int SettingsTimeout = 0x4;
public const int StreamClosed = 0x5;
public const int FrameSizeError = 0x6;
public const int RefusedStream = 0x7;
public const int Cancel = 0x8;
public const int CompressionError = 0x9;
public const int ConnectError = 0xa;
public const int EnhanceYourCalm = 0xb;
public const int InadequateSecurity = 0xc;
public const int Http11Required = 0xd;






/* END: Error Code Stuff */























public const string ConnectionPreface = "PRI * HTTP/2.0\r\n\r\nSM\r\n\r\n";























private int payloadLength; /* 3-octet */
private int frameType; /* 1-octet */
private int flags; /* 1-octet */
private int streamId; /* 1bit-R + 31bits */
private byte[] payload;













/// <summary>
/// Assigned only by Deserialize from the header; Serialize leaves it unchanged, so on an outgoing
/// frame it stays 0.
/// </summary>
public int GetPayloadLength(){
return (payloadLength);
}

public int GetFrameType(){
return (frameType);
}

public int GetFlags(){
return (flags);
}

public int GetStreamId(){
return (streamId);
}

public byte[] GetPayload(){
return payload;
}


public void SetFrameType(int value){
frameType = value;
}

public void SetFlags(int value){
flags = value;
}

public void SetStreamId(int value){
streamId = value;
}

public void SetPayload(byte[] value){
payload = value;
}













public virtual byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();
msgbuffer.WriteInt24(0);
msgbuffer.AppendByte((byte)(frameType));
msgbuffer.AppendByte((byte)(flags));
msgbuffer.WriteInt32(streamId);
if (payload != null) { msgbuffer.WriteBytes(payload); }
// The length is patched in after the payload is written; a null payload yields a 9-byte frame with
// length 0.
msgbuffer.SetInt24(0,(payload == null) ? 0 : payload.Length);
return msgbuffer.ToByteArray();
}



public virtual void Deserialize(byte[] data){
TlsBuffer msgbuffer = new TlsBuffer(data);




payloadLength = msgbuffer.ReadInt24();



frameType = msgbuffer.ReadByte()&0xFF;
flags = msgbuffer.ReadByte()&0xFF;
streamId = msgbuffer.ReadInt32();


// Only the declared length is read, so bytes after this frame in data are ignored.
payload = msgbuffer.ReadBytes(payloadLength);
}

}
}
