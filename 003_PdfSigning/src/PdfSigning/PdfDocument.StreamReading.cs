/*
 * Parses the body of a PDF stream object once the reader sits just after the stream keyword. It
 * skips spaces, keeps any CR/LF line ending, and resolves the dictionary's Length, following a
 * reference through ReadIndirectObjectAsync. It records the raw data offset and length on the
 * stream, then jumps past the data and expects endstream. When that keyword is absent, or the
 * length is missing or runs past the source, FindEndstreamOffsetAsync scans for the real end. The
 * pending, header and trailer buffers are reused across these steps, so the order in which they
 * are cleared matters.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class PdfDocument : DocumentBase
    {
        private async Task ReadStreamAsync(LineReader source, PdfDocument owner, ConfigNode dictionary, PdfStream2 stream)
        {
            source.ThrowIfEndOfFile();
            // Byte 32 is an ASCII space; spaces before the line ending are dropped and are not
            // kept in pending.
            while (!source.IsEndOfFile() && source.CurrentByte == 32)
            {
                await source.AdvanceAsync();
            }

            source.ThrowIfEndOfFile();
            ByteBuffer2 pending = new ByteBuffer2();
            byte[] newLine = owner.GetNewLineBytes();
            // A CR (13) and an LF (10) are each taken only if present, so pending ends up as CR,
            // LF, CRLF or empty, and is later appended after "stream" in the header.
            if (source.CurrentByte == 13)
            {
                pending.AppendChar((char)source.CurrentByte);
                await source.AdvanceAsync();
            }

            source.ThrowIfEndOfFile();
            if (source.CurrentByte == 10)
            {
                pending.AppendChar((char)source.CurrentByte);
                await source.AdvanceAsync();
            }

            PdfObject length = await dictionary.FindValueAsync("Length");
            bool noLength = false;
            // Type 12 is treated as a reference; a null result from ReadIndirectObjectAsync marks
            // the length as missing rather than raising an error.
            if (PdfObject.IsType(length, 12))
            {
                Tile reference = (Tile)length;
                PdfStream4 target = await owner.ReadIndirectObjectAsync(source, reference.GetRow(), reference.GetColumn());
                if (target != null)
                {
                    length = target.GetLength();
                }
                else
                {
                    noLength = true;
                }
            }
            else if (length == null)
            {
                noLength = true;
            }

            // A Length that is present but not a valid number is fatal, while a missing one is
            // tolerated and resolved by scanning below.
            if (!PdfObject.IsType(length, 11) || !((NumericField)length).IsValidNumber())
            {
                if (!noLength)
                {
                    throw new PdfException(1003, "Illegal stream dictionary.");
                }
            }

            ByteBuffer2 header = new ByteBuffer2();
            ByteBuffer2 trailer = new ByteBuffer2();
            header.AppendText("stream");
            header.AppendBytes(pending.ToArray());
            await stream.SetDataAsync(header.ToArray());
            stream.SetPlainFlag(false);
            if (noLength)
            {
                stream.SetRawLength(0L);
            }
            else
            {
                stream.SetRawLength(((NumericField)length).AsInt());
            }

            stream.SetRawOffset(source.GetPosition() - 1L);
            // The declared length is used only when the data would end before the end of the
            // source; otherwise it is reset to zero and treated as missing.
            if (source.GetPosition() + stream.GetRawLength() < source.GetLength())
            {
                source.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
                header.Clear();
                await source.AdvanceAsync();
                stream.SetStreamData(pending.ToArray());
                pending.Clear();
                // The separator after the data becomes the prefix bytes, falling back to the
                // document's newline bytes so the prefix is never empty.
                await CopyDelimitedRunAsync(source, true, false, pending);
                if (pending.GetCount() == 0)
                {
                    pending.SetBytes(newLine);
                }

                stream.SetPrefixBytes(pending.ToArray());
                header.AppendBytes(pending.ToArray());
                trailer.Clear();
                await CopyRegularRunAsync(source, true, false, trailer);
                PdfUtil.FinishBuffer(trailer);
            }
            else
            {
                header.Clear();
                noLength = true;
                stream.SetRawLength(0L);
            }

            // Any word other than endstream after the data triggers a scan for the true end.
            if (!trailer.TextEquals("endstream"))
            {
                long end = -1L;
                // With endobj following, the search is capped at the declared length and first
                // tries its last 1000 bytes; a declared length of 5000 searches 4000 to 5000
                // before searching 0 to 5000.
                if (trailer.TextEquals("endobj"))
                {
                    if (!noLength)
                    {
                        end = await FindEndstreamOffsetAsync(source, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength());
                    }

                    if (end < 0L)
                    {
                        end = await FindEndstreamOffsetAsync(source, stream.GetRawOffset(), 0L, stream.GetRawLength());
                    }
                }
                else
                {
                    // Otherwise the first window reaches 1000 bytes past the declared length, and
                    // the fallback scans to within 10 bytes of the end of the source.
                    if (!noLength)
                    {
                        end = await FindEndstreamOffsetAsync(source, stream.GetRawOffset(), stream.GetRawLength() - 1000L, stream.GetRawLength() + 1000L);
                    }

                    if (end < 0L)
                    {
                        end = await FindEndstreamOffsetAsync(source, stream.GetRawOffset(), 0L, source.GetLength() - stream.GetRawOffset() - 10L);
                    }

                    if (end < 0L)
                    {
                        throw new PdfException(1009, "Invalid stream data.");
                    }
                }

                if (end >= 0L)
                {
                    // The found offset becomes the raw length, and the separator and keyword are
                    // read again from there; anything other than endstream is still fatal.
                    stream.SetRawLength(end);
                    source.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
                    header.Clear();
                    trailer.Clear();
                    pending.Clear();
                    await source.AdvanceAsync();
                    await CopyDelimitedRunAsync(source, true, false, pending);
                    if (pending.GetCount() == 0)
                    {
                        pending.SetBytes(newLine);
                    }

                    stream.SetPrefixBytes(pending.ToArray());
                    header.AppendBytes(pending.ToArray());
                    await CopyRegularRunAsync(source, true, false, trailer);
                    PdfUtil.FinishBuffer(trailer);
                    if (!trailer.TextEquals("endstream"))
                    {
                        throw new PdfException(1009, "Invalid stream data.");
                    }
                }
                else
                {
                    // Reached only after endobj when no endstream was found; newline and endstream
                    // bytes are put in place of the delimiters read from the source.
                    source.SetPosition(stream.GetRawOffset() + stream.GetRawLength());
                    header.Clear();
                    await source.AdvanceAsync();
                    stream.SetStreamData(newLine);
                    stream.SetPrefixBytes(newLine);
                    header.AppendBytes(newLine);
                    trailer.SetText("endstream");
                }
            }

            // The suffix is the separator followed by the keyword read after the data.
            header.AppendBytes(trailer.ToArray());
            stream.SetSuffixBytes(header.ToArray());
            pending.Clear();
            // Whatever delimiter run follows endstream is stored as the encoded data.
            await CopyDelimitedRunAsync(source, true, false, pending);
            stream.SetEncodedData(pending.ToArray());
            stream.SetDictionary(dictionary);
            // The dictionary is linked back to the stream that now owns it.
            dictionary.parent = stream;
            stream.SetSource(source);
        }
    }
}
