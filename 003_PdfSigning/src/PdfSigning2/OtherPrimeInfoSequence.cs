/*
 * A SEQUENCE (tag 48) of OtherPrimeInfo entries, used as the optional tail of RsaPrivateKey.
 * EncodeTo throws before writing anything if a child has another type.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class OtherPrimeInfoSequence : Asn1ConstructedElement
	{
		public OtherPrimeInfoSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is OtherPrimeInfo))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in OtherPrimeInfos.");
				}
				((OtherPrimeInfo)children[i]).EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// New children are created as OtherPrimeInfo.
		/// </summary>
		protected internal override Asn1Element CreateChildElement()
		{
			return new OtherPrimeInfo();
		}
	}
}
