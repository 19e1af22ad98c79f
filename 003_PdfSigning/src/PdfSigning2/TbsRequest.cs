 /*
  * Reads and writes a signed body whose optional parts are told apart by peeking at tags. The
  * order is a leading INTEGER version, hash algorithm, issuer name and a required time, then an
  * optional second time, a SEQUENCE of Request entries and an explicit [0] extension list. Absent
  * parts stay null and a Version of -1 means no version, so WriteTo emits only the parts that are
  * set.
  */
 #region Imports
using System;
using System.Collections.Generic; 
#endregion
namespace PdfSigning2 {
#region TbsRequest
class TbsRequest {
  public int Version = -1;
  public PdfSigning2.AlgorithmIdentifier HashAlgorithm = new PdfSigning2.AlgorithmIdentifier();
  public PdfSigning2.NameValue IssuerName = new PdfSigning2.NameValue();
  public PdfSigning2.DateTimeValue ThisUpdate = new PdfSigning2.DateTimeValue();
  public PdfSigning2.DateTimeValue NextUpdate;
  public List<PdfSigning2.Request> Requests;
  public List<PdfSigning2.Extension3> Extensions;
  public void ReadFrom(PdfSigning2.AsnParser parser) {
    parser.BeginSequence();
    int tag = parser.PeekTag();
    // Tag 2 is INTEGER; without it the version stays -1 and is not written.
    if (tag == 2) {
      this.Version = parser.ReadInt32();
    }
    this.HashAlgorithm.ReadFrom(parser);
    this.IssuerName.ReadFrom(parser);
    this.ThisUpdate = parser.ReadTime();
    // Optional parts are checked in a fixed order, each only after the one before it: a time for
    // tag 23 or 24 (UTCTime or GeneralizedTime), the request list for SEQUENCE 48, and extensions
    // for [0] 160. A part that appears out of order is not read.
    if (parser.HasMoreChildren()) {
      tag = parser.PeekTag();
      if (tag == 23 || tag == 24) {
        this.NextUpdate = parser.ReadTime();
      }
      if (parser.HasMoreChildren()) {
        tag = parser.PeekTag();
        if (tag == 48) {
          this.Requests = new List<Request>();
          parser.BeginSequence();
          while (parser.HasMoreChildren()) {
            PdfSigning2.Request request = new PdfSigning2.Request();
            request.ReadFrom(parser);
            this.Requests.Add(request);
          }
          parser.EndSequence();
        }
        if (parser.HasMoreChildren()) {
          tag = parser.PeekTag();
          if (tag == 160) {
            parser.BeginElement(tag);
            this.Extensions = new List<Extension3>();
            Extension3.ReadList(parser, this.Extensions);
            parser.EndElement();
          }
        }
      }
    }
    parser.EndSequence();
  }
  public void WriteTo(PdfSigning2.AsnBuilder builder) {
    builder.BeginSequence();
    if (this.Version >= 0) {
      builder.WriteInt32(this.Version);
    }
    this.HashAlgorithm.WriteTo(builder);
    this.IssuerName.WriteTo(builder);
    builder.WriteAsnTime(this.ThisUpdate);
    if (this.NextUpdate != null) {
      builder.WriteAsnTime(this.NextUpdate);
    }
    if (this.Requests != null) {
      builder.BeginSequence();
      for (int i = 0; i < this.Requests.Count; i++) {
        this.Requests[i].WriteTo(builder);
      }
      builder.EndSequence();
    }
    if (this.Extensions != null) {
      builder.BeginElement(160);
      Extension3.WriteList(this.Extensions, builder);
      builder.EndElement();
    }
    builder.EndSequence();
  }
}
#endregion
}
