using System;

namespace nsoftware.@async.SecurePDF {

/// <summary>
///   The event arguments for the ReplaceText event.
/// </summary>
public class PDFEditReplaceTextEventArgs : EventArgs {
  internal string Charset;
  internal int _PageIndex;
  /// <summary>
  ///   The page that this text appears in.
  /// </summary>
  public int PageIndex {
    get { return _PageIndex; }
  }
  /// <summary>
  /// Counted per page, so pair it with PageIndex to tell entries apart across pages.
  /// </summary>
  internal int _EntryIndex;
  /// <summary>
  ///   Position of this entry in all matches for this page.
  /// </summary>
  public int EntryIndex {
    get { return _EntryIndex; }
  }
  internal int _Offset;
  /// <summary>
  ///   Offset of the match in the document. Because the PDF format supports internationalization, all text strings are represented in Unicode.
  /// </summary>
  public int Offset {
    get { return _Offset; }
  }
  internal string _Pattern;
  /// <summary>
  ///   The textual pattern or match found.
  /// </summary>
  public string Pattern {
    get { return _Pattern; }
  }
  /// <summary>
  /// Handlers may change this; the raiser must read it back after the event for the new text to
  /// take effect.
  /// </summary>
  internal string _Substitute;
  /// <summary>
  ///   Text Substitute for the match.
  /// </summary>
  public string Substitute {
    get { return _Substitute; }
    set { _Substitute = value; }
  }
  /// <summary>
  /// Starts false, so every match is replaced unless a handler sets this to true.
  /// </summary>
  internal bool _Skip;
  /// <summary>
  ///   Set this field to true to skip replacing this match.
  /// </summary>
  public bool Skip {
    get { return _Skip; }
    // With Skip true, any value given to Substitute has no effect on this match per the summary.
    set { _Skip = value; }
  }
}

}
