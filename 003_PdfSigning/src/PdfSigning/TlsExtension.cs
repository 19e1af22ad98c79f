/*
 * Holds one TLS extension as a type code plus raw data bytes, with typed setters and getters that
 * build or read the data for the types it knows. Each setter also sets Type, so calling one
 * changes what the extension is. Lists are written with a one- or two-byte byte-count prefix
 * through SetLengthPrefixedData. Single values (selected version, selected key share, pre-shared
 * key index and early data size) are stored without a prefix. Getters decode Data directly and
 * assume it was built in the matching form.
 */
namespace PdfSigning
{
using System;
using App.Core;
internal class TlsExtension
{
    #region Variables

    public const int ServerName = 0;

    public const int MaxFragmentLength = 1;
    public const int SupportedGroups = 10;
    public const int EcPointFormats = 11;
    public const int SignatureAlgorithms = 13;
    public const int UseSrtp = 14;
    public const int Heartbeat = 15;
    public const int ApplicationProtocols = 16;
    public const int ClientCertificateType = 19;
    public const int ServerCertificateType = 20;
    public const int ExtendedMasterSecret = 23;
    public const int SessionTicket = 35;
    public const int PreSharedKey = 41;
    public const int EarlyData = 42;
    public const int SupportedVersions = 43;
    public const int Cookie = 44;
    public const int PskKeyExchangeModes = 45;
    public const int CertificateAuthorities = 47;
    public const int OidFilters = 48;
    public const int PostHandshakeAuth = 49;
    public const int SignatureAlgorithmsCert = 50;
    public const int KeyShare = 51;

    public const int RenegotiationInfo = 65281;

    public const int QuicTransportParameters = 57;

    public int Type;
    public byte[] Data = SecurityProviderBase.EmptyBytes;

                #endregion

    public TlsExtension()
	{
	}

	public TlsExtension(int type, byte[] data)
	{
		Type = type;
		Data = data;
	}

	/// <summary>
	/// A lengthSize of 1 or 2 prefixes the data with its length; any other value stores the data
	/// unprefixed.
	/// </summary>
	public TlsExtension(int type, byte[] data, int lengthSize)
	{
		Type = type;
		SetLengthPrefixedData(data, lengthSize);
	}

	public string GetTypeName()
	{
		switch (Type)
		{
			case TlsExtension.SupportedVersions:
				return "SupportedVersions";
			case TlsExtension.SupportedGroups:
				return "SupportedGroups";
			case TlsExtension.KeyShare:
				return "KeyShare";
			case TlsExtension.Cookie:
				return "Cookie";
			case TlsExtension.ServerName:
				return "ServerName";
			case TlsExtension.SignatureAlgorithms:
				return "SignatureAlgorithm";
			case TlsExtension.ApplicationProtocols:
				return "ALPN";
			case TlsExtension.QuicTransportParameters:
				return "QUICTransportsParameter";
			case TlsExtension.ExtendedMasterSecret:
				return "ExtendedMasterSecret";
			case TlsExtension.PreSharedKey:
				return "PreSharedKey";
			case TlsExtension.SessionTicket:
				return "SessionTicket";
			default:
				// Types outside this table, including some constants above, are named by number,
				// such as Unknown(45).
				return "Unknown(" + Convert.ToString(Type) + ")";
		}
	}

	public int[] GetVersions()
	{
		if (Type == TlsExtension.SupportedVersions)
		{
			TlsBuffer reader = new TlsBuffer(Data);
			// The first byte counts bytes at two per version, so a length of 4 yields two
			// versions; any other type gives an empty array.
			int[] versions = new int[(reader.ReadByte() / 2)];
			for (int i = 0; i < versions.Length; i++)
			{
				// The mask keeps only the low 16 bits, so each version is non-negative even if
				// ReadShort sign-extends.
				versions[i] = (int)(reader.ReadShort()) & 65535;
			}
			return versions;
		}
		return new int[0];
	}

	public void SetVersions(App.Core.ObjectList versions)
	{
		TlsBuffer writer = new TlsBuffer();

		for (int i = 0; i < versions.Count; i++)
		{
			writer.WriteUInt16((int)versions[i]);
		}
		Type = SupportedVersions;
		// This is the list form: a one-byte byte count before the two-byte versions, so 772 and
		// 771 become 04, 03 04, 03 03.
		SetLengthPrefixedData(writer.ToArray(), 1);
	}

	public void SetSelectedVersion(int version)
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt16(version);
		Type = SupportedVersions;
		Data = writer.ToArray();
	}

	public int GetSelectedVersion()
	{
		if (Type == SupportedVersions)
		{
			// Reads the two bytes written by SetSelectedVersion, so Data must hold at least two
			// bytes.
			return (Data[0] & 255) << 8 | Data[1];
		}
		return 0;
	}

	public string GetProtocolNames()
	{
		if (Type == ApplicationProtocols)
		{
			string names = "";
			TlsBuffer reader = new TlsBuffer(Data);
			int remaining = reader.ReadUInt16();
			while (remaining > 0)
			{
				int length = reader.ReadByte();
				if (names.Length > 0)
				{
					names = names + ",";
				}
				names = names + StringUtil.BytesToString(reader.ReadBytes(length));
				// Each name consumes its length byte plus its bytes, so a two-character name
				// lowers remaining by 3.
				remaining = remaining - length - 1;
			}
			return names;
		}
		return "";
	}

	public void SetProtocolNames(string protocols)
	{
		string[] names = StringUtil.SplitString(protocols, ",");
		TlsBuffer writer = new TlsBuffer();
		for (int i = 0; i < names.Length; i++)
		{
			// Names longer than 255 are skipped because each name's length must fit in one byte.
			if (names[i].Length <= 255)
			{
				writer.WriteByte((byte)(names[i].Length & 255));
				writer.WriteBytes(StringUtil.GetBytes(names[i]));
			}
		}
		Type = ApplicationProtocols;
		SetLengthPrefixedData(writer.ToArray(), 2);
	}

	public void SetSupportedGroups(App.Core.ObjectList groups)
	{
		TlsBuffer writer = new TlsBuffer();
		for (int i = 0; i < groups.Count; i++)
		{
			writer.WriteUInt16((int)groups[i]);
		}
		Type = SupportedGroups;
		SetLengthPrefixedData(writer.ToArray(), 2);
	}

	public App.Core.ObjectList GetSupportedGroups()
	{
		App.Core.ObjectList groups = new App.Core.ObjectList();

		// The two-byte prefix is stripped first, and then every remaining pair of bytes is one
		// group.
		TlsBuffer reader = new TlsBuffer(ReadLengthPrefixedData(Data, 2));
		while (reader.Remaining() > 0)
		{
			groups.Add((int)reader.ReadShort());
		}
		return groups;
	}

	public void SetKeyShares(App.Core.ObjectList groups, App.Core.ObjectList keys)
	{
		TlsBuffer writer = new TlsBuffer();
		for (int i = 0; i < groups.Count; i++)
		{
			writer.WriteUInt16((int)groups[i]);
			// groups and keys are parallel lists, so keys needs at least as many entries as
			// groups.
			writer.WriteUInt16(((byte[])keys[i]).Length);
			writer.WriteBytes((byte[])keys[i]);
		}
		Type = KeyShare;
		SetLengthPrefixedData(writer.ToArray(), 2);
	}

	public void SetKeyShare(int group, byte[] key)
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt16(group);
		writer.WriteUInt16(key.Length);
		if (key.Length != 0)
		{
			writer.WriteBytes(key);
		}
		Type = KeyShare;
		// This is the single form: one group and key without the outer list length that
		// SetKeyShares adds.
		Data = writer.ToArray();
	}

	public void SetCookie(byte[] cookie)
	{
		Type = Cookie;
		SetLengthPrefixedData(cookie, 2);
	}

	public byte[] GetCookie()
	{
		return ReadLengthPrefixedData(Data, 2);
	}

	public void SetServerName(string name)
	{
		byte[] nameBytes = StringUtil.GetStringBytes(name);
		TlsBuffer writer = new TlsBuffer();
		// The name list holds one entry, a name type byte 0 followed by a name with a two-byte
		// length, so the list length is the name plus 3: an 11-byte name gives 14.
		writer.WriteUInt16(nameBytes.Length + 1 + 2);
		writer.WriteUInt8(0);
		writer.WriteUInt16(nameBytes.Length);
		writer.WriteBytes(nameBytes);
		Type = ServerName;
		Data = writer.ToArray();
	}

	public void SetSignatureAlgorithmNames(string algorithms)
	{
		string[] names = StringUtil.SplitTokens(algorithms, ",", true, false);
		TlsBuffer writer = new TlsBuffer();
		for (int i = 0; i < names.Length; i++)
		{
			writer.WriteUInt16(TlsConstants.GetSignatureSchemeId(names[i]));
		}
		Type = SignatureAlgorithms;
		SetLengthPrefixedData(writer.ToArray(), 2);
	}

	public App.Core.ObjectList GetSignatureAlgorithms()
	{
		App.Core.ObjectList algorithms = new App.Core.ObjectList();

		TlsBuffer reader = new TlsBuffer(Data);
		// The byte count is halved to get the entry count, at two bytes per scheme.
		int count = reader.ReadShort() / 2;
		for (int i = 0; i < count; i++)
		{
			algorithms.Add((int)reader.ReadShort());
		}
		return algorithms;
	}

	public string GetSignatureAlgorithmNames()
	{
		string names = "";

		TlsBuffer reader = new TlsBuffer(Data);
		int count = reader.ReadShort() / 2;
		for (int i = 0; i < count; i++)
		{
			names = names + TlsConstants.GetSignatureSchemeName(reader.ReadShort()) + ",";
		}
		// Drops the trailing comma left after the last name.
		if (names.Length != 0)
		{
			return StringUtil.Substring(names, 0, names.Length - 1);
		}
		return "";
	}

	public void SetPreSharedKeyIndex(int index)
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteUInt16(index);
		Type = PreSharedKey;
		Data = writer.ToArray();
	}

	/// <summary>
	/// Reads the two-byte index written by SetPreSharedKeyIndex.
	/// </summary>
	public int GetPreSharedKeyIndex()
	{
		TlsBuffer reader = new TlsBuffer(Data);
		return reader.ReadShort();
	}

	public System.Collections.Generic.List<KeyShareEntry> GetKeyShareEntries()
	{
		System.Collections.Generic.List<KeyShareEntry> entries = new System.Collections.Generic.List<KeyShareEntry>();
		TlsBuffer reader = new TlsBuffer(Data);
		// The leading two-byte list length is skipped, and entries are then read until the data
		// ends.
		reader.ReadShort();
		while (reader.Remaining() > 0)
		{
			KeyShareEntry entry = new KeyShareEntry();
			entry.Group = reader.ReadShort();
			entry.KeyExchange = reader.ReadBytes(reader.ReadShort());
			entries.Add(entry);
		}
		return entries;
	}

	public int GetSelectedKeyShareGroup()
	{
		TlsBuffer reader = new TlsBuffer(Data);
		// Reads only the group code at the start of the single key share.
		return reader.ReadShort();
	}

	public KeyShareEntry GetSelectedKeyShare()
	{
		KeyShareEntry entry = new KeyShareEntry();
		TlsBuffer reader = new TlsBuffer(Data);
		entry.Group = reader.ReadShort();
		entry.KeyExchange = reader.ReadBytes(reader.ReadShort());
		return entry;
	}

	public void SetMaxEarlyData(int size)
	{
		TlsBuffer writer = new TlsBuffer();
		writer.WriteInt32(size);
		Type = EarlyData;
		Data = writer.ToArray();
	}

	public int GetMaxEarlyData()
	{
		TlsBuffer reader = new TlsBuffer(Data);
		// Data must hold the four-byte value written by SetMaxEarlyData.
		return reader.ReadInt32();
	}

	private void SetLengthPrefixedData(byte[] data, int lengthSize)
	{
		TlsBuffer writer = new TlsBuffer();

		// Only sizes 1 and 2 add a prefix; other sizes copy the data unchanged.
		if (lengthSize == 1)
		{
			writer.WriteUInt8(data.Length);
		}
		if (lengthSize == 2)
		{
			writer.WriteUInt16(data.Length);
		}
		writer.WriteBytes(data);
		Data = writer.ToArray();
	}

	private byte[] ReadLengthPrefixedData(byte[] data, int lengthSize)
	{
		TlsBuffer reader = new TlsBuffer(data);
		if (lengthSize == 1)
		{
			return reader.ReadBytes(reader.ReadByte());
		}
		if (lengthSize == 2)
		{
			return reader.ReadBytes(reader.ReadShort());
		}
		// Any other size gives an empty array.
		return SecurityProviderBase.EmptyBytes;
	}

	public override string ToString()
	{
		return GetTypeName();
	}
}

}
