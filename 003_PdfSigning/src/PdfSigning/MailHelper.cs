/*
 * Builds short identifiers from the clock and hash codes, and completes a bare mailbox name with
 * the domain part taken from a second address.
 */
using System;

namespace PdfSigning
{
    class MailHelper
    {
        public static string GenerateId(SecurityProviderBase a)
        {
            return GenerateIdWithLength(a, 6);
        }

        /// <summary>
        /// Hashes the clock value and hash codes into bytes, applies Encode with length b and then
        /// with 8, and encodes the result with BytesAsText.
        /// </summary>
        public static string GenerateIdWithLength(SecurityProviderBase a, int b)
        {
            // The clock value is offset by the provider's hash code and that of a fresh object,
            // and the provider's hash code is also prefixed to the text that gets encoded.
            long utcminus = App.Core.Clock.Now2() + a.GetHashCode() + (new Object()).GetHashCode();

            byte[] b64 = StringUtil.ToBytes(a.GetHashCode().ToString() + utcminus.ToString());

            return StringUtil.BytesAsText(StringUtil.Encode(8, StringUtil.Encode(b, b64)));
        }

        /// <summary>
        /// Takes the text between '&lt;' and the next '&gt;' in b, or everything after '&lt;' when
        /// no '&gt;' follows. If a has no '@', appends b from its '@' onward, or '@' plus all of b
        /// when b has no '@' past its first character; nothing is appended when a already contains
        /// that suffix.
        /// </summary>
        public static string NormalizeMailAddress(string a, string b)
        {
            if (b.IndexOf("<", StringComparison.Ordinal) >= 0)
            {
                int p = b.IndexOf("<", StringComparison.Ordinal) + 1;
                if (p > 0)
                {
                    int q = b.IndexOf(">", p, StringComparison.Ordinal);
                    if (q > p)
                    {
                        b = StringUtil.SubstringRange(b, p, q);
                    }
                    else
                    {
                        b = StringUtil.SubstringFrom(b, p);
                    }
                }
            }
            if (a.IndexOf("@", StringComparison.Ordinal) < 0)
            {
                int i = b.IndexOf("@", StringComparison.Ordinal);
                if (i > 0)
                {
                    b = StringUtil.SubstringFrom(b, i);
                }
                else
                {
                    b = "@" + b;
                }
                if (a.IndexOf(b, StringComparison.Ordinal) < 0)
                {
                    a += b;
                }
            }
            return a;
        }

    }
}
