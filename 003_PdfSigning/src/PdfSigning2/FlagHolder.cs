namespace PdfSigning2 {
/// <summary>
/// Mutable boolean passed by reference.
/// </summary>
internal class FlagHolder {
  public bool Value;
  public FlagHolder(bool value) {
    Value=value;
  }
}
}
