/*
 * Reads and checks values reached from the document trailer and root (the ID array, the Info
 * dictionary, the Names node and the Requirements array), and fills a map from font full names to
 * file paths. Each getter fetches a value, follows Tile values through GetTerminalAsync where
 * needed, then checks its type code and either casts it or throws a PdfException. The getters
 * share Document, and the root-based ones share GetRootFieldAsync. BuildFontMapAsync fills
 * FontDirectories with system paths when that list is empty, so later calls reuse the same list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver
	{
        /// <summary>
        /// Returns the trailer's ID, creating one only when it is missing and the document is not
        /// encrypted. An encrypted document without an ID yields null, and an ID of any type code
        /// other than 1 throws.
        /// </summary>
        private async Task<PdfArray> GetDocumentIdAsync()
        {
            ConfigNode trailer = Document.Trailer;
            PdfObject id;
            id = await trailer.FindValueAsync("ID");
            
            if(id == null)
            {
                if(this.Encrypted == false)
                {
                    PdfArray newId = PdfArray.Create(Document);
                    // The new array goes through SaveIdAsync before it is stored under the
                    // trailer's ID key.
                    await SaveIdAsync(newId);
                    await trailer.SetValueAsync("ID", newId);
                    return newId;
                }
                else
                {
                    return null;
                }
            }
            else if (PdfObject.IsType(id, 1))
            {
                return (PdfArray)id;
            }
            else
            {
                throw new PdfException(878, "Invalid document Id.");
            }
            
        }
        
        /// <summary>
        /// Returns null when the trailer has no Info entry; otherwise it resolves the value and
        /// accepts only type code 4.
        /// </summary>
        private async Task<ConfigNode> GetInfoDictionaryAsync()
        {
            PdfObject info;
            info = await Document.Trailer.FindValueAsync("Info");
            
            if(info == null)
            {
                return null;
            }
            else if(PdfObject.IsType(info, 12))
            {
                // A Tile may resolve to another Tile, so the loop keeps resolving until the value
                // has a different type code.
                do
                {
                    info = await ((Tile)info).GetTerminalAsync();
                }
                while(PdfObject.IsType(info, 12));
            }
            
            if (PdfObject.IsType(info, 4))
            {
                return (ConfigNode)info;
            }
            else
            {
                throw new PdfException(879, "Invalid document. Bad information dictionary.");
            }
        }
        
        /// <summary>
        /// Returns null when either the root or its Names node is absent.
        /// </summary>
        private async Task<ConfigNode> GetNamesDictionaryAsync()
        {
            ConfigNode root;
            ConfigNode names;
            
            root = await GetRootFieldAsync();
            if(root != null)
            {
                names = await root.GetNodeAsync("Names", false);
            }
            else
            {
                names = null;
            }
            
            return names;
        }
        
        /// <summary>
        /// Uses the same resolve-and-check steps as the Info lookup, but starts from the root
        /// instead of the trailer; a missing root or a missing entry gives null.
        /// </summary>
        private async Task<PdfArray> GetRequirementsAsync()
        {
            ConfigNode root;
            PdfObject requirements;
            
            root = await GetRootFieldAsync();
            if(root != null)
            {
                requirements = await root.FindValueAsync("Requirements");
            }
            else
            {
                requirements = null;
            }
            
            if(requirements == null)
            {
                return null;
            }
            else if(PdfObject.IsType(requirements, 12))
            {
                do
                {
                    requirements = await ((Tile)requirements).GetTerminalAsync();
                }
                while(PdfObject.IsType(requirements, 12));
            }
            
            if(PdfObject.IsType(requirements, 1))
            {
                return (PdfArray)requirements;
            }
            else
            {
                throw new PdfException(880, "Invalid document. Invalid requirements dictionary.");
            }
        }
        
        internal async Task BuildFontMapAsync(Dictionary<string, string> fontMap)
        {
            // The map is cleared first, so it holds only the results of this scan.
            fontMap.Clear();
            
            if(FontDirectories.Count == 0)
            {
                await AddSystemFontPathsAsync(FontDirectories);
            }
            
            for(int index = 0; index < FontDirectories.Count; index++)
            {
                App.Core.FileInfoWrapper directory = new App.Core.FileInfoWrapper(FontDirectories[index]);
                // Directories that do not exist are skipped rather than reported.
                if(directory.Exists() == false)
                {
                    continue;
                }
                App.Core.FileInfoWrapper[] entries;
                entries = directory.GetFiles();
                if(entries != null)
                {
                    for(int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
                    {
                        if(entries[entryIndex].IsFile() == true)
                        {
                            if(StringUtil.EqualsIgnoreCase(GetShortName(entries[entryIndex]), "ttf") == true)
                            {
                                LayoutSession reader = new LayoutSession();
                                // Any failure while reading a file is swallowed, so that file is
                                // skipped. This includes Add throwing on a full name already in
                                // the map, which means the first path found for a name is kept.
                                try
                                {
                                    await reader.InitializeAsync(entries[entryIndex].GetFullPath());
                                    fontMap.Add(reader.GetFullName(), entries[entryIndex].GetFullPath());
                                }
                                catch(Exception)
                                {
                                }
                                
                                reader = null;
                            }
                        }
                    }
                }
                
                entries = null;
            }
        }
    }
}
