using System;
using System.Threading;

namespace PdfSigning2 {
  /// <summary>
  /// Bandwidth throttling of relayed connections: data passing in each direction is counted, and
  /// once a direction has moved its limit (bytes per second) the caller waits a second for each
  /// full limit counted.
  /// </summary>
  internal static class NativeInterop2 {
    /// <summary>
    /// Adds upload.Length to uploaded and download.Length to downloaded (null counts as nothing);
    /// a direction with a limit above zero then sleeps one second per limit reached and keeps only
    /// the remainder in its counter.
    /// </summary>
    internal static void ThrottleTransfer(byte[] upload, byte[] download, ref long uploaded, long uploadLimit, ref long downloaded, long downloadLimit) {
      uploaded += upload == null ? 0 : upload.Length;
      downloaded += download == null ? 0 : download.Length;
      int seconds = 0;
      if (uploadLimit > 0 && uploaded >= uploadLimit) {
        seconds = (int)Math.Max(seconds, uploaded / uploadLimit);
        uploaded %= uploadLimit;
      }
      if (downloadLimit > 0 && downloaded >= downloadLimit) {
        seconds = (int)Math.Max(seconds, downloaded / downloadLimit);
        downloaded %= downloadLimit;
      }
      if (seconds > 0) {
        Thread.Sleep(seconds * 1000);
      }
    }
  }
}
