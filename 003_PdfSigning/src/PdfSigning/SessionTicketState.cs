/*
 * Packs a resumption state into a self-contained session ticket and reads it back. EncryptTicket
 * serialises version, suite, secret, creation time and flags, and encrypts them under the first
 * half of a process-wide random key. It then appends an HMAC-SHA256 over label, IV, length and
 * ciphertext, keyed with the second half. DecryptTicket checks that MAC before decrypting and
 * restores the fields in the same order. Because the key is generated once per process, tickets
 * issued by an earlier run fail the MAC check.
 */
namespace PdfSigning
{
using System;
using System.Security.Cryptography;
using App.Core;
internal class SessionTicketState
{
	private const string TicketLabel = "TLS13 Ticket Key";

	private const CipherMode TicketCipherMode = (CipherMode)6;

	/// <summary>
	/// 32 random bytes, split into a 16-byte AES key and a 16-byte HMAC key by both methods.
	/// </summary>
	private static byte[] TicketKey = CryptoEngine.GenerateRandomBytes(32);

	public int Version;
	public int CipherSuite;
	public byte[] ResumptionMasterSecret;
	public int CreatedTime;
	public int Flags;

	public SessionTicketState()
	{
		Version = 772; // tls13
		CreatedTime = (int)(StringUtil.GetCurrentTime());
		Flags = 0;
	}

	public SessionTicketState(int version, int cipherSuite, byte[] resumptionMasterSecret) : this()
	{
		Version = version;
		CipherSuite = cipherSuite;
		ResumptionMasterSecret = resumptionMasterSecret;
	}

	public byte[] EncryptTicket()
	{
		byte[] aesKey = StringUtil.CopyBytes(TicketKey, 0, 16); // AES Key
		byte[] macKey = StringUtil.CopyBytes(TicketKey, 16, 16); // HMAC Key
		byte[] iv = CryptoEngine.GenerateRandomBytes(16);

		TlsBuffer plain = new TlsBuffer(); // unencrypted token
		plain.WriteUInt16(Version);
		plain.WriteUInt16(CipherSuite);
		// The length prefix lets DecryptTicket read the secret back without assuming its size.
		plain.WriteUInt16(ResumptionMasterSecret.Length);
		plain.WriteBytes(ResumptionMasterSecret);
		plain.WriteInt32(CreatedTime);
		plain.WriteInt32(Flags);

		CryptoEngine cipher = new CryptoEngine();
		cipher.InitializeSymmetric("AES", aesKey, iv, false, TicketCipherMode, PaddingMode.None);
		byte[] encrypted = cipher.DecryptBlocks(plain.ToArray(), 0, plain.GetLength(), true);

		TlsBuffer ticket = new TlsBuffer();
		ticket.WriteBytes(StringUtil.GetBytes(TicketLabel));
		ticket.WriteBytes(iv);
		// The 16-bit ciphertext length tells the reader where the MAC begins.
		ticket.WriteUInt16(encrypted.Length);
		ticket.WriteBytes(encrypted);

		CryptoEngine hmac = new CryptoEngine();
		hmac.InitializeHmac("HMACSHA256", macKey);
		// The MAC covers every byte written so far and is appended last as 32 bytes.
		hmac.UpdateHmac(ticket.ToArray(), true);
		ticket.WriteBytes(hmac.FinishHmac());

		return ticket.ToArray();
	}

	// Reads session ticket and validates its MAC.
	public void DecryptTicket(byte[] ticket)
	{
		byte[] aesKey = StringUtil.CopyBytes(TicketKey, 0, 16);
		byte[] macKey = StringUtil.CopyBytes(TicketKey, 16, 16);
		TlsBuffer reader = new TlsBuffer(ticket, 0, ticket.Length);
		// Skips the 16-byte label unchecked; the layout is label 16, IV 16, length 2, ciphertext,
		// then MAC 32.
		reader.ReadBytes(16);
		byte[] iv = reader.ReadBytes(16);
		byte[] encrypted = reader.ReadBytes(reader.ReadShort());
		byte[] mac = reader.ReadBytes(32);
		// The signed part is 16 + 16 + 2 = 34 bytes plus the ciphertext; an 80-byte ciphertext
		// gives the first 114 bytes.
		byte[] signedPart = StringUtil.CopyBytes(ticket, 0, (34 + encrypted.Length));

		CryptoEngine hmac = new CryptoEngine();
		hmac.InitializeHmac("HMACSHA256", macKey);
		hmac.UpdateHmac(signedPart, true);
		// The MAC is verified before decryption, so an altered ticket throws and leaves the fields
		// untouched.
		if (!StringUtil.BytesEqual(hmac.FinishHmac(), mac))
		{
			throw new PdfException("Invalid ticket mac");
		}

		CryptoEngine cipher = new CryptoEngine();
		cipher.InitializeSymmetric("AES", aesKey, iv, false, TicketCipherMode, PaddingMode.None);
		reader = new TlsBuffer(cipher.DecryptBlocks(encrypted, 0, encrypted.Length, true));
		// Fields are read back in exactly the order EncryptTicket wrote them.
		Version = reader.ReadShort();
		CipherSuite = reader.ReadShort();
		ResumptionMasterSecret = reader.ReadBytes(reader.ReadShort());
		CreatedTime = reader.ReadInt32();
		Flags = reader.ReadInt32();
	}
}

}
