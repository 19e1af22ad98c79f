/*
 * Keeps an ordered list of prefix and URI pairs that writers use to resolve prefixes to namespace
 * URIs. Lookups scan from the start, and Add does not check for duplicates, so when a prefix or
 * URI appears twice the earliest entry wins.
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
  // Type NamespaceMap
  // 
  internal class NamespaceMap
  {
    private List<NamespaceEntry> entries = new List<NamespaceEntry>();


    // 
    //  Constructors for class NamespaceMap
    // 
    public NamespaceMap()
    {
    }

    // 
    //  Methods for class NamespaceMap
    // 
    public void Clear()
    {
      entries.Clear();
    }

    public int GetCount()
    {
      return entries.Count;
    }

    public NamespaceEntry GetEntry(int a)
    {
      return entries[a];
    }

    /// <summary>
    /// Returns the live list, so changes made through it affect later lookups.
    /// </summary>
    public List<NamespaceEntry> GetEntries()
    {
      return entries;
    }

    public int IndexOfPrefix(string a)
    {
      for (int i = 0; i < entries.Count; i = i + 1)
      {
        if (StringUtil.AreEqual(entries[i].GetPrefix(), a))
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Gives an empty string rather than null for an unknown prefix, so ArrayNode.WriteAsync then
    /// passes an empty namespace to the writer.
    /// </summary>
    public string GetUriByPrefix(string a)
    {
      int i = IndexOfPrefix(a);
      if (i >= 0)
      {
        return entries[i].GetUri();
      }
      return "";
    }

    public string GetPrefixByUri(string a)
    {
      for (int i = 0; i < entries.Count; i = i + 1)
      {
        if (StringUtil.AreEqual(entries[i].GetUri(), a))
        {
          return entries[i].GetPrefix();
        }
      }
      return "";
    }

    public void Add(string a, string b)
    {
      entries.Add(new NamespaceEntry(a, b));
    }
  }
}
