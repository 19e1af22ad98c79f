namespace PdfSigning2 {
    using System;
    
    using App.CertificateStorage;

    // Store and manipulate email header lines
    internal class HeaderList {
        private string _rawText = ""; // Holds headers separated by CRLF
        private ObjectList _headers = new ObjectList(); // List of TextPair instances, each a single header

        // Do nothing constructor
        internal HeaderList() {}

        // Set a header block and parse out headers
        internal HeaderList(string text) {
            SetRawText(text);
            Parse();
        }

        // Set a header block - should not include terminating blank line
        public void SetRawText(string text) {
            _rawText = text;
        }

        // How many headers?
        public int HeaderCount() {
            return _headers.Count;
        }

        // Get the header name of a certain header
        public string GetName(int index) {
            return ((TextPair) _headers[index]).GetName();
        }

        // Get the header value of a certain header
        public string GetValue(int index) {
            return ((TextPair) _headers[index]).GetValue();
        }

        // Parse the header block, filling out the list of headers
        public void Parse() {
            ParseInto(_headers, _rawText);
        }

        // Determine if a line starts with white space
        private static bool IsWhitespace(char ch) {
            return ch == ' ' || ch == '\x0009'; // HT
        }

        // Return header name from complete, unprocessed header line
        internal static string ExtractName(string line) {
            int colon;

            // A line starting with space or tab is a continuation and has no name.
            if (line == null || line.Length == 0 || IsWhitespace(line[0])) {
                return "";
            }
            colon = line.IndexOf(':');
            if (colon == -1) {
                colon = line.Length;
            }

            return StringHelper.Substring(line, 0, colon);
        }

        // Return header value from complete, unprocessed header line
        internal static string ExtractValue(string line) {
            int colon;

            // A continuation line's value is the whole line, leading whitespace included.
            if (line == null || line.Length == 0 || IsWhitespace(line[0])) {
                return StringHelper.SubstringFrom(line, 0);
            }
            // The value starts after ": " when present, otherwise right after the first colon. For
            // example, "To:a" gives "a", and a line with no colon gives "".
            colon = line.IndexOf(": ", StringComparison.Ordinal);
            if (colon != -1) {
                return StringHelper.SubstringFrom(line, (colon + 2));
            }
            colon = line.IndexOf(':');
            if (colon == -1) {
                return "";
            }

            return StringHelper.SubstringFrom(line, (colon + 1));
        }

        // Considering the complete collection of lines in header block,
        // add the complete headers to the given list.
        // Values added will be TextPair types
        // Will clear the target list first
        public static void ParseInto(ObjectList headers, string text) {
            ParseHeaders(headers, text, null);
        }

        // Parse headers, reporting an invalid header line in error[0] when given
        public static void ParseHeaders(ObjectList headers, string text, string[] error) {
            int pos;

            // The target list is always cleared, so empty or null text leaves it empty.
            headers.Clear();

            if (text == null || text.Length == 0) {
                return;
            }

            pos = 0;
            while (pos < text.Length) {
                string line = "";
                int colon;
                bool inQuotes;

                // Handle each line
                while (pos < text.Length) {
                    int crlf;

                    crlf = text.IndexOf("\r\n", pos, StringComparison.Ordinal);
                    if (crlf == -1) {
                        // Out of CRLFs, handle the rest of the buffer
                        int start = pos;
                        pos = text.Length;
                        // Text with no final CRLF still yields its last header.
                        line += StringHelper.SubstringFrom(text, start);
                        break;
                    }
                    // Found a CRLF
                    line += StringHelper.Substring(text, pos, crlf);
                    pos = crlf + 2;
                    // A CRLF followed by space or tab is a folded continuation. The CRLF is kept
                    // inside the logical line, and any other CRLF ends the header.
                    if (pos == text.Length || !IsWhitespace(text[pos])) {
                        break;
                    }
                    line += "\r\n";
                } // while(pos < text.Length) lines-of-header processing

                if (line.Length != 0) {
                    // Start of name
                    // Find end of name (first colon not within quotes)
                    colon = 0;
                    inQuotes = false;
                    for (; colon < line.Length; colon++) {
                        char ch = line[colon];
                        // A colon inside double quotes does not end the name. The quote state
                        // simply toggles on each '"'.
                        if (ch == '\"') inQuotes = !inQuotes;
                        if (ch == ':' && !inQuotes) break;
                    }
                    // A line with no unquoted colon is dropped. It is reported in error[0] only
                    // when an error array is given, and a later bad line overwrites an earlier
                    // one.
                    if (colon >= line.Length) {
                        if (error != null) { // Track any bad ones
                            error[0] = "Invalid header line '" + line + "'.";
                        }
                    }
                    else {
                        string name;
                        string value;
                        name = StringHelper.Substring(line, 0, colon++);
                        name = name.Trim();
                        // Start of value
                        for (; colon < line.Length && IsWhitespace(line[colon]); colon++);
                        value = StringHelper.SubstringFrom(line, colon);
                        value = value.Trim();

                        // A nameless line such as ": more" is joined as a word onto the previous
                        // header rather than added as its own entry.
                        if (name.Length == 0 && headers.Count > 0) {
                            // Raw (no name) text in the headers block
                            ((TextPair) ListUtil.Last(headers)).AppendWord(value);
                        }
                        else {
                            headers.Add(new TextPair(name, value));
                        }
                    }
                }
            }

        }

        // Create a header block (one big string)
        // That does not include the trailing CRLF
        public static string Serialize(ObjectList headers) {
            string block = "";
            for (int i = 0; i < headers.Count; i++) {
                TextPair header = (TextPair) headers[i];
                if (header.GetName().Length > 0) {
                    block += header.GetName();
                    block += ':';
                }
                // The space is written even for nameless headers. Such an entry then begins with
                // whitespace and reads back as a continuation of the header before it.
                block += ' ';
                block += header.GetValue() + "\r\n";
            }

            return block;
        }

        public static bool ContainsName(ObjectList headers, string name) {
            for (int i = 0; i < headers.Count; i++) {
                TextPair header = (TextPair) headers[i];
                if (header.MatchesName(name)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first matching header, or null when the list is null or nothing matches.
        /// </summary>
        public static TextPair FindHeader(ObjectList headers, string name) {
            if (headers == null) {
                return null;
            }

            for (int i = 0; i < headers.Count; i++) {
                TextPair header = (TextPair) headers[i];
                if (header.MatchesName(name)) {
                    return header;
                }
            }

            return null;
        }

        /// <summary>
        /// A missing header and an empty value both give "".
        /// </summary>
        public static string GetHeaderValue(ObjectList headers, string name) {
            TextPair header = HeaderList.FindHeader(headers, name);
            if (header != null) {
                return header.GetValue();
            }
            return "";
        }
        
        public static string Unfold(string text) {
            string result = "";
            int pos = 0;
            while (pos < text.Length) {
                int crlf = text.IndexOf("\r\n", pos, StringComparison.Ordinal);
                if (crlf < 0) {
                    result += StringHelper.SubstringFrom(text, pos);
                    pos = text.Length;
                }
                else {
                    result += StringHelper.Substring(text, pos, crlf);
                    pos = crlf + 2;
                    // A CRLF is removed when the next character is whitespace, which joins folded
                    // lines, so "A: x\r\n y" becomes "A: x y". A CRLF at the very end of the text
                    // is also dropped.
                    if (pos < text.Length && !IsWhitespace(text[pos])) {
                        result += "\r\n";
                    }
                }
            }

            return result;            
        }
    }
}
