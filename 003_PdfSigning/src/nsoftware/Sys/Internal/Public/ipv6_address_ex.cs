/*
 * Holds the IPv6 socket address nested in icmp6_echo_reply, packed with no padding between fields.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ipv6_address_ex {
  public Int16 Port;
  public int FlowInfo;
  /// <summary>
  /// Marshals Address inline as a fixed 16-byte field, the length of an IPv6 address.
  /// </summary>
  [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
  public byte[] Address;
  public uint ScopeID;
}

} // end of namespace
