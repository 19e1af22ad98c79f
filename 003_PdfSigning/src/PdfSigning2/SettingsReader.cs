namespace PdfSigning2
{
    using System;
    using System.Globalization;

    /// <summary>
    /// One configuration request as the components' Config passes it: "name" reads a setting,
    /// "name=value" writes it. A quoted value loses its quotes; "name[sub]" carries a subscript
    /// (an index or a key). Name comparisons ignore case. Several members answer the same
    /// question under the different names their callers use.
    /// </summary>
    internal class SettingsReader
    {
        private readonly string name = "";
        private readonly string value = "";
        private readonly string subscript = "";
        private readonly bool isQuery;

        public SettingsReader(string line)
        {
            if (string.IsNullOrEmpty(line)) {
                isQuery = true;
                return;
            }
            int eq = line.IndexOf('=');
            if (eq < 0) {
                isQuery = true;
                name = line.Trim();
            } else {
                name = line.Substring(0, eq).Trim();
                value = line.Substring(eq + 1).Trim();
                if (value.StartsWith("\"", StringComparison.Ordinal)) {
                    // A missing closing quote is tolerated: only the opening one is removed.
                    int end = value.Length;
                    if (end > 1 && value[end - 1] == '"') end--;
                    value = value.Substring(1, end - 1);
                }
            }
            int open = name.IndexOf('[');
            if (open >= 0) {
                // "a[2]b" gives the name "ab" and the subscript "2"; an unclosed "[" takes the rest.
                int close = name.IndexOf(']', open);
                if (close < 0) close = name.Length;
                subscript = name.Substring(open + 1, close - open - 1).Trim();
                name = name.Substring(0, open) + (close >= name.Length ? "" : name.Substring(close + 1));
            }
        }

        // ------------------------------------------------------------ name

        public bool Is(string candidate) { return string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase); }
        public bool HasName(string candidate) { return Is(candidate); }
        public bool IsName(string candidate) { return Is(candidate); }
        public bool IsNamed(string candidate) { return Is(candidate); }
        public bool IsOption(string candidate) { return Is(candidate); }
        public bool IsKey(string candidate) { return Is(candidate); }
        public bool Matches(string candidate) { return Is(candidate); }
        public bool IsSetting(string candidate) { return Is(candidate); }

        public string GetName() { return name; }

        // ------------------------------------------------------------ read or write

        /// <summary>True when no value was given, i.e. the setting is being read.</summary>
        public bool IsQuery() { return isQuery; }
        public bool IsGet() { return isQuery; }
        public bool IsReadRequest() { return isQuery; }

        // ------------------------------------------------------------ subscript

        /// <summary>The subscript text; empty when there is none.</summary>
        public string GetKey() { return subscript; }

        /// <summary>The subscript as a number; -1 when there is none or it is not a number.</summary>
        public int GetIndex()
        {
            int index;
            return int.TryParse(subscript, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) ? index : -1;
        }
        public int GetSubscriptIndex() { return GetIndex(); }

        // ------------------------------------------------------------ value

        public string GetValue() { return value; }
        public string GetRawValue() { return value; }
        public string GetString() { return value; }
        public string GetStringValue() { return value; }
        public string GetText() { return value; }
        public string GetSettingValue() { return value; }
        public string GetValueText() { return value; }

        /// <summary>1/yes/true and 0/no/false, in any case; anything else is error 202.</summary>
        public bool GetBool()
        {
            string text = value.Trim().ToLowerInvariant();
            if (text == "1" || text == "yes" || text == "true") return true;
            if (text == "0" || text == "no" || text == "false") return false;
            throw new EngineException(202, "Error parsing boolean value \"" + name + "\": [" + value + "]");
        }
        public bool GetBoolValue() { return GetBool(); }
        public bool GetBoolean() { return GetBool(); }

        /// <summary>Boolean words count as 1 and 0; a "0x" prefix reads hex; failures are error 202.</summary>
        public int GetInt()
        {
            string text = value.Trim().ToLowerInvariant();
            if (text == "yes" || text == "true") return 1;
            if (text == "no" || text == "false") return 0;
            try {
                if (text.StartsWith("0x", StringComparison.Ordinal)) {
                    return (int)long.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                }
                return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                throw new EngineException(202, "Error parsing integer value \"" + name + "\": [" + value + "]");
            }
        }
        public int GetIntValue() { return GetInt(); }
        public int GetInteger() { return GetInt(); }

        public long GetLong()
        {
            string text = value.Trim().ToLowerInvariant();
            try {
                if (text.StartsWith("0x", StringComparison.Ordinal)) {
                    return long.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                }
                return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                throw new EngineException(202, "Error parsing long value \"" + name + "\": [" + value + "]");
            }
        }
    }
}
