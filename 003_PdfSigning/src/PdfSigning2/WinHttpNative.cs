/*
 * Gathers small Windows and stream helpers. DeviceEntry is a plain record compared field by field.
 * DnsHelper and RegistryHelper read DNS and registry settings, and return an empty string when a
 * key is absent. WinHttpNative asks WinHTTP for the current user's proxy for a URL.
 * Base64EncodeStream and CmsCompressStream pull from an inner StreamAdapter. Each refills a
 * private output buffer only after the caller has drained the previous one, so reading drives all
 * encoding and compression, and their state carries from one read to the next.
 */
using System;
using System.Runtime.InteropServices;
using App.CertificateStorage;

namespace PdfSigning2 {
  /// <summary>
  /// Public fields are set once by the constructor; Capacity is stored but takes no part in Equals
  /// or GetHashCode4.
  /// </summary>
  internal class DeviceEntry {
    public int Number;

    public string Label;

    public string Address;

    public bool IsActive;

    public string Model;

    public string Manufacturer;

    public string SerialNumber;

    public long Capacity;

    public DeviceEntry(int number, string label, string address, bool isActive, string model, string manufacturer, string serialNumber, long capacity) {
      Number = number;
      Label = label;
      Address = address;
      IsActive = isActive;
      Model = model;
      Manufacturer = manufacturer;
      SerialNumber = serialNumber;
      Capacity = capacity;
    }

    /// <summary>
    /// Returns a human readable representation of the entry's content.
    /// </summary>
    public override string ToString() {
      // Label and Capacity are left out; e.g. Number 2, Model "X", Manufacturer "Y", SerialNumber
      // "7", Address "A" gives "2: X(Y, s/n: 7, A)".
      return (Number + ": " + Model + "(" + Manufacturer + ", s/n: " + SerialNumber + ", " + Address + ")");
    }

    /// <summary>
    /// Compares this entry against another. Returns true if they are equal.
    /// </summary>
    /// <param name="obj">Entry to compare to this entry.</param>
    public override bool Equals(object obj) {
      // The as cast turns null or any other type into null, so those give false; string fields use
      // ==, so two null values count as equal.
      DeviceEntry other = obj as DeviceEntry;
      if (other == null) {
        return false;
      }
      else {
        return (Number == other.Number && Label == other.Label && Address == other.Address && IsActive == other.IsActive && Model == other.Model && Manufacturer == other.Manufacturer && SerialNumber == other.SerialNumber);
      }
    }

    /// <summary>
    /// Gets a hash code.
    /// </summary>
    public int GetHashCode4() {
      // XORs the hashes of the same seven fields Equals compares, so equal entries get equal
      // values; every string field must be non-null or this throws. Being separately named, it is
      // not the method hash-based collections call.
      return Number.GetHashCode()^Label.GetHashCode()^Address.GetHashCode()^IsActive.GetHashCode()^Model.GetHashCode()^Manufacturer.GetHashCode()^SerialNumber.GetHashCode();
    }

  }

  internal class StatusEventArgs : System.EventArgs {
    public int Percent;

    public bool Succeeded;

    public StatusEventArgs() {
    }
  }

  /// <summary>
  /// Helper class containing functions for windows DNS settings.
  /// </summary>
  internal class DnsHelper {
    /// <summary>
    /// Opens a key under HKEY_LOCAL_MACHINE and reads NameServer, falling back to DhcpNameServer
    /// when that value is empty. Returns an empty string when the key is missing.
    /// </summary>
    public static string ReadRegistryDnsServer(string keyPath) {
      // Opened read-only; both values must be strings, since GetValue's result is cast directly,
      // and a missing value falls back to the "" default.
      Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
      if (key == null) {
        return String.Empty;
      }
      string server = (string)(key.GetValue("NameServer", ""));
      // Only an empty NameServer falls through to DhcpNameServer; if both are empty the result is
      // "".
      if (server.Length == 0) {
        server = (string)(key.GetValue("DhcpNameServer", ""));
      }

      key.Close();
      return server;
    }
    public static string GetSystemDnsServer() {
      return nsoftware.Sys.Internal.Public.SystemIPHlpAPI.GetDnsServer();
    }
    /// <summary>
    /// Low-level dnsapi.dll GetDNSRecords() function.
    /// </summary>
    /// <param name="queryName">Entity to query</param>
    /// <param name="queryType">Type of query (0x1 = A, 0x5 = CNAME, 0xF = MX, etc.)</param>
    /// <param name="queryCallback">Callback function to receive the DNS query results</param>
    public static void QueryDnsRecords(string queryName, int queryType, nsoftware.Sys.Internal.Public.CDNSAPIDLL.DNSEntryCallback queryCallback) {
      nsoftware.Sys.Internal.Public.CDNSAPIDLL.GetDNSRecords(queryName, queryType, queryCallback);
    }

    /// <summary>
    /// Low-level dnsapi.dll DnsGetCacheDataTable() function.
    /// </summary>
    /// <param name="dataCallback">Callback function to receive the DNS records from the local DNS cache</param>
    public static string GetDnsCacheTable(nsoftware.Sys.Internal.Public.CDNSAPIDLL.DNSEntryCallback dataCallback) {
      return nsoftware.Sys.Internal.Public.CDNSAPIDLL.DnsGetCacheDataTable(dataCallback);
    }

    /// <summary>
    /// Low-level dnsapi.dll DnsFlushResolverCache() function.
    /// </summary>
    public static bool FlushDnsCache() {
      return nsoftware.Sys.Internal.Public.CDNSAPIDLL.DnsFlushResolverCache();
    }
  }
  /// <summary>
  /// Helper class for getting registry settings on Windows	
  /// </summary>
  internal class RegistryHelper {

    /// <summary>
    /// Returns a registry value as a string. 
    /// </summary>
    /// <param name="keyPath"> Pathname of the Registry Key. </param>
    /// <param name="valueKey"> Name of the key value.</param>
    /// <returns> The Registry Key's value</returns>
    public static string ReadUserRegistryValue(string keyPath, string valueKey) {
      return ReadRegistryValue(Microsoft.Win32.Registry.CurrentUser, keyPath, valueKey);
    }

    private static string ReadRegistryValue(Microsoft.Win32.RegistryKey root, string keyPath, string valueKey) {
      string value;
      // A missing key gives ""; otherwise any value type is turned into text by ToString, and a
      // failure while reading or converting also gives "" instead of throwing.
      Microsoft.Win32.RegistryKey key = root.OpenSubKey(keyPath);
      if (key == null) {
        return String.Empty;
      }

      try {
        value = ((key.GetValue(valueKey, String.Empty)).ToString());
      }
      catch (Exception) {
        value = String.Empty;
      }

      return value;
    }

    /// <summary>
    /// Returns true if the automatic daylight saving time
    /// adjustment is disabled on the system.
    /// </summary>
    public static bool IsDaylightTimeDisabled() {
      Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation");
      Boolean disabled = false;
      if (key != null) {
        // The value is cast to int, so it must be a DWORD; only exactly 1 means disabled, while a
        // missing value or key gives false.
        disabled = ((int)key.GetValue("DynamicDaylightTimeDisabled", 0) == 1);
        key.Close();
      }
      return disabled;
    }
  }
  internal class WinHttpNative {
    //
    // WinHTTP access types
    //
    private const uint AccessTypeDefaultProxy = 0;
    private const uint AccessTypeNoProxy = 1;
    private const uint AccessTypeNamedProxy = 3;
    private const uint AccessTypeAutomaticProxy = 4;
    //
    // WinHTTP specific flags
    //
    private const uint AutoProxyAutoDetect = 0x00000001;
    private const uint AutoProxyConfigUrl = 0x00000002;
    private const uint AutoProxyHostKeepCase = 0x00000004;
    private const uint AutoProxyHostLowercase = 0x00000008;
    private const uint AutoProxyAllowAutoConfig = 0x00000100;
    private const uint AutoProxyAllowStatic = 0x00000200;
    private const uint AutoProxyAllowCm = 0x00000400;
    private const uint AutoProxyRunInProcess = 0x00010000;
    private const uint AutoProxyRunOutProcessOnly = 0x00020000;
    private const uint AutoProxyNoDirectAccess = 0x00040000;
    private const uint AutoProxyNoCacheClient = 0x00080000;
    private const uint AutoProxyNoCacheService = 0x00100000;
    //
    // WinHTTP Auto proxy options
    //
    private const uint AutoDetectTypeDhcp = 0x00000001;
    private const uint AutoDetectTypeDnsA = 0x00000002;
    private const uint ExtendedAutoProxyFlag1 = 0x00200000;
    private const uint ExtendedAutoProxyFlag2 = 0x01000000;
    private const uint ExtendedAutoProxyFlag3 = 0x10000000;

    private const int ProxyMode0 = 0;
    private const int ProxyMode1 = 1;
    private const int ProxyMode2 = 2;
    private const int ProxyMode3 = 3;
    private const int ProxyMode4 = 4;

    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetIEProxyConfigForCurrentUser", SetLastError = true)]
    private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref IeProxyConfig proxyConfig);

    [DllImport("Winhttp.dll", EntryPoint = "WinHttpOpen", SetLastError = true)]
    private static extern IntPtr WinHttpOpen([MarshalAs(UnmanagedType.LPWStr)] string userAgent, uint accessType, [MarshalAs(UnmanagedType.LPWStr)] string proxyName, [MarshalAs(UnmanagedType.LPWStr)] string proxyBypass, uint flags);

    /// <summary>
    /// Unicode CharSet with LPWStr fields passes the URL as UTF-16, which the wide-character
    /// WinHTTP entry points take.
    /// </summary>
    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrl", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WinHttpGetProxyForUrl(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] string url, ref AutoProxyOptions options, out ProxyInfo proxyInfo);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpCloseHandle", SetLastError = true)]
    private static extern bool WinHttpCloseHandle(IntPtr handle);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpCreateProxyResolver", SetLastError = true)]
    private static extern uint WinHttpCreateProxyResolver(IntPtr session, ref IntPtr resolver);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyForUrlEx", SetLastError = true)]
    private static extern bool WinHttpGetProxyForUrlEx(IntPtr resolver, [MarshalAs(UnmanagedType.LPWStr)] string url, ref AutoProxyOptions options, IntPtr context);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpGetProxyResult", SetLastError = true)]
    private static extern uint WinHttpGetProxyResult(IntPtr resolver, out WinHttpProxyResult result);

    [DllImport("winhttp.dll", EntryPoint = "WinHttpSetStatusCallback", SetLastError = true)]
    private static extern IntPtr WinHttpSetStatusCallback(IntPtr handle, StatusCallback callback, uint notificationFlags, uint reserved);

    //
    // structs
    //
    private struct WinHttpProxyResult {
      public uint EntryCount;
      public IntPtr Entries;
    }

    private struct ProxyInfo {
      public uint AccessType;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Proxy;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string ProxyBypass;
    }

    /// <summary>
    /// Field order is the marshalled layout passed by ref to WinHttpGetProxyForUrl, so reordering
    /// or retyping fields changes what native code reads; bool marshals as a 4-byte BOOL by
    /// default.
    /// </summary>
    private struct AutoProxyOptions {
      public uint Flags;
      public uint AutoDetectFlags;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string AutoConfigUrl;
      public IntPtr ReservedPointer;
      public uint ReservedFlags;
      public bool AutoLogonIfChallenged;
    }

    private delegate void StatusCallback(IntPtr handle, IntPtr context, uint internetStatus, IntPtr statusInformation, uint statusInformationLength);

    /// <summary>
    /// The C#-callable wrapper of Windows struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG.
    /// </summary>
    private struct IeProxyConfig {
      /// <summary>
      /// Set if the IE proxy configuration is to be obtained using the IE auto detect feature.
      /// </summary>
      [MarshalAs(UnmanagedType.Bool)]
      public bool AutoDetect;
      /// <summary>
      /// If non-NULL, this variable contains the IE autoconfiguration URL string.
      /// </summary>
      [MarshalAs(UnmanagedType.LPWStr)]
      public string AutoConfigUrl;
      /// <summary>
      /// If non-NULL, this variable contains the IE proxy URL.
      /// </summary>
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Proxy;
      /// <summary>
      /// If non-NULL, this variable contains the IE proxy bypass list.
      /// </summary>
      [MarshalAs(UnmanagedType.LPWStr)]
      public string ProxyBypass;
    }

    private struct ProxyDetectSettings {
      public bool IsAutoDetect;
      public bool IsAutoLogon;
      public uint Options;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string ConfigUrl;
      public uint Timeout;
    }

    private static bool _initialized = false;

    private static string _cachedProxy = "";

    /// <summary>
    /// The proxy the current user's Internet settings choose for url ("host:port", or a list
    /// separated by ';'), "" for a direct connection. Automatic detection and configuration
    /// scripts are run through WinHTTP; the bypass list that applies is appended to bypass.
    /// </summary>
    public static string GetProxyForUrl(string url, TextBuilder bypass) {
      // Filled by the native call; if that call fails, "" (direct) is returned and bypass is left
      // untouched.
      IeProxyConfig config = new IeProxyConfig();
      if (!WinHttpGetIEProxyConfigForCurrentUser(ref config)) {
        return "";
      }
      // Static settings first: a null proxy becomes "" meaning direct, while the static bypass
      // list is kept as is and may be null.
      string proxy = config.Proxy == null ? "" : config.Proxy;
      string proxyBypass = config.ProxyBypass;
      // WinHTTP resolution runs only when auto-detect or a script URL is configured; otherwise the
      // static values are the answer.
      if (config.AutoDetect || !String.IsNullOrEmpty(config.AutoConfigUrl)) {
        // A session with no-proxy access and an empty user agent serves only as the handle for
        // resolution; a zero handle keeps the static settings, and finally closes a valid one even
        // if resolution throws.
        IntPtr session = WinHttpOpen("", AccessTypeNoProxy, null, null, 0);
        if (session != IntPtr.Zero) {
          try {
            AutoProxyOptions options = new AutoProxyOptions();
            if (config.AutoDetect) {
              // Plain assignment is enough because Flags starts at zero; the script bit is ORed in
              // next, so with both configured Flags becomes 0x3.
              options.Flags = AutoProxyAutoDetect;
              options.AutoDetectFlags = AutoDetectTypeDhcp | AutoDetectTypeDnsA;
            }
            if (!String.IsNullOrEmpty(config.AutoConfigUrl)) {
              options.Flags |= AutoProxyConfigUrl;
              options.AutoConfigUrl = config.AutoConfigUrl;
            }
            // Lets WinHTTP log on with the user's credentials if fetching the configuration is
            // challenged.
            options.AutoLogonIfChallenged = true;
            ProxyInfo info;
            // A script or detection that fails leaves the static settings in force.
            if (WinHttpGetProxyForUrl(session, url, ref options, out info)) {
              // Any result other than a named proxy maps to "" (direct), and the resolved bypass
              // list replaces the static one even when null.
              proxy = (info.AccessType == AccessTypeNamedProxy && info.Proxy != null) ? info.Proxy : "";
              proxyBypass = info.ProxyBypass;
            }
          }
          finally {
            WinHttpCloseHandle(session);
          }
        }
      }
      // Appends to whatever the caller's builder already holds; nothing is added for a null or
      // empty list.
      if (bypass != null && !String.IsNullOrEmpty(proxyBypass)) {
        bypass.Append(proxyBypass);
      }
      return proxy;
    }
  }

  /// <summary>
  /// Produces base64 text of the inner stream on demand, inserting a CR LF pair after every 76
  /// output characters.
  /// </summary>
  internal class Base64EncodeStream: StreamAdapter {
    /// <summary>
    /// This array maps the characters to their 6 bit values
    /// </summary>
    private static char[] _alphabet = new char[64] {
      'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H',
      'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P',
      'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X',
      'Y', 'Z', 'a', 'b', 'c', 'd', 'e', 'f',
      'g', 'h', 'i', 'j', 'k', 'l', 'm', 'n',
      'o', 'p', 'q', 'r', 's', 't', 'u', 'v',
      'w', 'x', 'y', 'z', '0', '1', '2', '3',
      '4', '5', '6', '7', '8', '9', '+', '/'
    };

    /// <summary>
    /// _position and _length mark the consumed and filled parts of _output; _remainder carries the
    /// 0–2 input bytes that did not complete a 3-byte group into the next refill; _lineLength
    /// counts characters since the last line break across refills.
    /// </summary>
    private int _position = 0;
    private int _length = 0;
    /// <summary>
    /// A refill reads at most 196608 input bytes: 65536 groups give 262144 characters plus 3449 CR
    /// LF pairs (6898 bytes), which fits within 327680.
    /// </summary>
    private byte[] _output = new byte[327680];
    private byte[] _remainder = new byte[0];
    private int _lineLength = 0;
    private StreamAdapter _inner;

    public Base64EncodeStream(StreamAdapter inner) {
      _inner = inner;
    }

    public override int Read(byte[] buffer, int offset, int count) {
      // Returns -1, not 0, when nothing is left; otherwise copies up to count bytes, and an
      // IOException after the first byte ends the read early with the count copied so far.
      int value = ReadByte();
      if (value == -1)
        return -1;

      buffer[offset] = (byte)value;
      int read = 1;
      try {
        for (; read < count; read++) {
          value = ReadByte();
          if (value == -1)
            break;
          buffer[offset + read] = (byte)value;
        }
      }
      catch (System.IO.IOException) {
      }
      return read;
    }

    public override int Read(byte[] buffer) {
      return Read(buffer, 0, buffer.Length);
    }

    public override int ReadByte() {
      // Refills only once the buffer is drained; a refill that produces nothing marks the end of
      // the stream.
      if (_position >= _length) {
        FillBuffer();
        if (_length == 0)
          return -1;
      }
      return _output[_position++] & 0xFF;
    }

    public override void Flush() {
      _inner.Flush();
    }

    private void FillBuffer() {
      byte[] input = new byte[1024 *  192];
      
      // Carried bytes go first so they join the new input; a negative count from the inner stream
      // is treated as zero.
      ArrayUtil.CopyElements(_remainder, 0, input, 0, _remainder.Length);
      int inputbytesRead = _inner.Read(input, _remainder.Length, input.Length - _remainder.Length);
      int inputBytesReadNet = (inputbytesRead < 0 ? 0 : inputbytesRead) + _remainder.Length;

      _length = _position = 0;

      // E.g. 2 carried plus 1000 read make 1002: 334 groups, nothing carried; 1001 would give 333
      // groups with 2 bytes carried.
      int groupCount = inputBytesReadNet / 3;

      _remainder = new byte[inputBytesReadNet % 3];
      ArrayUtil.CopyElements(input, inputBytesReadNet - _remainder.Length, _remainder, 0, _remainder.Length);

      for (int i = 0; i < groupCount; i++) {
        int offset = i * 3;
        // Each group of three bytes gives four 6-bit indexes into _alphabet: top 6 bits of byte 0;
        // low 2 of byte 0 with top 4 of byte 1; low 4 of byte 1 with top 2 of byte 2; low 6 of
        // byte 2.
        _output[_length++] = (byte)_alphabet[(input[(offset)] >> 2) & 0x3F];
        _output[_length++] = (byte)_alphabet[((input[offset] << 4) & 0x30) | ((input[offset + 1] >> 4) & 0x0F)];
        _output[_length++] = (byte)_alphabet[((input[offset + 1] << 2) & 0x3C) | ((input[offset + 2] >> 6) & 0x03)];
        _output[_length++] = (byte)_alphabet[input[offset + 2] & 0x3F];

        _lineLength += 4;
        // 19 groups fill a 76-character line; the equality test works because the counter rises
        // from 0 in steps of 4, and it persists so lines stay 76 long across refills.
        if (_lineLength == 76) {
          _output[_length++] = PdfConstants.CarriageReturn[0];
          _output[_length++] = PdfConstants.LineFeed[0];
          _lineLength = 0;
        }
      }

      // Padding is written only when fewer than three bytes exist in total, which is how the last
      // leftover shows once the inner stream is exhausted; larger reads keep carrying it. E.g.
      // 0x4D 0x61 becomes "TWE=", a lone 0x4D becomes "TQ==".
      if (inputBytesReadNet < 3 && _remainder.Length != 0) {
        if (_remainder.Length == 1) {
          _output[_length++] = (byte)_alphabet[(_remainder[0] >> 2) & 0x3f];
          _output[_length++] = (byte)_alphabet[(_remainder[0] << 4) & 0x30];
          _output[_length++] = (byte)'=';
          _output[_length++] = (byte)'=';
        }
        else if (_remainder.Length == 2) {
          _output[_length++] = (byte)_alphabet[(_remainder[0] >> 2) & 0x3f];
          _output[_length++] = (byte)_alphabet[((_remainder[0] << 4) & 0x30) + ((_remainder[1] >> 4) & 0x0f)];
          _output[_length++] = (byte)_alphabet[(_remainder[1] << 2) & 0x3c];
          _output[_length++] = (byte)'=';
        }
        // Clearing the remainder makes the next refill produce nothing, which ends the stream.
        _remainder = new byte[0];
        // The padded group counts toward the line length like a full group.
        _lineLength += 4;
        if (_lineLength == 76) {
          _output[_length++] = PdfConstants.CarriageReturn[0];
          _output[_length++] = PdfConstants.LineFeed[0];
          _lineLength = 0;
        }
      }
    }
  }

  /// <summary>
  /// Emits a serialized structure whose content is compressed output of an optional text and then
  /// of the inner stream, framed as a run of octet strings; FillBuffer steps through the parts one
  /// refill at a time.
  /// </summary>
  internal class CmsCompressStream: StreamAdapter {
    private int _length;
    private int _position;
    private StreamAdapter _inner;
    private byte[] _header;
    private byte[] _trailer;

    private byte[] _buffer = new byte[0];

    private const int StateHeader = 0;
    private const int StateText = 1;
    private const int StateData = 2;
    private const int StateTrailer = 3;
    private const int StateDone = 4;
    private const int StateClosed = 6;

    /// <summary>
    /// Advances Header (0) → Text (1, only for non-empty text) → Data (2) → Trailer (3) → Done (4);
    /// once done, _length is -1 to signal end to readers.
    /// </summary>
    private int _state;
    private ZlibCompressor _compressor;
    private string _text = "";
    private IDataStream _dataStream;

    /// <summary>
    /// The structure is serialized once: bytes before PrefixLength become _header and the rest
    /// _trailer, and the compressed octet strings are streamed between them. The fixed OID strings
    /// decide what structure is emitted.
    /// </summary>
    internal CmsCompressStream(StreamAdapter inner, string text, IDataStream dataStream) {
      _inner = inner;
      _text = text;
      _dataStream = dataStream;
      SerialAndIssuer identifier = new SerialAndIssuer();
      identifier.nullField.AlgorithmOid.oidString = "1.2.840.113549.1.9.16.3.8";
      identifier.nullField.Parameters.SetConstructed(false);
      identifier.issuerName.ExplicitContent.Inner = new DataContentParser();
      identifier.issuerName.ContentTypeHeader.oidString = "1.2.840.113549.1.7.1";
      EncodeResult encoded = new ContentInfo2() {
        ExplicitContent = { Inner = identifier },
        ContentTypeHeader = { oidString = "1.2.840.113549.1.9.16.1.9" }
      }.Serialize();
      _header = StringHelper.SliceBytes(encoded.Content, 0, encoded.PrefixLength);
      _trailer = StringHelper.SliceBytes(encoded.Content, encoded.PrefixLength, encoded.Content.Length - encoded.PrefixLength);
      // The same compressor instance handles the text, every data chunk and the final FinishStream
      // call.
      _compressor = new ZlibCompressor();
    }

    public override int ReadByte() {
      // Loops because a refill can produce zero bytes while data is still coming; only a negative
      // _length means end.
      while (_position >= _length) {
        FillBuffer();
        if (_length < 0)
          return -1;
      }
      return _buffer[_position++] & 0xFF;
    }

    public override int Read(byte[] buffer) {
      return Read(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Copies across as many refills as needed and returns the total, which is 0 rather than -1
    /// once the stream has ended.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
      int read = 0;
      while (read < count) {
        if (_position >= _length) {
          FillBuffer();
        }
        if (_length < 0)
          break;

        // E.g. count 100, 30 already read and 50 buffered bytes left: 50 are copied now and the
        // loop refills for the other 20.
        int chunkSize = System.Math.Min(count - read, _length - _position);
        ArrayUtil.CopyElements(_buffer, _position, buffer, offset + read, chunkSize);
        read += chunkSize;
        _position += chunkSize;
      }
      return read;
    }

    public override int Available() {
      // Unread buffered bytes plus what the inner stream reports; after the end _length is -1, so
      // the sum can drop below zero and is clamped to 0.
      int available = _length - _position + _inner.Available();
      if (available <= 0) {
        return 0;
      }
      return available;
    }

    public override void Flush() {
      _inner.Flush();
    }

    private void FillBuffer() {
      // Resetting first means a state that writes nothing leaves an empty buffer, so callers loop
      // and refill again.
      _position = _length = 0;
      switch (_state) {
        case 0:
          _buffer = StringHelper.DuplicateBytes(_header);
          _length = _buffer.Length;
          // The text state is skipped entirely for empty text.
          if (_text.Length > 0)
            _state = StateText;
          else
            _state = StateData;
          break;
        case 1:
          _state = StateData;
          // The whole text is compressed in one call; if the compressor returns nothing, no octet
          // string is written for it.
          byte[] compressed = _compressor.Compress(StringHelper.GetBytes(_text));
          if (compressed.Length != 0) {
            // The 6 spare bytes cover the largest header WriteOctetStringHeader writes: tag,
            // length-of-length byte and up to 4 length bytes.
            _buffer = new byte[compressed.Length + 6];
            int j = WriteOctetStringHeader(_buffer, compressed.Length);
            ArrayUtil.CopyElements(compressed, 0, _buffer, j, compressed.Length);
            _length = compressed.Length + j;
          }
          break;

        case 2:
          byte[] readBuffer =new byte[1024 *  64];

          // A read of zero or less means the input is exhausted: the compressor is finished, its
          // last bytes are emitted and the trailer comes next.
          int bytesRead = _inner.Read(readBuffer);
          byte[] chunk = null;
          if (bytesRead > 0) {
            chunk = _compressor.CompressRange(readBuffer, 0, bytesRead);
          } else {
            chunk = _compressor.FinishStream();
            _state = StateTrailer;
          }

          // A call with no compressed output writes no octet string and leaves _length at 0, so
          // the caller refills again.
          if (chunk.Length != 0) {
            _buffer = new byte[chunk.Length + 6];
            int j = WriteOctetStringHeader(_buffer, chunk.Length);
            ArrayUtil.CopyElements(chunk, 0, _buffer, j, chunk.Length);
            _length = chunk.Length + j;
          }
          break;
        case StateTrailer:
          _buffer = StringHelper.DuplicateBytes(_trailer);
          _length = _buffer.Length;
          _state = StateDone;
          break;
        case StateDone:
          _buffer = new byte[0];
          // -1 tells ReadByte and Read the stream has ended; the log call runs each time this
          // state is reached.
          _length = -1;
          Log(_dataStream, 1, "Compression complete", "INFO");
          break;
      }
    }

    /// <summary>
    /// Writes octet string tag 4 and a length, then returns the header size. Lengths under 128 take
    /// one byte; larger ones take 0x80|n followed by n big-endian bytes. E.g. 300 (0x012C) gives 04
    /// 82 01 2C and returns 4, while 100 gives 04 64 and returns 2.
    /// </summary>
    private static int WriteOctetStringHeader(byte[] target, int length) {
      int offset = 0;

      target[offset++] = 4;
      if (length < 128) {
        target[offset++] = (byte)length;
      } else {
        int byteCount = 0;
        // byteCount ends as the position plus one of the highest non-zero byte of length.
        for (int i = 0; i < 4; i++) {
          if (length >> (8 * i) != 0)
            byteCount = i + 1;
        }
        target[offset++] = (byte)(byteCount | 0x80);
        for (int i = byteCount; i > 0; i--) {
          target[offset++] = (byte)((length >> (8 * (i - 1))) & 0xFF);
        }
      }
      return offset;
    }

    private static void Log(IDataStream dataStream, int level, string message, string category) {
      // Logs only for a non-null stream whose GetPosition is at least level and whose IsComplete
      // returns true.
      if (dataStream != null && dataStream.GetPosition() >= level) {
        if (dataStream.IsComplete())
          dataStream.SetBlockName(level, message, category);
      }
    }
  }
}
