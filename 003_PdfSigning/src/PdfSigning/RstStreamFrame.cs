/*
 * Encodes and decodes HTTP/2 RST_STREAM frames, whose entire payload is one 4-byte error code; the
 * stream being reset is the base frame's stream id.
 */
using App.Core;


namespace PdfSigning{
internal class RstStreamFrame : Http2Frame{

private int errorCode; /* 32-bit */
public void SetErrorCode(int value){ errorCode = value; }

public int GetErrorCode(){ return errorCode; }






public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();

msgbuffer.WriteInt32(errorCode); //write error code to the buffer.

SetFrameType(0x3);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}




public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

errorCode = msgbuffer.ReadInt32(); /* Error Code */
}

}
}
