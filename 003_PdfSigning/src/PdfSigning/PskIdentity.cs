/*
 * Reads and writes a pre-shared key identity as a two-byte ticket age followed by an identity with
 * a two-byte length. Parse moves the shared offset cell past the bytes it read.
 */
namespace PdfSigning
{
using App.Core;
internal class PskIdentity
{
	public int ObfuscatedTicketAge;
	public bool IsClientSide = true;
	public byte[] Identity = SecurityProviderBase.EmptyBytes;

	public PskIdentity(bool isClientSide) 
	{
		IsClientSide = isClientSide;
	}

	public void Parse(byte[] data, int[] offset)
	{
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		ObfuscatedTicketAge = reader.ReadShort();
		Identity = reader.ReadBytes(reader.ReadShort());
		offset[0] = reader.GetPosition();
	}

	public byte[] Serialize()
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt16(ObfuscatedTicketAge);
		writer.WriteUInt16(Identity.Length);
		if (Identity.Length != 0)
		{
			writer.WriteBytes(Identity);
		}
		return writer.ToArray();
	}
}

}
