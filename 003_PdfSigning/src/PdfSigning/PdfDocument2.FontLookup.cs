/*
 * Gathers the signature Contents values of a PDF into a caller-supplied list and finds font files
 * for text measurement. For an unencrypted document, CollectSignatureContentsAsync walks from the
 * trailer Root into Perms/UR3 and the AcroForm fields. For an encrypted one, it scans every object
 * in the object table instead. Either way, it then appends DigestValue entries reachable from each
 * found value's parent Reference array. FindFontAsync keeps one TextMeasurer per font name in the
 * parallel filePaths and Images lists and loads the file on first use. AddSystemFontPathsAsync
 * adds platform font directories to a search list.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver
    {
        /// <summary>
        /// Results is cleared first, so no entry from an earlier call survives. Only values that
        /// test as type 14 are added, and a missing or differently typed Contents is skipped
        /// without raising.
        /// </summary>
        private async Task CollectSignatureContentsAsync(IList<PdfObject> Results)
        {
            Results.Clear();
            ConfigNode catalog = null;
            PdfObject value = null;
            int count;
            // The unencrypted branch follows references from Root. The else branch does not follow
            // Root and instead examines each object in Document.Objects in index order.
            if (!Encrypted)
            {
                value = await Document.Trailer.ResolveValueAsync("Root", true);
                if (value != null && PdfObject.IsType(value, 4))
                {
                    ConfigNode dictionary = (ConfigNode)value;
                    value = await dictionary.ResolveValueAsync("Perms", true);
                    if (PdfObject.IsType(value, 4))
                    {
                        catalog = (ConfigNode)value;
                        // Perms must resolve to a ConfigNode, and so must its UR3 entry. A failure
                        // at either level only skips ahead to the AcroForm lookup.
                        value = await catalog.ResolveValueAsync("UR3", true);
                        if (PdfObject.IsType(value, 4))
                        {
                            catalog = (ConfigNode)value;
                            value = await catalog.FindValueAsync("Contents");
                            if (PdfObject.IsType(value, 14)) Results.Add(value);
                        }
                    }
                    // This is looked up on the Root dictionary rather than on catalog, which by
                    // now may point at Perms or UR3.
                    value = await dictionary.ResolveValueAsync("AcroForm", true);
                    if (PdfObject.IsType(value, 4))
                    {
                        catalog = (ConfigNode)value;
                        value = await catalog.ResolveValueAsync("Fields", true);
                        if (PdfObject.IsType(value, 1))
                        {
                            PdfArray document = (PdfArray)value;
                            List<ConfigNode> annotationList = new List<ConfigNode>();
                            // Items of type 12 are Tile references followed to their terminal
                            // value, and anything that does not end as a ConfigNode is left out of
                            // the field list.
                            for (int i = 0; i < document.GetCount(); i++)
                            {
                                value = await document.GetItemAsync(i, true);
                                if (PdfObject.IsType(value, 12))
                                {
                                    value = await ((Tile)value).GetTerminalAsync();
                                }
                                if (PdfObject.IsType(value, 4))
                                    annotationList.Add((ConfigNode)value);
                            }

                            // The list goes through ResolveFieldsAsync before the signature pass,
                            // and the second loop repeats the Tile check on whatever the list
                            // holds afterwards.
                            await ResolveFieldsAsync(annotationList);
                            for (int i = 0; i < annotationList.Count; i++)
                            {
                                value = annotationList[i];
                                if (PdfObject.IsType(value, 12))
                                {
                                    value = await ((Tile)value).GetTerminalAsync();
                                }
                                if (PdfObject.IsType(value, 4))
                                {
                                    catalog = (ConfigNode)value;
                                    value = await catalog.FindValueAsync("FT");
                                    // A field counts as a signature when its FT name equals "sig"
                                    // ignoring case, so both /Sig and /SIG match. Its V entry must
                                    // then resolve to a ConfigNode whose Contents is taken.
                                    if (PdfObject.IsType(value, 9) && StringUtil.EqualsIgnoreCase(((RoutePath)value).Path(), "sig"))
                                    {
                                        value = await catalog.ResolveValueAsync("V", true);
                                        if (PdfObject.IsType(value, 4))
                                        {
                                            catalog = (ConfigNode)value;
                                            value = await catalog.FindValueAsync("Contents");
                                            if (PdfObject.IsType(value, 14)) Results.Add(value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                count = Document.Objects.GetCount();
                for (int i = 0; i < count; i++)
                {
                    value = Document.Objects.GetItem(i);
                    if (PdfObject.IsType(value, 12))
                    {
                        PdfStream4 stream = await ((Tile)value).ResolveLinkAsync();
                        // If the link resolves to null or GetLength throws PdfException, value
                        // becomes null, and the type check below skips the object.
                        try { value = stream != null ? stream.GetLength() : null; } catch (PdfException) { value = null; }
                    }
                    else if (PdfObject.IsType(value, 8))
                    {
                        value = ((PdfStream4)value).GetLength();
                    }
                    if (!PdfObject.IsType(value, 4)) continue;
                    catalog = (ConfigNode)value;
                    // Type is read first and FT is the fallback, both defaulting to an empty
                    // string, so an object with neither ends with an empty subtype.
                    string subtype = await catalog.GetTextOrAsync("Type", "", false);
                    if (subtype == "")
                    {
                        subtype = await catalog.GetTextOrAsync("FT", "", false);
                    }
                    // For a Catalog, the search moves into its Perms dictionary and clears subtype
                    // so that the UR3 step below runs. A Catalog without a ConfigNode Perms is
                    // skipped.
                    if (subtype.Equals("Catalog"))
                    {
                        value = await catalog.FindValueAsync("Perms");
                        if (!PdfObject.IsType(value, 4)) continue;
                        catalog = (ConfigNode)value;
                        subtype = "";
                    }
                    if (subtype == "")
                    {
                        // When UR3 is present it must be a ConfigNode, otherwise the whole object
                        // is skipped. When UR3 is absent, catalog is unchanged and the final test
                        // decides.
                        PdfObject rights = await catalog.FindValueAsync("UR3");
                        if (rights != null)
                        {
                            if (!PdfObject.IsType(rights, 4)) continue;
                            value = rights;
                            catalog = (ConfigNode)value;
                            subtype = await catalog.GetTextOrAsync("Type", "", false);
                        }
                    }
                    // && binds tighter than ||, so this reads: Sig, or DocTimeStamp, or both
                    // SubFilter and ByteRange present. For example, an untyped dictionary with
                    // SubFilter but no ByteRange is not collected.
                    if (subtype.Equals("Sig") || subtype.Equals("DocTimeStamp") || await catalog.ContainsAsync("SubFilter") && await catalog.ContainsAsync("ByteRange"))
                    {
                        value = await catalog.FindValueAsync("Contents");
                        if (PdfObject.IsType(value, 14)) Results.Add(value);
                    }
                }
            }
            // count is captured before the loop, so the DigestValue entries appended here are not
            // revisited; only the Contents values found above are expanded.
            count = Results.Count;
            for (int i = 0; i < count; i++)
            {
                value = Results[i];
                if (!PdfObject.IsType(value, 14)) continue;
                // The parent of each Contents value must be a ConfigNode with a Reference array.
                // Each ConfigNode item in that array adds its DigestValue when that value has type
                // 14.
                value = value.parent;
                if (!PdfObject.IsType(value, 4)) continue;
                catalog = (ConfigNode)value;
                PdfArray document = await catalog.GetQuadAsync("Reference", false);
                if (document == null) continue;
                for (int count2 = 0; count2 < document.GetCount(); count2++)
                {
                    value = await document.GetItemAsync(count2, true);
                    if (!PdfObject.IsType(value, 4)) continue;
                    catalog = (ConfigNode)value;
                    value = await catalog.FindValueAsync("DigestValue");
                    if (PdfObject.IsType(value, 14)) Results.Add(value);
                }
            }
        }

        /// <summary>
        /// A name already in filePaths returns the measurer at the same position in Images, because
        /// the two lists are appended together.
        /// </summary>
        internal async Task<TextMeasurer> FindFontAsync(string FontName)
        {
            int index = filePaths.IndexOf(FontName);
            if (index >= 0)
                return Images[index];
            // The name is recorded with its measurer once loading succeeds, so a name whose file
            // cannot be resolved or initialized leaves filePaths and Images aligned.
            LayoutSession loader = new LayoutSession();
            Fonts.Add(loader);
            string fontPath = await ResolveNameAsync(FontName);
            // A null or empty resolved path raises PdfException 895 naming the font, before
            // anything is added to filePaths or Images.
            if (fontPath == null || fontPath.Length == 0)
                throw new PdfException(895, "Font file not found for " + FontName);
            await loader.InitializeAsync(fontPath);
            TextMeasurer measurer = new TextMeasurer(loader);
            filePaths.Add(FontName);
            Images.Add(measurer);
            return measurer;
        }

        /// <summary>
        /// Candidate directories are appended to Paths in a fixed order. Entries already in the
        /// list are kept, and duplicates are not filtered.
        /// </summary>
        private static async Task AddSystemFontPathsAsync(List<string> Paths)
        {
            if (PdfUtil.IsRuntimeSupported())
            {
                // Each of these two folders is added only when its helper returns a non-empty
                // string. The second is built by combining the returned folder with a per-user
                // AppData subpath.
                string windowsDirectory = PdfUtil.GetWindowsDirectory();
                if (windowsDirectory != null && windowsDirectory.Length > 0)
                    Paths.Add(windowsDirectory + "\\Fonts\\");
                string fontsFolder = PdfUtil.GetFontsFolder();
                if (fontsFolder != null && fontsFolder.Length > 0)
                    Paths.Add(Path.Combine(fontsFolder, "AppData\\Local\\Microsoft\\Windows\\Fonts\\"));
            }
            else
            {
                // On other runtimes, three fixed Library font folders are added first, then any
                // directories AddFontConfigDirsAsync takes from the two fonts.conf files, in that
                // order.
                Paths.Add("/System/Library/Fonts/");
                Paths.Add("/Library/Fonts/");
                Paths.Add("~/Library/Fonts/");
                await AddFontConfigDirsAsync("/etc/fonts/fonts.conf", Paths);
                await AddFontConfigDirsAsync("/usr/local/etc/fonts/fonts.conf", Paths);
            }
        }
    }
}
