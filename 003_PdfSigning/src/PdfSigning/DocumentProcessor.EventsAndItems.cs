/*
 * Wires this processor to the document handler and edits the PDF's form and page structures.
 * Engine callbacks (errors, log lines, password and recipient prompts, document info, text
 * replacements) go to documentHandler only when one is set; otherwise they are dropped.
 * AddFormFieldAsync registers a field in the catalog's AcroForm Fields array and renames it if its
 * name is already taken. ProcessItemsAsync first removes image resources that no registry entry
 * refers to, then draws each registry entry that has no image yet onto its page, and finally
 * embeds fonts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions
    {
        public void SetUserPassword(string a)
        {
            this.skewX = a;
        }

        public string GetOwnerPassword()
        {
            return this.ownerPassword;
        }

        public void SetOwnerPassword(string a)
        {
            this.ownerPassword = a;
        }

        /// <summary>
        /// Each queued replacement is sent with the current value of flags, and the counter then
        /// goes up by one, so consecutive calls carry consecutive numbers.
        /// </summary>
        public void QueueReplaceText(int a, int b, string c, string[] d, bool[] e)
        {
            this.RaiseReplaceText(a, this.flags, b, c, d, e);
            this.flags++;
        }

        /// <summary>
        /// Routing through QueueReplaceText keeps the flags counter advancing for calls made
        /// through the interface.
        /// </summary>
        void IFieldOptions.SetFieldOptions(int a, int b, string c, string[] d, bool[] e)
        {
            this.QueueReplaceText(a, b, c, d, e);
        }

        /// <summary>
        /// Like the other callback overrides below, this does nothing when no documentHandler is
        /// attached.
        /// </summary>
        public override void OnError(int a, string b)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FireError(a, b);
            }
        }

        public override void OnLog(int a, string b, string c)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FireLog(a, b, c);
            }
        }

        public override void OnPassword(bool a, bool[] b)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FirePassword(a, b);
            }
        }

        public override void OnRecipientInfo(string a, string b, string c, bool d, bool[] e)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FireRecipientInfo(a, b, c, d, e);
            }
        }

        public override void OnDocumentInfo(int a, int b)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FireDocumentInfo(a);
            }
        }

        public void RaiseReplaceText(int a, int b, int c, string d, string[] e, bool[] o)
        {
            if (this.documentHandler != null)
            {
                this.documentHandler.FireReplaceText(a, b, c, d, e, o);
            }
        }

        /// <summary>
        /// Creates the AcroForm dictionary and its Fields array when they are missing, gives the
        /// field a name no other listed field uses, then appends it and saves the array.
        /// </summary>
        private async Task AddFormFieldAsync(Tile document)
        {
            ConfigNode catalog = await this.context.GetCatalogAsync();
            ConfigNode formDict = await catalog.GetNodeAsync("AcroForm", false);
            if (formDict == null)
            {
                formDict = ConfigNode.Create(catalog.GetSource());
                // The default appearance "/Helv 0 Tf 0 g" means Helvetica with auto font size and
                // black fill, in PDF content syntax.
                await formDict.SetEncodedStringAsync("DA", "/Helv 0 Tf 0 g", false);
                await catalog.AddEntryAsync("AcroForm", formDict);
            }

            PdfArray fieldList = await formDict.GetQuadAsync("Fields", false);
            if (fieldList == null)
            {
                fieldList = PdfArray.Create(formDict.GetSource());
                await formDict.AddEntryAsync("Fields", fieldList);
            }

            PdfObject resolved = await document.GetTerminalAsync();
            if (resolved is ConfigNode)
            {
                ConfigNode pageDict = (ConfigNode)resolved;
                string fieldName = await this.ReadFieldAsync(pageDict, "T");
                // A field with an empty name skips the uniqueness check but is still appended
                // below.
                if (fieldName.Length > 0)
                {
                    // Only entries that resolve to dictionaries contribute names; other entries
                    // are ignored.
                    List<string> existingNames = new List<string>();
                    for (int nameIndex = 0; nameIndex < fieldList.Count2(); nameIndex++)
                    {
                        PdfObject entry = await fieldList.GetItemAsync(nameIndex, true);
                        if (entry is ConfigNode)
                        {
                            string item = await this.ReadFieldAsync((ConfigNode)entry, "T");
                            existingNames.Add(item);
                        }
                    }

                    // Tries the bare name first, then the name followed by IntToText(1),
                    // IntToText(2) and so on. Example: "Sig" with "Sig" and "Sig" + IntToText(1)
                    // already present fails at num 0 and 1, so the field is renamed to "Sig" +
                    // IntToText(2).
                    int num = -1;
                    bool flag;
                    do
                    {
                        num++;
                        flag = false;
                        string text = fieldName;
                        if (num > 0)
                        {
                            text += PdfUtil.IntToText(num);
                        }

                        for (int j = 0; j < existingNames.Count; j++)
                        {
                            if (existingNames[j].Equals(text))
                            {
                                flag = true;
                                break;
                            }
                        }
                    } while (flag);

                    // When num is 0 the original name was free and T is left as it is.
                    if (num > 0)
                    {
                        await pageDict.SetEncodedStringAsync("T", fieldName + PdfUtil.IntToText(num), true);
                    }
                }
            }

            // The field is appended even when it is not a dictionary or has no name.
            await fieldList.AddAsync(document);
            await fieldList.FlushAsync(true);
            await formDict.SetEnabledAsync(true);
        }

        private async Task ResetAsync()
        {
            this.firstBox = null;
            this.secondBox = null;
            this.dynamicMappings.Clear();
        }

        private async Task AddPageAsync(Annotation template, int insertIndex)
        {
            PageRewriter page = new PageRewriter(this.model);
            await page.RewriteContentAsync(template.Dictionary, this.model.forceSpacing);
            // A negative or out-of-range index appends the page. Any other index inserts it before
            // the page currently at that position.
            if (insertIndex < 0 || insertIndex >= this.model.Pages2.Count)
            {
                this.model.Pages2.Add(page);
            }
            else
            {
                this.model.Pages2.Insert(insertIndex, page);
            }
        }

        private async Task ProcessItemsAsync()
        {
            // Walks backwards and compares by reference. An image survives only if some registry
            // child's inner object is that exact instance.
            for (int itemIndex = this.model.ImageResources.Count - 1; itemIndex >= 0; itemIndex--)
            {
                ImageXObject currentItem = this.model.ImageResources[itemIndex];
                int i;
                for (i = 0; i < this.model.GetRegistry().GetChildCount() && (object)this.model.GetRegistry().GetChild(i).GetInner() != (object)currentItem; i++)
                {
                }

                if (i != this.model.GetRegistry().GetChildCount())
                {
                    continue;
                }

                // The image is detached from every page before its stream is marked free, so no
                // page still points at a freed object.
                foreach (PageRewriter item in this.model.Pages2)
                {
                    await item.RemoveXObjectAsync(currentItem);
                }

                PdfStream4 stream = await PdfUtil.ResolvePageContent(currentItem.GetStream()).ResolveLinkAsync();
                stream?.MarkFree();
            }

            // Registry entries whose inner object is null have no image yet, so this pass creates
            // and places one for each of them.
            for (int j = 0; j < this.model.GetRegistry().GetChildCount(); j++)
            {
                FormFieldData field = this.model.GetRegistry().GetChild(j);
                if (field.GetInner() != null)
                {
                    continue;
                }

                // The cursor's state, taken from the field bounds, decides which page receives the
                // image.
                this.Cursor.ApplyState(field.Bounds);
                PageRewriter page = this.model.Pages2[this.Cursor.GetPageIndex()];
                // The q/Q pair saves and restores the graphics state, so the transform applies
                // only to this image.
                page.AddToken("q");
                ImageXObject image = page.AddXObject(field);
                // These layout fields are copied from the field before ComputeBounds uses them
                // with the image size to fill bounds.
                this.horizontalAlign = field.Rotation;
                this.verticalAlign = field.Level;
                this.scaleX = field.FieldName;
                this.scaleY = field.FieldValue;
                this.rotation = field.ExportValue;
                this.skewX = field.Label;
                this.ownerPassword = field.Tooltip;
                this.ComputeBounds(image.Width, image.Height);
                page.AddTransformValues(this.bounds);
                page.AddRawContent("").SetXObject(image);
                page.AddToken("Q");
            }

            // Fonts are embedded only after all drawing is done, using the PDF/A settings held by
            // this processor.
            await this.model.EmbedFontsAsync(this.enforcePdfA, this.pdfAPolicy, this.pdfALevel);
        }
    }
}
