/*
 * Encode-only: serialises the private key held in curve, laid out like a PKCS #8 private-key info
 * whose octet string wraps an EC private key SEQUENCE (version 1) with an optional public key.
 */
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class EcPublicKeyEncoder : Asn1Element
	{
		internal CurveNames curve;

		public EcPublicKeyEncoder()
		{
			expectedTag = 48;
		}
		public override void EncodeTo(BerCodec writer)
		{
			BerCodec algorithmEncoder = new BerCodec();
			algorithmEncoder.SetSequenceTag();
			// The first OID is the standard EC public-key algorithm identifier; the second names
			// the curve.
			algorithmEncoder.WriteOid("1.2.840.10045.2.1");
			algorithmEncoder.WriteOid(curve.GetCurveOid());
			BerCodec keyEncoder = new BerCodec();
			keyEncoder.SetSequenceTag();
			keyEncoder.WriteIntegerValue(1);
			keyEncoder.WriteBytesWithTag(curve.privateKeyBytes, 4);
			// The [1] public key, a BIT STRING (tag 3) inside tag 161, is written only when curve
			// has one.
			if (curve.HasPublicKey())
			{
				byte[] publicKey = curve.GetPublicKey(false);
				BerCodec publicKeyEncoder = new BerCodec();
				publicKeyEncoder.BeginTaggedContent(161);
				publicKeyEncoder.WriteUnsignedBytes(publicKey, 3);
				publicKeyEncoder.EndExplicitSequence();
				keyEncoder.WriteEncodedChild(publicKeyEncoder);
			}
			BerCodec infoEncoder = new BerCodec();
			infoEncoder.SetSequenceTag();
			infoEncoder.WriteIntegerValue(0);
			infoEncoder.WriteEncoded(algorithmEncoder.EncodeToResult());
			infoEncoder.WriteBytesWithTag(keyEncoder.EncodeToBytes(), 4);
			writer.WriteEncoded(infoEncoder.EncodeToResult());
		}
	}
}
