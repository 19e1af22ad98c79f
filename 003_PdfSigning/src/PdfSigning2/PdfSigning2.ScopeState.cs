/*
 * Holds an integer set at construction and a boolean flag that callers may change.
 */
namespace PdfSigning2 {
internal class ScopeState {
  internal ScopeState(int value) {
    this.Value = value;
  }

  public int GetValue() {
    return Value;
  }

  public bool GetFlag() {
    return Flag;
  }

  public void SetFlag(bool flag) {
    Flag = flag;
  }

  internal int Value;
  internal bool Flag;
}
}
