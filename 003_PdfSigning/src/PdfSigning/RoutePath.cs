/*
 * Holds a PDF name object, whose text starts with '/', and decodes it into a cached string.
 * Loading bytes through either SetData override decodes right away, and Path decodes lazily when
 * the cache is empty. Decoding sets the inherited flagged field unless the whole byte array is
 * read as a well-formed name.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class RoutePath :PdfObject
    {

        override public async Task SetDataAsync(byte[] a)
        {
            await base.SetDataAsync(a);
            cachedPath = DecodePath();

        }
        public static RoutePath Create(PdfDocument a)
        {
            RoutePath b = new RoutePath(a);
            return (RoutePath)a.AddIndirectObject(b);
        }

        private string cachedPath = "";

        private RoutePath(PdfDocument a) : base(a, 9)
        {

        }

        /// <summary>
        /// An empty cache means "not decoded yet", so a name that decodes to "" is decoded again on
        /// every call.
        /// </summary>
        public string Path()
        {
            if (cachedPath.Length == 0)
            {
                cachedPath = DecodePath();
            }
            return cachedPath;
        }

        /// <summary>
        /// The flag is raised first and cleared only when the loop reaches the end of the data.
        /// </summary>
        private string DecodePath()
        {
            

            flagged = true;
            if (data.Length < 2)
            {
                return "";
            }

            if (data[0] != 0x2F) // /
            {
                return "";
            }

            TextBuilder b = new TextBuilder();

            for (int i = 1; i < data.Length; i++)
            {
                byte c = data[i];

                // A byte whose Oids.CharFlags entry has either low bit set ends the name early;
                // the text so far is returned but the flag stays set.
                if ((Oids.CharFlags[c] & 3) > 0)
                {
                    return b.ToText();
                }

                // A '#' needs two more bytes, parsed by ParseIntOrDefault; "/a#4" has too few
                // bytes, so the whole path becomes "".
                if (c == 0x23) // #
                {
                    if (i + 2 >= data.Length)
                    {
                        return "";
                    }

                    int hex = PdfUtil.ParseIntOrDefault(StringUtil.GetString(data, i + 1, 2), -1);
                    if (hex < 0)
                    {
                        return "";
                    }

                    b.AppendChar((char)hex);
                    i += 2;
                }
                else
                {
                    b.AppendByte(c);
                }
            }

            flagged = false;
            return b.ToText();
        }

        private async Task BaseSetDataAsync (byte[] a)
        {

            await base.SetDataAsync(a);
        }

        /// <summary>
        /// Writes '/' plus the escaped name straight into data, skipping SetData, so the cleared
        /// cache is refilled only at the next Path call.
        /// </summary>
        public void SetPath(string a)
        {
            cachedPath = ""; //invalidate cache 

            ByteBuffer2 b = new ByteBuffer2();
            b.AppendChar('/');
            PdfUtil.WriteEscapedName(a, b);

            data = b.ToArray();
        }

        public override void SetData(byte[] a)
        {
            base.SetData(a);
            cachedPath = DecodePath();
        }

    }
}
