/*
 * Maps ASN.1 structures (names, attributes, algorithm identifiers and nested message parts) onto
 * element classes that decode BER bytes and encode them back. In most classes DecodeContent
 * decodes the fields in declared order and returns early with the offset reached whenever a field
 * is not yet complete, leaving the rest for a later Decode call. EncodeTo writes the same fields
 * in the same order into a fresh BerCodec, wraps the result with the element's tag and hands the
 * finished bytes to the caller's codec. Optional fields are found by peeking at the next tag byte.
 * Several classes keep the raw input bytes so that decoded data can be written back unchanged.
 */
using System;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AttributeTypeOid : Asn1ObjectIdentifierElement
	{
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an attribute OID followed by one value whose tag is not checked, so a value of
	/// any type is accepted.
	/// </summary>
	internal class AttributeTypeAndValue2 : Asn1Element
	{
		internal AttributeTypeOid Oid = new AttributeTypeOid();

		internal Asn1Element Value = new Asn1Element();

		public AttributeTypeAndValue2()
		{
			// 48 is the BER tag byte for a constructed SEQUENCE; the set classes below use 49,
			// which is SET.
			expectedTag = 48;
			Value.SetCheckTag(false);
		}

		public override void EncodeTo(BerCodec codec)
		{
			// Children are encoded into a separate codec, which is then tagged and written as one
			// finished unit into the caller's codec; every EncodeTo below repeats this pattern.
			BerCodec inner = new BerCodec();
			Oid.EncodeTo(inner);
			Value.EncodeTo(inner);
			inner.SetSequenceTag();
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Oid.Decode(data, offset);
			// An incomplete OID returns the offset it reached at once, and Value is not touched
			// until a later call supplies more bytes.
			if (!Oid.complete)
			{
				return offset;
			}
			offset = Value.Decode(data, offset);
			if (!Value.complete)
			{
				return offset;
			}
			// Value has no fixed tag of its own, so re-encoding reuses whatever tag was read.
			Value.UseReadTag();
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SET (49) of attribute values of any type; each child is created as a plain Asn1Element.
	/// </summary>
	internal class AttributeValueSet : Asn1ConstructedElement
	{
		public AttributeValueSet()
		{
			expectedTag = 49;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				// A child of the wrong type throws before anything reaches the caller's codec,
				// because all output so far sits only in the inner codec.
				if (!(children[i] is Asn1Element))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in SetOfAttributeValues.");
				}
				((Asn1Element)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new Asn1Element();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an attribute type OID and its SET of values.
	/// </summary>
	internal class Attribute2 : Asn1Element
	{
		internal AttributeTypeOid Oid = new AttributeTypeOid();

		internal AttributeValueSet Values = new AttributeValueSet();

		public Attribute2()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Oid.EncodeTo(inner);
			Values.EncodeTo(inner);
			inner.SetSequenceTag();
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Oid.Decode(data, offset);
			if (!Oid.complete)
			{
				return offset;
			}
			// The values set is decoded only after the OID is complete, which keeps the two fields
			// in their encoded order.
			offset = Values.Decode(data, offset);
			if (!Values.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SET of Attribute2 entries that also keeps its own header bytes (RawEncoding) and its raw
	/// content bytes (content) exactly as they were read.
	/// </summary>
	internal class AttributeSet : Asn1ConstructedElement
	{
		internal byte[] RawEncoding;

		public AttributeSet()
		{
			expectedTag = 49;
		}

		public override int Decode(byte[] data, int offset)
		{
			// The base call parses the header and the children; RawEncoding is captured only once,
			// on the first call after which the header is known.
			int result = base.Decode(data, offset);
			if (headerParsed && RawEncoding == null)
			{
				// The second header byte is the BER length byte; its high bit marks long form,
				// where the low seven bits count the length bytes that follow.
				int lengthByte = data[offset + 1] & 0xFF;
				if ((lengthByte & 0x80) > 0)
				{
					lengthByte &= ~0x80;
					// Example: header 31 82 01 20 gives lengthByte 0x82, so 2 length bytes follow
					// and RawEncoding holds 2 + 2 = 4 bytes.
					RawEncoding = new byte[2 + lengthByte];
					for (int i = 0; i < RawEncoding.Length; i++)
					{
						RawEncoding[i] = data[offset + i];
					}
				}
				else
				{
					// Short form, such as 31 45: the tag and the length take exactly two bytes.
					RawEncoding = new byte[2] { data[offset], data[offset + 1] };
				}
			}
			return result;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is Attribute2))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in SetOfAttributeValues.");
				}
				((Attribute2)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// The content bytes are copied as one block before the children are parsed out of the
			// same range.
			content = StringHelper.CopyRange(data, offset, contentLength);
			return base.DecodeContent(data, offset);
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new Attribute2();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SET (49) of AttributeTypeAndValue2 entries.
	/// </summary>
	internal class RelativeDistinguishedName : Asn1ConstructedElement
	{
		public RelativeDistinguishedName()
		{
			expectedTag = 49;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is AttributeTypeAndValue2))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in RDNSequence.");
				}
				((AttributeTypeAndValue2)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new AttributeTypeAndValue2();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE (48) of RelativeDistinguishedName sets.
	/// </summary>
	internal class RdnSequence : Asn1ConstructedElement
	{
		public RdnSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is RelativeDistinguishedName))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in RDNSequence.");
				}
				((RelativeDistinguishedName)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new RelativeDistinguishedName();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE (48) of AlgorithmIdentifier2 entries.
	/// </summary>
	internal class AlgorithmIdentifierSequence : Asn1ConstructedElement
	{
		public AlgorithmIdentifierSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is AlgorithmIdentifier2))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in RDNSequence.");
				}
				((AlgorithmIdentifier2)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new AlgorithmIdentifier2();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// Wraps an RdnSequence and keeps the exact bytes it consumed, so a decoded name is written
	/// back byte for byte, while a name built in code is encoded from Entries.
	/// </summary>
	internal class RdnSequenceCache : Asn1Element
	{
		internal byte[] RawBytes;

		internal RdnSequence Entries = new RdnSequence();

		public override void EncodeTo(BerCodec codec)
		{
			if (RawBytes != null)
			{
				codec.WriteRaw(RawBytes);
			}
			else
			{
				Entries.EncodeTo(codec);
			}
		}

		public override int Decode(byte[] data, int offset)
		{
			// Once complete, further calls consume nothing and leave RawBytes alone.
			if (complete)
			{
				return offset;
			}
			int start = offset;
			offset = Entries.Decode(data, offset);
			if (RawBytes == null)
			{
				// First call: keep the span from start to the offset reached.
				RawBytes = StringHelper.CopyRange(data, start, offset - start);
			}
			else
			{
				// Resumed call: the newly consumed span is appended, so RawBytes grows into the
				// whole encoding. Example: 10 bytes on the first call and 25 on the next give a
				// 35-byte RawBytes.
				byte[] combined = new byte[RawBytes.Length + (offset - start)];
				SystemUtilities.CopyBytes(RawBytes, 0, combined, 0, RawBytes.Length);
				SystemUtilities.CopyBytes(data, start, combined, RawBytes.Length, offset - start);
				RawBytes = combined;
			}
			// Completion follows the inner sequence, so RawBytes is final only once Entries is
			// complete.
			complete = Entries.complete;
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// Big-integer element that keeps its content bytes verbatim and writes them back under
	/// expectedTag, so the exact encoding that was read is preserved.
	/// </summary>
	internal class RawTaggedValue : Asn1BigIntegerElement
	{
		internal byte[] RawData;

		public override void EncodeTo(BerCodec codec)
		{
			if (RawData != null)
			{
				codec.WriteBytes(RawData, expectedTag);
			}
			else
			{
				base.EncodeTo(codec);
			}
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Zero-length content leaves RawData null, so encoding falls back to the base
			// big-integer path.
			if (contentLength > 0)
			{
				RawData = StringHelper.CopyRange(data, offset, contentLength);
			}
			return base.DecodeContent(data, offset);
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of a name and a serial number, both kept as raw bytes when decoded.
	/// </summary>
	internal class NameWithExtensions : Asn1Element
	{
		internal RdnSequenceCache Name = new RdnSequenceCache();

		internal RawTaggedValue SerialNumber = new RawTaggedValue();

		public NameWithExtensions()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Name.EncodeTo(inner);
			SerialNumber.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Name.Decode(data, offset);
			if (!Name.complete)
			{
				return offset;
			}
			offset = SerialNumber.Decode(data, offset);
			if (!SerialNumber.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an integer key-size code and an IV octet string.
	/// </summary>
	internal class Rc2CbcParameters : Asn1Element
	{
		public const int UnsupportedKeySizeCode = 223;

		internal Asn1IntegerElement KeySizeCode = new Asn1IntegerElement();

		internal Asn1OctetStringElement Iv = new Asn1OctetStringElement();

		public Rc2CbcParameters()
		{
			expectedTag = 48;
		}

		/// <summary>
		/// Maps bits to codes: 40 to 160, 64 to 120 and 128 to 58; any other size throws with
		/// UnsupportedKeySizeCode (223).
		/// </summary>
		public void SetKeySize(int keySize)
		{
			switch (keySize)
			{
			case 40:
				KeySizeCode.intValue = 160;
				break;
			case 64:
				KeySizeCode.intValue = 120;
				break;
			case 128:
				KeySizeCode.intValue = 58;
				break;
			default:
				throw new EngineException(UnsupportedKeySizeCode, "Unsupported key size for RC2.");
			}
		}

		/// <summary>
		/// Inverse of SetKeySize; a decoded code outside the three known ones, for example 100,
		/// throws.
		/// </summary>
		public int GetKeySize()
		{
			switch (KeySizeCode.intValue)
			{
			case 120:
				return 64;
			case 58:
				return 128;
			case 160:
				return 40;
			default:
				throw new EngineException(UnsupportedKeySizeCode, "Unsupported key size for RC2.");
			}
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			KeySizeCode.EncodeTo(inner);
			Iv.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = KeySizeCode.Decode(data, offset);
			if (!KeySizeCode.complete)
			{
				return offset;
			}
			offset = Iv.Decode(data, offset);
			if (!Iv.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an octet string followed by an integer; AlgorithmIdentifier2 uses it for the
	/// three AES-GCM OIDs.
	/// </summary>
	internal class PbeParameters2 : Asn1Element
	{
		internal Asn1OctetStringElement Salt = new Asn1OctetStringElement();

		internal Asn1IntegerElement IterationCount = new Asn1IntegerElement();

		public PbeParameters2()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Salt.EncodeTo(inner);
			IterationCount.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Salt.Decode(data, offset);
			if (!Salt.complete)
			{
				return offset;
			}
			offset = IterationCount.Decode(data, offset);
			if (!IterationCount.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of three optional context-tagged algorithm identifiers; a field that is absent
	/// keeps the object created by the field initializers and the constructor.
	/// </summary>
	internal class RsaOaepParameters : Asn1ObjectIdentifierElement
	{
		internal AlgorithmIdentifier2 HashAlgorithm = new AlgorithmIdentifier2();

		internal MaskGenAlgorithm MaskGen = new MaskGenAlgorithm();

		internal AlgorithmIdentifier2 PSourceAlgorithm = new AlgorithmIdentifier2();

		public RsaOaepParameters()
		{
			expectedTag = 48;
			// The hash defaults to SHA-1, and EncodeTo treats that value as the one to leave out.
			HashAlgorithm.AlgorithmOid.oidString = "1.3.14.3.2.26";
		}

		/// <summary>
		/// Overridden with an empty body, so the base class's post-decode step does not run for
		/// this type.
		/// </summary>
		protected internal override void OnDecoded()
		{
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Each field is present only if the next byte is its tag: 160, 161 and 162 are the
			// constructed context tags [0], [1] and [2]. The wrapper is read as a generic element,
			// and its content is then decoded exactly into a fresh object.
			if (ReadByte(data, offset) == 160)
			{
				Asn1Element hashElement = new Asn1Element();
				hashElement.SetTag(160);
				offset = hashElement.Decode(data, offset);
				// A decoded [0] replaces the SHA-1 default entirely.
				HashAlgorithm = new AlgorithmIdentifier2();
				HashAlgorithm.DecodeExact(hashElement.content);
			}
			if (ReadByte(data, offset) == 161)
			{
				Asn1Element maskGenElement = new Asn1Element();
				maskGenElement.SetTag(161);
				offset = maskGenElement.Decode(data, offset);
				MaskGen = new MaskGenAlgorithm();
				MaskGen.DecodeExact(maskGenElement.content);
			}
			if (ReadByte(data, offset) == 162)
			{
				Asn1Element pSourceElement = new Asn1Element();
				pSourceElement.SetTag(162);
				offset = pSourceElement.Decode(data, offset);
				PSourceAlgorithm = new AlgorithmIdentifier2();
				PSourceAlgorithm.DecodeExact(pSourceElement.content);
			}
			// This method sets completion itself in a single pass; it has no early return for
			// partial input.
			complete = true;
			return offset;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			// [0] and [1] are written only when their hash differs from SHA-1, so a default hash
			// produces no field, while [2] is always written.
			if (!HashAlgorithm.AlgorithmOid.oidString.Equals("1.3.14.3.2.26"))
			{
				BerCodec hashCodec = new BerCodec();
				HashAlgorithm.EncodeTo(hashCodec);
				hashCodec.SetExplicitTag(160);
				inner.WriteEncoded(hashCodec.EncodeToResult());
			}
			if (!MaskGen.HashAlgorithm.AlgorithmOid.oidString.Equals("1.3.14.3.2.26"))
			{
				BerCodec maskGenCodec = new BerCodec();
				MaskGen.EncodeTo(maskGenCodec);
				maskGenCodec.SetExplicitTag(161);
				inner.WriteEncoded(maskGenCodec.EncodeToResult());
			}
			BerCodec pSourceCodec = new BerCodec();
			PSourceAlgorithm.EncodeTo(pSourceCodec);
			pSourceCodec.SetExplicitTag(162);
			inner.WriteEncoded(pSourceCodec.EncodeToResult());
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an algorithm OID and optional parameters whose parser is chosen from that OID.
	/// </summary>
	internal class AlgorithmIdentifier2 : Asn1Element
	{
		/// <summary>
		/// Both flags persist across resumed DecodeContent calls, so presence is checked once and a
		/// chosen parser is not replaced in the middle of a decode.
		/// </summary>
		private bool parametersChecked;

		private bool parametersChosen;

		internal Asn1ObjectIdentifierElement AlgorithmOid = new Asn1ObjectIdentifierElement();

		/// <summary>
		/// IsConstructed on Parameters doubles as its presence flag: it is cleared when nothing
		/// follows the OID, and EncodeTo skips Parameters when it is cleared.
		/// </summary>
		public Asn1Element Parameters = new Asn1Element();

		public AlgorithmIdentifier2()
		{
			expectedTag = 48;
			Parameters.SetCheckTag(false);
			Parameters.SetConstructed(true);
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			AlgorithmOid.EncodeTo(inner);
			if (Parameters.IsConstructed())
			{
				Parameters.EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = AlgorithmOid.Decode(data, offset);
			// With indefinite length, at least two bytes must follow the OID before the presence
			// check can look at them; otherwise the call waits for more input.
			if (!AlgorithmOid.complete || (indefinite && offset + 1 >= data.Length))
			{
				return offset;
			}
			if (!parametersChecked)
			{
				// The full length of the OID (header plus content) is compared with this element's
				// content length.
				UpdateParametersPresence(AlgorithmOid.headerLength + AlgorithmOid.contentLength, data, offset);
			}
			if (Parameters.IsConstructed())
			{
				if (parametersChosen)
				{
					// A resumed call goes on with the parser chosen on the first pass.
				}
				else if (AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.10"))
				{
					Parameters = new RsaPssParameters();
				}
				else if (AlgorithmOid.oidString.Equals("1.2.840.10045.2.1"))
				{
					// EC public keys carry either a named-curve OID (tag 6) or an explicit
					// SEQUENCE (48).
					if (ReadByte(data, offset) == 6)
					{
						Parameters = new Asn1ObjectIdentifierElement();
					}
					else
					{
						Parameters = new Asn1Element();
						Parameters.SetTag(48);
					}
				}
				else if (AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.7"))
				{
					Parameters = new RsaOaepParameters();
				}
				else if (AlgorithmOid.oidString.Equals("1.2.840.113549.1.1.9"))
				{
					Parameters = new Asn1OctetStringElement();
				}
				else if (AlgorithmOid.oidString.Equals("1.2.840.113549.3.2"))
				{
					Parameters = new Rc2CbcParameters();
				}
				else if (AlgorithmOid.oidString.Equals("2.16.840.1.101.3.4.1.6") || AlgorithmOid.oidString.Equals("2.16.840.1.101.3.4.1.26") || AlgorithmOid.oidString.Equals("2.16.840.1.101.3.4.1.46"))
				{
					Parameters = new PbeParameters2();
				}
				// An OID that is not listed keeps the generic element from the constructor, which
				// accepts any tag.
				parametersChosen = true;
				offset = Parameters.Decode(data, offset);
				if (!Parameters.complete)
				{
					return offset;
				}
				// Re-encoding then uses the tag that was actually read.
				Parameters.UseReadTag();
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		/// <summary>
		/// Decides once whether parameters follow the OID. With indefinite length, an
		/// end-of-contents pair (0, 0) right after the OID means there are none. With definite
		/// length, contentLength 11 against a 2-byte header plus a 9-byte OID leaves nothing, so
		/// there are none; contentLength 13 leaves 2 bytes, so parameters stay present.
		/// </summary>
		protected internal void UpdateParametersPresence(int oidLength, byte[] data, int offset)
		{
			if (indefinite)
			{
				if (ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0)
				{
					Parameters.SetConstructed(false);
				}
			}
			else if (oidLength >= contentLength)
			{
				Parameters.SetConstructed(false);
			}
			parametersChecked = true;
		}
	}
}
namespace PdfSigning2
{
	internal class EncryptedAlgorithmIdentifier : AlgorithmIdentifier2
	{
	}
}
namespace PdfSigning2
{
	internal class DigestAlgorithmIdentifier2 : AlgorithmIdentifier2
	{
	}
}
namespace PdfSigning2
{
	internal class EncryptedContentOctets : Asn1OctetStringElement
	{
	}
}
namespace PdfSigning2
{
	internal class VersionNumber : Asn1IntegerElement
	{
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// Octet string carrying the primitive context tag [0] (128) in place of the universal tag.
	/// </summary>
	internal class ImplicitOctetString : Asn1OctetStringElement
	{
		public ImplicitOctetString()
		{
			expectedTag = 128;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE whose second field depends on Version: 0 adds a NameWithExtensions, 2 adds the [0]
	/// octets, and any other value adds neither. The algorithm and the encrypted content follow in
	/// every case.
	/// </summary>
	internal class EncryptedContentInfo : Asn1Element
	{
		internal VersionNumber Version = new VersionNumber();

		internal NameWithExtensions VersionZeroBody = new NameWithExtensions();

		internal ImplicitOctetString ImplicitOctets = new ImplicitOctetString();

		internal EncryptedAlgorithmIdentifier ContentAlgorithm = new EncryptedAlgorithmIdentifier();

		internal EncryptedContentOctets EncryptedContent = new EncryptedContentOctets();

		public EncryptedContentInfo()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Version.EncodeTo(inner);
			// Encoding and decoding branch on the same version values, so a round trip keeps the
			// layout. Example: version 1 yields only Version, ContentAlgorithm and
			// EncryptedContent.
			if (Version.intValue == 0)
			{
				VersionZeroBody.EncodeTo(inner);
			}
			else if (Version.intValue == 2)
			{
				ImplicitOctets.EncodeTo(inner);
			}
			ContentAlgorithm.EncodeTo(inner);
			EncryptedContent.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Version.Decode(data, offset);
			if (!Version.complete)
			{
				return offset;
			}
			if (Version.intValue == 0)
			{
				offset = VersionZeroBody.Decode(data, offset);
				if (!VersionZeroBody.complete)
				{
					return offset;
				}
			}
			else if (Version.intValue == 2)
			{
				offset = ImplicitOctets.Decode(data, offset);
				if (!ImplicitOctets.complete)
				{
					return offset;
				}
			}
			offset = ContentAlgorithm.Decode(data, offset);
			if (!ContentAlgorithm.complete)
			{
				return offset;
			}
			offset = EncryptedContent.Decode(data, offset);
			if (!EncryptedContent.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	internal class NullValue : Asn1ObjectIdentifierElement
	{
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SET (49) whose children are each decoded as an EncryptedContentInfo.
	/// </summary>
	internal class RecipientInfoSet : Asn1ConstructedElement
	{
		public RecipientInfoSet()
		{
			expectedTag = 49;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is EncryptedContentInfo))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in RDNSequence.");
				}
				((EncryptedContentInfo)children[i]).EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override Asn1Element CreateChildElement()
		{
			return new EncryptedContentInfo();
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of an OID, a digest algorithm identifier and a [0]-tagged value handled by
	/// DataContentParser.
	/// </summary>
	internal class ContentInfoBody : Asn1Element
	{
		internal NullValue Header = new NullValue();

		internal DigestAlgorithmIdentifier2 Digest = new DigestAlgorithmIdentifier2();

		internal DataContentParser TaggedValue;

		public ContentInfoBody()
		{
			expectedTag = 48;
			TaggedValue = new DataContentParser();
			// Without a writer the [0] tag is primitive (128); with a writer it is constructed
			// (160) and the parser receives the writer.
			TaggedValue.SetTag(128);
		}

		public ContentInfoBody(IStreamWriter writer)
		{
			expectedTag = 48;
			TaggedValue = new DataContentParser(writer);
			TaggedValue.SetTag(160);
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Header.EncodeTo(inner);
			Digest.EncodeTo(inner);
			TaggedValue.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Header.Decode(data, offset);
			if (!Header.complete)
			{
				return offset;
			}
			offset = Digest.Decode(data, offset);
			if (!Digest.complete)
			{
				return offset;
			}
			offset = TaggedValue.Decode(data, offset);
			if (!TaggedValue.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// SEQUENCE of Version, a SET of EncryptedContentInfo entries and a ContentInfoBody; the
	/// constructor used decides which ContentInfoBody constructor runs.
	/// </summary>
	internal class SignedDataContent : Asn1Element
	{
		internal ContentInfoBody Body;

		internal VersionNumber Version = new VersionNumber();

		internal RecipientInfoSet Signers = new RecipientInfoSet();

		public SignedDataContent()
		{
			expectedTag = 48;
			Body = new ContentInfoBody();
		}

		public SignedDataContent(IStreamWriter writer)
		{
			expectedTag = 48;
			Body = new ContentInfoBody(writer);
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Version.EncodeTo(inner);
			Signers.EncodeTo(inner);
			Body.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Version.Decode(data, offset);
			if (!Version.complete)
			{
				return offset;
			}
			offset = Signers.Decode(data, offset);
			if (!Signers.complete)
			{
				return offset;
			}
			offset = Body.Decode(data, offset);
			if (!Body.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// Extends the base sequence, after Body, with an optional [1] SignedAttributes set, a
	/// ContentDigest octet string and an optional [2] UnsignedAttributes element.
	/// </summary>
	internal class SignedDataWithAttributes : SignedDataContent
	{
		/// <summary>
		/// Each presence check runs once; the flags stop a resumed decode from peeking again at a
		/// byte that is no longer the next field.
		/// </summary>
		private bool signedAttributesChecked;

		private bool unsignedAttributesChecked;

		internal AttributeSet SignedAttributes = new AttributeSet();

		internal Asn1OctetStringElement ContentDigest = new Asn1OctetStringElement();

		internal Asn1ImplicitElement UnsignedAttributes = new Asn1ImplicitElement();

		public SignedDataWithAttributes()
		{
			// Both optional parts start out absent, with IsConstructed false, and their tags
			// become [1] and [2] constructed, overriding the 49 that the AttributeSet constructor
			// set.
			SignedAttributes.SetConstructed(false);
			SignedAttributes.expectedTag = 161;
			UnsignedAttributes.SetConstructed(false);
			UnsignedAttributes.expectedTag = 162;
		}

		public SignedDataWithAttributes(IStreamWriter writer)
			: base(writer)
		{
			SignedAttributes.SetConstructed(false);
			SignedAttributes.expectedTag = 161;
			UnsignedAttributes.SetConstructed(false);
			UnsignedAttributes.expectedTag = 162;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Version.EncodeTo(inner);
			Signers.EncodeTo(inner);
			Body.EncodeTo(inner);
			if (SignedAttributes.IsConstructed())
			{
				SignedAttributes.SetTag(161);
				SignedAttributes.EncodeTo(inner);
			}
			ContentDigest.EncodeTo(inner);
			if (UnsignedAttributes.IsConstructed())
			{
				UnsignedAttributes.SetTag(162);
				UnsignedAttributes.EncodeTo(inner);
			}
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = Version.Decode(data, offset);
			if (!Version.complete)
			{
				return offset;
			}
			offset = Signers.Decode(data, offset);
			if (!Signers.complete)
			{
				return offset;
			}
			offset = Body.Decode(data, offset);
			if (!Body.complete)
			{
				return offset;
			}
			if (!signedAttributesChecked)
			{
				// If no byte is left after Body, the call returns without deciding, so detection
				// happens once that byte arrives.
				if (offset >= data.Length)
				{
					return offset;
				}
				DetectSignedAttributes(data, offset);
			}
			if (SignedAttributes.IsConstructed())
			{
				offset = SignedAttributes.Decode(data, offset);
				if (!SignedAttributes.complete)
				{
					return offset;
				}
			}
			offset = ContentDigest.Decode(data, offset);
			if (!ContentDigest.complete)
			{
				return offset;
			}
			// Unsigned attributes are considered only if bytes remain after the digest; otherwise
			// the element is closed directly.
			if (offset < data.Length)
			{
				if (!unsignedAttributesChecked)
				{
					DetectUnsignedAttributes(data, offset);
				}
				if (UnsignedAttributes.IsConstructed())
				{
					offset = UnsignedAttributes.Decode(data, offset);
					if (!UnsignedAttributes.complete)
					{
						return offset;
					}
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		/// <summary>
		/// Marks the signed attributes present exactly when the next byte is 161, the constructed
		/// tag [1].
		/// </summary>
		protected internal void DetectSignedAttributes(byte[] data, int offset)
		{
			if (ReadByte(data, offset) == 161)
			{
				SignedAttributes.SetConstructed(true);
			}
			else
			{
				SignedAttributes.SetConstructed(false);
			}
			signedAttributesChecked = true;
		}

		protected internal void DetectUnsignedAttributes(byte[] data, int offset)
		{
			if (ReadByte(data, offset) == 162)
			{
				UnsignedAttributes.SetConstructed(true);
			}
			else
			{
				UnsignedAttributes.SetConstructed(false);
			}
			unsignedAttributesChecked = true;
		}
	}
}
namespace PdfSigning2
{
	/// <summary>
	/// Explicitly tagged wrapper around one inner element; by default the tag is the constructed
	/// [0] (160).
	/// </summary>
	internal class TaggedElement : Asn1Element
	{
		internal Asn1Element Inner;

		public TaggedElement()
		{
			expectedTag = 160;
		}

		public TaggedElement(int tag)
		{
			expectedTag = tag;
		}

		public override void EncodeTo(BerCodec codec)
		{
			BerCodec inner = new BerCodec();
			Inner.EncodeTo(inner);
			inner.SetExplicitTag(expectedTag);
			codec.WriteEncoded(inner.EncodeToResult());
		}

		public override int Decode(byte[] data, int offset)
		{
			if (complete)
			{
				return offset;
			}
			// DecodeContent below is overridden to consume nothing, so the inner bytes are left
			// for Inner.Decode.
			offset = base.Decode(data, offset);
			if (Inner == null)
			{
				// Without a preset Inner, the content is read as a generic element.
				Inner = new Asn1Element();
			}
			offset = Inner.Decode(data, offset);
			if (!Inner.complete)
			{
				return offset;
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		/// <summary>
		/// Works like Decode, except that the caller supplies the inner parser. That parser is used
		/// only when no Inner is set yet, and an Inner that is already complete is not decoded
		/// again.
		/// </summary>
		public int DecodeWith(byte[] data, int offset, Asn1Element inner)
		{
			offset = base.Decode(data, offset);
			if (Inner == null)
			{
				Inner = inner;
			}
			if (!Inner.complete)
			{
				offset = Inner.Decode(data, offset);
				if (!Inner.complete)
				{
					return offset;
				}
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			return offset;
		}
	}
}
