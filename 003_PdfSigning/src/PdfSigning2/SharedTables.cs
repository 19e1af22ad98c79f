/*
 * Builds process-wide lookup tables once, lazily, and exposes them through static fields.
 * SharedTables derives seedBlock and seedGroup from the point set by SetBasePointChecked. From
 * these it builds BlockCache, a 448-entry array of successive DoubleBlockFive results, and
 * TrioTable, 64 entries made from seedGroup by repeated doubling and Gray-ordered additions and
 * subtractions. Each table entry is then scaled by a batch-computed inverse of its pivot. The
 * trio-table build also fills OutputWords from a reduced all-ones multiplier and Parameters.
 * SmallTables repeats the pattern for a second seed, making 32 entries by repeated addition; the
 * seed initializers must run before the builders, which read the seed fields but never fill them.
 */
using System.Security.Cryptography;

namespace PdfSigning2
{
	internal class SharedTables
	{
		/// <summary>
		/// Set by EnsureTrioTable to 8, 4 and 14 just before the build, and 0 until then.
		/// </summary>
		public static int Width;
		public static int Height;
		public static int Layers;
		public static BlockFive[] BlockCache;
		public static uint[] OutputWords;

		/// <summary>
		/// seedInitialized is set only after all three steps complete, so an exception leaves it
		/// false and a later call retries. The check inside the lock stops a thread that waited on
		/// the lock from repeating the work.
		/// </summary>
		public static void InitializeSeed()
		{
			if(seedInitialized)
				return;
			lock(seedLock)
			{
				if(seedInitialized)
					return;
				CurveMath.SetBasePointChecked(seedPair);
				CurveMath.BlockFiveFromAffine(ref seedBlock, seedPair);
				CurveMath.MapToTwist(ref seedGroup, seedBlock);
				seedInitialized = true;
			}
		}

		/// <summary>
		/// A null or empty table counts as unbuilt. The builder starts from seedGroup, which only
		/// InitializeSeed fills, so InitializeSeed has to run first.
		/// </summary>
		public static void EnsureTrioTable()
		{
			if(TrioTable == null || TrioTable.Length == 0)
				lock(trioTableLock)
				{
					if(TrioTable == null || TrioTable.Length == 0)
					{
						Width = 8;
						Height = 4;
						Layers = 14;
						TrioTable = BuildTrioTable(Width, Height, Layers);
					}
				}
		}

		public static void EnsureBlockCache()
		{
			if(BlockCache == null || BlockCache.Length == 0)
				lock(blockCacheLock)
				{
					if(BlockCache == null || BlockCache.Length == 0)
					{
						BlockCache = BuildBlockCache();
					}
				}
		}

		/// <summary>
		/// When a cache already exists this returns it unchanged. Otherwise it returns a new array
		/// without storing it; EnsureBlockCache does the storing.
		/// </summary>
		public static BlockFive[] BuildBlockCache()
		{
			if(BlockCache != null && BlockCache.Length > 0)
				return BlockCache;
			int i;
			BlockFive current = new BlockFive();
			CurveMath.CopyBlockFive(ref current, seedBlock);
			BlockFive[] cache = new BlockFive[448];
			for(i = 0; i < cache.Length; ++i)
				cache[i] = new BlockFive();
			CurveMath.CopyBlockFive(ref cache[0], current);
			// Entry i holds the seed block after DoubleBlockFive has been applied i times. Entry 0 is the
			// seed unchanged.
			for(i = 1; i <= cache.Length - 1; ++i)
			{
				CurveMath.DoubleBlockFive(current);
				CurveMath.CopyBlockFive(ref cache[i], current);
			}
			return cache;
		}

		private static BlockTrio[] BuildTrioTable(int width, int height, int layers)
		{
			// The product must reach 446. With 8, 4 and 14 it is 448, so the defaults pass.
			if(width < 1 || height < 1 || layers < 1 || width * height * layers < 446)
				return null;

			BlockGroup runner = new BlockGroup();
			BlockGroup accumulator = new BlockGroup();
			TrioWithBlock converted = new TrioWithBlock();

			int i, j, k, offset, wordCount, gray, index, temp, step;

			UIntRecord scratch = new UIntRecord();

			if(Parameters == null)
			{
				InitializeParameters();
			}

			CurveMath.CopyGroup(ref runner, seedGroup);

			// Holds height - 1 = 3 snapshots of runner, one per row except the last. The Gray-code
			// walk below adds or subtracts them.
			TrioWithBlock[] steps = new TrioWithBlock[height - 1];
			for(i = 0; i < steps.Length; ++i)
				steps[i] = new TrioWithBlock();


			// A shift binds looser than a subtraction, so this is width << (height - 1) = 8 << 3 =
			// 64 entries, eight per column i.
			UIntRecord[] pivots = new UIntRecord[width << height - 1];
			UIntRecord[] inverses = new UIntRecord[width << height - 1];

			BlockTrio[] table = new BlockTrio[width << height - 1];

			for(i = 0; i < table.Length; ++i)
			{
				table[i] = new BlockTrio();
			}

			for(i = 0; i < pivots.Length; ++i)
			{
				pivots[i] = new UIntRecord();
				inverses[i] = new UIntRecord();
			}


			uint[] words = new uint[28];
			// 448 / 32 + 1 = 15 words, one more than the 14 that hold 448 bits.
			wordCount = width * height * layers / 32 + 1;
			if(wordCount < 14)
				throw new CryptographicException("Should not happen.");

			uint[] multiplier = new uint[wordCount];

			int allOnes = -1;
			for(i = 0; i < wordCount; ++i)	multiplier[i] = (uint)allOnes;

			// 448 % 32 is 0, so 1 is added to the last all-ones word. In an unchecked context that
			// wraps it to 0 before the reduction.
			multiplier[wordCount - 1] += (uint)(1 << (width * height * layers % 32));

			CurveMath.ReduceBelowModulus(ref multiplier, wordCount, 0, Parameters);

			// The low bit of the reduced value chooses the layout of words. If it is set, offset
			// is 14 and wordCount 0: multiplier goes to the upper half and the subtraction starts
			// at word 0. If it is clear, the halves swap.
			offset = 14 * ((int)multiplier[0] & 1);
			wordCount = 14 * (~((int)multiplier[0]) & 1);


			for(i = 0; i <= 14 - 1; ++i)
				words[offset + i] = multiplier[i];

			CurveMath.SubtractMaskedWords(ref words, wordCount, multiplier, 14, Parameters.Coefficients, Parameters.Length, -1);

			if(Parameters.TopBit > 0)
			{
				// Targets word 13 or 27 (wordCount + 14 - 1) and adds 1 << 30 to it.
				i = wordCount + Parameters.Degree - 1;
				words[i] += (uint)(1 << (int)Parameters.TopBit);
			}

			OutputWords = words;


			// For each column, accumulator starts as runner at row 0 and gets the converted runner
			// added at each later row. The Gray-code loop then walks eight sign combinations from
			// that value.
			for(i = 0; i <= width - 1; ++i)
			{
				for(j = 0; j <= height - 1; ++j)
				{
					if(j > 0)
					{
						CurveMath.ToProjectiveNiels(ref converted, runner);
						CurveMath.AddProjectiveNiels(ref accumulator, converted);
					}
					else
					{
						CurveMath.CopyGroup(ref accumulator, runner);
					}

					// The last row of the last column stops here, skipping the doublings, since
					// runner is not read again.
					if(j == height - 1 && i == width - 1)
						break;

					// runner is doubled once, snapshotted into steps[j] when j < 3, then doubled
					// layers - 1 = 13 more times. That makes 14 doublings between rows.
					CurveMath.DoubleGroup(runner);

					if(j < height - 1)
						CurveMath.ToProjectiveNiels(ref steps[j], runner);

					for(k = 0; k <= layers - 2; ++k)
					{
						CurveMath.DoubleGroup(runner);
					}
				}

				// Visits j = 0..7 so that consecutive gray values differ in one bit. Each move is
				// therefore a single add or subtract of one steps entry.
				for(j = 0; j < 1 << (height - 1); ++j)
				{
					gray = j ^ (j >> 1); // Gray code

					// temp = ((i + 1) << 3) - 1, e.g. 7 for i = 0 and 15 for i = 1. XOR with gray
					// (0..7) maps column i onto indices 8i..8i+7, each exactly once.
					temp = i + 1;
					temp <<= height - 1;
					temp--;
					index = gray;
					index = temp ^ index;

					CurveMath.ToProjectiveNiels(ref converted, accumulator);
					CurveMath.CopyTrio(ref table[index], converted.Trio);
					CurveMath.CopyElement(ref pivots[index], converted.Pivot);

					if(j >= (1 << (height - 1)) - 1)
						break;

					// step becomes gray(j + 1) XOR gray(j), a single set bit, and the while loop
					// turns it into its bit position. E.g. j = 1: ((2 >> 1) ^ 2) ^ 1 = 2, giving
					// index 1.
					step = j + 1;
					temp = j + 1;
					temp >>= 1;
					temp ^= step;
					temp ^= gray;
					step = temp;

					index = 0;
					while(step > 1)
					{
						step >>= 1;
						++index;
					}

					// If gray has that bit set the step is added, otherwise it is subtracted. At j
					// = 0, gray is 0, so steps[0] is subtracted.
					if((gray & (1 << index)) > 0)
					{
						CurveMath.AddProjectiveNiels(ref accumulator, steps[index]);
					}
					else
					{
						CurveMath.SubtractProjectiveNiels(ref accumulator, steps[index]);
					}
				}
			}

			// One inversion call covers all 64 pivots. scratch is reused because each product is
			// copied out before the next is computed.
			CurveMath.BatchInvert(ref inverses, pivots, width << height - 1);

			for(i = 0; i <= (width << height - 1) - 1; ++i)
			{
				CurveMath.MultiplyElements(ref scratch, table[i].XPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].XPart, scratch);

				CurveMath.MultiplyElements(ref scratch, table[i].YPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].YPart, scratch);

				CurveMath.MultiplyElements(ref scratch, table[i].ZPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].ZPart, scratch);
			}

			// A zero first inverse ends the build with an exception instead of returning the
			// table.
			if(CurveMath.IsZeroMask(inverses[0]) != 0)
				throw new CryptographicException("Should not happen.");
			return table;
		}


		/// <summary>
		/// Returns at once if Parameters is set. Otherwise it wraps the shared seven-entry
		/// coefficient array rather than a copy, without taking a lock.
		/// </summary>
		public static void InitializeParameters()
		{
			if(Parameters != null)
				return;

			const int degree = 14;
			const uint topBit = 30u;
			int length = parameterCoefficients.Length;

			Parameters = new SeedParams(degree, topBit, length, parameterCoefficients);
		}


		private static BlockPair seedPair = new BlockPair();
		private static BlockFive seedBlock = new BlockFive();
		private static BlockGroup seedGroup = new BlockGroup();

		public static BlockTrio[] TrioTable = null;
		public static SeedParams Parameters = null;
		private static uint[] parameterCoefficients = new uint[]{1420278541u, 3699850605u, 1916432554u, 3734191501u, 1361693039u, 1001465014u, 2201345046u};
		private static bool seedInitialized = false;
		private static object seedLock = new object();
		private static object trioTableLock = new object();
		private static object blockCacheLock = new object();

	}

	/// <summary>
	/// Same once-only pattern as SharedTables, but with its own seed fields and locks, so neither
	/// class touches the other's state.
	/// </summary>
	internal class SmallTables
	{
		private static BlockPair seedPair = new BlockPair();
		private static BlockFive seedBlock = new BlockFive();
		private static BlockGroup seedGroup = new BlockGroup();
		public static BlockTrio[] SmallTrioTable;
		public static int TableBits;
		private static bool seedInitialized = false;
		private static object seedLock = new object();
		private static object tableLock = new object();


		private SmallTables(){}

		public static void InitializeSeedOnce()
		{
			if(seedInitialized)
				return;
			lock(seedLock)
			{
				if(seedInitialized)
					return;
				CurveMath.SetSpecialPointChecked(seedPair);
				CurveMath.BlockFiveFromAffine(ref seedBlock, seedPair);
				CurveMath.MapToTwist(ref seedGroup, seedBlock);
				seedInitialized = true;
			}
		}

		/// <summary>
		/// TableBits is fixed at 5, giving a 32-entry table. The build reads seedGroup, so
		/// InitializeSeedOnce must have run first.
		/// </summary>
		public static void EnsureSmallTable()
		{
			if(SmallTrioTable == null || SmallTrioTable.Length == 0)
				lock(tableLock)
				{
					if(SmallTrioTable == null || SmallTrioTable.Length == 0)
					{
						TableBits = 5;
						SmallTrioTable = BuildSmallTable(TableBits);
					}
				}
		}

		public static BlockTrio[] BuildSmallTable(int bits)
		{
			BlockGroup point = new BlockGroup();
			TrioWithBlock doubled = new TrioWithBlock();
			TrioWithBlock converted = new TrioWithBlock();
			UIntRecord scratch = new UIntRecord();

		    int i;
			BlockTrio[] table = new BlockTrio[1 << bits];
			for(i = 0; i < table.Length; ++i)
				table[i] = new BlockTrio();

			UIntRecord[] pivots = new UIntRecord[1 << bits];
			UIntRecord[] inverses = new UIntRecord[1 << bits];

			CurveMath.CopyGroup(ref point, seedGroup);

			// Entry 0 is the converted seed itself. converted is kept because the block below adds
			// it to the doubled point.
			CurveMath.ToProjectiveNiels(ref converted, point);
			CurveMath.CopyElement(ref pivots[0], converted.Pivot);
			CurveMath.CopyTrio(ref table[0], converted.Trio);

			if(bits > 0)
			{
				// point is doubled and snapshotted into doubled. Then point plus converted becomes
				// entry 1.
				CurveMath.DoubleGroup(point);

				CurveMath.ToProjectiveNiels(ref doubled, point);

				CurveMath.AddProjectiveNiels(ref point, converted);
				CurveMath.ToProjectiveNiels(ref converted, point);

				CurveMath.CopyElement(ref pivots[1], converted.Pivot);
				CurveMath.CopyTrio(ref table[1], converted.Trio);

				// With 5 bits, this fills indices 2 through 31. Each one is the previous point
				// combined with the doubled entry, built once from point.
				for(i = 2; i <= (1 << bits) - 1; ++i)
				{
					CurveMath.AddProjectiveNiels(ref point, doubled);

					CurveMath.ToProjectiveNiels(ref converted, point);
					CurveMath.CopyElement(ref pivots[i], converted.Pivot);
					CurveMath.CopyTrio(ref table[i], converted.Trio);
				}
			}

			// As in BuildTrioTable, one batch inversion serves every entry, and each entry's parts
			// are scaled by its own inverse in the loop below.
			CurveMath.BatchInvert(ref inverses, pivots, 1 << bits);


			// Every index, 0 to (1 << bits) - 1, is rewritten here, which is 0 to 31 for 5 bits.
			for(i = 0; i <= (1 << bits) - 1; ++i)
			{
				CurveMath.MultiplyElements(ref scratch, table[i].XPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].XPart, scratch);

				CurveMath.MultiplyElements(ref scratch, table[i].YPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].YPart, scratch);

				CurveMath.MultiplyElements(ref scratch, table[i].ZPart, inverses[i]);
				CurveMath.Canonicalize(ref scratch);
				CurveMath.CopyElement(ref table[i].ZPart, scratch);
			}

			return table;
		}

	}
}
