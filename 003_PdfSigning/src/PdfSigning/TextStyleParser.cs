/*
 * Reads a free-form style string into three flags and up to two numbers. The string is lowercased
 * and the words italic, bold and underline are shortened to single letters. A character scan then
 * sets a flag for each b, i or u wherever it appears, and gathers runs of digits and dots as
 * numbers. A number directly followed by % is divided by 100. Parse always returns true, including
 * for null or empty input, which only resets.
 */
namespace PdfSigning {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    internal class TextStyleParser
    {
        public bool IsBold;
        public bool IsItalic;
        public bool IsUnderline;
        public double FirstValue;
        public double SecondValue;
        public TextStyleParser() => this.Reset();

        public bool Parse(string style)
        {
            this.Reset();
            if (style == null || style.Length == 0)
            {
                return true;
            }

            style = style.ToLower(CultureInfo.InvariantCulture);
            // Shortening first means "bold" yields a single b, but any stray b, i or u in other
            // words still sets its flag.
            style = style.Replace("italic", "i");
            style = style.Replace("bold", "b");
            style = style.Replace("underline", "u");

            var state = TextStyleParser.ParseState.Ready;
            int i = 0;
            var number = "";
            var values = new List<double>();
            for (; i < style.Length; i++)
            {
                if (style[i] >= '0' && style[i] <= '9' || style[i] == '.')
                {
                    if (state != TextStyleParser.ParseState.Number)
                    {
                        state = TextStyleParser.ParseState.Number;
                        number = "";
                    }

                    number += style[i].ToString();
                }
                else
                {
                    if (state == TextStyleParser.ParseState.Number)
                    {
                        // The character that ends the run is passed along so a trailing % can
                        // scale it; for "bold 12 50%" the values are 12 and 0.5.
                        this.TryAddNumber(number, style[i], values);
                        number = "";
                        state = TextStyleParser.ParseState.Ready;
                    }

                    if (style[i] == 'b')
                    {
                        this.IsBold = true;
                    }
                    else if (style[i] == 'i')
                    {
                        this.IsItalic = true;
                    }
                    else if (style[i] == 'u')
                    {
                        this.IsUnderline = true;
                    }
                }
            }

            if (number != null && number.Length > 0)
            {
                // A number at the very end has no suffix, so it is never treated as a percentage.
                this.TryAddNumber(number, '\0', values);
            }

            if (values.Count == 1)
            {
                // One number sets both values; with three or more, only the first two are kept.
                this.FirstValue = values[0];
                this.SecondValue = this.FirstValue;
            }
            else if (values.Count >= 2)
            {
                this.FirstValue = values[0];
                this.SecondValue = values[1];
            }

            return true;
        }

        protected internal bool TryAddNumber(string number, char suffix, List<double> values)
        {
            if (number.Length > 0 && number[0] == '.')
            {
                // A leading dot gets a zero in front, so ".5" parses as 0.5.
                number = "0" + number;
            }

            try
            {
                double value = double.Parse(number, CultureInfo.InvariantCulture);
                if (suffix == '%')
                {
                    value /= 100.0;
                }

                values.Add(value);
            }
            catch (Exception)
            {
                // Text such as "1.2.3" fails to parse and is skipped; Parse ignores this false
                // result.
                return false;
            }

            return true;
        }

        protected internal void Reset()
        {
            this.IsBold = false;
            this.IsItalic = false;
            this.IsUnderline = false;
            this.FirstValue = 0.0;
            this.SecondValue = 0.0;
        }

        internal enum ParseState
        {
            Ready = 0,
            Number = 1
        }
    }
}
