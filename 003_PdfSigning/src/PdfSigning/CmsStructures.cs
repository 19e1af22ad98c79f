/*
 * Defines ASN.1 element types for CMS signed data, signer information, certificates and
 * certificate-extension parts, each of which writes DER and reads from a byte array. Each Encode
 * writes its members into a temporary DerStream, sets the element's own tag on that buffer and
 * writes the finished encoding to the caller's stream. Decoding goes through DecodeFrom or
 * DecodeContent, which return the position just past what they read. Several decoders return early
 * when a member reports itself incomplete and skip finished members on a later call, so decoding
 * can resume as more bytes arrive. Optional members are found by peeking at the next tag byte, and
 * a flag records that decision so it is made only once. The set and sequence-of classes check each
 * child's type before encoding and throw PdfException code 222 on a mismatch.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning {
	/// <summary>
	/// A SEQUENCE (tag 48) of three members that are always encoded and decoded in the same fixed
	/// order.
	/// </summary>
	internal class CertificateInfo : Asn1Element2 {
		internal EncryptedDataContent Version = new EncryptedDataContent();
		internal ExtendedSignerAlgorithm Serial = new ExtendedSignerAlgorithm();
		internal Asn1BitString Name = new Asn1BitString();
		public CertificateInfo() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			// Members go into a separate buffer first, so the full content length is known before
			// the outer tag and length are written to the output.
			DerStream buffer = new DerStream();
			Version.Encode(buffer);
			Serial.Encode(buffer);
			Name.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Each member is decoded in turn; if one is still incomplete, the method returns the
			// position reached and leaves the later members untouched.
			position = Version.DecodeFrom(data, position);
			if (!Version.IsComplete) {
				return position;
			}
			position = Serial.DecodeFrom(data, position);
			if (!Serial.IsComplete) {
				return position;
			}
			position = Name.DecodeFrom(data, position);
			if (!Name.IsComplete) {
				return position;
			}
			// Reached only after all three members are complete, so the base class closes the
			// element after its last member.
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// ExtendedCertificateOrCertificate ::= CHOICE {
	/// certificate Certificate, -- X.509
	/// extendedCertificate [0] IMPLICIT ExtendedCertificate }
	/// </summary>
	internal class CertificateChoice3 : Asn1Unknown {
		/// <summary>
		/// Thrown by Encode when neither encodable option has been set.
		/// </summary>
		public const int NoChoiceErrorCode = 226;
		/// <summary>
		/// At most one option is created during decoding, picked by the first tag byte; the others
		/// stay null.
		/// </summary>
		internal EncryptedContentInfo SequenceOption;
		internal CertificateInfo CertificateInfoOption;
		internal Asn1Any OtherOption;
		/// <summary>
		/// Stays true once a tag byte has picked an option, so a resumed call does not pick again.
		/// </summary>
		private bool choiceResolved;
		/// <summary>
		/// Gathers the exact bytes this element consumed, so GetBytes can return them unchanged
		/// instead of re-encoding.
		/// </summary>
		internal ByteBuffer rawBuffer = new ByteBuffer(0);
		public CertificateChoice3() {
		}
		public override void Encode(DerStream output) {
			// With both options null the method throws code 226; if both are set, SequenceOption
			// is written and CertificateInfoOption is ignored.
			if (SequenceOption == null && CertificateInfoOption == null) {
				throw new PdfException(NoChoiceErrorCode, "None of the choices were specified in ExtendedCertificateOrCertificate.");
			}
			if (SequenceOption != null) {
				SequenceOption.Encode(output);
				return;
			}
			if (CertificateInfoOption != null) {
				CertificateInfoOption.Encode(output);
			}
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		public override int DecodeFrom(byte[] data, int position) {
			// A finished element consumes nothing more and returns the position it was given.
			if (IsComplete) {
				return position;
			}
			int start = position;
			// A member option left complete from earlier decoding is dropped before this call
			// continues.
			if (SequenceOption != null && SequenceOption.IsComplete) {
				SequenceOption = null;
			}
			if (CertificateInfoOption != null && CertificateInfoOption.IsComplete) {
				CertificateInfoOption = null;
			}
			if (!choiceResolved) {
				// No byte is available to peek at, so no option is chosen yet; a later call with
				// more data makes the choice.
				if (position >= data.Length) {
					rawBuffer.Append(data, start, position);
					return position;
				}
				// The tag byte selects the option: 160 gives CertificateInfo, 48 gives
				// EncryptedContentInfo, 161 gives Asn1Any, and any other value throws code 222.
				if (ReadByteAt(data, position) == 160) {
					CertificateInfoOption = new CertificateInfo();
					choiceResolved = true;
				} else if (ReadByteAt(data, position) == 48) {
					SequenceOption = new EncryptedContentInfo();
					choiceResolved = true;
				} else if (ReadByteAt(data, position) == 161) {
					OtherOption = new Asn1Any();
					choiceResolved = true;
				} else {
					throw new PdfException(222, "Unrecognized ASN type found in ExtendedCertificateOrCertificate.");
				}
			}
			// The chosen option does the decoding, and its header length, content length and
			// completeness are copied here so callers see this element with the option's sizes.
			if (CertificateInfoOption != null) {
				position = CertificateInfoOption.DecodeFrom(data, position);
				HeaderLength = CertificateInfoOption.HeaderLength;
				ContentLength = CertificateInfoOption.ContentLength;
				IsComplete = CertificateInfoOption.IsComplete;
			} else if (SequenceOption != null) {
				position = SequenceOption.DecodeFrom(data, position);
				HeaderLength = SequenceOption.HeaderLength;
				ContentLength = SequenceOption.ContentLength;
				IsComplete = SequenceOption.IsComplete;
			} else if (OtherOption != null) {
				position = OtherOption.DecodeFrom(data, position);
				HeaderLength = OtherOption.HeaderLength;
				ContentLength = OtherOption.ContentLength;
				IsComplete = OtherOption.IsComplete;
			}
			// Records the span read during this call, so that across resumed calls rawBuffer holds
			// every byte of the element.
			rawBuffer.Append(data, start, position);
			return position;
		}
		public byte[] GetBytes() {
			// The captured original bytes are returned only when decoding finished and something
			// was captured; otherwise the base class supplies the encoded bytes.
			if (IsComplete && rawBuffer.GetLength() > 0) {
				return rawBuffer.ToArray();
			}
			return base.GetEncodedBytes();
		}
	}
	/// <summary>
	/// ExtendedCertificatesAndCertificates ::= SET OF ExtendedCertificateOrCertificate
	/// </summary>
	internal class CertificateSet : Asn1Constructed {
		/// <summary>
		/// Tag 49 is the universal SET tag; SignedDataContent2 replaces it with 160 when this set
		/// is used as its certificates field.
		/// </summary>
		public CertificateSet() {
			ExpectedTag = 49;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				// The check accepts any Asn1Element2, while the following cast requires a
				// CertificateChoice3.
				if (!(Children[i] is Asn1Element2)) {
					throw new PdfException(222, "Type validation error in ExtendedCertificatesAndCertificates.");
				}
				((CertificateChoice3)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <summary>
		/// Supplies the element type for this set's members.
		/// </summary>
		protected internal override Asn1Element2 CreateChild() {
			return new CertificateChoice3();
		}
	}
	/// <summary>
	/// DigestAlgorithmIdentifier : AlgorithmIdentifier
	/// </summary>
	internal class DigestAlgorithmEntry : SignerAlgorithm {
		public DigestAlgorithmEntry() {
		}
	}
	/// <summary>
	/// DigestAlgorithmIdentifiers ::= SET OF DigestAlgorithmIdentifier
	/// </summary>
	internal class DigestAlgorithmSet : Asn1Constructed {
		/// <summary>
		/// A SET (tag 49) whose members must all be DigestAlgorithmEntry.
		/// </summary>
		public DigestAlgorithmSet() {
			ExpectedTag = 49;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				// Any other member type stops encoding with code 222 before anything reaches the
				// output.
				if (!(Children[i] is DigestAlgorithmEntry)) {
					throw new PdfException(222, "Type validation error in DigestAlgorithmIdentifiers.");
				}
				((DigestAlgorithmEntry)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new DigestAlgorithmEntry();
		}
	}
	internal class AnyValue : Asn1OctetString {
		public AnyValue() {
		}
	}
	/// <summary>
	/// A signer's record, decoded step by step: version, signer identifier, digest algorithm, an
	/// optional [0] block, signature algorithm, signature, and an optional [1] block.
	/// </summary>
	internal class SignerInfo2 : Asn1Element2 {
		public AttributeSet SignedAttributes;
		public AttributeSet UnsignedAttributes;
		/// <summary>
		/// These flags record that the optional [0] and [1] tags have already been probed, so a
		/// resumed call does not probe again at a different position.
		/// </summary>
		private bool signedAttributesChecked;
		private bool unsignedAttributesChecked;
		internal VersionInteger Version = new VersionInteger();
		internal RecipientIdentifier IssuerAndSerial = new RecipientIdentifier();
		internal ContextTaggedPrimitive SubjectKeyIdentifier = new ContextTaggedPrimitive();
		internal DigestAlgorithmEntry DigestAlgorithm = new DigestAlgorithmEntry();
		/// <summary>
		/// Holds the raw [0] element; after decoding finishes it is parsed into SignedAttributes.
		/// </summary>
		internal Asn1Sequence SignedAttributesTag = new Asn1Sequence();
		internal SignerAlgorithm SignatureAlgorithm = new DigestAlgorithmEntry();
		internal AnyValue Signature = new AnyValue();
		internal Asn1Any UnsignedAttributesTag = new Asn1Any();
		public SignerInfo2() {
			ExpectedTag = 48;
			// Both optional blocks start out marked absent; decoding marks them present only when
			// their tag byte is seen.
			SignedAttributesTag.SetEncoded(false);
			UnsignedAttributesTag.SetEncoded(false);
			SignedAttributesTag.ExpectedTag = 160;
			UnsignedAttributesTag.ExpectedTag = 161;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			Version.Encode(buffer);
			// Version 1 writes the issuer-and-serial identifier, and version 3 writes the key
			// identifier as context tag [0] primitive (128); any other value writes neither.
			if (Version.Value == 1) {
				IssuerAndSerial.Encode(buffer);
			} else if (Version.Value == 3) {
				SubjectKeyIdentifier.ExpectedTag = 128;
				SubjectKeyIdentifier.Encode(buffer);
			}
			DigestAlgorithm.Encode(buffer);
			// The [0] element captured during decoding takes priority; otherwise an AttributeSet
			// that was set directly is written as its already-encoded bytes; otherwise nothing is
			// written.
			if (SignedAttributesTag.GetEncoded()) {
				SignedAttributesTag.SetTag(160);
				SignedAttributesTag.Encode(buffer);
			} else if (SignedAttributes != null) {
				buffer.WriteRawBytes(SignedAttributes.GetEncoded());
			}
			SignatureAlgorithm.Encode(buffer);
			Signature.Encode(buffer);
			// Same precedence as for the [0] block, using tag 161 and UnsignedAttributes.
			if (UnsignedAttributesTag.GetEncoded()) {
				UnsignedAttributesTag.SetTag(161);
				UnsignedAttributesTag.Encode(buffer);
			} else if (UnsignedAttributes != null) {
				buffer.WriteRawBytes(UnsignedAttributes.GetEncoded());
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Every member is guarded by IsComplete, so a call that resumes after partial input
			// skips the members already finished.
			if (!Version.IsComplete) {
				position = Version.DecodeFrom(data, position);
				if (!Version.IsComplete) {
					return position;
				}
			}
			// The version decides which identifier form follows, for example 3 means the
			// key-identifier form.
			if (Version.Value == 1) {
				if (!IssuerAndSerial.IsComplete) {
					position = IssuerAndSerial.DecodeFrom(data, position);
					if (!IssuerAndSerial.IsComplete) {
						return position;
					}
				}
			} else if (Version.Value == 3) {
				if (!SubjectKeyIdentifier.IsComplete) {
					position = SubjectKeyIdentifier.DecodeFrom(data, position);
					if (!SubjectKeyIdentifier.IsComplete) {
						return position;
					}
				}
			} else {
				// With the flag at its default of true, a version such as 2 throws code 446; with
				// it false, the issuer-and-serial layout is assumed.
				if (AllowUnknownVersion) {
					throw new PdfException(446, "not supported version number");
				}
				if (!IssuerAndSerial.IsComplete) {
					position = IssuerAndSerial.DecodeFrom(data, position);
					if (!IssuerAndSerial.IsComplete) {
						return position;
					}
				}
			}
			if (!DigestAlgorithm.IsComplete) {
				position = DigestAlgorithm.DecodeFrom(data, position);
				if (!DigestAlgorithm.IsComplete) {
					return position;
				}
			}
			if (!signedAttributesChecked) {
				// The tag byte cannot be inspected yet, so the method returns and the probe is
				// retried on the next call.
				if (position >= data.Length) {
					return position;
				}
				ReadOptionalTag0(data, position);
			}
			if (SignedAttributesTag.GetEncoded() && !SignedAttributesTag.IsComplete) {
				position = SignedAttributesTag.DecodeFrom(data, position);
				if (!SignedAttributesTag.IsComplete) {
					return position;
				}
			}
			if (!SignatureAlgorithm.IsComplete) {
				position = SignatureAlgorithm.DecodeFrom(data, position);
				if (!SignatureAlgorithm.IsComplete) {
					return position;
				}
			}
			if (!Signature.IsComplete) {
				position = Signature.DecodeFrom(data, position);
				if (!Signature.IsComplete) {
					return position;
				}
			}
			// The unsigned block is looked for only when bytes remain after the signature;
			// otherwise the element is closed without it.
			if (position < data.Length) {
				if (!unsignedAttributesChecked) {
					ReadOptionalTag1(data, position);
				}
				if (UnsignedAttributesTag.GetEncoded() && !UnsignedAttributesTag.IsComplete) {
					position = UnsignedAttributesTag.DecodeFrom(data, position);
					if (!UnsignedAttributesTag.IsComplete) {
						return position;
					}
				}
			}
			position = DecodeEndOfContents(data, position);
			// Parsed only once, after the whole element is read; the null check keeps an
			// AttributeSet that already exists.
			if (SignedAttributesTag.GetEncoded() && SignedAttributesTag.IsComplete && SignedAttributes == null) {
				SignedAttributes = new AttributeSet(160);
				SignedAttributes.Decode(new Asn1Reader(SignedAttributesTag.GetEncodedBytes()));
			}
			if (UnsignedAttributesTag.GetEncoded() && UnsignedAttributesTag.IsComplete && UnsignedAttributes == null) {
				UnsignedAttributes = new AttributeSet(161);
				UnsignedAttributes.Decode(new Asn1Reader(UnsignedAttributesTag.GetEncodedBytes()));
			}
			return position;
		}
		protected internal void ReadOptionalTag0(byte[] data, int position) {
			// Only the exact byte 160 marks the signed-attributes block present.
			if (ReadByteAt(data, position) == 160) {
				SignedAttributesTag.SetEncoded(true);
			} else {
				SignedAttributesTag.SetEncoded(false);
			}
			signedAttributesChecked = true;
		}
		protected internal void ReadOptionalTag1(byte[] data, int position) {
			// Any byte with both the 0x80 and 0x20 bits set passes this test, for example 161 or
			// 160, while 48 does not.
			if ((ReadByteAt(data, position) & 160) == 160) {
				UnsignedAttributesTag.SetEncoded(true);
			} else {
				UnsignedAttributesTag.SetEncoded(false);
			}
			unsignedAttributesChecked = true;
		}
		/// <summary>
		/// When set, signer versions other than 1 and 3 are rejected.
		/// </summary>
		public static bool AllowUnknownVersion = true;
	}
	/// <summary>
	/// SignerInfos ::= SET OF SignerInfo
	/// </summary>
	internal class SignerInfoSet2 : Asn1Constructed {
		/// <summary>
		/// A SET (tag 49) of SignerInfo2 entries.
		/// </summary>
		public SignerInfoSet2() {
			ExpectedTag = 49;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				if (!(Children[i] is SignerInfo2)) {
					// Any other member type throws code 222.
					throw new PdfException(222, "Type validation error in SignerInfos.");
				}
				((SignerInfo2)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new SignerInfo2();
		}
	}
	/// <summary>
	/// Decodes the SignedData layout in the comment below, probing once each for the optional
	/// certificates and crls tags.
	/// </summary>
	internal class SignedDataContent2 : Asn1Element2 {
		// SignedData ::= SEQUENCE {
		// version INTEGER,
		// digestAlgorithms DigestAlgorithmIdentifiers,
		// contentInfo ContentInfo,
		// certificates [0] IMPLICIT ExtendedCertificatesAndCertificates OPTIONAL,
		// crls [1] IMPLICIT CertificateRevocationLists OPTIONAL,
		// SignerInfos }
		private bool certificatesChecked;
		/// <summary>
		/// Together with certificatesChecked, marks that the optional tag at that position has been
		/// inspected, so resumed decoding does not inspect it again.
		/// </summary>
		private bool crlsChecked;
		internal VersionInteger Version = new VersionInteger();
		internal DigestAlgorithmSet DigestAlgorithms = new DigestAlgorithmSet();
		internal ContentInfoDecoder ContentInfo = new ContentInfoDecoder();
		/// <summary>
		/// The certificates set is read under implicit tag [0], so its expected tag is 160 rather
		/// than the SET tag.
		/// </summary>
		internal CertificateSet CertificateSetTag = new CertificateSet();
		/// <summary>
		/// CRLs are kept as an uninterpreted element and written back only when they were present.
		/// </summary>
		internal Asn1Any CrlSetTag = new Asn1Any();
		internal SignerInfoSet2 SignerInfos = new SignerInfoSet2();
		public SignedDataContent2() {
			ExpectedTag = 48;
			CertificateSetTag.ExpectedTag = 160;
			CrlSetTag.SetEncoded(false);
		}
		/// <summary>
		/// Same setup as the default constructor, except that ContentInfo is built with the given
		/// writer.
		/// </summary>
		public SignedDataContent2(IAsyncWriter writer) {
			ContentInfo = new ContentInfoDecoder(writer);
			ExpectedTag = 48;
			CertificateSetTag.ExpectedTag = 160;
			CrlSetTag.SetEncoded(false);
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			// The version is set to 1 on every encode, overwriting any decoded value.
			Version.Value = 1;
			Version.Encode(buffer);
			DigestAlgorithms.Encode(buffer);
			ContentInfo.Encode(buffer);
			// The optional parts are written only when decoding or a caller marked them present,
			// with their context tags set again just before writing.
			if (CertificateSetTag.GetEncoded()) {
				CertificateSetTag.SetTag(160);
				CertificateSetTag.Encode(buffer);
			}
			if (CrlSetTag.GetEncoded()) {
				CrlSetTag.SetTag(161);
				CrlSetTag.Encode(buffer);
			}
			SignerInfos.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			if (!Version.IsComplete) {
				position = Version.DecodeFrom(data, position);
				if (!Version.IsComplete) {
					return position;
				}
			}
			if (!DigestAlgorithms.IsComplete) {
				position = DigestAlgorithms.DecodeFrom(data, position);
				if (!DigestAlgorithms.IsComplete) {
					return position;
				}
			}
			if (!ContentInfo.IsComplete) {
				position = ContentInfo.DecodeFrom(data, position);
				if (!ContentInfo.IsComplete) {
					return position;
				}
			}
			if (!certificatesChecked) {
				// No byte to peek yet; return, and the probe runs on the next call.
				if (position >= data.Length) {
					return position;
				}
				CheckCertificatesTag(data, position);
			}
			if (CertificateSetTag.GetEncoded() && !CertificateSetTag.IsComplete) {
				position = CertificateSetTag.DecodeFrom(data, position);
				if (!CertificateSetTag.IsComplete) {
					return position;
				}
			}
			if (!crlsChecked) {
				if (position >= data.Length) {
					return position;
				}
				CheckCrlsTag(data, position);
			}
			if (CrlSetTag.GetEncoded() && !CrlSetTag.IsComplete) {
				position = CrlSetTag.DecodeFrom(data, position);
				if (!CrlSetTag.IsComplete) {
					return position;
				}
			}
			// SignerInfos is the last member, so once it is complete only the closing step
			// remains.
			if (!SignerInfos.IsComplete) {
				position = SignerInfos.DecodeFrom(data, position);
				if (!SignerInfos.IsComplete) {
					return position;
				}
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
		private void CheckCertificatesTag(byte[] data, int position) {
			// Only byte 160 marks the certificates present; any other byte means they are absent
			// and the next member starts here.
			if (ReadByteAt(data, position) == 160) {
				CertificateSetTag.SetEncoded(true);
			} else {
				CertificateSetTag.SetEncoded(false);
			}
			certificatesChecked = true;
		}
		private void CheckCrlsTag(byte[] data, int position) {
			// Only byte 161 marks the CRLs present.
			if (ReadByteAt(data, position) == 161) {
				CrlSetTag.SetEncoded(true);
			} else {
				CrlSetTag.SetEncoded(false);
			}
			crlsChecked = true;
		}
	}
	internal class OpaqueValue : Asn1OctetString {
		public OpaqueValue() {
		}
	}
	/// <summary>
	/// A SEQUENCE of a digest algorithm followed by an octet string.
	/// </summary>
	internal class DigestPair : Asn1Element2 {
		internal DigestAlgorithmEntry DigestAlgorithmEntry = new DigestAlgorithmEntry();
		internal OpaqueValue OpaqueField = new OpaqueValue();
		public DigestPair() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			DigestAlgorithmEntry.Encode(buffer);
			OpaqueField.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Stops at the first incomplete member and returns the position reached.
			position = DigestAlgorithmEntry.DecodeFrom(data, position);
			if (!DigestAlgorithmEntry.IsComplete) {
				return position;
			}
			position = OpaqueField.DecodeFrom(data, position);
			if (!OpaqueField.IsComplete) {
				return position;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	internal class EmptyBlock : SignerAlgorithm {
		public EmptyBlock() {
		}
	}
	/// <summary>
	/// A SEQUENCE of a version, an algorithm element and a content info, in that order.
	/// </summary>
	internal class SignedEnvelope : Asn1Element2 {
		internal VersionInteger Version = new VersionInteger();
		internal EmptyBlock EmptyField = new EmptyBlock();
		internal ContentInfoDecoder ContentInfo = new ContentInfoDecoder();
		public SignedEnvelope() {
			ExpectedTag = 48;
		}
		/// <summary>
		/// Same as the default constructor, except that ContentInfo is given the writer.
		/// </summary>
		public SignedEnvelope(IAsyncWriter writer) {
			ExpectedTag = 48;
			ContentInfo = new ContentInfoDecoder(writer);
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			Version.Encode(buffer);
			EmptyField.Encode(buffer);
			ContentInfo.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Members are decoded in order, and the method returns early if one is incomplete.
			position = Version.DecodeFrom(data, position);
			if (!Version.IsComplete) {
				return position;
			}
			position = EmptyField.DecodeFrom(data, position);
			if (!EmptyField.IsComplete) {
				return position;
			}
			position = ContentInfo.DecodeFrom(data, position);
			if (!ContentInfo.IsComplete) {
				return position;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// An OCTET STRING (tag 4) whose content is not parsed.
	/// </summary>
	internal class RawOctets : Asn1Element2 {
		public RawOctets() {
			ExpectedTag = 4;
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Marks the element complete and jumps over its content; for example, at position 10
			// with ContentLength 5 it returns 15.
			IsComplete = true;
			return position + ContentLength;
		}
	}
	/// <summary>
	/// A SEQUENCE of an integer-typed type field followed by its values.
	/// </summary>
	internal class AttributePair : Asn1Element2 {
		internal VersionInteger AttributeType = new VersionInteger();
		internal SignedAttributes AttributeValues = new SignedAttributes();
		public AttributePair() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			AttributeType.Encode(buffer);
			AttributeValues.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Members are decoded in order, and the method returns early if one is incomplete.
			position = AttributeType.DecodeFrom(data, position);
			if (!AttributeType.IsComplete) {
				return position;
			}
			position = AttributeValues.DecodeFrom(data, position);
			if (!AttributeValues.IsComplete) {
				return position;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// A SEQUENCE of an algorithm-type element followed by an octet string.
	/// </summary>
	internal class ParameterPair : Asn1Element2 {
		internal NullParameter ParameterNull = new NullParameter();
		internal Asn1OctetString ParameterValue = new Asn1OctetString();
		public ParameterPair() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			ParameterNull.Encode(buffer);
			ParameterValue.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = ParameterNull.DecodeFrom(data, position);
			if (!ParameterNull.IsComplete) {
				return position;
			}
			position = ParameterValue.DecodeFrom(data, position);
			if (!ParameterValue.IsComplete) {
				return position;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	internal class NullParameter : SignerAlgorithm {
		public NullParameter() {
		}
	}
	/// <summary>
	/// An extension: an object identifier, an optional BOOLEAN (tag 1) and an octet-string value.
	/// </summary>
	internal class Extension4 : Asn1Element2 {
		private bool criticalChecked;
		internal Asn1ObjectIdentifier ExtensionId = new Asn1ObjectIdentifier();
		internal Asn1Element2 Critical = new Asn1Element2();
		internal Asn1OctetString ExtensionValue = new Asn1OctetString();
		public Extension4() {
			ExpectedTag = 48;
			// The optional member is fixed to the universal BOOLEAN tag 1.
			Critical.SetTag(1);
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			ExtensionId.Encode(buffer);
			// Written only when marked present, either by decoding or by a caller.
			if (Critical.GetEncoded()) {
				Critical.Encode(buffer);
			}
			ExtensionValue.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = ExtensionId.DecodeFrom(data, position);
			if (!ExtensionId.IsComplete) {
				return position;
			}
			if (!criticalChecked) {
				// Needs a byte to decide whether the optional BOOLEAN is there; otherwise it
				// returns and waits for more data.
				if (position >= data.Length) {
					return position;
				}
				CheckCriticalTag(data, position);
			}
			// Decoded only when the probe saw tag 1; its completeness is not checked before the
			// value is read.
			if (Critical.GetEncoded()) {
				position = Critical.DecodeFrom(data, position);
			}
			position = ExtensionValue.DecodeFrom(data, position);
			if (!ExtensionValue.IsComplete) {
				return position;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
		private void CheckCriticalTag(byte[] data, int position) {
			// Only byte 1 counts as the BOOLEAN; anything else means the value octet string
			// follows directly.
			if (ReadByteAt(data, position) == 1) {
				Critical.SetEncoded(true);
			} else {
				Critical.SetEncoded(false);
			}
			criticalChecked = true;
		}
	}
	/// <summary>
	/// Extensions ::= SEQUENCE SIZE (1..MAX) OF Extension
	/// </summary>
	internal class ExtensionSet : Asn1Constructed {
		/// <summary>
		/// A SEQUENCE (tag 48) whose members must all be Extension4.
		/// </summary>
		public ExtensionSet() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				if (!(Children[i] is Extension4)) {
					throw new PdfException(222, "Type validation error in Extensions.");
				}
				((Extension4)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new Extension4();
		}
	}
	/// <summary>
	/// A SEQUENCE (tag 48) whose members must all be GeneralName2.
	/// </summary>
	internal class GeneralNameSet : Asn1Constructed {
		public GeneralNameSet() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				if (!(Children[i] is GeneralName2)) {
					throw new PdfException(222, "Type validation error in Extensions.");
				}
				((GeneralName2)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new GeneralName2();
		}
	}
	/// <summary>
	/// One name held as text, with the form chosen by the low four bits of its tag.
	/// </summary>
	internal class GeneralName2 : Asn1Element2 {
		internal int Tag2;
		internal string Value = "";
		public GeneralName2() {
			// The default tag is 160; encoding uses only its low four bits to pick a form.
			ExpectedTag = 160;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			buffer.SetExplicitTag(ExpectedTag);
			// The low nibble picks the form; for example, ExpectedTag 130 gives option 2, and
			// Value is then written as raw string bytes.
			Tag2 = ExpectedTag & 15;
			int option = ExpectedTag & 15;
			switch (option) {
				case 1:
				case 2:
				case 6:
					buffer.WriteRawBytes(StringUtil.ToBytes(Value));
					break;
				case 7:
					// The text must split into exactly four dot-separated parts, or a PdfException
					// is thrown; int.Parse throws on a non-numeric part.
					string[] parts = StringUtil.Split(Value, ".");
					if (parts.Length != 4) {
						throw new PdfException(Value + " not supported");
					}
					byte[] address = new byte[4];
					// Each part is reduced to its low eight bits, so a part of 260 is stored as 4.
					address[0] = (byte)(int.Parse(parts[0]) & 0xff);
					address[1] = (byte)(int.Parse(parts[1]) & 0xff);
					address[2] = (byte)(int.Parse(parts[2]) & 0xff);
					address[3] = (byte)(int.Parse(parts[3]) & 0xff);
					buffer.WriteRawBytes(address);
					break;
				// Options 0 and 8, and every other unlisted value, cannot be encoded and throw.
				case 0:
				case 8:
				default:
					throw new PdfException("SubjectAltName:" + ExpectedTag.ToString() + " not supported.");
			}
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		public override int DecodeFrom(byte[] data, int position) {
			// With no bytes left there is nothing to read, and the position comes back unchanged.
			if (position >= data.Length) {
				return position;
			}
			int start = position;
			Asn1Element2 typeObject = null;
			// Only the low nibble of the first byte matters; for example, 0x87 gives option 7,
			// read as an octet string, and 0xA0 gives option 0, read as a ContentTypeAttribute.
			int option = ReadByteAt(data, position) & 15;
			Tag2 = option;
			switch (option) {
				case 0:
					typeObject = new ContentTypeAttribute();
					break;
				case 1:
					typeObject = new Asn1Ia5String();
					break;
				case 2:
					typeObject = new Asn1Ia5String();
					break;
				case 6:
					typeObject = new Asn1Ia5String();
					break;
				case 7:
					typeObject = new Asn1OctetString();
					break;
				default:
					typeObject = new Asn1Element2();
					break;
			}
			// The stored tag is rebuilt in primitive context form, so a read byte of 160 leaves
			// ExpectedTag at 128.
			ExpectedTag = option | 128;
			// The member accepts the tag byte actually present, whatever its class bits.
			typeObject.SetTag(ReadByteAt(data, position));
			position = typeObject.DecodeFrom(data, position);
			if (!typeObject.IsComplete) {
				// On incomplete input the method returns its starting position, so the next call
				// decodes this name again from its first byte.
				return start;
			}
			// For the identifier that ContentTypeAttribute reads as a UTF8String, the text stops
			// at the first zero byte; for example, content 61 62 00 63 gives "ab".
			if (option == 0 && ((ContentTypeAttribute)typeObject).ContentTypeOid.ObjectId.Equals("1.3.6.1.4.1.311.20.2.3")) {
				byte[] upnData = ((ContentTypeAttribute)typeObject).ContentTypeValue.content.Content;
				int i = 0;
				for (i = 0; i < upnData.Length && upnData[i] != 0; i++) {
				}
				Value = StringUtil.BytesToString(upnData, 0, i);
			} else if (option == 7) {
				if (typeObject.Content.Length != 4) {
					throw new PdfException(446, "Error decoding.");
				}
				Value = (typeObject.Content[0] & 255).ToString() + "." + (typeObject.Content[1] & 255).ToString() + "." + (typeObject.Content[2] & 255).ToString() + "." + (typeObject.Content[3] & 255).ToString();
			} else {
				Value = StringUtil.ToText(typeObject.Content);
			}
			// The sizes come from the member, because this element never decodes a header of its
			// own.
			HeaderLength = typeObject.HeaderLength;
			ContentLength = typeObject.ContentLength;
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// UPN ::= [0] SEQUENCE {
	/// OBJECT IDENTIFIER,
	/// [0] UTF8String
	/// }
	/// </summary>
	internal class ContentTypeAttribute : Asn1Element2 {
		/// <summary>
		/// A SEQUENCE of an object identifier followed by a value wrapped in explicit tag [0]
		/// (160).
		/// </summary>
		internal Asn1ObjectIdentifier ContentTypeOid = new Asn1ObjectIdentifier();
		internal ExplicitTagWrapper ContentTypeValue = new ExplicitTagWrapper(160);
		public ContentTypeAttribute() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			ContentTypeOid.Encode(buffer);
			ContentTypeValue.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = ContentTypeOid.DecodeFrom(data, position);
			if (!ContentTypeOid.IsComplete) {
				return position;
			}
			// The identifier decides how the wrapped value is read: one identifier gives a
			// UTF8String, a second gives an octet string, and any other throws code 224.
			if (ContentTypeOid.ObjectId.Equals("1.3.6.1.4.1.311.20.2.3")) {
				position = ContentTypeValue.DecodeWith(data, position, new Asn1Utf8String());
				if (!ContentTypeValue.IsComplete) {
					return position;
				}
				// upnData
			} else if (ContentTypeOid.ObjectId.Equals("1.3.6.1.4.1.311.25.1")) {
				position = ContentTypeValue.DecodeWith(data, position, new Asn1OctetString());
				if (!ContentTypeValue.IsComplete) {
					return position;
				}
			} else {
				throw new PdfException(224, "Unrecognized Content-Type object identifier " + ContentTypeOid.ObjectId);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// ExtKeyUsage ::= SEQUENCE SIZE (1..MAX) OF KeyPurposeId
	/// </summary>
	internal class ExtendedKeyUsageSet : Asn1Constructed {
		/// <summary>
		/// A SEQUENCE (tag 48) whose members must all be object identifiers.
		/// </summary>
		public ExtendedKeyUsageSet() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				// Any other member type throws code 222 before output is written.
				if (!(Children[i] is Asn1ObjectIdentifier)) {
					throw new PdfException(222, "Type validation error in ExtKeyUsage.");
				}
				((Asn1ObjectIdentifier)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new Asn1ObjectIdentifier();
		}
	}
	/// <summary>
	/// An issuer block, optionally followed by a content-info reference.
	/// </summary>
	internal class CertificateReference : Asn1Element2 {
		internal ContentInfoDecoder Reference;
		internal ResponderSpec Issuer = new ResponderSpec();
		public CertificateReference() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			Issuer.Encode(buffer);
			// The reference is written only when it exists and is marked encoded.
			if (Reference != null && Reference.GetEncoded()) {
				Reference.Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = Issuer.DecodeFrom(data, position);
			// The reference is read only if bytes remain inside this element.
			if (HasMoreData(data, position)) {
				Reference = new ContentInfoDecoder();
				position = Reference.DecodeFrom(data, position);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// An integer header followed by up to two optional parts; the first extra element is read as a
	/// list of strings and the second as a bit string, without checking their tags.
	/// </summary>
	internal class ResponderSpec : Asn1Element2 {
		internal string Text;
		internal Asn1BitString Identifier;
		internal Asn1Integer Header = new Asn1Integer();
		public ResponderSpec() {
			ExpectedTag = 48;
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// The header is always read first; the optional parts that follow are decided by
			// HasMoreData alone.
			position = Header.DecodeFrom(data, position);
			if (HasMoreData(data, position)) {
				StringList strings = new StringList();
				position = strings.DecodeFrom(data, position);
				// The decoded strings become one text joined with CR LF.
				Text = strings.JoinStrings("\r\n");
			}
			if (HasMoreData(data, position)) {
				Identifier = new Asn1BitString();
				position = Identifier.DecodeFrom(data, position);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// An OCTET STRING (tag 4) whose content is decoded as a CertificateBody.
	/// </summary>
	internal class EncodedBlob : Asn1Element2 {
		private byte[] rawContent;
		internal CertificateBody CertificateBody = new CertificateBody();
		public EncodedBlob() {
			ExpectedTag = 4;
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = CertificateBody.DecodeFrom(data, position);
			position = DecodeEndOfContents(data, position);
			// The raw bytes are taken after decoding, so GetContent returns null until
			// DecodeContent has run.
			rawContent = CertificateBody.ExtractRaw(data);
			return position;
		}
		public byte[] GetContent() {
			return rawContent;
		}
	}
	/// <summary>
	/// Five members read in fixed order without completeness checks, followed by optional parts
	/// recognised by their tag bytes.
	/// </summary>
	internal class CertificateBody : Asn1Element2 {
		internal AuthorityKeyIdentity Validity;
		internal bool Flag;
		internal Asn1RawInteger SerialNumber;
		internal ContextZeroTag ContextZeroTag;
		internal ContextOneTag ContextOneTag;
		internal Asn1Integer Version = new Asn1Integer();
		internal Asn1ObjectIdentifier Algorithm = new Asn1ObjectIdentifier();
		internal ReservedPair ReservedPair = new ReservedPair();
		internal Asn1RawInteger Key = new Asn1RawInteger();
		internal Asn1Time2 Extensions = new Asn1Time2();
		public CertificateBody() {
			ExpectedTag = 48;
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			position = Version.DecodeFrom(data, position);
			position = Algorithm.DecodeFrom(data, position);
			position = ReservedPair.DecodeFrom(data, position);
			position = Key.DecodeFrom(data, position);
			position = Extensions.DecodeFrom(data, position);
			// Tag 48 introduces the optional structure stored in Validity.
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 48) {
				Validity = new AuthorityKeyIdentity();
				position = Validity.DecodeFrom(data, position);
			}
			// A BOOLEAN is handled by hand: the tag and length bytes are skipped and the next byte
			// is read; for example, 01 01 FF sets Flag true and advances the position by 3, and
			// any other value byte gives false.
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 1) {
				position += 2;
				Flag = data[position] == 255;
				position++;
			}
			// Tag 2 introduces an optional integer.
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 2) {
				SerialNumber = new Asn1RawInteger();
				position = SerialNumber.DecodeFrom(data, position);
			}
			// Context tags 160 and 161 are kept as elements whose content is not interpreted.
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 160) {
				ContextZeroTag = new ContextZeroTag();
				position = ContextZeroTag.DecodeFrom(data, position);
			}
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 161) {
				ContextOneTag = new ContextOneTag();
				position = ContextOneTag.DecodeFrom(data, position);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// A SEQUENCE of an algorithm element followed by an octet string.
	/// </summary>
	internal class ReservedPair : Asn1Element2 {
		internal SignerAlgorithm Reserved = new SignerAlgorithm();
		internal Asn1OctetString ReservedValue = new Asn1OctetString();
		public ReservedPair() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			Reserved.Encode(buffer);
			ReservedValue.Encode(buffer);
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Both members are read without completeness checks.
			position = Reserved.DecodeFrom(data, position);
			position = ReservedValue.DecodeFrom(data, position);
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// Three members that are each optional on decode, recognised by tags 2, 128 and 129; Encode
	/// always writes KeyIdentifier and the other two only when they are non-null.
	/// </summary>
	internal class AuthorityKeyIdentity : Asn1Element2 {
		internal Asn1Integer AuthorityCertIssuer;
		internal Asn1Integer AuthoritySerial;
		internal Asn1Integer KeyIdentifier = new Asn1Integer();
		public AuthorityKeyIdentity() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			KeyIdentifier.Encode(buffer);
			if (AuthorityCertIssuer != null) {
				// The context tag is set again before writing, so a caller-built integer is still
				// written as [0].
				AuthorityCertIssuer.SetTag(128);
				AuthorityCertIssuer.Encode(buffer);
			}
			if (AuthoritySerial != null) {
				AuthoritySerial.SetTag(129);
				AuthoritySerial.Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// KeyIdentifier is read only when the next byte is the INTEGER tag 2; otherwise it
			// keeps its default.
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 2) {
				position = KeyIdentifier.DecodeFrom(data, position);
			}
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 128) {
				AuthorityCertIssuer = new Asn1Integer();
				// The tag is set before decoding, so the integer accepts 128 in place of the
				// universal INTEGER tag.
				AuthorityCertIssuer.SetTag(128);
				position = AuthorityCertIssuer.DecodeFrom(data, position);
			}
			if (HasMoreData(data, position) && ReadByteAt(data, position) == 129) {
				AuthoritySerial = new Asn1Integer();
				AuthoritySerial.SetTag(129);
				position = AuthoritySerial.DecodeFrom(data, position);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
	}
	/// <summary>
	/// Accepts a [0] constructed element without interpreting its content.
	/// </summary>
	internal class ContextZeroTag : Asn1Element2 {
		public ContextZeroTag() {
			ExpectedTag = 160;
		}
	}
	/// <summary>
	/// Accepts a [1] constructed element without interpreting its content.
	/// </summary>
	internal class ContextOneTag : Asn1Element2 {
		public ContextOneTag() {
			ExpectedTag = 161;
		}
	}
	/// <summary>
	/// A SEQUENCE of UTF8 strings that can be joined into one text.
	/// </summary>
	internal class StringList : Asn1Element2 {
		private ObjectList items = new ObjectList();
		public StringList() {
			ExpectedTag = 48;
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// Reads strings until no data remains in this element.
			while (HasMoreData(data, position)) {
				Asn1Utf8String item = new Asn1Utf8String();
				position = item.DecodeFrom(data, position);
				items.Add(item);
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
		public string JoinStrings(string separator) {
			// With no strings the result is the empty string.
			if (items.Count == 0) {
				return "";
			}
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < items.Count; i++) {
				// The separator goes in only when text is already present; for example, "x","y"
				// joined with CR LF gives "x\r\ny", and a leading empty string adds nothing.
				if (builder.Length > 0) {
					builder.Append(separator);
				}
				Asn1Utf8String item = (Asn1Utf8String)items[i];
				builder.Append(StringUtil.Utf8ToString(item.Content));
			}
			return builder.ToString();
		}
	}
	/// <summary>
	/// Three fixed members, an optional [0] block, and any bytes after them up to the element's end
	/// kept as raw Signature bytes.
	/// </summary>
	internal class SignatureBlock : Asn1Element2 {
		internal byte[] Signature;
		private bool optionalTagChecked;
		internal VersionInteger Algorithm = new VersionInteger();
		internal SignatureAlgorithm Body = new SignatureAlgorithm();
		internal SignatureValue Footer = new SignatureValue();
		internal Asn1Sequence OptionalTag = new Asn1Sequence();
		public SignatureBlock() {
			ExpectedTag = 48;
			// The optional block starts out absent and is marked present only when its tag is
			// seen.
			OptionalTag.SetEncoded(false);
			OptionalTag.ExpectedTag = 160;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			Algorithm.Encode(buffer);
			Body.Encode(buffer);
			Footer.Encode(buffer);
			if (OptionalTag.GetEncoded()) {
				OptionalTag.SetTag(160);
				OptionalTag.Encode(buffer);
			}
			// The raw trailing bytes are written back after the optional block, in the order they
			// were read.
			if (Signature != null) {
				buffer.WriteRawBytes(Signature);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		/// <param name="data">The buffer to read from</param>
		/// <param name="position">The position within the buffer to start reading</param>
		/// <returns>The ending position of the item within the buffer</returns>
		protected internal override int DecodeContent(byte[] data, int position) {
			// The end is computed before the members move the position, and it bounds the trailing
			// bytes taken later.
			int end = position + ContentLength;
			position = Algorithm.DecodeFrom(data, position);
			if (!Algorithm.IsComplete) {
				return position;
			}
			position = Body.DecodeFrom(data, position);
			if (!Body.IsComplete) {
				return position;
			}
			position = Footer.DecodeFrom(data, position);
			if (!Footer.IsComplete) {
				return position;
			}
			// When the three members fill the content exactly, there is no optional block and no
			// trailing data.
			if (position == end) {
				position = DecodeEndOfContents(data, position);
				return position;
			}
			if (!optionalTagChecked) {
				if (position >= data.Length) {
					return position;
				}
				CheckOptionalTag(data, position);
			}
			if (OptionalTag.GetEncoded()) {
				position = OptionalTag.DecodeFrom(data, position);
			}
			// Everything left up to the end is copied into Signature when the end lies within the
			// data; for example, ContentLength 100 with 80 bytes used copies 20 bytes.
			if (position < end && end <= data.Length) {
				Signature = StringUtil.CopyRange(data, position, end - position);
				position = end;
			}
			position = DecodeEndOfContents(data, position);
			return position;
		}
		private void CheckOptionalTag(byte[] data, int position) {
			// This check can only mark the block present; if the byte is not 160, it stays absent
			// from the constructor.
			if (ReadByteAt(data, position) == 160) {
				OptionalTag.SetEncoded(true);
			}
			optionalTagChecked = true;
		}
	}
	internal class SignatureValue : Asn1OctetString {
		public SignatureValue() {
		}
	}
	internal class SignatureAlgorithm : SignerAlgorithm {
		public SignatureAlgorithm() {
		}
	}
	/// <summary>
	/// A SEQUENCE (tag 48) whose members must all be PrivateKeyAttribute.
	/// </summary>
	internal class PrivateKeyAttributeSet : Asn1Constructed {
		public PrivateKeyAttributeSet() {
			ExpectedTag = 48;
		}
		public override void Encode(DerStream output) {
			DerStream buffer = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				// Any other member type throws code 222.
				if (!(Children[i] is PrivateKeyAttribute)) {
					throw new PdfException(222, "Type validation error in PrivateKeyAttributes.");
				}
				((PrivateKeyAttribute)Children[i]).Encode(buffer);
			}
			buffer.SetExplicitTag(ExpectedTag);
			output.WriteEncoded(buffer.FinishEncoding());
		}
		protected internal override Asn1Element2 CreateChild() {
			return new PrivateKeyAttribute();
		}
	}
}
