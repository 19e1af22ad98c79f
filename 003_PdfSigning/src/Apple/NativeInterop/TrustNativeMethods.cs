using System;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Apple.NativeInterop
{
  /// <summary>
  /// The Core Foundation handles behind the trust evaluation and the proxy lookup. The frameworks
  /// are loaded once, on macOS only; elsewhere isAvailable stays false.
  /// </summary>
  internal partial class TrustNativeMethods
  {
    private const int RtldNow = 2;

    // kCFStringEncodingUTF8
    private const int Utf8Encoding = 0x08000100;

    // kCFNumberIntType
    private const int NumberIntType = 9;

    private static readonly IntPtr arrayCallBacks;

    static TrustNativeMethods()
    {
      if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
      {
        return;
      }

      try
      {
        libraryHandle = dlopen(FoundationLibrary, RtldNow);
        IntPtr coreFoundation = dlopen(CoreFoundationLibrary, RtldNow);
        if (libraryHandle == IntPtr.Zero || coreFoundation == IntPtr.Zero)
        {
          return;
        }

        // The proxy keys are exported CFStringRef variables: the symbol is the variable's address.
        proxyTypeKey = ReadSymbol(libraryHandle, "kCFProxyTypeKey");
        proxyHostKey = ReadSymbol(libraryHandle, "kCFProxyHostNameKey");
        proxyPortKey = ReadSymbol(libraryHandle, "kCFProxyPortNumberKey");
        // kCFTypeArrayCallBacks is a structure; CFArrayCreate takes its address.
        arrayCallBacks = dlsym(coreFoundation, "kCFTypeArrayCallBacks");
        isAvailable = arrayCallBacks != IntPtr.Zero;
      }
      catch (DllNotFoundException)
      {
        isAvailable = false;
      }
      catch (EntryPointNotFoundException)
      {
        isAvailable = false;
      }
    }

    private static IntPtr ReadSymbol(IntPtr library, string name)
    {
      IntPtr address = dlsym(library, name);
      return address == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(address);
    }

    /// <summary>
    /// Releases a Core Foundation object; zero handles are ignored.
    /// </summary>
    internal static void ReleaseHandle(nint handle)
    {
      if (handle != IntPtr.Zero)
      {
        CFRelease(handle);
      }
    }

    /// <summary>
    /// Creates a SecCertificateRef from DER bytes; the caller releases it.
    /// </summary>
    internal static nint CreateCertificate(byte[] certificate)
    {
      if (certificate == null)
      {
        throw new NSSystemException("Certificate should not be null.");
      }

      GCHandle pin = GCHandle.Alloc(certificate, GCHandleType.Pinned);
      nint data = IntPtr.Zero;
      try
      {
        data = CFDataCreate(IntPtr.Zero, pin.AddrOfPinnedObject(), certificate.Length);
        if (data == IntPtr.Zero)
        {
          throw new NSSystemException("Create CFData failed.");
        }

        nint result = SecCertificateCreateWithData(IntPtr.Zero, data);
        if (result == IntPtr.Zero)
        {
          throw new NSSystemException("Create SecCertificate failed: the data is not a DER certificate.");
        }

        return result;
      }
      finally
      {
        ReleaseHandle(data);
        pin.Free();
      }
    }

    /// <summary>
    /// Creates a CFArray of the given objects, each retained by the array; the caller releases it.
    /// </summary>
    internal static nint CreateCFArray(nint[] values)
    {
      GCHandle pin = GCHandle.Alloc(values, GCHandleType.Pinned);
      try
      {
        nint array = CFArrayCreate(IntPtr.Zero, pin.AddrOfPinnedObject(), values.Length, arrayCallBacks);
        if (array == IntPtr.Zero)
        {
          throw new NSSystemException("Create CFArray failed.");
        }

        return array;
      }
      finally
      {
        pin.Free();
      }
    }

    /// <summary>
    /// Asks the system proxy settings which proxy serves url; the first proxy that names a host
    /// sets host and port.
    /// </summary>
    internal static void GetProxyForUrl(string url, ref string host, ref int port)
    {
      if (!isAvailable || url == null)
      {
        return;
      }

      nint settings = CFNetworkCopySystemProxySettings();
      nint urlRef = CFURLCreateWithBytes(IntPtr.Zero, url, url.Length, Utf8Encoding, IntPtr.Zero);
      nint proxies = IntPtr.Zero;
      try
      {
        if (settings == IntPtr.Zero || urlRef == IntPtr.Zero)
        {
          return;
        }

        proxies = CFNetworkCopyProxiesForURL(urlRef, settings);
        if (proxies == IntPtr.Zero)
        {
          return;
        }

        nint proxy = CFArrayGetValueAtIndex(proxies, 0);
        if (proxy == IntPtr.Zero || CFDictionaryGetValue(proxy, proxyTypeKey) == IntPtr.Zero)
        {
          return;
        }

        nint hostRef = CFDictionaryGetValue(proxy, proxyHostKey);
        if (hostRef == IntPtr.Zero)
        {
          return;
        }

        // A UTF-8 character takes at most four bytes, plus the terminator.
        int size = CFStringGetLength(hostRef) * 4 + 1;
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
          if (CFStringGetCString(hostRef, buffer, size, Utf8Encoding))
          {
            host = Marshal.PtrToStringUTF8(buffer);
          }
        }
        finally
        {
          Marshal.FreeHGlobal(buffer);
        }

        nint portRef = CFDictionaryGetValue(proxy, proxyPortKey);
        int value;
        if (portRef != IntPtr.Zero && CFNumberGetValue(portRef, NumberIntType, out value))
        {
          port = value;
        }
      }
      finally
      {
        ReleaseHandle(proxies);
        ReleaseHandle(urlRef);
        ReleaseHandle(settings);
      }
    }
  }
}
