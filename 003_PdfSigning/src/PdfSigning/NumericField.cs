/*
 * Wraps a PDF numeric value stored as raw text bytes, with typed access and change tracking. Reads
 * parse the bytes as a double, and writes format a number back to bytes and then ask the parent
 * object, if any, to prepare for writing. The SetData overrides set the inherited flagged field
 * when the stored text fails to parse, and IsValidNumber checks the text against a stricter
 * integer-only form.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class NumericField :PdfObject
    {

        /// <summary>
        /// Accepts optional whitespace, at most one sign, 1 to 20 digits, then optional whitespace
        /// only; anything else, such as "1.5" or "+-3", returns false.
        /// </summary>
        public bool IsValidNumber()
        {
            bool a = false;
            int i = 0, l = data.Length;

            // Whitespace may sit between signs, so "+ -" also reaches the second-sign check and
            // fails.
            while (i < l)
            {
                byte b = data[i];

                if (PdfUtil.IsSpaceChar(b))
                {
                    i++;
                    continue;
                }

                if (b != 0x2B && b != 0x2D) { break; }  // +-

                if (a)
                {
                    return false;
                }

                a = true;
                i++;           
            }

            int c = 0;

            while (i < l )
            {
                if ( !PdfUtil.IsDigitChar(data[i]))
                {
                    break;
                }

                c++;
                i++;
            }

            while (i < l && PdfUtil.IsSpaceChar(data[i]))
            {
                i++;
            }

            // Leftover bytes, no digits, or more than 20 digits reject the text.
            if (i < l || c <= 0 || c > 20)
            {
                return false;
            }

            // Ten digits may exceed the int range: "2147483648" parses above 2147483647 and is
            // rejected, while "2147483647" passes.
            if (c == 10 && StringUtil.ParseLong(GetText())>2147483647)
            {
                return false;
            }
            return true;
        }
        
        private string GetText()
        {
            return StringUtil.BytesToString(GetData());
        }

        /// <summary>
        /// Adds the new field to the document's indirect objects and returns the entry read back at
        /// the index it was appended at.
        /// </summary>
        public static NumericField Create(PdfDocument a)
        {
            NumericField b = new NumericField(a);

            int i = a.IndirectObjects.Count;
            a.IndirectObjects.Add(b);

            return (NumericField)a.IndirectObjects[i];
        }


        private NumericField(PdfDocument a) : base(a, 11)
        { 

        }

        /// <summary>
        /// Parses as a double, rounds to a long, then narrows to int.
        /// </summary>
        public int AsInt()
        {
            return (int)PdfUtil.RoundToLong(AsDouble());
        }

        public void SetInt(int a)
        {
            SetDouble(a);
        }

        public async Task SetIntAsync(int a)
        {
            await SetDoubleAsync(a);
        }

        async Task BaseSetDataAsync(byte[] a)
        {

            await base.SetDataAsync(a);
        }

        public double AsDouble()
        {
            return PdfUtil.ParseDoubleOrDefault(GetText(), 0);
        }

        /// <summary>
        /// Writes the formatted text through the base setter, so this override's parse check is not
        /// run, then has the parent refresh its output.
        /// </summary>
        public void SetDouble(double a)
        {
            byte[] b = StringUtil.GetBytes(PdfUtil.DoubleToText(a));

            base.SetData(b);
            if (parent != null)
            {
                parent.PrepareWrite();
            }
        }

        public async Task SetDoubleAsync(double a)
        {
            byte[] b = StringUtil.GetBytes(PdfUtil.DoubleToText(a));

            await BaseSetDataAsync(b);
            if (parent != null)
            {
                await parent.PrepareAsync();
            }
        }

        /// <summary>
        /// Stores the bytes, then re-parses them only to mark the field as flagged when parsing
        /// throws.
        /// </summary>
        public override void SetData(byte[] a)
        {
            base.SetData(a);

            flagged = false; 

            try
            {
                AsDouble();
            }
            catch (Exception)
            {
                flagged = true;
            } //ignore
        }

        public override async Task SetDataAsync(byte[] a)
        {
            await BaseSetDataAsync(a);

            flagged = false; 

            try
            {
                AsDouble();
            }
            catch (Exception)
            {
                flagged = true;
            } //ignore
        }
    }
}
