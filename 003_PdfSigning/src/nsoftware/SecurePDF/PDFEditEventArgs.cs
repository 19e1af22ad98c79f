using System;
using System.ComponentModel;

namespace nsoftware.SecurePDF {
  #region Event Args

  public class PDFEditDocumentInfoEventArgs : EventArgs {
    internal string Charset;

    internal int _PageCount;
    /// <summary>
    /// The total pages contained in the document.
    /// </summary>
    public int PageCount { get { return _PageCount; } }
  }

  public class PDFEditErrorEventArgs : EventArgs {
    internal string Charset;

    internal int _ErrorCode;
    /// <summary>
    /// The error code.
    /// </summary>
    public int ErrorCode { get { return _ErrorCode; } }

    internal string _Description;
    /// <summary>
    /// A description of the last error.
    /// </summary>
    public string Description { get { return _Description; } }
  }

  public class PDFEditLogEventArgs : EventArgs {
    internal string Charset;

    internal int _LogLevel;
    /// <summary>
    /// The log level (1, 2, or 3) of the message.
    /// </summary>
    public int LogLevel { get { return _LogLevel; } }

    internal string _Message;
    /// <summary>
    /// A log message.
    /// </summary>
    public string Message { get { return _Message; } }

    internal string _LogType;
    /// <summary>
    /// The type of log message.  Possible Values are
    /// <para><code>"caller"   </code></para> 
    /// <para><code>"trace"    </code></para> 
    /// <para><code>"info"     </code></para> 
    /// <para><code>"error"    </code></para> 
    ///            
    /// </summary>
    public string LogType { get { return _LogType; } }
  }

  public class PDFEditPasswordEventArgs : EventArgs {
    internal string Charset;

    internal bool _Available;
    /// <summary>
    /// Whether or not a password is available.
    /// </summary>
    public bool Available { get { return _Available; } }

    internal bool _Cancel;
    /// <summary>
    /// Set to True to cancel the input of passwords.
    /// </summary>
    public bool Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }

  public class PDFEditRecipientInfoEventArgs : EventArgs {
    internal string Charset;

    internal string _Issuer;
    /// <summary>
    /// The recipient's certificate issuer.
    /// </summary>
    public string Issuer { get { return _Issuer; } }

    internal string _SerialNumber;
    /// <summary>
    /// The recipient's certificate serialnum.
    /// </summary>
    public string SerialNumber { get { return _SerialNumber; } }

    internal string _SubjectKeyIdentifier;
    /// <summary>
    /// The recipient's certificate subject key identifier.
    /// </summary>
    public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }

    internal bool _Available;
    /// <summary>
    /// Whether or not a certificate is available.
    /// </summary>
    public bool Available { get { return _Available; } }

    internal bool _Cancel;
    /// <summary>
    /// Set to True to cancel the input of certificates.
    /// </summary>
    public bool Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }

  /// <summary>
  /// The handler may edit Substitute or set Skip, and the engine can read both back afterwards.
  /// </summary>
  public class PDFEditReplaceTextEventArgs : EventArgs {
    internal string Charset;

    /// <summary>
    /// Together with EntryIndex and Offset, this locates the match, so page 0, entry 2, offset 5
    /// points into the third text object of the first page.
    /// </summary>
    internal int _PageIndex;
    /// <summary>
    /// The 0-based index of the page that contains the text.
    /// </summary>
    public int PageIndex { get { return _PageIndex; } }

    internal int _EntryIndex;
    /// <summary>
    /// The 0-based index of the text object on the page.
    /// </summary>
    public int EntryIndex { get { return _EntryIndex; } }

    internal int _Offset;
    /// <summary>
    /// The offset of the pattern match in the text.
    /// </summary>
    public int Offset { get { return _Offset; } }

    internal string _Pattern;
    /// <summary>
    /// The text that was matched by the pattern regular expression.
    /// </summary>
    public string Pattern { get { return _Pattern; } }

    internal string _Substitute;
    /// <summary>
    /// The replacement text.
    /// </summary>
    public string Substitute {
      get { return _Substitute; }
      set { _Substitute = value; }
    }

    internal bool _Skip;
    /// <summary>
    /// True to skip replacing the current text.
    /// </summary>
    public bool Skip {
      get { return _Skip; }
      set { _Skip = value; }
    }
  }

  #endregion

}
