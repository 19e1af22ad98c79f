/*
 * Edits the pages of a loaded PDF: it keeps a cursor (a page index, plus x and y held as the
 * cursor's width and height) and text settings, reads and writes named settings, reports page
 * content and box coordinates, and inserts blank pages. PositionCursorAsync and
 * ApplyPageOptionsAsync evaluate small +/- expressions through EvaluateExpression, which first
 * replaces placeholders with the cursor position and the current page size. When AutoTurnPages is
 * set, moving y below zero or above the page height moves the cursor to the neighbouring page, and
 * AdjustPageAsync creates that page when none exists. AdjustPageAsync builds the dictionary with
 * CreatePageAsync, links it into the parent's Kids, raises each Pages ancestor's Count through
 * UpdatePageCountAsync, and then mirrors the page into context.Annotations with InsertPageAsync,
 * so the page tree and that list change together and keep the same order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
namespace PdfSigning {
	#pragma warning disable  //Disable all warnings

	internal class PdfPageEditor: PdfDocument4 {

		/// <summary>
		/// Only reset to false and read or written through the KeepPositionOnInsert setting in this
		/// class.
		/// </summary>
		protected internal bool KeepPositionOnInsert;

		protected internal PdfStream3 Options;

		protected internal ConfigNode CurrentPage;

		public virtual FieldBounds GetCursor() {
			return Cursor;
		}


		/// <summary>
		/// Current position: the index selects a page in context.Annotations, and the width and
		/// height hold the x and y coordinates, which is why ExpandVariables substitutes them for
		/// {x} and {y}.
		/// </summary>
		protected internal FieldBounds Cursor = new FieldBounds();
		/// <summary>
		/// Text settings applied by ApplyPageOptionsAsync: style, spacing, font name, RGB ink and
		/// font size.
		/// </summary>
		protected internal DeviceColor Content = new DeviceColor();

		/// <summary>
		/// When true, PositionCursorAsync moves to the next or previous page once y leaves the
		/// range 0 to page height, creating a page if needed.
		/// </summary>
		protected internal bool AutoTurnPages = true;

		/// <summary>
		/// Default 5; the RightPadding setting also falls back to 5 when its value does not parse.
		/// </summary>
		protected internal double RightPadding = 5;

		public PdfPageEditor(object C, object P) : base(P) {

		}

		

		/// <summary>
		/// Restores the cursor, text settings and flags to their defaults; with a context it also
		/// sets Linearized, takes the context's default font, turns SubsetFonts (the LoadMedia
		/// setting) off and clears resources. RunAsync repeats the same steps, so a change to one
		/// belongs in both.
		/// </summary>
		protected internal override void ResetState() {
			base.ResetState();
			if(Cursor != null) {
				Cursor.Reset();
			}
			if(Content != null) {
				Content.ResetToDefaults();
			}
			AutoTurnPages = true;
			KeepPositionOnInsert = false;
			RightPadding = 5;
			if(context != null) {
				context.Linearized = true;
				Content.SetFontName(context.DefaultFont);
				((PdfDocument5) context).SubsetFonts = false;
				((PdfDocument5) context).ClearResources();
			}
		}



		
		/// <summary>
		/// Runs the base work first and then applies the same defaults as ResetState, so settings
		/// changed before the run do not carry past it.
		/// </summary>
		protected internal override async Task RunAsync() {
			await base.RunAsync();
			if(Cursor != null) {
				Cursor.Reset();
			}
			if(Content != null) {
				Content.ResetToDefaults();
			}
			AutoTurnPages = true;
			KeepPositionOnInsert = false;
			RightPadding = 5;
			if(context != null) {
				context.Linearized = true;
				Content.SetFontName(context.DefaultFont);
				((PdfDocument5) context).SubsetFonts = false;
				((PdfDocument5) context).ClearResources();
			}
		}

		/// <summary>
		/// Handles one named setting: a bare key returns the current value as text, while a key
		/// with a value stores it and returns an empty string. Names are tested in order, the first
		/// match returns, and unknown names go to the base class.
		/// </summary>
		protected internal override async Task<string> ProcessConfigAsync(ConfigLine frmMSG) {
			if(frmMSG.HasName("AutoTurnPages")) {
				if(frmMSG.IsBareKey()) {
					return AutoTurnPages.ToString()??"";
				} else {
					this.AutoTurnPages = frmMSG.GetBoolValue();
					return "";
				}
			}
			if(frmMSG.HasName("KeepPositionOnInsert")) {
				if(frmMSG.IsBareKey()) {
					return KeepPositionOnInsert.ToString()??"";
				} else {
					this.KeepPositionOnInsert = frmMSG.GetBoolValue();
					return "";
				}
			}
			if(frmMSG.HasName("RightPadding")) {
				if(frmMSG.IsBareKey()) {
					return PdfUtil.DoubleToText(RightPadding)??"";
				} else {
					RightPadding = PdfUtil.ParseDoubleOrDefault(frmMSG.GetValue(), 5);
					return "";
				}
			}
			if(frmMSG.HasName("CompressStreams")) {
				if(frmMSG.IsBareKey()) {
					// CompressStreams has no field here; it is read and written through
					// GetContextFlag and SetContextFlag.
					return this.GetContextFlag().ToString()??"";
				} else {
					this.SetContextFlag(frmMSG.GetBoolValue());
					return "";
				}
			}
			if(frmMSG.HasName("LoadMedia")) {
				if(frmMSG.IsBareKey()) {
					// LoadMedia maps onto the context's SubsetFonts flag; see GetLoadMedia.
					return this.GetLoadMedia().ToString()??"";
				} else {
					this.SetLoadMedia(frmMSG.GetBoolValue());
					return "";
				}
			}
			if(frmMSG.HasName("SystemFontNames")) {
				if(frmMSG.IsBareKey()) {
					// Read-only: the bare key returns the text from ExportDocumentAsync, and an
					// assigned value is ignored.
					return await ExportDocumentAsync();
				} else {
					return "";
				}
			}
			if(frmMSG.HasName("DefaultPageWidth")) {
				if(frmMSG.IsBareKey()) {
					// DefaultPageWidth is kept in ratio, which CreatePageAsync uses as the new
					// page's upper-right x.
					return PdfUtil.DoubleToText(ratio);
				} else {
					// Double.Parse with the invariant culture throws on non-numeric text and
					// expects '.' as the decimal point, unlike RightPadding, which falls back to a
					// default.
					ratio = Double.Parse(frmMSG.GetValue(), CultureInfo.InvariantCulture);
					return "";
				}
			}
			if(frmMSG.HasName("DefaultPageHeight")) {
				if(frmMSG.IsBareKey()) {
					// DefaultPageHeight is kept in elapsedSeconds, which CreatePageAsync uses as
					// the new page's upper-right y.
					return PdfUtil.DoubleToText(elapsedSeconds);
				} else {
					elapsedSeconds = Double.Parse(frmMSG.GetValue(), CultureInfo.InvariantCulture);
					return "";
				}
			}
			return await base.ProcessConfigAsync(frmMSG);
		}

		/// <summary>
		/// Fills Frm with the per-page value named by Pseudo. PageNumber is a zero-based index into
		/// context.Annotations, and anything outside 0..count-1 throws 815. Frm is cleared first,
		/// so a box that is missing, not four entries long or holds a non-numeric entry leaves it
		/// empty rather than stale.
		/// </summary>
		protected internal override async Task WritePageEntryAsync(int PageNumber, string Pseudo, TextBuilder Frm) {
			Frm.Clear();
			int PC = ((ICollection<Annotation>) context.Annotations).Count;
			if(PageNumber >= PC || PageNumber < 0) {
				throw new PdfException(815, "Invalid parameter: Page.");
			}
			Annotation TP = context.Annotations[PageNumber];
			if(CompareIgnoreCase("Contents", Pseudo) == 0) {
				// All four Contents forms read the page's content bytes afresh and differ only in
				// output: text, byte length, Base64 or hex.
				Frm.SetText(ContentStreamParser.BytesToString(await ContentStreamParser.ReadPageContentAsync(TP.Dictionary)));
			} else if(CompareIgnoreCase("ContentsLen", Pseudo) == 0) {
				Frm.SetInt((await ContentStreamParser.ReadPageContentAsync(TP.Dictionary)).Length);
			} else if(CompareIgnoreCase("ContentsBase64", Pseudo) == 0) {
				Frm.SetText(StringUtil.ToBase64(await ContentStreamParser.ReadPageContentAsync(TP.Dictionary)));
			} else if(CompareIgnoreCase("ContentsHex", Pseudo) == 0) {
				Frm.SetText(StringUtil.ToHex(await ContentStreamParser.ReadPageContentAsync(TP.Dictionary)));
			} else if(CompareIgnoreCase("BleedLowerLeftX", Pseudo) == 0 || CompareIgnoreCase("BleedLowerLeftY", Pseudo) == 0 || CompareIgnoreCase("BleedUpperRightX", Pseudo) == 0 || CompareIgnoreCase("BleedUpperRightY", Pseudo) == 0) {
				// Entries 0 to 3 are lower-left x, lower-left y, upper-right x and upper-right y;
				// for example, a BleedBox [3 3 609 789] gives 609 for BleedUpperRightX.
				PdfArray RectVals = await TP.Dictionary.GetQuadAsync("BleedBox", false);
				if(RectVals != null && RectVals.GetCount() == 4) {
					PdfObject Value = null;
					if(CompareIgnoreCase("BleedLowerLeftX", Pseudo) == 0) {
						Value = RectVals.Get(0);
					} else if(CompareIgnoreCase("BleedLowerLeftY", Pseudo) == 0) {
						Value = RectVals.Get(1);
					} else if(CompareIgnoreCase("BleedUpperRightX", Pseudo) == 0) {
						Value = RectVals.Get(2);
					} else if(CompareIgnoreCase("BleedUpperRightY", Pseudo) == 0) {
						Value = RectVals.Get(3);
					}
					// Only an entry that passes the type-11 check is read, as a NumericField.
					if(PdfObject.IsType(Value, 11)) {
						Frm.SetDouble(((NumericField) Value).AsDouble());
					} 
				} 
			} else if(CompareIgnoreCase("TrimLowerLeftX", Pseudo) == 0 || CompareIgnoreCase("TrimLowerLeftY", Pseudo) == 0 || CompareIgnoreCase("TrimUpperRightX", Pseudo) == 0 || CompareIgnoreCase("TrimUpperRightY", Pseudo) == 0) {
				// Same lookup as the bleed case, applied to TrimBox.
				PdfArray RectVals = await TP.Dictionary.GetQuadAsync("TrimBox", false);
				if(RectVals != null && RectVals.GetCount() == 4) {
					PdfObject Value = null;
					if(CompareIgnoreCase("TrimLowerLeftX", Pseudo) == 0) {
						Value = RectVals.Get(0);
					} else if(CompareIgnoreCase("TrimLowerLeftY", Pseudo) == 0) {
						Value = RectVals.Get(1);
					} else if(CompareIgnoreCase("TrimUpperRightX", Pseudo) == 0) {
						Value = RectVals.Get(2);
					} else if(CompareIgnoreCase("TrimUpperRightY", Pseudo) == 0) {
						Value = RectVals.Get(3);
					}
					if(PdfObject.IsType(Value, 11)) {
						Frm.SetDouble(((NumericField) Value).AsDouble());
					} 
				} 
			} else if(CompareIgnoreCase("ArtLowerLeftX", Pseudo) == 0 || CompareIgnoreCase("ArtLowerLeftY", Pseudo) == 0 || CompareIgnoreCase("ArtUpperRightX", Pseudo) == 0 || CompareIgnoreCase("ArtUpperRightY", Pseudo) == 0) {
				// Same lookup again, applied to ArtBox.
				PdfArray RectVals = await TP.Dictionary.GetQuadAsync("ArtBox", false);
				if(RectVals != null && RectVals.GetCount() == 4) {
					PdfObject Value = null;
					if(CompareIgnoreCase("ArtLowerLeftX", Pseudo) == 0) {
						Value = RectVals.Get(0);
					} else if(CompareIgnoreCase("ArtLowerLeftY", Pseudo) == 0) {
						Value = RectVals.Get(1);
					} else if(CompareIgnoreCase("ArtUpperRightX", Pseudo) == 0) {
						Value = RectVals.Get(2);
					} else if(CompareIgnoreCase("ArtUpperRightY", Pseudo) == 0) {
						Value = RectVals.Get(3);
					}
					if(PdfObject.IsType(Value, 11)) {
						Frm.SetDouble(((NumericField) Value).AsDouble());
					} 
				} 
			} else {
				// Names not handled here are passed to the base class.
				await base.WritePageEntryAsync(PageNumber, Pseudo, Frm);
			}
		}
		
		
		/// <summary>
		/// Applies text settings to Content in this order: the style first, because a parsed style
		/// can change the font name through ResolveStandardFontName and sets the spacing; then a
		/// non-blank font name and a non-blank colour; the size last. FontSize is evaluated against
		/// the current size, so an empty value keeps it, '12' sets 12 and '16-2' sets 14. FontName,
		/// Color and FontSize must be non-null, since Trim is called on each.
		/// </summary>
		public async Task ApplyPageOptionsAsync(string FontName, string FontSize, string Style, string Color) {
			Content.SetValue(Style);
			TextStyleParser tPunits = new TextStyleParser();
			if(tPunits.Parse(Style)) {
				FontName = ContentStreamParser.ResolveStandardFontName(FontName, tPunits);
				Content.SetSpacing(tPunits.FirstValue, tPunits.SecondValue);
			}
			if(FontName.Trim().Length > 0) {
				Content.SetFontName(FontName.Trim());
			}
			if(Color.Trim().Length > 0) {
				// Entries 0, 1 and 2 of the parsed colour are used as red, green and blue.
				double[] TextColor = PdfUtil.ParseColorRgb(Color.Trim(), null);
				Content.SetInkValues(TextColor[0], TextColor[1], TextColor[2]);
			}
			Content.SetFontSize(EvaluateExpression(Content.GetFontSize(), FontSize.Trim()));
		}

		/// <summary>
		/// -1 selects the last page; any other value must be a valid index, or 1203 is thrown. With
		/// no pages, -1 still passes and sets the index to -1.
		/// </summary>
		public async Task SelectPageAsync(int Index) {
			if(Index < -1 || Index >= context.GetAnnotationCount()) {
				throw new PdfException(1203, "Page index is out of bounds.");
			} else {
				if(Index == -1) {
					Cursor.SetIndex(context.GetAnnotationCount() - 1);
				} else {
					Cursor.SetIndex(Index);
				}
			}
		}

		/// <summary>
		/// Moves the cursor. Each coordinate may be null (left unchanged), an exact keyword for the
		/// page edge or middle, or an expression evaluated against the current value. For example,
		/// on a 612 x 792 page '{centerX}' gives x = 306.
		/// </summary>
		public async Task PositionCursorAsync(string TextElementX, string TextElementY) {
			double tX = Cursor.GetWidth();
			double tY = Cursor.GetHeight();
			int PI = Cursor.GetIndex();
			// The size is read before any page turn, so PH below stays the height of the page the
			// cursor started on.
			double PW = context.Annotations[PI].Width;
			double PH = context.Annotations[PI].Height;
			if(TextElementX != null) {
				string textValue = TextElementX.Trim();
				if("{width}".Equals(textValue)) {
					tX = PW;
				} else if("{centerX}".Equals(textValue)) {
					tX = PW / 2;
				} else {
					tX = EvaluateExpression(tX, textValue);
				}
			}
			if(TextElementY != null) {
				string textValue = TextElementY.Trim();
				if("{height}".Equals(textValue)) {
					tY = PH;
				} else if("{centerY}".Equals(textValue)) {
					tY = PH / 2;
				} else {
					tY = EvaluateExpression(tY, textValue);
				}
			}
			Cursor.SetWidth(tX);
			Cursor.SetHeight(tY);
			if(AutoTurnPages) {
				// Can we fit Y position in this page?
				if(tY < 0) {
					// Going below the bottom moves to the next page, appending one when this was
					// the last, and y is then measured down from that page's top: y = -50 with a
					// 792-high next page becomes 742.
					PI++;
					if(PI >= context.GetAnnotationCount()) {
						// AdjustPageAsync(-1) appends, so the new page's index equals PI.
						await AdjustPageAsync(-1);
						Cursor.SetIndex(PI);
					} else {
						Cursor.SetIndex(PI);
					}
					Cursor.SetHeight(context.Annotations[Cursor.GetIndex()].Height + tY);
				} else if(tY > context.Annotations[Cursor.GetIndex()].Height) {
					// Going above the top moves to the previous page and keeps the overshoot as y:
					// y = 800 on a 792-high page becomes 8. Only one page is turned per call.
					PI--;
					if(PI < 0) {
						// At the first page a new page is inserted before it, and the cursor index
						// stays 0, which now points at the new page.
						await AdjustPageAsync(0);
						PI = 0;
					} else {
						Cursor.SetIndex(PI);
					}
					Cursor.SetHeight(tY - PH);
				}
			}
		}


		/// <summary>
		/// Evaluates a sum of numbers joined by + and -, where a term that does not parse counts as
		/// 0 and empty input returns Current. When the first term has no text before its first
		/// minus, the sum starts from Current instead of 0, which makes the expression relative.
		/// For example, '50-10' gives 40 whatever Current is.
		/// </summary>
		private double EvaluateExpression(double Current, string Input) {
			if(Input.Length == 0) {
				return Current;
			}
			Input = ExpandVariables(Input);
			// Now reformat it
			Input = Input.Replace("+-", "-").Replace("-+", "-").Replace("--", "+");
			double RetVal = 0;
			// Splitting on + and then on - inside each piece evaluates left to right, which holds
			// because addition and subtraction are the only operators.
			String[] Operands = StringUtil.Split(Input, "+", true, true);
			for(int i = 0; i < Operands.Length; i++) {
				String[] Subtractions = StringUtil.Split(Operands[i].Trim(), "-", true, true);
				if(i == 0 && (Subtractions.Length == 0 || (Subtractions.Length > 0 && Subtractions[0].Trim().Length == 0))) {
					RetVal = Current;
				} else {
					RetVal += PdfUtil.ParseDoubleOrDefault(Subtractions[0].Trim(), 0);
				}
				for(int j = 1; j < Subtractions.Length; j++) {
					RetVal -= PdfUtil.ParseDoubleOrDefault(Subtractions[j].Trim(), 0);
				}
			}
			return RetVal;
		}

		/// <summary>
		/// Lowercases the whole input, so placeholders match in any letter case. It then puts the
		/// cursor position in place of {x}/%x% and {y}/%y%, and the current page's size in place of
		/// {width}/%width% and {height}/%height%, or 0 when the cursor index is not a valid page.
		/// </summary>
		private string ExpandVariables(string Input) {
			String textValue = Input.ToLower(CultureInfo.InvariantCulture).Replace("%x%", Cursor.GetWidthText());
			textValue = textValue.ToLower(CultureInfo.InvariantCulture).Replace("{x}", Cursor.GetWidthText());
			textValue = textValue.Replace("%y%", Cursor.GetHeightText());
			textValue = textValue.Replace("{y}", Cursor.GetHeightText());
			if(Cursor.GetIndex() > -1 && Cursor.GetIndex() < ((ICollection<Annotation>) context.Annotations).Count) {
				textValue = textValue.Replace("%width%", PdfUtil.DoubleToText(context.Annotations[Cursor.GetIndex()].Width));
				textValue = textValue.Replace("{width}", PdfUtil.DoubleToText(context.Annotations[Cursor.GetIndex()].Width));
				textValue = textValue.Replace("%height%", PdfUtil.DoubleToText(context.Annotations[Cursor.GetIndex()].Height));
				textValue = textValue.Replace("{height}", PdfUtil.DoubleToText(context.Annotations[Cursor.GetIndex()].Height));
			} else {
				textValue = textValue.Replace("%width%", PdfUtil.IntToText(0));
				textValue = textValue.Replace("{width}", PdfUtil.IntToText(0));
				textValue = textValue.Replace("%height%", PdfUtil.IntToText(0));
				textValue = textValue.Replace("{height}", PdfUtil.IntToText(0));
			}
			return textValue;
		}

		/// <summary>
		/// Inserts one blank page built from a template page. An index outside 0..count-1 uses the
		/// last page as the template and appends the new page to its parent's Kids and to the end
		/// of context.Annotations; a valid index inserts it before that page in both. At least one
		/// page must exist, and a template without a parent holding a Kids array throws 1209.
		/// </summary>
		public async Task AdjustPageAsync(int PageIndex) {
			if(PageIndex < 0 || PageIndex >= context.GetAnnotationCount()) {
				ConfigNode Page = context.Annotations[context.GetAnnotationCount() - 1].Dictionary;
				PdfArray Kids = await GetKidsArrayAsync(Page);
				if(Kids != null) {
					Tile StaticPage = await CreatePageAsync(Page);
					await Kids.AddAsync(StaticPage);
					await Kids.MarkChangedAsync(true);
					await UpdatePageCountAsync((ConfigNode) await StaticPage.GetTerminalAsync(), 1);
					await InsertPageAsync((ConfigNode) await StaticPage.GetTerminalAsync(), PageIndex);
				} else {
					throw new PdfException(1209, "Invalid PDF structure.");
				}
			} else {
				ConfigNode Page = context.Annotations[PageIndex].Dictionary;
				PdfArray Kids = await GetKidsArrayAsync(Page);
				if(Kids != null) {
					Tile StaticPage = await CreatePageAsync(Page);
					int PageNumber = 0;
					// Kids positions are local to the parent node, while PageIndex counts all
					// pages, so the template's slot is searched for; if it is not found, the new
					// page goes to slot 0.
					for(int i = 0; i < Kids.GetCount(); i++){
						if(await Kids.GetAsync(i, true) == Page){
							PageNumber = i;
							break;
						}
					}
					await Kids.InsertAsync(StaticPage, PageNumber);
					await Kids.MarkChangedAsync(true);
					// Raises Count by one in every Pages ancestor of the new page.
					await UpdatePageCountAsync((ConfigNode) await StaticPage.GetTerminalAsync(), 1);
					await InsertPageAsync((ConfigNode) await StaticPage.GetTerminalAsync(), PageIndex);
				} else {
					throw new PdfException(1209, "Invalid PDF structure.");
				}
			}
			// Set after each successful insertion.
			isExtended = true;
		}

		/// <summary>
		/// Returns the page's Parent when it resolves to a Tile, otherwise null.
		/// </summary>
		protected internal async Task<Tile> FindPageAsync(ConfigNode Page) {
			PdfObject Parent = await Page.ResolveValueAsync("Parent", false);
			if(Parent is Tile) {
				return (Tile) Parent;
			}
			return null;
		}

		/// <summary>
		/// Walks up the Parent chain and adds Delta to the Count of each ancestor whose Type is
		/// Pages, stopping at the first node that is not. For Delta 1, a page under a node with
		/// Count 10 below a root with Count 40 leaves 11 and 41. A non-numeric Count is skipped,
		/// but the walk goes on.
		/// </summary>
		protected internal async Task UpdatePageCountAsync(ConfigNode Page, int Delta) {
			ConfigNode Node = await Page.GetNodeAsync("Parent", false);
			while(Node != null) {
				if(!StringUtil.TextEquals(await Node.GetTextOrAsync("Type", "", false), "Pages")) {
					break;
				}
				PdfObject Count = await Node.ResolveValueAsync("Count", true);
				if(Count is NumericField) {
					NumericField CountValue = (NumericField) Count;
					await CountValue.SetIntAsync(CountValue.AsInt() + Delta);
				}
				Node = await Node.GetNodeAsync("Parent", false);
			}
		}

		/// <summary>
		/// Builds a page dictionary that shares the template's Parent and has an empty Resources
		/// dictionary; this method adds no Contents entry. It returns the Tile, and callers take
		/// the dictionary from it with GetTerminalAsync. Adding the page to Kids and updating Count
		/// is left to the caller.
		/// </summary>
		private async Task<Tile> CreatePageAsync(ConfigNode Dict) {
			ConfigNode NPD = ConfigNode.Create(context.Document);
			Tile TPDS = Tile.CreateTile(context.Document);

			await PdfUtil.ResolveObjectAsync(context, NPD, TPDS);
			await NPD.SetTextAsync("Type", "Page", true);

			ConfigNode OPDRef = NPD;
			PdfObject ParentDictionary = await Dict.ResolveValueAsync("Parent", false);

			await OPDRef.SetLinkAsync("Parent", ((Tile) ParentDictionary), true);
			OPDRef = null;

			ConfigNode newResources = ConfigNode.Create(context.Document);
			await newResources.SetEnabledAsync(true);

			await NPD.AddEntryAsync("Resources", newResources);

			// Without a MediaBox on the template the new page gets none here, and InsertPageAsync
			// is left to find one through FindPageAttributeAsync.
			PdfArray oldMediaBox = await Dict.GetQuadAsync("MediaBox", false);
			if(oldMediaBox != null) {
				PdfObject LowerLeftX = oldMediaBox.Get(0);
				PdfObject LowerLeftY = oldMediaBox.Get(1);
				PdfObject UpperRightX = oldMediaBox.Get(2);
				PdfObject UpperRightY = oldMediaBox.Get(3);

				// A default page width or height of 0 means keep the template's value. A non-zero
				// value replaces it in the new page's MediaBox only.
				double NewUpperRightX = ((NumericField) UpperRightX).AsDouble();
				double NewUpperRightY = ((NumericField) UpperRightY).AsDouble();
				// Only the upper-right corner is replaced, so a template [10 10 622 802] with
				// ratio 595 gives [10 10 595 802], a page 585 wide.
				if(this.ratio != 0) {
					NewUpperRightX = this.ratio;
				}
				if(this.elapsedSeconds != 0) {
					NewUpperRightY = this.elapsedSeconds;
				}
				await NPD.SetDoubleQuadAsync("MediaBox", ((NumericField) LowerLeftX).AsDouble(), ((NumericField) LowerLeftY).AsDouble(), NewUpperRightX, NewUpperRightY, true);
				LowerLeftX = null;
				LowerLeftY = null;
				UpperRightX = null;
				UpperRightY = null;
			}

			await NPD.SetEnabledAsync(true);
			return TPDS;
		}

		
		/// <summary>
		/// Mirrors a page dictionary into context.Annotations. UserUnit defaults to 1, and media
		/// and crop corners are copied only when the box has four entries that all pass the type-11
		/// check. Width and Height are absolute differences, so [0 0 612 792] and [612 792 0 0]
		/// both give 612 x 792, and Rotate is read only together with a valid MediaBox.
		/// </summary>
		protected internal async Task InsertPageAsync(ConfigNode Page, int Index) {
			Annotation NewPage = new Annotation();
			NewPage.Dictionary = Page;
			NewPage.UserUnit = await Page.GetDoubleAsync("UserUnit", 1, false);
			PdfObject MediaBox = await PdfUtil.FindPageAttributeAsync(Page, "MediaBox", false);
			if(PdfObject.IsType(MediaBox, 1) && ((PdfArray) MediaBox).GetCount() == 4) {
				PdfArray MediaVals = (PdfArray) MediaBox;
				PdfObject LowerLeftX = MediaVals.Get(0);
				PdfObject LowerLeftY = MediaVals.Get(1);
				PdfObject UpperRightX = MediaVals.Get(2);
				PdfObject UpperRightY = MediaVals.Get(3);
				if(PdfObject.IsType(LowerLeftX, 11) && PdfObject.IsType(LowerLeftY, 11) && PdfObject.IsType(UpperRightX, 11) && PdfObject.IsType(UpperRightY, 11)) {
					NewPage.MediaLowerLeftX = ((NumericField) LowerLeftX).AsDouble();
					NewPage.MediaLowerLeftY = ((NumericField) LowerLeftY).AsDouble();
					NewPage.MediaUpperRightX = ((NumericField) UpperRightX).AsDouble();
					NewPage.MediaUpperRightY = ((NumericField) UpperRightY).AsDouble();
					NewPage.Width = PdfUtil.AbsDouble(NewPage.MediaUpperRightX - NewPage.MediaLowerLeftX);
					NewPage.Height = PdfUtil.AbsDouble(NewPage.MediaUpperRightY - NewPage.MediaLowerLeftY);
					PdfObject Rotate = await PdfUtil.FindPageAttributeAsync(Page, "Rotate", false);
					if(PdfObject.IsType(Rotate, 11)) {
						NewPage.Rotation = ((NumericField) Rotate).AsInt();
					}
				}
			}
			PdfObject CropBox = await PdfUtil.FindPageAttributeAsync(Page, "CropBox", false);
			if(PdfObject.IsType(CropBox, 1) && ((PdfArray) CropBox).GetCount() == 4) {
				PdfArray CropVals = (PdfArray) CropBox;
				PdfObject LowerLeftX = CropVals.Get(0);
				PdfObject LowerLeftY = CropVals.Get(1);
				PdfObject UpperRightX = CropVals.Get(2);
				PdfObject UpperRightY = CropVals.Get(3);
				if(PdfObject.IsType(LowerLeftX, 11) && PdfObject.IsType(LowerLeftY, 11) && PdfObject.IsType(UpperRightX, 11) && PdfObject.IsType(UpperRightY, 11)) {
					NewPage.CropLowerLeftX = ((NumericField) LowerLeftX).AsDouble();
					NewPage.CropLowerLeftY = ((NumericField) LowerLeftY).AsDouble();
					NewPage.CropUpperRightX = ((NumericField) UpperRightX).AsDouble();
					NewPage.CropUpperRightY = ((NumericField) UpperRightY).AsDouble();
				}
			}
			// An out-of-range index appends, matching the append case of AdjustPageAsync.
			if(Index < 0 || Index >= context.GetAnnotationCount()) {
				((ICollection<Annotation>) context.Annotations).Add(NewPage);
			} else {
				context.Annotations.Insert(Index, NewPage);
			}
			// Hook for subclasses, called once the page is in the list.
			await NoOpAsync(NewPage, Index);
		}
		
		
		/// <summary>
		/// True when the decoded bytes contain ' rg', the PDF operator that sets an RGB fill
		/// colour, found by ordinal search.
		/// </summary>
		protected internal bool ContainsFillColor(byte[] Data) {
			return StringUtil.ToText(Data).IndexOf(" rg", StringComparison.Ordinal) > -1;
		}

		/// <summary>
		/// Returns the Kids array of Start's parent, which is the array holding Start and its
		/// siblings, or null when Parent is not a dictionary or has no Kids array.
		/// </summary>
		protected internal async Task<PdfArray> GetKidsArrayAsync(ConfigNode Start) {
			PdfObject FWObj = await Start.ResolveValueAsync("Parent", true);
			PdfArray RetVal = null;
			if(FWObj is ConfigNode) {
				PdfObject Kids = await ((ConfigNode) FWObj).ResolveValueAsync("Kids", true);
				if(Kids is PdfArray) {
					RetVal = (PdfArray) Kids;
				} 
			}
			return RetVal;
		}

		protected internal virtual async Task NoOpAsync(Annotation Page, int Index) {
			
		}

		/// <summary>
		/// LoadMedia is stored as the context's SubsetFonts flag, which ResetState and RunAsync
		/// turn off.
		/// </summary>
		public bool GetLoadMedia() {
			return ((PdfDocument5) this.context).SubsetFonts;
		}
		public void SetLoadMedia(bool Value) {
			((PdfDocument5) this.context).SubsetFonts = Value;
		}
	}
}

#pragma warning restore
