namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

/// <summary>
/// The Winsock IPv6 socket address: family 23 (AF_INET6), port, flow info, the 16 address bytes
/// and the scope id, 28 bytes in all.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[StructLayout(LayoutKind.Sequential)]
internal struct sockaddr_in6 {
  public short Family;
  public ushort Port;
  public uint FlowInfo;
  public in6_addr In6Address;
  public uint ScopeID;

  public sockaddr_in6(ushort port, uint flowInfo, byte[] address, uint scopeId) {
    Family = 23;
    Port = port;
    FlowInfo = flowInfo;
    // The inline array must be exactly 16 bytes; a shorter address is zero-filled at the end.
    In6Address = new in6_addr();
    In6Address.Bytes = new byte[16];
    if (address != null) {
      Array.Copy(address, In6Address.Bytes, Math.Min(address.Length, 16));
    }
    ScopeID = scopeId;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct in6_addr {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] Bytes;
  }
}

} // end of namespace
