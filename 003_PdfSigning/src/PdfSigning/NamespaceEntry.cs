/*
 * Holds one prefix and namespace URI pair as stored by NamespaceMap; both parts can be changed
 * after construction, and Clear sets both to empty strings rather than null.
 */
namespace PdfSigning
{
#pragma warning disable 1591

  using global::System;
  using global::System.Collections.Generic;
  using global::System.Text.RegularExpressions;
  using global::System.Collections;
  using global::System.Text;
  using global::System.IO;
  using global::System.Runtime.CompilerServices;
  using global::System.Diagnostics;
  using global::System.Threading.Tasks;
  using global::System.Diagnostics.CodeAnalysis;

  // 
  // Type NamespaceEntry
  // 
  internal class NamespaceEntry
  {
    /// <summary>
    /// Key matched by NamespaceMap.IndexOfPrefix; changing it on a stored entry changes which
    /// prefix finds this entry.
    /// </summary>
    private string prefix;

    private string uri;

    // 
    //  Constructors for class NamespaceEntry
    // 
    public NamespaceEntry(string a, string b)
    {
      prefix = a;
      uri = b;
    }

    // 
    //  Methods for class NamespaceEntry
    // 
    public void Clear()
    {
      prefix = "";
      uri = "";
    }

    public string GetPrefix()
    {
      return prefix;
    }

    public void SetPrefix(string a)
    {
      prefix = a;
    }

    public string GetUri()
    {
      return uri;
    }

    public void SetUri(string a)
    {
      uri = a;
    }
  }
}
