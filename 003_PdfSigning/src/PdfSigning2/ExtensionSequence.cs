/*
 * A SEQUENCE (tag 48) of Extension2 children. EncodeTo writes each child in order, and throws a
 * type-mismatch EngineException before anything reaches writer if a child has another type.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ExtensionSequence : Asn1ConstructedElement
	{
		public ExtensionSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is Extension2))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in Extensions.");
				}
				((Extension2)children[i]).EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// New children are created as Extension2.
		/// </summary>
		protected internal override Asn1Element CreateChildElement()
		{
			return new Extension2();
		}
	}
}
