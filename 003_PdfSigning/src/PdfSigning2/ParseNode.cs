namespace PdfSigning2 {
/// <summary>
/// Start and End stay -1 until set.
/// </summary>
internal class ParseNode {
  public int Start=-1;
  public int End=-1;
  public TextBuilder Tokens;
  public CryptoProvider Kind;
  public TextBuilder Children=new TextBuilder();
  public ParseNode(int start, int end,TextBuilder tokens) {
    Start=start;
    End=end;
    Tokens=tokens;
  }
}
}
