/*
 * Manages the form fields and pages of the document being edited. InitializeAsync rebuilds the
 * field list from the form's Fields array and then from page annotations. Each entry is numbered
 * by a counter that InsertItemAsync returns and the next call receives, and ResetFieldAsync uses
 * the same numbering. ImportXObjectsAsync merges a source's XObjects into a page and rewrites the
 * content string so each Do operator names the entry actually registered. InsertPageAsync places a
 * rewritten page at a given index or at the end.
 */
#region

using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

#endregion

namespace PdfSigning {
    internal partial class AppearanceBuilder : PdfPageEditor {
        //==

        public async Task ResetFieldAsync(CommentScanner field) {
            ConfigNode dict = await field.GetDictionaryAsync();
            PdfArray kids = await dict.GetQuadAsync("Kids", false);
            if (kids != null) {
                // Kids are numbered in turn from 1, and InsertItemAsync returns the counter for
                // the next kid, so the order of the kids fixes the numbering.
                for (int flags = 1, index = 0; index < kids.Count2(); index++) {
                    PdfObject kid = await kids.GetItemAsync(index, false);
                    if (PdfObject.IsType(kid, 12)) {
                        flags = await InsertItemAsync((Tile)kid, field, flags);
                    } else {
                        // A kid that is not of type 12 aborts the whole reset with error 1202,
                        // even after earlier kids were inserted.
                        throw new PdfException(1202, "Invalid field type.");
                    }
                }
            }
            else if (field.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.RadioGroup)) {
                // A radio group without Kids is inserted as its own single item, numbered 1.
                await InsertItemAsync(field.GetNode(), field, 1);
            }
        }

        public async Task AddFieldAsync(CommentScanner field) {
            // Removing first keeps the field from being listed twice; InitializeAsync then
            // rebuilds the list from the document.
            await RemoveAsync(field);
            items.Add(field);
            await InitializeAsync();
        }

        public async Task FlushFieldsAsync() {
            // Saves run in list order; a save that throws stops the loop and leaves later items
            // unsaved.
            for(int i = 0; i < items.Count; i++)
                await items[i].SaveAsync();
        }

        private async Task InitializeAsync() {
            // The list is rebuilt from scratch and numbering restarts at 1 on every call.
            items.Clear();
            int count = 1;
            // With no AcroForm, fields stays null, so the first loop is skipped and page widgets
            // are never appended below.
            PdfArray fields = GetHandler().AcroForm == null ? null : await GetHandler().AcroForm.GetQuadAsync("Fields", false);
            for (int i = 0; fields != null && i < fields.Count2(); i++) {
                PdfObject field = await fields.GetItemAsync(i, false);
                if (PdfObject.IsType(field, 12))
                    count = await InsertItemAsync((Tile)field, null, count);
                else
                    throw new PdfException(1202, "Invalid field type.");
            }
            for (int i = 0; i < GetHandler().Pages2.Count; i++){
                PdfArray annots = await GetHandler().Pages2[i].GetPageDict().GetQuadAsync("Annots", false);
                    if (annots != null) {
                        for (int j = 0; j < annots.Count2(); j++) {
                            PdfObject annot = await annots.GetItemAsync(j, false);
                            if (PdfObject.IsType(annot, 12)) {
                                PdfObject target = await ((Tile)annot).GetTerminalAsync();
                                bool found = false;

                                for (var k = 0; k < items.Count; k++) {
                                    object candidate = (object)target;
                                    ConfigNode itemDict = await items[k].GetDictionaryAsync();
                                    // The comparison is by reference, so a widget counts as known
                                    // only when its resolved terminal is the very dictionary
                                    // object an item holds.
                                    if (candidate == (object)itemDict) {
                                        found = true;
                                        break;
                                    }
                                }

                                // When the form has a Fields array, widgets not reachable from it
                                // are appended to that array and also numbered, so page-only
                                // widgets still become fields.
                                if (!found && fields != null) { // We need to deal with a widget.
                                    // The widget is written into Fields and flushed before it is
                                    // numbered, continuing the same counter.
                                    await fields.AddAsync(annot);
                                    await fields.FlushAsync(true);
                                    count = await InsertItemAsync((Tile)annot, null, count);
                                }
                            }
                        }
                    }
                }
                // Clearing isDirty marks the rebuilt list as matching the document.
                isDirty = false; // Returned to original state.
        }

        internal async Task<string> ImportXObjectsAsync(int pageIndex, string content, ConfigNode source) {
            string result = content;
            ConfigNode resources = await source.GetNodeAsync("Resources", false);
            if (resources != null) {
                ConfigNode xobjects = await resources.GetNodeAsync("XObject", false);
                if (xobjects != null)  {
                    for (int index = 0; index < xobjects.ChildCount(); index++) {
                        PdfObject item = await xobjects.ResolveChildAsync(index, true);

                        if (PdfObject.IsType(item, 13)) {
                            PdfStream2 stream = (PdfStream2)item;
                            // A non-empty name means the page already holds this stream under that
                            // name, so the content is pointed at it instead of registering a
                            // duplicate.
                            string existingName = GetHandler().Pages2[pageIndex].FindAnnotationName(stream);

                            if (existingName.Length > 0) {
                                // Replace works on raw text and rewrites every "/Name Do"
                                // occurrence in the content.
                                if (!existingName.Equals(xobjects.GetNameAt(index)))
                                    result = result.Replace(
                                        "/" + xobjects.GetNameAt(index)
                                            + " Do", "/" + existingName + " Do");
                            }
                            else if (GetHandler().Pages2[pageIndex].FindAnnotation(xobjects.GetNameAt(index)) != null) {
                                string newName = null;
                                // The source's name is taken on the page by another object, so
                                // random text is appended until the name is free; for example, a
                                // clashing Im1 becomes Im1 plus a random suffix, which is
                                // registered and substituted into each Do.
                                do {
                                    newName = xobjects.GetNameAt(index) + PdfUtil.RandomIdText();
                                } while (GetHandler().Pages2[pageIndex].FindAnnotation(newName) != null);
                                GetHandler().Pages2[pageIndex].AddAnnotation(newName, stream);
                                result = result.Replace(
                                        "/" + xobjects.GetNameAt(index)
                                            + " Do", "/" + newName + " Do");
                            }
                            else{
                                // No clash, so the stream is registered under its source name and
                                // the content stays unchanged.
                                GetHandler().Pages2[pageIndex].AddAnnotation(xobjects.GetNameAt(index), stream);
                            }
                        }

                    }
                }
            }

            return result;
        }

        internal async Task InsertPageAsync(Annotation source, int position) {
            PageRewriter newPage = new PageRewriter(GetHandler());

            await newPage.RewriteContentAsync(source.Dictionary, GetHandler().forceSpacing);
            // Any position outside 0 to Count-1, including a negative one, appends the page at the
            // end; otherwise it is inserted before the page at that index.
            if (position < 0 || position >= GetHandler().Pages2.Count)
                GetHandler().Pages2.Add(newPage);
            else
                GetHandler().Pages2.Insert(position, newPage);
        }
    }
}
