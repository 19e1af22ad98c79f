/*
 * Builds a deep copy of a page dictionary as a new object in context.Document. CreateDocumentAsync
 * creates the target dictionary and its Tile, then walks the page's own keys followed by the
 * inheritable page attributes. CopyAsync and MergeAsync recurse into each other for nested
 * dictionaries and arrays, sending Tile values through LookupAsync and everything else through
 * ApplyAsync. Once the isRequired flag is set it is passed to every descendant. Each new container
 * is finalised with SetEnabledAsync or FlushAsync only after all its children are added.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace PdfSigning
{
    internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions
    {
        internal async Task<Tile> CreateDocumentAsync(PageBoxInfo pageInfo)
        {
            ConfigNode dict = ConfigNode.Create(context.Document);
            Tile document = Tile.CreateTile(context.Document);
            await PdfUtil.ResolveObjectAsync(context, dict, document);
            // The mapping is registered before any entry is copied, so it already exists when
            // LookupAsync runs for the page's children.
            AddMapping(secondBox.Name, PdfUtil.ResolvePageContent(pageInfo.Document), document, false);
            string[] inheritedKeys = { "Resources", "MediaBox", "CropBox", "Rotate" };
            HashSet<string> presentKeys = new HashSet<string>();
            int childCount = pageInfo.Document.ChildCount();
            // The first childCount indices read the page's own keys and the rest read
            // inheritedKeys. For a page with 3 keys including MediaBox, indices 0 to 2 are its own
            // keys and 3 to 6 are inherited; MediaBox at index 4 is then skipped as already
            // present.
            for (int count = 0; count < childCount + inheritedKeys.Length; count++)
            {
                string key = count < childCount ? pageInfo.Document.GetNameAt(count) : inheritedKeys[count - childCount];
                // Only inherited keys are checked against presentKeys, so an own key is never
                // skipped by this test.
                if (count >= childCount && presentKeys.Contains(key))
                {
                    continue;
                }
                presentKeys.Add(key);
                // Group is dropped only when isEnforced is set and sequenceNumber is 1.
                if (isEnforced && sequenceNumber == 1 && StringUtil._H5A(key, "Group"))
                {
                    continue;
                }
                PdfObject value;
                // The four inheritable keys are read through FindPageAttributeAsync even when the
                // page holds them itself; every other key is read by index.
                if (StringUtil._H5A(key, "Resources") || StringUtil._H5A(key, "MediaBox") || StringUtil._H5A(key, "CropBox") || StringUtil._H5A(key, "Rotate"))
                {
                    value = await PdfUtil.FindPageAttributeAsync(pageInfo.Document, key, false);
                }
                else
                {
                    value = await pageInfo.Document.GetChildAsync(count);
                }
                // An inherited attribute that cannot be found is left out, while a null own value
                // still goes to ApplyAsync.
                if (value == null && count >= childCount)
                {
                    continue;
                }
                bool isResource = IsResourceKind(key);
                if (value is Tile)
                {
                    // The Annots test is passed as the last argument, and for arrays it becomes
                    // MergeAsync's needsFlush.
                    Tile copied = await LookupAsync(pageInfo.Name, (Tile)value, isResource, StringUtil._H5A(key, "Annots"));
                    await dict.SetValueAsync(key, copied);
                }
                else if (value is ConfigNode)
                {
                    ConfigNode fallbackWriter = ConfigNode.Create(context.Document);
                    await CopyAsync(pageInfo.Name, (ConfigNode)value, fallbackWriter, isResource);
                    await dict.SetValueAsync(key, fallbackWriter);
                }
                else if (value is PdfArray)
                {
                    PdfArray arrayWriter = PdfArray.Create(context.Document);
                    await MergeAsync(pageInfo.Name, (PdfArray)value, arrayWriter, isResource, StringUtil._H5A(key, "Annots"));
                    await dict.SetValueAsync(key, arrayWriter);
                }
                else
                {
                    PdfObject applied = await ApplyAsync(context.Document, value);
                    await dict.SetValueAsync(key, applied);
                }
            }
            // The new dictionary is enabled only after every key is set; the caller receives the
            // Tile, not the dictionary.
            await dict.SetEnabledAsync(true);
            return document;
        }

        private async Task CopyAsync(string parentKey, ConfigNode sourceDict, ConfigNode targetDict, bool isRequired)
        {
            // The empty default means a dictionary without Type never counts as a FontDescriptor.
            string subtype = await sourceDict.GetTextOrAsync("Type", "", false);
            for (int keyIndex = 0; keyIndex < sourceDict.ChildCount(); keyIndex++)
            {
                string key = sourceDict.GetNameAt(keyIndex);
                // CIDSet is removed from font descriptors only when isEnforced is set and
                // sequenceNumber is not 1, which is the reverse of the sequence test used for
                // Group.
                if (StringUtil._H5A(subtype, "FontDescriptor") && isEnforced && sequenceNumber != 1 && StringUtil._H5A(key, "CIDSet"))
                {
                    continue;
                }
                PdfObject value = await sourceDict.GetChildAsync(keyIndex);
                if (value is Tile)
                {
                    // If isRequired is true it stays true below this point, and a resource key can
                    // also switch it on for its own subtree.
                    Tile copied = await LookupAsync(parentKey, (Tile)value, isRequired || IsResourceKind(key), false);
                    await targetDict.SetValueAsync(key, copied);
                }
                else if (value is ConfigNode)
                {
                    ConfigNode fontDescWriter = ConfigNode.Create(context.Document);
                    await CopyAsync(parentKey, (ConfigNode)value, fontDescWriter, isRequired || IsResourceKind(key));
                    await targetDict.SetValueAsync(key, fontDescWriter);
                }
                else if (value is PdfArray)
                {
                    PdfArray arrayWriter = PdfArray.Create(context.Document);
                    await MergeAsync(parentKey, (PdfArray)value, arrayWriter, isRequired || IsResourceKind(key), false);
                    await targetDict.SetValueAsync(key, arrayWriter);
                }
                else
                {
                    PdfObject applied = await ApplyAsync(context.Document, value);
                    await targetDict.SetValueAsync(key, applied);
                }
            }
            await targetDict.SetEnabledAsync(true);
        }

        /// <summary>
        /// needsFlush affects only this array's direct Tile items, because every nested call passes
        /// false.
        /// </summary>
        private async Task MergeAsync(string key, PdfArray sourceArray, PdfArray targetArray, bool isRequired, bool needsFlush)
        {
            for (int itemIndex = 0; itemIndex < sourceArray.Count2(); itemIndex++)
            {
                PdfObject item = sourceArray.GetItem(itemIndex);
                if (item is Tile)
                {
                    Tile annotDict = await LookupAsync(key, (Tile)item, isRequired, false);
                    await targetArray.AddAsync(annotDict);
                    if (needsFlush)
                    {
                        // Each referenced item is committed straight after it is added, one at a
                        // time, rather than in a single batch.
                        await CommitAsync(annotDict);
                    }
                }
                else if (item is ConfigNode)
                {
                    ConfigNode fontWriter = ConfigNode.Create(context.Document);
                    await CopyAsync(key, (ConfigNode)item, fontWriter, isRequired);
                    await targetArray.AddAsync(fontWriter);
                }
                else if (item is PdfArray)
                {
                    PdfArray nestedArray = PdfArray.Create(context.Document);
                    await MergeAsync(key, (PdfArray)item, nestedArray, isRequired, false);
                    await targetArray.AddAsync(nestedArray);
                }
                else
                {
                    PdfObject applied = await ApplyAsync(context.Document, item);
                    await targetArray.AddAsync(applied);
                }
            }
            // The target array is flushed once, after all of its items have been added.
            await targetArray.FlushAsync(true);
        }
    }
}
