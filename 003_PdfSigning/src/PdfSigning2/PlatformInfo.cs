using System;
using System.Runtime.InteropServices;

namespace PdfSigning2 {
  /// <summary>
  /// Facts about the running platform, read from RuntimeInformation and Environment, and the base
  /// of the engine's value classes, whose Equals9 and GetHashCode3 start from object identity.
  /// </summary>
  internal class PlatformInfo {
    internal static readonly byte[] EmptyBytes = new byte[0];

    /// <summary>
    /// The shared empty byte array, under the name some callers use.
    /// </summary>
    internal static readonly byte[] EmptyByteArray = EmptyBytes;

    /// <summary>
    /// ".NET (Windows)", ".NET (macOS)" or ".NET (Linux/Unix)".
    /// </summary>
    internal static string GetPlatformName() {
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
        return ".NET (Windows)";
      }
      if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
        return ".NET (macOS)";
      }
      return ".NET (Linux/Unix)";
    }

    /// <summary>
    /// The platform name, as GetPlatformName gives it.
    /// </summary>
    internal static string PlatformName() {
      return GetPlatformName();
    }

    /// <summary>
    /// The major version of the operating system (10 for Windows 10 and 11, the kernel's major
    /// version on Linux).
    /// </summary>
    internal static int GetOSMajorVersion() {
      return Environment.OSVersion.Version.Major;
    }

    public virtual bool Equals9(object other) {
      return base.Equals(other);
    }

    public virtual int GetHashCode3() {
      return base.GetHashCode();
    }
  }
}
