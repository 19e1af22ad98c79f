using System;
namespace PdfSigning2 {
/// <summary>
/// Principal name; Type -1 means not set.
/// </summary>
internal class PrincipalName {
  public int Type=-1;
  public string Name="";
  public string[] Components=new string[0];
}
}
