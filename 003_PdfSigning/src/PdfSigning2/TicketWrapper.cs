namespace PdfSigning2 {
/// <summary>
/// Holds one encrypted part, null until set.
/// </summary>
internal class TicketWrapper {
  public EncryptedPart Encrypted;
}
}
