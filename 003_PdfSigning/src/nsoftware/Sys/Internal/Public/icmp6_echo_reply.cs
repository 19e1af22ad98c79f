/*
 * Describes one IPv6 echo reply: the address, status, round-trip time and a pointer to reply data.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

/// <summary>
/// Pack = 1 leaves no padding between fields.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct icmp6_echo_reply {
  public ipv6_address_ex Address;
  public UInt32 Status;
  public UInt32 RoundTripTime;
  public IntPtr Data;
}

} // end of namespace
