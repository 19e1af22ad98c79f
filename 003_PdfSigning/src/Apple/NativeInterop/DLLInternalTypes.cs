/*
 * Declares enums and structs shaped for native interop, built from raw pointers, pointer-sized
 * nint handles and count fields. No methods are defined. Each struct takes the default sequential
 * layout, so field order and field types fix the memory layout that any native counterpart must
 * match.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Microsoft.Win32;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys;
#nullable enable

namespace Apple.NativeInterop {
  /// <summary>
  /// Values are explicit and not contiguous, so casting an unlisted number such as 3 gives a
  /// TunnelType that matches no member.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal enum TunnelType {
    
    TUNNEL_TYPE_NONE = 0, 
    
    TUNNEL_TYPE_OTHER = 1, 
    
    TUNNEL_TYPE_DIRECT = 2, 
    
    TUNNEL_TYPE_6TO4 = 11, 
    
    TUNNEL_TYPE_ISATAP = 13, 
    
    TUNNEL_TYPE_TEREDO = 14, 
  }
  
  /// <summary>
  /// Each char pointer is followed by its own int length field, and BufferCount comes last; reading
  /// through the pointers requires an unsafe context.
  /// </summary>
  internal struct CharBufferSet {
    
    public unsafe char* FirstBuffer;
    
    public int FirstLength;
    
    public unsafe char* SecondBuffer;
    
    public int SecondLength;
    
    public unsafe char* ThirdBuffer;
    
    public int ThirdLength;
    
    public int BufferCount;
  }
  
  /// <summary>
  /// Chains is a pointer to pointers to CertificateEntry, so reaching an entry takes two
  /// dereferences.
  /// </summary>
  internal struct CertChainInfo {
    
    public int Size;
    
    public nsoftware.Sys.Internal.Public.CERT_TRUST_STATUS TrustStatus;
    
    public int ChainCount;
    
    public unsafe CertificateEntry** Chains;
    
    public unsafe void* Context;
  }
  
  internal struct AddressPair {
    
    /// <summary>
    /// nint is pointer-sized, so AddressPair occupies 8 bytes in a 32-bit process and 16 in a
    /// 64-bit one.
    /// </summary>
    public nint Low;
    
    public nint High;
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal enum InterfaceType {
    
    MIB_IF_TYPE_OTHER = 1, 
    
    MIB_IF_TYPE_ETHERNET = 6, 
    
    MIB_IF_TYPE_TOKENRING = 9, 
    
    MIB_IF_TYPE_FDDI = 15, 
    
    MIB_IF_TYPE_PPP = 23, 
    
    MIB_IF_TYPE_LOOPBACK = 24, 
    
    MIB_IF_TYPE_SLIP = 28, 
  }
  
  internal struct StringArray {
    
    public uint Count;
    
    public unsafe sbyte** Values;
  }
  
  internal struct ScopeEntry {
    
    public uint Length;
    
    public nint Buffer;
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal enum Win32Error {
    
    /// <summary>
    /// Names and values follow the Win32 error codes, with ERROR_SUCCESS as 0 meaning no error.
    /// </summary>
    ERROR_SUCCESS = 0, 
    
    ERROR_NOT_ENOUGH_MEMORY = 8, 
    
    ERROR_GEN_FAILURE = 31, 
    
    ERROR_BUFFER_OVERFLOW = 111, 
    
    ERROR_INSUFFICIENT_BUFFER = 122, 
    
    ERROR_MOD_NOT_FOUND = 126, 
  }
  
  internal struct VersionPair {
    
    internal int Major;
    
    internal int Minor;
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal enum MulticastScope {
    
    ScopeLevelInterface = 1, 
    
    ScopeLevelLink = 2, 
    
    ScopeLevelSubnet = 3, 
    
    ScopeLevelAdmin = 4, 
    
    ScopeLevelSite = 5, 
    
    ScopeLevelOrganization = 8, 
    
    ScopeLevelGlobal = 14, 
  }
  
  internal struct BufferDescriptor {

    public int Length;

    public int Capacity;

    public unsafe void* Data;
  }

  internal struct IfEntryHolder {
    
    public int Index;
    
    /// <summary>
    /// Holds an ExtendedKeyUsage by value, so its nested StringArray is stored inline within this
    /// struct.
    /// </summary>
    public ExtendedKeyUsage Entry;
  }
  
  /// <summary>
  /// Mixes counts, pointers and status fields. Because the layout is sequential, inserting or
  /// reordering a field shifts the offset of every field after it.
  /// </summary>
  internal struct CertStoreInfo {
    
    public uint Flags;
    
    public uint Reserved;
    
    public unsafe CERT_CONTEXT** Certificates;
    
    public unsafe void* Handle;
    
    public uint CertCount;
    
    public unsafe void** Extra;
    
    public uint StoreCount;
    
    public unsafe uint* Sizes;
    
    public int ValueType;
    
    public int Mode;
    
    public int Status;
    
    public uint Size;
    
    public uint Offset;
    
    public uint Length2;
  }
  
  internal struct ConnectionInfo {
    
    internal int Flags;
    
    internal int Length;
    
    internal int Status;
    
    internal unsafe void** Entries;
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  internal enum ConnectionType {
    
    NET_IF_CONNECTION_DEDICATED = 1, 
    
    NET_IF_CONNECTION_PASSIVE = 2, 
    
    NET_IF_CONNECTION_DEMAND = 3, 
    
    NET_IF_CONNECTION_MAXIMUM = 4, 
  }
  
  /// <summary>
  /// KeyUsage and CertPolicies point to StringArray values, each holding a Count and a pointer to
  /// an array of sbyte pointers.
  /// </summary>
  internal struct CertificateEntry {

    public int Flags;

    public unsafe nsoftware.Sys.Internal.Public.CERT_CONTEXT* Certificate;
    
    public nsoftware.Sys.Internal.Public.CERT_TRUST_STATUS TrustStatus;
    
    public nint Handle;
    
    public unsafe StringArray* KeyUsage;
    
    public unsafe StringArray* CertPolicies;
    
    public unsafe char* Name;
  }
  
  internal struct ExtendedKeyUsage {
    
    public uint Count;
    
    public StringArray Usage;
  }
}
