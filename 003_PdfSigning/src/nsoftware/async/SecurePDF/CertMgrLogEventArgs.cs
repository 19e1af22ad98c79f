using System;

namespace nsoftware.@async.SecurePDF {
  /// <summary>
  /// Carries one log entry to the handler; fields are set only inside the component.
  /// </summary>
  public class CertMgrLogEventArgs : EventArgs {
    #region Private Members
    internal string Charset;
    internal int _LogLevel;
    internal string _Message;
    internal string _LogType;
    #endregion

    #region Public Properties 
    /// <summary>
    ///   The level of message logging, as determined by the LogLevel property.
    /// </summary>
    public int LogLevel {
      get { return _LogLevel; }
    }

    /// <summary>
    ///   The log message.
    /// </summary>
    public string Message {
      get { return _Message; }
    }

    /// <summary>
    ///   The direction of the log - Inbound when reporting a received message, Outbound when reporting a sent message, and Info if it's a local control debug message.
    /// </summary>
    public string LogType {
      // Held as a free string, so handlers should compare it against the listed names rather than
      // expect an enum.
      get { return _LogType; }
    }
    #endregion
  }
}
