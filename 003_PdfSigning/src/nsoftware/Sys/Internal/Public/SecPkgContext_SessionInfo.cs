/*
 * Carries session flags and a session identifier.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal struct SecPkgContext_SessionInfo {
  public UInt32 dwFlags;
  /// <summary>
  /// Byte count of the buffer at rgbSessionid.
  /// </summary>
  public UInt32 cbSessionId;
  public IntPtr rgbSessionid;
}

} // end of namespace
