namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the revocation checks to be performed, if any.
  /// </summary>
  public enum PDFSignRevocationChecks {
    /// <summary>
    /// Zero is the default, so an unset option requires CRL checks on the whole chain.
    /// </summary>
    rcAllCRL = 0, /// <summary>CRL verification is required for all certificates in the chain.</summary>
    rcAllOCSP = 1, /// <summary>OCSP verification is required for all certificates in the chain.</summary>
    rcAllCRLAndOCSP = 2, /// <summary>Both CRLs and OCSP are required for all certificates in the chain.</summary>
    /// <summary>
    /// The Any variants stop at the first success, which is weaker than the All variants above.
    /// </summary>
    rcAnyCRL = 3, /// <summary>Checks the CRL before certificates are verified. Returns valid as soon as one certificate in the chain is verified.</summary>
    rcAnyOCSP = 4, /// <summary>Checks the OCSP Server before certificates are verified. Returns valid as soon as one certificate in the chain is verified.</summary>
    /// <summary>
    /// This value and the next differ only in which source is tried first.
    /// </summary>
    rcAnyCRLOrOCSP = 5, /// <summary>Uses the first available type. Checks CRL, then OCSP.</summary>
    rcAnyOCSPOrCRL = 6 /// <summary>Uses the first available type. Checks OCSP, then CRL.</summary>
  }
}
