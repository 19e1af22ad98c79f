/*
 * Extends the base font descriptor's node with an optional Lang text entry and an optional CIDSet
 * filtered stream, each written only when its value is non-empty.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PdfSigning {
    internal class CidFontWriter2 : FontDescriptor {

protected internal async override System.Threading.Tasks.Task<ConfigNode> ValidateAsync(PdfDocument2 a)
{
ConfigNode node;
node = await base.ValidateAsync(a);
if (this.Language.Length > 0) {
await node.SetTextAsync("Lang", this.Language, false);
}
if (this.CidSet.Length > 0) {
await PdfUtil.WriteFilteredStreamAsync(node, a, this.CidSet, "CIDSet");
}
return node;
}

public string Language = "";
/// <summary>
/// Starts as the empty byte array, so CIDSet is omitted unless bytes are assigned.
/// </summary>
public byte[] CidSet = SecurityProviderBase.EmptyBytes;
    }
}
