/*
 * Keeps a list of CommentScanner items for a page editor. Each item is stamped with the builder's
 * current export format, separator, compliance flag, order and index when it is added.
 * SetFormatName turns a text setting into Format and separator and copies any change onto existing
 * items, and GetFormatName maps them back to text. Pending work is reported when isExtended or
 * isDirty is set or any item has changes. Event callbacks go to the container only when it
 * implements ISignatureEvents.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class AppearanceBuilder : PdfPageEditor
	{
		private ISignatureEvents eventSink = null;
		private bool isDirty = false;

		private Tile pendingRecord = null;

		private Tile selectedRecord = null;

		private Tile defaultRecord = null;

		private Tile lastRecord = null;

		private FontDictionary sessionState2 = null;

		public ChoiceExportMode Format;
		private readonly System.Collections.Generic.List<CommentScanner> items = new System.Collections.Generic.List<CommentScanner>();
		private FormUpdater handler=null;
		private SerializeMode contentMode;
		public string separator="|";

		/// <summary>
		/// The FormUpdater is created and attached before ResetState runs, and its registry owner
		/// is set last, after the reset.
		/// </summary>
		public AppearanceBuilder(object container, object sink) : base(container, sink) {
			handler = new FormUpdater(this);
			Attach(handler);
			if (container is ISignatureEvents) eventSink = (ISignatureEvents)container;
			contentMode = SerializeMode.Default;
			ResetState();
			handler.GetRegistry().SetOwner(this);
		}

		public System.Collections.Generic.List<CommentScanner> GetItems() { return items; }

		public override FieldBounds GetCursor() { return Cursor; }

		public DeviceColor GetSecurityOptions() { return Content; }

		/// <summary>
		/// Clears items and isDirty, then sets isEnforced to true, so items created after a reset
		/// enforce compliance.
		/// </summary>
		protected internal override void ResetState() {
			base.ResetState();
			if (items != null) {
				items.Clear();
				isDirty = false;
			}
			isEnforced = true;
		}

		private CommentScanner CreateItem(FormFieldType type, string name, string value, int index) {
			return new CommentScanner(PdfUtil.EnumToInt(type), name, value, index) {
				ExportMode = Format,
				PairSeparator = separator,
				EnforceCompliance = isEnforced,
				Order = sequenceNumber,
				Index = enforcementLevel
			};
		}

		/// <summary>
		/// Adds an item only when the tile's terminal is a pages node. An item with an empty title
		/// gets "Untitled" plus the counter as its fallback title, and only then does the counter
		/// advance. For example, counter 3 names the item from 3 and returns 4, so the caller can
		/// number the next untitled item.
		/// </summary>
		private async Task<int> InsertItemAsync(Tile tile, CommentScanner parent, int counter) {
			if (await CommentScanner.IsPagesNodeAsync(await tile.GetTerminalAsync())) {
				CommentScanner newItem = new CommentScanner(tile, parent);
				await newItem.RefreshAsync();
				newItem.ExportMode = Format;
				newItem.PairSeparator = separator;
				newItem.EnforceCompliance = isEnforced;
				newItem.Order = sequenceNumber;
				newItem.Index = enforcementLevel;
				if (newItem.GetTitle().Length == 0) {
					newItem.FallbackTitle = "Untitled" + PdfUtil.IntToText(counter);
					counter++;
				}
				items.Add(newItem);
				await UpdateItemAsync(newItem);
			}
			return counter;
		}

		/// <summary>
		/// The separator is written only when it differs from "|", so NamesAndValues with ";" gives
		/// "NamesAndValues,;".
		/// </summary>
		public string GetFormatName() {
			if (Format == ChoiceExportMode.NamesOnly) return "NamesOnly";
			if (Format == ChoiceExportMode.ValuesOnly) return "ValuesOnly";
			if (Format == ChoiceExportMode.NamesAndValues) {
				if (separator.Equals("|")) return "NamesAndValues";
				return "NamesAndValues," + separator;
			}
			return "Default";
		}

		/// <summary>
		/// The plain "NamesAndValues" form resets the separator to "|". NamesOnly, ValuesOnly and
		/// unmatched text keep the previous separator.
		/// </summary>
		public void SetFormatName(string s) {
			ChoiceExportMode oldFormat = Format;
			string oldSeparator = separator;
			if (StringUtil._H5A(s, "NamesOnly")) {
				Format = ChoiceExportMode.NamesOnly;
			} else if (StringUtil._H5A(s, "ValuesOnly")) {
				Format = ChoiceExportMode.ValuesOnly;
			} else if (StringUtil._H5A(s, "NamesAndValues")) {
				Format = ChoiceExportMode.NamesAndValues;
				separator = "|";
			} else if (s.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("NAMESANDVALUES,", StringComparison.Ordinal)) {
				Format = ChoiceExportMode.NamesAndValues;
				separator = StringUtil.SubstringFrom(s, s.IndexOf(",", StringComparison.Ordinal) + 1);
				if (separator.Length == 0) separator = "|";
			} else {
				Format = ChoiceExportMode.Default;
			}
			// Existing items are rewritten only when the format or the separator actually changed.
			if (Format != oldFormat || !separator.Equals(oldSeparator)) {
				for (int i = 0; i < items.Count; i++) {
					items[i].ExportMode = Format;
					items[i].PairSeparator = separator;
				}
			}
		}

		/// <summary>
		/// Returns on the first item that reports changes.
		/// </summary>
		private bool HasChanges() {
			if (isDirty) return true;
			for (int i = 0; i < items.Count; i++) {
				if (items[i].HasChanges()) return true;
			}
			return false;
		}

		private string GetContentModeName() {
			if (contentMode == SerializeMode.OnlyValue) return "ValueOnly";
			if (contentMode == SerializeMode.Full) return "Full";
			return "Default";
		}

		/// <summary>
		/// Accepts a name or a digit: "1" selects Full, "2" selects ValueOnly, and anything else
		/// selects Default.
		/// </summary>
		private void SetContentMode(string s) {
			if (StringUtil._H5A(s, "Full") || StringUtil._H5A(s, "1")) {
				contentMode = SerializeMode.Full;
				return;
			}
			if (StringUtil._H5A(s, "ValueOnly") || StringUtil._H5A(s, "2")) {
				contentMode = SerializeMode.OnlyValue;
				return;
			}
			contentMode = SerializeMode.Default;
		}

		/// <summary>
		/// Returns the first item whose full name matches, or null.
		/// </summary>
		private CommentScanner FindItem(string name) {
			for (int i = 0; i < items.Count; i++) {
				CommentScanner item = items[i];
				if (StringUtil._H5A(item.GetFullName(), name)) return item;
			}
			return null;
		}

		protected internal override bool HasPendingWork() {
			return isExtended || HasChanges();
		}

		protected internal override void ClearItems()
		{
			items.Clear();
		}

		private FormUpdater GetHandler() {
			return (FormUpdater)(object)context;
		}

		/// <summary>
		/// Each override below forwards to eventSink and does nothing when the container is not an
		/// ISignatureEvents.
		/// </summary>
		public override void OnError(int t, string s) { if (eventSink != null) eventSink.FireError(t, s); }
		public override void WriteEntry(int t, string s, string s1) { if (eventSink != null) eventSink.FireLog(t, s, s1); }
		public override void SetFlags(bool t, bool[] o_s) { if (eventSink != null) eventSink.FirePassword(t, o_s); }
		public override void WriteCMap(string s1, string s2, string s3, bool t, bool[] o_s) { if (eventSink != null) eventSink.FireRecipientInfo(s1, s2, s3, t, o_s); }
		public override void SetSize(int t, int t1) { if (eventSink != null) eventSink.FireDocumentInfo(t, t1); }
	}

}
