/*
 * Provides a write-only file stream opened through TempFile, a read-only forward-only Stream fed
 * one byte at a time by overridable hooks, and a 32-bit FNV-1a string hash. Opening failures in
 * the file stream all surface as IOException. The stream pulls bytes from NextByte until it
 * returns -1, and reports its length from ComputeLength. The rest of the code declares callback,
 * digest, buffer and writer contracts and a cipher-mode enum, with no shared state between any of
 * these pieces.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Security.Cryptography;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys;

#nullable enable

namespace App.CertificateStorage {
  internal class FileHandleStream : StreamAdapter {

    /// <summary>
    /// Chains to the path overload with append false, so the file is opened with FileMode.Create
    /// and any existing content is truncated.
    /// </summary>
    internal FileHandleStream(TempFile file) : this( file.GetFilePath(), false) {
    }
    
    internal FileHandleStream(TempFile file, bool append) : this( file.GetAbsolutePath(), append) {
    }
    
    internal FileHandleStream(string path) : this( path, false) {
    }
    
    internal FileHandleStream(string path, bool append) : this( path, append, FileShare.None) {
    }
    
    /// <summary>
    /// Every overload ends here: the stream is opened write-only, appending when append is true and
    /// creating or truncating otherwise.
    /// </summary>
    internal FileHandleStream(string path, bool append, FileShare share) {
      try {
        baseStream = TempFile.OpenStream( path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, share);
      } catch (Exception ex) {
        // Whatever exception opening throws, it is rethrown as an IOException with the same
        // message and the original as the inner exception, so callers need only catch IOException.
        throw new IOException(ex.Message, ex);
      } // end try-catch
    } // end FileHandleStream() 

  }
}

namespace App.CertificateStorage {
  internal interface IFileFilter {
    bool Accepts(TempFile file); 
  } // end IFileFilter
  
  /// <summary>
  /// Subclasses supply data by overriding NextByte, which returns a byte value or -1 at end, and
  /// ComputeLength. Both base versions return 0, so an instance that overrides neither yields zeros
  /// and never reaches end.
  /// </summary>
  internal class ByteSourceStream : Stream {

    // Properties

    public override bool CanRead {
      get {
        return true;
      }
    }

    public override bool CanSeek {
      get {
        return false;
      }
    }
    
    public override bool CanWrite {
      get {
        return false;
      }
    }
    
    public override void Flush() {
      // flush is n/a
    }
    
    public override long Length {
      get {
        return ComputeLength();
      }
    }

    public override long Position {
      get {
        throw new NotSupportedException();
      }

      set {
        throw new NotSupportedException();
      }
    }

    // Methods
    
    public override int Read(byte[] array, int offset, int count) {
      if (array == null) {
        throw new NullReferenceException();
      } // end if
      
      // Rejects a negative offset or count and any request that would run past the array end. For
      // example, with a 10-byte array and offset 8, a count of 3 exceeds the 2 bytes left and
      // throws.
      if ((offset < 0) || (count < 0) || (count > (array.Length - offset))) {
        throw new IndexOutOfRangeException();
      } // end if
      
      if (count == 0) {
        return 0;
      } // end if
      
      // The first byte is read outside the try block, so an IOException here reaches the caller
      // instead of being swallowed.
      int nextInt = NextByte();
      // End of data is reported as 0 when nothing has been read, following the usual Stream
      // contract, so callers looping on "> 0" or "!= 0" stop there.
      if (nextInt == -1) {
        return 0;
      }
      
      array[offset] = (byte) nextInt;
      int index = 1;
      // After at least one byte is stored, an IOException ends the loop quietly, so the bytes
      // already read are still returned.
      try {
        for (; index < count; index++) {
          nextInt = NextByte();
          if (nextInt == -1) {
            break;
          }
          
          array[offset + index] = (byte) nextInt;
        }
      } catch (IOException) {
      }

      // index counts the bytes stored. If NextByte yields 5, 6 and then -1 for a count of 4,
      // array[offset] and array[offset+1] receive 5 and 6, and 2 is returned.
      return index;
    } // end Read()
    
    public override long Seek(long offset, SeekOrigin origin) {
      throw new NotSupportedException();
    }
    
    public override void SetLength(long i) {
      throw new NotSupportedException();
    }
    
    public override void Write(byte[] array, int offset, int count) {
      throw new NotSupportedException();
    }
    
    public virtual int ComputeLength() {
      return 0;
    }
    
    public virtual int NextByte() {
      return 0;
    }
    
    public override int ReadByte() {
      // Returns NextByte unchanged, so -1 signals end of data as Stream.ReadByte expects.
      return NextByte();
    }
  }
}

/// <summary>
/// Computes 32-bit FNV-1a: start from the offset basis, XOR in each character, then multiply by the
/// FNV prime, with uint overflow wrapping modulo 2^32 in an unchecked context.
/// </summary>
internal sealed class Fnv1aHash {

  internal static uint ComputeHash(string text) {
    uint hash = default;
    // A null string yields 0 while an empty string yields the offset basis 2166136261, so the two
    // hash differently.
    if (text != null) {
      hash = 2166136261u;
      for (int index = 0; index < text.Length; index++) {
        // Each UTF-16 char is XORed as a whole rather than byte by byte. For "a" (97) the result
        // is 0xE40C292C.
        hash = (text[index] ^ hash) * 16777619u;
      }
    }
    return hash;
  } // end ComputeHash()
}

namespace PdfSigning {

  public interface IMessageEvents
  {
    void ReportNote(int certType, string certData);
    void ReportWarn(int errorCode, string description);
    void ReportLine(int code, string name, string text);
  } // end interface IMessageEvents
}

namespace PdfSigning {

  internal delegate object ObjectTransform(object value);
}


namespace App.CertificateStorage {
  internal interface IFileNameFilter {
    bool Matches(TempFile file, string name); 
  } // end IFileNameFilter
}

namespace PdfSigning {

  internal interface IMessageSink {
    void ReportError(int code, string description);
    void ReportWarning(string message);
    void ReportInfo(string message);
  } // end IMessageSink

  /// <summary>
  /// Specifies the block cipher mode used in symmetric key encryption.
  /// </summary>
  public enum BlockCipherMode {

    /// <summary>
    /// No member has the value 0, so a default-initialized BlockCipherMode matches none of the
    /// named modes.
    /// </summary>
    CBC = 1,
    ECB = 2,
    OFB = 3,
    CFB = 4,
    CTS = 5,
    CTR = 6,
    XTS = 7,
  }

  public interface IDigestSink {
    void Update(string text); 
    void UpdateRange(byte[] buffer, int offset, int count, bool final); 
    void Finish(); 
    byte[] GetHash(); 
    IDigestSink Clone(); 
  } // end interface IDigestSink

  internal interface IByteBuffer {
    void Write(byte[] buffer, int offset, int count); 
    byte[] ToArray(); 
    long GetLength(); 
  } // end interface IByteBuffer

  public interface IStreamWriter
  {
    void WriteNamed(string name, byte[] data);
    void WriteRange(byte[] buffer, int offset, int count, bool final);
    void FlushAll();
    byte[]? ReadAll();
  } // end interface IStreamWriter

  public interface IAsyncWriter {
    Task WriteAsync(byte[] buffer, int offset, int count); // AsyncRW
  } // end IAsyncWriter

  /// <summary>
  /// Each write or read operation comes as a synchronous method and a Task-returning twin with the
  /// same parameters; OpenFile has no async twin.
  /// </summary>
  public interface IAsyncStreamOps {
    void WriteBytes(byte[] buffer, int offset, int count, bool final); 
    Task WriteBytesAsync(byte[] buffer, int offset, int count, bool final); // AsyncRW
    void WriteChunk(byte[] buffer, int offset, int count, bool final); 
    Task WriteChunkAsync(byte[] buffer, int offset, int count, bool final); // AsyncRW
    void Append(byte[] buffer, int offset, int count, bool final); 
    Task AppendAsync(byte[] buffer, int offset, int count, bool final); // AsyncRW
    void ReadChunk(byte[] buffer, int offset, int count, bool final); 
    Task ReadChunkAsync(byte[] buffer, int offset, int count, bool final); // AsyncRW
    void OpenFile(string path); 
  } // end interface IAsyncStreamOps
}
