/*
 * Builds a field's appearance as a chain of form XObjects and stores it under the field
 * dictionary's AP entry. The N stream draws FRM. FRM draws n0 and n2, plus n1 and n3 at a reduced
 * scale when Tracker._2Lf is set. Only n2 holds the real drawing: it gets a rotation matrix, a
 * BBox, and Font and XObject resources. Fonts come from Tracker._KLF and are mapped to standard
 * Type1 dictionaries or to TextMeasurer entries, and characters outside the base encoding get
 * codes from 128 up. Items appended to the tracker's _q5D and _Oee lists during the call are
 * trimmed off again in the finally block.
 */
namespace PdfSigning {
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
        /// <summary>
        /// rotation selects one of four matrices for n2, and any other value gets the identity.
        /// boundsWidth and boundsHeight become the BBox sizes. pageIndices receives the collected
        /// character codes, and offsets[0] holds how many there are. isCompressed and pageIndex are
        /// passed only to TextMeasurer.ShapeAsync.
        /// </summary>
        private async Task BuildPageAsync(PdfSigner Writer, ConfigNode formDict, double boundsWidth, double boundsHeight, int rotation, int[] pageIndices, int pageCount, bool isCompressed, int pageIndex) {
            PdfDocument2 FormWriter = this;
            int itemIndex = 0;
            int tempIndex = 0;
            List<TextMeasurer> pendingItems = new List<TextMeasurer>();
            // These starting counts let the finally block drop every entry appended to _q5D and
            // _Oee while this call runs, even if it throws.
            itemIndex = Writer.Tracker._q5D.Count;
            tempIndex = Writer.Tracker._Oee.Count;
            try {
                ConfigNode pageDictionary = ConfigNode.Create(FormWriter.Document);
                await pageDictionary.SetEnabledAsync(true);
                // Any existing AP entry is removed first, so the field ends up with exactly one AP
                // entry, pointing to the new dictionary.
                if (await formDict.ContainsAsync("AP")) {
                    await formDict.RemoveAsync("AP");
                }
                await formDict.AddEntryAsync("AP", pageDictionary);
                PdfStream2 pageContext = PdfStream2.CreateFor(FormWriter.Document);
                PdfUtil.WriteStreamHeader(FormWriter.Document, pageContext);
                // The first stream is registered under the name N in the AP dictionary.
                await PdfUtil.WriteNamedObjectAsync(pageDictionary, FormWriter, pageContext, "N");
                ConfigNode fontDict = pageContext.GetDictionary();
                await fontDict.SetTextAsync("Subtype", "Form", false);
                // [1 0 0 1 0 0] is the identity matrix, so the N form draws in its own unscaled
                // coordinates.
                PdfArray imageStream = PdfArray.Create(FormWriter.Document);
                await imageStream.AddDoubleAsync(1);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(1);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(0);
                await imageStream.FlushAsync(true);
                await fontDict.AddEntryAsync("Matrix", imageStream);
                await fontDict.SetTextAsync("Type", "XObject", false);
                // The BBox [0 0 w h] spans the full field size passed in.
                PdfArray contentStream = PdfArray.Create(FormWriter.Document);
                await contentStream.AddDoubleAsync(0);
                await contentStream.AddDoubleAsync(0);
                await contentStream.AddDoubleAsync(boundsWidth);
                await contentStream.AddDoubleAsync(boundsHeight);
                await contentStream.FlushAsync(true);
                await fontDict.AddEntryAsync("BBox", contentStream);
                await fontDict.SetIntAsync("FormType", 1, false);
                // The N form's resources map FRM to extContext and list only /PDF in ProcSet,
                // since its content merely paints another form.
                ConfigNode annotDict = ConfigNode.Create(FormWriter.Document);
                ConfigNode colorDict = ConfigNode.Create(FormWriter.Document);
                PdfStream2 extContext = PdfStream2.CreateFor(FormWriter.Document);
                PdfUtil.WriteStreamHeader(FormWriter.Document, extContext);
                await PdfUtil.WriteNamedObjectAsync(colorDict, FormWriter, extContext, "FRM");
                await colorDict.SetEnabledAsync(true);
                await annotDict.AddEntryAsync("XObject", colorDict);
                PdfArray patternStream = PdfArray.Create(FormWriter.Document);
                await patternStream.AddValueAsync("PDF");
                await patternStream.FlushAsync(true);
                await annotDict.AddEntryAsync("ProcSet", patternStream);
                await annotDict.SetEnabledAsync(true);
                await fontDict.AddEntryAsync("Resources", annotDict);
                TextBuilder sizeValue = new TextBuilder();
                // The content saves the graphics state, applies an identity cm, paints FRM, and
                // restores the state.
                sizeValue.SetText("q 1 0 0 1 0 0 cm /FRM Do Q\r\n");
                await pageContext.SetStreamDataAsync(sizeValue.ToBytes());
                ConfigNode shadingDict = extContext.GetDictionary();
                await shadingDict.SetTextAsync("Subtype", "Form", false);
                // FRM gets the same identity Matrix and full-size BBox as the N stream.
                imageStream = PdfArray.Create(FormWriter.Document);
                await imageStream.AddDoubleAsync(1);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(1);
                await imageStream.AddDoubleAsync(0);
                await imageStream.AddDoubleAsync(0);
                await imageStream.FlushAsync(true);
                await shadingDict.AddEntryAsync("Matrix", imageStream);
                await shadingDict.SetTextAsync("Type", "XObject", false);
                contentStream = PdfArray.Create(FormWriter.Document);
                await contentStream.AddDoubleAsync(0);
                await contentStream.AddDoubleAsync(0);
                await contentStream.AddDoubleAsync(boundsWidth);
                await contentStream.AddDoubleAsync(boundsHeight);
                await contentStream.FlushAsync(true);
                await shadingDict.AddEntryAsync("BBox", contentStream);
                await shadingDict.SetIntAsync("FormType", 1, true);
                annotDict = ConfigNode.Create(FormWriter.Document);
                colorDict = ConfigNode.Create(FormWriter.Document);
                // n0 is filled from groupContext; its stream data is set further down to the
                // DSBlank comment text.
                PdfStream2 groupContext = PdfStream2.CreateFor(FormWriter.Document);
                await FormWriter.RenderAsync(groupContext);
                await PdfUtil.WriteNamedObjectAsync(colorDict, FormWriter, groupContext, "n0");
                // With _2Lf set, n1 and n3 are created as extra layers whose content is only a
                // comment line.
                if (Writer.Tracker._2Lf) {
                    PdfStream2 nextContext = PdfStream2.CreateFor(FormWriter.Document);
                    await FormWriter.RenderAsync(nextContext);
                    await PdfUtil.WriteNamedObjectAsync(colorDict, FormWriter, nextContext, "n1");
                    // The same TextBuilder is reset and reused for every stream, so each stream
                    // gets its text from the SetText call just before it.
                    sizeValue.SetText("% DSBlank\r\n\r\n");
                    await nextContext.SetStreamDataAsync(sizeValue.ToBytes());
                }
                // n2 uses maskContext, which receives the real field drawing near the end of this
                // method.
                PdfStream2 maskContext = PdfStream2.CreateFor(FormWriter.Document);
                PdfUtil.WriteStreamHeader(FormWriter.Document, maskContext);
                await PdfUtil.WriteNamedObjectAsync(colorDict, FormWriter, maskContext, "n2");
                if (Writer.Tracker._2Lf) {
                    PdfStream2 nextContext = PdfStream2.CreateFor(FormWriter.Document);
                    await FormWriter.RenderAsync(nextContext);
                    await PdfUtil.WriteNamedObjectAsync(colorDict, FormWriter, nextContext, "n3");
                    sizeValue.SetText("% DSUnknown\r\n\r\n");
                    await nextContext.SetStreamDataAsync(sizeValue.ToBytes());
                }
                await colorDict.SetEnabledAsync(true);
                await annotDict.AddEntryAsync("XObject", colorDict);
                patternStream = PdfArray.Create(FormWriter.Document);
                await patternStream.AddValueAsync("PDF");
                await patternStream.FlushAsync(true);
                await annotDict.AddEntryAsync("ProcSet", patternStream);
                await annotDict.SetEnabledAsync(true);
                await shadingDict.AddEntryAsync("Resources", annotDict);
                if (Writer.Tracker._2Lf) {
                    // The scale matrix comes from _FWF when it is non-empty, otherwise "0.25 0 0
                    // 0.25 0 0". With the default, FRM's content is "q 1 0 0 1 0 0 cm /n0 Do Q",
                    // then "q 0.25 0 0 0.25 0 0 cm /n1 Do Q", then n2 at identity, then n3 at the
                    // same quarter scale.
                    sizeValue.SetText("q 1 0 0 1 0 0 cm /n0 Do Q\r\nq ");
                    string scale = Writer.Tracker._FWF.Length > 0 ? Writer.Tracker._FWF : "0.25 0 0 0.25 0 0";
                    sizeValue.AppendText(scale);
                    sizeValue.AppendText(" cm /n1 Do Q\r\n");
                    sizeValue.AppendText("q 1 0 0 1 0 0 cm /n2 Do Q\r\n");
                    sizeValue.AppendText("q ");
                    sizeValue.AppendText(scale);
                    sizeValue.AppendText(" cm /n3 Do Q\r\n\r\n");
                    await extContext.SetStreamDataAsync(sizeValue.ToBytes());
                } else {
                    // Without _2Lf, FRM paints only n0 and n2, both with identity matrices.
                    sizeValue.SetText("q 1 0 0 1 0 0 cm /n0 Do Q\r\n");
                    sizeValue.AppendText("q 1 0 0 1 0 0 cm /n2 Do Q\r\n\r\n");
                    await extContext.SetStreamDataAsync(sizeValue.ToBytes());
                }
                // This is set only after FRM's bytes have been taken, so overwriting sizeValue
                // here does not affect FRM's content.
                sizeValue.SetText("% DSBlank\r\n\r\n");
                await groupContext.SetStreamDataAsync(sizeValue.ToBytes());
                ConfigNode extGStateDict = maskContext.GetDictionary();
                await extGStateDict.SetTextAsync("Subtype", "Form", false);
                imageStream = PdfArray.Create(FormWriter.Document);
                // For 90 the matrix is [0 -1 1 0 0 h], mapping (x,y) to (y, h-x). The BBox is then
                // [0 0 h w], so the corner (h,0) lands at (0,0) and (0,w) lands at (w,h), covering
                // the field.
                if (rotation == 90) {
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(-1);
                    await imageStream.AddDoubleAsync(1);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(boundsHeight);
                }
                else if (rotation == 180) {
                    // For 180, [-1 0 0 -1 w h] maps (x,y) to (w-x, h-y), which flips the drawing
                    // inside the unchanged w by h box.
                    await imageStream.AddDoubleAsync(-1);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(-1);
                    await imageStream.AddDoubleAsync(boundsWidth);
                    await imageStream.AddDoubleAsync(boundsHeight);
                }
                else if (rotation == 270) {
                    // For 270, [0 1 -1 0 w 0] maps (x,y) to (w-y, x), so the swapped h by w BBox
                    // again fills the w by h field.
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(1);
                    await imageStream.AddDoubleAsync(-1);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(boundsWidth);
                    await imageStream.AddDoubleAsync(0);
                }
                else {
                    // Every other rotation value, including 0, 360 or negative angles, gets the
                    // identity matrix.
                    await imageStream.AddDoubleAsync(1);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(1);
                    await imageStream.AddDoubleAsync(0);
                    await imageStream.AddDoubleAsync(0);
                }
                await imageStream.FlushAsync(true);
                await extGStateDict.AddEntryAsync("Matrix", imageStream);
                await extGStateDict.SetTextAsync("Type", "XObject", false);
                contentStream = PdfArray.Create(FormWriter.Document);
                // With _sjh the BBox is inset by one unit on every side; for example, a 200 by 50
                // field gives [1 1 199 49]. The same flag is passed to DrawFieldAppearance.
                if (Writer.Tracker._sjh) {
                    await contentStream.AddDoubleAsync(1);
                    await contentStream.AddDoubleAsync(1);
                    // Width and height are swapped only when rotation % 180 equals 90, which
                    // matches the 90 and 270 matrices above. A rotation of -90 gives -90 here, so
                    // it keeps the unswapped box, just as it keeps the identity matrix.
                    if (rotation % 180 == 90) {
                        await contentStream.AddDoubleAsync(boundsHeight - 1);
                        await contentStream.AddDoubleAsync(boundsWidth - 1);
                    }
                    else {
                        await contentStream.AddDoubleAsync(boundsWidth - 1);
                        await contentStream.AddDoubleAsync(boundsHeight - 1);
                    }
                }
                else {
                    await contentStream.AddDoubleAsync(0);
                    await contentStream.AddDoubleAsync(0);
                    if (rotation % 180 == 90) {
                        await contentStream.AddDoubleAsync(boundsHeight);
                        await contentStream.AddDoubleAsync(boundsWidth);
                    }
                    else {
                        await contentStream.AddDoubleAsync(boundsWidth);
                        await contentStream.AddDoubleAsync(boundsHeight);
                    }
                }
                await contentStream.FlushAsync(true);
                await extGStateDict.AddEntryAsync("BBox", contentStream);
                await extGStateDict.SetIntAsync("FormType", 1, true);
                // This fresh dictionary becomes n2's resources; the Font, ProcSet and XObject
                // entries are added to it further down.
                annotDict = ConfigNode.Create(FormWriter.Document);
                await annotDict.SetEnabledAsync(true);
                await extGStateDict.AddEntryAsync("Resources", annotDict);
                // Resetting Position and ObjectNumber to 0 marks every existing tracker entry as
                // unwritten. The loops after the font setup then call TransformAsync or LoadAsync
                // on each of them for this document.
                for (int loopIndex = 0; loopIndex < Writer.Tracker._Oee.Count; loopIndex++) {
                    Writer.Tracker._Oee[loopIndex].Position = 0;
                }
                for (int loopIndex = 0; loopIndex < Writer.Tracker._q5D.Count; loopIndex++) {
                    Writer.Tracker._q5D[loopIndex].ObjectNumber = 0;
                }
                TextBuilder xValue = new TextBuilder();
                TextBuilder yValue = new TextBuilder();
                TextBuilder widthValue = new TextBuilder();
                TextBuilder heightValue = new TextBuilder();
                TextBuilder scaleValue = new TextBuilder();
                List<string> resourceNames = new List<string>();
                // FillAppearanceText fills the five text builders and resourceNames. These texts
                // are used twice: as the characters to encode or measure, and as the inputs to
                // DrawFieldAppearance.
                FormWriter.FillAppearanceText(Writer, xValue, yValue, widthValue, heightValue, scaleValue, resourceNames);
                bool needsFonts = false;
                bool needsEncoding = false;
                // A document font in _cvd overrides the standard font kind in _jOh. needsFonts
                // starts true unless _AXg is set.
                if (Writer.Tracker._jOh != StandardFontKind.psfUnknown || Writer.Tracker._cvd != null) {
                    if (Writer.Tracker._cvd != null) Writer.Tracker._jOh = StandardFontKind.psfUnknown;
                    needsFonts = (!Writer.Tracker._AXg);
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) {
                        TextFontInfo fontInfo = Writer.Tracker._KLF[loopIndex];
                        // Entries with a name but no kind and no document, whose Description is
                        // empty or "T1_0", inherit the default kind and document.
                        if (fontInfo.FontFormat == StandardFontKind.psfUnknown && fontInfo.Document == null && fontInfo.Name.Length > 0) {
                            if (fontInfo.Description.Length == 0 || fontInfo.Description.Equals("T1_0")) {
                                fontInfo.FontFormat = Writer.Tracker._jOh;
                                fontInfo.Document = Writer.Tracker._cvd;
                            }
                        }
                    }
                    // When _AXg is set, the default is cleared only after that inheritance, so the
                    // entries keep it but no "T1_0" default font or measurer is made.
                    if (Writer.Tracker._AXg) {
                        Writer.Tracker._cvd = null;
                        Writer.Tracker._jOh = StandardFontKind.psfUnknown;
                    }
                    if (Writer.Tracker._jOh != StandardFontKind.psfUnknown) needsEncoding = true;
                }
                // For each entry, a document takes precedence over a kind, and an entry with an
                // empty name has both cleared. Any remaining kind or document turns on needsFonts,
                // and any standard kind turns on needsEncoding.
                for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) {
                    TextFontInfo fontInfo = Writer.Tracker._KLF[loopIndex];
                    if (fontInfo.Document != null) fontInfo.FontFormat = StandardFontKind.psfUnknown;
                    if (fontInfo.Name.Length == 0) {
                        fontInfo.Document = null;
                        fontInfo.FontFormat = StandardFontKind.psfUnknown;
                        continue;
                    }
                    if (fontInfo.FontFormat != StandardFontKind.psfUnknown || fontInfo.Document != null) needsFonts = true;
                    if (fontInfo.FontFormat != StandardFontKind.psfUnknown) needsEncoding = true;
                }
                if (needsFonts) {
                    // The default standard font is registered with the resource name T1_0, which
                    // is the name that matching entries below point to.
                    if (Writer.Tracker._jOh != StandardFontKind.psfUnknown) {
                        Type1FontDictionary defaultFont = new Type1FontDictionary();
                        defaultFont.BaseFont = FormWriter.GetFontName(Writer.Tracker._jOh);
                        defaultFont.FontFileName = "T1_0";
                        Writer.Tracker._CKf(defaultFont);
                    }
                    bool found = false;
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) {
                        TextFontInfo fontInfo = Writer.Tracker._KLF[loopIndex];
                        // An entry whose kind equals the default shares T1_0. Otherwise it reuses
                        // the Description of an earlier entry with the same kind; because that
                        // inner loop does not stop, the last such earlier entry decides.
                        if (fontInfo.FontFormat != StandardFontKind.psfUnknown && fontInfo.Name.Length > 0) {
                            found = false;
                            if (fontInfo.FontFormat == Writer.Tracker._jOh) {
                                fontInfo.Description = "T1_0";
                                found = true;
                            }
                            if (!found) {
                                for (int prior = 0; prior <= loopIndex - 1; prior++) {
                                    TextFontInfo earlier = Writer.Tracker._KLF[prior];
                                    if (earlier.FontFormat == fontInfo.FontFormat) {
                                        fontInfo.Description = earlier.Description;
                                        found = true;
                                    }
                                }
                            }
                            // An entry with no match gets a new name from its one-based position;
                            // for example, the entry at index 2 becomes TS_3, and a Type1
                            // dictionary under that name is registered.
                            if (!found) {
                                fontInfo.Description = "TS_" + (loopIndex + 1).ToString();
                                Type1FontDictionary standardFont = new Type1FontDictionary();
                                standardFont.BaseFont = FormWriter.GetFontName(fontInfo.FontFormat);
                                standardFont.FontFileName = fontInfo.Description;
                                Writer.Tracker._CKf(standardFont);
                            }
                        }
                    }
                    // The default document font gets a TextMeasurer named T1_0, kept in _ohD so
                    // that later text and matching entries feed the same measurer.
                    if (Writer.Tracker._cvd != null) {
                        TextMeasurer measurer = new TextMeasurer(Writer.Tracker._cvd);
                        measurer.Text = "T1_0";
                        int measurerIndex = pendingItems.Count;
                        pendingItems.Add(measurer);
                        Writer.Tracker._ohD = pendingItems[measurerIndex];
                    }
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) {
                        TextFontInfo fontInfo = Writer.Tracker._KLF[loopIndex];
                        // Document fonts follow the same matching as standard kinds, by document
                        // identity. A new measurer is named TT_ plus the one-based position, and
                        // each entry's Page links to the measurer it shares.
                        if (fontInfo.Document != null && fontInfo.Name.Length > 0) {
                            found = false;
                            if (fontInfo.Document == Writer.Tracker._cvd) {
                                fontInfo.Description = "T1_0";
                                fontInfo.Page = Writer.Tracker._ohD;
                                found = true;
                            }
                            if (!found) {
                                for (int prior = 0; prior <= loopIndex - 1; prior++) {
                                    TextFontInfo earlier = Writer.Tracker._KLF[prior];
                                    if (earlier.Document == fontInfo.Document) {
                                        fontInfo.Description = earlier.Description;
                                        fontInfo.Page = earlier.Page;
                                        found = true;
                                    }
                                }
                            }
                            if (!found) {
                                fontInfo.Description = "TT_" + (loopIndex + 1).ToString();
                                TextMeasurer measurer = new TextMeasurer(fontInfo.Document);
                                pendingItems.Add(measurer);
                                TextMeasurer added = pendingItems[pendingItems.Count - 1];
                                added.Text = fontInfo.Description;
                                fontInfo.Page = added;
                            }
                        }
                    }
                }
                // When nothing has been registered and no measurer exists, Helvetica is added,
                // except when _AXg is set and _KLF is empty. The fallback has no FontFileName, so
                // the Font dictionary loop below names it T1_0.
                if (Writer.Tracker._q5D.Count == 0 && pendingItems.Count == 0) {
                    if (!Writer.Tracker._AXg || Writer.Tracker._KLF.Count > 0) {
                        Type1FontDictionary fallbackFont = new Type1FontDictionary();
                        fallbackFont.BaseFont = "Helvetica";
                        Writer.Tracker._CKf(fallbackFont);
                    }
                }
                // _Bnc survives only when the first font is kind 3 with no Encoding yet, and then
                // it forces the custom encoding; in every other case it is cleared.
                if (Writer.Tracker._Bnc && Writer.Tracker._q5D.Count > 0 && (Writer.Tracker._q5D[0].GetKind() == 3 && ((Type1FontDictionary)Writer.Tracker._q5D[0]).Encoding == null)) {
                    needsEncoding = true;
                }
                else
                    Writer.Tracker._Bnc = false;
                // offsets is a one-element counter that CollectUniqueCodes advances as it stores
                // distinct codes in pageIndices.
                int[] offsets = new int[1];
                offsets[0] = 0;
                if (needsEncoding || pendingItems.Count > 0) {
                    // When a default measurer exists, all five texts and the resource names go to
                    // it instead of the code list. The order x, y, width, scale, height matches
                    // the else branch.
                    if (Writer.Tracker._ohD != null) {
                        Writer.Tracker._ohD.Append(xValue.GetText());
                        Writer.Tracker._ohD.Append(yValue.GetText());
                        Writer.Tracker._ohD.Append(widthValue.GetText());
                        Writer.Tracker._ohD.Append(scaleValue.GetText());
                        Writer.Tracker._ohD.Append(heightValue.GetText());
                        for (int resourceIndex = 0; resourceIndex < resourceNames.Count; resourceIndex++) {
                            Writer.Tracker._ohD.Append(resourceNames[resourceIndex]);
                        }
                    }
                    else {
                        FormWriter.CollectUniqueCodes(xValue.GetText(), offsets, pageIndices, pageCount);
                        FormWriter.CollectUniqueCodes(yValue.GetText(), offsets, pageIndices, pageCount);
                        FormWriter.CollectUniqueCodes(widthValue.GetText(), offsets, pageIndices, pageCount);
                        FormWriter.CollectUniqueCodes(scaleValue.GetText(), offsets, pageIndices, pageCount);
                        FormWriter.CollectUniqueCodes(heightValue.GetText(), offsets, pageIndices, pageCount);
                        for (int resourceIndex = 0; resourceIndex < resourceNames.Count; resourceIndex++) {
                            FormWriter.CollectUniqueCodes(resourceNames[resourceIndex], offsets, pageIndices, pageCount);
                        }
                    }
                    // Each named font's expanded name goes to its own measurer if it has one, and
                    // otherwise into the shared code list.
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) {
                        TextFontInfo fontInfo = Writer.Tracker._KLF[loopIndex];
                        if (fontInfo.Name.Length > 0) {
                            if (fontInfo.Page != null) {
                                fontInfo.Page.Append(FormWriter.ExpandText(fontInfo.Name, Writer.Tracker));
                            }
                            else {
                                FormWriter.CollectUniqueCodes(FormWriter.ExpandText(fontInfo.Name, Writer.Tracker), offsets, pageIndices, pageCount);
                            }
                        }
                    }
                    // Collected codes take encoding slots from 128 upward; for example, three
                    // codes fill 128, 129 and 130 on a WinAnsiEncoding base.
                    if (offsets[0] > 0) {
                        EncodingMap encodingMap = new EncodingMap();
                        Writer.Tracker._qxh(encodingMap);
                        encodingMap.SetBaseEncoding("WinAnsiEncoding");
                        TextBuilder glyphName = new TextBuilder();
                        for (int loopIndex = 0; loopIndex < offsets[0]; loopIndex++) {
                            glyphName.ClearText();
                            // A glyph name is taken from _Mjc first, then from GetCharacterName.
                            // If both are empty, it is "Uni" followed by the four bytes
                            // WriteInt32Ordered writes for the code.
                            if (Writer.Tracker._Mjc != null) Writer.Tracker._Mjc.AppendName(pageIndices[loopIndex], glyphName);
                            if (glyphName.TextLength() == 0) glyphName.SetText(FormWriter.GetCharacterName(pageIndices[loopIndex]));
                            if (glyphName.TextLength() == 0) {
                                glyphName.SetText("Uni");
                                byte[] codeBytes = new byte[4];
                                PdfUtil.WriteInt32Ordered(pageIndices[loopIndex], false, codeBytes, 0);
                                glyphName.AppendBytes(codeBytes, 0, 4);
                            }
                            encodingMap.SetSymbol(128 + loopIndex, glyphName.GetText());
                        }
                        // Only kind-3 fonts that still have no Encoding get this map and their
                        // widths for the collected codes. A font that already has an encoding is
                        // left unchanged.
                        for (int loopIndex = 0; loopIndex < Writer.Tracker._q5D.Count; loopIndex++) {
                            FontDictionary font = Writer.Tracker._q5D[loopIndex];
                            if (font.GetKind() == 3) {
                                Type1FontDictionary type1Font = (Type1FontDictionary)font;
                                if (type1Font.Encoding == null) {
                                    type1Font.Encoding = encodingMap;
                                    FormWriter.SetFontWidths(Writer, type1Font, pageCount, offsets[0], pageIndices);
                                }
                            }
                        }
                    }
                    for (int loopIndex = 0; loopIndex < pendingItems.Count; loopIndex++) {
                        TextMeasurer measurer = pendingItems[loopIndex];
                        // Each measurer builds its character map before shaping. The index passed
                        // is signatureFields.Count times 26 plus its position; for example, two
                        // fields and the second measurer give 53.
                        measurer.BuildCharMap();
                        await measurer.ShapeAsync(Writer.Tracker._q5D, Writer.Tracker._Oee, (FormWriter.signatureFields.Count * 26) + loopIndex, isCompressed, pageIndex);
                    }
                }
                // Transforms and fonts still marked 0 after the reset above are written now,
                // before their numbers are referenced.
                if (Writer.Tracker._q5D.Count > 0) {
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._Oee.Count; loopIndex++) {
                        TransformBase transform = Writer.Tracker._Oee[loopIndex];
                        if (transform.Position == 0)
                            await transform.TransformAsync(FormWriter);
                    }
                    ConfigNode nextDict = ConfigNode.Create(FormWriter.Document);
                    await nextDict.SetEnabledAsync(true);
                    bool isDone = false;
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._q5D.Count; loopIndex++) {
                        FontDictionary writeOptions = Writer.Tracker._q5D[loopIndex];
                        if (writeOptions.ObjectNumber == 0)
                            await writeOptions.LoadAsync(FormWriter);
                        // Writing a kind-1 font calls UpgradeVersion on the document with 130 and "1.3".
                        if (writeOptions.GetKind() == 1)
                            FormWriter.Document.UpgradeVersion(130, "1.3");
                        // Every font that has a resource name is entered into the Font dictionary
                        // by object and generation number.
                        if (writeOptions.FontFileName.Length > 0) {
                            await PdfUtil.WriteNamedRefAsync(nextDict, FormWriter, writeOptions.ObjectNumber, writeOptions.GenerationNumber, writeOptions.FontFileName);
                            isDone = true;
                        }
                    }
                    // If no font had a name, the first font is named T1_0 and referenced, so the
                    // Font dictionary is never left empty.
                    if (!isDone) {
                        FontDictionary firstFont = Writer.Tracker._q5D[0];
                        firstFont.FontFileName = "T1_0";
                        await PdfUtil.WriteNamedRefAsync(nextDict, FormWriter, firstFont.ObjectNumber, firstFont.GenerationNumber, firstFont.FontFileName);
                    }
                    await annotDict.AddEntryAsync("Font", nextDict);
                }
                // n2 declares both /PDF and /Text, since it can show text.
                patternStream = PdfArray.Create(FormWriter.Document);
                await patternStream.AddValueAsync("PDF");
                await patternStream.AddValueAsync("Text");
                await patternStream.FlushAsync(true);
                await annotDict.AddEntryAsync("ProcSet", patternStream);
                // A custom background is referenced as SBBgImg. Every _wXE item is processed with
                // _7Jd, but only items with a non-empty Label are added to the XObject dictionary.
                if (Writer.Tracker._wXE.Count > 0 || Writer.Tracker._6rC == BackgroundStyle.pbsCustom) {
                    ConfigNode nextDict = ConfigNode.Create(FormWriter.Document);
                    if (Writer.Tracker._6rC == BackgroundStyle.pbsCustom) {
                        PdfStream4 background = await Writer.Tracker._aTF._7Jd(FormWriter);
                        await PdfUtil.WriteNamedRefAsync(nextDict, FormWriter, background.ObjectNumber, background.GenerationNumber, "SBBgImg");
                    }
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._wXE.Count; loopIndex++) {
                        PdfStream4 resultSet = Writer.Tracker._wXE[loopIndex];
                        await resultSet._7Jd(FormWriter);
                        if (resultSet.Label.Length > 0)
                            await PdfUtil.WriteNamedRefAsync(nextDict, FormWriter, resultSet.ObjectNumber, resultSet.GenerationNumber, resultSet.Label);
                    }
                    await nextDict.SetEnabledAsync(true);
                    await annotDict.AddEntryAsync("XObject", nextDict);
                }
                // With no preset content in _Ptd, DrawFieldAppearance writes n2's operators into
                // sizeValue from the bounds, rotation, code count and texts. The texts are passed
                // by position in the order width, scale, x, y, height. Otherwise the _Ptd bytes
                // are used as they are.
                if (Writer.Tracker._Ptd.Length == 0) {
                    sizeValue.ClearText();
                    FormWriter.DrawFieldAppearance(Writer, boundsWidth, boundsHeight, rotation, offsets[0], pageIndices, widthValue.GetText(), scaleValue.GetText(), xValue.GetText(), yValue.GetText(), heightValue.GetText(), resourceNames, Writer.Tracker._sjh, sizeValue);
                    await maskContext.SetStreamDataAsync(sizeValue.ToBytes());
                }
                else
                    await maskContext.SetStreamDataAsync(Writer.Tracker._Ptd);
                // Only n2's stream is passed to ApplyFlateFilterAsync; the wrapper streams are
                // not.
                if (Writer.Tracker._F2F) 
                    await PdfUtil.ApplyFlateFilterAsync(maskContext, false);
                pageDictionary = null;
                pageContext = null;
                fontDict = null;
                imageStream = null;
                contentStream = null;
                annotDict = null;
                colorDict = null;
                extContext = null;
                patternStream = null;
                sizeValue = null;
                shadingDict = null;
                groupContext = null;
                maskContext = null;
                extGStateDict = null;
                xValue = null;
                yValue = null;
                widthValue = null;
                heightValue = null;
                scaleValue = null;
                resourceNames = null;
                offsets = null;
            }
            finally {
                // Measurer links in _ohD and each entry's Page are cleared only when measurers
                // were created in this call.
                if (pendingItems.Count > 0) {
                    Writer.Tracker._ohD = null;
                    for (int loopIndex = 0; loopIndex < Writer.Tracker._KLF.Count; loopIndex++) 
                        Writer.Tracker._KLF[loopIndex].Page = null;
                    pendingItems.Clear();
                }
                // Removing from the end trims each list back to its recorded starting count; for
                // example, a count of 2 at entry and 5 now removes indexes 4, 3 and 2.
                while (itemIndex < Writer.Tracker._q5D.Count) {
                    int loopIndex = Writer.Tracker._q5D.Count - 1;
                    Writer.Tracker._q5D.RemoveAt(loopIndex);
                }
                while (tempIndex < Writer.Tracker._Oee.Count) {
                    int loopIndex = Writer.Tracker._Oee.Count - 1;
                    Writer.Tracker._Oee.RemoveAt(loopIndex);
                }
            }
        }
    }
}
