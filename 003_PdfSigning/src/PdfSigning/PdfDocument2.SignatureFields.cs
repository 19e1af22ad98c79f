/*
 * Finds signature fields and related objects by walking the document catalog, AcroForm fields and
 * page annotations, and fills the signer from the signature reference entries. The page walk uses
 * the already loaded Annotations list when it has entries, and otherwise flattens the page tree
 * under the catalog's Pages entry. Save writes two identical encoded digest strings, built from
 * the time, stream length, permissions and annotation object numbers, into a caller-supplied
 * array. It also builds a font search path and resolves the catalog through the trailer's Root
 * entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver
	{
		/// <summary>
		/// Each array entry must pass the type-4 check, or PdfException 882 is thrown. Each parsed
		/// reference is added to the signer and overwrites DigestAlgorithm, so the last reference's
		/// digest code wins. Generation is set only for references with TransformKind 0; when there
		/// are several, the last one wins.
		/// </summary>
		private static async Task ReadSignatureReferencesAsync(PdfArray byteRangeArray, PdfSigner context)
		{
			for (int i = 0; i < byteRangeArray.GetCount(); i++)
			{
				PdfObject item = await byteRangeArray.GetItemAsync(i, true);
				if (!PdfObject.IsType(item, 4))
				{
					throw new PdfException(882, "Invalid signature information.");
				}
				SignatureReference reference = context.AddReference();
				await reference.ParseReferenceAsync((ConfigNode)(object)item);
				context.DigestAlgorithm = reference.DigestCode;
				if (reference.TransformKind == 0)
				{
					context.Generation = MapPermission(reference.DocMdpPermission);
				}
			}
		}

		/// <summary>
		/// Results are appended to signatureFields, which is never cleared. Nothing is added when
		/// there is no root field or its Pages value fails the type-4 check.
		/// </summary>
		internal async Task CollectSignatureFieldsAsync(IList<ConfigNode> signatureFields)
		{
			ConfigNode root = await GetRootFieldAsync();
			PdfObject pagesRoot = null;
			if (root != null)
			{
				pagesRoot = await root.ResolveValueAsync("Pages", true);
			}
			if (!PdfObject.IsType(pagesRoot, 4))
			{
				return;
			}
			IList<ConfigNode> pages = new List<ConfigNode>();
			int num = Annotations.Count;
			if (num > 0)
			{
				for (int i = 0; i < num; i++)
				{
					Annotation pageNode = Annotations[i];
					pages.Add(pageNode.Node);
				}
			}
			else
			{
				await AnnotationWriter.FlattenPageTreeAsync((ConfigNode)(object)pagesRoot, pages);
			}
			for (int i = 0; i < pages.Count; i++)
			{
				ConfigNode page = pages[i];
				IList<ConfigNode> kids = new List<ConfigNode>();
				await AnnotationWriter.LoadPagesAsync(page, kids);
				for (int j = 0; j < kids.Count; j++)
				{
					ConfigNode kid = kids[j];
					// A kid with its own Kids entry is a field node rather than a terminal widget,
					// so the kid itself is recorded and its Kids are expanded later.
					if (await kid.FindValueAsync("Kids") != null)
					{
						signatureFields.Add(kid);
						continue;
					}
					PdfObject fieldType = await kid.FindValueAsync("FT");
					if (PdfObject.IsType(fieldType, 9) && StringUtil.EqualsIgnoreCase(((RoutePath)(object)fieldType).Path(), "Sig"))
					{
						signatureFields.Add(kid);
					}
				}
			}
		}

		/// <summary>
		/// Type-12 entries are first resolved to their terminal object, and then compared to target
		/// by reference identity. An empty array returns false.
		/// </summary>
		internal async Task<bool> ContainsSelfReferenceAsync(PdfArray objects, ConfigNode target)
		{
			IList<ConfigNode> collected = new List<ConfigNode>();
			for (int i = 0; i < objects.GetCount(); i++)
			{
				PdfObject item = objects.GetItem(i);
				if (PdfObject.IsType(item, 12))
				{
					item = await ((Tile)(object)item).ResolveTerminalAsync(true);
				}
				if ((object)item == (object)target)
				{
					return true;
				}
				if (PdfObject.IsType(item, 4))
				{
					collected.Add((ConfigNode)(object)item);
				}
			}
			// The second scan compares the list as it stands after ResolveFieldsAsync has run on
			// it.
			await ResolveFieldsAsync(collected);
			for (int i = 0; i < collected.Count; i++)
			{
				if ((object)collected[i] == (object)target)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null when AcroForm or Fields is missing or has the wrong type. Otherwise it
		/// returns the first non-null result of FindParentFieldAsync, which gets the whole fields
		/// array and the shared visited list.
		/// </summary>
		internal static async Task<ConfigNode> FindSignatureFieldAsync(ConfigNode catalog, ConfigNode parent, IList<ConfigNode> visited)
		{
			PdfObject acroForm = await catalog.ResolveValueAsync("AcroForm", true);
			if (!PdfObject.IsType(acroForm, 4))
			{
				return null;
			}
			PdfObject fieldsValue = await ((ConfigNode)(object)acroForm).ResolveValueAsync("Fields", true);
			if (!PdfObject.IsType(fieldsValue, 1))
			{
				return null;
			}
			PdfArray fields = (PdfArray)(object)fieldsValue;
			for (int i = 0; i < fields.GetCount(); i++)
			{
				PdfObject field = await fields.GetItemAsync(i, true);
				ConfigNode found = await FindParentFieldAsync(parent, field, fields, visited);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		internal async Task SaveSignedDocumentAsync(PdfArray objectStore)
		{
			TextBuilder builder = new TextBuilder();
			builder.Append(Asn1Time.NowString());
			builder.AppendInt((int)Document.GetStream().GetLength());
			builder.AppendInt(permissions);
			int count = Annotations.Count;
			// At most 100 object numbers feed the digest, so with 250 annotations only the first
			// 100 count.
			if (count > 100)
			{
				count = 100;
			}
			for (int i = 0; i < count; i++)
			{
				Annotation pageNode = Annotations[i];
				builder.AppendNumber(pageNode.ObjectNumber);
			}
			// Both strings receive the same MD5 digest. The store is cleared after they are
			// written, so it ends up holding exactly these two strings.
			byte[] digestInput = PdfUtil.ComputeMd5(builder.ToBytes());
			PdfString signerPrimary = PdfString.Read(Document);
			PdfString signerSecondary = PdfString.Read(Document);
			signerPrimary.SetFormat(1);
			signerSecondary.SetFormat(1);
			await signerPrimary.WriteEncodedAsync(digestInput);
			await signerSecondary.WriteEncodedAsync(digestInput);
			await objectStore.ClearAsync(true);
			await objectStore.AddAsync(signerPrimary);
			await objectStore.AddAsync(signerSecondary);
		}

		public async Task<string> GetFontSearchPathAsync()
		{
			// System font paths are added only when the list is empty, so they are loaded on the
			// first call.
			if (FontDirectories.Count == 0)
			{
				await AddSystemFontPathsAsync(FontDirectories);
			}
			// Reset discards any earlier output in the shared bufferWriter. The paths are then
			// joined with CrLfBytes between them and no trailing separator.
			bufferWriter.Reset();
			for (int i = 0; i < FontDirectories.Count; i++)
			{
				if (i > 0)
				{
					bufferWriter.Write(SecurityProviderBase.CrLfBytes);
				}
				bufferWriter.Append(FontDirectories[i]);
			}
			return bufferWriter.ToText();
		}

		internal async Task<ConfigNode> GetDocumentCatalogAsync()
		{
			// Returns null when the trailer has no Root. Chained type-12 entries are followed
			// until a terminal object is reached, and anything that fails the type-4 check raises
			// PdfException 877.
			PdfObject root = await Document.Trailer.FindValueAsync("Root");
			if (root == null)
			{
				return null;
			}
			while (PdfObject.IsType(root, 12))
			{
				root = await ((Tile)(object)root).GetTerminalAsync();
			}
			if (PdfObject.IsType(root, 4))
			{
				return (ConfigNode)(object)root;
			}
			throw new PdfException(877, "Invalid document. Bad document catalog.");
		}
	}
}
