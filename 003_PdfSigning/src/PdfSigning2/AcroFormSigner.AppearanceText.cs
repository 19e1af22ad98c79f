/*
 * Builds the PDF content stream for a signature field's visible appearance, encodes its text as
 * PDF strings, and prepares the font widths and object entries that the appearance needs.
 * DrawCellContent works out a layout for compact or regular mode. It then writes a background
 * block, a clipped region, the text blocks and any extra operations into one TextBuilder, and
 * calls EncodeText for every string. In single-byte mode, EncodeText maps each non-ASCII code
 * point to 128 plus its slot in a glyph table; CollectUsedGlyphs fills those slots and
 * LoadFontWidths sizes the Widths array in the same order. The remaining helpers map standard font
 * names, look up widths and glyph names in range tables, set up a form XObject dictionary, build a
 * flag mask and split shared annotation arrays between pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using static PdfSigning2.PdfConstants;

namespace PdfSigning2 {
    internal partial class AcroFormSigner : CloneableBase, IDigestPipeline {
        /// <summary>
        /// Writes the whole appearance stream into output, replacing its previous contents at the
        /// first write. Layout values are computed in a fixed order: font sizes, then scales and
        /// clip extents, then a cursorY that walks down from the top through title, header, lines,
        /// footer header and footer. Each text matrix captures cursorY at its own point. buffer is
        /// a shared scratch builder whose text is copied into output right after each number or
        /// string is written into it.
        /// </summary>
        private void DrawCellContent(PdfSignature signature, double width, double height, int rotation, int glyphCount, int[] glyphs, string title, string cornerText, string header, string footerHeader, string footerText, IList<string> lines, Boolean compact, TextBuilder output) {
            int boxWidth;
            int boxHeight;

            // For rotations of 90 or 270 the field's width and height swap, so the layout is done
            // in the content's own orientation; width 200, height 70 and rotation 90 give boxWidth
            // 70 and boxHeight 200. The int casts truncate, so 70.9 becomes 70.
            if (rotation % 180 == 90) {
                boxWidth = (int)height;
                boxHeight = (int)width;
            }
            else {
                boxWidth = (int)width;
                boxHeight = (int)height;
            }
            // Each text block gets its own builder for its Tm operands, so every matrix can be
            // computed before any drawing is written.
            TextBuilder buffer = new TextBuilder();
            TextBuilder titleMatrix = new TextBuilder();

            double titleSize = 0;
            double cornerSize = 0;
            double headerSize = 0;
            double textSize = 0;

            double clipScaleX = 0;
            double clipScaleY = 0;
            double scaleX = 0;
            double scaleY = 0;

            double clipWidth = 0;
            double clipHeight = 0;
            double offsetX = 0;
            double offsetY = 0;

            int textRight = 0;
            double cursorY = 0;

            // factor is a 2-unit margin. factor2 scales the regular-mode font sizes by the box
            // height against a 70-unit reference with the margins removed: boxHeight 70 gives (70
            // - 4) / (70 - 4) = 1, and boxHeight 136 gives 132 / 66 = 2, so the title size 8.4
            // becomes 16.8.
            double factor = 2;
            double factor2 = 1.0 * (boxHeight - 2 * factor) / (70 - 2 * factor);

            // With ShowTitle set, sizes are fixed in compact mode or scaled by factor2 in regular
            // mode. Otherwise each size can be overridden by a positive margin value from
            // PageState, which is used here as a font size.
            if (signature.PageState.ShowTitle) {
                // Compact sizes live in a fixed 70-unit grid: text starts at cursorY 70, text
                // extends to x 70, and the clip is 66 by 66.
                if (compact) {
                    titleSize = 8.77;
                    cornerSize = 4.89;
                    headerSize = 7;
                    textSize = 5;

                    if (signature.PageState.ShowPublicKeyLabel) {
                        clipScaleX = 1;
                        clipScaleY = 1;
                    }
                    else {
                        // Stretches the 67 by 70 grid to the box; boxWidth 134 gives clipScaleX 2
                        // and boxHeight 140 gives clipScaleY 2.
                        clipScaleX = 1.0 * boxWidth / 67;
                        clipScaleY = 1.0 * boxHeight / 70;
                    }

                    if (signature.PageState.ShowCheckmark) {
                        scaleX = clipScaleX;
                        scaleY = clipScaleY;
                    }
                    else {
                        // Without the checkmark, the background scale follows the preview size
                        // over 70 units; PreviewWidth 140 gives scaleX 2.
                        scaleX = signature.PageState.PreviewWidth / 70;
                        scaleY = signature.PageState.PreviewHeight / 70;
                    }

                    clipWidth = 66;
                    clipHeight = 66;
                    textRight = 70;
                    cursorY = 70;
                }
                else {
                    titleSize = 8.4 * factor2;
                    cornerSize = 4.7 * factor2;
                    headerSize = 6.7 * factor2;
                    textSize = 4.8 * factor2;
                }
            }
            else {
                // A margin counts as set only above 0.00001, so zero or tiny values fall back to
                // the default size for the mode.
                if (signature.PageState.MarginLeft > 0.00001) {
                    titleSize = signature.PageState.MarginLeft;
                }
                else {
                    titleSize = compact ? 8.77 : 8.4 * factor2;
                }

                if (signature.PageState.MarginTop > 0.00001) {
                    cornerSize = signature.PageState.MarginTop;
                }
                else {
                    cornerSize = compact ? 4.89 : 4.7 * factor2;
                }

                if (signature.PageState.MarginRight > 0.00001) {
                    headerSize = signature.PageState.MarginRight;
                }
                else {
                    headerSize = compact ? 7 : 6.7 * factor2;
                }

                if (signature.PageState.MarginBottom > 0.00001) {
                    textSize = signature.PageState.MarginBottom;
                }
                else {
                    textSize = compact ? 5 : 4.8 * factor2;
                }

                // background.
                if (compact) {
                    // Compact mode without a title keeps the clip scale at 1 and instead shrinks
                    // the clip and text extents to 66/67 of the width and 66/70 of the height;
                    // boxWidth 134 gives clipWidth 132 and textRight 132.
                    clipScaleX = 1;
                    clipScaleY = 1;

                    if (signature.PageState.ShowCheckmark) {
                        scaleX = 1.0 * boxWidth / 70;
                        scaleY = 1.0 * boxHeight / 70;
                    }
                    else {
                        scaleX = signature.PageState.PreviewWidth / 70;
                        scaleY = signature.PageState.PreviewHeight / 70;
                    }

                    clipWidth = 66.0 * boxWidth / 67;
                    clipHeight = 66.0 * boxHeight / 70;
                    // textRight and cursorY are floored to whole units; boxHeight 140 gives
                    // cursorY floor(132) = 132.
                    textRight = (int)PdfHelper.FloorOf(66.0 * boxWidth / 67);
                    cursorY = (int)PdfHelper.FloorOf(66.0 * boxHeight / 70);
                }
            }

            if (compact) {
                // Compact cursor steps use whole units. Starting from 70, the title size 8.77
                // rounds up to 9 and one more unit of gap gives 60 as the title baseline.
                cursorY = cursorY - (int)PdfHelper.CeilingOf(titleSize) - 1;
                PdfHelper.WriteRectangle(titleSize, titleSize, 1, cursorY, titleMatrix);
            }
            else {
                // Regular mode chooses how the background is placed. Border 0 fits the 120-unit
                // built-in drawing into the box with a 2-unit margin on each side, so boxWidth 124
                // gives scaleX 1. Custom borders scale to the graphics or preview size, and other
                // styles use the identity.
                if (signature.PageState.Border == 0) {
                    offsetX = 2;
                    offsetY = 2;

                    scaleX = 1.0 * (boxWidth - 4) / 120;
                    scaleY = 1.0 * (boxHeight - 4) / 120;
                }
                else if (signature.PageState.Border == PageBackgroundStyle.pbsCustom) {
                    if (signature.PageState.ShowCheckmark) {
                        offsetX = 0;
                        offsetY = 0;

                        // Guards the division by the graphics size and falls back to scale 1 when
                        // either dimension is not positive.
                        if (signature.PageState.Graphics.Width > 0 && signature.PageState.Graphics.Height > 0) {
                            scaleX = 1.0 * boxWidth / signature.PageState.Graphics.Width;
                            scaleY = 1.0 * boxHeight / signature.PageState.Graphics.Height;
                        }
                        else {
                            scaleX = 1;
                            scaleY = 1;
                        }
                    }
                    else {
                        // Position 0 centers the preview: boxWidth 200 with PreviewWidth 100 gives
                        // offsetX 50. Any other position takes the explicit offsets from
                        // PageState.
                        if (signature.PageState.Position == 0) {
                            offsetX = (1.0 * boxWidth - signature.PageState.PreviewWidth) / 2;
                            offsetY = (1.0 * boxHeight - signature.PageState.PreviewHeight) / 2;
                        }
                        else {
                            offsetX = signature.PageState.OffsetX;
                            offsetY = signature.PageState.OffsetY;
                        }

                        scaleX = signature.PageState.PreviewWidth / signature.PageState.Graphics.Width;
                        scaleY = signature.PageState.PreviewHeight / signature.PageState.Graphics.Height;
                    }
                }
                else {
                    offsetX = 0;
                    offsetY = 0;

                    scaleX = 1;
                    scaleY = 1;
                }
                // The regular cursor starts one title size plus the margin below the top;
                // boxHeight 70 with factor2 1 gives 70 - 8.4 - 2 = 59.6.
                cursorY = boxHeight - titleSize - factor;
                PdfHelper.WriteRectangle(titleSize, titleSize, factor, cursorY, titleMatrix);
            }

            // Text
            TextBuilder cornerMatrix = new TextBuilder();
            TextBuilder headerMatrix = new TextBuilder();
            TextBuilder linesMatrix = new TextBuilder();

            // The corner text sits just below the title baseline. In regular mode it is
            // right-aligned by estimating half a font size per character, plus one character:
            // boxWidth 200, 9 characters and size 4.7 give x = 200 - 2 - 10 * 4.7 / 2 = 174.5.
            // Compact mode places it 10 sizes left of textRight instead, e.g. 70 - 48.9 = 21.1.
            if (signature.PageState.ShowBorder) {
                if (compact) {
                    PdfHelper.WriteRectangle(cornerSize, cornerSize, textRight - 10 * cornerSize, cursorY - cornerSize - 1.1, cornerMatrix);
                }
                else {
                    PdfHelper.WriteRectangle(cornerSize, cornerSize, boxWidth - factor - (cornerText.Length + 1) * cornerSize / 2, cursorY - cornerSize - factor2 * 1.1, cornerMatrix);
                }
            }
            else {
                // With ShowBorder off, an all-zero text matrix scales the corner text to zero
                // size, while its text block is still emitted.
                cornerMatrix.Assign("0 0 0 0 0 0");
            }

            // Compact trace with the default sizes: the header goes to 60 - 9 - 7 - 1 = 43, and
            // the lines block starts 2 units lower at 41, indented by one text size.
            if (compact) {
                cursorY = cursorY - (int)PdfHelper.CeilingOf(titleSize) - (int)PdfHelper.CeilingOf(headerSize) - 1;
                PdfHelper.WriteRectangle(headerSize, headerSize, 1, cursorY, headerMatrix);

                cursorY -= 2;
                PdfHelper.WriteRectangle(textSize, textSize, textSize, cursorY, linesMatrix);
            }
            else {
                // Regular trace with factor2 1: 59.6 - 8.4 - 6.7 - 1 = 43.5 for the header and
                // 41.5 for the lines. The lines x adds one text size of indent to the margin.
                cursorY = cursorY - titleSize - headerSize - factor2;
                PdfHelper.WriteRectangle(headerSize, headerSize, factor, cursorY, headerMatrix);

                cursorY -= 2 * factor2;
                PdfHelper.WriteRectangle(textSize, textSize, factor + textSize, cursorY, linesMatrix);
            }

            // Multiline text
            TextBuilder linesText = new TextBuilder();
            // Lines are joined with T*, which moves to the next line using the leading set by the
            // TD in the lines block. An empty line emits only that move, so blank lines keep their
            // space; an empty first line emits nothing.
            for (int index = 0; index < lines.Count; index++) {
                if (index > 0) {
                    linesText.Append("T*\r\n");
                }

                string line = lines[index];
                if (line.Length > 0) {
                    EncodeText(line, signature.PageState, null, glyphCount, glyphs, buffer);
                    linesText.Append(buffer.GetText());
                    linesText.Append("Tj\r\n");
                }
            }

            TextBuilder footerHeaderMatrix = new TextBuilder();
            TextBuilder footerMatrix = new TextBuilder();

            // The footer header is placed five text lines below the lines block, however many
            // lines there are. Compact: 41 - 25 - 7 - 1 = 8, then the footer at 8 - 5 - 2 = 1.
            // Regular: 41.5 - 24 - 6.7 - 1 = 9.8, then the footer at 9.8 - 4.8 - 2 = 3.
            if (compact) {
                cursorY = cursorY - (int)(5 * PdfHelper.CeilingOf(textSize)) - (int)PdfHelper.CeilingOf(headerSize) - 1;
                PdfHelper.WriteRectangle(headerSize, headerSize, 1, cursorY, footerHeaderMatrix);

                cursorY = cursorY - (int)PdfHelper.CeilingOf(textSize) - 2;
                PdfHelper.WriteRectangle(textSize, textSize, textSize, cursorY, footerMatrix);
            }
            else {
                cursorY = cursorY - 5 * textSize - headerSize - factor2;
                PdfHelper.WriteRectangle(headerSize, headerSize, factor, cursorY, footerHeaderMatrix);

                cursorY = cursorY - textSize - 2 * factor2;
                PdfHelper.WriteRectangle(textSize, textSize, factor + textSize, cursorY, footerMatrix);
            }

            // The first saved graphics state holds the background transform and is restored right
            // after the background, so scaleX, scaleY and the offsets do not affect the text that
            // follows.
            output.Assign("q\r\n");

            // The compact background is translated by one unit in each direction; the regular one
            // uses offsetX and offsetY.
            if (compact) {
                PdfHelper.AppendNumber(scaleX, buffer);
                output.Append(buffer.GetText());
                output.Append(" 0 0 ");
                PdfHelper.AppendNumber(scaleY, buffer);
                output.Append(buffer.GetText());
                output.Append(" 1 1 cm\r\n");
            }
            else {
                PdfHelper.AppendNumber(scaleX, buffer);
                output.Append(buffer.GetText());
                output.Append(" 0 0 ");
                PdfHelper.AppendNumber(scaleY, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(offsetX, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(offsetY, buffer);
                output.Append(buffer.GetText());
                output.Append(" cm\r\n");
            }

            // pbsNoBackground skips the background entirely. Custom uses the Location content
            // verbatim when present, and otherwise paints the SBBgImg XObject scaled to 66 units
            // (compact) or to the graphics size. Every other style paints the built-in vector
            // drawing.
            if (signature.PageState.Border != PageBackgroundStyle.pbsNoBackground) {
                if (signature.PageState.Border == PageBackgroundStyle.pbsCustom) {
                    if (signature.PageState.Location.Length > 0) {
                        output.Append(signature.PageState.Location);
                    }
                    else if (compact) {
                        output.Append("q 66 0 0 66 0 0 cm /SBBgImg Do Q\r\n");
                    }
                    else {
                        output.AppendFormat("q %d 0 0 %d 0 0 cm /SBBgImg Do Q\r\n", signature.PageState.Graphics.Width, signature.PageState.Graphics.Height);
                    }
                }
                else {
                    // The built-in drawing is fixed path data in a 120 by 120 space. Its cm flips
                    // the y axis so the path coordinates run down from the top, and the leading
                    // rectangle with W n clips drawing to that square.
                    output.Append("q\r\n" +
                        "0 0 120 120 re\r\n" +
                        "1 0 0 -1 0 120 cm\r\n" +
                        "q\r\n" +
                        "h\r\n" +
                        "W n\r\n" +
                        "q\r\n" +
                        "/DeviceRGB CS\r\n" +
                        "0.624 0.827 0.988 SCN\r\n" +
                        "1.1378 w\r\n" +
                        "10 M\r\n" +
                        "0 j\r\n" +
                        "0 J\r\n" +
                        "[] 0 d\r\n" +
                        "60.1 92 m\r\n" +
                        "71 102.9 l\r\n" +
                        "71 84.3 l\r\n" +
                        "49.1 84.3 l\r\n" +
                        "49.1 102.9 l\r\n" +
                        "h\r\n" +
                        "S\r\n" +
                        "Q\r\n" +
                        "q\r\n" +
                        "q\r\n" +
                        "/DeviceRGB cs\r\n" +
                        "1 1 1 scn\r\n" +
                        "/DeviceRGB CS\r\n" +
                        "0.624 0.827 0.988 SCN\r\n" +
                        "1.1378 w\r\n" +
                        "10 M\r\n" +
                        "0 j\r\n" +
                        "0 J\r\n" +
                        "[] 0 d\r\n" +
                        "60 88.2 m\r\n" +
                        "58.2 88.2 56.6 85.6 54.8 85.3 c\r\n" +
                        "53 85 50.7 87 49 86.4 c\r\n" +
                        "47.3 85.8 46.6 82.9 45 82.1 c\r\n" +
                        "43.4 81.3 40.6 82.4 39.1 81.4 c\r\n" +
                        "37.6 80.3 37.9 77.3 36.6 76 c\r\n" +
                        "35.3 74.7 32.3 75 31.2 73.5 c\r\n" +
                        "30.1 72.1 31.3 69.2 30.5 67.6 c\r\n" +
                        "29.7 66 26.7 65.3 26.2 63.6 c\r\n" +
                        "25.6 61.9 27.6 59.6 27.3 57.8 c\r\n" +
                        "27 56 24.4 54.4 24.4 52.6 c\r\n" +
                        "24.4 50.8 27 49.2 27.3 47.4 c\r\n" +
                        "27.6 45.6 25.6 43.3 26.2 41.6 c\r\n" +
                        "26.8 39.9 29.7 39.2 30.5 37.6 c\r\n" +
                        "31.3 36 30.2 33.2 31.2 31.7 c\r\n" +
                        "32.3 30.2 35.3 30.5 36.6 29.2 c\r\n" +
                        "37.9 27.9 37.6 24.9 39.1 23.8 c\r\n" +
                        "40.5 22.7 43.4 23.9 45 23.1 c\r\n" +
                        "46.6 22.3 47.3 19.3 49 18.8 c\r\n" +
                        "50.7 18.2 53 20.2 54.8 19.9 c\r\n" +
                        "56.6 19.6 58.2 17 60 17 c\r\n" +
                        "61.8 17 63.4 19.6 65.2 19.9 c\r\n" +
                        "67 20.2 69.3 18.2 71 18.8 c\r\n" +
                        "72.7 19.4 73.4 22.3 75 23.1 c\r\n" +
                        "76.6 23.9 79.4 22.8 80.9 23.8 c\r\n" +
                        "82.4 24.9 82.1 27.9 83.4 29.2 c\r\n" +
                        "84.7 30.5 87.7 30.2 88.8 31.7 c\r\n" +
                        "89.9 33.1 88.7 36 89.5 37.6 c\r\n" +
                        "90.3 39.2 93.3 39.9 93.8 41.6 c\r\n" +
                        "94.4 43.3 92.4 45.6 92.7 47.4 c\r\n" +
                        "93 49.2 95.6 50.8 95.6 52.6 c\r\n" +
                        "95.6 54.4 93 56 92.7 57.8 c\r\n" +
                        "92.4 59.6 94.4 61.9 93.8 63.6 c\r\n" +
                        "93.2 65.3 90.3 66 89.5 67.6 c\r\n" +
                        "88.7 69.2 89.8 72 88.8 73.5 c\r\n" +
                        "87.7 75 84.7 74.7 83.4 76 c\r\n" +
                        "82.1 77.3 82.4 80.3 80.9 81.4 c\r\n" +
                        "79.5 82.5 76.6 81.3 75 82.1 c\r\n" +
                        "73.4 82.9 72.7 85.9 71 86.4 c\r\n" +
                        "69.3 87 67 85 65.2 85.3 c\r\n" +
                        "63.4 85.6 61.8 88.2 60 88.2 c\r\n" +
                        "h\r\n" +
                        "B\r\n" +
                        "Q\r\n" +
                        "Q\r\n" +
                        "q\r\n" +
                        "q\r\n" +
                        "/DeviceRGB cs\r\n" +
                        "1 1 1 scn\r\n" +
                        "91.2 52.7 m\r\n" +
                        "91.2 63.846686 85.253314 74.146649 75.6 79.719993 c\r\n" +
                        "65.946686 85.293336 54.053314 85.293336 44.4 79.719993 c\r\n" +
                        "34.746686 74.146649 28.8 63.846686 28.8 52.7 c\r\n" +
                        "28.8 41.553314 34.746686 31.253351 44.4 25.680007 c\r\n" +
                        "54.053314 20.106664 65.946686 20.106664 75.6 25.680007 c\r\n" +
                        "85.253314 31.253351 91.2 41.553314 91.2 52.7 c\r\n" +
                        "h\r\n" +
                        "f\r\n" +
                        "Q\r\n" +
                        "Q\r\n" +
                        "q\r\n" +
                        "/DeviceRGB cs\r\n" +
                        "1 1 1 scn\r\n" +
                        "/DeviceRGB CS\r\n" +
                        "0.624 0.827 0.988 SCN\r\n" +
                        "1.1378 w\r\n" +
                        "10 M\r\n" +
                        "0 j\r\n" +
                        "0 J\r\n" +
                        "[] 0 d\r\n" +
                        "88.7 52.7 m\r\n" +
                        "88.7 62.953522 83.229811 72.428168 74.35 77.554929 c\r\n" +
                        "65.470189 82.68169 54.529811 82.68169 45.65 77.554929 c\r\n" +
                        "36.770189 72.428168 31.3 62.953522 31.3 52.7 c\r\n" +
                        "31.3 42.446478 36.770189 32.971832 45.65 27.845071 c\r\n" +
                        "54.529811 22.71831 65.470189 22.71831 74.35 27.845071 c\r\n" +
                        "83.229811 32.971832 88.7 42.446478 88.7 52.7 c\r\n" +
                        "h\r\n" +
                        "B\r\n" +
                        "Q\r\n" +
                        "Q\r\n" +
                        "Q\r\n" +
                        "\r\n");
                }
            }

            // Restores the state saved before the background transform.
            output.Append("Q\r\n");

            // The second saved state holds the clip and all text; the final Q Q closes it together
            // with the inner state opened after the first clip.
            output.Append("q\r\n");

            // Compact mode first scales by the clip scale, then sets an even-odd clip of the
            // rectangle at (1,1) and, after translating by 1, a nonzero clip of the same size at
            // the same place. Regular mode uses the identity scale and the whole box, so its
            // second rectangle is shifted by one unit and the clip is the intersection of the two.
            if (compact) {
                PdfHelper.AppendNumber(clipScaleX, buffer);
                output.Append(buffer.GetText());
                output.Append(" 0 0 ");
                PdfHelper.AppendNumber(clipScaleY, buffer);
                output.Append(buffer.GetText());
                output.Append(" 1 1 cm\r\n");

                output.Append("1 1 ");
                PdfHelper.AppendNumber(clipWidth, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(clipHeight, buffer);
                output.Append(buffer.GetText());
                output.Append(" re\r\n");
                output.Append("W* n\r\n");

                output.Append("q\r\n");

                output.Append("1 0 0 1 1 1 cm\r\n");
                output.Append("0 0 ");
                PdfHelper.AppendNumber(clipWidth, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(clipHeight, buffer);
                output.Append(buffer.GetText());
                output.Append(" re\r\n");
            }
            else {
                output.Append("1 0 0 1 0 0 cm\r\n");

                output.Append("0 0 ");
                PdfHelper.AppendNumber(1.0 * boxWidth, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(1.0 * boxHeight, buffer);
                output.Append(buffer.GetText());
                output.Append(" re\r\n");
                output.Append("W* n\r\n");

                output.Append("q\r\n");

                output.Append("1 0 0 1 1 1 cm\r\n");
                output.Append("0 0 ");
                PdfHelper.AppendNumber(1.0 * boxWidth, buffer);
                output.Append(buffer.GetText());
                output.AppendChar(' ');
                PdfHelper.AppendNumber(1.0 * boxHeight, buffer);
                output.Append(buffer.GetText());
                output.Append(" re\r\n");
            }

            output.Append("W n\r\n");

            // Undoes the one-unit translation, so text coordinates match the space set by the
            // preceding cm.
            output.Append("1 0 0 1 -1 -1 cm\r\n");

            // Sets black as the fill color and 1 as the flatness tolerance for everything drawn
            // after this point.
            output.Append("0 g\r\n");
            output.Append("1 i\r\n");

            // Each of the six text blocks sits in its own q, BT, ET and Q, and selects T1_0 at
            // size 1, so the Tm matrix built earlier carries the effective size and position.
            // UseDefaultImage suppresses all six blocks.
            if (!signature.PageState.UseDefaultImage) {
                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", titleMatrix.GetText());
                EncodeText(title, signature.PageState, null, glyphCount, glyphs, buffer);
                output.AppendFormat("%sTj\r\n", buffer.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");

                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", cornerMatrix.GetText());
                EncodeText(cornerText, signature.PageState, null, glyphCount, glyphs, buffer);
                output.AppendFormat("%sTj\r\n", buffer.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");

                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", headerMatrix.GetText());
                EncodeText(header, signature.PageState, null, glyphCount, glyphs, buffer);
                output.AppendFormat("%sTj\r\n", buffer.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");

                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", linesMatrix.GetText());
                // TD moves down 1.2 text units and also sets the leading to 1.2, which each T* in
                // linesText reuses. With the text size applied through Tm, that is 1.2 times
                // textSize per line.
                output.Append("0 -1.2 TD\r\n");
                output.AppendFormat("%s", linesText.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");

                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", footerHeaderMatrix.GetText());
                EncodeText(footerHeader, signature.PageState, null, glyphCount, glyphs, buffer);
                output.AppendFormat("%sTj\r\n", buffer.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");

                output.Append("q\r\n");
                output.Append("BT\r\n");
                output.Append("/T1_0 1 Tf\r\n");
                output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", footerMatrix.GetText());
                EncodeText(footerText, signature.PageState, null, glyphCount, glyphs, buffer);
                output.AppendFormat("%sTj\r\n", buffer.GetText());
                output.Append("ET\r\n");
                output.Append("Q\r\n");
            }

            // Extra operations are drawn after the built-in text and inside the same clip. Raw
            // content is copied as is, and a nonempty label gets its own text block, using the
            // font resource named by operation.Text and a matrix built from the operation's size
            // and position.
            for (int operationIndex = 0; operationIndex < signature.PageState.Operations.Count; operationIndex++) {
                AppearanceContent operation = signature.PageState.Operations[operationIndex];
                if (operation.Content.GetLength() > 0) {
                    output.AppendRange(operation.Content.GetText(), operation.Content.GetLength());
                }

                if (operation.Label.Length > 0) {
                    output.Append("q\r\n");
                    output.Append("BT\r\n");
                    output.AppendFormat("/%s 1 Tf\r\n", operation.Text);

                    buffer.Clear();
                    PdfHelper.WriteRectangle(operation.Width, operation.Height, operation.X, operation.Y, buffer);
                    output.AppendFormat("0 Tc 0 Tw 0 Ts 100 Tz 0 Tr %s Tm\r\n", buffer.GetText());
                    // Passing the operation makes EncodeText use that operation's font kind and
                    // shaper instead of the appearance's.
                    EncodeText(ConvertText(operation.Label, signature.PageState), signature.PageState, operation, glyphCount, glyphs, buffer);
                    output.AppendFormat("%sTj\r\n", buffer.GetText());
                    output.Append("ET\r\n");
                    output.Append("Q\r\n");
                }
            }

            // Closes the inner clip state and the second outer state, leaving the q and Q
            // operators balanced.
            output.Append("Q\r\nQ\r\n\r\n");
        }

        /// <summary>
        /// Encodes text as a PDF string into output. A shaper, taken from the operation's Brush or
        /// else the appearance's SigningKey, writes the glyph string itself. Otherwise a
        /// single-byte encoding is used when ShowText is set or the font kind is known. In the
        /// remaining case the raw bytes of the text are encoded with mode 1 when HasTextFonts is
        /// set, and mode 0 when it is not.
        /// </summary>
        private void EncodeText(String text, SignatureAppearance appearance, AppearanceContent content, int glyphCount, int[] glyphs, TextBuilder output) {
            StandardFontKind font;
            TextShaper shaper = null;
            byte[] encoded = PdfConstants.EmptyBytes;

            if (content != null) {
                font = content.Alignment;
                shaper = content.Brush;
            }
            else {
                font = appearance.FieldKind;
                shaper = appearance.SigningKey;
            }
            if (shaper != null) {
                shaper.WriteGlyphString(text, output);
            }
            else {
                if (appearance.ShowText || font != StandardFontKind.psfUnknown) {
                    int codePoint = 0;
                    int[] position = new int[1];

                    ByteBuffer bytes = new ByteBuffer();
                    string identity = PdfHelper.IdentityString(text);
                    // Every code point of the text is read.
                    while (position[0] < identity.Length) {
                        codePoint = PdfHelper.ReadCodePoint(identity, position, identity.Length);
                        // Code point 65535 is skipped and ASCII stays one byte. Any other code
                        // point becomes 128 plus its index in glyphs, so glyphs [233, 252] maps
                        // 233 to 128 and 252 to 129. A code point not among the first glyphCount
                        // entries produces no byte, and a value listed twice produces one byte per
                        // match.
                        if (codePoint == 65535) {
                            continue;
                        }

                        if (codePoint < 128) {
                            bytes.Append((byte)codePoint);
                        }
                        else {
                            for (int index = 0; index < glyphCount; index++) {
                                if (glyphs[index] == codePoint) {
                                    bytes.Append((byte)(128 + index));
                                }
                            }
                        }
                    }
                    encoded = PdfString.EncodeString(bytes.ToArray(), 0);
                }
                else {
                    if (!appearance.HasTextFonts) {
                        encoded = PdfString.EncodeString(StringHelper.GetBytes(text), 0);
                    }
                    else {
                        encoded = PdfString.EncodeString(StringHelper.GetBytes(text), 1);
                    }
                }
                // The result replaces any existing contents of the output.
                output.Clear();
                output.AppendBytes(encoded);
            }
        }

        /// <summary>
        /// Parses value as a date and replaces output with that date formatted in the caller's
        /// pattern, including the zone.
        /// </summary>
        private void FormatValue(String value, String format, TextBuilder output) {
            DateTimeValue date = PdfHelper.ParseDate(value);
            output.Assign(date.FormatWithZone(format));
        }

        /// <summary>
        /// Works like FormatValue, but with a fixed year.month.day hour:minute:second pattern on a
        /// 24-hour clock.
        /// </summary>
        private void AppendTimestamp(String value, TextBuilder output) {
            DateTimeValue date = PdfHelper.ParseDate(value);
            output.Assign(date.FormatWithZone("yyyy.MM.dd HH:mm:ss"));
        }

        /// <summary>
        /// Fills font.FirstChar, LastChar and Widths for codes firstChar through 127, plus
        /// extraCount extra slots from 128 that hold the code points in glyphs in the order
        /// EncodeText uses. For example, firstChar 32 and extraCount 2 give LastChar 129 and 98
        /// widths: code 32 sits at index 0 and glyph slot 1 at 128 + 1 - 32 = 97.
        /// </summary>
        private void LoadFontWidths(PdfSignature signature, Type1Font font, int firstChar, int extraCount, int[] glyphs) {
            StandardFontKind kind = ParseStandardFont(font.BaseFontName);
            int code;
            int[] glyphWidth = new int[1];

            // hasLayout is false when the layout is null or reports no widths, and then the
            // built-in metrics are used as they are.
            bool hasLayout = ((signature.PageState.Layout != null) && signature.PageState.Layout.HasWidths());

            // Symbol, ZapfDingbats and unrecognised fonts have no built-in metrics here. With a
            // layout they get layout widths starting from 0; without one, the font's width fields
            // are left untouched.
            if (kind == StandardFontKind.psfSymbol ||
                kind == StandardFontKind.psfZapfDingbats ||
                kind == StandardFontKind.psfUnknown) {
                if (hasLayout) {
                    font.FirstChar = firstChar;
                    font.LastChar = 127 + extraCount;
                    font.Widths = new int[extraCount + 128 - firstChar];

                    for (code = firstChar; code <= 127; code++) {
                        glyphWidth[0] = 0;
                        signature.PageState.Layout.GetWidth(code, glyphWidth);
                        font.Widths[code - firstChar] = glyphWidth[0];
                    }

                    for (code = 0; code < extraCount; code++) {
                        glyphWidth[0] = 0;
                        signature.PageState.Layout.GetWidth(glyphs[code], glyphWidth);
                        font.Widths[128 + code - firstChar] = glyphWidth[0];
                    }
                }
                return;
            }

            font.FirstChar = firstChar;
            font.LastChar = 127 + extraCount;
            font.Widths = new int[extraCount + 128 - firstChar];

            // Courier variants are monospaced at 600 per glyph unless the layout replaces a width.
            if (kind == StandardFontKind.psfCourier ||
                kind == StandardFontKind.psfCourierBold ||
                kind == StandardFontKind.psfCourierOblique ||
                kind == StandardFontKind.psfCourierBoldOblique) {
                for (code = firstChar; code <= 127; code++) {
                    glyphWidth[0] = 600;
                    if (hasLayout) {
                        signature.PageState.Layout.GetWidth(code, glyphWidth);
                    }
                    font.Widths[code - firstChar] = glyphWidth[0];
                }

                for (code = 0; code <= extraCount - 1; code++) {
                    glyphWidth[0] = 600;
                    if (hasLayout) {
                        signature.PageState.Layout.GetWidth(glyphs[code], glyphWidth);
                    }
                    font.Widths[128 + code - firstChar] = glyphWidth[0];
                }

                return;
            }

            // Each kind that reaches this point is one of the eight Helvetica or Times variants
            // that ParseStandardFont returns, so table is always assigned below.
            int[] table = null;
            int tableLength = 0;

            if (kind == StandardFontKind.psfHelvetica) {
                table = HelveticaMetrics.RegularWidths;
                tableLength = HelveticaMetrics.RegularWidths.Length;
            }
            else if (kind == StandardFontKind.psfHelveticaBold) {
                table = HelveticaMetrics.BoldWidths;
                tableLength = HelveticaMetrics.BoldWidths.Length;
            }
            else if (kind == StandardFontKind.psfHelveticaOblique) {
                table = GlyphWidthTables.PrimaryWidths;
                tableLength = GlyphWidthTables.PrimaryWidths.Length;
            }
            else if (kind == StandardFontKind.psfHelveticaBoldOblique) {
                table = GlyphWidthTables.SecondaryWidths;
                tableLength = GlyphWidthTables.SecondaryWidths.Length;
            }
            else if (kind == StandardFontKind.psfTimesRoman) {
                table = FontMetricsTables.GlyphWidths;
                tableLength = FontMetricsTables.GlyphWidths.Length;
            }
            else if (kind == StandardFontKind.psfTimesBold) {
                table = FontMetricsTables.AltGlyphWidths;
                tableLength = FontMetricsTables.AltGlyphWidths.Length;
            }
            else if (kind == StandardFontKind.psfTimesItalic) {
                table = GlyphWidthTable.BaseWidths;
                tableLength = GlyphWidthTable.BaseWidths.Length;
            }
            else if (kind == StandardFontKind.psfTimesBoldItalic) {
                table = GlyphWidthTable.AlternateWidths;
                tableLength = GlyphWidthTable.AlternateWidths.Length;
            }

            for (code = firstChar; code <= 127; code++) {
                GetGlyphWidth(table, tableLength, code, glyphWidth);

                // The layout receives the table width in glyphWidth and may replace it.
                if (hasLayout) {
                    signature.PageState.Layout.GetWidth(code, glyphWidth);
                }

                font.Widths[code - firstChar] = glyphWidth[0];
            }

            for (code = 0; code < extraCount; code++) {
                GetGlyphWidth(table, tableLength, glyphs[code], glyphWidth);

                if (hasLayout) {
                    signature.PageState.Layout.GetWidth(glyphs[code], glyphWidth);
                }

                font.Widths[128 + code - firstChar] = glyphWidth[0];
            }
            return;

        }

        /// <summary>
        /// Looks up code in a segmented table: table[0] is the default width, followed by segments
        /// made of a first code, a last code and one width per code in that range. Segments must
        /// ascend, because the scan stops at the first segment that starts above code. In [500, 32,
        /// 34, 278, 355, 556, 40, 40, 333], code 33 reads table[1 + 33 - 32 + 2] = 355. Code 36
        /// moves to index 1 + 34 - 32 + 3 = 6, stops because 40 &gt; 36, and gets 500.
        /// </summary>
        private void GetGlyphWidth(int[] table, int length, int code, int[] width) {
            // An empty table yields width 0 instead of reading a default.
            if (length == 0) {
                width[0] = 0;
                return;
            }

            for (int index = 1; index + 1 < length; index += table[index + 1] - table[index] + 3) {
                if (code < table[index]) {
                    break;
                }

                if (code > table[index + 1]) {
                    continue;
                }

                int position = index + code - table[index] + 2;
                // A segment cut short by the end of the table stops the scan, and the default
                // width is used.
                if (position >= length) {
                    break;
                }

                width[0] = table[position];
                return;
            }

            width[0] = table[0];
        }

        /// <summary>
        /// Looks up a glyph name from triples in Ranges, each holding a start code, a count and an
        /// offset, scanned in ascending order. code minus offset indexes PrimaryNames and continues
        /// into SecondaryNames past its end; a triple (160, 10, 100) maps code 165 to index 65. A
        /// code below the next start, or past every range, gives an empty string.
        /// </summary>
        private string GetGlyphName(int code) {
            int n = GlyphNames.Ranges.Length / 3;
            for (int i = 0; i < n; i++) {
                if (GlyphNames.Ranges[i * 3] > code) {
                    return "";
                }

                if (code < GlyphNames.Ranges[i * 3] + GlyphNames.Ranges[i * 3 + 1]) {
                    int l = code - GlyphNames.Ranges[i * 3 + 2];

                    if (l < GlyphNames.PrimaryNames.Length) {
                        return GlyphNames.PrimaryNames[l];
                    }
                    l -= GlyphNames.PrimaryNames.Length;
                    return GlyphNames.SecondaryNames[l];
                }
            }

            return "";
        }

        /// <summary>
        /// Adds each distinct code point of text at or above 128 to glyphs. count[0] is the running
        /// number of entries and carries over between calls. ASCII and 65535 are skipped, and a
        /// code already among the first count[0] entries is not added again. Reading stops once
        /// glyphs is full, so later new code points are not recorded and EncodeText emits no byte
        /// for them.
        /// </summary>
        private void CollectUsedGlyphs(string text, int[] count, int[] glyphs, int minCode) {
            int codePoint = 0;
            int[] position = new int[1];

            string identity = PdfHelper.IdentityString(text);
            while ((position[0] < identity.Length) && count[0] < glyphs.Length) {
                codePoint = PdfHelper.ReadCodePoint(identity, position, identity.Length);
                if (codePoint < 128 || codePoint == 65535) {
                    if (minCode > codePoint) {
                        minCode = codePoint;
                    }
                    continue;
                }
                Boolean found = false;
                for (int index = 0; index < count[0]; index++) {
                    if (glyphs[index] == codePoint) {
                        found = true;
                        break;
                    }
                }

                if (!found) {
                    glyphs[count[0]] = codePoint;
                    count[0]++;
                }
            }
        }

        /// <summary>
        /// Maps the fourteen standard Type 1 font names, as compared by StringHelper.AreEqual, to
        /// their kinds. Any other name yields psfUnknown, which LoadFontWidths handles like Symbol
        /// and ZapfDingbats.
        /// </summary>
        public static StandardFontKind ParseStandardFont(string fontName) {
            if (StringHelper.AreEqual(fontName, "Helvetica")) {
                return StandardFontKind.psfHelvetica;
            }
            if (StringHelper.AreEqual(fontName, "Times-Roman")) {
                return StandardFontKind.psfTimesRoman;
            }
            if (StringHelper.AreEqual(fontName, "Courier")) {
                return StandardFontKind.psfCourier;
            }
            if (StringHelper.AreEqual(fontName, "Helvetica-Bold")) {
                return StandardFontKind.psfHelveticaBold;
            }
            if (StringHelper.AreEqual(fontName, "Times-Bold")) {
                return StandardFontKind.psfTimesBold;
            }
            if (StringHelper.AreEqual(fontName, "Courier-Bold")) {
                return StandardFontKind.psfCourierBold;
            }
            if (StringHelper.AreEqual(fontName, "Helvetica-Oblique")) {
                return StandardFontKind.psfHelveticaOblique;
            }
            if (StringHelper.AreEqual(fontName, "Times-Italic")) {
                return StandardFontKind.psfTimesItalic;
            }
            if (StringHelper.AreEqual(fontName, "Courier-Oblique")) {
                return StandardFontKind.psfCourierOblique;
            }
            if (StringHelper.AreEqual(fontName, "Helvetica-BoldOblique")) {
                return StandardFontKind.psfHelveticaBoldOblique;
            }
            if (StringHelper.AreEqual(fontName, "Times-BoldItalic")) {
                return StandardFontKind.psfTimesBoldItalic;
            }
            if (StringHelper.AreEqual(fontName, "Courier-BoldOblique")) {
                return StandardFontKind.psfCourierBoldOblique;
            }
            if (StringHelper.AreEqual(fontName, "Symbol")) {
                return StandardFontKind.psfSymbol;
            }
            if (StringHelper.AreEqual(fontName, "ZapfDingbats")) {
                return StandardFontKind.psfZapfDingbats;
            }

            return StandardFontKind.psfUnknown;
        }

        /// <summary>
        /// Inverse of ParseStandardFont; psfUnknown and any unlisted value give an empty string.
        /// </summary>
        private string GetStandardFontName(StandardFontKind font) {
            if (font == StandardFontKind.psfHelvetica) {
                return "Helvetica";
            }
            if (font == StandardFontKind.psfTimesRoman) {
                return "Times-Roman";
            }
            if (font == StandardFontKind.psfCourier) {
                return "Courier";
            }
            if (font == StandardFontKind.psfHelveticaBold) {
                return "Helvetica-Bold";
            }
            if (font == StandardFontKind.psfTimesBold) {
                return "Times-Bold";
            }
            if (font == StandardFontKind.psfCourierBold) {
                return "Courier-Bold";
            }
            if (font == StandardFontKind.psfHelveticaOblique) {
                return "Helvetica-Oblique";
            }
            if (font == StandardFontKind.psfTimesItalic) {
                return "Times-Italic";
            }
            if (font == StandardFontKind.psfCourierOblique) {
                return "Courier-Oblique";
            }
            if (font == StandardFontKind.psfHelveticaBoldOblique) {
                return "Helvetica-BoldOblique";
            }
            if (font == StandardFontKind.psfTimesBoldItalic) {
                return "Times-BoldItalic";
            }
            if (font == StandardFontKind.psfCourierBoldOblique) {
                return "Courier-BoldOblique";
            }
            if (font == StandardFontKind.psfSymbol) {
                return "Symbol";
            }
            if (font == StandardFontKind.psfZapfDingbats) {
                return "ZapfDingbats";
            }

            return "";
        }

        /// <summary>
        /// Initialises stream from its reference and makes it a form XObject with an identity
        /// matrix, a 0 0 100 100 bounding box, form type 1, and a resources dictionary whose
        /// ProcSet lists only PDF.
        /// </summary>
        private void BuildFormXObject(PdfStream stream) {
            PdfHelper.InitStreamFromReference(Document, stream);

            PdfDictionary dictionary = stream.GetDictionary();
            dictionary.SetName("Subtype", "Form", false);
            PdfArray matrix = PdfArray.Create(Document);
            matrix.AddDouble(1.0);
            matrix.AddDouble(0.0);
            matrix.AddDouble(0.0);
            matrix.AddDouble(1.0);
            matrix.AddDouble(0);
            matrix.AddDouble(0);
            matrix.SetFormatted(true);
            dictionary.AddEntry("Matrix", matrix);
            dictionary.SetName("Type", "XObject", false);
            PdfArray bbox = PdfArray.Create(Document);
            bbox.AddDouble(0);
            bbox.AddDouble(0);
            bbox.AddDouble(100);
            bbox.AddDouble(100);
            bbox.SetFormatted(true);
            dictionary.AddEntry("BBox", bbox);
            dictionary.SetInteger("FormType", 1, false);

            PdfDictionary resources = PdfDictionary.Create(Document);
            PdfArray procSet = PdfArray.Create(Document);
            procSet.AddName("PDF");
            procSet.SetFormatted(true);
            resources.AddEntry("ProcSet", procSet);
            resources.SetAutoRebuild(true);
            dictionary.AddEntry("Resources", resources);
        }

        /// <summary>
        /// Builds a bit mask from the appearance's Show and Hide switches, with one bit per switch;
        /// ShowSignerName and ShowDate together give 16 | 512 = 528. Bits 1 and 2 are never set
        /// here.
        /// </summary>
        private int GetFieldFlags(SignatureAppearance appearance) {
            int flags = 0;
            if (appearance.ShowLabels) {
                flags |= 4;
            }
            if (appearance.HideDrawing) {
                flags |= 8;
            }
            if (appearance.ShowSignerName) {
                flags |= 16;
            }
            if (appearance.ShowReason) {
                flags |= 32;
            }
            if (appearance.ShowLocation) {
                flags |= 64;
            }
            if (appearance.ShowPublicKey) {
                flags |= 128;
            }
            if (appearance.ShowDate) {
                flags |= 512;
            }
            if (appearance.ShowContact) {
                flags |= 256;
            }

            return flags;
        }

        /// <summary>
        /// Gives each page that shares this page's indirect Annots array its own direct copy. The
        /// objects checked are those found as Dictionary.Parent of an entry in Pages, other than
        /// page itself. Each copy holds new references carrying the source references' object and
        /// generation numbers, so the annotations stay the same but the array object is no longer
        /// shared. Returns early on a null page, or when any type check on the page value or its
        /// Annots fails.
        /// </summary>
        private void PropagateAnnotations(PdfIndirectObject page) {
            if (page == null) {
                return;
            }

            PdfObject value = page.GetValue();
            // Each cast below happens only after the matching type check passes.
            if (!PdfObject.IsType(value, 4)) {
                return;
            }

            PdfObject annots = ((PdfDictionary)value).ResolveValue("Annots", false);
            if (!PdfObject.IsType(annots, 12)) {
                return;
            }

            annots = ((PdfReference)annots).ResolveTarget();
            PdfArray annotArray = null;
            if (annots != null && PdfObject.IsType(((PdfIndirectObject)annots).GetValue(), 1)) {
                annotArray = (PdfArray)((PdfIndirectObject)annots).GetValue();
            }
            else {
                return;
            }

            int count = Pages.Count;
            for (int i = 0; i < count; i++) {
                PdfObject parent = Pages[i].Dictionary.Parent;
                if (parent == page || !PdfObject.IsType(parent, 8)) {
                    continue;
                }

                PdfObject pageValue = ((PdfIndirectObject)parent).GetValue();
                if (!PdfObject.IsType(pageValue, 4)) {
                    continue;
                }
                PdfDictionary pageDictionary = (PdfDictionary)pageValue;

                PdfObject pageAnnots = pageDictionary.GetValue("Annots");
                // Only dictionaries whose Annots resolves to the very same object as this page's
                // array are rewritten.
                if (PdfObject.IsType(pageAnnots, 12) && ((PdfReference)pageAnnots).ResolveTarget() == annots) {
                    PdfArray copy = PdfArray.Create(Document);

                    for (int index = 0; index < annotArray.GetCount(); index++) {
                        PdfObject item = annotArray.Get(index);
                        // Items that are not references are left out of the copy.
                        if (PdfObject.IsType(item, 12)) {
                            PdfReference source = (PdfReference)item;
                            PdfReference target = PdfReference.Create(Document);
                            PdfHelper.WriteObjectNumbers(this, source.GetObjectNumber(), source.GetGeneration(), target);
                            copy.Add(target);
                        }
                    }

                    copy.SetFormatted(true);
                    PdfHelper.AddElementReference(pageDictionary, this, copy, "Annots");

                    ((PdfIndirectObject)parent).IncrementRefCount();
                }
            }
        }
    }
}
