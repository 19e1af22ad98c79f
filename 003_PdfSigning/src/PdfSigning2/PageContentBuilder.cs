/*
 * Parses one page's content stream into this container tree, loads the page's font, XObject and
 * colour space resource names, and groups the page's rectangles into box collectors. ProcessPage
 * must run first, since the resource getters create missing dictionaries under the page dictionary
 * it stores. Fonts and XObjects are kept in two pairs of parallel lists, with the name and the
 * object at the same index. WriteContents adds resource entries for named ones the dictionaries
 * lack, and it writes back only when the modified flag is set; ProcessPage clears that flag, while
 * RemoveXObject and SetModified set it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
#pragma warning disable CS0168, CS0219, CS1591

namespace PdfSigning2
{
	internal class PageContentBuilder : ContentContainer2
    {
        private PageContentProcessor processor;
		
		private PdfDictionary pageDictionary;
		private PdfDictionary resources;
		private PdfDictionary fontResources;
        private PdfDictionary xObjectDictionary;
        private bool modified;
		
		/// <summary>
		/// Rectangles found while parsing, sorted by ProcessPage and handed out as is by
		/// GetGraphics.
		/// </summary>
		private List<RectangleOperator> rectangles = new List<RectangleOperator>();
        private List<BoxCollector> boxCollectors = new List<BoxCollector>();
        
		/// <summary>
		/// fontNames[i] is the resource name of fonts[i]; an empty name marks a font added without
		/// one, which WriteContents never enters into the resource dictionary. xObjectNames and
		/// xObjects pair up the same way.
		/// </summary>
		private List<string> fontNames = new List<string>();
        private List<FontInfo> fonts = new List<FontInfo>();
        private List<string> xObjectNames = new List<string>();
        private List<PdfImage> xObjects = new List<PdfImage>();
        private List<string> colorSpaceNames = new List<string>();
        
		public PageContentBuilder(PageContentProcessor processor) {
            this.processor = processor;
        }
		
		public override string Serialize() {
			return base.Serialize();
        }
		
		public PdfDictionary GetPageDictionary() {
			return pageDictionary;
        }
		
		/// <summary>
		/// Takes the text of direct text objects and marked content sections, each followed by
		/// CRLF, that come after a rectangle lying wholly inside the region, up to the next
		/// rectangle. Example: region 0,0,100,100 and a 50 by 20 rectangle at 10,10 ending at
		/// 60,30, so the text that follows is taken. Text before the first rectangle is never
		/// taken.
		/// </summary>
		public string GetTextInRegion(double x, double y, double width, double height) {
            StringBuilder sb = new StringBuilder();
			
			bool inRegion = false;
			foreach(ContentNode node in children) {
                if (node is RectangleOperator) {
                    inRegion = ((RectangleOperator)node).GetX() >= x && ((RectangleOperator)node).GetY() >= y && ((RectangleOperator)node).GetX() + ((RectangleOperator)node).GetWidth() <= x + width && ((RectangleOperator)node).GetY() + ((RectangleOperator)node).GetHeight() <= y + height;
                }
				
				if ((node is MarkedContentSection) & inRegion) {
                    sb.Append(((MarkedContentSection)node).GetText()).Append("\r\n");
                }
				else if ((node is TextObject) & inRegion) {
                    sb.Append(((TextObject)node).GetText()).Append("\r\n");
                }
            }
			
			return sb.ToString();
        }
		
		/// <summary>
		/// Looks up Resources through PdfHelper.FindInheritedAttribute. When it is a dictionary,
		/// registers each font dictionary under its key, each XObject entry passing the IsType
		/// check that guards the cast to PdfStream (only when loadXObjects is set), and each colour
		/// space key. A missing Font or XObject dictionary leaves its field null, so the getters
		/// create it on demand.
		/// </summary>
		private void LoadResources(bool loadXObjects) {
			PdfObject pageResources = PdfHelper.FindInheritedAttribute(pageDictionary, "Resources", true);
			if (pageResources is PdfDictionary) {
				SetResources((PdfDictionary)pageResources);
				
				PdfDictionary dictionary = GetResources().GetDictionary("Font", false);
				SetFontResources(dictionary);
				if (dictionary != null) {
					for (int i = 0; i < GetFontResources().GetCount(); i++) {
						PdfDictionary font = GetFontResources().GetDictionary(GetFontResources().GetKeyAt(i), false);
						if (font != null) {
                            AddFont(GetFontResources().GetKeyAt(i), font);
                        }
					}
				}
				
				dictionary = GetResources().GetDictionary("XObject", false);
				SetXObjectDictionary(dictionary);
				if (dictionary != null & loadXObjects) {
					for (int i = 0; i < GetXObjectDictionary().GetCount(); i++) {
						PdfObject xObject = GetXObjectDictionary().ResolveObjectAt(i, true);
						if (PdfObject.IsType(xObject, 13)) {
                            AddXObject(GetXObjectDictionary().GetKeyAt(i), (PdfStream)xObject);
                        }
					}
				}
                
                // Cleared first so HasCmykColorSpace sees only this load's colour space names.
                colorSpaceNames.Clear();
				dictionary = GetResources().GetDictionary("ColorSpace", false);
				if (dictionary != null) {
					for (int i = 0; i < dictionary.GetCount(); i++) {
						colorSpaceNames.Add(dictionary.GetKeyAt(i));
                    }
                }
			}
		}
		
		/// <summary>
		/// The page dictionary is stored before LoadResources reads it, and children, rectangles
		/// and collectors are cleared before parsing refills them. The flag is cleared last, so a
		/// freshly parsed page counts as unmodified.
		/// </summary>
		public void ProcessPage(PdfDictionary page, bool loadXObjects) {
			pageDictionary = page;
			
			children.Clear();
			rectangles.Clear();
            boxCollectors.Clear();
			
			LoadResources(loadXObjects);
			
			ContentStreamUtil.ParseContentStream(ContentStreamUtil.BytesToString(ContentStreamUtil.GetPageContent(page)), rectangles, this, this, processor);
			
			ContentStreamUtil.WrapWithGraphicsState(this);
			
			// Orders rectangles top to bottom, larger Y first because PDF y grows upward, then
			// left to right for equal Y.
			rectangles.Sort((RectangleOperator first, RectangleOperator second) => {
                if (first.GetY() < second.GetY()) {
                    return 1;
                }
                
                if (first.GetY() > second.GetY()) {
                    return -1;
                }
                
                if (first.GetX() > second.GetX()) {
                    return 1;
                }
				
				if (first.GetX() < second.GetX()) {
                    return -1;
                }
                
                return 0;
            });
			
            List<PositionedBox> line = null;
			BoxCollector collector = null;
			RectangleOperator current = null;
			
			// Groups neighbouring rectangles into box collectors made of lines. A group starts
			// only at a rectangle whose next one is on the same row (same Y and height, starting
			// at or right of its right edge) or directly below in the same column (same X and
			// width, top at or below its Y); other rectangles outside a group are skipped.
			for (int i = 0; i < rectangles.Count; i++) {
                current = rectangles[i];
                RectangleOperator next = i < rectangles.Count - 1 ? rectangles[i + 1] : null;
                
                if (collector == null) {
                    if (next == null || (next.GetY() != current.GetY() || !(next.GetX() >= current.GetX() + current.GetWidth()) || next.GetHeight() != current.GetHeight())
                        && (next.GetX() !=  current.GetX() || !(next.GetY() + next.GetHeight() <= current.GetY()) || next.GetWidth() != current.GetWidth())) {
                        continue;
                    }
                    
                    collector = CreateTextBlockGroup();
                    boxCollectors.Add(collector);
                }
				
                // A new line starts whenever Y changes, and the finished line is handed to the
                // collector first.
                if (line == null || current.GetY() != line[0].Y1) {
                    if (line != null) {
                        collector.AddLine(line);
                    }
                    line = new List<PositionedBox>();
                }
				
                // X and Y are stored as given, and width and height go into X2 and Y2 unchanged.
                PositionedBox box = collector.CreateBox();
                box.X1 = current.GetX();
                box.Y1 = current.GetY();
                box.X2 = current.GetWidth();
                box.Y2 = current.GetHeight();
                line.Add(box);
				
                // The group closes at the last rectangle, or when the next one has a different Y
                // and its top is more than one unit from this one's bottom. Example: Y 700
                // followed by Y 680 with height 20 gives a gap of 0 and continues; Y 650 with
                // height 20 gives 30 and closes.
                if (next == null || next.GetY() != current.GetY() && Math.Abs(current.GetY() - next.GetY() - next.GetHeight()) > 1) {
                    if (line != null) {
                        collector.AddLine(line);
                    }
					
                    collector = null;
                    line = null;
                }
            }
			
			modified = false;
        }
		
		/// <summary>
		/// Adds a text object with, in this order, a Tf font selector with no resource name and the
		/// style's size, a fill colour, a Td move to x and y, and a TJ showing the text. The CMYK k
		/// operator is used only when requested and the page has a colour space whose name ends in
		/// CMYK; otherwise rg gets the RGB colour.
		/// </summary>
		public void AddTextRun(string text, string x, string y, TextStyle style, bool useCmyk) {
			TextObject textObject = AddTextObject();
			
			SetFontOperator fontSelector = textObject.AddFontSelector("", style.GetFontSize(), "Tf");
			
			if (useCmyk && HasCmykColorSpace()) {
				textObject.AddNamedOperator("k", style.ToCmykColor());
            }
			else {
                textObject.AddNamedOperator("rg", style.GetRgbColor());
            }
			
            TextOperand operand = CreateTextRun("", fontSelector);
			operand.SetDecodedText(text);
			operand.SetFontInfo(GetOrAddFont(style.GetFontName()));
            string[] noOperands;
            string[] positionOperands;
            positionOperands = new string[] {x, y};
            textObject.AddOperator("Td", positionOperands, null);
			noOperands = null;
            textObject.AddOperator("TJ", noOperands, operand);
        }
		
		/// <summary>
		/// Writes the whole serialized tree as the page content. A Contents entry that resolves to
		/// one stream is reused and padded only when pad is set and mode is 2. Any other value, or
		/// none, is replaced by a reference to a new stream, padded whenever pad is set.
		/// </summary>
		public void WriteContents(bool pad, int mode) {
			if (!modified) {
                return;
            }
            
            PdfObject contents = pageDictionary.GetValue("Contents");
			if (contents is PdfReference && ((PdfReference)contents).ResolveTarget() != null) {
                contents = ((PdfReference)contents).ResolveTarget().GetValue();
            }
			
			PdfStream stream;
			
			if (contents is PdfStream) {
                stream = (PdfStream) contents;
				if (pad && mode == 2) {
                    stream.SetEndPadding(PdfConstants.EndOfLineBytes);
                }
            }
			else {
				stream = PdfStream.Create(processor.Document);
				if (pad) {
                    stream.SetEndPadding(PdfConstants.EndOfLineBytes);
                }
				
				PdfDictionary streamDictionary = PdfDictionary.Create(processor.Document);
				stream.SetDictionary(streamDictionary);
				
				// AddObject is given zero for both numbers; the ones actually used are read back
				// from the returned indirect object and written into the new reference.
				int objectNumber = 0;
				int generation = 0;
				
				PdfIndirectObject indirect = processor.AddObject(stream, objectNumber, generation);
				objectNumber = indirect.ObjectNumber;
				generation = indirect.Generation;
				
				PdfReference reference = PdfReference.Create(processor.Document);
				PdfHelper.WriteObjectNumbers(processor, objectNumber, generation, reference);
				
				pageDictionary.SetValue("Contents", reference);
			}
            
            TextBuilder builder = new TextBuilder();
            builder.Append(Serialize());
            stream.SetData(builder.ToBytes());

            // The new bytes are set without encoding, so an existing Filter entry is removed; in
            // incremental mode the stream then goes through PdfHelper.ApplyFlateFilter.
            if (stream.GetDictionary().GetValue("Filter") != null) {
				stream.GetDictionary().RemoveKey("Filter");
                if (processor.IsIncremental) {
                    PdfHelper.ApplyFlateFilter(stream, false);
                }
            }
			
			// For each named font or image whose name the resource dictionary lacks, adds an
			// indirect reference and raises the target object's reference count; empty names are
			// skipped.
			for(int i = 0; i < fontNames.Count; i++) {
				string fontName = fontNames[i];
				if (!StringHelper.IsNullOrEmpty(fontName) && GetFontResources().GetValue(fontName) == null) {
					PdfIndirectObject fontObject = (PdfIndirectObject)fonts[i].GetFontDictionary().Parent;
					PdfHelper.AddReferenceEntry(GetFontResources(), processor, fontObject.ObjectNumber, fontObject.Generation, fontName);
					fontObject.IncrementRefCount();
				}
			}				
			
			for(int i = 0; i < xObjectNames.Count; i++) {
                string xObjectName = xObjectNames[i];
                if (!StringHelper.IsNullOrEmpty(xObjectName) && GetXObjectDictionary().GetValue(xObjectName) == null) {
                    PdfIndirectObject imageObject = (PdfIndirectObject)xObjects[i].GetStream().Parent;
                    PdfHelper.AddReferenceEntry(GetXObjectDictionary(), processor, imageObject.ObjectNumber, imageObject.Generation, xObjectName);
                    imageObject.IncrementRefCount();
                }
            }

            if (stream.Parent is PdfIndirectObject) {
                ((PdfIndirectObject)stream.Parent).IncrementRefCount();
            }
			if (pageDictionary.Parent is PdfIndirectObject) {
                ((PdfIndirectObject)pageDictionary.Parent).IncrementRefCount();
			}
		}

        #region Content 
        
        public List<RectangleOperator> GetGraphics() {
            return rectangles;
        }

        public List<BoxCollector> GetTextBlocks() {
            return boxCollectors;
        }
        
		public List<string> GetColorSpaceNames() {
			return colorSpaceNames;
        }

        #endregion
		public PageContentProcessor GetDocument() {
			return processor;
		}

        #region Asset 

        public bool IsModified() {
            return modified;
        }

        public void SetModified(bool value) {
            modified = value;
        }

        /// <summary>
        /// True when any colour space name ends in CMYK, ignoring case; AddTextRun uses this to
        /// pick k over rg.
        /// </summary>
        public bool HasCmykColorSpace() {
			for (int i = 0; i < colorSpaceNames.Count; i++) {
				if (colorSpaceNames[i].ToUpper(CultureInfo.InvariantCulture).EndsWith("CMYK", StringComparison.OrdinalIgnoreCase)) {
					return true;
                }
            }
			
            return false;
        }

        public FontInfo AddFont(string name, PdfDictionary fontDictionary) {
            FontInfo font = processor.GetOrCreateFont(fontDictionary);
            fontNames.Add(name);
            fonts.Add(font);
            return font;
        }

        public FontInfo FindFont(string name) {
            int index = fontNames.IndexOf(name);
            if (index < 0) {
                return null;
            }
            return fonts[index];
        }

        /// <summary>
        /// Looks for a font with this base name at processor level; only when none exists is an
        /// unnamed entry with no dictionary added to this page's lists, so WriteContents makes no
        /// resource entry for it.
        /// </summary>
        public FontInfo GetOrAddFont(string baseFontName) {
            FontInfo font = processor.FindFontByName(baseFontName);
            if (font == null) {
                font = AddFont("", null);
                font.SetBaseFontName(baseFontName);
            }
            return font;
        }

        /// <summary>
        /// Reverse lookup by dictionary reference; returns an empty string when the dictionary was
        /// never registered.
        /// </summary>
        public string GetFontName(PdfDictionary fontDictionary) {
            for (int i = 0; i < fonts.Count; i++) {
                if (fonts[i].GetFontDictionary() == fontDictionary) {
                    return fontNames[i];
                }
            }
            return "";
        }
		
		/// <summary>
		/// Created on first use under the page resources, which in turn are created under the page
		/// dictionary, so ProcessPage must have stored that dictionary.
		/// </summary>
		public PdfDictionary GetFontResources() {
			if (fontResources == null) {
				fontResources = PdfDictionary.Create(processor.Document);
				GetResources().AddEntry("Font", fontResources);
				fontResources.SetAutoRebuild(true);
			}
			
			return fontResources;
		}
		
		public void SetFontResources(PdfDictionary dictionary) {
            fontResources = dictionary;
        }

        /// <summary>
        /// Registers the image under an empty name, so WriteContents adds no XObject entry for it.
        /// </summary>
        public PdfImage AddShadingResource(EmbeddedImage image) {
            PdfImage xObject = processor.AddXObject(image);
            xObjectNames.Add("");
            xObjects.Add(xObject);
            return xObject;
        }

        public PdfImage AddXObject(string name, PdfStream stream) {
            PdfImage xObject = processor.GetOrCreateXObject(stream);
            xObjectNames.Add(name);
            xObjects.Add(xObject);
            return xObject;
        }

        public PdfStream FindXObject(string name) {
            int index = xObjectNames.IndexOf(name);
            if (index < 0) {
                return null;
            }
            return xObjects[index].GetStream();
        }

        public string GetXObjectName(PdfStream stream) {
            for (int i = 0; i < xObjects.Count; i++) {
                if (xObjects[i].GetStream() == stream) {
                    return xObjectNames[i];
                }
            }
            return "";
        }

        public PdfImage GetXObjectEntry(string name) {
            int index = xObjectNames.IndexOf(name);
            if (index < 0) {
                return null;
            }
            return xObjects[index];
        }

        /// <summary>
        /// Removes direct children that draw this image, walking backwards so removals do not shift
        /// indexes still to be visited, then drops its resource entry and list slots. An XObject
        /// dictionary left empty is removed from the resources and the field cleared, so
        /// GetXObjectDictionary creates a fresh one later. An image not registered here leaves the
        /// resources and the modified flag unchanged.
        /// </summary>
        public void RemoveXObject(PdfImage image) {
            int index;
            
            for (int i = GetChildren().Count - 1; i >= 0; i--) {
                object child = GetChildren()[i];
                if(child is XObjectOperator && ((XObjectOperator)child).GetImage() == image) {
                    GetChildren().RemoveAt(i);
                }
            }
            index = xObjects.IndexOf(image);
            if(index >=0) {
                if (xObjectDictionary != null && image.GetStream() != null) {
                    xObjectDictionary.RemoveKey(xObjectNames[index]);
                    xObjectDictionary.SetAutoRebuild(true);
                    if (xObjectDictionary.GetCount() == 0) {
                        GetResources().RemoveValue(xObjectDictionary);
                        GetResources().SetAutoRebuild(true);
                        xObjectDictionary = null;
                    }
                }
                xObjects.RemoveAt(index);
                xObjectNames.RemoveAt(index);
                modified = true;
            }
        }
		
		/// <summary>
		/// Created and attached to the resources on first use, as with GetFontResources.
		/// </summary>
		public PdfDictionary GetXObjectDictionary() {
			if (xObjectDictionary == null) {
				xObjectDictionary = PdfDictionary.Create(processor.Document);
				GetResources().AddEntry("XObject", xObjectDictionary);
				xObjectDictionary.SetAutoRebuild(true);
			}
			
			return xObjectDictionary;
		}
		
		public void SetXObjectDictionary(PdfDictionary dictionary) {
            xObjectDictionary = dictionary;
        }

        #endregion

		public TextOperand CreateTextRun(string name, SetFontOperator fontSelector) {
			return new TextOperand(this, name, fontSelector);
        }
		
		public BoxCollector CreateTextBlockGroup() {
			return new BoxCollector(this);
        }
		
		/// <summary>
		/// Creates an empty Resources dictionary on the page when none was loaded, which needs the
		/// page dictionary stored by ProcessPage.
		/// </summary>
		public PdfDictionary GetResources() {
			if (resources == null) {
				resources = PdfDictionary.Create(processor.Document);
				pageDictionary.AddEntry("Resources", resources);
				resources.SetAutoRebuild(true);
			}
			
			return resources;
		}
		
		public void SetResources(PdfDictionary dictionary) {
            resources = dictionary;
        }
    }
}
