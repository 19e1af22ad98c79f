/*
 * Reads and writes the RSA private key SEQUENCE in the PKCS #1 layout: version, modulus, public
 * and private exponents, the two primes, the two CRT exponents and the coefficient, then an
 * optional otherPrimeInfos SEQUENCE. Decoding stops at the first incomplete field. Once the nine
 * integers are in, the next byte is peeked once to decide whether otherPrimeInfos follows, and
 * encoding writes it only when that decision marked it present.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class RsaPrivateKey : Asn1Element
	{
		/// <summary>
		/// Set after the presence peek, so later calls reuse the decision.
		/// </summary>
		private bool otherPrimeInfosChecked = false;
		internal VersionNumber version = new VersionNumber();
		internal Asn1BigIntegerElement modulus = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement publicExponent = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement privateExponent = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement prime1 = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement prime2 = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement exponent1 = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement exponent2 = new Asn1BigIntegerElement();
		internal Asn1BigIntegerElement coefficient = new Asn1BigIntegerElement();
		/// <summary>
		/// Its IsConstructed flag records whether the optional sequence is present.
		/// </summary>
		internal OtherPrimeInfoSequence otherPrimeInfos = new OtherPrimeInfoSequence();

		public RsaPrivateKey()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			version.EncodeTo(encoder);
			modulus.EncodeTo(encoder);
			publicExponent.EncodeTo(encoder);
			privateExponent.EncodeTo(encoder);
			prime1.EncodeTo(encoder);
			prime2.EncodeTo(encoder);
			exponent1.EncodeTo(encoder);
			exponent2.EncodeTo(encoder);
			coefficient.EncodeTo(encoder);
			if (otherPrimeInfos.IsConstructed())
			{
				// 48 is 0x30, the plain SEQUENCE tag the decode check looks for.
				otherPrimeInfos.SetTag(48);
				otherPrimeInfos.EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		protected internal override int DecodeContent(byte[] data, int offset)
		{
			offset = version.Decode(data, offset);
			if (!version.complete)
			{
				return offset;
			}
			offset = modulus.Decode(data, offset);
			if (!modulus.complete)
			{
				return offset;
			}
			offset = publicExponent.Decode(data, offset);
			if (!publicExponent.complete)
			{
				return offset;
			}
			offset = privateExponent.Decode(data, offset);
			if (!privateExponent.complete)
			{
				return offset;
			}
			offset = prime1.Decode(data, offset);
			if (!prime1.complete)
			{
				return offset;
			}
			offset = prime2.Decode(data, offset);
			if (!prime2.complete)
			{
				return offset;
			}
			offset = exponent1.Decode(data, offset);
			if (!exponent1.complete)
			{
				return offset;
			}
			offset = exponent2.Decode(data, offset);
			if (!exponent2.complete)
			{
				return offset;
			}
			offset = coefficient.Decode(data, offset);
			if (!coefficient.complete)
			{
				return offset;
			}
			if (!otherPrimeInfosChecked)
			{
				// With data exhausted after the coefficient there is nothing to peek, so
				// ReadEndOfContents is called directly and the flag stays unset.
				if (offset >= data.Length)
				{
					return ReadEndOfContents(data, offset);
				}
				CheckOtherPrimeInfos(data, offset);
			}
			if (otherPrimeInfos.IsConstructed())
			{
				offset = otherPrimeInfos.Decode(data, offset);
			}
			offset = ReadEndOfContents(data, offset);
			return offset;
		}

		private void CheckOtherPrimeInfos(byte[] data, int offset)
		{
			// Only a 48 byte marks the sequence present; any other byte leaves the flag as it was.
			if (ReadByte(data, offset) == 48)
			{
				otherPrimeInfos.SetConstructed(true);
			}
			otherPrimeInfosChecked = true;
		}
	}
}
