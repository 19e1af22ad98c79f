/*
 * Read-only event data for one log entry: a numeric level, the message text and a log type string.
 * All three are assigned through internal fields.
 */
using System;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  public class PDFSignLogEventArgs : EventArgs {
    internal String Charset;

    internal Int32 _LogLevel;

    internal String _Message;

    internal String _LogType;

    public Int32 LogLevel {
      get { return _LogLevel; }
    }

    public String Message {
      get { return _Message; }
    }

    public String LogType {
      get { return _LogType; }
    }
  }
}
