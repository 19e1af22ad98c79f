using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// Ordered list of tagged elements; tags may repeat.
/// </summary>
internal class ElementList {
  private List<TlvElement> items=new List<TlvElement>();
  /// <summary>
  /// The new element is added before it is filled in.
  /// </summary>
  public TlvElement Create() {
    TlvElement element=new TlvElement();
    items.Add(element);
    return element;
  }
  public void Add(TlvElement element) {
    items.Add(element);
  }
  internal int GetCount() {
    return items.Count;
  }
  internal TlvElement GetAt(int idx) {
    return items[idx];
  }
  public bool Contains(int dataType) {
    return Find(dataType)!=null;
  }
  /// <summary>
  /// Returns the first element with the tag, or null, so later duplicates are hidden.
  /// </summary>
  public TlvElement Find(int dataType) {
    for (int i=0; i<items.Count; i++) {
      if (items[i].Tag==dataType)
       return items[i];
    }
    return null;
  }
}
}
