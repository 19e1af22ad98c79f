namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the type of the PDF signature.
  /// </summary>
  public enum PDFSignSignatureTypes {
    /// <summary>
    /// Numbering matches the second signature type enum, so casts between the two keep their
    /// meaning.
    /// </summary>
    stLegacy = 0, /// <summary>Legacy signature compatible with Adobe 6.0 and up.</summary>
    stAdvanced = 1, /// <summary>Signature compatible with Adobe 9.0 and up. Embeds revocation information inside of the signature container.</summary>
    /// <summary>
    /// Unlike the advanced type, this one makes missing revocation data a signing failure.
    /// </summary>
    stDTS = 2, /// <summary>Signature compliant with PDF, PAdES and DTS requirements. Fails signing if revocation cannot be obtained.</summary>
    stEmptyField = 3 /// <summary>TsemptyField signature.</summary>
  }
}
