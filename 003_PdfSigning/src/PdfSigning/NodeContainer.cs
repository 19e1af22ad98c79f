/*
 * Holds an ordered list of XmpNode children and reads their names, prefixes and text by index. The
 * list is protected internal so ChildNodes can append to it directly.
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
  // Type NodeContainer
  // 
  internal class NodeContainer
  {
    /// <summary>
    /// Insertion order is kept; the index accessors throw for out-of-range indexes, as List does.
    /// </summary>
    protected internal List<XmpNode> nodes = new List<XmpNode>();


    // 
    //  Methods for class NodeContainer
    // 
    public void Clear()
    {
      nodes.Clear();
    }

    public int GetCount()
    {
      return nodes.Count;
    }

    public XmpNode GetNode(int a)
    {
      return nodes[a];
    }

    public List<XmpNode> GetNodes()
    {
      return nodes;
    }

    public string GetPrefixAt(int a)
    {
      return nodes[a].GetPrefix();
    }

    public string GetLocalNameAt(int a)
    {
      return nodes[a].GetLocalName();
    }

    public string GetName(int a)
    {
      return nodes[a].GetQualifiedName();
    }

    public string GetValueAt(int a)
    {
      // Only text nodes carry a value; struct and array nodes yield an empty string.
      if (nodes[a] is XmpCdataNode)
      {
        return ((XmpCdataNode)(nodes[a])).GetText();
      }
      return "";
    }

    public XmpCdataNode AddSimpleNode(string a, string b, string c)
    {
      XmpCdataNode node = new XmpCdataNode(a, b, c);
      // Like the ChildNodes add methods, passes this container to the new node before appending
      // it.
      node.SetQualifiers(this);
      nodes.Add(node);
      return node;
    }

    public void RemoveNode(XmpNode a)
    {
      // Removes only the first matching entry and does nothing when the node is absent.
      nodes.Remove(a);
    }

    public void RemoveNodeAt(int a)
    {
      nodes.RemoveAt(a);
    }

    public XmpNode FindNodeByName(string a)
    {
      // Returns the first node whose qualified name matches, or null when none does, so later
      // duplicates are never found here.
      for (int i = 0; i < nodes.Count; i = i + 1)
      {
        if (StringUtil.AreEqual(nodes[i].GetQualifiedName(), a))
        {
          return nodes[i];
        }
      }
      return null;
    }
  }
}
