namespace App.CertificateStorage
{
    using System;

    /// <summary>
    /// Splits text into tokens separated by any of the delimiter chars (a string tokenizer);
    /// runs of delimiters give no empty tokens.
    /// </summary>
    internal class PathSplitter
    {
        private readonly string text;
        private readonly string delimiters;
        private int position;

        public PathSplitter(string text, string delimiters)
        {
            this.text = text ?? "";
            this.delimiters = delimiters ?? "";
        }

        private void SkipDelimiters()
        {
            while (position < text.Length && delimiters.IndexOf(text[position]) >= 0) position++;
        }

        public bool HasMoreTokens()
        {
            SkipDelimiters();
            return position < text.Length;
        }

        /// <summary>The next token; asking past the last one throws InvalidOperationException.</summary>
        public string NextToken()
        {
            if (!HasMoreTokens()) throw new InvalidOperationException("No more tokens.");
            int start = position;
            while (position < text.Length && delimiters.IndexOf(text[position]) < 0) position++;
            return text.Substring(start, position - start);
        }
    }
}
