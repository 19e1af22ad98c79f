/*
 * Holds a set of profile options and converts them to and from a ConfigNode dictionary. LoadAsync
 * builds a new node from the fields and writes only entries that differ from their defaults.
 * SaveAsync does the reverse: it resets every field, then fills each one from its matching key.
 * Each of the three boolean options has a Has flag that marks it as set explicitly or read from a
 * node. Only flagged booleans are written, so the Set methods are the way to change them.
 */
namespace PdfSigning {
    internal class ProfileSettings : DocumentBase {
        public string Name = "";
        public Asn1Time Data;
        public int Revision;
        public int Version;
        public bool PreRelease;
        public bool HasPreRelease;
        public bool HasNonEFontNoWarn;
        public bool TrustedMode;
        public bool HasTrustedMode;
        public System.Collections.Generic.IList<string> Items = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Defaults to true, unlike the other booleans. Reset restores true, and the value is still
        /// written only when HasNonEFontNoWarn is set.
        /// </summary>
        public bool NonEFontNoWarn = true;
        public void SetPreRelease(bool value) {
            PreRelease = value;
            HasPreRelease = true;
        }
        public void SetTrustedMode(bool value) {
            TrustedMode = value;
            HasTrustedMode = true;
        }
        public void SetNonEFontNoWarn(bool value) {
            NonEFontNoWarn = value;
            HasNonEFontNoWarn = true;
        }
        public virtual void Reset() {
            Items.Clear();
            Name = "";
            Revision = 0;
            Version = 0;
            PreRelease = false;
            HasPreRelease = false;
            NonEFontNoWarn = true;
            HasNonEFontNoWarn = false;
            TrustedMode = false;
            HasTrustedMode = false;
            Data = null;
        }
        public virtual bool IsEmpty() {
            // True exactly when LoadAsync would add no entries: no name, items, date, revision or
            // version, and no flagged boolean.
            return Name.Length == 0 && Items.Count == 0 && PdfUtil.IsNullDate(Data) && Revision == 0 && Version == 0 && !HasPreRelease && !HasNonEFontNoWarn && !HasTrustedMode;
        }
        public virtual async System.Threading.Tasks.Task<ConfigNode> LoadAsync(PdfDocument2 document) {
            ConfigNode node = ConfigNode.Create(document.Document);
            if (Name.Length > 0) await node.SetTextAsync("Name", Name, false);
            ByteBuffer2 dateBuffer = new ByteBuffer2();
            ByteBuffer2 textBuffer = new ByteBuffer2();
            if (!PdfUtil.IsNullDate(Data)) {
                // The bit with value 2 in the document version decides whether the written date
                // includes a time zone part.
                bool withTimeZone = (document.Version & 2) != 0;
                PdfUtil.WriteDate(Data, withTimeZone, dateBuffer);
                // The date is first rendered to plain text, then encoded as a PDF text string
                // before it becomes the Date entry.
                PdfUtil.WriteTextString(dateBuffer.GetString(), textBuffer);
                await node.SetFromWriterAsync("Date", textBuffer, false);
            }
            if (Revision != 0) await node.SetIntAsync("R", Revision, false);
            if (HasPreRelease) await node.SetBoolAsync("PreRelease", PreRelease, false);
            if (Items.Count > 0) {
                PdfArray osArray = PdfArray.Create(document.Document);
                // Each item becomes a string object in the OS array, in list order.
                for (int i = 0; i < Items.Count; i++) await PdfUtil.WriteStringObjectAsync(osArray, Items[i]);
                await osArray.SetEnabledAsync(true);
                await node.AddEntryAsync("OS", osArray);
                osArray = null;
            }
            if (HasNonEFontNoWarn) await node.SetBoolAsync("NonEFontNoWarn", NonEFontNoWarn, false);
            if (HasTrustedMode) await node.SetBoolAsync("TrustedMode", TrustedMode, false);
            if (Version != 0) await node.SetIntAsync("V", Version, false);
            await node.SetEnabledAsync(true);
            return node;
        }
        public virtual async System.Threading.Tasks.Task SaveAsync(ConfigNode node) {
            // Reset is virtual, so subclasses clear their own fields here too. Name, R and V fall
            // back to empty or 0 when their keys are absent.
            Reset();
            ByteBuffer2 dateBuffer = new ByteBuffer2();
            Name = await node.GetTextOrAsync("Name", "", false);
            await node.WriteToAsync("Date", false, dateBuffer);
            string dateText = PdfUtil.DecodeTextString(dateBuffer.ToArray());
            Data = PdfUtil.ParsePdfDate(dateText);
            Revision = await node.GetIntAsync("R", 0, false);
            Version = await node.GetIntAsync("V", 0, false);
            PdfObject value = await node.FindValueAsync("PreRelease");
            // Only a value of type 2 is cast to PdfBoolean. A missing entry or one of another type
            // leaves both the field and its Has flag as Reset left them.
            if (PdfObject.IsType(value, 2)) {
                PreRelease = ((PdfBoolean) value).IsTrue();
                HasPreRelease = true;
            }
            value = await node.FindValueAsync("NonEFontNoWarn");
            if (PdfObject.IsType(value, 2)) {
                NonEFontNoWarn = ((PdfBoolean) value).IsTrue();
                HasNonEFontNoWarn = true;
            }
            value = await node.FindValueAsync("TrustedMode");
            if (PdfObject.IsType(value, 2)) {
                TrustedMode = ((PdfBoolean) value).IsTrue();
                HasTrustedMode = true;
            }
            value = await node.FindValueAsync("OS");
            if (PdfObject.IsType(value, 1)) {
                PdfArray array = (PdfArray) value;
                // Array entries of type 9 are kept as their path strings and any others are
                // skipped, so Items can end up shorter than the array.
                for (int i = 0; i < array.GetCount(); i++) {
                    value = array.GetItem(i);
                    if (PdfObject.IsType(value, 9)) Items.Add(((RoutePath) value).Path());
                }
            }
        }
    }
}
