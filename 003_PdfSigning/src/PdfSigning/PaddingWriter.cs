/*
 * Writes text into fixed-width fields of the inherited buffer: the length handed to AppendString
 * is capped at the width and the rest of the field is filled with a pad character, after the text
 * for right padding and before it for left padding.
 */
namespace PdfSigning {
    internal class PaddingWriter : ByteBuffer2 {    
        public int PadRight(string text, int width) {
            return PadRightWith(text, width, ' ');
        }

        /// <summary>
        /// Example: PadRight("ab", 5) appends the two characters and then three spaces; the result
        /// is always 0.
        /// </summary>
        public int PadRightWith(string text, int width, char padChar) {
            var length = TextLength(text);
            if (length > width) {
                length = width;
            }

            AppendString(text, length);

            for (; length < width; length++) {
                WriteChar(padChar);
            }

            return 0;
        }
        
        /// <summary>
        /// Padding a number on the left right-aligns it: PadLeftNumber(42, 5, '0') writes three '0'
        /// characters before "42".
        /// </summary>
        public int PadLeftNumber(int value, int width, char padChar) {
            return PadLeftWith(value.ToString(), width, padChar);
        }

        public int PadLeft(string text, int width) {
            return PadLeftWith(text, width, ' ');
        }

        public int PadLeftWith(string text, int width, char padChar) {
            var length = TextLength(text);
            if (length > width) {
                length = width;
            }

            while (width > length) {
                WriteChar(padChar);
                width--;
            }
            
            // Unlike the right-padding method, this returns whatever AppendString returns.
            return AppendString(text, length);
        }
        
        public int TextLength(string text) {
            return text.Length;
        }               
    }
}
