using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Parallel lists of int keys and byte values.
/// </summary>
internal class TagTable {
  public const int TypeCodeOne=1;
  public const int TypeCodeFour=4;
  public const int TypeCodeFive=5;
  public const int TypeCodeEight=8;
  public const int TypeCodeOneTwentyNine=129;
  public List<int> Keys=new List<int>();
  public List<byte[]> Values=new List<byte[]>();
  /// <summary>
  /// Linear search; returns the first value stored for the key, or null when none.
  /// </summary>
  public byte[] Lookup(int key) {
    for (int i=0;i<Keys.Count;i++) {
      if (Keys[i]==key)
       return Values[i];
    }
    return null;
  }
}
}
