namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the revocation checks that should be performed.
  /// </summary>
  public enum PDFVerifyRevocationChecks {
    /// <summary>
    /// This list repeats the signing revocation options with the same numbering; change both lists
    /// together.
    /// </summary>
    rcAllCRL = 0, /// <summary>CRL verification is required for all certificates in the chain.</summary>
    rcAllOCSP = 1, /// <summary>OCSP verification is required for all certificates in the chain.</summary>
    rcAllCRLAndOCSP = 2, /// <summary>Both CRLs and OCSP are required for all certificates in the chain.</summary>
    /// <summary>
    /// The Any variants return valid after a single verified certificate.
    /// </summary>
    rcAnyCRL = 3, /// <summary>Checks the CRL before certificates are verified. Returns valid as soon as one certificate in the chain is verified.</summary>
    rcAnyOCSP = 4, /// <summary>Checks the OCSP Server before certificates are verified. Returns valid as soon as one certificate in the chain is verified.</summary>
    rcAnyCRLOrOCSP = 5, /// <summary>Uses the first available type. Checks CRL, then OCSP.</summary>
    rcAnyOCSPOrCRL = 6 /// <summary>Uses the first available type. Checks OCSP, then CRL.</summary>
  }
}
