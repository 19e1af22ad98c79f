using System;
namespace PdfSigning2 {
/// <summary>
/// Growable char buffer; capacity doubles and is clamped to int.MaxValue if doubling overflows
/// negative.
/// </summary>
internal class CharBuffer {
  private char[] chars; private int length, capacity;
  public CharBuffer() :this(16) {}
  public CharBuffer(int initialCapacity) {
    chars=new char[initialCapacity];
    capacity=initialCapacity;
  }
  private void Grow() {
    capacity*=2;
    if (capacity<0)
      capacity=int.MaxValue;
    char[] grown=new char[capacity];
    App.CertificateStorage.ArrayUtil.CopyElements(chars,0,grown,0,length);
    chars=grown;
  }
  public void Append(char value) {
    // Grows once the last slot is used, so Append always has room for its next write.
    chars[length++]=value;
    if (length==capacity)
      Grow();
  }
  public int Length {
    get {
      return length;
    }
  }
  public void Clear() {
    length=0;
  }
  public override string ToString() {
    return new string(chars,0,length);
  }
  /// <summary>
  /// Out-of-range bounds are clamped; an empty or reversed range yields an empty string.
  /// </summary>
  public string Substring(int start, int end) {
    if (start<0)
      start=0;
    if (end>length)
      end=length;
    if (end<=start)
      return "";
    return new String(chars,start,end-start);
  }
}
}
