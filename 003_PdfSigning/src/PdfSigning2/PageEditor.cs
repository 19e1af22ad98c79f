/*
 * Edits an open PDF page by page. It keeps a cursor (x, y and a page layer) and a text style,
 * handles settings passed through ProcessOption, reports page content and box coordinates, and
 * inserts blank pages into the page tree. Cursor and font-size inputs are small expressions that
 * may use {x}, {y}, {width} and {height}; ExpandVariables substitutes current values, and
 * EvaluateExpression adds and subtracts the resulting terms. A new page is created from a sibling,
 * linked into the sibling's parent Kids, counted up the Pages chain with UpdatePageCounts, and
 * then recorded in document.Pages by AddPageEntry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2
{
  internal class PageEditor : PdfSigner
  {
		/// <summary>
		/// Exposed as the KeepPositionOnInsert option and cleared by ResetDefaults.
		/// </summary>
		protected internal bool KeepPosition = false;
		protected internal PdfValueObject Options;
		protected internal PdfDictionary RootPages;

		public virtual Coordinates GetCursor() {
			return Cursor;
		}

		protected internal Coordinates Cursor = new Coordinates();
		protected internal TextStyle Content = new TextStyle();
		/// <summary>
		/// When true, SetCursorPosition moves the cursor to the next or previous page when y leaves
		/// the current page, adding a blank page if needed.
		/// </summary>
		protected internal bool AutoTurnPages = true;
		/// <summary>
		/// Exposed as the RightPadding option; ResetDefaults restores 5, and 5 is also the fallback
		/// given to ParseDoubleOrDefault when the option is set.
		/// </summary>
		protected internal double RightPadding = 5;

		public PageEditor(object owner, object settings) : base(settings)
		{
		}

		/// <summary>
		/// Restores the editor fields after the base defaults. The document-dependent steps run
		/// only when document is not null, and their casts require it to be a PageContentProcessor.
		/// </summary>
		protected internal override void ResetDefaults()
		{
			base.ResetDefaults();
			if (Cursor != null)
			{
				Cursor.Reset();
			}
			if (Content != null)
			{
				Content.Reset();
			}
			AutoTurnPages = true;
			KeepPosition = false;
			RightPadding = 5;
			if (document != null)
			{
				document.IsIncremental = true;
				Content.SetFontName(document.DefaultFont);
				((PageContentProcessor)document).forceSpacing = false;
				((PageContentProcessor)document).ClearXObjects();
			}
		}

		/// <summary>
		/// Each recognised option either answers a query with its current value as text, or sets
		/// the value and returns an empty string. Unknown names go to the base class; for example,
		/// querying RightPadding right after a reset returns FormatNumber(5).
		/// </summary>
		protected internal override string ProcessOption(SettingsReader option)
		{
			if (option.IsOption("AutoTurnPages"))
			{
				if (option.IsQuery())
				{
					return AutoTurnPages + "";
				}
				AutoTurnPages = option.GetBool();
			}
			else if (option.IsOption("KeepPositionOnInsert"))
			{
				if (option.IsQuery())
				{
					return KeepPosition + "";
				}
				KeepPosition = option.GetBool();
			}
			else if (option.IsOption("RightPadding"))
			{
				if (option.IsQuery())
				{
					return PdfHelper.FormatNumber(RightPadding);
				}
				RightPadding = PdfHelper.ParseDoubleOrDefault(option.GetString(), 5);
			}
			else if (option.IsOption("CompressStreams"))
			{
				if (option.IsQuery())
				{
					// CompressStreams is read and written through the certification flag
					// accessors.
					return GetCertificationFlag() + "";
				}
				SetCertificationFlag(option.GetBool());
			}
			else if (option.IsOption("LoadMedia"))
			{
				if (option.IsQuery())
				{
					return ShouldLoadMedia() + "";
				}
				SetLoadMedia(option.GetBool());
			}
			else if (option.IsOption("SystemFontNames"))
			{
				// SystemFontNames only answers queries; setting it changes nothing and still
				// returns an empty string.
				if (option.IsQuery())
				{
					return GetFontList();
				}
			}
			else if (option.IsOption("DefaultPageWidth"))
			{
				if (option.IsQuery())
				{
					return PdfHelper.FormatNumber(mediaBoxOffsetX);
				}
				// double.Parse throws on bad input and uses the invariant culture. A value of 0
				// leaves new pages with the sibling's MediaBox size.
				mediaBoxOffsetX = double.Parse(option.GetString(), CultureInfo.InvariantCulture);
			}
			else if (option.IsOption("DefaultPageHeight"))
			{
				if (option.IsQuery())
				{
					return PdfHelper.FormatNumber(mediaBoxOffsetY);
				}
				mediaBoxOffsetY = double.Parse(option.GetString(), CultureInfo.InvariantCulture);
			}
			else
			{
				return base.ProcessOption(option);
			}
			return "";
		}

		protected internal override void GetPageProperty(int pageIndex, string name, TextBuilder result)
		{
			// The result is cleared first, so a box that is missing, does not have four entries,
			// or whose entry fails the IsType check leaves an empty result.
			result.Clear();
			// The index is checked against the count of the Pages collection, not against
			// GetAttachmentCount.
			int pageCount = ((ICollection<AnnotationRef>)document.Pages).Count;
			if (pageIndex >= pageCount || pageIndex < 0)
			{
				throw new EngineException(815, "Invalid parameter: Page.");
			}
			AnnotationRef page = document.Pages[pageIndex];
			if (CompareText("Contents", name) == 0)
			{
				result.SetString(ContentStreamUtil.BytesToString(ContentStreamUtil.GetPageContent(page.Dictionary)));
			}
			else if (CompareText("ContentsLen", name) == 0)
			{
				byte[] content = ContentStreamUtil.GetPageContent(page.Dictionary);
				result.SetInt(content.Length);
			}
			else if (CompareText("ContentsBase64", name) == 0)
			{
				byte[] content = ContentStreamUtil.GetPageContent(page.Dictionary);
				result.SetString(StringHelper.ToBase64(content));
			}
			else if (CompareText("ContentsHex", name) == 0)
			{
				byte[] content = ContentStreamUtil.GetPageContent(page.Dictionary);
				result.SetString(StringHelper.ToHex(content));
			}
			else if (CompareText("BleedLowerLeftX", name) == 0 || CompareText("BleedLowerLeftY", name) == 0 || CompareText("BleedUpperRightX", name) == 0 || CompareText("BleedUpperRightY", name) == 0)
			{
				// Box indexes 0 to 3 hold lower-left X, lower-left Y, upper-right X and
				// upper-right Y; for example, BleedBox [9 9 603 783] gives 603 for
				// BleedUpperRightX.
				PdfArray box = page.Dictionary.GetArray("BleedBox", false);
				if (box != null && box.GetCount() == 4)
				{
					PdfObject value = null;
					if (CompareText("BleedLowerLeftX", name) == 0)
					{
						value = box.Get(0);
					}
					else if (CompareText("BleedLowerLeftY", name) == 0)
					{
						value = box.Get(1);
					}
					else if (CompareText("BleedUpperRightX", name) == 0)
					{
						value = box.Get(2);
					}
					else if (CompareText("BleedUpperRightY", name) == 0)
					{
						value = box.Get(3);
					}
					if (PdfObject.IsType(value, 11))
					{
						result.SetDouble(((PdfReal)value).GetDouble());
					}
				}
			}
			else if (CompareText("TrimLowerLeftX", name) == 0 || CompareText("TrimLowerLeftY", name) == 0 || CompareText("TrimUpperRightX", name) == 0 || CompareText("TrimUpperRightY", name) == 0)
			{
				PdfArray box = page.Dictionary.GetArray("TrimBox", false);
				if (box != null && box.GetCount() == 4)
				{
					PdfObject value = null;
					if (CompareText("TrimLowerLeftX", name) == 0)
					{
						value = box.Get(0);
					}
					else if (CompareText("TrimLowerLeftY", name) == 0)
					{
						value = box.Get(1);
					}
					else if (CompareText("TrimUpperRightX", name) == 0)
					{
						value = box.Get(2);
					}
					else if (CompareText("TrimUpperRightY", name) == 0)
					{
						value = box.Get(3);
					}
					if (PdfObject.IsType(value, 11))
					{
						result.SetDouble(((PdfReal)value).GetDouble());
					}
				}
			}
			else if (CompareText("ArtLowerLeftX", name) == 0 || CompareText("ArtLowerLeftY", name) == 0 || CompareText("ArtUpperRightX", name) == 0 || CompareText("ArtUpperRightY", name) == 0)
			{
				PdfArray box = page.Dictionary.GetArray("ArtBox", false);
				if (box != null && box.GetCount() == 4)
				{
					PdfObject value = null;
					if (CompareText("ArtLowerLeftX", name) == 0)
					{
						value = box.Get(0);
					}
					else if (CompareText("ArtLowerLeftY", name) == 0)
					{
						value = box.Get(1);
					}
					else if (CompareText("ArtUpperRightX", name) == 0)
					{
						value = box.Get(2);
					}
					else if (CompareText("ArtUpperRightY", name) == 0)
					{
						value = box.Get(3);
					}
					if (PdfObject.IsType(value, 11))
					{
						result.SetDouble(((PdfReal)value).GetDouble());
					}
				}
			}
			else
			{
				base.GetPageProperty(pageIndex, name, result);
			}
		}

		/// <summary>
		/// Applies style, font, colour and size to Content. An empty fontName or color keeps the
		/// current value, but fontName, fontSize and color must not be null, because each one is
		/// trimmed.
		/// </summary>
		public 
		void 
		SetContentText(
		string fontName, 
		string fontSize, 
		string style, 
		string color)
		{
			Content.SetLabel(style);
			FontStyle fontStyle = new FontStyle();
			if (fontStyle.ParseStyle(style))
			{
				// Only a style that ParseStyle accepts maps the font name and sets padding from
				// the parsed values.
				fontName = ContentStreamUtil.MapStandardFontName(fontName, fontStyle);
				Content.SetPadding(fontStyle.PrimaryValue, fontStyle.SecondaryValue);
			}
			if (fontName.Trim().Length > 0)
			{
				Content.SetFontName(fontName.Trim());
			}
			if (color.Trim().Length > 0)
			{
				double[] rgb = PdfHelper.ParseColorToRgb(color.Trim(), null);
				Content.SetRgbColor(rgb[0], rgb[1], rgb[2]);
			}
			// The size is evaluated against the current size, so an empty string keeps it and a
			// value such as 12 replaces it.
			Content.SetFontSize(EvaluateExpression(Content.GetFontSize(), fontSize.Trim()));
		}

		/// <summary>
		/// Selects the cursor page. A value of -1 means the last index, GetAttachmentCount() - 1,
		/// and any other value outside 0 to GetAttachmentCount() - 1 throws.
		/// </summary>
		public 
		void 
		GoToPage(
		int pageIndex)
		{
			if (pageIndex < -1 || pageIndex >= document.GetAttachmentCount())
			{
				throw new EngineException(1203, "Page index is out of bounds.");
			}

			if (pageIndex == -1)
			{
				Cursor.SetLayer(document.GetAttachmentCount() - 1);
				return;
			}

			Cursor.SetLayer(pageIndex);
		}

		/// <summary>
		/// Moves the cursor. A null coordinate keeps its value, the exact tokens {width},
		/// {centerX}, {height} and {centerY} use the page size, and anything else goes through
		/// EvaluateExpression relative to the current value. Width and height come from the page
		/// the cursor is on before the move.
		/// </summary>
		public 
		void 
		SetCursorPosition(
		string x, 
		string y)
		{
			double posX = Cursor.GetX();
			double posY = Cursor.GetY();
			int layer = Cursor.GetLayer();
			double pageWidth = document.Pages[layer].Width;
			double pageHeight = document.Pages[layer].Height;
			if (x != null)
			{
				string textX = x.Trim();
				if ("{width}".Equals(textX))
				{
					posX = pageWidth;
				}
				else if ("{centerX}".Equals(textX))
				{
					posX = pageWidth / 2;
				}
				else
				{
					posX = EvaluateExpression(posX, textX);
				}
			}
			if (y != null)
			{
				string textY = y.Trim();
				if ("{height}".Equals(textY))
				{
					posY = pageHeight;
				}
				else if ("{centerY}".Equals(textY))
				{
					posY = pageHeight / 2;
				}
				else
				{
					posY = EvaluateExpression(posY, textY);
				}
			}
			Cursor.SetX(posX);
			Cursor.SetY(posY);
			if (AutoTurnPages)
			{
				// When y falls below the page, the cursor moves to the next page. For example, y
				// -50 with a next page of height 792 lands at y 742, and a blank page is appended
				// first if the cursor was on the last page.
				if (posY < 0)
				{
					layer++;
					if (layer >= document.GetAttachmentCount())
					{
						InsertBlankPage(-1);
					}
					Cursor.SetLayer(layer);
					Cursor.SetY(document.Pages[layer].Height + posY);
				}
				else if (posY > document.Pages[Cursor.GetLayer()].Height)
				{
					layer--;
					if (layer < 0)
					{
						InsertBlankPage(0);
						layer = 0;
					}
					else
					{
						Cursor.SetLayer(layer);
					}
					Cursor.SetY(posY - pageHeight);
				}
			}
		}

		/// <summary>
		/// Adds an empty page built from a neighbour. An index outside 0 to GetAttachmentCount() -
		/// 1 appends after the last page. Otherwise the new page is put at the neighbour's position
		/// in its parent Kids array and at pageIndex in document.Pages. Both paths throw
		/// EngineException 1209 when the neighbour has no parent Kids array.
		/// </summary>
		public 
		void 
		InsertBlankPage(
		int 
		pageIndex)
		{
			if (pageIndex < 0 || pageIndex >= document.GetAttachmentCount())
			{
				PdfDictionary lastPage = document.Pages[document.GetAttachmentCount() - 1].Dictionary;
				PdfArray kids = GetKidsArray(lastPage);
				if (kids != null)
				{
					PdfReference newPage = CreatePage(lastPage);
					kids.Add(newPage);
					kids.SetFormatted(true);
					// Counts are raised before the entry is recorded; the walk starts at the new
					// page's Parent, which CreatePage copied from the sibling.
					UpdatePageCounts((PdfDictionary)newPage.GetResolvedValue(), 1);
					AddPageEntry((PdfDictionary)newPage.GetResolvedValue(), pageIndex);
				}
				else
				{
					throw new EngineException(1209, "Invalid PDF structure.");
				}
			}
			else
			{
				PdfDictionary page = document.Pages[pageIndex].Dictionary;
				PdfArray kids = GetKidsArray(page);
				if (kids != null)
				{
					PdfReference newPage = CreatePage(page);
					int kidsIndex = 0;
					// If the page is not found in Kids, kidsIndex stays 0 and the new page is
					// inserted first in that array.
					for (int i = 0; i < kids.GetCount(); i++)
					{
						if (kids.GetResolved(i, true) == page)
						{
							kidsIndex = i;
							break;
						}
					}
					kids.Insert(newPage, kidsIndex);
					kids.SetFormatted(true);
					UpdatePageCounts((PdfDictionary)newPage.GetResolvedValue(), 1);
					AddPageEntry((PdfDictionary)newPage.GetResolvedValue(), pageIndex);
				}
				else
				{
					throw new EngineException(1209, "Invalid PDF structure.");
				}
			}
			isSigned = true;
		}


		/// <summary>
		/// Returns Parent only when it is stored as a reference; GetKidsArray resolves Parent to a
		/// dictionary instead.
		/// </summary>
		protected internal 
		PdfReference 
		GetParentNode(
		PdfDictionary 
		page)
		{
			PdfObject value = page.ResolveValue("Parent", false);
			if (value is PdfReference)
			{
				return (PdfReference)value;
			}
			return null;
		}

		protected internal 
		PdfArray 
		GetKidsArray(
		PdfDictionary 
		page)
		{
			PdfObject value = page.ResolveValue("Parent", true);
			if (value is PdfDictionary)
			{
				value = ((PdfDictionary)value).ResolveValue("Kids", true);
				if (value is PdfArray)
				{
					return (PdfArray)value;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds the page record kept in document.Pages. Sizes come from the inherited MediaBox
		/// and crop values from the inherited CropBox, each used only when it has four entries that
		/// all pass the IsType check with 11. For example, MediaBox [0 0 612 792] gives Width 612
		/// and Height 792, and Rotate is read only when the MediaBox was used.
		/// </summary>
		protected internal 
		void 
		AddPageEntry(
		PdfDictionary 
		page, 
		int 
		pageIndex)
		{
			AnnotationRef entry = new AnnotationRef();
			entry.Dictionary = page;
			entry.UserUnit = page.GetReal("UserUnit", 1, false);
			PdfObject value = PdfHelper.FindInheritedAttribute(page, "MediaBox", false);
			if (PdfObject.IsType(value, 1) && ((PdfArray)value).GetCount() == 4)
			{
				PdfArray mediaBox = (PdfArray)value;
				PdfObject left = mediaBox.Get(0);
				PdfObject bottom = mediaBox.Get(1);
				PdfObject right = mediaBox.Get(2);
				PdfObject top = mediaBox.Get(3);
				if (PdfObject.IsType(left, 11) && PdfObject.IsType(bottom, 11) && PdfObject.IsType(right, 11) && PdfObject.IsType(top, 11))
				{
					entry.MediaLeft = ((PdfReal)left).GetDouble();
					entry.MediaBottom = ((PdfReal)bottom).GetDouble();
					entry.MediaRight = ((PdfReal)right).GetDouble();
					entry.MediaTop = ((PdfReal)top).GetDouble();
					// Absolute differences keep the sizes positive when the corners are swapped;
					// for example, [612 792 0 0] still gives 612 by 792.
					entry.Width = PdfHelper.AbsDouble(entry.MediaRight - entry.MediaLeft);
					entry.Height = PdfHelper.AbsDouble(entry.MediaTop - entry.MediaBottom);
					value = PdfHelper.FindInheritedAttribute(page, "Rotate", false);
					if (PdfObject.IsType(value, 11))
					{
						entry.Rotation = ((PdfReal)value).GetInt();
					}
				}
			}
			value = PdfHelper.FindInheritedAttribute(page, "CropBox", false);
			if (PdfObject.IsType(value, 1) && ((PdfArray)value).GetCount() == 4)
			{
				PdfArray cropBox = (PdfArray)value;
				PdfObject left = cropBox.Get(0);
				PdfObject bottom = cropBox.Get(1);
				PdfObject right = cropBox.Get(2);
				PdfObject top = cropBox.Get(3);
				if (PdfObject.IsType(left, 11) && PdfObject.IsType(bottom, 11) && PdfObject.IsType(right, 11) && PdfObject.IsType(top, 11))
				{
					entry.CropLeft = ((PdfReal)left).GetDouble();
					entry.CropBottom = ((PdfReal)bottom).GetDouble();
					entry.CropRight = ((PdfReal)right).GetDouble();
					entry.CropTop = ((PdfReal)top).GetDouble();
				}
			}
			// Out-of-range indexes append, matching the append branch in InsertBlankPage.
			if (pageIndex < 0 || pageIndex >= document.GetAttachmentCount())
			{
				((ICollection<AnnotationRef>)document.Pages).Add(entry);
			}
			else
			{
				document.Pages.Insert(pageIndex, entry);
			}
			OnPageAdded(entry, pageIndex);
		}

		/// <summary>
		/// Called at the end of every AddPageEntry with the new record and the requested index,
		/// which is -1 when InsertBlankPage appends; the body is empty here.
		/// </summary>
		protected internal virtual 
		void 
		OnPageAdded(
		AnnotationRef 
		page, 
		int 
		pageIndex)
		{
		}

		/// <summary>
		/// Walks up the Parent chain while each node's Type is Pages and adds delta to its Count.
		/// For example, a new page under a node with Count 3 whose parent has Count 10 leaves 4 and
		/// 11. The walk stops at a node of another type or with no Parent, and skips a Count that
		/// is not a PdfReal.
		/// </summary>
		protected internal 
		void 
		UpdatePageCounts(
		PdfDictionary 
		page, 
		int 
		delta)
		{
			for (PdfDictionary parent = page.GetDictionary("Parent", false); parent != null; parent = parent.GetDictionary("Parent", false))
			{
				if (!StringHelper.AreEqual(parent.GetStringValue("Type", "", false), "Pages"))
				{
					break;
				}
				PdfObject value = parent.ResolveValue("Count", true);
				if (value is PdfReal)
				{
					PdfReal count = (PdfReal)value;
					count.SetInt(count.GetInt() + delta);
				}
			}
		}

		/// <summary>
		/// Creates an indirect Page dictionary that carries the sibling's Parent reference and an
		/// empty Resources dictionary. MediaBox is copied only from the sibling's own entry, so a
		/// sibling that inherits its MediaBox gives a new page without one.
		/// </summary>
		private 
		PdfReference 
		CreatePage(
		PdfDictionary 
		sibling)
		{
			PdfDictionary newPage = PdfDictionary.Create(document.Document);
			PdfReference reference = PdfReference.Create(document.Document);
			PdfHelper.WriteElementReference(document, newPage, reference);
			newPage.SetName("Type", "Page", true);
			newPage.SetReference("Parent", (PdfReference)sibling.ResolveValue("Parent", false), true);
			PdfDictionary resources = PdfDictionary.Create(document.Document);
			resources.SetAutoRebuild(true);
			newPage.AddEntry("Resources", resources);
			PdfArray mediaBox = sibling.GetArray("MediaBox", false);
			if (mediaBox != null)
			{
				PdfObject left = mediaBox.Get(0);
				PdfObject bottom = mediaBox.Get(1);
				PdfObject right = mediaBox.Get(2);
				PdfObject top = mediaBox.Get(3);
				// A non-zero default size replaces the sibling's value in the new page's MediaBox only.
				double newRight = ((PdfReal)right).GetDouble();
				double newTop = ((PdfReal)top).GetDouble();
				// For example, sibling MediaBox [0 0 612 792] with DefaultPageWidth 595 and
				// DefaultPageHeight 0 gives [0 0 595 792].
				if (mediaBoxOffsetX != 0)
				{
					newRight = mediaBoxOffsetX;
				}
				if (mediaBoxOffsetY != 0)
				{
					newTop = mediaBoxOffsetY;
				}
				newPage.SetRectangle("MediaBox", ((PdfReal)left).GetDouble(), ((PdfReal)bottom).GetDouble(), newRight, newTop, true);
			}
			newPage.SetAutoRebuild(true);
			return reference;
		}

		/// <summary>
		/// Returns baseValue for an empty expression. Otherwise variables are expanded, sign pairs
		/// are collapsed, and the text is split on plus signs. In each term the first part is added
		/// and every later part after a minus sign is subtracted, with non-numeric parts counting
		/// as 0. For example, with x at 100, {x}+10-5 becomes 100+10-5 and gives 105.
		/// </summary>
		private 
		double 
		EvaluateExpression(
		double 
		baseValue, 
		string 
		expression)
		{
			if (expression.Length == 0)
			{
				return baseValue;
			}
			expression = ExpandVariables(expression);
			expression = expression.Replace("+-", "-").Replace("-+", "-").Replace("--", "+");
			double result = 0;
			string[] terms = StringHelper.Split(expression, "+", true, true);
			for (int i = 0; i < terms.Length; i++)
			{
				string[] parts = StringHelper.Split(terms[i].Trim(), "-", true, true);
				if (i == 0 && (parts.Length == 0 || (parts.Length > 0 && parts[0].Trim().Length == 0)))
				{
					// Leading "-" term
					result = baseValue;
				}
				else
				{
					result = result + PdfHelper.ParseDoubleOrDefault(parts[0].Trim(), 0);
				}
				for (int j = 1; j < parts.Length; j++)
				{
					result = result - PdfHelper.ParseDoubleOrDefault(parts[j].Trim(), 0);
				}
			}
			return result;
		}

		/// <summary>
		/// Lower-cases the text, then substitutes the cursor coordinates and the current page size
		/// for both the %name% and {name} spellings. When the cursor layer is not a valid page
		/// index, width and height become 0.
		/// </summary>
		private string ExpandVariables(string expression)
		{
			string result = expression.ToLower(CultureInfo.InvariantCulture).Replace("%x%", Cursor.GetXText());
			result = result.ToLower(CultureInfo.InvariantCulture).Replace("{x}", Cursor.GetXText());
			result = result.Replace("%y%", Cursor.GetYText());
			result = result.Replace("{y}", Cursor.GetYText());
			if (Cursor.GetLayer() > -1 && Cursor.GetLayer() < ((ICollection<AnnotationRef>)document.Pages).Count)
			{
				result = result.Replace("%width%", PdfHelper.FormatNumber(document.Pages[Cursor.GetLayer()].Width));
				result = result.Replace("{width}", PdfHelper.FormatNumber(document.Pages[Cursor.GetLayer()].Width));
				result = result.Replace("%height%", PdfHelper.FormatNumber(document.Pages[Cursor.GetLayer()].Height));
				result = result.Replace("{height}", PdfHelper.FormatNumber(document.Pages[Cursor.GetLayer()].Height));
			}
			else
			{
				result = result.Replace("%width%", PdfHelper.IntToString(0));
				result = result.Replace("{width}", PdfHelper.IntToString(0));
				result = result.Replace("%height%", PdfHelper.IntToString(0));
				result = result.Replace("{height}", PdfHelper.IntToString(0));
			}
			return result;
		}

		protected internal 
		bool 
		HasColorOperator(
		byte[] 
		content)
		{
			// Looks for a space followed by rg anywhere in the content string, using an ordinal
			// match.
			return StringHelper.GetString(content).IndexOf(" rg", StringComparison.Ordinal) > -1;
		}

		/// <summary>
		/// This accessor and SetLoadMedia read and write forceSpacing on the document through the
		/// LoadMedia option, so both require the document to be a PageContentProcessor.
		/// </summary>
		public bool ShouldLoadMedia()
		{
			return ((PageContentProcessor)document).forceSpacing;
		}


		public void SetLoadMedia(bool value)
		{
			((PageContentProcessor)document).forceSpacing = value;
		}
	}

}
