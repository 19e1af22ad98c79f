/*
 * Splits a string into tokens separated by any character of a delimiter set, keeping a read
 * position that advances with each ReadToken. By default runs of delimiters are skipped; with
 * skipDelimiters off each single delimiter ends a token, so adjacent delimiters yield empty
 * tokens, and with returnDelimiters on each delimiter comes back as a one-character token. In
 * quote-aware mode a quoted section stays inside one token. HasMoreTokens caches where the next
 * token starts and ReadToken reuses that cache unless NextTokenWith changed the delimiters in
 * between; CountTokens scans ahead without moving the position.
 */
using System;
using App.Core;

namespace PdfSigning {
    internal class StringTokenizer : TokenEnumeratorBase {
        /// <summary>
        /// Index where the next read starts; after a non-skipping read it can sit one past the text
        /// end.
        /// </summary>
        private int position;
        /// <summary>
        /// Start of the next token as found by HasMoreTokens, or -1 when nothing is cached.
        /// </summary>
        private int nextPosition;
        private int textLength;
        private string text;
        private string delimiters;
        private bool returnDelimiters;
        /// <summary>
        /// Set by NextTokenWith so ReadToken ignores a lookahead computed with the old delimiters.
        /// </summary>
        private bool delimitersChanged;
        private bool quoteAware;
        /// <summary>
        /// Highest character in the delimiter set, so most non-delimiters are rejected with one
        /// comparison before IndexOf runs.
        /// </summary>
        private char maxDelimiter;

        public bool GetSkipDelimiters() {
            return skipDelimiters;
        }

        public void SetSkipDelimiters(bool value) {
            skipDelimiters = value;
        }

        private bool skipDelimiters = true;

        internal StringTokenizer() {
            Reset();
        }

        /// <summary>
        /// Restores the default whitespace delimiters and flags and empties the text, so no tokens
        /// remain until text is set.
        /// </summary>
        public void Reset() {
            text = "";
            position = 0;
            nextPosition = -1;
            delimitersChanged = false;
            textLength = 0;
            delimiters = " \t\n\r\f";
            returnDelimiters = false;
            skipDelimiters = true;
            quoteAware = false;
        }

        /// <summary>
        /// Replaces the text but keeps the current position and cached lookahead; Initialize resets
        /// those as well.
        /// </summary>
        public void SetText(string value) {
            text = value;
            textLength = text.Length;
            UpdateMaxDelimiter();
        }

        public void SetTextOffset(string value, int offset) {
            text = value;
        }

        public void SetTextWithDelims(string value, int offset, string delims) {
            Initialize(value, delims);
        }

        public void SetTextWithByteDelims(string value, int offset, byte[] delimBytes) {
            Initialize(value, StringUtil.BytesAsText(delimBytes));
        }

        public void SetTextWithDelimBytes(string value, byte[] delimBytes) {
            Initialize(value, StringUtil.BytesAsText(delimBytes));
        }

        /// <summary>
        /// Starts over on new text and delimiters at position 0; skipDelimiters and quoteAware keep
        /// their values while returnDelimiters is turned off.
        /// </summary>
        public void Initialize(string value, string delims) {
            position = 0;
            nextPosition = -1;
            delimitersChanged = false;
            text = value;
            textLength = text.Length;
            delimiters = delims;
            returnDelimiters = false;
            UpdateMaxDelimiter();
        }

        public string NextToken() {
            return ReadToken();
        }

        public string NextTokenWithDelims(string delims) {
            return NextTokenWith(delims);
        }

        public string NextTokenWithByteDelims(byte[] delimBytes) {
            return NextTokenWith(StringUtil.BytesAsText(delimBytes));
        }

        /// <summary>
        /// Example: for " \t\n\r\f" the maximum is the space character, so any character above it
        /// is known not to be a delimiter; null delimiters give '\x00'.
        /// </summary>
        private void UpdateMaxDelimiter() {
            if (delimiters == null) {
                maxDelimiter = '\x00';
                return;
            }

            char max = '\x00';
            for (int i = 0; i < delimiters.Length; i++) {
                char c = delimiters[i];
                if (max < c) {
                    max = c;
                }
            }

            maxDelimiter = max;
        }

        internal StringTokenizer(string input, string delims, bool returnDelims) {
            position = 0;
            nextPosition = -1;
            delimitersChanged = false;
            text = input;
            textLength = input.Length;
            delimiters = delims;
            returnDelimiters = returnDelims;
            UpdateMaxDelimiter();
            skipDelimiters = true;
            quoteAware = false;
        }

        internal StringTokenizer(string input, string delims) : this(input, delims, false) {
        }

        internal StringTokenizer(string input) : this(input, " \t\n\r\f", false) {
        }

        /// <summary>
        /// When skipping is off or delimiters are returned as tokens, this returns start unchanged,
        /// leaving the delimiter to ScanToken or ReadToken.
        /// </summary>
        private int SkipLeadingDelimiters(int start) {
            if (delimiters == null) {
                delimiters = "";
            }

            int pos = start;

            if (!skipDelimiters) {
                return pos;
            }

            while (!returnDelimiters && pos < textLength) {
                char c = text[pos];
                if (c > maxDelimiter || delimiters.IndexOf(c) < 0) {
                    break;
                }

                pos++;
            }

            return pos;
        }

        /// <summary>
        /// Starts on an opening quote and returns the index just past the matching quote of the
        /// same kind, or an index at or past the text end when none follows; a backslash makes the
        /// next character count as ordinary.
        /// </summary>
        private int SkipQuoted(int start) {
            char quote = text[start];
            start++;

            while (start < textLength) {
                char c = text[start];
                if (c == '\\') {
                    start++;
                } else if (c == quote) {
                    start++;
                    break;
                }

                start++;
            }

            return start;
        }

        /// <summary>
        /// Returns the index of the first delimiter at or after start, so the token is text from
        /// start up to that index; when quote-aware, delimiters inside quotes do not end it, e.g.
        /// with space delimiters a token starting at the quote in a "b c" d ends at the space after
        /// the closing quote.
        /// </summary>
        private int ScanToken(int start) {
            int num = start;
            while (num < textLength) {
                char c = text[num];

                if (quoteAware && (c == '"' || c == '\'')) {
                    num = SkipQuoted(num);

                    if (num >= textLength) {
                        break;
                    }

                    c = text[num];
                }

                if (c <= maxDelimiter && delimiters.IndexOf(c) >= 0) {
                    break;
                }

                num++;
            }

            // With returnDelimiters an empty scan means start sits on a delimiter, so that one
            // character becomes the token: "a,b" with "," reads "a", ",", "b".
            if (returnDelimiters && start == num) {
                char c = text[num];
                if (c <= maxDelimiter && delimiters.IndexOf(c) >= 0) {
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Stores the skip result in nextPosition without moving position, so a following ReadToken
        /// does not skip again.
        /// </summary>
        public bool HasMoreTokens() {
            nextPosition = SkipLeadingDelimiters(position);

            return nextPosition < textLength;
        }

        public string ReadToken() {
            // Use the cached start unless the delimiters changed since it was found; otherwise
            // skip from the current position.
            if (nextPosition >= 0 && !delimitersChanged) {
                position = nextPosition;
            } else {
                position = SkipLeadingDelimiters(position);
            }

            delimitersChanged = false;
            nextPosition = -1;

            // At the end an empty string comes back instead of an exception, so only HasMoreTokens
            // tells the end apart from an empty token.
            if (position >= textLength) {
                return "";
            }

            int i = position;
            position = ScanToken(position);

            // Without skipping, position steps over the one delimiter that ended the token while
            // the returned text stops before it: "a,,b" with "," reads "a", "", "b".
            if (!skipDelimiters) {
                position++;
                return StringUtil.SubstringRange(text, i, position - 1);
            }

            return StringUtil.SubstringRange(text, i, position);
        }

        /// <summary>
        /// The new delimiters stay in effect for later calls too.
        /// </summary>
        public string NextTokenWith(string delims) {
            delimiters = delims;

            delimitersChanged = true;

            UpdateMaxDelimiter();

            return ReadToken();
        }

        public override bool HasMoreElements() {
            return HasMoreTokens();
        }

        override public object NextElement() {
            return ReadToken();
        }

        /// <summary>
        /// Counts tokens from the current position without moving it; with skipping off a trailing
        /// delimiter counts as one more empty token, so "a," with "," counts 2.
        /// </summary>
        public int CountTokens() {
            if (position >= textLength) {
                return 0;
            }

            int count = 0;
            int current = position;

            while (current < textLength) {
                int tokenEnd = ScanTokenForCount(current);

                // A non-empty span is always a token; an empty one counts only when skipping is
                // off, where it stands for an empty token between two delimiters.
                if (tokenEnd > current || tokenEnd == current && !skipDelimiters) {
                    count++;
                }

                current = SkipDelimitersForCount(tokenEnd);

                if (current == textLength && current > tokenEnd && !skipDelimiters) {
                    count++;
                }
            }

            return count;
        }

        public void SetQuoteAware(bool value) {
            quoteAware = value;
        }

        /// <summary>
        /// Consumes a whole run of delimiters when skipping, but only one when not, so each extra
        /// delimiter starts a new empty token.
        /// </summary>
        private int SkipDelimitersForCount(int start) {
            if (delimiters == null) {
                delimiters = "";
            }

            int i = start;

            while (i < textLength) {
                char c = text[i];
                if (c > maxDelimiter || delimiters.IndexOf(c) < 0) {
                    break;
                }

                i++;

                if (!skipDelimiters) {
                    break;
                }
            }

            return i;
        }

        /// <summary>
        /// Same scan as ScanToken without the returnDelimiters step, so delimiters themselves are
        /// never counted as tokens.
        /// </summary>
        private int ScanTokenForCount(int start) {
            int num = start;
            while (num < textLength) {
                char c = text[num];

                if (quoteAware && (c == '"' || c == '\'')) {
                    num = SkipQuoted(num);

                    if (num >= textLength) {
                        break;
                    }

                    c = text[num];
                }

                if (c <= maxDelimiter && delimiters.IndexOf(c) >= 0) {
                    break;
                }

                num++;
            }

            return num;
        }
    }
}
