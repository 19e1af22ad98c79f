namespace PdfSigning2 {
/// <summary>
/// Node state is Leaf 0, Open 1 or Closed 2.
/// </summary>
internal class BranchNode : ParseNode {
  public const int Leaf=0;
  public const int Open=1;
  public const int Closed=2;
  public CryptoProvider Info;
  public int Depth;
  public TextBuilder Left=new TextBuilder();
  public TextBuilder Right=new TextBuilder();
  public BranchNode(int start, int end,TextBuilder tokens) :base(start,end,tokens){}
}
}
