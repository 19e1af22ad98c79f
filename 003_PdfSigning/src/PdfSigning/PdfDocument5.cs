/*
 * Extends a base document with per-document caches of fonts, images and rewritten pages, and
 * post-processes page content after saving. SaveAsync2 runs the base save and then, unless the
 * document is encrypted and not opened, clears the caches and builds one PageRewriter per
 * annotation. EmbedFontsAsync works on those pages: it gathers text and dirty operations, swaps or
 * subsets their fonts, and registers new font and image resources in each page's resource
 * dictionaries. It then has each page process its annotations. FontResources, ImageResources and
 * Registry are shared by the lookup helpers and cleared on each save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal class PdfDocument5 : PdfDocument2
  {
		public bool SubsetFonts = false;
    public List<PageRewriter> Pages2 = new List<PageRewriter>();
    public List<PdfFont> FontResources = new List<PdfFont>();
    public String DocumentId = "";
    public List<ImageXObject> ImageResources = new List<ImageXObject>();
		/// <summary>
		/// Receives a FormFieldData wrapper for each image that GetOrCreateImage creates, and is
		/// cleared together with ImageResources; the null checks allow it to be set to null.
		/// </summary>
		protected internal NodeList Registry = new NodeList();

    public PdfDocument5(IFormFieldOps signer)
    {
      SetSigner(signer);
      DocumentId = PdfUtil.GenerateTempName();
    }

    protected internal PdfFont GetOrCreateFont(ConfigNode node)
    {
			// Fonts are matched by their dictionary node, so repeated calls with the same node
			// share one PdfFont instead of adding duplicates.
			PdfFont font = FindFont(node);
      if (font == null)
      {
        font = new PdfFont(node);
        FontResources.Add(font);
      }
      return font;
    }

    protected internal PdfFont FindFont(ConfigNode node)
    {
			foreach (PdfFont font in FontResources)
			{
				if (font.GetFontDictionary() == node)
				{
					return font;
				}
			}
      return null;
    }

    public PdfFont FindFontByName(String name)
    {
			foreach (PdfFont font in FontResources)
			{
				// Only fonts whose dictionary is null are matched by name, so fonts built from an
				// existing dictionary are never returned here; the name comparison is
				// case-sensitive.
				if (font.GetFontDictionary() == null && font.GetBaseFont().Equals(name))
				{
					return font;
				}
			}
      return null;
    }

    /// <summary>
    /// Unlike GetOrCreateImage, this always appends a new image and does not add it to Registry.
    /// </summary>
    protected internal ImageXObject AddImage(FormFieldData data)
    {
      ImageXObject image = new ImageXObject(data);
      ImageResources.Add(image);
      return image;
    }

    protected internal ImageXObject GetOrCreateImage(PdfStream2 stream)
    {
      ImageXObject image = FindImage(stream);
      if (image == null)
      {
				image = new ImageXObject(stream);
				ImageResources.Add(image);
				if (Registry != null)
				{
					Registry.AddChild(new FormFieldData(image));
				}
      }
      return image;
    }

    public NodeList GetRegistry()
    {
      return Registry;
    }

    protected internal ImageXObject FindImage(PdfStream2 stream)
    {
			// A null stream never matches, so GetOrCreateImage with a null stream always creates
			// and registers a new image.
			if (stream == null)
			{
				return null;
			}
			foreach (ImageXObject image in ImageResources)
			{
				if (image.GetStream() == stream)
				{
					return image;
				}
			}
      return null;
    }

    public void ClearResources()
    {
      ImageResources.Clear();
			if (Registry != null)
			{
				Registry.Clear();
			}
    }

    public async override Task SaveAsync2()
    {
			await BaseSaveAsync();
			// Returning here leaves Pages2 and the caches from any earlier save as they were.
			if (Encrypted && !Opened)
			{
				return;
			}
			// Cleared first so a repeated save does not append a second set of pages or keep stale
			// resources.
			Pages2.Clear();
			FontResources.Clear();
			ClearResources();
			for (int i = 0; i < GetAnnotationCount(); i++)
			{
				PageRewriter page = CreatePage();
				Pages2.Add(page);
				await page.RewriteContentAsync(Annotations[i].Node, SubsetFonts);
			}
    }

    private void CollectOperations(ContentContainer2 container, List<Operation> operations)
    {
			// Nested blocks and containers are walked depth-first, so operations are collected in
			// content order.
			foreach (Object child in container.GetChildren())
			{
				if (child is TextBlock)
				{
					CollectOperations((TextBlock)child, operations);
				}
				else if (child is ContentContainer)
				{
					CollectOperations((ContentContainer)child, operations);
				}
				else if (child is Operation)
				{
					Operation operation = (Operation)child;
					// A TJ or Tj operation with non-empty text in a dictionary-less font is
					// collected even when not dirty; the continue keeps a dirty one from being
					// added twice.
					if ("TJ".Equals(operation.GetOperator()) || "Tj".Equals(operation.GetOperator()))
					{
						if (operation.GetText().GetFont() != null && operation.GetText().GetFont().GetFontDictionary()==null && operation.GetText().GetValue().Length > 0)
						{
							operations.Add(operation);
							continue;
						}
					}
					if (operation.IsDirty())
					{
						operations.Add(operation);
					}
				}
			}
    }

		public async Task EmbedFontsAsync(bool embedAll, int pageIndex, int imageIndexLimit)
    {
			List<Operation> operations = new List<Operation>();
			try
			{
				foreach (PageRewriter page in Pages2)
				{
					CollectOperations(page, operations);
				}
				if (operations.Count > 0)
				{
					List<String> fontNames = new List<String>();
					List<FontDictionary> fonts = new List<FontDictionary>();
					List<TransformBase> transforms = new List<TransformBase>();
					try
					{
						// Collects distinct base font names in order of first use; the index i of
						// each name is later passed to ShapeAsync.
						for (int i = 0; i < operations.Count; i++)
						{
							Operation operation = operations[i];
							if (operation.GetText() != null && operation.GetText().GetFont() != null)
							{
								String fontName = operation.GetText().GetFont().GetBaseFont();
								if (!fontNames.Contains(fontName))
								{
									fontNames.Add(fontName);
								}
							}
						}
						for (int i = 0; i < fontNames.Count; i++)
						{
							// Unless embedAll is set, names that ParseFontName maps to non-zero
							// get a freshly loaded Type1 dictionary under a random "F" resource
							// name, and every operation using that font is renamed to it.
							if (!embedAll && PdfDocument2.ParseFontName(fontNames[i]) != 0)
							{
								FontDictionary font = new Type1FontDictionary();
								font.BaseFont = fontNames[i];
								font.FontFileName = "F" + PdfUtil.RandomIdText();
								await font.LoadAsync(this);
								foreach (Operation operation in operations)
								{
									if (UsesFont(operation, fontNames[i]))
									{
										operation.GetText().GetFontOperator().SetFontName(font.FontFileName);
										ConfigNode pageFonts = await operation.GetPage().GetFontsAsync();
										// Several operations on one page can share a font, so the
										// page's font dictionary gets the reference only once.
										if (!await pageFonts.ContainsAsync(font.FontFileName))
										{
											await PdfUtil.WriteNamedRefAsync(await operation.GetPage().GetFontsAsync(), this, font.ObjectNumber, font.GenerationNumber, font.FontFileName);
										}
									}
								}
							}
							else
							{
								// Otherwise the measurer is reset and fed all text drawn in this
								// font, so the character map and the shaped fonts cover exactly
								// those characters.
								TextMeasurer measurer = await FindFontAsync(fontNames[i]);
								measurer.Reset();
								foreach (Operation operation in operations)
								{
									if (UsesFont(operation, fontNames[i]))
									{
										measurer.Append(operation.GetText().GetValue());
									}
								}
								measurer.BuildCharMap();
								measurer.Text = "F" + PdfUtil.RandomIdText();
								fonts.Clear();
								transforms.Clear();
								await measurer.ShapeAsync(fonts, transforms, i, embedAll, imageIndexLimit);
								foreach (TransformBase transform in transforms)
								{
									// Only transforms at position 0 are applied, and only fonts
									// with object number 0, not yet written, are loaded.
									if (transform.Position == 0)
									{
										await transform.TransformAsync(this);
									}
								}
								foreach (FontDictionary font in fonts)
								{
									if (font.ObjectNumber == 0)
									{
										await font.LoadAsync(this);
									}
								}
								foreach (Operation operation in operations)
								{
									if (UsesFont(operation, fontNames[i]))
									{
										TextBuilder builder = new TextBuilder();
										measurer.WriteEncoded(operation.GetText().GetValue(), builder);
										operation.GetText().SetValue(builder.GetContent());
										// The index is taken before inserting. Inserting at
										// index+1 first and then at index keeps the pair around
										// the operation: with the operation at 4, the original Tf
										// goes to 5, the new Tf to 4, and the text moves to 5, so
										// the original font is restored after it.
										int index = operation.GetParent().GetChildren().IndexOf(operation);
										// With no font name set, the restoring Tf falls back to
										// the measurer's resource name.
										if (StringUtil.IsEmpty(operation.GetText().GetFontOperator().GetFontName()))
										{
											operation.GetText().GetFontOperator().SetFontName(measurer.Text);
										}
										FontOperator fontOperator = new FontOperator(operation.GetText().GetFontOperator().GetFontName(), operation.GetText().GetFontOperator().GetFontSize(), "Tf");
										operation.GetParent().InsertElement(index + 1, fontOperator);
										fontOperator = new FontOperator(measurer.Text, operation.GetText().GetFontOperator().GetFontSize(), "Tf");
										operation.GetParent().InsertElement(index, fontOperator);
										foreach (FontDictionary font in fonts)
										{
											// Shaped fonts without a resource name get no page
											// entry.
											if (font.FontFileName.Length > 0)
											{
												ConfigNode pageFonts = await operation.GetPage().GetFontsAsync();
												if (!await pageFonts.ContainsAsync(font.FontFileName))
												{
													await PdfUtil.WriteNamedRefAsync(await operation.GetPage().GetFontsAsync(), this, font.ObjectNumber, font.GenerationNumber, font.FontFileName);
												}
											}
										}
									}
								}
								Document.Log(130, "1.3");
							}
						}
					}
					finally
					{
						// The lists are emptied even when shaping or loading throws.
						fonts.Clear();
						transforms.Clear();
					}
				}
			}
			finally
			{
				operations.Clear();
			}
			foreach (ImageXObject image in ImageResources)
			{
				// Only images without a stream and without a label are written, under a random
				// "Im" label, so later calls skip them. Each page is searched only among its
				// direct children, and only its first matching XObjectOperator is renamed.
				if (image.GetStream() == null)
				{
					if (StringUtil.IsEmpty(image.Label))
					{
						image.Label = "Im" + PdfUtil.RandomIdText();
						await image.WriteAsync(this);
						foreach (PageRewriter page in Pages2)
						{
							bool found = false;
							foreach (Object child in page.GetChildren())
							{
								if (child is XObjectOperator && ((XObjectOperator)child).GetXObject() == image)
								{
									((XObjectOperator)child).SetXObjectName(image.Label);
									found = true;
									break;
								}
							}
							if (found)
							{
								await PdfUtil.WriteNamedRefAsync(await page.GetXObjectsAsync(), this, image.OffsetX, image.OffsetY, image.Label);
							}
						}
					}
				}
			}

			foreach (PageRewriter page in Pages2)
			{
				// Annotations are processed last, after font and image resources have been added
				// to the pages.
				await page.ProcessAnnotationsAsync(embedAll, pageIndex);
			}
    }

    private static bool UsesFont(Operation operation, String fontName)
    {
      return operation.GetText() != null && operation.GetText().GetFont() != null && operation.GetText().GetFont().GetBaseFont().Equals(fontName);
    }

    public List<PageRewriter> GetPages()
    {
      return Pages2;
    }

		/// <summary>
		/// Returns 0 for names ParseFontName recognises. Otherwise a cached dictionary-less font
		/// that can encode the text measures it. Failing that, the measurer from FindFontAsync
		/// does, and the text is appended without a reset, so it accumulates in that measurer.
		/// </summary>
		public async Task<int> GetGlyphCodeAsync(String text, String fontName)
		{
			int width = 0;
			if (PdfDocument2.ParseFontName(fontName) != 0)
			{
				width = 0;
			}
			else
			{
				PdfFont font = FindFontByName(fontName);
				if (font != null && font.CanEncode(text))
				{
					width = font.MeasureWidth(text);
				}
				else
				{
					TextMeasurer measurer = await FindFontAsync(fontName);
					measurer.Append(text);
					width = measurer.MeasureWidth(text);
				}
			}
			return width;
		}
	
	public PageRewriter CreatePage()
	{
	  return new PageRewriter(this);
	}

		/// <summary>
		/// Lets the async override call the base SaveAsync2; the attribute keeps the debugger from
		/// stopping inside this wrapper.
		/// </summary>
		[System.Diagnostics.DebuggerHidden]
    private async Task BaseSaveAsync()
    {
			await base.SaveAsync2();
    }
  }
}
