namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the result of the certificate chain validation.
  /// </summary>
  public enum ChainValidationResults {
    /// <summary>
    /// Zero is the default, so an unset result reads as unknown rather than as valid.
    /// </summary>
    cvrUnknown = 0, /// <summary>Unknown</summary>
    cvrValid = 1, /// <summary>The chain is valid and is rooted in a trusted store.</summary>
    cvrValidButUntrusted = 2, /// <summary>The chain is valid but is not rooted in a trusted store.</summary>
    cvrInvalid = 3, /// <summary>The chain is invalid.</summary>
    /// <summary>
    /// This value differs from invalid: here there were no certificates to evaluate at all.
    /// </summary>
    cvrCantBeEstablished = 4 /// <summary>Validation is not possible because to the chain contains no certificates.</summary>
  }
}
