/*
 * Places text, images, raw content and form fields on the current page at the cursor position, and
 * commits the edits. Each form-field adder reads the cursor first, builds a CommentScanner item
 * sized by the type's default width and height for Content, and passes it to AddItemAsync. Unless
 * KeepPositionOnInsert is set, it then moves the cursor right past the new item. The draw methods
 * wrap their output in a q/Q pair around a transform matrix and set isExtended. When isEnforced is
 * set, some paths add a "GTS_PDFA1" output intent. CommitAsync flushes pending work, clears the
 * isDirty flag after marking form objects, and saves with the enforcement settings.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
namespace PdfSigning
{
	internal partial class AppearanceBuilder : PdfPageEditor
	{
		private async Task CommitAsync()
		{
			// Flush runs before the isDirty test, and the save at the end runs whether or not
			// anything was dirty.
			await FlushAsync();
			if (isDirty)
			{
				await GetHandler().FormNode.SetEnabledAsync(true);
				PdfObject parentObject = GetHandler().FormNode.parent;
				// Depending on the type code of the form node's parent, either the parent itself
				// or the object linked from the form node's "Fields" entry is marked in use.
				if (PdfObject.IsType(parentObject, 8))
				{
					((PdfStream4)parentObject).MarkInUse();
				}
				else
				{
					PdfObject fields = await GetHandler().FormNode.ResolveValueAsync("Fields", false);
					if (PdfObject.IsType(fields, 12))
					{
						(await ((Tile)fields).ResolveLinkAsync()).MarkInUse();
					}
				}
				// The flag is cleared only after marking, so a later commit skips this block
				// unless new edits set it again.
				isDirty = false;
			}
			await GetHandler().SaveAsync(isEnforced, enforcementLevel, sequenceNumber);
		}

		/// <summary>
		/// Copies each link entry of the document's fieldName node into a new node added to target
		/// under the same name. An "Off" key is kept as "Off", and every other key is written under
		/// onName. Entries that are not of type code 12 are skipped, and a missing node leaves
		/// target unchanged.
		/// </summary>
		private static async Task CopyStatesAsync(ConfigNode document, string fieldName, ConfigNode target, string onName)
		{
			ConfigNode fields = await document.GetNodeAsync(fieldName, false);
			if (fields == null)
			{
				return;
			}
			// The new node is created from target.source, so it belongs to the same source as the
			// node it is added to.
			ConfigNode form = ConfigNode.Create(target.source);
			for (int index = 0; index < fields.ChildCount(); index++)
			{
				LabeledValue entry = fields.GetEntry(index);
				if (!PdfObject.IsType(entry.GetItem(), 12))
				{
					continue;
				}
				if (StringUtil.AreEqual(entry.prefix, "Off"))
				{
					await form.SetLinkAsync("Off", (Tile)entry.GetItem(), true);
				}
				else
				{
					await form.SetLinkAsync(onName, (Tile)entry.GetItem(), true);
				}
			}
			await form.SetEnabledAsync(true);
			await target.AddEntryAsync(fieldName, form);
		}

		private async Task DrawImageAsync(int width, int height, string widthExpression, string heightExpression, string colorSpace, byte[] imageBytes)
		{
			PageRewriter page = handler.Pages[Cursor.GetPageIndex()];
			page.AddToken("q");
			// The expression scales the pixel size, and it falls back to 1.0 if it does not parse.
			// For example, width 100 with "0.5" gives 50, and with unparsable text gives 100.
			double scaleX = (double)width * PdfUtil.ParseDoubleOrDefault(widthExpression, 1.0);
			double scaleY = (double)height * PdfUtil.ParseDoubleOrDefault(heightExpression, 1.0);
			double x = Cursor.GetX();
			// Y is the cursor Y minus the scaled height, so the image's top edge lands on the
			// cursor line.
			double y = Cursor.GetY() - scaleY;
			double[] matrix = new double[6] { scaleX, 0.0, 0.0, scaleY, x, y };
			page.AddTransformValues(matrix);
			ImageXObject image = page.AddAnnotation("", null);
			image.Width = width;
			image.Height = height;
			// Lowercasing lets the ordinal substring tests match any casing. "jpeg2000" is tested
			// before the JPEG fallback, and a name containing both "gray" and "cmyk" gets Gray.
			colorSpace = colorSpace.ToLower(CultureInfo.InvariantCulture);
			if (colorSpace.IndexOf("jpeg2000", StringComparison.Ordinal) >= 0)
			{
				image.SetImageType(ImageType.pitJPEG2000);
			}
			else if (colorSpace.IndexOf("custom", StringComparison.Ordinal) >= 0)
			{
				image.SetImageType(ImageType.pitCustom);
			}
			else
			{
				image.SetImageType(ImageType.pitJPEG);
			}
			image.BitsPerComponent = 8;
			if (colorSpace.IndexOf("gray", StringComparison.Ordinal) >= 0)
			{
				image.SetColorSpaceName("Gray");
			}
			else if (colorSpace.IndexOf("cmyk", StringComparison.Ordinal) >= 0)
			{
				image.SetColorSpaceName("CMYK");
			}
			else
			{
				image.SetColorSpaceName("RGB");
			}
			image.Data.SetBytes(imageBytes);
			page.AddRawContent("").SetImage(image);
			page.AddToken("Q");
			isExtended = true;
		}

		/// <summary>
		/// Returns items.Count - 1, the index of the last item once AddItemAsync has run.
		/// </summary>
		private async Task<int> AddPushButtonAsync(string name, string caption)
		{
			int pageIndex = Cursor.GetPageIndex();
			string left = Cursor.GetLeft();
			string top = Cursor.GetTop();
			string appearance = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.PushButton, Content));
			string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.PushButton, Content));
			CommentScanner item = CreateItem(FormFieldType.PushButton, name, "", pageIndex);
			item.SetCaption(caption);
			item.SetLeft(left);
			item.SetTop(top);
			item.SetWidth(appearance);
			item.SetHeight(height);
			await AddItemAsync(item);
			if (!KeepPositionOnInsert)
			{
				// The cursor advances by the item width plus RightPadding. For example, X 72,
				// width "90" and padding 4 give 166. The width is parsed back from its text form,
				// with 0 if parsing fails.
				Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(appearance, 0.0) + RightPadding);
			}
			return items.Count - 1;
		}

		private async Task AddTextAsync(string text)
		{
			int pageIndex = Cursor.GetPageIndex();
			string left = Cursor.GetLeft();
			string top = Cursor.GetTop();
			// The page index is checked against the context's page count before anything is
			// written, and an out-of-range index throws error 1203.
			if (pageIndex < 0 || pageIndex >= context.GetPageCount())
			{
				throw new PdfException(1203, "Page index is out of bounds.");
			}
			GetHandler().Pages[pageIndex].WriteTextRun(text, left, top, Content, isEnforced);
			// The output intent is added only in enforced mode and only when the page has no CMYK
			// color space.
			if (isEnforced && !GetHandler().Pages[pageIndex].HasCmykColorSpace())
			{
				await AddOutputIntentAsync("GTS_PDFA1", context);
			}
			if (!KeepPositionOnInsert)
			{
				// Text advances the cursor by its measured width rather than by a default field
				// width.
				Cursor.SetX(Cursor.GetX() + CommentScanner.MeasureTextWidth(text, Content) + RightPadding);
			}
			isExtended = true;
		}

		private async Task<int> AddCheckBoxAsync(string name, bool isChecked)
		{
			int pageIndex = Cursor.GetPageIndex();
			string left = Cursor.GetLeft();
			string top = Cursor.GetTop();
			string appearanceValue = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.CheckBox, Content));
			string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.CheckBox, Content));
			CommentScanner item = CreateItem(FormFieldType.CheckBox, name, "", pageIndex);
			// The checked state is stored as the string "true" or "false" in both the alternate
			// name and the hint.
			if (isChecked)
			{
				item.SetAlternateName("true");
				item.SetHint("true");
			}
			else
			{
				item.SetAlternateName("false");
				item.SetHint("false");
			}
			item.SetLeft(left);
			item.SetTop(top);
			item.SetWidth(appearanceValue);
			item.SetHeight(height);
			await AddItemAsync(item);
			if (!KeepPositionOnInsert)
			{
				Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(appearanceValue, 0.0) + RightPadding);
			}
			return items.Count - 1;
		}

		private async Task<int> AddComboBoxAsync(string name, string selectedValue, string value)
		{
			int pageIndex = Cursor.GetPageIndex();
			string left = Cursor.GetLeft();
			string top = Cursor.GetTop();
			string appearance = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.ComboBox, Content));
			string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.ComboBox, Content));
			CommentScanner item = CreateItem(FormFieldType.ComboBox, name, "", pageIndex);
			// selectedValue becomes the option list, while value fills both the alternate name and
			// the hint.
			item.SetOptions(selectedValue);
			item.SetAlternateName(value);
			item.SetHint(value);
			item.SetLeft(left);
			item.SetTop(top);
			item.SetWidth(appearance);
			item.SetHeight(height);
			await AddItemAsync(item);
			if (!KeepPositionOnInsert)
			{
				Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(appearance, 0.0) + RightPadding);
			}
			return items.Count - 1;
		}

		private async Task DrawContentAsync(string widthExpression, string heightExpression, byte[] imageData)
		{
			PageRewriter page = handler.Pages[Cursor.GetPageIndex()];
			page.AddToken("q");
			// Unlike DrawImageAsync, the parsed factors are used directly as the scale without
			// multiplying by a size. The translation also uses the cursor Y unchanged.
			double[] matrix = new double[6]
			{
				PdfUtil.ParseDoubleOrDefault(widthExpression, 1.0),
				0.0,
				0.0,
				PdfUtil.ParseDoubleOrDefault(heightExpression, 1.0),
				Cursor.GetX(),
				Cursor.GetY()
			};
			page.AddTransformValues(matrix);
			// The bytes are converted to text and inserted as a content token inside the q/Q pair.
			page.AddToken(ContentStreamParser.BytesToString(imageData));
			page.AddToken("Q");
			// An output intent is needed only in enforced mode and only when the inserted bytes
			// contain a fill color.
			if (isEnforced && ContainsFillColor(imageData))
			{
				await AddOutputIntentAsync("GTS_PDFA1", context);
			}
			isExtended = true;
		}

		private async Task<int> AddListBoxAsync(string name, string selectedValue, string value)
		{
			int pageIndex = Cursor.GetPageIndex();
			string left = Cursor.GetLeft();
			string top = Cursor.GetTop();
			string appearance = PdfUtil.DoubleToText(CommentScanner.GetDefaultWidth(FormFieldType.ListBox, Content));
			string height = PdfUtil.DoubleToText(CommentScanner.GetDefaultHeight(FormFieldType.ListBox, Content));
			CommentScanner item = CreateItem(FormFieldType.ListBox, name, "", pageIndex);
			item.SetOptions(selectedValue);
			item.SetAlternateName(value);
			item.SetHint(value);
			item.SetLeft(left);
			item.SetTop(top);
			item.SetWidth(appearance);
			item.SetHeight(height);
			await AddItemAsync(item);
			// Unlike the combo box, a list box adds the output intent whenever enforcement is on.
			if (isEnforced)
			{
				await AddOutputIntentAsync("GTS_PDFA1", context);
			}
			if (!KeepPositionOnInsert)
			{
				Cursor.SetX(Cursor.GetX() + PdfUtil.ParseDoubleOrDefault(appearance, 0.0) + RightPadding);
			}
			return items.Count - 1;
		}
	}
}
