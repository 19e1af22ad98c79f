using System;

namespace nsoftware.@async.SecurePDF {

/// <summary>
///   The event arguments for the Log event.
/// </summary>
public class PDFEditLogEventArgs : EventArgs {
  /// <summary>
  /// Kept internal so only this assembly sets it; the shown class never reads it.
  /// </summary>
  internal string Charset;
  /// <summary>
  /// The shown class never checks that this value is within 0 to 3.
  /// </summary>
  internal int _LogLevel;
  /// <summary>
  ///   The security log level on a scale from 0-3.
  /// </summary>
  /// <remarks>
  ///   Used to indicate the type of information that is being logged with the event, ranging from 0 to 3.
  /// 
  ///   <ul>
  ///     <li>0 (None)  : No events are logged</li>
  ///     <li>1 (Info) : Informational events such as connection status, function calls, etc</li>
  ///     <li>2 (Debug): Detailed debug information such as data being read/written by HTTP service methods.</li>
  ///     <li>3 (Verbose) : Net information including read/write to the raw socket</li>
  ///   </ul>
  /// </remarks>
  public int LogLevel {
    get { return _LogLevel; }
  }
  /// <summary>
  /// Internal with a getter only: handlers can read the message but cannot change it.
  /// </summary>
  internal string _Message;
  /// <summary>
  ///   The security log message.
  /// </summary>
  /// <remarks>
  ///   Specifies the actual log message.
  /// </remarks>
  public string Message {
    get { return _Message; }
  }
  /// <summary>
  /// Stays null unless the raiser assigns it; nothing here supplies a default.
  /// </summary>
  internal string _LogType;
  /// <summary>
  ///   Identifies the type of log entry.
  /// </summary>
  /// <remarks>
  ///   Identifies the type of log entry. 
  /// </remarks>
  public string LogType {
    get { return _LogType; }
  }
}

}
