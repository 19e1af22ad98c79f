/*
 * Adds Type1-style entries to the node built by FontDictionary.WriteAsync, with Subtype Type1 and
 * BaseFont Helvetica as defaults. An encoding object, or failing that an encoding name, is written
 * under Encoding. A descriptor object is written as a reference under FontDescriptor. Each
 * referenced object is transformed into the document first when its Position is still 0. The
 * character range and a Widths array follow only when set.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text;

namespace PdfSigning {
    internal class Type1FontDictionary : FontDictionary {

public EncodingMap Encoding;
internal FontDescriptor DescendantFont;
public int FirstChar;
public int LastChar;
public int[] Widths;

public Type1FontDictionary() : base(FontDictionary.FontKindComposite) {
this.Subtype = "Type1";
this.BaseFont = "Helvetica";
}

internal string EncodingName = "";
internal string FontName = "";

public override async System.Threading.Tasks.Task<ConfigNode> WriteAsync(PdfDocument2 a)
{
ConfigNode fontDict = await base.WriteAsync(a);
if (this.FontName.Length > 0)
await fontDict.SetTextAsync("Name", this.FontName, false);
if (this.Encoding != null) {
// A Position of 0 means the object has not been transformed yet; the reference below uses the
// Position it holds afterwards.
if (this.Encoding.Position == 0) {
await this.Encoding.TransformAsync(a);
}
await PdfUtil.WriteNamedRefAsync(fontDict, a, this.Encoding.Position, this.Encoding.BitCount, "Encoding");
}
else if (this.EncodingName.Length > 0) {
await fontDict.SetTextAsync("Encoding", this.EncodingName, false);
}
if (this.DescendantFont != null) {
if (this.DescendantFont.Position == 0) {
await this.DescendantFont.TransformAsync(a);
}
await PdfUtil.WriteNamedRefAsync(fontDict, a, this.DescendantFont.Position, this.DescendantFont.BitCount, "FontDescriptor");
}
// Both bounds are written when either is positive; for example, FirstChar 0 with LastChar 255
// writes both.
if (this.FirstChar > 0 || this.LastChar > 0) {
await fontDict.SetIntAsync("FirstChar", this.FirstChar, false);
await fontDict.SetIntAsync("LastChar", this.LastChar, false);
}
if (this.Widths != null && this.Widths.Length > 0) {
PdfArray widthsArray = PdfArray.Create(a.Document);
await widthsArray.SetCompleteAsync(false);
widthsArray.SetPrefixChar(' ');
widthsArray.SetEncodedData(SecurityProviderBase.CrLfBytes);
widthsArray.SetStreamData(SecurityProviderBase.EmptyBytes);
// Each width becomes its own numeric field, appended in array order.
for (int i = 0; i < this.Widths.Length; i++) {
NumericField widthValue = NumericField.Create(a.Document);
await widthValue.SetIntAsync(this.Widths[i]);
widthValue.SetEncodedData(SecurityProviderBase.EmptyBytes);
await widthsArray.AddAsync(widthValue);
widthValue = null;
}
// The array is marked complete only after every item is added, and then attached as the Widths
// entry.
await widthsArray.SetCompleteAsync(true);
await fontDict.AddEntryAsync("Widths", widthsArray);
widthsArray = null;
}
return fontDict;
}
    }
}
