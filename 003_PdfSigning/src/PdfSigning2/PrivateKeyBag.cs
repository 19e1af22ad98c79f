/*
 * Parses one encoded structure into the public fields. The outer sequence has three parts: the
 * first holds the described content, the second is read and dropped, and the third is a bit string
 * that becomes EncryptedData. Optional elements inside the content are recognised by tag, and
 * position advances only past those that are present.
 */
using System;

namespace PdfSigning2 {
	internal class PrivateKeyBag
	{
		public int Version;
		public string Identifier;
		public string Algorithm;
		public string Label;
		public byte[] EncodedAttributes;
		public byte[] EncryptedData;
		public PdfSigning2.AlgorithmIdentifier Attributes = new PdfSigning2.AlgorithmIdentifier();
    public App.CertificateStorage.ObjectList BagValues = new App.CertificateStorage.ObjectList();
    public App.CertificateStorage.ObjectList BagOids = new App.CertificateStorage.ObjectList();
		public void Parse(byte[] data) {
			BerCodec root = new BerCodec(data);
			root.ParseChildren();
			BerCodec content = root.GetChild(0);
			content.ParseChildren();
			// EncodedAttributes keeps the whole encoded first part, tag and all, not only its
			// children.
			EncodedAttributes = content.GetData();
			int position = 0;
			// A leading element with tag 2 is the version; without it, position stays 0 and the
			// algorithm identifier is child 0.
			if (content.GetChild(position).GetTag() == 2) {
				Version = content.GetChild(position++).ReadIntegerAt(0);
			}
			Attributes.ReadFrom(new AsnParser(content.GetChild(position++).GetData()));
			RdnSequence issuer = new RdnSequence();
			issuer.DecodeExact(content.GetChild(position++).GetData());
			// The name is normalised through CertificateHelper before it is stored as Identifier.
			Identifier = PdfSigning2.CertificateHelper.NormalizeDn(PdfSigning2.CertificateHelper.ToBase64(issuer));
			Asn1TimeElement thisUpdate = new Asn1TimeElement();
			thisUpdate.DecodeExact(content.GetChild(position++).GetData());
			// Algorithm receives the first time as full time text; Label gets a second time only
			// if the next child has tag 23.
			Algorithm = thisUpdate.ToFullTimeString();
			if (position < content.GetChildCount() && content.GetChild(position).GetTag() == 23) {
				Asn1TimeElement nextUpdate = new Asn1TimeElement();
				nextUpdate.DecodeExact(content.GetChild(position++).GetData());
				Label = nextUpdate.ToFullTimeString();
			}
			// Each entry in a tag-48 list gives its first child's bytes to BagValues and its
			// second child, read as a time, to BagOids as text, so the two lists stay
			// index-aligned. An optional third child is read and dropped.
			if (position < content.GetChildCount() && content.GetChild(position).GetTag() == 48) {
				BerCodec entries = content.GetChild(position++);
				entries.ParseChildren();
				for (int index = 0; index < entries.GetChildCount(); index++) {
					BerCodec entry = entries.GetChild(index);
					entry.ParseChildren();
					byte[] value = entry.GetChild(0).ReadBytesAt(0);
					BagValues.Add((object)value);
					Asn1TimeElement entryTime = new Asn1TimeElement(StringHelper.DecodeBytes(entry.GetChild(1).ReadBytesAt(0)));
					string entryTimeText = entryTime.ToFullTimeString();
					BagOids.Add((object)entryTimeText);
					if (entry.GetChildCount() > 2) {
						entry.GetChild(2).ReadBytesAt(0);
					}
				}
			}
			// A trailing tag-160 element is read and dropped.
			if (position < content.GetChildCount() && content.GetChild(position).GetTag() == 160) {
				content.GetChild(position++).ReadBytesAt(0);
			}
			root.GetChild(1).ReadBytesAt(0);
			EncryptedData = root.GetChild(2).ReadBitString();
		}
	}
}
