/*
 * Holds one key share: a group code, which is -1 when unset, and its key bytes.
 */
namespace PdfSigning
{
using App.Core;
internal class KeyShareEntry
{
	public int Group = -1;
	public byte[] KeyExchange = SecurityProviderBase.EmptyBytes;
}

}
