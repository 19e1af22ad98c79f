/*
 * Event data carrying a progress number and a completion flag.
 */
using System;

namespace PdfSigning {
  internal class ResultEventArgs : EventArgs {
    public int Progress;

    public bool IsComplete;
  }
}
