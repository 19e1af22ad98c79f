/*
 * A SEQUENCE (tag 48) of Attribute2 children. EncodeTo writes each child in order and then tags
 * the result; if any child has another type it throws before anything reaches writer.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class AttributeSetSequence : Asn1ConstructedElement
	{
		public AttributeSetSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is Attribute2))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in PrivateKeyAttributes.");
				}
				((Attribute2)children[i]).EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// New children are created as Attribute2, the only type EncodeTo accepts.
		/// </summary>
		protected internal override Asn1Element CreateChildElement()
		{
			return new Attribute2();
		}
	}
}
