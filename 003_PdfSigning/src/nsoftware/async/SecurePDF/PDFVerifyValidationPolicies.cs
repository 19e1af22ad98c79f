namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the type of PKI validation to perform.
  /// </summary>
  public enum PDFVerifyValidationPolicies {
    /// <summary>
    /// Numbering matches the signing policies, and zero, the default, skips validation.
    /// </summary>
    vpNone = 0, /// <summary>No PKI validations are required.</summary>
    vpFull = 1, /// <summary>Full validation required.</summary>
    vpFullNoTrust = 2, /// <summary>Full validation required without trust.</summary>
    vpFullNoRevocation = 3, /// <summary>Validate all except revocation. Caller must manually perform revocation.</summary>
    /// <summary>
    /// Validation problems do not fail this mode, so a passing result does not mean the chain
    /// checked out.
    /// </summary>
    vpBestEffort = 4 /// <summary>Verify the most possible without failing due to validation issues.</summary>
  }
}
