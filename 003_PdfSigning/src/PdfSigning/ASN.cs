/*
 * Builds and parses nested ASN.1 structures keyed by object identifiers: content-info wrappers,
 * signer and algorithm identifiers, public keys and octet-string bodies, each as an Asn1Element2
 * subclass. Encode writes the children into a fresh DerStream, wraps them with the element's tag
 * through SetExplicitTag and FinishEncoding, and appends the result to the caller's stream.
 * Decoding works in pieces. Each DecodeContent decodes its children in order and returns the
 * current offset as soon as a child reports IsComplete false. Probe flags and "chosen" flags make
 * sure optional fields and OID-driven type choices are decided only once when the call is
 * repeated. ContentInfoDecoder sits at the top: it picks a content parser from the content-type
 * OID and hands an optional IAsyncWriter sink to several parsers, so octet-string data can be
 * streamed instead of collected in Content.
 */
using System;
namespace PdfSigning
{
	/// <summary>
	/// An algorithm identifier: a SEQUENCE of an OID followed by optional parameters whose type is
	/// chosen from that OID while decoding.
	/// </summary>
	internal class SignerAlgorithm : Asn1Element2
	{
		/// <summary>
		/// Set once ProbeIndefiniteLength has decided whether parameters follow the OID, so a
		/// repeated DecodeContent call does not probe again at an offset that has already moved on.
		/// </summary>
		private bool parametersProbed;
		/// <summary>
		/// Set once the parameters object has been replaced according to the OID; without it a
		/// resumed decode would throw away a partly decoded parameters element and start a new one.
		/// </summary>
		private bool parametersChosen;
		internal Asn1ObjectIdentifier algorithmId = new Asn1ObjectIdentifier();
		public Asn1Element2 parameters = new Asn1Element2();
		public SignerAlgorithm()
		{
			// 48 is 0x30, the universal constructed SEQUENCE tag byte.
			this.ExpectedTag = 48;
			// The default parameters element is untyped with tag checking off, so an OID with no
			// mapping below still accepts whatever element follows it.
			this.parameters.SetCheckTag(false);
			this.parameters.SetEncoded(true);
		}
		public override void Encode(DerStream output)
		{
			// Children go into a separate stream first so their total length is known before the
			// SEQUENCE header is written.
			DerStream encoder = new DerStream();
			this.algorithmId.Encode(encoder);
			// Parameters are written only while marked encoded; decoding clears this flag when the
			// probe finds nothing after the OID.
			if (this.parameters.GetEncoded())
			{
				this.parameters.Encode(encoder);
			}
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.algorithmId.DecodeFrom(data, offset);
			// With an indefinite outer length, two more bytes are needed to tell an
			// end-of-contents marker from a parameters element, so the method returns and waits
			// for more data.
			if (!this.algorithmId.IsComplete || (this.IsIndefinite && offset + 1 >= data.Length))
			{
				return offset;
			}
			if (!this.parametersProbed)
			{
				// Passes the full size of the OID element, header plus content, so a
				// definite-length probe can tell whether the OID filled the whole SEQUENCE.
				this.ProbeIndefiniteLength(this.algorithmId.HeaderLength + this.algorithmId.ContentLength, data, offset);
			}
			if (this.parameters.GetEncoded())
			{
				// The parameter type is picked from the OID only once. Any OID not listed keeps
				// the untyped default element from the constructor.
				if (!this.parametersChosen && this.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.10"))
				{
					this.parameters = new PssParameters();
				}
				else if (!this.parametersChosen)
				{
					if (this.algorithmId.ObjectId.Equals("1.2.840.10045.2.1"))
					{
						// For OID 1.2.840.10045.2.1 the next byte decides the shape: 6 is the
						// OBJECT IDENTIFIER tag, so a single OID is read; any other byte is taken
						// as a SEQUENCE (tag 48).
						if (this.ReadByteAt(data, offset) == 6)
						{
							this.parameters = new Asn1ObjectIdentifier();
						}
						else
						{
							this.parameters = new Asn1Element2();
							this.parameters.SetTag(48);
						}
					}
					else
					{
						if (this.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.7"))
						{
							this.parameters = new OaepParameters();
						}
						else
						{
							if (this.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.9"))
							{
								this.parameters = new Asn1OctetString();
							}
							else
							{
								if (this.algorithmId.ObjectId.Equals("1.2.840.113549.3.2"))
								{
									this.parameters = new Rc2Parameters();
								}
								else
								{
									if (this.algorithmId.ObjectId.Equals("2.16.840.1.101.3.4.1.6") || this.algorithmId.ObjectId.Equals("2.16.840.1.101.3.4.1.26") || this.algorithmId.ObjectId.Equals("2.16.840.1.101.3.4.1.46"))
									{
										this.parameters = new KeyAgreementInfo();
									}
								}
							}
						}
					}
				}
				this.parametersChosen = true;
				offset = this.parameters.DecodeFrom(data, offset);
				if (!this.parameters.IsComplete)
				{
					return offset;
				}
				this.parameters.AdoptTag();
			}
			// End-of-contents is handled only after every present child is complete; each early
			// return above skips it.
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		/// <summary>
		/// Decides whether parameters are present without consuming input. With an indefinite
		/// length, a 00 00 pair right after the OID is the end-of-contents marker, so there are no
		/// parameters. With a definite length, parameters are absent if the OID alone used up
		/// ContentLength. For example, a content length of 11 with a 2-byte OID header and 9
		/// content bytes gives consumed 11, so parameters are marked not encoded.
		/// </summary>
		protected internal void ProbeIndefiniteLength(int consumed, byte[] data, int offset)
		{
			if (this.IsIndefinite)
			{
				if (this.ReadByteAt(data, offset) == 0 && this.ReadByteAt(data, offset + 1) == 0)
				{
					this.parameters.SetEncoded(false);
				}
			}
			else
			{
				if (consumed >= this.ContentLength)
				{
					this.parameters.SetEncoded(false);
				}
			}
			this.parametersProbed = true;
		}
	}
	internal class DefaultSignerAlgorithm : SignerAlgorithm
	{
		public DefaultSignerAlgorithm()
		{
		}
	}
	internal class AlternateSignerAlgorithm : SignerAlgorithm
	{
		public AlternateSignerAlgorithm()
		{
		}
	}
	internal class NullParameters : Asn1OctetString
	{
		public NullParameters()
		{
		}
	}
	internal class VersionInteger : Asn1Integer
	{
		public VersionInteger()
		{
		}
	}
	internal class ContextTaggedPrimitive : Asn1OctetString
	{
		public ContextTaggedPrimitive()
		{
			// 128 is 0x80, a context-specific [0] primitive tag.
			this.ExpectedTag = 128;
		}
	}
	/// <summary>
	/// A SEQUENCE whose second field depends on the version value. Version 0 selects
	/// issuerAndSerial, version 2 selects the [0] subjectKeyIdentifier, and any other value writes
	/// and reads neither, going straight to the two algorithm fields.
	/// </summary>
	internal class SignerIdentifier2 : Asn1Element2
	{
		internal VersionInteger version = new VersionInteger();
		internal RecipientIdentifier issuerAndSerial = new RecipientIdentifier();
		internal ContextTaggedPrimitive subjectKeyIdentifier = new ContextTaggedPrimitive();
		internal DefaultSignerAlgorithm digestAlgorithm = new DefaultSignerAlgorithm();
		internal NullParameters signatureAlgorithm = new NullParameters();
		public SignerIdentifier2()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.version.Encode(encoder);
			// Encode follows the same version switch as DecodeContent, so a decoded element
			// re-encodes with the same fields.
			if (this.version.Value == 0)
			{
				this.issuerAndSerial.Encode(encoder);
			}
			else
			{
				if (this.version.Value == 2)
				{
					this.subjectKeyIdentifier.Encode(encoder);
				}
			}
			this.digestAlgorithm.Encode(encoder);
			this.signatureAlgorithm.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.version.DecodeFrom(data, offset);
			if (!this.version.IsComplete)
			{
				return offset;
			}
			// The version must be complete by this point because its value picks which field comes
			// next.
			if (this.version.Value == 0)
			{
				offset = this.issuerAndSerial.DecodeFrom(data, offset);
				if (!this.issuerAndSerial.IsComplete)
				{
					return offset;
				}
			}
			else
			{
				if (this.version.Value == 2)
				{
					offset = this.subjectKeyIdentifier.DecodeFrom(data, offset);
					if (!this.subjectKeyIdentifier.IsComplete)
					{
						return offset;
					}
				}
			}
			offset = this.digestAlgorithm.DecodeFrom(data, offset);
			if (!this.digestAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.signatureAlgorithm.DecodeFrom(data, offset);
			if (!this.signatureAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	internal class ContentTypeOid : Asn1ObjectIdentifier
	{
		public ContentTypeOid()
		{
		}
	}
	/// <summary>
	/// A SET (tag 49, 0x31) whose members are SignerIdentifier2 elements.
	/// </summary>
	internal class SignerIdentifierSequence : Asn1Constructed
	{
		public SignerIdentifierSequence()
		{
			this.ExpectedTag = 49;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			for (int i = 0; i < this.Children.Count; i++)
			{
				// Each child must be a SignerIdentifier2. Any other type throws PdfException 222,
				// and because children are written to a local encoder, nothing reaches output in
				// that case.
				if (!(this.Children[i] is SignerIdentifier2))
				{
					throw new PdfException(222, "Type validation error in RDNSequence.");
				}
				((SignerIdentifier2)this.Children[i]).Encode(encoder);
			}
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		/// <summary>
		/// Supplies the element type for each decoded set member.
		/// </summary>
		protected internal override Asn1Element2 CreateChild()
		{
			return new SignerIdentifier2();
		}
	}
	/// <summary>
	/// A SEQUENCE of a content-type OID, an algorithm identifier and an octet-string body.
	/// </summary>
	internal class SignedAttributes : Asn1Element2
	{
		internal IndefiniteOctetStream attributeSet;
		internal ContentTypeOid contentTypeOid = new ContentTypeOid();
		internal AlternateSignerAlgorithm digestAlgorithm = new AlternateSignerAlgorithm();
		public SignedAttributes()
		{
			this.ExpectedTag = 48;
			this.attributeSet = new IndefiniteOctetStream();
			// Without a sink the body uses tag 128 (0x80, [0] primitive). The sink overload uses
			// 160 (0xA0, [0] constructed) and gives the body the writer, so its chunks go to the
			// sink instead of into memory.
			this.attributeSet.SetTag(128);
		}
		public SignedAttributes(IAsyncWriter sink)
		{
			this.ExpectedTag = 48;
			this.attributeSet = new IndefiniteOctetStream(sink);
			this.attributeSet.SetTag(160);
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.contentTypeOid.Encode(encoder);
			this.digestAlgorithm.Encode(encoder);
			this.attributeSet.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.contentTypeOid.DecodeFrom(data, offset);
			if (!this.contentTypeOid.IsComplete)
			{
				return offset;
			}
			offset = this.digestAlgorithm.DecodeFrom(data, offset);
			if (!this.digestAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.attributeSet.DecodeFrom(data, offset);
			if (!this.attributeSet.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	/// <summary>
	/// A SEQUENCE of a version, a SET of signer identifiers and a SignedAttributes block. The sink
	/// overload passes the writer down to that block's octet stream.
	/// </summary>
	internal class SignedDataContent : Asn1Element2
	{
		internal SignedAttributes signedAttributes;
		internal VersionInteger version = new VersionInteger();
		internal SignerIdentifierSequence signerInfos = new SignerIdentifierSequence();
		public SignedDataContent()
		{
			this.ExpectedTag = 48;
			this.signedAttributes = new SignedAttributes();
		}
		public SignedDataContent(IAsyncWriter sink)
		{
			this.ExpectedTag = 48;
			this.signedAttributes = new SignedAttributes(sink);
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.version.Encode(encoder);
			this.signerInfos.Encode(encoder);
			this.signedAttributes.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.version.DecodeFrom(data, offset);
			if (!this.version.IsComplete)
			{
				return offset;
			}
			offset = this.signerInfos.DecodeFrom(data, offset);
			if (!this.signerInfos.IsComplete)
			{
				return offset;
			}
			offset = this.signedAttributes.DecodeFrom(data, offset);
			if (!this.signedAttributes.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	internal class SignedDataWithExtras : SignedDataContent
	{
		/// <summary>
		/// Each probe flag records that the tag byte of its optional field has been examined, so a
		/// resumed call does not look again at a moved offset.
		/// </summary>
		private bool certificatesProbed;
		private bool crlsProbed;
		internal Asn1Sequence certificates = new Asn1Sequence();
		internal Asn1OctetString encapsulated = new Asn1OctetString();
		internal Asn1Any crls = new Asn1Any();
		public SignedDataWithExtras()
		{
			// Both optional fields start absent. Decoding switches them on only when their tag
			// byte is seen, and callers must mark them encoded for Encode to write them.
			this.certificates.SetEncoded(false);
			this.certificates.ExpectedTag = 161;
			this.crls.SetEncoded(false);
			this.crls.ExpectedTag = 162;
		}
		public SignedDataWithExtras(IAsyncWriter sink) : base(sink)
		{
			this.certificates.SetEncoded(false);
			this.certificates.ExpectedTag = 161;
			this.crls.SetEncoded(false);
			this.crls.ExpectedTag = 162;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.version.Encode(encoder);
			this.signerInfos.Encode(encoder);
			this.signedAttributes.Encode(encoder);
			if (this.certificates.GetEncoded())
			{
				// The tag is set again before writing, so the field always carries [1] (0xA1); the
				// same is done for [2] (0xA2) below.
				this.certificates.SetTag(161);
				this.certificates.Encode(encoder);
			}
			this.encapsulated.Encode(encoder);
			if (this.crls.GetEncoded())
			{
				this.crls.SetTag(162);
				this.crls.Encode(encoder);
			}
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.version.DecodeFrom(data, offset);
			if (!this.version.IsComplete)
			{
				return offset;
			}
			offset = this.signerInfos.DecodeFrom(data, offset);
			if (!this.signerInfos.IsComplete)
			{
				return offset;
			}
			offset = this.signedAttributes.DecodeFrom(data, offset);
			if (!this.signedAttributes.IsComplete)
			{
				return offset;
			}
			// The certificates probe needs one byte. With none left the method returns, so a later
			// call with more data can look at the tag.
			if (!this.certificatesProbed)
			{
				if (offset >= data.Length)
				{
					return offset;
				}
				this.ProbeCertificates(data, offset);
			}
			if (this.certificates.GetEncoded())
			{
				offset = this.certificates.DecodeFrom(data, offset);
				if (!this.certificates.IsComplete)
				{
					return offset;
				}
			}
			offset = this.encapsulated.DecodeFrom(data, offset);
			if (!this.encapsulated.IsComplete)
			{
				return offset;
			}
			// The [2] field is considered only while bytes remain after the encapsulated content.
			if (offset < data.Length)
			{
				if (!this.crlsProbed)
				{
					this.ProbeCrls(data, offset);
				}
				if (this.crls.GetEncoded())
				{
					offset = this.crls.DecodeFrom(data, offset);
				}
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		/// <summary>
		/// Marks certificates present exactly when the next byte is 161 (0xA1, context [1]
		/// constructed); ProbeCrls does the same with 162 (0xA2).
		/// </summary>
		protected internal void ProbeCertificates(byte[] data, int offset)
		{
			if (this.ReadByteAt(data, offset) == 161)
			{
				this.certificates.SetEncoded(true);
			}
			else
			{
				this.certificates.SetEncoded(false);
			}
			this.certificatesProbed = true;
		}
		protected internal void ProbeCrls(byte[] data, int offset)
		{
			if (this.ReadByteAt(data, offset) == 162)
			{
				this.crls.SetEncoded(true);
			}
			else
			{
				this.crls.SetEncoded(false);
			}
			this.crlsProbed = true;
		}
	}
	/// <summary>
	/// Wraps one inner element in a context-specific explicit tag, [0] (0xA0) by default.
	/// </summary>
	internal class ExplicitTagWrapper : Asn1Element2
	{
		internal Asn1Element2 content;
		public ExplicitTagWrapper()
		{
			this.ExpectedTag = 160;
		}
		public ExplicitTagWrapper(int tag)
		{
			this.ExpectedTag = tag;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.content.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		/// <summary>
		/// Reads the wrapper header through the base decoder, then decodes an untyped inner
		/// element. The IsComplete check at the top makes any call after completion return the
		/// offset unchanged.
		/// </summary>
		public override int DecodeFrom(byte[] data, int offset)
		{
			if (this.IsComplete)
			{
				return offset;
			}
			offset = base.DecodeFrom(data, offset);
			if (this.content == null)
			{
				this.content = new Asn1Element2();
			}
			offset = this.content.DecodeFrom(data, offset);
			if (!this.content.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		/// <summary>
		/// Works like DecodeFrom but lets the caller choose the inner type. The supplied element is
		/// adopted only while content is still null, so later calls resume the same object instead
		/// of starting a new one.
		/// </summary>
		public int DecodeWith(byte[] data, int offset, Asn1Element2 element)
		{
			offset = base.DecodeFrom(data, offset);
			if (this.content == null)
			{
				this.content = element;
			}
			if (!this.content.IsComplete)
			{
				offset = this.content.DecodeFrom(data, offset);
				if (!this.content.IsComplete)
				{
					return offset;
				}
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		/// <summary>
		/// Returns the offset unchanged because DecodeFrom and DecodeWith decode the inner element
		/// themselves.
		/// </summary>
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			return offset;
		}
	}
	/// <summary>
	/// Decodes octet-string data given in several BER layouts (explicit [0] wrapper, primitive or
	/// constructed octet string, or a single [0] primitive value) through a state machine that can
	/// stop and resume between calls. Each chunk goes to dataSink when one is set, otherwise into
	/// Content.
	/// </summary>
	internal class IndefiniteOctetStream : Asn1OctetString
	{
		internal IAsyncWriter dataSink;
		/// <summary>
		/// Holds the state machine's position across calls. The constants below name its values,
		/// but the switch uses the literals 0 to 4.
		/// </summary>
		private int state;
		/// <summary>
		/// True when the outer element was itself an octet string (0x04 or 0x24), so finishing the
		/// nested chunk list also finishes the whole value.
		/// </summary>
		private bool constructedOuter;
		private Asn1Reader reader;
		private const int StateStart = 0;
		private const int StateExplicit = 1;
		private const int StateChunks = 2;
		private const int StateNestedChunks = 3;
		private const int StateOctetString = 4;
		public IndefiniteOctetStream()
		{
			this.ExpectedTag = 4;
		}
		public IndefiniteOctetStream(IAsyncWriter sink)
		{
			this.ExpectedTag = 4;
			this.dataSink = sink;
		}
		public override void Encode(DerStream output)
		{
			// Empty content is encoded as a constructed header with definite lengths switched off.
			// With ExpectedTag 4, the tag becomes 4 | 32 = 0x24.
			if (this.Content.Length == 0)
			{
				DerStream encoder = new DerStream();
				encoder.SetDefiniteLengthEnabled(false);
				encoder.SetExplicitTag(this.ExpectedTag | 32);
				output.WriteEncoded(encoder.FinishEncoding());
				return;
			}
			base.Encode(output);
		}
		public override int DecodeFrom(byte[] data, int offset)
		{
			if (this.IsComplete)
			{
				return offset;
			}
			// The reader is kept across calls; Reset points it at the new buffer and offset.
			if (this.reader == null)
			{
				this.reader = new Asn1Reader(data, offset);
			}
			else
			{
				this.reader.Reset(data, offset);
			}
			while (this.reader.CanReadNext())
			{
				switch (this.state)
				{
				case 0:
				{
					// In the start state the first tag picks the layout. 160 (0xA0) is an explicit
					// [0] wrapper. A low nibble of 4 (0x04 or 0x24) is an octet string. 128 (0x80)
					// is a single primitive [0] value. Any other tag throws PdfException 446.
					int tag = this.reader.PeekTagByte();
					if (tag == 160)
					{
						this.state = 1;
					}
					else
					{
						if ((tag & 15) == 4)
						{
							this.state = 4;
							this.constructedOuter = true;
						}
						else
						{
							if (tag != 128)
							{
								throw new PdfException(446, "invalid Data");
							}
							// A null chunk means the value is not yet fully in the buffer. The
							// reader position is returned so the caller can call again with more
							// data.
							byte[] chunk = this.reader.ReadContent();
							if (chunk == null)
							{
								return this.reader.Position();
							}
							if (this.dataSink != null)
							{
								// With a sink, the chunk is written through WriteAsync posted by
								// AsyncResultHelper.Post and is not added to Content.
								App.Core.AsyncResultHelper.Post(this.dataSink.WriteAsync(chunk, 0, chunk.Length));
							}
							else
							{
								this.AppendContent(chunk, 0, chunk.Length);
							}
							this.IsComplete = true;
							return this.reader.Position();
						}
					}
					break;
				}
				case 1:
				{
					// Enters the wrapper whatever its tag byte, then moves on to reading its
					// children.
					int tag = this.reader.PeekTagByte();
					this.reader.ExpectTag(tag);
					this.state = 2;
					break;
				}
				case 2:
				{
					// When the wrapper has no more children it is closed, and the whole value is
					// complete.
					if (!this.reader.HasMoreChildren())
					{
						this.reader.EndElement();
						this.IsComplete = true;
						return this.reader.Position();
					}
					int tag = this.reader.PeekTagByte();
					// Bit 32 (0x20) marks a constructed child, a nested list of chunks, which is
					// read in state 3.
					if ((tag & 32) == 32)
					{
						this.reader.ExpectTag(tag);
						this.state = 3;
						break;
					}
					byte[] chunk = this.reader.ReadContent();
					if (chunk == null)
					{
						return this.reader.Position();
					}
					if (this.dataSink != null)
					{
						App.Core.AsyncResultHelper.Post(this.dataSink.WriteAsync(chunk, 0, chunk.Length));
					}
					else
					{
						this.AppendContent(chunk, 0, chunk.Length);
					}
					break;
				}
				case 3:
				{
					// At the end of a nested list, the value is finished if the outer element was
					// the octet string itself; otherwise control returns to the wrapper's list in
					// state 2.
					if (!this.reader.HasMoreChildren())
					{
						this.reader.EndElement();
						if (this.constructedOuter)
						{
							this.IsComplete = true;
							return this.reader.Position();
						}
						this.state = 2;
						break;
					}
					else
					{
						int tag = this.reader.PeekTagByte();
						// Only one level of nesting is accepted here; a constructed child throws
						// PdfException 446.
						if ((tag & 32) == 32)
						{
							throw new PdfException(446, "Failed to ASN.1 decode Data");
						}
						byte[] chunk = this.reader.ReadContent();
						if (chunk == null)
						{
							return this.reader.Position();
						}
						if (this.dataSink != null)
						{
							App.Core.AsyncResultHelper.Post(this.dataSink.WriteAsync(chunk, 0, chunk.Length));
						}
						else
						{
							this.AppendContent(chunk, 0, chunk.Length);
						}
						break;
					}
				}
				case 4:
				{
					// After an octet-string tag, the constructed form (0x24) is read as a chunk
					// list in state 3. The primitive form (0x04) is one chunk that completes the
					// value.
					int tag = this.reader.PeekTagByte();
					if ((tag & 32) == 32)
					{
						this.reader.ExpectTag(tag);
						this.state = 3;
					}
					else
					{
						byte[] chunk = this.reader.ReadContent();
						if (chunk == null)
						{
							return this.reader.Position();
						}
						if (this.dataSink != null)
						{
							App.Core.AsyncResultHelper.Post(this.dataSink.WriteAsync(chunk, 0, chunk.Length));
						}
						else
						{
							this.AppendContent(chunk, 0, chunk.Length);
						}
						this.IsComplete = true;
						return this.reader.Position();
					}
					break;
				}
				}
			}
			return this.reader.Position();
		}
	}
	/// <summary>
	/// Decodes an octet string in definite primitive, definite constructed or indefinite form,
	/// possibly across several calls, forwarding each piece through WriteChunk. Encode is not
	/// supported and throws PdfException 702.
	/// </summary>
	internal class CompressedDataParser : Asn1OctetString
	{
		internal IAsyncWriter contentSink;
		/// <summary>
		/// Counts payload bytes delivered so far. consumedLength counts content bytes read from the
		/// input, including chunk headers in constructed form.
		/// </summary>
		internal int decodedLength;
		private long consumedLength;
		private bool primitiveContent;
		/// <summary>
		/// -2 means the tag and length have not been read yet. After that the field holds
		/// ReadLength's result, and a value of -1 takes the end-of-contents path.
		/// </summary>
		private long declaredLength = -2L;
		public CompressedDataParser()
		{
			this.ExpectedTag = 4;
		}
		public CompressedDataParser(IAsyncWriter sink)
		{
			this.ExpectedTag = 4;
			this.contentSink = sink;
			this.decodedLength = 0;
		}
		public override int DecodeFrom(byte[] data, int offset)
		{
			if (this.IsComplete)
			{
				return offset;
			}
			Asn1Reader reader = new Asn1Reader(data, offset);
			if (this.declaredLength == -2L)
			{
				try
				{
					// Bit 0x20 clear in the tag byte means a primitive octet string, whose bytes
					// can be copied straight out.
					this.primitiveContent = (data[offset] & 32) == 0;
					reader.ReadTag();
					this.declaredLength = reader.ReadLength();
				}
				catch (System.Exception)
				{
					// If the header is not fully available, nothing is consumed, and the next call
					// retries from the same offset.
					return offset;
				}
			}
			if (this.declaredLength != -1L)
			{
				if (this.primitiveContent)
				{
					offset = reader.Position();
					// Copies no more than the rest of the declared length or the rest of the
					// buffer. Example: declared 100, consumed 0 and 40 bytes left after the header
					// gives count 40 and returns offset + 40; the next call copies up to 60 more
					// and then sets IsComplete.
					int count = (int)Math.Min(this.declaredLength - this.consumedLength, (long)(data.Length - offset));
					byte[] rawChunk = new byte[count];
					Array.Copy(data, offset, rawChunk, 0, count);
					this.consumedLength += count;
					this.decodedLength += count;
					this.WriteChunk(rawChunk);
					if (this.consumedLength >= this.declaredLength)
					{
						this.IsComplete = true;
					}
					return offset + count;
				}
				// In constructed definite form, chunks are read until consumedLength reaches the
				// declared length. Each chunk adds its full encoded size, header included.
				while (this.consumedLength < this.declaredLength)
				{
					try
					{
						offset = reader.Position();
						byte[] chunk = reader.ReadContent();
						this.consumedLength += reader.Position() - offset;
						this.decodedLength += chunk.Length;
						this.WriteChunk(chunk);
					}
					catch (System.Exception)
					{
						// A read that throws returns the start of that chunk, so the chunk is read
						// again on the next call.
						return offset;
					}
				}
				this.IsComplete = true;
				return reader.Position();
			}
			// In indefinite form, chunks are read until the reader reaches an end-of-contents
			// marker.
			while (!reader.IsEndOfContents())
			{
				try
				{
					offset = reader.Position();
					byte[] chunk = reader.ReadContent();
					this.decodedLength += chunk.Length;
					this.WriteChunk(chunk);
				}
				catch (System.Exception)
				{
					return offset;
				}
			}
			this.IsComplete = true;
			// Adds 2 to step past the two-byte end-of-contents marker that IsEndOfContents
			// detected.
			return reader.Position() + 2;
		}
		public override void Encode(DerStream output)
		{
			throw new PdfException(702, "CompressedDataContent.append() is not supported.");
		}
		/// <summary>
		/// Sends a chunk to contentSink through a posted WriteAsync, or appends it to Content when
		/// there is no sink.
		/// </summary>
		private void WriteChunk(byte[] chunk)
		{
			if (this.contentSink != null)
			{
				App.Core.AsyncResultHelper.Post(this.contentSink.WriteAsync(chunk, 0, chunk.Length));
			}
			else
			{
				this.AppendContent(chunk, 0, chunk.Length);
			}
		}
	}
	/// <summary>
	/// The top-level SEQUENCE: a content-type OID followed by an optional explicit [0] content
	/// whose parser is chosen from that OID.
	/// </summary>
	internal class ContentInfoDecoder : Asn1Element2
	{
		public const int UnknownContentTypeCode = 224;
		internal Asn1Element2 content;
		/// <summary>
		/// The writer handed to each chosen content parser that accepts one.
		/// </summary>
		private IAsyncWriter sink;
		internal ContentTypeOid contentTypeOid = new ContentTypeOid();
		internal ExplicitTagWrapper contentTag = new ExplicitTagWrapper(160);
		public ContentInfoDecoder()
		{
			this.ExpectedTag = 48;
		}
		public ContentInfoDecoder(IAsyncWriter sink)
		{
			this.sink = sink;
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.contentTypeOid.Encode(encoder);
			if (this.contentTag.GetEncoded())
			{
				this.contentTag.Encode(encoder);
			}
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// The OID is decoded only once; a repeated call goes straight to the content.
			if (!this.contentTypeOid.IsComplete)
			{
				offset = this.contentTypeOid.DecodeFrom(data, offset);
				if (!this.contentTypeOid.IsComplete)
				{
					return offset;
				}
			}
			// The size of the whole OID element, used to detect a definite-length SEQUENCE that
			// holds nothing else.
			int consumed = this.contentTypeOid.HeaderLength + this.contentTypeOid.ContentLength;
			if (this.IsIndefinite)
			{
				if (offset + 1 >= data.Length)
				{
					return offset;
				}
				// The 00 00 test runs only before a content parser exists; once the content has
				// been started, the bytes at offset belong to it.
				if (this.content == null && this.ReadByteAt(data, offset) == 0 && this.ReadByteAt(data, offset + 1) == 0)
				{
					this.contentTag.SetEncoded(false);
				}
			}
			else
			{
				if (consumed >= this.ContentLength)
				{
					this.contentTag.SetEncoded(false);
				}
			}
			if (this.contentTag.GetEncoded())
			{
				// The content parser is created once, from the OID. Parsers that accept a sink
				// receive this object's sink. An OID that matches none of the listed values throws
				// PdfException 224 with the OID in the message.
				if (this.content == null)
				{
					if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.7.3"))
					{
						this.content = new SignedDataContent(this.sink);
					}
					else
					{
						if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.7.2"))
						{
							this.content = new SignedDataContent2(this.sink);
						}
						else
						{
							if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.7.1"))
							{
								this.content = new IndefiniteOctetStream(this.sink);
							}
							else
							{
								if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.9.16.1.9"))
								{
									this.content = new SignedEnvelope(this.sink);
								}
								else
								{
									if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.9.16.0.11"))
									{
										this.content = new CompressedDataParser(this.sink);
									}
									else
									{
										if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.7.6"))
										{
											this.content = new AttributePair();
										}
										else
										{
											if (this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.9.16.1.4"))
											{
												this.content = new EncodedBlob();
											}
											else
											{
												if (this.contentTypeOid.ObjectId.Equals("1.3.6.1.5.5.7.12.3"))
												{
													this.content = new RawOctets();
												}
												else
												{
													if (!this.contentTypeOid.ObjectId.Equals("1.2.840.113549.1.9.16.1.23"))
													{
														throw new PdfException(224, "Unrecognized Content-Type object identifier " + this.contentTypeOid.ObjectId);
													}
													this.content = new SignedDataWithExtras(this.sink);
												}
											}
										}
									}
								}
							}
						}
					}
				}
				if (!this.contentTag.IsComplete)
				{
					// DecodeWith installs the chosen parser inside the [0] wrapper on the first
					// call and resumes it on later calls.
					offset = this.contentTag.DecodeWith(data, offset, this.content);
					if (!this.contentTag.IsComplete)
					{
						return offset;
					}
				}
			}
			// End-of-contents is read only after the [0] content, when present, is complete.
			if (this.contentTag.GetEncoded() && !this.contentTag.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	/// <summary>
	/// A SEQUENCE holding a list of EncryptedContentInfo items.
	/// </summary>
	internal class EncryptedContentSequence : Asn1Element2
	{
		internal App.Core.ObjectList items = new App.Core.ObjectList();
		public EncryptedContentSequence()
		{
			this.ExpectedTag = 48;
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Items are decoded one after another until the end of the buffer.
			while (offset < data.Length)
			{
				EncryptedContentInfo item = new EncryptedContentInfo();
				offset = item.DecodeFrom(data, offset);
				this.items.Add(item);
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			for (int i = 0; i < this.items.Count; i++)
			{
				((EncryptedContentInfo)this.items[i]).Encode(encoder);
			}
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
	}
	/// <summary>
	/// A SEQUENCE of two raw integers, used as the parsed key when SubjectPublicKeyInfo sees OID
	/// 1.2.840.113549.1.1.1 or 1.2.840.113549.1.1.10.
	/// </summary>
	internal class RsaPublicKeyInfo : Asn1Element2
	{
		internal Asn1RawInteger modulus = new Asn1RawInteger();
		internal Asn1RawInteger exponent = new Asn1RawInteger();
		public RsaPublicKeyInfo()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.modulus.Encode(encoder);
			this.exponent.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.modulus.DecodeFrom(data, offset);
			if (!this.modulus.IsComplete)
			{
				return offset;
			}
			offset = this.exponent.DecodeFrom(data, offset);
			if (!this.exponent.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	/// <summary>
	/// Encode-only. It writes a SEQUENCE that holds an inner SEQUENCE of OID 1.2.840.10045.2.1 and
	/// parametersOid, followed by publicKeyBytes written with tag 3, the universal BIT STRING tag
	/// number.
	/// </summary>
	internal class EcPublicKeyInfo : Asn1Element2
	{
		internal string parametersOid;
		internal byte[] publicKeyBytes;
		public EcPublicKeyInfo()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream algorithm = new DerStream();
			algorithm.SetSequenceTag();
			algorithm.WriteOid("1.2.840.10045.2.1");
			algorithm.WriteOid(this.parametersOid);
			DerStream keyInfo = new DerStream();
			keyInfo.SetSequenceTag();
			keyInfo.WriteEncoded(algorithm.FinishEncoding());
			keyInfo.WriteUnsignedIntegerBytes(this.publicKeyBytes, 3);
			output.WriteEncoded(keyInfo.FinishEncoding());
		}
	}
	/// <summary>
	/// Encode-only. The outer layout is the same as EcPublicKeyInfo, but it is built with
	/// BeginSequence and EndSequence, and the inner SEQUENCE holds algorithmOid alone.
	/// </summary>
	internal class NamedKeyEncoding : Asn1Element2
	{
		internal string algorithmOid;
		internal byte[] parameterBytes;
		public NamedKeyEncoding()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			encoder.BeginSequence();
			encoder.BeginSequence();
			encoder.WriteOid(this.algorithmOid);
			encoder.EndSequence();
			encoder.WriteUnsignedIntegerBytes(this.parameterBytes, 3);
			encoder.EndSequence();
			output.WriteEncoded(encoder.FinishEncoding());
		}
	}
	/// <summary>
	/// A SEQUENCE of two Asn1Time2 values, encoded and decoded in order.
	/// </summary>
	internal class AlgorithmPair : Asn1Element2
	{
		internal Asn1Time2 firstAlgorithm = new Asn1Time2();
		internal Asn1Time2 secondAlgorithm = new Asn1Time2();
		public AlgorithmPair()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.firstAlgorithm.Encode(encoder);
			this.secondAlgorithm.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.firstAlgorithm.DecodeFrom(data, offset);
			if (!this.firstAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.secondAlgorithm.DecodeFrom(data, offset);
			if (!this.secondAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	internal class SubjectPublicKeyInfo : Asn1Element2
	{
		public const int UnrecognizedKeyFormatCode = 225;
		/// <summary>
		/// Filled by DecodeContent with an OID-specific parse of the bit string payload.
		/// </summary>
		internal Asn1Element2 keyParser;
		internal SignerAlgorithm algorithmIdentifier = new SignerAlgorithm();
		internal Asn1BitString publicKeyBits = new Asn1BitString();
		public SubjectPublicKeyInfo()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.algorithmIdentifier.Encode(encoder);
			this.publicKeyBits.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.algorithmIdentifier.DecodeFrom(data, offset);
			if (!this.algorithmIdentifier.IsComplete)
			{
				return offset;
			}
			offset = this.publicKeyBits.DecodeFrom(data, offset);
			if (!this.publicKeyBits.IsComplete)
			{
				return offset;
			}
			byte[] keyBits = this.publicKeyBits.Content;
			// The first content byte of the bit string must be 0; any other value throws
			// PdfException 225. That byte is then dropped, so content 00 30 0D ... yields key
			// bytes 30 0D ....
			if (keyBits[0] != 0)
			{
				throw new PdfException(225, "Unrecognized public key format.");
			}
			byte[] keyBytes = new byte[keyBits.Length - 1];
			Array.Copy(keyBits, 1, keyBytes, 0, keyBytes.Length);
			if (!this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.1") && !this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.10"))
			{
				if (this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.2.840.10040.4.1"))
				{
					this.keyParser = new Asn1RawInteger();
					this.keyParser.DecodeFrom(keyBytes, 0);
				}
				else
				{
					if (this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.2.840.10045.2.1"))
					{
						this.keyParser = new Asn1BitString(keyBytes);
					}
					else
					{
						if (this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.3.101.112") || this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.3.101.113"))
						{
							this.keyParser = new Asn1BitString(keyBytes);
						}
						else
						{
							if (!this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.3.101.110") && !this.algorithmIdentifier.algorithmId.ObjectId.Equals("1.3.101.111"))
							{
								throw new PdfException(225, "Unrecognized public key format (algorithm: " + this.algorithmIdentifier.algorithmId.ObjectId + ").");
							}
							this.keyParser = new Asn1BitString(keyBytes);
						}
					}
				}
			}
			else
			{
				this.keyParser = new RsaPublicKeyInfo();
				this.keyParser.DecodeFrom(keyBytes, 0);
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	/// <summary>
	/// A SEQUENCE with an optional leading [0] element holding a VersionInteger, then seven
	/// required fields, then optional [1], [2] and [3] elements, each detected by its tag byte.
	/// </summary>
	internal class CertificateCollection : Asn1Element2
	{
		private bool crlsProbed;
		private bool ocspProbed;
		private bool extrasProbed;
		/// <summary>
		/// Records that the [0] element was entered, so a resumed call keeps decoding it even
		/// though the byte at the new offset is no longer 0xA0.
		/// </summary>
		private bool certificateSetStarted;
		internal ExplicitTagWrapper certificateSet = new ExplicitTagWrapper(160);
		internal DigestAlgorithmSet digestAlgorithms = new DigestAlgorithmSet();
		internal SignerAlgorithm signatureAlgorithm = new SignerAlgorithm();
		internal AttributeSet signedAttrs = new AttributeSet();
		internal AlgorithmPair validity = new AlgorithmPair();
		internal AttributeSet unsignedAttrs = new AttributeSet();
		internal SubjectPublicKeyInfo publicKeyInfo = new SubjectPublicKeyInfo();
		internal Asn1Any optionalCrls = new Asn1Any();
		internal Asn1Any optionalOcsp = new Asn1Any();
		internal Asn1Any optionalExtras = new Asn1Any();
		public CertificateCollection()
		{
			this.ExpectedTag = 48;
			this.optionalCrls.SetTag(161);
			this.optionalOcsp.SetTag(162);
			this.optionalExtras.SetTag(163);
			this.optionalCrls.SetEncoded(false);
			this.optionalOcsp.SetEncoded(false);
			this.optionalExtras.SetEncoded(false);
			// The [0] wrapper carries a VersionInteger, so a decoded [0] element is read as an
			// integer.
			this.certificateSet.content = new VersionInteger();
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			if (this.certificateSet.IsEncoded)
			{
				this.certificateSet.Encode(encoder);
			}
			this.digestAlgorithms.Encode(encoder);
			this.signatureAlgorithm.Encode(encoder);
			this.signedAttrs.Encode(encoder);
			this.validity.Encode(encoder);
			this.unsignedAttrs.Encode(encoder);
			this.publicKeyInfo.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			if (this.optionalCrls.GetEncoded())
			{
				this.optionalCrls.SetTag(161);
				this.optionalCrls.Encode(encoder);
			}
			if (this.optionalOcsp.GetEncoded())
			{
				this.optionalOcsp.SetTag(162);
				this.optionalOcsp.Encode(encoder);
			}
			if (this.optionalExtras.GetEncoded())
			{
				this.optionalExtras.SetTag(163);
				this.optionalExtras.Encode(encoder);
			}
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			if (offset >= data.Length)
			{
				return offset;
			}
			// A leading 160 (0xA0) byte starts the optional [0] element; otherwise the element is
			// marked absent and decoding begins with digestAlgorithms.
			if (this.certificateSetStarted || this.ReadByteAt(data, offset) == 160)
			{
				this.certificateSetStarted = true;
				offset = this.certificateSet.DecodeFrom(data, offset);
				if (!this.certificateSet.IsComplete)
				{
					return offset;
				}
			}
			else
			{
				if (!this.certificateSet.IsComplete)
				{
					this.certificateSet.SetEncoded(false);
				}
			}
			offset = this.digestAlgorithms.DecodeFrom(data, offset);
			if (!this.digestAlgorithms.IsComplete)
			{
				return offset;
			}
			offset = this.signatureAlgorithm.DecodeFrom(data, offset);
			if (!this.signatureAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.signedAttrs.DecodeFrom(data, offset);
			if (!this.signedAttrs.IsComplete)
			{
				return offset;
			}
			offset = this.validity.DecodeFrom(data, offset);
			if (!this.validity.IsComplete)
			{
				return offset;
			}
			offset = this.unsignedAttrs.DecodeFrom(data, offset);
			if (!this.unsignedAttrs.IsComplete)
			{
				return offset;
			}
			offset = this.publicKeyInfo.DecodeFrom(data, offset);
			if (!this.publicKeyInfo.IsComplete)
			{
				return offset;
			}
			if (!this.crlsProbed)
			{
				// Each optional probe needs one byte. With none left the method returns, so the
				// probe happens on a later call.
				if (offset >= data.Length)
				{
					return offset;
				}
				this.ProbeCrls(data, offset);
			}
			if (this.optionalCrls.GetEncoded())
			{
				offset = this.optionalCrls.DecodeFrom(data, offset);
			}
			if (!this.ocspProbed)
			{
				if (offset >= data.Length)
				{
					return offset;
				}
				this.ProbeOcsp(data, offset);
			}
			if (this.optionalOcsp.GetEncoded())
			{
				offset = this.optionalOcsp.DecodeFrom(data, offset);
			}
			if (!this.extrasProbed)
			{
				if (offset >= data.Length)
				{
					return offset;
				}
				this.ProbeExtras(data, offset);
			}
			if (this.optionalExtras.GetEncoded())
			{
				offset = this.optionalExtras.DecodeFrom(data, offset);
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
		/// <summary>
		/// Only switches the field on. When the byte is anything but 161 the field stays off, as
		/// set in the constructor; ProbeOcsp and ProbeExtras work the same with 162 and 163.
		/// </summary>
		private void ProbeCrls(byte[] data, int offset)
		{
			if (this.ReadByteAt(data, offset) == 161)
			{
				this.optionalCrls.SetEncoded(true);
			}
			this.crlsProbed = true;
		}
		private void ProbeOcsp(byte[] data, int offset)
		{
			if (this.ReadByteAt(data, offset) == 162)
			{
				this.optionalOcsp.SetEncoded(true);
			}
			this.ocspProbed = true;
		}
		private void ProbeExtras(byte[] data, int offset)
		{
			if (this.ReadByteAt(data, offset) == 163)
			{
				this.optionalExtras.SetEncoded(true);
			}
			this.extrasProbed = true;
		}
	}
	internal class EncryptedContentInfo : Asn1Element2
	{
		/// <summary>
		/// When set, Encode writes these bytes verbatim instead of re-encoding the three fields.
		/// </summary>
		internal byte[] rawEncoding;
		internal CertificateCollection signedBundle = new CertificateCollection();
		internal SignerAlgorithm signerAlgorithm = new SignerAlgorithm();
		internal Asn1BitString publicKey = new Asn1BitString();
		public EncryptedContentInfo()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			if (this.rawEncoding != null)
			{
				output.WriteRawBytes(this.rawEncoding);
				return;
			}
			DerStream encoder = new DerStream();
			this.signedBundle.Encode(encoder);
			this.signerAlgorithm.Encode(encoder);
			this.publicKey.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.signedBundle.DecodeFrom(data, offset);
			if (!this.signedBundle.IsComplete)
			{
				return offset;
			}
			offset = this.signerAlgorithm.DecodeFrom(data, offset);
			if (!this.signerAlgorithm.IsComplete)
			{
				return offset;
			}
			offset = this.publicKey.DecodeFrom(data, offset);
			if (!this.publicKey.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
	internal class ExtendedSignerAlgorithm : SignerAlgorithm
	{
		public ExtendedSignerAlgorithm()
		{
		}
	}
	/// <summary>
	/// An algorithm identifier preset to OID 1.2.840.113549.1.1.8. Its parameters are a
	/// DigestAlgorithmEntry preset to OID 1.3.14.3.2.26 with its own parameters not encoded.
	/// </summary>
	internal class MgfSignerAlgorithm : SignerAlgorithm
	{
		internal DigestAlgorithmEntry mgfAlgorithm = new DigestAlgorithmEntry();
		public MgfSignerAlgorithm()
		{
			this.algorithmId.ObjectId = "1.2.840.113549.1.1.8";
			// mgfAlgorithm and parameters are the same object, so setting mgfAlgorithm's OID
			// later, as the three-argument PssParameters constructor does, changes this
			// identifier's parameters.
			this.parameters = this.mgfAlgorithm;
			this.mgfAlgorithm.parameters.SetEncoded(false);
			this.mgfAlgorithm.algorithmId.ObjectId = "1.3.14.3.2.26";
		}
	}
	/// <summary>
	/// A SEQUENCE of four optional explicitly tagged fields: a hash algorithm, a mask-generation
	/// algorithm, a salt length and a trailer value.
	/// </summary>
	internal class PssParameters : Asn1Element2
	{
		internal DigestAlgorithmEntry hashAlgorithm = new DigestAlgorithmEntry();
		internal MgfSignerAlgorithm maskGenAlgorithm = new MgfSignerAlgorithm();
		internal Asn1Integer saltLength = new Asn1Integer();
		internal Asn1Integer trailerField = new Asn1Integer();
		public PssParameters()
		{
			this.hashAlgorithm.algorithmId.ObjectId = "1.3.14.3.2.26";
			this.hashAlgorithm.parameters.SetEncoded(false);
			// Defaults are hash OID 1.3.14.3.2.26 with no parameters, salt length 20 and trailer
			// 1. Encode omits the hash and mask-generation entries while they keep that OID.
			this.saltLength.Value = 20;
			this.trailerField.Value = 1;
			this.ExpectedTag = 48;
		}
		public PssParameters(string hashOid, string mgfHashOid, int saltSize)
		{
			this.hashAlgorithm.algorithmId.ObjectId = "1.3.14.3.2.26";
			this.hashAlgorithm.parameters.SetEncoded(false);
			this.saltLength.Value = 20;
			this.trailerField.Value = 1;
			this.ExpectedTag = 48;
			this.hashAlgorithm.algorithmId.ObjectId = hashOid;
			this.maskGenAlgorithm.mgfAlgorithm.algorithmId.ObjectId = mgfHashOid;
			// A negative saltSize is replaced by the hash size CryptoEngine reports for the
			// normalized name of hashOid.
			if (saltSize < 0)
			{
				saltSize = CryptoEngine.GetHashSizeByName(AlgorithmNameNormalizer.Normalize(hashOid));
			}
			this.saltLength.Value = saltSize;
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			// Each field is optional and is recognised by its tag byte, 160 to 163 (0xA0 to 0xA3).
			// The wrapper is decoded generically and its Content is passed to the typed field's
			// DecodeComplete. Absent fields keep the constructor defaults.
			if (this.ReadByteAt(data, offset) == 160)
			{
				Asn1Element2 taggedHash = new Asn1Element2();
				taggedHash.SetTag(160);
				offset = taggedHash.DecodeFrom(data, offset);
				this.hashAlgorithm.DecodeComplete(taggedHash.Content);
			}
			if (this.ReadByteAt(data, offset) == 161)
			{
				Asn1Element2 taggedMgf = new Asn1Element2();
				taggedMgf.SetTag(161);
				offset = taggedMgf.DecodeFrom(data, offset);
				this.maskGenAlgorithm.DecodeComplete(taggedMgf.Content);
			}
			if (this.ReadByteAt(data, offset) == 162)
			{
				Asn1Element2 taggedSalt = new Asn1Element2();
				taggedSalt.SetTag(162);
				offset = taggedSalt.DecodeFrom(data, offset);
				this.saltLength.DecodeComplete(taggedSalt.Content);
			}
			if (this.ReadByteAt(data, offset) == 163)
			{
				Asn1Element2 taggedTrailer = new Asn1Element2();
				taggedTrailer.SetTag(163);
				offset = taggedTrailer.DecodeFrom(data, offset);
				this.trailerField.DecodeComplete(taggedTrailer.Content);
			}
			// Completeness is set after a single pass; this decoder does not resume across calls.
			this.IsComplete = true;
			return offset;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			// The hash and mask-generation entries are written only when their OID differs from
			// 1.3.14.3.2.26. Salt length and trailer are always written, each under its own
			// explicit tag.
			if (this.hashAlgorithm != null && !this.hashAlgorithm.algorithmId.ObjectId.Equals("1.3.14.3.2.26"))
			{
				DerStream hashStream = new DerStream();
				this.hashAlgorithm.Encode(hashStream);
				hashStream.SetExplicitTag(160);
				encoder.WriteEncoded(hashStream.FinishEncoding());
			}
			if (this.maskGenAlgorithm != null && this.maskGenAlgorithm.mgfAlgorithm != null && !this.maskGenAlgorithm.mgfAlgorithm.algorithmId.ObjectId.Equals("1.3.14.3.2.26"))
			{
				DerStream mgfStream = new DerStream();
				this.maskGenAlgorithm.Encode(mgfStream);
				mgfStream.SetExplicitTag(161);
				encoder.WriteEncoded(mgfStream.FinishEncoding());
			}
			DerStream saltStream = new DerStream();
			this.saltLength.Encode(saltStream);
			saltStream.SetExplicitTag(162);
			encoder.WriteEncoded(saltStream.FinishEncoding());
			DerStream trailerStream = new DerStream();
			this.trailerField.Encode(trailerStream);
			trailerStream.SetExplicitTag(163);
			encoder.WriteEncoded(trailerStream.FinishEncoding());
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
	}
	/// <summary>
	/// A SEQUENCE of a version, one EncryptedContentInfo and an Asn1Any. All three are required
	/// when decoding and are always written when encoding.
	/// </summary>
	internal class EncryptedDataContent : Asn1Element2
	{
		internal VersionInteger version = new VersionInteger();
		internal EncryptedContentInfo encryptedContent = new EncryptedContentInfo();
		internal Asn1Any optionalAttrs = new Asn1Any();
		public EncryptedDataContent()
		{
			this.ExpectedTag = 48;
		}
		public override void Encode(DerStream output)
		{
			DerStream encoder = new DerStream();
			this.version.Encode(encoder);
			this.encryptedContent.Encode(encoder);
			this.optionalAttrs.Encode(encoder);
			encoder.SetExplicitTag(this.ExpectedTag);
			output.WriteEncoded(encoder.FinishEncoding());
		}
		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = this.version.DecodeFrom(data, offset);
			if (!this.version.IsComplete)
			{
				return offset;
			}
			offset = this.encryptedContent.DecodeFrom(data, offset);
			if (!this.encryptedContent.IsComplete)
			{
				return offset;
			}
			offset = this.optionalAttrs.DecodeFrom(data, offset);
			if (!this.optionalAttrs.IsComplete)
			{
				return offset;
			}
			offset = this.DecodeEndOfContents(data, offset);
			return offset;
		}
	}
}
