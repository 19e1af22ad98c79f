/*
 * Decodes and encodes one signer entry: Version, a signer identifier whose form depends on the
 * version, DigestAlgorithm, optional signed attributes tagged [0], SignatureAlgorithm, Signature
 * and optional unsigned attributes tagged [1]. DecodeContent can stop and resume across calls,
 * skipping members already complete, and decides whether each attribute block is present once,
 * from its first byte. After decoding, each block found is parsed again from its encoded bytes
 * into an ExtensionSet value. EncodeTo writes that value raw in place of a block marked not
 * constructed.
 */
using System;
namespace PdfSigning2{
  internal class SignerInfo3 : Asn1Element {
    internal VersionNumber Version;
    internal NameWithExtensions SignerIdentifier;
    internal ImplicitOctetString SubjectKeyId;
    internal DigestAlgorithmIdentifier DigestAlgorithm;
    internal AttributeSet SignedAttrs;
    internal AlgorithmIdentifier2 SignatureAlgorithm;
    internal SignatureOctets Signature;
    internal Asn1ImplicitElement UnsignedAttrs;
    public ExtensionSet SignedAttributesValue;
    public ExtensionSet UnsignedAttributesValue;
    /// <summary>
    /// Static and shared by every instance: when true, a version other than 1 or 3 throws error
    /// 446; when false, such a version is decoded with SignerIdentifier as for version 1.
    /// </summary>
    public static bool StrictVersionCheck = true;
    /// <summary>
    /// Set once the byte after DigestAlgorithm has been tested, so resumed calls keep the first
    /// presence decision.
    /// </summary>
    private bool signedAttrsChecked;
    private bool unsignedAttrsChecked;
    public SignerInfo3() 
      : base() {
      this.Version = new VersionNumber();
      this.SignerIdentifier = new NameWithExtensions();
      this.SubjectKeyId = new ImplicitOctetString();
      this.DigestAlgorithm = new DigestAlgorithmIdentifier();
      this.SignedAttrs = new AttributeSet();
      this.SignatureAlgorithm = new DigestAlgorithmIdentifier();
      this.Signature = new SignatureOctets();
      this.UnsignedAttrs = new Asn1ImplicitElement();
      this.expectedTag = 48;
      // Both attribute blocks start marked not constructed, meaning absent, with tags [0] (160)
      // and [1] (161).
      this.SignedAttrs.SetConstructed(false);
      this.UnsignedAttrs.SetConstructed(false);
      this.SignedAttrs.expectedTag = 160;
      this.UnsignedAttrs.expectedTag = 161;
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      this.Version.EncodeTo(inner);
      // Version 1 writes SignerIdentifier, and version 3 writes SubjectKeyId with implicit tag
      // 128, primitive [0]; other versions write neither.
      if (this.Version.intValue == 1) {
        this.SignerIdentifier.EncodeTo(inner);
      }
      else if (this.Version.intValue == 3) {
        this.SubjectKeyId.expectedTag = 128;
        this.SubjectKeyId.EncodeTo(inner);
      }
      this.DigestAlgorithm.EncodeTo(inner);
      if (this.SignedAttrs.IsConstructed()) {
        this.SignedAttrs.SetTag(160);
        this.SignedAttrs.EncodeTo(inner);
      }
      else if (this.SignedAttributesValue != null) {
        inner.WriteRaw(this.SignedAttributesValue.Encode());
      }
      this.SignatureAlgorithm.EncodeTo(inner);
      this.Signature.EncodeTo(inner);
      if (this.UnsignedAttrs.IsConstructed()) {
        this.UnsignedAttrs.SetTag(161);
        this.UnsignedAttrs.EncodeTo(inner);
      }
      else if (this.UnsignedAttributesValue != null) {
        inner.WriteRaw(this.UnsignedAttributesValue.Encode());
      }
      inner.SetExplicitTag(this.expectedTag);
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      if (!this.Version.complete) {
        offset = this.Version.Decode(buffer, offset);
        if (!this.Version.complete) {
          return offset;
        }
      }
      if (this.Version.intValue == 1) {
        if (!this.SignerIdentifier.complete) {
          offset = this.SignerIdentifier.Decode(buffer, offset);
          if (!this.SignerIdentifier.complete) {
            return offset;
          }
        }
      }
      else if (this.Version.intValue == 3) {
        if (!this.SubjectKeyId.complete) {
          offset = this.SubjectKeyId.Decode(buffer, offset);
          if (!this.SubjectKeyId.complete) {
            return offset;
          }
        }
      }
      else {
        if (SignerInfo3.StrictVersionCheck) {
          throw new EngineException(446, "not supported version number");
        }
        if (!this.SignerIdentifier.complete) {
          offset = this.SignerIdentifier.Decode(buffer, offset);
          if (!this.SignerIdentifier.complete) {
            return offset;
          }
        }
      }
      if (!this.DigestAlgorithm.complete) {
        offset = this.DigestAlgorithm.Decode(buffer, offset);
        if (!this.DigestAlgorithm.complete) {
          return offset;
        }
      }
      // The presence test needs one byte, so an exhausted buffer returns and the test runs on a
      // later call.
      if (!this.signedAttrsChecked) {
        if (offset >= buffer.Length) {
          return offset;
        }
        this.MarkSignedAttrs(buffer, offset);
      }
      if (this.SignedAttrs.IsConstructed() && !this.SignedAttrs.complete) {
        offset = this.SignedAttrs.Decode(buffer, offset);
        if (!this.SignedAttrs.complete) {
          return offset;
        }
      }
      if (!this.SignatureAlgorithm.complete) {
        offset = this.SignatureAlgorithm.Decode(buffer, offset);
        if (!this.SignatureAlgorithm.complete) {
          return offset;
        }
      }
      if (!this.Signature.complete) {
        offset = this.Signature.Decode(buffer, offset);
        if (!this.Signature.complete) {
          return offset;
        }
      }
      // Unsigned attributes are looked for only while bytes remain after the signature; otherwise
      // decoding goes straight to ReadEndOfContents.
      if (offset < buffer.Length) {
        if (!this.unsignedAttrsChecked) {
          this.MarkUnsignedAttrs(buffer, offset);
        }
        if (this.UnsignedAttrs.IsConstructed() && !this.UnsignedAttrs.complete) {
          offset = this.UnsignedAttrs.Decode(buffer, offset);
          if (!this.UnsignedAttrs.complete) {
            return offset;
          }
        }
      }
      offset = this.ReadEndOfContents(buffer, offset);
      // Each ExtensionSet is built once, from the complete encoded block, and only if no value was
      // set before.
      if (this.SignedAttrs.IsConstructed() && this.SignedAttrs.complete && this.SignedAttributesValue == null) {
        this.SignedAttributesValue = new ExtensionSet(160);
        this.SignedAttributesValue.ReadFrom(new AsnParser(this.SignedAttrs.GetEncoded()));
      }
      if (this.UnsignedAttrs.IsConstructed() && this.UnsignedAttrs.complete && this.UnsignedAttributesValue == null) {
        this.UnsignedAttributesValue = new ExtensionSet(161);
        this.UnsignedAttributesValue.ReadFrom(new AsnParser(this.UnsignedAttrs.GetEncoded()));
      }
      return offset;
    }
    protected internal void MarkSignedAttrs(byte[] buffer, int offset) {
      if (this.ReadByte(buffer, offset) == 160) {
        this.SignedAttrs.SetConstructed(true);
      }
      else {
        this.SignedAttrs.SetConstructed(false);
      }
      this.signedAttrsChecked = true;
    }
    /// <summary>
    /// This test masks the byte: 161 passes since 161 &amp; 160 = 160, and so does 160, while a
    /// SEQUENCE byte 48 gives 32 and marks the block absent.
    /// </summary>
    protected internal void MarkUnsignedAttrs(byte[] buffer, int offset) {
      if ((this.ReadByte(buffer, offset) & 160) == 160) {
        this.UnsignedAttrs.SetConstructed(true);
      }
      else {
        this.UnsignedAttrs.SetConstructed(false);
      }
      this.unsignedAttrsChecked = true;
    }
  }
}
