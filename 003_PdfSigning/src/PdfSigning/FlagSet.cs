/*
 * Holds eight booleans, each tied to one bit of an integer flag word, and converts between them
 * and that word under rules that depend on a revision number and an extended switch. SetFlags
 * reads a word into the fields, and GetFlags builds a word back from them. In revision 2 the
 * fields are paired, so a word that is read and then rebuilt keeps its bits, while the extended
 * mode merges some bits in both directions. ClearAll, SetAll and Reset all route through SetAllTo.
 */
namespace PdfSigning
{
    internal class FlagSet
    {
        /// <summary>
        /// Each field stands for the bit its name gives, e.g. HasBit256 for 0x100; the constructor
        /// starts all of them false.
        /// </summary>
        public bool HasBit8, HasBit16, HasBit32, HasBit256, HasBit512, HasBit1024, HasBit4, HasBit2048;

        public FlagSet() { ClearAll(); }

        public void Reset() { ClearAll(); }

        /// <summary>
        /// Revisions other than 2, or 3 and above, leave every field as it was.
        /// </summary>
        public void SetFlags(int value, int revision, bool extended)
        {
            if (revision == 2)
            {
                this.HasBit8 = (((long)value & (long)0x8) == (long)0x8);
                this.HasBit16 = (((long)value & (long)0x10) == (long)0x10);
                this.HasBit32 = (((long)value & (long)0x20) == (long)0x20);
                // Revision 2 words carry only bits 0x4 to 0x20, so each higher field copies its
                // partner: 0x20 feeds HasBit256, 0x10 feeds HasBit512, 0x8 feeds HasBit1024 and
                // 0x4 feeds HasBit2048.
                this.HasBit256 = HasBit32;
                this.HasBit512 = HasBit16;
                this.HasBit1024 = HasBit8;
                this.HasBit4 = (((long)value & (long)0x4) == (long)0x4);
                this.HasBit2048 = HasBit4;
            }
            else if (revision >= 3)
            {
                if (extended)
                {
                    this.HasBit4 = (((long)value & (long)0x4) > 0);
                    this.HasBit8 = (((long)value & (long)0x8) > 0);
                    this.HasBit16 = (((long)value & (long)0x10) > 0);
                    this.HasBit32 = (((long)value & (long)0x20) > 0);
                    // HasBit256 turns on for either 0x20 or 0x100, so a value of 0x20 yields both
                    // HasBit32 and HasBit256.
                    this.HasBit256 = (HasBit32 || (((long)value & (long)0x100) > 0));
                    this.HasBit512 = (((long)value & (long)0x200) > 0);
                    this.HasBit1024 = (((long)value & (long)0x400) > 0);
                    this.HasBit2048 = (((long)value & (long)0x800) > 0);
                    return;
                }
                this.HasBit8 = (((long)value & (long)0x8) == (long)0x8);
                this.HasBit16 = (((long)value & (long)0x10) == (long)0x10);
                this.HasBit32 = (((long)value & (long)0x20) == (long)0x20);
                this.HasBit256 = (((long)value & (long)0x100) == (long)0x100);
                this.HasBit512 = (((long)value & (long)0x200) == (long)0x200);
                this.HasBit1024 = (((long)value & (long)0x400) == (long)0x400);
                this.HasBit4 = (((long)value & (long)0x4) == (long)0x4);
                this.HasBit2048 = (((long)value & (long)0x800) == (long)0x800);

            }
        }

        public int GetFlags(int revision, bool extended)
        {
            // Starts from 192, i.e. bits 0x40 and 0x80 set; for a revision below 2 that is the
            // whole result.
            int flags = 192;
            if (revision == 2)
            {
                // Each pair is ORed, so either field of a revision 2 pair sets the shared bit;
                // setting only HasBit1024 gives 192|0x8 = 200.
                if (this.HasBit8 || this.HasBit1024)
                    flags = (int)((long)flags | 0x8);
                if (this.HasBit16 || this.HasBit512)
                    flags = (int)((long)flags | 0x10);
                if (this.HasBit32 || this.HasBit256)
                    flags = (int)((long)flags | 0x20);
                if (this.HasBit4 || this.HasBit2048)
                    flags = (int)((long)flags | 0x4);
            }
            else if (revision >= 3)
            {
                if (extended)
                {
                    // Extended mode drops the 192 base and starts with bit 0x1 instead.
                    flags = 0x1;
                    if (this.HasBit4 || this.HasBit2048)
                        flags = (int)((long)flags | 0x4);
                    if (this.HasBit8)
                        flags = (int)((long)flags | 0x8);
                    if (this.HasBit16)
                        flags = (int)((long)flags | 0x10);
                    if (this.HasBit32)
                        flags = (int)((long)flags | 0x20);
                    if (this.HasBit256)
                        flags = (int)((long)flags | 0x100);
                    // HasBit16 also raises 0x200, so HasBit16 alone gives 0x1|0x10|0x200 = 0x211.
                    if (this.HasBit512 || this.HasBit16)
                        flags = (int)((long)flags | 0x200);
                    if (this.HasBit1024)
                        flags = (int)((long)flags | 0x400);
                    if (this.HasBit2048)
                        flags = (int)((long)flags | 0x800);
                }
                else
                {
                    if (this.HasBit8)
                        flags = (int)((long)flags | 0x8);
                    if (this.HasBit16)
                        flags = (int)((long)flags | 0x10);
                    if (this.HasBit32)
                        flags = (int)((long)flags | 0x20);
                    if (this.HasBit256)
                        flags = (int)((long)flags | 0x100);
                    if (this.HasBit512)
                        flags = (int)((long)flags | 0x200);
                    if (this.HasBit1024)
                        flags = (int)((long)flags | 0x400);
                    if (this.HasBit4)
                        flags = (int)((long)flags | 0x4);
                    if (this.HasBit2048)
                        flags = (int)((long)flags | 0x800);

                    // Setting every bit above 0x800 makes the result negative; with no field set
                    // it is 192|0xfffff000 = -3904.
                    flags |= unchecked((int)0xfffff000); //extra bits on that are usually meaningless
                }
            }
            return flags;
        }

        public void ClearAll() {
            SetAllTo(false); }

        public void SetAll() {
            SetAllTo(true); }

        /// <summary>
        /// Used by the constructor, Reset, ClearAll and SetAll, and writes all eight fields.
        /// </summary>
        private void SetAllTo(bool value)
        {
            HasBit8 = value;
            HasBit16 = value;
            HasBit32 = value;
            HasBit256 = value;
            HasBit512 = value;
            HasBit1024 = value;
            HasBit4 = value;
            HasBit2048 = value;
        }
    }
}
