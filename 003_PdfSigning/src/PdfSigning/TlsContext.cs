/*
 * Holds the mutable state of one TLS connection: protocol version, randoms, secrets, certificates,
 * derived keys and two CipherState hash contexts. The side flag IsClient decides which context
 * each update method touches, so the mapping flips between client and server.
 * SetHashAlgorithmIndex, which reads PrimaryHashContext.Transform and ProtocolVersion, must run
 * before ComputeVerifyHash or ComputePrf give version-specific results. RSA operations use
 * temporary parameters when SetRsaParameters has been called, and the certificates otherwise.
 */
using System.Security.Cryptography;

namespace PdfSigning
{
	internal class TlsContext
	{
		public bool ExtendedMasterSecretUsed;
		public int[] SupportedGroups;
		/// <summary>
		/// This is held as a short, so version values above 32767 read as negative, which is why
		/// IsTls11OrLater masks with 65535.
		/// </summary>
		public short ProtocolVersion;
		public short ClientVersion;
		public byte[] SessionId;
		public byte[] MasterSecret;
		public byte[] ClientRandom;
		public byte[] ServerRandom;
		public Certificate2 PeerCertificate;
		/// <summary>
		/// 0 selects MD5SHA1, 1 selects SHA256 and 2 selects SHA384 in ComputeVerifyHash and
		/// ComputePrf. The default is 0 until SetHashAlgorithmIndex runs.
		/// </summary>
		public int HashAlgorithmIndex;
		public Certificate2 LocalCertificate;
		private RSAParameters rsaParameters;
		private bool hasRsaParameters;
		public ClientCertificateSet Session;
		public byte[] ClientWriteMac;
		public byte[] ResumptionMasterSecret;
		public byte[] ClientWriteKey;
		public byte[] ServerWriteKey;
		public byte[] ClientWriteIv;
		public byte[] ServerWriteIv;
		public byte[] PreMasterSecret;
		public byte[] VerifyData;
		public byte[] HandshakeHashes;
		public byte[] FinishedHash;
		public byte[] KeyBlock;
		public byte[] PskBinder;
		/// <summary>
		/// Defaults to true. The update and label methods swap primary and secondary, or local and
		/// peer, when this is false.
		/// </summary>
		public bool IsClient = true;
		public CipherState PrimaryHashContext = new CipherState();
		public CipherState SecondaryHashContext = new CipherState();
		public int ReadSequenceNumber;
		public byte[] ExchangeKeys;
		public int WriteSequenceNumber;
		public bool IsRenegotiating;
		public int RecordVersionIndex;
		public byte[] SessionTicket;
		public bool IsSsl30()
		{
			return ProtocolVersion == 768;
		}
		public bool IsTls10OrLater()
		{
			return ProtocolVersion >= 769;
		}
		public bool IsTls11OrLater()
		{
			// The masked check covers the value 65277: as a short it is -259, and -259 & 65535
			// gives 65277, while the signed comparison with 770 alone would reject it.
			return ProtocolVersion >= 770 || (ProtocolVersion & 65535) == 65277;
		}
		public bool IsTls12()
		{
			return ProtocolVersion == 771;
		}
		public bool IsTls13()
		{
			return IsTls13Version(ProtocolVersion);
		}
		public CipherSuite SelectHashFactory(bool secondary)
		{
			if (!secondary)
			{
				return PrimaryHashContext.Transform;
			}
			return SecondaryHashContext.Transform;
		}
		public bool HasSecondaryHashBuilt()
		{
			return SecondaryHashContext.IsActivated();
		}
		public bool HasPrimaryHashBuilt()
		{
			return PrimaryHashContext.IsActivated();
		}
		public void SetRsaParameters(RSAParameters parameters)
		{
			rsaParameters = parameters;
			hasRsaParameters = true;
		}
		/// <summary>
		/// Checks in order: the Session key size, then the fixed 512 when IsRsaKeyLarge holds, then
		/// GetVersion of the peer certificate on a client or the local certificate on a server. Any
		/// exception from that last step, including a null certificate, yields 0.
		/// </summary>
		public int GetPeerKeySize()
		{
			if (Session != null)
			{
				return Session.GetKeySize();
			}
			if (IsRsaKeyLarge())
			{
				return 512;
			}
			try
			{
				return (!IsClient) ? LocalCertificate.GetVersion() : PeerCertificate.GetVersion();
			}
			catch (System.Exception)
			{
				return 0;
			}
		}
		/// <summary>
		/// On a client, the key and IV go to the secondary context, and on a server to the primary
		/// one. UpdatePrimaryHash does the opposite.
		/// </summary>
		public void UpdateSecondaryHash(byte[] key, byte[] iv)
		{
			if (IsClient)
			{
				SecondaryHashContext.InitializeKeys(key, iv);
			}
			else
			{
				PrimaryHashContext.InitializeKeys(key, iv);
			}
		}
		public void UpdatePrimaryHash(byte[] key, byte[] iv)
		{
			if (IsClient)
			{
				PrimaryHashContext.InitializeKeys(key, iv);
			}
			else
			{
				SecondaryHashContext.InitializeKeys(key, iv);
			}
		}
		/// <summary>
		/// On a client, the primary context takes the server MAC and the secondary takes the client
		/// MAC, and the server reverses this. UpdateHashesOrdered maps its data the same way.
		/// </summary>
		public void UpdateHashesSwapped(byte[] clientMac, byte[] serverMac)
		{
			if (IsClient)
			{
				PrimaryHashContext.UpdateMac(serverMac);
				SecondaryHashContext.UpdateMac(clientMac);
			}
			else
			{
				PrimaryHashContext.UpdateMac(clientMac);
				SecondaryHashContext.UpdateMac(serverMac);
			}
		}
		public void UpdateHashesOrdered(byte[] clientData, byte[] serverData)
		{
			if (IsClient)
			{
				PrimaryHashContext.UpdateData(serverData);
				SecondaryHashContext.UpdateData(clientData);
			}
			else
			{
				PrimaryHashContext.UpdateData(clientData);
				SecondaryHashContext.UpdateData(serverData);
			}
		}
		public static bool IsTls13Version(int version)
		{
			return version == 772;
		}
		/// <summary>
		/// Must run after ProtocolVersion is set and PrimaryHashContext has a Transform, because
		/// the index comes from that Transform for the current version.
		/// </summary>
		public void SetHashAlgorithmIndex()
		{
			HashAlgorithmIndex = PrimaryHashContext.Transform.GetTlsVersionFor(ProtocolVersion);
		}
		/// <summary>
		/// Any index other than 0, 1 or 2 throws PdfException code 276.
		/// </summary>
		public byte[] ComputeVerifyHash(byte[] data)
		{
			switch (HashAlgorithmIndex)
			{
				case 2:
					return CryptoEngine.ComputeHash("SHA384", data);
				case 1:
					return CryptoEngine.ComputeHash("SHA256", data);
				case 0:
					return CryptoEngine.ComputeHash("MD5SHA1", data);
				default:
					throw new PdfException(276, "Unsupported TLS version.");
			}
		}
		/// <summary>
		/// The output is 64 bytes of 32, then a label, then a zero byte, then the hash. The label
		/// names the signer's side: a server checking the client's signature (local false, IsClient
		/// false) uses the client label. With SHA256 the output is 64 + 33 + 1 + 32 = 130 bytes.
		/// </summary>
		public byte[] ComputeCertificateVerify(byte[] data, bool local)
		{
			byte[] array = ComputeVerifyHash(data);
			ByteBuffer buffer = new ByteBuffer();
			for (int i = 0; i < 64; i++)
			{
				buffer.WriteByte(32);
			}
			if (IsClient)
			{
				if (local)
				{
					buffer.WriteBytes(TlsConstants.ClientCertificateVerifyLabel);
				}
				else
				{
					buffer.WriteBytes(TlsConstants.ServerCertificateVerifyLabel);
				}
			}
			else if (local)
			{
				buffer.WriteBytes(TlsConstants.ServerCertificateVerifyLabel);
			}
			else
			{
				buffer.WriteBytes(TlsConstants.ClientCertificateVerifyLabel);
			}
			buffer.WriteByte(0);
			buffer.WriteBytes(array);
			return buffer.ToArray();
		}
		/// <summary>
		/// SSL 3.0 uses the four-byte sender labels, and later versions use the finished labels. A
		/// local call names this side, and a peer call names the other side.
		/// </summary>
		public byte[] GetFinishedLabel(bool local)
		{
			if (local)
			{
				if (IsSsl30())
				{
					if (!IsClient)
					{
						return TlsConstants.SrvrSenderLabel;
					}
					return TlsConstants.ClntSenderLabel;
				}
				if (!IsClient)
				{
					return TlsConstants.ServerFinishedLabel;
				}
				return TlsConstants.ClientFinishedLabel;
			}
			if (IsSsl30())
			{
				if (!IsClient)
				{
					return TlsConstants.ClntSenderLabel;
				}
				return TlsConstants.SrvrSenderLabel;
			}
			if (!IsClient)
			{
				return TlsConstants.ClientFinishedLabel;
			}
			return TlsConstants.ServerFinishedLabel;
		}
		/// <summary>
		/// Only the listed fields are copied. Arrays and certificates are shared by reference.
		/// Derived keys, sequence numbers, both hash contexts, IsClient and Session keep this
		/// instance's values.
		/// </summary>
		public void CopyFrom(TlsContext other)
		{
			ClientRandom = other.ClientRandom;
			ClientVersion = other.ClientVersion;
			ExtendedMasterSecretUsed = other.ExtendedMasterSecretUsed;
			SupportedGroups = other.SupportedGroups;
			MasterSecret = other.MasterSecret;
			rsaParameters = other.rsaParameters;
			hasRsaParameters = other.hasRsaParameters;
			LocalCertificate = other.LocalCertificate;
			PeerCertificate = other.PeerCertificate;
			ProtocolVersion = other.ProtocolVersion;
			ServerRandom = other.ServerRandom;
			SessionId = other.SessionId;
			HashAlgorithmIndex = other.HashAlgorithmIndex;
		}
		/// <summary>
		/// True only when the primary Transform reports export, and either there is no local
		/// certificate or its GetVersion exceeds 512.
		/// </summary>
		public bool IsRsaKeyLarge()
		{
			return PrimaryHashContext.Transform.IsExport() && (LocalCertificate == null || LocalCertificate.GetVersion() > 512);
		}
		/// <summary>
		/// Generates a fresh 512-bit RSA key on each call, so no temporary key is shared between
		/// connections.
		/// </summary>
		public static RSAParameters GetCachedRsaParameters()
		{
			return CryptoEngine.GenerateRsaKeyParameters(512);
		}
		/// <summary>
		/// An empty label leaves the seed untouched. Otherwise the PRF sees label followed by seed,
		/// as built by ConcatBytes.
		/// </summary>
		public byte[] ComputePrfWithSeed(byte[] secret, byte[] label, byte[] seed, int length)
		{
			byte[] fullSeed = seed;
			if (label.Length != 0)
			{
				fullSeed = TlsConstants.ConcatBytes(label, seed);
			}
			return ComputePrf(secret, fullSeed, length);
		}
		/// <summary>
		/// SSL 3.0 takes precedence over HashAlgorithmIndex. Any index other than 1 or 2, including
		/// 0, uses the MD5/SHA1 function.
		/// </summary>
		public byte[] ComputePrf(byte[] secret, byte[] seed, int length)
		{
			if (IsSsl30())
			{
				return TlsPrfFunctions.SslKeyDerivation(secret, seed, length);
			}
			if (HashAlgorithmIndex == 1)
			{
				return TlsPrfFunctions.PHashSha256(secret, seed, length);
			}
			if (HashAlgorithmIndex == 2)
			{
				return TlsPrfFunctions.PHashSha384(secret, seed, length);
			}
			return TlsPrfFunctions.PHashMd5Sha1(secret, seed, length);
		}
		/// <summary>
		/// Temporary RSA parameters, when set, take precedence over the peer certificate.
		/// RsaDecryptPremaster applies the same rule with the local certificate.
		/// </summary>
		public byte[] RsaEncryptPremaster(byte[] data)
		{
			if (hasRsaParameters)
			{
				CryptoEngine engine = new CryptoEngine();
				engine.ImportRsaParameters(rsaParameters);
				return engine.RsaEncrypt(data);
			}
			return SignatureHelper.EncryptWithPublicKey(PeerCertificate, data);
		}
		public byte[] RsaDecryptPremaster(byte[] data)
		{
			if (hasRsaParameters)
			{
				CryptoEngine engine = new CryptoEngine();
				engine.ImportRsaParameters(rsaParameters);
				return engine.RsaDecrypt(data);
			}
			return SignatureHelper.DecryptWithPrivateKey(LocalCertificate, data);
		}
		public bool VerifyRsaSignature(byte[] data, byte[] signature, string hashName, bool usePss)
		{
			return SignatureHelper.VerifyDataWithOptions(PeerCertificate, signature, data, hashName, usePss, -1, true);
		}
		public byte[] SignRsa(byte[] data, string hashName, bool usePss)
		{
			return SignatureHelper.SignDataWithOptions(LocalCertificate, data, hashName, usePss, true, 1);
		}
		/// <summary>
		/// Removes at most one leading zero: [0, 0, 5] becomes [0, 5]. An empty array throws
		/// IndexOutOfRangeException, and an array without a leading zero is returned as-is, not as
		/// a copy.
		/// </summary>
		public static byte[] StripLeadingZero(byte[] data)
		{
			if (data[0] == 0)
			{
				byte[] array = new byte[data.Length - 1];
				System.Array.Copy(data, 1, array, 0, array.Length);
				return array;
			}
			return data;
		}
		/// <summary>
		/// Only IDs 2052 to 2054 count, and only when IsTls13 holds. IDs 2057 to 2059 return false.
		/// </summary>
		public bool IsRsaPssForTls13(int scheme)
		{
			return IsTls13() && (scheme == 2052 || scheme == 2053 || scheme == 2054);
		}
	}
}
