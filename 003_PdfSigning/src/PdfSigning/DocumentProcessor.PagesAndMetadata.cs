/*
 * Partial DocumentProcessor members that search page text, write an embedded image out, load a
 * page's boxes, and read or replace XMP metadata. Several methods only copy their arguments into
 * fields of the class and await nothing. Metadata edits read the current packet through
 * BuildHeaderAsync and store the result through SetFlagAsync. isExtended is set whenever a search
 * finds matches or metadata is replaced.
 */
using System;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {

internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions {
	/// <summary>
	/// Clears flags before searching, then returns the page's match count unchanged; only a
	/// positive count sets isExtended.
	/// </summary>
	internal async Task<int> QueryPageAsync(int pageIndex, string queryText, string queryPattern) {
		flags = 0;
		int matches = await model.Pages[pageIndex].FindAsync(queryText, queryPattern);
		if (matches > 0)
			isExtended = true;

		return matches;
	}

	internal async Task TransferEntryAsync(int index, string path) {
		int count = model.Images.Count;
		// Valid indexes run from 0 to Count - 1; anything else throws error 815.
		if (index >= count || index < 0)
			throw new PdfException(815, "Index out of bounds.");

		ImageXObject entry = model.Images[index];

		StreamAdapter packet = null;

		try {
			bool usedDefaultPacket = false;
			// The output target is chosen in order: the file at path when path is non-empty, else
			// the image's soft mask stream, else a new in-memory stream.
			if (path != null && GetLength(path) > 0)
				packet = StreamAdapter.OpenFile(path, false);
			else {
				ByteStream softMask = entry.GetSoftMaskStream();
				if (softMask != null)
					packet = StreamAdapter.Wrap(softMask);
				else {
					usedDefaultPacket = true;
					packet = StreamAdapter.CreateInMemory();
				}
			}
			await entry.WriteImageAsync(packet);

			// Only the in-memory target copies its bytes back into entry.Data; a file or soft mask
			// target is left holding the written image.
			if (usedDefaultPacket) {
				byte[] bytes = packet.ToArray();
				entry.Data.SetBytes(bytes);
			}
		}
		finally {
			// Flush errors are swallowed so that Close is still reached, even when the try block
			// itself threw.
			if (packet != null) {
				try {
					await packet.FlushAsync();
				}
				catch (Exception) {
					// Do nothing.
				}
				packet.Close();
			}
		}
	}

	internal async Task LoadPageAsync(int index) {
		// firstBox is cleared before the bounds check, so a call that throws leaves it null.
		firstBox = null;
		if (index < 0 || index >= context.GetPageCount())
			throw new PdfException(1203, "Page index is out of bounds.");

		firstBox = new PageBoxInfo(context.PageNodes[index].Dictionary, model.Resolver);
		await firstBox.LoadAsync();
	}

	internal async Task ApplyValuesAsync(int BucketObjectNumber, int BucketGenerationNumber) {
		horizontalAlign = BucketObjectNumber;
		verticalAlign = BucketGenerationNumber;
	}

	/// <summary>
	/// The first part of the parsed path selects "xmp" or "xmpstream"; any other first part makes
	/// the call do nothing.
	/// </summary>
	internal async Task ReadRdfAsync(string path, string value) {
		string[] parts = ParseIndex(path);

		if (StringUtil.EqualsIgnoreCase(parts[0], "xmp")) {
			// An empty second part replaces the whole packet: value is parsed only to validate it,
			// and a parse failure becomes error 1014 carrying the inner code and message.
			if (parts[1].Length == 0) {
				try {
					await new XmpDocument().ParseAsync(value);
				}
				catch (Exception e) {
					throw new PdfException(1014, "Invalid RDF object. (" + PdfException.GetErrorCode(e) + ". " + PdfException.GetErrorMessage(e) + ")");
				}
				await SetFlagAsync(value, false);
				isExtended = true;
				return;
			}

			bool changed = false;
			// Otherwise the current packet is parsed, the node named by the second part is edited,
			// and the packet is serialized and stored only when something changed.
			string header = await BuildHeaderAsync(false);
			XmpDocument parser = new XmpDocument();
			try {
				await parser.ParseAsync(header);
			}
			catch (Exception e) {
				throw new PdfException(1014, "Invalid RDF object. (" + PdfException.GetErrorCode(e) + ". " + PdfException.GetErrorMessage(e) + ")");
			}

			XmpNode node = ResolveNode(parser, parts[1], true);

			// The case-insensitive value "<null>" removes the node from its qualifier collection,
			// if it has one.
			if (StringUtil.EqualsIgnoreCase(value, "<null>")) {
				if (node.GetQualifiers() != null) {
					node.GetQualifiers().Remove(node);
					changed = true;
				}
			}
			else if (node is XmpCdataNode) {
				((XmpCdataNode)(node)).SetText(value);
				changed = true;
			}
			else if (node is ArrayNode) {
				ArrayNode array = (ArrayNode)node;
				// For Alt arrays the x-default item is set, and is created with
				// xml:lang="x-default" if it is missing.
				if (array.GetArrayType() == StructureKind.Alt) {
					XmpNode item = FindByLang(array, "x-default");
					if (item == null) {
						item = array.GetChildren().Add("", "", "");
						item.GetProperties().Add("xml", "lang", "x-default");
					}

					if (item is XmpCdataNode) {
						((XmpCdataNode)item).SetText(value);
						changed = true;
					}
				}
				else if (array.GetArrayType() == StructureKind.Seq) {
					// For Seq arrays the children are replaced by the value split on ";". For
					// example, "a;b" yields two items.
					array.GetChildren().Clear();

					string[] items = StringUtil.Split(value, ";");
					for (int i = 0; i < items.Length; i++)
						array.GetChildren().Add("", "", items[i]);

					changed = true;
				}
			}

			if (changed) {
				await SetFlagAsync(await parser.SerializeAsync(), false);
				isExtended = true;
			}
			parser = null;
			return;
		}

		if (StringUtil.EqualsIgnoreCase(parts[0], "xmpstream")) {
			if (parts[1].Length == 0) {
				try {
					// The value is decoded to text only for validation; the undecoded value is
					// stored with the second flag set to true.
					await new XmpDocument().ParseAsync(StringUtil.BytesToString(StringUtil.DecodeBytes(value)));
				}
				catch (Exception e) {
					throw new PdfException(1014, "Invalid RDF object. (" + PdfException.GetErrorCode(e) + ". " + PdfException.GetErrorMessage(e) + ")");
				}
				await SetFlagAsync(value, true);
				isExtended = true;
			}
		}
	}

	internal async Task RefreshPageAsync(int offset, string name, string value) {
		// -2 keeps the current page. Any other offset selects that page, unless it is already
		// current.
		if (offset != -2 && offset != Cursor.GetPageIndex())
			await SelectPageAsync(offset);

		await PositionCursorAsync(name, value);
	}

	internal async Task CopyTitleAsync(string titleSource, string authorSource, string title, string author, string subject, string keywords, string producer) {
		// The first two strings are parsed as X and Y; a string that doesn't parse keeps the
		// current coordinate.
		Cursor.SetX(PdfUtil.ParseDoubleOrDefault(titleSource, Cursor.GetX()));
		Cursor.SetY(PdfUtil.ParseDoubleOrDefault(authorSource, Cursor.GetY()));
		scaleX = title;
		scaleY = author;
		rotation = subject;
		skewX = keywords;
		ownerPassword = producer;
	}

	internal async Task<string> LoadMetadataAsync(bool compressed) {
		ConfigNode catalog = await context.GetCatalogAsync();
		PdfObject metadata = await catalog.ResolveValueAsync("Metadata", true);
		// Only a Metadata entry of the checked stream type is decoded; any other case returns an
		// empty string. compressed selects UTF-8, otherwise ASCII.
		if (PdfObject.IsType(metadata, 13)) {
			try {
				byte[] data = await ((PdfStream2)metadata).GetDecodedBytesAsync();
				if (compressed)
					return StringUtil.DecodeUtf8(data);
				else
					return StringUtil.DecodeAscii(data);
			}
			catch (PdfException e) {
				// Decode failures are rethrown with the same code and a wrapped message.
				throw new PdfException(e.GetCode(), "Failed to unpack object data (" + e.GetMessage() + ")");
			}
		}
		return "";
	}

	internal static async Task<string> ReadStringAsync(ConfigNode source, string path) {
		ByteBuffer2 buffer = new ByteBuffer2();
		// Writes the value at path into a buffer, then decodes the bytes as a PDF text string.
		await source.WriteToAsync(path, false, buffer);
		return PdfUtil.DecodeTextString(buffer.GetBytes());
	}
}

} // namespace PdfSigning
