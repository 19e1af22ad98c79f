namespace PdfSigning2 {
/// <summary>
/// A type code with a list of string values.
/// </summary>
internal class AddressList {
  public int Type=0;
  public string[] Values=new string[0];
}
}
