using System;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning2
{
	/// <summary>
	/// Client side of NTLM authentication (MS-NLMP), used by SecureTcpClient for NTLM and
	/// Negotiate proxy authentication: CreateToken returns the NEGOTIATE message when called without
	/// a challenge and the AUTHENTICATE message for the server's CHALLENGE; WrapMessage and
	/// UnwrapMessage sign and seal with the negotiated session (extended session security only).
	/// Managed implementation: the system SSPI (current-user credentials) is not used.
	/// </summary>
	internal class NtlmAuthenticator
	{
		private const uint FlagUnicode = 0x00000001;
		private const uint FlagOem = 0x00000002;
		private const uint FlagRequestTarget = 0x00000004;
		private const uint FlagSign = 0x00000010;
		private const uint FlagSeal = 0x00000020;
		private const uint FlagNtlm = 0x00000200;
		private const uint FlagAlwaysSign = 0x00008000;
		private const uint FlagExtendedSessionSecurity = 0x00080000;
		private const uint FlagTargetInfo = 0x00800000;
		private const uint Flag128 = 0x20000000;
		private const uint FlagKeyExchange = 0x40000000;
		private const uint Flag56 = 0x80000000;
		private const uint NegotiateFlags = FlagUnicode | FlagOem | FlagRequestTarget | FlagSign | FlagSeal | FlagNtlm
			| FlagAlwaysSign | FlagExtendedSessionSecurity | Flag128 | FlagKeyExchange | Flag56;

		private static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");

		private readonly bool serverMode;
		private readonly bool useSystemSspi;
		private readonly bool extendedProtection;
		private bool useNtlmV2 = true;
		private bool noLmResponse = true;
		private Certificate2 serverCertificate;
		private readonly StringBuilder log = new StringBuilder();
		private string currentUser = "";
		private uint negotiatedFlags;
		private byte[] sessionKey = new byte[0];
		private byte[] clientSigningKey, serverSigningKey;
		private Rc4 clientSeal, serverSeal;
		private uint sendSequence, receiveSequence;

		internal NtlmAuthenticator(bool serverMode, bool useSystemSspi, bool extendedProtection)
		{
			this.serverMode = serverMode;
			this.useSystemSspi = useSystemSspi;
			this.extendedProtection = extendedProtection;
		}

		internal void SetUseNtlmV2(bool value) { useNtlmV2 = value; }

		internal void SetServerCertificate(Certificate2 value) { serverCertificate = value; }

		/// <summary>With NTLMv1, send the NT response in place of the LM response.</summary>
		internal void SetNoLmResponse(bool value) { noLmResponse = value; }

		internal string GetLog() { return log.ToString(); }

		internal string GetCurrentUser() { return currentUser; }

		/// <summary>The exported session key of the last AUTHENTICATE message (empty before).</summary>
		internal byte[] GetSessionKey() { return sessionKey; }

		/// <summary>
		/// NEGOTIATE message for an empty challenge, AUTHENTICATE message for a CHALLENGE message.
		/// A user written "DOMAIN\user" supplies the domain when none is given. The channel binding
		/// is either the raw application data (byte[]) or taken from the server certificate
		/// ("tls-server-end-point") when extended protection is on.
		/// </summary>
		internal byte[] CreateToken(string scheme, string user, string domain, string password, string host, byte[] challenge, object channelBinding)
		{
			if (serverMode)
			{
				throw new EngineException(0, "NTLM server mode is not supported.");
			}
			user = user ?? "";
			domain = domain ?? "";
			password = password ?? "";
			int slash = user.IndexOf('\\');
			if (slash >= 0)
			{
				if (domain.Length == 0)
				{
					domain = user.Substring(0, slash);
				}
				user = user.Substring(slash + 1);
			}
			if (user.Length == 0 && useSystemSspi)
			{
				throw new EngineException(0, "Authentication with the current Windows user (system SSPI) is not available; set a user and password.");
			}
			if (challenge == null || challenge.Length == 0)
			{
				log.Append("[" + scheme + "] Sending NTLM negotiate message.\r\n");
				return BuildNegotiate();
			}
			currentUser = domain.Length > 0 ? domain + "\\" + user : user;
			log.Append("[" + scheme + "] Received NTLM challenge, sending authenticate message for " + currentUser + ".\r\n");
			return BuildAuthenticate(user, domain, password, host ?? "", challenge, channelBinding);
		}

		private static byte[] BuildNegotiate()
		{
			byte[] message = new byte[32];
			Array.Copy(Signature, message, 8);
			WriteUInt32(message, 8, 1);
			WriteUInt32(message, 12, NegotiateFlags);
			// Empty domain and workstation fields point at the end of the message.
			WriteUInt32(message, 20, 32);
			WriteUInt32(message, 28, 32);
			return message;
		}

		private byte[] BuildAuthenticate(string user, string domain, string password, string host, byte[] challenge, object channelBinding)
		{
			if (challenge.Length < 32 || !StartsWith(challenge, Signature) || ReadUInt32(challenge, 8) != 2)
			{
				throw new EngineException(0, "Invalid NTLM challenge message.");
			}
			uint serverFlags = ReadUInt32(challenge, 20);
			negotiatedFlags = serverFlags & NegotiateFlags;
			byte[] serverChallenge = Slice(challenge, 24, 8);
			byte[] targetInfo = new byte[0];
			if ((serverFlags & FlagTargetInfo) != 0 && challenge.Length >= 48)
			{
				targetInfo = ReadField(challenge, 40);
			}
			bool unicode = (serverFlags & FlagUnicode) != 0;
			byte[] clientChallenge = RandomBytes(8);
			byte[] ntHash = Md4(Encoding.Unicode.GetBytes(password));
			byte[] lmResponse, ntResponse, keyExchangeKey;
			if (useNtlmV2)
			{
				byte[] responseKey = HmacMd5(ntHash, Encoding.Unicode.GetBytes(user.ToUpperInvariant() + domain));
				byte[] timestamp = FindAvPair(targetInfo, 7) ?? BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc());
				byte[] avPairs = AddChannelBinding(targetInfo, channelBinding);
				byte[] blob = Concat(new byte[] { 1, 1, 0, 0, 0, 0, 0, 0 }, timestamp, clientChallenge, new byte[4], avPairs, new byte[4]);
				byte[] proof = HmacMd5(responseKey, Concat(serverChallenge, blob));
				ntResponse = Concat(proof, blob);
				// With a server timestamp the LMv2 response is sent as zeros (MS-NLMP 3.1.5.1.2).
				lmResponse = FindAvPair(targetInfo, 7) != null ? new byte[24] : Concat(HmacMd5(responseKey, Concat(serverChallenge, clientChallenge)), clientChallenge);
				keyExchangeKey = HmacMd5(responseKey, proof);
			}
			else if ((negotiatedFlags & FlagExtendedSessionSecurity) != 0)
			{
				lmResponse = Concat(clientChallenge, new byte[16]);
				ntResponse = Desl(ntHash, Slice(Md5(Concat(serverChallenge, clientChallenge)), 0, 8));
				keyExchangeKey = HmacMd5(Md4(ntHash), Concat(serverChallenge, clientChallenge));
			}
			else
			{
				ntResponse = Desl(ntHash, serverChallenge);
				lmResponse = noLmResponse ? ntResponse : Desl(LmHash(password), serverChallenge);
				keyExchangeKey = Md4(ntHash);
			}
			byte[] encryptedKey = new byte[0];
			if ((negotiatedFlags & FlagKeyExchange) != 0 && (negotiatedFlags & (FlagSign | FlagSeal)) != 0)
			{
				sessionKey = RandomBytes(16);
				encryptedKey = new Rc4(keyExchangeKey).Transform(sessionKey);
			}
			else
			{
				negotiatedFlags &= ~FlagKeyExchange;
				sessionKey = keyExchangeKey;
			}
			InitializeSessionSecurity();

			Encoding text = unicode ? Encoding.Unicode : Encoding.ASCII;
			byte[][] fields = { lmResponse, ntResponse, text.GetBytes(domain), text.GetBytes(user), text.GetBytes(host.ToUpperInvariant()), encryptedKey };
			int length = 64;
			foreach (byte[] field in fields)
			{
				length += field.Length;
			}
			byte[] message = new byte[length];
			Array.Copy(Signature, message, 8);
			WriteUInt32(message, 8, 3);
			int offset = 64;
			for (int i = 0; i < fields.Length; i++)
			{
				WriteField(message, 12 + i * 8, fields[i], offset);
				Array.Copy(fields[i], 0, message, offset, fields[i].Length);
				offset += fields[i].Length;
			}
			WriteUInt32(message, 60, negotiatedFlags | (unicode ? FlagUnicode : FlagOem));
			return message;
		}

		// Adds MsvAvChannelBindings (MD5 of the gss_channel_bindings_struct) before MsvAvEOL.
		private byte[] AddChannelBinding(byte[] targetInfo, object channelBinding)
		{
			byte[] application = channelBinding as byte[];
			if (application == null && extendedProtection && serverCertificate != null)
			{
				byte[] encoded = serverCertificate.GetDerBytes();
				if (encoded != null && encoded.Length > 0)
				{
					using (SHA256 sha = SHA256.Create())
					{
						application = Concat(Encoding.ASCII.GetBytes("tls-server-end-point:"), sha.ComputeHash(encoded));
					}
				}
			}
			byte[] pairs = StripEndOfList(targetInfo);
			if (application != null)
			{
				byte[] bindings = new byte[20 + application.Length];
				WriteUInt32(bindings, 16, (uint)application.Length);
				Array.Copy(application, 0, bindings, 20, application.Length);
				byte[] pair = new byte[20];
				pair[0] = 0x0A;
				pair[2] = 16;
				Array.Copy(Md5(bindings), 0, pair, 4, 16);
				pairs = Concat(pairs, pair);
			}
			return Concat(pairs, new byte[4]);
		}

		private static byte[] StripEndOfList(byte[] pairs)
		{
			int position = 0;
			while (position + 4 <= pairs.Length)
			{
				int id = pairs[position] | (pairs[position + 1] << 8);
				int length = pairs[position + 2] | (pairs[position + 3] << 8);
				if (id == 0)
				{
					break;
				}
				position += 4 + length;
			}
			return Slice(pairs, 0, Math.Min(position, pairs.Length));
		}

		private static byte[] FindAvPair(byte[] pairs, int wanted)
		{
			int position = 0;
			while (position + 4 <= pairs.Length)
			{
				int id = pairs[position] | (pairs[position + 1] << 8);
				int length = pairs[position + 2] | (pairs[position + 3] << 8);
				if (id == 0 || position + 4 + length > pairs.Length)
				{
					return null;
				}
				if (id == wanted)
				{
					return Slice(pairs, position + 4, length);
				}
				position += 4 + length;
			}
			return null;
		}

		// Signing and sealing keys of extended session security (MS-NLMP 3.4.5).
		private void InitializeSessionSecurity()
		{
			sendSequence = 0;
			receiveSequence = 0;
			clientSigningKey = Md5(Concat(sessionKey, Encoding.ASCII.GetBytes("session key to client-to-server signing key magic constant\0")));
			serverSigningKey = Md5(Concat(sessionKey, Encoding.ASCII.GetBytes("session key to server-to-client signing key magic constant\0")));
			int sealLength = (negotiatedFlags & Flag128) != 0 ? 16 : (negotiatedFlags & Flag56) != 0 ? 7 : 5;
			byte[] sealBase = Slice(sessionKey, 0, Math.Min(sealLength, sessionKey.Length));
			clientSeal = new Rc4(Md5(Concat(sealBase, Encoding.ASCII.GetBytes("session key to client-to-server sealing key magic constant\0"))));
			serverSeal = new Rc4(Md5(Concat(sealBase, Encoding.ASCII.GetBytes("session key to server-to-client sealing key magic constant\0"))));
		}

		private void CheckSessionSecurity()
		{
			if (clientSeal == null || (negotiatedFlags & FlagExtendedSessionSecurity) == 0)
			{
				throw new EngineException(0, "NTLM message protection needs an authenticated session with extended session security.");
			}
		}

		/// <summary>
		/// Returns the 16-byte signature followed by the message, sealed when encrypt is set.
		/// </summary>
		internal byte[] WrapMessage(byte[] data, int flags, bool encrypt)
		{
			CheckSessionSecurity();
			byte[] body = encrypt ? clientSeal.Transform(data) : (byte[])data.Clone();
			byte[] sequence = BitConverter.GetBytes(sendSequence++);
			byte[] checksum = Slice(HmacMd5(clientSigningKey, Concat(sequence, data)), 0, 8);
			if ((negotiatedFlags & FlagKeyExchange) != 0)
			{
				checksum = clientSeal.Transform(checksum);
			}
			return Concat(new byte[] { 1, 0, 0, 0 }, checksum, sequence, body);
		}

		/// <summary>
		/// Checks and unseals a message from the server (16-byte signature, then the sealed data);
		/// result[0] tells whether the signature was valid.
		/// </summary>
		internal byte[] UnwrapMessage(byte[] token, int flags, bool[] result)
		{
			CheckSessionSecurity();
			if (token.Length < 16)
			{
				throw new EngineException(0, "Invalid NTLM message signature.");
			}
			byte[] data = serverSeal.Transform(Slice(token, 16, token.Length - 16));
			byte[] checksum = Slice(token, 4, 8);
			if ((negotiatedFlags & FlagKeyExchange) != 0)
			{
				checksum = serverSeal.Transform(checksum);
			}
			byte[] sequence = Slice(token, 12, 4);
			bool valid = BitConverter.ToUInt32(sequence, 0) == receiveSequence
				&& CryptographicOperations.FixedTimeEquals(checksum, Slice(HmacMd5(serverSigningKey, Concat(sequence, data)), 0, 8));
			receiveSequence++;
			if (result != null && result.Length > 0)
			{
				result[0] = valid;
			}
			return data;
		}

		private static byte[] LmHash(string password)
		{
			byte[] key = new byte[14];
			byte[] upper = Encoding.ASCII.GetBytes(password.ToUpperInvariant());
			Array.Copy(upper, key, Math.Min(14, upper.Length));
			byte[] magic = Encoding.ASCII.GetBytes("KGS!@#$%");
			return Concat(DesEncrypt(Slice(key, 0, 7), magic), DesEncrypt(Slice(key, 7, 7), magic), new byte[5]);
		}

		// DESL (MS-NLMP 6): three DES encryptions of data under the 16-byte key padded to 21.
		private static byte[] Desl(byte[] key, byte[] data)
		{
			byte[] padded = new byte[21];
			Array.Copy(key, padded, Math.Min(16, key.Length));
			return Concat(DesEncrypt(Slice(padded, 0, 7), data), DesEncrypt(Slice(padded, 7, 7), data), DesEncrypt(Slice(padded, 14, 7), data));
		}

		private static byte[] DesEncrypt(byte[] key7, byte[] data)
		{
			byte[] key = new byte[8];
			key[0] = key7[0];
			key[1] = (byte)((key7[0] << 7) | (key7[1] >> 1));
			key[2] = (byte)((key7[1] << 6) | (key7[2] >> 2));
			key[3] = (byte)((key7[2] << 5) | (key7[3] >> 3));
			key[4] = (byte)((key7[3] << 4) | (key7[4] >> 4));
			key[5] = (byte)((key7[4] << 3) | (key7[5] >> 5));
			key[6] = (byte)((key7[5] << 2) | (key7[6] >> 6));
			key[7] = (byte)(key7[6] << 1);
			using (DES des = DES.Create())
			{
				des.Key = key;
				return des.EncryptEcb(data, PaddingMode.None);
			}
		}

		private static byte[] Md4(byte[] data)
		{
			using (Md4Hash md4 = new Md4Hash())
			{
				return md4.ComputeHash(data);
			}
		}

		private static byte[] Md5(byte[] data)
		{
			return MD5.HashData(data);
		}

		private static byte[] HmacMd5(byte[] key, byte[] data)
		{
			return HMACMD5.HashData(key, data);
		}

		private static byte[] RandomBytes(int count)
		{
			return RandomNumberGenerator.GetBytes(count);
		}

		private static byte[] Concat(params byte[][] parts)
		{
			int length = 0;
			foreach (byte[] part in parts)
			{
				length += part.Length;
			}
			byte[] result = new byte[length];
			int offset = 0;
			foreach (byte[] part in parts)
			{
				Array.Copy(part, 0, result, offset, part.Length);
				offset += part.Length;
			}
			return result;
		}

		private static byte[] Slice(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Array.Copy(data, offset, result, 0, count);
			return result;
		}

		private static bool StartsWith(byte[] data, byte[] prefix)
		{
			for (int i = 0; i < prefix.Length; i++)
			{
				if (data[i] != prefix[i])
				{
					return false;
				}
			}
			return true;
		}

		private static uint ReadUInt32(byte[] data, int offset)
		{
			return BitConverter.ToUInt32(data, offset);
		}

		private static void WriteUInt32(byte[] data, int offset, uint value)
		{
			Array.Copy(BitConverter.GetBytes(value), 0, data, offset, 4);
		}

		// Security buffer: 2-byte length, 2-byte maximum length, 4-byte offset.
		private static byte[] ReadField(byte[] message, int at)
		{
			int length = message[at] | (message[at + 1] << 8);
			int offset = (int)ReadUInt32(message, at + 4);
			if (offset < 0 || offset + length > message.Length)
			{
				throw new EngineException(0, "Invalid NTLM challenge message.");
			}
			return Slice(message, offset, length);
		}

		private static void WriteField(byte[] message, int at, byte[] value, int offset)
		{
			message[at] = (byte)value.Length;
			message[at + 1] = (byte)(value.Length >> 8);
			message[at + 2] = message[at];
			message[at + 3] = message[at + 1];
			WriteUInt32(message, at + 4, (uint)offset);
		}

		// RC4 keystream kept across calls, as NTLM sealing requires.
		private sealed class Rc4
		{
			private readonly byte[] state = new byte[256];
			private int x, y;

			internal Rc4(byte[] key)
			{
				for (int i = 0; i < 256; i++)
				{
					state[i] = (byte)i;
				}
				for (int i = 0, j = 0; i < 256; i++)
				{
					j = (j + state[i] + key[i % key.Length]) & 0xFF;
					byte swap = state[i];
					state[i] = state[j];
					state[j] = swap;
				}
			}

			internal byte[] Transform(byte[] input)
			{
				byte[] output = new byte[input.Length];
				for (int k = 0; k < input.Length; k++)
				{
					x = (x + 1) & 0xFF;
					y = (y + state[x]) & 0xFF;
					byte swap = state[x];
					state[x] = state[y];
					state[y] = swap;
					output[k] = (byte)(input[k] ^ state[(state[x] + state[y]) & 0xFF]);
				}
				return output;
			}
		}
	}
}
