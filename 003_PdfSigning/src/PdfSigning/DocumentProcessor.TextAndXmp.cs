namespace PdfSigning
{
    using System;
    using System.Text;
    using System.Threading.Tasks;

    internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions
    {
        /// <summary>
        /// Go through the document's stream objects and, depending on Resources, either decode the filtered streams
        /// or apply the flate filter to the unfiltered ones.
        /// </summary>
        /// <param name="Resources">
        /// A keyword, either UncompressedPDF or CompressedPDF, that indicates how the streams are to be written.
        /// </param>
        public async Task SetCompressionAsync(string Resources)
        {
            PdfObject obj;
            PdfStream2 stream;
            bool uncompress;

            // Any keyword other than the two recognised ones leaves the document untouched; no
            // stream is changed and no flag is set.
            if ((StringUtil._H5A(Resources, "UncompressedPDF")) || (StringUtil._H5A(Resources, "CompressedPDF")))
            {
                // Only the exact uncompressed keyword decodes; the compressed keyword takes the
                // flate branch instead.
                uncompress = StringUtil._H5A(Resources, "UncompressedPDF");

                // The object count is read again on every pass, so the loop bound follows the
                // table as it stands at that moment.
                for (int i = 0; i < context.Document.ObjectStore.Count2(); i++)
                {
                    obj = await context.Document.ObjectStore.GetItemAsync(i, true);

                    // Only objects of stream type 13 are touched; every other object is skipped.
                    if (PdfObject.IsType(obj, 13))
                    {
                        stream = (PdfStream2)obj;

                        // At enforcement level 2 each visited stream gets a line feed prefix,
                        // whichever direction is chosen and even if its data is left alone.
                        if (isEnforced && enforcementLevel == 2)
                        {
                            stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
                        }

                        if (uncompress)
                        {
                            // Only filtered streams are decoded, so streams that are already plain
                            // are not rewritten.
                            if (await stream.GetDictionary().FindValueAsync("Filter") != null)
                            {
                                byte[] decoded = await stream.GetDecodedBytesAsync();

                                await stream.SetStreamDataAsync(decoded);
                                // The Filter entry is removed only after the decoded bytes are
                                // stored; removing it first would leave a stream whose dictionary
                                // no longer matches its data.
                                await stream.GetDictionary().RemoveAsync("Filter");

                                // A stream held inside a type 8 container marks that container as
                                // in use so the change is carried along with it.
                                if (PdfObject.IsType(stream.parent, 8))
                                    ((PdfStream4)stream.parent).MarkInUse();

                                // Set only when a stream actually changed.
                                isExtended = true;
                            }
                        }
                        else
                        {
                            // Streams that already carry any filter are left alone, so no stream
                            // is flate-encoded twice.
                            if (await stream.GetDictionary().FindValueAsync("Filter") == null)
                            {
                                await PdfUtil.ApplyFlateFilterAsync(stream, false);

                                if (PdfObject.IsType(stream.parent, 8))
                                    ((PdfStream4)stream.parent).MarkInUse();

                                isExtended = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Read the Metadata stream. Contingent upon the type of stream containing the raw XMP, this function will read stand-alone
        /// XMP streams or embedded xmp streams and return the result as a string.
        /// </summary>
        /// <param name="Resources">
        /// A keyword, either xmp or xmpstream, that indicates the type of raw xmp metadata expected to be extracted from the PDF.
        /// </param>
        /// <returns>A string containing the raw xmp from the PDF. The string will be the empty string if no xmp was found.</returns>
        public async Task<string> GetXmpAsync(string Resources)
        {
            string[] parts = ParseIndex(Resources);

            if (StringUtil._H5A(parts[0], "xmp"))
            {
                string xmp = await BuildHeaderAsync(false);

                // With no path after the keyword, the whole XMP packet is returned unparsed.
                if (parts[1].Length == 0) return xmp;

                XmpDocument document = new XmpDocument();

                await document.ParseAsync(xmp);

                XmpNode node = ResolveNode(document, parts[1], false);

                if (node is XmpCdataNode)
                    return ((XmpCdataNode)node).GetText();

                if (node is ArrayNode)
                {
                    ArrayNode array = (ArrayNode)node;

                    // For an Alt array only the x-default entry is returned; if it is missing or
                    // not text, the result falls through to the empty string.
                    if (array.GetArrayType() == StructureKind.Alt)
                    {
                        XmpNode item = FindByLang(array, "x-default");

                        if (item is XmpCdataNode)
                            return ((XmpCdataNode)item).GetText();
                    }
                    else if (array.GetArrayType() == StructureKind.Seq)
                    {
                        string result = "";

                        // Seq items are joined with ";" and non-text items are skipped. For
                        // example, text items "A" and "B" become "A;B".
                        for (int i = 0; i < array.GetChildren().GetCount(); i++)
                        {
                            if (array.GetChildren().GetNode(i) is XmpCdataNode)
                            {
                                if (result.Length > 0)
                                {
                                    result = result + ";" + array.GetChildren().GetValueAt(i);
                                }
                                else
                                {
                                    result = result + array.GetChildren().GetValueAt(i);
                                }
                            }

                        }

                        return result;
                    }
                }

                return "";

            }
            else if (StringUtil._H5A(parts[0], "xmpstream"))
            {
                string xmpStream = await BuildHeaderAsync(true);

                // A path on the stream form is not resolved; it always yields the empty string.
                if (parts[1].Length == 0) return xmpStream;

                return "";
            }
            else
                return "";
        }

        /// <summary>
        /// Extracts the text of every page in the document and returns it concatenated as a string.
        /// </summary>
        public async Task<string> GetAllPagesTextAsync()
        {
            StringBuilder text = new StringBuilder();

            foreach (PageRewriter page in model.Pages2)
            {
                text.Append(await page.ExtractTextAsync());
            }

            return text.ToString();
        }

        /// <summary>
        /// Extracts the text of a single page.
        /// </summary>
        /// <returns>A string containing the text of the page.</returns>
        /// <param name="index">The zero-based index of the page.</param>
        public async Task<string> GetPageTextAsync(int index)
        {
            // The index is used as given with no bounds check.
            return await model.Pages2[index].ExtractTextAsync();
        }


    }
}
