/*
 * Holds the IP option settings nested in icmp_echo_reply.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal struct ip_option_information {
  public byte Ttl;
  public byte Tos;
  public byte Flags;
  /// <summary>
  /// Byte count of the buffer at OptionsData.
  /// </summary>
  public byte OptionsSize;
  public IntPtr OptionsData;
}

} // end of namespace
