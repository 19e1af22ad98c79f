/*
 * Reads and writes a session ticket body in the TLS 1.3 layout: lifetime, age add value, nonce
 * with a one-byte length, ticket with a two-byte length, then extensions. When IsTls13Format is
 * false, Parse reads nothing and Serialize returns an empty array. The early data limit is stored
 * as an early data extension inside Extensions.
 */
namespace PdfSigning
{
using App.Core;
internal class NewSessionTicket
{
	public int TicketAgeAdd;

	public bool IsTls13Format = true;
	public int TicketLifetime = 604800; // a week, in seconds

	public byte[] TicketNonce = SecurityProviderBase.EmptyBytes;
	public byte[] Ticket = SecurityProviderBase.EmptyBytes;
	public ExtensionList Extensions = new ExtensionList();

	public NewSessionTicket(bool isTls13Format)
	{
		IsTls13Format = isTls13Format;
		// A fresh random four-byte age add value is set here, and Parse overwrites it with the
		// received one.
		TicketAgeAdd = StringUtil.BytesToInt32(CryptoEngine.GenerateRandomBytes(4), 0, 4);
	}

	public void SetMaxEarlyDataSize(int size)
	{
		// Creates the early data extension if it is absent, then overwrites its data with the
		// four-byte size.
		Extensions.GetOrCreateExtension(TlsExtension.EarlyData, true).SetMaxEarlyData(size);
	}

	public int GetMaxEarlyDataSize()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.EarlyData);
		if (extension != null)
		{
			return extension.GetMaxEarlyData();
		}
		return 0;
	}

	public void Parse(byte[] data, int[] offset)
	{
		int length = 0;
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		if (IsTls13Format)
		{
			TicketLifetime = reader.ReadInt32();
			TicketAgeAdd = reader.ReadInt32();
			length = reader.ReadByte();
			if (length > 0)
			{
				TicketNonce = reader.ReadBytes(length);
			}
			length = reader.ReadShort();
			Ticket = reader.ReadBytes(length);
			Extensions.ReadExtensions(reader);
		}
		offset[0] = (offset[0] + reader.GetPosition());
	}

	public byte[] Serialize()
	{
		TlsBuffer writer = new TlsBuffer();
		if (IsTls13Format)
		{
			writer.WriteInt32(TicketLifetime);
			writer.WriteInt32(TicketAgeAdd);
			writer.WriteUInt8(TicketNonce.Length);
			if (TicketNonce.Length != 0)
			{
				writer.WriteBytes(TicketNonce);
			}
			writer.WriteUInt16(Ticket.Length);
			writer.WriteBytes(Ticket);
			writer.WriteBytes(Extensions.WriteExtensions());
		}
		return writer.ToArray();
	}
}

}
