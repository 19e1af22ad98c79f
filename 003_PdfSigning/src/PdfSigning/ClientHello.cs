/*
 * Models the body of a client hello: protocol version, 32-byte random, session id, cipher suite
 * list, compression methods and an optional extension block. Parse reads these fields in wire
 * order from the shared offset, and Serialize writes them back in the same order.
 * GetOfferedVersions works out which protocol versions the client accepts, preferring the
 * supported versions extension over the legacy version field.
 */
namespace PdfSigning
{
using System;
using App.Core;
internal class ClientHello
{
	public int Version;
	public byte[] Random = SecurityProviderBase.EmptyBytes;
	public byte[] SessionId = SecurityProviderBase.EmptyBytes;
	public int[] CipherSuites = new int[0];
	public byte[] CompressionMethods = new byte[0];
	public ExtensionList Extensions = new ExtensionList();
	public byte[] ExtraData = SecurityProviderBase.EmptyBytes;

	public void Parse(byte[] data, int[] offset)
	{
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		Version = reader.ReadUInt16();
		Random = reader.ReadBytes(32);
		SessionId = reader.ReadBytes(reader.ReadByte());
		// The list length counts bytes and each suite takes two, so a length of 6 yields 3 suites.
		CipherSuites = new int[reader.ReadUInt16() / 2];
		for (int i = 0; i < CipherSuites.Length; i++)
		{
			CipherSuites[i] = reader.ReadUInt16();
		}
		CompressionMethods = new byte[reader.ReadByte()];
		for (int i = 0; i < CompressionMethods.Length; i++)
		{
			CompressionMethods[i] = reader.ReadByte();
		}
		// The extension block is optional and is read only when at least its two-byte length
		// remains.
		if (reader.Remaining() >= 2)
		{
			Extensions.ReadExtensions(reader);
		}
		offset[0] += reader.GetPosition();
	}

	public byte[] Serialize()
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt16(Version);
		writer.WriteBytes(Random);
		// A null or empty session id is written as a single zero length byte.
		if (SessionId != null && SessionId.Length != 0)
		{
			writer.WriteUInt8(SessionId.Length);
			writer.WriteBytes(SessionId);
		}
		else
		{
			writer.WriteUInt8(0);
		}
		writer.WriteUInt16(CipherSuites.Length * 2);
		for (int i = 0; i < CipherSuites.Length; i++)
		{
			writer.WriteUInt16(CipherSuites[i]);
		}
		writer.WriteUInt8(CompressionMethods.Length);
		for (int i = 0; i < CompressionMethods.Length; i++)
		{
			writer.WriteByte(CompressionMethods[i]);
		}
		writer.WriteBytes(Extensions.WriteExtensions());
		return writer.ToArray();
	}

	public static TlsExtension FindExtensionByType(App.Core.ObjectList extensions, int type)
	{
		for (int i = 0; i < extensions.Count; i++)
		{
			TlsExtension extension = (TlsExtension)extensions[i];
			if (extension.Type == type)
			{
				return extension;
			}
		}
		return null;
	}

	// Get the client supported versions by examining the supported versions extension
	public int[] GetOfferedVersions()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.SupportedVersions);
		if (extension != null)
		{
			return extension.GetVersions();
		}
		// Without the extension, the version field acts as a ceiling: any value of 771 or above
		// yields 771 down to 768, so 772 still gives four entries, and values below 768 give an
		// empty array.
		if (Version >= 771)
		{
			return new int[]{771, 770, 769, 768};
		}
		if (Version == 770)
		{
			return new int[]{770, 769, 768};
		}
		if (Version == 769)
		{
			return new int[]{769, 768};
		}
		if (Version == 768)
		{
			return new int[]{768};
		}
		return new int[0];
	}
}

}
