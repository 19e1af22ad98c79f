/*
 * Models an XMP array property. Populate reads the container kind from the first child of a parsed
 * element and copies that container's items into a ChildNodes list. WriteAsync emits an outer
 * element with its attributes, then an rdf:Seq, rdf:Alt or rdf:Bag container, then each item with
 * includeLi set. Reset returns the node to the empty Bag state the constructor sets up.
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
  // Type ArrayNode: XmpNode
  // 
  internal class ArrayNode: XmpNode
  {
    /// <summary>
    /// Container kind used by WriteAsync; any value other than Seq or Alt is written as rdf:Bag.
    /// </summary>
    private StructureKind arrayType;

    /// <summary>
    /// Array items, written inside the rdf container in list order.
    /// </summary>
    private ChildNodes children = new ChildNodes();

    // 
    //  Constructors for class ArrayNode
    // 
    public ArrayNode(string a, string b) : base(a, b)
    {
      arrayType = StructureKind.Bag;
    }
    // 
    //  Methods for class ArrayNode
    // 
    public override void Reset()
    {
      base.Reset();
      arrayType = StructureKind.Bag;
      children.Clear();
    }

    public StructureKind GetArrayType()
    {
      return arrayType;
    }

    public void SetArrayType(StructureKind a)
    {
      arrayType = a;
    }

    public ChildNodes GetChildren()
    {
      return children;
    }

    public override void Populate(NavNode a)
    {
      // Requires the element to have at least one child, since GetChildAt(0) is read
      // unconditionally; if that child is none of the three rdf containers, arrayType keeps its
      // previous value.
      base.Populate(a);
      if (StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Bag"))
      {
        arrayType = StructureKind.Bag;
      }
      else if (StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Seq"))
      {
        arrayType = StructureKind.Seq;
      }
      else if (StringUtil.AreEqual(a.GetChildAt(0).GetLocalName(), "rdf:Alt"))
      {
        arrayType = StructureKind.Alt;
      }
      // Copies from the container element, not from a itself.
      XmpNode.CopyChildNodes(a.GetChildAt(0), children, true);
    }

    public override async Task WriteAsync(TextXmlWriter writer, NamespaceMap namespaces, bool includeLi)
    {
      // When this array is an item of another array, it is wrapped in rdf:li instead of its own
      // qualified name.
      if (includeLi)
      {
        await writer.WriteStartElementAsync("rdf:li", namespaces.GetUriByPrefix("rdf"));
      }
      else
      {
        await writer.WriteStartElementAsync(GetQualifiedName(), namespaces.GetUriByPrefix(GetPrefix()));
      }
      for (int i = 0; i < GetProperties().GetCount(); i = i + 1)
      {
        await writer.WriteAttributeStringAsync(GetProperties().GetName(i), namespaces.GetUriByPrefix(GetProperties().GetPrefixAt(i)), GetProperties().GetValueAt(i));
      }
      switch (arrayType)
      {
        case StructureKind.Seq:
          await writer.WriteStartElementAsync("rdf:Seq", namespaces.GetUriByPrefix("rdf"));
          break;
        case StructureKind.Alt:
          await writer.WriteStartElementAsync("rdf:Alt", namespaces.GetUriByPrefix("rdf"));
          break;
        default:
          await writer.WriteStartElementAsync("rdf:Bag", namespaces.GetUriByPrefix("rdf"));
          break;
      }
      for (int i = 0; i < children.GetCount(); i = i + 1)
      {
        await children.GetNode(i).WriteAsync(writer, namespaces, true);
      }
      // The first close ends the rdf container, the second the outer or rdf:li element.
      await writer.WriteEndElementAsync();
      await writer.WriteEndElementAsync();
    }
  }
}
