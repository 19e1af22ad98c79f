/*
 * Stores a query string as bytes prefixed with '%', exposing the text after the prefix and
 * flagging the object when the prefix is missing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class SearchQuery : PdfObject
    {
        public static SearchQuery Create(PdfDocument a)
        {
            SearchQuery b = new SearchQuery(a);

            return (SearchQuery)a.AddIndirectObject(b);
        }

        /// <summary>
        /// Starts with the shared empty byte array as the encoded form.
        /// </summary>
        private SearchQuery(PdfDocument a) : base(a, 3)
        {
            encodedData = SecurityProviderBase.EmptyBytes;
        }

        /// <summary>
        /// Clears the builder first, so callers get empty text and a set flag for empty or
        /// unprefixed data.
        /// </summary>
        public void AppendQuery(TextBuilder a)
        {
            a.Clear();
            flagged = true;

            if (data.Length < 1)
            {
                return;
            }

            if (data[0] != 0x25) // %
            {
                return;
            }

            a.AppendBytes(data, 1, data.Length - 1);
            flagged = false;
        }

        /// <summary>
        /// Builds '%' plus the text, encrypts it with the source's decryption key, then stores it
        /// through the base setter, skipping the re-check in the overrides.
        /// </summary>
        public async Task SendQueryAsync(string a)
        {

            ByteBuffer2 b = new ByteBuffer2();
            b.AppendChar('%');
            b.AppendString(a);
            b.Encrypt(source.DecryptionKey);
            await BaseSetDataAsync(b.ToArray());
        }

        /// <summary>
        /// Decodes into a throwaway builder only to update the flag.
        /// </summary>
        public override void SetData(byte[] a)
        {
            base.SetData(a);
            TextBuilder b = new TextBuilder();
            AppendQuery(b);
        }

        override public async Task SetDataAsync(byte[] a)
        {
            await base.SetDataAsync(a);
            TextBuilder b = new TextBuilder();
            AppendQuery(b);
        }

        private async Task BaseSetDataAsync (byte[] a)
        {
            await base.SetDataAsync(a);
        }
    }
}
