/*
 * Reads and writes a certificate request body: a request context with a one-byte length, followed
 * by an extension block. Parse moves the caller's one-element offset array past the bytes it
 * consumed.
 */
using App.CertificateStorage;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2
{
    /// <summary>
    /// Encapsulates the Certificate Request message sent by a SSL/TLS
    /// server to request the client certificate.
    /// </summary>
    internal class CertificateRequest
    {
        public byte[] requestContext = PdfConstants.EmptyBytes;
        public ExtensionList Extensions = new ExtensionList();

        public void Parse(byte[] message, int[] offset)
        {
            PacketBuffer uiBuffer = new PacketBuffer(message, offset[0], message.Length - offset[0]);

            // request context
            requestContext = uiBuffer.ReadBytes(uiBuffer.ReadByte());

            // The extension block follows the context directly; ExtensionList.Parse first reads
            // its 16-bit total length.
            Extensions.Parse(uiBuffer);

            offset[0] = uiBuffer.GetPosition();
        }
        // populates buffer for transmit
        public byte[] Serialize()
        {
            PacketBuffer uiBuffer = new PacketBuffer();

            uiBuffer.WriteByte(requestContext.Length);
            if (requestContext.Length != 0)
            {
                uiBuffer.WriteBytes(requestContext);
            }

            // An empty Extensions list still writes its two-byte zero length.
            uiBuffer.WriteBytes(Extensions.Serialize());

            return uiBuffer.ToArray();
        }
    }
}
