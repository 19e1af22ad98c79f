using App.CertificateStorage;
namespace PdfSigning2
{
  /// <summary>
  /// Reads a window of a source stream: it optionally seeks to a start and then returns at most a
  /// set number of bytes.
  /// </summary>
  internal class LimitedStream : App.CertificateStorage.StreamAdapter
  {
    //
    // ******************************************************************************
    // Private and internal members
    // ******************************************************************************
    //
    /// <summary>
    /// The underlying input stream
    /// </summary>
    private App.CertificateStorage.StreamAdapter source;
    /// <summary>
    /// The number of bytes left to read
    /// </summary>
    private long remaining = 0;
    /// <summary>
    /// This is non-null if the stream was never able to position
    /// the stream at the head -- in which case an IOException will
    /// be thrown when "read" is called.
    /// </summary>
    private System.IO.IOException seekError = null;

    //   
    // ******************************************************************************
    // Constructors
    // ******************************************************************************
    //
    /// <summary>
    /// Creates a new <b>LimitedStream</b> object with the specified source stream,
    /// start position and length.
    /// </summary>
    /// <param name="input">The input stream to bound
    /// </param>
    /// <param name="start">The start position of the boundary
    /// </param>
    /// <param name="len">The length of the stream
    /// </param>
    internal LimitedStream(App.CertificateStorage.StreamAdapter input,
           long start,
           long len) :
      this(input, start, len, true)
    { }

    /// <summary>
    /// Indicates if the underlying stream should be closed on close
    /// </summary>
    private bool closeSource = true;

    /// <summary>
    /// Creates a new <b>LimitedStream</b> object with the specified source stream,
    /// start position and length.
    /// </summary>
    /// <param name="input">The input stream to bound
    /// </param>
    /// <param name="start">The start position of the boundary
    /// </param>
    /// <param name="len">The length of the stream
    /// </param>
    /// <param name="shouldClose">Indicates if the underlying stream should be closed on close
    /// </param>
    internal LimitedStream(App.CertificateStorage.StreamAdapter input,
           long start,
           long len,
           bool shouldClose)
    {
      source = input;
      try
      {
        // A failed or short seek is not thrown here. It is stored and thrown on the first read, so
        // the constructor never fails.
        if (input.Seek(start) != start)
        {
          seekError = new System.IO.IOException();
        }
      }
      catch (System.IO.IOException e)
      {
        seekError = e;
      }
      remaining = len;
      closeSource = shouldClose;
    }

    /// <summary>
    /// Creates a new <b>LimitedStream</b> object with the specified source stream
    /// and length.
    /// </summary>
    /// <param name="input">The input stream to bound
    /// </param>
    /// <param name="len">The length of the stream, or -1 to indicate end of stream
    /// </param>
    internal LimitedStream(App.CertificateStorage.StreamAdapter input,
           long len)
    {
      source = input;
      remaining = len;
    }
    /// <summary>
    /// Reads up to the requested number of bytes into the buffer.
    /// </summary>
    public override int Read(byte[] data,
                int offset,
                int count)
    {
      {
        // The count is clamped to the space left in the array, so a large count cannot write past
        // its end.
        if (offset + count > data.Length)
        {
          count = data.Length - offset;
        }
      }
      int i;
      int len = count;
      // Bytes are read one at a time so the remaining limit is checked for each byte. The result
      // is 0, not -1, when nothing is left.
      for (i = 0; i < len; i++)
      {
        {
          int j = ReadByte();
          if (j == -1)
          {
            break;
          }
          data[offset++] = ((byte)j);
        }
      }
      return i;
    }

    /// <summary>
    /// Reads one byte from the underlying stream while the limit allows it.
    /// </summary>
    /// <returns>The byte read, or -1 when the limit is reached
    /// </returns>
    /// <exception cref="System.IO.IOException">If the stream could not be positioned
    /// </exception>
    public override int ReadByte()
    {
      if (seekError != null)
        throw seekError;
      // A length of -1 means no limit; bytes pass through until the source ends.
      if (remaining == -1)
      {
        return source.ReadByte();
      }
      // remaining is lowered before the read, so a source that ends early still uses up the limit.
      if (remaining > 0)
      {
        remaining--;
        return source.ReadByte();
      }
      return -1;
    }

    /// <summary>
    /// Closes the underlying stream if requested.
    /// </summary>
    public override void Close()
    {
      // When shouldClose was false the source stays open for its owner; only the first constructor
      // sets it to true.
      if (closeSource)
        source.Close();
    }
  }
}
