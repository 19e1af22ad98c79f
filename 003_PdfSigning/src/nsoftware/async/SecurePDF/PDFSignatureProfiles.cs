namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the profile of the PDF signature.
  /// </summary>
  public enum PDFSignatureProfiles {
    /// <summary>
    /// The numbering must stay the same as the signing profile enum, since the values correspond.
    /// </summary>
    pfNone = 0, /// <summary>None.</summary>
    pfBaselineB = 1, /// <summary>Baseline B.</summary>
    pfBaselineT = 2, /// <summary>Baseline T.</summary>
    pfBaselineLT = 3, /// <summary>Baseline LT.</summary>
    pfBaselineLTA = 4 /// <summary>Baseline LTA.</summary>
  }
}
