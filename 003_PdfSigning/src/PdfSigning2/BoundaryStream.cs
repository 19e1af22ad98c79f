namespace PdfSigning2
{
  /// <summary>
  /// A stream that reads MIME encoded data up to a boundary.
  /// </summary>
  internal class BoundaryStream : App.CertificateStorage.StreamAdapter
  {
    //  
    // ******************************************************************************
    // Private and internal members
    // ******************************************************************************
    //
    /// <summary>
    /// The underlying reader.
    /// </summary>
    private App.CertificateStorage.StreamAdapter source;
    /// <summary>
    /// The boundary to look for.
    /// </summary>
    private byte[] boundary;
    /// <summary>
    /// The size of the internal buffers
    /// </summary>
    private const int BufferSize = 20000;
    /// <summary>
    /// The total number of bytes read from the underlying stream.
    /// </summary>
    private int totalRead = 0;
    /// <summary>
    /// The position character in the buffer.
    /// </summary>
    private int position;
    /// <summary>
    /// A position that is certain to be a safe distance from the buffer.
    /// </summary>
    private int safePosition;
    /// <summary>
    /// The number of characters returned from the stream.
    /// </summary>
    private int bufferEnd;
    /// <summary>
    /// Represents an IO exception if one was generated.
    /// </summary>
    internal System.IO.IOException readError = null;
    /// <summary>
    /// Indicates that the boundary has been encountered.
    /// </summary>
    private bool boundaryFound = false;
    /// <summary>
    /// Indicates (if true) that the underlying stream may still have data.
    /// </summary>
    private bool hasMoreData = true;
    /// <summary>
    /// The current size of the buffer.
    /// </summary>
    private int bufferSize = BufferSize;
    /// <summary>
    /// The index into the buffer where the boundary has been found.  If the boundary
    /// was not found, set it to one beyond the current size of the buffer.
    /// </summary>
    private int boundaryIndex = BufferSize + 1;
    //
    /// <summary>
    /// The read buffer.
    /// </summary>
    private byte[] buffer = new byte[BufferSize];
    /// <summary>
    /// A boolean that indicates if the final boundary should be checked for terminating
    /// characters.
    /// </summary>
    private bool strictBoundary = false;
    //  
    // ******************************************************************************
    // Constructors
    // ******************************************************************************
    //
    /// <summary>
    /// Instantiates a new <b>BoundaryStream</b> object with the specified reader.
    /// </summary>
    internal BoundaryStream(App.CertificateStorage.StreamAdapter input,
          byte[] boundary)
    {
      source = input;
      this.boundary = boundary;
    }

    /// <summary>
    /// Scans the buffer for the boundary.
    /// </summary>
    private void FindBoundary()
    {
      // safePosition is the first index at which a boundary could start but not fully fit in the
      // filled part of the buffer; reading up to it never hides a split boundary. With 100 bytes
      // filled and a 10-byte boundary it is 91.
      safePosition = bufferEnd - boundary.Length + 1;
      int i = position;
      while (true)
      {
        // The search starts at the current read position, so boundaries already consumed are never
        // found again.
        i = ByteBuffer2.IndexOf(buffer, boundary, i, bufferEnd);
        // Without strict mode the first match wins. A match whose next byte lies past the filled
        // part is decided after a refill; at end of data it is accepted.
        if (false == strictBoundary || -1 == i)
        {
          break;
        }
        if (bufferEnd <= (i + boundary.Length))
        {
          if (hasMoreData)
          {
            safePosition = i;
            i = -1;
          }
          break;
        }
        byte j = buffer[i + boundary.Length];
        // In strict mode a match counts only when followed by '-', CR, LF, space or tab. Otherwise
        // the boundary text is data that merely begins with the boundary.
        if ('-' == j || '\r' == j || '\n' == j || ' ' == j || '\t' == j)
        {
          break;
        }
        // Skips past the rejected match so the search continues after it instead of finding it
        // again.
        i += boundary.Length;
      }
      // "Not found" is kept as bufferEnd + 1, an index that position can never equal while reading
      // the filled part.
      boundaryIndex = i != -1 ? i : (bufferEnd + 1);
    }

    /// <summary>
    /// Indicates if the final boundary should be treated as the end of the file or not
    /// </summary>
    /// <param name="check">Should the end of the file be checked or not
    /// </param>
    public void SetStrictBoundary(bool check)
    {
      strictBoundary = check;
    }

    /// <summary>
    /// Changes the boundary for the stream
    /// </summary>
    /// <param name="newBoundary">The boundary to scan for
    /// </param>
    public void ChangeBoundary(byte[] newBoundary)
    {
      boundaryFound = false;
      boundary = newBoundary;
      // A new boundary may be longer than the bytes left, so the rest is moved to the front and
      // refilled before the search.
      if (position + newBoundary.Length > bufferEnd)
      {
        ShiftBuffer();
      }
      FindBoundary();
    }

    /// <summary>
    /// Shifts the array.
    /// </summary>
    private void ShiftBuffer()
    {
      // The unread tail is moved to index 0 and the space behind it is refilled, so unread bytes
      // are never lost. safePosition is moved by the same amount to stay aligned.
      int i = bufferEnd - position;
      App.CertificateStorage.ArrayUtil.Copy(buffer, position, buffer, 0, i);
      safePosition -= position;
      position = 0;
      try
      {
        int j = source.Read(buffer, i, bufferSize - i);
        // The source returns -1 at end of data. That is turned into zero new bytes so bufferEnd
        // and totalRead stay correct.
        hasMoreData = !(j == -1);
        if (hasMoreData == false)
          j = 0;
        bufferEnd = i + j;
        totalRead += j;
      }
      catch (System.IO.IOException e)
      {
        // The error is stored, not thrown, and is raised by the next ReadByte or Read call.
        readError = e;
      }
    }

    /// <summary>
    /// Expands the array.
    /// </summary>
    private void ExpandBuffer(int newSize)
    {
      int i = bufferEnd - position;
      byte[] tmpBuf = buffer;
      // The buffer only grows here. bufferSize is updated too, so later shifts refill up to the
      // larger size.
      buffer = new byte[bufferSize = newSize];
      App.CertificateStorage.ArrayUtil.Copy(tmpBuf, position, buffer, 0, i);
      position = 0;
      try
      {
        int j = source.Read(buffer, i, newSize - i);
        hasMoreData = !(j == -1);
        if (hasMoreData == false)
          j = 0;
        bufferEnd = i + j;
        totalRead += j;
      }
      catch (System.IO.IOException e)
      {
        readError = e;
      }
    }

    /// <summary>
    /// All the methods below this point are standard
    /// Streams methods.
    /// </summary>
    public override int ReadByte()
    {
      // An error stored by a refill is raised on every later call.
      if (readError != null)
        throw readError;
      int d;
      // After the source ends the buffer is drained byte by byte without any boundary check.
      if (hasMoreData == false)
      {
        if (position >= bufferEnd)
        {
          return (-1);
        }
        return buffer[position++];
      }
      // Reaching the boundary consumes it, finds the next one and returns -2 instead of a byte, so
      // callers can tell the boundary from end of data (-1).
      if (position == boundaryIndex)
      {
        position += boundary.Length;
        FindBoundary();
        boundaryFound = true;
        return -2;
      }
      // Reading past safePosition could miss a boundary split across refills, so the buffer is
      // shifted first and the read is retried.
      if (position >= safePosition)
      {
        ShiftBuffer();
        FindBoundary();
        return ReadByte();
      }
      // Masking keeps the result in 0..255, apart from the -1 and -2 signals.
      d = buffer[position++] & 0xff;
      return d;
    }

    public bool IsBoundaryFound()
    {
      return boundaryFound;
    }

    public override int Read(byte[] data,
                 int offset,
                 int count)
    {
      if (readError != null)
        throw readError;
      // Once the source is drained, Read returns -1 when nothing is left instead of 0, matching
      // ReadByte.
      if (hasMoreData == false)
      {
        int len = count < (bufferEnd - position) ? count : (bufferEnd - position);
        if (len == 0)
        {
          return (-1);
        }
        App.CertificateStorage.ArrayUtil.Copy(buffer, position, data, offset, len);
        position += len;
        return len;
      }
      if (position == boundaryIndex)
      {
        position += boundary.Length;
        FindBoundary();
        boundaryFound = true;
        return -2;
      }
      // The read stops right before a boundary inside the filled data. The next call then returns
      // -2.
      if ((position + count) >= boundaryIndex
        && boundaryIndex < bufferEnd)
      {
        int len = boundaryIndex - position;
        App.CertificateStorage.ArrayUtil.Copy(buffer, position, data, offset, len);
        position = boundaryIndex;
        return len;
      }
      // The request plus a whole boundary must fit in the buffer; otherwise the buffer grows to
      // count + boundary length and the call is retried.
      if ((position + count + boundary.Length) > bufferEnd)
      {
        ExpandBuffer(count + boundary.Length);
        FindBoundary();
        return Read(data, offset, count);
      }
      // The same split-boundary guard as in ReadByte, for a block read.
      if ((position + count) > safePosition)
      {
        ShiftBuffer();
        FindBoundary();
        return Read(data, offset, count);
      }
      App.CertificateStorage.ArrayUtil.Copy(buffer, position, data, offset, count);
      position += count;
      return count;
    }

    public string ReadString(HeaderFolder decoder)
    {
      byte[] data = new byte[BufferSize];
      ByteBuffer2 sb = new ByteBuffer2();
      try
      {
        int l;
        // Both -1 (end of data) and -2 (boundary) end the loop, so only data before the boundary
        // is collected.
        while ((l = Read(data)) >= 0)
        {
          sb.Append(data, 0, l);
        }
        return decoder.Decode(sb.ToArray());
      }
      catch (System.IO.IOException e)
      {
        throw new EngineException(e);
      }
    }

    /// <summary>
    /// Retrieves the entire contents from the stream up to the boundary as bytes.
    /// </summary>
    /// <returns>The contents of the stream.
    /// </returns>
    /// <exception cref="EngineException"> If a general exception occurred.
    /// </exception>
    public byte[] ReadAllBytes()
    {
      byte[] data = new byte[BufferSize];
      ByteBuffer2 sb = new ByteBuffer2();
      try
      {
        int l;
        while ((l = Read(data)) >= 0)
        {
          sb.Append(data, 0, l);
        }
        return sb.ToArray();
      }
      catch (System.IO.IOException e)
      {
        throw new EngineException(e);
      }
    }

    internal long GetPosition()
    {
      // This gives the stream offset of the next unread byte: bytes pulled from the source minus
      // those still waiting in the buffer.
      return (totalRead - (bufferEnd - position));
    }

    /// <summary>
    /// Returns the total number of bytes read from the stream so far.
    /// </summary>
    internal long GetTotalRead()
    {
      return (long)totalRead;
    }

    /// <summary>
    /// Skips the contents of the stream up to the boundary or the end of the stream.
    /// </summary>
    /// <returns>True if reading stopped at the boundary.
    /// </returns>
    /// <exception cref="EngineException"> If the stream could not be read.
    /// </exception>
    internal bool ReadToBoundary()
    {
      byte[] data = new byte[BufferSize];

      int l;

      try
      {
        do
        {
          l = Read(data);
        } while (l >= 0);
      }
      catch (System.IO.IOException)
      {
        throw new EngineException(PdfConstants.ErrorCannotReadFile, "Could not read file.");
      }
      // Returns true only when the loop ended on the -2 boundary signal, not on end of data.
      return (l == -2);
    }
    /// <summary>
    /// Closes the underlying stream.
    /// </summary>
    public override void Close()
    {
      source.Close();
    }
  }
}
