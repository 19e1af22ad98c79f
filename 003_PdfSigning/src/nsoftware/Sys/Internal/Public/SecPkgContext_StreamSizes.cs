/*
 * Reports per-message sizes: header and trailer overhead, the largest message body, buffer count
 * and block size.
 */
namespace nsoftware.Sys.Internal.Public {
using System.ComponentModel;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal struct SecPkgContext_StreamSizes {
  public int cbHeader;
  public int cbTrailer;
  public int cbMaximumMessage;
  public int cBuffers;
  public int cbBlockSize;
}

} // end of namespace
