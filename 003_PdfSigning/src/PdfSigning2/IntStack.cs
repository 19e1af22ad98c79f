namespace PdfSigning2 {
/// <summary>
/// Stack of ints that starts at 16 slots and doubles when full.
/// </summary>
internal class IntStack {
  private int[] items=new int[16];
  private int capacity=16; private int count;
  public void Reset() {
    count=0;
  }
  public void Push(int value) {
    // Grows right after a push fills the array, so the next push always has a free slot.
    items[count++]=value;
    if (count==capacity) {
      capacity*=2;
      int[] grown=new int[capacity];
      App.CertificateStorage.ArrayUtil.CopyElements(items,0,grown,0,count);
      items=grown;
    }
  }
  public int Pop() {
    int[] current=items;
    return current[--count];
  }
  public int Peek() {
    return items[count-1];
  }
  public int GetCount() {
    return count;
  }
}
}
