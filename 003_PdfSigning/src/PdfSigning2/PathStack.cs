namespace PdfSigning2 {
/// <summary>
/// Stack of path segments; each level keeps a name, a child index and a sibling counter.
/// </summary>
internal class PathStack {
  private string[] names=new string[16];
  private int[] indices=new int[16];
  private int[] counters=new int[16];
  private int capacity=16; private int count; private int mark;
  public void Reset() {
    count=0;
  }
  public void Push(string name) {
    // Growth happens before the write here, unlike IntStack, so all three arrays are widened
    // together and stay the same length.
    if (count==capacity) {
      capacity*=2;
      string[] grownNames=new string[capacity];
      App.CertificateStorage.ArrayUtil.CopyElements(names,0,grownNames,0,count);
      names=grownNames;
      int[] grownIndices=new int[capacity];
      App.CertificateStorage.ArrayUtil.CopyElements(indices,0,grownIndices,0,count);
      indices=grownIndices;
      int[] grownCounters=new int[capacity];
      App.CertificateStorage.ArrayUtil.CopyElements(counters,0,grownCounters,0,count);
      counters=grownCounters;
    }
    // The counter at this level is not cleared on push, so it counts how many entries have been
    // pushed at this depth since the last pop above it.
    counters[count]++;
    names[count]=name;
    indices[count]=0;
    count++;
  }
  public void Pop() {
    // Clears the counter one level below the new top, so a fresh sibling run starts from zero;
    // skipped when that slot lies past the arrays.
    if (count<capacity)
      counters[count]=0;
    count--;
  }
  public void SetMark(int value) {
    mark=value;
  }
  public int GetMark() {
    return mark;
  }
  public string Top() {
    return names[count-1];
  }
  public string ItemAt(int index) {
    return names[index];
  }
  public void SetTopIndex(int value) {
    indices[count-1]=value;
  }
  public int GetTopIndex() {
    return indices[count-1];
  }
  public int GetIndexAt(int index) {
    return indices[index];
  }
  public void IncrementTop() {
    indices[count-1]++;
  }
  public int Depth() {
    return count;
  }
  public string ToPath() {
    string path="";
    for (int i=0; i<count; i++) {
     // Named segments print as "/name"; unnamed ones print their counter, e.g. a second unnamed
     // entry gives "/[2]".
     if (names[i].Length>0) {
      path+="/"+names[i];
     } else {
      path+="/["+counters[i].ToString()+"]";
     }
    }
    return path;
  }
}
}
