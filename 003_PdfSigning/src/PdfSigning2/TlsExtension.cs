using App.CertificateStorage;
using System.Collections.Generic;

namespace PdfSigning2
{
    /// <summary>
    /// A class that encapsulates an individual TLS extension (name/value).
    /// </summary>
    internal class TlsExtension
    {
        // TLS specific extensions

        public const int ServerName = 0;
        /// <summary>
        /// Values are the 16-bit extension type codes written on the wire by
        /// ExtensionList.Serialize.
        /// </summary>
        public const int MaxFragmentLength = 1;
        public const int SupportedGroups = 10;
        public const int EcPointFormats = 11;
        public const int SignatureAlgorithms = 13;
        public const int UseSrtp = 14;
        public const int Heartbeat = 15;
        public const int Alpn = 16;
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

        /// <summary>
        /// Does not fit the 0-51 run above; it is still written as two bytes.
        /// </summary>
        public const int RenegotiationInfo = 0xff01;

        public const int QuicTransportParameters = 0x39; // QUIC transports parameter

        /// <summary>
        /// Written with WriteUInt16, so only the low 16 bits reach the wire.
        /// </summary>
        public int extensionType;
        /// <summary>
        /// Holds the extension body only; the type and the two-byte body length are added by
        /// ExtensionList.Serialize.
        /// </summary>
        public byte[] data = PdfConstants.EmptyBytes;

        public TlsExtension() { }

        public TlsExtension(int type, byte[] value)
        {
            extensionType = type;
            data = value;
        }

        /// <summary>
        /// prefixSize is 1 or 2; any other value stores the value with no length prefix at all.
        /// </summary>
        public TlsExtension(int type, byte[] value, int prefixSize)
        {
            extensionType = type;
            SetLengthPrefixed(value, prefixSize);
        }

        /// <summary>
        /// Gets a string representation for the current extension type
        /// </summary>
        public string GetExtensionName()
        {
            // Names only the types this code builds or reads; any other type prints as Unknown(n).
            switch (extensionType)
            {
                case SupportedVersions:
                    return "SupportedVersions";
                case SupportedGroups:
                    return "SupportedGroups";
                case KeyShare:
                    return "KeyShare";
                case Cookie:
                    return "Cookie";
                case ServerName:
                    return "ServerName";
                case SignatureAlgorithms:
                    return "SignatureAlgorithm";
                case Alpn:
                    return "ALPN";
                case QuicTransportParameters:
                    return "QUICTransportsParameter";
                case ExtendedMasterSecret:
                    return "ExtendedMasterSecret";
                case PreSharedKey:
                    return "PreSharedKey";
                case SessionTicket:
                    return "SessionTicket";
                default:
                    return "Unknown(" + extensionType + ")";
            }
        }

        /// <summary>
        /// For Supported Versions extension messages sent by a client.
        /// Gets the list of versions.
        /// </summary>
        /// <returns>the supported versions</returns>
        public int[] ReadVersionList()
        {
            // Layout is a one-byte byte count followed by two-byte versions, so a count of 6
            // yields three versions. An odd count drops its last byte.
            if (extensionType == SupportedVersions)
            {
                PacketBuffer uiBuffer = new PacketBuffer(this.data);
                int[] versions = new int[uiBuffer.ReadByte() / 2];
                for (int i = 0; i < versions.Length; i++)
                {
                    // The mask turns a version read as a signed 16-bit value into its unsigned
                    // form.
                    versions[i] = uiBuffer.ReadInt16() & 0xffff;
                }
                return versions;
            }
            // Any other extension type yields an empty list rather than an error.
            return new int[0];
        }

        /// <summary>
        /// For Supported Versions extension messages sent by a client.
        /// Sets the list of versions supported by the client
        /// </summary>
        /// <param name="versions">the versions to set using SSL version numbers</param>
        public void SetVersions(ObjectList versions)
        {
            // Each entry of versions must be a boxed int; the list gets a one-byte length prefix,
            // so at most 127 versions fit.
            PacketBuffer uiBuffer = new PacketBuffer();
            for (int i = 0; i < versions.Count; i++)
            {
                uiBuffer.WriteUInt16((int)versions[i]);
            }
            extensionType = SupportedVersions;
            SetLengthPrefixed(uiBuffer.ToArray(), 1);
        }

        /// <summary>
       /// For Supported Versions extension messages sent by a server.
       /// </summary>
       /// <param name="version">the version to set using SSL version numbers</param>
        public void SetSelectedVersion(int version)
        {
            // A server sends a single two-byte version with no length prefix, unlike the client
            // list.
            PacketBuffer uiBuffer = new PacketBuffer();
            uiBuffer.WriteUInt16(version);
            extensionType = SupportedVersions;
            data = uiBuffer.ToArray();
        }

        /// <summary>
        /// For Supported Versions extension messages sent by a server.
        /// The selected version to use for the connection.
        /// </summary>
        /// <returns>the selected version</returns>
        public int GetSelectedVersion()
        {
            if (extensionType == SupportedVersions)
            {
                // Reads the first two bytes as big-endian; data must hold at least two bytes.
                return ((data[0] & 0xff) << 8) | data[1];
            }
            return 0;
        }

        /// <summary>
        /// For ALPN extension messages sent by a server.
        /// The selected alpn protocol.
        /// </summary>
        /// <returns>the selected protocol</returns>
        public string GetAlpnProtocols()
        {
            if (extensionType == Alpn)
            {
                string protocols = "";
                PacketBuffer uiBuffer = new PacketBuffer(data);
                // remaining is the total byte length of the protocol list; each entry uses one length byte
                // plus its name bytes.
                int remaining = uiBuffer.ReadUInt16();
                while (remaining > 0)
                {
                    int length = (int)uiBuffer.ReadByte();
                    if (protocols.Length > 0)
                    {
                        protocols += ",";
                    }
                    protocols += StringHelper.Latin1Text(uiBuffer.ReadBytes(length));
                    // For "h2" with a total of 3, remaining drops by 2 + 1 and the loop ends. Totals that
                    // do not match the entries keep the loop reading past the list.
                    remaining -= length + 1;
                }
                return protocols;
            }
            return "";
        }

        /// <summary>
        /// For ALPN extension messages sent by a client.
        /// The supported protocols offered by the client.
        /// </summary>
        /// <param name="protocols">the alpn protocols</param>
        public void SetAlpnProtocols(string protocols)
        {
            // The names are split on commas and written in the given order.
            string[] array = StringHelper.SplitUntrimmed(protocols, ",");

            PacketBuffer uiBuffer = new PacketBuffer();
            for (int i = 0; i < array.Length; i++)
            {
                // Names longer than 255 characters are dropped without notice, because their
                // length must fit in one byte.
                if (array[i].Length <= 255)
                {
                    // The length byte counts characters, while the bytes come from GetBytes; they
                    // agree only when each character encodes to one byte.
                    uiBuffer.AppendByte((byte)(array[i].Length & 0xff));
                    uiBuffer.WriteBytes(StringHelper.GetBytes(array[i]));
                }
            }

            extensionType = Alpn;
            SetLengthPrefixed(uiBuffer.ToArray(), 2);
        }

        public void SetSupportedGroups(ObjectList groups)
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            for (int i = 0; i < groups.Count; i++)
            {
                uiBuffer.WriteUInt16((int)groups[i]);
            }
            extensionType = SupportedGroups;
            SetLengthPrefixed(uiBuffer.ToArray(), 2);
        }

        public ObjectList GetSupportedGroups()
        {
            ObjectList alElements = new ObjectList();
            PacketBuffer uiBuffer = new PacketBuffer(this.ReadLengthPrefixed(data, 2));
            while (uiBuffer.GetRemainingLength() > 0)
            {
                alElements.Add((int)uiBuffer.ReadInt16());
            }
            return alElements;
        }

        /// <summary>
        /// groups and keyExchanges are parallel lists; keyExchanges must have at least as many
        /// entries as groups, or the loop indexes past its end.
        /// </summary>
        public void SetKeyShares(ObjectList groups, ObjectList keyExchanges)
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            for (int i = 0; i < groups.Count; i++)
            {
                uiBuffer.WriteUInt16((int)groups[i]);
                uiBuffer.WriteUInt16(((byte[])keyExchanges[i]).Length);
                uiBuffer.WriteBytes((byte[])keyExchanges[i]);
            }
            extensionType = KeyShare;
            SetLengthPrefixed(uiBuffer.ToArray(), 2);
        }

        /// <summary>
        /// The single-entry form has no outer list length. Servers send key shares in this form,
        /// and GetKeyShareEntry reads it.
        /// </summary>
        public void SetKeyShare(int group, byte[] keyExchange)
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            uiBuffer.WriteUInt16(group);
            uiBuffer.WriteUInt16(keyExchange.Length);
            if (keyExchange.Length != 0)
            {
                uiBuffer.WriteBytes(keyExchange);
            }
            extensionType = KeyShare;
            data = uiBuffer.ToArray();
        }

        public void SetCookie(byte[] cookie)
        {
            extensionType = Cookie;
            SetLengthPrefixed(cookie, 2);
        }

        public byte[] GetCookie()
        {
            return ReadLengthPrefixed(data, 2);
        }

        public void SetServerName(string hostName)
        {
            byte[] sniBytes = StringHelper.Latin1Bytes(hostName);
            PacketBuffer uiBuffer = new PacketBuffer();
            // The outer length counts the name-type byte (1), the name length (2) and the name. A
            // 9-byte host gives 12.
            uiBuffer.WriteUInt16(sniBytes.Length + 1 + 2);
            // Name type 0 is a host name.
            uiBuffer.WriteByte(0);
            uiBuffer.WriteUInt16(sniBytes.Length);
            uiBuffer.WriteBytes(sniBytes);
            extensionType = ServerName;
            data = uiBuffer.ToArray();
        }

        public void SetSignatureAlgorithms(string algorithms)
        {
            string[] names = StringHelper.Split(algorithms, ",", true, false);
            PacketBuffer uiBuffer = new PacketBuffer();
            for (int n = 0; n < names.Length; n++)
            {
                // Each name is mapped to its two-byte code by TlsConstants.GetSignatureSchemeId. The name handling
                // comes from the Split options.
                uiBuffer.WriteUInt16(TlsConstants.GetSignatureSchemeId(names[n]));
            }
            extensionType = SignatureAlgorithms;
            SetLengthPrefixed(uiBuffer.ToArray(), 2);
        }

        /// <summary>
        /// Gets the list of 16-bit identifiers held in this extension.
        /// </summary>
        /// <returns>the list of identifiers</returns>
        public ObjectList GetIdentifierList()
        {
            ObjectList alElements = new ObjectList();

            PacketBuffer uiBuffer = new PacketBuffer(data);
            // The leading length is in bytes, so it is halved to get the count of two-byte
            // identifiers.
            int count = uiBuffer.ReadInt16() / 2;
            for (int i = 0; i < count; i++)
            {
                alElements.Add((int)uiBuffer.ReadInt16());
            }
            return alElements;
        }

        /// <summary>
        /// Gets the signature algorithm names held in this extension.
        /// </summary>
        /// <returns>a comma separated list of signature algorithm names</returns>
        public string GetSignatureAlgorithmNames()
        {
            string names = "";
            PacketBuffer uiBuffer = new PacketBuffer(data);
            int count = uiBuffer.ReadInt16() / 2;
            for (int i = 0; i < count; i++)
            {
                names += TlsConstants.GetSignatureSchemeName(uiBuffer.ReadInt16()) + ",";
            }

            if (names.Length != 0)
            {
                // Strips the trailing comma added after the last name.
                return StringHelper.SubstringBetween(names, 0, names.Length - 1);
            }
            return "";
        }

        /// <summary>
        /// For Pre-Shared Key extension messages sent by a server.
        /// </summary>
        /// <param name="index">the selected identity index</param>
        public void SetPskSelectedIndex(int index) {
            PacketBuffer uiBuffer = new PacketBuffer();
            uiBuffer.WriteUInt16(index);
            extensionType = PreSharedKey;
            data = uiBuffer.ToArray();
        }

        /// <summary>
        /// Gets the selected PSK identity index
        /// </summary>
        /// <returns>the selected identity index</returns>
        public int GetPskSelectedIndex()
        {
            // Expects a server-form extension that holds only a two-byte index.
            PacketBuffer uiBuffer = new PacketBuffer(data);
            return uiBuffer.ReadInt16();
        }

        /// <summary>
        /// Gets the PSK identities from this extension.
        /// </summary>
        /// <returns>the list of PSK identities</returns>
        public List<PskIdentity> GetPskIdentities()
        {
            List<PskIdentity> alPSKs = new List<PskIdentity>();

            PacketBuffer uiBuffer = new PacketBuffer(data);
            // Skips the identity list length; the loop then reads entries until the data is used
            // up.
            uiBuffer.ReadInt16();
            while (uiBuffer.GetRemainingLength() > 0)
            {
                PskIdentity pcPSK = new PskIdentity();
                // This reads a two-byte field first and then a two-byte identity length.
                pcPSK.obfuscatedTicketAge = (int)uiBuffer.ReadInt16();
                pcPSK.identity = uiBuffer.ReadBytes(uiBuffer.ReadInt16());
                alPSKs.Add(pcPSK);
            }

            return alPSKs;
        }

        /// <summary>
        /// For Key Share extension messages sent by a server.
        /// </summary>
        /// <returns>the selected group</returns>
        public int GetKeyShareGroup()
        {
            // The group is the first two bytes of a server key share entry.
            PacketBuffer uiBuffer = new PacketBuffer(data);
            return uiBuffer.ReadInt16();
        }

        /// <summary>
        /// Gets the key share entry (group and key exchange value) of this extension.
        /// </summary>
        /// <returns>the key share entry</returns>
        public PskIdentity GetKeyShareEntry()
        {
            PskIdentity pcPSK = new PskIdentity();

            PacketBuffer uiBuffer = new PacketBuffer(data);

            // read group
            pcPSK.obfuscatedTicketAge = (int)uiBuffer.ReadInt16();

            // read client value
            pcPSK.identity = uiBuffer.ReadBytes(uiBuffer.ReadInt16());

            return pcPSK;
        }

        /// <summary>
        /// For Early Data extension messages.
        /// Sets the maximum early data size
        /// </summary>
        /// <param name="size">the maximum early data size</param>
        public void SetMaxEarlyDataSize(int size)
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            // The limit is written as four bytes with no length prefix.
            uiBuffer.WriteInt32(size);
            extensionType = EarlyData;
            data = uiBuffer.ToArray();
        }

        /// <summary>
        /// Gets the maximum early data size
        /// </summary>
        /// <returns>the maximum early data size</returns>
        public int GetMaxEarlyDataSize()
        {
            PacketBuffer uiBuffer = new PacketBuffer(data);
            return uiBuffer.ReadInt32();
        }

        private void SetLengthPrefixed(byte[] value, int prefixSize)
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            if (prefixSize == 1)
            {
                // With prefixSize 1, values over 255 bytes do not fit in the length byte.
                uiBuffer.WriteByte(value.Length);
            }
            if (prefixSize == 2)
            {
                uiBuffer.WriteUInt16(value.Length);
            }
            uiBuffer.WriteBytes(value);
            data = uiBuffer.ToArray();
        }

        /// <summary>
        /// The counterpart of SetLengthPrefixed. Other prefix sizes return an empty array and
        /// ignore source.
        /// </summary>
        private byte[] ReadLengthPrefixed(byte[] source, int prefixSize)
        {
            PacketBuffer uiBuffer = new PacketBuffer(source);
            if (prefixSize == 1)
            {
                return uiBuffer.ReadBytes(uiBuffer.ReadByte());
            }
            if (prefixSize == 2)
            {
                return uiBuffer.ReadBytes(uiBuffer.ReadInt16());
            }
            return PdfConstants.EmptyBytes;
        }

        public override string ToString()
        {
            return GetExtensionName();
        }
    }
}
