/*
 * Holds the fields of a PDF font dictionary and turns them into a document object. WriteAsync
 * builds a node with Type Font, Subtype, BaseFont and an optional ToUnicode stream. LoadAsync
 * passes that node, with the stored object and generation numbers, to the document's
 * CreateSignatureAsync. It then keeps the numbers the returned stream carries, so a later call
 * reuses them.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PdfSigning {
    internal class FontDictionary : DocumentBase {

public FontDictionary(int a) {
this.kind = a;
}

public int GetKind() {
return this.kind;
}

/// <summary>
/// True when Subtype or BaseFont is still the empty string.
/// </summary>
public bool IsIncomplete() {
return this.Subtype.Length == 0 || this.BaseFont.Length == 0;
}

public async System.Threading.Tasks.Task<PdfStream4> LoadAsync(PdfDocument2 a)
{
ConfigNode node = await this.WriteAsync(a);
PdfStream4 stream;
stream = await a.CreateSignatureAsync(node, this.ObjectNumber, this.GenerationNumber);
this.ObjectNumber = stream.ObjectNumber;
this.GenerationNumber = stream.GenerationNumber;
return stream;
}

public const int FontKindSimple = 1;
public const int FontKindTrueType = 2;
public const int FontKindComposite = 3;

int kind;
public int ObjectNumber;
public int GenerationNumber;
public string Subtype = "";
public string BaseFont = "";
public string FontFileName = "";
public string ToUnicodeData = "";

public virtual async System.Threading.Tasks.Task<ConfigNode> WriteAsync(PdfDocument2 a)
{
ConfigNode node = ConfigNode.Create(a.Document);
await node.SetTextAsync("Type", "Font", false);
await node.SetTextAsync("Subtype", this.Subtype, false);
await node.SetTextAsync("BaseFont", this.BaseFont, false);
// The text is converted to bytes and written as a filtered ToUnicode stream only when it is
// non-empty.
if (this.ToUnicodeData.Length > 0)
await PdfUtil.WriteFilteredStreamAsync(node, a, StringUtil.ToBytes(this.ToUnicodeData), "ToUnicode");
await node.SetEnabledAsync(true);
return node;
}
    }
}
