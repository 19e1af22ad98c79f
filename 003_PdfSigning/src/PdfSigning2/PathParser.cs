using System;
using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Splits a dotted or bracketed path into tokens and hands them out in order.
/// </summary>
internal class PathParser {
  private List<string> tokens; private int position;
  public void Reset() {
    // SetPath must have run first, since tokens is null until then.
    tokens.Clear();
    position=0;
  }
  public void SetPath(string path) {
    tokens=Tokenize(path);
    position=0;
  }
  public String Next() {
    if (tokens==null||!HasNext())
      return null;
    return tokens[position++];
  }
  public bool HasNext() {
    return tokens!=null&&position<tokens.Count;
  }
  /// <summary>
  /// Paths starting with '$', holding a quoted bracket, or a dot followed by a name count as
  /// expressions; a leading '/' never does.
  /// </summary>
  public static bool IsPathExpression(String path) {
    if (StringHelper.IsNullOrEmptyText(path))
      return false;
    if (path[0]=='$')
      return true;
    if (path[0]=='/')
      return false;
    if (path.IndexOf("['",StringComparison.OrdinalIgnoreCase)>=0&&path.IndexOf("']",StringComparison.OrdinalIgnoreCase)>0) // [' ]
      return true;
    int dot=path.IndexOf('.');
    if (dot>0&&path.Length>dot+1&&path[dot+1]!='.'&&path[dot+1]!='/') // .
      return true;
    return false;
  }
  private static List<string> Tokenize(string path) {
    List<string> result=new List<string>();
    // start marks where the current token begins.
    int start=0, length=path.Length; // token start
    if (length<=0)
      return result;
    char ch, prev='0'; // $foo.bar.test['cat?/dog']
    for (int i=0; i<length; i++) {
      ch=path[i];
      switch (ch) {
        case '.':
          // A second dot in a row yields a ".." token instead of an empty name.
          if (prev=='.') // ..
            result.Add("..");
          else if (i-start>0)
            result.Add(StringHelper.SubstringBetween(path,start,i));
          start=i+1;
          break;
        case '[':
          if (i-start>0)
           result.Add(StringHelper.SubstringBetween(path,start,i));
          // The token restarts at '[' so the bracket is kept for unquoted indexes.
          start=i;
          break;
        case ']':
          if (prev=='\'')
           result.Add(StringHelper.SubstringBetween(path,start+2,i-1)); // avoid [' and ']
          else
           result.Add(StringHelper.SubstringBetween(path,start,i+1));
          start=i+1;
          break;
        case '\'':
         // Jumps past a quoted run so dots or brackets inside quotes do not split tokens.
         for (int j=i+1;j<length;j++) {
           if (path[j]=='\'') {
             i=j;
             break;
           }
         }
         break;
      }
      prev=ch;
    }
    // Whatever follows the last separator becomes the final token.
    if (start<length)
     result.Add(StringHelper.RestFrom(path,start));
    return result;
  }
}
}
