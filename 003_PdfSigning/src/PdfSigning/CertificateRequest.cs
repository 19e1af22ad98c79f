/*
 * Reads and writes the body of a certificate request: a request context with a one-byte length,
 * followed by an extension block with a two-byte length. Parse moves the shared offset cell past
 * the bytes it consumed.
 */
namespace PdfSigning
{
using App.Core;
internal class CertificateRequest
{
	public byte[] RequestContext = SecurityProviderBase.EmptyBytes;
	public ExtensionList Extensions = new ExtensionList();

	public void Parse(byte[] data, int[] offset)
	{
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		RequestContext = reader.ReadBytes(reader.ReadByte());
		Extensions.ReadExtensions(reader);
		offset[0] = reader.GetPosition();
	}

	public byte[] Serialize()
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt8(RequestContext.Length);
		if (RequestContext.Length != 0)
		{
			writer.WriteBytes(RequestContext);
		}
		writer.WriteBytes(Extensions.WriteExtensions());
		return writer.ToArray();
	}
}

}
