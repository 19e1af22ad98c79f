/*
 * Copies the cross-reference and trailer part of a file, and the raw data of stream objects, out
 * of a LineReader into byte buffers, and fills Marker and PdfStream2 objects from them. Each
 * reading helper has an async twin with the same steps. When a stream's Length is wrong or
 * missing, FindEndstreamOffset scans the input to fix it. The remaining helpers work on the
 * document's ObjectStore, Xref table, Trailer and CryptoHandler. LoadXRefStreamAsync sets
 * LastObject, which HasCrossReferenceStreamAsync then reads, so the load should run first.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfDocument : DocumentBase
	{
		/// <summary>
		///     Copies a cross-reference table or a bare trailer, up to the end-of-file marker, into the marker.
		/// </summary>
		private void WriteCrossReferenceSection(PdfDocument document, LineReader reader, bool isXrefTable, Marker marker)
		{
			// Collects every byte that will represent the section, in normalised form, in the
			// marker.
			ByteBuffer2 output = new ByteBuffer2();

			// Scratch buffer reused for each token; it is reset before each read, and its contents
			// go to output only when written explicitly.
			ByteBuffer2 token = new ByteBuffer2();


			if (isXrefTable)
			{
				output.AppendString("xref");

				CopyLineRemainder(reader, true, false, output);

				// Each pass handles one subsection header (a start number and a count) followed by
				// count entry lines; the first token that is not an integer ends the loop and must
				// be the trailer keyword.
				while (true)
				{
					token.ResetLength();
					CopyDelimitedRun(reader, true, false, token);
					// ReadIntOrDefault yields -1 for a non-numeric token, so a literal -1 would
					// also end the loop.
					if (PdfUtil.ReadIntOrDefault(token, -1) == -1)
					{
						break;
					}
					output.WriteBytes(token.ToByteArray());

					CopyLineRemainder(reader, true, false, output);

					token.ResetLength();
					CopyDelimitedRun(reader, true, false, token);
					output.WriteBytes(token.ToByteArray());
					CopyLineRemainder(reader, true, false, output);
					// The count is parsed from the token already copied to output, so the header
					// is echoed even when it then proves negative and throws.
					int count = PdfUtil.ReadIntOrDefault(token, -1);

					if (count < 0)
					{
						throw new PdfException(1008, "Invalid reference table.");
					}
					// For a count of 3, three whitespace runs and three line remainders are
					// copied, one pair per entry line.
					for (; count > 0; count--)
					{
						CopyWhitespaceRun(reader, true, false, output);
						CopyLineRemainder(reader, true, false, output);
					}
				}

				PdfUtil.FinishBuffer(token);
				if (!token.EqualsString("trailer"))
				{
					throw new PdfException(1008, "Invalid reference table.");
				}
				output.WriteBytes(token.ToByteArray());
			}
			else
			{
				output.AppendString("trailer");
			}
			CopyLineRemainder(reader, true, false, output);
			// ParseObject starts one position back from where the line copy left the reader;
			// without this step the parse would begin one byte late.
			reader.SetPosition(reader.GetPosition() - 1L);
			PdfObject trailer = document.ParseObject(reader);
			// Only a parsed value of type code 4 is accepted as the trailer; anything else throws
			// 1008.
			if (!PdfObject.IsType(trailer, 4))
			{
				throw new PdfException(1008, "Invalid reference table.");
			}
			reader.Advance();
			trailer.WriteTo(output);
			trailer.WriteEncodedTo(output);
			CopyLineRemainder(reader, true, false, output);
			// Skips tokens without copying them to output until startxref is read or the input
			// ends; if the end comes first, the last token read is written in its place.
			do
			{
				CopyRegularCharacters(reader, false, false, token);

				token.ResetLength();
				CopyDelimitedRun(reader, true, false, token);
				PdfUtil.FinishBuffer(token);
			} while ((!reader.IsEndOfFile()) && !token.EqualsString("startxref"));

			output.WriteBytes(token.ToByteArray());
			CopyLineRemainder(reader, true, false, output);
			// Copies the line after the keyword, which holds the offset value, so the offset is
			// kept as it appears in the input.
			CopyWhitespaceRun(reader, true, false, output);
			CopyLineRemainder(reader, true, false, output);
			// Remembered so the reader can be placed just past the five marker bytes if other
			// bytes are joined to them.
			long eofPosition = reader.GetPosition();
			token.ResetLength();
			CopyWhitespaceRun(reader, true, false, token);
			// A recognised end marker is always rewritten as "%%EOF" plus CrLfBytes, whatever line
			// ending the input used.
			if (EndsWithEofMarker(token))
			{
				output.AppendString("%%EOF");
				output.WriteBytes(SecurityProviderBase.CrLfBytes);
			}
			else
			{
				// A token such as "%%EOFxyz" is longer than five bytes: the reader moves back to
				// just after "%%EOF", and the rest is left for later reading.
				if (((token.ByteCount() > 5) && token.StartsWith("%%EOF")))
				{
					reader.SetPosition(eofPosition + 5L);

					output.AppendString("%%EOF");
					output.WriteBytes(SecurityProviderBase.CrLfBytes);
				}
				else
				{
					output.WriteBytes(token.ToByteArray());
					CopyLineRemainder(reader, true, false, output);
				}
			}
			// The marker keeps both the parsed trailer and the copied bytes; the cast relies on
			// the type code 4 check above.
			marker.SetHolder((ConfigNode)trailer);
			marker.SetData(output.ToByteArray());
		}

		/// <summary>
		/// Async twin of WriteCrossReferenceSection with identical steps; a change to either must
		/// be made to both.
		/// </summary>
		private async Task WriteCrossReferenceSectionAsync(PdfDocument document, LineReader reader, bool isXrefTable, Marker marker)
		{
			ByteBuffer2 output = new ByteBuffer2();

			ByteBuffer2 token = new ByteBuffer2();


			if (isXrefTable)
			{
				output.AppendString("xref");

				CopyLineRemainder(reader, true, false, output);

				while (true)
				{
					token.ResetLength();
					CopyDelimitedRun(reader, true, false, token);
					if (PdfUtil.ReadIntOrDefault(token, -1) == -1)
					{
						break;
					}
					output.WriteBytes(token.ToByteArray());

					CopyLineRemainder(reader, true, false, output);

					token.ResetLength();
					CopyDelimitedRun(reader, true, false, token);
					output.WriteBytes(token.ToByteArray());
					CopyLineRemainder(reader, true, false, output);
					int count = PdfUtil.ReadIntOrDefault(token, -1);

					if (count < 0)
					{
						throw new PdfException(1008, "Invalid reference table.");
					}
					for (; count > 0; count--)
					{
						CopyWhitespaceRun(reader, true, false, output);
						CopyLineRemainder(reader, true, false, output);
					}
				}

				PdfUtil.FinishBuffer(token);
				if (!token.EqualsString("trailer"))
				{
					throw new PdfException(1008, "Invalid reference table.");
				}
				output.WriteBytes(token.ToByteArray());
			}
			else
			{
				output.AppendString("trailer");
			}
			CopyLineRemainder(reader, true, false, output);
			reader.SetPosition(reader.GetPosition() - 1L);
			PdfObject trailer = document.ParseObject(reader);
			if (!PdfObject.IsType(trailer, 4))
			{
				throw new PdfException(1008, "Invalid reference table.");
			}
			reader.Advance();
			trailer.WriteTo(output);
			trailer.WriteEncodedTo(output);
			CopyLineRemainder(reader, true, false, output);
			do
			{
				CopyRegularCharacters(reader, false, false, token);

				token.ResetLength();
				CopyDelimitedRun(reader, true, false, token);
				PdfUtil.FinishBuffer(token);
			} while ((!reader.IsEndOfFile()) && !token.EqualsString("startxref"));

			output.WriteBytes(token.ToByteArray());
			CopyLineRemainder(reader, true, false, output);
			CopyWhitespaceRun(reader, true, false, output);
			CopyLineRemainder(reader, true, false, output);
			long eofPosition = reader.GetPosition();
			token.ResetLength();
			CopyWhitespaceRun(reader, true, false, token);
			if (EndsWithEofMarker(token))
			{
				output.AppendString("%%EOF");
				output.WriteBytes(SecurityProviderBase.CrLfBytes);
			}
			else
			{
				if (((token.ByteCount() > 5) && token.StartsWith("%%EOF")))
				{
					reader.SetPosition(eofPosition + 5L);

					output.AppendString("%%EOF");
					output.WriteBytes(SecurityProviderBase.CrLfBytes);
				}
				else
				{
					output.WriteBytes(token.ToByteArray());
					CopyLineRemainder(reader, true, false, output);
				}
			}
			marker.SetHolder((ConfigNode)trailer);
			marker.SetData(output.ToByteArray());
		}

		/// <summary>
		///     Reads the raw data of a stream object that follows its dictionary, locating
		///     the endstream keyword when the Length entry is missing or wrong.
		/// </summary>
		private void ReadStream(PdfDocument document, LineReader reader, ConfigNode dictionary, PdfStream2 stream)
		{
			// On entry the reader is expected to sit just after the stream keyword; bytes of value
			// 32 are skipped before the line break.
			reader.ThrowIfEndOfFile();
			while (!reader.IsEndOfFile() && reader.CurrentByte == 32)
			{
				reader.Advance();
			}

			reader.ThrowIfEndOfFile();

			ByteBuffer2 lineBreak = new ByteBuffer2();

			byte[] newLine = document.GetNewLineBytes();
			// Records an optional byte 13 and then an optional byte 10; the captured bytes become
			// part of the stream header and the stored stream data.
			if (reader.CurrentByte == 13)
			{
				lineBreak.WriteChar((char)reader.CurrentByte);
				reader.Advance();
			}

			reader.ThrowIfEndOfFile();

			if (reader.CurrentByte == 10)
			{
				lineBreak.WriteChar((char)reader.CurrentByte);
				reader.Advance();
			}

			// Length may be a direct number or, as type code 12, a reference resolved through
			// ReadIndirectObject; a failed lookup or a missing entry marks the length as unknown
			// instead of failing.
			PdfObject length = dictionary.FindValue("Length");
			bool lengthUnknown = false;
			if (PdfObject.IsType(length, 12))
			{
				Tile reference = (Tile)length;
				PdfStream4 resolved = document.ReadIndirectObject(reader, reference.GetRow(), reference.GetColumn());
				if (resolved != null)
				{
					length = resolved.GetLength();
				}
				else
				{
					lengthUnknown = true;
				}
			}
			else if (length == null)
			{
				lengthUnknown = true;
			}
			// A present Length that is not a valid number (type code 11) throws 1003; an unknown
			// length carries on with a raw length of 0 and relies on the search below.
			if ((!PdfObject.IsType(length, 11)) || !((NumericField)length).IsValidNumber())
			{
				if (!lengthUnknown)
				{
					throw new PdfException(1003, "Illegal stream dictionary.");
				}
			}

			ByteBuffer2 header = new ByteBuffer2();
			ByteBuffer2 endToken = new ByteBuffer2();
			header.AppendString("stream");

			header.WriteBytes(lineBreak.ToByteArray());
			stream.SetData(header.ToByteArray());
			stream.SetPlainFlag(false);
			if (lengthUnknown)
			{
				stream.SetRawLength(0L);
			}
			else
			{
				stream.SetRawLength(((NumericField)length).AsInt());
			}
			// The data offset is one less than the reader position, and the seek below uses the
			// same convention: offset plus length lands on the first byte after the data.
			stream.SetRawOffset(reader.GetPosition() - 1L);

			// A claimed length that reaches the end of the input is not trusted; it is treated as
			// unknown so that a search is made.
			if (reader.GetPosition() + stream.GetRawLength() < reader.GetLength())
			{
				reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());

				header.ResetLength();
				reader.Advance();
				// When the length fits, the bytes after the data are read as a line break, then
				// the next token is expected to be endstream.
				stream.SetStreamData(lineBreak.ToByteArray());
				lineBreak.ResetLength();
				CopyLineRemainder(reader, true, false, lineBreak);
				// With no line break in the input, the document's own newline bytes are used so
				// the suffix still holds one.
				if (lineBreak.ByteCount() == 0)
				{
					lineBreak.Assign(newLine);
				}
				stream.SetPrefixBytes(lineBreak.ToByteArray());
				header.WriteBytes(lineBreak.ToByteArray());
				endToken.ResetLength();
				CopyDelimitedRun(reader, true, false, endToken);
				PdfUtil.FinishBuffer(endToken);
			}
			else
			{
				header.ResetLength();
				lengthUnknown = true;
				stream.SetRawLength(0L);
			}
			// The declared length missed, so a search window is chosen from the token found:
			// endobj means the length overshot, so the search looks up to 1000 bytes before it;
			// any other token searches within 1000 bytes either side, then the rest of the file.
			if (!endToken.EqualsString("endstream"))
			{
				long streamLength = -1L;

				if (endToken.EqualsString("endobj"))
				{
					if (!lengthUnknown)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength());
					}
					// A retry from the start of the data up to the declared length; with an
					// unknown length of 0 this checks only the first byte position.
					if (streamLength < 0L)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), 0L, stream.GetRawLength());
					}
				}
				else
				{
					if (!lengthUnknown)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength() + 1000L);
					}
					if (streamLength < 0L)
					{
						// The last fallback covers the remaining input less 10 bytes; failing
						// that, the data is rejected with 1009.
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), 0L, ((reader.GetLength() - stream.GetRawOffset()) - 10L));
					}
					if (streamLength < 0L)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
				}
				// A found length is applied and the endstream keyword is read again from the new
				// position; anything else there throws 1009.
				if (streamLength >= 0L)
				{
					stream.SetRawLength(streamLength);
					reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
					header.ResetLength();
					endToken.ResetLength();
					lineBreak.ResetLength();
					reader.Advance();
					CopyLineRemainder(reader, true, false, lineBreak);
					if (lineBreak.ByteCount() == 0)
					{
						lineBreak.Assign(newLine);
					}
					stream.SetPrefixBytes(lineBreak.ToByteArray());
					header.WriteBytes(lineBreak.ToByteArray());
					CopyDelimitedRun(reader, true, false, endToken);
					PdfUtil.FinishBuffer(endToken);
					if (!endToken.EqualsString("endstream"))
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
				}
				else
				{
					// Reached only after an endobj token when both searches fail: the stream keeps
					// its current raw length, and newline bytes and the endstream keyword are
					// supplied in place of the missing ones.
					reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
					header.ResetLength();
					reader.Advance();
					stream.SetStreamData(newLine);
					stream.SetPrefixBytes(newLine);
					header.WriteBytes(newLine);
					endToken.AssignString("endstream");
				}
			}
			// The suffix becomes the line break plus the end keyword, and the remainder of that
			// line is stored separately as encoded data.
			header.WriteBytes(endToken.ToByteArray());
			stream.SetSuffixBytes(header.ToByteArray());
			lineBreak.ResetLength();
			CopyLineRemainder(reader, true, false, lineBreak);

			stream.SetEncodedData(lineBreak.ToByteArray());
			stream.SetDictionary(dictionary);

			// Links the dictionary back to its stream, so the two refer to each other.
			dictionary.parent = stream;

			// The stream keeps the reader as its source, so its data can be read later from the
			// raw offset and length.
			stream.SetSource(reader);
		}

		/// <summary>
		/// Async twin of ReadStream; any change to the length recovery must be made in both.
		/// </summary>
		private async Task ReadStreamAsync(PdfDocument document, LineReader reader, ConfigNode dictionary, PdfStream2 stream)
		{
			reader.ThrowIfEndOfFile();
			while (!reader.IsEndOfFile() && reader.CurrentByte == 32)
			{
				reader.Advance();
			}

			reader.ThrowIfEndOfFile();

			ByteBuffer2 lineBreak = new ByteBuffer2();

			byte[] newLine = document.GetNewLineBytes();
			if (reader.CurrentByte == 13)
			{
				lineBreak.WriteChar((char)reader.CurrentByte);
				reader.Advance();
			}

			reader.ThrowIfEndOfFile();

			if (reader.CurrentByte == 10)
			{
				lineBreak.WriteChar((char)reader.CurrentByte);
				reader.Advance();
			}

			PdfObject length = dictionary.FindValue("Length");
			bool lengthUnknown = false;
			if (PdfObject.IsType(length, 12))
			{
				Tile reference = (Tile)length;
				PdfStream4 resolved = document.ReadIndirectObject(reader, reference.GetRow(), reference.GetColumn());
				if (resolved != null)
				{
					length = resolved.GetLength();
				}
				else
				{
					lengthUnknown = true;
				}
			}
			else if (length == null)
			{
				lengthUnknown = true;
			}
			if ((!PdfObject.IsType(length, 11)) || !((NumericField)length).IsValidNumber())
			{
				if (!lengthUnknown)
				{
					throw new PdfException(1003, "Illegal stream dictionary.");
				}
			}

			ByteBuffer2 header = new ByteBuffer2();
			ByteBuffer2 endToken = new ByteBuffer2();
			header.AppendString("stream");

			header.WriteBytes(lineBreak.ToByteArray());
			stream.SetData(header.ToByteArray());
			stream.SetPlainFlag(false);
			if (lengthUnknown)
			{
				stream.SetRawLength(0L);
			}
			else
			{
				stream.SetRawLength(((NumericField)length).AsInt());
			}
			stream.SetRawOffset(reader.GetPosition() - 1L);

			if (reader.GetPosition() + stream.GetRawLength() < reader.GetLength())
			{
				reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());

				header.ResetLength();
				reader.Advance();
				stream.SetStreamData(lineBreak.ToByteArray());
				lineBreak.ResetLength();
				CopyLineRemainder(reader, true, false, lineBreak);
				if (lineBreak.ByteCount() == 0)
				{
					lineBreak.Assign(newLine);
				}
				stream.SetPrefixBytes(lineBreak.ToByteArray());
				header.WriteBytes(lineBreak.ToByteArray());
				endToken.ResetLength();
				CopyDelimitedRun(reader, true, false, endToken);
				PdfUtil.FinishBuffer(endToken);
			}
			else
			{
				header.ResetLength();
				lengthUnknown = true;
				stream.SetRawLength(0L);
			}
			if (!endToken.EqualsString("endstream"))
			{
				long streamLength = -1L;

				if (endToken.EqualsString("endobj"))
				{
					if (!lengthUnknown)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength());
					}
					if (streamLength < 0L)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), 0L, stream.GetRawLength());
					}
				}
				else
				{
					if (!lengthUnknown)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength() + 1000L);
					}
					if (streamLength < 0L)
					{
						streamLength = FindEndstreamOffset(reader, stream.GetRawOffset(), 0L, ((reader.GetLength() - stream.GetRawOffset()) - 10L));
					}
					if (streamLength < 0L)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
				}
				if (streamLength >= 0L)
				{
					stream.SetRawLength(streamLength);
					reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
					header.ResetLength();
					endToken.ResetLength();
					lineBreak.ResetLength();
					reader.Advance();
					CopyLineRemainder(reader, true, false, lineBreak);
					if (lineBreak.ByteCount() == 0)
					{
						lineBreak.Assign(newLine);
					}
					stream.SetPrefixBytes(lineBreak.ToByteArray());
					header.WriteBytes(lineBreak.ToByteArray());
					CopyDelimitedRun(reader, true, false, endToken);
					PdfUtil.FinishBuffer(endToken);
					if (!endToken.EqualsString("endstream"))
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
				}
				else
				{
					reader.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
					header.ResetLength();
					reader.Advance();
					stream.SetStreamData(newLine);
					stream.SetPrefixBytes(newLine);
					header.WriteBytes(newLine);
					endToken.AssignString("endstream");
				}
			}
			header.WriteBytes(endToken.ToByteArray());
			stream.SetSuffixBytes(header.ToByteArray());
			lineBreak.ResetLength();
			CopyLineRemainder(reader, true, false, lineBreak);

			stream.SetEncodedData(lineBreak.ToByteArray());
			stream.SetDictionary(dictionary);

			dictionary.parent = stream;

			stream.SetSource(reader);
		}

		/// <summary>
		///     Accepts a UTF-8 or UTF-16 byte order mark that starts with the given byte;
		///     any other byte is rejected.
		/// </summary>
		private void SkipByteOrderMark(LineReader reader, int firstByte)
		{
			// Each accepted sequence returns with the reader on its last byte, so the caller must
			// advance past it.
			switch (firstByte)
			{
				case 239:
					reader.Advance();
					// For first byte 239 the next two bytes must be 187 then 191; for 254 and 255
					// the single next byte must be the other value. Any mismatch, end of input or
					// other first byte falls through to the throw.
					if (!reader.IsEndOfFile() && (reader.GetCurrentByte() == 187))
					{
						reader.Advance();
						if (!reader.IsEndOfFile() && (reader.GetCurrentByte() == 191))
						{
							return;
						}
					}
					break;
				case 254:
					reader.Advance();
					if (!reader.IsEndOfFile() && (reader.CurrentByte == 255))
					{
						return;
					}
					break;
				case 255:
					reader.Advance();
					if (!reader.IsEndOfFile() && (reader.CurrentByte == 254))
					{
						return;
					}
					break;
			}
			throw new PdfException(1010, "Unexpected character.");
		}

		/// <summary>
		/// Async twin of SkipByteOrderMark with identical checks.
		/// </summary>
		private async Task SkipByteOrderMarkAsync(LineReader reader, int firstByte)
		{
			switch (firstByte)
			{
				case 239:
					reader.Advance();
					if (!reader.IsEndOfFile() && (reader.GetCurrentByte() == 187))
					{
						reader.Advance();
						if (!reader.IsEndOfFile() && (reader.GetCurrentByte() == 191))
						{
							return;
						}
					}
					break;
				case 254:
					reader.Advance();
					if (!reader.IsEndOfFile() && (reader.CurrentByte == 255))
					{
						return;
					}
					break;
				case 255:
					reader.Advance();
					if (!reader.IsEndOfFile() && (reader.CurrentByte == 254))
					{
						return;
					}
					break;
			}
			throw new PdfException(1010, "Unexpected character.");
		}

		/// <summary>
		///     Searches for the keyword endstream within the given bounds. A match counts
		///     only when the next token is endobj.
		/// </summary>
		/// <param name="reader">
		///       the input reader.
		/// </param>
		/// <param name="streamStart">
		///       the position of the first byte of the stream data.
		/// </param>
		/// <param name="searchStart">
		///       the offset from the stream start where the search begins.
		/// </param>
		/// <param name="searchEnd">
		///       the offset from the stream start where the search ends.
		/// </param>
		/// <returns>
		///       the stream length or -1 on failure.
		/// </returns>
		private long FindEndstreamOffset(LineReader reader, long streamStart, long searchStart, long searchEnd)
		{
			// Nine-byte keyword matched one byte at a time; keywordLength must stay equal to the
			// array's length.
			byte[] keyword =
				{ (byte)101, (byte)110, (byte)100, (byte)115, (byte)116, (byte)114, (byte)101, (byte)97, (byte)109 };
			int keywordLength = 9;
			ByteBuffer2 token = new ByteBuffer2();

			// Clamps the window: a negative start becomes 0, and an end that is negative or beyond
			// the input is cut to the input's end.
			if (searchStart < 0)
			{
				searchStart = 0;
			}
			if ((searchEnd < 0) || ((streamStart + searchEnd) > reader.GetLength()))
			{
				searchEnd = reader.GetLength() - streamStart;
			}

			reader.SetPosition(streamStart + searchStart);
			int index;
			int matched = 0;
			// Examines searchEnd minus searchStart plus one bytes unless the input ends first.
			for (index = 0; index <= (searchEnd - searchStart); index++)
			{
				reader.Advance();
				if (reader.IsEndOfFile())
				{
					break;
				}
				// On a mismatch part way through, the match count resets and the same byte is then
				// tested as a possible first keyword byte.
				if (!((matched == 0) || (reader.CurrentByte == keyword[matched])))
				{
					matched = 0;
				}
				if (reader.CurrentByte == keyword[matched])
				{
					matched++;
					if (matched == keywordLength)
					{
						// The length is the distance from streamStart to the keyword's first byte,
						// less any line break before it. With streamStart 100 and the reader at
						// 159 after the ninth byte, the length is 159 - 100 - 9 = 50; a byte 10
						// just before the keyword makes it 49, and a byte 13 before that makes it
						// 48.
						long streamLength = (reader.GetPosition() - streamStart) - matched;
						long keywordEnd = reader.GetPosition();
						reader.SetPosition((keywordEnd - keywordLength) - 1);
						reader.Advance();
						if (!reader.IsEndOfFile())
						{
							// Byte 13 is only checked when a byte 10 was found, so a lone byte 13
							// before the keyword stays in the length.
							if (reader.GetCurrentByte() == 10)
							{
								streamLength--;
								reader.SetPosition((keywordEnd - keywordLength) - 2);
								reader.Advance();
								if (!reader.IsEndOfFile() && reader.GetCurrentByte() == 13)
								{
									streamLength--;
								}
							}
						}
						// A keyword at the very start of the data with a line break before it
						// would go negative, so the length is floored at 0.
						if (streamLength < 0)
						{
							streamLength = 0;
						}
						reader.SetPosition(keywordEnd);

						reader.Advance();
						if (reader.IsEndOfFile())
						{
							break;
						}
						CopyLineRemainder(reader, false, false, token);

						token.ResetLength();
						CopyDelimitedRun(reader, true, false, token);

						// A match counts only if endobj follows; otherwise scanning resumes from
						// wherever the token read left the reader.
						if (token.EqualsString("endobj"))
						{
							return streamLength;
						}
						matched = 0;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Async twin of FindEndstreamOffset with identical matching and length arithmetic.
		/// </summary>
		private async Task<long> FindEndstreamOffsetAsync(LineReader reader, long streamStart, long searchStart, long searchEnd)
		{
			byte[] keyword =
				{ (byte)101, (byte)110, (byte)100, (byte)115, (byte)116, (byte)114, (byte)101, (byte)97, (byte)109 };
			int keywordLength = 9;
			ByteBuffer2 token = new ByteBuffer2();

			if (searchStart < 0)
			{
				searchStart = 0;
			}
			if ((searchEnd < 0) || ((streamStart + searchEnd) > reader.GetLength()))
			{
				searchEnd = reader.GetLength() - streamStart;
			}

			reader.SetPosition(streamStart + searchStart);
			int index;
			int matched = 0;
			for (index = 0; index <= (searchEnd - searchStart); index++)
			{
				reader.Advance();
				if (reader.IsEndOfFile())
				{
					break;
				}
				if (!((matched == 0) || (reader.CurrentByte == keyword[matched])))
				{
					matched = 0;
				}
				if (reader.CurrentByte == keyword[matched])
				{
					matched++;
					if (matched == keywordLength)
					{
						long streamLength = (reader.GetPosition() - streamStart) - matched;
						long keywordEnd = reader.GetPosition();
						reader.SetPosition((keywordEnd - keywordLength) - 1);
						reader.Advance();
						if (!reader.IsEndOfFile())
						{
							if (reader.GetCurrentByte() == 10)
							{
								streamLength--;
								reader.SetPosition((keywordEnd - keywordLength) - 2);
								reader.Advance();
								if (!reader.IsEndOfFile() && reader.GetCurrentByte() == 13)
								{
									streamLength--;
								}
							}
						}
						if (streamLength < 0)
						{
							streamLength = 0;
						}
						reader.SetPosition(keywordEnd);

						reader.Advance();
						if (reader.IsEndOfFile())
						{
							break;
						}
						CopyLineRemainder(reader, false, false, token);

						token.ResetLength();
						CopyDelimitedRun(reader, true, false, token);

						if (token.EqualsString("endobj"))
						{
							return streamLength;
						}
						matched = 0;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Wraps an entry in a new Tile for this document, links it and adds it to ObjectStore. It
		/// is initialised from the entry's object and generation numbers and prepared before it is
		/// added.
		/// </summary>
		private async Task RegisterIndirectAsync(PdfStream4 entry)
		{
			Tile tile = Tile.CreateTile(this);

			await tile.InitializeAsync(entry.ObjectNumber, entry.GenerationNumber);
			tile.SetLink(entry);
			await tile.PrepareAsync();
			await ObjectStore.AddAsync(tile);
		}

		private async Task DecryptObjectAsync(PdfStream2 stream)
		{
			// Without a CryptoHandler this throws 891; otherwise the stream is handed to the
			// handler's SaveToAsync.
			if (CryptoHandler == null)
			{
				throw new PdfException(891, "Cannot decrypt PDF: Crypto handler is null.");
			}
			await CryptoHandler.SaveToAsync(stream);
		}

		private async Task LoadXRefStreamAsync()
		{
			// Cleared first, so LastObject stays null unless a matching entry and tile are both
			// found.
			LastObject = null;

			// A missing or zero XRefStm offset skips the search.
			int offset = await Trailer.GetIntAsync("XRefStm", 0, false);
			if (offset > 0)
			{
				// Finds the first Xref entry whose offset equals the XRefStm value, then the first
				// tile whose row and column match that entry's object and generation numbers; the
				// search ends after that entry even if no tile matches.
				for (int entryIndex = 0; entryIndex <= (Xref.GetCount() - 1); entryIndex++)
				{
					if (Xref.GetEntry(entryIndex).GetOffset() != offset)
					{
						continue;
					}
					for (int tileIndex = 0; tileIndex <= (ObjectStore.Count2() - 1); tileIndex++)
					{
						Tile tile = (Tile)ObjectStore.GetItem(tileIndex);
						XrefEntry entry = Xref.GetEntry(entryIndex);
						if (tile.GetRow() != entry.GetObjectNumber() || tile.GetColumn() != entry.GetGeneration())
						{
							continue;
						}
						PdfStream4 resolved = await tile.ResolveLinkAsync();
						LastObject = resolved;
						break;
					}
					break;
				}
			}
		}

		private async Task<ConfigNode> GetEncryptDictionaryAsync()
		{
			// Returns the resolved Encrypt value only when it has type code 4; a missing or other
			// value gives null.
			PdfObject encrypt = await Trailer.ResolveValueAsync("Encrypt", true);

			if ((encrypt != null) && PdfObject.IsType(encrypt, 4))
			{
				return (ConfigNode)encrypt;
			}
			return null;
		}

		/// <summary>
		///       Returns if document has a XRefStm entry, so it uses a cross-reference stream.
		/// </summary>
		/// <returns>
		///       true if using a cross-reference stream.
		/// </returns>
		private async Task<bool> HasCrossReferenceStreamAsync()
		{
			// The checks run in a fixed order: StartXrefFound being set gives false whatever the
			// other state is; a LastObject set by LoadXRefStreamAsync gives true; otherwise the
			// answer depends on XRefStm resolving to type code 11.
			if (StartXrefFound)
			{
				return false;
			}
			if (LastObject != null)
			{
				return true;
			}
			return PdfObject.IsType(await Trailer.ResolveValueAsync("XRefStm", true), 11);
		}

		/// <summary>
		///       Returns the index in the object store of the entry whose linked object
		///       resolves to the given object.
		/// </summary>
		/// <param name="target"></param>
		/// <returns>
		///       the index, or -1 if none is found.
		/// </returns>
		private async Task<int> FindObjectIndexAsync(PdfObject target)
		{
			PdfObject resolved;
			// The target is first normalised: type code 12 goes through GetTerminalAsync, type
			// code 8 through GetLength; any other target is compared as it is.
			if (PdfObject.IsType(target, 12))
			{
				resolved = await ((Tile)target).GetTerminalAsync();
			}
			else if (PdfObject.IsType(target, 8))
			{
				resolved = ((PdfStream4)target).GetLength();
			}
			else
			{
				resolved = target;
			}
			// A linear scan of ObjectStore that compares by reference, not by value, and returns
			// the first matching index; tiles whose link resolves to null are skipped.
			for (int index = 0; index < ObjectStore.Count2(); index++)
			{
				PdfStream4 linked = await ((Tile)ObjectStore.GetItem(index)).ResolveLinkAsync();
				if (linked != null)
				{
					if ((object)linked.GetLength() == (object)resolved)
					{
						return index;
					}
				}
			}
			return -1;
		}
	}
}
