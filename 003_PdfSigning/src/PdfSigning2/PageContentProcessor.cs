/*
 * Extends the signer with parsed page content: Reset2 rebuilds one PageContentBuilder per page
 * index, and the processor keeps the font information and image XObjects those builders share.
 * SubstituteFonts walks all builders, finds text operators whose font is known only by name (or
 * that were marked), writes font objects for them, re-encodes their text and brackets each one
 * with Tf operators, then writes pending images and finally each page's contents. MeasureText
 * gives text widths from the same font data.
 */
using System;
using System.Collections.Generic;
namespace PdfSigning2 {
internal class PageContentProcessor : AcroFormSigner{
	internal List<PageContentBuilder> contentStreams = new List<PageContentBuilder>();
	internal List<FontInfo> fontInfos = new List<FontInfo>();
	internal string resourceId = "";
	internal List<PdfImage> xObjects = new List<PdfImage>();	
	protected internal AnnotationList resourceMap = new AnnotationList();
	internal bool forceSpacing;
	internal PageContentProcessor(IChainBuilder parserDelegate) {
	    SetHandlerFactory(parserDelegate);
	    resourceId = PdfHelper.GetRandomName();
	}
	/// <summary>
	/// Fonts are matched by dictionary reference, not by content, so each dictionary object gets
	/// one FontInfo; passing null matches the first entry created without a dictionary.
	/// </summary>
	protected internal FontInfo GetOrCreateFont(PdfDictionary dictionary) {
		FontInfo tagged = FindFont(dictionary);
		if (tagged == null) {
			tagged = new FontInfo(dictionary);
			fontInfos.Add(tagged);
		}
		return tagged;
	}
	protected internal FontInfo FindFont(PdfDictionary dictionary) {
		foreach (FontInfo tagged in fontInfos) {
	        if (tagged.GetFontDictionary() == dictionary) {
	        	return tagged;
	        }
		}
		return null;
	}
	internal FontInfo FindFontByName(string name) {
		foreach (FontInfo tagged in fontInfos) {
	        // Only fonts without a dictionary are considered, so a page font with the same base
	        // name never matches here.
	        if (tagged.GetFontDictionary() == null && tagged.GetBaseFontName().Equals(name)) {
	        	return tagged;
	        }
		}
		return null;
	}
	/// <summary>
	/// Unlike GetOrCreateXObject, this doesn't add the image to resourceMap.
	/// </summary>
	protected internal PdfImage AddXObject(EmbeddedImage source) {
		PdfImage image = new PdfImage(source);
    	xObjects.Add(image);
    	return image;
	}
	/// <summary>
	/// Reuses an image by stream reference; a new one is also wrapped in an EmbeddedImage and added
	/// to resourceMap.
	/// </summary>
	protected internal PdfImage GetOrCreateXObject(PdfStream stream) {
		PdfImage image = FindXObject(stream);
		if (image == null) {
	    	image = new PdfImage(stream);
	    	xObjects.Add(image);
	    	if (resourceMap != null) {
	    		resourceMap.AddItem(new EmbeddedImage(image));
	    	}
		}
		return image;
	}
	internal AnnotationList GetResourceMap() {
		return resourceMap;
	}
	protected internal PdfImage FindXObject(PdfStream stream) {
		if (stream == null) {
			return null;
		}
		foreach (PdfImage image in xObjects) {
	        if (image.GetStream() == stream) {
	        	return image;
	        }
		}
		return null;
	}
	internal void ClearXObjects() {
		xObjects.Clear();
		if (resourceMap != null) {
			resourceMap.Clear();
		}
	}
    public override void Reset2()
    {
        base.Reset2();
        // When encrypted without IncludeFieldNames, this returns before anything is cleared, so
        // the previous builders and caches stay as they were.
        if (IsEncrypted && !IncludeFieldNames)
        {
            return;
        }
        // Fonts and images are cleared before parsing so entries from an earlier call aren't
        // reused.
        contentStreams.Clear();
        fontInfos.Clear();
        ClearXObjects();

        for (int i = 0; i < GetAttachmentCount(); i++)
        {
            PageContentBuilder currentPage = CreateContentStream();
            contentStreams.Add(currentPage);
            currentPage.ProcessPage(Pages[i].Dictionary, forceSpacing);
        }
    }
	/// <summary>
	/// Recurses only into TextObject and ContentContainer2 nodes. A Tj or TJ is taken when its font
	/// info has no dictionary (a font known only by name) and its decoded text isn't empty; any
	/// other operator is taken only when marked.
	/// </summary>
	private void CollectTextOperators(ContentContainer container, List<ContentOperator> tokens) {
    	foreach (object token in container.GetChildren()) {
    	    if (token is TextObject) {
    	        CollectTextOperators((TextObject)token, tokens);
    	    } else if (token is ContentContainer2) {
    	        CollectTextOperators((ContentContainer2)token, tokens);
    	    } else if (token is ContentOperator) {
    	    	ContentOperator tj = (ContentOperator)token;
                if ("TJ".Equals(tj.GetOperatorName()) || "Tj".Equals(tj.GetOperatorName())) {
                    if (tj.GetTextOperand().GetFontInfo() != null && tj.GetTextOperand().GetFontInfo().GetFontDictionary() == null)
                    {
                        if (tj.GetTextOperand().GetDecodedText().Length > 0)
                        {
                            tokens.Add(tj);
                            // continue keeps an operator that already qualified from being added a
                            // second time by the marked check.
                            continue;
                        }
                    }
                }

    	        if (tj.IsMarked()) {
    	        	tokens.Add(tj);
    	        }
    	    }
    	}
	}
	internal void SubstituteFonts(bool embedStandardFonts, int writeOptions, int layoutOptions) {
    	List<ContentOperator> textTokens = new List<ContentOperator>();
    	try {
    	    foreach (PageContentBuilder page in contentStreams) {
    	        CollectTextOperators(page, textTokens);
    	    }
    	    if (textTokens.Count > 0) {
    	        // Distinct base font names across all collected operators, in first-seen order;
    	        // the index i into this list is passed to Layout.
    	        List<string> embedFonts = new List<string>();
    	        List<FontDictionary> t3Resources = new List<FontDictionary>();
    	        List<ObjectWriterBase> t3Shapes = new List<ObjectWriterBase>();
    	        try {
    	        	foreach (ContentOperator token in textTokens) {
	    	        	if (token.GetTextOperand().GetFontInfo() != null) {
	    	                string fn = token.GetTextOperand().GetFontInfo().GetBaseFontName();
	    	                if (!embedFonts.Contains(fn)) {
	    	                	embedFonts.Add(fn);
	    	                }
	    	        	}
    	        	}
    	        	for (int i = 0; i < embedFonts.Count; i++) {
    	        		// A standard font that isn't embedded needs no glyph data: a Type1Font
    	        		// with a fresh alias is written, each matching operator is pointed at that
    	        		// alias, and the alias is added once to each owning page's font resources.
    	        		if (!embedStandardFonts && AcroFormSigner.ParseStandardFont(embedFonts[i]) != 0) {
    	       				FontDictionary t3 = new Type1Font();
	                        t3.BaseFontName = embedFonts[i];
	                        t3.Alias = "F" + PdfHelper.GenerateRandomId();
	                        t3.WriteObject(this);
	                        foreach (ContentOperator token in textTokens) {
	                            if (token.GetTextOperand().GetFontInfo() != null && token.GetTextOperand().GetFontInfo().GetBaseFontName().Equals(embedFonts[i])) {
	                            	token.GetTextOperand().GetFontSelector().SetFontName(t3.Alias);
	                            	if (!token.GetOwnerBlock().GetFontResources().ContainsKey(t3.Alias)) {
	                            		PdfHelper.AddReferenceEntry(token.GetOwnerBlock().GetFontResources(), this, t3.ObjectNumber, t3.Generation, t3.Alias);
	                            	}
	                            }
	                        }
	    	        		continue;
    	        		}
    	        		// The shaper is reset and fed every matching operator's text before
    	        		// Prepare, so the laid-out font covers all characters it must show.
    	        		TextShaper embedFont = GetOrLoadFont(embedFonts[i]);
	                    embedFont.Reset();
	                    foreach (ContentOperator token in textTokens) {
	                        if (token.GetTextOperand().GetFontInfo() != null && token.GetTextOperand().GetFontInfo().GetBaseFontName().Equals(embedFonts[i])) {
	                            embedFont.AppendText(token.GetTextOperand().GetDecodedText());	
	                        }
	                    }
	                    embedFont.Prepare();
	                    embedFont.Features = "F" + PdfHelper.GenerateRandomId();
	                    t3Resources.Clear();
	                    t3Shapes.Clear();
	                    embedFont.Layout(t3Resources, t3Shapes, i, embedStandardFonts, layoutOptions);
	                    foreach (ObjectWriterBase shape in t3Shapes) {
	                    	// Only objects still at object number 0 are written; ones that already
	                    	// have a number are left alone.
	                    	if (shape.ObjectNumber == 0) {
	                        	shape.WriteObject(this);
	                        }
	                    }
	                    foreach (FontDictionary t3 in t3Resources) {
	                    	if (t3.ObjectNumber == 0) {
	                        	t3.WriteObject(this);
	                        }
	                    }
	                    foreach (ContentOperator token in textTokens) {
	                        if (token.GetTextOperand().GetFontInfo() != null && token.GetTextOperand().GetFontInfo().GetBaseFontName().Equals(embedFonts[i])) {
	                            TextBuilder encoded = new TextBuilder();
                                // The text is re-encoded as glyph codes for the new font and
                                // replaces the raw text, which also clears the cached decoded
                                // text.
                                embedFont.WriteGlyphString(token.GetTextOperand().GetDecodedText(), encoded);
                                token.GetTextOperand().SetRawText(encoded.AsString());
	                            int j = token.GetParent().GetChildren().IndexOf(token);
	                            // With no font name on the selector, the new alias is used so the
	                            // restoring Tf still names a font.
	                            if (StringHelper.IsNullOrEmptyText(token.GetTextOperand().GetFontSelector().GetFontName())) {
	                            	token.GetTextOperand().GetFontSelector().SetFontName(embedFont.Features);
	                            }
	                            SetFontOperator synthesizedFontName = new SetFontOperator(token.GetTextOperand().GetFontSelector().GetFontName(), token.GetTextOperand().GetFontSelector().GetFontSize(), "Tf");
	                            // The Tf after the operator goes in first, at j + 1, so j still
	                            // points at the operator when the Tf selecting the new font is
	                            // inserted before it; the result is new-font Tf, text,
	                            // original-font Tf.
	                            token.GetParent().InsertChild(j + 1, synthesizedFontName);
	                            synthesizedFontName = new SetFontOperator(embedFont.Features, token.GetTextOperand().GetFontSelector().GetFontSize(), "Tf");
	                            token.GetParent().InsertChild(j, synthesizedFontName);
	                            foreach (FontDictionary t3 in t3Resources) {
	                                if (t3.Alias.Length > 0 && !token.GetOwnerBlock().GetFontResources().ContainsKey(t3.Alias)) {
	                                    PdfHelper.AddReferenceEntry(token.GetOwnerBlock().GetFontResources(), this, t3.ObjectNumber, t3.Generation, t3.Alias);
	                                }
	                            }
	                        }
	                    }
	                    Document.UpgradeVersion(130, "1.3");
    	        	}
    	        }
    	        finally {
    	        	t3Resources.Clear();
    	        	t3Shapes.Clear();
    	        }
    	    }
    	}
    	finally {
    		textTokens.Clear();
    	}
    	foreach (PdfImage image in xObjects) {
       		// Images with no stream and no name yet get a random "Im" name and are written now.
       		if (image.GetStream() == null && StringHelper.IsNullOrEmptyText(image.Comment)) {
				image.Comment = "Im" + PdfHelper.GenerateRandomId();
				image.Write(this);
				foreach (PageContentBuilder page in contentStreams) {
					bool found = false;
					// Only direct children of each page are searched; the first XObjectOperator
					// using the image is renamed, and the page's XObject dictionary gets a
					// reference only when one was found.
					foreach (object token in page.GetChildren()) {
						if (token is XObjectOperator && ((XObjectOperator)token).GetImage() == image) {
							((XObjectOperator)token).SetResourceName(image.Comment);
							found = true;
							break;
						}
					}
					if (found) {
						PdfHelper.AddReferenceEntry(page.GetXObjectDictionary(), this, image.ObjectNumber, image.Generation, image.Comment);
					}
				}
       		}
    	}
    	// Page contents are written last, after all font and image changes above are in the trees.
    	foreach (PageContentBuilder page in contentStreams) {
    		page.WriteContents(embedStandardFonts, writeOptions);
    	}
	}
	protected internal List<PageContentBuilder> GetContentStreams() {
		return contentStreams;
	}
	protected internal int MeasureText(string text, string fontName) {
		// Fonts for which ParseStandardFont returns nonzero measure as 0 here.
		if (!(ParseStandardFont(fontName) == 0)) {
			return 0;
		}
		FontInfo font = FindFontByName(fontName);
		// A by-name font whose map covers the text is measured from its widths table; otherwise
		// the shaper measures it.
		if (font != null && font.CanEncode(text)) {
			return font.MeasureWidth(text);
		}
		TextShaper embedFont = GetOrLoadFont(fontName);
		// The text is appended to the shared shaper before measuring, the same call
		// SubstituteFonts uses to feed it.
		embedFont.AppendText(text);
		return embedFont.MeasureAdvance(text);
	}
	internal PageContentBuilder CreateContentStream() {
		return new PageContentBuilder(this);
	}
}
}
