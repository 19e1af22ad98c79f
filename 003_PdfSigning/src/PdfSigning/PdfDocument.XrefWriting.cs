/*
 * Serializes the document's cross-reference data in two forms. WriteXRefStreamAsync builds a
 * cross-reference stream object whose rows are packed binary records, listed by an Index array and
 * sized by a W array, and appends that object to Buffer. WriteXrefTableAsync writes an "xref"
 * section followed by the trailer dictionary. Both sort the caller's entry list in place, and the
 * table writer may also remove entries from it. Both read the document's Trailer, and the stream
 * writer temporarily replaces DecryptionKey, whose bytes it also writes between tokens.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class PdfDocument : DocumentBase {
        /// <summary>
        /// Returns the object number given to the stream itself. That number is one more than the
        /// larger of the highest entry object number and Trailer's Size minus one. Count is written
        /// as that object's offset and, unless Recovering, after startxref. For example, entries 5
        /// and 7 with Size 10 give 10, and the new Size becomes 11.
        /// </summary>
        public async Task<int> WriteXRefStreamAsync(IList<XrefEntry> Entries, int Count, ByteBuffer2 Buffer, bool Recovering) {
            PdfStream2 Trailer = PdfStream2.CreateFor(this);
            ConfigNode XrefSection = ConfigNode.CreateFor(this);
            XrefSection.SetParent(Trailer);
            Trailer.SetDictionary(XrefSection);
            PdfArray Table = PdfArray.CreateFor(this);
            Table.SetPrefixChar(' ');
            ByteBuffer2 Tokens = new ByteBuffer2();
            Tokens.Append(this.DecryptionKey);
            this.DecryptionKey = SecurityProviderBase.EmptyBytes;
            int Depth = 0;
            ByteBuffer2 Scratch = new ByteBuffer2();
            byte[] Bytes = new byte[6];
            XrefTable.SortByObjectNumber(Entries);
            // Each entry adds the pair (object number, 1) to Index and one 6-byte row to Scratch,
            // so rows and Index pairs stay in the same sorted order.
            for (int Attempts = 0; Attempts < ((ICollection<XrefEntry>)Entries).Count; Attempts++) {
                XrefEntry Current = Entries[Attempts];
                if (Depth < Current.GetObjectNumber()) {
                    Depth = Current.GetObjectNumber();
                }
                await PdfUtil.WriteIntegerObjectAsync(Table, Current.GetObjectNumber());
                await PdfUtil.WriteIntegerObjectAsync(Table, 1);
                int value;
                // Rows follow W = [1 4 1]: a type byte, four big-endian bytes, then one trailing
                // byte. Type 2 rows carry GetLink and the low byte of GetTag.
                if (Current.IsInObjectStream()) {
                    value = Current.GetLink();
                    Bytes[0] = 2;
                    Bytes[1] = (byte)(value >> 24);
                    Bytes[2] = (byte)((value >> 16) & 255);
                    Bytes[3] = (byte)((value >> 8) & 255);
                    Bytes[4] = (byte)(value & 255);
                    Bytes[5] = (byte)((int)Current.GetTag() & 255);
                } else {
                    // Type 1 rows carry the offset cast to int; for example, offset 1000 (0x3E8)
                    // gives the bytes 1 0 0 3 232 0.
                    value = (int)Current.GetOffset();
                    Bytes[0] = 1;
                    Bytes[1] = (byte)(value >> 24);
                    Bytes[2] = (byte)((value >> 16) & 255);
                    Bytes[3] = (byte)((value >> 8) & 255);
                    Bytes[4] = (byte)(value & 255);
                    Bytes[5] = 0;
                }
                Scratch.WriteBytes(Bytes);
            }
            this.DecryptionKey = Tokens.ToArray();
            Trailer.SetPrefixBytes(this.DecryptionKey);
            // Copies trailer entries into the new dictionary, skipping the keys this method sets
            // itself. Size is only read, to raise Depth so that the new Size is never smaller than
            // the old one.
            for (int Attempts = 0; Attempts < this.Trailer.ChildCount(); Attempts++) {
                string Keyword = this.Trailer.GetNameAt(Attempts);
                if (Keyword == "Size") {
                    PdfObject sizeValue = await this.Trailer.GetChildAsync(Attempts);
                    if ((PdfObject.IsType(sizeValue, 11)) && (Depth < ((NumericField)sizeValue).AsInt() - 1)) {
                        Depth = ((NumericField)sizeValue).AsInt() - 1;
                    }
                    continue;
                } else if (Keyword == "Index" || Keyword == "W" || Keyword == "Length" || Keyword == "DecodeParms" || Keyword == "Filter" || Keyword == "Type") {
                    continue;
                }
                PdfObject entryValue = await this.Trailer.GetChildAsync(Attempts);
                await XrefSection.AddEntryAsync(Keyword, entryValue);
            }
            // The stream takes the next free object number and gets its own final row: type 1 at
            // offset Count.
            Depth++;
            await PdfUtil.WriteIntegerObjectAsync(Table, Depth);
            await PdfUtil.WriteIntegerObjectAsync(Table, 1);
            Bytes[0] = 1;
            Bytes[1] = (byte)(Count >> 24);
            Bytes[2] = (byte)((Count >> 16) & 255);
            Bytes[3] = (byte)((Count >> 8) & 255);
            Bytes[4] = (byte)(Count & 255);
            Bytes[5] = 0;
            Scratch.WriteBytes(Bytes);
            // Stream data is set only after every row, including the stream's own row, is in
            // Scratch.
            await Trailer.SetStreamDataAsync(Scratch.ToArray());
            await XrefSection.AddEntryAsync("Index", Table);
            PdfArray Candidate = PdfArray.CreateFor(this);
            Candidate.SetPrefixChar(' ');
            this.DecryptionKey = new byte[0];
            // These three integers form W and must match the 6 bytes written per row.
            await PdfUtil.WriteIntegerObjectAsync(Candidate, 1);
            await PdfUtil.WriteIntegerObjectAsync(Candidate, 4);
            await PdfUtil.WriteIntegerObjectAsync(Candidate, 1);
            this.DecryptionKey = Tokens.ToArray();
            await XrefSection.AddEntryAsync("W", Candidate);
            await XrefSection.SetTextAsync("Type", "XRef", true);
            // Size counts objects 0 through Depth.
            await XrefSection.SetIntAsync("Size", Depth + 1, true);
            await XrefSection.SetEnabledAsync(true);
            await Trailer.PrepareAsync();
            // Writes "Depth 0 obj", the DecryptionKey bytes, the stream, and "endobj". Unless
            // Recovering, the startxref block pointing at Count follows.
            Buffer.WriteInt(Depth);
            Buffer.WriteString(" 0 obj");
            Buffer.WriteBytes(this.DecryptionKey);
            await Trailer.WriteAsync(Buffer);
            Buffer.WriteString("endobj");
            Buffer.WriteBytes(this.DecryptionKey);
            if (!Recovering) {
                Buffer.WriteString("startxref");
                Buffer.WriteBytes(this.DecryptionKey);
                Buffer.WriteInt(Count);
                Buffer.WriteBytes(this.DecryptionKey);
                Buffer.WriteString("%%EOF");
                Buffer.WriteString("\r\n");
            }
            return Depth;
        }
        /// <summary>
        /// startOffset is used only as the value after startxref. entries is sorted in place and,
        /// when useXRefStream is true, may lose items.
        /// </summary>
        private async Task WriteXrefTableAsync(long startOffset, ByteBuffer2 output, bool useXRefStream, IList<XrefEntry> entries, bool omitStartXRef) {
            long xrefOffset = startOffset;
            output.WriteString("xref");
            output.WriteString("\r\n");
            int sectionStart = output.GetLength();
            if (useXRefStream) {
                XrefTable.SortByObjectNumber(entries);
                int index = 0;
                // Neighbouring entries with the same object number are reduced to one, keeping the
                // higher generation; on a tie the earlier entry stays. index advances only when
                // nothing was removed, so three or more copies also collapse to one.
                while (index < ((ICollection<XrefEntry>)entries).Count - 1) {
                    XrefEntry current = entries[index];
                    XrefEntry next = entries[index + 1];
                    if (current.GetObjectNumber() == next.GetObjectNumber()) {
                        if (current.GetGeneration() < next.GetGeneration()) {
                            entries.RemoveAt(index);
                        } else {
                            entries.RemoveAt(index + 1);
                        }
                    } else {
                        index++;
                    }
                }
                WriteClassicXref(output, entries);
                // A numeric XRefStm in the trailer is pointed at LastObject's position, or removed
                // when there is no LastObject.
                PdfObject xrefStm = await this.Trailer.FindValueAsync("XRefStm");
                if (xrefStm != null && PdfObject.IsType(xrefStm, 11)) {
                    if (this.LastObject != null) {
                        await ((NumericField)xrefStm).SetIntAsync((int)this.LastObject.position);
                    } else {
                        await this.Trailer.RemoveAsync("XRefStm");
                    }
                }
            } else {
                XrefTable.SortByGeneration(entries);
                // position is 1-based, and lastNumber 0 means no run is open. A break flushes
                // entries first-1 through position-2 (0-based, inclusive), and continue makes the
                // breaking entry start a new run. For example, numbers 1, 2, 5 give subsections
                // [0..1] and [2..2].
                int position = 1;
                int first = 1;
                int lastNumber = 0;
                while (position <= ((ICollection<XrefEntry>)entries).Count) {
                    XrefEntry entry = entries[position - 1];
                    if (lastNumber == 0) {
                        first = position;
                        lastNumber = entry.GetObjectNumber();
                    } else if (entry.GetObjectNumber() == lastNumber + 1) {
                        lastNumber++;
                    } else {
                        lastNumber = 0;
                        WriteXrefSubsection(output, entries, first - 1, position - 2);
                        continue;
                    }
                    position++;
                }
                // Flushes the last open run.
                if (lastNumber != 0) {
                    WriteXrefSubsection(output, entries, first - 1, position - 2);
                }
            }
            // If no subsection was written, an empty "0 0" subsection line is written instead.
            if (sectionStart == output.GetLength()) {
                output.WriteString("0 0\r\n");
            }
            output.WriteString("trailer");
            output.WriteString("\r\n");
            await this.Trailer.WriteContentAsync(output);
            // The closing CRLF after this block is written whether or not startxref is omitted.
            if (!omitStartXRef) {
                output.WriteString("\r\n");
                output.WriteString("startxref");
                output.WriteString("\r\n");
                output.WriteLong(xrefOffset);
                output.WriteString("\r\n");
                output.WriteString("%%EOF");
            }
            output.WriteString("\r\n");
        }
    }
}
