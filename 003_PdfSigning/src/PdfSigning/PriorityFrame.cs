/*
 * Encodes and decodes HTTP/2 PRIORITY frames with a fixed 5-byte payload. The first 4 bytes are
 * the stream dependency, written as a whole int, so any exclusive bit is left to the caller; one
 * weight byte follows.
 */
using App.Core;


namespace PdfSigning{
internal class PriorityFrame : Http2Frame{

private int streamDependency; //31 bit stream Identifier which the Resource Dependency specified
private int weight; //1octets weight

public void SetStreamDependency(int value){ streamDependency = value; }
public void SetWeight(int value){ weight = value; }

public int GetStreamDependency(){ return streamDependency; }
public int GetWeight(){ return weight; }








public override byte[] Serialize(){/* Return DATA needed write to the backing Stream */

TlsBuffer msgbuffer = new TlsBuffer();

msgbuffer.WriteInt32(streamDependency); /* Resource Dependency */
// Only the low 8 bits of weight reach the wire.
msgbuffer.AppendByte((byte)(weight)); /* weight */


SetFrameType(0x2);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}









public override void Deserialize(byte[] frame){
base.Deserialize(frame);/* Fill out the generic frame as specified from the backing Stream */

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

streamDependency = msgbuffer.ReadInt32();
weight = msgbuffer.ReadByte()&0xFF;
}

}
}
