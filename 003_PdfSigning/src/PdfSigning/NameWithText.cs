/*
 * Holds a label and a text value, with the label matched through StringUtil._H5A. AppendValue adds
 * a space before new text only when the value is not empty, and AppendSpaced also requires
 * prependSpace, so AppendSpaced("b", false) on "a" gives "ab".
 */
namespace PdfSigning {
    internal class NameWithText : DocumentBase {
        public NameWithText() : this("", "") { }

        string _label = "";
        string _value = "";

        public NameWithText(string label, string value) {
            this._label = label;
            this._value = value;
        }

        public void SetLabel(string label) {
            this._label = label;
        }

        public string GetLabel() {
            return _label;
        }

        public void SetValue(string value) {
            this._value = value;
        }

        public string GetValue() {
            return _value;
        }

        public void AppendValue(string s) {
            if (_value.Length > 0)
                _value += " ";

            _value += s;
        }

        public void AppendSpaced(string s, bool prependSpace) {
            if (_value.Length > 0 & prependSpace)
                _value += " ";

            _value += s;
        }

        public bool MatchesLabel(string label) {
            return StringUtil._H5A(label, _label);
        }
    }
}
