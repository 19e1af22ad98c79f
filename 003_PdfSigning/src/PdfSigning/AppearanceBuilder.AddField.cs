/*
 * Attaches a form field to the document's interactive form, but only when there is a target and
 * the handler has an AcroForm. An untitled field first gets a unique fallback title, and its
 * parent is resolved from its parent path. The field's node is then appended to the parent's Kids
 * array or to the form's Fields array, and either array is created if it is missing. Before that,
 * radio buttons and check boxes without a node get widget appearances.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
	internal partial class AppearanceBuilder : PdfPageEditor {
		private async Task AddFieldAsync(CommentScanner field)
		{
			if (Target != null && GetHandler().AcroForm != null)
			{
				// The loop appends 1, 2 and so on to DefaultTitle until FindItem finds no item
				// with that full name; if the names ending in 1 and 2 are taken, the field gets
				// the one ending in 3.
				if (field.GetTitle().Length == 0) {
					int index = 0;
					do
					{
						++index;
						field.FallbackTitle = CommentScanner.DefaultTitle + PdfUtil.IntToText(index);
					}
					while (FindItem(field.GetFullName()) != null);
				}
				// A parent is looked up only when none is set and a path exists; an unknown path
				// throws 1206, as does a radio button whose parent is not a radio group.
				if ((field.Parent == null) && (field.GetParentPath().Length > 0)) {
					CommentScanner parent;
					if ((parent = FindItem(field.GetParentPath())) != null) {
						if (field.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.RadioButton) && parent.GetFieldTypeCode() != PdfUtil.EnumToInt(FormFieldType.RadioGroup))
							throw new PdfException(1206, "Invalid parent label.");
						field.Parent = parent;
					}
					else
						throw new PdfException(1206, "Invalid parent label.");
				}
				PdfArray kids = null;
				if (field.Parent != null) {
					kids = await (await field.Parent.GetDictionaryAsync()).GetQuadAsync("Kids", false);
					if (kids == null) {
						kids = PdfArray.Create((await field.Parent.GetDictionaryAsync()).GetSource());
						await (await field.Parent.GetDictionaryAsync()).AddEntryAsync("Kids", kids);
					}
				}
				else {
					kids = await GetHandler().AcroForm.GetQuadAsync("Fields", false);
					if (kids == null) {
						kids = PdfArray.Create(GetHandler().AcroForm.GetSource());
						await GetHandler().AcroForm.AddEntryAsync("Fields", kids);
					}
				}
				// Matching is by reference identity, so adding a field whose dictionary is already
				// listed returns without changes.
				bool foundMatch = false;
				if ((await field.GetDictionaryAsync()) != null) {
					for (int kidIndex = 0; kidIndex < kids.Count(); ++kidIndex) {
						ConfigNode matchedItem = (ConfigNode)await kids.GetAsync(kidIndex, true);
						if ((object)matchedItem == await field.GetDictionaryAsync()) {
							foundMatch = true;
							break;
						}
					}
				}
				if (foundMatch)
					return;
				// Widgets are set up only for a field that has no node yet.
				if (field.GetNode() == null) {
					await field.ApplyFontAsync(GetHandler(), Content);
					if (field.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.RadioButton)) {
						bool hasFont = false;
						PdfArray pageData = field.Parent != null ? await (await field.Parent.GetDictionaryAsync()).GetQuadAsync("Kids", false) : null;
						if (pageData != null) {
							for (int kidIndex = 0; kidIndex < pageData.Count(); ++kidIndex) {
								PdfObject candidate = await pageData.GetAsync(kidIndex, true);
								// Skips the field's own dictionary and uses the first sibling with
								// an AP entry. Its N, D and R entries are copied under the field's
								// title, and its MK entry is set on the field as well.
								if (PdfObject.IsType(candidate, 4) && (object)candidate != await field.GetDictionaryAsync()) {
									ConfigNode appearance = await ((ConfigNode)candidate).GetNodeAsync("AP", false);
									if (appearance != null) {
										hasFont = true;
										ConfigNode newAppearance = ConfigNode.Create(kids.GetSource());
										await CopyItemAsync(newAppearance, appearance, "N", field.GetTitle());
										await CopyItemAsync(newAppearance, appearance, "D", field.GetTitle());
										await CopyItemAsync(newAppearance, appearance, "R", field.GetTitle());
										await newAppearance.SetEnabledAsync(true);
										await (await field.GetDictionaryAsync()).SetValueAsync("AP", newAppearance);
										PdfObject fontData = await ((ConfigNode)candidate).FindValueAsync("MK");
										if (fontData != null)
											await (await field.GetDictionaryAsync()).SetValueAsync("MK", fontData);
										await (await field.GetDictionaryAsync()).SetEnabledAsync(true);
										break;
									}
								}
							}
						}
						// With no sibling appearance to copy, the widget is built from the primary
						// and selected records instead.
						if (!hasFont) {
							await field.ReplaceWidgetAsync(await GetPrimaryRecordAsync(), await GetSelectedRecordAsync(), kids.GetSource());
						}
					}
					if (field.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.CheckBox)) {
						await field.InsertWidgetAsync(await GetDefaultRecordAsync(), await GetLastRecordAsync(), kids.GetSource());
						FontDictionary font = await GetCurrentStateAsync();
						await field.WriteValueAsync(font.FontFileName, font.ObjectNumber, font.GenerationNumber, GetHandler());
					}
				}
				await kids.AddAsync(field.GetNode());
				// Marking the array modified and setting isDirty records the change in the form.
				await kids.SetModifiedAsync(true);
				isDirty = true;
			}
		}
	}
}
