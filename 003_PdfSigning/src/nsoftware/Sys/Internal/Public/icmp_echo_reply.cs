/*
 * Describes one IPv4 echo reply; the address is a single 32-bit int, and Options nests IP option
 * settings by value.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal struct icmp_echo_reply {
  public int Address;
  public int Status;
  public int RoundTripTime;
  public Int16 DataSize;
  public Int16 Reserved;
  public IntPtr Data;
  public ip_option_information Options;
}

} // end of namespace
