/*
 * Reads one form field's dictionary and fills this scanner's cached field state from it, then
 * saves and clears change flags. It finds the page index, works out the field kind from the "FT"
 * name and the "Ff" bits, and copies the flag bits into a separate mask. It then reads the current
 * value, default value, rectangle, length limit, option list and button caption and script,
 * choosing each by field kind. Radio handling reads the parent's already-loaded kind and alternate
 * name, so a parent must be loaded before its children.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
	internal partial class CommentScanner : DocumentBase
	{
		/// <summary>
		/// Each lookup awaits GetDictionaryAsync again, so every step reads the same dictionary
		/// that the method rereads on each call.
		/// </summary>
		internal async Task LoadFieldDataAsync()
		{
			// With no node, every cached field keeps its earlier value and nothing is saved.
			if (this.node == null) {
				return;
			}

			var source = (await GetDictionaryAsync()).GetSource();
			PdfObject pageRef = await (await GetDictionaryAsync()).ResolveValueAsync("P", false);
			// The page is found by matching the "P" reference against Indices within the
			// dictionary's source.
			this.pageIndex = await FindIndexAsync(source, pageRef, this.Indices);

			this.fieldType = FormFieldType.Undefined;
			String fieldName = "";
			// The field kind name stays empty unless "FT" resolves to the object type 9 handled by
			// RoutePath.
			PdfObject typeObject = await GetObjectAsync(await GetDictionaryAsync(), "FT");
			if ((typeObject != null) && PdfObject.IsType(typeObject, 9)) {
				fieldName = ((RoutePath)typeObject).Path();
			}

			Int32 fieldFlags = 0;
			PdfObject flagsObject = await GetObjectAsync(await GetDictionaryAsync(), "Ff");
			if ((flagsObject != null) && PdfObject.IsType(flagsObject, 11)) {
				fieldFlags = ((NumericField)flagsObject).AsInt();
			}

			// A bit counts only when every bit of its mask is set in fieldFlags, which stays 0
			// when "Ff" is missing or not of type 11.
			Boolean HasBit(FieldFlagBits bit)
			{
				return (fieldFlags & PdfUtil.EnumToFlagMask(bit)) == PdfUtil.EnumToFlagMask(bit);
			}

			if (StringUtil.AreEqual(fieldName, "Btn")) {
				if (HasBit(FieldFlagBits.FIELD_PUSHBUTTON)) {
					this.fieldType = FormFieldType.PushButton;
				}
				else if (HasBit(FieldFlagBits.FIELD_RADIO)) {
					// A radio-flagged button becomes a RadioButton only under a parent already
					// classed as RadioGroup, otherwise it is the group itself.
					if ((this.Parent != null) && (this.Parent.fieldType == FormFieldType.RadioGroup)) {
						this.fieldType = FormFieldType.RadioButton;
					}
					else {
						this.fieldType = FormFieldType.RadioGroup;
					}
				}
				else {
					this.fieldType = FormFieldType.CheckBox;
				}
			}
			else if (StringUtil.AreEqual(fieldName, "Tx")) {
				this.fieldType = FormFieldType.Text;
			}
			else if (StringUtil.AreEqual(fieldName, "Ch")) {
				if (HasBit(FieldFlagBits.FIELD_COMBO)) {
					this.fieldType = FormFieldType.ComboBox;
				}
				else {
					this.fieldType = FormFieldType.ListBox;
				}
			}
			else if (StringUtil.AreEqual(fieldName, "Sig")) {
				this.fieldType = FormFieldType.Signature;
			}
			else if ((this.Parent != null) && (this.Parent.fieldType == FormFieldType.RadioGroup)) {
				this.fieldType = FormFieldType.RadioButton;
			}
			else {
				this.fieldType = FormFieldType.Undefined;
			}

			// Only the listed bits are carried over, each from its FieldFlagBits position to the
			// FieldFlags mask of the same meaning, so any other "Ff" bit is dropped.
			this.alignment = 0;
			if (HasBit(FieldFlagBits.FIELD_READONLY)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.ReadOnly);
			}
			if (HasBit(FieldFlagBits.FIELD_REQUIRED)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.Required);
			}
			if (HasBit(FieldFlagBits.FIELD_NO_EXPORT)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.NoExport);
			}
			if (HasBit(FieldFlagBits.FIELD_PASSWORD)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.Password);
			}
			if (HasBit(FieldFlagBits.FIELD_MULTILINE)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.MultiLine);
			}
			if (HasBit(FieldFlagBits.FIELD_MULTISELECT)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.MultiSelect);
			}
			if (HasBit(FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.UnisonSelect);
			}
			if (HasBit(FieldFlagBits.FIELD_EDIT)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.IncludeEdit);
			}
			if (HasBit(FieldFlagBits.FIELD_SORT)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.Sort);
			}
			if (HasBit(FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF)) {
				this.alignment |= PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff);
			}

			// "F" is read separately from "Ff" and defaults to 0.
			this.flags = await (await GetDictionaryAsync()).GetIntAsync("F", 0, false);

			ConfigNode characteristics = await (await GetDictionaryAsync()).GetNodeAsync("MK", false);
			if (characteristics != null) {
				// Rotation is only assigned when "MK" exists, so without it the earlier value
				// stays.
				this.rotation = await characteristics.GetIntAsync("R", 0, false);
			}

			// The title is read before the value section because the radio button branch compares
			// it with the parent's alternate name.
			this.title = await ReadValueAsync(await GetDictionaryAsync(), this.fieldType);
			this.toolTip = await ReadEntryAsync(await GetDictionaryAsync(), "TU");

			this.alternateName = "";
			PdfObject fieldObject;
			if (this.fieldType == FormFieldType.CheckBox) {
				String text = await (await GetDictionaryAsync()).GetTextOrAsync("AS", "", false);
				// An empty appearance state falls back to "V"; any result other than "Off",
				// including an empty one, yields "true".
				if (text.Length == 0) {
					fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "V");
					if ((fieldObject != null) && PdfObject.IsType(fieldObject, 9)) {
						text = ((RoutePath)fieldObject).Path();
					}
				}

				if (StringUtil.AreEqual(text, "Off")) {
					this.alternateName = "false";
				}
				else {
					this.alternateName = "true";
				}
			}
			else if (this.fieldType == FormFieldType.RadioGroup) {
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "V");
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 9)) {
					this.alternateName = ((RoutePath)fieldObject).Path();
				}
			}
			else if (this.fieldType == FormFieldType.RadioButton) {
				this.alternateName = "false";
				String state = await (await GetDictionaryAsync()).GetTextOrAsync("AS", "", false);
				// With no "AS", the button is on only when the parent group's value equals this
				// button's title, for example parent value "Choice1" and title "Choice1".
				if (state.Length == 0) {
					if ((this.Parent != null) && StringUtil.AreEqual(this.Parent.GetAlternateName(), GetTitle())) {
						this.alternateName = "true";
					}
				}
				else if (!StringUtil.AreEqual(state, "Off")) {
					this.alternateName = "true";
				}
			}
			else if ((this.fieldType == FormFieldType.Text) || (this.fieldType == FormFieldType.ComboBox) || (this.fieldType == FormFieldType.ListBox)) {
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "V");
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 14)) {
					this.alternateName = RenderToString((PdfString)fieldObject);
				}
			}
			else if ((this.fieldType == FormFieldType.Signature) || (this.fieldType == FormFieldType.PushButton)) {
				this.alternateName = "";
			}

			this.hint = "";
			if (this.fieldType == FormFieldType.CheckBox) {
				this.hint = "false";
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "DV");
				// Only a "DV" name of exactly "Yes" makes the default "true".
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 9) && StringUtil.AreEqual(((RoutePath)fieldObject).Path(), "Yes")) {
					this.hint = "true";
				}
			}
			else if (this.fieldType == FormFieldType.RadioGroup) {
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "DV");
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 9)) {
					this.hint = ((RoutePath)fieldObject).Path();
				}
			}
			else if ((this.fieldType == FormFieldType.Text) || (this.fieldType == FormFieldType.ComboBox) || (this.fieldType == FormFieldType.ListBox)) {
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "DV");
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 14)) {
					this.hint = RenderToString((PdfString)fieldObject);
				}
			}
			else if ((this.fieldType == FormFieldType.RadioButton) || (this.fieldType == FormFieldType.Signature) || (this.fieldType == FormFieldType.PushButton)) {
				this.hint = "";
			}

			PdfArray rect = await GetKidsAsync();
			// The four numbers are taken as two corners, so [10, 20, 110, 70] gives left 10, top
			// 20, width 100 and height 50; an item that is not a NumericField throws an invalid
			// cast.
			if (rect != null) {
				this.left = ((NumericField)rect.GetItem(0)).AsDouble();
				this.top = ((NumericField)rect.GetItem(1)).AsDouble();
				this.width = ((NumericField)rect.GetItem(2)).AsDouble() - ((NumericField)rect.GetItem(0)).AsDouble();
				this.height = ((NumericField)rect.GetItem(3)).AsDouble() - ((NumericField)rect.GetItem(1)).AsDouble();
			}
			else {
				this.left = 0d;
				this.top = 0d;
				this.width = 0d;
				this.height = 0d;
			}

			// maxLength stays 0 for non-text fields and when "MaxLen" is absent or not of type 11.
			this.maxLength = 0;
			if (this.fieldType == FormFieldType.Text) {
				PdfObject maxLengthObject = await GetObjectAsync(await GetDictionaryAsync(), "MaxLen");
				if ((maxLengthObject != null) && PdfObject.IsType(maxLengthObject, 11)) {
					this.maxLength = ((NumericField)maxLengthObject).AsInt();
				}
			}

			this.options = "";
			if ((this.fieldType == FormFieldType.CheckBox) || (this.fieldType == FormFieldType.RadioGroup) || (this.fieldType == FormFieldType.RadioButton) || (this.fieldType == FormFieldType.ListBox) || (this.fieldType == FormFieldType.ComboBox)) {
				fieldObject = await GetObjectAsync(await GetDictionaryAsync(), "Opt");
				// An empty or non-array "Opt" leaves options as "".
				if ((fieldObject != null) && PdfObject.IsType(fieldObject, 1) && (((PdfArray)fieldObject).GetCount() > 0)) {
					PdfArray optionArray = (PdfArray)fieldObject;
					for (Int32 count = 0; count < optionArray.GetCount(); count++) {
						if (PdfObject.IsType(await optionArray.GetItemAsync(count, true), 1)) {
							PdfArray pair = (PdfArray)await optionArray.GetItemAsync(count, true);
							// A nested entry is used only when it has exactly two string items;
							// any other nested array adds nothing but still gets a separator.
							Boolean isPair = pair.GetCount() == 2;
							if (isPair) {
								isPair = PdfObject.IsType(await pair.GetItemAsync(0, true), 14);
							}
							if (isPair) {
								isPair = PdfObject.IsType(await pair.GetItemAsync(1, true), 14);
							}
							if (isPair) {
								String current = this.options;
								String exportValue = RenderToString((PdfString)await pair.GetItemAsync(1, true));
								PdfObject displayValue = await pair.GetItemAsync(0, true);
								// Each pair is written as second item, "=", first item, so
								// [("Apple", "a1")] becomes "a1=Apple".
								this.options = String.Concat(current, exportValue, "=", RenderToString((PdfString)displayValue));
							}
						}
						else if (PdfObject.IsType(await optionArray.GetItemAsync(count, true), 14)) {
							String current = this.options;
							PdfObject item = await optionArray.GetItemAsync(count, true);
							this.options = String.Concat(current, RenderToString((PdfString)item));
						}

						// Entries are joined with CRLF and no trailing separator, so
						// [("Apple","a1"), "Pear"] gives "a1=Apple\r\nPear".
						if (count < optionArray.GetCount() - 1) {
							this.options = String.Concat(this.options, "\r\n");
						}
					}
				}
			}

			this.caption = "";
			this.action = "";
			// Caption and script are read only for push buttons, from "MK"/"CA" and "A"/"JS", and
			// stay empty when those dictionaries are absent.
			if (this.fieldType == FormFieldType.PushButton) {
				ConfigNode entry = await (await GetDictionaryAsync()).GetNodeAsync("MK", false);
				if (entry != null) {
					this.caption = await ReadEntryAsync(entry, "CA");
				}

				entry = await (await GetDictionaryAsync()).GetNodeAsync("A", false);
				if (entry != null) {
					this.action = await ReadEntryAsync(entry, "JS");
				}
			}

			// The change flags are reset only after the save has completed.
			await SaveAsync();
			ResetChangeFlags();
		}
	}
}
