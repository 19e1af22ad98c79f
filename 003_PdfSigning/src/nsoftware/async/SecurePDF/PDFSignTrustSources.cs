namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the source of the certificate trust.
  /// </summary>
  public enum PDFSignTrustSources {
    /// <summary>
    /// Zero is the default, so an unset value leaves trust to the caller.
    /// </summary>
    tsManual = 0, /// <summary>No default, trust must be handled manually.</summary>
    tsLocal = 1, /// <summary>Use local trusted roots for trust, this is the default for verification.</summary>
    tsTrustedLists = 2, /// <summary>AATL and EUTL lists, this is the default for signing.</summary>
    /// <summary>
    /// Value 3 covers both sources, but the code does not define these values as bit flags.
    /// </summary>
    tsLocalAndTrustedLists = 3 /// <summary>Both local and trusted lists will be checked.</summary>
  }
}
