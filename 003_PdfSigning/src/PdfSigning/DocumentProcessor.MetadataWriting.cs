/*
 * Removes a node from a PDF array, resets per-run editing state and writes the document's Metadata
 * stream. WriteMetadataAsync reuses the root's Metadata entry when it resolves to type code 13,
 * and otherwise builds and links a new stream.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions
	{
		private static async Task RemoveFromArrayAsync(PdfArray context, ConfigNode document)
		{
			// The count is re-read on each pass, and the loop breaks after the first
			// reference-equal match, so a node listed twice loses only one entry.
			for (int scanIndex = 0; scanIndex < context.GetCount(); scanIndex++)
			{
				PdfObject item = await context.GetItemAsync(scanIndex, true);
				if (!object.ReferenceEquals(item, document))
					continue;

				await context.RemoveAtAsync(scanIndex);
				await context.MarkChangedAsync(true);

				// Once the node is removed, its own Parent is resolved; when that Parent has type
				// code 12, its linked stream is flagged with MarkInUse.
				PdfObject parent = await document.ResolveValueAsync("Parent", false);
				if (PdfObject.IsType(parent, 12))
				{
					PdfStream4 target = await ((Tile)parent).ResolveLinkAsync();
					target.MarkInUse();
				}
				break;
			}
		}

		protected internal override async Task StartAsync()
		{
			await base.StartAsync();

			// Runs after the base start, so these values replace whatever the base start left.
			this.firstBox = null;

			this.secondBox = null;

			this.dynamicMappings.Clear();

			this.scaleX = "";

			this.scaleY = "";

			this.rotation = "";

			this.skewX = "";

			this.ownerPassword = "";

			this.bounds = null;

			this.isEnforced = true;
			this.model.isDone = true;
			this.resourceKinds = "Resources";
		}

		private async Task WriteMetadataAsync(bool preferLegacyKey, string loadKeyName)
		{
			ConfigNode loadTree = await context.GetRootFieldAsync();
			PdfObject loadWriter = await loadTree.ResolveValueAsync("Metadata", true);

			// A missing entry, or any value not of type code 13, leads to a new stream that is
			// resolved through a new Tile, which the root then links under Metadata.
			if (!PdfObject.IsType(loadWriter, 13))
			{
				loadWriter = PdfStream2.CreateFor(context.Document);
				if (isEnforced)
				{
					((PdfStream2)loadWriter).SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
				}
				ConfigNode loadTreeSource = ConfigNode.Create(context.Document);
				await loadTreeSource.SetEnabledAsync(true);
				((PdfStream2)loadWriter).SetDictionary(loadTreeSource);
				Tile loadDictionary = Tile.CreateTile(context.Document);
				await PdfUtil.ResolveObjectAsync(context, loadWriter, loadDictionary);

				await loadTree.SetLinkAsync("Metadata", loadDictionary, true);
				await loadTree.SetEnabledAsync(true);
			}
			else
			{
				// A new stream gets the line-feed prefix whenever isEnforced is set, but an
				// existing one only when enforcementLevel is also 2.
				if (isEnforced && enforcementLevel == 2)
				{
					((PdfStream2)loadWriter).SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
				}
			}

			if (preferLegacyKey)
				await ((PdfStream2)loadWriter).SetStreamDataAsync(StringUtil.GetUtf8Bytes(loadKeyName));
			else
				await ((PdfStream2)loadWriter).SetStreamDataAsync(StringUtil.GetRawBytes(loadKeyName));

			// Any Filter entry is removed once the new data is set, and flate is applied again
			// only for a linearized context.
			if (await ((PdfStream2)loadWriter).GetDictionary().FindValueAsync("Filter") != null)
			{
				await ((PdfStream2)loadWriter).GetDictionary().RemoveAsync("Filter");

				if (context.Linearized)
				{
					await PdfUtil.ApplyFlateFilterAsync((PdfStream2)loadWriter, false);
				}
			}

			PdfObject parent = loadWriter.parent;
			if (PdfObject.IsType(parent, 8))
			{
				((PdfStream4)parent).MarkInUse();
			}
		}
	}
}
