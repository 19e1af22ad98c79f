/*
 * A shared base for security-related components that holds process-wide platform and crypto
 * switches detected at type load, per-instance error and cancellation state, charset settings, a
 * synchronization root, and string and number helpers. Errors are recorded through SetError and
 * raised later by ThrowPendingException, which throws the pending error first, then the deferred
 * one, then a cancellation. ProcessConfigAsync reads or writes the switches by name. A non-null
 * synchronization object must be given at construction, and Dispose runs DisposeCore with true
 * only once before marking the object disposed.
 */
namespace PdfSigning {
using System;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal class SecurityProviderBase : IDisposable
{
  /// <summary>
  /// Set by the static constructor when the Mono runtime type can be loaded, and read by
  /// IsMonoRuntime and SetPlatformSecurityApi.
  /// </summary>
  protected static bool IsMono = false;

  public const int ErrorNone = 0;

  public const int ErrorNotInitialized = 508;

  public const int ErrorInvalidArgument = 201;

  public const int ErrorNullArgument = 202;

  public const int ErrorNotSupported = 285;

  public const int ErrorInvalidKey = 301;

  public const int ErrorInvalidPadding = 303;

  public const int ErrorAuthenticationFailed = 304;

  public const int ErrorBufferTooSmall = 305;

  public const int ErrorOutOfMemory = 306;

  public const int ErrorUnknown = 9999;

  public const int ErrorConfigNotFound = 699;

  public const int ErrorConfigInvalid = 700;

  public const int ErrorPlatformUnavailable = 702;

  public const int ErrorGeneric = -1;

  /// <summary>
  /// Defaults to None, so the cancellation checks below never fire until SetCancellationToken
  /// supplies a real token.
  /// </summary>
  internal CancellationToken CancelToken = CancellationToken.None;

  public void SetCancellationToken(CancellationToken cancelToken)
  {
    CancelToken = cancelToken;
  }
  public void ThrowIfCancellationRequested ()
  {
    if (CancelToken.IsCancellationRequested)
      throw new TaskCanceledException("Task canceled.");
  }

  /// <summary>
  /// Unlike ThrowIfCancellationRequested, this records the cancellation through SetError and
  /// reports it by returning true, leaving the caller to stop and raise the error later.
  /// </summary>
  public bool CancelIfRequested()
  {
    if (CancelToken.IsCancellationRequested)
    {
      SetError(new TaskCanceledException("Task canceled."));
      return true;
    }
    return false;
  }

  /// <summary>
  /// A null argument clears the pending error. Otherwise only the first error is kept, so later
  /// ones are dropped until it is thrown or cleared, and an error that is not a PdfException is
  /// wrapped in one.
  /// </summary>
  public virtual void SetError(Exception externalError)
  {
    lock (_syncLock)
    {
      if (externalError == null)
        PendingException = null;
      else if (PendingException == null)
        PendingException = externalError is PdfException ? ((PdfException) externalError) : new PdfException(externalError);
    }
  }

  protected internal PdfException GetException()
  {
    lock (_syncLock)
    {
      return PendingException;
    }
  }

  /// <summary>
  /// Raises at most one exception per call: the pending one first, else the deferred one, else a
  /// cancellation. Each stored exception is cleared in a finally block as it is thrown, so the next
  /// call moves on to the next one.
  /// </summary>
  protected internal void ThrowPendingException()
  {
    lock (_syncLock)
    {
      if (PendingException != null)
      {
        try
        {
          throw PendingException;
        }
        finally
        {
          PendingException = null;
        }
      }
      if (DeferredException != null)
      {
        try
        {
          throw DeferredException;
        }
        finally
        {
          DeferredException = null;
        }
      }

      this.ThrowIfCancellationRequested();
    }
  }

  public virtual async Task YieldAsync()
  {
    await Task.Yield();
  }

  public const int ModeOne = 1;
  public const int ModeTwo = 2;
  public const int ModeThree = 3;

  public const int PhaseZero = 0x0000;
  public const int PhaseOne = 0x0001;
  public const int PhaseTwo = 0x0002;
  public const int PhaseThree = 0x0003;
  public const int PhaseFour = 0x0004;


  public const int OptionZero = 0x0000;
  public const int OptionOne = 0x0001;
  public const int OptionTwo = 0x0002;
  public const int OptionThree = 0x0003;

  public const int DefaultFlag = 0x0000;

  public const int KindZero = 0x0000;
  public const int KindOne = 0x0001;
  public const int KindTwo = 0x0002;
  public const int KindThree = 0x0003;

  public const int VariantOne = 1;
  public const int VariantTwo = 2;

  public static byte[] EmptyBytes = new byte[0];
  public static char[] EmptyChars = new char[0];

  public const string EmptyString = "";

  // encoding types

  public const int ReadFlag = 0x0001;

  public const int ModifyFlag = 1;

  public const int AppendFlag = 2;

  public const int ExclusiveFlag = 4;

  protected internal const int FlagLegacyMode = 0x10000;
  protected internal const int FlagStrictMode = 0x100000;
  protected internal const int FlagAllowMissing = (0x10000 * 0x4);
  protected internal const int FlagSkipChecks = 0x10000;
  protected internal const int FlagCompactFormat = 0x4000;
  public const int TempFlag = 0x00000008;
  public const int HighBitFlag = 0x40000000;


  // time constants

  public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

  // byte data used for sending line endings

  public const int CarriageReturnCode = (int) '\r';

  public const int LineFeedCode = (int) '\n';
  public static byte[] CarriageReturnBytes = {CarriageReturnCode};
  public static byte[] LineFeedBytes = {LineFeedCode};
  public static byte[] CrLfBytes = {CarriageReturnCode, LineFeedCode};
  public static byte[] DoubleCrLfBytes = {CarriageReturnCode, LineFeedCode, CarriageReturnCode, LineFeedCode};

  public const string CarriageReturn = "\r";
  public const string LineFeed = "\n";
  public const string NewLine = "\r\n";

  public static string LineSeparator = NewLine;
  /// <summary>
  /// Computed once during type initialization from the initial LineSeparator, so assigning
  /// LineSeparator later leaves these bytes unchanged.
  /// </summary>
  public static byte[] LineSeparatorBytes = StringUtil.GetBytes(LineSeparator);
  public const string Colon = ":";
  public const string MaskedValue = "******";
  public static string BackslashString = "\\";

  protected internal string CharsetName = "";
  protected internal string EncodingName = "";

  /// <summary>
  /// The static constructor overwrites this with whether the process runs on Windows, so the
  /// initializer value here is not the effective default.
  /// </summary>
  public static bool UsePlatformSecurityApi = true;

  /// <summary>
  /// Guards PendingException in SetError, GetException and ThrowPendingException.
  /// </summary>
  private object _syncLock = new object();

  public bool IsEnabled;
  protected internal PdfException PendingException = null;
  protected internal PdfException DeferredException = null;

  /// <summary>
  /// ProcessConfigAsync sets this to 1 for the platform crypto option and 2 for the internal one,
  /// and turning off either option writes 0.
  /// </summary>
  public static int CryptoApiMode = 0;

  /// <summary>
  /// Filled by RtlGetVersion in the static constructor on Windows only; elsewhere it stays zeroed,
  /// and IsModernWindowsVersion returns false before reading it.
  /// </summary>
  private static OsVersionInfo _osVersion;

  public static bool UseFipsCompliantApi = false;

  public static bool Allow3DesInFips = false;

  protected internal static bool AllowWeakAlgorithms = true;

  protected internal static bool AllowWeakKeyLengths = true;

  protected internal static int RngAlgorithm = 1;

  protected internal bool IsDisposed = false;
  protected internal object SyncRoot = null;
  protected internal TextEncoding CharsetState = new TextEncoding(false);
  protected internal int StateFlags = 0;

  [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")] private static extern int RtlGetVersion (ref OsVersionInfo p0);
  /// <summary>
  /// Field order and sizes must stay as declared, because RtlGetVersion writes into this sequential
  /// Unicode layout in place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct OsVersionInfo
  {
    public int StructSize;
    public int MajorVersion;
    public int MinorVersion;
    public int BuildNumber;
    public int PlatformId;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]public string ServicePackName;
    public short ServicePackMajor;
    public short ServicePackMinor;
    public short SuiteMask;
    public byte ProductType;
    public byte Reserved;
  }

  public static bool IsMonoRuntime()
  {
    return IsMono;
  }

  public static bool IsMonoNonWindows()
  {
    return IsMono && !IsWindows();
  }

  public static bool IsWindows()
  {
    return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
  }

  public static bool IsMacOs()
  {
    return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
  }

  /// <summary>
  /// A ProductType other than 1 counts as server. The method requires major version 10 or later
  /// plus a build of at least 16299 for non-server or 17763 for server. For example, major 10 and
  /// build 17134 returns true with ProductType 1 but false on a server.
  /// </summary>
  public static bool IsModernWindowsVersion()
  {
    if (!IsWindows())
    {
      return false;
    }

    bool isServer = _osVersion.ProductType != 1;
    return _osVersion.MajorVersion >= 10 && ((!isServer && _osVersion.BuildNumber >= 16299) || (isServer && _osVersion.BuildNumber >= 17763));
  }

  /// <summary>
  /// Only enabling is checked. Turning the API on under Mono outside Windows throws
  /// ErrorPlatformUnavailable and leaves the setting unchanged, while turning it off is always
  /// accepted.
  /// </summary>
  public static void SetPlatformSecurityApi(bool value)
  {
    if (value)
    {
      string errMsg = "The 'UsePlatformSecurityAPI' functionality is unavailable in current platform.";
      if (IsMonoRuntime() && !IsWindows())
      {
        throw new PdfException(ErrorPlatformUnavailable, errMsg);
      }
    }
    UsePlatformSecurityApi = value;
  }

  /// <summary>
  /// Runs once before first use of the type. The Mono lookup sits in a try, so a TypeLoadException
  /// leaves the runtime treated as not Mono.
  /// </summary>
  static SecurityProviderBase()
  {
    UsePlatformSecurityApi = IsWindows();
    try
    {
      if (Type.GetType("Mono.Runtime") != null)
      {
        IsMono = true;
        UsePlatformSecurityApi = IsWindows();
      }
    }
    catch (TypeLoadException)
    {
    }

    if (IsWindows())
    {
      // RtlGetVersion reads StructSize to learn the size of the structure it was handed, so the
      // size is set before the call.
      _osVersion.StructSize = Marshal.SizeOf(typeof(OsVersionInfo));
      RtlGetVersion(ref _osVersion);
    }
  }

  /// <summary>
  /// Changes only bit 0 of StateFlags and keeps the other bits, whereas SetFlags replaces the whole
  /// mask.
  /// </summary>
  public void SetFlagBit(bool enabled)
  {
    if (enabled)
    {
      StateFlags |= 1;
    }
    else
    {
      StateFlags &= ~1;
    }
  }
  public void SetFlags (int debugMask)
  {
    StateFlags = debugMask;
  }

  /// <summary>
  /// True when any state flag is set or the platform security API is off. For example, StateFlags 1
  /// on Windows with the API on still returns true.
  /// </summary>
  public bool RequiresFallback()
  {
    return StateFlags != 0 || !UsePlatformSecurityApi;
  }

  public virtual void SetCharsetName(String name)
  {
    CharsetName = name;
  }

  public String GetCharsetName()
  {
    return CharsetName;
  }

  public virtual void SetEncodingName(String name)
  {
    EncodingName = name;
  }

  public String GetEncodingName()
  {
    return EncodingName;
  }

  /// <summary>
  /// The synchronization root is checked first, so a null listenObj throws ErrorNullArgument before
  /// any charset state is set. GetDefaultCharsetMode is virtual, and an override runs here before
  /// any derived constructor body.
  /// </summary>
  protected internal SecurityProviderBase(object listenObj)
  {
    SetSyncRoot(listenObj);
    SetCharsetMode(GetDefaultCharsetMode());
  }

  /// <summary>
  /// The finalizer swallows every exception from Dispose so that none escapes finalization.
  /// </summary>
  ~SecurityProviderBase()
  {
    try
    {
      Dispose();
    }
    catch
    {
    }
  }

  public TextEncoding GetCharsetState()
  {
    return CharsetState;
  }

  /// <summary><para>
  /// Disposes of the resources associated with this object. We highly
  /// recommend that you set your object to null once you call Dispose.
  /// </para></summary>
  public void Dispose()
  {
    // DisposeCore gets true only on the first call, because IsDisposed is true afterwards.
    // IsDisposed is set in the finally block even if DisposeCore throws, and finalization is
    // suppressed either way.
    try
    {
      DisposeCore(!IsDisposed);
    }
    finally
    {
      IsDisposed = true;
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// When overridden in a derived class, disposes of the resources associated with this object.
  /// A Boolean argument indicates whether or not this has not been disposed yet.
  /// </summary>
  /// <param name="disposing">True if the object has not been disposed yet</param>
  public virtual void DisposeCore(bool disposing)
  {
  }

  /// <summary>
  /// Gets the Object used by this control for synchronizing various objects (such as connections, or lists).
  /// </summary>
  /// <returns>The underlying synchronization object.</returns>
  public object GetSyncRoot()
  {
    return SyncRoot;
  }

  /// <summary>
  /// Rejects null with ErrorNullArgument, so SyncRoot is non-null once construction succeeds.
  /// </summary>
  public virtual void SetSyncRoot(object listenObj)
  {
    if (listenObj == null)
    {
      throw new PdfException(ErrorNullArgument, "Synchronization object cannot be null.");
    }
    else
    {
      SyncRoot = listenObj;
    }
  }

  protected internal virtual int GetDefaultCharsetMode()
  {
    // Returns ReadFlag, which is 1, when the default encoding's code page is 932, and 0 for any
    // other code page.
    return (StringUtil.GetDefaultEncoding().CodePage == 932) ? ReadFlag : 0;
  }

  public virtual void OnStateChanged(bool newLine)
  {
  }

  public virtual bool IsLegacyMode()
  {
    return false;
  }

  public virtual void SetCharsetMode(int newMode)
  {
    CharsetState.SetCharsetMode(newMode);
  }


  public virtual int GetCharsetMode()
  {
    return CharsetState.GetCharsetMode();
  }

  public virtual void ApplyCharset(String newEnc)
  {
    CharsetState.SetCharset(newEnc);
  }

  public virtual String GetCharset()
  {
    return CharsetState.GetCharset();
  }

  /// <summary>
  /// Replaces any earlier deferred error. ThrowPendingException raises it only when no pending
  /// error remains.
  /// </summary>
  public void SetDeferredException(PdfException errInfo)
  {
    DeferredException = errInfo;
  }

  /// <summary>
  /// Each recognized name works two ways: a bare key returns the current value as text, and a key
  /// with a value applies it and returns an empty string. Boolean reads come from bool.ToString, so
  /// they give True or False. Names are tested in order, and an unknown name throws with
  /// ErrorNullArgument.
  /// </summary>
  protected internal virtual async Task<string> ProcessConfigAsync(ConfigLine args)
  {
    string res;

    if (args.HasName("UsePlatformSecurityAPI"))
    {
      if (args.IsBareKey())
      {
        res = (SecurityProviderBase.UsePlatformSecurityApi).ToString() ?? "";
      }
      else
      {
        SetPlatformSecurityApi(args.GetBoolValue());
        res = "";
      }
    }
    else if (args.HasName("UseInternalSecurityAPI") || args.HasName("UseManagedSecurityAPI"))
    {
      // Both aliases invert the platform switch. Reading returns its negation, and writing true
      // turns the platform API off through the same SetPlatformSecurityApi check.
      if (args.IsBareKey())
      {
        res = (!SecurityProviderBase.UsePlatformSecurityApi).ToString() ?? "";
      }
      else
      {
        SetPlatformSecurityApi(!args.GetBoolValue());
        res = "";
      }
    }
    else if (args.HasName("UsePlatformCryptoAPI"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.CryptoApiMode == 1 ? "True" : "False";
      }
      else
      {
        // Writing false sets mode 0 whichever mode was active, so mode 2 followed by
        // UsePlatformCryptoAPI set to false leaves 0. The internal option below does the same in
        // reverse.
        SecurityProviderBase.CryptoApiMode = args.GetBoolValue() ? 1 : 0;
        res = "";
      }
    }
    else if (args.HasName("UseInternalCryptoAPI"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.CryptoApiMode == 2 ? "True" : "False";
      }
      else
      {
        SecurityProviderBase.CryptoApiMode = args.GetBoolValue() ? 2 : 0;
        res = "";
      }
    }
    else if (args.HasName("Allow3DESInFIPS"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.Allow3DesInFips.ToString() ?? "";
      }
      else
      {
        SecurityProviderBase.Allow3DesInFips = args.GetBoolValue();
        res = "";
      }
    }
    else if (args.HasName("UseFIPSCompliantAPI"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.UseFipsCompliantApi.ToString() ?? "";
      }
      else
      {
        SecurityProviderBase.UseFipsCompliantApi = args.GetBoolValue();
        // Besides storing the flag, this reselects the default crypto provider to match it.
        CryptoProviderBase.SelectProviderByFips(SecurityProviderBase.UseFipsCompliantApi);
        res = "";
      }
    }
    else if (args.HasName("CryptoProvider"))
    {
      if (args.IsBareKey())
      {
        res = CryptoProviderBase.GetDefaultProvider().ProviderName();
      }
      else
      {
        CryptoProviderBase.SetDefaultProvider(args.GetValue());
        res = "";
      }
    }
    else if (args.HasName("charset") || args.HasName("encoding"))
    {
      if (args.IsBareKey())
      {
        res = this.GetCharset();
      }
      else
      {
        // Passes the raw value, whereas the other settings go through GetValue or the typed
        // getters.
        this.ApplyCharset(args.GetRawValue());
        res = "";
      }
    }
    else if (args.HasName("charsetmode"))
    {
      if (args.IsBareKey())
      {
        res = this.GetCharsetMode().ToString() ?? "";
      }
      else
      {
        this.SetCharsetMode(args.GetIntValue());
        res = "";
      }
    }
    else if (args.HasName("AllowWeakAlgorithms"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.AllowWeakAlgorithms.ToString() ?? "";
      }
      else
      {
        SecurityProviderBase.AllowWeakAlgorithms = args.GetBoolValue();
        res = "";
      }
    }
    else if (args.HasName("AllowWeakKeyLengths"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.AllowWeakKeyLengths.ToString() ?? "";
      }
      else
      {
        SecurityProviderBase.AllowWeakKeyLengths = args.GetBoolValue();
        res = "";
      }
    }
    else if (args.HasName("RNGAlgorithm"))
    {
      if (args.IsBareKey())
      {
        res = SecurityProviderBase.RngAlgorithm.ToString() ?? "";
      }
      else
      {
        SecurityProviderBase.RngAlgorithm = args.GetIntValue();
        res = "";
      }
    }
    else
    {
      throw new PdfException(SecurityProviderBase.ErrorNullArgument, "Unknown config property name \"" + args.GetName() + "\".");
    }

    return res;
  }

  /// <summary>
  /// Wraps the string in a ConfigLine and goes through the same dispatch as ProcessConfigAsync.
  /// </summary>
  public virtual async Task<string> ProcessConfigNameAsync(string property)
  {
    return await ProcessConfigAsync(new ConfigLine(property));
  }

  /// <summary>
  /// A null error is reported as code 0 with the message OK; otherwise the error's own code and
  /// message go to OnError.
  /// </summary>
  public virtual void ReportError(PdfException postError)
  {
    if (postError != null)
      OnError(postError.GetCode(), postError.GetMessage());
    else
      OnError(0, "OK");
  }

  public virtual void OnError(int errorCode, string message)
  {
  }

  /// <summary>
  /// Returns the length of a string
  /// </summary>
  /// <param name="str"></param>
  /// <returns>length of string</returns>
  public virtual int GetLength(String str)
  {
    return str.Length;
  }

  public virtual int CompareOrdinal(string s1, string s2)
  {
    return string.Compare(s1, s2, StringComparison.Ordinal);
  }

  /// <summary>
  /// Both strings are lowercased with the invariant culture before the ordinal compare, so the
  /// result does not depend on the current culture.
  /// </summary>
  public virtual int CompareIgnoreCase(string s1, string s2)
  {
    return this.CompareOrdinal(s1.ToLower(CultureInfo.InvariantCulture), s2.ToLower(CultureInfo.InvariantCulture));
  }

  /// <summary>
  /// Case-insensitive compare of at most maxsize leading characters
  /// </summary>
  /// <param name="s1"></param>
  /// <param name="s2"></param>
  /// <param name="maxsize"></param>
  /// <returns></returns>
  public virtual int CompareIgnoreCaseLimit(String s1, String s2, int maxsize)
  {
    // Each string is cut to at most maxsize characters after lowercasing. For example, "ABCdef"
    // and "abcxyz" with maxsize 3 both become "abc" and compare equal, giving 0.
    int s1size = Math.Min(s1.Length, maxsize);
    int s2size = Math.Min(s2.Length, maxsize);
    return this.CompareOrdinal(StringUtil.Substring(s1.ToLower(CultureInfo.InvariantCulture), 0, s1size), StringUtil.Substring(s2.ToLower(CultureInfo.InvariantCulture), 0, s2size));
  }

  /// <summary>
  /// Uses the same truncation as CompareIgnoreCaseLimit but keeps case, so "ABCdef" and "abcxyz"
  /// with maxsize 3 compare unequal.
  /// </summary>
  public virtual int ComparePrefix(string s1, string s2, int maxsize)
  {
    int s1size = Math.Min(s1.Length, maxsize);
    int s2size = Math.Min(s2.Length, maxsize);
    return this.CompareOrdinal(StringUtil.Substring(s1, 0, s1size), StringUtil.Substring(s2, 0, s2size));
  }

  /// <summary>
  /// Parses the leading integer of a string, returning 0 if there is none
  /// </summary>
  /// <param name="str"></param>
  /// <returns></returns>
  public int ParseInt(String str)
  {
    // Null or empty input returns 0 without parsing.
    if ((null == str) || (0 == str.Length))
    {
      return 0;
    }

    int signIndex = 0;
    int idx = 0;

    if ('-' == str[0])
    {
      signIndex++;
    }
    else if ('+' == str[0])
    {
      signIndex++;
    }

    // The scan starts after any sign and stops at the first non-digit, leaving idx just past the
    // last digit.
    idx = signIndex;

    for (; idx < str.Length; idx++)
    {
      if (str[idx] < '0' || str[idx] > '9')
      {
        break;
      }
    }

    try
    {
      // A leading minus moves signIndex back to 0 so the minus sign stays in the parsed text. For
      // "-42abc", idx stops at 3 and "-42" is parsed as -42.
      if ('-' == str[0])
      {
        signIndex--;
      }
      return Int32.Parse(StringUtil.Substring(str, signIndex, idx));
    }
    catch (Exception)
    {
      // Any parse failure returns 0, including input with no digits such as "abc" and values
      // outside the Int32 range.
      return 0;
    }
  }

  public int ParseIntValue(string str)
  {
    return this.ParseInt(str);
  }

  /// <summary>
  /// Uses the same scan and sign handling as ParseInt but parses as Int64, returning 0 for empty,
  /// digit-less or out-of-range input.
  /// </summary>
  public long ParseLong(String str)
  {
    if ((null == str) || (0 == str.Length))
    {
      return 0;
    }

    int signIndex = 0;
    int idx = 0;

    if ('-' == str[0])
    {
      signIndex++;
    }
    else if ('+' == str[0])
    {
      signIndex++;
    }

    idx = signIndex;

    for (; idx < str.Length; idx++)
    {
      if (str[idx] < '0' || str[idx] > '9')
      {
        break;
      }
    }

    try
    {
      if ('-' == str[0])
      {
        signIndex--;
      }
      return (Int64.Parse(StringUtil.Substring(str, signIndex, idx)));
    }
    catch (Exception)
    {
      return 0;
    }
  }

  /// <summary>
  /// Produces "0" or "1", not the True or False text that ProcessConfigAsync returns for boolean
  /// settings.
  /// </summary>
  public static string BoolToString(bool b)
  {
    if (b == false)
      return "0";
    else
      return "1";
  }

  public static string IntToString(int i)
  {
    return i.ToString() ?? "";
  }

  public static string ToStringValue(String str)
  {
    return str;
  }
}
}
