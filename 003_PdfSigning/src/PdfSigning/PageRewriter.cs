/*
 * Holds one page's content as a tree of child elements together with the page's font, XObject and
 * color-space resources, and writes edited content back into the page. RewriteContentAsync binds
 * the page dictionary, loads the resources, parses the content stream into children and span
 * rectangles, then sorts and groups those spans into lines and blocks. Fonts and XObjects sit in
 * parallel key and object lists that must stay index-aligned. ProcessAnnotationsAsync does nothing
 * unless the dirty flag is set; it renders the children into the Contents stream and links any
 * keyed resource missing from the resource dictionaries. Those dictionaries are created on first
 * access by the Get...Async methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace PdfSigning {
	class PageRewriter : ContentContainer {
		/// <summary>
		/// Filled by the content-stream parser, then sorted top-to-bottom and left-to-right and
		/// grouped into _textGroups; GetTextBlocks returns this list.
		/// </summary>
		private List<Rectangle> _textSpans = new List<Rectangle>(); // List of text spans
		private List<PageTextCollector> _textGroups = new List<PageTextCollector>(); // List of text blocks
		/// <summary>
		/// Parallel to _fonts: index i of one belongs to index i of the other, which FindResource
		/// and FindResourceName rely on. An empty key marks a font added by name that is never
		/// linked into the Font dictionary.
		/// </summary>
		private List<String> _fontKeys = new List<String>(); // List of font keys
		private List<PdfFont> _fonts = new List<PdfFont>(); // List of fonts
		/// <summary>
		/// Parallel to _xObjects in the same way; RemoveXObjectAsync removes both entries at one
		/// index to keep them aligned.
		/// </summary>
		private List<String> _xObjectKeys = new List<String>(); // List of XObject keys
		private List<ImageXObject> _xObjects = new List<ImageXObject>(); // List of XObjects
		/// <summary>
		/// Names from the page's ColorSpace resources, refilled on each load and read by
		/// HasCmykColorSpace.
		/// </summary>
		private List<String> _colorSpaces = new List<String>(); // List of color space keys

		private PdfDocument5 _document; // parent document

		private ConfigNode _pageDict; // page dictionary
		private ConfigNode _resourcesDict; // resources dictionary
		private ConfigNode _fontDict; // font dictionary
		private ConfigNode _xObjectDict; // XObject dictionary
		/// <summary>
		/// Cleared after a rewrite and set by SetDirty or RemoveXObjectAsync;
		/// ProcessAnnotationsAsync returns at once while it is false.
		/// </summary>
		private Boolean _dirty;

		public PageRewriter(PdfDocument5 document) {
			_document = document;
		}

		public override string Render() {
			return base.Render();
		}

		public ConfigNode GetPageDict() {
			return _pageDict;
		}

		/// <summary>
		/// Children are walked in order: each Rectangle decides whether the text elements after it
		/// are taken, and it counts only if it lies fully inside the query box. For a box at 0,0
		/// sized 100 by 50, a rectangle at 10,10 sized 80 by 30 ends at 90,40 and is inside;
		/// widened to 95 it ends at 105 and is not. Text before the first Rectangle is never taken,
		/// and each taken piece is followed by CRLF.
		/// </summary>
		public async Task<string> ExtractTextInRect(double x, double y, double width, double height) {
			StringBuilder builder = new StringBuilder();
			Boolean inRect = false;
			foreach (object element in Children) {
				if (element is Rectangle) {
					inRect = ((((Rectangle)element).GetX() >= x) && (((Rectangle)element).GetY() >= y) && (((Rectangle)element).GetX() + ((Rectangle)element).GetWidth() <= (x + width)) && (((Rectangle)element).GetY() + ((Rectangle)element).GetHeight()) <= (y + height));
				}

				if (element is MarkedContentBlock && inRect) {
					StringBuilder target = builder;
					string text = await ((MarkedContentBlock)element).ExtractTextAsync();
					target.Append(text).Append("\r\n");
				} else if (element is TextBlock && inRect) {
					StringBuilder target = builder;
					string text = await ((TextBlock)element).GetTextAsync();
					target.Append(text).Append("\r\n");
				}
			}

			return builder.ToString();
		}

		private async Task LoadResourcesAsync(Boolean includeXObjects) {
			PdfObject resources;
			// If Resources is not a dictionary, nothing below runs and the color-space list keeps
			// its previous names.
			resources = await PdfUtil.FindPageAttributeAsync(_pageDict, "Resources", true);

			if (resources is ConfigNode) {
				SetResources((ConfigNode)resources);
				// Returns the dictionary just passed to SetResources, so no new Resources entry is
				// created here.
				ConfigNode resourcesDict = await GetResourcesAsync();
				ConfigNode fonts = await resourcesDict.GetNodeAsync("Font", false);
				SetFontDict(fonts);
				if (_fontDict != null) {
					// Every Font entry that resolves to a dictionary is registered under its own
					// key; other entries are skipped.
					for (int i = 0; i < _fontDict.ChildCount(); i++) {
						ConfigNode font = await _fontDict.GetNodeAsync(_fontDict.GetNameAt(i), false);
						if (font != null) {
							AddResource(_fontDict.GetNameAt(i), font);
						}
					}
				}

				ConfigNode currentResources = await GetResourcesAsync();
				ConfigNode xObjects = await currentResources.GetNodeAsync("XObject", false);
				SetXObjectDict(xObjects);
				// XObjects are registered only when requested, and only children that pass the
				// IsType check.
				if (_xObjectDict != null && includeXObjects) {
					for (int i = 0; i < _xObjectDict.ChildCount(); i++) {
						PdfObject child = await _xObjectDict.ResolveChildAsync(i, true);

						if (PdfObject.IsType(child, 13)) {
							AddAnnotation(_xObjectDict.GetNameAt(i), (PdfStream2)child);
						}
					}
				}

				_colorSpaces.Clear();
				ConfigNode colorResources = await GetResourcesAsync();
				ConfigNode colorSpaces = await colorResources.GetNodeAsync("ColorSpace", false);

				if (colorSpaces != null) {
					for (int i = 0; i < colorSpaces.ChildCount(); i++) {
						_colorSpaces.Add(colorSpaces.GetNameAt(i));
					}
				}
			}
		}

		// Parses the page content and groups the text spans into blocks
		public async Task RewriteContentAsync(ConfigNode pageDict, Boolean includeXObjects) {
			// The page dictionary must be set before LoadResourcesAsync, which reads it; the
			// clears stop a repeated call from adding to the previous parse.
			_pageDict = pageDict;
			Children.Clear();
			_textSpans.Clear();
			_textGroups.Clear();

			await LoadResourcesAsync(includeXObjects);

			byte[] content;
			content = await ContentStreamParser.ReadPageContentAsync(pageDict);

			ContentStreamParser.ParseContentStream(ContentStreamParser.BytesToString(content), _textSpans, this, this, _document);

			ContentStreamParser.WrapInGraphicsState(this);

			// Higher Y comes first, then lower X. Spans at (50,700), (10,700) and (10,680) sort to
			// (10,700), (50,700), (10,680).
			_textSpans.Sort((first, second) => {
				// primary sort is Y
				if (first.GetY() < second.GetY()) return 1;
				if (first.GetY() > second.GetY()) return -1;

				// secondary sort is X
				if (first.GetX() > second.GetX()) return 1;
				if (first.GetX() < second.GetX()) return -1;

				// same Y and X
				return 0;
			});

			List<TextRegion> line = null;
			PageTextCollector block = null;
			Rectangle span = null;
			for (int i = 0; i < _textSpans.Count; i++) {
				span = _textSpans[i];
				Rectangle next = i < _textSpans.Count - 1 ? _textSpans[i + 1] : null;

				// A span that cannot start a block is skipped. Span at x 10, y 700, width 40,
				// height 12 with next at x 60, y 700, height 12 starts one: same Y, 60 is at least
				// 10 plus 40, equal heights.
				if (block == null) {
					// A block starts only where the next span follows on the same line
					// or sits directly below with the same width.
					if (next == null || (!(next.GetY() == span.GetY() && next.GetX() >= span.GetX() + span.GetWidth() && next.GetHeight() == span.GetHeight()) && !(next.GetX() == span.GetX() && next.GetY() + next.GetHeight() <= span.GetY() && next.GetWidth() == span.GetWidth()))) {
						continue;
					}

					// create a new block
					block = CreateTextRunGroup();
					_textGroups.Add(block);
				}

				// A new line starts when the span's Y differs from the Bottom of the line's first
				// region; the finished line is handed to the block first.
				if (line == null || span.GetY() != line[0].Bottom) {
					if (line != null) {
						block.AddLine(line);
					}

					// create a new line
					line = new List<TextRegion>();
				}

				// create a new span
				var region = block.CreateRegion();
				region.Left = span.GetX();
				region.Bottom = span.GetY();
				region.Right = span.GetWidth();
				region.Top = span.GetHeight();

				line.Add(region);

				// The block closes at the last span, or when the next span is on another Y and the
				// gap between this span's Y and the top of the next exceeds 1. With Y 700 and next
				// Y 680, height 12, the gap is 8 and the block closes; with next Y 688 it is 0 and
				// the block continues on a new line.
				if ((next == null) || (next.GetY() != span.GetY() && Math.Abs(span.GetY() - next.GetY() - next.GetHeight()) > 1)) {
					if (line != null) {
						block.AddLine(line);
					}

					// close the block
					block = null;
					line = null;
				}
			}

			_dirty = false;
		}

		/// <summary>
		/// Appends a text block child: Tf sets the font size, the fill is CMYK k only when asked
		/// for and the page has a CMYK color space, otherwise rg, then Td moves to x,y and TJ shows
		/// the text with the font found or added by name.
		/// </summary>
		public void WriteTextRun(string text, string x, string y, DeviceColor color, Boolean useCmyk) {
			TextBlock textBlock = AddTextBlock();
			FontOperator fontOperator = textBlock.AddFont("", color.GetFontSize(), "Tf");
			if (useCmyk && HasCmykColorSpace()) {
				textBlock.AddNumericValues("k", color.GetCmykValues());
			} else {
				textBlock.AddNumericValues("rg", color.GetInkValues());
			}

			TextString textString = CreateContentStream("", fontOperator);
			textString.SetDecodedText(text);
			textString.SetFontInfo(GetOrAddResource(color.GetFontName()));

			// Write the text
			textBlock.AddOperation("Td", new string[] { x, y }, null);
			textBlock.AddOperation("TJ", null, textString);
		}

		public async Task ProcessAnnotationsAsync(Boolean writeLineFeed, int mode) {
			PdfObject contents;

			if (!_dirty) {
				return;
			}

			string contentsKey = "Contents";
			contents = await _pageDict.FindValueAsync(contentsKey);

			// When Contents resolves through a Tile, it is replaced by the GetLength result of the
			// resolved stream.
			if (contents is Tile && await ((Tile)contents).ResolveLinkAsync() != null) {
				PdfStream4 resolved = await ((Tile)contents).ResolveLinkAsync();
				contents = resolved.GetLength();
			}

			PdfStream2 stream;
			// An existing stream gets the line-feed prefix only when mode is 2; a new stream gets
			// it whenever writeLineFeed is set.
			if (contents is PdfStream2) {
				stream = (PdfStream2)contents;
				if (writeLineFeed && mode == 2) {
					stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
				}
			} else {
				stream = PdfStream2.CreateFor(_document.Document);
				if (writeLineFeed) {
					stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
				}
				ConfigNode streamDict = ConfigNode.Create(_document.Document);
				stream.SetDictionary(streamDict);

				// The new stream is written as an object, and Contents is pointed at a reference
				// built from its object and generation numbers.
				PdfStream4 written = await _document.CreateSignatureAsync(stream, 0, 0);
				Tile reference = Tile.CreateTile(_document.Document);
				await PdfUtil.WriteNumberPairAsync(_document, written.ObjectNumber, written.GenerationNumber, reference);
				await _pageDict.SetValueAsync("Contents", reference);
			}

			// Write the page content into the stream
			TextBuilder builder = new TextBuilder();
			// The rendered children replace the whole stream data.
			builder.SetText(Render());
			await stream.SetStreamDataAsync(builder.ToBytes());

			// Drop an existing filter from the stream
			PdfObject filter = await stream.GetDictionary().FindValueAsync("Filter");
			// The new data is written unencoded, so a declared filter must go; linearized
			// documents get flate compression applied again.
			if (filter != null) {
				await stream.GetDictionary().RemoveAsync("Filter");
				if (_document.Linearized) {
					await PdfUtil.ApplyFlateFilterAsync(stream, false);
				}
			}

			// Only keyed fonts absent from the Font dictionary get a named reference, and their
			// object is marked in use so it is written out.
			for (int i = 0; i < _fontKeys.Count; i++) {
				String fontKey = _fontKeys[i];
				if (!StringUtil.IsNullOrEmptyText(fontKey)) {
					ConfigNode fonts = await GetFontsAsync();
					PdfObject existing = await fonts.FindValueAsync(fontKey);
					if (existing != null) {
						continue;
					}

					PdfStream4 fontStream = (PdfStream4)_fonts[i].GetFontDictionary().parent;
					await PdfUtil.WriteNamedRefAsync(await GetFontsAsync(), _document, fontStream.ObjectNumber, fontStream.GenerationNumber, fontKey);
					fontStream.MarkInUse();
				}
			}

			for (int i = 0; i < _xObjectKeys.Count; i++) {
				String xObjectKey = _xObjectKeys[i];
				if (!StringUtil.IsNullOrEmptyText(xObjectKey)) {
					ConfigNode xObjects = await GetXObjectsAsync();
					PdfObject existing = await xObjects.FindValueAsync(xObjectKey);
					if (existing != null) {
						continue;
					}

					PdfStream4 xObjectStream = (PdfStream4)_xObjects[i].GetStream().parent;
					await PdfUtil.WriteNamedRefAsync(await GetXObjectsAsync(), _document, xObjectStream.ObjectNumber, xObjectStream.GenerationNumber, xObjectKey);
					xObjectStream.MarkInUse();
				}
			}

			// The content stream and page objects are marked in use so the edit is written out
			// with them.
			if (stream.parent is PdfStream4) {
				((PdfStream4)stream.parent).MarkInUse();
			}

			if (_pageDict.parent is PdfStream4) {
				((PdfStream4)_pageDict.parent).MarkInUse();
			}
		}

		public List<Rectangle> GetTextBlocks() {
			return _textSpans;
		}

		public List<PageTextCollector> GetTextRunGroups() {
			return _textGroups;
		}

		public List<String> GetColorSpaceNames() {
			return _colorSpaces;
		}

		public PdfDocument5 GetDocument() {
			return _document;
		}

		public Boolean IsDirty() {
			return _dirty;
		}

		public void SetDirty(Boolean dirty) {
			_dirty = dirty;
		}

		public Boolean HasCmykColorSpace() {
			for (int i = 0; i < _colorSpaces.Count; i++) {
				// Case-insensitive suffix test: "DeviceCMYK" and "cs_cmyk" both match.
				if (_colorSpaces[i].ToUpper(System.Globalization.CultureInfo.InvariantCulture).EndsWith("CMYK", StringComparison.Ordinal)) {
					return true;
				}
			}

			return false;
		}

		public PdfFont AddResource(string name, ConfigNode fontDict) {
			PdfFont x = _document.GetOrCreateFont(fontDict);
			_fontKeys.Add(name);
			_fonts.Add(x);
			return x;
		}

		public PdfFont FindResource(string name) {
			int index = _fontKeys.IndexOf(name);
			if (index < 0) {
				return null;
			} else {
				return _fonts[index];
			}
		}

		/// <summary>
		/// A font not known to the document is added with an empty key and a base font name, so
		/// ProcessAnnotationsAsync never links it under a key.
		/// </summary>
		public PdfFont GetOrAddResource(string fontName) {
			PdfFont font = _document.FindFontByName(fontName);
			if (font == null) {
				font = AddResource("", null);
				font.SetBaseFont(fontName);
			}

			return font;
		}

		/// <summary>
		/// Matches by reference; an empty string means not found, the same value unnamed fonts
		/// carry as their key.
		/// </summary>
		public string FindResourceName(ConfigNode fontDict) {
			for (int i = 0; i < _fonts.Count; i++) {
				if (_fonts[i].GetFontDictionary() == fontDict) {
					return _fontKeys[i];
				}
			}

			return "";
		}

		/// <summary>
		/// Creates and attaches an empty Font dictionary under Resources on first use, and later
		/// calls return that one.
		/// </summary>
		public async Task<ConfigNode> GetFontsAsync() {
			if (_fontDict == null) {
				_fontDict = ConfigNode.Create(_document.Document);
				ConfigNode resources = await GetResourcesAsync();
				await resources.AddEntryAsync("Font", _fontDict);
				await _fontDict.SetEnabledAsync(true);
			}

			return _fontDict;
		}

		public void SetFontDict(ConfigNode fontDict) {
			_fontDict = fontDict;
		}

		public ImageXObject AddXObject(FormFieldData data) {
			ImageXObject image = _document.AddImage(data);

			// An empty key keeps the lists aligned but leaves the image out of the resource
			// linking in ProcessAnnotationsAsync.
			_xObjectKeys.Add("");
			_xObjects.Add(image);

			return image;
		}

		public ImageXObject AddAnnotation(string name, PdfStream2 stream) {
			ImageXObject image = _document.GetOrCreateImage(stream);
			_xObjectKeys.Add(name);
			_xObjects.Add(image);
			return image;
		}

		public PdfStream2 FindAnnotation(string name) {
			// IndexOf returns the first match, so a later entry with a duplicate key is never
			// found by name.
			int index = _xObjectKeys.IndexOf(name);
			if (index < 0) {
				return null;
			} else {
				return _xObjects[index].GetStream();
			}
		}

		public string FindAnnotationName(PdfStream2 stream) {
			for (int i = 0; i < _xObjects.Count; i++) {
				if (_xObjects[i].GetStream() == stream) {
					return _xObjectKeys[i];
				}
			}

			return "";
		}

		public ImageXObject FindXObject(string name) {
			int index = _xObjectKeys.IndexOf(name);
			if (index < 0) {
				return null;
			} else {
				return _xObjects[index];
			}
		}

		public async Task RemoveXObjectAsync(ImageXObject entry) {
			// Walks backwards so RemoveAt does not shift children that are still to be checked.
			for (int i = GetChildren().Count - 1; i >= 0; i--) {
				object child = GetChildren()[i];

				if ((child is XObjectOperator) && (((XObjectOperator)child).GetXObject() == entry)) {
					GetChildren().RemoveAt(i);
				}
			}

			// Remove the XObject from the resources
			int index = _xObjects.IndexOf(entry);
			if (index >= 0) {
				if (_xObjectDict != null && entry.GetStream() != null) {
					await _xObjectDict.RemoveAsync(_xObjectKeys[index]);
					await _xObjectDict.SetEnabledAsync(true);
					// An emptied XObject dictionary is removed from Resources and the field
					// nulled, so GetXObjectsAsync builds a new one if needed.
					if (_xObjectDict.ChildCount() == 0) {
						ConfigNode resources = await GetResourcesAsync();
						resources.RemoveValue(_xObjectDict);

						ConfigNode updatedResources = await GetResourcesAsync();
						await updatedResources.SetEnabledAsync(true);
						_xObjectDict = null;
					}
				}

				_xObjects.RemoveAt(index);
				_xObjectKeys.RemoveAt(index);
				_dirty = true;
			}
		}

		public async Task<ConfigNode> GetXObjectsAsync() {
			if (_xObjectDict == null) {
				_xObjectDict = ConfigNode.Create(_document.Document);
				ConfigNode resources = await GetResourcesAsync();
				await resources.AddEntryAsync("XObject", _xObjectDict);
				await _xObjectDict.SetEnabledAsync(true);
			}

			return _xObjectDict;
		}

		public void SetXObjectDict(ConfigNode xObjectDict) {
			_xObjectDict = xObjectDict;
		}

		public TextString CreateContentStream(string name, FontOperator fontOperator) {
			return new TextString(this, name, fontOperator);
		}

		public PageTextCollector CreateTextRunGroup() {
			return new PageTextCollector(this);
		}

		/// <summary>
		/// Needs the page dictionary bound; when the page has no Resources, a new dictionary is
		/// attached to it and reused afterwards.
		/// </summary>
		public async Task<ConfigNode> GetResourcesAsync() {
			if (_resourcesDict == null) {
				_resourcesDict = ConfigNode.Create(_document.Document);
				await _pageDict.AddEntryAsync("Resources", _resourcesDict);
				await _resourcesDict.SetEnabledAsync(true);
			}

			return _resourcesDict;
		}

		public void SetResources(ConfigNode resources) {
			_resourcesDict = resources;
		}
	}
}
