/*
 * Builds and parses HTTP/2 HEADERS frames, and holds the HPACK integer, string and header-block
 * codecs that CONTINUATION and PUSH_PROMISE frames reuse. Serialize encodes the session's request
 * headers against the session's encode table, then wraps them with optional padding and priority
 * fields. Deserialize strips those fields and decodes the block against the session's decode
 * table. Both tables are shared per session and change while coding, so header blocks must be
 * encoded in send order and decoded in arrival order.
 */
using System;

using App.Core;


namespace PdfSigning{
internal class HeadersFrame2 : Http2Frame{

/// <summary>
/// When true, names and values are written Huffman-coded, with 0x80 set on their length prefix.
/// </summary>
private bool useHuffman = true; /* Use Huffman? */
private int padLength; /* 8-bit */ /* Pad Length */
private int weight; /* 8-bit Weight */
private int streamDependency; /* 1 reserve + 31-bit Stream Dependency */

private Utilities.ByteArrayList headers = new Utilities.ByteArrayList();



public void SetUseHuffman(bool value){ useHuffman = value; }
public void SetPadLength(int value){ padLength = value; }
public void SetWeight(int value){ weight = value; }
public void SetStreamDependency(int value){ streamDependency = value; }

public bool GetUseHuffman(){ return useHuffman; }
public int GetPadLength(){ return padLength; }
public int GetWeight(){ return weight; }
public int GetStreamDependency(){ return streamDependency; }
public Utilities.ByteArrayList GetHeaders(){ return headers; }





public const int HeadersEndStreamFlag = 0x1;
public const int HeadersEndHeadersFlag = 0x4;
public const int HeadersPaddedFlag = 0x8;
public const int HeadersPriorityFlag = 0x20;




public const int HpackIndexedFlag = 0x80;
public const int HpackHeaderFieldFlag = 0x80;
public const int HpackIncrementalIndexFlag = 0x40;
public const int HpackDynamicSizeFlag = 0x20;
public const int HpackNeverIndexedFlag = 0x10;
public const int HpackLiteralPrefixMask = 0xf; /* b1111 */
public const int HpackNoIndexFlag = 0x0;

public bool IsEndStream(){ return ((GetFlags() & 0x1) == 0x1); }
public bool IsEndHeaders(){ return ((GetFlags() & 0x4) == 0x4); }
public bool HasPriority(){ return ((GetFlags() & 0x20) == 0x20); }
public void SetEndStream(){ SetFlags(GetFlags()|HeadersEndStreamFlag); }
public void SetEndHeaders(){ SetFlags(GetFlags()|HeadersEndHeadersFlag); }
public void SetPriority(){ SetFlags(GetFlags()|HeadersPriorityFlag); }




private Http2Session session;
public HeadersFrame2(Http2Session value){ session = value; }










/// <summary>
/// True when name matches an entry of connectionSpecificHeaders under _H5A, or when name is "te"
/// with any value other than "trailers".
/// </summary>
public static bool IsConnectionHeader(string name,string value){

for (int i=0; i<connectionSpecificHeaders.Length; i++){
if (StringUtil._H5A(name,connectionSpecificHeaders[i])) {return true;}
if (StringUtil._H5A(name,"te") && !StringUtil._H5A(value,"trailers")) {return true;}
}

return false;
}









public override byte[] Serialize(){
TlsBuffer msgbuffer = new TlsBuffer();


if (padLength > 0){
msgbuffer.WriteByte(padLength); //write pad length.
SetFlags(GetFlags()|0x8);
}
// Priority fields are written only if SetPriority was called before Serialize: a 4-byte
// dependency, then a 1-byte weight.
if (HasPriority()){
msgbuffer.WriteInt32(streamDependency);
msgbuffer.WriteByte(weight);
}
// Encodes session.requestHeaders, not this frame's headers list, and adds entries to the session's
// encode table as it goes.
msgbuffer.WriteBytes(EncodeHeaders(useHuffman,session.requestHeaders,session.GetSession().GetEncodeTable(),session.GetSession().GetConnectionOptions()));


if (padLength > 0){ msgbuffer.WriteBytes(new byte[padLength]); } //write trailing padding.


SetFrameType(0x1);
SetPayload(msgbuffer.ToByteArray());
return base.Serialize();
}










public override void Deserialize(byte[] frame){
base.Deserialize(frame);

TlsBuffer msgbuffer = new TlsBuffer(GetPayload());
if (((GetFlags() & 0x8) == 0x8)){
padLength = msgbuffer.ReadByte()&0xFF;
if (padLength >= GetPayloadLength()){ throw new PdfException(1,"PROTOCOL_ERROR: Received HeadersFrame has padLength greater than dataLength");}
}
if (HasPriority()){
streamDependency = msgbuffer.ReadInt32();
weight = msgbuffer.ReadByte()&0xFF;
}

byte[] headerBlock = msgbuffer.ReadRemaining();
// Example: payload 50, padded with pad 10 and priority set, leaves 50 - 1 - 5 = 44 bytes here; the
// first 34 are decoded and the last 10 are padding.
if (padLength > headerBlock.Length){ throw new PdfException(1,"PROTOCOL_ERROR: Received HeadersFrame has padLength greater than dataLength");}


headers = DecodeHeaders(headerBlock,0,headerBlock.Length-padLength,session);
}








/// <summary>
/// HPACK prefix integer. Values below 2^prefixBits - 1 fit in the first byte; larger ones fill the
/// prefix, then add 7-bit groups, low group first, with the high bit meaning more follow. Example,
/// prefixBits 5 and value 1337: the first byte is 31 and the remainder is 1306. Then 1306 % 128 +
/// 128 = 154, and 1306 / 128 = 10, giving the bytes 31, 154, 10. Callers OR their flag bits into
/// the first byte.
/// </summary>
public static byte[] EncodeInteger(int value,int prefixBits){
ByteBuffer2 bytes = new ByteBuffer2();
int maxCanEncode = (1 << prefixBits) - 1; /* 2^prefixBits -1 */

if (value < maxCanEncode){
bytes.AppendByte((byte)(value & 0xff));//no overflow, no mask needed
}else{ //overflow
bytes.AppendByte((byte)(maxCanEncode & 0xff));
value -= maxCanEncode;

for(; value >= 128; value/=128){
bytes.AppendByte((byte)(value % 128 + 128 & 0xff));
}

bytes.AppendByte((byte)(value & 0xff));
}

return bytes.ToByteArray();
}









/// <summary>
/// Reverse of EncodeInteger. Bits above the prefix in the first byte are masked off, so callers
/// need not clear flag bits. Example, prefixBits 5 on the bytes 31, 154, 10: 31 + 26 + (10 &lt;&lt;
/// 7 = 1280) = 1337.
/// </summary>
public static int DecodeInteger(TlsBuffer buffer,int prefixBits){
int maxCanEncode = (1 << prefixBits) - 1; /* 2^prefixBits -1 */
int number = ((buffer.ReadByte()&0xFF)) & maxCanEncode;

if (number < maxCanEncode){ return number; }
else{ //overflow
int m=0;
int octet;
do{
octet = (buffer.ReadByte()&0xFF);
long increment = ((long)(octet & 127)) << m;
// The sum is checked as a long, so a sixth continuation byte or a total above int.MaxValue raises
// a compression error instead of wrapping.
if (m > 28 || number + increment > int.MaxValue){ throw new PdfException(1,"COMPRESSION_ERROR: HPACK integer exceeds the supported range."); }
number = (int)(number + increment);
m = m + 7;
} while (((octet & 128) == 128));
}

return number;
}








/// <summary>
/// Walks headers in order, lowercasing each name, and picks a representation. A full match in the
/// table gives a single indexed field. A name-only match gives a literal with an indexed name.
/// Otherwise the name is sent as a new literal. Names in the comma-separated extraHeaderNames are
/// written without indexing and never enter the table; all others are added, and the table is
/// evicted to 4096.
/// </summary>
public static byte[] EncodeHeaders(bool useHuffman,Utilities.ByteArrayList headers,HeaderTable table,string extraHeaderNames){ /* Whether Huffman  */
string[] extraNames = (extraHeaderNames.Length > 0) ? StringUtil.Split(extraHeaderNames,",",true) : new string[0];
TlsBuffer msgbuffer = new TlsBuffer();

for (int i=0; i<headers.Count; i++){

bool isConnectionSpecific = false;

string name = ((HeaderField)headers[i]).GetName().ToLower(System.Globalization.CultureInfo.InvariantCulture);
string value = ((HeaderField)headers[i]).GetValue();

for (int y=0; y<extraNames.Length; y++){
if (StringUtil._H5A(name,extraNames[y])){
isConnectionSpecific = true; /* set this flag in order to encode the extra field in a different way */
break;
}
}


int index = table.FindEntry(new HeaderField(name,value));
if (index != -1){
// A 7-bit index with 0x80 set; no value follows, and the table is not updated for this field.
byte[] nameindex = EncodeInteger(index,7);
nameindex[0] |= 0x80; //indexed header field
msgbuffer.WriteBytes(nameindex);
} else{
index = table.FindName(name);
if (index != -1){
byte[] staticindex = null;
if (isConnectionSpecific){ //no dynamic table update for extra fields.
staticindex = EncodeInteger(index,4);
staticindex[0] &= HpackLiteralPrefixMask; //will start with 0000 anyway.
}else{ //literal with incremental indexing, 6 indexing bits
staticindex = EncodeInteger(index,6);
staticindex[0] |= HpackIncrementalIndexFlag;
}
msgbuffer.WriteBytes(staticindex);
}else{
// A flag byte with index 0 signals that the name follows as a string literal.
if (isConnectionSpecific){ msgbuffer.AppendByte(0); //literal without indexing, new name.
}else{ msgbuffer.AppendByte(HpackIncrementalIndexFlag); }

// Huffman strings carry the encoded byte count with 0x80 set; plain strings carry name.Length,
// then the bytes from _G8c.
if (useHuffman){
byte[] nameencoded = Huffman.Encode(name);

int nameLength = nameencoded.Length;
byte[] nameLengthPrefix = EncodeInteger(nameLength,7);
nameLengthPrefix[0] |= 0x80;
msgbuffer.WriteBytes(nameLengthPrefix);
msgbuffer.WriteRange(nameencoded,0,nameLength);

}else{ //plain string

byte[] nameLengthPrefix = EncodeInteger(name.Length,7);
msgbuffer.WriteBytes(nameLengthPrefix);
msgbuffer.WriteBytes(StringUtil._G8c(name));
}
}

if (useHuffman){ //huffman style
byte[] valueEncoded = Huffman.Encode(value);

int valueLength = valueEncoded.Length;

byte[] valueLengthPrefix = EncodeInteger(valueLength,7);
valueLengthPrefix[0] |= 0x80;
msgbuffer.WriteBytes(valueLengthPrefix);
msgbuffer.WriteRange(valueEncoded,0,valueLength);

}else{
byte[] valueLengthPrefix = EncodeInteger(value.Length,7);
msgbuffer.WriteBytes(valueLengthPrefix);
msgbuffer.WriteBytes(StringUtil._G8c(value));

}

if (!isConnectionSpecific){
table.AddEntry(name,value);
table.EvictTo(4096); //default table size
}
}
}

return msgbuffer.ToByteArray();
}








/// <summary>
/// Peeks at the current byte without advancing to read the Huffman bit; DecodeInteger then consumes
/// that byte with the length and masks the bit off.
/// </summary>
private static string DecodeString(TlsBuffer buffer){
bool isHuffman = (((buffer.GetByte((int)buffer.GetPosition())) & 0x80) == 0x80);
int length = DecodeInteger(buffer,7);
if (isHuffman){ //HUFFMAN DECODING
return Huffman.Decode(buffer.ReadBytes(length));

}else{ //NORMAL ASCII CODE (NO NEED FOR UNICODE)
return StringUtil.Latin1Text(buffer.ReadBytes(length));

}
}








/// <summary>
/// Reads representations from the start of data while position plus offset is below length, so
/// bytes at or past length, such as padding, are never parsed.
/// </summary>
public static Utilities.ByteArrayList DecodeHeaders(byte[] data,int offset,int length,Http2Session session){/* return an ordered list */

HeaderTable table = session.GetSession().GetDecodeTable();
Utilities.ByteArrayList msghead = new Utilities.ByteArrayList();


TlsBuffer msgbuffer = new TlsBuffer(data);
while ((msgbuffer.GetPosition()+offset) < length){

int index = 0;
string name = "";
string value = "";

// The first octet is tested in this order: 1xxxxxxx indexed, 01xxxxxx incremental indexing,
// 0001xxxx never indexed, 0000xxxx without indexing, 001xxxxx table size update.
int firstOctet = msgbuffer.GetByte((int)msgbuffer.GetPosition());



if ((firstOctet & 0x80) == 0x80){
index = DecodeInteger(msgbuffer,7);
name = table.GetEntry(index).GetName(); /* Index */
value = table.GetEntry(index).GetValue();
}else if ((firstOctet & 0x40) == 0x40){ //literal header field withIndexing
// A prefix index of 0 means the name follows as a literal, so the flag byte is skipped before it
// is read.
if (firstOctet != 0x40){
index = DecodeInteger(msgbuffer,6);
name = table.GetEntry(index).GetName(); /* Name */
}else{ //name string length = 0
msgbuffer.ReadByte();
name = DecodeString(msgbuffer);
}
value = DecodeString(msgbuffer);
// Added fields enter the decode table, which is then trimmed to the session's header table size.
table.AddEntry(name,value);
table.EvictTo(session.GetSession().GetHeaderTableSize()); /* Set the default table size, no update ,one way update */
}else if ((firstOctet & 0x30) == 0x10){ //literal header field never indexed
if (firstOctet != 0x10){
index = DecodeInteger(msgbuffer,4);
name = table.GetEntry(index).GetName(); /* Name */
}else{ //name string length = 0
msgbuffer.ReadByte();
name = DecodeString(msgbuffer);
}
value = DecodeString(msgbuffer);
//no update to index table
}else if ((firstOctet & 0xf) == firstOctet){ //literal without indexing
if (firstOctet != 0x0){
index = DecodeInteger(msgbuffer,4);
name = table.GetEntry(index).GetName(); /* Name */
}else{ //name string length = 0
msgbuffer.ReadByte();
name = DecodeString(msgbuffer);
}
value = DecodeString(msgbuffer);
//no update to index table
}else if ((firstOctet & 0x20) == 0x20){
// A size update yields no header field: it records the new size on the session and trims the table
// at once.
int tableSize = DecodeInteger(msgbuffer,5);
session.GetSession().SetHeaderTableSize(tableSize);
table.EvictTo(tableSize); //not actual setting, still only one.
session.GetSession().LogMessage("HTTP/2 Headers frame received. SETTINGS_HEADER_TABLE_SIZE : " + tableSize  + ".","Info");
continue;
}

HeaderField entity = new HeaderField(name,value);
msghead.Add(entity);
}

return msghead;
}


















private static string[] connectionSpecificHeaders = {"connection","keep-alive","proxy-connection","transfer-encoding","upgrade"};

}
}
