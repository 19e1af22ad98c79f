/*
 * Plain data holders for the table-building code. They are fixed-width records of ten ints, ten
 * longs or sixteen uints, plus containers that bundle two to five such records under fixed field
 * names. UIntRecord is the value passed to CurveMath's element calls in SharedTables. BlockPair,
 * BlockFive, BlockGroup, BlockTrio and TrioWithBlock carry groups of those records between the
 * calls. Nothing here computes: each type is a mutable class with public fields, so callers
 * overwrite shared instances in place instead of receiving copies.
 */
namespace PdfSigning2
{
	/// <summary>
	/// Ten named int slots with no array behind them. The parameterless constructor leaves every
	/// slot at 0, and the ten-argument constructor assigns them in order.
	/// </summary>
	internal class IntRecord
	{
		public IntRecord(){}
		public IntRecord(int slot01, int slot02, int slot03, int slot04, int slot05, int slot06, int slot07, int slot08, int slot09, int slot10)
		{
			Slot01 = slot01;
			Slot02 = slot02;
			Slot03 = slot03;
			Slot04 = slot04;
			Slot05 = slot05;
			Slot06 = slot06;
			Slot07 = slot07;
			Slot08 = slot08;
			Slot09 = slot09;
			Slot10 = slot10;
		}
		public int Slot01;
		public int Slot02;
		public int Slot03;
		public int Slot04;
		public int Slot05;
		public int Slot06;
		public int Slot07;
		public int Slot08;
		public int Slot09;
		public int Slot10;	
	}

	internal class LongRecord
	{
		public long LongSlot01;
		public long LongSlot02;
		public long LongSlot03;
		public long LongSlot04;
		public long LongSlot05;
		public long LongSlot06;
		public long LongSlot07;
		public long LongSlot08;
		public long LongSlot09;
		public long LongSlot10;
	}

    /// <summary>
    /// Each field initializer allocates its own IntRecord, and MvdQuad, MvdGroup and MvdSet below
    /// do the same. So a new instance never starts with a null record, and no two instances share
    /// one.
    /// </summary>
    internal class MvdTriple
    {
        public MvdTriple() { }
        public IntRecord Primary = new IntRecord();
        public IntRecord Secondary = new IntRecord();
        public IntRecord Tertiary = new IntRecord();
    }

    internal class MvdQuad
    {
        public MvdQuad() { }
        public IntRecord First = new IntRecord();
        public IntRecord Second = new IntRecord();
        public IntRecord Third = new IntRecord();
        public IntRecord Fourth = new IntRecord();
    }

    internal class MvdGroup
    {
        public MvdGroup() { }
        public IntRecord Alpha = new IntRecord();
        public IntRecord Beta = new IntRecord();
        public IntRecord Gamma = new IntRecord();
        public IntRecord Delta = new IntRecord();
    }

    internal class MvdTrio
    {
        public MvdTrio()
        {
            Head = new IntRecord();
            Middle = new IntRecord();
            Tail = new IntRecord();
        }
        /// <summary>
        /// Stores the three references as given, so the caller's records are shared, not copied. A
        /// null argument leaves that field null.
        /// </summary>
        public MvdTrio(IntRecord head, IntRecord middle, IntRecord tail)
        {
            Head = head;
            Middle = middle;
            Tail = tail;
        }
        public IntRecord Head;
        public IntRecord Middle;
        public IntRecord Tail;
    }

    internal class MvdSet
    {
        public MvdSet() { }
        public IntRecord Left = new IntRecord();
        public IntRecord Center = new IntRecord();
        public IntRecord Right = new IntRecord();
        public IntRecord Outer = new IntRecord();
    }

    /// <summary>
    /// Sixteen uint words. SharedTables uses these as the operands and results of
    /// CurveMath.CopyElement, MultiplyElements, Canonicalize and BatchInvert, passing an existing
    /// instance by ref to be overwritten.
    /// </summary>
    internal class UIntRecord
    {
        public UIntRecord() { }
        public UIntRecord(uint word01, uint word02, uint word03, uint word04, uint word05, uint word06, uint word07, uint word08, uint word09, uint word10, uint word11, uint word12, uint word13, uint word14, uint word15, uint word16)
        {
            Word01 = word01;
            Word02 = word02;
            Word03 = word03;
            Word04 = word04;
            Word05 = word05;
            Word06 = word06;
            Word07 = word07;
            Word08 = word08;
            Word09 = word09;
            Word10 = word10;
            Word11 = word11;
            Word12 = word12;
            Word13 = word13;
            Word14 = word14;
            Word15 = word15;
            Word16 = word16;
        }
        public uint Word01;
        public uint Word02;
        public uint Word03;
        public uint Word04;
        public uint Word05;
        public uint Word06;
        public uint Word07;
        public uint Word08;
        public uint Word09;
        public uint Word10;
        public uint Word11;
        public uint Word12;
        public uint Word13;
        public uint Word14;
        public uint Word15;
        public uint Word16;
    }

    internal class BlockPair
    {
        public BlockPair() { }
        public UIntRecord Low = new UIntRecord();
        public UIntRecord High = new UIntRecord();
    }

    internal class BlockDuo
    {
        public BlockDuo() { }
        public UIntRecord Input = new UIntRecord();
        public UIntRecord Output = new UIntRecord();
    }

    /// <summary>
    /// BlockCache is an array of these. BlockFiveFromAffine fills one from a BlockPair, and
    /// DoubleBlockFive is applied to one repeatedly.
    /// </summary>
    internal class BlockFive
    {
        public BlockFive(){}
        public UIntRecord Block1 = new UIntRecord();
		public UIntRecord Block2 = new UIntRecord();
		public UIntRecord Block3 = new UIntRecord();
		public UIntRecord Block4 = new UIntRecord();
		public UIntRecord Block5 = new UIntRecord();
    }

    internal class BlockGroup
    {
        public BlockGroup() { }
        public UIntRecord Stage1 = new UIntRecord();
        public UIntRecord Stage2 = new UIntRecord();
        public UIntRecord Stage3 = new UIntRecord();
        public UIntRecord Stage4 = new UIntRecord();
        public UIntRecord Stage5 = new UIntRecord();
    }

    internal class BlockTrio
    {
        public BlockTrio() { }
        public UIntRecord XPart = new UIntRecord();
        public UIntRecord YPart = new UIntRecord();
        public UIntRecord ZPart = new UIntRecord();
    }

    /// <summary>
    /// Result shape of ToProjectiveNiels. Trio is copied into table entries, and Pivot is
    /// batch-inverted afterwards so each entry's three parts can be multiplied by its inverse.
    /// </summary>
    internal class TrioWithBlock
    {
        public TrioWithBlock() { }
        public BlockTrio Trio = new BlockTrio();
        public UIntRecord Pivot = new UIntRecord();
    }

	/// <summary>
	/// Keeps the coefficients array by reference, not a copy. SharedTables.InitializeParameters
	/// builds the only instance shown, with Degree 14, TopBit 30 and Length equal to the array's
	/// length.
	/// </summary>
	internal class SeedParams
	{
		public SeedParams(int degree, uint topBit, int length, uint[] coefficients)
		{
			Degree = degree;
			TopBit = topBit;
			Length = length;
			Coefficients = coefficients;
		}
		public int Degree;
		public uint TopBit;
		public int Length;
		public uint[] Coefficients;
	}

	internal class IntPair
	{
		public IntPair(){}
		public int Depth;
		public int Fill;
	}
}
