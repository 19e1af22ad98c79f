/*
 * Writes a composite font dictionary on top of the base dictionary. It adds an Encoding entry and
 * a DescendantFonts array whose only item refers to the descendant font by its object and
 * generation numbers.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class Type0Font : FontDictionary
    {
        public FontDictionary DescendantFont;
        public string EncodingName = "";
        public byte[] EncodingData = SecurityProviderBase.EmptyBytes;

        public Type0Font() : base(2)
        {
            Subtype = "Type0";
        }

        public override async Task<ConfigNode> WriteAsync(PdfDocument2 a)
        {
            ConfigNode rec = await base.WriteAsync(a);
            // Embedded encoding bytes take priority over EncodingName. When both are empty, no
            // Encoding entry is written.
            if (EncodingData.Length > 0) await PdfUtil.WriteFilteredStreamAsync(rec, a, EncodingData, "Encoding");
            else if (EncodingName.Length > 0) await rec.SetTextAsync("Encoding", EncodingName, false);
            if (DescendantFont != null)
            {
                // A descendant whose ObjectNumber is still 0 is loaded first, so the number pair
                // written below is read after LoadAsync.
                if (DescendantFont.ObjectNumber == 0) await DescendantFont.LoadAsync(a);
                PdfArray fonts = PdfArray.Create(a.Document);
                await fonts.WriteBracketAsync(true);
                Tile reference = Tile.CreateTile(a.Document);
                // The descendant's object and generation numbers are written into the tile that
                // becomes the array's single reference.
                await PdfUtil.WriteNumberPairAsync(a, DescendantFont.ObjectNumber, DescendantFont.GenerationNumber, reference);
                await fonts.AddAsync(reference);
                await rec.AddEntryAsync("DescendantFonts", fonts);
            }
            return rec;
        }
    }
}
