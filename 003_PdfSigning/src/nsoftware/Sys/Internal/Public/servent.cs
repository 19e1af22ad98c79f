namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// Field order follows the native service-entry record; the aliases pointer is held as an int here.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
internal struct servent {
  public String name;
  public int aliases;
  public short port;
  public String protocol;
}

} // end of namespace
