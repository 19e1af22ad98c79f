/*
 * Locates and loads the cross-reference data of a PDF file, and checks its header.
 * LoadCrossReferenceAsync scans the tail of the file backwards for the end-of-file marker and
 * reads the start offset on the line before it. It then walks each trailer's Prev chain, filling
 * Xref from text tables and from any XRefStm streams. Any failure, or an empty result, ends in
 * RebuildXrefAllAsync, and irregular layout only sets Modified. CheckHeaderAsync validates the
 * first two objects at offset zero and records the version text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfDocument: DocumentBase
	{
		/// <summary>
		/// The scan moves from the end of the file towards its start. lengthHolder carries the
		/// current end index between FindPreviousEolMarker calls, so each call continues from where
		/// the last one stopped.
		/// </summary>
		private async Task LoadCrossReferenceAsync(LineReader scanner)
		{
			bool needsRepair = false;
			bool aborted = false;
			ByteBuffer2 lineBuffer = new ByteBuffer2();
			// The file tail is read into a window of at most 1024 bytes. For a 5000-byte file,
			// bytes 3976 to 4999 are read and bufferLength becomes 1023, the last index in the
			// window.
			int bufferLength = (int)scanner.GetLength();
			if (bufferLength > 1024)
			{
				bufferLength = 1024;
			}
			scanner.SetPosition(scanner.GetLength() - bufferLength);
			long offset = scanner.GetPosition();
			byte[] buffer = new byte[bufferLength];
			await PdfUtil.ReadExactlyAsync(scanner, buffer.Length, buffer);
			bufferLength--;
			int[] lengthHolder = new int[1] { bufferLength };
			int matchIndex;
			int count;
			while (true)
			{
				int end = bufferLength;
				matchIndex = FindPreviousEolMarker(buffer, lengthHolder);
				// A match within two bytes of the end is an empty line, so the scan moves one more
				// line back.
				if (end - matchIndex <= 2)
				{
					matchIndex = FindPreviousEolMarker(buffer, lengthHolder);
				}
				// Fewer than 64 bytes remain before the match, so the window is refilled from
				// earlier in the file. If the file start is within 64 bytes, the method returns
				// without loading or rebuilding anything.
				if (matchIndex < 64)
				{
					if (offset <= 64)
					{
						return;
					}
					if (end > 128)
					{
						if (matchIndex >= 0)
						{
							end = matchIndex + 2;
						}
						else
						{
							end = 0;
						}
					}
					// The new window overlaps the old one so the partial line is read whole. With
					// end 1023 and matchIndex 40, end becomes 42 and the offset moves back 981,
					// from 3976 to 2995. The read then covers 2995 to 4018, which repeats the old
					// window's first 42 bytes.
					bufferLength = 1023 - end;
					if (offset <= bufferLength)
					{
						bufferLength = (int)offset;
					}
					offset -= bufferLength;
					scanner.SetPosition(offset);
					await PdfUtil.ReadExactlyAsync(scanner, buffer.Length, buffer);
					bufferLength = 1023;
				}
				else
				{
					matchIndex = SkipToken(buffer, matchIndex);
					count = matchIndex;
					count = SkipWhitespace(buffer, count);
					count -= matchIndex;
					lineBuffer.SetRange(buffer, matchIndex, count);
					PdfUtil.FinishBuffer(lineBuffer);
					if (lineBuffer.EqualsString("%%EOF"))
					{
						break;
					}
					// A line that is not exactly %%EOF but is accepted here still ends the scan,
					// and the file is marked for repair.
					if (EndsWithEofMarker(lineBuffer))
					{
						needsRepair = true;
						break;
					}
				}
				if (bufferLength <= 0)
				{
					break;
				}
			}
			matchIndex = FindPreviousEolMarker(buffer, lengthHolder);
			if (matchIndex < 0)
			{
				return;
			}
			matchIndex = SkipToken(buffer, matchIndex);
			count = matchIndex;
			count = SkipWhitespace(buffer, count);
			count -= matchIndex;
			lineBuffer.SetRange(buffer, matchIndex, count);
			lineBuffer.Trim();
			// This line holds the start offset. If it does not parse as a whole, the text before
			// the last space is dropped and it is parsed again.
			matchIndex = PdfUtil.ReadIntOrDefault(lineBuffer, -1);
			if (matchIndex < 0)
			{
				bufferLength = lineBuffer.LastIndexOf(' ');
				if (bufferLength >= 0)
				{
					lineBuffer.RemoveFirst(bufferLength);
					matchIndex = PdfUtil.ReadIntOrDefault(lineBuffer, -1);
				}
			}
			ReadDepth = matchIndex;
			if (matchIndex < 0)
			{
				return;
			}
			try
			{
				// Every section offset visited is kept so that a Prev link back to any of them is
				// reported as a cycle.
				IList<int> xrefOffsets = new List<int>();
				while (true)
				{
					xrefOffsets.Add(matchIndex);
					int xrefCount = xrefOffsets.Count;
					scanner.SetPosition(matchIndex);
					PdfObject currentObject = await ParseObjectAsync(scanner);
					if (PdfObject.IsType(currentObject, 11))
					{
						StartXrefFound = true;
						currentObject = await ReadIndirectStreamAtAsync(scanner, matchIndex);
						LastObject = currentObject;
					}
					if (!PdfObject.IsType(currentObject, 15))
					{
						// Any exception thrown in this block, including this one, is caught below
						// and leads to a full rebuild.
						throw new PdfException(809, "Unsupported document version.");
					}
					bufferLength = 0;
					ByteBuffer2 trailerBuffer = new ByteBuffer2();
					await currentObject.WriteContentAsync(trailerBuffer);
					buffer = trailerBuffer.ToByteArray();
					// Only the first trailer read is kept, which is the one reached from the
					// file's end.
					if (Trailer == null)
					{
						Trailer = ((Marker)currentObject).GetHolder();
					}
					int prevOffset = -1;
					PdfObject prev = await ((Marker)currentObject).GetHolder().FindValueAsync("Prev");
					if (prev != null)
					{
						// A Prev value that is not a valid number stops loading, and the sections
						// already read are kept without a rebuild when there are any.
						if (!PdfObject.IsType(prev, 11) || !((NumericField)prev).IsValidNumber())
						{
							break;
						}
						prevOffset = ((NumericField)prev).AsInt();
					}
					if (!((Marker)currentObject).IsFlagged2())
					{
						// Reading restarts at index 0 of the serialized trailer content, and the
						// first token must be "xref".
						lengthHolder[0] = bufferLength;
						matchIndex = FindPreviousEolOrSpace(buffer, lengthHolder);
						bufferLength = lengthHolder[0];
						lineBuffer.SetRange(buffer, 0, matchIndex + 1);
						PdfUtil.FinishBuffer(lineBuffer);
						if (!lineBuffer.EqualsString("xref"))
						{
							aborted = true;
						}
						else
						{
							int lastReadPosition = Xref.GetCount();
							// Each pass reads one subsection header of the form "start count",
							// until a line containing "trailer" is reached.
							while (true)
							{
								matchIndex = bufferLength;
								lengthHolder[0] = bufferLength;
								count = FindPreviousEol(buffer, lengthHolder);
								bufferLength = lengthHolder[0];
								lineBuffer.SetRange(buffer, matchIndex, count - matchIndex + 1);
								PdfUtil.FinishBuffer(lineBuffer);
								if (lineBuffer.ByteCount() == 0)
								{
									continue;
								}
								ByteBuffer2 entryBuffer = new ByteBuffer2();
								entryBuffer.Assign(lineBuffer.ToByteArray());
								if (entryBuffer.IndexOf("trailer") >= 0)
								{
									break;
								}
								int spaceIndex = entryBuffer.IndexOfChar(' ');
								if (spaceIndex < 0)
								{
									ResetXref();
									aborted = true;
									break;
								}
								entryBuffer.Crop(0, spaceIndex);
								int entryOffset = PdfUtil.ReadIntOrDefault(entryBuffer, -1);
								if (entryOffset < 0)
								{
									ResetXref();
									aborted = true;
									break;
								}
								entryBuffer.Assign(lineBuffer.ToByteArray());
								entryBuffer.RemoveFirst(spaceIndex + 1);
								int entryCount = PdfUtil.ReadIntOrDefault(entryBuffer, -1);
								// A zero or unreadable count triggers a probe around this
								// section's offset. If the probe finds a position past the section
								// and the Prev offset does not also pass it, the table is dropped.
								if (entryCount <= 0)
								{
									int xrefStart = xrefOffsets[xrefCount - 1];
									if (await SearchBackwardForStartXrefAsync(scanner, xrefStart, xrefStart - 16) > xrefStart)
									{
										bool offsetMismatch = true;
										if (prevOffset > 0)
										{
											if (await SearchBackwardForStartXrefAsync(scanner, xrefStart, prevOffset) > xrefStart)
											{
												offsetMismatch = false;
											}
										}
										if (offsetMismatch)
										{
											ResetXref();
											aborted = true;
											break;
										}
									}
									else if (xrefCount == 1 && Trailer != null)
									{
										if (PdfObject.IsType(await Trailer.FindValueAsync("XRefStm"), 11))
										{
											IsFinalized = true;
										}
									}
								}
								// Rows were already added from an earlier subsection while this
								// trailer has no Prev entry.
								if (Xref.GetCount() > lastReadPosition && prevOffset == -1)
								{
									needsRepair = true;
								}
								int index = entryOffset;
								while (index < entryOffset + entryCount)
								{
									matchIndex = bufferLength;
									lengthHolder[0] = bufferLength;
									count = FindPreviousEol(buffer, lengthHolder);
									bufferLength = lengthHolder[0];
									lineBuffer.SetRange(buffer, matchIndex, count - matchIndex + 1);
									// A blank line consumes no object number, so index is not
									// advanced.
									if (lineBuffer.ByteCount() == 0)
									{
										needsRepair = false;
										continue;
									}
									// A standard entry is 18 characters before its two-byte line
									// end: a 10-digit offset, a space, a 5-digit generation, a
									// space and a type letter. A longer raw line is accepted only
									// if finishing trims it to 18.
									if (lineBuffer.ByteCount() != 18)
									{
										PdfUtil.FinishBuffer(lineBuffer);
										if (lineBuffer.ByteCount() != 18)
										{
											throw new PdfException(817, "Bad cross-reference entry.");
										}
										needsRepair = true;
									}
									// The line must be followed by exactly CR LF (13, 10). Any
									// other line end only marks the file for repair.
									if (bufferLength - count != 3 || buffer[bufferLength - 2] != 13 || buffer[bufferLength - 1] != 10)
									{
										needsRepair = true;
									}
									bool isFree = false;
									byte[] entry = lineBuffer.ToByteArray();
									// The type letter is ASCII 'f' (102) for free or 'n' (110) for
									// in use. Any other letter skips this object number.
									if (entry[17] == 102)
									{
										isFree = true;
									}
									else if (entry[17] != 110)
									{
										index++;
										continue;
									}
									entryBuffer.AssignFirstBytes(entry, 10);
									entryBuffer.Trim();
									int objectOffset = PdfUtil.ReadIntOrDefault(entryBuffer, -1);
									entryBuffer.SetRange(entry, 11, 5);
									entryBuffer.Trim();
									int generation = PdfUtil.ReadIntOrDefault(entryBuffer, -1);
									if (generation < 0 || objectOffset < 0)
									{
										ResetXref();
										aborted = true;
										break;
									}
									if (isFree)
									{
										// Free entries are stored with offset 0.
										offset = 0L;
									}
									else
									{
										offset = objectOffset;
									}
									Xref.InsertSorted(index, generation, offset, false, false);
									index++;
								}
								if (aborted)
								{
									break;
								}
							}
						}
					}
					ConfigNode holder = ((Marker)currentObject).GetHolder();
					if (holder != null)
					{
						// A positive XRefStm value in any trailer also loads that stream, so a
						// section can combine a text table with a stream.
						int streamOffset = await holder.GetIntAsync("XRefStm", 0, false);
						if (streamOffset > 0)
						{
							await ReadIndirectStreamAtAsync(scanner, streamOffset);
						}
					}
					if (aborted || prevOffset <= 0)
					{
						break;
					}
					for (int i = 0; i < xrefCount; i++)
					{
						if (xrefOffsets[i] == prevOffset)
						{
							throw new PdfException(817, "Cycle previous cross-reference.");
						}
					}
					matchIndex = prevOffset;
				}
			}
			catch (Exception)
			{
				aborted = true;
			}
			if (aborted || Xref.GetCount() == 0)
			{
				await RebuildXrefAllAsync(scanner);
			}
			if (needsRepair)
			{
				Modified = true;
			}
		}

		private async Task LoadObjectStreamAsync(ConfigNode writer, byte[] data, PdfDocument documentParser, LineReader source)
		{
			// The decoded data is parsed into writer first. Anything left in source after that
			// replaces writer's encoded data before writer is enabled.
			writer.SetStreamData(data);
			await documentParser.ParseObjectsAsync(source, true, writer);
			await source.AdvanceAsync();
			if (!source.IsEndOfFile())
			{
				writer.ClearEncodedData();
				ByteBuffer2 buffer = new ByteBuffer2();
				await CopyDelimitedRunAsync(source, true, false, buffer);
				writer.SetEncodedData(buffer.ToByteArray());
			}
			await writer.SetEnabledAsync(true);
		}

		private async Task CheckHeaderAsync(LineReader source)
		{
			// The checks here never throw: each problem only sets Modified, and VersionString
			// stays empty unless a version is found.
			VersionString = "";
			source.SetPosition(0L);
			PdfObject headerObject = null;
			try
			{
				headerObject = await ParseObjectAsync(source);
			}
			catch (PdfException)
			{
			}
			TextBuilder headerBuffer = new TextBuilder();
			if (!PdfObject.IsType(headerObject, 3))
			{
				Modified = true;
				return;
			}
			((SearchQuery)headerObject).AppendQuery(headerBuffer);
			headerBuffer.TrimText();
			if (!headerBuffer.StartsWith("PDF-"))
			{
				Modified = true;
				return;
			}
			// For header text such as "PDF-1.7", the version stored is "1.7".
			headerBuffer.RemoveStart(4);
			VersionString = headerBuffer.GetText();
			if (VersionString.Length == 0)
			{
				Modified = true;
			}
			try
			{
				headerObject = await ParseObjectAsync(source);
			}
			catch (PdfException)
			{
				headerObject = null;
				Modified = true;
			}
			if (PdfObject.IsType(headerObject, 3))
			{
				headerBuffer.ClearText();
				((SearchQuery)headerObject).AppendQuery(headerBuffer);
				if (headerBuffer.TextLength() < 4)
				{
					Modified = true;
				}
				string text = headerBuffer.GetText();
				// Every character of the second comment must have a low byte of 128 or more,
				// except CR and LF. One ASCII character is enough to set Modified.
				for (int i = 0; i < headerBuffer.TextLength(); i++)
				{
					if ((text[i] & 0xFF) < 128 && text[i] != '\n' && text[i] != '\r')
					{
						Modified = true;
						break;
					}
				}
			}
			else
			{
				Modified = true;
			}
		}
	}
}
