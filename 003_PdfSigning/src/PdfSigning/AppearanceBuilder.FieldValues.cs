#pragma warning disable 1591


namespace PdfSigning
{

	using System;
	using System.Threading.Tasks;

    internal partial class AppearanceBuilder : PdfPageEditor
    {
        /// <summary>
        /// Returns a property as text. Each flag name yields "True" or "False", "Flags" and
        /// "AnnotationFlags" yield the whole integer, and any other name yields an empty string
        /// rather than an error.
        /// </summary>
        private async Task<string> GetFieldValueAsync(int index, string propertyName)
        {
			// The same bounds rule guards each index-based method here, so an index equal to
			// items.Count throws just as a negative one does.
			if (index < 0 || index >= items.Count) throw new PdfException(1203, "Field index is out of bounds.");
			CommentScanner field = items[index];
			// A flag reads "True" only when all bits of its mask are set. With field flags 3 and a
			// mask of 2, 3 & 2 is 2, which equals the mask, so the answer is "True".
			if (StringUtil._H5A(propertyName, "ReadOnly")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.ReadOnly)) == PdfUtil.EnumToFlagMask(FieldFlags.ReadOnly)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "Required")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.Required)) == PdfUtil.EnumToFlagMask(FieldFlags.Required)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "NoExport")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.NoExport)) == PdfUtil.EnumToFlagMask(FieldFlags.NoExport)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "Password")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.Password)) == PdfUtil.EnumToFlagMask(FieldFlags.Password)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "MultiLine")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.MultiLine)) == PdfUtil.EnumToFlagMask(FieldFlags.MultiLine)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "MultiSelect")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.MultiSelect)) == PdfUtil.EnumToFlagMask(FieldFlags.MultiSelect)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "UnisonSelect")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.UnisonSelect)) == PdfUtil.EnumToFlagMask(FieldFlags.UnisonSelect)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "IncludeEdit")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.IncludeEdit)) == PdfUtil.EnumToFlagMask(FieldFlags.IncludeEdit)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "Sort")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.Sort)) == PdfUtil.EnumToFlagMask(FieldFlags.Sort)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "NoToggleToOff")) return ((field.GetAlignment() & PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff)) == PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff)) ? "True" : "False";
			// Field flag names are tested against the value from GetAlignment and annotation names
			// against GetFlags. The two raw-value names return those numbers unmasked.
			if (StringUtil._H5A(propertyName, "Flags")) return PdfUtil.IntToText(field.GetAlignment());
			if (StringUtil._H5A(propertyName, "AnnotationInvisible")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible)) == PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationHidden")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden)) == PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationPrint")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.Print)) == PdfUtil.EnumToFlagMask(AnnotationFlags.Print)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationNoZoom")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.NoZoom)) == PdfUtil.EnumToFlagMask(AnnotationFlags.NoZoom)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationNoRotate")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.NoRotate)) == PdfUtil.EnumToFlagMask(AnnotationFlags.NoRotate)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationNoView")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.NoView)) == PdfUtil.EnumToFlagMask(AnnotationFlags.NoView)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationReadOnly")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.ReadOnly)) == PdfUtil.EnumToFlagMask(AnnotationFlags.ReadOnly)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationLocked")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.Locked)) == PdfUtil.EnumToFlagMask(AnnotationFlags.Locked)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationToggleNoView")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.ToggleNoView)) == PdfUtil.EnumToFlagMask(AnnotationFlags.ToggleNoView)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationLockedContents")) return ((field.GetFlags() & PdfUtil.EnumToFlagMask(AnnotationFlags.LockedContents)) == PdfUtil.EnumToFlagMask(AnnotationFlags.LockedContents)) ? "True" : "False";
			if (StringUtil._H5A(propertyName, "AnnotationFlags")) return PdfUtil.IntToText(field.GetFlags());
			// A name that matches none of the checks above falls through to an empty string, so
			// the caller gets no sign that the name was unknown.
			return "";
        }

        /// <summary>
        /// Processes one field by index through ProcessPageAsync and then marks the builder as
        /// extended.
        /// </summary>
        private async Task ApplyFieldAsync(int index)
        {
			if (index < 0 || index >= items.Count) throw new PdfException(1203, "Field index is out of bounds.");
			await ProcessPageAsync(index);
			// The flag is set only after processing completes, so if ProcessPageAsync throws,
			// isExtended keeps its earlier value.
			isExtended = true;
        }

        /// <summary>
        /// Processes every field whose title matches, in list order, so duplicate titles are each
        /// processed. With no match nothing runs and isExtended is left unchanged.
        /// </summary>
        private async Task ApplyFieldsByNameAsync(string fieldName)
        {
			for (int fieldIndex = 0; fieldIndex < items.Count; fieldIndex++) {
				// string.Equals is an ordinal, case-sensitive comparison, so a title must match
				// exactly.
				if (items[fieldIndex].GetTitle().Equals(fieldName)) {
					await ProcessPageAsync(fieldIndex);
					isExtended = true;
				}
			}
        }

        /// <summary>
        /// Updates one property of a field in place. A single flag name changes just that bit,
        /// "Flags" or "AnnotationFlags" replaces the whole integer, and an unrecognised name
        /// changes nothing and does not throw.
        /// </summary>
        private async Task SetFieldValueAsync(int index, string propertyName, string value)
        {
			if (index < 0 || index >= items.Count) throw new PdfException(1203, "Field index is out of bounds.");
			CommentScanner field = items[index];
			// This guard and the chain inside it must list the same names. A name added only to
			// the guard would read the flags and write them back unchanged.
			if (StringUtil._H5A(propertyName, "ReadOnly") || StringUtil._H5A(propertyName, "Required") || StringUtil._H5A(propertyName, "NoExport") || StringUtil._H5A(propertyName, "Password") || StringUtil._H5A(propertyName, "MultiLine") || StringUtil._H5A(propertyName, "MultiSelect") || StringUtil._H5A(propertyName, "UnisonSelect") || StringUtil._H5A(propertyName, "IncludeEdit") || StringUtil._H5A(propertyName, "Sort") || StringUtil._H5A(propertyName, "NoToggleToOff")) {
				int fieldFlags = field.GetAlignment();
				// Only "Yes", "true", "On" and "1" count as enabled. Any other value, such as "No"
				// or an empty string, clears the bit rather than leaving it alone.
				bool enabled = StringUtil._H5A(value, "Yes") || StringUtil._H5A(value, "true") || StringUtil._H5A(value, "On") || StringUtil._H5A(value, "1");
				if (StringUtil._H5A(propertyName, "ReadOnly")) {
					// Setting ORs the mask in and clearing ANDs with its complement, so the other
					// bits survive. With flags 5 and a mask of 4, clearing gives 5 & ~4 = 1.
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.ReadOnly); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.ReadOnly);
				}
				else if (StringUtil._H5A(propertyName, "Required")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.Required); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.Required);
				}
				else if (StringUtil._H5A(propertyName, "NoExport")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.NoExport); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.NoExport);
				}
				else if (StringUtil._H5A(propertyName, "Password")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.Password); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.Password);
				}
				else if (StringUtil._H5A(propertyName, "MultiLine")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.MultiLine); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.MultiLine);
				}
				else if (StringUtil._H5A(propertyName, "MultiSelect")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.MultiSelect); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.MultiSelect);
				}
				else if (StringUtil._H5A(propertyName, "UnisonSelect")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.UnisonSelect); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.UnisonSelect);
				}
				else if (StringUtil._H5A(propertyName, "IncludeEdit")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.IncludeEdit); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.IncludeEdit);
				}
				else if (StringUtil._H5A(propertyName, "Sort")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.Sort); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.Sort);
				}
				else if (StringUtil._H5A(propertyName, "NoToggleToOff")) {
					if (enabled) fieldFlags = fieldFlags | PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff); else fieldFlags = fieldFlags &~ PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff);
				}
				// The flags are read once, changed in a local copy and written back once, so the
				// field receives only the final value.
				field.SetAlignment(fieldFlags);
			}
			else if (StringUtil._H5A(propertyName, "Flags")) {
				// int.Parse uses the current culture and throws on text that is not an integer or
				// is outside Int32 range, and in that case the field's flags stay as they were.
				field.SetAlignment(int.Parse(value));
			}
			else if (StringUtil._H5A(propertyName, "AnnotationInvisible") || StringUtil._H5A(propertyName, "AnnotationHidden") || StringUtil._H5A(propertyName, "AnnotationPrint") || StringUtil._H5A(propertyName, "AnnotationNoZoom") || StringUtil._H5A(propertyName, "AnnotationNoRotate") || StringUtil._H5A(propertyName, "AnnotationNoView") || StringUtil._H5A(propertyName, "AnnotationReadOnly") || StringUtil._H5A(propertyName, "AnnotationLocked") || StringUtil._H5A(propertyName, "AnnotationToggleNoView") || StringUtil._H5A(propertyName, "AnnotationLockedContents")) {
				// Annotation flags follow the same enable rule and read-modify-write pattern as
				// the field flags above, but through GetFlags and SetFlags.
				int annotationFlags = field.GetFlags();
				bool enabled = StringUtil._H5A(value, "Yes") || StringUtil._H5A(value, "true") || StringUtil._H5A(value, "On") || StringUtil._H5A(value, "1");
				if (StringUtil._H5A(propertyName, "AnnotationInvisible")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationHidden")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationPrint")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.Print); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.Print);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationNoZoom")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.NoZoom); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.NoZoom);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationNoRotate")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.NoRotate); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.NoRotate);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationNoView")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.NoView); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.NoView);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationReadOnly")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.ReadOnly); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.ReadOnly);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationLocked")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.Locked); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.Locked);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationToggleNoView")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.ToggleNoView); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.ToggleNoView);
				}
				else if (StringUtil._H5A(propertyName, "AnnotationLockedContents")) {
					if (enabled) annotationFlags = annotationFlags | PdfUtil.EnumToFlagMask(AnnotationFlags.LockedContents); else annotationFlags = annotationFlags &~ PdfUtil.EnumToFlagMask(AnnotationFlags.LockedContents);
				}
				field.SetFlags(annotationFlags);
			}
			else if (StringUtil._H5A(propertyName, "AnnotationFlags")) {
				// Like "Flags", this replaces every annotation bit at once, so a value of 0 clears
				// all of them.
				field.SetFlags(int.Parse(value));
			}
        }

        /// <summary>
        /// Draws text at x and y on the field's page and on each page listed in its Indices, after
        /// first shifting x for the field's alignment.
        /// </summary>
        private async Task DrawFieldTextAsync(CommentScanner field, double x, string text, double y)
        {
			DeviceColor font = await field.GetFontAsync(GetHandler());
			// When the field yields no font, the builder's Content is used, so measuring and
			// drawing always have a font object.
			if (font == null) font = Content;
			ConfigNode dictionary = await field.GetDictionaryAsync();
			// Q is the PDF quadding entry, read with a default of 0. A value of 0, or any negative
			// value, leaves x as passed.
			int alignment = await dictionary.GetIntAsync("Q", 0, false);
			if (alignment > 0) {
				double width = 0;
				// A width that fails to parse stays 0. Centering then shifts x left by half the
				// text width, and right alignment shifts it left by the full width.
				try {
					width = double.Parse(field.GetWidth(), System.Globalization.CultureInfo.InvariantCulture);
				}
				catch (Exception) {
				}
				// The shift is sized from the width of the text argument being drawn in this font.
				double textWidth = CommentScanner.MeasureTextWidth(text, font);
				// With a width of 100 and a text width of 40, centering moves x right by 30.
				if (alignment == 1) {
					x += (width - textWidth) / 2;
				}
				else if (alignment == 2) {
					// Right alignment puts the end of the text at the field's right edge, so the
					// same numbers move x right by 60. Q values above 2 still measure the text but
					// apply no shift.
					x = x + width - textWidth;
				}
			}
			// Coordinates are formatted through PdfUtil.DoubleToText, and the isEnforced setting
			// is passed to every run.
			GetHandler().Pages2[field.GetPageIndex()].WriteTextRun(text, PdfUtil.DoubleToText(x), PdfUtil.DoubleToText(y), font, isEnforced);
			// Each page index in Indices gets the identical run at the same coordinates, and the
			// loop makes no position change per page.
			for (int i = 0; i < field.Indices.Count; i++) {
				int pageIndex = field.Indices[i];
				GetHandler().Pages2[pageIndex].WriteTextRun(text, PdfUtil.DoubleToText(x), PdfUtil.DoubleToText(y), font, isEnforced);
			}
			// After drawing, if enforcement is on and the field's page reports no CMYK color
			// space, an output intent with the PDF/A-1 subtype "GTS_PDFA1" is added using the
			// shared context.
			if (isEnforced && !GetHandler().Pages2[field.GetPageIndex()].HasCmykColorSpace()) {
				await AddOutputIntentAsync("GTS_PDFA1", context);
			}
        }

	}
}
#pragma warning restore 1591
