/*
 * Builds and parses HTTP/2 PING frames. The opaque bytes are the entire payload both ways, written
 * as given and read back whole, and the ACK flag marks a reply.
 */
using App.Core;


namespace PdfSigning{
internal class PingFrame2 : Http2Frame{

public const int NoFlags = 0x0;
public const int AckFlag = 0x1;

private byte[] opaqueData; /* Opaque 8-octets */

public void SetOpaqueData(byte[] value){ opaqueData = value; }

public byte[] GetOpaqueData(){ return opaqueData; }
public bool IsAck(){ return ((GetFlags() & 0x1) == 0x1); }
public void SetAck(){ SetFlags(GetFlags()|0x1); }








public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();

msgbuffer.WriteBytes(opaqueData);

SetFrameType(0x6);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}





public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

opaqueData = msgbuffer.ReadRemaining();
}

}
}
