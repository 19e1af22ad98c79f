/*
 * Parses header-style parameter lists such as a=1; b="x;y" into name/value pairs and looks values
 * up by name. ParseList scans characters in a two-state loop, collecting a key up to '=' and a
 * value up to an unquoted separator. When a key carries a '*' marker, MergeContinuations joins the
 * pieces of each base name, sorted by name, and DecodeValue strips a charset prefix and percent
 * escapes. The instance part is a plain name and value holder, matched by name through
 * StringUtil._H5A.
 */
namespace PdfSigning {
    internal class NameValuePair2 {
        /// <summary>
        /// Narrows the range a[b..c) by dropping surrounding whitespace, then at most one quote at
        /// each end, and returns what is left; e.g. ' "x" ' gives x.
        /// </summary>
        private static string Trim(char[] a, int b, int c, bool trimWhitespace, bool trimQuotes) {
            if (trimWhitespace) {
                while (b < a.Length && char.IsWhiteSpace(a[b])) {
                    b++;
                }

                while (c > b && char.IsWhiteSpace(a[c - 1])) {
                    c--;
                }
            }

            if (trimQuotes) {
                if (b < c && a[b] == '"')
                    b++;

                if (b < c && a[c - 1] == '"')
                    c--;
            }

            return new string(a, b, c - b);
        }

        public static App.Core.ObjectList ParseSemicolonList(string data) {
            return ParseList(data, ';');
        }

        public static App.Core.ObjectList ParseList(string data, char separator) {
            // state parsing states
            const int StateKey = 0;
            const int StateValue = 1;

            App.Core.ObjectList list = new App.Core.ObjectList();
            bool hasMarkStar = false; // any key ends in * causes special handling
            int state = StateKey;
            int iValueStart = 0;
            int index = 0;
            string key = "";
            string value;
            bool inMark = false;
            char[] a = new char[0];

            if (data != null && data.Length > 0)
                a = data.ToCharArray();

            for (iValueStart = index = 0; index < a.Length; index++) {
                char c = a[index];

                switch (state) {
                    case StateKey:

                        // In key state a ';' always restarts the key, whatever the separator, and
                        // other characters before '=' are skipped. A name without '=' is therefore
                        // dropped, e.g. flag;a=1 yields only a=1.
                        if (c == ';') {
                            iValueStart = index + 1;
                            continue;
                        } else if (c != '=') {
                            continue;
                        }

                        key = Trim(a, iValueStart, index, true, false);
                        iValueStart = index + 1;
                        state = StateValue;

                        // A key that ends in * or contains *0 marks a continued or encoded value
                        // and turns on the merge pass after parsing.
                        if (key.EndsWith("*", System.StringComparison.Ordinal) ||
                          key.Contains("*0")
                        ) {
                            hasMarkStar = true;
                        }

                        continue;
                    case StateValue:
                        break;
                }

                // Quotes toggle inMark so that a separator inside a quoted value stays part of it;
                // e.g. b="x;y" keeps x;y.
                if (c == '"') {
                    inMark = !inMark;
                } else if (c == separator && !inMark) {
                    value = Trim(a, iValueStart, index, true, true);
                    list.Add(new NameValuePair2(key, value));
                    iValueStart = index + 1;
                    state = StateKey;
                }
            }

            // need to emit a value for those without a trailing ';' as well
            if (state == StateValue) {
                value = Trim(a, iValueStart, index, true, true);
                list.Add(new NameValuePair2(key, value));
            }

            if (hasMarkStar)
                list = MergeContinuations(list);

            return list;
        }

        /// <summary>
        /// Repeatedly takes the first remaining pair. A pair without '*' is moved as it is;
        /// otherwise every pair with the same base name, itself included, is pulled out, sorted and
        /// replaced by one pair under the base name. Untouched pairs keep their order, and a merged
        /// pair takes the place of its first part, e.g. t*0=a, x=1, t*1=b gives t=ab, x=1.
        /// </summary>
        private static App.Core.ObjectList MergeContinuations(App.Core.ObjectList list) {
            App.Core.ObjectList list2 = new App.Core.ObjectList();

            while (list.Count > 0) {
                NameValuePair2 rec = (NameValuePair2)list[0];

                if (!rec._name.Contains("*")) {
                    list2.Add(rec);
                    list.RemoveAt(0);
                } else {
                    string baseKey = GetBaseName(rec._name);
                    App.Core.ObjectList vlist = new App.Core.ObjectList();

                    for (int i = list.Count, j = 0; j < i; j++) {
                        string aKey = ((NameValuePair2)list[j])._name;

                        // After each removal, i and j step back so that the next element, which
                        // slid into slot j, is still checked.
                        if (baseKey.Equals(GetBaseName(aKey))) {
                            vlist.Add(list[j]);
                            list.RemoveAt(j);
                            i--;
                            j--;
                        }
                    }

                    SortByName(vlist);
                    list2.Add(new NameValuePair2(baseKey, DecodeValue(vlist)));
                }
            }

            return list2;
        }

        private static string GetBaseName(string key) {
            int i = key.IndexOf('*');
            // A '*' at position 0 is not cut, so such a key stays its own base name.
            if (i > 0)
                key = StringUtil.SubstringRange(key, 0, i);

            return key;
        }

        private static void SortByName(App.Core.ObjectList list) {
            // An exchange sort of the parts, in place through SetAt, using ordinal comparison of
            // their full names.
            for (int i = 0; i < list.Count - 1; i++) {
                for (int j = i + 1; j < list.Count; j++) {
                    string iKey = ((NameValuePair2)list[i]).GetName();
                    string jKey = ((NameValuePair2)list[j]).GetName();

                    if (string.Compare(iKey, jKey, System.StringComparison.Ordinal) > 0) {
                        object tmp = list[i];
                        list.SetAt(list[j], i);
                        list.SetAt(tmp, j);
                    }
                }
            }
        }

        private static string DecodeValue(App.Core.ObjectList list) {
            string key = "";
            string coding = "";

            for (int i = 0; i < list.Count; i++)
                key += ((NameValuePair2)list[i]).GetItemValue();

            // If there is text before a first apostrophe and a second apostrophe after it, the
            // text before the first is taken as the charset and only the text after the second is
            // kept as the value; e.g. utf-8''a%20b gives charset utf-8 and a%20b. A value that
            // starts with an apostrophe is kept whole, with no charset.
            int i1 = key.IndexOf('\'', 0);
            int i2 = key.IndexOf('\'', i1 + 1);

            if (i1 > 0 && i2 > i1) {
                coding = StringUtil.SubstringRange(key, 0, i1);
                StringUtil.SubstringRange(key, i1 + 1, i2);
                key = StringUtil.SubstringFrom(key, i2 + 1);
            }

            byte[] b = StringUtil.ToBytes(key);
            ByteBuffer x = new ByteBuffer();
            x.UseCharset(coding);

            for (int i = 0; i < b.Length;) {
                byte b1 = b[i++];

                // Each '%' and the two bytes after it become the one byte DigestWriter.ReadHexByte
                // returns for them, and other bytes are copied. The result is turned into text
                // with the chosen charset, which is empty when none was given.
                if (b1 == '%') {
                    b1 = DigestWriter.ReadHexByte(b, i);
                    i += 2;
                }

                x.AppendByte(b1);
            }
            return x.ToText();
        }

        public static bool ContainsName(App.Core.ObjectList list, string key) {
            for (int i = 0; i < list.Count; i++)
                if (((NameValuePair2)list[i]).MatchesName(key))
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the value of the first pair whose name matches. It returns an empty string both
        /// when nothing matches and when the value is empty, so use ContainsName to tell the two
        /// apart.
        /// </summary>
        public static string FindValue(App.Core.ObjectList list, string key) {
            for (int i = 0; i < list.Count; i++) {
                NameValuePair2 rec = (NameValuePair2)list[i];

                if (rec.MatchesName(key))
                    return rec.GetItemValue();
            }

            return "";
        }

        private string _name = "";
        private string _value = "";

        public NameValuePair2(string key, string value) {
            _name = key;
            _value = value;
        }

        public void SetName(string key) {
            _name = key;
        }

        public string GetName() {
            return _name;
        }

        public void SetItemValue(string value) {
            _value = value;
        }

        public string GetItemValue() {
            return _value;
        }

        public bool MatchesName(string key) {
            return StringUtil._H5A(key, _name);
        }

        public override string ToString() {
            return (_name + "=\"" + _value + "\"");
        }
    }
}
