using System;
namespace PdfSigning2 {
/// <summary>AuthorizationData structure</summary>
internal class AuthDataEntry {
  /// <summary>
  /// One type code with its data bytes.
  /// </summary>
  public int Type;
  public byte[] Data=PdfConstants.EmptyBytes;
}
}
