/*
 * Static pass-throughs for DNS information: reading a configured server list from the registry,
 * and handing lookups, cache listing and cache flushing to the SystemIPHlpAPI and CDNSAPIDLL
 * helpers.
 */
using Microsoft.Win32;
using nsoftware.Sys.Internal.Public;

namespace PdfSigning {
  internal class DnsHelper {
    /// <summary>
    /// Opens under HKEY_LOCAL_MACHINE; a missing key gives an empty string.
    /// </summary>
    public static string ReadDnsServersFromKey(string keyPath) {
      RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
      if (registryKey == null) {
        return "";
      }
      // The static NameServer value wins; DhcpNameServer is read only when NameServer is missing
      // or empty, and the raw registry string is returned as is.
      string text = (string)registryKey.GetValue("NameServer", "");
      if (text.Length == 0) {
        text = (string)registryKey.GetValue("DhcpNameServer", "");
      }
      registryKey.Close();
      return text;
    }

    public static string GetDnsServer() {
      return SystemIPHlpAPI.GetDnsServer();
    }

    /// <summary>
    /// Records come back through callback, not through a return value.
    /// </summary>
    public static void GetDnsRecords(string name, int recordType, CDNSAPIDLL.DNSEntryCallback callback) {
      CDNSAPIDLL.GetDNSRecords(name, recordType, callback);
    }

    public static string GetDnsCacheTable(CDNSAPIDLL.DNSEntryCallback callback) {
      return CDNSAPIDLL.DnsGetCacheDataTable(callback);
    }

    public static bool FlushDnsCache() {
      return CDNSAPIDLL.DnsFlushResolverCache();
    }
  }
}
