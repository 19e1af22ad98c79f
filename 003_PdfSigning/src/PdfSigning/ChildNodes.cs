/*
 * Builds the child list of an XMP node from parsed elements. AppendFromElement classifies an
 * element as text, struct or array through DetermineKind, creates the matching node, lets it
 * populate itself from the element and appends it. The flag b marks array items: only rdf:li
 * elements are accepted, and the new node gets an empty namespace and name. AddStructNode and
 * AddArrayNode append new nodes built from the given arguments.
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
  // Type ChildNodes: NodeContainer
  // 
  internal class ChildNodes: NodeContainer
  {
    // 
    //  Constructors for class ChildNodes
    // 
    public ChildNodes() : base()
    {
    }

    // 
    //  Methods for class ChildNodes
    // 
    public void AppendFromElement(NavNode a, bool b)
    {
      // With b false every element is taken; with b true anything other than rdf:li returns
      // without adding.
      if (!b || StringUtil.AreEqual(a.GetLocalName(), "rdf:li"))
      {
        XmpNode node = null;
        switch (DetermineKind(a))
        {
          case ObjectKind.Simple:
            if (b)
            {
              node = new XmpCdataNode("", "", a.GetTextBuffer());
            }
            else
            {
              node = new XmpCdataNode(a.GetNamespaceUri(), a.GetTextValue(), a.GetTextBuffer());
            }
            break;
          case ObjectKind.Struct:
            if (b)
            {
              node = new XmpResourceNode("", "", false);
            }
            else
            {
              node = new XmpResourceNode(a.GetNamespaceUri(), a.GetTextValue(), false);
            }
            break;
          case ObjectKind.Array:
            if (b)
            {
              node = new ArrayNode("", "");
            }
            else
            {
              node = new ArrayNode(a.GetNamespaceUri(), a.GetTextValue());
            }
            break;
        }
        // node stays null for ObjectKind.Unknown, so such elements are dropped without an error.
        if (node != null)
        {
          node.Populate(a);
          node.SetQualifiers(this);
          nodes.Add(node);
        }
      }
    }

    public XmpResourceNode AddStructNode(string a, string b, bool c)
    {
      XmpResourceNode node = new XmpResourceNode(a, b, c);
      node.SetQualifiers(this);
      nodes.Add(node);
      return node;
    }

    public ArrayNode AddArrayNode(string a, string b)
    {
      ArrayNode node = new ArrayNode(a, b);
      node.SetQualifiers(this);
      nodes.Add(node);
      return node;
    }

    /// <summary>
    /// Checks in this order: no children gives Simple; a parseType Resource attribute gives Struct
    /// even with many children; exactly one child named rdf:Bag, rdf:Seq or rdf:Alt gives Array,
    /// and any other single child gives Struct; two or more children without the attribute give
    /// Unknown. For example, an element whose only child is rdf:Seq gives Array, while one with two
    /// property children and no such attribute gives Unknown.
    /// </summary>
    private ObjectKind DetermineKind(NavNode a)
    {
      int i;
      bool found;
      if (a.CountChildren() == 0)
      {
        return ObjectKind.Simple;
      }
      for (i = 0, found = false; i < a.GetAttributes().Count; i = i + 1)
      {
        if (XmpNode.IsParseTypeResource((NamespaceAttribute)(a.GetAttributes()[i])))
        {
          found = true;
          break;
        }
      }
      if (found)
      {
        return ObjectKind.Struct;
      }
      if (a.CountChildren() == 1)
      {
        if (StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Bag") || StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Seq") || StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Alt"))
        {
          return ObjectKind.Array;
        }
        return ObjectKind.Struct;
      }
      return ObjectKind.Unknown;
    }
  }
}
