/*
 * Builds the dictionary for a CID-keyed PDF font. The base class writes the node first, and
 * WriteAsync then adds each optional entry only when its field differs from its empty or default
 * value. The system info and descriptor objects are written as references, using their position
 * and bit count. The W and W2 arrays are built from CidWidthArray and GlyphRecords, which callers
 * fill before writing.
 */
namespace PdfSigning {
    internal class CidFontWriter : FontDictionary {
        public CidSystemInfo CidSystemInfo;
        public CidFontWriter2 FontDescriptor;
        public int DefaultWidth;
        public int[] VerticalMetrics;
        public CidWidthArray WidthTable = new CidWidthArray();
        public GlyphRecords GlyphRecords = new GlyphRecords();

        public string CidToGidMapPath = "";
        public byte[] CidToGidMapBytes = SecurityProviderBase.EmptyBytes;
        public CidFontWriter() : base(1){

            // Starts at 880 and -1000, the PDF default for DW2, so WriteAsync leaves DW2 out
            // unless a caller changes either value.
            this.VerticalMetrics = new int[2];
            this.VerticalMetrics[0] = 880;
            this.VerticalMetrics[1] = -1000;
        }


        public override async System.Threading.Tasks.Task<ConfigNode> WriteAsync(PdfDocument2 document) {
            PdfArray array = null;
            ConfigNode node = await base.WriteAsync(document);
            if (this.CidSystemInfo != null) {
                await PdfUtil.WriteNamedRefAsync(node, document, this.CidSystemInfo.Position, this.CidSystemInfo.BitCount, "CIDSystemInfo");
            }
            if (this.FontDescriptor != null) {
                await PdfUtil.WriteNamedRefAsync(node, document, this.FontDescriptor.Position, this.FontDescriptor.BitCount, "FontDescriptor");
            }
            // A zero or negative default width writes no DW entry, so the reader's default
            // applies.
            if (this.DefaultWidth > 0) {
                await node.SetIntAsync("DW", this.DefaultWidth, false);
            }
            if (this.WidthTable.Count() > 0) {
                PdfArray widths = await this.WidthTable.BuildAsync(document);
                await node.AddEntryAsync("W", widths);
            }
            // Example: 880 and -1000 write nothing, while 900 and -1000 write DW2 as the array
            // [900 -1000].
            if (this.VerticalMetrics[0] != 880 || this.VerticalMetrics[1] != -1000) {
                array = PdfArray.Create(document.Document);
                await array.SetClosedAsync(true);
                await PdfUtil.WriteIntegerObjectAsync(array, this.VerticalMetrics[0]);
                await PdfUtil.WriteIntegerObjectAsync(array, this.VerticalMetrics[1]);
                await node.AddEntryAsync("DW2", array);
            }
            if (this.GlyphRecords.GetCount() > 0) {
                PdfArray glyphs = await this.GlyphRecords.WriteGlyphsAsync(document);
                await node.AddEntryAsync("W2", glyphs);
            }
            // The bytes take priority over the path: when both are set, only the bytes are
            // written, as a filtered stream, and the path is ignored. With neither set, no
            // CIDToGIDMap entry is written.
            if (this.CidToGidMapBytes.Length > 0) {
                await PdfUtil.WriteFilteredStreamAsync(node, document, this.CidToGidMapBytes, "CIDToGIDMap");
            } else {
                if (this.CidToGidMapPath.Length > 0) {
                    await node.SetTextAsync("CIDToGIDMap", this.CidToGidMapPath, false);
                }
            }
            return node;
        }
    }
}
