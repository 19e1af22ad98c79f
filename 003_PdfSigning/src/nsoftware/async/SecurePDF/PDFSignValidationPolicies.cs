namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the type of PKI validation to perform.
  /// </summary>
  public enum PDFSignValidationPolicies {
    /// <summary>
    /// Zero is the default, so an unset policy performs no PKI validation.
    /// </summary>
    vpNone = 0, /// <summary>No PKI validations are required.</summary>
    vpFull = 1, /// <summary>Full validation required.</summary>
    vpFullNoTrust = 2, /// <summary>Full validation required without trust.</summary>
    /// <summary>
    /// The caller must still perform revocation checks, or revoked certificates pass.
    /// </summary>
    vpFullNoRevocation = 3, /// <summary>Validate all except revocation. Caller must manually perform revocation.</summary>
    vpBestEffort = 4 /// <summary>Verify the most possible without failing due to validation issues.</summary>
  }
}
