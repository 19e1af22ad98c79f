/*
 * Builds the PDF content stream for a signature field's visible appearance, and provides the
 * single-byte font encoding and width data that stream relies on. DrawFieldAppearance computes the
 * box size, six text matrices and the background and clip transforms, then writes the operators
 * into one TextBuilder. Every piece of text passes through EncodeText. EncodeText maps ASCII code
 * points to themselves and the code point at index i of an extra-character table to byte 128+i.
 * SetFontWidths fills a Type1 font's Widths over that same code layout, so both calls must get the
 * same extraCount and extraChars, in the same order. GetCharacterWidth reads range-packed width
 * tables, and ParseFontName and GetFontName convert between standard font names and
 * StandardFontKind values.
 */
using System.Drawing;
using System.Collections.Generic;
namespace PdfSigning
{
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver
    {
        /// <summary>
        /// Replaces the contents of output with a complete appearance stream. Text is laid out for
        /// the unrotated box: fixedLayout uses whole-unit positions in a small design box, while
        /// the other mode scales every size from a 70-unit-high design by the box height. The
        /// title, cornerText, subtitle, lines, caption and footer are each drawn in their own text
        /// object, and then any extra content streams from the tracker are drawn.
        /// </summary>
        private void DrawFieldAppearance(PdfSigner signer, double width, double height, int rotation, int extraCount, int[] extraChars, string title, string cornerText, string subtitle,
            string caption, string footer, IList<string> lines, bool fixedLayout, TextBuilder output)
        {
            int boxWidth;
            int boxHeight;
            // Any rotation whose remainder modulo 180 is 90, such as 90 or 270, swaps width and
            // height, so the layout below is done in the box as it looks before rotation. A
            // rotation of 0 or 180 keeps the sizes, and both sizes are cut to whole units.
            if (rotation % 180 == 90)
            {
                boxWidth = ((int)height);
                boxHeight = ((int)width);
            }
            else
            {
                boxWidth = ((int)width);
                boxHeight = ((int)height);
            }
            // Shared buffer for each AppendDoubleText and EncodeText result. Each use overwrites
            // it, so its text must be copied into output before the next call.
            TextBuilder scratch = new TextBuilder();
            TextBuilder titleMatrix = new TextBuilder();
            double titleSize = 0.0;
            double cornerSize = 0.0;
            double subtitleSize = 0.0;
            double lineSize = 0.0;
            double clipScaleX = 0.0;
            double clipScaleY = 0.0;
            double bgScaleX = 0.0;
            double bgScaleY = 0.0;
            double clipWidth = 0.0;
            double clipHeight = 0.0;
            double bgOffsetX = 0.0;
            double bgOffsetY = 0.0;
            int rightEdge = 0;
            double baseline = 0.0;
            double margin = 2.0;
            // Ratio of the usable height to the 66 usable units of a 70-high design, with a 2-unit
            // margin at top and bottom. For example, boxHeight 70 gives 1.0 and boxHeight 136
            // gives (136-4)/66 = 2.0.
            double scale = (1.0 * (boxHeight - 2.0 * margin) / (70 - 2.0 * margin));
            // With ShowCertificate the four font sizes are built in. Otherwise each Margin*
            // property acts as an override of one size, as set in the else branch.
            if (signer.Tracker.ShowCertificate)
            {
                if (fixedLayout)
                {
                    titleSize = 8.77;
                    cornerSize = 4.89;
                    subtitleSize = 7;
                    lineSize = 5;
                    // Without ShowDistinguishedName, the fixed 67 by 70 design box is stretched to
                    // the real box. For example, a 134 by 140 box gives a clip scale of 2 on both
                    // axes.
                    if (signer.Tracker.ShowDistinguishedName)
                    {
                        clipScaleX = 1;
                        clipScaleY = 1;
                    }
                    else
                    {
                        clipScaleX = 1.0 * boxWidth / 67;
                        clipScaleY = 1.0 * boxHeight / 70;
                    }
                    // With ShowLocation the background follows the clip scale. Otherwise
                    // SignerFontSize and PublicKeyFontSize are each taken relative to 70 units.
                    if (signer.Tracker.ShowLocation)
                    {
                        bgScaleX = clipScaleX;
                        bgScaleY = clipScaleY;
                    }
                    else
                    {
                        bgScaleX = signer.Tracker.SignerFontSize / 70.0;
                        bgScaleY = signer.Tracker.PublicKeyFontSize / 70.0;
                    }
                    // These are fixed design coordinates. The clip transform written later
                    // multiplies them by clipScaleX and clipScaleY, so they are not scaled here.
                    clipWidth = 66;
                    clipHeight = 66;
                    rightEdge = 70;
                    baseline = 70.0;
                }
                else
                {
                    // In this non-fixed path the clip and rightEdge values stay 0. They are only
                    // read under fixedLayout, and the background values are set further down for
                    // non-fixed layouts.
                    titleSize = (8.4 * scale);
                    cornerSize = (4.7 * scale);
                    subtitleSize = (6.7 * scale);
                    lineSize = (4.8 * scale);
                }
            }
            else
            {
                // A value at or below 0.00001, including zero and negatives, counts as unset and
                // falls back to the built-in size for the current layout mode.
                if (signer.Tracker.MarginLeft <= 0.00001)
                {
                    titleSize = (fixedLayout ? 8.77 : 8.4 * scale);
                }
                else
                {
                    titleSize = signer.Tracker.MarginLeft;
                }
                if (signer.Tracker.MarginTop <= 0.00001)
                {
                    cornerSize = (fixedLayout ? 4.89 : 4.7 * scale);
                }
                else
                {
                    cornerSize = signer.Tracker.MarginTop;
                }
                if (signer.Tracker.MarginRight <= 0.00001)
                {
                    subtitleSize = (fixedLayout ? 7.0 : 6.7 * scale);
                }
                else
                {
                    subtitleSize = signer.Tracker.MarginRight;
                }
                if (signer.Tracker.MarginBottom <= 0.00001)
                {
                    lineSize = (fixedLayout ? 5.0 : 4.8 * scale);
                }
                else
                {
                    lineSize = signer.Tracker.MarginBottom;
                }
                if (fixedLayout)
                {
                    clipScaleX = 1;
                    clipScaleY = 1;
                    if (signer.Tracker.ShowLocation)
                    {
                        bgScaleX = 1.0 * boxWidth / 70;
                        bgScaleY = 1.0 * boxHeight / 70;
                    }
                    else
                    {
                        bgScaleX = signer.Tracker.SignerFontSize / 70.0;
                        bgScaleY = signer.Tracker.PublicKeyFontSize / 70.0;
                    }
                    // Clip size is in proportion to the box, and rightEdge and the first baseline
                    // are floored to whole units. For example, a 100 by 50 box gives clipWidth
                    // 6600/67 ≈ 98.51 with rightEdge 98, and clipHeight 3300/70 ≈ 47.14 with
                    // baseline 47.
                    clipWidth = 66.0 * boxWidth / 67;
                    clipHeight = 66.0 * boxHeight / 70;
                    rightEdge = (int)PdfUtil.FloorDouble(66.0 * boxWidth / 67);
                    baseline = (int)PdfUtil.FloorDouble(66.0 * boxHeight / 70);
                }
            }
            // In fixed layout the title sits one rounded-up font height plus 1 below the top. For
            // example, baseline 70 with titleSize 8.77 gives 70 - 9 - 1 = 60, and the title matrix
            // takes the font size as both scales with its origin at x = 1.
            if (fixedLayout)
            {
                baseline = baseline - (int)PdfUtil.CeilingDouble(titleSize) - 1;
                PdfUtil.AppendImageMatrix(titleSize, titleSize, 1, baseline, titleMatrix);
            }
            else
            {
                // Style 0 fits the built-in 120-unit background into the box, leaving 2 units on
                // each side. For example, a 124 by 64 box gives offset (2, 2) and scales 1.0 and
                // 0.5.
                if (((int)(signer.Tracker.BackgroundScaling)) == 0)
                {
                    bgOffsetX = 2;
                    bgOffsetY = 2;
                    bgScaleX = 1.0 * (boxWidth - 4) / 120;
                    bgScaleY = 1.0 * (boxHeight - 4) / 120;
                }
                else if (signer.Tracker.BackgroundScaling == BackgroundStyle.pbsCustom)
                {
                    // With ShowLocation the custom image is stretched to fill the box. An image
                    // size of zero on either axis falls back to a scale of 1.
                    if (signer.Tracker.ShowLocation)
                    {
                        bgOffsetX = 0.0;
                        bgOffsetY = 0.0;
                        if (signer.Tracker.Graphics.ImageWidth > 0 && signer.Tracker.Graphics.ImageHeight > 0)
                        {
                            bgScaleX = 1.0 * boxWidth / signer.Tracker.Graphics.ImageWidth;
                            bgScaleY = 1.0 * boxHeight / signer.Tracker.Graphics.ImageHeight;
                        }
                        else
                        {
                            bgScaleX = 1.0;
                            bgScaleY = 1.0;
                        }
                    }
                    else
                    {
                        // ContentAlignment 0 centres a SignerFontSize by PublicKeyFontSize area in
                        // the box. For example, box width 100 and SignerFontSize 60 give an x
                        // offset of 20. Any other alignment takes the tracker's Width and Height
                        // as the offset.
                        if (((int)(signer.Tracker.ContentAlignment)) == 0)
                        {
                            bgOffsetX = (1.0 * boxWidth - signer.Tracker.SignerFontSize) / 2.0;
                            bgOffsetY = (1.0 * boxHeight - signer.Tracker.PublicKeyFontSize) / 2.0;
                        }
                        else
                        {
                            bgOffsetX = signer.Tracker.Width;
                            bgOffsetY = signer.Tracker.Height;
                        }
                        // The image is drawn at its own size (see the custom branch below), so
                        // these scales make it come out SignerFontSize by PublicKeyFontSize units.
                        bgScaleX = signer.Tracker.SignerFontSize / signer.Tracker.Graphics.ImageWidth;
                        bgScaleY = signer.Tracker.PublicKeyFontSize / signer.Tracker.Graphics.ImageHeight;
                    }
                }
                else
                {
                    // Other background styles draw in unscaled, untranslated coordinates.
                    bgOffsetX = 0.0;
                    bgOffsetY = 0.0;
                    bgScaleX = 1.0;
                    bgScaleY = 1.0;
                }
                // The non-fixed title baseline is one font size plus the margin below the top. For
                // example, boxHeight 70 with scale 1 gives 70 - 8.4 - 2 = 59.6.
                baseline = boxHeight - titleSize - margin;
                PdfUtil.AppendImageMatrix(titleSize, titleSize, margin, baseline, titleMatrix);
            }
            TextBuilder cornerMatrix = new TextBuilder();
            TextBuilder subtitleMatrix = new TextBuilder();
            TextBuilder linesMatrix = new TextBuilder();
            // When ShowText is off, an all-zero matrix is used, which scales the corner text to
            // zero size. Its text object is still written.
            if (signer.Tracker.ShowText)
            {
                if (fixedLayout)
                {
                    // In fixed layout the corner text starts ten font sizes left of rightEdge and
                    // 1.1 below the title baseline. For example, rightEdge 70 and size 4.89 put it
                    // at x = 21.1.
                    PdfUtil.AppendImageMatrix(cornerSize, cornerSize, rightEdge - 10.0 * cornerSize, baseline - cornerSize - 1.1, cornerMatrix);
                }
                else
                {
                    // This right-aligns the text on the guess that each character is half the font
                    // size wide. For example, box width 200, margin 2, a 19-character cornerText
                    // and size 4.7 give x = 200 - 2 - 20 × 4.7 / 2 = 151.
                    PdfUtil.AppendImageMatrix(cornerSize, cornerSize, boxWidth - margin - (cornerText.Length + 1) * cornerSize / 2.0, baseline - cornerSize - scale * 1.1, cornerMatrix);
                }
            }
            else
            {
                cornerMatrix.SetText("0 0 0 0 0 0");
            }
            // Subtitle goes below the title, and the list of lines goes 2 units lower, indented by
            // one line font size. Fixed example: 60 - 9 - 7 - 1 = 43 for the subtitle, then 41 for
            // the first line.
            if (fixedLayout)
            {
                baseline = baseline - (int)PdfUtil.CeilingDouble(titleSize) - (int)PdfUtil.CeilingDouble(subtitleSize) - 1;
                PdfUtil.AppendImageMatrix(subtitleSize, subtitleSize, 1, baseline, subtitleMatrix);
                baseline -= 2;
                PdfUtil.AppendImageMatrix(lineSize, lineSize, lineSize, baseline, linesMatrix);
            }
            else
            {
                // The same steps with scale in place of whole units. With scale 1 this gives 59.6
                // - 8.4 - 6.7 - 1 = 43.5 for the subtitle and 41.5 for the lines.
                baseline = baseline - titleSize - subtitleSize - scale;
                PdfUtil.AppendImageMatrix(subtitleSize, subtitleSize, margin, baseline, subtitleMatrix);
                baseline -= (2 * scale);
                PdfUtil.AppendImageMatrix(lineSize, lineSize, margin + lineSize, baseline, linesMatrix);
            }
            // Each non-empty line becomes one encoded string shown with Tj, and each line after
            // the first is preceded by T*. Because of this an empty line still moves down one row,
            // and an empty first line adds nothing.
            TextBuilder linesText = new TextBuilder();
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                if (lineIndex > 0)
                {
                    linesText.Append("T*\r\n");
                }
                string line = lines[lineIndex];
                if (line.Length > 0)
                {
                    // EncodeText leaves the encoded string in scratch, so it is copied out at
                    // once.
                    EncodeText(line, signer.Tracker, null, extraCount, extraChars, scratch);
                    linesText.Append(scratch.ToText());
                    linesText.Append("Tj\r\n");
                }
            }
            TextBuilder captionMatrix = new TextBuilder();
            TextBuilder footerMatrix = new TextBuilder();
            // Room for five rows of lines is always kept above the caption, whatever lines.Count
            // is. Fixed example: 41 - 25 - 7 - 1 = 8 for the caption and 8 - 5 - 2 = 1 for the
            // footer. Non-fixed with scale 1 gives 9.8 and 3.0.
            if (fixedLayout)
            {
                baseline = baseline - (int)(5.0 * PdfUtil.CeilingDouble(lineSize)) - (int)PdfUtil.CeilingDouble(subtitleSize) - 1;
                PdfUtil.AppendImageMatrix(subtitleSize, subtitleSize, 1, baseline, captionMatrix);
                baseline = baseline - (int)PdfUtil.CeilingDouble(lineSize) - 2;
                PdfUtil.AppendImageMatrix(lineSize, lineSize, lineSize, baseline, footerMatrix);
            }
            else
            {
                baseline = baseline - 5.0 * lineSize - subtitleSize - scale;
                PdfUtil.AppendImageMatrix(subtitleSize, subtitleSize, margin, baseline, captionMatrix);
                baseline = baseline - lineSize - 2 * scale;
                PdfUtil.AppendImageMatrix(lineSize, lineSize, margin + lineSize, baseline, footerMatrix);
            }
            // SetText discards anything already in output. This q opens the background state,
            // which the Q after the background closes so its transform does not reach the text.
            output.SetText("q\r\n");
            if (fixedLayout)
            {
                // Fixed layout scales the background and moves it by 1 unit. The other mode uses
                // the offsets computed above.
                PdfUtil.AppendDoubleText(bgScaleX, scratch);
                output.Append(scratch.ToText());
                output.Append(" 0 0 ");
                PdfUtil.AppendDoubleText(bgScaleY, scratch);
                output.Append(scratch.ToText());
                output.Append(" 1 1 cm\r\n");
            }
            else
            {
                PdfUtil.AppendDoubleText(bgScaleX, scratch);
                output.Append(scratch.ToText());
                output.Append(" 0 0 ");
                PdfUtil.AppendDoubleText(bgScaleY, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(bgOffsetX, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(bgOffsetY, scratch);
                output.Append(scratch.ToText());
                output.Append(" cm\r\n");
            }
            // pbsNoBackground still writes the transform but draws nothing under it.
            if (signer.Tracker.BackgroundScaling != BackgroundStyle.pbsNoBackground)
            {
                if (signer.Tracker.BackgroundScaling == BackgroundStyle.pbsCustom)
                {
                    // A non-empty ContentTag is written into the stream as is. Without it, the
                    // /SBBgImg XObject is drawn at 66 units in fixed layout, or at the image's
                    // width and height otherwise, which the background scale then maps into the
                    // box.
                    if (signer.Tracker.ContentTag.Length > 0)
                    {
                        output.Append(signer.Tracker.ContentTag);
                    }
                    else if (fixedLayout)
                    {
                        output.Append("q 66 0 0 66 0 0 cm /SBBgImg Do Q\r\n");
                    }
                    else
                    {
                        output.AppendFormat("q %d 0 0 %d 0 0 cm /SBBgImg Do Q\r\n", signer.Tracker.Graphics.ImageWidth, signer.Tracker.Graphics.ImageHeight);
                    }
                }
                else
                {
                    // Built-in vector background, drawn in a 120-unit square with the y axis
                    // flipped. Style 0 scales this square into the box. The other styles that
                    // reach here draw it through the transform set above.
                    output.Append("q\r\n0 0 120 120 re\r\n1 0 0 -1 0 120 cm\r\nq\r\nh\r\nW n\r\nq\r\n/DeviceRGB CS\r\n0.624 0.827 0.988 SCN\r\n1.1378 w\r\n10 M\r\n0 j\r\n0 J\r\n[] 0 d\r\n60.1 92 m\r\n71 102.9 l\r\n71 84.3 l\r\n49.1 84.3 l\r\n49.1 102.9 l\r\nh\r\nS\r\nQ\r\nq\r\nq\r\n/DeviceRGB cs\r\n1 1 1 scn\r\n/DeviceRGB CS\r\n0.624 0.827 0.988 SCN\r\n1.1378 w\r\n10 M\r\n0 j\r\n0 J\r\n[] 0 d\r\n60 88.2 m\r\n58.2 88.2 56.6 85.6 54.8 85.3 c\r\n53 85 50.7 87 49 86.4 c\r\n47.3 85.8 46.6 82.9 45 82.1 c\r\n43.4 81.3 40.6 82.4 39.1 81.4 c\r\n37.6 80.3 37.9 77.3 36.6 76 c\r\n35.3 74.7 32.3 75 31.2 73.5 c\r\n30.1 72.1 31.3 69.2 30.5 67.6 c\r\n29.7 66 26.7 65.3 26.2 63.6 c\r\n25.6 61.9 27.6 59.6 27.3 57.8 c\r\n27 56 24.4 54.4 24.4 52.6 c\r\n24.4 50.8 27 49.2 27.3 47.4 c\r\n27.6 45.6 25.6 43.3 26.2 41.6 c\r\n26.8 39.9 29.7 39.2 30.5 37.6 c\r\n31.3 36 30.2 33.2 31.2 31.7 c\r\n32.3 30.2 35.3 30.5 36.6 29.2 c\r\n37.9 27.9 37.6 24.9 39.1 23.8 c\r\n40.5 22.7 43.4 23.9 45 23.1 c\r\n46.6 22.3 47.3 19.3 49 18.8 c\r\n50.7 18.2 53 20.2 54.8 19.9 c\r\n56.6 19.6 58.2 17 60 17 c\r\n61.8 17 63.4 19.6 65.2 19.9 c\r\n67 20.2 69.3 18.2 71 18.8 c\r\n72.7 19.4 73.4 22.3 75 23.1 c\r\n76.6 23.9 79.4 22.8 80.9 23.8 c\r\n82.4 24.9 82.1 27.9 83.4 29.2 c\r\n84.7 30.5 87.7 30.2 88.8 31.7 c\r\n89.9 33.1 88.7 36 89.5 37.6 c\r\n90.3 39.2 93.3 39.9 93.8 41.6 c\r\n94.4 43.3 92.4 45.6 92.7 47.4 c\r\n93 49.2 95.6 50.8 95.6 52.6 c\r\n95.6 54.4 93 56 92.7 57.8 c\r\n92.4 59.6 94.4 61.9 93.8 63.6 c\r\n93.2 65.3 90.3 66 89.5 67.6 c\r\n88.7 69.2 89.8 72 88.8 73.5 c\r\n87.7 75 84.7 74.7 83.4 76 c\r\n82.1 77.3 82.4 80.3 80.9 81.4 c\r\n79.5 82.5 76.6 81.3 75 82.1 c\r\n73.4 82.9 72.7 85.9 71 86.4 c\r\n69.3 87 67 85 65.2 85.3 c\r\n63.4 85.6 61.8 88.2 60 88.2 c\r\nh\r\nB\r\nQ\r\nQ\r\nq\r\nq\r\n/DeviceRGB cs\r\n1 1 1 scn\r\n91.2 52.7 m\r\n91.2 63.846686 85.253314 74.146649 75.6 79.719993 c\r\n65.946686 85.293336 54.053314 85.293336 44.4 79.719993 c\r\n34.746686 74.146649 28.8 63.846686 28.8 52.7 c\r\n28.8 41.553314 34.746686 31.253351 44.4 25.680007 c\r\n54.053314 20.106664 65.946686 20.106664 75.6 25.680007 c\r\n85.253314 31.253351 91.2 41.553314 91.2 52.7 c\r\nh\r\nf\r\nQ\r\nQ\r\nq\r\n/DeviceRGB cs\r\n1 1 1 scn\r\n/DeviceRGB CS\r\n0.624 0.827 0.988 SCN\r\n1.1378 w\r\n10 M\r\n0 j\r\n0 J\r\n[] 0 d\r\n88.7 52.7 m\r\n88.7 62.953522 83.229811 72.428168 74.35 77.554929 c\r\n65.470189 82.68169 54.529811 82.68169 45.65 77.554929 c\r\n36.770189 72.428168 31.3 62.953522 31.3 52.7 c\r\n31.3 42.446478 36.770189 32.971832 45.65 27.845071 c\r\n54.529811 22.71831 65.470189 22.71831 74.35 27.845071 c\r\n83.229811 32.971832 88.7 42.446478 88.7 52.7 c\r\nh\r\nB\r\nQ\r\nQ\r\nQ\r\n\r\n");
                }
            }
            output.Append("Q\r\n");
            // Opens the text state. It is closed together with the inner state by the final "Q Q".
            output.Append("q\r\n");
            // Fixed layout scales by clipScale, then clips to a rectangle from (1, 1) of clipWidth
            // by clipHeight with the even-odd rule. It then opens an inner state shifted by 1 unit
            // and starts a second rectangle, which "W n" below makes the clip.
            if (fixedLayout)
            {
                PdfUtil.AppendDoubleText(clipScaleX, scratch);
                output.Append(scratch.ToText());
                output.Append(" 0 0 ");
                PdfUtil.AppendDoubleText(clipScaleY, scratch);
                output.Append(scratch.ToText());
                output.Append(" 1 1 cm\r\n");
                output.Append("1 1 ");
                PdfUtil.AppendDoubleText(clipWidth, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(clipHeight, scratch);
                output.Append(scratch.ToText());
                output.Append(" re\r\n");
                output.Append("W* n\r\n");
                output.Append("q\r\n");
                output.Append("1 0 0 1 1 1 cm\r\n");
                output.Append("0 0 ");
                PdfUtil.AppendDoubleText(clipWidth, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(clipHeight, scratch);
                output.Append(scratch.ToText());
                output.Append(" re\r\n");
            }
            else
            {
                // Non-fixed layout clips first to the whole box and then to the same box shifted
                // by 1 unit.
                output.Append("1 0 0 1 0 0 cm\r\n");
                output.Append("0 0 ");
                PdfUtil.AppendDoubleText(1.0 * boxWidth, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(1.0 * boxHeight, scratch);
                output.Append(scratch.ToText());
                output.Append(" re\r\n");
                output.Append("W* n\r\n");
                output.Append("q\r\n");
                output.Append("1 0 0 1 1 1 cm\r\n");
                output.Append("0 0 ");
                PdfUtil.AppendDoubleText(1.0 * boxWidth, scratch);
                output.Append(scratch.ToText());
                output.AppendChar(' ');
                PdfUtil.AppendDoubleText(1.0 * boxHeight, scratch);
                output.Append(scratch.ToText());
                output.Append(" re\r\n");
            }
            output.Append("W n\r\n");
            // This undoes the inner 1-unit shift, so text matrices are placed in the frame set
            // before the inner q. Text is filled black ("0 g") with a flatness of 1.
            output.Append("1 0 0 1 -1 -1 cm\r\n");
            output.Append("0 g\r\n");
            output.Append("1 i\r\n");
            // When the tracker has an image, none of the six built-in text blocks are written.
            // Only the content streams below are drawn.
            if (!signer.Tracker.HasImage)
            {
                output.Append("q\r\n");
                output.Append("BT\r\n");
                // The font is selected at size 1, so each Tm matrix alone sets the glyph size and
                // position. Spacing, rise, horizontal scale and render mode are reset in every
                // block.
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", titleMatrix.ToText());
                EncodeText(title, signer.Tracker, null, extraCount, extraChars, scratch);
                output.AppendFormat("%sTj\r\n", scratch.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", cornerMatrix.ToText());
                EncodeText(cornerText, signer.Tracker, null, extraCount, extraChars, scratch);
                output.AppendFormat("%sTj\r\n", scratch.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", subtitleMatrix.ToText());
                EncodeText(subtitle, signer.Tracker, null, extraCount, extraChars, scratch);
                output.AppendFormat("%sTj\r\n", scratch.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", linesMatrix.ToText());
                // TD here moves down 1.2 and also sets the leading to 1.2, so each T* in linesText
                // moves down 1.2 times the line font size.
                output.Append("0 -1.2 TD\r\n");
                output.AppendFormat("%s", linesText.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", captionMatrix.ToText());
                EncodeText(caption, signer.Tracker, null, extraCount, extraChars, scratch);
                output.AppendFormat("%sTj\r\n", scratch.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", footerMatrix.ToText());
                EncodeText(footer, signer.Tracker, null, extraCount, extraChars, scratch);
                output.AppendFormat("%sTj\r\n", scratch.ToText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
            }
            // For each extra content stream, its raw Metrics text is written first. If it has a
            // Name, that name is then drawn as text with its own font resource, taken from
            // Description. The matrix is built from Width, Height, Ascent and Descent, and the
            // text is passed through ExpandText and encoded with that stream's font.
            for (int streamIndex = 0; streamIndex < signer.Tracker.ContentStreams.Count; streamIndex++)
            {
                TextFontInfo content = signer.Tracker.ContentStreams[streamIndex];
                if (content.Metrics.Length() > 0)
                {
                    output.AppendChars(content.Metrics.ToText(), content.Metrics.Length());
                }
                if (content.Name.Length > 0)
                {
                    output.Append("q\r\n");
                    output.Append("BT\r\n");
                    output.AppendFormat("/%s 1 Tf\r\n", content.Description);
                    scratch.Clear();
                    PdfUtil.AppendImageMatrix(content.Width, content.Height, content.Ascent, content.Descent, scratch);
                    output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", scratch.ToText());
                    EncodeText(ExpandText(content.Name, signer.Tracker), signer.Tracker, content, extraCount, extraChars, scratch);
                    output.AppendFormat("%sTj\r\n", scratch.ToText());
                    output.Append("ET\r\n");
                    output.Append("Q\r\n");
                }
            }
            // Closes the inner clip state and the text state opened after the background.
            output.Append("Q\r\nQ\r\n\r\n");
        }
        /// <summary>
        /// When a measurer is found (font.Page, or appearance.Timestamp if font is null), encoding
        /// is left to it and output is not cleared here. Otherwise the text is written as a
        /// single-byte string if AllowAnySigner is set or the font kind is non-zero. Failing both,
        /// it goes through StringUtil.GetBytes, with the EncodeBytes mode chosen by HasTextFonts.
        /// </summary>
        private void EncodeText(string text, SignatureAppearance appearance, TextFontInfo font, int extraCount, int[] extraChars, TextBuilder output)
        {
            StandardFontKind fontKind;
            TextMeasurer measurer = null;
            byte[] encoded = SecurityProviderBase.EmptyBytes;
            if (font != null)
            {
                fontKind = font.FontFormat;
                measurer = font.Page;
            }
            else
            {
                fontKind = appearance.FieldType;
                measurer = appearance.Timestamp;
            }
            if (measurer != null)
            {
                measurer.WriteEncoded(text, output);
                return;
            }
            if (appearance.AllowAnySigner || ((int)fontKind) != 0)
            {
                // position is a one-element array used as a cursor passed by reference:
                // ReadUtf16CodePoint reads at position[0] and moves it forward.
                int code = 0;
                int[] position = new int[1];
                ByteBuffer2 buffer = new ByteBuffer2();
                string source = PdfUtil.ReturnSame(text);
                // The loop reads every code point of the source text.
                while (position[0] < source.Length)
                {
                    code = PdfUtil.ReadUtf16CodePoint(source, position, source.Length);
                    // A code point of 65535 is dropped. ASCII keeps its own value. Any other code
                    // point is written as 128 plus its index in extraChars, so with extraChars
                    // {233, 8364}, 8364 becomes byte 129, and a code point not in the table
                    // produces no byte.
                    if (code != 65535)
                    {
                        if (code < 128)
                        {
                            buffer.Append((byte)code);
                        }
                        else
                        {
                            for (int index = 0; index < extraCount; index++)
                            {
                                if (extraChars[index] == code)
                                {
                                    buffer.Append((byte)(128 + index));
                                }
                            }
                        }
                    }
                }
                encoded = PdfString.EncodeBytes(buffer.ToArray(), 0);
            }
            else if (!appearance.HasTextFonts)
            {
                encoded = PdfString.EncodeBytes(StringUtil.GetBytes(text), 0);
            }
            else
            {
                encoded = PdfString.EncodeBytes(StringUtil.GetBytes(text), 1);
            }
            // The result replaces any existing contents of the output.
            output.Clear();
            output.AppendBytes(encoded);
        }
        /// <summary>
        /// Parses a PDF date string and replaces output with it written in the given format
        /// pattern.
        /// </summary>
        private void AppendFormattedDate(string date, string format, TextBuilder output)
        {
            Asn1Time parsed = PdfUtil.ParsePdfDate(date);
            output.SetText(parsed.FormatOffset(format));
        }
        /// <summary>
        /// The same as AppendFormattedDate with a fixed year.month.day hour:minute:second pattern.
        /// </summary>
        private void AppendTimestamp(string date, TextBuilder output)
        {
            Asn1Time parsed = PdfUtil.ParsePdfDate(date);
            output.SetText(parsed.FormatOffset("yyyy.MM.dd HH:mm:ss"));
        }
        /// <summary>
        /// Widths holds codes firstChar to 127 first, then one entry per extra character at index
        /// 128 + i - firstChar, matching the bytes EncodeText writes. For example, firstChar 32 and
        /// extraCount 2 give 98 entries and LastChar 129.
        /// </summary>
        private void SetFontWidths(PdfSigner signer, Type1FontDictionary font, int firstChar, int extraCount, int[] extraChars)
        {
            StandardFontKind kind = ParseFontName(font.BaseFont);
            int code;
            int[] width = new int[1];
            bool hasWidths = (signer.Tracker.Reason != null && signer.Tracker.Reason.HasWidths());
            // Symbol, ZapfDingbats and kind 0 have no built-in widths. Their range and Widths are
            // set only when the tracker's Reason supplies widths, and otherwise the font is left
            // as it was.
            if (kind == StandardFontKind.psfSymbol || kind == StandardFontKind.psfZapfDingbats || ((int)kind) == 0)
            {
                if (hasWidths)
                {
                    font.FirstChar = firstChar;
                    font.LastChar = 127 + extraCount;
                    font.Widths = new int[(extraCount + 128) - firstChar];
                    for (code = firstChar; code <= 127; code++)
                    {
                        // Each width is preset before GetWidth, so a code that GetWidth does not
                        // fill keeps 0.
                        width[0] = 0;
                        signer.Tracker.Reason.GetWidth(code, width);
                        font.Widths[code - firstChar] = width[0];
                    }
                    for (code = 0; code < extraCount; code++)
                    {
                        width[0] = 0;
                        signer.Tracker.Reason.GetWidth(extraChars[code], width);
                        font.Widths[128 + code - firstChar] = width[0];
                    }
                }
            }
            else
            {
                font.FirstChar = firstChar;
                font.LastChar = 127 + extraCount;
                font.Widths = new int[(extraCount + 128) - firstChar];
                switch (kind)
                {
                    case StandardFontKind.psfCourier:
                    case StandardFontKind.psfCourierBold:
                    case StandardFontKind.psfCourierOblique:
                    case StandardFontKind.psfCourierBoldOblique:
                        // Courier faces are monospaced at the standard 600 units per glyph, which
                        // Reason's widths override when present.
                        for (code = firstChar; code <= 127; code++)
                        {
                            width[0] = 600;
                            if (hasWidths)
                            {
                                signer.Tracker.Reason.GetWidth(code, width);
                            }
                            font.Widths[code - firstChar] = width[0];
                        }
                        for (code = 0; code <= extraCount - 1; code++)
                        {
                            width[0] = 600;
                            if (hasWidths)
                            {
                                signer.Tracker.Reason.GetWidth(extraChars[code], width);
                            }
                            font.Widths[128 + code - firstChar] = width[0];
                        }
                        break;
                    default:
                        // The width table is chosen from the kind. A kind with no table here
                        // leaves table null with length 0, which GetCharacterWidth turns into
                        // width 0.
                        int[] table = null;
                        int tableLength = 0;
                        if (kind == StandardFontKind.psfHelvetica)
                        {
                            table = HelveticaMetrics.NormalWidths;
                            tableLength = HelveticaMetrics.NormalWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfHelveticaBold)
                        {
                            table = HelveticaMetrics.BoldWidths;
                            tableLength = HelveticaMetrics.BoldWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfHelveticaOblique)
                        {
                            table = GlyphWidthTable.RegularWidths;
                            tableLength = GlyphWidthTable.RegularWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfHelveticaBoldOblique)
                        {
                            table = GlyphWidthTable.BoldWidths;
                            tableLength = GlyphWidthTable.BoldWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfTimesRoman)
                        {
                            table = FontMetrics.CharacterWidths;
                            tableLength = FontMetrics.CharacterWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfTimesBold)
                        {
                            table = FontMetrics.AlternateCharacterWidths;
                            tableLength = FontMetrics.AlternateCharacterWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfTimesItalic)
                        {
                            table = FontWidthTables.PrimaryWidths;
                            tableLength = FontWidthTables.PrimaryWidths.Length;
                        }
                        else if (kind == StandardFontKind.psfTimesBoldItalic)
                        {
                            table = FontWidthTables.SecondaryWidths;
                            tableLength = FontWidthTables.SecondaryWidths.Length;
                        }
                        for (code = firstChar; code <= 127; code++)
                        {
                            // The table gives the base width, and Reason, when it has widths, may
                            // replace it for the same code.
                            GetCharacterWidth(table, tableLength, code, width);
                            if (hasWidths)
                            {
                                signer.Tracker.Reason.GetWidth(code, width);
                            }
                            font.Widths[code - firstChar] = width[0];
                        }
                        for (code = 0; code < extraCount; code++)
                        {
                            // Extra characters are looked up by their real code point, not by the
                            // byte 128+i they are encoded as.
                            GetCharacterWidth(table, tableLength, extraChars[code], width);
                            if (hasWidths)
                            {
                                signer.Tracker.Reason.GetWidth(extraChars[code], width);
                            }
                            font.Widths[128 + code - firstChar] = width[0];
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// The table holds a default width at index 0, followed by records of first code, last code
        /// and one width for each code in between. A record of codes first to last takes (last -
        /// first) + 3 entries, so the loop jumps by that amount. Records must be in rising code
        /// order, because the search stops at the first record that starts above code.
        /// </summary>
        private void GetCharacterWidth(int[] table, int tableLength, int code, int[] width)
        {
            if (tableLength == 0)
            {
                width[0] = 0;
                return;
            }
            for (int index = 1; index + 1 < tableLength; index += ((table[index + 1] - table[index]) + 3))
            {
                if (code < table[index])
                {
                    break;
                }
                // The width sits two entries after the record's start. For example, with {250, 32,
                // 34, 278, 355, 556, 65, 65, 667}, code 33 reads index 1 + 1 + 2 = 4 (355), code
                // 65 reads index 8 (667), and code 40 falls back to 250.
                if (code <= table[index + 1])
                {
                    int offset = ((index + code) - table[index]) + 2;
                    if (offset >= tableLength)
                    {
                        break;
                    }
                    width[0] = table[offset];
                    return;
                }
            }
            width[0] = table[0];
        }
        /// <summary>
        /// Ranges holds triples of start, count and base. A code in [start, start + count) maps to
        /// index code - base. For example, the triple (160, 4, 60) maps 162 to 102. Indexes past
        /// the end of PrimaryNames continue into SecondaryNames, and a code in no range gives "".
        /// </summary>
        private string GetCharacterName(int code)
        {
            int offset;
            int rangeCount = GlyphTable.Ranges.Length / 3;
            for (int i = 0; i < rangeCount; i++)
            {
                if (GlyphTable.Ranges[i * 3] > code)
                {
                    break;
                }
                if (code < (GlyphTable.Ranges[i * 3] + GlyphTable.Ranges[i * 3 + 1]))
                {
                    // we found a match
                    offset = code - GlyphTable.Ranges[i * 3 + 2];
                    if (offset < GlyphTable.PrimaryNames.Length)
                    {
                        return GlyphTable.PrimaryNames[offset];
                    }
                    else
                    {
                        offset -= GlyphTable.PrimaryNames.Length;
                        return GlyphTable.SecondaryNames[offset];
                    }
                }
            }
            return "";
        }
        /// <summary>
        /// Adds each new non-ASCII code point of text to codes, in the order first seen, with
        /// count[0] as a counter passed by reference across calls. Entries from earlier calls are
        /// not added again, and the final order fixes the 128+i byte of each character.
        /// </summary>
        private void CollectUniqueCodes(string text, int[] count, int[] codes, int minCode)
        {
            bool found;
            int code = 0;
            int[] position = new int[1];
            string source = PdfUtil.ReturnSame(text);
            // Once codes is full, the rest of the text is not scanned. Any further non-ASCII
            // characters get no slot, and EncodeText will drop them.
            while (position[0] < source.Length && count[0] < codes.Length)
            {
                code = PdfUtil.ReadUtf16CodePoint(source, position, source.Length);
                if (code < 128 || code == 65535)
                {
                    if (minCode > code)
                    {
                        minCode = code;
                    }
                }
                else
                {
                    found = false;
                    for (int i = 0; i < count[0]; i++)
                    {
                        if (codes[i] == code)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        codes[count[0]] = code;
                        count[0]++;
                    }
                }
            }
        }
        /// <summary>
        /// Matches the names of the 14 standard PDF fonts. Any other name, null included, gives
        /// psfUnknown.
        /// </summary>
        public static StandardFontKind ParseFontName(string name)
        {
            if (StringUtil.AreEqual(name, "Helvetica"))
            {
                return StandardFontKind.psfHelvetica;
            }
            if (StringUtil.AreEqual(name, "Times-Roman"))
            {
                return StandardFontKind.psfTimesRoman;
            }
            if (StringUtil.AreEqual(name, "Courier"))
            {
                return StandardFontKind.psfCourier;
            }
            if (StringUtil.AreEqual(name, "Helvetica-Bold"))
            {
                return StandardFontKind.psfHelveticaBold;
            }
            if (StringUtil.AreEqual(name, "Times-Bold"))
            {
                return StandardFontKind.psfTimesBold;
            }
            if (StringUtil.AreEqual(name, "Courier-Bold"))
            {
                return StandardFontKind.psfCourierBold;
            }
            if (StringUtil.AreEqual(name, "Helvetica-Oblique"))
            {
                return StandardFontKind.psfHelveticaOblique;
            }
            if (StringUtil.AreEqual(name, "Times-Italic"))
            {
                return StandardFontKind.psfTimesItalic;
            }
            if (StringUtil.AreEqual(name, "Courier-Oblique"))
            {
                return StandardFontKind.psfCourierOblique;
            }
            if (StringUtil.AreEqual(name, "Helvetica-BoldOblique"))
            {
                return StandardFontKind.psfHelveticaBoldOblique;
            }
            if (StringUtil.AreEqual(name, "Times-BoldItalic"))
            {
                return StandardFontKind.psfTimesBoldItalic;
            }
            if (StringUtil.AreEqual(name, "Courier-BoldOblique"))
            {
                return StandardFontKind.psfCourierBoldOblique;
            }
            if (StringUtil.AreEqual(name, "Symbol"))
            {
                return StandardFontKind.psfSymbol;
            }
            if (StringUtil.AreEqual(name, "ZapfDingbats"))
            {
                return StandardFontKind.psfZapfDingbats;
            }
            return StandardFontKind.psfUnknown;
        }
        /// <summary>
        /// Gives the font name for each kind that ParseFontName recognises, and "" for any other
        /// kind.
        /// </summary>
        private string GetFontName(StandardFontKind kind)
        {
            if (kind == StandardFontKind.psfHelvetica)
            {
                return "Helvetica";
            }
            if (kind == StandardFontKind.psfTimesRoman)
            {
                return "Times-Roman";
            }
            if (kind == StandardFontKind.psfCourier)
            {
                return "Courier";
            }
            if (kind == StandardFontKind.psfHelveticaBold)
            {
                return "Helvetica-Bold";
            }
            if (kind == StandardFontKind.psfTimesBold)
            {
                return "Times-Bold";
            }
            if (kind == StandardFontKind.psfCourierBold)
            {
                return "Courier-Bold";
            }
            if (kind == StandardFontKind.psfHelveticaOblique)
            {
                return "Helvetica-Oblique";
            }
            if (kind == StandardFontKind.psfTimesItalic)
            {
                return "Times-Italic";
            }
            if (kind == StandardFontKind.psfCourierOblique)
            {
                return "Courier-Oblique";
            }
            if (kind == StandardFontKind.psfHelveticaBoldOblique)
            {
                return "Helvetica-BoldOblique";
            }
            if (kind == StandardFontKind.psfTimesBoldItalic)
            {
                return "Times-BoldItalic";
            }
            if (kind == StandardFontKind.psfCourierBoldOblique)
            {
                return "Courier-BoldOblique";
            }
            if (kind == StandardFontKind.psfSymbol)
            {
                return "Symbol";
            }
            if (kind == StandardFontKind.psfZapfDingbats)
            {
                return "ZapfDingbats";
            }
            return "";
        }
        /// <summary>
        /// Builds a bit mask from the appearance settings. Values 1 and 2 are never set. For
        /// example, IsVisible together with ShowDate gives 4 | 256 = 260.
        /// </summary>
        private int GetFontFlags(SignatureAppearance appearance)
        {
            int flags = 0;
            if (appearance.IsVisible)
            {
                flags |= 4;
            }
            if (appearance.IsSigned)
            {
                flags |= 8;
            }
            if (appearance.ShowSignerName)
            {
                flags |= 16;
            }
            if (appearance.IsInvisible)
            {
                flags |= 32;
            }
            if (appearance.HasCustomAppearance)
            {
                flags |= 64;
            }
            if (appearance.ShowGraphic)
            {
                flags |= 128;
            }
            if (appearance.LockFields)
            {
                flags |= 512;
            }
            if (appearance.ShowDate)
            {
                flags |= 256;
            }
            return flags;
        }
    }
}
