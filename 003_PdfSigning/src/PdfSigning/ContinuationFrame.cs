/*
 * Builds and parses HTTP/2 CONTINUATION frames (type 9), which carry further HPACK header block
 * fragments. Serialize writes the stored fragment as the whole payload and leaves the 9-byte
 * header to Http2Frame. Deserialize lets the base parse the header, then decodes the fragment
 * through HeadersFrame2.DecodeHeaders.
 */
using App.Core;


namespace PdfSigning{
internal class ContinuationFrame : Http2Frame{


public const int EndHeadersFlag = 0x4;
private byte[] headerBlockFragment; /* N-octet */
private Utilities.ByteArrayList headers = new Utilities.ByteArrayList();
private Http2Session session;//reference to connection for client/server IO.

public void SetHeaderBlockFragment(byte[] value){ headerBlockFragment = value; }

public byte[] GetHeaderBlockFragment(){ return headerBlockFragment; }
public Utilities.ByteArrayList GetHeaders(){ return headers; }
public bool IsEndHeaders(){ return ((GetFlags() & 0x4) == 0x4); }







public ContinuationFrame(Http2Session value){
session = value;
}




public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();


msgbuffer.WriteBytes(headerBlockFragment); //write HPACK encoded Hearders.


SetFrameType(0x9);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}




public override void Deserialize(byte[] frame){
base.Deserialize(frame);


TlsBuffer msgbuffer = new TlsBuffer(GetPayload());

headerBlockFragment = msgbuffer.ReadRemaining();

// Decoding changes the session's shared decode table, so frames must be deserialized in arrival
// order.
headers = HeadersFrame2.DecodeHeaders(headerBlockFragment,0,GetPayloadLength(),session);
}

}
}
