namespace PdfSigning2 {
/// <summary>
/// Defaults of 5 attempts and window 14.
/// </summary>
internal class ProtocolSettings {
  public int MaxAttempts=5;
  public int Id;
  public byte[] Data;
  public KeyMaterial Key;
  public int Window=14;
}
}
