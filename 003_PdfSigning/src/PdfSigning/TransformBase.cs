/*
 * Base for objects that build a ConfigNode in ValidateAsync and pass it to the document through
 * TransformAsync. The object and generation numbers of the result are stored in Position and
 * BitCount, and a later call passes them back.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal abstract class TransformBase : DocumentBase
	{
		public int Position;

		public int BitCount;

		protected internal TransformBase()
		{
			this.Position = 0;
			this.BitCount = 0;
		}

		public async Task<PdfStream4> TransformAsync(PdfDocument2 document)
		{
			ConfigNode node = await this.ValidateAsync(document);
			PdfStream4 result = await document.CreateSignatureAsync(node, this.Position, this.BitCount);
			this.Position = result.ObjectNumber;
			this.BitCount = result.GenerationNumber;
			return result;
		}

#pragma warning disable CS1998
		/// <summary>
		/// Returns null by default, and that null is what TransformAsync passes on to the document.
		/// </summary>
		protected internal virtual async Task<ConfigNode> ValidateAsync(PdfDocument2 document)
		{
			return null;
		}
#pragma warning restore CS1998
	}
}
