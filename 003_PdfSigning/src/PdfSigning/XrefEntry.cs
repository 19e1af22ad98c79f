/*
 * Holds one cross-reference row as plain fields with getters and setters, storing each value as
 * given without checks.
 */
namespace PdfSigning
{
    /// <summary>
    /// One cross-reference row: object number and generation identify it. Entry type 0 means free
    /// and 1 means stored in an object stream, and only 1 makes IsInObjectStream true.
    /// </summary>
    internal class XrefEntry : DocumentBase
    {
        public const int FreeType = 0;
        public const int ObjectStreamType = 1;
        private int objectNumber;
        private int generation;
        private long offset;
        private int entryType;
        private int link;
        private int tag;

        /// <summary>
        /// A new entry is type 0, numbered 0 0, with offset, link and tag 0, so it stays free until
        /// SetEntryType(1).
        /// </summary>
        public XrefEntry()
        {
            entryType = 0;
            objectNumber = 0;
            generation = 0;
            offset = 0L;
            link = 0;
            tag = 0;
        }

        public bool IsInObjectStream()
        {
            return entryType == 1;
        }

        public void SetEntryType(int type)
        {
            entryType = type;
        }

        public long GetOffset()
        {
            return offset;
        }

        /// <summary>
        /// Callers decide the meaning: PdfStream4 writes 0 or 1 here as an in-use flag.
        /// </summary>
        public void SetOffset(long value)
        {
            offset = value;
        }

        public int GetLink()
        {
            return link;
        }

        public void SetLink(int value)
        {
            link = value;
        }

        public int GetTag()
        {
            return tag;
        }

        public void SetTag(int value)
        {
            tag = value;
        }

        public int GetObjectNumber()
        {
            return objectNumber;
        }

        public int GetGeneration()
        {
            return generation;
        }

        public void SetIdentifiers(int number, int generationNumber)
        {
            objectNumber = number;
            generation = generationNumber;
        }

        /// <summary>
        /// Example: object 12, generation 0, offset 345 prints "12 0, ofs: 345".
        /// </summary>
        public override string ToString()
        {
            return objectNumber + " " + generation + ", ofs: " + offset;
        }
    }
}
