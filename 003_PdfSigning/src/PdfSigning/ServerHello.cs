/*
 * Models the body of a server hello: version, 32-byte random, session id, one chosen cipher suite,
 * one compression method and an optional extension block, parsed and serialized in that order. The
 * getters read the server's selections from the extensions. When an extension is absent they fall
 * back to the legacy field or return -1, null or an empty value.
 */
namespace PdfSigning
{
using System;
using App.Core;
internal class ServerHello
{
	public int Version;
	public int CipherSuite;
	public byte CompressionMethod;
	public byte[] Random = SecurityProviderBase.EmptyBytes;
	public byte[] SessionId = SecurityProviderBase.EmptyBytes;
	public ExtensionList Extensions = new ExtensionList();

	public void Parse(byte[] data, int[] offset)
	{
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		Version = reader.ReadUInt16();
		Random = reader.ReadBytes(32);
		SessionId = reader.ReadBytes(reader.ReadByte());
		CipherSuite = reader.ReadUInt16();
		CompressionMethod = reader.ReadByte();
		// Extensions are optional and are read only if their two-byte length is still available.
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
		if (SessionId != null && SessionId.Length != 0)
		{
			writer.WriteUInt8(SessionId.Length);
			writer.WriteBytes(SessionId);
		}
		else
		{
			writer.WriteUInt8(0);
		}
		writer.WriteUInt16(CipherSuite);
		writer.WriteByte(CompressionMethod);
		writer.WriteBytes(Extensions.WriteExtensions());
		return writer.ToArray();
	}

	public bool HasExtension(int type)
	{
		return Extensions.HasExtension(type);
	}

	/// <summary>
	/// A supported versions extension overrides the legacy field, so a hello with version 771 and a
	/// selected 772 reports 772.
	/// </summary>
	public int GetNegotiatedVersion()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.SupportedVersions);
		if (extension != null)
		{
			return extension.GetSelectedVersion();
		}
		return Version;
	}

	public string GetVersionName()
	{
		int version = GetNegotiatedVersion();
		switch (version)
		{
			case 772:
				return "TLS1.3";
			case 771:
				return "TLS1.2";
			case 770:
				return "TLS1.1";
			case 769:
				return "TLS1.0";
			case 768:
				return "SSL3.0";
			default:
				// Codes missing from the table are shown in parentheses, so 773 gives Unknown
				// (773).
				return "Unknown (" + GetNegotiatedVersion().ToString() + ")";
		}
	}

	public string GetCipherSuiteName()
	{
		return PdfSigning.CipherSuite.GetSuiteName(CipherSuite);
	}

	public string GetAlpnProtocols()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.ApplicationProtocols);
		if (extension != null)
		{
			return extension.GetProtocolNames();
		}
		return "";
	}

	/// <summary>
	/// Returns -1 when the extension is absent, otherwise the two-byte index stored in it.
	/// </summary>
	public int GetSelectedPskIndex()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.PreSharedKey);
		if (extension != null)
		{
			return extension.GetPreSharedKeyIndex();
		}
		return -1;
	}

	public int GetKeyShareGroup()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.KeyShare);
		if (extension != null)
		{
			return extension.GetSelectedKeyShareGroup();
		}
		return -1;
	}

	/// <summary>
	/// Reads the single group-and-key layout written by SetKeyShare, not the list layout.
	/// </summary>
	public KeyShareEntry GetKeyShareEntry()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.KeyShare);
		if (extension != null)
		{
			return extension.GetSelectedKeyShare();
		}
		return null;
	}

	public byte[] GetCookie()
	{
		TlsExtension extension = Extensions.FindExtension(TlsExtension.Cookie);
		if (extension != null)
		{
			return extension.GetCookie();
		}
		return SecurityProviderBase.EmptyBytes;
	}
}

}
