namespace PdfSigning {
    using System;
    using App.Core;

    /// <summary>
	/// Handles tasks related to the MIME headers.
	/// </summary>
	internal class MessageHeaders {
        /// <summary>
		/// A private method that determines whether a character is transparent for 
		/// purpose of header recognition.  
		/// </summary>
		///<param name="c"> the character </param>
		private static bool IsTransparent(char c) {
            //From RFC 2822, `transparent' characters are just SPACES and HTABS.
            return c == ' ' || c == '\t';
		}
		//--- Members ---

		// The headers contained in a string
		private string text = "";
		private ObjectList headers = new ObjectList();	//List of NameWithText entries

		//--- Constructors ---
		//Default constructor
        internal MessageHeaders() { }
		//A constructor that parses a header string
        internal MessageHeaders(string value) {
            SetText(value);
            Reparse();
        }
		
		//--- Public methods ----

		// Accessors
        public void SetText(string value) {
            text = value;
        }
		// Utilities
        public int HeaderCount() {
            return headers.Count;
        }

        public string GetName(int index) {
            return ((NameWithText)headers[index]).GetLabel();
        }

        public string GetValue(int index) {
            return ((NameWithText)headers[index]).GetValue();
        }

        // Initializes the header list from the stored header text
        public void Reparse() {
            ParseInto(headers, text);
        }
		//--- Static Methods ---
        internal static string GetHeaderName(string line) {
            // A line that starts with a space or tab is a continuation and has no name of its own.
            if (line == null || line.Length==0 || IsTransparent(line[0]))
                return "";
            int i = line.IndexOf(':');
            if (i == -1)
                i = line.Length;
            return StringUtil.SubstringRange(line, 0, i);
        }

        /// <summary>
        /// For "To: a" and "To:a" the value is "a" in both cases. A continuation line returns its
        /// whole text, and a line with no colon returns "".
        /// </summary>
        internal static string GetHeaderValue(string line) {
            if (line==null || line.Length==0 || IsTransparent(line[0]))
                return StringUtil.SubstringFrom(line, 0);
            
			// If there is a colon-space sequence (": "), we use that 
			//to detect the header.
            // If there is not, we just check for the colon.
            // This is a bit of a bogus heuristic, but it handles both cases.
            int i = line.IndexOf(": ", StringComparison.Ordinal);
            if (i != -1) {
                return StringUtil.SubstringFrom(line, i + 2);
            }
            i = line.IndexOf(':');
            if (i == -1) {
                return "";
            }
            return StringUtil.SubstringFrom(line, i + 1);
        }

		/// <summary>
		/// A convenience method that parses a string into headers and values.
		/// </summary>
		/// <param name="list"> a list to populate with the header pairs </param>
		/// <param name="source"> the header text </param>
        public static void ParseInto(ObjectList list, string source) {
            ParseHeaders(list, source, null);
        }

        /// <summary>
        /// When error is not null, its first slot receives a message for the last line that had no
        /// unquoted colon. That line is dropped, and parsing goes on.
        /// </summary>
        public static void ParseHeaders(ObjectList list, string source, string[] error) {
            list.Clear();
            
			if( source==null || source.Length==0 ) {
                return;
            }

            // View separate lines as if they were a single line if each
			//successive
            //line starts with at least a single space or horizontal
			//tab character.
            int pos = 0;
            // Each pass gathers one logical header. A CRLF followed by a space or tab continues
            // it, and that CRLF is kept inside the line. For example, "Subject: a\r\n b" becomes
            // one line whose value is "a\r\n b".
            while (pos < source.Length) {
                string line = "";
                while (pos < source.Length) {
                    int lineEnd = source.IndexOf("\r\n", pos, StringComparison.Ordinal);
                    if (lineEnd == -1) {
                        int start = pos;
                        pos = source.Length;
                        line += StringUtil.SubstringFrom(source, start);
						break;
                    }
                    line += StringUtil.SubstringRange(source, pos, lineEnd);
                    pos = lineEnd + 2; 
					if (pos == source.Length || !IsTransparent(source[pos]))
						break;
					line += "\r\n";
                }
                // Blank lines, such as those produced by consecutive CRLFs, are skipped.
                if (line.Length == 0)
					continue;

	            //Now, we have a header.  Add it to the list.
		        int h = 0;
			    bool quoted = false;
                for (; h < line.Length; h++) {
                    char ch = line[h];
					// A colon inside double quotes does not end the name, so "\"x:y\": z" gets the
					// key "\"x:y\"".
					if (ch == '"')
						quoted = !quoted;
					if (ch == ':' && !quoted)
						break;
		        }
	            if (h >= line.Length) {
		            // This header has no colon in it.
			        if (null != error)	//Recover a place to store the error
				        error[0] = "Invalid header line '" + line + "'.";
                    continue;
	            }
		        string key = StringUtil.SubstringRange(line, 0, h++).Trim();
	            // Leading spaces and tabs after the colon are skipped. Trim then also removes any
	            // other surrounding whitespace.
	            for (; h < line.Length && IsTransparent(line[h]); h++) {
		        }
			    string value = StringUtil.SubstringFrom(line, h).Trim();
				// An empty key, as from a line ": more", adds its value to the last entry instead
				// of making a new one.
				if (key.Length==0 && list.Count > 0) //Create a continuation entry
					((NameWithText) ArrayHelper.Last(list)).AppendValue(value);
				else		//Create a new entry
					list.Add(new NameWithText(key,value));
            }
        }

		/// <summary>
		/// A convenience method that serializes multiple headers and returns the 
		/// result as a string
		/// </summary>
		/// <param name="list"> a list of key-value pairs </param>
        public static string FormatHeaders(ObjectList list) {
            string result = "";
            for (int i = 0; i < list.Count; i++) {
                NameWithText entry = (NameWithText) list[i];
                // An entry with no label is written as " value\r\n", which reads back as a folded
                // continuation.
                if (entry.GetLabel().Length>0)
                    result += entry.GetLabel() + ":";

                // Every entry, including the last, ends with CRLF.
                result += " " + entry.GetValue() + "\r\n";
            }
            return result;
        }

        public static bool ContainsHeader(ObjectList list, string name) {
            for (int i = 0; i < list.Count; i++) {
                if (((NameWithText) list[i]).MatchesLabel(name))
                    return true;
            }
            return false;
        }

        public static NameWithText FindHeader(ObjectList list, string name) {
            if (null == list) {
                return null;
            }
            for (int i = 0; i < list.Count; i++) {
                NameWithText entry = (NameWithText)list[i];
                if (entry.MatchesLabel(name))
                    return entry;
            }
            return null;
        }

        public static string FindValue(ObjectList list, string name) {
            NameWithText entry = FindHeader(list, name);
		    if (null != entry) {
			    return entry.GetValue();
		    }
		    return "";
        }

        /// <summary>
        /// Removes every CRLF that is followed by a space or tab and keeps the whitespace after it.
        /// For example, "A: 1\r\n 2\r\nB: 3" gives "A: 1 2\r\nB: 3".
        /// </summary>
        public static string UnfoldLines(string source) {
            string result = "";
            int i = 0;
            while (i < source.Length) {
                int k = source.IndexOf("\r\n", i, StringComparison.Ordinal);
                if (k < 0) {
                    result += StringUtil.SubstringFrom(source, i);
                    i = source.Length;
                } else {
                    result += StringUtil.SubstringRange(source, i, k);
                    i = k + 2;
                    // A CRLF at the very end of source is dropped, because i equals the length
                    // there.
                    if (i < source.Length && !IsTransparent(source[i]))
                        result += "\r\n";
                }
            }
            return result;
        }
	}
}
