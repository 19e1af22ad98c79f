/*
 * Collects CRL and OCSP revocation data in four lists: parsed CRL entries, OCSP responses, other
 * info entries and raw CRL certificates. The parse methods turn byte arrays into objects and pass
 * them to the Add methods, which skip any entry whose RawEncoding bytes match one already stored.
 * Parse failures are not thrown; they are logged at level 1 through the logger given to SetLogger,
 * if one is set.
 */
namespace PdfSigning {
  internal class RevocationInfo : DocumentBase {
    /// <summary>
    /// Kept free of duplicates by AddCrl, which compares raw encodings; MergeFrom appends to it
    /// without that check.
    /// </summary>
    private System.Collections.Generic.List<OcspSingleRequest> crls = new System.Collections.Generic.List<OcspSingleRequest>();

    private System.Collections.Generic.List<OcspResponse> ocspResponses = new System.Collections.Generic.List<OcspResponse>();

    private System.Collections.Generic.List<OcspExtension> otherInfos = new System.Collections.Generic.List<OcspExtension>();

    /// <summary>
    /// Stays null until SetLogger is called; while it is null, Log drops every message.
    /// </summary>
    private IFormFieldOps logger = null;

    /// <summary>
    /// Public and filled by AddRawCrl with no duplicate check; IsEmpty and Clear include it
    /// alongside the private lists.
    /// </summary>
    public System.Collections.Generic.List<Certificate2> RawCrls = new System.Collections.Generic.List<Certificate2>();

    public void SetLogger(IFormFieldOps newLogger) {
      logger = newLogger;
    }

    public int GetCrlCount() {
      return crls.Count;
    }

    public int GetOcspCount() {
      return ocspResponses.Count;
    }

    public int GetOtherInfoCount() {
      return otherInfos.Count;
    }

    public OcspExtension GetOtherInfo(int index) {
      return otherInfos[index];
    }

    public OcspResponse GetOcsp(int index) {
      return ocspResponses[index];
    }

    public bool IsEmpty() {
      return RawCrls.Count == 0 && crls.Count == 0 && ocspResponses.Count == 0 && otherInfos.Count == 0;
    }

    public void Clear() {
      RawCrls.Clear();
      ocspResponses.Clear();
      crls.Clear();
      otherInfos.Clear();
    }

    public void AddCrl(OcspSingleRequest crl) {
      // Equality is by RawEncoding byte content, not by reference, so a second object decoded from
      // the same bytes is dropped without notice.
      if (ContainsCrl(crl)) {
        return;
      }

      crls.Add(crl);
    }

    public void ParseCrl(byte[] data) {
      // Null or zero-length input is ignored without logging. Any other failure to load is logged
      // rather than thrown, so the caller cannot tell whether the CRL was added.
      if (data != null && data.Length != 0) {
        try {
          OcspSingleRequest crl = new OcspSingleRequest();
          PdfUtil.LoadFromBytes(data, crl);
          AddCrl(crl);
        } catch (System.Exception ex) {
          Log(1, "Failed to parse CRL: " + PdfException.GetMessage(ex));
        }
      }
    }

    public OcspSingleRequest GetCrl(int index) {
      return crls[index];
    }

    public void RemoveCrl(int index) {
      crls.RemoveAt(index);
    }

    public void AddRawCrl(byte[] data) {
      // There is no try block here, so any exception raised while building the Certificate2
      // reaches the caller.
      Certificate2 rawCrl = new Certificate2(data);
      RawCrls.Add(rawCrl);
    }

    public void AddOcsp(OcspResponse response) {
      if (ContainsOcsp(response)) {
        return;
      }

      ocspResponses.Add(response);
    }

    public void ParseOcspResponse(byte[] data) {
      if (data != null && data.Length != 0) {
        try {
          OcspResponse response = PdfUtil.CreateFromBytes(data);
          AddOcsp(response);
        } catch (System.Exception ex) {
          Log(1, "Failed to parse OCSP response: " + PdfException.GetMessage(ex));
        }
      }
    }

    /// <summary>
    /// Linear scan comparing byte content, so its cost grows with the number of stored responses.
    /// </summary>
    public bool ContainsOcsp(OcspResponse response) {
      for (int i = 0; i < ocspResponses.Count; i++) {
        if (StringUtil.BytesEqual(ocspResponses[i].RawEncoding, response.RawEncoding)) {
          return true;
        }
      }

      return false;
    }

    public bool ContainsCrl(OcspSingleRequest crl) {
      for (int i = 0; i < crls.Count; i++) {
        if (StringUtil.BytesEqual(crls[i].RawEncoding, crl.RawEncoding)) {
          return true;
        }
      }

      return false;
    }

    public void AddOtherRevInfo(byte[] data) {
      Log(1, "OtherRevInfoData is not implemented.");
    }

    /// <summary>
    /// Appends each entry of the other object's four lists in order, without the Contains checks.
    /// Merging the same source twice therefore doubles its entries, while with clearFirst the
    /// result holds exactly the other object's entries.
    /// </summary>
    public void MergeFrom(RevocationInfo other, bool clearFirst) {
      if (clearFirst) {
        Clear();
      }

      int i = 0;
      while (i < other.RawCrls.Count) {
        RawCrls.Add(other.RawCrls[i]);
        i++;
      }

      i = 0;
      while (i < other.crls.Count) {
        crls.Add(other.crls[i]);
        i++;
      }

      i = 0;
      while (i < other.ocspResponses.Count) {
        ocspResponses.Add(other.ocspResponses[i]);
        i++;
      }

      i = 0;
      while (i < other.otherInfos.Count) {
        otherInfos.Add(other.otherInfos[i]);
        i++;
      }
    }

    /// <summary>
    /// Tags each message with the source name PDFRevocationInfo before passing it to SetNumeric.
    /// </summary>
    private void Log(int level, string message) {
      if (logger != null) {
        logger.SetNumeric(level, message, "PDFRevocationInfo");
      }
    }
  }
}
