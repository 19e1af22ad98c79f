namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the result of the Signature validation.
  /// </summary>
  public enum SignatureValidationResults {
    /// <summary>
    /// Zero is the default, so an unset result reads as unknown, never as valid.
    /// </summary>
    svrUnknown = 0, /// <summary>Unknown.</summary>
    svrValid = 1, /// <summary>The signature is valid.</summary>
    svrCorrupted = 2, /// <summary>The signature is invalid.</summary>
    svrSignerNotFound = 3, /// <summary>The signer could not be identified.</summary>
    /// <summary>
    /// This value means verification did not run, unlike corrupted, which means it ran and failed.
    /// </summary>
    svrFailure = 4 /// <summary>The verification operation could not be performed. Check the SignatureValidationResult property.</summary>
  }
}
