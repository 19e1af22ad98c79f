/*
 * Builds and parses HTTP/2 PUSH_PROMISE frames: an optional pad-length byte, the 4-byte promised
 * stream id, an HPACK header block and zero padding. Serialize writes a header block that is
 * already encoded. Deserialize strips the padding, then decodes the block through the session's
 * decode table into the headers list.
 */
using App.Core;


namespace PdfSigning{
internal class PushPromiseFrame : Http2Frame{


public const int EndHeadersFlag = 0x4;
public const int PaddedFlag = 0x8;


private int padLength; /* 1 octet */ /* Pad Length */
private int promisedStreamId; /* 1 bit R + 31 bit stream identifier */
private byte[] headerBlock;
private Utilities.ByteArrayList headers = new Utilities.ByteArrayList();
private Http2Session session;//reference to connection for client/server IO.











public void SetPadLength(int value){ padLength = value; }
public void SetPromisedStreamId(int value){ promisedStreamId = value; }
public void SetHeaderBlock(byte[] value){ headerBlock = value; }

public Utilities.ByteArrayList GetHeaders(){ return headers; }

public bool IsEndHeaders(){ return ((GetFlags() & 0x4) == 0x4); }








public PushPromiseFrame(Http2Session value){
session = value;
}





public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();



if (padLength > 0){
msgbuffer.WriteByte(padLength); //write pad length.
SetFlags(GetFlags()|0x8);
}


msgbuffer.WriteInt32(promisedStreamId); //write stream identifier which being promised.
msgbuffer.WriteBytes(headerBlock); //write HPACK encoded Hearders.


if (padLength > 0){ msgbuffer.WriteBytes(new byte[padLength]); } //write trailing padding.


SetFrameType(0x5);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}





public override void Deserialize(byte[] frame){
base.Deserialize(frame);


TlsBuffer msgbuffer = new TlsBuffer(GetPayload());
int dataLength = GetPayloadLength();

if (((GetFlags() & 0x8) == 0x8)){
padLength = msgbuffer.ReadByte()&0xFF;
dataLength = dataLength - 1 - padLength; //exclude pad length field and padding.
}
// Example: payload 30 with pad 5 gives 24 bytes, 4 for the promised id and 20 of header block;
// under 4 bytes no id fits, which is why this throws.
if (dataLength < 4){ throw new PdfException(1,"PROTOCOL_ERROR: Received PushPromiseFrame has padLength greater than dataLength");}


promisedStreamId = msgbuffer.ReadInt32();

headerBlock = msgbuffer.ReadBytes(dataLength - 4);



// Decoding updates the session's shared decode table, so frames must be parsed in the order they
// are received.
headers = HeadersFrame2.DecodeHeaders(headerBlock,0,headerBlock.Length,session);
}


}
}
