/*
 * Encodes and decodes HTTP/2 DATA frames, optionally padded. On the wire the payload is an
 * optional one-byte pad length, then the data, then that many zero bytes. Serialize adds the pad
 * byte and PADDED flag only when padLength is positive; Deserialize uses the flag to strip both.
 */
using System;

using App.Core;


namespace PdfSigning{



internal class DataFrame : Http2Frame{


public const int EndStreamFlag = 0x1;
public const int PaddedFlag = 0x8;

private int padLength; /* 1 octet */ /* Pad Length */
private byte[] data;

public void SetPadLength(int value){ padLength = value; }
public void SetData(byte[] value){ data = value; }
/// <summary>
/// Copies into a new array, so later changes to source do not reach the frame; length 0 gives an
/// empty array.
/// </summary>
public void CopyData(byte[] source,int offset,int length){
data = new byte[length];
if (length>0){ Array.Copy(source,offset,data,0,length); }
}

public int GetPadLength(){ return padLength; }
public byte[] GetData(){ return data; }
public bool IsEndStream(){ return ((GetFlags()&0x1) == 0x1); }
public void SetEndStream(){ SetFlags(GetFlags()|0x1); }


public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();


if (padLength > 0){
msgbuffer.AppendByte((byte)(padLength)); //write pad length.
SetFlags(GetFlags()|0x8);
}

msgbuffer.WriteBytes(data); //write data
if (padLength > 0){ msgbuffer.WriteBytes(new byte[padLength]); }


SetFrameType(0x0);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}



public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());
int dataLength = GetPayloadLength();


if (((GetFlags()& 0x8) == 0x8)){
padLength = msgbuffer.ReadByte()&0xFF;
// Example: payload length 20 with pad 5 leaves 20 - 1 - 5 = 14 data bytes; the trailing padding is
// never read.
dataLength = dataLength - 1 - padLength; //substract pad length from actual data length.

if (GetPadLength() >= GetPayloadLength()){ throw new PdfException(1,"PROTOCOL_ERROR: Receive Data Frame with PadLength " + GetPadLength() + " more than dataLen " + dataLength + ".");}
}


data = msgbuffer.ReadBytes(dataLength);
}

}
}
