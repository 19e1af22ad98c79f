/*
 * Models ASN.1 elements in BER tag-length-value form that decode step by step from a byte array
 * and encode through DerStream, plus OCSP structures that read and write themselves through
 * Asn1Reader and Asn1Writer. In Asn1Element2, DecodeFrom reads the tag and length with ReadHeader
 * and checks the tag. It then calls the overridable DecodeContent, and OnDecoded lets a subclass
 * turn Content into a typed value. Asn1Constructed creates each child through CreateChild and
 * decodes children until its length is used up or an end-of-contents pair appears. The OCSP
 * classes walk a reader in field order, peeking the next tag byte to pick optional or alternative
 * fields, and some keep the raw bytes they read so they can write them back unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using App.Core;

namespace PdfSigning
{    
		/// <summary>
		/// Base element holding the decoding state shared by all subclasses. Tag is the tag byte
		/// read, and HeaderLength counts the tag and length bytes (2 for a short length, 2 plus the
		/// length-of-length bytes otherwise). ContentLength is the value length in bytes, and
		/// StartOffset and EndOffset mark the element's span in the decoded array. HasLength and
		/// IsComplete let a decode stop when data runs out and go on in a later call. ExpectedTag
		/// is checked on decode and written on encode.
		/// </summary>
		internal class Asn1Element2 {
				//////////////// public fields ("info") ////////////////
				////////////////////////////////////////
				// Amount of bytes taken to encode this element
				internal int HeaderLength = 0;
				// Asn tag found when decoding
				internal int Tag;
				// Number of bytes taken to represent the length of this element's value
				internal int ContentLength = 0;
				// Is indefinite length?
				internal bool IsIndefinite = false;
				// Length found
				internal bool HasLength = false;
				// Data complete
				internal bool IsComplete = false;
				// Start
				private int StartOffset = 0;
				// End
				private int EndOffset = 0;

				//////////////// public members ////////////////
				// ASN tag
                public const int TagMismatchCode = 222;
				////////////////////////////////////////
				// ASN.1 tag identifier
				internal int ExpectedTag = 5;
				// Content (value) of element
				internal byte[] Content = new byte[0];
				////////////////////////////////////////
				internal bool CheckTag = true;
				/// <summary>
				/// Flag read back only through GetEncoded; DecodeHeader sets it to true.
				/// </summary>
				internal bool IsEncoded = true;
				// Attribute OID to name mapping
				public static Hashtable OidNames;
				static Asn1Element2() {
						OidNames = new Hashtable();
						CoreUtilities.SyncSet(OidNames, "1.2.840.113549.1.9.1", "E");
						CoreUtilities.SyncSet(OidNames, "2.5.4.3", "CN");
						CoreUtilities.SyncSet(OidNames, "2.5.4.6", "C");
						CoreUtilities.SyncSet(OidNames, "2.5.4.7", "L");
						CoreUtilities.SyncSet(OidNames, "2.5.4.8", "S");
						CoreUtilities.SyncSet(OidNames, "2.5.4.9", "STREET");
						CoreUtilities.SyncSet(OidNames, "2.5.4.10", "O");
						CoreUtilities.SyncSet(OidNames, "2.5.4.11", "OU");
						CoreUtilities.SyncSet(OidNames, "2.5.4.12", "T");
						CoreUtilities.SyncSet(OidNames, "2.5.4.17", "PostalCode");
						CoreUtilities.SyncSet(OidNames, "2.5.4.20", "Phone");
						CoreUtilities.SyncSet(OidNames, "2.5.4.4", "SN");
						CoreUtilities.SyncSet(OidNames, "2.5.4.42", "G");
						CoreUtilities.SyncSet(OidNames, "2.5.4.43", "I");
						CoreUtilities.SyncSet(OidNames, "0.9.2342.19200300.100.1.25", "DC");
						CoreUtilities.SyncSet(OidNames, "0.9.2342.19200300.100.1.1", "UID");
						CoreUtilities.SyncSet(OidNames, "2.5.4.5", "SERIALNUMBER");
				}
				public static string LookupOidName(string a) {
						return (string) CoreUtilities.SyncGet(OidNames, a);
				}
				////////////////////////////////////////
				public void DecodeHeader(byte[] a) {
						// Parses one element held at the start of the array in a single pass,
						// without the resumable state. Byte 0 becomes ExpectedTag and Content
						// becomes every byte after the header up to the end of the array, so the
						// array should hold just this element.
						SetEncoded(true);
						SetTag(a[0] & 0xFF);
						// A length byte below 0x80 is the short form: the header is exactly two
						// bytes, so content starts at offset 2.
						int b = a[1] & 0xFF;
						if (b < 0x80) {
								Content = StringUtil.SubArray(a, 2, a.Length - 2);
						} else {
								// Long form: the low seven bits count the length bytes that
								// follow, and those bytes are skipped. For 04 82 01 00 ..., c is 2
								// and content starts at offset 4.
								int c = b & ~(-1 << 7);
								Content = StringUtil.SubArray(a, 2 + c, a.Length - 2 - c);
						}
				}
				////////////////////////////////////////
				public void SetTag(int a) {
						ExpectedTag = a;
				}
				public void SetCheckTag(bool a) {
						CheckTag = a;
				}
				public void SetEncoded(bool a) {
						IsEncoded = a;
				}
				public bool GetEncoded() {
						return IsEncoded;
				}
				////////////////////////////////////////
				public virtual void Encode(DerStream a) {
						// The default encoding writes Content unchanged as the value under
						// ExpectedTag; subclasses with typed fields override this to write those
						// fields instead.
						a.WriteBytesCore(Content, ExpectedTag);
				}
				////////////////////////////////////////
				public void DecodeComplete(byte[] a) {
						// Decodes a buffer expected to hold the whole element from offset 0.
						// Unlike DecodeFrom, running out of data here is an error rather than a
						// point to resume.
						DecodeFrom(a, 0);
						if (!IsComplete) {
								throw new PdfException(447, "No more data.");
						}
				}
				////////////////////////////////////////
				// returns new position
				public virtual int DecodeFrom(byte[] a, int b) {
						// Resumable: an element already complete returns the position unchanged
						// and consumes nothing. Otherwise the header is read once, and later calls
						// go straight to DecodeContent because HasLength stays set.
						if (IsComplete) {
								return b;
						}
						if (!HasLength) { // have we read the tag/length?
								// StartOffset is recorded before the header so that ExtractRaw and
								// HasMoreData measure from the first tag byte.
								StartOffset = b;
								b = ReadHeader(a, b);
								// ReadHeader left the length unknown, either for lack of bytes or
								// because it met an end-of-contents pair (which sets IsComplete).
								// Both cases return here without a tag check.
								if (!HasLength) {
										return b;
								}
								// A definite zero length, as in 05 00, finishes here. No content
								// is read and OnDecoded is not called, so typed subclasses keep
								// their default values.
								if (!IsIndefinite && ContentLength == 0) {
										IsComplete = true;
										EndOffset = b;
										return b;
								}
								// The tag is checked only once the length is known, so a truncated
								// header never throws a mismatch.
								if (CheckTag) {
										CheckTagMatch();
								}
						}
						b = DecodeContent(a, b);
						if (IsComplete) {
								EndOffset = b;
								// Subclass hook that runs once, when content is complete, after
								// EndOffset has been set.
								OnDecoded();
						}
						return b;
				}
				// returns new position
				protected internal virtual int DecodeContent(byte[] a, int b) {
						// Primitive elements accept only definite lengths; Asn1Constructed
						// overrides this method to handle the indefinite form.
						if (IsIndefinite) {
								throw new PdfException(702, "Not implemented.");
						}
						// Content is taken only when all ContentLength bytes are present.
						// Otherwise the position is returned unchanged, and a later call with more
						// data retries from the same offset.
						if (HasLength && b + ContentLength <= a.Length) {
								Content = StringUtil.SubArray(a, b, ContentLength);
								b += ContentLength;
								IsComplete = true;
						} else {
								return b;
						}
						// For a definite length this only records EndOffset and keeps IsComplete
						// set.
						b = DecodeEndOfContents(a, b);
						return b;
				}
				////////////////////////////////////////
				protected internal virtual void OnDecoded() {
				}
				////////////////////////////////////////
				protected internal void AppendContent(byte[] a, int b, int c) {
						// Grows Content by copying c bytes of a, starting at b, onto its end,
						// through a new array each time.
						byte[] d = new byte[Content.Length + c];
						Array.Copy(Content, 0, d, 0, Content.Length);
						Array.Copy(a, b, d, Content.Length, c);
						Content = d;
				}
				////////////////////////////////////////
				public byte[] ExtractRaw(byte[] a) {
						// Valid only after decoding has completed, because EndOffset is set only
						// when the element completes.
						return StringUtil.SubArray(a, StartOffset, EndOffset - StartOffset);
				}
				//////////////// protected internal methods ////////////////
				// Returns new position
				public int ReadHeader(byte[] a, int b) {
						// At least a tag byte and one length byte are needed; with fewer, nothing
						// is consumed and HasLength stays false.
						if (a.Length - b < 2) {
								return b;
						}
						Tag = ReadByteAt(a, b++);
						// c counts the header bytes consumed and becomes HeaderLength.
						int c = 1;
						if ((Tag & 0x1F) == 0x1F) { // Long-form tagging not supported
								throw new PdfException(305, "Unsupported version.");
						}
						int d = ReadByteAt(a, b++);
						c++;
						// A tag and length that are both 0 (ignoring bit 0x20) form the 00 00
						// end-of-contents pair that closes an indefinite container. It completes
						// the element with both bytes consumed.
						IsComplete = ((Tag & ~0x20) == 0) && ((d & ~0x20) == 0);
						// Check for possible end
						if (IsComplete) {
								return b;
						}
						// A set high bit in the length byte means the long form or, when the low
						// bits are 0, an indefinite length.
						if ((d & 0x80) > 0) {
								d = (byte) (d & ~0x80);
								IsIndefinite = (d == 0);
								if (IsIndefinite) { // indefinite length
										HasLength = true;
										return b;
								}
								if (d > 4) { // Unlikely to be larger than a couple of hundreds unless encrypted.
										throw new PdfException(446, "Error decoding.");
								}
								ContentLength = 0;
								if (b + d > a.Length) { // Check bounds
										// Not all length bytes are present yet, so this rewinds to
										// the tag byte and the next call rereads the whole header.
										// Tag has already been overwritten, but HasLength stays
										// false.
										return b - 2;
								}
								// Length bytes are gathered big-endian: 82 01 00 gives d = 2,
								// ContentLength 256 and HeaderLength 4.
								for (int e = 0; e < d; e++) {
										ContentLength = (ContentLength << 8) | ReadByteAt(a, b++);
										c++;
								}
						} else {
								// Short form: the byte itself is the length, from 0 to 127.
								ContentLength = d;
						}
						// HeaderLength is set only for a fully read definite header; the
						// indefinite branch returns before reaching this point.
						HasLength = true;
						HeaderLength = c;
						return b;
				}
				////////////////////////////////////////
				protected internal int ReadByteAt(byte[] a, int b) {
						// Returns the byte at offset b as an int from 0 to 255; an offset past the
						// end throws IndexOutOfRangeException.
						return a[b] & 0xFF;
				}
				////////////////////////////////////////
				public virtual byte[] GetEncodedBytes() {
						// Encodes through a fresh DerStream and returns the resulting bytes.
						return EncodeToBuffer().Bytes;
				}
				////////////////////////////////////////
				public EncodedPart EncodeToBuffer() {
						// Each call starts a new DerStream, runs the virtual Encode into it and
						// finishes it, so the result reflects the element's current fields.
						DerStream e = new DerStream();
						Encode(e);
						return e.FinishEncoding();
				}
				////////////////////////////////////////
				protected internal void CheckTagMatch() {
						// Compares tags while ignoring bit 0x20, the constructed flag, so an
						// expected primitive tag also accepts its constructed form. Expecting 4
						// passes for a found 0x24, while finding 0x02 when 0x04 is expected throws
						// code 222.
						if ((Tag & ~0x20) != (ExpectedTag & ~0x20)) {
								throw new PdfException(TagMismatchCode, "ASN type mismatch. Expected: " + ExpectedTag.ToString() + " Found: " + Tag.ToString());
						}
				}
				////////////////////////////////////////
				public void AdoptTag() {
						// Copies the tag found while decoding into ExpectedTag, so a later Encode
						// writes the same tag that was read.
						ExpectedTag = Tag;
				}
				////////////////////////////////////////
				public int DecodeEndOfContents(byte[] a, int b) {
						// For an indefinite element, the two bytes at b must be 00 00 and are
						// consumed. If fewer than two bytes remain, b is returned and nothing
						// changes; any other pair throws. A definite element is simply marked
						// complete at b.
						if (IsIndefinite) {
								if (b + 1 >= a.Length) {
										return b;
								} else if (ReadByteAt(a, b) == 0 && ReadByteAt(a, (b + 1)) == 0) {
										b += 2;
								}
								else {
										throw new PdfException(446, "Error decoding.");
								}
						}
						IsComplete = true;
						EndOffset = b;
						return b;
				}
				////////////////////////////////////////
				public bool HasMoreData(byte[] a, int b) {
						// Tells a reader loop whether another child lies at position b inside this
						// element.
						if (IsIndefinite) {
								// Indefinite form: data remains unless the next two bytes are the
								// 00 00 end marker.
								return (b < a.Length) && !(((b + 1) < a.Length) && ((a[b] & 0xFF) == 0) && ((a[(b + 1)] & 0xFF) == 0));
						} else {
								// Definite form: the element ends at StartOffset + HeaderLength +
								// ContentLength. For a header 30 03 at offset 10, positions 12 to
								// 14 still report data.
								return (b < (StartOffset + HeaderLength + ContentLength)) ? true : false;
						}
				}
		}
		////////////////////////////////////////////////////////////
		//
		// EOC part of indefinite length container.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Any : Asn1Element2 {
				/// <summary>
				/// Accepts any element: with CheckTag off, whatever tag arrives is decoded and
				/// kept.
				/// </summary>
				public Asn1Any() {
						CheckTag = false;
				}
				////////////////////////////////////////
				protected internal override void OnDecoded() {
						// Keeps the decoded tag, so re-encoding the element writes the tag it was
						// read with.
						AdoptTag();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// A type we don't understand.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Unknown : Asn1Element2 {
				/// <summary>
				/// Keeps the base defaults: ExpectedTag 5, tag checking on, and Content encoded as
				/// is.
				/// </summary>
				public Asn1Unknown() {
				}
		}
		////////////////////////////////////////////////////////////
		//
		// NULL element.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Null : Asn1Element2 {
				public Asn1Null() {
						// Tag 5 is the universal NULL tag.
						ExpectedTag = 5;
				}
				public override void Encode(DerStream a) {
						// Writes the tag with an empty value and ignores Content.
						a.WriteEmptyTag(ExpectedTag);
				}
				protected internal override int DecodeContent(byte[] a, int b) {
						// Reached only when the header did not already finish the element, because
						// a definite zero length completes in DecodeFrom. Any definite nonzero
						// length is therefore malformed for NULL.
						if (ContentLength != 0) {
								throw new PdfException(446, "Error decoding: malformed NULL.");
						}
						return b;
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Integer element
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Integer : Asn1Element2 {
				/// <summary>
				/// Limits decoding to values that fit a 32-bit int.
				/// </summary>
				private const int MaxLength = 4;
				// Public members accessed directly
				internal int Value;
				public Asn1Integer() {
						ExpectedTag = 2;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						// Value is written by DerStream from the integer field, not from Content.
						a.WriteIntegerCore(Value, ExpectedTag);
				}
				////////////////////////////////////////
				protected internal override void OnDecoded() {
						// Reached only for non-empty content, since a zero length completes
						// without calling OnDecoded. A fifth byte would shift bits out of the int.
						if (ContentLength > MaxLength) {
								throw new PdfException(446, "Error decoding.");
						}
						// Negative?
						Value = ((Content[0] & 0x80) != 0) ? -1 : 0;
						// Two's complement: starting from -1 when the high bit is set sign-extends
						// the value. Content FF 7F gives (-1<<8)|FF = -1, then (-1<<8)|7F = -129,
						// while content 01 00 gives 256.
						for (int a = 0; a < ContentLength; a++) {
								Value = (Value << 8) | (Content[a] & 0xFF);
						}
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Integer element
		//
		////////////////////////////////////////////////////////////
		internal class Asn1RawInteger : Asn1Element2 {
				////////////////////////////////////////
				public BigNumber GetBitStringValue() {
						// Builds a BigNumber from the raw big-endian value bytes with a sign
						// argument of 1; the two's-complement sign of Content is not examined
						// here.
						return new BigNumber(1, Content);
				}
				////////////////////////////////////////
				public Asn1RawInteger() {
						// Uses the universal INTEGER tag, like Asn1Integer, but keeps the value as
						// raw bytes, so decoding sets no byte limit.
						ExpectedTag = 2;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						// Writes Content as integer bytes through
						// DerStream.WriteIntegerBytesWithTag.
						a.WriteIntegerBytesWithTag(Content, ExpectedTag);
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Object identifier element
		//
		////////////////////////////////////////////////////////////
		internal class Asn1ObjectIdentifier : Asn1Element2 {
				//////////////// public members ////////////////
				internal string ObjectId;
				//////////////// constructors ////////////////
				public Asn1ObjectIdentifier() {
						// Universal OBJECT IDENTIFIER tag.
						ExpectedTag = 6;
				}
				//////////////// public methods ////////////////
				public override void Encode(DerStream a) {
						// Encodes the dotted ObjectId string through DerStream.
						a.WriteOidWithTag(ObjectId, ExpectedTag);
				}
				////////////////////////////////////////
				protected internal override void OnDecoded() {
						// Turns the base-128 content into dotted text, for example 1.2.840 from 2A
						// 86 48.
						ObjectId = FormatOid(DecodeSubIdentifiers());
				}
				//////////////// Private methods ////////////////
				private int[] DecodeSubIdentifiers() {
						int a;
						// b starts at 1, leaving slot 0 free for the first arc, which is split out
						// of the first subidentifier at the end.
						int b = 1;
						// The fixed buffer of 255 slots caps the number of subidentifiers at 254.
						int[] c = new int[255];
						if (ContentLength == 0) {
								throw new PdfException(446, "Error decoding.");
						}
						int d = 0;
						int e = ContentLength;
						int[] o;
						// e counts the content bytes still to read; each pass of the outer loop
						// reads one subidentifier.
						while (e > 0) {
								a = 0;
								int p;
								do {
										p = Content[d++] & 0xFF;
										// If any of the top seven bits is already set, the next
										// 7-bit shift would overflow the int, so the value is
										// rejected before shifting.
										if ((a & 0xFE000000) != 0) {
												throw new PdfException(446, "Error decoding: subidentifier too loong.");
										}
										// Each byte adds its low seven bits, and a set high bit
										// means more bytes follow. For 86 48: first 6, then
										// (6<<7)+72 = 840.
										a = (a << 7) + (p & ~0x80);
										e--;
								} while ((p & 0x80) != 0);
								if (b == 0xFF) {
										throw new PdfException(446, "Error decoding: MaxObjID value (" + 0xFF.ToString() + ") has been reached.");
								}
								c[b++] = a;
						}
						// Trims the buffer to the slots used: slot 0 plus one per subidentifier.
						o = new int[b];
						Array.Copy(c, 0, o, 0, b);
						// The first subidentifier packs two arcs as 40*x+y and is split with /40
						// and %40, so 42 becomes 1 and 2.
						a = o[1];
						o[0] = a / 40;
						o[1] = a % 40;
						return o;
				}
				////////////////////////////////////////
				private static string FormatOid(int[] a) {
						StringBuilder b = new StringBuilder();
						for (int c = a.Length, d = 0; d < c; d++) {
								// Masks with 0xFFFFFFFFL so each arc prints as an unsigned value.
								b.Append(0xFFFFFFFFL & a[d]);
								if (d < c - 1) {
										b.Append('.');
								}
						}
						return b.ToString();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// 8-bit string (IA5String, printableString, etc).
		//
		////////////////////////////////////////////////////////////
		internal class Asn1PrintableString : Asn1Element2 {
				//////////////// public members ////////////////
				internal string Text = "";
				public Asn1PrintableString() {
						// Universal PrintableString tag. CheckTag stays on, so other string tags
						// are rejected unless tag checking is turned off, as Asn1Constructed does
						// for its children.
						ExpectedTag = 19;
				}
				////////////////////////////////////////
				public Asn1PrintableString(string a) {
						ExpectedTag = 19;
						Text = a;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						// Text is turned into bytes with StringUtil.ToBytes and written as the
						// value.
						a.WriteBytesCore(StringUtil.ToBytes(Text), ExpectedTag);
				}
				////////////////////////////////////////
				protected internal override void OnDecoded() {
						// Content becomes Text through StringUtil.ToText.
						Text = StringUtil.ToText(Content);
				}
		}
		////////////////////////////////////////////////////////////
		//
		// UTCTime (universal).
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Time2 : Asn1Element2 {
				//////////////// public members ////////////////
				internal string TimeText = "";
				////////////////////////////////////////
				//////////////// constructors ////////////////
				public Asn1Time2() {
						ExpectedTag = 23;
						// Tag checking is off so GeneralizedTime (24) is accepted as well as
						// UTCTime (23); OnDecoded records which one arrived.
						SetCheckTag(false);
				}
				////////////////////////////////////////
				public Asn1Time2(string a) {
						ExpectedTag = 23;
						TimeText = a;
						SetCheckTag(false);
				}
				////////////////////////////////////////
				//////////////// public methods ////////////////
				public void SetCurrentTime() {
						// Picks the tag from the length of the formatted text: 13 characters is
						// UTCTime (23), and the 15-character four-digit-year form is
						// GeneralizedTime (24).
						TimeText = FormatCurrentTime();
						// Pick GenTime if appropriate.
						if (TimeText.Length == 13) {
								ExpectedTag = 23;
						} else {
								ExpectedTag = 24;
						}
				}
				////////////////////////////////////////
				// "160410112655Z" (13 chars)
				private static string FormatCurrentTime() {
						string a = DateTime.UtcNow.ToString("yyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
						string b = DateTime.UtcNow.ToString("yyyyMMddHHmmss", DateTimeFormatInfo.InvariantInfo) + "Z";
						// Years before 2050 use the two-digit UTCTime text yyMMddHHmmssZ; later
						// years use the four-digit GeneralizedTime text.
						return ((DateTime.UtcNow.Year < 2050) ? a : b);
				}
				////////////////////////////////////////
				public string GetExpandedTime() {
						string a = "";
						// Produces text with a four-digit year and no trailing Z.
						if (ExpectedTag == 23 && TimeText.Length == 13) {
								// Two-digit years below 50 are read as 20xx and the rest as 19xx.
								// So 491231235959Z becomes 20491231235959, and 990101000000Z
								// becomes 19990101000000.
								if (int.Parse(StringUtil.Substring(TimeText, 0, 2)) < 50) {
										a = "20" + TimeText;
								} else {
										a = "19" + TimeText;
								}
						} else if (ExpectedTag == 24) {
								// GeneralizedTime already has a four-digit year and passes through
								// as is.
								a = TimeText;
						} else {
								// Any other tag, or a UTCTime text that is not 13 characters long,
								// cannot be expanded.
								throw new PdfException("Could not parse the ASN.1 Date.");
						}
						// Trailing Z characters are trimmed; any other ending is left as it is.
						return a.EndsWith("Z", StringComparison.Ordinal) ? StringUtil.TrimEnd(a, new char[] { 'Z' }) : a;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						// TimeText is written as bytes without checking that it matches the chosen
						// tag's format.
						a.WriteBytesCore(StringUtil.ToBytes(TimeText), ExpectedTag);
				}
				////////////////////////////////////////
				protected internal override void OnDecoded() {
						// The text is decoded first. The next step records whether the value
						// arrived as tag 23 or 24, which GetExpandedTime and Encode rely on.
						TimeText = StringUtil.ToText(Content);
						// Check Time type was was actually UTC time or Generalized time
						ExpectedTag = Tag;
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Octet string.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1OctetString : Asn1Element2 {
				// Constructors
				public Asn1OctetString() {
						// Universal OCTET STRING tag; Content is the value and is written
						// unchanged.
						ExpectedTag = 4;
				}
				////////////////////////////////////////
				public Asn1OctetString(byte[] a) {
						ExpectedTag = 4;
						// Stores the array reference as Content without copying it.
						Content = a;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						a.WriteBytesCore(Content, ExpectedTag);
				}
		}
		////////////////////////////////////////////////////////////
		//
		// IA5 string.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Ia5String : Asn1OctetString {
				////////////////////////////////////////
				public Asn1Ia5String() {
						// Reuses the octet-string encoding with the universal IA5String tag 22
						// instead; decoded text stays as bytes in Content.
						ExpectedTag = 22;
				}
		}
		////////////////////////////////////////////////////////////
		//
		// UTF8 string. 
		//
		////////////////////////////////////////////////////////////
		internal class Asn1Utf8String : Asn1Element2 {
				////////////////////////////////////////
				public Asn1Utf8String() {
						// Universal UTF8String tag 12; Content holds the UTF-8 bytes as they are,
						// with no text conversion.
						ExpectedTag = 12;
				}
				////////////////////////////////////////
				public Asn1Utf8String(byte[] a) {
						ExpectedTag = 12;
						Content = a;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						a.WriteBytesCore(Content, ExpectedTag);
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Bit string.
		//
		////////////////////////////////////////////////////////////
		internal class Asn1BitString : Asn1Element2 {
				////////////////////////////////////////
				public Asn1BitString() {
						// Universal BIT STRING tag 3; Content includes the leading byte that
						// counts unused bits.
						ExpectedTag = 3;
				}
				////////////////////////////////////////
				public Asn1BitString(byte[] a) {
						ExpectedTag = 3;
						Content = a;
				}
				////////////////////////////////////////
				public override void Encode(DerStream a) {
						// Content must begin with an unused-bits count from 0 to 7. An empty or
						// null value, or a first byte above 7, stops encoding with code 445.
						if (Content == null || Content.Length == 0 || Content[0] > 0x7) {
								throw new PdfException(445, "Error encoding.");
						}
						a.WriteBytesCore(Content, ExpectedTag);
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Abstract class for constructed types.
		//
		////////////////////////////////////////////////////////////
		internal abstract class Asn1Constructed : Asn1Element2 {
				//////////////// Private members ////////////////
				// Number of bytes decoded
				private int DecodedBytes = 0;
				// Position where the child being decoded started
				private int ChildStart = 0;
				//////////////// public members ////////////////
				// base abstract methods
				public abstract override void Encode(DerStream a);
				/// <summary>
				/// Supplies the element used to decode each next child; the parent turns off that
				/// child's tag check and adopts the tag it reads.
				/// </summary>
				protected internal abstract Asn1Element2 CreateChild();
				////////////////////////////////////////
				// List this type decodes into.
				internal ObjectList Children = new ObjectList();
				////////////////////////////////////////
				//////////////// constructors ////////////////
				public Asn1Constructed() {
						// The default tag 49 is 0x31, a constructed SET.
						ExpectedTag = 49;
				}
				////////////////////////////////////////
				//////////////// public methods ////////////////
				// Add item.
				public void AddChild(Asn1Element2 a) {
						// Appends a child, either for encoding or as an already decoded element;
						// DecodeContent treats an incomplete last child as one to resume.
						Children.Add(a);
				}
				////////////////////////////////////////
				// Get current size.
				public int ChildCount() {
						return Children.Count;
				}
				////////////////////////////////////////
				// Get item at index.
				public Asn1Element2 GetChild(int a) {
						return (Asn1Element2) (Children[a]);
				}
				////////////////////////////////////////
				// Decode the contained elements.
				protected internal override int DecodeContent(byte[] a, int b) {
						// Loops until CheckChildEnd marks the container complete. When a child
						// runs out of data it returns the position reached early, and a later call
						// resumes that child.
						while (!IsComplete) {
								Asn1Element2 d;
								int c = Children.Count;
								// An incomplete last child is the one cut off by missing data in
								// the previous call, so decoding continues it rather than starting
								// a new one.
								if (c > 0 && !GetChild(c - 1).IsComplete) {
										d = GetChild(c - 1);
								} else {
										// ChildStart records where a new child begins. It is kept
										// across calls, so a resumed child's byte count is still
										// measured from its first byte.
										ChildStart = b;
										d = CreateChild();
										Children.Add(d);
								}
								// Children accept any tag; once a child completes, AdoptTag keeps
								// the tag it read for re-encoding.
								d.SetCheckTag(false);
								b = d.DecodeFrom(a, b);
								if (!d.IsComplete) {
										// EOF
										return b;
								}
								d.AdoptTag();
								// Each child adds the bytes it actually took, including the end
								// marker of an indefinite child.
								b = CheckChildEnd(b - ChildStart, a, b);
						}
						return b;
				}
				////////////////////////////////////////
				// Decode helper method for indefinite length encoding.
				protected internal int CheckChildEnd(int a, byte[] b, int c) {
						// a is the number of bytes the finished child used, for example 5 for a
						// child starting at 12 when decoding stops at 17; DecodedBytes adds them
						// up.
						DecodedBytes += a;
						if (IsIndefinite) {
								// Indefinite container: it finishes only when 00 00 follows the
								// child, and those two bytes are consumed. Both bytes must be
								// present; otherwise another child is expected.
								if ((b.Length > c + 1) && ReadByteAt(b, c) == 0 && ReadByteAt(b, (c + 1)) == 0) {
										IsComplete = true;
										c += 2;
								}
						}
						else if (DecodedBytes >= ContentLength) {
								// Definite container: it is done once the children's bytes reach
								// ContentLength. For 30 06 holding two 3-byte children, completion
								// comes after the second child.
								IsComplete = true;
						}
						return c;
				}
		}
		////////////////////////////////////////////////////////////
		//
		// OCSP request data.
		//
		////////////////////////////////////////////////////////////
		internal class OcspRequestData {
				////////////////////////////////////////
				public List<OcspSingleRequest> Requests;
				/// <summary>
				/// Filled from the [1] field, tag 0xA1. It is null when that field is absent, which
				/// also keeps WriteTo from writing it.
				/// </summary>
				public List<OcspResponse> Responses;
				/// <summary>
				/// Filled from the [2] field, tag 0xA2, and null when that field is absent.
				/// </summary>
				public List<OcspExtension> Extensions;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						// Reads a SEQUENCE whose children are the context tags [0] 0xA0, [1] 0xA1
						// and [2] 0xA2, each wrapping a SEQUENCE of items. Any other tag throws
						// code 446, and the order of the tagged children is not enforced.
						a.BeginSequence();
						while (a.HasMoreChildren()) {
								int b = a.PeekTagByte();
								switch (b) {
								case 160:
										// Each list is created the first time its tag appears, so
										// a repeated tag appends to the same list.
										if (Requests == null) {
												Requests = new List<OcspSingleRequest>();
										}
										// The explicit tag wraps the inner SEQUENCE, and each
										// Begin call is paired with an End call so the reader's
										// nesting stays balanced.
										a.ExpectTag(b);
										a.BeginSequence();
										while (a.HasMoreChildren()) {
												OcspSingleRequest c = new OcspSingleRequest();
												c.Read(a);
												Requests.Add(c);
										}
										a.EndSequence();
										break;
								case 161:
										if (Responses == null) {
												Responses = new List<OcspResponse>();
										}
										a.ExpectTag(b);
										a.BeginSequence();
										while (a.HasMoreChildren()) {
												OcspResponse d = new OcspResponse();
												d.ReadFrom(a);
												Responses.Add(d);
										}
										a.EndSequence();
										break;
								case 162:
										if (Extensions == null) {
												Extensions = new List<OcspExtension>();
										}
										a.ExpectTag(b);
										a.BeginSequence();
										while (a.HasMoreChildren()) {
												OcspExtension e = new OcspExtension();
												e.ReadFrom(a);
												Extensions.Add(e);
										}
										a.EndSequence();
										break;
								default:
										throw new PdfException(446, "Invalid Asn tag.");
								}
								a.EndElement();
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						// Writes the tagged fields in the order [0], [1], [2] and skips any whose
						// list is null. An empty but non-null list still writes an empty tagged
						// SEQUENCE.
						a.BeginSequence();
						// 80
						if (Requests != null) {
								a.BeginElement(160);
								a.BeginSequence();
								for (int b = 0; b < Requests.Count; b++) {
										Requests[b].Write(a);
								}
								a.EndSequence();
								a.EndElement();
						}
						// 81
						if (Responses != null) {
								a.BeginElement(161);
								a.BeginSequence();
								for (int c = 0; c < Responses.Count; c++) {
										Responses[c].WriteTo(a);
								}
								a.EndSequence();
								a.EndElement();
						}
						// 82
						if (Extensions != null) {
								a.BeginElement(162);
								a.BeginSequence();
								for (int d = 0; d < Extensions.Count; d++) {
										Extensions[d].WriteTo(a);
								}
								a.EndSequence();
								a.EndElement();
						}
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Single OCSP request.
		//
		////////////////////////////////////////////////////////////
		internal class OcspSingleRequest {
				////////////////////////////////////////
				public RequestCertId CertId = new RequestCertId();
				public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
				/// <summary>
				/// Bytes of the BIT STRING read after the algorithm, written back as a BIT STRING.
				/// </summary>
				public byte[] TrailingBytes = SecurityProviderBase.EmptyBytes;
				/// <summary>
				/// Bytes of the whole element as read; when not empty, Write copies them out
				/// instead of re-encoding the fields.
				/// </summary>
				public byte[] RawEncoding = SecurityProviderBase.EmptyBytes;
				/// <summary>
				/// Bytes read while decoding CertId, captured by the inner raw-data span.
				/// </summary>
				public byte[] RawHeader = SecurityProviderBase.EmptyBytes;
				////////////////////////////////////////
				public void Read(Asn1Reader a) {
						// Two raw-data spans are open at once. The outer one ends after the whole
						// SEQUENCE and fills RawEncoding; the inner one ends after CertId and
						// fills RawHeader.
						a.BeginRawData();
						a.BeginSequence();
						a.BeginRawData();
						CertId.ReadFrom(a);
						RawHeader = a.EndRawData();
						Algorithm.ReadFrom(a);
						TrailingBytes = a.ReadBitString();
						a.EndSequence();
						RawEncoding = a.EndRawData();
				}
				////////////////////////////////////////
				public void Write(Asn1Writer a) {
						// Replaying the bytes read keeps the output identical, byte for byte, to
						// the input. Fields changed after reading are ignored while RawEncoding is
						// not empty.
						if (RawEncoding.Length != 0) {
								a.WriteRaw(RawEncoding);
								return;
						}
						a.BeginSequence();
						CertId.WriteTo(a);
						Algorithm.WriteTo(a);
						// signature
						a.WriteBitString(TrailingBytes);
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// OCSP response.
		//
		////////////////////////////////////////////////////////////
		internal class OcspResponse {
				////////////////////////////////////////
				public int Status = -1;
				public OcspResponseBytes ResponseBytes;
				/// <summary>
				/// Raw bytes of the response as read; WriteTo does not use them and always
				/// re-encodes the fields.
				/// </summary>
				public byte[] RawEncoding = SecurityProviderBase.EmptyBytes;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						// Reads responseStatus, then the optional [0] responseBytes; a child after
						// the status with any other tag is not read here.
						a.BeginRawData();
						a.BeginSequence();
						// responseStatus
						Status = a.ReadInt();
						// ResponseBytes [0] EXPLICIT OPTIONAL
						if (a.HasMoreChildren()) {
								// Peeking lets the optional field be skipped without consuming a
								// tag that belongs to something else.
								int b = a.PeekTagByte();
								if (b == 160) {
										a.ExpectTag(b);
										ResponseBytes = new OcspResponseBytes();
										ResponseBytes.ReadFrom(a);
										a.EndElement();
								}
						}
						a.EndSequence();
						RawEncoding = a.EndRawData();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						// Status is written as ENUMERATED, and ResponseBytes only when set.
						a.BeginSequence();
						// responseStatus
						a.WriteEnumerated(Status);
						// ResponseBytes
						if (ResponseBytes != null) {
								a.BeginElement(160);
								ResponseBytes.WriteTo(a);
								a.EndElement();
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public string GetStatusText() {
						// Maps status codes to messages. A status of 4, or any other unlisted
						// value (including the default -1 of an unread response), falls to the
						// default text with the number.
						switch (Status) {
						case 0: // ok
								return "OK";
						case 1: // malformedRequest
								return "Illegal confirmation request";
						case 2: // internalError
								return "Internal error in issuer";
						case 3: // tryLater
								return "Try again later";
						case 5: // signRequired
								return "Must sign the request";
						case 6: // unauthorized
								return "Request unauthorized";
						default:
								return "Unknown response status: " + Status.ToString();
						}
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Extension (OID and raw value).
		//
		////////////////////////////////////////////////////////////
		internal class OcspExtension {
				////////////////////////////////////////
				public string Oid = "";
				/// <summary>
				/// Raw encoding of the element that follows the OID, kept undecoded.
				/// </summary>
				public byte[] Value = SecurityProviderBase.EmptyBytes;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						Oid = a.ReadOid();
						// Everything after the OID is taken as one raw element and written back
						// unchanged with WriteRaw.
						Value = a.ReadRawElement();
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						a.BeginSequence();
						a.WriteOid(Oid);
						a.WriteRaw(Value);
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// OCSP Response
		//
		////////////////////////////////////////////////////////////
		internal class OcspResponseBytes {
				////////////////////////////////////////
				public const string BasicResponseOid = "1.3.6.1.5.5.7.48.1.1";
				/// <summary>
				/// Dotted OID of the response type; only BasicResponseOid is accepted when reading.
				/// </summary>
				public string ResponseType = "";
				public BasicOcspResponse Response = new BasicOcspResponse();
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						ResponseType = a.ReadOid();
						// The basic response sits inside an OCTET STRING, so tag 4 is entered
						// before BasicOcspResponse reads its own SEQUENCE. Any other response type
						// throws code 446.
						if (ResponseType.Equals(BasicResponseOid)) {
								a.ExpectTag(4);
								Response.ReadFrom(a);
								a.EndElement();
						} else {
								throw new PdfException(446, "Unsupported OCSP response type: " + ResponseType);
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						// Writes ResponseType as stored, then the basic response wrapped in an
						// OCTET STRING.
						a.BeginSequence();
						a.WriteOid(ResponseType);
						a.BeginElement(4);
						Response.WriteTo(a);
						a.EndElement();
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// BasicOCSPResponse
		//
		////////////////////////////////////////////////////////////
		internal class BasicOcspResponse {
				////////////////////////////////////////
				public ResponseData ResponseData = new ResponseData();
				public AlgorithmIdentifier SignatureAlgorithm = new AlgorithmIdentifier();
				public byte[] Signature = SecurityProviderBase.EmptyBytes;
				/// <summary>
				/// Bytes of ResponseData as read, captured by the inner raw-data span; WriteTo does
				/// not use them.
				/// </summary>
				public byte[] RawResponseData;
				/// <summary>
				/// The whole response as read; when not empty, WriteTo copies it out and ignores
				/// the fields.
				/// </summary>
				public byte[] RawEncoding = SecurityProviderBase.EmptyBytes;
				////////////////////////////////////////
				// [0] EXPLICIT OPTIONAL
				public List<SignedCertificate> Responses;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						// Nested raw-data spans as in OcspSingleRequest: the outer one covers the
						// whole SEQUENCE, the inner one only ResponseData.
						a.BeginRawData();
						a.BeginSequence();
						a.BeginRawData();
						ResponseData.ReadFrom(a);
						RawResponseData = a.EndRawData();
						SignatureAlgorithm.ReadFrom(a);
						Signature = a.ReadBitString();
						// Any child after the signature is expected to be the [0] certificate
						// list; Responses stays null when that list is absent.
						if (a.HasMoreChildren()) {
								a.ExpectTag(160);
								Responses = new List<SignedCertificate>();
								a.BeginSequence();
								while (a.HasMoreChildren()) {
										SignedCertificate b = new SignedCertificate();
										b.Read(a);
										Responses.Add(b);
								}
								a.EndSequence();
								a.EndElement();
						}
						a.EndSequence();
						RawEncoding = a.EndRawData();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						// Raw bytes take precedence, so edits to the fields only appear in the
						// output once RawEncoding is emptied.
						if (RawEncoding.Length != 0) {
								a.WriteRaw(RawEncoding);
								return;
						}
						a.BeginSequence();
						ResponseData.WriteTo(a);
						SignatureAlgorithm.WriteTo(a);
						a.WriteBitString(Signature);
						if (Responses != null) {
								a.BeginElement(160);
								a.BeginSequence();
								for (int b = 0; b < Responses.Count; b++) {
										Responses[b].Write(a);
								}
								a.EndSequence();
								a.EndElement();
						}
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// ResponseData
		//
		////////////////////////////////////////////////////////////
		internal class ResponseData {
				////////////////////////////////////////
				public string ProducedAt = "";
				public int Version;
				/// <summary>
				/// Created empty, so WriteTo always writes a responses SEQUENCE, even with no
				/// entries.
				/// </summary>
				public List<SingleResponse> Responses = new List<SingleResponse>();
				// List<SingleResponse>
				// responderID
				public OrderedName ResponderName;
				/// <summary>
				/// Set only for the [2] key-hash form of the responder ID; ResponderName holds the
				/// [1] name form.
				/// </summary>
				public byte[] ResponderKeyHash;
				// extensions
				public List<Extension2> Extensions;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						// b is reused: after an optional [0] version, the next tag is peeked again
						// so the responder ID check sees the right byte.
						int b = a.PeekTagByte();
						if (b == 160) {
								a.ExpectTag(b);
								Version = a.DecodeInt32();
								a.EndElement();
								b = a.PeekTagByte();
						} else {
								// An absent version is taken as 0.
								Version = 0;
						}
						// The responder ID is a choice between [1] name and [2] key hash; any
						// other tag throws code 446.
						if (b == 161) {
								a.ExpectTag(b);
								ResponderName = new OrderedName();
								ResponderName.ReadSequence(a);
								a.EndElement();
						} else if (b == 162) {
								a.ExpectTag(b);
								ResponderKeyHash = a.ReadContent();
								a.EndElement();
						} else {
								throw new PdfException(446, "Unsupported ResponderID type: " + b.ToString());
						}
						// producedAt follows the responder ID, then comes the SEQUENCE of single
						// responses.
						ProducedAt = a.ReadGeneralizedTimeString();
						a.BeginSequence();
						while (a.HasMoreChildren()) {
								SingleResponse c = new SingleResponse();
								c.ReadFrom(a);
								Responses.Add(c);
						}
						a.EndSequence();
						// Only a [1] tag after the responses is read as extensions; a child with
						// another tag is not read here.
						if (a.HasMoreChildren()) {
								// extensions
								b = a.PeekTagByte();
								if (b == 161) {
										Extensions = new List<Extension2>();
										a.ExpectTag(b);
										Extension2.ReadList(a, Extensions);
										a.EndElement();
								}
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						a.BeginSequence();
						// version
						if (Version != 0) {
								// Version 0 is left out, so reading and then writing an absent
								// version keeps it absent.
								a.BeginElement(160);
								a.WriteInteger(Version);
								a.EndElement();
						}
						// responderID
						if (ResponderName != null) {
								a.BeginElement(161);
								ResponderName.WriteSequence(a);
								a.EndElement();
						}
						// responderID
						else if (ResponderKeyHash != null) {
								// The name form takes precedence when both are set; with neither
								// set, no responder ID is written.
								a.BeginElement(162);
								a.WriteOctetString(ResponderKeyHash);
								a.EndElement();
						}
						// producedAt
						a.WriteGeneralizedTime(ProducedAt);
						// responses
						a.BeginSequence();
						for (int b = 0; b < Responses.Count; b++) {
								Responses[b].WriteTo(a);
						}
						a.EndSequence();
						// extensions
						if (Extensions != null) {
								a.BeginElement(161);
								Extension2.WriteList(Extensions, a);
								a.EndElement();
						}
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// SingleResponse
		//
		////////////////////////////////////////////////////////////
		internal class SingleResponse {
				////////////////////////////////////////
				public const int StatusGood = 0;
				public const int StatusRevoked = 1;
				public const int StatusUnknown = 2;
				/// <summary>
				/// Universal ASN.1 tag numbers from 0 to 10, skipping 7.
				/// </summary>
				public const int TagEndOfContents = 0;
				public const int TagBoolean = 1;
				public const int TagInteger = 2;
				public const int TagBitString = 3;
				public const int TagOctetString = 4;
				public const int TagNull = 5;
				public const int TagObjectIdentifier = 6;
				public const int TagExternal = 8;
				public const int TagReal = 9;
				public const int TagEnumerated = 10;
				////////////////////////////////////////
				public int StatusKind;
				public CertId CertId = new CertId();
				public string ThisUpdate = "";
				// [0] EXPLICIT OPTIONAL
				public string NextUpdate;
				// [1] EXPLICIT OPTIONAL
				public List<Extension2> Extensions;
				public RevokedInfo RevokedInfo;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						CertId.ReadFrom(a);
						int b = a.PeekTagByte();
						// certStatus is an implicitly tagged choice: 0x80 [0] is good with an
						// empty value, 0xA1 [1] is the constructed revoked info, and 0x82 [2] is
						// unknown with an empty value.
						if (b == 128) {
								a.ExpectTag(b);
								a.EndElement();
								StatusKind = StatusGood;
						} else if (b == 161) {
								StatusKind = StatusRevoked;
								RevokedInfo = new RevokedInfo();
								// The revoked info is read under the 0xA1 tag itself, which stands
								// in place of its SEQUENCE tag.
								RevokedInfo.ReadWithTag(a, b);
						} else if (b == 130) {
								a.ExpectTag(b);
								a.EndElement();
								StatusKind = StatusUnknown;
						} else {
								throw new PdfException(446, "Unsupported CertStatus type " + b.ToString());
						}
						ThisUpdate = a.ReadGeneralizedTimeString();
						// Optional [0] nextUpdate comes first, then optional [1] extensions. If
						// nextUpdate is present and is the last child, b still holds 160, so the
						// extensions branch is skipped.
						if (a.HasMoreChildren()) {
								b = a.PeekTagByte();
								if (b == 160) {
										a.ExpectTag(b);
										NextUpdate = a.ReadGeneralizedTimeString();
										a.EndElement();
								}
								if (a.HasMoreChildren()) {
										b = a.PeekTagByte();
								}
								if (b == 161) {
										a.ExpectTag(b);
										Extensions = new List<Extension2>();
										Extension2.ReadList(a, Extensions);
										a.EndElement();
								}
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						a.BeginSequence();
						// CertID
						CertId.WriteTo(a);
						// CertStatus
						switch (StatusKind) {
						case StatusGood: // Good
								//Good is NULL.
								a.BeginElement(128);
								a.EndElement();
								break;
						case StatusRevoked: // Revoked
								// A revoked status cannot be written without its info.
								if (RevokedInfo == null) {
										throw new PdfException(445, "RevokedInfo must be specified.");
								}
								RevokedInfo.WriteWithTag(a, 161);
								break;
						case StatusUnknown: // Unknown
								// Unknown status is written as tag 0x82 with an empty value,
								// like "good".
								a.BeginElement(130);
								a.EndElement();
								break;
						default:
								throw new PdfException(445, "Unsupported CertStatus " + StatusKind.ToString());
						}
						a.WriteGeneralizedTime(ThisUpdate);
						// nextUpdate
						if (NextUpdate != null) {
								// nextUpdate and extensions are written only when set, matching
								// the optional fields on read.
								a.BeginElement(160);
								a.WriteGeneralizedTime(NextUpdate);
								a.EndElement();
						}
						// extensions
						if (Extensions != null) {
								a.BeginElement(161);
								Extension2.WriteList(Extensions, a);
								a.EndElement();
						}
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// SingleResponse.CertStatus.Revoked
		//
		////////////////////////////////////////////////////////////
		internal class RevokedInfo {
				////////////////////////////////////////
				public string RevocationTime = "";
				/// <summary>
				/// -1 means no revocation reason; only values of 0 or above are written.
				/// </summary>
				public int Reason = -1;
				////////////////////////////////////////
				//RevokedInfo ::= SEQUENCE {
				//       revocationTime              GeneralizedTime,
				//       revocationReason    [0]     EXPLICIT CRLReason OPTIONAL }
				// CRLReason ::= ENUMERATED {
				// unspecified             (0),
				// keyCompromise           (1),
				// cACompromise            (2),
				// affiliationChanged      (3),
				// superseded              (4),
				// cessationOfOperation    (5),
				// certificateHold         (6),
				//      removeFromCRL           (8),
				////////////////////////////////////////
				public void ReadWithTag(Asn1Reader a, int b) {
						// The tag is a parameter because the element appears both as an implicitly
						// tagged [1] 0xA1 inside SingleResponse and as a plain SEQUENCE 0x30
						// through ReadAsSequence.
						a.ExpectTag(b);
						RevocationTime = a.ReadGeneralizedTimeString();
						// An optional reason follows in an explicit [0]; any child after the time
						// is expected to carry that tag.
						if (a.HasMoreChildren()) {
								a.ExpectTag(160);
								Reason = a.ReadInt();
								a.EndElement();
						}
						a.EndElement();
				}
				////////////////////////////////////////
				public void ReadAsSequence(Asn1Reader a) {
						ReadWithTag(a, 48);
				}
				////////////////////////////////////////
				public void WriteAsSequence(Asn1Writer a) {
						WriteWithTag(a, 48);
				}
				////////////////////////////////////////
				public void WriteWithTag(Asn1Writer a, int b) {
						a.BeginElement(b);
						a.WriteGeneralizedTime(RevocationTime);
						// The reason is written as ENUMERATED inside [0], and only when set.
						if (Reason >= 0) {
								a.BeginElement(160);
								a.WriteEnumerated(Reason);
								a.EndElement();
						}
						a.EndElement();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// SingleResponse.CertID
		//
		////////////////////////////////////////////////////////////
		internal class CertId {
				////////////////////////////////////////
				public AlgorithmIdentifier HashAlgorithm = new AlgorithmIdentifier();
				/// <summary>
				/// Hash of the issuer name, read as the value bytes of an OCTET STRING.
				/// </summary>
				public byte[] IssuerNameHash = SecurityProviderBase.EmptyBytes;
				public byte[] IssuerKeyHash = SecurityProviderBase.EmptyBytes;
				/// <summary>
				/// Serial number value bytes, kept as read and written back through
				/// WriteIntegerBytes.
				/// </summary>
				public byte[] SerialNumber = SecurityProviderBase.EmptyBytes;
				//CertID		::= SEQUENCE {
				//					hashAlgorithm		AlgorithmIdentifier,
				//					issuerNameHash		OCTET STRING, -- Hash of Issuer's DN
				//					issuerKeyHash		OCTET STRING, -- Hash of Issuers public key
				//					serialNumber		CertificateSerialNumber }
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						HashAlgorithm.ReadFrom(a);
						// ReadContent returns the value bytes only; WriteTo adds the OCTET STRING
						// and INTEGER tags again.
						IssuerNameHash = a.ReadContent();
						IssuerKeyHash = a.ReadContent();
						SerialNumber = a.ReadContent();
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						a.BeginSequence();
						HashAlgorithm.WriteTo(a);
						a.WriteOctetString(IssuerNameHash);
						a.WriteOctetString(IssuerKeyHash);
						a.WriteIntegerBytes(SerialNumber);
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Request identification data.
		//
		////////////////////////////////////////////////////////////
		internal class RequestCertId {
				////////////////////////////////////////
				public int Version = -1;
				/// <summary>
				/// -1 marks an absent version, and WriteTo then leaves it out.
				/// </summary>
				public AlgorithmIdentifier HashAlgorithm = new AlgorithmIdentifier();
				public OrderedName IssuerName = new OrderedName();
				public Asn1Time ThisUpdateTime = new Asn1Time();
				/// <summary>
				/// Null when absent; written only when set.
				/// </summary>
				public Asn1Time NextUpdateTime;
				public List<CertificateRequestInfo> Items;
				public List<Extension2> Extensions;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						a.BeginSequence();
						int b = a.PeekTagByte();
						// An optional leading INTEGER (tag 2) is the version; otherwise the first
						// child is the hash algorithm.
						if (b == 2) {
								Version = a.DecodeInt32();
						}
						HashAlgorithm.ReadFrom(a);
						IssuerName.ReadSequence(a);
						// Times are read with ReadTime; the optional second time is recognised by
						// tag 23 or 24.
						ThisUpdateTime = a.ReadTime();
						if (a.HasMoreChildren()) {
								b = a.PeekTagByte();
								if (b == 23 || b == 24) {
										NextUpdateTime = a.ReadTime();
								}
								if (a.HasMoreChildren()) {
										b = a.PeekTagByte();
										// A following SEQUENCE (0x30) holds the item list, and a
										// [0] (0xA0) after it holds the extensions; each optional
										// part is checked only while children remain.
										if (b == 48) {
												Items = new List<CertificateRequestInfo>();
												a.BeginSequence();
												while (a.HasMoreChildren()) {
														CertificateRequestInfo c = new CertificateRequestInfo();
														c.Read(a);
														Items.Add(c);
												}
												a.EndSequence();
										}
										if (a.HasMoreChildren()) {
												b = a.PeekTagByte();
												if (b == 160) {
														a.ExpectTag(b);
														Extensions = new List<Extension2>();
														Extension2.ReadList(a, Extensions);
														a.EndElement();
												}
										}
								}
						}
						a.EndSequence();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						a.BeginSequence();
						// Version is only written when set.
						if (Version >= 0) {
								a.WriteInteger(Version);
						}
						HashAlgorithm.WriteTo(a);
						IssuerName.WriteSequence(a);
						a.WriteAsn1Time(ThisUpdateTime);
						// optional next update time
						if (NextUpdateTime != null) {
								a.WriteAsn1Time(NextUpdateTime);
						}
						// optional items
						if (Items != null) {
								a.BeginSequence();
								for (int b = 0; b < Items.Count; b++) {
										Items[b].Write(a);
								}
								a.EndSequence();
						}
						// extensions [0] OPTIONAL
						if (Extensions != null) {
								a.BeginElement(160);
								Extension2.WriteList(Extensions, a);
								a.EndElement();
						}
						a.EndSequence();
				}
		}
		////////////////////////////////////////////////////////////
		//
		// Generic alogirthm identifier type.
		//
		////////////////////////////////////////////////////////////
		internal class AlgorithmIdentifier {
				////////////////////////////////////////
				public string AlgorithmOid = "";
				/// <summary>
				/// Null when no parameters were present, so nothing is written. An empty array
				/// means the parameters were NULL, so NULL is written. Any other value is the raw
				/// parameter element.
				/// </summary>
				public byte[] Parameters;
				/// <summary>
				/// Decoded parameters for a few algorithms, held as OptionalTagged,
				/// Pbkdf2AlgorithmIdentifier, SaltAndIterations or TripleBlob.
				/// </summary>
				public object ParsedParameters;
				////////////////////////////////////////
				public void ReadFrom(Asn1Reader a) {
						// The usual form uses the SEQUENCE tag 0x30.
						ReadWithTag(a, 48);
				}
				////////////////////////////////////////
				public void ReadWithTag(Asn1Reader a, int b) {
						a.ExpectTag(b);
						AlgorithmOid = a.ReadOid();
						if (a.HasMoreChildren()) {
								// A NULL parameter becomes an empty array so that WriteWithTag
								// writes NULL back rather than leaving it out.
								if (a.PeekTagByte() == 5) {
										a.ReadNull();
										Parameters = SecurityProviderBase.EmptyBytes;
								} else {
										// Parameters keep the raw bytes; for the OIDs below they
										// are also parsed, each with its own new Asn1Reader over
										// those bytes.
										Parameters = a.ReadRawElement();
										// Let the alg. figure this out itself.
										if (AlgorithmOid.Equals("1.2.840.113549.1.1.10")) { // RSA PSS
												OptionalTagged c = new OptionalTagged();
												c.ReadTagged(new Asn1Reader(Parameters));
												ParsedParameters = c;
										} else if (AlgorithmOid.Equals("1.2.840.113549.1.5.13")) { // PBES2
												Pbkdf2AlgorithmIdentifier d = new Pbkdf2AlgorithmIdentifier();
												d.Decode(new Asn1Reader(Parameters));
												ParsedParameters = d;
										} else if (AlgorithmOid.Equals("1.2.840.113549.1.12.1.1") || AlgorithmOid.Equals("1.2.840.113549.1.12.1.2") || AlgorithmOid.Equals("1.2.840.113549.1.12.1.3") || AlgorithmOid.Equals("1.2.840.113549.1.12.1.4") || AlgorithmOid.Equals("1.2.840.113549.1.12.1.5") || AlgorithmOid.Equals("1.2.840.113549.1.12.1.6")) { // PBES1
												SaltAndIterations e = new SaltAndIterations();
												e.Decode(new Asn1Reader(Parameters));
												ParsedParameters = e;
										} else if (AlgorithmOid.Equals("1.2.840.10046.2.1")) { // DHKeyAgreement
												TripleBlob o = new TripleBlob();
												o.ReadTriple(new Asn1Reader(Parameters));
												ParsedParameters = o;
										}
								}
						} else {
								Parameters = null;
						}
						a.EndElement();
				}
				////////////////////////////////////////
				public void WriteTo(Asn1Writer a) {
						WriteWithTag(a, 48);
				}
				////////////////////////////////////////
				public void WriteWithTag(Asn1Writer a, int b) {
						a.BeginElement(b);
						a.WriteOid(AlgorithmOid);
						// For RSA PSS, DH and PBES2, the parsed object is re-encoded and replaces
						// Parameters, so changes to it are written. Parsed PBES1 parameters are
						// not re-encoded, so their raw bytes are written.
						if (ParsedParameters != null) {
								Asn1Writer c = new Asn1Writer();
								if (AlgorithmOid.Equals("1.2.840.113549.1.1.10")) { // RSA PSS
										if (ParsedParameters is OptionalTagged) {
												((OptionalTagged) (ParsedParameters)).WriteTagged(c);
										}
										Parameters = c.ToArray();
								} else if (AlgorithmOid.Equals("1.2.840.10046.2.1")) { // DHKeyAgreement
										if (ParsedParameters is TripleBlob) {
												((TripleBlob) (ParsedParameters)).WriteTriple(c);
										}
										Parameters = c.ToArray();
								} else if (AlgorithmOid.Equals("1.2.840.113549.1.5.13")) { // PBES2
										if (ParsedParameters is Pbkdf2AlgorithmIdentifier) {
												((Pbkdf2AlgorithmIdentifier) (ParsedParameters)).Encode(c);
										}
										Parameters = c.ToArray();
								}
						}
						if (Parameters != null) {
								if (Parameters.Length == 0) {
										a.WriteNull();
								} else {
										a.WriteRaw(Parameters);
								}
						}
						a.EndElement();
				}
		}
}
