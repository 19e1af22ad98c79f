/*
 * Reads single registry values and turns a missing key or a failed read into a default value
 * instead of throwing.
 */
using Microsoft.Win32;
using System;

namespace PdfSigning {
  internal class RegistryHelper {
    public static string ReadUserRegistryValue(string subKeyName, string valueName) {
      return RegistryHelper.ReadRegistryValue(Microsoft.Win32.Registry.CurrentUser, subKeyName, valueName);
    }

    /// <summary>
    /// A missing subkey gives string.Empty; an existing value of any type is returned through
    /// ToString, and any exception while reading also gives string.Empty.
    /// </summary>
    private static string ReadRegistryValue(RegistryKey root, string subKeyName, string valueName) {
      RegistryKey registryKey = root.OpenSubKey(subKeyName);
      if (registryKey == null) {
        return string.Empty;
      }
      string result;
      try {
        result = registryKey.GetValue(valueName, string.Empty).ToString();
      } catch (Exception) {
        result = string.Empty;
      }
      return result;
    }

    public static bool IsDaylightTimeDisabled() {
      RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\TimeZoneInformation");
      bool result = false;
      if (registryKey != null) {
        // True only when DynamicDaylightTimeDisabled equals 1; a missing value reads as 0 and
        // gives false.
        result = ((int)registryKey.GetValue("DynamicDaylightTimeDisabled", 0) == 1);
        registryKey.Close();
      }
      return result;
    }
  }
}
