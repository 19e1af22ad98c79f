/*
 * Adds to the PDF stream class one step that appends a single line-feed byte to non-empty stream
 * data and then rewrites the Length entry of the stream dictionary.
 */
using SBPDFCore;
using System.Linq;

namespace Solrabex.Hsm.Core.Pdf
{
    public class CustomPdfStream : TElPDFStream
    {
        public CustomPdfStream(TElPDFFile Owner) : base(Owner) {}
        
        public void AppendLineFeed()
        {
            // A null or empty stream leaves the object untouched, and so does a missing
            // dictionary.
            if (this.Stream is null || !this.Stream.Any()) return;
            if (this.Dict is null) return;

            int l = this.Stream.Length;
            byte[] newStream = new byte[l + 1];
            newStream[l] = 10; //add lf
            this.Stream.CopyTo(newStream, 0);
            this.Stream = newStream;
            // Length is set to l, the byte count from before the line feed was added, so the added
            // byte is not counted.
            this.Dict.SetItemByName("Length", new TElPDFReal(this.FFile) { IntValue = l });
        }
    }
}
