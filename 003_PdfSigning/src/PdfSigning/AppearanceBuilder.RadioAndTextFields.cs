/*
 * Adds radio buttons and text fields at the current cursor position, sized with each field type's
 * default width and height. A radio button joins the group item whose title matches the given
 * group name, or a new group item is created first. When the found group and the button right
 * after it share one dictionary, that merged entry is split. Widget keys move into a new child
 * widget, which is linked into the group's Kids array and replaces the group in its page's Annots.
 * Both methods add the new item, advance the cursor unless KeepPositionOnInsert is set, and return
 * items.Count - 1.
 */
namespace PdfSigning
{
    internal partial class AppearanceBuilder : PdfPageEditor
    {
        public async global::System.Threading.Tasks.Task<int> AddRadioButtonAsync(string groupName, bool isChecked, string value)
        {
            int pageIndex = Cursor.GetPageIndex();
            string left = Cursor.GetLeft();
            string top = Cursor.GetTop();
            string width = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.RadioButton, Content));
            string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.RadioButton, Content));

            // A value of -1 means no group was found; the scan stops at the first RadioGroup item
            // whose title matches groupName under _H5A.
            int iRadioGroup = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.RadioGroup) && StringUtil._H5A(items[i].GetTitle(), groupName))
                {
                    iRadioGroup = i;
                    break;
                }
            }

            CommentScanner xaRadioGroup = null;
            if (iRadioGroup == -1)
            {
                xaRadioGroup = CreateItem(FormFieldType.RadioGroup, groupName, "", -1);
                await AddItemAsync(xaRadioGroup);
            }
            else
            {
                xaRadioGroup = items[iRadioGroup];
                // A following RadioButton item that holds the very same node object as the group
                // means the field and its widget live in one dictionary, which is split here so
                // the new button can sit beside it as a kid.
                if ((iRadioGroup + 1) < items.Count && items[iRadioGroup + 1].GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.RadioButton) &&
                (object)items[iRadioGroup + 1].GetNode() == xaRadioGroup.GetNode())
                {
                    CommentScanner xaKid = items[iRadioGroup + 1];
                    // Pending appearance changes are written first, while the group dictionary
                    // still holds its widget keys.
                    if (xaKid.HasChanges())
                    {
                        await xaKid.WriteAppearanceAsync(GetHandler(), false);
                    }

                    if (xaRadioGroup.HasChanges())
                    {
                        await xaRadioGroup.WriteAppearanceAsync(GetHandler(), false);
                    }

                    ConfigNode xaKidDict = ConfigNode.Create(context.Document);

                    await xaKidDict.SetTextAsync("Type", "Annot", true);
                    await xaKidDict.SetTextAsync("Subtype", "Widget", true);
                    await xaKidDict.SetLinkAsync("Parent", xaRadioGroup.GetNode(), true);

                    // Walks backwards so RemoveAt(i) only shifts entries already visited; with
                    // keys Type, Rect, T, index 2 keeps T, index 1 moves Rect and index 0 keeps
                    // Type.
                    for (int i = (await xaRadioGroup.GetDictionaryAsync()).ChildCount() - 1; i >= 0; i--)
                    {
                        string key = (await xaRadioGroup.GetDictionaryAsync()).GetNameAt(i);

                        // Only the keys listed here move to the child widget; every other key
                        // stays on the group dictionary.
                        if (
                            StringUtil._H5A(key, "Rect") || StringUtil._H5A(key, "Contents") || StringUtil._H5A(key, "P") || StringUtil._H5A(key, "NM") ||
                            StringUtil._H5A(key, "M") || StringUtil._H5A(key, "F") || StringUtil._H5A(key, "AP") || StringUtil._H5A(key, "AS") ||
                            StringUtil._H5A(key, "Border") || StringUtil._H5A(key, "C") || StringUtil._H5A(key, "StructParent") || StringUtil._H5A(key, "OC") ||
                            StringUtil._H5A(key, "H") || StringUtil._H5A(key, "MK") || StringUtil._H5A(key, "A") || StringUtil._H5A(key, "AA") || StringUtil._H5A(key, "BS")
                           )
                        {
                            ConfigNode targetDict = xaKidDict;
                            string entryKey = key;

                            PdfObject entryValue = await (await xaRadioGroup.GetDictionaryAsync()).GetChildAsync(i);
                            await targetDict.AddEntryAsync(entryKey, entryValue);

                            (await xaRadioGroup.GetDictionaryAsync()).RemoveAt(i);
                        }
                    }
                    await xaKidDict.SetEnabledAsync(true);

                    // The new dictionary gets its own object reference, which is what Kids and
                    // Annots store and what the existing button item receives through
                    // SetParentAsync.
                    Tile kidRef = Tile.CreateTile(context.Document);
                    await PdfUtil.ResolveObjectAsync(context, xaKidDict, kidRef);
                    await xaKid.SetParentAsync(kidRef);

                    PdfArray kidsArray = await (await xaRadioGroup.GetDictionaryAsync()).GetQuadAsync("Kids", false);

                    // A group without Kids gets a new array created from its dictionary's source
                    // and added under Kids.
                    if (kidsArray == null)
                    {
                        ConfigNode xaKids = await xaRadioGroup.GetDictionaryAsync();
                        kidsArray = PdfArray.Create(xaKids.GetSource());
                        await (await xaRadioGroup.GetDictionaryAsync()).AddEntryAsync("Kids", kidsArray);
                    }

                    await kidsArray.AddAsync(kidRef);
                    await kidsArray.FlushAsync(true);
                    
                    int iPage = xaRadioGroup.GetPageIndex();

                    // The Annots swap runs only when the group's page index falls inside Pages2;
                    // the first Annots entry that is the group dictionary is removed and the child
                    // reference is appended.
                    if (iPage >= 0 && iPage < GetHandler().Pages2.Count)
                    {
                        PdfArray xaAnnots = await GetHandler().Pages2[iPage].GetPageDict().GetQuadAsync("Annots", false);

                        for (int j = 0; j < xaAnnots.Count2(); j++)
                        {
                            PdfObject xaAnnot = await xaAnnots.GetItemAsync(j, true);

                            if ((object)xaAnnot == (await xaRadioGroup.GetDictionaryAsync()))
                            {
                                await xaAnnots.RemoveAtAsync(j);
                                break;
                            }
                        }

                        await xaAnnots.AddAsync(kidRef);
                        await xaAnnots.FlushAsync(true);
                    }
                }
            }

            // A checked button records its value as the group's alternate name and hint; an
            // unchecked one leaves the group as it was.
            if (isChecked && xaRadioGroup != null)
            {
                xaRadioGroup.SetAlternateName(value);
                xaRadioGroup.SetHint(value);
            }

            // Uses the page and position read from the cursor at the start, with value as the
            // button's name and groupName as the second argument.
            CommentScanner xaRadioBtn = CreateItem(FormFieldType.RadioButton, value, groupName, pageIndex);
            xaRadioBtn.SetLeft(left);
            xaRadioBtn.SetTop(top);
            xaRadioBtn.SetWidth(width);
            xaRadioBtn.SetHeight(height);
            await AddItemAsync(xaRadioBtn);

            // The cursor moves right by the width plus RightPadding; from X 100 with width 12 and
            // padding 4 it lands at 116.
            if (!KeepPositionOnInsert)
            {
                Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(width, 0) + RightPadding);
            }
            // The index of the last item once the button has been added.
            return items.Count - 1;
        }

        public async global::System.Threading.Tasks.Task<int> AddTextFieldAsync(string fieldName, string originalName, bool isPassword)
        {
            int pageIndex = Cursor.GetPageIndex();
            string left = Cursor.GetLeft();
            string top = Cursor.GetTop();
            string width = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.Text, Content));
            string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.Text, Content));
            // fieldName names the item, while originalName is kept as its alternate name and hint.
            CommentScanner textField = CreateItem(FormFieldType.Text, fieldName, "", pageIndex);
            textField.SetAlternateName(originalName);
            textField.SetHint(originalName);
            textField.SetLeft(left);
            textField.SetTop(top);
            textField.SetWidth(width);
            textField.SetHeight(height);
            if (isPassword)
            {
                // The Password flag is applied as a mask passed through SetAlignment.
                textField.SetAlignment(PdfUtil.EnumToFlagMask(FieldFlags.Password));
            }
            await AddItemAsync(textField);
            // Same advance as for radio buttons, using the text field's default width.
            if (!KeepPositionOnInsert)
            {
                Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(width, 0) + RightPadding);
            }
            return items.Count - 1;
        }
    }
}
