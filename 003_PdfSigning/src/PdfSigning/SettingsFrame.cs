/*
 * Encodes and decodes HTTP/2 SETTINGS frames as a list of 6-byte entries, each a 2-byte identifier
 * followed by a 4-byte value. Each known setting lives in its own field, with -1 meaning not set.
 * Serialize emits entries only for set fields, in identifier order 1 to 6, and Deserialize fills
 * fields from whatever entries arrive. An ACK is the same frame type with flag 1 and, when no
 * field is set, an empty payload.
 */
using App.Core;


namespace PdfSigning{
internal class SettingsFrame : Http2Frame{

public const int HeaderTableSizeId = 0x1;

/// <summary>
/// A frame flag, not a setting identifier, even though it shares the value 1 with
/// HeaderTableSizeId.
/// </summary>
public const int AckFlag = 0x1;
public const int EnablePushId = 0x2;
public const int MaxConcurrentStreamsId = 0x3;
public const int InitialWindowSizeId = 0x4;
public const int MaxFrameSizeId = 0x5;
public const int MaxHeaderListSizeId = 0x6;

/// <summary>
/// Every field holds this sentinel until it is set or received, and fields equal to it are left out
/// of the payload.
/// </summary>
public const int UnsetValue = -1;

private int headerTableSize = -1; /* 32-bit, 1 setting identifier, 2 value */
private int enablePush = -1; /* 32-bit, 2 setting identifier, 0/1 value */
private int maxConcurrentStreams = -1; /* 32-bit, 3 setting identifier, 0-2^32-1 value */
private int initialWindowSize = -1; /* 32-bit, 4 setting identifier,0-2^32-1 value */
private int maxFrameSize = -1; /* 32-bit, 5 setting identifier,2^14-2^24-1 value */
private int maxHeaderListSize = -1; /* 32-bit, 6 setting identifier */




public int GetHeaderTableSize(){ return headerTableSize; }
public int GetEnablePush(){ return enablePush; }
public int GetMaxConcurrentStreams(){ return maxConcurrentStreams; }
public int GetInitialWindowSize(){ return initialWindowSize; }
public int GetMaxFrameSize(){ return maxFrameSize; }
public int GetMaxHeaderListSize(){ return maxHeaderListSize; }

public void SetHeaderTableSize(int value){ headerTableSize = value; }
public void SetEnablePush(int value){ enablePush = value; }
public void SetMaxConcurrentStreams(int value){ maxConcurrentStreams = value; }
public void SetInitialWindowSize(int value){ initialWindowSize = value; }
public void SetMaxFrameSize(int value){ maxFrameSize = value; }
public void SetMaxHeaderListSize(int value){ maxHeaderListSize = value; }

public bool IsAck(){ return ((GetFlags() & 0x1) == 0x1); }
public void SetAck(){ SetFlags(GetFlags()|0x1); }








public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();


if (headerTableSize != -1){
msgbuffer.WriteUInt16(HeaderTableSizeId); /* Identifier */
msgbuffer.WriteInt32(headerTableSize); /* Value */
}

if (enablePush != -1){
msgbuffer.WriteUInt16(EnablePushId); /* Identifier */
msgbuffer.WriteInt32(enablePush); /* Value */
}

if (maxConcurrentStreams != -1){
msgbuffer.WriteUInt16(MaxConcurrentStreamsId); /* Identifier */
msgbuffer.WriteInt32(maxConcurrentStreams); /* Value */
}

if (initialWindowSize != -1){
msgbuffer.WriteUInt16(InitialWindowSizeId); /* Identifier */
msgbuffer.WriteInt32(initialWindowSize); /* Value */
}

if (maxFrameSize != -1){
msgbuffer.WriteUInt16(MaxFrameSizeId); /* Identifier */
msgbuffer.WriteInt32(maxFrameSize); /* Value */
}

if(maxHeaderListSize != -1){
msgbuffer.WriteUInt16(MaxHeaderListSizeId); /* Identifier */
msgbuffer.WriteInt32(maxHeaderListSize); /* Value */
}


SetFrameType(0x4);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}






public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

// Reads entries until the payload is used up. An empty payload, as in an ACK, leaves all fields at
// -1; if an identifier repeats, the last value wins.
while(msgbuffer.GetRemaining() > 0){
int identifier = msgbuffer.ReadInt16();
switch(identifier){
case HeaderTableSizeId:
headerTableSize = msgbuffer.ReadInt32();
break;
case EnablePushId:
enablePush = msgbuffer.ReadInt32();
break;
case MaxConcurrentStreamsId:
maxConcurrentStreams = msgbuffer.ReadInt32();
break;
case InitialWindowSizeId:
initialWindowSize = msgbuffer.ReadInt32();
break;
case MaxFrameSizeId:
maxFrameSize = msgbuffer.ReadInt32();
break;
case MaxHeaderListSizeId:
maxHeaderListSize = msgbuffer.ReadInt32();
break;
default:
// Unknown identifiers still consume their 4-byte value, so the next entry stays aligned.
msgbuffer.ReadInt32();
break;
}
}
}
}
}
