/*
 * Wraps another ByteStream and turns the bytes read from it into Base64 text, served one byte at a
 * time through the Stream read methods. ReadByte hands out bytes from _outputBuffer and, once it
 * is drained, calls FillBuffer. FillBuffer reads up to 196608 raw bytes from _inner, encodes every
 * complete 3-byte group as four alphabet characters and inserts CR LF after every 76 output
 * characters. Up to two trailing bytes are held in _remainder and placed in front of the next
 * read. Padding with '=' is written only when a fill sees fewer than three bytes in total. Read
 * and the four-argument ReadAsync both loop over ReadByte, so they share one buffer and one line
 * state.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
namespace PdfSigning {
  internal class Base64EncodeStream : ByteStream {
    /// <summary>
    /// Maps a 6-bit index (0 to 63) to its output character; filled once by the static constructor.
    /// </summary>
    private static char[] _alphabet;

    /// <summary>
    /// Sized for one fill: 196608 input bytes give 65536 groups, or 262144 characters, plus 2 bytes
    /// of CR LF for each of the 3449 full 76-character lines, so 269042 bytes, which fits in
    /// 327680.
    /// </summary>
    private byte[] _outputBuffer = new byte[327680];

    /// <summary>
    /// _position is the next byte to hand out and _length the count of valid encoded bytes;
    /// ReadByte refills when _position reaches _length.
    /// </summary>
    private int _position;

    private int _length;

    /// <summary>
    /// Holds the 0 to 2 input bytes left over after the last complete group; they are copied to the
    /// front of the next input chunk, so a group never straddles two fills.
    /// </summary>
    private byte[] _remainder = new byte[0];

    /// <summary>
    /// Counts the characters on the current output line and persists across fills; it grows in
    /// steps of 4, so the == 76 test hits exactly after 19 groups.
    /// </summary>
    private int _lineLength;

    private ByteStream _inner;

    /// <summary>
    /// Fills the standard Base64 alphabet in index order: A-Z for 0-25, a-z for 26-51, 0-9 for
    /// 52-61, then '+' and '/'.
    /// </summary>
    static Base64EncodeStream() {
      Base64EncodeStream._alphabet = new char[64];
      int index = 0;
      Base64EncodeStream._alphabet[index++] = 'A';
      Base64EncodeStream._alphabet[index++] = 'B';
      Base64EncodeStream._alphabet[index++] = 'C';
      Base64EncodeStream._alphabet[index++] = 'D';
      Base64EncodeStream._alphabet[index++] = 'E';
      Base64EncodeStream._alphabet[index++] = 'F';
      Base64EncodeStream._alphabet[index++] = 'G';
      Base64EncodeStream._alphabet[index++] = 'H';
      Base64EncodeStream._alphabet[index++] = 'I';
      Base64EncodeStream._alphabet[index++] = 'J';
      Base64EncodeStream._alphabet[index++] = 'K';
      Base64EncodeStream._alphabet[index++] = 'L';
      Base64EncodeStream._alphabet[index++] = 'M';
      Base64EncodeStream._alphabet[index++] = 'N';
      Base64EncodeStream._alphabet[index++] = 'O';
      Base64EncodeStream._alphabet[index++] = 'P';
      Base64EncodeStream._alphabet[index++] = 'Q';
      Base64EncodeStream._alphabet[index++] = 'R';
      Base64EncodeStream._alphabet[index++] = 'S';
      Base64EncodeStream._alphabet[index++] = 'T';
      Base64EncodeStream._alphabet[index++] = 'U';
      Base64EncodeStream._alphabet[index++] = 'V';
      Base64EncodeStream._alphabet[index++] = 'W';
      Base64EncodeStream._alphabet[index++] = 'X';
      Base64EncodeStream._alphabet[index++] = 'Y';
      Base64EncodeStream._alphabet[index++] = 'Z';
      Base64EncodeStream._alphabet[index++] = 'a';
      Base64EncodeStream._alphabet[index++] = 'b';
      Base64EncodeStream._alphabet[index++] = 'c';
      Base64EncodeStream._alphabet[index++] = 'd';
      Base64EncodeStream._alphabet[index++] = 'e';
      Base64EncodeStream._alphabet[index++] = 'f';
      Base64EncodeStream._alphabet[index++] = 'g';
      Base64EncodeStream._alphabet[index++] = 'h';
      Base64EncodeStream._alphabet[index++] = 'i';
      Base64EncodeStream._alphabet[index++] = 'j';
      Base64EncodeStream._alphabet[index++] = 'k';
      Base64EncodeStream._alphabet[index++] = 'l';
      Base64EncodeStream._alphabet[index++] = 'm';
      Base64EncodeStream._alphabet[index++] = 'n';
      Base64EncodeStream._alphabet[index++] = 'o';
      Base64EncodeStream._alphabet[index++] = 'p';
      Base64EncodeStream._alphabet[index++] = 'q';
      Base64EncodeStream._alphabet[index++] = 'r';
      Base64EncodeStream._alphabet[index++] = 's';
      Base64EncodeStream._alphabet[index++] = 't';
      Base64EncodeStream._alphabet[index++] = 'u';
      Base64EncodeStream._alphabet[index++] = 'v';
      Base64EncodeStream._alphabet[index++] = 'w';
      Base64EncodeStream._alphabet[index++] = 'x';
      Base64EncodeStream._alphabet[index++] = 'y';
      Base64EncodeStream._alphabet[index++] = 'z';
      Base64EncodeStream._alphabet[index++] = '0';
      Base64EncodeStream._alphabet[index++] = '1';
      Base64EncodeStream._alphabet[index++] = '2';
      Base64EncodeStream._alphabet[index++] = '3';
      Base64EncodeStream._alphabet[index++] = '4';
      Base64EncodeStream._alphabet[index++] = '5';
      Base64EncodeStream._alphabet[index++] = '6';
      Base64EncodeStream._alphabet[index++] = '7';
      Base64EncodeStream._alphabet[index++] = '8';
      Base64EncodeStream._alphabet[index++] = '9';
      Base64EncodeStream._alphabet[index++] = '+';
      Base64EncodeStream._alphabet[index++] = '/';
    }

    public Base64EncodeStream(ByteStream inner) {
      _inner = inner;
    }

    /// <summary>
    /// Returns -1, not 0, when the first ReadByte finds no more output. Once one byte is stored, an
    /// IOException from a later ReadByte ends the loop and the count already copied is returned; an
    /// IOException on the first byte propagates.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
      int value = ReadByte();
      if (value == -1) {
        return -1;
      }
      buffer[offset] = (byte)value;
      int read = 1;
      try {
        for (; read < count; read++) {
          value = ReadByte();
          if (value == -1) {
            break;
          }
          buffer[offset + read] = (byte)value;
        }
      } catch (IOException) {
      }
      return read;
    }

    /// <summary>
    /// Same contract as Read, -1 at the end and a partial count on a later IOException; it
    /// completes synchronously through ReadByte and FillBuffer.
    /// </summary>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) {
      int value = ReadByte();
      if (value == -1) {
        return -1;
      }
      buffer[offset] = (byte)value;
      int read = 1;
      try {
        while (read < count) {
          value = ReadByte();
          if (value == -1)
            break;
          buffer[offset + read] = (byte)value;
          read++;
        }
      } catch (IOException) {
      }
      return read;
    }

    /// <summary>
    /// Async counterpart of FillBuffer with the same output: it awaits _inner._GvG for input and
    /// packs each group into a 24-bit integer before slicing, writing through the local Emit and
    /// EndQuad helpers.
    /// </summary>
    private async Task EncodeBufferAsync() {
      byte[] chunk = new byte[196608];
      System.Array.Copy(_remainder, 0, chunk, 0, _remainder.Length);
      int received = await _inner._GvG(chunk, _remainder.Length, chunk.Length - _remainder.Length);
      // A negative count from the inner read is treated as zero, so only the carried remainder is
      // encoded then.
      int available = Math.Max(received, 0) + _remainder.Length;
      _position = 0;
      _length = 0;
      int fullGroups = available / 3;
      // Keeps available % 3 trailing bytes; for example, 10 available bytes give 3 full groups and
      // a 1-byte remainder taken from index 9.
      _remainder = new byte[available % 3];
      System.Array.Copy(chunk, available - _remainder.Length, _remainder, 0, _remainder.Length);
      for (int group = 0; group < fullGroups; group++) {
        int at = group * 3;
        // For input 77, 97, 110 ('M', 'a', 'n') bits is 0x4D616E; its four 6-bit slices are 19,
        // 22, 5 and 46, which the alphabet maps to "TWFu".
        int bits = (chunk[at] << 16) | (chunk[at + 1] << 8) | chunk[at + 2];
        Emit((byte)_alphabet[bits >> 18 & 63]);
        Emit((byte)_alphabet[bits >> 12 & 63]);
        Emit((byte)_alphabet[bits >> 6 & 63]);
        Emit((byte)_alphabet[bits & 63]);
        EndQuad();
      }
      // Padding happens only when this fill held fewer than 3 bytes, for example when the inner
      // read returns 0 with 1 or 2 bytes carried over. One byte gives two characters plus "==",
      // two bytes give three plus "=". _remainder is then emptied, so the next empty read yields
      // no output.
      if (available < 3 && _remainder.Length != 0) {
        int tail = (_remainder[0] << 16) | (_remainder.Length == 2 ? _remainder[1] << 8 : 0);
        Emit((byte)_alphabet[tail >> 18 & 63]);
        Emit((byte)_alphabet[tail >> 12 & 63]);
        Emit(_remainder.Length == 2 ? (byte)_alphabet[tail >> 6 & 63] : (byte)'=');
        Emit((byte)'=');
        _remainder = new byte[0];
        EndQuad();
      }

      void Emit(byte value) {
        _outputBuffer[_length++] = value;
      }

      // Runs after every 4 characters; at 76 it appends the first byte of
      // SecurityProviderBase.CarriageReturnBytes and of LineFeedBytes and resets the count.
      void EndQuad() {
        _lineLength += 4;
        if (_lineLength == 76) {
          Emit(SecurityProviderBase.CarriageReturnBytes[0]);
          Emit(SecurityProviderBase.LineFeedBytes[0]);
          _lineLength = 0;
        }
      }
    }

    public override int Read(byte[] buffer) {
      return Read(buffer, 0, buffer.Length);
    }

    public override async Task<int> ReadAsync(byte[] buffer) {
      return await _GvG(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Refills only after every buffered byte has been handed out; if the refill encodes nothing
    /// (_length 0) the end is reached and -1 is returned. The &amp; 255 keeps the result in 0 to
    /// 255.
    /// </summary>
    public override int ReadByte() {
      if (_position >= _length) {
        FillBuffer();
        if (_length == 0) {
          return -1;
        }
      }
      return _outputBuffer[_position++] & 255;
    }

    /// <summary>
    /// Forwards to the wrapped stream; bytes already encoded in _outputBuffer are untouched.
    /// </summary>
    public override void Flush() {
      _inner.Flush();
    }

    /// <summary>
    /// Synchronous refill used by ReadByte: input is a fresh 196608-byte array with the carried
    /// remainder at its start and the inner read appended after it, so a 2-byte remainder leaves
    /// room for 196606 new bytes.
    /// </summary>
    private void FillBuffer() {
      byte[] input = new byte[196608];
      System.Array.Copy(_remainder, 0, input, 0, _remainder.Length);
      int read = _inner.Read(input, _remainder.Length, input.Length - _remainder.Length);
      int total = ((0 <= read) ? read : 0) + _remainder.Length;
      // Starts a new output window; ReadByte calls this only once every earlier byte has been
      // consumed.
      _length = _position = 0;
      int groups = total / 3;
      _remainder = new byte[total % 3];
      System.Array.Copy(input, total - _remainder.Length, _remainder, 0, _remainder.Length);
      for (int i = 0; i < groups; i++) {
        int start = i * 3;
        // Each group splits into four 6-bit indexes: the top 6 bits of byte 0; the low 2 bits of
        // byte 0 (<< 4 & 48) plus the top 4 of byte 1; the low 4 of byte 1 (<< 2 & 60) plus the
        // top 2 of byte 2; the low 6 of byte 2.
        _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[input[start] >> 2 & 63];
        _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[(input[start] << 4 & 48) + (input[start + 1] >> 4 & 15)];
        _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[(input[start + 1] << 2 & 60) + (input[start + 2] >> 6 & 3)];
        _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[input[start + 2] & 63];
        _lineLength += 4;
        if (_lineLength == 76) {
          _outputBuffer[_length++] = SecurityProviderBase.CarriageReturnBytes[0];
          _outputBuffer[_length++] = SecurityProviderBase.LineFeedBytes[0];
          _lineLength = 0;
        }
      }
      if (total < 3 && _remainder.Length != 0) {
        // A single byte 77 ('M') gives indexes 19 and 16 (77 << 4 & 48), so "TQ=="; 61 is '='.
        if (_remainder.Length == 1) {
          _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[_remainder[0] >> 2 & 63];
          _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[_remainder[0] << 4 & 48];
          _outputBuffer[_length++] = 61;
          _outputBuffer[_length++] = 61;
        } else if (_remainder.Length == 2) {
          _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[_remainder[0] >> 2 & 63];
          _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[(_remainder[0] << 4 & 48) + (_remainder[1] >> 4 & 15)];
          _outputBuffer[_length++] = (byte)Base64EncodeStream._alphabet[_remainder[1] << 2 & 60];
          _outputBuffer[_length++] = 61;
        }
        _remainder = new byte[0];
        // The padded group counts as 4 characters toward the 76-character line.
        _lineLength += 4;
        if (_lineLength == 76) {
          _outputBuffer[_length++] = SecurityProviderBase.CarriageReturnBytes[0];
          _outputBuffer[_length++] = SecurityProviderBase.LineFeedBytes[0];
          _lineLength = 0;
        }
      }
    }
  }
}
