/*
 * Holds and (de)serializes HTTP/2 GOAWAY frames, whose payload is a 4-byte last stream id, a
 * 4-byte error code and optional debug bytes filling the rest. Both directions go through
 * Http2Frame for the 9-byte header, with the type set to 7 on write.
 */
using App.Core;


namespace PdfSigning{
internal class GoAwayFrame : Http2Frame{

private int lastStreamId; /* 31-bit Last-Stream-ID */
private int errorCode; /* 32-bit Error code */
private byte[] debugData; /* Additional diagnositic information */


public void SetLastStreamId(int value){ lastStreamId = value; }
public void SetErrorCode(int value){ errorCode = value; }
public void SetDebugData(byte[] value){ debugData = value; }

public int GetLastStreamId(){ return lastStreamId; }
public int GetErrorCode(){ return errorCode; }
public byte[] GetDebugData(){ return debugData; }







public override byte[] Serialize(){/* Return DATA needed write to the backing Stream */
TlsBuffer msgbuffer = new TlsBuffer();


msgbuffer.WriteInt32(lastStreamId);
msgbuffer.WriteInt32(errorCode);
if (debugData != null){ msgbuffer.WriteBytes(debugData); }

SetFrameType(0x7);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}






public override void Deserialize(byte[] frame){
base.Deserialize(frame);/* Fill out the generic frame as specified from the backing Stream */

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());


lastStreamId = msgbuffer.ReadInt32();
errorCode = msgbuffer.ReadInt32();
// Debug data is read only when bytes remain; otherwise the field keeps its previous value, which
// is null on a new frame.
if (msgbuffer.GetRemaining() > 0){
debugData = msgbuffer.ReadRemaining();
}
}

}
}
