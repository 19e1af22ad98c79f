/*
 * Serializes the request into a flat binary layout: version, issuer length and bytes, algorithm,
 * payload length and bytes, then signature length and bytes, with every number written as a 32-bit
 * integer. A null array is written as length zero with no bytes, so a reader sees null and empty
 * alike.
 */
using System;

namespace PdfSigning2
{
	class EncodedRequest {
		public int Version;

		public byte[] Issuer;
		public int Algorithm;

		public byte[] Payload;
		public byte[] Signature;

		public byte[] Encode () {
			UnsafePacketBuffer buffer = new UnsafePacketBuffer ();

			buffer.WriteInt32 (Version);
			int issuerLength = Issuer == null ? 0 : Issuer.Length;
			buffer.WriteInt32 (issuerLength);
			if (issuerLength > 0) {
				buffer.WriteBytes (Issuer);
			}

			buffer.WriteInt32 (Algorithm);
			int payloadLength = Payload == null ? 0 : Payload.Length;
			buffer.WriteInt32 (payloadLength);
			if (payloadLength > 0) {
				buffer.WriteBytes (Payload);
			}

			int signatureLength = Signature == null ? 0 : Signature.Length;
			buffer.WriteInt32 (signatureLength);
			if (signatureLength > 0) {
				buffer.WriteBytes (Signature);
			}

			return buffer.ToArray ();
		}
	}
}
