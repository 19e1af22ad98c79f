namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Field order follows the native service-entry record; aliases points to the native alias list.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal struct servent {
  public String name;
  public IntPtr aliases;
  public short port;
  public String protocol;
}

} // end of namespace
