/*
 * Three ASN.1 structures that each decode a SEQUENCE from an AsnParser in MergeFrom and encode it
 * back through an AsnBuilder in WriteTo. Both methods must handle children in the same order,
 * because parsing is positional apart from the tag-selected optional fields of ChannelInfo.
 */
namespace PdfSigning2 {
using System;
internal class KeyBundle {
	public byte[] PrimaryBytes;
	public byte[] SecondaryBytes;
	public byte[] TertiaryBytes;
	public  void MergeFrom(AsnParser a) {
		a.BeginSequence();
		PrimaryBytes = a.ReadContentBytes();
		SecondaryBytes = a.ReadContentBytes();
		TertiaryBytes = a.ReadContentBytes();
		// A fourth child, if present, is consumed but not stored, so WriteTo emits only three
		// INTEGERs.
		if (a.HasMoreChildren()) {
			a.ReadContentBytes();
		}
		a.EndSequence();
	}
	public  void WriteTo(AsnBuilder a) {
		a.BeginSequence();
		a.WriteTlv(2, PrimaryBytes);
		a.WriteTlv(2, SecondaryBytes);
		a.WriteTlv(2, TertiaryBytes);
		a.EndSequence();
	}
	public KeyBundle() {
	}
}
}
namespace PdfSigning2 {
using System;
internal class EncryptedPayload {
	public  void MergeFrom(AsnParser a) {
		a.BeginSequence();
		// The algorithm identifier comes before the octet-string payload, the same order WriteTo
		// uses.
		Fields.ReadFrom(a);
		Payload = a.ReadRawContent();
		a.EndSequence();
	}
	public  void WriteTo(AsnBuilder a) {
		a.BeginSequence();
		Fields.WriteTo(a);
		a.WriteOctetString(Payload);
		a.EndSequence();
	}
	public AlgorithmIdentifier Fields = new AlgorithmIdentifier();
	public byte[] Payload = new byte[0];
	public EncryptedPayload() {}
}
}
namespace PdfSigning2 {
using System;
internal class ChannelInfo {
	public int Version;
	public DigestWithAlgorithm UnknownFields;
	public string Label;
	public long Timestamp;
	public bool IsActive;
	public System.Collections.Generic.List<Extension3> Children;
	public ChannelInfo() {
		Version = 1;
		UnknownFields = new DigestWithAlgorithm();
	}
	public  void MergeFrom(AsnParser a) {
		a.BeginSequence();
		Version = a.ReadInt32();
		UnknownFields.ReadFrom(a);
		while (a.HasMoreChildren()) {
			// Optional fields are chosen by tag: 6 is an OID, 2 an INTEGER, 1 a BOOLEAN and 160
			// (0xA0) the context-specific [0] list; any other element is read and dropped.
			switch(a.PeekTag()) {
				case 6: {
					Label = a.ReadOid();
				break; }
				case 2: {
					Timestamp = a.ReadInt64();
				break; }
				case 1: {
					IsActive = a.ReadBoolean();
				break; }
				case 160: {
					Children = new System.Collections.Generic.List<Extension3>();
					Extension3.ReadList(a, 160, Children);
				break; }
				default: {
					a.ReadContentBytes();
				break; }
			}
		}
		a.EndSequence();
	}
	public  void WriteTo(AsnBuilder a) {
		a.BeginSequence();
		a.WriteInt32(Version);
		UnknownFields.WriteTo(a);
		// Default values are left out, so an empty Label, zero Timestamp or false IsActive is
		// absent from the output and reads back unchanged.
		if(Label != null && Label.Length > 0) {
			a.WriteOid(Label);
		}
		if(Timestamp != 0L) {
			a.WriteInt64(Timestamp);
		}
		if(IsActive) {
			a.WriteBoolean(IsActive);
		}
		if(Children != null) {
			Extension3.WriteList(Children, 160, a);
		}
		a.EndSequence();
	}
}
}
