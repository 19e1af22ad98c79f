/*
 * Writes an indirect stream object as the header "N G obj", the stored stream bytes, the attached
 * Length object and "endobj", and tracks whether its number is in use in the owning source's
 * cross-reference entries. PrepareWrite or PrepareAsync empties the cached data; the next WriteTo
 * or WriteContentAsync rebuilds the bytes and stores them through SetData, and later calls reuse
 * them. MarkInUse and MarkFree record the state as offset 1 or 0 on the matching XrefEntry, adding
 * one when none exists.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class PdfStream4 : PdfStream3
    {
        public int ObjectNumber;
        public int GenerationNumber;
        public PdfObject Length;
        public bool IsWritten;
        public int Flags;
        public int Offset;
        public static PdfStream4 CreateStream(PdfDocument document)
        {
            PdfStream4 obj = new PdfStream4(document);
            return (PdfStream4)document.AddIndirectObject(obj);
        }

        private PdfStream4(PdfDocument document) : base(document, 8)
        {
            IsWritten = false;
            ObjectNumber = 0;
            GenerationNumber = 0;
            Offset = 0;
            Flags = 0;
        }

        public override void WriteTo(ByteBuffer2 output)
        {
            // Empty data means the bytes must be built; once SetData stores them, later calls go
            // straight to the append.
            if (data.Length == 0)
            {
                var obj = new ByteBuffer2();
                obj.AppendInt(ObjectNumber);
                obj.AppendChar(' ');
                obj.AppendInt(GenerationNumber);
                obj.AppendLine(" obj");
                obj.AppendBytes(StreamData);
                // Position is taken before Length writes itself and counts from this object's
                // first byte because the buffer is new: if the header and StreamData take 49
                // bytes, position is 49.
                Length.position = obj.GetPosition();
                Length.Write2(obj);
                obj.AppendLine("endobj");
                base.SetData(obj.ToArray());
            }

            output.AppendBytes(data);
        }

        public override async Task WriteContentAsync(ByteBuffer2 output)
        {
            if (data.Length == 0)
            {
                var buffer = new ByteBuffer2();
                buffer.AppendInt(ObjectNumber);
                buffer.AppendChar(' ');
                buffer.AppendInt(GenerationNumber);
                buffer.AppendLine(" obj");
                buffer.AppendBytes(StreamData);
                Length.position = buffer.GetPosition();
                await Length.WriteAsync(buffer);
                buffer.AppendLine("endobj");
                await base.SetDataAsync(buffer.ToArray());
            }

            output.AppendBytes(data);
        }

        /// <summary>
        /// Every write path calls into Length, so a length must be attached before writing.
        /// Clearing data forces the next write to include the new Length.
        /// </summary>
        public void AttachLength(PdfObject length)
        {
            Length = length;
            Length.parent = this;
            PrepareWrite();
            MarkInUse();
        }

        public async Task AttachLengthAsync(PdfObject length)
        {
            Length = length;
            Length.parent = this;
            await PrepareAsync();
            MarkInUse();
        }

        public PdfObject GetLength()
        {
            return Length;
        }

        public void SetIdentity(int objectNumber, int generationNumber)
        {
            ObjectNumber = objectNumber;
            GenerationNumber = generationNumber;
        }

        public override void PrepareWrite()
        {
            data = SecurityProviderBase.EmptyBytes;
        }

        public override Task PrepareAsync()
        {
            data = SecurityProviderBase.EmptyBytes;
            return Task.CompletedTask;
        }

        public void MarkInUse()
        {
            // An object without a source, or still numbered 0 0 as the constructor leaves it, is
            // not tracked.
            if (source == null || ObjectNumber == 0 && GenerationNumber == 0)
            {
                return;
            }

            var index = FindEntryIndex();
            if (index >= 0)
            {
                // Offset is used here as a flag, 1 for in use and 0 for free, which IsInUse reads
                // back.
                source.XrefEntries[index].SetOffset(1L);
                return;
            }

            var entry = new XrefEntry();
            entry.SetIdentifiers(ObjectNumber, GenerationNumber);
            entry.SetOffset(1L);
            source.XrefEntries.Add(entry);
        }

        public bool IsInUse()
        {
            if (source == null || ObjectNumber == 0 && GenerationNumber == 0)
            {
                return false;
            }

            var index = FindEntryIndex();
            return index >= 0 && source.XrefEntries[index].GetOffset() == 1L;
        }

        /// <summary>
        /// Linear scan returning the first entry with this number and generation.
        /// </summary>
        protected internal int FindEntryIndex()
        {
            if (source == null || ObjectNumber == 0 && GenerationNumber == 0)
            {
                return -1;
            }

            var count = source.XrefEntries.Count;
            XrefEntry entry = null;
            for (var i = 0; i < count; i++)
            {
                entry = source.XrefEntries[i];
                if (entry.GetObjectNumber() == ObjectNumber && entry.GetGeneration() == GenerationNumber)
                {
                    return i;
                }
            }

            return -1;
        }

        public void MarkFree()
        {
            if (source == null || ObjectNumber == 0 && GenerationNumber == 0)
            {
                return;
            }

            var index = FindEntryIndex();
            if (index >= 0)
            {
                source.XrefEntries[index].SetOffset(0L);
                return;
            }

            var entry = new XrefEntry();
            entry.SetIdentifiers(ObjectNumber, GenerationNumber);
            entry.SetOffset(0L);
            source.XrefEntries.Add(entry);
        }

        /// <summary>
        /// Unlike WriteTo, this writes straight into output without caching and sets
        /// Length.position after Length is written; the value is still measured from this object's
        /// first byte, not from the start of output.
        /// </summary>
        public override void Write2(ByteBuffer2 output)
        {
            if (data.Length != 0)
            {
                base.Write2(output);
                return;
            }

            var start = output.GetPosition();
            output.AppendInt(ObjectNumber);
            output.AppendChar(' ');
            output.AppendInt(GenerationNumber);
            output.AppendLine(" obj");
            output.AppendBytes(StreamData);
            start = output.GetPosition() - start;
            Length.Write2(output);
            Length.position = start;
            output.AppendLine("endobj");
        }

        public override async Task WriteAsync(ByteBuffer2 output)
        {
            if (data.Length == 0)
            {
                var start = output.GetPosition();
                output.AppendInt(ObjectNumber);
                output.AppendChar(' ');
                output.AppendInt(GenerationNumber);
                output.AppendLine(" obj");
                output.AppendBytes(StreamData);
                start = output.GetPosition() - start;
                await Length.WriteAsync(output);
                Length.position = start;
                output.AppendLine("endobj");
            }
            else
            {
                await base.WriteAsync(output);
            }
        }
    }
}
