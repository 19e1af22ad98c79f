/*
 * Builds the appearance stream tree for a signature widget and writes the fonts, encodings and
 * images that tree needs. The widget's AP entry gets a normal stream N that draws FRM. FRM draws
 * the layer forms n0 to n3, with n1 and n3 only when PageState.UseLayers is set, and n2 holds the
 * visible content. Before n2 is filled, field and operation font settings are resolved to aliased
 * Type1 fonts or TextShaper instances, and extra glyphs go into a shared encoding from code 128
 * upward. The finally block cuts the page state's font and resource lists back to their entry
 * lengths.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning2 {
    internal partial class AcroFormSigner: CloneableBase, IDigestPipeline {
        /// <summary>
        /// width and height are the widget size in unrotated space. A rotation of 90, 180 or 270
        /// selects a rotation matrix for n2, and any other value is drawn unrotated. glyphCodes is
        /// filled by CollectUsedGlyphs, which receives maxGlyphs. It is read again for glyph names,
        /// font widths and drawing. subsetFonts and layoutOption are only passed through to
        /// TextShaper.Layout.
        /// </summary>
        void WritePageForms(PdfSignature signature, PdfDictionary widget, double width, double height, int rotation, int[] glyphCodes, int maxGlyphs, bool subsetFonts, int layoutOption) {
            int i;
            int fontCount = 0;
            int fontObjectCount = 0;
            IList<TextShaper> shapers = new List<TextShaper>();
            // The finally block trims Fonts and Resources back to these entry counts, so anything
            // appended below only lasts for this call.
            fontCount = signature.PageState.Fonts.Count;
            fontObjectCount = signature.PageState.Resources.Count;
            try {
                PdfDictionary appearanceDict = PdfDictionary.Create(this.Document);
                appearanceDict.SetAutoRebuild(true);
                // Any existing appearance dictionary is dropped, so the widget ends with the
                // single AP entry built here.
                if (widget.ContainsKey("AP")) {
                    widget.RemoveKey("AP");
                }
                widget.AddEntry("AP", appearanceDict);
                PdfStream normalStream = PdfStream.Create(this.Document);
                PdfHelper.InitStreamFromReference(this.Document, normalStream);
                // N is stored as an indirect reference under the key N of the new AP dictionary.
                PdfHelper.AddElementReference(appearanceDict, this, normalStream, "N");
                PdfDictionary normalDict = normalStream.GetDictionary();
                normalDict.SetName("Subtype", "Form", false);
                // This is the identity matrix 1 0 0 1 0 0, so N draws in the widget's own
                // coordinates. The bounding box below runs from 0,0 to width,height.
                PdfArray matrix = PdfArray.Create(this.Document);
                matrix.AddDouble(1.0);
                matrix.AddDouble(0);
                matrix.AddDouble(0);
                matrix.AddDouble(1.0);
                matrix.AddDouble(0);
                matrix.AddDouble(0);
                matrix.SetFormatted(true);
                normalDict.AddEntry("Matrix", matrix);
                normalDict.SetName("Type", "XObject", false);
                PdfArray bbox = PdfArray.Create(this.Document);
                bbox.AddDouble(0);
                bbox.AddDouble(0);
                bbox.AddDouble(width);
                bbox.AddDouble(height);
                bbox.SetFormatted(true);
                normalDict.AddEntry("BBox", bbox);
                normalDict.SetInteger("FormType", 1, false);
                PdfDictionary resources = PdfDictionary.Create(this.Document);
                PdfDictionary xObjects = PdfDictionary.Create(this.Document);
                PdfStream frmStream = PdfStream.Create(this.Document);
                PdfHelper.InitStreamFromReference(this.Document, frmStream);
                // FRM is registered as an XObject of N so that N's content can invoke it by that
                // name.
                PdfHelper.AddElementReference(xObjects, this, frmStream, "FRM");
                xObjects.SetAutoRebuild(true);
                resources.AddEntry("XObject", xObjects);
                PdfArray procSet = PdfArray.Create(this.Document);
                procSet.AddName("PDF");
                procSet.SetFormatted(true);
                resources.AddEntry("ProcSet", procSet);
                resources.SetAutoRebuild(true);
                normalDict.AddEntry("Resources", resources);
                TextBuilder builder = new TextBuilder();
                // N's whole content is one save/restore pair that draws FRM with an identity
                // transform.
                builder.SetText("q 1 0 0 1 0 0 cm /FRM Do Q\r\n");
                normalStream.SetData(builder.ToBytes());
                PdfDictionary frmDict = frmStream.GetDictionary();
                frmDict.SetName("Subtype", "Form", false);
                // FRM repeats N's identity matrix and its width by height box, so both forms cover
                // the same area.
                matrix = PdfArray.Create(this.Document);
                matrix.AddDouble(1.0);
                matrix.AddDouble(0);
                matrix.AddDouble(0);
                matrix.AddDouble(1.0);
                matrix.AddDouble(0);
                matrix.AddDouble(0);
                matrix.SetFormatted(true);
                frmDict.AddEntry("Matrix", matrix);
                frmDict.SetName("Type", "XObject", false);
                bbox = PdfArray.Create(this.Document);
                bbox.AddDouble(0);
                bbox.AddDouble(0);
                bbox.AddDouble(width);
                bbox.AddDouble(height);
                bbox.SetFormatted(true);
                frmDict.AddEntry("BBox", bbox);
                frmDict.SetInteger("FormType", 1, true);
                resources = PdfDictionary.Create(this.Document);
                xObjects = PdfDictionary.Create(this.Document);
                PdfStream layer0 = PdfStream.Create(this.Document);
                // n0 is always created. Its content is a DSBlank comment with no drawing
                // operators, and it is set further down once the builder is free.
                BuildFormXObject(layer0);
                PdfHelper.AddElementReference(xObjects, this, layer0, "n0");
                PdfStream layer2;
                TextBuilder line1;
                TextBuilder line2;
                TextBuilder line3;
                TextBuilder line4;
                TextBuilder line5;
                IList<string> extraLines;
                bool needFonts;
                bool needEncoding;
                int[] glyphCount;
                // n1 and n3 exist only in layered mode. Their content is a DSBlank or DSUnknown
                // comment, so they draw nothing by themselves.
                if (signature.PageState.UseLayers) {
                    PdfStream layer1 = PdfStream.Create(this.Document);
                    BuildFormXObject(layer1);
                    PdfHelper.AddElementReference(xObjects, this, layer1, "n1");
                    // SetText overwrites the shared builder each time. Each stream's bytes must
                    // therefore be taken with ToBytes before the builder is reused.
                    builder.SetText("% DSBlank\r\n\r\n");
                    layer1.SetData(builder.ToBytes());
                }
                layer2 = PdfStream.Create(this.Document);
                PdfHelper.InitStreamFromReference(this.Document, layer2);
                // n2 receives the text drawing or the raw ImageData set at the end of the method.
                PdfHelper.AddElementReference(xObjects, this, layer2, "n2");
                if (signature.PageState.UseLayers) {
                    PdfStream layer3 = PdfStream.Create(this.Document);
                    BuildFormXObject(layer3);
                    PdfHelper.AddElementReference(xObjects, this, layer3, "n3");
                    builder.SetText("% DSUnknown\r\n\r\n");
                    layer3.SetData(builder.ToBytes());
                }
                xObjects.SetAutoRebuild(true);
                resources.AddEntry("XObject", xObjects);
                procSet = PdfArray.Create(this.Document);
                procSet.AddName("PDF");
                procSet.SetFormatted(true);
                resources.AddEntry("ProcSet", procSet);
                resources.SetAutoRebuild(true);
                frmDict.AddEntry("Resources", resources);
                // In layered mode FRM draws n0 and n2 at identity, and n1 and n3 through
                // LayerMatrix. When LayerMatrix is empty it uses 0.25 0 0 0.25 0 0, which draws
                // them at a quarter size from the origin. For a 200 by 80 widget that is a 50 by
                // 20 area.
                if (signature.PageState.UseLayers) {
                    builder.SetText("q 1 0 0 1 0 0 cm /n0 Do Q\r\nq ");
                    string layerMatrix;
                    if (signature.PageState.LayerMatrix.Length > 0) {
                        layerMatrix = signature.PageState.LayerMatrix;
                    } else {
                        layerMatrix = "0.25 0 0 0.25 0 0";
                    }
                    builder.Append(layerMatrix);
                    builder.Append(" cm /n1 Do Q\r\nq 1 0 0 1 0 0 cm /n2 Do Q\r\nq ");
                    builder.Append(layerMatrix);
                    builder.Append(" cm /n3 Do Q\r\n\r\n");
                    frmStream.SetData(builder.ToBytes());
                } else {
                    // Without layers FRM only invokes n0 and n2, matching the XObjects registered
                    // above.
                    builder.SetText("q 1 0 0 1 0 0 cm /n0 Do Q\r\nq 1 0 0 1 0 0 cm /n2 Do Q\r\n\r\n");
                    frmStream.SetData(builder.ToBytes());
                }
                // This is set only after FRM's content has been copied out, because both use the
                // same builder.
                builder.SetText("% DSBlank\r\n\r\n");
                layer0.SetData(builder.ToBytes());
                PdfDictionary layer2Dict = layer2.GetDictionary();
                layer2Dict.SetName("Subtype", "Form", false);
                matrix = PdfArray.Create(this.Document);
                // The n2 matrix maps the rotated content box back onto the width by height widget.
                // For 90 it sends a point x,y to y, height minus x, so the box 0..height by
                // 0..width lands on 0..width by 0..height. For 180 it flips both axes about
                // width,height. For 270 it sends x,y to width minus y, x.
                if (rotation == 90) {
                    matrix.AddDouble(0);
                    matrix.AddDouble(-1.0);
                    matrix.AddDouble(1.0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(height);
                } else if (rotation == 180) {
                    matrix.AddDouble(-1.0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(-1.0);
                    matrix.AddDouble(width);
                    matrix.AddDouble(height);
                } else if (rotation == 270) {
                    matrix.AddDouble(0);
                    matrix.AddDouble(1.0);
                    matrix.AddDouble(-1.0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(width);
                    matrix.AddDouble(0);
                } else {
                    matrix.AddDouble(1.0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(1.0);
                    matrix.AddDouble(0);
                    matrix.AddDouble(0);
                }
                matrix.SetFormatted(true);
                layer2Dict.AddEntry("Matrix", matrix);
                layer2Dict.SetName("Type", "XObject", false);
                bbox = PdfArray.Create(this.Document);
                // A certified signature insets n2's box by one unit on each side. For a 200 by 50
                // widget at rotation 0 this gives 1 1 199 49. At 90 or 270 the width and height
                // swap, giving 1 1 49 199.
                if (signature.PageState.IsCertified) {
                    bbox.AddDouble(1.0);
                    bbox.AddDouble(1.0);
                    if (rotation % 180 == 90) {
                        bbox.AddDouble(height - 1);
                        bbox.AddDouble(width - 1);
                    } else {
                        bbox.AddDouble(width - 1);
                        bbox.AddDouble(height - 1);
                    }
                } else {
                    // An uncertified box starts at the origin and uses the full size, swapped in
                    // the same way for 90 and 270.
                    bbox.AddDouble(0);
                    bbox.AddDouble(0);
                    if (rotation % 180 == 90) {
                        bbox.AddDouble(height);
                        bbox.AddDouble(width);
                    } else {
                        bbox.AddDouble(width);
                        bbox.AddDouble(height);
                    }
                }
                bbox.SetFormatted(true);
                layer2Dict.AddEntry("BBox", bbox);
                layer2Dict.SetInteger("FormType", 1, true);
                resources = PdfDictionary.Create(this.Document);
                resources.SetAutoRebuild(true);
                layer2Dict.AddEntry("Resources", resources);
                // The write loops further down only write objects numbered 0. Clearing every
                // ObjectNumber here makes them write each resource and font again for this widget.
                i = 0;
                while (i < signature.PageState.Resources.Count) {
                    signature.PageState.Resources[i].ObjectNumber = 0;
                    i++;
                }
                i = 0;
                while (i < signature.PageState.Fonts.Count) {
                    signature.PageState.Fonts[i].ObjectNumber = 0;
                    i++;
                }
                line1 = new TextBuilder();
                line2 = new TextBuilder();
                line3 = new TextBuilder();
                line4 = new TextBuilder();
                line5 = new TextBuilder();
                extraLines = new List<string>();
                // FillSignerInfo fills the five line builders and extraLines. Glyph collection and
                // drawing below read them in their own fixed orders.
                FillSignerInfo(signature, line1, line2, line3, line4, line5, extraLines);
                needFonts = false;
                needEncoding = false;
                // This block runs when a field-level standard font kind or outline is set. When an
                // outline (Certificate) is present it wins and the field kind is cleared.
                // needFonts is raised unless FieldFontsOnly is set.
                if (signature.PageState.FieldKind != StandardFontKind.psfUnknown || signature.PageState.Certificate != null) {
                    if (signature.PageState.Certificate != null) {
                        signature.PageState.FieldKind = StandardFontKind.psfUnknown;
                    }
                    needFonts = !signature.PageState.FieldFontsOnly;
                    i = 0;
                    while (i < signature.PageState.Operations.Count) {
                        AppearanceContent item = signature.PageState.Operations[i];
                        // An operation with a label but no font of its own inherits the field font
                        // when its Text is empty or already T1_0. Any other Text leaves the
                        // operation unchanged.
                        if (item.Alignment == StandardFontKind.psfUnknown && item.Outline == null && item.Label.Length > 0) {
                            if (item.Text.Length == 0 || item.Text.Equals("T1_0")) {
                                item.Alignment = signature.PageState.FieldKind;
                                item.Outline = signature.PageState.Certificate;
                            }
                        }
                        i++;
                    }
                    // With FieldFontsOnly the field font goes only to the operations. Clearing it
                    // here stops the T1_0 main font and the main shaper from being created below.
                    if (signature.PageState.FieldFontsOnly) {
                        signature.PageState.Certificate = null;
                        signature.PageState.FieldKind = StandardFontKind.psfUnknown;
                    }
                    // needEncoding is raised here only when a standard field font survives the
                    // branches above.
                    if (signature.PageState.FieldKind != StandardFontKind.psfUnknown) {
                        needEncoding = true;
                    }
                }
                // Every operation is normalised here. An outline overrides a standard kind, and an
                // empty label drops both. Any labelled operation with a font raises needFonts, and
                // one with a standard kind also raises needEncoding.
                i = 0;
                while (i < signature.PageState.Operations.Count) {
                    AppearanceContent item = signature.PageState.Operations[i];
                    if (item.Outline != null) {
                        item.Alignment = StandardFontKind.psfUnknown;
                    }
                    if (item.Label.Length == 0) {
                        item.Outline = null;
                        item.Alignment = StandardFontKind.psfUnknown;
                    } else {
                        if (item.Alignment != StandardFontKind.psfUnknown || item.Outline != null) {
                            needFonts = true;
                        }
                        if (item.Alignment != StandardFontKind.psfUnknown) {
                            needEncoding = true;
                        }
                    }
                    i++;
                }
                // Standard kinds become Type1 fonts, and the field kind gets alias T1_0. Each
                // operation reuses T1_0 when its kind matches the field, else the alias of an
                // earlier operation with the same kind, else a new font named TS_ plus its
                // one-based position. If operations 0 and 2 share a non-field kind, 0 creates TS_1
                // and 2 reuses TS_1.
                if (needFonts) {
                    if (signature.PageState.FieldKind != StandardFontKind.psfUnknown) {
                        Type1Font mainFont = new Type1Font();
                        mainFont.BaseFontName = GetStandardFontName(signature.PageState.FieldKind);
                        mainFont.Alias = "T1_0";
                        signature.PageState.AddFont(mainFont);
                    }
                    bool found = false;
                    i = 0;
                    while (i < signature.PageState.Operations.Count) {
                        AppearanceContent item = signature.PageState.Operations[i];
                        if (item.Alignment != StandardFontKind.psfUnknown && item.Label.Length > 0) {
                            found = false;
                            if (item.Alignment == signature.PageState.FieldKind) {
                                item.Text = "T1_0";
                                found = true;
                            }
                            if (!found) {
                                int j = 0;
                                while (j <= i - 1) {
                                    AppearanceContent previous = signature.PageState.Operations[j];
                                    if (previous.Alignment == item.Alignment) {
                                        item.Text = previous.Text;
                                        found = true;
                                    }
                                    j++;
                                }
                            }
                            if (!found) {
                                item.Text = "TS_" + (i + 1).ToString();
                                Type1Font standardFont = new Type1Font();
                                standardFont.BaseFontName = GetStandardFontName(item.Alignment);
                                standardFont.Alias = item.Text;
                                signature.PageState.AddFont(standardFont);
                            }
                        }
                        i++;
                    }
                    // The field outline gets one shaper under the alias T1_0. It is kept as
                    // SigningKey so the signer lines below are fed to it.
                    if (signature.PageState.Certificate != null) {
                        TextShaper mainShaper = new TextShaper(signature.PageState.Certificate);
                        mainShaper.Features = "T1_0";
                        int index = shapers.Count;
                        shapers.Add(mainShaper);
                        signature.PageState.SigningKey = shapers[index];
                    }
                    // Outline operations follow the same reuse order as standard kinds. An outline
                    // equal to Certificate takes T1_0 and SigningKey. Otherwise it takes the alias
                    // and shaper of an earlier operation with an equal outline. Failing both, it
                    // gets a new shaper aliased TT_ plus its one-based position, kept in Brush.
                    i = 0;
                    while (i < signature.PageState.Operations.Count) {
                        AppearanceContent item = signature.PageState.Operations[i];
                        if (item.Outline != null && item.Label.Length > 0) {
                            found = false;
                            if (item.Outline == signature.PageState.Certificate) {
                                item.Text = "T1_0";
                                item.Brush = signature.PageState.SigningKey;
                                found = true;
                            }
                            if (!found) {
                                int j = 0;
                                while (j <= i - 1) {
                                    AppearanceContent previous = signature.PageState.Operations[j];
                                    if (previous.Outline == item.Outline) {
                                        item.Text = previous.Text;
                                        item.Brush = previous.Brush;
                                        found = true;
                                    }
                                    j++;
                                }
                            }
                            if (!found) {
                                item.Text = "TT_" + (i + 1).ToString();
                                TextShaper shaper = new TextShaper(item.Outline);
                                shapers.Add(shaper);
                                TextShaper added = shapers[shapers.Count - 1];
                                added.Features = item.Text;
                                item.Brush = added;
                            }
                        }
                        i++;
                    }
                }
                // When nothing produced a font, Helvetica is added without an alias. It is skipped
                // only when FieldFontsOnly is set and there are no operations. Its alias becomes
                // T1_0 when the Font dictionary is built.
                if (signature.PageState.Fonts.Count == 0 && shapers.Count == 0) {
                    if (!signature.PageState.FieldFontsOnly || signature.PageState.Operations.Count > 0) {
                        Type1Font defaultFont = new Type1Font();
                        defaultFont.BaseFontName = "Helvetica";
                        signature.PageState.AddFont(defaultFont);
                    }
                }
                // ForceEncoding is kept only when the first font is of the kind the code casts to
                // Type1Font and has no encoding yet. In that case it forces the encoding step. In
                // every other case the flag is cleared on the page state.
                if (signature.PageState.ForceEncoding && signature.PageState.Fonts.Count > 0 && signature.PageState.Fonts[0].GetKind() == 3 && ((Type1Font)signature.PageState.Fonts[0]).EncodingRef == null) {
                    needEncoding = true;
                } else {
                    signature.PageState.ForceEncoding = false;
                }
                // A one-element array lets CollectUsedGlyphs advance the shared count across
                // calls.
                glyphCount = new int[1];
                glyphCount[0] = 0;
                // When SigningKey is set, the lines are appended to that shaper. Otherwise their
                // characters are collected as glyph codes for the shared encoding. Both branches
                // read the lines in the order 1, 2, 3, 5, 4, then the extra lines.
                if (needEncoding || shapers.Count > 0) {
                    if (signature.PageState.SigningKey != null) {
                        signature.PageState.SigningKey.AppendText(line1.GetText());
                        signature.PageState.SigningKey.AppendText(line2.GetText());
                        signature.PageState.SigningKey.AppendText(line3.GetText());
                        signature.PageState.SigningKey.AppendText(line5.GetText());
                        signature.PageState.SigningKey.AppendText(line4.GetText());
                        for (int k = 0; k < extraLines.Count; k++) {
                            signature.PageState.SigningKey.AppendText(extraLines[k]);
                        }
                    } else {
                        CollectUsedGlyphs(line1.GetText(), glyphCount, glyphCodes, maxGlyphs);
                        CollectUsedGlyphs(line2.GetText(), glyphCount, glyphCodes, maxGlyphs);
                        CollectUsedGlyphs(line3.GetText(), glyphCount, glyphCodes, maxGlyphs);
                        CollectUsedGlyphs(line5.GetText(), glyphCount, glyphCodes, maxGlyphs);
                        CollectUsedGlyphs(line4.GetText(), glyphCount, glyphCodes, maxGlyphs);
                        for (int k = 0; k < extraLines.Count; k++) {
                            CollectUsedGlyphs(extraLines[k], glyphCount, glyphCodes, maxGlyphs);
                        }
                    }
                    i = 0;
                    while (i < signature.PageState.Operations.Count) {
                        AppearanceContent item = signature.PageState.Operations[i];
                        // Each labelled operation goes through ConvertText first. Operations with
                        // a shaper feed it, and the rest add to the shared glyph codes.
                        if (item.Label.Length > 0) {
                            if (item.Brush != null) {
                                item.Brush.AppendText(ConvertText(item.Label, signature.PageState));
                            } else {
                                CollectUsedGlyphs(ConvertText(item.Label, signature.PageState), glyphCount, glyphCodes, maxGlyphs);
                            }
                        }
                        i++;
                    }
                    // The encoding starts from WinAnsiEncoding and assigns collected glyph i to
                    // code 128 plus i, so the first three glyphs take 128, 129 and 130. It is
                    // added to Resources so the write loop below writes it.
                    if (glyphCount[0] > 0) {
                        EncodingDictionary encoding = new EncodingDictionary();
                        signature.PageState.AddResource(encoding);
                        encoding.SetBaseEncoding("WinAnsiEncoding");
                        TextBuilder glyphName = new TextBuilder();
                        i = 0;
                        while (i < glyphCount[0]) {
                            glyphName.Clear();
                            // A glyph name comes from the page Layout when one is set, then from
                            // GetGlyphName. As a last resort it is Uni followed by the four bytes
                            // WriteInt32WithEndian writes for the code.
                            if (signature.PageState.Layout != null) {
                                signature.PageState.Layout.AppendName(glyphCodes[i], glyphName);
                            }
                            if (glyphName.GetLength() == 0) {
                                glyphName.SetText(GetGlyphName(glyphCodes[i]));
                            }
                            if (glyphName.GetLength() == 0) {
                                glyphName.SetText("Uni");
                                byte[] bytes = new byte[4];
                                PdfHelper.WriteInt32WithEndian(glyphCodes[i], false, bytes, 0);
                                glyphName.AppendBytes(bytes, 0, 4);
                            }
                            encoding.SetGlyphName(128 + i, glyphName.GetText());
                            i++;
                        }
                        // Only fonts of that cast kind without an encoding get the shared encoding
                        // and have their widths loaded for the collected codes. Fonts that already
                        // have an encoding are left as they are.
                        i = 0;
                        while (i < signature.PageState.Fonts.Count) {
                            FontDictionary font = signature.PageState.Fonts[i];
                            if (font.GetKind() == 3) {
                                Type1Font type1 = (Type1Font)font;
                                if (type1.EncodingRef == null) {
                                    type1.EncodingRef = encoding;
                                    this.LoadFontWidths(signature, type1, maxGlyphs, glyphCount[0], glyphCodes);
                                }
                            }
                            i++;
                        }
                    }
                    // Each shaper is prepared and laid out against the page's fonts and resources.
                    // The fourth argument differs per shaper within this call: with two
                    // signatures, the second shaper gets 53.
                    i = 0;
                    while (i < shapers.Count) {
                        TextShaper shaper = shapers[i];
                        shaper.Prepare();
                        shaper.Layout(signature.PageState.Fonts, signature.PageState.Resources, this.signatures.Count * 26 + i, subsetFonts, layoutOption);
                        i++;
                    }
                }
                // Resources are written before fonts, each only when its number is 0. The Font
                // dictionary is built from the fonts' object numbers, so these writes must come
                // before AddReferenceEntry. Fonts with an empty alias get no entry of their own.
                if (signature.PageState.Fonts.Count > 0) {
                    i = 0;
                    while (i < signature.PageState.Resources.Count) {
                        ObjectWriterBase fontObject = signature.PageState.Resources[i];
                        if (fontObject.ObjectNumber == 0) {
                            fontObject.WriteObject(this);
                        }
                        i++;
                    }
                    PdfDictionary fontResources = PdfDictionary.Create(this.Document);
                    fontResources.SetAutoRebuild(true);
                    bool hasAlias = false;
                    i = 0;
                    while (i < signature.PageState.Fonts.Count) {
                        FontDictionary font = signature.PageState.Fonts[i];
                        if (font.ObjectNumber == 0) {
                            font.WriteObject(this);
                        }
                        // A font of kind 1 raises the document version through UpgradeVersion.
                        if (font.GetKind() == 1) {
                            this.Document.UpgradeVersion(130, "1.3");
                        }
                        if (font.Alias.Length > 0) {
                            PdfHelper.AddReferenceEntry(fontResources, this, font.ObjectNumber, font.Generation, font.Alias);
                            hasAlias = true;
                        }
                        i++;
                    }
                    // When no font carries an alias, the first font is published as T1_0, so the
                    // Font dictionary is not left empty.
                    if (!hasAlias) {
                        FontDictionary firstFont = signature.PageState.Fonts[0];
                        firstFont.Alias = "T1_0";
                        PdfHelper.AddReferenceEntry(fontResources, this, firstFont.ObjectNumber, firstFont.Generation, firstFont.Alias);
                    }
                    resources.AddEntry("Font", fontResources);
                }
                // n2's procedure set lists Text as well as PDF, unlike N and FRM, whose content
                // shown above draws no text.
                procSet = PdfArray.Create(this.Document);
                procSet.AddName("PDF");
                procSet.AddName("Text");
                procSet.SetFormatted(true);
                resources.AddEntry("ProcSet", procSet);
                // n2's XObject resources hold the custom background under SBBgImg and each image
                // under its Comment. An image with an empty Comment is still written but gets no
                // name there.
                if (signature.PageState.Images.Count > 0 || signature.PageState.Border == PageBackgroundStyle.pbsCustom) {
                    PdfDictionary imageResources = PdfDictionary.Create(this.Document);
                    if (signature.PageState.Border == PageBackgroundStyle.pbsCustom) {
                        PdfIndirectObject background = signature.PageState.Graphics.Write(this);
                        PdfHelper.AddReferenceEntry(imageResources, this, background.ObjectNumber, background.Generation, "SBBgImg");
                    }
                    i = 0;
                    while (i < signature.PageState.Images.Count) {
                        ImageXObject image = signature.PageState.Images[i];
                        image.Write(this);
                        if (image.Comment.Length > 0) {
                            PdfHelper.AddReferenceEntry(imageResources, this, image.ObjectNumber, image.Generation, image.Comment);
                        }
                        i++;
                    }
                    imageResources.SetAutoRebuild(true);
                    resources.AddEntry("XObject", imageResources);
                }
                // Without ImageData, DrawCellContent draws the content from the lines, passed as
                // 3, 5, 1, 2, 4 plus the extra lines. With ImageData, those bytes become n2's
                // content directly.
                if (signature.PageState.ImageData.Length == 0) {
                    builder.Clear();
                    this.DrawCellContent(signature, width, height, rotation, glyphCount[0], glyphCodes, line3.GetText(), line5.GetText(), line1.GetText(), line2.GetText(), line4.GetText(), extraLines, signature.PageState.IsCertified, builder);
                    layer2.SetData(builder.ToBytes());
                } else {
                    layer2.SetData(signature.PageState.ImageData);
                }
                // Compression applies only to n2.
                if (signature.PageState.UseLayerSeparation) {
                    PdfHelper.ApplyFlateFilter(layer2, false);
                }
            } finally {
                // The finally block runs even when a step above throws. Only shapers created in
                // this call are dropped, and SigningKey and every Brush are cleared with them.
                // Fields changed above are not restored, such as Certificate, FieldKind,
                // ForceEncoding and the operations' Text, Alignment and Outline.
                if (shapers.Count > 0) {
                    signature.PageState.SigningKey = null;
                    i = 0;
                    while (i < signature.PageState.Operations.Count) {
                        signature.PageState.Operations[i].Brush = null;
                        i++;
                    }
                    shapers.Clear();
                }
                // Removing from the end cuts each list back to its entry length, discarding fonts
                // and resources beyond it. Earlier entries keep the object numbers written above.
                while (fontCount < signature.PageState.Fonts.Count) {
                    i = signature.PageState.Fonts.Count - 1;
                    signature.PageState.Fonts.RemoveAt(i);
                }
                while (fontObjectCount < signature.PageState.Resources.Count) {
                    i = signature.PageState.Resources.Count - 1;
                    signature.PageState.Resources.RemoveAt(i);
                }
            }
        }
    }
}
