/*
 * Extends profile settings with a strict preview flag: LoadAsync writes it as a "Preview" boolean
 * only once set, and SaveAsync reads it back and marks it set.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class PreviewStage : ProfileSettings
	{
		public bool Strict,
			PreviewDone;

		public override void Reset()
		{
			base.Reset();
			Strict = false;
			PreviewDone = false;
		}

		public override bool IsEmpty()
		{
			// Counts as empty only while the base is empty and no preview flag has been set.
			return base.IsEmpty()&&!PreviewDone;
		}

		public override async Task<ConfigNode> LoadAsync(PdfDocument2 document)
		{
			ConfigNode node=await base.LoadAsync(document);
			if (PreviewDone)
			{
				await node.SetBoolAsync("Preview",Strict, false);
			}

			return node;
		}

		public override async Task SaveAsync(ConfigNode node)
		{
			await base.SaveAsync(node);
			PdfObject value=await node.FindValueAsync("Preview");
			if (PdfObject.IsType(value,2))
			{
				Strict=((PdfBoolean) value).IsTrue();
				PreviewDone=true;
			}
		}
	}
}
