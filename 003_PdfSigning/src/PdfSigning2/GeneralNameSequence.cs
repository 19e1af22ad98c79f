/*
 * A SEQUENCE (tag 48) of GeneralName children. EncodeTo writes each child in order, and throws
 * before writing anything if a child is not a GeneralName.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class GeneralNameSequence : Asn1ConstructedElement
	{
		public GeneralNameSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is GeneralName))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in Extensions.");
				}
				((GeneralName)children[i]).EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// New children are created as GeneralName, which sets its own tag from the data it
		/// decodes.
		/// </summary>
		protected internal override Asn1Element CreateChildElement()
		{
			return new GeneralName();
		}
	}
}
