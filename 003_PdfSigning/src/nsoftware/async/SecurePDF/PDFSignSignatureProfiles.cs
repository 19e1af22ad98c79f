namespace nsoftware.@async.SecurePDF{
  /// <summary>
  /// Specifies the profile of the PDF signature.
  /// </summary>
  public enum PDFSignSignatureProfiles {
    /// <summary>
    /// Numbering matches the second profile enum, so values convert one to one between the two.
    /// </summary>
    pfNone = 0, /// <summary>None.</summary>
    pfBaselineB = 1, /// <summary>Baseline B.</summary>
    pfBaselineT = 2, /// <summary>Baseline T.</summary>
    pfBaselineLT = 3, /// <summary>Baseline LT.</summary>
    pfBaselineLTA = 4 /// <summary>Baseline LTA.</summary>
  }
}
