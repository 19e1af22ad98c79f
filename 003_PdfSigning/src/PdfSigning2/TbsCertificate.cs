/*
 * Decodes and encodes the certificate body that X509Certificate3 places before its signature
 * algorithm and signature. It holds an optional [0] Version, then Serial, SignatureAlgorithm,
 * Issuer, ValidityPeriod, Subject and SubjectPublicKey, then the optional [1] IssuerUniqueId, [2]
 * SubjectUniqueId and [3] Extensions. DecodeContent can stop and resume across calls, returning at
 * the first incomplete required member. Each optional trailing member is tested once for presence
 * by its tag byte. EncodeTo writes an optional trailing member only when it is marked constructed.
 */
using System;
namespace PdfSigning2{
  internal class TbsCertificate : Asn1Element {
    /// <summary>
    /// Set once the byte after the preceding member has been tested, so a resumed call does not
    /// test again.
    /// </summary>
    private bool issuerUniqueIdChecked;
    private bool subjectUniqueIdChecked;
    private bool extensionsChecked;
    internal TaggedElement Version;
    internal RawTaggedValue Serial;
    internal AlgorithmIdentifier2 SignatureAlgorithm;
    internal RdnSequenceCache Issuer;
    internal Validity2 ValidityPeriod;
    internal RdnSequenceCache Subject;
    internal SubjectPublicKeyInfo2 SubjectPublicKey;
    internal Asn1ImplicitElement IssuerUniqueId;
    internal Asn1ImplicitElement SubjectUniqueId;
    internal Asn1ImplicitElement Extensions;
    public TbsCertificate() 
      : base() {
      this.Version = new TaggedElement(160);
      this.Serial = new RawTaggedValue();
      this.SignatureAlgorithm = new AlgorithmIdentifier2();
      this.Issuer = new RdnSequenceCache();
      this.ValidityPeriod = new Validity2();
      this.Subject = new RdnSequenceCache();
      this.SubjectPublicKey = new SubjectPublicKeyInfo2();
      this.IssuerUniqueId = new Asn1ImplicitElement();
      this.SubjectUniqueId = new Asn1ImplicitElement();
      this.Extensions = new Asn1ImplicitElement();
      this.expectedTag = 48;
      // 161, 162 and 163 are the constructed context tags [1], [2] and [3]; each member starts
      // marked not constructed, meaning absent.
      this.IssuerUniqueId.SetTag(161);
      this.SubjectUniqueId.SetTag(162);
      this.Extensions.SetTag(163);
      this.IssuerUniqueId.SetConstructed(false);
      this.SubjectUniqueId.SetConstructed(false);
      this.Extensions.SetConstructed(false);
      this.Version.Inner = new VersionNumber();
    }
    public override void EncodeTo(BerCodec codec) {
      BerCodec inner = new BerCodec();
      if (this.Version.lengthKnown) {
        this.Version.EncodeTo(inner);
      }
      this.Serial.EncodeTo(inner);
      this.SignatureAlgorithm.EncodeTo(inner);
      this.Issuer.EncodeTo(inner);
      this.ValidityPeriod.EncodeTo(inner);
      this.Subject.EncodeTo(inner);
      this.SubjectPublicKey.EncodeTo(inner);
      inner.SetExplicitTag(this.expectedTag);
      if (this.IssuerUniqueId.IsConstructed()) {
        this.IssuerUniqueId.SetTag(161);
        this.IssuerUniqueId.EncodeTo(inner);
      }
      if (this.SubjectUniqueId.IsConstructed()) {
        this.SubjectUniqueId.SetTag(162);
        this.SubjectUniqueId.EncodeTo(inner);
      }
      if (this.Extensions.IsConstructed()) {
        this.Extensions.SetTag(163);
        this.Extensions.EncodeTo(inner);
      }
      codec.WriteEncoded(inner.EncodeToResult());
    }
    protected internal override int DecodeContent(byte[] buffer, int offset) {
      if (offset >= buffer.Length) {
        return offset;
      }
      // Once Version.headerParsed is set, the version keeps being decoded whatever the current
      // byte is. Before that, only a 160 byte means Version is present, and an absent version is
      // marked not constructed.
      if (this.Version.headerParsed || this.ReadByte(buffer, offset) == 160) {
        offset = this.Version.Decode(buffer, offset);
        if (!this.Version.complete) {
          return offset;
        }
      }
      else if (!this.Version.complete) {
        this.Version.SetConstructed(false);
      }
      offset = this.Serial.Decode(buffer, offset);
      if (!this.Serial.complete) {
        return offset;
      }
      offset = this.SignatureAlgorithm.Decode(buffer, offset);
      if (!this.SignatureAlgorithm.complete) {
        return offset;
      }
      offset = this.Issuer.Decode(buffer, offset);
      if (!this.Issuer.complete) {
        return offset;
      }
      offset = this.ValidityPeriod.Decode(buffer, offset);
      if (!this.ValidityPeriod.complete) {
        return offset;
      }
      offset = this.Subject.Decode(buffer, offset);
      if (!this.Subject.complete) {
        return offset;
      }
      offset = this.SubjectPublicKey.Decode(buffer, offset);
      if (!this.SubjectPublicKey.complete) {
        return offset;
      }
      // The presence test needs one byte; with the buffer exhausted, the call returns and the test
      // runs on a later call.
      if (!this.issuerUniqueIdChecked) {
        if (offset >= buffer.Length) {
          return offset;
        }
        this.CheckIssuerUniqueId(buffer, offset);
      }
      // The tests must see the tags in the order [1], [2], [3], since each one looks at the byte
      // left after the previous member.
      if (this.IssuerUniqueId.IsConstructed()) {
        offset = this.IssuerUniqueId.Decode(buffer, offset);
      }
      if (!this.subjectUniqueIdChecked) {
        if (offset >= buffer.Length) {
          return offset;
        }
        this.CheckSubjectUniqueId(buffer, offset);
      }
      if (this.SubjectUniqueId.IsConstructed()) {
        offset = this.SubjectUniqueId.Decode(buffer, offset);
      }
      if (!this.extensionsChecked) {
        if (offset >= buffer.Length) {
          return offset;
        }
        this.CheckExtensions(buffer, offset);
      }
      if (this.Extensions.IsConstructed()) {
        offset = this.Extensions.Decode(buffer, offset);
      }
      offset = this.ReadEndOfContents(buffer, offset);
      return offset;
    }
    /// <summary>
    /// Only the exact tag byte marks the member present; any other byte leaves it not constructed
    /// but still records that the test ran. The subject ID and extensions checks follow the same
    /// rule with 162 and 163.
    /// </summary>
    private void CheckIssuerUniqueId(byte[] buffer, int offset) {
      if (this.ReadByte(buffer, offset) == 161) {
        this.IssuerUniqueId.SetConstructed(true);
      }
      this.issuerUniqueIdChecked = true;
    }
    private void CheckSubjectUniqueId(byte[] buffer, int offset) {
      if (this.ReadByte(buffer, offset) == 162) {
        this.SubjectUniqueId.SetConstructed(true);
      }
      this.subjectUniqueIdChecked = true;
    }
    private void CheckExtensions(byte[] buffer, int offset) {
      if (this.ReadByte(buffer, offset) == 163) {
        this.Extensions.SetConstructed(true);
      }
      this.extensionsChecked = true;
    }
  }
}
