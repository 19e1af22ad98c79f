/*
 * Turns font metrics and embedded font programs held in public fields into PDF dictionary nodes:
 * one for a font descriptor and one for CID system info. Each ValidateAsync creates a node on the
 * document, enables it, then writes entries in a fixed order. Required entries are written
 * unconditionally, and optional ones only when their field holds a usable value. Font program
 * bytes become separate streams that the descriptor links to by name.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
    /// <summary>
    /// Callers fill the public fields before ValidateAsync; most numeric fields left at zero and
    /// strings left empty are treated as absent.
    /// </summary>
    internal class FontDescriptor : TransformBase {
      public int FontWeight;
      public int Flags ;
      public int BBoxLeft ;
      public int BBoxRight ;
      public int BBoxBottom ;
      public int BBoxTop ;
      public double ItalicAngle ;
      public int Ascent ;
      public int Descent ;
      public int Leading ;
      public int CapHeight ;
      public int XHeight ;
      public int StemV ;
      public int StemH ;
      public string FontName = "" ;
      public int AvgWidth ;
      public int MaxWidth ;
      public int MissingWidth ;
      public string FontFamily = "" ;
      public string FontStretch = "" ;
      public ByteBuffer2 FontFileBuffer = new ByteBuffer2();
      public ByteBuffer2 FontFile2Buffer = new ByteBuffer2();
      public ByteBuffer2 FontFile3Buffer = new ByteBuffer2();
      public string CharSet = "" ;
      /// <summary>
      /// FontName starts empty, so a new descriptor returns true here until a name is assigned.
      /// </summary>
      public bool HasNoFontName() { return FontName.Length == 0; }
      protected internal async override Task<ConfigNode> ValidateAsync(PdfDocument2 document) {
        var buffer = new ByteBuffer2();
        var node = ConfigNode.Create(document.Document);
        await node.SetEnabledAsync();
        await node.SetTextAsync("Type","FontDescriptor"); // required
        await node.SetTextAsync("FontName",FontName); // required
        if (FontFamily.Length > 0) {PdfUtil.WriteTextString(FontFamily, buffer);await node.SetFromWriterAsync("FontFamily",buffer);} // var bin string
        if (FontStretch.Length > 0) await node.SetTextAsync("FontStretch",FontStretch); // word
        // From here on, optional metrics are written only when greater than zero, so a zero or
        // negative value leaves the entry out; only Ascent and Descent use a nonzero test instead.
        if (FontWeight > 0) await node.SetIntAsync("FontWeight",FontWeight);// long
        await node.SetIntAsync("Flags",Flags); // required
        // The bounding box is always written, since FontBBox is a required entry.
        await node.SetIntQuadAsync("FontBBox",BBoxLeft,BBoxBottom,BBoxRight,BBoxTop); // required  // four longs
        // ItalicAngle is written even when zero, for example 0.0 for an upright font.
        await node.SetDoubleAsync("ItalicAngle",ItalicAngle); // required
        if (Ascent != 0) await node.SetIntAsync("Ascent",Ascent); // can be negative
        if (Descent != 0) await node.SetIntAsync("Descent",Descent); // can be negative
        if (Leading > 0) await node.SetIntAsync("Leading",Leading);
        if (CapHeight > 0) await node.SetIntAsync("CapHeight",CapHeight); 
        if (XHeight > 0) await node.SetIntAsync("XHeight",XHeight);
        if (StemV > 0) await node.SetIntAsync("StemV",StemV);// required for type 1
        if (StemH > 0) await node.SetIntAsync("StemH",StemH);
        if (AvgWidth > 0) await node.SetIntAsync("AvgWidth",AvgWidth);
        if (MaxWidth > 0) await node.SetIntAsync("MaxWidth",MaxWidth);
        if (MissingWidth > 0) await node.SetIntAsync("MissingWidth",MissingWidth);
        // FontFile and FontFile3 go through the shared filtered-stream helper, while FontFile2 is
        // built by hand below so that Length1 can be added.
        if (FontFileBuffer.Count() > 0) await PdfUtil.WriteFilteredStreamAsync(node,document, FontFileBuffer.ToArray(), "FontFile");
        if (FontFile2Buffer.Count() > 0){
          var fontFileStream = PdfStream2.CreateFor(document.Document); // font file stream
          PdfUtil.WriteStreamHeader(document.Document,fontFileStream);
          await fontFileStream.SetStreamDataAsync(FontFile2Buffer.ToArray());    // put data into stream
          // Length1 is set before the flate filter runs, so it holds the raw byte count: a
          // 40000-byte TrueType program gives Length1 40000 whatever its compressed size.
          await fontFileStream.GetDictionary().SetIntAsync("Length1",FontFile2Buffer.Count());  // required!
          await PdfUtil.ApplyFlateFilterAsync(fontFileStream);
          await PdfUtil.WriteNamedObjectAsync(node,document, fontFileStream, "FontFile2"); // truetype entry
          fontFileStream = null;
        }
        if (FontFile3Buffer.Count() > 0) await PdfUtil.WriteFilteredStreamAsync(node,document, FontFile3Buffer.ToArray(), "FontFile3");
        if (CharSet.Length > 0) {
          PdfUtil.WriteTextString(CharSet, buffer);
          await node.SetFromWriterAsync("CharSet",buffer); // var bin string
        }
        return node;
      }
    }
    /// <summary>
    /// Builds the CIDSystemInfo dictionary from Registry, Ordering and Supplement.
    /// </summary>
    internal class CidSystemInfo : TransformBase {
      public string Registry = "" ;
      public string Ordering = "" ;
      public int Supplement ;
      public bool IsRegistryEmpty() { return Registry.Length == 0; }
      /// <summary>
      /// All three entries are written every time, so an empty Registry or Ordering still produces
      /// an entry, and Supplement is written as zero unless set.
      /// </summary>
      protected internal async override Task<ConfigNode> ValidateAsync(PdfDocument2 document) {
        var buffer = new ByteBuffer2();
        var node = ConfigNode.Create(document.Document);
        // seq for cidinfo
        await node.SetEnabledAsync();
        PdfUtil.WriteTextString(Registry, buffer);
        await node.SetFromWriterAsync("Registry", buffer); // var bin string
        PdfUtil.WriteTextString(Ordering,buffer);
        await node.SetFromWriterAsync("Ordering", buffer); // var bin string
        await node.SetIntAsync("Supplement", Supplement); // required

        return node;
      }
    }
}
