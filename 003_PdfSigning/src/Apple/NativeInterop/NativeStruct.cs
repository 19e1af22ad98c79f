/*
 * Provides macOS certificate trust evaluation through CoreFoundation and Security, plus typed
 * views over native records laid out at fixed byte offsets. CreateTrustEvaluation turns byte
 * arrays into certificate objects, collects them through CreateCFArray with an SSL policy,
 * evaluates a SecTrust, and releases what it created in a finally block. The record classes derive
 * from NativeStruct. Some of their constructors fill their own buffer through a NativeCalls
 * function and grow it once when asked, and properties then read fields by offset. Pointer fields
 * become non-owning wrappers, so lists are walked through Next until it returns null.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys.Internal.Private;

namespace Apple.NativeInterop
{
  internal partial class TrustNativeMethods
  {
    private const string CoreFoundationLibrary = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const string SecurityLibrary = "/System/Library/Frameworks/Security.framework/Security";

    private const string SystemLibrary = "/usr/lib/libSystem.dylib";

    private const string FoundationLibrary = "/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation";

    /// <summary>
    /// Returned as-is by IsTrustAvailable; as a static readonly field it can only be assigned
    /// during type initialization.
    /// </summary>
    private static readonly bool isAvailable;

    private static readonly IntPtr libraryHandle;

    private static IntPtr proxyTypeKey;

    private static IntPtr proxyHostKey;

    private static IntPtr proxyPortKey;

    /// <summary>
    /// Dynamic-loader entry points from libSystem: dlopen returns a handle for a library path,
    /// dlsym looks a symbol up in that handle, and dlclose releases it.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlclose")]
    public static extern int dlclose(IntPtr handle);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlopen")]
    public static extern IntPtr dlopen(string path, int mode);

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "dlsym")]
    public static extern IntPtr dlsym(IntPtr handle, string symbol);

    /// <summary>
    /// Objects returned by the CoreFoundation and Security Create and Copy functions declared here
    /// belong to the caller and must be balanced with CFRelease.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFDataCreate")]
    internal static extern nint CFDataCreate(nint allocator, nint bytes, nint length);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    internal static extern void CFRelease(nint value);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecCertificateCreateWithData")]
    private static extern nint SecCertificateCreateWithData(nint allocator, nint data);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecPolicyCreateSSL")]
    private static extern nint SecPolicyCreateSSL(bool server, nint hostName);

    /// <summary>
    /// CharSet.Unicode marshals the string as UTF-16, matching the UniChar buffer this function
    /// reads, so length is counted in UTF-16 code units.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCharacters", CharSet = CharSet.Unicode)]
    private static extern nint CFStringCreateWithCharacters(nint allocator, string characters, int length);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecTrustCreateWithCertificates")]
    private static extern CFSecStatusCode SecTrustCreateWithCertificates(nint certificates, nint policies, out nint trust);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFArrayCreate")]
    private static extern nint CFArrayCreate(nint allocator, nint values, int count, nint callBacks);

    [DllImport("/System/Library/Frameworks/Security.framework/Security", EntryPoint = "SecTrustEvaluate")]
    private static extern CFSecStatusCode SecTrustEvaluate(nint trust, out TrustDecision result);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFURLCreateWithBytes")]
    private static extern nint CFURLCreateWithBytes(nint allocator, string url, int length, int encoding, nint baseUrl);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNetworkCopySystemProxySettings")]
    private static extern nint CFNetworkCopySystemProxySettings();

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNetworkCopyProxiesForURL")]
    private static extern nint CFNetworkCopyProxiesForURL(nint url, nint proxySettings);

    /// <summary>
    /// The Get functions return references the caller does not own, so their results must not be
    /// passed to CFRelease.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFArrayGetValueAtIndex")]
    private static extern nint CFArrayGetValueAtIndex(nint array, int index);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFDictionaryGetValue")]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFNumberGetValue")]
    private static extern bool CFNumberGetValue(nint number, int type, out int value);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFStringGetLength")]
    private static extern int CFStringGetLength(nint value);

    [DllImport("/System/Library/Frameworks/Foundation.framework/Versions/C/Foundation", EntryPoint = "CFStringGetCString")]
    private static extern bool CFStringGetCString(nint value, nint buffer, int bufferSize, int encoding);

    /// <summary>
    /// Builds a SecTrust from the certificate byte arrays and an SSL policy, evaluates it, and
    /// returns the resulting TrustDecision as an int. server and hostName only shape the policy.
    /// Any nonzero status from creation or evaluation throws NSSystemException, and every created
    /// handle is released on both success and failure.
    /// </summary>
    internal static int CreateTrustEvaluation(bool server, string hostName, params byte[][] certificates)
    {
      // Only a null array is rejected; an empty one still goes on to
      // SecTrustCreateWithCertificates, whose status then decides the outcome.
      if (certificates == null)
      {
        throw new NSSystemException("Certificates should not be null.");
      }

      // Every handle starts at zero so the finally block can pass each slot to ReleaseHandle even
      // if a step throws before that slot is filled; if the second of three certificates fails,
      // slots 1 and 2 are still zero when released.
      var array = new nint[certificates.Length];
      nint certificateArray = IntPtr.Zero;
      nint policy = IntPtr.Zero;
      nint trust = IntPtr.Zero;
      try
      {
        for (var i = 0; i < certificates.Length; i++)
        {
          array[i] = CreateCertificate(certificates[i]);
        }

        certificateArray = CreateCFArray(array);
        policy = CreatePolicy(server, hostName);
        var cFSecStatusCode = SecTrustCreateWithCertificates(certificateArray, policy, out trust);
        // A zero status with no trust object is also treated as failure, so evaluation below never
        // runs on a zero handle.
        if ((int)cFSecStatusCode != 0 || trust == IntPtr.Zero)
        {
          throw new NSSystemException("Create SecTrust with certificates failed: " + cFSecStatusCode.ToString() + ".");
        }

        TrustDecision decision = default;
        // Only the call's status is checked here; a successful call whose decision is unfavourable
        // is returned rather than thrown, leaving interpretation to the caller.
        var evaluateStatus = SecTrustEvaluate(trust, out decision);
        if ((int)evaluateStatus != 0)
        {
          throw new NSSystemException("Evaluate trust failed: " + evaluateStatus.ToString() + ".");
        }

        return (int)decision;
      }
      finally
      {
        // Each per-certificate handle is released here as well as the array, policy and trust,
        // since each came from its own CreateCertificate call.
        for (var j = 0; j < certificates.Length; j++)
        {
          ReleaseHandle(array[j]);
        }

        ReleaseHandle(certificateArray);
        ReleaseHandle(policy);
        ReleaseHandle(trust);
      }
    }

    internal static bool IsTrustAvailable()
    {
      return isAvailable;
    }

    /// <summary>
    /// Returns a new CFString the caller must release; null throws NSSystemException, while an
    /// empty string gives a zero-length CFString.
    /// </summary>
    internal static nint CreateCFString(string value)
    {
      if (value == null)
      {
        throw new NSSystemException("String should not be null.");
      }

      return CFStringCreateWithCharacters(IntPtr.Zero, value, value.Length);
    }

    /// <summary>
    /// Creates an SSL policy in which server chooses which side's certificates are being evaluated;
    /// the temporary host-name string exists only for this call and is released in the finally
    /// block whether or not SecPolicyCreateSSL throws.
    /// </summary>
    internal static nint CreatePolicy(bool server, string hostName)
    {
      // A null hostName passes a zero pointer, so the policy gets no host name to compare.
      var hostNameString = (hostName != null) ? CreateCFString(hostName) : IntPtr.Zero;
      try
      {
        return SecPolicyCreateSSL(server, hostNameString);
      }
      finally
      {
        ReleaseHandle(hostNameString);
      }
    }
  }

  /// <summary>
  /// Base for typed views over native memory; it adds the ownership flag and shared helpers that
  /// read nested records and address pointer-and-length pairs at byte offsets.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal class NativeStruct : StructBase
  {
    internal const int HostBufferLength = 128;

    internal const int ServiceBufferLength = 128;

    internal const int PathBufferLength = 256;

    internal const int PathBufferCapacity = 256;

    internal const int LongSize = 8;

    internal const int NameBufferLength = 128;

    internal const int AddressBufferLength = 32;

    /// <summary>
    /// When false, Dispose does nothing, so a wrapper around memory held by another struct cannot
    /// release it.
    /// </summary>
    protected bool ownsHandle;

    /// <summary>
    /// The parameterless form owns its buffer, while the form taking only a handle wraps existing
    /// memory without owning it.
    /// </summary>
    internal NativeStruct() : this(true)
    {
    }

    internal NativeStruct(bool owns) : base(false, true)
    {
      ownsHandle = owns;
    }

    internal NativeStruct(global::System.IntPtr handle) : this(false, handle)
    {
    }

    internal NativeStruct(bool owns, global::System.IntPtr handle) : base(false, true, handle)
    {
      ownsHandle = owns;
    }

    /// <summary>
    /// Disposing a non-owning view, such as any returned by the Wrap and Read helpers, leaves the
    /// underlying memory untouched.
    /// </summary>
    public override void Dispose()
    {
      if (ownsHandle)
      {
        base.Dispose();
      }
    }

    /// <summary>
    /// Read helpers handle records stored inline: they hand the field offset and that record's size
    /// to ReadStruct and wrap the handle it returns. Wrap helpers take a pointer already read from
    /// a field, such as a Next link. Both produce non-owning wrappers.
    /// </summary>
    protected CertificateRecord ReadCertificateRecord(int offset)
    {
      return WrapCertificateRecord(ReadStruct(offset, CertificateRecord.RecordSize));
    }

    /// <summary>
    /// A zero handle yields null, which is how walks through Next properties end.
    /// </summary>
    protected CertificateRecord WrapCertificateRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new CertificateRecord(false, handle);
      }

      return null;
    }

    protected ChainNode ReadLinkedNode(int offset)
    {
      return WrapLinkedNode(ReadStruct(offset, ChainNode.BlockSize));
    }

    protected ChainNode WrapLinkedNode(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new ChainNode(false, handle);
      }

      return null;
    }

    protected NameBlock ReadNameBlock(int offset)
    {
      return WrapNameBlock(ReadStruct(offset, NameBlock.NameBlockSize));
    }

    protected NameBlock WrapNameBlock(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new NameBlock(false, handle);
      }

      return null;
    }

    protected AdapterInfo3 ReadAdapterInfo(int offset)
    {
      return WrapAdapterInfo(ReadStruct(offset, AdapterInfo3.RecordSize));
    }

    protected AdapterInfo3 WrapAdapterInfo(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new AdapterInfo3(false, handle);
      }

      return null;
    }

    protected RouteInfo ReadRouteInfo(int offset)
    {
      return WrapRouteInfo(ReadStruct(offset, RouteInfo.RecordSize));
    }

    protected RouteInfo WrapRouteInfo(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new RouteInfo(false, handle);
      }

      return null;
    }

    protected AddressRecord ReadAddressRecord(int offset)
    {
      return WrapAddressRecord(ReadStruct(offset, AddressRecord.RecordSize));
    }

    protected AddressRecord WrapAddressRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new AddressRecord(false, handle);
      }

      return null;
    }

    protected PrefixRecord ReadPrefixRecord(int offset)
    {
      return WrapPrefixRecord(ReadStruct(offset, PrefixRecord.RecordSize));
    }

    protected PrefixRecord WrapPrefixRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new PrefixRecord(false, handle);
      }

      return null;
    }

    protected GatewayRecord ReadGatewayRecord(int offset)
    {
      return WrapGatewayRecord(ReadStruct(offset, GatewayRecord.RecordSize));
    }

    protected GatewayRecord WrapGatewayRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new GatewayRecord(false, handle);
      }

      return null;
    }

    protected AddrInfoNode ReadInterfaceRecord(int offset)
    {
      return WrapInterfaceRecord(ReadStruct(offset, AddrInfoNode.StructSize));
    }

    protected AddrInfoNode WrapInterfaceRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new AddrInfoNode(false, handle);
      }

      return null;
    }

    protected HostNameNode ReadRouteRecord(int offset)
    {
      return WrapRouteRecord(ReadStruct(offset, HostNameNode.StructSize));
    }

    protected HostNameNode WrapRouteRecord(global::System.IntPtr handle)
    {
      if (!(handle == global::System.IntPtr.Zero))
      {
        return new HostNameNode(false, handle);
      }

      return null;
    }

    /// <summary>
    /// Reads an address stored as a pointer followed by an int length PTR_SIZE bytes later, the
    /// pair WriteIPAddress writes. The first 4 bytes at the pointer hold the family; 2 and 23 are
    /// the values AllocateAddressBlock stores for AddressFamily.InterNetwork and InterNetworkV6. A
    /// zero pointer or any other family returns null.
    /// </summary>
    protected IPAddress ReadIPAddress(int offset)
    {
      global::System.IntPtr pointer = ReadIntPtr(offset);
      if (pointer == global::System.IntPtr.Zero)
      {
        return null;
      }

      int length = ReadInt32(offset + StructBase.PTR_SIZE);
      int family = Marshal.ReadInt32(pointer);
      if (family == 2)
      {
        // IPv4: address bytes start at 4, and a 16-byte block gives 16 - 12 = 4 bytes.
        return new IPAddress(StructBase.ReadBString(new global::System.IntPtr(pointer.ToInt64() + 4), length - 12));
      }

      if (family == 23)
      {
        // IPv6: address bytes start at 8, and a 28-byte block gives 28 - 12 = 16 bytes.
        return new IPAddress(StructBase.ReadBString(new global::System.IntPtr(pointer.ToInt64() + 8), length - 12));
      }

      return null;
    }

    /// <summary>
    /// Stores a freshly allocated block and its length as the pointer-and-length pair ReadIPAddress
    /// expects; this method does not free the block.
    /// </summary>
    protected void WriteIPAddress(int offset, IPAddress address)
    {
      WriteIntPtr(offset, AllocateAddressBlock(address, out var length));
      WriteInt32(offset + IntPtr.Size, length);
    }

    public static nint AllocateAddress(IPAddress address)
    {
      return AllocateAddressBlock(address, out _);
    }

    /// <summary>
    /// Lays out an int family at offset 0, then the address bytes at 4 for IPv4 or 8 for IPv6, with
    /// length always the byte count plus 12: an IPv4 address gives 4 + 12 = 16 bytes, an IPv6
    /// address 16 + 12 = 28. Marshal.AllocHGlobal memory is not zeroed, the caller owns the block,
    /// and a null address throws at GetAddressBytes.
    /// </summary>
    public static nint AllocateAddressBlock(IPAddress address, out int length)
    {
      byte[] addressBytes = address.GetAddressBytes();
      length = addressBytes.Length + 12;
      global::System.IntPtr block = Marshal.AllocHGlobal(length);
      StructBase.WriteInt32(block, 0, (int)address.AddressFamily);
      int offset = 4;
      if (address.AddressFamily == AddressFamily.InterNetworkV6)
      {
        offset += 4;
      }

      StructBase.WriteBString(new global::System.IntPtr(block.ToInt64() + offset), addressBytes);
      return block;
    }
  }

  /// <summary>
  /// A fixed 16-byte inline name field; Name reads it as a C string limited to those 16 bytes.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class NameBlock : NativeStruct
  {
    internal static int NameOffset = 0;

    internal static int NameBlockSize = NameOffset + 16;

    protected override int Size => NameBlockSize;

    internal NameBlock(bool owns, nint handle) : base(owns, handle)
    {
    }

    internal string Name => ReadCString(NameOffset, NameBlockSize - NameOffset);
  }

  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class ChainNode : NativeStruct
  {
    /// <summary>
    /// Offsets are static initializers that run in textual order, so each must stay below the
    /// fields it depends on; placed above them it would read zero.
    /// </summary>
    internal static int NextOffset = 0;

    internal static int PrimaryNameOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int SecondaryNameOffset = PrimaryNameOffset + NameBlock.NameBlockSize;

    /// <summary>
    /// With PTR_SIZE 8: Next at 0, PrimaryName at 8, SecondaryName at 24, Value at 40, BlockSize
    /// 48; with PTR_SIZE 4 these are 0, 4, 20, 36 and 40.
    /// </summary>
    internal static int ValueOffset = SecondaryNameOffset + NameBlock.NameBlockSize;

    internal static int BlockSize = ValueOffset + StructBase.PTR_SIZE;

    protected override int Size => BlockSize;

    internal ChainNode(bool owns, nint handle) : base(owns, handle)
    {
    }

    internal ChainNode Next => WrapLinkedNode(ReadIntPtr(NextOffset));

    internal NameBlock PrimaryName => ReadNameBlock(PrimaryNameOffset);

    internal NameBlock SecondaryName => ReadNameBlock(SecondaryNameOffset);

    /// <summary>
    /// Value is read with pointer width, so it takes 4 bytes on a 4-byte layout and 8 on an 8-byte
    /// one.
    /// </summary>
    internal long Value => ReadLong(ValueOffset, StructBase.PTR_SIZE);
  }

  /// <summary>
  /// Header holding two int flags, a pointer to the first ChainNode and one ChainNode stored
  /// inline; with PTR_SIZE 8 the size is 4 + 4 + 8 + 48 = 64 bytes.
  /// </summary>
  internal class ResultBuffer : NativeStruct
  {
    internal static int ReadyOffset = 0;

    internal static int ErrorOffset = ReadyOffset + 4;

    internal static int FirstNodeOffset = ErrorOffset + 4;

    internal static int ExtraNodeOffset = FirstNodeOffset + StructBase.PTR_SIZE;

    internal static int TotalSize = ExtraNodeOffset + ChainNode.BlockSize;

    protected override int Size => TotalSize;

    /// <summary>
    /// Uses the owning parameterless base, starts at TotalSize and calls
    /// NativeCalls.GetPerAdapterInfo once. A return of 111 with an updated size triggers one
    /// ReAlloc and one retry; any nonzero result after that, including a second 111, throws
    /// CSystemException carrying the code.
    /// </summary>
    internal ResultBuffer(int query)
    {
      int size = TotalSize;
      int result;
      result = (NativeCalls.GetPerAdapterInfo(query, p, ref size));
      if (result == 111)
      {
        ReAlloc(size);
        result = (NativeCalls.GetPerAdapterInfo(query, p, ref size));
      }

      if (result != 0)
      {
        throw new CSystemException(result);
      }
    }

    /// <summary>
    /// HasData and HasError treat any nonzero int as true.
    /// </summary>
    internal bool HasData => ReadInt32(ReadyOffset) != 0;

    internal bool HasError => ReadInt32(ErrorOffset) != 0;

    /// <summary>
    /// FirstNode follows a pointer, while ExtraNode wraps the node stored inline at
    /// ExtraNodeOffset; both are non-owning views.
    /// </summary>
    internal ChainNode FirstNode => WrapLinkedNode(ReadIntPtr(FirstNodeOffset));

    internal ChainNode ExtraNode => ReadLinkedNode(ExtraNodeOffset);
  }

  /// <summary>
  /// Typed view over a record whose text, serial and nested ChainNode fields are stored inline and
  /// whose Next and Parent fields are pointers.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class CertificateRecord : NativeStruct
  {
    internal static int NextOffset = 0;

    internal static int VersionOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int SubjectOffset = VersionOffset + 4;

    /// <summary>
    /// Subject takes 256 + 4 bytes and Issuer 128 + 4; with PTR_SIZE 8 and ChainNode.BlockSize 48,
    /// SubjectOffset is 12, IssuerOffset 272, SerialLengthOffset 404 and RecordSize 704.
    /// </summary>
    internal static int IssuerOffset = SubjectOffset + 256 + 4;

    internal static int SerialLengthOffset = IssuerOffset + 128 + 4;

    internal static int SerialOffset = SerialLengthOffset + 4;

    internal static int KeyUsageOffset = SerialOffset + 8;

    internal static int StatusOffset = KeyUsageOffset + 4;

    internal static int IsCaOffset = StatusOffset + 4;

    internal static int ParentOffset = IsCaOffset + StructBase.PTR_SIZE;

    internal static int ExtensionsOffset = ParentOffset + StructBase.PTR_SIZE;

    /// <summary>
    /// Reading ChainNode.BlockSize runs ChainNode's static initializers first, and those read
    /// NameBlock's, so the cross-class chain resolves before this value is used.
    /// </summary>
    internal static int PoliciesOffset = ExtensionsOffset + ChainNode.BlockSize;

    internal static int AttributesOffset = PoliciesOffset + ChainNode.BlockSize;

    internal static int IsSelfSignedOffset = AttributesOffset + ChainNode.BlockSize;

    internal static int PublicKeyOffset = IsSelfSignedOffset + StructBase.PTR_SIZE;

    internal static int ConstraintsOffset = PublicKeyOffset + ChainNode.BlockSize;

    internal static int NotBeforeOffset = ConstraintsOffset + ChainNode.BlockSize;

    internal static int NotAfterOffset = NotBeforeOffset + StructBase.PTR_SIZE;

    internal static int RecordSize = NotAfterOffset + StructBase.PTR_SIZE;

    /// <summary>
    /// DateTime ticks at the Unix epoch; the getters below add seconds times 10,000,000 ticks per
    /// second.
    /// </summary>
    internal const long TicksAtUnixEpoch = 621355968000000000L;

    protected override int Size => RecordSize;

    /// <summary>
    /// Owning constructor that fills its buffer through NativeCalls.GetAdaptersInfo, with the same
    /// one-time grow-and-retry on 111 and CSystemException on any other nonzero result.
    /// </summary>
    internal CertificateRecord()
    {
      int size = RecordSize;
      int result = NativeCalls.GetAdaptersInfo(p, ref size);
      if (result == 111)
      {
        ReAlloc(size);
        result = NativeCalls.GetAdaptersInfo(p, ref size);
      }

      if (result != 0)
      {
        throw new CSystemException(result);
      }
    }

    internal CertificateRecord(bool owns, global::System.IntPtr handle) : base(false, handle)
    {
    }

    internal CertificateRecord Next => WrapCertificateRecord(ReadIntPtr(NextOffset));

    internal int Version => ReadInt32(VersionOffset);

    /// <summary>
    /// Text fields run up to the next offset, so Subject gets 260 bytes and Issuer 132.
    /// </summary>
    internal string Subject => ReadCString(SubjectOffset, IssuerOffset - SubjectOffset);

    internal string Issuer => ReadCString(IssuerOffset, SerialLengthOffset - IssuerOffset);

    /// <summary>
    /// A stored length above 8 is clamped so Serial never reads past its 8-byte slot; 20 becomes 8.
    /// </summary>
    internal int SerialLength => Math.Min(8, ReadInt32(SerialLengthOffset));

    internal byte[] Serial => ReadBString(SerialOffset, SerialLength);

    internal int KeyUsage => ReadInt32(KeyUsageOffset);

    internal int Status => ReadInt32(StatusOffset);

    internal bool IsCa => ReadInt32(IsCaOffset) != 0;

    internal ChainNode Parent => WrapLinkedNode(ReadIntPtr(ParentOffset));

    internal ChainNode Extensions => ReadLinkedNode(ExtensionsOffset);

    internal ChainNode Policies => ReadLinkedNode(PoliciesOffset);

    internal ChainNode Attributes => ReadLinkedNode(AttributesOffset);

    internal bool IsSelfSigned => ReadInt32(IsSelfSignedOffset) != 0;

    internal ChainNode PublicKeyInfo => ReadLinkedNode(PublicKeyOffset);

    internal ChainNode Constraints => ReadLinkedNode(ConstraintsOffset);

    /// <summary>
    /// Only 4 bytes of the pointer-wide slot are read as seconds; 86400 adds 864,000,000,000 ticks,
    /// one day past the epoch. ToLocalTime treats the unspecified-kind value as UTC and shifts it
    /// to local time.
    /// </summary>
    internal DateTime NotBefore => new DateTime(TicksAtUnixEpoch + (long)ReadInt32(NotBeforeOffset) * 10000000L).ToLocalTime();

    internal DateTime NotAfter => new DateTime(TicksAtUnixEpoch + (long)ReadInt32(NotAfterOffset) * 10000000L).ToLocalTime();
  }

  /// <summary>
  /// Typed view over linked records filled by NativeCalls.GetAdaptersAddresses; the fields from
  /// TransmitSpeed onward are read only when hasExtendedFields is set.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class AdapterInfo3 : NativeStruct
  {
    internal static int IndexOffset = 0;

    internal static int TypeOffset = IndexOffset + 4;

    internal static int NextOffset = TypeOffset + 4;

    internal static int DescriptionOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int RouteOffset = DescriptionOffset + StructBase.PTR_SIZE;

    internal static int UnicastOffset = RouteOffset + StructBase.PTR_SIZE;

    internal static int PrefixOffset = UnicastOffset + StructBase.PTR_SIZE;

    internal static int GatewayOffset = PrefixOffset + StructBase.PTR_SIZE;

    internal static int FriendlyNameOffset = GatewayOffset + StructBase.PTR_SIZE;

    internal static int AdapterNameOffset = FriendlyNameOffset + StructBase.PTR_SIZE;

    internal static int DnsSuffixOffset = AdapterNameOffset + StructBase.PTR_SIZE;

    internal static int PhysicalAddressOffset = DnsSuffixOffset + StructBase.PTR_SIZE;

    internal static int PhysicalLengthOffset = PhysicalAddressOffset + 8;

    internal static int MtuOffset = PhysicalLengthOffset + 4;

    internal static int IfIndexOffset = MtuOffset + 4;

    internal static int IfTypeOffset = IfIndexOffset + 4;

    internal static int OperationalStatusOffset = IfTypeOffset + 4;

    internal static int FlagsOffset = OperationalStatusOffset + 4;

    internal static int ExtraFlagsOffset = FlagsOffset + 4;

    /// <summary>
    /// With PTR_SIZE 8, Flags sits at 108, ExtraFlags at 112 and InterfaceOffset at 176.
    /// </summary>
    internal static int InterfaceOffset = ExtraFlagsOffset + 64;

    internal static int TransmitSpeedOffset = InterfaceOffset + StructBase.PTR_SIZE;

    internal static int ReceiveSpeedOffset = TransmitSpeedOffset + 8;

    internal static int DhcpServersOffset = ReceiveSpeedOffset + 8;

    internal static int WinsServersOffset = DhcpServersOffset + StructBase.PTR_SIZE;

    internal static int Ipv6IndexOffset = WinsServersOffset + StructBase.PTR_SIZE;

    internal static int ZoneIndexOffset = Ipv6IndexOffset + 4;

    internal static int MetricOffset = ZoneIndexOffset + 4;

    internal static int GatewayAddressOffset = MetricOffset + 8;

    /// <summary>
    /// GatewayAddress is a pointer-and-length pair read by ReadIPAddress, so two pointer slots are
    /// skipped; with PTR_SIZE 8 that is 232 + 16 = 248.
    /// </summary>
    internal static int PrefixCountOffset = GatewayAddressOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;

    internal static int GatewayCountOffset = PrefixCountOffset + StructBase.PTR_SIZE;

    internal static int DadStateOffset = GatewayCountOffset + StructBase.PTR_SIZE;

    internal static int DnsEnabledOffset = DadStateOffset + 4;

    internal static int ReservedPointerOffset = DnsEnabledOffset + StructBase.PTR_SIZE;

    internal static int ReservedIntOffset = ReservedPointerOffset + 4;

    internal static int ReservedBlockOffset = ReservedIntOffset + StructBase.PTR_SIZE + 4;

    internal static int ReservedTailOffset = ReservedBlockOffset + 130;

    internal static int TailIntOffset = ReservedTailOffset + 4;

    internal static int TailPointerOffset = TailIntOffset + 4;

    /// <summary>
    /// With PTR_SIZE 8 the record size works out to 438 bytes.
    /// </summary>
    internal static int RecordSize = TailPointerOffset + StructBase.PTR_SIZE;

    internal const int MaxNameLength = 130;

    protected override int Size => RecordSize;

    /// <summary>
    /// Evaluated per instance before the constructor body; when false (OS major version 5 or lower,
    /// or Windows CE) each getter from TransmitSpeed to DnsEnabled returns zero, null or the
    /// default instead of reading memory.
    /// </summary>
    private bool hasExtendedFields = Environment.OSVersion.Version.Major > 5 && !(Environment.OSVersion.Platform == PlatformID.WinCE);

    /// <summary>
    /// Owning constructor: calls NativeCalls.GetAdaptersAddresses with 0 and flags 208 into a
    /// RecordSize buffer, grows it once to the reported size on 111 and retries, and throws
    /// CSystemException on any other nonzero result.
    /// </summary>
    internal AdapterInfo3()
    {
      uint size = (uint)RecordSize;
      int result = (int)(NativeCalls.GetAdaptersAddresses(0u, 208u, IntPtr.Zero, p, ref size));
      if (result == 111)
      {
        ReAlloc((int)size);
        result = (int)(NativeCalls.GetAdaptersAddresses(0u, 208u, IntPtr.Zero, p, ref size));
      }

      if (result != 0)
      {
        throw new CSystemException(result);
      }
    }

    internal AdapterInfo3(bool owns, global::System.IntPtr handle) : base(false, handle)
    {
    }

    internal int Index => ReadInt32(IndexOffset);

    internal int Type => ReadInt32(TypeOffset);

    internal AdapterInfo3 Next => WrapAdapterInfo(ReadIntPtr(NextOffset));

    internal string Description => ReadPCHARString(DescriptionOffset);

    internal RouteInfo FirstRoute => WrapRouteInfo(ReadIntPtr(RouteOffset));

    internal AddressRecord PrimaryAddress => WrapAddressRecord(ReadIntPtr(UnicastOffset));

    internal PrefixRecord PrefixList => WrapPrefixRecord(ReadIntPtr(PrefixOffset));

    internal GatewayRecord GatewayList => WrapGatewayRecord(ReadIntPtr(GatewayOffset));

    internal string FriendlyName => ReadPWCHARString(FriendlyNameOffset);

    internal string AdapterName => ReadPWCHARString(AdapterNameOffset);

    internal string DnsSuffix => ReadPWCHARString(DnsSuffixOffset);

    /// <summary>
    /// Returns the whole 8-byte slot; PhysicalAddressLength is not applied here.
    /// </summary>
    internal byte[] PhysicalAddress => ReadBString(PhysicalAddressOffset, 8);

    internal int PhysicalAddressLength => ReadInt32(PhysicalLengthOffset);

    internal int Mtu => ReadInt32(MtuOffset);

    internal int IfIndex => ReadInt32(IfIndexOffset);

    internal int IfType => ReadInt32(IfTypeOffset);

    internal IfOperStatus OperationalStatus => (IfOperStatus)ReadInt32(OperationalStatusOffset);

    internal int Flags => ReadInt32(FlagsOffset);

    /// <summary>
    /// The 16 values are read from ExtraFlagsOffset, just after Flags; the 64-byte span is 16 ints
    /// of 4 bytes each.
    /// </summary>
    internal int[] ExtraFlags
    {
      get
      {
        int[] array = new int[16];
        for (int i = 0; i < 16; i++)
        {
          array[i] = ReadInt32(ExtraFlagsOffset + i * 4);
        }

        return array;
      }
    }

    internal AddrInfoNode InterfaceInfo => WrapInterfaceRecord(ReadIntPtr(InterfaceOffset));

    /// <summary>
    /// TransmitSpeed and ReceiveSpeed read 8 bytes each, matching the 8-byte steps between their
    /// offsets.
    /// </summary>
    internal long TransmitSpeed
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadLong(TransmitSpeedOffset, 8);
        }

        return 0L;
      }
    }

    internal long ReceiveSpeed
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadLong(ReceiveSpeedOffset, 8);
        }

        return 0L;
      }
    }

    internal GatewayRecord DhcpServers
    {
      get
      {
        if (hasExtendedFields)
        {
          return WrapGatewayRecord(ReadIntPtr(DhcpServersOffset));
        }

        return null;
      }
    }

    internal GatewayRecord WinsServers
    {
      get
      {
        if (hasExtendedFields)
        {
          return WrapGatewayRecord(ReadIntPtr(WinsServersOffset));
        }

        return null;
      }
    }

    internal int Ipv6Index
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(Ipv6IndexOffset);
        }

        return 0;
      }
    }

    internal int ZoneIndex
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(ZoneIndexOffset);
        }

        return 0;
      }
    }

    internal int Metric
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(MetricOffset);
        }

        return 0;
      }
    }

    internal IPAddress GatewayAddress
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadIPAddress(GatewayAddressOffset);
        }

        return null;
      }
    }

    internal int PrefixCount
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(PrefixCountOffset);
        }

        return 0;
      }
    }

    internal int GatewayCount
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(GatewayCountOffset);
        }

        return 0;
      }
    }

    internal ConnectionType DadState
    {
      get
      {
        if (hasExtendedFields)
        {
          return (ConnectionType)ReadInt32(DadStateOffset);
        }

        return default(ConnectionType);
      }
    }

    internal int DnsEnabled
    {
      get
      {
        if (hasExtendedFields)
        {
          return ReadInt32(DnsEnabledOffset);
        }

        return 0;
      }
    }
  }

  /// <summary>
  /// View over a linked record reached through AdapterInfo3.FirstRoute; with PTR_SIZE 8, Gateway's
  /// pointer-and-length pair spans bytes 16 to 31, placing Protocol at 32 and making RecordSize 60.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class RouteInfo : NativeStruct
  {
    internal static int IndexOffset = 0;

    internal static int MetricOffset = IndexOffset + 4;

    internal static int NextOffset = MetricOffset + 4;

    internal static int GatewayOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int ProtocolOffset = GatewayOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;

    internal static int TypeOffset = ProtocolOffset + 4;

    internal static int OriginOffset = TypeOffset + 4;

    internal static int BytesInOffset = OriginOffset + 4;

    internal static int BytesOutOffset = BytesInOffset + 4;

    internal static int PacketCountOffset = BytesOutOffset + 4;

    internal static int PrefixLengthOffset = PacketCountOffset + 4;

    internal static int RecordSize = PrefixLengthOffset + 4;

    protected override int Size => RecordSize;

    internal RouteInfo(bool owns, nint handle) : base(owns, handle)
    {
    }

    internal int Index => ReadInt32(IndexOffset);

    internal int Metric => ReadInt32(MetricOffset);

    internal RouteInfo Next => WrapRouteInfo(ReadIntPtr(NextOffset));

    internal IPAddress Gateway => ReadIPAddress(GatewayOffset);

    internal IpPrefixOrigin Protocol => (IpPrefixOrigin)ReadInt32(ProtocolOffset);

    internal IpSuffixOrigin RouteType => (IpSuffixOrigin)ReadInt32(TypeOffset);

    internal IpDadState RouteOrigin => (IpDadState)ReadInt32(OriginOffset);

    /// <summary>
    /// The counters are read from 4-byte slots and returned as ulong.
    /// </summary>
    internal ulong BytesIn => (ulong)ReadLong(BytesInOffset, 4);

    internal ulong BytesOut => (ulong)ReadLong(BytesOutOffset, 4);

    internal ulong PacketCount => (ulong)ReadLong(PacketCountOffset, 4);

    /// <summary>
    /// Only the first byte of the 4-byte slot is read.
    /// </summary>
    internal uint PrefixLength => ReadByte(PrefixLengthOffset);
  }

  /// <summary>
  /// View over a linked record reached through AdapterInfo3.PrimaryAddress: a leading 8-byte block,
  /// a Next pointer at 8 and an address pair at 16 with PTR_SIZE 8, giving RecordSize 32.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class AddressRecord : NativeStruct
  {
    internal static int LifetimeOffset = 0;

    internal static int PrefixLengthOffset = LifetimeOffset + 4;

    internal static int NextOffset = PrefixLengthOffset + 4;

    internal static int AddressOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int RecordSize = AddressOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;

    protected override int Size => RecordSize;

    internal AddressRecord(bool owns, nint handle) : base(owns, handle)
    {
    }

    /// <summary>
    /// Reads all 8 leading bytes, spanning the slots at LifetimeOffset and PrefixLengthOffset.
    /// </summary>
    internal long Lifetime => ReadLong(LifetimeOffset, 8);

    internal int PrefixLength => ReadInt32(LifetimeOffset);

    internal AddressRecord Next => WrapAddressRecord(ReadIntPtr(NextOffset));

    internal IPAddress Address => ReadIPAddress(AddressOffset);
  }

  /// <summary>
  /// Same layout as AddressRecord, reached through AdapterInfo3.PrefixList; Lifetime again reads
  /// the full 8 leading bytes and Prefix is decoded by ReadIPAddress.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class PrefixRecord : NativeStruct
  {
    internal static int LifetimeOffset = 0;

    internal static int FlagsOffset = LifetimeOffset + 4;

    internal static int NextOffset = FlagsOffset + 4;

    internal static int PrefixOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int RecordSize = PrefixOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;

    protected override int Size => RecordSize;

    internal PrefixRecord(bool owns, nint handle) : base(owns, handle)
    {
    }

    internal long Lifetime => ReadLong(LifetimeOffset, 8);

    internal int Flags => ReadInt32(LifetimeOffset);

    internal PrefixRecord Next => WrapPrefixRecord(ReadIntPtr(NextOffset));

    internal IPAddress Prefix => ReadIPAddress(PrefixOffset);
  }

  /// <summary>
  /// Same layout again, used for AdapterInfo3.GatewayList and, when hasExtendedFields holds,
  /// DhcpServers and WinsServers; each list ends when Next finds a zero pointer.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  internal class GatewayRecord : NativeStruct
  {
    internal static int ExpiryOffset = 0;

    internal static int PreferenceOffset = ExpiryOffset + 4;

    internal static int NextOffset = PreferenceOffset + 4;

    internal static int GatewayOffset = NextOffset + StructBase.PTR_SIZE;

    internal static int RecordSize = GatewayOffset + StructBase.PTR_SIZE + StructBase.PTR_SIZE;

    protected override int Size => RecordSize;

    internal GatewayRecord(bool owns, nint handle) : base(owns, handle)
    {
    }

    internal long Expiry => ReadLong(ExpiryOffset, 8);

    internal int Preference => ReadInt32(ExpiryOffset);

    internal GatewayRecord Next => WrapGatewayRecord(ReadIntPtr(NextOffset));

    internal IPAddress Gateway => ReadIPAddress(GatewayOffset);
  }
}
