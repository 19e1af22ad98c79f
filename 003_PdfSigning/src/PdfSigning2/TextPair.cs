/*
 * Holds a mutable name and value string pair whose value grows by appended text, with the name
 * matched case-insensitively.
 */
namespace PdfSigning2
{
	internal class TextPair : CloneableBase {

		public TextPair()
			 : this ("" , "") {

		}

		private string _name = "";
		private string _value = "";

		public TextPair(string name , string value) {
			_name = name;
			_value = value;
		}

		public void SetName(string name) {
			_name = name;
		}

		public string GetName() {
			return _name;
		}

		public void SetValue(string value) {
			_value = value;
		}

		public string GetValue() {
			return _value;
		}

		public void AppendWord(string word) {
			if (_value.Length > 0)
			{
				_value += " ";
			}
			_value += word;
		}

		public void AppendWithSeparator(string text , bool separate) {
			// Both operands are evaluated; a space is added only when the value is non-empty and
			// separate is true, so "a" plus "b" gives "ab" when separate is false.
			if (_value.Length > 0 & separate)
			{
				_value += " ";
			}
			_value += text;
		}

		public bool MatchesName(string name) {
			return StringHelper.EqualsIgnoreCase (name , _name);
		}

	}//end class
}//end namespace
