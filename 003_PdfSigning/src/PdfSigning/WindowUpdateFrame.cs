/*
 * Encodes and decodes HTTP/2 WINDOW_UPDATE frames, whose payload is the single 4-byte window size
 * increment; stream id 0 in the base header targets the whole connection.
 */
using App.Core;


namespace PdfSigning{
internal class WindowUpdateFrame : Http2Frame{

private int windowSizeIncrement; /* 4-octet */
public void SetWindowSizeIncrement(int value){ windowSizeIncrement = value; }

public int GetWindowSizeIncrement(){ return windowSizeIncrement; }







public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();

msgbuffer.WriteInt32(windowSizeIncrement);

SetFrameType(0x8);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}




public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

windowSizeIncrement = msgbuffer.ReadInt32(); 
}

}
}
