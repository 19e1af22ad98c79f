namespace PdfSigning2
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base of the engine's working classes and home of its shared constants: error codes, the
    /// line-end byte sequences, and the process-wide security settings (platform or internal
    /// security API, FIPS mode, weak algorithms...). Several settings are read under more than
    /// one name; each alias below reads the same field, so a change through Config shows under
    /// all of them.
    /// An instance holds the synchronization object, the charset, the pending and deferred
    /// errors, and the virtual hooks that the subclasses override: ProcessOption for Config, the
    /// event hooks (ReportError, OnError, OnWarning...), and the disposal chain
    /// Dispose(bool) -> Release -> FreeResources -> OnRelease.
    /// </summary>
    internal class PdfConstants : IDisposable
    {
        // ------------------------------------------------------------ error codes

        internal const int ErrorNullArgument = 202;
        internal const int InterruptedErrorCode = 301;
        internal const int ErrorCannotOpenFile = 303;
        internal const int OpenFileErrorCode = 303;
        internal const int FileErrorCode = 303;
        internal const int WriteErrorCode = 304;
        internal const int WriteFileErrorCode = 304;
        internal const int ErrorFlush = 304;
        internal const int ErrorCannotRead = 305;
        internal const int ErrorCannotReadFile = 305;
        internal const int ErrorFileAccess = 305;
        internal const int IoErrorCode = 305;
        internal const int ErrorFileOpen = 306;
        internal const int ErrorNotSupported = 702;
        internal const int ErrorNotImplemented = 702;
        internal const int NotImplementedError = 702;
        internal const int ErrorUnsupported = 702;
        internal const int ErrorUnsupportedOperation = 702;
        internal const int ErrorNotAvailable = 702;
        internal const int ErrorUnavailable = 9999;
        internal const int FipsNotSupportedError = 9999;
        internal const int ErrorFipsUnsupported = 9999;
        internal const int ReadErrorCode = 305;
        internal const int CsrErrorCode = 285;

        // ------------------------------------------------------------ byte sequences

        internal static readonly byte[] EmptyBytes = new byte[0];
        internal static readonly byte[] CarriageReturn = { 13 };
        internal static readonly byte[] LineFeed = { 10 };
        internal static readonly byte[] CrLf = { 13, 10 };
        internal static readonly byte[] Crlf = { 13, 10 };
        internal static readonly byte[] CrlfBytes = { 13, 10 };
        internal static readonly byte[] LineBreak = { 13, 10 };
        internal static readonly byte[] NewLine = { 13, 10 };
        internal static readonly byte[] Newline = { 13, 10 };
        internal static readonly byte[] SeparatorBytes = { 13, 10 };
        internal static readonly byte[] LineTerminator = { 13, 10 };
        internal static readonly byte[] ArrayPrefixBytes = { 13, 10 };
        /// <summary>The blank line that ends a header block.</summary>
        internal static readonly byte[] HeaderTerminator = { 13, 10, 13, 10 };
        // PDF objects and streams end their lines with a single LF.
        internal static readonly byte[] SpaceEOL = { 10 };
        internal static readonly byte[] EndOfLineBytes = { 10 };
        internal static readonly byte[] StreamEndPadding = { 10 };
        internal static readonly byte[] PdfAStreamPadding = { 10 };

        /// <summary>Line end of the text protocols (HTTP, MIME, JSON output).</summary>
        internal const string LineEnding = "\r\n";
        internal const string CrLfText = LineEnding;
        internal static string LineSeparator = LineEnding;
        /// <summary>Shown in logs in place of a password.</summary>
        internal const string PasswordMask = "******";

        // ------------------------------------------------------------ process-wide settings

        internal static bool UsePlatformSecurityApi = IsWindows();
        internal static bool UseFipsCompliantApi = false;
        internal static bool Allow3DesInFips = false;
        internal static bool AllowWeakAlgorithms = true;
        internal static bool AllowWeakKeyLengths = true;
        /// <summary>0 default, 1 platform crypto API, 2 internal crypto API.</summary>
        internal static int CryptoApiMode = 0;
        /// <summary>1 the system RNG, 2 Hash_DRBG.</summary>
        internal static int RngAlgorithm = 1;
        internal static bool IgnoreBindErrors = false;

        // UsePlatformSecurityApi under the names its readers use. UseInternalSecurityApi is
        // true while the platform API is in use, as SecureTcpClient sets and reads it.
        internal static bool UseInternalSecurityApi { get { return UsePlatformSecurityApi; } set { UsePlatformSecurityApi = value; } }
        internal static bool PlatformApiEnabled { get { return UsePlatformSecurityApi; } }
        internal static bool ServerMode { get { return UsePlatformSecurityApi; } }

        // UseFipsCompliantApi under the names its readers use.
        internal static bool FipsMode { get { return UseFipsCompliantApi; } }
        internal static bool IsFipsMode { get { return UseFipsCompliantApi; } }
        internal static bool FipsEnabled { get { return UseFipsCompliantApi; } }
        internal static bool UseCng { get { return UseFipsCompliantApi; } }
        internal static bool ExtendedCipherNames { get { return UseFipsCompliantApi; } }

        internal static bool AllowRc4 { get { return AllowWeakAlgorithms; } }
        internal static bool AllowDes { get { return AllowWeakAlgorithms; } }
        internal static bool AllowShortKeys { get { return AllowWeakKeyLengths; } }
        internal static bool AllowTripleDesInFips { get { return Allow3DesInFips; } }
        internal static int ImplementationMode { get { return CryptoApiMode; } }
        internal static int RandomGeneratorMode { get { return RngAlgorithm; } }
        internal static int RandomGeneratorType { get { return RngAlgorithm; } }

        internal static bool IsWindows() { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows); }
        internal static bool IsMacOS() { return RuntimeInformation.IsOSPlatform(OSPlatform.OSX); }
        internal static bool RunningOnWindows() { return IsWindows(); }
        internal static bool RunningOnMacOS() { return IsMacOS(); }
        // Windows-only facilities: the registry's daylight-saving switch and per-socket keep-alive values.
        internal static bool UseDaylightAdjustment() { return IsWindows(); }
        internal static bool SupportsKeepAliveValues() { return IsWindows(); }
        internal static bool IgnoreAnyBindErrors() { return IgnoreBindErrors; }

        // ------------------------------------------------------------ instance state

        protected internal object SyncRoot;
        /// <summary>The charset setting of this instance.</summary>
        protected internal readonly HeaderFolder Encodings = new HeaderFolder();
        protected internal EngineException PendingException;
        protected internal EngineException DeferredException;
        protected internal bool IsDisposed;
        private bool guiAvailable;
        private string productName = "";
        private string buildNumber = "";

        /// <summary>The owner object becomes the synchronization root; it must not be null.</summary>
        protected internal PdfConstants(object owner)
        {
            SetSyncRoot(owner);
        }

        public object GetSyncRoot() { return SyncRoot; }

        public virtual void SetSyncRoot(object root)
        {
            if (root == null) throw new EngineException(ErrorNullArgument, "Synchronization object cannot be null.");
            SyncRoot = root;
        }

        /// <summary>The owner is the object the instance synchronizes on.</summary>
        public virtual void SetOwner(object owner) { SetSyncRoot(owner); }

        public virtual string GetCharset() { return Encodings.GetCharset(); }
        public virtual void SetCharset(string name) { Encodings.SetCharset(name); }

        // The components name themselves here; nothing in the engine reads the values yet.
        public void SetProductName(string name) { productName = name ?? ""; }
        public void SetBuildNumber(string number) { buildNumber = number ?? ""; }

        // ------------------------------------------------------------ configuration

        /// <summary>Answers one "name" (read) or "name=value" (write) request.</summary>
        public string Config(string request)
        {
            return ProcessOption(new SettingsReader(request));
        }

        /// <summary>
        /// The settings every instance knows. A read returns the value as text; a write returns
        /// "". An unknown name is error 202.
        /// </summary>
        protected internal virtual string ProcessOption(SettingsReader option)
        {
            if (option.Is("UsePlatformSecurityAPI")) {
                if (option.IsQuery()) return UsePlatformSecurityApi.ToString();
                UsePlatformSecurityApi = option.GetBool();
            } else if (option.Is("UseInternalSecurityAPI") || option.Is("UseManagedSecurityAPI")) {
                if (option.IsQuery()) return (!UsePlatformSecurityApi).ToString();
                UsePlatformSecurityApi = !option.GetBool();
            } else if (option.Is("UsePlatformCryptoAPI")) {
                if (option.IsQuery()) return (CryptoApiMode == 1).ToString();
                CryptoApiMode = option.GetBool() ? 1 : 0;
            } else if (option.Is("UseInternalCryptoAPI")) {
                if (option.IsQuery()) return (CryptoApiMode == 2).ToString();
                CryptoApiMode = option.GetBool() ? 2 : 0;
            } else if (option.Is("Allow3DESInFIPS")) {
                if (option.IsQuery()) return Allow3DesInFips.ToString();
                Allow3DesInFips = option.GetBool();
            } else if (option.Is("UseFIPSCompliantAPI")) {
                if (option.IsQuery()) return UseFipsCompliantApi.ToString();
                UseFipsCompliantApi = option.GetBool();
            } else if (option.Is("AllowWeakAlgorithms")) {
                if (option.IsQuery()) return AllowWeakAlgorithms.ToString();
                AllowWeakAlgorithms = option.GetBool();
            } else if (option.Is("AllowWeakKeyLengths")) {
                if (option.IsQuery()) return AllowWeakKeyLengths.ToString();
                AllowWeakKeyLengths = option.GetBool();
            } else if (option.Is("RNGAlgorithm")) {
                if (option.IsQuery()) return RngAlgorithm.ToString();
                RngAlgorithm = option.GetInt();
            } else if (option.Is("IgnoreAnyBindErrors")) {
                if (option.IsQuery()) return IgnoreBindErrors.ToString();
                IgnoreBindErrors = option.GetBool();
            } else if (option.Is("Charset") || option.Is("Encoding")) {
                if (option.IsQuery()) return GetCharset();
                SetCharset(option.GetRawValue());
            } else {
                throw new EngineException(ErrorNullArgument, "Unknown config property name \"" + option.GetName() + "\".");
            }
            return "";
        }

        // ------------------------------------------------------------ errors

        /// <summary>Keeps the first error until it is thrown or cleared; null clears it.</summary>
        public virtual void SetPendingException(EngineException error)
        {
            lock (this) {
                if (error == null) PendingException = null;
                else if (PendingException == null) PendingException = error;
            }
        }

        /// <summary>Stores the error for the running operation to throw (see ThrowPendingError).</summary>
        public void RaiseError(EngineException error) { SetPendingException(error); }

        /// <summary>
        /// An error raised inside an event handler: kept apart and thrown by the operation that
        /// fired the event once the pending error is out of the way.
        /// </summary>
        public void SetEventError(EngineException error) { lock (this) { DeferredException = error; } }
        public void RegisterException(EngineException error) { SetEventError(error); }
        public void ErrorOccurred(EngineException error) { SetEventError(error); }

        /// <summary>Throws the pending error, else the deferred one; each is thrown once.</summary>
        public void ThrowPendingException()
        {
            EngineException error;
            lock (this) {
                error = PendingException ?? DeferredException;
                if (PendingException != null) PendingException = null;
                else DeferredException = null;
            }
            if (error != null) throw error;
        }
        public void ThrowPendingError() { ThrowPendingException(); }

        /// <summary>Reports an error through the ReportError hook; null reports 0 "OK".</summary>
        public void ReportError(Exception error)
        {
            if (error == null) {
                ReportError(0, "OK");
                return;
            }
            EngineException e = error as EngineException ?? new EngineException(error);
            ReportError(e.GetCode(), e.GetMessage());
        }

        // Event hooks. The subclasses that fire component events override them; at this level no
        // event has a listener. ReportError passes on to OnError, the general error hook.
        public virtual void ReportError(int code, string description) { OnError(code, description); }
        public virtual void OnError(int code, string description) { }
        public virtual void RaiseError(int code, string description) { }
        public virtual void NotifyError(int code, string description) { }
        public virtual void OnWarning(int code, string description) { }
        public virtual void OnStatusLine(int code, string description) { }
        public virtual void ReportProgress(int code, string description) { }

        // ------------------------------------------------------------ interruption and GUI

        /// <summary>An interrupt request becomes the pending "Interrupted" error.</summary>
        public virtual void SetInterrupt(bool interrupt)
        {
            if (interrupt) RaiseError(new EngineException(InterruptedErrorCode, "Interrupted."));
        }

        public virtual void SetGuiAvailable(bool available) { guiAvailable = available; }
        public virtual bool IsGuiAvailable() { return guiAvailable; }

        // ------------------------------------------------------------ disposal

        /// <summary>
        /// Releases the instance. The hooks see disposing = true on the first call only, so an
        /// override frees its resources once.
        /// </summary>
        public void Dispose()
        {
            try {
                Dispose(!IsDisposed);
            } finally {
                IsDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        public virtual void Dispose(bool disposing) { Release(disposing); }

        public virtual void Release(bool disposing)
        {
            if (disposing) FreeResources();
        }

        protected virtual void FreeResources() { OnRelease(); }

        /// <summary>Drops the errors still held; nothing is left to throw them.</summary>
        protected virtual void OnRelease()
        {
            lock (this) {
                PendingException = null;
                DeferredException = null;
            }
        }

        // ------------------------------------------------------------ security provider

        /// <summary>
        /// Reasons this instance uses the internal security implementation instead of the platform
        /// one: bit 1 is set by SetUseInternalSecurity, the others by the subclass.
        /// </summary>
        protected internal int securityFlags;

        public void SetUseInternalSecurity(bool value)
        {
            if (value) securityFlags |= 1;
            else securityFlags &= ~1;
        }

        public void SetSecurityProvider(int flags) { securityFlags = flags; }

        /// <summary>True when any flag is set or the platform security API is off process-wide.</summary>
        public bool GetUseInternalSecurity() { return securityFlags != 0 || !UsePlatformSecurityApi; }

        /// <summary>Length of a string, 0 for null.</summary>
        protected internal static int StringLength(string text) { return text == null ? 0 : text.Length; }
    }
}
