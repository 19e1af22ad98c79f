/*
 * Session settings and runtime state on top of PdfConstants: a stack of active threads, timeout
 * and delay clocks with a polling wait, a GUI-availability flag, and recording of client and
 * server traffic as an escaped expect/send script. ProcessOption maps named options onto these
 * getters and setters and passes unknown names to the base. Timeout changes, resets, interrupts
 * and waits take the SyncRoot monitor, and waiting threads are woken through it. OpenRecording
 * must run before data is recorded; output goes to a file, an in-memory buffer, or both.
 */
namespace PdfSigning2 {
using System;
using System.IO;
using System.Threading;
using App.CertificateStorage;
internal class RecordingSession : PdfConstants {
  /**
      * Base constructor.
      */
  internal RecordingSession(Object owner) : base(owner) {
    // SetGuiAvailable is first called with whether the constructing thread has a
    // SynchronizationContext. If that throws, the static default is tried, and an EngineException
    // from that second attempt is ignored.
    try {
      try {
        SetGuiAvailable(SynchronizationContext.Current != null);
        return;
      } catch (Exception) {
      }

      SetGuiAvailable(DefaultGuiAvailable);
    } catch (EngineException) {
    }
  }

  /**
     * Enables the MasterThread model, in which the calling thread is tracked
     * as the active thread.
     */
  protected internal void SetUseMasterThread(bool enabled) {
    useMasterThread = enabled;
  }

  /// <summary>
  ///  Returns if the MasterThread model is used to track calls.
  ///  </summary>
  protected internal bool GetUseMasterThread() {
    return useMasterThread;
  }

  protected internal void SetSynchronizeEvents(bool enabled) {
    SynchronizeEvents = enabled;
  }

  /// <summary>
  ///  Returns if events are synchronized.
  ///  </summary>
  protected internal bool GetSynchronizeEvents() {
    return SynchronizeEvents;
  }

  public virtual int GetLogLevel() {
    return logLevel;
  }

  public virtual void SetLogLevel(int level) {
    logLevel = level;
  }

  /**
      * Makes the calling thread the active thread when the MasterThread model is used.
      */
  internal void AssignCurrentThread() {
    // Pushes only while the MasterThread model is on, which is the default.
    if (useMasterThread) {
      PushThread(SystemUtilities.GetCurrentThread());
    }
  }

  /**
      * This function retrieves the active thread.
      */
  internal Thread GetThread() {
    return CurrentThread;
  }

  /**
      * This function sets the active thread, saving the previous one.
      */
  internal void PushThread(Thread thread) {
    // Pushing the thread that is already active leaves the stack unchanged. Otherwise the previous
    // thread, which may be null, is saved for PopThread.
    if (CurrentThread != thread) {
      threadStack.Add(CurrentThread);
      CurrentThread = thread;
    }
  }

  /**
     * This function restores the previously active thread.
     */
  internal virtual void PopThread() {
    /**
        * If no entries remain, simply assign the thread to NULL.
        */
    if (threadStack.Count > 0) {
      CurrentThread = (Thread)threadStack[threadStack.Count - 1];
      threadStack.RemoveAt(threadStack.Count - 1);
    } else {
      CurrentThread = null;
    }
  }

  public String GetThreadCulture() {
    return threadCulture;
  }

  public void SetThreadCulture(String culture) {
    threadCulture = culture;
  }

  public String GetThreadUICulture() {
    return threadUICulture;
  }

  public void SetThreadUICulture(String culture) {
    threadUICulture = culture;
  }

  protected internal override string ProcessOption(SettingsReader option) {
    if (option.Matches("AbsoluteTimeout")) {
      if (option.IsGet()) {
        // A get request returns the value as text; a set request falls through to return an empty
        // string.
        return GetAbsoluteTimeout() + "";
      } else {
        SetAbsoluteTimeout(option.GetBool());
      }
    } else if (option.Matches("UseMasterThread")) {
      if (option.IsGet()) {
        return GetUseMasterThread() + "";
      } else {
        SetUseMasterThread(option.GetBool());
      }
    } else if (option.Matches("SynchronizeEvents")) {
      if (option.IsGet()) {
        return GetSynchronizeEvents() + "";
      } else {
        SetSynchronizeEvents(option.GetBool());
      }
    } else if (option.Matches("TimeoutInMilliseconds")) {
      if (option.IsGet()) {
        // Switches MillisecondsPerUnit between 1 and 1000, the factor WaitForTimeout applies to
        // TimeoutCount.
        return (MillisecondsPerUnit == 1) + "";
      } else {
        MillisecondsPerUnit = (option.GetBool()) ? 1 : 1000;
      }
    } else if (option.Matches("GuiAvailable")) {
      if (option.IsGet()) {
        return IsGuiAvailable() + "";
      } else {
        SetGuiAvailable(option.GetBool());
      }
    } else if (option.Matches("RecordToFile")) {
      if (option.IsGet()) {
        return GetRecordFile();
      } else {
        SetRecordFile(option.GetString());
      }
    } else if (option.Matches("RecordToString")) {
      if (option.IsGet()) {
        if (recorder != null) {
          return StringHelper.BytesToString(recorder.ToArray());
        } else {
          return "";
        }
      } else {
        // 'on' (case-insensitive) starts a new empty buffer and discards earlier data; any other
        // value drops the buffer.
        if (StringHelper.EqualsIgnoreCase(option.GetRawValue(), "on")) {
          recorder = new ByteBuffer2();
        } else {
          recorder = null;
        }
      }
    } else if (option.Matches("UseCustomAWTEventQueue")) {
      if (option.IsGet()) {
        return GetUseCustomEventQueue() + "";
      } else {
        SetUseCustomEventQueue(option.GetBool());
      }
    } else if (option.Matches("ThreadCulture")) {
      if (option.IsGet()) {
        return GetThreadCulture();
      } else {
        SetThreadCulture(option.GetString());
      }
    } else if (option.Matches("ThreadUICulture")) {
      if (option.IsGet()) {
        return GetThreadUICulture();
      } else {
        SetThreadUICulture(option.GetString());
      }
    } else if (option.Matches("UseDaemonThreads")) {
      if (option.IsGet()) {
        return UseDaemonThreads + "";
      } else {
        UseDaemonThreads = option.GetBool();
      }
    } else if (option.Matches("LogLevel")) {
      if (option.IsGet()) {
        return GetLogLevel() + "";
      } else {
        SetLogLevel(option.GetInt());
      }
    } else {
      return base.ProcessOption(option);
    }

    return "";
  }

  public virtual void SetAbsoluteTimeout(bool enabled) {
    AbsoluteTimeoutEnabled = enabled;
  }

  public virtual bool GetAbsoluteTimeout() {
    return AbsoluteTimeoutEnabled;
  }

  public void SetRecordFile(string fileName) {
    recordFile = fileName;
  }

  public string GetRecordFile() {
    return recordFile;
  }

  public virtual void SetTimeout(int timeout) {
    lock (SyncRoot) {
      // The clamp keeps the int product TimeoutCount * MillisecondsPerUnit in WaitForTimeout
      // within range: 2147483 * 1000 = 2,147,483,000. Threads waiting on SyncRoot are then woken
      // to see the new value.
      if (timeout > 2147483) {
        timeout = 2147483;
      }
      TimeoutCount = timeout;
      SystemUtilities.NotifyAllWaiters(SyncRoot);
    }
  }

  public virtual int GetTimeout() {
    return TimeoutCount;
  }

  public void SetDelay(int delay) {
    Delay = delay;
    // Restarts the delay clock; subclasses react through OnDelayChanged, which is empty here.
    ResetDelayStart();
    OnDelayChanged(delay);
  }

  protected internal virtual void OnDelayChanged(int delay) {
  }

  public int GetDelay() {
    return Delay;
  }

  public bool GetUseCustomEventQueue() {
    return useCustomEventQueue;
  }

  public void SetUseCustomEventQueue(bool enabled) {
    useCustomEventQueue = enabled;
  }

  internal virtual void ResetState() {
    lock (SyncRoot) {
      // Under the lock, tracks the calling thread when events are synchronized, restarts the
      // timeout and delay clocks, and clears the pending error.
      if (SynchronizeEvents) {
        AssignCurrentThread();
      }
      ResetTimeoutStart();
      PendingException = null;
    }
  }

  /// <summary>
  /// Sets the error of the running operation (PendingException): null clears it, otherwise only
  /// the first error is kept; other exceptions are wrapped in an EngineException.
  /// </summary>
  internal void SetLastError(Exception error) {
    SetPendingException(error == null ? null : (error as EngineException ?? new EngineException(error)));
  }

  internal EngineException GetLastError() {
    return PendingException;
  }

  internal virtual void ResetTimeoutStart() {
    ResetDelayStart();
    // A zero TimeoutCount leaves TimeoutStart at 0, which WaitForTimeout and RefreshTimeout read
    // as no timeout running.
    TimeoutStart = (TimeoutCount == 0) ? 0 : ArrayUtil.CurrentTimeMillis();
  }

  internal virtual void ResetDelayStart() {
    DelayStart = (Delay == 0) ? 0 : ArrayUtil.CurrentTimeMillis();
  }

  public virtual void Interrupt() {
    SignalInterrupt();
  }

  internal virtual void SignalInterrupt() {
    lock (SyncRoot) {
      // Wakes threads waiting on SyncRoot, so a wait in WaitMilliseconds ends early and reaches
      // its second ThrowPendingError check.
      RaiseError(new EngineException(InterruptedErrorCode, "Interrupted."));
      SystemUtilities.NotifyAllWaiters(SyncRoot);
    }
  }

  private Object ProbeGui() {
    return null;
  }

  private Object GetGuiProbe() {
    try {
      // The probe runs once per process, because these fields are static, and its result is shared
      // by all sessions.
      if (!guiProbeDone) {
        guiProbeDone = true;
        guiProbeResult = ProbeGui();
      }
      return guiProbeResult;
    } catch {
      return null;
    }
  }

  public override void SetInterrupt(bool interrupt) {
    if (interrupt && !InterruptSuppressed) {
      SignalInterrupt();
    }
  }

  public override void SetGuiAvailable(bool available) {
    lock (SyncRoot) {
      guiAvailable = available;
      if (available) {
        // A true request is kept only when the probe result is null; ProbeGui returns null, so it
        // stays true.
        guiAvailable = GetGuiProbe() == null;
      }
    }
  }

  public override bool IsGuiAvailable() {
    return guiAvailable;
  }

  public virtual void RefreshTimeout(int timeout) {
    ResetDelayStart();
    // With AbsoluteTimeoutEnabled, activity does not move the deadline; otherwise a running
    // timeout restarts from now. The delay clock always restarts.
    if (!AbsoluteTimeoutEnabled && TimeoutStart != 0) {
      ResetTimeoutStart();
    }
  }

  public virtual void WaitBrief() {
    WaitMilliseconds(50);
  }

  public virtual void WaitForTimeout() {
    // Example: TimeoutCount 5 with seconds as the unit, started 1,200 ms ago, gives 5,000 - 1,200
    // = 3,800 ms. With no timeout running the wait is 100 ms. Past the deadline the value is
    // negative and WaitMilliseconds throws.
    int remaining = (TimeoutStart == 0) ? 100 : (int)(TimeoutStart + (TimeoutCount * MillisecondsPerUnit) - ArrayUtil.CurrentTimeMillis());
    WaitMilliseconds(remaining);
  }

  internal virtual void WaitMilliseconds(int milliseconds) {
    lock (SyncRoot) {
      // A negative time means the deadline has passed, so error 201 is raised.
      if (milliseconds < 0) {
        throw new EngineException(201, "Timeout.");
      }
      // ThrowPendingError runs both before and after the wait. Each call sleeps at most 20 ms, so
      // callers must loop until their condition holds or the timeout fires.
      ThrowPendingError();
      if (guiAvailable && GuiEventPump.HasPending) {
        GuiEventPump.DoEvents();
      }
      if (milliseconds > 0) {
        SystemUtilities.WaitOnMonitorWithTimeout(SyncRoot, (milliseconds > 20) ? 20 : milliseconds);
      }
      ThrowPendingError();
    }
  }

  internal void OpenRecording() {
    // Any previous file is closed first, and an empty RecordToFile name opens no file. The
    // in-memory recorder, when enabled, is cleared so each recording starts empty.
    CloseRecording();
    if (recordFile.Length > 0) {
      try {
        recordStream = new FileHandleStream(recordFile, true, FileShare.ReadWrite);
      } catch (IOException) {
        throw new EngineException(OpenFileErrorCode, "Error opening file specified by RecordToFile.");
      }
    }
    if (recorder != null) {
      recorder.Clear();
    }
  }

  internal void CloseRecording() {
    if (recordStream != null) {
      try {
        recordStream.Close();
      } catch (IOException) {
      } finally {
        // Nulled even when Close fails, so later writes skip the file.
        recordStream = null;
      }
    }
  }

  internal void WriteRecordedBytes(byte[] data) {
    if (recordStream != null) {
      try {
        // Data goes to every active target: the file and the in-memory buffer.
        recordStream.Write(data);
      } catch (IOException) {
        throw new EngineException(WriteFileErrorCode, "Error writing recorded data to file.");
      }
    }
    if (recorder != null) {
      recorder.Append(data);
    }
  }

  internal void RecordData(int kind, byte[] data) {
    RecordDataSegment(kind, data, 0, data.Length);
  }

  internal void RecordDataSegment(int kind, byte[] data, int offset, int length) {
    if (recordStream != null || recorder != null) {
      if (length > 0) {
        // Copies just the requested slice, so the CR/LF test and the escaping see only those
        // bytes.
        if (offset != 0 || length != data.Length) {
          data = StringHelper.CopyRange(data, offset, length);
        }
        bool binary = !IsCrLfText(data);
        // Client data becomes an 'expect -exact' line. Server data becomes a 'send -binary' or
        // 'send -nonewline' line, depending on whether it is CR/LF text. InfoKind and other kinds
        // write nothing.
        switch (kind) {
          case ClientKind: //CLIENT:
            WriteRecordedBytes(StringHelper.ToBytes("\r\nexpect -exact \""));
            WriteEscapedBytes(data, binary);
            WriteRecordedBytes(StringHelper.ToBytes("\"\r\n"));
            break;
          case ServerKind: //SERVER:
            WriteRecordedBytes(binary ? StringHelper.ToBytes("\r\nsend -binary \"") : StringHelper.ToBytes("\r\nsend -nonewline \""));
            WriteEscapedBytes(data, binary);
            WriteRecordedBytes(StringHelper.ToBytes("\"\r\n"));
            break;
        }
      }
    }
  }

  internal void WriteEscapedBytes(byte[] data, bool binary) {
    byte[] single = new byte[1];
    for (int i = 0; i < data.Length; i++) {
      char ch = (char)data[i];
      // Bytes below space or above 'z' are written as a backslash and three octal digits: 27
      // becomes \033, and 126 becomes \176. In text mode CR and LF are written raw. The listed
      // special characters get a backslash in front.
      if (ch < ' ' || ch > 'z') {
        if (!binary && (ch == '\r' || ch == '\n')) {
          single[0] = data[i];
          WriteRecordedBytes(single);
        } else {
          int code = data[i];
          string escaped = "\\" + ((code >> 6) & 7) + ((code >> 3) & 7) + ((code) & 7);
          WriteRecordedBytes(StringHelper.ToBytes(escaped));
        }
      } else {
        if (ch == '\\' || ch == '$' || ch == '"' || ch == '{' || ch == '}' || ch == '[' || ch == ']') {
          WriteRecordedBytes(StringHelper.ToBytes("\\"));
        }
        single[0] = data[i];
        WriteRecordedBytes(single);
      }
    }
  }

  /// <summary>
  /// True when every CR is directly followed by LF and no LF appears without a CR. 'a\r\nb' and an
  /// empty array count as text; 'a\nb' and a trailing CR do not.
  /// </summary>
  private bool IsCrLfText(byte[] data) {
    for (int i = 0; i < data.Length; i++) {
      if (data[i] == 0x0d) {
        if (i + 1 < data.Length && data[i + 1] == 0x0a)
          i++;
        else
          return false;
      } else if (data[i] == 0x0a) {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Used by the constructor when checking the SynchronizationContext throws.
  /// </summary>
  private static bool DefaultGuiAvailable = true;
  /// <summary>
  /// Names indexed by ClientKind, ServerKind and InfoKind.
  /// </summary>
  internal static String[] KindNames = new String[] { "CLIENT", "SERVER", "INFO" };
  internal const int ClientKind = 0;
  internal const int ServerKind = 1;
  internal const int InfoKind = 2;
  //SEVERITY
  internal const int LogNone = 0;
  internal const int LogBasic = 1;
  internal const int LogDetailed = 2;
  internal const int LogFull = 3;
  protected internal ScopeState State;
  protected internal int TimeoutCount;
  protected internal long TimeoutStart;
  protected internal bool AbsoluteTimeoutEnabled;
  protected internal int Delay;
  protected internal long DelayStart;
  protected internal Thread CurrentThread;
  protected internal bool SynchronizeEvents;
  protected internal bool UseDaemonThreads = true;
  /// <summary>
  /// Converts TimeoutCount units to milliseconds; 1000 means the timeout counts seconds.
  /// </summary>
  protected internal int MillisecondsPerUnit = 1000;

  private bool guiAvailable;
  // While set, SetInterrupt(true) is ignored.
  protected internal bool InterruptSuppressed;
  private FileHandleStream recordStream;
  /// <summary>
  /// Threads saved by PushThread, most recent last.
  /// </summary>
  private ObjectList threadStack = new ObjectList();
  private bool useMasterThread = true;
  private bool useCustomEventQueue = true;
  private string recordFile = "";
  protected internal ByteBuffer2 recorder;
  private string threadCulture = "";
  private string threadUICulture = "";
  /// <summary>
  /// Starts at LogBasic.
  /// </summary>
  private int logLevel = 1;
  /// <summary>
  /// Static, so the GUI probe result is shared by every session.
  /// </summary>
  private static bool guiProbeDone = false;
  private static Object guiProbeResult = null;
}
}
