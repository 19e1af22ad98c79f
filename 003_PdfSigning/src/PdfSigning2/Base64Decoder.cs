/*
 * Reads CMS data incrementally and logs, for each recipient entry, the issuer, serial number,
 * encrypted key and algorithm. EnvelopedDataDecryptor.Decrypt pulls 4096-byte blocks from a stream
 * adapter. PemBlockParser strips a begin marker and holds back an end marker. Base64Decoder is
 * switched on when PEM was found or when the first block looks like plain text, and the result
 * joins a pending buffer that ContentInfo2 decodes as far as it can. The parser and decoder keep
 * state between blocks, so one instance of each must see the blocks in order. TeeStream copies
 * writes to an inner stream and a named sink, and ArmoredLineStream removes length-line framing
 * from a source stream.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Globalization;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime;

namespace PdfSigning2 {
    /// <summary>
    /// Implements a Base64-to-binary decoder.
    /// </summary>
    internal class Base64Decoder
    {
        /// <summary>
        /// Maps a byte value below 128 to its 6-bit value; -1 marks a byte that Decode skips, and
        /// 99 marks the padding value that selects a shorter group.
        /// </summary>
        private static sbyte[] decodeTable;
        /// <summary>
        /// Cached table size; Decode rejects bytes at or above it before indexing, so no byte can
        /// index past the table.
        /// </summary>
        private static int tableLength;

        /// <summary>
        /// Fills the table in index order, one statement per entry; the assignments must stay in
        /// sequence because each relies on the post-increment of i.
        /// </summary>
        static Base64Decoder()
        {
            decodeTable = new sbyte[128];
            tableLength = decodeTable.Length;
            int i = 0;

            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = 62;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = 63;
            decodeTable[i++] = 52;
            decodeTable[i++] = 53;
            decodeTable[i++] = 54;
            decodeTable[i++] = 55;
            decodeTable[i++] = 56;
            decodeTable[i++] = 57;
            decodeTable[i++] = 58;
            decodeTable[i++] = 59;
            decodeTable[i++] = 60;
            decodeTable[i++] = 61;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = 99;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = 0;
            decodeTable[i++] = 1;
            decodeTable[i++] = 2;
            decodeTable[i++] = 3;
            decodeTable[i++] = 4;
            decodeTable[i++] = 5;
            decodeTable[i++] = 6;
            decodeTable[i++] = 7;
            decodeTable[i++] = 8;
            decodeTable[i++] = 9;
            decodeTable[i++] = 10;
            decodeTable[i++] = 11;
            decodeTable[i++] = 12;
            decodeTable[i++] = 13;
            decodeTable[i++] = 14;
            decodeTable[i++] = 15;
            decodeTable[i++] = 16;
            decodeTable[i++] = 17;
            decodeTable[i++] = 18;
            decodeTable[i++] = 19;
            decodeTable[i++] = 20;
            decodeTable[i++] = 21;
            decodeTable[i++] = 22;
            decodeTable[i++] = 23;
            decodeTable[i++] = 24;
            decodeTable[i++] = 25;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = -1;
            decodeTable[i++] = 26;
            decodeTable[i++] = 27;
            decodeTable[i++] = 28;
            decodeTable[i++] = 29;
            decodeTable[i++] = 30;
            decodeTable[i++] = 31;
            decodeTable[i++] = 32;
            decodeTable[i++] = 33;
            decodeTable[i++] = 34;
            decodeTable[i++] = 35;
            decodeTable[i++] = 36;
            decodeTable[i++] = 37;
            decodeTable[i++] = 38;
            decodeTable[i++] = 39;
            decodeTable[i++] = 40;
            decodeTable[i++] = 41;
            decodeTable[i++] = 42;
            decodeTable[i++] = 43;
            decodeTable[i++] = 44;
            decodeTable[i++] = 45;
            decodeTable[i++] = 46;
            decodeTable[i++] = 47;
            decodeTable[i++] = 48;
            decodeTable[i++] = 49;
            decodeTable[i++] = 50;
            decodeTable[i++] = 51;
        }

        /// <summary>
        /// Collects up to four table values; these fields live on the instance and are not reset
        /// when Decode starts, so a group split across two calls is completed by the next call.
        /// </summary>
        private sbyte[] quad = new sbyte[4];
        private int quadCount;

        public Base64Decoder()
        {
        }

        /// <summary>
        /// Decodes a byte array of LITERAL-BASE64 data into binary data. At end,
        /// any left-over characters are kept for the next call.
        /// </summary>
        /// <param name="data">Array of bytes which contains LITERAL-BASE64 data.</param>
        /// <param name="offset">Offset of the byte in buffer to start processing from.</param>
        /// <param name="length">Number of bytes in buffer to process.</param>
        /// <returns>The decoded binary data.</returns>
        public byte[] Decode(byte[] data, int offset, int length)
        {
            // end is one past the last index to read; for offset 10 and length 20 the loop covers
            // indexes 10 to 29.
            int end = length + offset;

            ByteBuffer2 localBuffer = new ByteBuffer2();

            for (int i = offset; i < end; ++i)
            {
                // Bytes of 128 or more and bytes whose entry is -1 are dropped without error and
                // do not count toward the group of four.
                if (data[i] < tableLength && decodeTable[data[i]] >= 0)
                {
                    quad[quadCount++] = decodeTable[data[i]];
                }
                // quadCount never exceeds 4, so this runs at most once per input byte, as soon as
                // a group is full.
                while (quadCount >= 4)
                {
                   // A padding value in the last slot yields two bytes, in the last two slots one
                   // byte, otherwise three.
                   switch (quad[3] == 99 ?
                          (quad[2] == 99 ?
                          //1 byte to get..
                           1 :
                          //2 bytes to get..
                           2) :
                              // 3 bytes to get ..
                              3)
                        {
                          case 1:
                           localBuffer.Append((byte)(
                             ((quad[0] << 2) | (quad[1] >> 4)) & 0xFF));
                           break;
                          case 2:
                            localBuffer.Append((byte)(
                              ((quad[0] << 2) | (quad[1] >> 4)) & 0xFF));
                            localBuffer.Append((byte)(
                              ((quad[1] << 4) | (quad[2] >> 2)) & 0xFF));
                            break;
                          case 3:
                            // Example: values 19, 22, 5, 46 give (76|1)=77, (352|1)&0xFF=97 and
                            // (320|46)&0xFF=110; the &0xFF keeps only the low eight bits of each
                            // shifted sum.
                            localBuffer.Append((byte)(
                              ((quad[0] << 2) | (quad[1] >> 4)) & 0xFF));
                            localBuffer.Append((byte)(
                              ((quad[1] << 4) | (quad[2] >> 2)) & 0xFF));
                           localBuffer.Append((byte)(
                             ((quad[2] << 6) | (byte)(quad[3])) & 0xFF));
                           break;
                    }
                    // Clearing the count starts the next group; the old values in quad are
                    // overwritten before they are read again.
                    quadCount = 0;
                }
            }

            // Only complete groups of this call are returned; nothing from a partial group is
            // included.
            return localBuffer.ToArray();
        }
    }

    /// <summary>
    /// Encapsulates logic which detects PEM-encoded CMS data, and extracts the DER-encoded
    /// portion of the data.
    /// </summary>
    internal class PemBlockParser {
		/// <summary>
		/// True until Feed has decided whether the input starts with BeginMarker; stays true across
		/// calls while the collected bytes are only a partial match.
		/// </summary>
		private bool checkBegin = true;                        // allow checking for begin line
		/// <summary>
		/// Set once the whole BeginMarker was seen; IsComplete reports it, and TakeBlock then
		/// requires the held-back tail to start with EndMarker.
		/// </summary>
		private bool isPem;
		/// <summary>
		/// Holds bytes across calls: a partial begin marker while checkBegin is set, later the
		/// bytes from the first '-' found near the end of a block onward.
		/// </summary>
		private ByteBuffer2 lineBuffer = new ByteBuffer2();
        private byte[] content;                                  // data to pass through
		private int contentOffset;                                      // offset to pass through
		private int contentCount;                                      // count to pass through

		/// <summary>
		/// GetBuffer, GetOffset and GetLength describe the output of the last Feed that returned
		/// true; content may be the caller's own array, so it is only valid until that array is
		/// refilled.
		/// </summary>
		public byte[] GetBuffer()
		{
			return content;
		}

		public int GetOffset()
		{
			return contentOffset;
		}

		public int GetLength()
		{
			return contentCount;
		}

		public bool IsComplete()
		{
			return isPem;
		}

		/// <summary>
		/// Called after the last Feed: for PEM input it throws unless the held-back bytes start
		/// with EndMarker; for input that matched BeginMarker only partly it returns those buffered
		/// bytes as ordinary data; otherwise it returns null.
		/// </summary>
		public byte[] TakeBlock()
		{
			if (isPem && !ByteBuffer2.StartsWith(lineBuffer.ToArray(), EndMarker))
				throw new EngineException(10000, "Invalid PEM data.");

			// Example: an input of just eight marker characters never completes the marker, so
			// those eight bytes come back here instead of being lost.
			if (checkBegin && !isPem && lineBuffer.Size() > 0) {
				byte[] data = lineBuffer.ToArray();
				lineBuffer.Clear();
				checkBegin = isPem = false;
				return data;
			}

			return null;
		}

		/**
          * Consumes the specified bytes from the buffer. The parser's <code>GetBuffer</code>,
          * <code>GetOffset</code> and <code>GetLength</code> methods can be used after
          * invoking this method to obtain the available output data, if any.
          *
          * @param bytes the buffer from which to consume bytes
          * @param offset the offset within the buffer where bytes are to be consumed
          * @param count the number of bytes to consume at the specified offset
          * @return true if any output data is available
          */
		public bool Feed(byte[] bytes, int offset, int count)
		{
			bool result = false;

			if (checkBegin) {
				// Only as many bytes as the marker still lacks are taken; with 19 marker bytes, 5
				// already buffered and a 100-byte block, needed is 14.
				int needed = BeginMarker.Length - lineBuffer.Size();

				if (count < needed)
					needed = count;

				lineBuffer.AppendRange(bytes, offset, offset + needed);

				if (ByteBuffer2.IsPrefixOf(BeginMarker, lineBuffer.ToArray())) {
					// A full match moves offset and count past the marker, so the rest of this
					// block is passed through and also goes through the end-marker scan below.
					if (lineBuffer.Size() == BeginMarker.Length) {
						// The whole line match
						isPem = true;
						checkBegin = false;
						lineBuffer.Clear();
						offset += needed;
						count -= needed;
						content = bytes;
						contentOffset = offset;
						contentCount = count;
						result = true;
					} else {
						// A prefix of the line
						content = PdfConstants.EmptyBytes;
						// The marker is still incomplete because the block ran out; this return
						// skips the Clear below, so the partial bytes stay in lineBuffer and
						// checkBegin stays set for the next call.
						contentOffset = 0;
						contentCount = 0;
						return true;
					}
				} else {
					// Not PEM, so marker checking stops for good.
					checkBegin = false;
					// If every buffered byte came from this block, nothing was carried over and
					// the caller's block is used as is. Otherwise held bytes are joined with the
					// rest of the block into a new array: 5 held bytes and a 100-byte block give a
					// buffer of 19, then 86 more bytes, for 105 bytes of output.
					if (needed == lineBuffer.Size()) {
						result = false;
					} else {
						lineBuffer.AppendRange(bytes, offset + needed, offset + count);
						content = lineBuffer.ToArray();
						contentOffset = 0;
						contentCount = content.Length;
						result = true;
					}
				}

				// Reached for a full match or a mismatch; in both cases the buffered marker bytes
				// are no longer needed.
				lineBuffer.Clear();
			}

			if (isPem) {
				// A non-empty buffer here means an end-marker candidate was found in an earlier
				// block; every later byte joins it and none is passed on.
				if (lineBuffer.Size() > 0) {
					lineBuffer.AppendRange(bytes, offset, offset + count);
					// The bytes GetTail returns for EndMarker.Length must each be space, tab, CR
					// or LF, else the data is rejected; Truncate then cuts the buffer at the
					// marker length for the check in TakeBlock.
					if (lineBuffer.Size() > EndMarker.Length) {
						byte[] tail = lineBuffer.GetTail(EndMarker.Length);
						for (int i = 0; i < tail.Length; i++)
							if (tail[i] != 32 && tail[i] != 9
								&& tail[i] != 13 && tail[i] != 10)
								throw new EngineException(10000, "Invalid PEM data.");

						lineBuffer.Truncate(EndMarker.Length);
					}
					// else it's a prefix of END, so ignore it

					content = PdfConstants.EmptyBytes;
					contentOffset = 0;
					contentCount = 0;

					return true;
				}
				// Only the last EndMarker.Length + 8 bytes of the block are scanned for a '-';
				// with offset 0, count 100 and a 17-byte marker the scan starts at index 75, and
				// Math.Max keeps it inside short blocks.
				for (int pos = System.Math.Max(offset, offset + count - EndMarker.Length - 8); pos < offset + count; pos++) {
					// The first '-' in that window starts the held-back tail; bytes before it are
					// output, and the rest is kept even when it is only a partial marker that
					// later bytes complete.
					if (bytes[pos] == (byte)'-') {
						lineBuffer.AppendRange(bytes, pos, offset + count);
						if (lineBuffer.Size() > EndMarker.Length) {
							byte[] tail = lineBuffer.GetTail(EndMarker.Length);
							for (int i = 0; i < tail.Length; i++)
								if (tail[i] != 32 && tail[i] != 9
									&& tail[i] != 13 && tail[i] != 10)
									throw new EngineException(10000, "Invalid PEM data.");

							lineBuffer.Truncate(EndMarker.Length);
						}
						// else it's a prefix of END, so don't advance

						content = bytes;
						contentOffset = offset;
						// Example: a '-' at index 80 of a block at offset 0 outputs indexes 0 to
						// 79 and holds 20 bytes.
						contentCount = pos - offset;

						return true;
					}
				}
			}
			// For PEM input with no '-' in the window, result is true only if the marker matched
			// in this call; otherwise the block is used as it came.
			return result;
		}

		/// <summary>
		/// Compared byte by byte against the input; their lengths set how many bytes Feed buffers
		/// and scans.
		/// </summary>
		public static byte[] BeginMarker = StringHelper.ToBytes("-----BEGIN CMS-----");
		public static byte[] EndMarker = StringHelper.ToBytes("-----END CMS-----");
	}

	/// <summary>
	/// A stream that copies all its input to an inner stream (if it exists) and to a data sink (if it exists).
	/// Closing it closes the inner stream only.
	/// </summary>
	internal class TeeStream : App.CertificateStorage.StreamAdapter
	{
		/// <summary>
		/// Each byte goes to the inner stream first, then to the sink as a one-byte block under
		/// this stream's name, reusing the single-byte array.
		/// </summary>
		public override void WriteByte(int value)
		{
			if (inner != null)
				inner.WriteByte(value);

			if (sink != null)
			{
				single[0] = (byte)(value & 0xFF);
                sink.ReadBlock(name, single, 0, 1);
			}
		}

		public override void Write(byte[] buffer)
		{
			// Passes the whole array to the three-argument overload, so both targets see it.
			Write(buffer, 0, buffer.Length);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (inner != null)
				inner.Write(buffer, offset, count);

			if (sink != null)
				sink.ReadBlock(name, buffer, offset, count);
		}

		/// <summary>
		/// Flush and Close act only on the inner stream; the sink receives no call from either.
		/// </summary>
		public override void Flush()
		{
			if (inner != null)
				inner.Flush();
		}

		public override void Close()
		{
			if (inner != null)
				inner.Close();
		}

		/// <summary>
		/// Either target may be null; that target is then skipped on every write.
		/// </summary>
		public TeeStream(App.CertificateStorage.StreamAdapter filterinputstream, IDataStream Saver, string name)
		{
			sink = Saver;
			this.name = name;
			inner = filterinputstream;
		}

		private IDataStream sink;
		private string name;
		private byte[] single = new byte[1];
		private App.CertificateStorage.StreamAdapter inner;          // optional inputstream that we are acting as a filter to
	}

    /// <summary>
    /// A stream that reads data framed as length-prefixed chunks. Each chunk is preceded by a line
    /// holding its length and followed by a line break; a length of zero ends the data.
    /// </summary>
    internal class ArmoredLineStream : App.CertificateStorage.StreamAdapter {
		/// <summary>
		/// ReadByte compares state against the literals 0 and 1: 0 reads a length line, 1 returns
		/// chunk bytes.
		/// </summary>
		public const int StateHeader = 0;
		public const int StateData = 1;

		private int state = 0;
		private App.CertificateStorage.StreamAdapter source;
		/// <summary>
		/// chunkLength is the announced size of the current chunk, and chunkPos is how many of its
		/// bytes ReadByte has returned.
		/// </summary>
		private long chunkLength = 0L;
		private long chunkPos = 0L;
        private bool finished = false;
		/// <summary>
		/// Holds at most the first 4096 bytes of the current chunk, read ahead from the source.
		/// </summary>
		private byte[] chunk = null;

		public ArmoredLineStream(App.CertificateStorage.StreamAdapter input) {
			source = input;
		}

		/// <summary>
		/// Returns the buffered byte at chunkPos without advancing; ReadByte advances chunkPos.
		/// Once chunkPos reaches the buffer length the buffer is dropped and later bytes come
		/// straight from the source, so a 10000-byte chunk is served 4096 bytes from the buffer and
		/// 5904 from the source.
		/// </summary>
		private int NextByte() {
			if (chunk != null && chunkPos < chunk.Length) {
				return chunk[(int)chunkPos] & 0xFF;
			}
			chunk = null;
			return source.ReadByte();
		}

		// Read a byte.
		public override int ReadByte() {
			// Once the end has been seen, through a zero length, a negative length or an exhausted
			// source, later calls return -1 without touching the source.
			if (finished)
				return -1;

			for (; ; ) {
				switch (state) {
					// Collects length characters up to CR; LF bytes are skipped, and any other
					// byte is added to the text handed to ParseLong.
					case 0:
						string s = String.Empty;
						int c;
						for (; ; ) {
							c = NextByte();
							if (c == -1) {
								finished = true;
								return -1;
							}
							if (c == 13) {
								// The byte after the CR is read and discarded as the line's second
								// break byte.
								c = NextByte();
								chunkLength = StringHelper.ParseLong(s);
								if (chunkLength == 0L)
								{
									finished = true;
									chunk = null;
									return -1;
								}
								if (chunkLength < 0L)
								{
									finished = true;
									chunk = null;
									throw new System.IO.IOException("Invalid chunk length.");
								}
								// A new chunk restarts counting; a short or failed Read leaves a
								// smaller buffer or none, and NextByte then reads the rest from
								// the source.
								chunkPos = 0L;
								// Bytes beyond the buffered part of the chunk are read from the source by NextByte.
								chunk = new byte[(int)System.Math.Min(chunkLength, 4096L)];
								int n = source.Read(chunk);
								if (n <= 0)
									chunk = null;
								else if (n != chunk.Length)
									chunk = StringHelper.SubArray(chunk, 0, n);
								// This break leaves the character loop; the switch break after it
								// sends the outer loop into the data state.
								state = 1;
								break;
							}
							if (c == '\n') {
								// LF is unexpected here, ignore it
							} else {
								// else we have another digit for the length field
								s += (char)c;
							}
						}
						break;

					case 1:
						// After the last byte of a chunk, the two bytes that follow it are read
						// and discarded as the line break before the next length line.
						if (chunkPos >= chunkLength) {
							chunk = null;
							NextByte();
							NextByte();
							state = 0;
							break;
						}
						int b = NextByte();
						// A source that ends inside a chunk ends the stream with -1.
						if (b < 0)
						{
							finished = true;
							return b;
						}
						chunkPos++;
						return b;

					default:
						return -1;
				}
			}
		}

		public override void Close() {
			chunk = null;
            source.Close();
		}

		/// <summary>
		/// Reports the source's count, which may include framing bytes that ReadByte never returns.
		/// </summary>
		public override int Available() {
			if (finished)
				return 0;
			return source.Available();
		}

        /// <summary>
        /// Fills the buffer byte by byte and returns how many bytes were read, which is 0, not -1,
        /// at the end of the data.
        /// </summary>
        public override int Read(byte[] buffer) {
			for (int i = 0; i < buffer.Length; i++) {
				int c = ReadByte();
                if (c < 0)
                    return i;
                buffer[i] = (byte)(0xFF & c);
			}
			return buffer.Length;
		}
	}

	/// <summary>
	/// Holds the parse state of one message: the PEM parser, the pending undecoded bytes and the
	/// ContentInfo2 tree; each instance reads one input.
	/// </summary>
	internal class EnvelopedDataDecryptor {
		internal EnvelopedDataDecryptor(IDocumentLogger documentLogger) {
			logger = documentLogger;
			contentInfo = new ContentInfo2();

			// Fills oidNames with short labels for attribute type identifiers; the table belongs
			// to the instance and is refilled on each construction.
			SystemUtilities.SetSynchronized(oidNames, "1.2.840.113549.1.9.1", "E");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.3", "CN");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.6", "C");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.7", "L");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.8", "S");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.9", "STREET");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.10", "O");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.11", "OU");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.12", "T");
			SystemUtilities.SetSynchronized(oidNames, "2.5.4.17", "PostalCode");
		}

        /// <summary>
        /// When strict, ReportRecipients logs the raw algorithm identifier; otherwise it logs the
        /// name that MapAlgorithmOid returns.
        /// </summary>
        public void SetStrictMode(bool strict) {
            strictMode = strict;
        }

        /// <summary>
        /// Reads until the input ends or the recipient list is complete, whichever comes first;
        /// bytes after that point are not read.
        /// </summary>
        public void Decrypt(string name, App.CertificateStorage.StreamAdapter input) {
			Base64Decoder decoder = null;
			// Lets only the first block that reaches the format test decide whether the input is
			// treated as Base64.
			bool checkFormat = true;

			int count = 0;
			int offset = 0;
			byte[] buffer = new byte[4096];
			try {
				while ((count = input.Read(buffer)) > 0) {
					byte[] data = buffer;
					offset = 0;
					if (pemParser.Feed(buffer, 0, count)) {
						// The parser may return the caller's array at an offset or a new array, so
						// data is reassigned; the read buffer itself is kept for the next Read.
						data = pemParser.GetBuffer();
						offset = pemParser.GetOffset();
						count = pemParser.GetLength();
						// A completed begin marker turns on decoding once; later blocks keep the
						// same decoder, so its partial group carries over.
						if (decoder == null && pemParser.IsComplete()) {
							checkFormat = false;
							decoder = new Base64Decoder();
						}
					}
					// Non-PEM input is tested once, with IsPlainTextBlock on the first block; if
					// the test passes the whole stream is Base64-decoded, otherwise it is taken as
					// binary.
					if (checkFormat) {
						if (MimeSecurityReader.IsPlainTextBlock(data, offset, count)) {
							decoder = new Base64Decoder();
						}
						checkFormat = false;
					}
					if (decoder != null) {
						data = decoder.Decode(data, offset, count);
						count = data.Length;
						offset = 0;
					}
	                // Decoded bytes start at offset 0 because Decode returns a fresh array; a
	                // parser buffer without decoding keeps the parser's offset.
	                Consume(data, offset, count);
                    // Checked after each consumed block, so reporting starts as soon as the parsed
                    // structure marks its recipient list complete.
                    if (contentInfo.ExplicitContent.Inner is SignedDataContent && ((SignedDataContent)contentInfo.ExplicitContent.Inner).Signers.complete) {
						ReportRecipients();
						break;
					}
				}
			}
            catch (System.IO.IOException e) {
                // Read failures surface as EngineException wrapping the IOException; other
                // exceptions pass through unchanged.
                throw new EngineException(e);
            }
        }

        /// <summary>
        /// For each recipient entry, logs the issuer in Base64, the serial number and encrypted key
        /// as upper-case hex, and the algorithm.
        /// </summary>
        private void ReportRecipients() {
            try
            {
                SignedDataContent content = (SignedDataContent)contentInfo.ExplicitContent.Inner;
                // Only one content type identifier is accepted; any other one leads to error
                // 10193.
                if (!content.Body.Header.oidString.Equals("1.2.840.113549.1.7.1"))
                    throw new EngineException(10193, "Unrecognized encrypted content type.");

                // An empty recipient list is an error rather than a message with no readers.
                if (content.Signers.ChildCount() == 0) {
                    throw new EngineException(10192, "No RecipientInfos specified.");
                }

                for (int i = 0; i < content.Signers.ChildCount(); i++) {
                    byte[] encryptedKey = ((EncryptedContentInfo)content.Signers.GetChild(i)).ImplicitOctets.content;
                    string serialNumber = StringHelper.ToHex(((EncryptedContentInfo)content.Signers.GetChild(i)).VersionZeroBody.SerialNumber.content).ToUpper(CultureInfo.InvariantCulture);
                    string issuer = CertificateHelper.ToBase64(((EncryptedContentInfo)content.Signers.GetChild(i)).VersionZeroBody.Name.Entries);

                    string algorithm = content.Body.Digest.AlgorithmOid.oidString;
                    if (!strictMode) {
                        Asn1Element parameters;
                        parameters = content.Body.Digest.Parameters;
                        int keyLength = 0;
                        // The key size is taken only from constructed RC2 parameters; for other
                        // algorithms keyLength stays 0 when passed to MapAlgorithmOid.
                        if (parameters.IsConstructed())
                            if (parameters is Rc2CbcParameters)
                                keyLength = ((Rc2CbcParameters)parameters).GetKeySize();
                        algorithm = MimeSecurityReader.MapAlgorithmOid(content.Body.Digest.AlgorithmOid.oidString, keyLength);
                    }

                    logger.LogDetails(issuer, serialNumber, StringHelper.ToHex(encryptedKey).ToUpper(CultureInfo.InvariantCulture), algorithm);
                }

            }
            catch (System.Exception e0)
            {
                // Every failure, including the two coded errors thrown above, leaves as
                // CryptoException 10192; the original code survives only in the message text, as
                // in "(Code 10193)".
                string s = "Unable to decrypt message: get recipient info - " + EngineException.GetMessage(e0);

                if (e0 is EngineException)
                    s += " (Code " + ((EngineException)e0).GetCode() + ")";

                throw new CryptoException(10192, s);
            }
		}

		/// <summary>
		/// Joins the bytes left over from the previous call with the new bytes, decodes from the
		/// start and keeps the unused rest for the next block. Example: 3 pending and 100 new bytes
		/// make 103; if 80 are taken, 23 stay pending.
		/// </summary>
		private int Consume(byte[] data, int offset, int count)
		{
			byte[] combined = new byte[pending.Length + count];
			App.CertificateStorage.ArrayUtil.Copy(pending, 0, combined, 0, pending.Length);
			App.CertificateStorage.ArrayUtil.Copy(data, offset, combined, pending.Length, count);

			int taken = contentInfo.Decode(combined, 0);
			pending = new byte[combined.Length - taken];
			App.CertificateStorage.ArrayUtil.Copy(combined, taken, pending, 0, combined.Length - taken);
			return taken;
		}

		private IDocumentLogger logger;
		private ContentInfo2 contentInfo;
        private bool strictMode;
		/// <summary>
		/// Starts empty, so the first Consume decodes only the new bytes.
		/// </summary>
		private byte[] pending = new byte[0];

		protected internal System.Collections.Hashtable oidNames = new System.Collections.Hashtable();
		private PemBlockParser pemParser = new PemBlockParser();
	}
}
