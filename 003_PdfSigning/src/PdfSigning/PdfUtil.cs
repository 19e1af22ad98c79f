/*
 * Supplies static helpers for reading and writing PDF data in a signing component:
 * invariant-culture number text, name and text-string encoding, Flate compression with PNG
 * predictor undoing, byte copying in sync and async forms, objects linked into a document, PDF
 * dates, digest ids, big-endian integers, character flags and named colors. Decoding runs from
 * DecodeFlateStream through InflateBytes into UnfilterPng and PaethPredictor. Writing runs from
 * WriteFilteredStreamAsync through WriteStreamHeader, ApplyFlateFilterAsync and DeflateBytes, then
 * registers the stream and references it by a Tile. Static state is the invariantCulture field,
 * the lazily built colorTable and the public IsStrictMode flag.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// Has only static members, so calls share data only through static fields or through the
    /// buffers, streams and dictionaries that callers pass in.
    /// </summary>
    class PdfUtil
    {
        /// <summary>
        /// Used by IntToText, LongToText and DoubleToText so that number text does not depend on
        /// the current thread's culture.
        /// </summary>
        private static CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        public static void FinishBuffer(ByteBuffer2 buffer)
        {
            buffer.Finish();
        }
        /// <summary>
        /// Returns defaultValue when the buffer is empty or its bytes fail IsIntegerText, so
        /// ParseInt only sees an optional sign followed by digits. Example: the bytes "-12" give
        /// -12, while "1.5" gives the default.
        /// </summary>
        public static int ReadIntOrDefault(ByteBuffer2 buffer, int defaultValue)
        {
            if ((buffer.GetLength() == 0) || !IsIntegerText(buffer.ToArray()))
            {
                return defaultValue;
            }

            return buffer.ParseInt();
        }
        /// <summary>
        /// Convert.ToInt32 on a boxed enum returns its underlying numeric value. It throws
        /// OverflowException if that value does not fit in an int.
        /// </summary>
        public static int EnumToInt(Enum value)
        {
            return Convert.ToInt32(value);
        }
        /// <summary>
        /// Turns an enum value into a one-bit mask: a value of 3 yields 1 &lt;&lt; 3 = 8. C# uses
        /// only the low five bits of a shift count, so a value of 32 would give 1.
        /// </summary>
        public static int EnumToFlagMask(Enum value)
        {
            return (1 << Convert.ToInt32(value));
        }
        /// <summary>
        /// Writes the four bytes of value starting at offset, least significant first when
        /// littleEndian is true and most significant first otherwise. Example: 0x01020304 gives 04
        /// 03 02 01 or 01 02 03 04. offset through offset+3 must lie inside buffer, or the array
        /// access throws IndexOutOfRangeException.
        /// </summary>
        public static void WriteInt32Ordered(int value, bool littleEndian, byte[] buffer, int offset)
        {
            if (littleEndian)
            {
                buffer[(offset + 3)] = ((byte)(value >> 24));
                buffer[(offset + 2)] = ((byte)((value >> 16) & 255));
                buffer[(offset + 1)] = ((byte)((value >> 8) & 255));
                buffer[offset] = ((byte)(value & 255));
            }
            else
            {
                buffer[offset] = ((byte)(value >> 24));
                buffer[(offset + 1)] = ((byte)((value >> 16) & 255));
                buffer[(offset + 2)] = ((byte)((value >> 8) & 255));
                buffer[(offset + 3)] = ((byte)(value & 255));
            }
        }
        /// <summary>
        /// Accepts ASCII digits (48 to 57); only the first byte may instead be '+' (43) or '-'
        /// (45). An empty array is rejected up front. Example: "-42" passes, while "4-2" fails at
        /// index 1.
        /// </summary>
        public static bool IsIntegerText(byte[] text)
        {
            if (text.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < text.Length; i = (i + 1))
            {
                if (((text[i] < 48) || (text[i] > 57)) && ((i != 0) || ((text[0] != 43) && (text[0] != 45))))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns defaultValue for empty text, or when StringUtil.ParseNumber throws any
        /// exception, since the catch swallows everything. A parsed result is cast to int before it
        /// is returned.
        /// </summary>
        public static int ParseIntOrDefault(string text, int defaultValue)
        {
            int result = defaultValue;
            if (text.Length == 0)
            {
                return defaultValue;
            }

            try
            {
                result = (int)(StringUtil.ParseNumber(text));
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Null or empty text gives defaultValue, but text that is present and unparsable throws
        /// PdfException 1001 instead of falling back. NumberStyles.Any with the invariant culture
        /// accepts forms such as " 1,234.5 " or "1e3", with '.' as the decimal point.
        /// </summary>
        public static double ParseDoubleOrDefault(string text, double defaultValue)
        {
            double result;
            if (StringUtil.IsNullOrEmpty(text))
            {
                return defaultValue;
            }

            if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
            {
                throw new PdfException(1001, ("Error parsing double value [" + (text + "]."))
                );
            }

            return result;
        }
        /// <summary>
        /// Appends name one character at a time, keeping only the low byte of each char as code. A
        /// code whose Oids.CharFlags entry has any of the three lowest bits (mask 7) set is written
        /// as '#' plus StringUtil.ToHex text, left-padded with '0' when that text is shorter than
        /// two characters. Any other code is appended as itself.
        /// </summary>
        public static void WriteEscapedName(string name, ByteBuffer2 buffer)
        {
            int escapeMask = 7;
            for (int i = 0; i < name.Length; i = (i + 1))
            {
                int code = (name[i] & 255);
                if ((Oids.CharFlags[code] & escapeMask) > 0)
                {
                    buffer.AppendChar('#');
                    String hex = StringUtil.ToHex(code);
                    if (hex.Length < 2)
                    {
                        buffer.AppendChar('0');
                        buffer.AppendText(hex, 1);
                    }
                    else
                    {
                        buffer.AppendText(hex, 2);
                    }

                }
                else
                {
                    buffer.AppendChar((char)code);
                }
            }
        }
        public static string IntToText(int value)
        {
            return value.ToString(invariantCulture);
        }
        public static string LongToText(long value)
        {
            return value.ToString(invariantCulture);
        }
        /// <summary>
        /// Rounds to 12 decimals before testing for a whole number, so binary noise disappears.
        /// Example: 0.1 + 0.2 = 0.30000000000000004 rounds to 0.3, formats as "0.3000000000" and
        /// trims to "0.3". Math.Round uses banker's rounding at exact midpoints.
        /// </summary>
        public static string DoubleToText(double value)
        {
            value = Math.Round(value, 12);
            if (((double)(value) % 1) == 0)
            {
                return value.ToString("F0", invariantCulture);
            }

            // At most 10 decimals, with trailing zeros trimmed. Example: 1.25 becomes
            // "1.2500000000", then "1.25". These two format calls use the invariant culture, so the
            // decimal separator is always '.'.
            return value.ToString("F10", invariantCulture).TrimEnd('0');
        }
        /// <summary>
        /// Orders references by major first and minor second, returning -1, 0 or 1. Example: (minor
        /// 5, major 2) sorts after (minor 9, major 1) because major 2 exceeds 1, whatever the
        /// minors are.
        /// </summary>
        public static int CompareObjectRefs(int minor1, int major1, int minor2, int major2)
        {
            if (major1 > major2)
            {
                return 1;
            }

            if (major1 < major2)
            {
                return -1;
            }

            if (minor1 > minor2)
            {
                return 1;
            }

            if (minor1 < minor2)
            {
                return -1;
            }

            return 0;
        }
        /// <summary>
        /// Predictor values of 10 and above select the PNG row filters undone by UnfilterPng;
        /// DecodeFlateStream rejects every other value except 1.
        /// </summary>
        public static bool IsPngPredictor(int predictor)
        {
            return (predictor >= 10);
        }
        /// <summary>
        /// Reverses PNG row filtering on length bytes of data starting at offset. Each row is one
        /// filter-type byte followed by rowLength bytes. The filter type decides how each byte is
        /// rebuilt from its left neighbour (bpp bytes back), from the byte above kept in
        /// previousRow, or from both. colors must be 1 to 4, bitsPerComponent 1, 2, 4 or 8, and
        /// columns at least 1; otherwise PdfException 808 is thrown.
        /// </summary>
        public static byte[] UnfilterPng(byte[] data, int offset, int length, int columns, int colors, int bitsPerComponent)
        {
            if ((((colors < 1) || (colors > 4)) || (((((bitsPerComponent != 1) && (bitsPerComponent != 2)) && (bitsPerComponent != 4)) && (bitsPerComponent != 8)) || (columns < 1))))
            {
                throw new PdfException(808, "Invalid PNG data.");
            }

            // Bytes per row and per pixel are rounded up to whole bytes, and bpp is at least 1.
            // Example: columns 5, colors 3 and 8 bits give rowLength 15 and bpp 3. Columns 10,
            // colors 1 and 1 bit give rowLength 2 and bpp 1.
            int rowLength = ((((columns * colors) * bitsPerComponent) + 7) / 8);
            int bpp = (((colors * bitsPerComponent) + 7) / 8);
            // A trailing partial row is dropped. Example: with rowLength 5 each encoded row takes
            // 6 bytes, so a length of 20 is cut to 18. That yields three rows and an output of 15
            // bytes.
            if (((length % (rowLength + 1)) != 0))
            {
                length = ((length / (rowLength + 1)) * (rowLength + 1));
            }

            byte[] output = new byte[((length / (rowLength + 1)) * rowLength)];
            int outPos = 0;
            // previousRow starts as zeros, so the first row is decoded as if a row of zero bytes
            // lay above it.
            byte[] previousRow = new byte[rowLength];
            ArrayHelper.Fill<byte>(output, 0);
            ArrayHelper.Fill<byte>(previousRow, 0);
            // Each pass consumes exactly rowLength + 1 input bytes, so length reaches zero after
            // the last whole row. The filter type is read from data[offset] at the start of every
            // row.
            while ((length > 0))
            {
                int i;
                // Type 0 copies the bytes unchanged, and they become the next row's previous row.
                if ((data[offset] == 0))
                {
                    offset = (offset + 1);
                    for (i = 0; (i < rowLength); i = (i + 1))
                    {
                        output[(outPos + i)] = data[(offset + i)];
                        previousRow[i] = output[(outPos + i)];
                    }

                    offset = (offset + rowLength);
                    outPos = (outPos + rowLength);
                    length = (length - (rowLength + 1));
                    continue;
                }

                // Filter type 1 adds the byte one pixel to its left. Bytes of the first pixel have
                // no left neighbour and are copied as they are.
                if ((data[offset] == 1))
                {
                    offset = (offset + 1);
                    output[outPos] = data[offset];
                    previousRow[0] = output[outPos];
                    for (i = 1; (i < rowLength); i = (i + 1))
                    {
                        output[(outPos + i)] = ((byte)(data[(offset + i)] + ((i < bpp) ? 0 : output[((outPos + i) - bpp)])));
                        previousRow[i] = output[(outPos + i)];
                    }

                    offset = (offset + rowLength);
                    outPos = (outPos + rowLength);
                    length = (length - (rowLength + 1));
                    continue;
                }

                // Type 2 adds the byte directly above. previousRow[i] is read before it is
                // overwritten with the new value, so updating it in place loses nothing the row
                // still needs.
                if ((data[offset] == 2))
                {
                    offset = (offset + 1);
                    for (i = 0; (i < rowLength); i = (i + 1))
                    {
                        output[(outPos + i)] = ((byte)(data[(offset + i)] + previousRow[i]));
                        previousRow[i] = output[(outPos + i)];
                    }

                    offset = (offset + rowLength);
                    outPos = (outPos + rowLength);
                    length = (length - (rowLength + 1));
                    continue;
                }

                // Type 3 adds the floor of the average of the left byte and the byte above. The
                // sum is computed in int, so it cannot wrap before halving. Example: left 200 and
                // above 100 give 150, added to the raw byte modulo 256 through the byte cast. The
                // first byte has no left neighbour, so only half of the byte above is used.
                if ((data[offset] == 3))
                {
                    offset = (offset + 1);
                    output[outPos] = ((byte)((data[offset] & 255) + ((previousRow[0] & 255) >> 1)));
                    previousRow[0] = output[outPos];
                    for (i = 1; (i < rowLength); i = (i + 1))
                    {
                        output[(outPos + i)] = ((byte)((data[(offset + i)] & 255) + ((((i < bpp) ? 0 : (output[((outPos + i) - bpp)] & 255)) + (previousRow[i] & 255)) >> 1)));
                        previousRow[i] = output[(outPos + i)];
                    }

                    offset = (offset + rowLength);
                    outPos = (outPos + rowLength);
                    length = (length - (rowLength + 1));
                    continue;
                }

                // Filter type 4 uses the Paeth predictor. The previous row is copied only after
                // the whole row is decoded, because each byte needs previousRow[i-bpp], which is the
                // upper-left value, still unchanged.
                if ((data[offset] == 4))
                {
                    offset = (offset + 1);
                    // Left and upper-left are both 0 for the first byte, so PaethPredictor returns
                    // the byte above (which is also 0 when that byte is 0).
                    output[outPos] = ((byte)(data[offset] + PaethPredictor(0, previousRow[0], 0)));
                    for (i = 1; (i < rowLength); i = (i + 1))
                    {
                        // Bytes inside the first pixel (i < bpp) use 0 for both left and
                        // upper-left, the same as the first byte.
                        output[(outPos + i)] = ((byte)(data[(offset + i)] + PaethPredictor(((i < bpp) ? 0 : output[((outPos + i) - bpp)]), previousRow[i], ((i < bpp) ? 0 : previousRow[(i - bpp)]))))
                        ;
                    }

                    for (i = 0; (i < rowLength); i = (i + 1))
                    {
                        previousRow[i] = output[(outPos + i)];
                    }

                    offset = (offset + rowLength);
                    outPos = (outPos + rowLength);
                    length = (length - (rowLength + 1));
                    continue;
                }
                else
                {
                    // A filter type above 4 stops decoding with PdfException 808, and no partial
                    // output is returned.
                    throw new PdfException(808, ("Unsupported PNG predictor: " + data[offset].ToString()));
                }
            }

            return output;
        }
        /// <summary>
        /// Returns whichever of left, above and upper-left is closest to left + above - upperLeft,
        /// preferring left and then above on ties. Example: left 10, above 20 and upper-left 15
        /// give an estimate of 15 and distances 5, 5 and 0, so upper-left wins.
        /// </summary>
        private static int PaethPredictor(int left, int above, int upperLeft)
        {
            int estimate = ((left + above) - upperLeft);
            int distLeft = AbsInt((estimate - left));
            int distAbove = AbsInt((estimate - above));
            int distUpperLeft = AbsInt((estimate - upperLeft));
            if (((distLeft <= distAbove) && (distLeft <= distUpperLeft)))
            {
                return left;
            }

            if ((distAbove <= distUpperLeft))
            {
                return above;
            }

            return upperLeft;
        }
        /// <summary>
        /// Data with at least two bytes, an even length and the leading bytes 254, 255 is decoded
        /// as UTF-16BE without those two bytes. Anything else, including an odd-length array with
        /// that prefix, goes whole to StringUtil.DecodeText. WriteUtf16Text writes the same prefix,
        /// so its output comes back through the UTF-16 branch.
        /// </summary>
        public static string DecodeTextString(byte[] data)
        {
            if (((data.Length < 2) || (((data.Length & 1) == 1) || (((data[0] & 255) != 254) || ((data[1] & 255) != 255)))))
            {
                return StringUtil.DecodeText(data, 0, data.Length);
            }

            return StringUtil.Decode(data, 2, (data.Length - 2), "UTF-16BE");
        }
        /// <summary>
        /// ASCII text is appended to whatever the buffer already holds. Other text goes through
        /// WriteUtf16Text, which clears the buffer first, so earlier content survives only in the
        /// ASCII case.
        /// </summary>
        public static void WriteTextString(string text, ByteBuffer2 buffer)
        {
            if (StringUtil.IsAscii(text))
            {
                buffer.AppendAscii(text);
                return;
            }

            WriteUtf16Text(text, buffer);
        }
        /// <summary>
        /// Replaces the buffer's content with the marker bytes 254, 255 followed by the UTF-16BE
        /// encoding, the form DecodeTextString recognises. Example: "é" becomes the bytes 254 255 0
        /// 233.
        /// </summary>
        public static void WriteUtf16Text(string text, ByteBuffer2 buffer)
        {
            buffer.Clear();
            buffer.AppendByte(254);
            buffer.AppendByte(255);
            buffer.AppendBytes(StringUtil.Encode(text, "UTF-16BE"));
        }
        /// <summary>
        /// Gives stream a new dictionary created for document, makes the stream that dictionary's
        /// parent, and sets the stream's prefix bytes from document.DecryptionKey. These are the
        /// same steps as WriteStreamHeader, with the arguments in the other order.
        /// </summary>
        public static void WriteStreamObject(PdfStream2 stream, PdfDocument document)
        {
            ConfigNode dictionary = ConfigNode.Create(document);
            dictionary.SetParent(stream);
            stream.SetDictionary(dictionary);
            stream.SetPrefixBytes(document.DecryptionKey);
        }
        /// <summary>
        /// Fills buffer from index 0 with exactly count bytes. A count of zero or less reads
        /// nothing, and a short read throws PdfException 812. buffer must hold at least count
        /// bytes.
        /// </summary>
        public static void ReadExactly(LineReader reader, int count, byte[] buffer)
        {
            if (count <= 0)
            {
                return;
            }

            if (reader.ReadBytes(buffer, 0, count) != count)
            {
                throw new PdfException(812, "Cannot read PDF file stream.");
            }
        }
        /// <summary>
        /// Async twin of ReadExactly, with the same zero-count and short-read rules.
        /// </summary>
        public static async Task ReadExactlyAsync(LineReader reader, int count, byte[] buffer)
        {
            if (count > 0)
            {
                if (await reader.ReadBytesAsync(buffer, 0, count) != count)
                {
                    throw new PdfException(812, "Cannot read PDF file stream.");
                }
            }
        }
        /// <summary>
        /// Appends the reader's bytes to target in 8192-byte chunks. The loop stops only when
        /// ReadBytes reports a negative count; every other count, including zero, is appended as
        /// returned.
        /// </summary>
        public static void CopyStream(LineReader reader, ByteBuffer2 target)
        {
            int chunkSize = 8192;
            byte[] chunk = new byte[chunkSize];
            while (true)
            {
                int read = reader.ReadBytes(chunk, 0, chunkSize);
                if ((read < 0))
                {
                    break;
                }

                target.AppendRange(chunk, 0, read);
            }
        }
        /// <summary>
        /// Async twin of CopyStream, with the same stop rule.
        /// </summary>
        public static async Task CopyStreamAsync(LineReader reader, ByteBuffer2 target)
        {
            int chunkSize = 8192;
            byte[] chunk = new byte[chunkSize];
            while (true)
            {
                int read = await reader.ReadBytesAsync(chunk, 0, chunkSize);
                if ((read < 0))
                {
                    break;
                }

                target.AppendRange(chunk, 0, read);
            }
        }
        /// <summary>
        /// A null source yields SecurityProviderBase.EmptyBytes. Otherwise the method reads 64 KiB
        /// chunks until ReadAsync returns zero or less. Any exception raised while reading or
        /// collecting becomes PdfException 305, so callers never see the original exception type.
        /// </summary>
        public static async Task<byte[]> ReadAllBytesAsync(ByteStream source)
        {
            byte[] result = SecurityProviderBase.EmptyBytes;
            if ((source != null))
            {
                try
                {
                    ByteBuffer collected = new ByteBuffer();
                    byte[] chunk = new byte[65536];
                    int read;
                    while ((read = (await source.ReadAsync(chunk))) > 0)
                    {
                        collected.Write(chunk, 0, read);
                    }

                    result = collected.ToArray();
                }
                catch (Exception)
                {
                    throw new PdfException(305, "Could not read file.");
                }
            }

            return result;
        }
        /// <summary>
        /// Moves source to offset, then copies to target until ReadAsync reports a negative count.
        /// </summary>
        public static async Task CopyBytesAsync(StreamAdapter source, int offset, StreamAdapter target)
        {
            source.SetPosition(offset);
            byte[] chunk = new byte[8192];
            while (true)
            {
                int read = await source.ReadAsync(chunk, 0, chunk.Length);
                if ((read < 0))
                {
                    break;
                }

                target.Write(chunk, 0, read);
            }
        }
        /// <summary>
        /// Same as CopyBytesAsync, but reads from a LineReader through ReadBytesAsync.
        /// </summary>
        public static async Task CopyFromOffsetAsync(LineReader source, int offset, StreamAdapter target)
        {
            source.SetPosition(offset);
            byte[] chunk = new byte[8192];
            while (true)
            {
                int read = await source.ReadBytesAsync(chunk, 0, chunk.Length);
                if ((read < 0))
                {
                    break;
                }

                target.Write(chunk, 0, read);
            }
        }
        /// <summary>
        /// Copies at most remaining bytes from start, asking for min(8192, remaining) each time.
        /// Example: remaining 20000 reads 8192, 8192, then 3616. A negative read ends the copy
        /// early. When restorePosition is true, the finally block puts the reader back at its saved
        /// position even if a read or write throws.
        /// </summary>
        public static async Task CopyRangeAsync(LineReader source, long start, long remaining, StreamAdapter target, bool restorePosition)
        {
            long savedPosition = source.GetPosition();
            source.SetPosition(start);
            try
            {
                int chunkSize = 8192;
                byte[] chunk = new byte[chunkSize];
                while ((remaining > 0))
                {
                    int toRead = chunkSize;
                    if ((toRead > remaining))
                    {
                        toRead = (int)(remaining);
                    }

                    int read = await source.ReadBytesAsync(chunk, 0, toRead);
                    if ((read < 0))
                    {
                        break;
                    }

                    target.Write(chunk, 0, read);
                    remaining = (remaining - read);
                }
            }
            finally
            {
                if (restorePosition)
                {
                    source.SetPosition(savedPosition);
                }
            }
        }
        /// <summary>
        /// Inflates data, then undoes any predictor named in the DecodeParms dictionary. An inflate
        /// failure raised as PdfException is rethrown as PdfException 804 carrying the inner
        /// message; other exception types pass through unchanged.
        /// </summary>
        public static byte[] DecodeFlateStream(byte[] data, ConfigNode dictionary)
        {
            byte[] decoded = SecurityProviderBase.EmptyBytes;
            try
            {
                decoded = InflateBytes(data);
            }
            catch (PdfException ex)
            {
                throw new PdfException(804, ("Decompression error: " + PdfException.GetMessage(ex))
                );
            }

            int columns = 1;
            int colors = 1;
            int bitsPerComponent = 8;
            int predictor;
            // Without DecodeParms, the predictor is 1 and the inflated bytes are returned as they
            // are. Columns, Colors and BitsPerComponent are read only when Predictor exceeds 1;
            // otherwise the defaults 1, 1 and 8 stand.
            ConfigNode parms = dictionary.GetNode("DecodeParms", false);
            if ((parms != null))
            {
                predictor = parms.GetInt("Predictor", 1, false);
                if ((predictor > 1))
                {
                    columns = parms.GetInt("Columns", 1, false);
                    colors = parms.GetInt("Colors", 1, false);
                    bitsPerComponent = parms.GetInt("BitsPerComponent", 8, false);
                }

            }
            else
            {
                predictor = 1;
            }

            // Any predictor other than 1 must be 10 or more; values such as 0 or 2 throw
            // PdfException 808.
            if ((predictor != 1))
            {
                if (IsPngPredictor(predictor))
                {
                    decoded = UnfilterPng(decoded, 0, decoded.Length, columns, colors, bitsPerComponent);
                }
                else
                {
                    throw new PdfException(808, ("Unsupported predictor algorithm: " + predictor.ToString()));
                }
            }

            return decoded;
        }
        /// <summary>
        /// Creates a new DeflateCodec on each call, so no codec state carries over between calls.
        /// </summary>
        public static byte[] InflateBytes(byte[] data)
        {
            DeflateCodec codec = new DeflateCodec();
            return codec.Inflate(data, 0, data.Length);
        }
        /// <summary>
        /// Sets the level before any data is given. The result is the bytes Deflate returns
        /// followed by the bytes Finish returns, in that order.
        /// </summary>
        public static byte[] DeflateBytes(byte[] data, int level)
        {
            DeflateCodec codec = new DeflateCodec();
            codec.SetLevel(level);
            ByteBuffer2 output = new ByteBuffer2();
            output.Assign(codec.Deflate(data));
            output.AppendBytes(codec.Finish());
            return output.ToArray();
        }
        /// <summary>
        /// Compresses the stream only when its dictionary has no Filter entry, so a stream that is
        /// already filtered, or a second call, leaves it untouched. The raw content is extracted
        /// and optionally followed by the two SecurityProviderBase.CrLfBytes. It is then deflated
        /// at level 4 and stored back, and only after that is Filter set to FlateDecode.
        /// </summary>
        public static async Task ApplyFlateFilterAsync(PdfStream2 stream, bool appendLineBreak)
        {
            ConfigNode dictionary = stream.GetDictionary();
            if ((await dictionary.FindValueAsync("Filter")) == null)
            {
                TextBuilder content = new TextBuilder();
                TextBuilder writer = content;
                writer.AppendBytes(await stream.ExtractStreamContentAsync());
                if (appendLineBreak)
                {
                    content.AppendRange(SecurityProviderBase.CrLfBytes, 2);
                }

                byte[] compressed = DeflateBytes(content.ToBytes(), 4);
                await stream.SetStreamDataAsync(compressed);
                await dictionary.SetTextAsync("Filter", "FlateDecode", false);
            }
        }
        /// <summary>
        /// Runs a fresh CryptoEngine, set up with the given algorithm name, over all of data and
        /// returns the finished value. A CryptographicException from any of these steps becomes
        /// PdfException 851.
        /// </summary>
        public static byte[] ComputeHmac(string algorithm, byte[] data)
        {
            try
            {
                CryptoEngine engine = new CryptoEngine();
                engine.InitializeHash(algorithm);
                engine.UpdateHashRange(data, 0, data.Length, true);
                return engine.FinishHash();
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(851, PdfException.GetMessage(ex));
            }
        }
        /// <summary>
        /// Feeds count bytes from offset into an engine that the caller has already initialised,
        /// then finishes it. Only the update step is wrapped: its CryptographicException becomes
        /// PdfException 838, while one from FinishHash passes through unchanged.
        /// </summary>
        public static byte[] ComputeHashRange(CryptoEngine engine, byte[] data, int offset, int count)
        {
            try
            {
                engine.UpdateHashRange(data, offset, count, true);
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }

            return engine.FinishHash();
        }
        /// <summary>
        /// Initialises the engine with "md5" and hashes the whole array through ComputeHashRange. A
        /// failure to initialise is also reported as PdfException 838.
        /// </summary>
        public static byte[] ComputeMd5(byte[] data)
        {
            CryptoEngine engine = new CryptoEngine();
            try
            {
                engine.InitializeHash("md5");
            }
            catch (CryptographicException ex)
            {
                throw new PdfException(838, PdfException.GetMessage(ex));
            }

            return ComputeHashRange(engine, data, 0, data.Length);
        }
        /// <summary>
        /// Creates a NumericField bound to the array's source, sets value, appends the field and
        /// marks the array modified. WriteIntegerObjectAsync performs the same steps through the
        /// async calls.
        /// </summary>
        public static void WriteIntegerObject(PdfArray array, int value)
        {
            NumericField field = NumericField.Create(array.GetSource());
            field.SetInt(value);
            array.Add(field);
            array.SetModified(true);
        }
        public static async Task WriteIntegerObjectAsync(PdfArray array, int value)
        {
            NumericField field = NumericField.Create(array.GetSource());
            await field.SetIntAsync(value);
            await array.AddAsync(field);
            await array.SetModifiedAsync(true);
        }
        /// <summary>
        /// Appends a RoutePath holding text, bound to the array's source, and marks the array
        /// modified. The async form below follows the same order.
        /// </summary>
        public static void WriteStringObject(PdfArray array, string text)
        {
            RoutePath path = RoutePath.Create(array.GetSource());
            path.SetPath(text);
            array.Add(path);
            array.SetModified(true);
        }
        public static async Task WriteStringObjectAsync(PdfArray array, string text)
        {
            RoutePath path = RoutePath.Create(array.GetSource());
            path.SetPath(text);
            await array.AddAsync(path);
            await array.SetModifiedAsync(true);
        }
        /// <summary>
        /// Reads a PdfString from the array's source, applies format, writes data through
        /// WriteEncodedAsync and appends the string. Unlike the other array writers here, it does
        /// not mark the array modified.
        /// </summary>
        public static async Task WriteStreamDataAsync(PdfArray array, byte[] data, int format)
        {
            PdfString value = PdfString.Read(array.GetSource());
            value.SetFormat(format);
            await value.WriteEncodedAsync(data);
            await array.AddAsync(value);
        }
        /// <summary>
        /// Builds the object header from the tile's row and column. Example: row 12 and column 0
        /// give "12 0 obj".
        /// </summary>
        public static string FormatObjectHeader(Tile tile)
        {
            return ((IntToText(tile.GetRow()) + (" " + IntToText(tile.GetColumn()))
            ) + " obj");
        }
        public static void WriteStreamHeader(PdfDocument document, PdfStream2 stream)
        {
            ConfigNode dictionary = ConfigNode.Create(document);
            dictionary.SetParent(stream);
            stream.SetDictionary(dictionary);
            stream.SetPrefixBytes(document.DecryptionKey);
        }
        /// <summary>
        /// Initialises tile with the number pair and sets its prefix character to a space.
        /// </summary>
        public static async Task WriteNumberPairAsync(PdfDocument2 document, int first, int second, Tile tile)
        {
            await tile.InitializeAsync(first, second);
            tile.SetPrefixChar(' ');
        }
        /// <summary>
        /// Creates a Tile for the underlying Document, fills it with first and second, and adds it
        /// to dictionary under name.
        /// </summary>
        public static async Task WriteNamedRefAsync(ConfigNode dictionary, PdfDocument2 document, int first, int second, string name)
        {
            Tile tile = Tile.CreateTile(document.Document);
            await WriteNumberPairAsync(document, first, second, tile);
            await dictionary.AddEntryAsync(name, tile);
        }
        /// <summary>
        /// Registers obj with the document through CreateSignatureAsync, passing 0 and 0. The
        /// object and generation numbers written into tile come from the returned PdfStream4, not
        /// from those zeros.
        /// </summary>
        public static async Task ResolveObjectAsync(PdfDocument2 document, PdfObject obj, Tile tile)
        {
            int objectNumber = 0;
            int generation = 0;
            PdfStream4 reference = await document.CreateSignatureAsync(obj, objectNumber, generation);
            objectNumber = reference.ObjectNumber;
            generation = reference.GenerationNumber;
            await WriteNumberPairAsync(document, objectNumber, generation, tile);
        }
        /// <summary>
        /// Registers obj and appends a tile referring to it to the array.
        /// </summary>
        public static async Task WriteResolvedObjectAsync(PdfArray array, PdfDocument2 document, PdfObject obj)
        {
            Tile tile = Tile.CreateTile(document.Document);
            await ResolveObjectAsync(document, obj, tile);
            await array.AddAsync(tile);
        }
        /// <summary>
        /// Registers obj and stores a tile referring to it under name.
        /// </summary>
        public static async Task WriteNamedObjectAsync(ConfigNode dictionary, PdfDocument2 document, PdfObject obj, string name)
        {
            Tile tile = Tile.CreateTile(document.Document);
            await ResolveObjectAsync(document, obj, tile);
            await dictionary.SetValueAsync(name, tile);
        }
        /// <summary>
        /// Creates a stream for the document, gives it a header and fills it with data. It then
        /// deflates the stream unless its dictionary already has a Filter, and registers it.
        /// Finally it links a tile holding the returned object and generation numbers under name.
        /// </summary>
        public static async Task WriteFilteredStreamAsync(ConfigNode dictionary, PdfDocument2 document, byte[] data, string name)
        {
            PdfStream2 stream = PdfStream2.CreateFor(document.Document);
            WriteStreamHeader(document.Document, stream);
            await stream.SetStreamDataAsync(data);
            await ApplyFlateFilterAsync(stream, false);
            PdfStream4 reference = await document.CreateSignatureAsync(stream, 0, 0);
            int objectNumber = reference.ObjectNumber;
            int generation = reference.GenerationNumber;
            Tile tile = Tile.CreateTile(document.Document);
            await WriteNumberPairAsync(document, objectNumber, generation, tile);
            await dictionary.SetLinkAsync(name, tile, false);
        }
        /// <summary>
        /// Compares unsigned bytes lexicographically; when one array is a prefix of the other, the
        /// shorter array sorts first. Example: {1, 2} against {1, 2, 0} gives -1. {0x80} against
        /// {0x7F} gives 1, because C# bytes are unsigned.
        /// </summary>
        public static int CompareBytes(byte[] left, byte[] right)
        {
            int leftLength = left.Length;
            int rightLength = right.Length;
            int common = leftLength;
            if ((rightLength < common))
            {
                common = rightLength;
            }

            for (int i = 0; i < common; i = (i + 1))
            {
                if ((left[i] < right[i]))
                {
                    return -1;
                }

                if ((left[i] > right[i]))
                {
                    return 1;
                }

            }
            if ((rightLength > leftLength))
            {
                return -1;
            }

            if ((leftLength > rightLength))
            {
                return 1;
            }

            return 0;
        }
        /// <summary>
        /// Looks up name on node, then on each Parent in turn, passing inherit to ResolveValue at
        /// every level. It returns null as soon as a node's Type is neither Page nor Pages, or when
        /// the chain ends. Recursion depth grows with the length of the Parent chain.
        /// </summary>
        public static PdfObject FindPageAttribute(ConfigNode node, string name, bool inherit)
        {
            if ((node != null))
            {
                string type = node.GetTextOr("Type", "", false);
                if ((!StringUtil.EqualsText(type, "Page") && !StringUtil.EqualsText(type, "Pages")))
                {
                    return null;
                }

                PdfObject value = node.ResolveValue(name, inherit);
                if ((value != null))
                {
                    return value;
                }

                return FindPageAttribute(node.GetNode("Parent", false), name, inherit);
            }

            return null;
        }
        /// <summary>
        /// Async form of FindPageAttribute, with the same stop rules.
        /// </summary>
        public static async Task<PdfObject> FindPageAttributeAsync(ConfigNode node, string name, bool inherit)
        {
            if ((node != null))
            {
                string type = await node.GetTextOrAsync("Type", "", false);
                if ((!StringUtil.EqualsText(type, "Page") && !StringUtil.EqualsText(type, "Pages")))
                {
                    return null;
                }

                PdfObject value = await node.ResolveValueAsync(name, inherit);
                if ((value != null))
                {
                    return value;
                }

                return await FindPageAttributeAsync(await node.GetNodeAsync("Parent", false), name, inherit);
            }

            return null;
        }
        /// <summary>
        /// A null object gives null. When the parent has type code 8, a grandparent with type code
        /// 12 is returned as the Tile. Otherwise a reference is looked up in the parent's
        /// ObjectStore by its object and generation numbers. A parent with type code 12 is itself
        /// returned, and any other parent gives null.
        /// </summary>
        public static Tile ResolvePageContent(PdfObject obj)
        {
            if ((obj != null))
            {
                PdfObject parent = obj.GetParent();
                if (PdfObject.IsType(parent, 8))
                {
                    PdfObject grandParent = parent.GetParent();
                    if (PdfObject.IsType(grandParent, 12))
                    {
                        return ((Tile)(grandParent));
                    }

                    return parent.source.ObjectStore.GetReference(((PdfStream4)(parent)).ObjectNumber, ((PdfStream4)(parent)).GenerationNumber);
                }

                if (PdfObject.IsType(parent, 12))
                {
                    return ((Tile)(parent));
                }

            }

            return null;
        }
        /// <summary>
        /// Appends "width 0 0 height x y" to output without clearing it. Example: 100, 50, 10 and
        /// 20.5 give "100 0 0 50 10 20.5". One number builder serves all four values because
        /// AppendDoubleText replaces its text rather than appending to it.
        /// </summary>
        public static void AppendImageMatrix(double width, double height, double x, double y, TextBuilder output)
        {
            TextBuilder number = new TextBuilder();
            AppendDoubleText(width, number);
            output.Append(number.GetText());
            output.Append(" 0 0 ");
            AppendDoubleText(height, number);
            output.Append(number.GetText());
            output.AppendChar(' ');
            AppendDoubleText(x, number);
            output.Append(number.GetText());
            output.AppendChar(' ');
            AppendDoubleText(y, number);
            output.Append(number.GetText());
        }
        /// <summary>
        /// Fills four bytes with CryptoEngine.FillRandom and turns them into text with
        /// StringUtil.ToHexString.
        /// </summary>
        public static string RandomIdText()
        {
            byte[] bytes = new byte[4];
            CryptoEngine.FillRandom(bytes, 0, 4);
            return StringUtil.ToHexString(bytes);
        }
        /// <summary>
        /// Maps the numeric algorithm ids used here to names, and an id outside the listed cases
        /// yields the empty string. Each name returned maps back to the same id through
        /// DigestAlgorithmId.
        /// </summary>
        public static string DigestAlgorithmName(int algorithm)
        {
            switch (algorithm)
            {
                case 23:
                    return "SHA1";
                case 24:
                    return "MD5";
                case 25:
                    return "SHA256";
                case 26:
                    return "SHA224";
                case 27:
                    return "SHA512";
                case 28:
                    return "SHA512/224";
                case 29:
                    return "SHA512/256";
                case 30:
                    return "SHA384";
                case 35:
                    return "SHA3_224";
                case 36:
                    return "SHA3_256";
                case 37:
                    return "SHA3_384";
                case 38:
                    return "SHA3_512";
                case 41:
                    return "KECCAK224";
                case 42:
                    return "KECCAK256";
                case 43:
                    return "KECCAK384";
                case 44:
                    return "KECCAK512";
                case 39:
                    return "SHAKE128";
                case 40:
                    return "SHAKE256";
                case 32:
                    return "MD4";
                case 33:
                    return "MD2";
                case 34:
                    return "MD5SHA1";
                case 31:
                    return "RIPEMD160";
            }

            return "";
        }
        /// <summary>
        /// Lower-cases name with the invariant culture, so matching ignores case, and also accepts
        /// the hyphenated spellings. Example: "SHA-256" and "sha256" both give 25. Unknown names
        /// give -1, and a null name throws at ToLower.
        /// </summary>
        public static int DigestAlgorithmId(string name)
        {
            string lower = name.ToLower(CultureInfo.InvariantCulture);
            if ((lower.Equals("sha1") || lower.Equals("sha-1")))
            {
                return 23;
            }

            if (lower.Equals("md5"))
            {
                return 24;
            }

            if ((lower.Equals("sha256") || lower.Equals("sha-256")))
            {
                return 25;
            }

            if ((lower.Equals("sha224") || lower.Equals("sha-224")))
            {
                return 26;
            }

            if ((lower.Equals("sha512") || lower.Equals("sha-512")))
            {
                return 27;
            }

            if ((lower.Equals("sha512/224") || lower.Equals("sha-512/224")))
            {
                return 28;
            }

            if ((lower.Equals("sha512/256") || lower.Equals("sha-512/256")))
            {
                return 29;
            }

            if ((lower.Equals("sha384") || lower.Equals("sha-384")))
            {
                return 30;
            }

            if ((lower.Equals("sha3_224") || lower.Equals("sha3-224")))
            {
                return 35;
            }

            if ((lower.Equals("sha3_256") || lower.Equals("sha3-256")))
            {
                return 36;
            }

            if ((lower.Equals("sha3_384") || lower.Equals("sha3-384")))
            {
                return 37;
            }

            if ((lower.Equals("sha3_512") || lower.Equals("sha3-512")))
            {
                return 38;
            }

            if (lower.Equals("keccak224"))
            {
                return 41;
            }

            if (lower.Equals("keccak256"))
            {
                return 42;
            }

            if (lower.Equals("keccak384"))
            {
                return 43;
            }

            if (lower.Equals("keccak512"))
            {
                return 44;
            }

            if (lower.Equals("shake128"))
            {
                return 39;
            }

            if (lower.Equals("shake256"))
            {
                return 40;
            }

            if (lower.Equals("md4"))
            {
                return 32;
            }

            if (lower.Equals("md2"))
            {
                return 33;
            }

            if (lower.Equals("md5sha1"))
            {
                return 34;
            }

            if ((lower.Equals("ripemd160") || (lower.Equals("ripemd-160") || lower.Equals("md160"))))
            {
                return 31;
            }

            return -1;
        }
        /// <summary>
        /// Keeps the bytes of the first DER element and drops anything after it. With a positive
        /// content length, the kept size is that length plus the header size already read; for
        /// example, a 2-byte header with 48 content bytes keeps 50 bytes. Otherwise the reader
        /// rewinds, walks the element with GetSubReader and uses the position where that ends.
        /// </summary>
        public static byte[] TrimDecodedBytes(byte[] data)
        {
            DerStream reader = new DerStream(data);
            reader.ReadHeader();
            int length = reader.GetContentLength();
            if (length > 0)
            {
                length = (length + reader.GetPosition());
            }
            else
            {
                reader.SeekToIndex(0);
                reader.GetSubReader();
                length = reader.GetPosition();
            }

            return StringUtil.CopyRange(data, 0, length);
        }
        /// <summary>
        /// Accepts PDF date text with or without the "D:" prefix, removes every apostrophe, trims,
        /// and makes sure a zone marker is present. Null or empty text returns null. It tries
        /// Asn1Time.ParseDateWithZone first, then DateTime.Parse with the current culture, and
        /// throws PdfException 836 with the original text when both fail. Example:
        /// "D:YYYYMMDDHHmmSS+HH'mm'" becomes "YYYYMMDDHHmmSS+HHmm" before parsing.
        /// </summary>
        public static Asn1Time ParsePdfDate(string text)
        {
            if ((text == null || text.Length == 0))
            {
                return null;
            }

            TextBuilder builder = new TextBuilder();
            builder.SetText(text);
            if (builder.StartsWith("D:"))
            {
                builder.RemoveStart(2);
            }

            builder.Replace("'", "");
            builder.Trim();
            string normalized = EnsureTimeZone(builder);
            try
            {
                return new Asn1Time(Asn1Time.ParseDateWithZone(normalized, false));
            }
            catch (PdfException)
            {
            }

            try
            {
                return new Asn1Time(DateTime.Parse(normalized));
            }
            catch (Exception)
            {
            }

            throw new PdfException(836, ("Unsupported Date string: " + text));
        }
        /// <summary>
        /// Any exception from Asn1Time.ParseAsn1 is reported as PdfException 836, naming the text.
        /// </summary>
        public static Asn1Time ParseAsn1Time(string text, bool strict)
        {
            try
            {
                return Asn1Time.ParseAsn1(text, strict);
            }
            catch (Exception)
            {
                throw new PdfException(836, ("Unsupported ASN.1 Time string: " + text));
            }
        }
        /// <summary>
        /// Appends 'Z' only when the text neither ends in 'Z' nor contains a '+' or '-' anywhere. A
        /// '-' used as a date separator therefore also counts as a zone marker.
        /// </summary>
        private static string EnsureTimeZone(TextBuilder builder)
        {
            if ((!builder.EndsWith("Z") && (!builder.Contains("+") && !builder.Contains("-"))))
            {
                builder.AppendChar('Z');
            }

            return builder.GetText();
        }
        /// <summary>
        /// Empty text clears the buffer. Other text is parsed by ParsePdfDate and written by
        /// WriteDate; for bad input ParsePdfDate throws rather than returning null.
        /// </summary>
        public static void WriteDateString(string text, bool withOffset, ByteBuffer2 buffer)
        {
            if (text.Length == 0)
            {
                buffer.Clear();
            }
            else
            {
                WriteDate(ParsePdfDate(text), withOffset, buffer);
            }
        }
        public static void AppendDoubleText(double value, TextBuilder builder)
        {
            builder.SetText(DoubleToText(value));
        }
        /// <summary>
        /// Pattern passed to Asn1Time.FormatOffset when WriteDate writes a zone offset; WriteDate
        /// then rewrites the last two characters of the result.
        /// </summary>
        private static string OffsetDateFormat()
        {
            return "yyyyMMddHHmmss-XXxx";
        }
        /// <summary>
        /// A null date clears the buffer; otherwise "D:" and the formatted date are appended to
        /// what the buffer already holds. With withOffset, the last two characters are taken off
        /// and put back between two apostrophes, with one apostrophe before them. Example: a result
        /// ending "+0530" ends "+05'30'".
        /// </summary>
        public static void WriteDate(Asn1Time date, bool withOffset, ByteBuffer2 buffer)
        {
            if ((IsNullDate(date)))
            {
                buffer.Clear();
            }
            else
            {
                buffer.AppendAscii("D:");
                if (withOffset)
                {
                    buffer.AppendString(date.FormatOffset(OffsetDateFormat()));
                    byte[] minutes = new byte[2];
                    minutes[0] = ((byte)(buffer.ByteAt((buffer.GetLength() - 2))));
                    minutes[1] = ((byte)(buffer.ByteAt((buffer.GetLength() - 1))))
                    ;
                    buffer.SetLength((buffer.GetLength() - 2));
                    buffer.AppendChar('\'');
                    buffer.AppendByte(minutes[0]);
                    buffer.AppendByte(minutes[1]);
                    buffer.AppendChar('\'');
                }
                else
                {
                    buffer.AppendString(date.FormatOffset("yyyyMMddHHmmssZ"));
                }

            }
        }
        /// <summary>
        /// Round-trips date text through ParsePdfDate and FormatDate. Empty text gives "", and text
        /// that fails to parse is returned unchanged.
        /// </summary>
        public static string NormalizeDateText(string text)
        {
            string result = "";
            if (text.Length > 0)
            {
                try
                {
                    result = FormatDate(ParsePdfDate(text));
                }
                catch (Exception)
                {
                    result = text;
                }

            }
            else
            {
                return "";
            }

            return result;
        }
        /// <summary>
        /// Formats with "yyyyMMddHHmmssZ" through FormatOffset; a null date gives the empty string.
        /// </summary>
        public static string FormatDate(Asn1Time date)
        {
            if (date != null)
            {
                return date.FormatOffset("yyyyMMddHHmmssZ");
            }

            return "";
        }
        /// <summary>
        /// Null sorts before any date, and two nulls are equal. Otherwise both dates are converted
        /// to UTC before comparing, so the same instant written in different zones compares as 0.
        /// </summary>
        public static int CompareDates(Asn1Time left, Asn1Time right)
        {
            if ((left == null && right == null))
            {
                return 0;
            }

            if ((left == null && right != null))
            {
                return -1;
            }

            if ((left != null && right == null))
            {
                return 1;
            }

            return (left.ToUtc().CompareWith(right.ToUtc()));
        }
        /// <summary>
        /// Parses both texts with Asn1Time.ParseDate and compares them through CompareDates. Parse
        /// errors propagate to the caller.
        /// </summary>
        public static int CompareDateTexts(string left, string right)
        {
            DateTime leftDate = Asn1Time.ParseDate(left);
            DateTime rightDate = Asn1Time.ParseDate(right);
            Asn1Time leftTime = new Asn1Time(leftDate);
            Asn1Time rightTime = new Asn1Time(rightDate);
            return CompareDates(leftTime, rightTime);
        }
        public static bool IsBlankText(string text)
        {
            return StringUtil.IsNullOrEmpty(text);
        }
        public static bool IsNullDate(Asn1Time date)
        {
            if ((date == null))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Takes the current time from Asn1Time.Create and formats it with the same pattern as
        /// FormatDate.
        /// </summary>
        public static string NowDateText()
        {
            return Asn1Time.Create().FormatOffset("yyyyMMddHHmmssZ");
        }
        /// <summary>
        /// Runs WriteDateString with the offset form into a fresh buffer. The result starts with
        /// "D:" for non-empty input and is empty for empty input.
        /// </summary>
        public static string DateToPdfText(string text)
        {
            ByteBuffer2 buffer = new ByteBuffer2();
            WriteDateString(text, true, buffer);
            return buffer.GetString();
        }
        public static string ReturnSame(string text)
        {
            return text;
        }
        /// <summary>
        /// Reads one code point at position[0] and advances it; the one-element array lets the
        /// caller see the new position. 65535 means nothing usable was read: end of text, the
        /// values 65279 or 65534, a high surrogate at the end, or a high surrogate not followed by
        /// a low one (both chars are then consumed). A valid pair is combined; for example, 0xD83D
        /// then 0xDE00 gives 65536 + (61 &lt;&lt; 10 | 512) = 128512.
        /// </summary>
        public static int ReadUtf16CodePoint(string text, int[] position, int length)
        {
            if (position[0] >= length)
            {
                return 65535;
            }

            int code = (int)(text[position[0]]);
            position[0] = (position[0] + 1);
            if ((code == 65279 || code == 65534))
            {
                code = 65535;
            }
            else if ((code & 64512) == 55296)
            {
                if (position[0] >= length)
                {
                    return 65535;
                }

                int low = (int)(text[position[0]]);
                position[0] = (position[0] + 1);
                if ((low & 64512) != 56320)
                {
                    code = 65535;
                }
                else
                {
                    code = (65536 + (((code & 1023) << 10) | (low & 1023)));
                }

            }
            return code;
        }
        /// <summary>
        /// Clears result, then fills it with the code points from the first length chars of text,
        /// in ascending order with duplicates removed and 65535 markers skipped. Example: "baab"
        /// gives 97, 98.
        /// </summary>
        public static void CollectDistinctCodePoints(string text, int length, IList<int> result)
        {
            result.Clear();
            if (length == 0)
            {
                return;
            }

            int[] position = new int[1];
            int code;
            List<int> codes = new List<int>();
            while (position[0] < length)
            {
                code = ReadUtf16CodePoint(text, position, length);
                if (code != 65535)
                {
                    codes.Add(code);
                }

            }
            if (codes.Count == 0)
            {
                return;
            }

            // Duplicates are adjacent after sorting, so comparing each value with the one before
            // it is enough to drop them.
            SortAscending(codes);
            int previous = codes[0];
            result.Add(previous);
            for (int i = 1; i < codes.Count; i = (i + 1))
            {
                if (!(codes[i].Equals(codes[(i - 1)])))
                {
                    previous = codes[i];
                    result.Add(previous);
                }

            }
        }
        /// <summary>
        /// Sorts in place by moving smaller values toward the front. Each pass walks from the end
        /// down to i and moves a value one slot left when it is smaller than its neighbour. A pass
        /// with no move ends the sort early. Running time is quadratic in the list size.
        /// </summary>
        private static void SortAscending(List<int> values)
        {
            if (values == null || values.Count <= 1)
            {
                return;
            }

            {
                int last = (values.Count - 1);
                bool swapped;
                for (int i = 0; i < last; i = (i + 1))
                {
                    swapped = false;
                    for (int j = last; j > i; j = (j - 1))
                    {
                        int current = values[j];
                        int before = values[(j - 1)];
                        if (current < before)
                        {
                            int moved = current;
                            values.RemoveAt(j);
                            values.Insert((j - 1), moved);
                            swapped = true;
                        }

                    }
                    if (!swapped)
                    {
                        return;
                    }

                }
            }
        }
        /// <summary>
        /// Combines two bytes, high byte first; the short cast makes values from 0x8000 upward
        /// negative. Example: 0x12 0x34 gives 4660, and 0xFF 0xFE gives -2.
        /// </summary>
        public static short ReadInt16BE(byte[] data, int offset)
        {
            return ((short)((data[(offset + 1)] & 255) + ((data[offset] & 255) << 8)));
        }
        /// <summary>
        /// Writes the high byte, then the low byte. An offset that leaves no room for two bytes is
        /// ignored without writing or throwing.
        /// </summary>
        public static void WriteInt16BE(int value, byte[] buffer, int offset)
        {
            if ((offset >= 0 && offset < (buffer.Length - 1)))
            {
                buffer[offset] = ((byte)(value >> 8));
                buffer[(offset + 1)] = ((byte)(value & 255));
            }
        }
        /// <summary>
        /// Reads four bytes most significant first; offset through offset+3 must lie inside data.
        /// Example: 0x00 0x00 0x01 0x00 gives 256, and a first byte of 0xFF gives a negative result
        /// through int overflow.
        /// </summary>
        public static int ReadInt32BE(byte[] data, int offset)
        {
            return ((data[(offset + 3)] & 255) + (((((data[(offset + 2)] & 255) << 8) + ((data[(offset + 1)] & 255) << 16)) + ((data[offset] & 255) << 24))))
            ;
        }
        /// <summary>
        /// Writes four bytes, most significant first, only when offset leaves room for all four;
        /// otherwise nothing is written.
        /// </summary>
        public static void WriteInt32BE(int value, byte[] buffer, int offset)
        {
            if ((offset >= 0 && offset < (buffer.Length - 3)))
            {
                buffer[offset] = ((byte)((value >> 24) & 255));
                buffer[(offset + 1)] = ((byte)((value >> 16) & 255));
                buffer[(offset + 2)] = ((byte)((value >> 8) & 255));
                buffer[(offset + 3)] = ((byte)(value & 255));
            }
        }
        /// <summary>
        /// Writes eight bytes, most significant first, only when offset leaves room for all eight;
        /// otherwise nothing is written.
        /// </summary>
        public static void WriteInt64BE(long value, byte[] buffer, int offset)
        {
            if ((offset >= 0 && offset < (buffer.Length - 7)))
            {
                buffer[offset] = ((byte)((value >> 56) & 255));
                buffer[(offset + 1)] = ((byte)((value >> 48) & 255));
                buffer[(offset + 2)] = ((byte)((value >> 40) & 255));
                buffer[(offset + 3)] = ((byte)((value >> 32) & 255));
                buffer[(offset + 4)] = ((byte)((value >> 24) & 255));
                buffer[(offset + 5)] = ((byte)((value >> 16) & 255));
                buffer[(offset + 6)] = ((byte)((value >> 8) & 255));
                buffer[(offset + 7)] = ((byte)(value & 255));
            }
        }
        /// <summary>
        /// Returns 0 when offset leaves no room for eight bytes. Each four-byte half is built as an
        /// int and masked with 0xFFFFFFFF before widening, so a low half such as 0x80000000 does
        /// not sign-extend into the high half.
        /// </summary>
        public static long ReadInt64BE(byte[] data, int offset)
        {
            if ((offset >= 0 && offset < (data.Length - 7)))
            {
                int low = ((data[(offset + 7)] & 255) + (((((data[(offset + 6)] & 255) << 8) + ((data[(offset + 5)] & 255) << 16)) + ((data[(offset + 4)] & 255) << 24))));
                int high = ((data[(offset + 3)] & 255) + (((((data[(offset + 2)] & 255) << 8) + ((data[(offset + 1)] & 255) << 16)) + ((data[offset] & 255) << 24))));
                return ((low & 4294967295L))
                 + (((high & 4294967295L)) << 32);
            }

            return 0;
        }
        /// <summary>
        /// Clears output, then for each whole two-byte pair reads a big-endian 16-bit value and
        /// appends only its low byte. An odd trailing byte is ignored. Example: 0x00 0x41 0x00 0x42
        /// gives the bytes 0x41 0x42.
        /// </summary>
        public static void AppendUtf16Chars(byte[] data, int offset, int length, TextBuilder output)
        {
            output.Clear();
            for (int count = (length >> 1), i = 0; i < count; i = (i + 1))
            {
                output.AppendByte(((byte)(ReadInt16BE(data, offset))));
                offset = (offset + 2);
            }
        }
        /// <summary>
        /// Splits text on commas into key=value pairs, adding them to keys and values in step.
        /// Leading spaces of each pair are skipped. Example: "a=1, b=2" gives the keys a and b with
        /// the values 1 and 2.
        /// </summary>
        public static void SplitKeyValuePairs(string text, IList<string> keys, IList<string> values)
        {
            bool quoted = false;
            int length = text.Length;
            TextBuilder current = new TextBuilder();
            for (int i = 0; i < length; i = (i + 1))
            {
                char ch = text[i];
                // A backslash followed by '"' toggles a quoted section in which commas and spaces
                // are kept. The toggle fires on the backslash itself, and both the backslash and
                // the quote stay in the pair text.
                if ((ch == '\\' && (i + 1) < length && (text[i + 1] == '"')))
                {
                    quoted = !quoted;
                }

                if (quoted)
                {
                    current.AppendChar(ch);
                    continue;
                }

                // Outside quotes, a comma ends the pair without being added to it. The last
                // character also ends the pair, so no trailing comma is needed.
                bool complete = ((i + 1) == length);
                if (ch == ',')
                {
                    complete = true;
                }
                else
                {
                    if ((ch == ' ' && current.GetLength() == 0))
                    {
                        continue;
                    }

                    current.AppendChar(ch);
                }

                if (complete)
                {
                    // Only the first '=' separates key from value, and later ones stay in the
                    // value. Without any '=', separator becomes 0 and the key is empty.
                    int separator = current.IndexOf('=');
                    if ((separator < 0))
                    {
                        separator = 0;
                    }

                    string value = current.Substring((separator + 1));
                    current.Slice(0, separator);
                    keys.Add(current.GetText());
                    values.Add(value);
                    current.Clear();
                }

            }
        }
        public static char GetPathSeparator()
        {
            return Path.DirectorySeparatorChar;
        }
        public static bool IsValidPathText(string path)
        {
            FileInfoWrapper info = new FileInfoWrapper(path);
            return info.IsValid();
        }
        /// <summary>
        /// Clears output and scans path from the end. The first '.' found before any ':', '/' or
        /// '\' sets output to the text from that dot onward. Reaching one of those separators first
        /// leaves output empty. Example: "dir/file.pdf" gives ".pdf", while "dir.x/file" gives
        /// nothing.
        /// </summary>
        public static void AppendFileExtension(string path, TextBuilder output)
        {
            int length = path.Length;
            output.Clear();
            for (int i = (length - 1); i >= 0; i = (i - 1))
            {
                char ch = path[i];
                switch (ch)
                {
                    // These breaks only leave the switch; the check after it decides whether the
                    // loop ends.
                    case '.':
                        break;
                    case ':':
                        break;
                    default:
                        if ((ch != '/' && ch != '\\'))
                        {
                            continue;
                        }

                        break;
                }

                if (ch != '.')
                {
                    break;
                }

                output.SetText(StringUtil.SubstringFrom(path, i));
                return;
            }
        }
        public static string StripPathText(string path)
        {
            FileInfoWrapper info = new FileInfoWrapper(path);
            return info.StripPath();
        }
        public static bool BytesEqual(byte[] left, byte[] right, bool unused)
        {
            return StringUtil.BytesEqual(left, right);
        }
        /// <summary>
        /// Two requests count as equal when their RawEncoding bytes match.
        /// </summary>
        public static bool ObjectRefEquals(OcspSingleRequest left, OcspSingleRequest right, bool unused)
        {
            return StringUtil.BytesEqual(left.RawEncoding, right.RawEncoding);
        }
        /// <summary>
        /// Two responses count as equal when their RawEncoding bytes match.
        /// </summary>
        public static bool SameFontIdentity(OcspResponse left, OcspResponse right)
        {
            return StringUtil.BytesEqual(left.RawEncoding, right.RawEncoding);
        }
        public static bool IsRuntimeSupported()
        {
            return SecurityProviderBase.IsWindows();
        }
        /// <summary>
        /// True for 1000 through 1020 inclusive.
        /// </summary>
        public static bool IsInExtendedRange(int code)
        {
            return (code >= 1000 && !(code > 1020));
        }
        public static bool IsSpecialCode(int code)
        {
            return (code == 1022);
        }
        /// <summary>
        /// Each character test here indexes Oids.CharFlags by the low byte of value and checks
        /// bits: 32 here, 16 in IsOctalChar and 64 in IsRegularChar.
        /// </summary>
        public static bool IsDigitChar(byte value)
        {
            return ((Oids.CharFlags[(int)(value) & 255] & 32) > 0);
        }
        public static bool IsOctalChar(byte value)
        {
            return ((Oids.CharFlags[((value & 255))] & 16) > 0);
        }
        public static bool IsRegularChar(int value)
        {
            return ((Oids.CharFlags[value & 255] & 64) > 0);
        }
        /// <summary>
        /// Parses data with a new Asn1Reader into the caller's request object.
        /// </summary>
        public static void LoadFromBytes(byte[] data, OcspSingleRequest request)
        {
            Asn1Reader reader = new Asn1Reader(data);
            request.Read(reader);
        }
        public static OcspResponse CreateFromBytes(byte[] data)
        {
            OcspResponse response = new OcspResponse();
            Asn1Reader reader = new Asn1Reader(data);
            response.ReadFrom(reader);
            return response;
        }
        /// <summary>
        /// Checks the item against every entry already present, by RawEncoding bytes, so building a
        /// list of n unique items takes on the order of n squared comparisons.
        /// </summary>
        public static void AddUniqueFont(IList<OcspResponse> list, OcspResponse item)
        {
            for (int count = list.Count, i = 0; i < count; i = (i + 1))
            {
                if (SameFontIdentity(list[i], item))
                {
                    return;
                }

            }
            list.Add(item);
        }
        /// <summary>
        /// Same linear duplicate check as AddUniqueFont, applied to requests through
        /// ObjectRefEquals.
        /// </summary>
        public static void AddUniqueResource(IList<OcspSingleRequest> list, OcspSingleRequest item)
        {
            for (int count = list.Count, i = 0; i < count; i = (i + 1))
            {
                if (ObjectRefEquals(list[i], item, true))
                {
                    return;
                }

            }
            list.Add(item);
        }
        /// <summary>
        /// Certificates count as the same when CertificateBuilder.IsSameCertificate says so.
        /// IndexOfEntry returns the index of the first match, or -1 when there is none.
        /// </summary>
        public static void AddUniqueEntry(IList<Certificate2> list, Certificate2 item)
        {
            if (!ContainsEntry(list, item))
            {
                list.Add(item);
            }

        }
        public static bool ContainsEntry(IList<Certificate2> list, Certificate2 item)
        {
            return (IndexOfEntry(list, item) >= 0);
        }
        public static int IndexOfEntry(IList<Certificate2> list, Certificate2 item)
        {
            for (int count = list.Count, i = 0; i < count; i = (i + 1))
            {
                if (CertificateBuilder.IsSameCertificate(list[i], item))
                {
                    return i;
                }

            }
            return -1;
        }
        public static SignedCertificate GetEntryOwner(Certificate2 certificate)
        {
            return certificate.GetCertificateProperties();
        }
        /// <summary>
        /// Math.Round with no mode rounds midpoints to the even neighbour: 2.5 gives 2 and 3.5
        /// gives 4.
        /// </summary>
        public static long RoundToLong(double value)
        {
            return ((long)(Math.Round(value, 0)));
        }
        /// <summary>
        /// A value that survives a round trip through int prints as a plain integer; for example,
        /// 7.0 gives "7". Fractions, NaN and values outside the int range go through DoubleToText.
        /// </summary>
        public static string NumberToText(double value)
        {
            if ((int)value == value)
            {
                return ((int)value).ToString() ?? "";
            }
            return DoubleToText(value);
        }
        /// <summary>
        /// Writes three octal digits, most significant first. Example: 10 gives "012" and 255 gives
        /// "377".
        /// </summary>
        public static void WriteOctalByte(byte value, ByteBuffer2 buffer)
        {
            buffer.AppendChar((char)(((value >> 6) + 48)));
            buffer.AppendChar((char)((((value >> 3) & 7) + 48)));
            buffer.AppendChar((char)(((value & 7) + 48)));
        }
        /// <summary>
        /// Tests bit 1 of the flag entry. IsSeparatorChar tests bits 1 or 2 (mask 3), and
        /// IsNonDelimiterChar is its negation.
        /// </summary>
        public static bool IsSpaceChar(int value)
        {
            return ((Oids.CharFlags[value & 255] & 1) > 0);
        }
        public static bool IsSeparatorChar(int value)
        {
            return ((Oids.CharFlags[value & 255] & 3) > 0);
        }
        public static bool IsNonDelimiterChar(int value)
        {
            return ((Oids.CharFlags[value & 255] & 3) == 0);
        }
        /// <summary>
        /// True when bit 8 of the flag entry is clear.
        /// </summary>
        public static bool IsNotEscapeChar(int value)
        {
            return ((Oids.CharFlags[value & 255] & 8) == 0);
        }
        /// <summary>
        /// 62 is the ASCII code of '&gt;'.
        /// </summary>
        public static bool IsNotClosingAngle(int value)
        {
            return !((value == 62));
        }
        public static bool IsDelimiterCode(int value)
        {
            return IsRegularChar(value);
        }
        /// <summary>
        /// Convert.ToInt32 accepts only radix 2, 8, 10 or 16 and throws ArgumentException for any
        /// other. Text with digits invalid for the radix throws FormatException.
        /// </summary>
        public static int ParseIntInBase(string text, int radix)
        {
            return Convert.ToInt32(text, radix);
        }
        public static string GenerateTempName()
        {
            return StringUtil.NewTempName();
        }
        /// <summary>
        /// On a tie the right argument is returned; MaxLong, MinInt and MinLong behave the same
        /// way.
        /// </summary>
        public static int MaxInt(int left, int right)
        {
            if ((left <= right))
            {
                return right;
            }

            return left;
        }
        /// <summary>
        /// The right argument is returned on a tie, and also whenever the comparison is false
        /// because of NaN. MaxFloat, MinDouble and MinFloat behave the same way.
        /// </summary>
        public static double MaxDouble(double left, double right)
        {
            if ((left > right))
            {
                return left;
            }

            return right;
        }
        /// <summary>
        /// Returns the largest of the three values: max(left, right) when it exceeds limit,
        /// otherwise limit. Example: (2, 5, 3) gives 5 and (1, 2, 3) gives 3.
        /// </summary>
        public static double ClampDouble(double left, double right, double limit)
        {
            if ((MaxDouble(left, right) > limit))
            {
                return MaxDouble(left, right);
            }

            return limit;
        }
        public static long MaxLong(long left, long right)
        {
            if ((left <= right))
            {
                return right;
            }

            return left;
        }
        public static float MaxFloat(float left, float right)
        {
            if ((left > right))
            {
                return left;
            }

            return right;
        }
        public static int MinInt(int left, int right)
        {
            if ((left >= right))
            {
                return right;
            }

            return left;
        }
        public static double MinDouble(double left, double right)
        {
            if ((left < right))
            {
                return left;
            }

            return right;
        }
        public static long MinLong(long left, long right)
        {
            if ((left >= right))
            {
                return right;
            }

            return left;
        }
        public static float MinFloat(float left, float right)
        {
            if ((left < right))
            {
                return left;
            }

            return right;
        }
        /// <summary>
        /// Both zero and negative zero pass the &lt;= 0 test, so -0.0 comes back as 0.0.
        /// </summary>
        public static double AbsDouble(double value)
        {
            if ((value <= 0))
            {
                return (0 - value);
            }

            return value;
        }
        public static int AbsInt(int value)
        {
            if ((value >= 0))
            {
                return value;
            }

            return -value;
        }
        public static long AbsLong(long value)
        {
            if ((value >= 0))
            {
                return value;
            }

            return -value;
        }
        public static double CeilingDouble(double value)
        {
            return Math.Ceiling(value);
        }
        public static double FloorDouble(double value)
        {
            return Math.Floor(value);
        }
        /// <summary>
        /// Reads windir first and falls back to SystemRoot when windir is missing or empty. The
        /// result can still be null if neither variable is set.
        /// </summary>
        public static string GetWindowsDirectory()
        {
            string directory = Environment.GetEnvironmentVariable("windir");
            if ((directory == null || directory.Length == 0))
            {
                return Environment.GetEnvironmentVariable("SystemRoot");
            }

            return directory;
        }
        /// <summary>
        /// Returns the user profile folder from Environment.GetFolderPath.
        /// </summary>
        public static string GetFontsFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        /// <summary>
        /// Finds the first index where pattern occurs in data by direct comparison. Null input
        /// gives -1, an empty pattern matches at 0, and a pattern longer than data gives -1. In the
        /// worst case this takes data length times pattern length comparisons.
        /// </summary>
        public static int IndexOfBytes(byte[] data, byte[] pattern)
        {
            if ((data == null || pattern == null))
            {
                return -1;
            }

            if ((pattern.Length == 0))
            {
                return 0;
            }

            if ((data.Length < pattern.Length))
            {
                return -1;
            }

            for (int i = 0; (i <= (data.Length - pattern.Length)); i = (i + 1))
            {
                bool match = true;
                for (int j = 0; (j < pattern.Length); j = (j + 1))
                {
                    if ((data[(i + j)] != pattern[j]))
                    {
                        match = false;
                        break;
                    }

                }
                if (match)
                {
                    return i;
                }

            }
            return -1;
        }
        /// <summary>
        /// Public mutable static, so every caller in the process shares one value.
        /// </summary>
        public static bool IsStrictMode = false;
        /// <summary>
        /// Fills the table with lower-case color names mapped to '#' plus six hex digits; aliases
        /// such as gray and grey share a value. Dictionary.Add throws on a repeated key, so each
        /// name may appear only once.
        /// </summary>
        private static void FillColorTable(System.Collections.Generic.Dictionary<string, string> table)
        {
            table.Add("aliceblue", "#f0f8ff");
            table.Add("antiquewhite", "#faebd7");
            table.Add("aqua", "#00ffff");
            table.Add("aquamarine", "#7fffd4");
            table.Add("azure", "#f0ffff");
            table.Add("beige", "#f5f5dc");
            table.Add("bisque", "#ffe4c4");
            table.Add("black", "#000000");
            table.Add("blanchedalmond", "#ffebcd");
            table.Add("blue", "#0000ff");
            table.Add("blueviolet", "#8a2be2");
            table.Add("brown", "#a52a2a");
            table.Add("burlywood", "#deb887");
            table.Add("cadetblue", "#5f9ea0");
            table.Add("chartreuse", "#7fff00");
            table.Add("chocolate", "#d2691e");
            table.Add("coral", "#ff7f50");
            table.Add("cornflowerblue", "#6495ed");
            table.Add("cornsilk", "#fff8dc");
            table.Add("crimson", "#dc143c");
            table.Add("cyan", "#00ffff");
            table.Add("darkblue", "#00008b");
            table.Add("darkcyan", "#008b8b");
            table.Add("darkgoldenrod", "#b8860b");
            table.Add("darkgray", "#a9a9a9");
            table.Add("darkgrey", "#a9a9a9");
            table.Add("darkgreen", "#006400");
            table.Add("darkkhaki", "#bdb76b");
            table.Add("darkmagenta", "#8b008b");
            table.Add("darkolivegreen", "#556b2f");
            table.Add("darkorange", "#ff8c00");
            table.Add("darkorchid", "#9932cc");
            table.Add("darkred", "#8b0000");
            table.Add("darksalmon", "#e9967a");
            table.Add("darkseagreen", "#8fbc8f");
            table.Add("darkslateblue", "#483d8b");
            table.Add("darkslategray", "#2f4f4f");
            table.Add("darkslategrey", "#2f4f4f");
            table.Add("darkturquoise", "#00ced1");
            table.Add("darkviolet", "#9400d3");
            table.Add("deeppink", "#ff1493");
            table.Add("deepskyblue", "#00bfff");
            table.Add("dimgray", "#696969");
            table.Add("dimgrey", "#696969");
            table.Add("dodgerblue", "#1e90ff");
            table.Add("firebrick", "#b22222");
            table.Add("floralwhite", "#fffaf0");
            table.Add("forestgreen", "#228b22");
            table.Add("fuchsia", "#ff00ff");
            table.Add("gainsboro", "#dcdcdc");
            table.Add("ghostwhite", "#f8f8ff");
            table.Add("gold", "#ffd700");
            table.Add("goldenrod", "#daa520");
            table.Add("gray", "#808080");
            table.Add("grey", "#808080");
            table.Add("green", "#008000");
            table.Add("greenyellow", "#adff2f");
            table.Add("honeydew", "#f0fff0");
            table.Add("hotpink", "#ff69b4");
            table.Add("indianred", "#cd5c5c");
            table.Add("indigo", "#4b0082");
            table.Add("ivory", "#fffff0");
            table.Add("khaki", "#f0e68c");
            table.Add("lavender", "#e6e6fa");
            table.Add("lavenderblush", "#fff0f5");
            table.Add("lawngreen", "#7cfc00");
            table.Add("lemonchiffon", "#fffacd");
            table.Add("lightblue", "#add8e6");
            table.Add("lightcoral", "#f08080");
            table.Add("lightcyan", "#e0ffff");
            table.Add("lightgoldenrodyellow", "#fafad2");
            table.Add("lightgray", "#d3d3d3");
            table.Add("lightgrey", "#d3d3d3");
            table.Add("lightgreen", "#90ee90");
            table.Add("lightpink", "#ffb6c1");
            table.Add("lightsalmon", "#ffa07a");
            table.Add("lightseagreen", "#20b2aa");
            table.Add("lightskyblue", "#87cefa");
            table.Add("lightslategray", "#778899");
            table.Add("lightslategrey", "#778899");
            table.Add("lightsteelblue", "#b0c4de");
            table.Add("lightyellow", "#ffffe0");
            table.Add("lime", "#00ff00");
            table.Add("limegreen", "#32cd32");
            table.Add("linen", "#faf0e6");
            table.Add("magenta", "#ff00ff");
            table.Add("maroon", "#800000");
            table.Add("mediumaquamarine", "#66cdaa");
            table.Add("mediumblue", "#0000cd");
            table.Add("mediumorchid", "#ba55d3");
            table.Add("mediumpurple", "#9370db");
            table.Add("mediumseagreen", "#3cb371");
            table.Add("mediumslateblue", "#7b68ee");
            table.Add("mediumspringgreen", "#00fa9a");
            table.Add("mediumturquoise", "#48d1cc");
            table.Add("mediumvioletred", "#c71585");
            table.Add("midnightblue", "#191970");
            table.Add("mintcream", "#f5fffa");
            table.Add("mistyrose", "#ffe4e1");
            table.Add("moccasin", "#ffe4b5");
            table.Add("navajowhite", "#ffdead");
            table.Add("navy", "#000080");
            table.Add("oldlace", "#fdf5e6");
            table.Add("olive", "#808000");
            table.Add("olivedrab", "#6b8e23");
            table.Add("orange", "#ffa500");
            table.Add("orangered", "#ff4500");
            table.Add("orchid", "#da70d6");
            table.Add("palegoldenrod", "#eee8aa");
            table.Add("palegreen", "#98fb98");
            table.Add("paleturquoise", "#afeeee");
            table.Add("palevioletred", "#db7093");
            table.Add("papayawhip", "#ffefd5");
            table.Add("peachpuff", "#ffdab9");
            table.Add("peru", "#cd853f");
            table.Add("pink", "#ffc0cb");
            table.Add("plum", "#dda0dd");
            table.Add("powderblue", "#b0e0e6");
            table.Add("purple", "#800080");
            table.Add("rebeccapurple", "#663399");
            table.Add("red", "#ff0000");
            table.Add("rosybrown", "#bc8f8f");
            table.Add("royalblue", "#4169e1");
            table.Add("saddlebrown", "#8b4513");
            table.Add("salmon", "#fa8072");
            table.Add("sandybrown", "#f4a460");
            table.Add("seagreen", "#2e8b57");
            table.Add("seashell", "#fff5ee");
            table.Add("sienna", "#a0522d");
            table.Add("silver", "#c0c0c0");
            table.Add("skyblue", "#87ceeb");
            table.Add("slateblue", "#6a5acd");
            table.Add("slategray", "#708090");
            table.Add("slategrey", "#708090");
            table.Add("snow", "#fffafa");
            table.Add("springgreen", "#00ff7f");
            table.Add("steelblue", "#4682b4");
            table.Add("tan", "#d2b48c");
            table.Add("teal", "#008080");
            table.Add("thistle", "#d8bfd8");
            table.Add("tomato", "#ff6347");
            table.Add("turquoise", "#40e0d0");
            table.Add("violet", "#ee82ee");
            table.Add("wheat", "#f5deb3");
            table.Add("white", "#ffffff");
            table.Add("whitesmoke", "#f5f5f5");
            table.Add("yellow", "#ffff00");
            table.Add("yellowgreen", "#9acd32");
        }
        /// <summary>
        /// Built on first use by LookupColor and kept for the rest of the process.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> colorTable = null;
        /// <summary>
        /// Builds the table on the first call, lower-cases name with the invariant culture, and
        /// returns its entry. An unknown name gives fallback, and a null fallback throws
        /// PdfException 892. The table is filled before it is assigned, so colorTable is never seen
        /// half-filled within one thread.
        /// </summary>
        private static string LookupColor(string name, string fallback)
        {
            if ((colorTable == null))
            {
                System.Collections.Generic.Dictionary<string, string> table = new System.Collections.Generic.Dictionary<string, string>();
                FillColorTable(table);
                colorTable = table;
            }

            name = name.ToLower(CultureInfo.InvariantCulture);
            string color;
            colorTable.TryGetValue(name, out color);
            if ((color == null))
            {
                color = fallback;
            }

            if ((color == null))
            {
                throw new PdfException(892, ("Unsupported color [" + (name + "]."))
                );
            }

            return color;
        }
        /// <summary>
        /// Text that is not '#' plus six characters is first looked up as a color name with "" as
        /// fallback, so an unknown name becomes "" and ends in the else branch. Each of the three
        /// parts cut out by SubstringRange is parsed and divided by 255.0. Parse errors and unknown
        /// colors return fallback when one is given; otherwise the caught exception or PdfException
        /// 892 is thrown.
        /// </summary>
        public static double[] ParseColorRgb(string color, double[] fallback)
        {
            if (!(((color.StartsWith("#", StringComparison.Ordinal) && (color.Length == 7)))))
            {
                color = LookupColor(color, "");
            }

            if ((color.StartsWith("#", StringComparison.Ordinal) && (color.Length == 7)))
            {
                try
                {
                    return new double[]{((int)(StringUtil.ParseNumber(StringUtil.SubstringRange(color, 1, 3)))) / 255.0, ((int)(StringUtil.ParseNumber(StringUtil.SubstringRange(color, 3, 5)))) / 255.0, ((int)(StringUtil.ParseNumber(StringUtil.SubstringRange(color, 5, 7)))) / 255.0};
                }
                catch (Exception ex)
                {
                    if ((fallback != null))
                    {
                        return fallback;
                    }

                    throw ex;
                }

            }
            else
            {
                if ((fallback != null))
                {
                    return fallback;
                }

                throw new PdfException(892, ("Unsupported color [" + (color + "]."))
                );
            }
        }
        /// <summary>
        /// Left-pads StringUtil.ToHex output with '0' up to width; longer text is kept as it is.
        /// </summary>
        public static string ToPaddedText(int value, int width)
        {
            string text = StringUtil.ToHex(value);
            while (text.Length < width)
            {
                text = "0" + text;
            }

            return text;
        }
        /// <summary>
        /// Scales each of the three components by 255 and truncates with the int cast, so 0.5
        /// becomes 127. Each component is padded to two characters, joined after '#' and
        /// upper-cased. An array of any other length gives the empty string.
        /// </summary>
        public static string ToHexColor(double[] rgb)
        {
            if ((rgb.Length == 3))
            {
                return string.Concat(string.Concat(("#" + ToPaddedText((int)(rgb[0] * 255), 2)) , ToPaddedText((int)(rgb[1] * 255), 2)) , ToPaddedText((int)(rgb[2] * 255), 2)).ToUpper(CultureInfo.InvariantCulture);
            }

            return "";
        }
    }
}
