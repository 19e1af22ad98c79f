/*
 * Declares the WinHTTP proxy-discovery interop surface: entry points from winhttp.dll under
 * shorter managed names, structs laid out sequentially so the marshaller copies their fields by
 * position, and the flag and status constants those calls take. In WinHTTP's order, a caller reads
 * the user's IE proxy settings, opens a session and either queries synchronously with
 * GetProxyForUrl or, on an async session, creates a resolver, starts GetProxyForUrlEx, waits for a
 * status callback and fetches the answer with GetProxyResult. Every handle is released with
 * CloseHandle.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace PdfSigning {
  internal class WinHttpNative {
    private static bool _isEnabled = false;

    private static string _proxyUrl = "";

    /// <summary>
    /// Access types passed to Open and reported in ProxyInfo.AccessType; these are single values,
    /// not flags.
    /// </summary>
    private const uint AccessTypeDefaultProxy = 0u;

    private const uint AccessTypeNoProxy = 1u;

    private const uint AccessTypeNamedProxy = 3u;

    private const uint AccessTypeAutomaticProxy = 4u;

    /// <summary>
    /// Bits OR-ed into AutoProxyOptions.Flags: AutoDetect needs AutoDetectFlags set, and ConfigUrl
    /// needs AutoConfigUrl set.
    /// </summary>
    private const uint AutoProxyAutoDetect = 1u;

    private const uint AutoProxyConfigUrl = 2u;

    private const uint AutoProxyHostKeepCase = 4u;

    private const uint AutoProxyHostLowercase = 8u;

    /// <summary>
    /// Bit values 0x100, 0x200 and 0x400, each a separate option that can be combined with the
    /// others.
    /// </summary>
    private const uint AutoProxyAllowAutoConfig = 256u;

    private const uint AutoProxyAllowStatic = 512u;

    private const uint AutoProxyAllowCm = 1024u;

    /// <summary>
    /// Bit values 0x10000 through 0x100000, which can be combined with the detection flags above.
    /// </summary>
    private const uint AutoProxyRunInProcess = 65536u;

    private const uint AutoProxyRunOutProcessOnly = 131072u;

    private const uint AutoProxyNoDirectAccess = 262144u;

    private const uint AutoProxyNoCacheClient = 524288u;

    private const uint AutoProxyNoCacheService = 1048576u;

    /// <summary>
    /// Values for AutoProxyOptions.AutoDetectFlags; DHCP and DNS A-record discovery can be OR-ed
    /// together.
    /// </summary>
    private const uint AutoDetectTypeDhcp = 1u;

    private const uint AutoDetectTypeDnsA = 2u;

    /// <summary>
    /// Status codes delivered to a StatusCallback: 0x200000 for a request error and 0x1000000 when
    /// GetProxyForUrlEx completes.
    /// </summary>
    private const uint CallbackStatusRequestError = 2097152u;

    private const uint CallbackStatusGetProxyForUrlComplete = 16777216u;

    /// <summary>
    /// Bit 0x10000000, passed in Open's flags to get an asynchronous session, which
    /// CreateProxyResolver requires.
    /// </summary>
    private const uint FlagAsync = 268435456u;

    /// <summary>
    /// Receives the current user's proxy settings from GetIEProxyConfigForCurrentUser; the bools
    /// marshal as 4-byte Win32 BOOL and the strings as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IEProxyConfig {
      [MarshalAs(UnmanagedType.Bool)]
      public bool AutoDetect;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string AutoConfigUrl;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string Proxy;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string ProxyBypass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProxyInfo {
      public uint AccessType;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string Proxy;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string ProxyBypass;
    }

    /// <summary>
    /// Filled by GetProxyResult; ProxyArray is kept as an IntPtr to ProxyCount native entries, so
    /// those entries must be read from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProxyResultList {
      public uint ProxyCount;

      public IntPtr ProxyArray;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AutoProxyOptions {
      public uint Flags;

      public uint AutoDetectFlags;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string AutoConfigUrl;

      public IntPtr Reserved;

      public uint AutoLogonPolicy;

      [MarshalAs(UnmanagedType.Bool)]
      public bool IsFlagged;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProxyStatusInfo {
      [MarshalAs(UnmanagedType.Bool)]
      public bool IsDirect;

      [MarshalAs(UnmanagedType.Bool)]
      public bool IsBypassed;

      public uint SchemeType;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string Host;

      public ushort Port;
    }

    /// <summary>
    /// Resolution states stored as plain integers; each value is exclusive, not a bit flag.
    /// </summary>
    private const int ResolveIdle = 0;

    private const int ResolvePending = 1;

    private const int ResolveSucceeded = 2;

    private const int ResolveFailed = 3;

    private const int ResolveCancelled = 4;

    /// <summary>
    /// Native shape of a WinHTTP status callback; a delegate instance handed to SetStatusCallback
    /// must stay referenced from managed code for as long as native code may call it, or the
    /// garbage collector can reclaim it.
    /// </summary>
    private delegate void StatusCallback(IntPtr handle, IntPtr context, uint internetStatus, IntPtr statusInformation, uint statusInformationLength);

    /// <summary>
    /// Returns false on failure; SetLastError lets Marshal.GetLastWin32Error report the cause.
    /// </summary>
    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetIEProxyConfigForCurrentUser", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetIEProxyConfigForCurrentUser(ref WinHttpNative.IEProxyConfig proxyConfig);

    /// <summary>
    /// Returns the session handle, or IntPtr.Zero on failure; release it with CloseHandle.
    /// </summary>
    [DllImport("Winhttp.dll", EntryPoint = "WinHttpOpen", SetLastError = true)]
    private static extern IntPtr Open([MarshalAs(UnmanagedType.LPWStr)] string userAgent, uint accessType, [MarshalAs(UnmanagedType.LPWStr)] string proxyName, [MarshalAs(UnmanagedType.LPWStr)] string proxyBypass, uint flags);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrl", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProxyForUrl(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string url, ref WinHttpNative.AutoProxyOptions autoProxyOptions, out WinHttpNative.ProxyInfo proxyInfo);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns a Win32 error code, 0 on success, and writes the new resolver handle into resolver.
    /// </summary>
    [DllImport("winhttp.dll", EntryPoint = "WinHttpCreateProxyResolver", SetLastError = true)]
    private static extern uint CreateProxyResolver(IntPtr session, ref IntPtr resolver);

    /// <summary>
    /// Starts an asynchronous lookup; the outcome arrives through the status callback as
    /// GetProxyForUrlComplete or RequestError, and only after completion does GetProxyResult have
    /// data.
    /// </summary>
    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrlEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetProxyForUrlEx(IntPtr resolver, [MarshalAs(UnmanagedType.LPWStr)] string url, ref WinHttpNative.AutoProxyOptions autoProxyOptions, IntPtr context);

    /// <summary>
    /// Returns a Win32 error code, 0 on success.
    /// </summary>
    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyResult", SetLastError = true)]
    private static extern uint GetProxyResult(IntPtr resolver, out WinHttpNative.ProxyResultList proxyResult);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpSetStatusCallback", SetLastError = true)]
    private static extern IntPtr SetStatusCallback(IntPtr handle, WinHttpNative.StatusCallback callback, uint notificationFlags, uint reserved);
  }
}
