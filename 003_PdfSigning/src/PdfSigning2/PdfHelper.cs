/*
 * Helpers for reading and writing PDF data while signing: they cover byte and integer encoding,
 * PDF name, text-string and date formatting, Flate compression with PNG predictor reversal,
 * hashing by algorithm id or name, and small list, math and color utilities. Decoding a stream
 * runs InflateBytes and then, when DecodeParms asks for a predictor of 10 or more,
 * UndoPngPredictor with PaethPredict. Encoding goes the other way, through DeflateBytes inside
 * ApplyFlateFilter. The object-building helpers register a PdfObject with an AcroFormSigner and
 * then point a PdfReference at the object and generation numbers that come back. The only shared
 * state is the invariant culture used for number text and a color-name table built on the first
 * LookupColor call and reused afterwards. Most failures surface as EngineException with a numeric
 * code, while the OrDefault parsers fall back to the caller's default on empty input.
 */
using System;
using System.IO;
using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// Every member is static; the only mutable fields are the lazily filled color table and the
    /// ShowDiagnostics switch.
    /// </summary>
    class PdfHelper
    {
        public static void FinishWriting(ByteBuffer buffer)
        {
            buffer.Flush();
        }
        /// <summary>
        /// Returns defaultValue for an empty buffer or for any byte that is not an ASCII digit,
        /// except a single leading '+' or '-'. Only then is buffer.ToInt called. Example: the bytes
        /// "-42" pass the check, while the bytes "4a" yield defaultValue.
        /// </summary>
        public static int ReadIntOrDefault(ByteBuffer buffer, int defaultValue)
        {
            // The length test comes first, so an empty buffer never reaches ToArray or
            // IsIntegerBytes.
            if (buffer.GetLength() == 0 || !IsIntegerBytes(buffer.ToArray()))
            {
                return defaultValue;
            }
            return buffer.ToInt();
        }
        /// <summary>
        /// Convert.ToInt32 reads the enum's underlying value and throws OverflowException when that
        /// value does not fit in an int.
        /// </summary>
        public static int EnumToInt(System.Enum value)
        {
            return System.Convert.ToInt32(value);
        }
        /// <summary>
        /// Turns an enum ordinal into a single-bit mask: value 3 gives 1 &lt;&lt; 3 = 8. C# uses
        /// only the low five bits of an int shift count, so ordinal 32 gives 1 again.
        /// </summary>
        public static int EnumToFlagBit(System.Enum value)
        {
            return 1 << System.Convert.ToInt32(value);
        }
        /// <summary>
        /// Writes the four bytes of value at dest[offset..offset+3], with no bounds check beyond
        /// the array's own. With value 0x01020304, little-endian order gives 04 03 02 01 and
        /// big-endian order gives 01 02 03 04.
        /// </summary>
        public static void WriteInt32WithEndian(int value, bool littleEndian, byte[] dest, int offset)
        {
            // Little endian
            if (littleEndian)
            {
                // value >> 24 is an arithmetic shift, but the byte cast keeps only the low eight
                // bits, so negative values still store their top byte correctly.
                dest[offset + 3] = ((byte)(value >> 24));
                dest[offset + 2] = ((byte)((value >> 16) & 0xFF));
                dest[offset + 1] = ((byte)((value >> 8) & 0xFF));
                dest[offset] = ((byte)(value & 0xFF));
            }
            // Big endian
            else
            {
                dest[offset] = ((byte)(value >> 24));
                dest[offset + 1] = ((byte)((value >> 16) & 0xFF));
                dest[offset + 2] = ((byte)((value >> 8) & 0xFF));
                dest[offset + 3] = ((byte)(value & 0xFF));
            }
        }
        /// <summary>
        /// Accepts a non-empty array of ASCII digits ('0' is 48, '9' is 57) in which only index 0
        /// may instead be '+' (43) or '-' (45). A lone sign byte therefore passes, and an empty
        /// array fails.
        /// </summary>
        public static bool IsIntegerBytes(byte[] bytes)
        {
            int length = bytes.Length;
            if (length == 0)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (bytes[i] < 48 || bytes[i] > 57)
                {
                    // A non-digit is allowed only at index 0 and only when it is a sign; any other
                    // position or byte rejects the array.
                    if (i != 0 || (bytes[0] != 43 && bytes[0] != 45))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Empty text returns defaultValue at once. Otherwise the result of
        /// StringHelper.ParseNumber is cast to int, and any exception it throws is swallowed so
        /// that result keeps defaultValue. A null text throws at text.Length, outside the try.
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
                result = (int)StringHelper.ParseNumber(text);
            }
            catch (System.Exception) {}

            return result;
        }
        /// <summary>
        /// Unlike ParseIntOrDefault, the default covers only null or empty text; non-empty text
        /// that double.TryParse rejects raises EngineException 1001. NumberStyles.Any with the
        /// invariant culture accepts '.' decimals, exponents, thousands separators and surrounding
        /// whitespace, so "1,000.5" parses as 1000.5.
        /// </summary>
        public static double ParseDoubleOrDefault(string text, double defaultValue)
        {
            if (StringHelper.IsNullOrEmpty(text))
            {
                return defaultValue;
            }
            double result;
            if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out result))
            {
                throw new EngineException(1001, "Error parsing double value [" + text + "].");
            }
            return result;
        }
        /// <summary>
        /// Writes name byte by byte. Each code whose CharClassTable flags intersect mask 7 becomes
        /// '#' followed by two hex digits, and every other code is copied unchanged. Only the low
        /// byte of each char is used (name[i] &amp; 0xFF), so characters above 255 lose their high
        /// byte.
        /// </summary>
        public static void WriteEscapedName(string name, ByteBuffer output)
        {
            // Mask 7 covers flag 1 (the one IsWhiteSpaceCode tests), flag 2 (the other half of
            // IsWhiteOrDelimiter's mask 3) and flag 4.
            int mask = 7;
            for (int i = 0; i < name.Length; i++)
            {
                int code = name[i] & 0xFF;
                if ((CharClassTable.Flags[code] & mask) > 0)
                {
                    output.AppendChar('#');
                    string hex = StringHelper.ToHex(code);
                    // A one-digit hex result, for codes below 16, gets a leading '0', so every
                    // escape is exactly '#' plus two characters.
                    if (hex.Length < 2)
                    {
                        output.AppendChar('0');
                        output.AppendChars(hex, 1);
                    }
                    else
                    {
                        output.AppendChars(hex, 2);
                    }
                }
                else
                {
                    output.AppendChar((char)code);
                }
            }
        }
        public static string IntToString(int value)
        {
            return value.ToString(invariantCulture);
        }
        public static string LongToString(long value)
        {
            return value.ToString(invariantCulture);
        }
        /// <summary>
        /// Produces fixed-point text: integral values print with no decimals, and others print with
        /// up to ten decimals and the trailing zeros removed. Example: 0.25 gives "0.2500000000",
        /// which trims to "0.25". Example: 3.0000000000001 rounds to 3 at twelve places and prints
        /// "3".
        /// </summary>
        public static string FormatNumber(double value)
        {
            // Round to 12 decimal places to avoid identifying trivial differences between doubles
            value = Math.Round(value, 12);
            // value % 1 is 0 only for whole numbers, so "F0" prints them without a decimal point.
            // Without this branch, TrimEnd('0') on "F10" text would leave a trailing '.', as in
            // "3.".
            if (value % 1 == 0)
            {
                return value.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            }
            // The invariant culture keeps '.' as the decimal separator, as PDF numbers need.
            return value.ToString("F10", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
        }
        /// <summary>
        /// Orders two (low, high) pairs by high first and by low only on a tie, returning -1, 0 or
        /// 1. Example: (low 9, high 1) against (low 0, high 2) gives -1 because 1 &lt; 2, whatever
        /// the low parts are.
        /// </summary>
        public static int ComparePairs(int low1, int high1, int low2, int high2)
        {
            if (high1 > high2)
            {
                return 1;
            }
            if (high1 < high2)
            {
                return -1;
            }
            if (low1 > low2)
            {
                return 1;
            }
            if (low1 < low2)
            {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Predictor values of 10 and above select the PNG row filters that UndoPngPredictor
        /// reverses; DecodeFlateStream throws for every other value except 1.
        /// </summary>
        public static bool IsPngPredictor(int predictor)
        {
            return (predictor >= 10);
        }
        /// <summary>
        /// Reverses PNG row filtering on data[offset..offset+length). Each row is one filter-type
        /// byte followed by rowLength filtered bytes, and each decoded row becomes the prevRow that
        /// the next row's Up, Average and Paeth filters read. Example: 3 columns of 3 colors at 8
        /// bits give rowLength 9 and bpp 3, so input rows are 10 bytes long and 30 input bytes
        /// decode to 27 output bytes.
        /// </summary>
        public static byte[] UndoPngPredictor(byte[] data, int offset, int length, int columns, int colors, int bitsPerComponent)
        {

            // Only 1 to 4 colors, bit depths of 1, 2, 4 or 8, and at least one column are
            // accepted; anything else throws EngineException 808 before any data is read.
            if (colors < 1 || colors > 4 || (bitsPerComponent != 1 && bitsPerComponent != 2 && bitsPerComponent != 4 && bitsPerComponent != 8) || columns < 1)
            {
                throw new EngineException(808, "Invalid PNG data.");
            }

            // The row size in bytes is computed in long so that a huge Columns value cannot
            // overflow before the check below. (bits + 7) / 8 rounds up, so 5 columns of 1 color
            // at 1 bit need 1 byte.
            long rowBytes = ((long)columns * colors * bitsPerComponent + 7) / 8;
            if (rowBytes >= int.MaxValue)
            {
                throw new EngineException(808, "Invalid PNG data.");
            }
            int rowLength = (int)rowBytes;
            // bpp is the byte distance to the same component of the left pixel, rounded up to at
            // least 1, so at 1, 2 or 4 bits per single-color pixel the filters work on whole
            // bytes.
            int bpp = (colors * bitsPerComponent + 7) / 8;
            // A trailing partial row is dropped: with rowLength 9, a length of 25 is cut to 20,
            // which is two whole rows.
            if (length % (rowLength + 1) != 0)
            {
                length = (length / (rowLength + 1)) * (rowLength + 1);
            }
            // The output holds rowLength bytes for each whole input row and leaves out the
            // filter-type bytes.
            byte[] output = new byte[(length / (rowLength + 1)) * rowLength];

            int outPos = 0;
            // prevRow starts as zeros, so on the first row Up adds nothing, and Average and Paeth
            // see an all-zero row above.
            byte[] prevRow = new byte[rowLength];
            ListUtil.Fill<byte>(output, 0);
            ListUtil.Fill<byte>(prevRow, 0);

            // Each branch consumes rowLength + 1 input bytes, and length was trimmed to whole
            // rows, so it reaches exactly zero.
            while (length > 0)
            {
                // Get the current filter type
                if (data[offset] == 0) // None
                {
                    // Filter 0 stores raw bytes, which are copied as they are and also kept for
                    // the next row.
                    offset++;
                    for (int i = 0; i < rowLength; i++)
                    {
                        output[outPos + i] = data[offset + i];
                        prevRow[i] = output[outPos + i];
                    }
                    offset += rowLength;
                    outPos += rowLength;
                    length -= (rowLength + 1);
                }
                else if (data[offset] == 1) // Sub
                {
                    offset++;
                    // The Sub filter uses the byte one pixel to the left; the bytes of the first
                    // pixel have no left neighbour, so they are copied unchanged.
                    output[outPos] = data[offset];
                    prevRow[0] = output[outPos];
                    for (int i = 1; i < rowLength; i++)
                    {
                        // The sum is cast to byte, so it wraps modulo 256: a filtered byte of 200
                        // with a left byte of 100 stores 44.
                        output[outPos + i] = (byte)(data[offset + i] + (i < bpp ? 0 : output[outPos + i - bpp]));
                        prevRow[i] = output[outPos + i];
                    }
                    offset += rowLength;
                    outPos += rowLength;
                    length -= (rowLength + 1);
                }
                else if (data[offset] == 2) // Up
                {
                    offset++;
                    for (int i = 0; i < rowLength; i++)
                    {
                        // Up adds the byte directly above in the previous decoded row; the byte
                        // cast wraps here too, so 250 + 10 gives 4.
                        output[outPos + i] = (byte)(data[offset + i] + prevRow[i]);
                        prevRow[i] = output[outPos + i];
                    }
                    offset += rowLength;
                    outPos += rowLength;
                    length -= (rowLength + 1);
                }
                else if (data[offset] == 3) // Average
                {

                    offset++;
                    // For the first byte the left neighbour counts as 0, so the prediction is half
                    // of the byte above.
                    output[outPos] = (byte)((data[offset] & 0xFF) + ((prevRow[0] & 0xFF) >> 1));
                    prevRow[0] = output[outPos];
                    for (int i = 1; i < rowLength; i++)
                    {
                        // '+' binds tighter than '>>', so left and up are summed before halving:
                        // with data 10, left 100 and up 51, the byte becomes 10 + (151 >> 1) = 85.
                        output[outPos + i] = (byte)((data[offset + i] & 0xFF) + ((i < bpp ? 0 : output[outPos + i - bpp] & 0xFF) + (prevRow[i] & 0xFF) >> 1));
                        prevRow[i] = output[outPos + i];
                    }

                    offset += rowLength;
                    outPos += rowLength;
                    length -= (rowLength + 1);
                }
                else if (data[offset] == 4) // Paeth
                {

                    offset++;
                    // With left and upper-left both 0, PaethPredict returns the up byte, so the
                    // first byte decodes as the Up filter would.
                    output[outPos] = (byte)(data[offset] + PaethPredict(0, prevRow[0], 0));
                    for (int i = 1; i < rowLength; i++)
                    {
                        // Paeth reads prevRow[i - bpp] as the upper-left byte, so prevRow must not
                        // be updated until the whole row is decoded. This is why the copy is done
                        // in a separate loop below.
                        output[outPos + i] = (byte)(data[offset + i] + PaethPredict(i < bpp ? 0 : output[outPos + i - bpp], prevRow[i], i < bpp ? 0 : prevRow[i - bpp]));
                    }

                    for (int i = 0; i < rowLength; i++)
                    {
                        prevRow[i] = output[outPos + i];
                    }

                    offset += rowLength;
                    outPos += rowLength;
                    length -= (rowLength + 1);
                }
                else
                {
                    // Filter types above 4 throw EngineException 808, and the offending byte is
                    // included in the message.
                    throw new EngineException(808, "Unsupported PNG predictor: " + data[offset]);
                }
            }

            return output;
        }
        /// <summary>
        /// Picks whichever of left, up and upLeft is closest to left + up - upLeft, preferring left
        /// and then up on ties. Example: left 10, up 20 and upLeft 15 give an estimate of 15 and
        /// distances of 5, 5 and 0, so upLeft wins.
        /// </summary>
        private static int PaethPredict(int left, int up, int upLeft)
        {
            int estimate = left + up - upLeft;
            int distLeft = AbsInt(estimate - left);
            int distUp = AbsInt(estimate - up);
            int distUpLeft = AbsInt(estimate - upLeft);

            if (distLeft <= distUp && distLeft <= distUpLeft)
            {
                return left;
            }
            else if (distUp <= distUpLeft)
            {
                return up;
            }
            else
            {
                return upLeft;
            }
        }
        /// <summary>
        /// Bytes that start with FE FF and have an even length are decoded as UTF-16BE after
        /// skipping those two marker bytes. Everything else, including an odd-length array that
        /// starts with FE FF, goes to StringHelper.DecodeText. Example: FE FF 00 41 reads as "A".
        /// </summary>
        public static string ReadTextString(byte[] bytes)
        {
            if (bytes.Length < 2 || ((bytes.Length & 1) == 1) || (bytes[0] & 0xFF) != 0xFE || (bytes[1] & 0xFF) != 0xFF)
            {
                return StringHelper.DecodeText(bytes, 0, bytes.Length);
            }
            else
            {
                return StringHelper.Decode(bytes, 2, bytes.Length - 2, "UTF-16BE");
            }
        }
        /// <summary>
        /// Replaces the buffer's content with the text: single-byte text as is, any other text as
        /// UTF-16BE with a marker.
        /// </summary>
        public static void WriteTextString(string text, ByteBuffer output)
        {
            // StringHelper.IsSingleByte decides the form. WriteUnicodeString clears output itself,
            // so both branches start from an empty buffer.
            if (StringHelper.IsSingleByte(text))
            {
                output.Clear();
                output.AppendAscii(text);
            }
            else
            {
                WriteUnicodeString(text, output);
            }

        }
        /// <summary>
        /// Produces the form that ReadTextString recognises: the FE FF marker followed by UTF-16BE
        /// code units, replacing whatever output held before.
        /// </summary>
        public static void WriteUnicodeString(string text, ByteBuffer output)
        {
            output.Clear();
            output.AppendByte(0xFE);
            output.AppendByte(0xFF);
            output.AppendBytes(StringHelper.Encode(text, "UTF-16BE"));
        }
        /// <summary>
        /// Gives the stream a new dictionary whose parent is the stream itself and sets the
        /// stream's end padding to the document's line ending. InitStreamFromReference performs the
        /// same steps.
        /// </summary>
        public static void CreateStreamObject(PdfStream stream, PdfDocument document)
        {
            PdfDictionary dictionary = PdfDictionary.Create(document);
            dictionary.SetParent(stream);
            stream.SetDictionary(dictionary);
            stream.SetEndPadding(document.LineEnding);
        }
        /// <summary>
        /// Fills buffer[0..count) or throws EngineException 812 when ReadBytes returns any other
        /// count. A count of zero or less reads nothing. buffer must hold at least count bytes.
        /// </summary>
        public static void ReadExactly(ByteStreamReader reader, int count, byte[] buffer)
        {
            if (count <= 0) 
            { 
                return; 
            }
            if (reader.ReadBytes(buffer, 0, count) != count) 
            {
                throw new EngineException(812, "Cannot read PDF file stream.");
            }
        }
        /// <summary>
        /// Appends the reader's remaining bytes to output in 8192-byte chunks and stops only when
        /// ReadBytes returns a negative count; a zero return appends nothing and the loop reads
        /// again.
        /// </summary>
        public static void CopyStreamTo(ByteStreamReader reader, ByteBuffer output)
        {
            int bufferSize = 8192;
            byte[] buffer = new byte[bufferSize];
            while (true)
            {
                int read = reader.ReadBytes(buffer, 0, bufferSize);
                if (read < 0) 
                { 
                    break; 
                }
                output.AppendRange(buffer, 0, read);
            }
        }

        /// <summary>
        /// Reads input to its end in 64 KiB chunks into a growing ByteBuffer2 and returns the
        /// collected bytes; a null input yields PdfConstants.EmptyBytes. Here a zero return from
        /// Read also ends the loop. Any exception while reading is replaced by EngineException with
        /// PdfConstants.ErrorCannotReadFile.
        /// </summary>
        public static byte[] ReadAllBytes(StreamAdapter input)
        {
            if (input == null)
            {
                return PdfConstants.EmptyBytes;
            }

            ByteBuffer2 result = new ByteBuffer2();
            byte[] buffer = new byte[65536];
            int read = 0;
            try
            {
                while((read = input.Read(buffer)) > 0)
                {
                    result.Write(buffer, 0, read);
                }
            }
            catch (System.Exception) 
            {
                throw new EngineException(PdfConstants.ErrorCannotReadFile, "Could not read file.");
            }

            return result.ToArray();

        }
        /// <summary>
        /// Moves reader to offset with Rewind and copies everything from there to output, ending on
        /// a negative read count as CopyStreamTo does. Unlike CopyRange with restorePosition, it
        /// does not restore the reader's earlier position.
        /// </summary>
        public static void CopyStreamFromOffset(ByteStreamReader reader, int offset, ByteStreamAdapter output)
        {
            reader.Rewind(offset);
            byte[] buffer = new byte[8192];
            while(true)
            {
                int read = reader.ReadBytes(buffer, 0, buffer.Length);
                if (read < 0)
                {
                    break;
                }
                output.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// Runs the same copy loop as CopyStreamFromOffset, but the source is a ByteStreamAdapter
        /// positioned with SetPosition.
        /// </summary>
        public static void CopyFromPosition(ByteStreamAdapter input, int position, ByteStreamAdapter output)
        {
            input.SetPosition(position);
            byte[] buffer = new byte[8192];
            while(true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read < 0)
                {
                    break;
                }
                output.Write(buffer, 0, read);
            }

        }

        /// <summary>
        /// Copies count bytes, starting at start, from reader to output, reading at most 8192 bytes
        /// per call. Example: start 100 and count 10000 read 8192 bytes and then 1808. When
        /// restorePosition is true, the finally block returns reader to its offset from before the
        /// call, even if a read returns a negative count or throws.
        /// </summary>
        public static void CopyRange(ByteStreamReader reader, long start, long count, ByteStreamAdapter output, bool restorePosition)
        {
            long savedPosition = reader.GetStreamOffset();
            reader.Rewind(start);
            int bufferSize = 8192;
            byte[] buffer = new byte[bufferSize];
            try
            {
                while (count > 0)
                {
                    int chunk = bufferSize;
                    // The int cast is reached only when count is below 8192, so it cannot
                    // overflow.
                    if (chunk > count)
                    {
                        chunk = (int)count;
                    }

                    chunk = reader.ReadBytes(buffer, 0, chunk);
                    // A negative count ends the copy early with fewer bytes than requested; the
                    // finally block still runs.
                    if (chunk < 0)
                    {
                        return;
                    }

                    output.Write(buffer, 0, chunk);
                    count -= chunk;
                }
            }
            finally
            {
                if (restorePosition)
                {
                    reader.Rewind(savedPosition);
                }
            }

        }

        /// <summary>
        /// Inflates data and then undoes a PNG predictor if DecodeParms asks for one. Decompression
        /// failures are rethrown as EngineException 804 carrying the inner message. Without
        /// DecodeParms, or with Predictor 1, the inflated bytes are returned unchanged.
        /// </summary>
        public static byte[] DecodeFlateStream(byte[] data, PdfDictionary dictionary)
        {

            byte[] decoded = PdfConstants.EmptyBytes;
            try
            {
                decoded = InflateBytes(data);
            }
            catch (EngineException ex)
            {
                throw new EngineException(804, "Decompression error: " + EngineException.GetMessage(ex));
            }

            int columns = 1;
            int colors = 1;
            int bitsPerComponent = 8;
            int predictor;
            PdfDictionary parameters = dictionary.GetDictionary("DecodeParms", false);
            if (parameters != null) 
            {
                predictor = parameters.GetInteger("Predictor", 1, false);
                // Columns, Colors and BitsPerComponent are read only when a predictor above 1 is
                // requested; otherwise they keep 1, 1 and 8, which matter only to
                // UndoPngPredictor.
                if (predictor > 1)
                {
                    columns = parameters.GetInteger("Columns", 1, false);
                    colors = parameters.GetInteger("Colors", 1, false);
                    bitsPerComponent = parameters.GetInteger("BitsPerComponent", 8, false);
                }
            }
            else
            {
                predictor = 1;
            }
            // Any Predictor other than 1 that is below 10, including 0 and negative values, throws
            // 808 instead of returning the undecoded bytes.
            if (predictor != 1) 
            {
                if (IsPngPredictor(predictor)) 
                {
                    decoded = UndoPngPredictor(decoded, 0, decoded.Length, columns, colors, bitsPerComponent);
                }
                else 
                {
                    throw new EngineException(808, "Unsupported predictor algorithm: " + predictor);
                }
            }
            return decoded;
        }

        /// <summary>
        /// Decompresses the whole array with a new ZlibCodec on every call, so no codec state
        /// carries over between calls.
        /// </summary>
        public static byte[] InflateBytes(byte[] data)
        {
            ZlibCodec codec = new ZlibCodec();
            return codec.Decompress(data, 0, data.Length);
        }
        /// <summary>
        /// Compresses data at the given level with a new ZlibCodec, writing the result of Compress
        /// first and then appending the result of Finish, in that order.
        /// </summary>
        public static byte[] DeflateBytes(byte[] data, int level)
        {
            ZlibCodec codec = new ZlibCodec();
            codec.SetLevel(level);
            ByteBuffer output = new ByteBuffer();
            output.WriteBytes(codec.Compress(data));
            output.AppendBytes(codec.Finish());
            return output.ToArray();
        }
        /// <summary>
        /// Compresses the stream's data and records Filter FlateDecode, but only when the
        /// dictionary has no Filter entry yet, so a second call or an already filtered stream is
        /// left unchanged. The bytes from ExtractData are compressed at level 4 and stored back
        /// with SetData.
        /// </summary>
        public static void ApplyFlateFilter(PdfStream stream, bool prependLineBreak)
        {
            PdfDictionary dictionary = stream.GetDictionary();
            if (dictionary.GetValue("Filter") == null)
            {
                TextBuilder text = new TextBuilder();
                text.AppendBytes(stream.ExtractData());
                if (prependLineBreak)
                {
                    // The line break is added to the uncompressed text, so it becomes part of the
                    // data seen after inflating.
                    text.Prepend(PdfConstants.LineBreak, 2);
                }

                byte[] compressed = DeflateBytes(text.ToBytes(), 4);
                stream.SetData(compressed);
                dictionary.SetName("Filter", "FlateDecode", false);
            }
        }
        /// <summary>
        /// Creates a provider for the named algorithm, hashes all of data and returns the digest; a
        /// CryptographicException from any step becomes EngineException 851.
        /// </summary>
        public static byte[] ComputeHashByName(string algorithm, byte[] data)
        {
            try
            {
                CryptoProvider provider = new CryptoProvider();
                provider.InitializeHash(algorithm);
                provider.AppendHashDataRange(data, 0, data.Length, true);
                return provider.FinishHash();
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new EngineException(851, EngineException.GetMessage(ex));
            }
        }
        /// <summary>
        /// Hashes data[offset..offset+count) using a provider on which InitializeHash has already
        /// been called, as ComputeMd5 does. Only the append step is wrapped, as EngineException
        /// 838; an exception from FinishHash propagates unchanged.
        /// </summary>
        public static byte[] ComputeHashWith(CryptoProvider provider, byte[] data, int offset, int count)
        {
            try
            {
                provider.AppendHashDataRange(data, offset, count, true);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new EngineException(838, EngineException.GetMessage(ex));
            }
            return provider.FinishHash();
        }

        /// <summary>
        /// Initializes an MD5 hash, mapping a CryptographicException to 838, and then hashes all of
        /// data through ComputeHashWith.
        /// </summary>
        public static byte[] ComputeMd5(byte[] data)
        {
            CryptoProvider provider = new CryptoProvider();

            try
            {
                provider.InitializeHash("md5");
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                throw new EngineException(838, EngineException.GetMessage(ex));
            }

            return ComputeHashWith(provider, data, 0, data.Length);
        }
        /// <summary>
        /// Appends value to array as a PdfReal set through SetInt and then marks the array
        /// formatted.
        /// </summary>
        public static void WriteIntegerObject(PdfArray array, int value)
        {
            PdfReal number = PdfReal.Create(array.GetDocument());
            number.SetInt(value);
            array.Add(number);
            array.SetFormatted(true);
        }
        /// <summary>
        /// The value is added as a PdfName, not a PdfString, and the array is then marked
        /// formatted.
        /// </summary>
        public static void WriteStringObject(PdfArray array, string value)
        {
            PdfName name = PdfName.Create(array.GetDocument());
            name.SetName(value);
            array.Add(name);
            array.SetFormatted(true);
        }
        /// <summary>
        /// Adds data as a PdfString with the given format code; unlike the two methods above, it
        /// does not mark the array formatted.
        /// </summary>
        public static void WriteBinaryObject(PdfArray array, byte[] data, int format)
        {
            PdfString text = PdfString.Create(array.GetDocument());
            text.SetFormat(format);
            text.SetValue(data);
            array.Add(text);
        }
        /// <summary>
        /// Builds an indirect object's header text with invariant-culture numbers: object 12,
        /// generation 0 gives "12 0 obj".
        /// </summary>
        public static string FormatObjectHeader(PdfReference reference)
        {
            return IntToString(reference.GetObjectNumber()) + " " + IntToString(reference.GetGeneration()) + " obj";
        }
        /// <summary>
        /// Performs the same steps as CreateStreamObject, with the arguments in the other order.
        /// </summary>
        public static void InitStreamFromReference(PdfDocument document, PdfStream stream)
        {
            PdfDictionary dictionary = PdfDictionary.Create(document);
            dictionary.SetParent(stream);
            stream.SetDictionary(dictionary);
            stream.SetEndPadding(document.LineEnding);
        }
        /// <summary>
        /// Points reference at the given object and generation numbers and sets a space as its
        /// separator.
        /// </summary>
        public static void WriteObjectNumbers(AcroFormSigner signer, int objectNumber, int generation, PdfReference reference)
        {
            reference.SetReference(objectNumber, generation);
            reference.SetSeparator(' ');
        }
        /// <summary>
        /// Creates a reference in the signer's document to objectNumber and generation and adds it
        /// under key with AddEntry, without registering any object.
        /// </summary>
        public static void AddReferenceEntry(PdfDictionary dictionary, AcroFormSigner signer, int objectNumber, int generation, string key)
        {
            PdfReference reference = PdfReference.Create(signer.Document);
            WriteObjectNumbers(signer, objectNumber, generation, reference);
            dictionary.AddEntry(key, reference);
        }
        /// <summary>
        /// Registers element with signer.AddObject and points reference at the numbers on the
        /// returned PdfIndirectObject. The zeros passed in are only starting values; the reference
        /// gets whatever numbers the returned object carries.
        /// </summary>
        public static void WriteElementReference(AcroFormSigner signer, PdfObject element, PdfReference reference)
        {
            int objectNumber = 0;
            int generation = 0;
            PdfIndirectObject indirect = signer.AddObject(element, objectNumber, generation);
            objectNumber = indirect.ObjectNumber;
            generation = indirect.Generation;
            WriteObjectNumbers(signer, objectNumber, generation, reference);
        }

        /// <summary>
        /// Registers element and appends a reference to it to array, so the array holds an indirect
        /// reference rather than the element itself.
        /// </summary>
        public static void WriteElementToWriter(PdfArray array, AcroFormSigner signer, PdfObject element)
        {
            PdfReference reference = PdfReference.Create(signer.Document);
            WriteElementReference(signer, element, reference);
            array.Add(reference);
        }
        /// <summary>
        /// Works like WriteElementToWriter, but stores the reference in dictionary under key with
        /// SetValue.
        /// </summary>
        public static void AddElementReference(PdfDictionary dictionary, AcroFormSigner signer, PdfObject element, string key)
        {
            PdfReference reference = PdfReference.Create(signer.Document);
            WriteElementReference(signer, element, reference);
            dictionary.SetValue(key, reference);
        }
        /// <summary>
        /// Wraps data in a new stream, Flate-compresses it without a leading line break, registers
        /// the stream with the signer and stores a reference to it under key. The stream is
        /// compressed before AddObject, so the registered object already carries its Filter entry.
        /// </summary>
        public static void AddFlateStreamEntry(PdfDictionary dictionary, AcroFormSigner signer, byte[] data, string key)
        {
            PdfStream stream = PdfStream.Create(signer.Document);
            InitStreamFromReference(signer.Document, stream);
            stream.SetData(data);
            ApplyFlateFilter(stream, false);
            int objectNumber = 0;
            int generation = 0;
            PdfIndirectObject indirect = signer.AddObject(stream, objectNumber, generation);
            objectNumber = indirect.ObjectNumber;
            generation = indirect.Generation;
            PdfReference reference = PdfReference.Create(signer.Document);
            WriteObjectNumbers(signer, objectNumber, generation, reference);
            dictionary.SetReference(key, reference, false);
        }
        /// <summary>
        /// Compares byte arrays lexicographically, treating bytes as unsigned values; when one
        /// array is a prefix of the other, the shorter sorts first. Example: {1, 2} against {1, 2,
        /// 0} gives -1, and {2} against {1, 9} gives 1.
        /// </summary>
        public static int CompareBytes(byte[] first, byte[] second)
        {
            int firstLength = first.Length;
            int secondLength = second.Length;
            int common = firstLength;
            if (secondLength < common)
            {
                common = secondLength;
            }
            for (int i = 0; i < common; i++)
            {
                if (first[i] < second[i])
                {
                    return -1;
                }
                if (first[i] > second[i])
                {
                    return 1;
                }
            }
            if (secondLength > firstLength)
            {
                return -1;
            }
            if (firstLength > secondLength)
            {
                return 1;
            }
            return 0;
        }


        /// <summary>
        /// Looks up key on node and then on each Parent in turn, returning the first value found.
        /// The walk stops with null at a null node or at any node whose Type is neither Page nor
        /// Pages, so values are inherited only through the page tree. Example: a key set only on
        /// the root Pages node is found when starting from a leaf Page.
        /// </summary>
        public static PdfObject FindInheritedAttribute(PdfDictionary node, string key, bool resolve)
        {
            if (node != null)
            {
                // check if page tree
                string type = node.GetStringValue("Type", "", false);
                if (!StringHelper.AreEqual(type, "Page") && !StringHelper.AreEqual(type, "Pages"))
                {
                    return null;
                }
                // is key in current node dictionary
                PdfObject value = node.ResolveValue(key, resolve);
                if (value != null)
                {
                    return value;
                }
                // search the parent node
                return FindInheritedAttribute(node.GetDictionary("Parent", false), key, resolve);
            }
            return null;
        }
        /// <summary>
        /// Finds a PdfReference for node from its parent chain. A parent of type 12 is returned as
        /// the reference itself. A parent of type 8, handled as a PdfIndirectObject, yields its own
        /// parent if that is of type 12; otherwise it yields a reference looked up in the
        /// document's object table by its object number and generation. Any other case returns
        /// null.
        /// </summary>
        public static PdfReference FindPageNode(PdfObject node)
        {
            if (node != null)
            {
                PdfObject resolved = node.GetParent();
                if (PdfObject.IsType(resolved, 8))
                {
                    PdfObject inner = resolved.GetParent();
                    if (PdfObject.IsType(inner, 12))
                    {
                        return (PdfReference)inner;
                    }
                    else
                    {
                        return resolved.Document.ObjectTable.FindReference(((PdfIndirectObject)resolved).ObjectNumber, ((PdfIndirectObject)resolved).Generation);
                    }
                }
                else
                { 
                    if (PdfObject.IsType(resolved, 12))
                    {
                        return (PdfReference)resolved;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Appends six numbers, "scaleX 0 0 scaleY translateX translateY", to output without
        /// clearing it first. One TextBuilder is reused for each number because AppendNumber
        /// replaces its text rather than appending to it. Example: 2, 3, 10, 20 gives "2 0 0 3 10
        /// 20".
        /// </summary>
        public static void WriteRectangle(double scaleX, double scaleY, double translateX, double translateY, TextBuilder output)
        {
            TextBuilder number = new TextBuilder();
            AppendNumber(scaleX, number);
            output.Append(number.GetText());
            output.Append((" 0 0 "));
            AppendNumber(scaleY, number);
            output.Append(number.GetText());
            output.AppendChar(' ');
            AppendNumber(translateX, number);
            output.Append(number.GetText());
            output.AppendChar(' ');
            AppendNumber(translateY, number);
            output.Append(number.GetText());
        }
        /// <summary>
        /// Fills four bytes from CryptoProvider.FillRandomBytes and returns them as hex text
        /// through StringHelper.ToHexString.
        /// </summary>
        public static string GenerateRandomId()
        {
            byte[] bytes = new byte[4];
            CryptoProvider.FillRandomBytes(bytes, 0, 4);
            return StringHelper.ToHexString(bytes);
        }

        /// <summary>
        /// Maps a numeric hash id to an algorithm name; ids without a branch give "". Every name
        /// returned here is accepted by HashAlgorithmId and maps back to the same id: for example,
        /// 25 gives "SHA256" and "SHA256" gives 25.
        /// </summary>
        public static string HashAlgorithmName(int type)
        {
            if ((type == 23))
            {
                return "SHA1";
            }
            else if ((type == 24))
            {
                return "MD5";
            }
            else if ((type == 25))
            {
                return "SHA256";
            }
            else if ((type == 26))
            {
                return "SHA224";
            }
            else if ((type == 27))
            {
                return "SHA512";
            }
            else if ((type == 28))
            {
                return "SHA512/224";
            }
            else if ((type == 29))
            {
                return "SHA512/256";
            }
            else if ((type == 30))
            {
                return "SHA384";
            }
            else if ((type == 35))
            {
                return "SHA3_224";
            }
            else if ((type == 36))
            {
                return "SHA3_256";
            }
            else if ((type == 37))
            {
                return "SHA3_384";
            }
            else if ((type == 38))
            {
                return "SHA3_512";
            }
            else if ((type == 41))
            {
                return "KECCAK224";
            }
            else if ((type == 42))
            {
                return "KECCAK256";
            }
            else if ((type == 43))
            {
                return "KECCAK384";
            }
            else if ((type == 44))
            {
                return "KECCAK512";
            }
            else if ((type == 39))
            {
                return "SHAKE128";
            }
            else if ((type == 40))
            {
                return "SHAKE256";
            }
            else if ((type == 32))
            {
                return "MD4";
            }
            else if ((type == 33))
            {
                return "MD2";
            }
            else if ((type == 34))
            {
                return "MD5SHA1";
            }
            else if ((type == 31))
            {
                return "RIPEMD160";
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Lower-cases name with the invariant culture and maps it to the id that HashAlgorithmName
        /// uses. It accepts dashed spellings such as "SHA-256" for the SHA family, and "ripemd-160"
        /// or "md160" as well as "ripemd160". Unknown names return -1, and a null name throws at
        /// ToLower.
        /// </summary>
        public static int HashAlgorithmId(string name)
        {
            string lower = name.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            if (lower.Equals("sha1") || lower.Equals("sha-1"))
            {
                return 23;
            }
            else if (lower.Equals("md5"))
            {
                return 24;
            }
            else if (lower.Equals("sha256") || lower.Equals("sha-256"))
            {
                return 25;
            }
            else if (lower.Equals("sha224") || lower.Equals("sha-224"))
            {
                return 26;
            }
            else if (lower.Equals("sha512") || lower.Equals("sha-512"))
            {
                return 27;
            }
            else if (lower.Equals("sha512/224") || lower.Equals("sha-512/224"))
            {
                return 28;
            }
            else if (lower.Equals("sha512/256") || lower.Equals("sha-512/256"))
            {
                return 29;
            }
            else if (lower.Equals("sha384") || lower.Equals("sha-384"))
            {
                return 30;
            }
            else if (lower.Equals("sha3_224") || lower.Equals("sha3-224"))
            {
                return 35;
            }
            else if (lower.Equals("sha3_256") || lower.Equals("sha3-256"))
            {
                return 36;
            }
            else if (lower.Equals("sha3_384") || lower.Equals("sha3-384"))
            {
                return 37;
            }
            else if (lower.Equals("sha3_512") || lower.Equals("sha3-512"))
            {
                return 38;
            }
            else if (lower.Equals("keccak224"))
            {
                return 41;
            }
            else if (lower.Equals("keccak256"))
            {
                return 42;
            }
            else if (lower.Equals("keccak384"))
            {
                return 43;
            }
            else if (lower.Equals("keccak512"))
            {
                return 44;
            }
            else if (lower.Equals("shake128"))
            {
                return 39;
            }
            else if (lower.Equals("shake256"))
            {
                return 40;
            }
            else if (lower.Equals("md4"))
            {
                return 32;
            }
            else if (lower.Equals("md2"))
            {
                return 33;
            }
            else if (lower.Equals("md5sha1"))
            {
                return 34;
            }
            else if (lower.Equals("ripemd160") || lower.Equals("ripemd-160") || lower.Equals("md160"))
            {
                return 31;
            }
            return -1;
        }
        /// <summary>
        /// Returns the leading BER/DER element of data and drops any bytes after it. With a
        /// positive content length, the end is the reader's position after the header plus that
        /// length, so a 2-byte header with 10 content bytes copies 12 bytes. When GetContentLength
        /// returns 0 or less, the element is walked with SeekElement and ReadChild, and the
        /// position reached is used as the end instead.
        /// </summary>
        public static byte[] GetDerSequenceBytes(byte[] data)
        {
            BerCodec codec = new BerCodec(data);
            codec.ReadHeader();
            int length = codec.GetContentLength();
            if (length > 0)
            {
                length += codec.GetPosition();
            }
            else
            {
                codec.SeekElement(0);
                codec.ReadChild();
                length = codec.GetPosition();
            }
            return StringHelper.CopyRange(data, 0, length);
        }
        /// <summary>
        /// Parses a PDF-style date string: a leading "D:" is removed, apostrophes are deleted,
        /// whitespace is trimmed and a 'Z' is appended when no zone marker is present.
        /// DateTimeValue.ParseDateTimeChecked is tried first; if it throws EngineException,
        /// System.DateTime.Parse with the current culture is tried next. If both fail,
        /// EngineException 836 names the original text. Null or empty input returns null instead of
        /// throwing.
        /// </summary>
        public static DateTimeValue ParseDate(string value)
        {
            if (value == null || value.Length == 0)
            {
                return null;
            }

            TextBuilder text = new TextBuilder();
            text.SetText(value);
            if (text.StartsWith("D:"))
            {
                text.RemoveStart(2); // Remove the D: part
            }

            // Deleting the apostrophes turns a zone written as +HH'mm' into +HHmm before parsing.
            text.Replace("'", "");
            text.Trim(); // remove trailing/leading white space
            string normalized = AppendTimeZone(text);

            try
            {
                return new DateTimeValue(DateTimeValue.ParseDateTimeChecked(normalized, false));
            }
            catch (EngineException) { }

            try
            {
                return new DateTimeValue(System.DateTime.Parse(normalized));
            }
            catch (System.Exception) { }

            throw new EngineException(836, "Unsupported Date string: " + value);
        }

        public static DateTimeValue ParseAsn1Time(string value, bool generalized)
        {
            try
            {
                return DateTimeValue.FromAsn1Time(value, generalized);
            }
            catch (System.Exception)
            {
                throw new EngineException(836, "Unsupported ASN.1 Time string: " + value);
            }
        }

        /// <summary>
        /// Appends 'Z' only when the text has no trailing 'Z' and no '+' or '-' anywhere, so any
        /// hyphen counts as an existing zone marker. Returns the builder's text after the change.
        /// </summary>
        private static string AppendTimeZone(TextBuilder text)
        {
            if (!text.EndsWith("Z") && !text.Contains("+") && !text.Contains("-"))
            {
                text.AppendChar('Z');
            }
            return text.GetText();
        }
        /// <summary>
        /// An empty value clears output. Any other value goes through ParseDate, so unparsable text
        /// throws EngineException 836, and the parsed date is written with WriteDateValue.
        /// </summary>
        public static void WriteDateString(string value, bool withApostrophes, ByteBuffer output)
        {
            if (value.Length == 0)
            {
                output.Clear();
                return;
            }

            WriteDateValue(ParseDate(value), withApostrophes, output);
        }
        /// <summary>
        /// Replaces output's text with FormatNumber(value) rather than appending to it.
        /// </summary>
        public static void AppendNumber(double value, TextBuilder output)
        {
            output.SetText(FormatNumber(value));
        }
        /// <summary>
        /// WriteDateValue moves the last two bytes of text formatted with this pattern between
        /// apostrophes.
        /// </summary>
        private static string GetOffsetDateFormat()
        {
            return "yyyyMMddHHmmss-XXxx";
        }
        /// <summary>
        /// Appends "D:" and the formatted date to output; only a null date clears output instead.
        /// With withApostrophes, the last two bytes written are cut off and appended again between
        /// apostrophes, so formatted text ending in "0530" ends in "05'30'". Without it, the zone
        /// is written however FormatWithZone renders the "yyyyMMddHHmmssZ" pattern.
        /// </summary>
        public static void WriteDateValue(DateTimeValue date, bool withApostrophes, ByteBuffer output)
        {
            if (IsNullDate(date))
            {
                output.Clear();
                return;
            }
            output.AppendAscii("D:");
            if (withApostrophes)
            {
                output.AppendText(date.FormatWithZone(GetOffsetDateFormat()));
                byte[] minutes = new byte[2];
                // The two bytes are saved before SetLength shortens the buffer, because shortening
                // drops them.
                minutes[0] = (byte)output.GetByteAt(output.GetLength() - 2);
                minutes[1] = (byte)output.GetByteAt(output.GetLength() - 1);
                output.SetLength(output.GetLength() - 2);
                output.AppendChar('\'');
                output.AppendByte(minutes[0]);
                output.AppendByte(minutes[1]);
                output.AppendChar('\'');
            }
            else
            {
                output.AppendText(date.FormatWithZone("yyyyMMddHHmmssZ"));
            }

        }
        /// <summary>
        /// Re-renders a parsable date in the "yyyyMMddHHmmssZ" form of FormatDate. Text that
        /// ParseDate rejects is returned unchanged, empty text returns "", and a null value throws
        /// at value.Length.
        /// </summary>
        public static string NormalizeDateString(string value)
        {
            string result;
            if (value.Length > 0)
            {
                try
                {
                    result = FormatDate(ParseDate(value));
                }
                catch (System.Exception)
                {
                    result = value;
                }
            }
            else
            {
                return "";
            }
            return result;
        }
        /// <summary>
        /// A null date gives ""; otherwise the date is rendered with FormatWithZone.
        /// </summary>
        public static string FormatDate(DateTimeValue date)
        {
            if (date != null)
            {
                return date.FormatWithZone("yyyyMMddHHmmssZ");
            }
            return "";
        }
        /// <summary>
        /// Orders null before any date and treats two nulls as equal. Non-null dates are both
        /// converted to UTC first, so dates in different zones are compared on a common clock.
        /// </summary>
        public static int CompareDates(DateTimeValue first, DateTimeValue second)
        {
            // Both dates are null, return equality
            if (first == null && second == null)
            {
                return 0;
            }

            if (first == null && second != null)
            {
                return -1;
            }

            if (first != null && second == null)
            {
                return 1;
            }

            return first.ToUtc().CompareTo2(second.ToUtc());
        }

        /// <summary>
        /// Parses both strings with DateTimeValue.ParseDateTime and compares the results with
        /// CompareDates; both wrapped dates are non-null, so the null ordering there never applies.
        /// </summary>
        public static int CompareDateStrings(string first, string second)
        {
            System.DateTime firstTime = DateTimeValue.ParseDateTime(first);
            System.DateTime secondTime = DateTimeValue.ParseDateTime(second);
            DateTimeValue firstDate = new DateTimeValue(firstTime);
            DateTimeValue secondDate = new DateTimeValue(secondTime);
            return CompareDates(firstDate, secondDate);
        }
        public static bool IsEmptyString(string value)
        {
            return StringHelper.IsNullOrEmpty(value);
        }

        public static bool IsNullDate(DateTimeValue date)
        {
            if (date == null)
            {
                return true;
            }
            return false;
        }

        /*
         * @return [string] Current time/date in the format of YYYYMMDDhhmmssZ, e.g. 19970613125914Z.
         */
        public static string GetCurrentDateString()
        {
            DateTimeValue now = DateTimeValue.CreateNow();
            return now.FormatWithZone("yyyyMMddHHmmssZ");
        }

        /// <summary>
        /// Returns the apostrophe form written by WriteDateString, including the "D:" prefix; empty
        /// input leaves the buffer empty before GetString.
        /// </summary>
        public static string EncodeDateString(string value)
        {
            ByteBuffer output = new ByteBuffer();
            WriteDateString(value, true, output);
            return output.GetString();
        }

        public static string IdentityString(string value)
        {
            return value;
        }
        /// <summary>
        /// Reads one code point from text at position[0] and advances it; the one-element array is
        /// a cursor shared with the caller. 0xFFFF is returned at the end of the text, for the
        /// byte-order marks 0xFEFF and 0xFFFE, for a high surrogate with nothing after it, and for
        /// a high surrogate followed by a char that is not a low surrogate (which consumes both
        /// chars). A lone low surrogate is returned unchanged.
        /// </summary>
        public static int ReadCodePoint(string text, int[] position, int length)
        {
            if (position[0] >= length)
            {
                return 0xFFFF;
            }
            int code = text[position[0]];
            position[0]++;
            if ((code == 0xFEFF) || (code == 0xFFFE))
            {
                code = 0xFFFF;
            }
            else if ((code & 0xFC00) == 0xD800)
            { // high surrogate
                if (position[0] >= length)
                {
                    return 0xFFFF;
                }
                int low = text[position[0]];
                position[0]++;
                if ((low & 0xFC00) != 0xDC00)
                {
                    code = 0xFFFF;
                }
                else
                {
                    // Combines the surrogate pair: 0xD83D followed by 0xDE00 gives 0x10000 +
                    // ((0x3D << 10) | 0x200) = 0x1F600.
                    code = (0x10000 + (((code & 0x3FF) << 10) | (low & 0x3FF)));
                }
            }
            return code;
        }

        /// <summary>
        /// Clears result and fills it with the distinct code points of text[0..length) in ascending
        /// order, skipping every 0xFFFF from ReadCodePoint. Example: "bab" gives 97, 98.
        /// </summary>
        public static void CollectUniqueCodePoints(string text, int length, System.Collections.Generic.IList<int> result)
        {
            result.Clear();
            if (length == 0)
            {
                return;
            }

            int[] position = new int[1];
            System.Collections.Generic.List<int> codePoints = new System.Collections.Generic.List<int>();
            while (position[0] < length)
            {
                int codePoint = ReadCodePoint(text, position, length);
                if (codePoint != 0xFFFF)
                { // 0xFFFF is invalid (and also the value returned on EOF)
                    codePoints.Add(codePoint);
                }
            }
            if (codePoints.Count == 0)
            {
                return;
            }
            // Sorting first lets the loop below drop duplicates by comparing each value only with
            // its neighbour.
            SortList(codePoints);

            // filter out duplicates
            int current = codePoints[0];
            result.Add(current);
            for (int i = 1; i < codePoints.Count; i++)
            {
                if (!codePoints[i].Equals(codePoints[i - 1]))
                {
                    current = codePoints[i];
                    result.Add(current);
                }
            }
        }

        /// <summary>
        /// Sorts list in ascending order in place, using adjacent swaps done by RemoveAt and
        /// Insert. Each pass walks from the end toward index pass and carries the smallest
        /// remaining value down to that index, and a pass with no swap ends the sort early.
        /// Example: [3, 1, 2] becomes [1, 3, 2] after pass 0 and [1, 2, 3] after pass 1.
        /// </summary>
        private static void SortList(System.Collections.Generic.List<int> list)
        {
            if (list == null || list.Count <= 1) return;
            {
                int last = list.Count - 1;
                bool swapped;
                int current, previous;
                int pass = 0;
                for (; pass < last; pass++)
                {
                    swapped = false;
                    for (int i = last; i > pass; i--)
                    {
                        current = list[i];
                        previous = list[i - 1];
                        if (current < previous)
                        {
                            int moved = current;
                            list.RemoveAt(i);
                            list.Insert(i - 1, moved);
                            swapped = true;
                        }
                    }
                    if (!swapped) return;
                }
            }
        }

        /// <summary>
        /// Combines data[offset] as the high byte and data[offset + 1] as the low byte. The short
        /// cast makes values of 0x8000 and above negative, so FF FE reads as -2.
        /// </summary>
        public static short ReadInt16BigEndian(byte[] data, int offset)
        {
            return (short)((data[offset + 1] & 0xFF) + ((data[offset] & 0xFF) << 8));
        }

        /// <summary>
        /// Writes the low 16 bits of value, high byte first. When offset is negative or leaves
        /// fewer than two bytes in dest, nothing is written and no error is raised.
        /// </summary>
        public static void WriteInt16BigEndian(int value, byte[] dest, int offset)
        {
            if (offset >= 0 && offset < dest.Length - 1)
            {
                dest[offset] = (byte)(value >> 8);
                dest[offset + 1] = (byte)(value & 0xFF);
            }
        }
        /// <summary>
        /// Big-endian read with no bounds check of its own; a top byte of 0x80 or more yields a
        /// negative int, because shifting it into bit 31 sets the sign.
        /// </summary>
        public static int ReadInt32BigEndian(byte[] data, int offset)
        {
            return (data[offset + 3] & 0xFF) + ((data[offset + 2] & 0xFF) << 8) + ((data[offset + 1] & 0xFF) << 16) + ((data[offset] & 0xFF) << 24);
        }

        /// <summary>
        /// Writes four bytes, high byte first, only when all of them fit from offset; otherwise
        /// dest is left untouched.
        /// </summary>
        public static void WriteInt32BigEndian(int value, byte[] dest, int offset)
        {
            if (offset >= 0 && offset < dest.Length - 3)
            {
                dest[offset] = (byte)((value >> 24) & 0xFF);
                dest[offset + 1] = (byte)((value >> 16) & 0xFF);
                dest[offset + 2] = (byte)((value >> 8) & 0xFF);
                dest[offset + 3] = (byte)(value & 0xFF);
            }
        }
        /// <summary>
        /// Follows the same rule as WriteInt32BigEndian for eight bytes: an out-of-range offset
        /// writes nothing.
        /// </summary>
        public static void WriteInt64BigEndian(long value, byte[] dest, int offset)
        {
            if (offset >= 0 && offset < dest.Length - 7)
            {
                dest[offset] = (byte)((value >> 56) & 0xFF);
                dest[offset + 1] = (byte)((value >> 48) & 0xFF);
                dest[offset + 2] = (byte)((value >> 40) & 0xFF);
                dest[offset + 3] = (byte)((value >> 32) & 0xFF);
                dest[offset + 4] = (byte)((value >> 24) & 0xFF);
                dest[offset + 5] = (byte)((value >> 16) & 0xFF);
                dest[offset + 6] = (byte)((value >> 8) & 0xFF);
                dest[offset + 7] = (byte)(value & 0xFF);
            }
        }

        /// <summary>
        /// Reads eight big-endian bytes as two 32-bit halves. An out-of-range offset returns 0,
        /// which cannot be told apart from a stored zero.
        /// </summary>
        public static long ReadInt64BigEndian(byte[] data, int offset)
        {
            if (offset >= 0 && offset < data.Length - 7)
            {
                int low = (data[offset + 7] & 0xFF) + ((data[offset + 6] & 0xFF) << 8) + ((data[offset + 5] & 0xFF) << 16) + ((data[offset + 4] & 0xFF) << 24);
                int high = (data[offset + 3] & 0xFF) + ((data[offset + 2] & 0xFF) << 8) + ((data[offset + 1] & 0xFF) << 16) + ((data[offset] & 0xFF) << 24);
                // Masking with 0xFFFFFFFFL keeps the low half's sign bit from spreading: without
                // it, a low half of 0x80000000 would lower the result by 2^32.
                return (low & 0xFFFFFFFFL) + ((high & 0xFFFFFFFFL) << 32);
            }
            else
            {
                return 0;
            }

        }
        /// <summary>
        /// Clears output and appends one byte per big-endian 16-bit unit of
        /// data[offset..offset+length), keeping only each unit's low byte. So 00 41 becomes 0x41,
        /// and a trailing odd byte is ignored because length &gt;&gt; 1 counts whole units.
        /// </summary>
        public static void AppendUtf16Bytes(byte[] data, int offset, int length, TextBuilder output)
        {
            output.Clear();
            for (int count = length >> 1, i = 0; i < count; i++)
            {
                output.AppendByte((byte)ReadInt16BigEndian(data, offset));
                offset += 2;
            }
        }

        /// <summary>
        /// Splits text into comma-separated key=value entries and adds each key and value to the
        /// two lists in matching order. Spaces are skipped only while the current entry is still
        /// empty, and the last character of text also ends an entry. A backslash followed by a
        /// double quote toggles a quoted mode in which commas are kept as text, and both the
        /// backslash and the quote stay in the value.
        /// </summary>
        public static void ParseKeyValuePairs(string text, System.Collections.Generic.IList<string> keys, System.Collections.Generic.IList<string> values)
        {
            bool quoted = false;
            int length = text.Length;
            TextBuilder current = new TextBuilder();
            for (int i = 0; i < length; i++)
            {
                char ch = text[i];
                if (ch == '\\' && i + 1 < length && text[i + 1] == '\"')
                {
                    quoted = !quoted;
                }
                // While quoted, every char, including the last, is only appended, so text that
                // ends inside quotes never adds its final entry.
                if (quoted)
                {
                    current.AppendChar(ch);
                }
                else
                {
                    bool complete = (i + 1 == length);
                    if (ch == ',')
                    {
                        complete = true;
                    }
                    else
                    {
                        // A space before any other character of an entry is skipped before the
                        // completion check, so it cannot complete an entry even at the end of
                        // text: "a=1, " yields one pair.
                        if (ch == ' ' && current.GetLength() == 0)
                        {
                            continue;
                        }
                        current.AppendChar(ch);
                    }

                    if (complete)
                    { // copy key and value
                        // The entry is split at the position that IndexOf reports for '='. When
                        // there is none, the split index is forced to 0 and the value is taken
                        // from index 1 onward.
                        int separator = current.IndexOf('=');
                        if (separator < 0)
                            separator = 0;
                        string value = current.Substring(separator + 1);
                        current.Crop(0, separator);
                        keys.Add(current.GetText());
                        values.Add(value);
                        current.Clear();
                    }
                }
            }
        }

        public static char GetDirectorySeparator()
        {
            return Path.DirectorySeparatorChar;
        }

        public static bool IsValidFileName(string path)
        {
            TempFile file = new TempFile(path);
            return file.IsValidName();
        }

        /// <summary>
        /// Scans path from the end and stops at the first '.', ':', '/' or '\\'. Only a '.' found
        /// before any separator sets output to the text from that dot on. Example: "docs/file.pdf"
        /// gives ".pdf", while "v1.0/readme" leaves output empty.
        /// </summary>
        public static void ExtractExtension(string path, TextBuilder output)
        {
            int length = path.Length;
            // clean destination string
            output.Clear();
            for (int i = length - 1; i >= 0; i--)
            {
                char ch = path[i];
                if (ch == '.' || ch == ':' || ch == '/' || ch == '\\')
                {
                    if (ch == '.')
                    {
                        output.SetText(StringHelper.SubstringFrom(path, i));
                        return;
                    }
                    break;
                }
            }
        }

        public static string GetFileName(string path)
        {
            TempFile file = new TempFile(path);
            return file.GetName();
        }


        public static bool BytesEqual(byte[] first, byte[] second, bool ignoreWhitespace)
        {
            return StringHelper.ArrayEquals(first, second);
        }

        /// <summary>
        /// Two names are equal when their rawBytes arrays match under StringHelper.ArrayEquals;
        /// KeysEqual applies the same test to rawEncoding.
        /// </summary>
        public static bool NamesEqual(OcspCertId first, OcspCertId second, bool ignoreWhitespace)
        {
            return StringHelper.ArrayEquals(first.rawBytes, second.rawBytes);
        }

        public static bool KeysEqual(OcspSingleResponse first, OcspSingleResponse second)
        {
            return StringHelper.ArrayEquals(first.rawEncoding, second.rawEncoding);
        }
        /// <summary>
        /// Returns true only when PdfConstants.IsWindows does.
        /// </summary>
        public static bool IsEnvironmentSupported()
        {
            return PdfConstants.IsWindows();
        }
        /// <summary>
        /// The range is inclusive: 1000 and 1020 both return true.
        /// </summary>
        public static bool IsCodeInRange(int code)
        {
            return (code >= 1000 && code <= 1020);
        }
        /// <summary>
        /// Only 1022 matches, which lies just outside the 1000 to 1020 range of IsCodeInRange.
        /// </summary>
        public static bool IsSpecialCode(int code)
        {
            return (code == 1022);
        }

        /// <summary>
        /// Each helper of this kind indexes CharClassTable.Flags by the low byte of its argument
        /// and tests one flag: 32 here, 16 in IsOctalByte and 64 in IsHexDigitCode.
        /// </summary>
        public static bool IsDigitByte(byte value)
        {
            return ((CharClassTable.Flags[(value & 0xFF)] & 32) > 0);
        }

        public static bool IsOctalByte(byte value)
        {
            return ((CharClassTable.Flags[value & 0xFF] & 16) > 0);
        }

        public static bool IsHexDigitCode(int code)
        {
            return ((CharClassTable.Flags[code & 0xFF] & 64) > 0);
        }

        /// <summary>
        /// Decodes data as ASN.1 into the name instance passed in rather than creating a new one.
        /// </summary>
        public static void ReadNameFromBytes(byte[] data, OcspCertId name)
        {
            AsnParser parser = new AsnParser(data);
            name.DecodeFrom(parser);
        }

        /// <summary>
        /// Creates a response and fills it by decoding data through an AsnParser.
        /// </summary>
        public static OcspSingleResponse ReadKeyFromBytes(byte[] data)
        {
            OcspSingleResponse response = new OcspSingleResponse();
            AsnParser parser = new AsnParser(data);
            response.DecodeFrom(parser);
            return response;
        }
        /// <summary>
        /// Appends item unless an entry with an identical rawEncoding is already in the list; in
        /// that case the existing entry stays and item is dropped.
        /// </summary>
        public static void AddKeyIfAbsent(System.Collections.Generic.IList<OcspSingleResponse> list, OcspSingleResponse item)
        {
            for (int count = list.Count, i = 0; i < count; i++)
            {
                if (KeysEqual(list[i], item))
                {
                    return;
                }
            }

            list.Add(item);
        }

        /// <summary>
        /// Applies the same rule by rawBytes, through NamesEqual.
        /// </summary>
        public static void AddNameIfAbsent(System.Collections.Generic.IList<OcspCertId> list, OcspCertId item)
        {
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                if (NamesEqual(list[i], item, true))
                {
                    return;
                }
            }
            list.Add(item);
        }

        /// <summary>
        /// Adds item only when no entry matches it under CertificateHelper.IsSameCertificate.
        /// </summary>
        public static void AddResourceIfAbsent(System.Collections.Generic.IList<Certificate2> list, Certificate2 item)
        {
            if (!ContainsResource(list, item))
            {
                list.Add(item);
            }
        }
        public static bool ContainsResource(System.Collections.Generic.IList<Certificate2> list, Certificate2 item)
        {
            return (IndexOfResource(list, item) >= 0);
        }

        /// <summary>
        /// Returns the index of the first entry that IsSameCertificate matches, or -1 when none
        /// does.
        /// </summary>
        public static int IndexOfResource(System.Collections.Generic.IList<Certificate2> list, Certificate2 item)
        {
            for (int count = list.Count, i = 0; i < count; i++)
            {
                if (CertificateHelper.IsSameCertificate(list[i], item))
                {
                    return i;
                }
            }
            return -1;
        }

        public static Certificate4 GetResourceType(Certificate2 certificate)
        {
            return certificate.ParseCertificateIdentity();
        }


        /// <summary>
        /// Math.Round with no mode rounds halves to the even neighbour, so 2.5 gives 2 and 3.5
        /// gives 4 before the cast to long.
        /// </summary>
        public static long RoundToLong(double value)
        {
            return (long)(Math.Round(value, 0));
        }
        /// <summary>
        /// Values that equal their int cast print as plain integers, so 2.0 gives "2"; anything
        /// else, such as 2.5, goes through FormatNumber.
        /// </summary>
        public static string FormatDoubleValue(double value)
        {
            if ((int)value == value)
            {
                return ((int)value).ToString() ?? "";
            }
            else
            {
                return FormatNumber(value);
            }
        }

        /// <summary>
        /// Writes value as exactly three octal digits, adding 48 ('0') to each 3-bit group: 10
        /// gives "012" and 255 gives "377".
        /// </summary>
        public static void WriteOctalByte(byte value, ByteBuffer output)
        {
            output.AppendChar((char)((value >> 6) + 48));
            output.AppendChar((char)(((value >> 3) & 7) + 48));
            output.AppendChar((char)((value & 7) + 48));
        }

        /// <summary>
        /// Tests flag 1 for the low byte of code, so 0x120 is classed like 0x20.
        /// </summary>
        public static bool IsWhiteSpaceCode(int code)
        {
            return ((CharClassTable.Flags[(code & 0xFF)] & 1) > 0);
        }
        /// <summary>
        /// Mask 3 tests flag 1 together with flag 2; IsRegularCharCode is its exact complement.
        /// </summary>
        public static bool IsWhiteOrDelimiter(int code)
        {
            return ((CharClassTable.Flags[code & 0xFF] & 3) > 0);
        }
        public static bool IsRegularCharCode(int code)
        {
            return ((CharClassTable.Flags[code & 0xFF] & 3) == 0);
        }

        /// <summary>
        /// Returns true when flag 8 is clear for the low byte of code.
        /// </summary>
        public static bool IsNotLineBreak(int code)
        {
            return ((CharClassTable.Flags[code & 0xFF] & 8) == 0);
        }
        public static bool IsNotClosingAngle(int code)
        {
            return (code != '>');
        }

        public static bool IsHexDigitCodePoint(int code)
        {
            return IsHexDigitCode(code);
        }

        /// <summary>
        /// Convert.ToInt32 accepts only bases 2, 8, 10 and 16 and throws ArgumentException for any
        /// other. In base 16, "ff" gives 255 and "FFFFFFFF" gives -1.
        /// </summary>
        public static int ParseIntWithBase(string text, int numberBase)
        {
            return Convert.ToInt32(text, numberBase);
        }

        public static string GetRandomName()
        {
            return StringHelper.GetRandomName();
        }

        /// <summary>
        /// When a equals b, b is returned.
        /// </summary>
        public static int MaxInt(int a, int b)
        {
            if (a <= b) return b;
            return a;
        }
        /// <summary>
        /// Returns b whenever a &gt; b is false, which includes a NaN on either side: a NaN in b is
        /// returned, and a NaN in a is replaced by b.
        /// </summary>
        public static double MaxDouble(double a, double b)
        {
            if (!(a > b)) return b;
            return a;
        }
        /// <summary>
        /// Returns the largest of the three values: (1, 5, 3) gives 5 and (1, 2, 3) gives 3. A NaN
        /// from MaxDouble fails the comparison, and c is returned.
        /// </summary>
        public static double ClampDouble(double a, double b, double c)
        {
            if (!(MaxDouble(a, b) > c)) return c;
            return MaxDouble(a, b);
        }
        public static long MaxLong(long a, long b)
        {
            if (a <= b) return b;
            return a;
        }
        public static float MaxFloat(float a, float b)
        {
            if (!(a > b)) return b;
            return a;
        }

        public static int MinInt(int a, int b)
        {
            if (a >= b) return b;
            return a;
        }
        /// <summary>
        /// As with MaxDouble, a NaN makes the comparison false and b is returned.
        /// </summary>
        public static double MinDouble(double a, double b)
        {
            if (!(a < b)) return b;
            return a;
        }
        public static long MinLong(long a, long b)
        {
            if (a >= b) return b;
            return a;
        }
        public static float MinFloat(float a, float b)
        {
            if (!(a < b)) return b;
            return a;
        }

        /// <summary>
        /// Values not greater than 0 are negated, so -0.0 becomes +0.0; NaN fails value &lt;= 0 and
        /// is returned unchanged.
        /// </summary>
        public static double AbsDouble(double value)
        {
            if (!(value <= 0)) return value;
            return 0 - value;
        }
        /// <summary>
        /// In the default unchecked context, negating int.MinValue yields int.MinValue again, so
        /// that one input comes back negative.
        /// </summary>
        public static int AbsInt(int value)
        {
            if (value >= 0) return value;
            return (-value);
        }
        public static long AbsLong(long value)
        {
            if (value >= 0) return value;
            return(-value);
        }
        public static double CeilingOf(double value)
        {
            return Math.Ceiling(value);
        }
        public static double FloorOf(double value)
        {
            return Math.Floor(value);
        }
        /// <summary>
        /// Reads the windir environment variable and falls back to SystemRoot when windir is
        /// missing or empty; if SystemRoot is also unset, the result is null or empty.
        /// </summary>
        public static string GetWindowsDirectory()
        {
            string directory = System.Environment.GetEnvironmentVariable("windir");
            if (directory == null || (directory.Length == 0))
            {
                return directory = System.Environment.GetEnvironmentVariable("SystemRoot");
            }
            return directory;
        }
        /// <summary>
        /// Returns the current user's profile folder, from Environment.SpecialFolder.UserProfile.
        /// </summary>
        public static string GetSystemFolder()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        }

        /// <summary>
        /// Returns the first index at which pattern occurs in data. A null array gives -1, an empty
        /// pattern gives 0, and a pattern longer than data gives -1. Example: pattern {3, 4} in {1,
        /// 3, 4, 3, 4} gives 1.
        /// </summary>
        public static int IndexOfBytes(byte[] data, byte[] pattern)
        {
            if (data == null || pattern == null)
            {
                return -1;
            }
            if (pattern.Length == 0)
            {
                return 0;
            }
            if (data.Length < pattern.Length)
            {
                return -1;
            }
            // i stops at data.Length - pattern.Length, so data[i + j] never runs past the end.
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                bool found = true;
                for (int j = 0; j < pattern.Length; j++)
                {
                    if (data[i + j] != pattern[j])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Fills table with color names and their #rrggbb values. Dictionary.Add throws
        /// ArgumentException on a repeated key, so each name may appear only once. Some colors have
        /// two spellings, such as gray and grey, stored as separate keys.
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
        /// Looks name up without regard to case by lower-casing it first; the table is built on the
        /// first call and kept in colorTable. An unknown name returns defaultValue, and
        /// EngineException 892 is thrown only when defaultValue is null.
        /// </summary>
        private static string LookupColor(string name, string defaultValue)
        {
            // The new table is assigned to colorTable only after FillColorTable returns, so
            // colorTable is either null or a complete table.
            if (colorTable == null)
            {
                System.Collections.Generic.Dictionary<string, string> table = new System.Collections.Generic.Dictionary<string, string>();
                FillColorTable(table);
                colorTable = table;
            }
            name = name.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            string hex;
            colorTable.TryGetValue(name, out hex);
            if (hex == null)
            {
                hex = defaultValue;
            }
            if (hex == null)
            {
                throw new EngineException(892, "Unsupported color [" + name + "].");
            }
            return hex;
        }

        /// <summary>
        /// Converts a color to red, green and blue fractions of 255. A 7-character string starting
        /// with '#' is used unchanged; anything else is looked up as a name, with "" as the
        /// fallback. A result that is still not '#' plus six characters returns defaultValue, or
        /// throws EngineException 892 when defaultValue is null. Example: "white" becomes
        /// "#ffffff", and each of its three two-character fields is parsed by
        /// StringHelper.ParseNumber and divided by 255.
        /// </summary>
        public static double[] ParseColorToRgb(string color, double[] defaultValue)
        {
            if (!color.StartsWith("#", StringComparison.Ordinal) || color.Length != 7)
                color = LookupColor(color, "");

            if (color.StartsWith("#", StringComparison.Ordinal) && color.Length == 7)
            {
                try
                {
                    return new double[] 
                    { 
                        ((int)StringHelper.ParseNumber(StringHelper.Slice(color, 1, 3)) / 255d), /* r */
                        ((int)StringHelper.ParseNumber(StringHelper.Slice(color, 3, 5)) / 255d), /* g */
                        ((int)StringHelper.ParseNumber(StringHelper.Slice(color, 5, 7)) / 255d) /* b */
                    };
                }
                catch (System.Exception ex)
                {
                    // A parse failure returns defaultValue when one was given; otherwise the
                    // caught exception is thrown again.
                    if (defaultValue != null)
                        return defaultValue;
                    throw ex;
                }
            }
            if (defaultValue != null)
                return defaultValue;
            throw new EngineException(892, ("Unsupported color [" + color) + "].");
        }

        /// <summary>
        /// Hex text left-padded with zeros to width. Example: value 5 with width 2 gives "05".
        /// </summary>
        public static string PadLeftWithZeros(int value, int width)
        {
            // Text that is already at least width long is returned unchanged, so values that need
            // more digits are not cut.
            string hex = StringHelper.ToHex(value);
            for (; hex.Length < width; hex = "0" + hex)
            {
            }
            return hex;
        }

        /// <summary>
        /// Converts fractions back to "#RRGGBB": each channel is multiplied by 255, truncated by
        /// the int cast and padded to two hex digits, and the whole string is upper-cased. Example:
        /// {1, 0.5, 0} gives 255, 127 and 0, and so "#FF7F00". Arrays of any length other than 3
        /// give "".
        /// </summary>
        public static string FormatHexColor(double[] rgb)
        {
            if (rgb.Length == 3)
            {
                return ("#" + PadLeftWithZeros((int)(rgb[0] * 255d), 2) + PadLeftWithZeros((int)(rgb[1] * 255d), 2) + PadLeftWithZeros((int)(rgb[2] * 255d), 2)).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            }
            return "";
        }

        /// <summary>
        /// Shared culture for IntToString and LongToString, so digits and signs do not depend on
        /// the machine's culture settings.
        /// </summary>
        private static System.Globalization.CultureInfo invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
        public static bool ShowDiagnostics = false;
        /// <summary>
        /// Color-name table built by the first LookupColor call and reused afterwards; it is null
        /// until then.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> colorTable = null;
    }
}
