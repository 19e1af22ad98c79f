/*
 * Reads and writes DER structures for RSA private keys, small sequences of integers,
 * elliptic-curve and algorithm-tagged private key containers, and a three-part container ending in
 * a bit string. Each Encode writes its fields in declaration order into a fresh DerStream, wraps
 * them with its tag (48, the SEQUENCE tag) and appends the finished bytes to the caller's stream.
 * Each DecodeContent reads the same fields in the same order and passes a byte offset through
 * every DecodeFrom. It returns early as soon as a field reports it is incomplete. PublicKeyInfo2
 * and AlgorithmKeyInfo have only Encode.
 */
using System;

namespace PdfSigning {
	#region PrivateKeyInfo

	internal class RsaPrivateKey : Asn1Element2 {
		/// <summary>
		/// Set once the byte after Coefficient has been probed, so the optional OtherPrimes list is
		/// probed at most once per instance.
		/// </summary>
		private bool otherPrimesChecked = false;

		internal VersionInteger Version = new VersionInteger();
		internal Asn1RawInteger  Modulus = new Asn1RawInteger();
		internal Asn1RawInteger  PublicExponent = new Asn1RawInteger();
		internal Asn1RawInteger  PrivateExponent = new Asn1RawInteger();
		internal Asn1RawInteger  Prime1 = new Asn1RawInteger();
		internal Asn1RawInteger  Prime2 = new Asn1RawInteger();
		internal Asn1RawInteger  Exponent1 = new Asn1RawInteger();
		internal Asn1RawInteger  Exponent2 = new Asn1RawInteger();
		internal Asn1RawInteger  Coefficient = new Asn1RawInteger();
		/// <summary>
		/// Optional trailing list, encoded or decoded only while its GetEncoded flag is true;
		/// DetectOtherPrimes sets that flag during decoding.
		/// </summary>
		internal OtherPrimeInfoList OtherPrimes = new OtherPrimeInfoList();

		public RsaPrivateKey() {
			ExpectedTag = 48;
		}

		/// <summary>
		/// The field order here must match DecodeContent, which reads the nine integers by position
		/// before it looks for the optional list.
		/// </summary>
		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			Version.Encode(b);
			Modulus.Encode(b);
			PublicExponent.Encode(b);
			PrivateExponent.Encode(b);
			Prime1.Encode(b);
			Prime2.Encode(b);
			Exponent1.Encode(b);
			Exponent2.Encode(b);
			Coefficient.Encode(b);
			if (OtherPrimes.GetEncoded()) {
				// 48 is 0x30, the plain SEQUENCE tag the decoder probes for.
				OtherPrimes.SetTag(48);
				OtherPrimes.Encode(b);
			}
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		/// <summary>
		/// Returns the offset just past the last byte consumed; for example, if Prime1 reports
		/// incomplete, the offset after Prime1 is returned and Prime2 onward are left undecoded.
		/// </summary>
		protected internal override int DecodeContent(byte[] a, int b) {
			b = Version.DecodeFrom(a, b);
			if (!Version.IsComplete) return b;

			b = Modulus.DecodeFrom(a, b);
			if (!Modulus.IsComplete) return b;

			b = PublicExponent.DecodeFrom(a, b);
			if (!PublicExponent.IsComplete) return b;

			b = PrivateExponent.DecodeFrom(a, b);
			if (!PrivateExponent.IsComplete) return b;

			b = Prime1.DecodeFrom(a, b);
			if (!Prime1.IsComplete) return b;

			b = Prime2.DecodeFrom(a, b);
			if (!Prime2.IsComplete) return b;

			b = Exponent1.DecodeFrom(a, b);
			if (!Exponent1.IsComplete) return b;

			b = Exponent2.DecodeFrom(a, b);
			if (!Exponent2.IsComplete) return b;

			b = Coefficient.DecodeFrom(a, b);
			if (!Coefficient.IsComplete) return b;

			if (!otherPrimesChecked) {
				// When the nine integers end exactly at the buffer end there is no byte to probe,
				// so the list counts as absent and otherPrimesChecked stays false.
				if (b >= a.Length) return DecodeEndOfContents(a, b);
				DetectOtherPrimes(a, b);
			}
			if (OtherPrimes.GetEncoded()) {
				b = OtherPrimes.DecodeFrom(a, b);
			}
			b = DecodeEndOfContents(a, b);
			return b;
		}

		/// <summary>
		/// Peeks at the byte at offset b without advancing; 0x30 there marks OtherPrimes as
		/// present, and any other byte leaves it absent.
		/// </summary>
		private void DetectOtherPrimes(byte[] a, int b) {
			if (ReadByteAt(a, b) == 48) {
				OtherPrimes.SetEncoded(true);
			}
			otherPrimesChecked = true;
		}
	}

	internal class OtherPrimeInfoList : Asn1Constructed {

		public OtherPrimeInfoList() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			for (int i = 0; i < Children.Count; i++) {
				// A child of any other type stops encoding with code 222 before anything is
				// written to the caller's stream a, because the children are collected in b first.
				if (!(Children[i] is OtherPrimeInfo)) {
					throw new PdfException(222, "Type validation error in OtherPrimeInfos.");
				}
				((OtherPrimeInfo) Children[i]).
					Encode(b);
			}
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override Asn1Element2 CreateChild() {
			return new OtherPrimeInfo();
		}
	}

	internal class OtherPrimeInfo : Asn1Element2 {
		internal Asn1Integer  PrimeFactor = new Asn1Integer();
		internal Asn1Integer  Exponent = new Asn1Integer();
		internal Asn1Integer  CrtCoefficient = new Asn1Integer();

		public OtherPrimeInfo() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			PrimeFactor.Encode(b);
			Exponent.Encode(b);
			CrtCoefficient.Encode(b);
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b) {
			b = PrimeFactor.DecodeFrom(a, b);
			if (!PrimeFactor.IsComplete) return b;

			b = Exponent.DecodeFrom(a, b);
			if (!Exponent.IsComplete) return b;

			b = CrtCoefficient.DecodeFrom(a, b);
			if (!CrtCoefficient.IsComplete) return b;

			b = DecodeEndOfContents(a, b);
			return b;
		}
	}

	#endregion

	#region RSAPrivateKeyInfo
	/// <summary>
	/// Adds nothing to Asn1RawInteger; the constructor only chains to the base.
	/// </summary>
	internal class IntegerValue : Asn1RawInteger {
		public IntegerValue() : base() {}
	}
	#endregion

	#region RSAPublicKeyInfo

	/// <summary>
	/// Two integers in one SEQUENCE, written and read in the order First then Second.
	/// </summary>
	internal class IntegerPair : Asn1Element2 {
		internal Asn1RawInteger  First = new Asn1RawInteger();
		internal Asn1RawInteger  Second = new Asn1RawInteger();

		public IntegerPair() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			First.Encode(b);
			Second.Encode(b);
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b) {
			b = First.DecodeFrom(a, b);
			if (!First.IsComplete) return b;

			b = Second.DecodeFrom(a, b);
			if (!Second.IsComplete) return b;

			b = DecodeEndOfContents(a, b);
			return b;
		}
	}

	#endregion

	#region PublicKey

	/// <summary>
	/// Three integers in one SEQUENCE, read and written in field order.
	/// </summary>
	internal class IntegerTriple : Asn1Element2 {
		internal Asn1RawInteger  First = new Asn1RawInteger();
		internal Asn1RawInteger  Second = new Asn1RawInteger();
		internal Asn1RawInteger  Third = new Asn1RawInteger();

		public IntegerTriple() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			First.Encode(b);
			Second.Encode(b);
			Third.Encode(b);
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b) {
			b = First.DecodeFrom(a, b);
			if (!First.IsComplete) return b;

			b = Second.DecodeFrom(a, b);
			if (!Second.IsComplete) return b;

			b = Third.DecodeFrom(a, b);
			if (!Third.IsComplete) return b;

			b = DecodeEndOfContents(a, b);
			return b;
		}
	}
	#endregion

	#region PKCS8 Private key info

	/// <summary>
	/// Writes a version-0 SEQUENCE with three parts: an algorithm SEQUENCE holding the
	/// elliptic-curve public key OID and the curve OID taken from Key, then an OCTET STRING around
	/// an inner SEQUENCE. The inner SEQUENCE holds version 1, the private key bytes and, if
	/// present, the public key. Key must be set before Encode is called.
	/// </summary>
	internal class PublicKeyInfo2 : Asn1Element2 {
		internal EccCurveParams Key;

		public PublicKeyInfo2() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			b.SetSequenceTag();
			b.WriteOid("1.2.840.10045.2.1");
			b.WriteOid(Key.GetOid());
			DerStream i = new DerStream();
			i.SetSequenceTag();
			i.WriteInteger(1);
			i.WriteTaggedBytes(Key.PrivateKeyBytes, 4);
			DerStream h;
			if (Key.HasPublicKey()) {
				// The public key bytes go inside explicit tag 161 (0xA1, context-specific [1]) and
				// are written with tag 3, the BIT STRING tag.
				byte[] g = Key.GetPublicKeyBytes(false);
				DerStream l = new DerStream();
				l.BeginExplicit(161);
				l.WriteUnsignedIntegerBytes(g, 3);
				l.EndExplicit();
				i.WriteSubEncoding(l);
			}
			// h is built in output order: version 0, the finished algorithm sequence b, then the
			// bytes of i wrapped with tag 4, the OCTET STRING tag.
			h = new DerStream();
			h.SetSequenceTag();
			h.WriteInteger(0);
			h.WriteEncoded(b.FinishEncoding());
			h.WriteTaggedBytes(i.GetEncodedBytes(), 4);
			a.WriteEncoded(h.FinishEncoding());
		}
	}

	#endregion

	#region Key info

	/// <summary>
	/// Same layout as IntegerPair: two integers in a SEQUENCE, Left before Right.
	/// </summary>
	internal class IntegerPairSequence : Asn1Element2 {
		internal Asn1RawInteger  Left = new Asn1RawInteger();
		internal Asn1RawInteger  Right = new Asn1RawInteger();

		public IntegerPairSequence() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			Left.Encode(b);
			Right.Encode(b);
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b) {
			b = Left.DecodeFrom(a, b);
			if (!Left.IsComplete) return b;

			b = Right.DecodeFrom(a, b);
			if (!Right.IsComplete) return b;

			b = DecodeEndOfContents(a, b);
			return b;
		}
	}

	internal class AlgorithmKeyInfo : Asn1Element2 {
		internal string  Algorithm;
		internal byte[]  KeyData;
		internal byte[]   Attributes;
		public AlgorithmKeyInfo() {
			ExpectedTag = 48;
		}

		/// <summary>
		/// The version is 1 when Attributes is non-empty and 0 otherwise; a null or zero-length
		/// Attributes gives version 0 and no attributes field. Attributes are written with tag 129
		/// (0x81, context-specific primitive [1]).
		/// </summary>
		public override void Encode(DerStream a) {
			bool d = Attributes != null && Attributes.Length != 0;
			int b = d ? 1 : 0;
			DerStream c = new DerStream();
			c.BeginSequence();
			c.WriteInteger(b);
			c.BeginSequence();
			c.WriteOid(Algorithm);
			c.EndSequence();
			c.BeginExplicit(4);
			c.WriteTaggedBytes(KeyData, 4);
			c.EndExplicit();
			if (d ) {
				c.WriteTaggedBytes(Attributes, 129);
			}
			c.EndSequence();
			a.WriteEncoded(c.FinishEncoding());
		}
	}

	#endregion

	#region Certification request
	/// <summary>
	/// Three parts decoded in order (Header, Body, then a BIT STRING Trailer), and the whole decode
	/// stops at the first incomplete part.
	/// </summary>
	internal class KeyContainer : Asn1Element2 {
		internal ExtensionSet3  Header=new ExtensionSet3();
		internal SignerAlgorithm  Body=new SignerAlgorithm();
		internal Asn1BitString Trailer=new Asn1BitString();

		public KeyContainer() {
			ExpectedTag = 48;
		}

		public override void Encode(DerStream a) {
			DerStream b = new DerStream();
			Header.Encode(b);
			Body.Encode(b);
			Trailer.Encode(b);
			b.SetExplicitTag(ExpectedTag);
			a.WriteEncoded(b.FinishEncoding());
		}

		protected internal override int DecodeContent(byte[] a, int b) {
			b = Header.DecodeFrom(a, b);
			if (!Header.IsComplete) return b;

			b = Body.DecodeFrom(a, b);
			if (!Body.IsComplete) return b;

			b = Trailer.DecodeFrom(a, b);
			if (!Trailer.IsComplete) return b;

			b = DecodeEndOfContents(a, b);
			return b;
		}
	}

	internal class ExtensionSet3 : Asn1Element2 {
		internal VersionInteger Version = new VersionInteger();
		internal EncodedNameWrapper Identifier = new EncodedNameWrapper();
		internal SubjectPublicKeyInfo Value = new SubjectPublicKeyInfo();
		internal RawAttributeSet Critical = new RawAttributeSet();
		public ExtensionSet3() {
			ExpectedTag = 48;
			// 160 is 0xA0, the context-specific constructed [0] tag, so the attribute set is read
			// and written under that tag.
			Critical.ExpectedTag=160;
		}

		public override void Encode(DerStream a) {
			DerStream b=new DerStream();
		Version.Encode(b);
		Identifier.Encode(b);
		Value.Encode(b);
		Critical.Encode(b);
		b.SetExplicitTag(ExpectedTag);
		a.WriteEncoded(b.FinishEncoding());
	}

		protected internal override int DecodeContent(byte[] a, int b) {
			b=Version.DecodeFrom(a,b);
			if(!Version.IsComplete)return b;

			b=Identifier.DecodeFrom(a,b);
			if(!Identifier.IsComplete)return b;

			b=Value.DecodeFrom(a,b);
			if(!Value.IsComplete)return b;

			b=Critical.Decode(a,b);
			if(!Critical.IsComplete)return b;

			b=DecodeEndOfContents(a,b);
			return b;
		}   
    }

	#endregion
}
