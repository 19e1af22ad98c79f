/*
 * Finds or adds a font resource in the AcroForm default resources and returns the resource name
 * under which text can refer to it. It walks the root's AcroForm, DR and Font dictionaries,
 * creating DR and Font when missing. It first reuses an existing DR font whose BaseFont matches
 * Name. Otherwise it builds new font objects, through the shared resources field when
 * EnforceCompliance is set or as a single Type1FontDictionary if not. Each new font is then
 * entered in the DR fonts, the fonts of page pageIndex when that index is valid, and the Font
 * entry of the optional Dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class CommentScanner : DocumentBase
    {
        public async Task<string> AddFontResourceAsync(string Name, string Value, ConfigNode Dictionary, WriterContext Context)
        {
            ConfigNode root = await Context.GetRootAsync();
            ConfigNode currentDict = await root.GetNodeAsync("AcroForm", false);
            ConfigNode parentDict = await currentDict.GetNodeAsync("DR", false);
            // A missing DR is created, attached to AcroForm, and the AcroForm node is flagged with
            // SetEnabledAsync(true), the same step that follows every change to a dictionary
            // below.
            if (parentDict == null)
            {
                parentDict = ConfigNode.Create(Context.Document);
                await currentDict.AddEntryAsync("DR", parentDict);
                await currentDict.SetEnabledAsync(true);
            }

            ConfigNode kidDict = await parentDict.GetNodeAsync("Font", false);
            if (kidDict == null)
            {
                kidDict = ConfigNode.Create(Context.Document);
                await parentDict.AddEntryAsync("Font", kidDict);
                await parentDict.SetEnabledAsync(true);
            }

            // Existing fonts are searched in child order and the first match wins. An entry counts
            // only if its resolved value has type code 4, StringUtil.Matches accepts Name against
            // its BaseFont (missing BaseFont reads as ""), and its unresolved value has type code
            // 12.
            for (int index = 0; index < kidDict.ChildCount(); index++)
            {
                PdfObject entry = await kidDict.ResolveChildAsync(index, true);
                if (!PdfObject.IsType(entry, 4))
                {
                    continue;
                }

                string typeName = Name;
                string baseFont = await ((ConfigNode)entry).GetTextOrAsync("BaseFont", "", false);
                if (!StringUtil.Matches(typeName, baseFont) || !PdfObject.IsType(await kidDict.ResolveChildAsync(index, false), 12))
                {
                    continue;
                }

                // The unresolved child supplies the row and column passed to WriteValueAsync and
                // WriteNamedRefAsync.
                PdfObject objectRef = await kidDict.ResolveChildAsync(index, false);
                if (PdfObject.IsType(objectRef, 12))
                {
                    await WriteValueAsync(kidDict.GetNameAt(index), ((Tile)objectRef).GetRow(), ((Tile)objectRef).GetColumn(), Context);
                }

                // When a caller dictionary is given, the reused font is also entered in its Font
                // entry, which is created if absent, so that dictionary can refer to the font by
                // the same name.
                if (Dictionary != null)
                {
                    ConfigNode fieldDict = await Dictionary.GetNodeAsync("Font", false);
                    if (fieldDict == null)
                    {
                        fieldDict = ConfigNode.Create(Context.Document);
                        await Dictionary.AddEntryAsync("Font", fieldDict);
                        await Dictionary.SetEnabledAsync(true);
                    }

                    // objectRef is an indirect reference, since direct font dictionaries in /DR
                    // are skipped above.
                    await PdfUtil.WriteNamedRefAsync(fieldDict, Context, ((Tile)objectRef).GetRow(), ((Tile)objectRef).GetColumn(), kidDict.GetNameAt(index));
                    await fieldDict.SetEnabledAsync(true);
                }

                // Returning here means no new font object is created when a matching entry exists.
                return kidDict.GetNameAt(index);
            }

            // Without a match, new fonts are built from Name, and Value is fed into the loaded
            // font before shaping.
            if (EnforceCompliance)
            {
                // resources is an instance field, so after this call it holds this font and its
                // Text is the name returned below.
                resources = await Context.LoadFontAsync(Name);
                resources.Reset();
                resources.Append(Value);
                resources.BuildCharMap();
                // The resource name is "F" followed by a random id, giving for example "F" plus
                // the id text.
                resources.Text = "F" + PdfUtil.RandomIdText();
                List<FontDictionary> children = new List<FontDictionary>();
                List<TransformBase> annotations = new List<TransformBase>();
                // ShapeAsync fills both lists: children with font dictionaries and annotations
                // with transforms.
                await resources.ShapeAsync(children, annotations, 0, EnforceCompliance, Order);

                foreach (TransformBase annotation in annotations)
                {
                    // Only transforms whose Position is 0 are applied.
                    if (annotation.Position == 0)
                    {
                        await annotation.TransformAsync(Context);
                    }
                }

                foreach (FontDictionary font in children)
                {
                    // Only fonts whose ObjectNumber is still 0 are loaded; fonts that already have
                    // a number keep it.
                    if (font.ObjectNumber == 0)
                    {
                        await font.LoadAsync(Context);
                    }
                }

                foreach (FontDictionary child in children)
                {
                    // Children with an empty FontFileName are not added to any Font dictionary.
                    if (child.FontFileName.Length <= 0)
                    {
                        continue;
                    }

                    await PdfUtil.WriteNamedRefAsync(kidDict, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                    await kidDict.SetEnabledAsync(true);

                    // pageIndex of -1, or any index at or beyond Pages.Count, skips the page
                    // resources.
                    if (pageIndex > -1 && pageIndex < Context.Pages.Count)
                    {
                        ConfigNode pageFonts = await Context.Pages[pageIndex].GetFontResourcesAsync();
                        await PdfUtil.WriteNamedRefAsync(pageFonts, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                        // The page font dictionary is fetched again before it is flagged.
                        pageFonts = await Context.Pages[pageIndex].GetFontResourcesAsync();
                        await pageFonts.SetEnabledAsync(true);
                    }

                    if (Dictionary != null)
                    {
                        ConfigNode fieldDict = await Dictionary.GetNodeAsync("Font", false);
                        if (fieldDict == null)
                        {
                            fieldDict = ConfigNode.Create(Context.Document);
                            await Dictionary.AddEntryAsync("Font", fieldDict);
                            await Dictionary.SetEnabledAsync(true);
                        }

                        await PdfUtil.WriteNamedRefAsync(fieldDict, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                        await fieldDict.SetEnabledAsync(true);
                    }
                }

                Context.Document.SetProperty(130, "1.3");
                // The returned name is resources.Text, not a child's FontFileName, so the two can
                // differ.
                return resources.Text;
            }
            else
            {
                // The non-compliance path creates one Type1FontDictionary named after Name, with a
                // random "F" resource name.
                FontDictionary child = new Type1FontDictionary();
                child.BaseFont = Name;
                child.FontFileName = "F" + PdfUtil.RandomIdText();
                // LoadAsync runs before the writes that follow, which pass child.ObjectNumber and
                // GenerationNumber.
                await child.LoadAsync(Context);

                await PdfUtil.WriteNamedRefAsync(kidDict, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                await kidDict.SetEnabledAsync(true);

                if (pageIndex > -1 && pageIndex < Context.Pages.Count)
                {
                    ConfigNode pageFonts = await Context.Pages[pageIndex].GetFontResourcesAsync();
                    await PdfUtil.WriteNamedRefAsync(pageFonts, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                    pageFonts = await Context.Pages[pageIndex].GetFontResourcesAsync();
                    await pageFonts.SetEnabledAsync(true);
                }

                if (Dictionary != null)
                {
                    ConfigNode fieldDict = await Dictionary.GetNodeAsync("Font", false);
                    if (fieldDict == null)
                    {
                        fieldDict = ConfigNode.Create(Context.Document);
                        await Dictionary.AddEntryAsync("Font", fieldDict);
                        await Dictionary.SetEnabledAsync(true);
                    }

                    await PdfUtil.WriteNamedRefAsync(fieldDict, Context, child.ObjectNumber, child.GenerationNumber, child.FontFileName);
                    await fieldDict.SetEnabledAsync(true);
                }

                // The caller gets the new resource name, which is the key just written into each
                // Font dictionary.
                return child.FontFileName;
            }
        }
    }
}
