/*
 * Reads and writes the body of a certificate handshake message. The body starts with an optional
 * context that has a one-byte length. Next comes a list with a three-byte length, where each
 * certificate has its own three-byte length and, when the context is present, is followed by its
 * own extension block. Parse fills the two parallel lists and moves the shared offset cell past
 * the message, and Serialize rebuilds the same layout from those lists.
 */
namespace PdfSigning
{
using App.Core;
internal class CertificateMessage
{
	public bool IncludesContext = true;
	public byte[] CertificateContext = SecurityProviderBase.EmptyBytes;
	public App.Core.ObjectList Certificates = new App.Core.ObjectList();
	public App.Core.ObjectList CertificateExtensions = new App.Core.ObjectList();

	public CertificateMessage(bool includesContext)
	{
		IncludesContext = includesContext;
	}

	public void Parse(byte[] data, int[] offset)
	{
		// The reader spans from offset[0] to the end of data, so any bytes after this message stay
		// unread for the caller.
		TlsBuffer reader = new TlsBuffer(data, offset[0], data.Length - offset[0]);
		if (IncludesContext)
		{
			CertificateContext = reader.ReadBytes(reader.ReadByte());
		}
		int listLength = reader.ReadUInt24();
		if (listLength == 0)
		{
			offset[0] = reader.GetPosition();
			return;
		}
		byte[] list = reader.ReadBytes(listLength);
		// The caller's offset moves past the whole list first, and the entries are then parsed
		// from a separate buffer over the copied list bytes.
		offset[0] = reader.GetPosition();
		reader = new TlsBuffer(list);
		while (reader.Remaining() > 0)
		{
			int certificateLength = reader.ReadUInt24();
			// An entry of length zero is skipped without adding to either list.
			if (certificateLength > 0)
			{
				Certificates.Add(reader.ReadBytes(certificateLength));
				if (IncludesContext && reader.Remaining() > 0)
				{
					ExtensionList extensions = new ExtensionList();
					extensions.ReadExtensions(reader);
					CertificateExtensions.Add(extensions);
				}
			}
		}
	}

	public byte[] Serialize()
	{
		TlsBuffer writer = new TlsBuffer();
		if (IncludesContext)
		{
			writer.WriteUInt8(CertificateContext.Length);
			if (CertificateContext.Length != 0)
			{
				writer.WriteBytes(CertificateContext);
			}
		}
		TlsBuffer list = new TlsBuffer();
		for (int i = 0; i < Certificates.Count; i++)
		{
			byte[] certificate = (byte[])Certificates[i];
			list.WriteUInt24(certificate.Length);
			list.WriteBytes(certificate);
			if (IncludesContext)
			{
				// Certificates past the end of CertificateExtensions get an empty extension block,
				// so each entry written with a context carries a two-byte extension length.
				ExtensionList extensions = i < CertificateExtensions.Count ? (ExtensionList)CertificateExtensions[i] : new ExtensionList();
				list.WriteBytes(extensions.WriteExtensions());
			}
		}
		writer.WriteUInt24(list.GetLength());
		if (list.GetLength() > 0)
		{
			writer.WriteBytes(list.ToArray());
		}
		return writer.ToArray();
	}
}

}
