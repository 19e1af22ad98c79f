/*
 * A SEQUENCE (tag 48) of object identifiers. EncodeTo writes each child OID in order, and throws
 * before writing anything if a child is not an Asn1ObjectIdentifierElement.
 */
using System;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
	internal class ExtKeyUsageSequence : Asn1ConstructedElement
	{
		public ExtKeyUsageSequence()
		{
			expectedTag = 48;
		}

		public override void EncodeTo(BerCodec writer)
		{
			BerCodec encoder = new BerCodec();
			for (int i = 0; i < children.Count; i++)
			{
				if (!(children[i] is Asn1ObjectIdentifierElement))
				{
					throw new EngineException(TypeMismatchErrorCode, "Type validation error in ExtKeyUsage.");
				}
				((Asn1ObjectIdentifierElement)children[i]).EncodeTo(encoder);
			}
			encoder.SetExplicitTag(expectedTag);
			writer.WriteEncoded(encoder.EncodeToResult());
		}

		/// <summary>
		/// New children are created as object identifiers.
		/// </summary>
		protected internal override Asn1Element CreateChildElement()
		{
			return new Asn1ObjectIdentifierElement();
		}
	}
}
