/*
 * Defines fixed-size containers of ints, longs and 32-bit words, plus two static classes that
 * lazily build precomputed tables through WordOps calls. LookupTables turns a seed from
 * SetBasePointChecked into three seed forms, then builds a 448-entry WordTable by repeated
 * DoubleBlockFive calls and a 64-entry MainTable laid out by rows, teeth and spacing; building
 * MainTable also stores a recoded 28-word ExpandedKey. SmallTables does the same seeding from
 * SetSpecialPointChecked and builds a 32-entry SmallTable. Every table is kept in shared static
 * fields behind double-checked locks. The builders read the seed fields, so the matching seeding
 * method has to run before any table is built.
 */
using System.Security.Cryptography;

namespace PdfSigning {
    /// <summary>
    /// Ten ints, all zero after the parameterless constructor.
    /// </summary>
    internal class IntBlock {
        public int Slot1;
        public int Slot2;
        public int Slot3;
        public int Slot4;
        public int Slot5;
        public int Slot6;
        public int Slot7;
        public int Slot8;
        public int Slot9;
        public int Slot10;
        public IntBlock() {
        }
        /// <summary>
        /// Stores each argument in the matching slot without any range checks.
        /// </summary>
        public IntBlock(int slot1, int slot2, int slot3, int slot4, int slot5, int slot6, int slot7, int slot8, int slot9, int slot10) {
            Slot1 = slot1;
            Slot2 = slot2;
            Slot3 = slot3;
            Slot4 = slot4;
            Slot5 = slot5;
            Slot6 = slot6;
            Slot7 = slot7;
            Slot8 = slot8;
            Slot9 = slot9;
            Slot10 = slot10;
        }
    }
    
    /// <summary>
    /// Has no constructor of its own, so all ten longs start at zero.
    /// </summary>
    internal class LongBlock {
        public long Long1;
        public long Long2;
        public long Long3;
        public long Long4;
        public long Long5;
        public long Long6;
        public long Long7;
        public long Long8;
        public long Long9;
        public long Long10;
    }
    
    internal class IntTriple {
        /// <summary>
        /// The field initializers give every IntTriple three separate zeroed blocks, so no field is
        /// null after construction.
        /// </summary>
        public IntBlock FirstBlock = new IntBlock();
        public IntBlock SecondBlock = new IntBlock();
        public IntBlock ThirdBlock = new IntBlock();
    }
    
    /// <summary>
    /// Has the same four-block layout as IntBlockSet and IntBlockQuad, but the three are distinct
    /// types and cannot stand in for each other.
    /// </summary>
    internal class IntQuartet {
        public IntBlock Block1 = new IntBlock();
        public IntBlock Block2 = new IntBlock();
        public IntBlock Block3 = new IntBlock();
        public IntBlock Block4 = new IntBlock();
    }
    
    internal class IntBlockSet {
        public IntBlock Block1 = new IntBlock();
        public IntBlock Block2 = new IntBlock();
        public IntBlock Block3 = new IntBlock();
        public IntBlock Block4 = new IntBlock();
    }
    
    internal class IntTriad {
        public IntBlock FirstBlock;
        public IntBlock SecondBlock;
        public IntBlock ThirdBlock;
        public IntTriad() {
            FirstBlock = new IntBlock();
            SecondBlock = new IntBlock();
            ThirdBlock = new IntBlock();
        }
        /// <summary>
        /// Stores the caller's references rather than copies, so later changes made through those
        /// blocks are visible through the triad.
        /// </summary>
        public IntTriad(IntBlock first, IntBlock second, IntBlock third) {
            FirstBlock = first;
            SecondBlock = second;
            ThirdBlock = third;
        }
    }
    
    internal class IntBlockQuad {
        public IntBlock Block1 = new IntBlock();
        public IntBlock Block2 = new IntBlock();
        public IntBlock Block3 = new IntBlock();
        public IntBlock Block4 = new IntBlock();
    }
    
    /// <summary>
    /// Sixteen unsigned words, all zero after the parameterless constructor.
    /// </summary>
    internal class WordBlock {
        public uint Word1;
        public uint Word2;
        public uint Word3;
        public uint Word4;
        public uint Word5;
        public uint Word6;
        public uint Word7;
        public uint Word8;
        public uint Word9;
        public uint Word10;
        public uint Word11;
        public uint Word12;
        public uint Word13;
        public uint Word14;
        public uint Word15;
        public uint Word16;
        public WordBlock() {
        }
        public WordBlock(uint word1, uint word2, uint word3, uint word4, uint word5, uint word6, uint word7, uint word8, uint word9, uint word10, uint word11, uint word12, uint word13, uint word14, uint word15, uint word16) {
            Word1 = word1;
            Word2 = word2;
            Word3 = word3;
            Word4 = word4;
            Word5 = word5;
            Word6 = word6;
            Word7 = word7;
            Word8 = word8;
            Word9 = word9;
            Word10 = word10;
            Word11 = word11;
            Word12 = word12;
            Word13 = word13;
            Word14 = word14;
            Word15 = word15;
            Word16 = word16;
        }
    }
    
    /// <summary>
    /// Has the same layout as WordDuo but is a separate type.
    /// </summary>
    internal class WordPair {
        public WordBlock FirstWords = new WordBlock();
        public WordBlock SecondWords = new WordBlock();
    }
    
    internal class WordDuo {
        public WordBlock FirstWords = new WordBlock();
        public WordBlock SecondWords = new WordBlock();
    }
    
    /// <summary>
    /// This is the element type of WordTable and of the seed quints.
    /// </summary>
    internal class WordQuint {
        public WordBlock Words1 = new WordBlock();
        public WordBlock Words2 = new WordBlock();
        public WordBlock Words3 = new WordBlock();
        public WordBlock Words4 = new WordBlock();
        public WordBlock Words5 = new WordBlock();
    }
    
    internal class WordQuintSet {
        public WordBlock Words1 = new WordBlock();
        public WordBlock Words2 = new WordBlock();
        public WordBlock Words3 = new WordBlock();
        public WordBlock Words4 = new WordBlock();
        public WordBlock Words5 = new WordBlock();
    }
    
    internal class WordTriple {
        public WordBlock FirstWords = new WordBlock();
        public WordBlock SecondWords = new WordBlock();
        public WordBlock ThirdWords = new WordBlock();
    }
    
    /// <summary>
    /// In the table builders, ToProjectiveNiels fills this holder. TripleWords is copied into a
    /// result entry and Words into that entry's denominator.
    /// </summary>
    internal class WordTripleHolder {
        public WordTriple TripleWords = new WordTriple();
        public WordBlock Words = new WordBlock();
    }

    /// <summary>
    /// Parameters for ReduceBelowModulus and SubtractMaskedWords. Rounds and TailBits also pick which recoded word gets the
    /// extra high bit.
    /// </summary>
    internal class KeyParams {
        /// <summary>
        /// BuildMainTable also uses this as an offset: secondOffset + Rounds - 1 picks the word
        /// that gets the extra bit.
        /// </summary>
        public int Rounds;

        /// <summary>
        /// Shift count for the extra bit. A value of 0 skips that step completely.
        /// </summary>
        public uint TailBits;

        public int KeyWordCount;

        /// <summary>
        /// The constructor keeps the array reference, so the KeyParams built by InitActiveParams
        /// shares _orderWords and does not copy it.
        /// </summary>
        public uint[] KeyWords;

        public KeyParams(int rounds, uint tailBits, int keyWordCount, uint[] keyWords) {
            Rounds = rounds;
            TailBits = tailBits;
            KeyWordCount = keyWordCount;
            KeyWords = keyWords;
        }
    }
    
    internal class IntPair {
        public int Low;
        public int High;
    }
    
    internal class LookupTables {
        
        /// <summary>
        /// Filled by EnsureInitialized. _seedQuint feeds BuildWordTable and _seedSet feeds
        /// BuildMainTable.
        /// </summary>
        private static WordPair _seedPair = new WordPair();
        
        private static WordQuint _seedQuint = new WordQuint();
        
        private static WordQuintSet _seedSet = new WordQuintSet();
        
        /// <summary>
        /// Set only after all three seed steps finish, so a thread that sees true sees completed
        /// seeds.
        /// </summary>
        private static bool _initialized = false;
        
        private static object _initLock = new object();
        
        /// <summary>
        /// These are written only inside EnsureMainTable, right before BuildMainTable runs.
        /// </summary>
        public static int FirstDim;
        
        public static int SecondDim;
        
        public static int ThirdDim;
        
        public static WordQuint[] WordTable;
        
        private static object _mainTableLock = new object();
        
        /// <summary>
        /// Stays null until EnsureMainTable runs. It is null again if BuildMainTable rejects the
        /// dimensions, and the next call will retry.
        /// </summary>
        public static WordTriple[] MainTable = null;
        
        private static object _wordTableLock = new object();
        
        /// <summary>
        /// Written as a side effect of BuildMainTable and holds its 28-word recoded buffer.
        /// </summary>
        public static uint[] ExpandedKey;
        
        public static KeyParams ActiveParams = null;
        
        private static uint[] _orderWords = new uint[] {
            1420278541u,
            3699850605u,
            1916432554u,
            3734191501u,
            1361693039u,
            1001465014u,
            2201345046u};
        
        /// <summary>
        /// The check outside the lock avoids locking once seeding is done, and the check inside it
        /// makes sure only one thread seeds. Each step reads the field written by the step before
        /// it, so the order cannot change.
        /// </summary>
        public static void EnsureInitialized() {
            if (!_initialized) {
                lock (_initLock) {
                    if (!_initialized) {
                        WordOps.SetBasePointChecked(_seedPair);
                        WordOps.BlockFiveFromAffine(ref _seedQuint, _seedPair);
                        WordOps.MapToTwist(ref _seedSet, _seedQuint);
                        _initialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// The dimensions 8, 4 and 14 multiply to 448, which passes the 446 minimum, and give 8
        /// &lt;&lt; 3 = 64 table entries.
        /// </summary>
        public static void EnsureMainTable() {
            if (MainTable == null || MainTable.Length == 0) {
                lock (_mainTableLock) {
                    if (MainTable == null || MainTable.Length == 0) {
                        FirstDim = 8;
                        SecondDim = 4;
                        ThirdDim = 14;
                        MainTable = BuildMainTable(FirstDim, SecondDim, ThirdDim);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the table under a lock. BuildWordTable reads _seedQuint, so EnsureInitialized has
        /// to run first.
        /// </summary>
        public static void EnsureWordTable() {
            if (WordTable == null || WordTable.Length == 0) {
                lock (_wordTableLock) {
                    if (WordTable == null || WordTable.Length == 0) {
                        WordTable = BuildWordTable();
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the existing table if one is already present. Otherwise entry 0 is the seed
        /// quint, and each later entry is the previous one after one more DoubleBlockFive call, for 448
        /// entries in all.
        /// </summary>
        public static WordQuint[] BuildWordTable() {
            if (WordTable != null && WordTable.Length != 0) {
                return WordTable;
            }
            int i;
            WordQuint current = new WordQuint();
            // Works on a copy so the shared seed quint is left unchanged while current advances.
            WordOps.CopyBlockFive(ref current, _seedQuint);
            WordQuint[] table = new WordQuint[448];
            i = 0;
            for (; i < table.Length; i++) {
                // Every slot gets its own WordQuint before CopyBlockFive writes into it.
                table[i] = new WordQuint();
            }
            WordOps.CopyBlockFive(ref table[0], current);
            i = 1;
            // Runs 447 times, from i = 1 through 447.
            for (; i <= table.Length - 1; i++) {
                WordOps.DoubleBlockFive(current);
                WordOps.CopyBlockFive(ref table[i], current);
            }
            return table;
        }
        
        /// <summary>
        /// Takes rows, teeth per row, and spacing (the DoubleGroup calls per tooth). It returns
        /// null when any of them is below 1 or their product is below 446. It reads _seedSet, so
        /// EnsureInitialized must run first.
        /// </summary>
        private static WordTriple[] BuildMainTable(int rows, int teeth, int spacing) {
            if (rows < 1 || teeth < 1 || spacing < 1 || rows * teeth * spacing < 446) {
                return null;
            }
            WordQuintSet point = new WordQuintSet();
            WordQuintSet sum = new WordQuintSet();
            WordTripleHolder temp = new WordTripleHolder();
            int i, j, k, wordCount, firstOffset, secondOffset, gray, index, diff;
            WordBlock scratch = new WordBlock();
            // SubtractMaskedWords and the tail-bit step below both read ActiveParams.
            if (ActiveParams == null) {
                InitActiveParams();
            }
            WordOps.CopyGroup(ref point, _seedSet);
            // There are teeth - 1 step slots, 3 for the dimensions in use, because tooth 0 needs
            // no step.
            WordTripleHolder[] steps = new WordTripleHolder[teeth - 1];
            i = 0;
            for (; i < steps.Length; i++) {
                steps[i] = new WordTripleHolder();
            }
            // Subtraction binds tighter than the shift, so this is rows << (teeth - 1): 8 << 3 =
            // 64.
            WordBlock[] denominators = new WordBlock[rows << teeth - 1];
            WordBlock[] inverses = new WordBlock[rows << teeth - 1];
            WordTriple[] result = new WordTriple[rows << teeth - 1];
            i = 0;
            for (; i < result.Length; i++) {
                result[i] = new WordTriple();
            }
            i = 0;
            for (; i < denominators.Length; i++) {
                denominators[i] = new WordBlock();
                inverses[i] = new WordBlock();
            }
            // Two 14-word halves, one holding the scalar and one holding the SubtractMaskedWords
            // output.
            uint[] recoded = new uint[28];
            // With 8 * 4 * 14 = 448 this gives 448 / 32 + 1 = 15 words.
            wordCount = rows * teeth * spacing / 32 + 1;
            // The 446 minimum gives 446 / 32 + 1 = 14, which is exactly enough for the 14-word
            // copy below.
            if (wordCount < 14) {
                throw new CryptographicException("Should not happen.");
            }
            uint[] scalar = new uint[wordCount];
            int allOnes = -1;
            i = 0;
            for (; i < wordCount; i++) {
                // Casting -1 to uint sets every word to 4294967295.
                scalar[i] = (uint)allOnes;
            }
            // For 448 bits the shift is 448 % 32 = 0, so 1 is added. In ulong the sum is
            // 4294967296, and the cast back to uint wraps the last word to 0.
            scalar[wordCount - 1] = (uint)((scalar[wordCount - 1] & 4294967295ul) + ((uint)(1 << rows * teeth * spacing % 32) & 4294967295ul));
            // Only after this call is scalar[0] read to pick the halves, so the choice uses the
            // reduced value.
            WordOps.ReduceBelowModulus(ref scalar, wordCount, 0u, ActiveParams);
            // Exactly one of the two offsets is 0 and the other is 14, chosen by the low bit of
            // scalar[0]. The 28-word recoded buffer always receives the copied scalar in one half
            // and the SubtractMaskedWords output in the other.
            firstOffset = 14 * ((int)scalar[0] & 1);
            secondOffset = 14 * (~(int)scalar[0] & 1);
            i = 0;
            for (; i <= 13; i++) {
                recoded[firstOffset + i] = scalar[i];
            }
            // Writes into the half that the scalar copy did not fill, using 14 words of scalar and
            // the KeyParams words.
            WordOps.SubtractMaskedWords(ref recoded, secondOffset, scalar, 14, ActiveParams.KeyWords, ActiveParams.KeyWordCount, -1);
            if (ActiveParams.TailBits > 0u) {
                // This is the last word of the SubtractMaskedWords half: offset + 13 with the active parameters.
                // It gets 1 << 30 added, and the cast back to uint keeps only the low 32 bits.
                i = secondOffset + ActiveParams.Rounds - 1;
                recoded[i] = (uint)((long)(recoded[i] & 4294967295ul) + (1 << (int)ActiveParams.TailBits & 4294967295L));
            }
            // Keeps a reference to the recoded buffer, not a copy.
            ExpandedKey = recoded;
            i = 0;
            for (; i <= rows - 1; i++) {
                j = 0;
                for (; j <= teeth - 1; j++) {
                    // At tooth 0 the row sum starts over from the current point. Later teeth add
                    // the point to it.
                    if (j > 0) {
                        WordOps.ToProjectiveNiels(ref temp, point);
                        WordOps.AddProjectiveNiels(ref sum, temp);
                    }
                    else {
                        WordOps.CopyGroup(ref sum, point);
                    }
                    // The last tooth of the last row needs no further point updates. Breaking here
                    // skips the DoubleGroup calls that would follow, and steps is already complete from
                    // the earlier rows.
                    if (j == teeth - 1 && i == rows - 1) {
                        break;
                    }
                    WordOps.DoubleGroup(point);
                    // In every row but the last, j reaches teeth - 1 here. steps has only teeth -
                    // 1 slots, so this guard keeps the index in range.
                    if (j < teeth - 1) {
                        WordOps.ToProjectiveNiels(ref steps[j], point);
                    }
                    k = 0;
                    // Together with the DoubleGroup call above, point gets spacing DoubleGroup calls per tooth.
                    for (; k <= spacing - 2; k++) {
                        WordOps.DoubleGroup(point);
                    }
                }
                // This walk stores 1 << (teeth - 1) = 8 sums for the row, visiting the values of j
                // in Gray-code order so that each move changes one step.
                j = 0;
                while (true) {
                    gray = j ^ j >> 1;
                    // Parsed as (((i + 1) << (teeth - 1)) - 1) ^ gray. Row 0 gives 7 ^ gray,
                    // covering indices 7 down to 0, and row 1 gives 15 ^ gray, covering 8 to 15,
                    // so the rows never overlap.
                    index = (i + 1 << teeth - 1) - 1 ^ gray;
                    WordOps.ToProjectiveNiels(ref temp, sum);
                    WordOps.CopyTrio(ref result[index], temp.TripleWords);
                    WordOps.CopyElement(ref denominators[index], temp.Words);
                    // Stops after the eighth store, when j is 7, before computing a step past the
                    // last Gray value.
                    if (j >= (1 << teeth - 1) - 1) {
                        break;
                    }
                    // The Gray codes of j and j + 1 differ in one bit, and k becomes that bit's
                    // position. For j = 0: gray 0, diff 1, k 0; for j = 2: gray 3, gray(3) = 2,
                    // diff 1, k 0.
                    diff = j + 1 ^ j + 1 >> 1 ^ gray;
                    k = 0;
                    while (diff > 1) {
                        diff >>= 1;
                        k++;
                    }
                    // The current gray bit picks the direction. For j = 0 bit 0 is clear, so
                    // steps[0] is subtracted; for j = 2 bit 0 is set, so it is added.
                    if ((gray & 1 << k) > 0) {
                        WordOps.AddProjectiveNiels(ref sum, steps[k]);
                    }
                    else {
                        WordOps.SubtractProjectiveNiels(ref sum, steps[k]);
                    }
                    j++;
                }
            }
            // All 64 denominators go to one batched BatchInvert call rather than being handled entry by
            // entry. The loop below then applies each entry's own result to all three of its word
            // blocks.
            WordOps.BatchInvert(ref inverses, denominators, rows << teeth - 1);
            i = 0;
            // The bound is the same 64 entries that were inverted.
            for (; i <= (rows << teeth - 1) - 1; i++) {
                WordOps.MultiplyElements(ref scratch, result[i].FirstWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].FirstWords, scratch);
                WordOps.MultiplyElements(ref scratch, result[i].SecondWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].SecondWords, scratch);
                WordOps.MultiplyElements(ref scratch, result[i].ThirdWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].ThirdWords, scratch);
            }
            // A nonzero result from IsZeroMask on the first inverse aborts the build with an exception
            // instead of returning the table.
            if (WordOps.IsZeroMask(inverses[0]) != 0) {
                throw new CryptographicException("Should not happen.");
            }
            // Each of the 64 entries now holds its three blocks scaled by its own inverse and
            // canonicalized.
            return result;
        }
        
        /// <summary>
        /// Uses no lock. Inside the builder it runs only while the main-table lock is held. The
        /// seven _orderWords become the key words, with 14 rounds and a tail shift of 30.
        /// </summary>
        public static void InitActiveParams() {
            if (ActiveParams == null) {
                int rounds = 14;
                uint tailBits = 30u;
                int wordCount = _orderWords.Length;
                ActiveParams = new KeyParams(rounds, tailBits, wordCount, _orderWords);
            }
        }
    }
    
    /// <summary>
    /// Mirrors LookupTables with its own seed, lock and table fields, so the two never share state.
    /// </summary>
    internal class SmallTables {
        
        private static WordPair _seedPair = new WordPair();
        
        private static WordQuint _seedQuint = new WordQuint();
        
        private static WordQuintSet _seedSet = new WordQuintSet();
        
        private static bool _seeded = false;
        
        private static object _seedLock = new object();
        
        public static WordTriple[] SmallTable;
        
        private static object _tableLock = new object();
        
        public static int SmallDim;
        
        /// <summary>
        /// The private constructor prevents instances, so the class is used only through its static
        /// members.
        /// </summary>
        private SmallTables() {
        }
        
        /// <summary>
        /// Same seeding order as LookupTables, but it starts from SetSpecialPointChecked instead of SetBasePointChecked, so the two
        /// classes hold separate seed points.
        /// </summary>
        public static void EnsureSeedLoaded() {
            if (!_seeded) {
                lock (_seedLock) {
                    if (!_seeded) {
                        WordOps.SetSpecialPointChecked(_seedPair);
                        WordOps.BlockFiveFromAffine(ref _seedQuint, _seedPair);
                        WordOps.MapToTwist(ref _seedSet, _seedQuint);
                        _seeded = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// SmallDim 5 gives a 1 &lt;&lt; 5 = 32 entry table. BuildSmallTable reads _seedSet, so
        /// EnsureSeedLoaded must run first.
        /// </summary>
        public static void EnsureSmallTable() {
            if (SmallTable == null || SmallTable.Length == 0) {
                lock (_tableLock) {
                    if (SmallTable == null || SmallTable.Length == 0) {
                        SmallDim = 5;
                        SmallTable = BuildSmallTable(SmallDim);
                    }
                }
            }
        }
        
        /// <summary>
        /// Entry 0 comes from the seed point. With bits above 0, step is taken after one DoubleGroup, and
        /// entry 1 and later entries each add one more update from step. With bits 0 only entry 0
        /// is filled.
        /// </summary>
        public static WordTriple[] BuildSmallTable(int bits) {
            WordQuintSet point = new WordQuintSet();
            WordTripleHolder step = new WordTripleHolder();
            WordTripleHolder temp = new WordTripleHolder();
            WordBlock scratch = new WordBlock();
            int i;
            // The bits parameter is used only as a shift, with no range check.
            WordTriple[] result = new WordTriple[1 << bits];
            i = 0;
            for (; i < result.Length; i++) {
                result[i] = new WordTriple();
            }
            WordBlock[] denominators = new WordBlock[1 << bits];
            WordBlock[] inverses = new WordBlock[1 << bits];
            WordOps.CopyGroup(ref point, _seedSet);
            // temp keeps entry 0's form, and the bits > 0 branch adds it to the point.
            WordOps.ToProjectiveNiels(ref temp, point);
            WordOps.CopyElement(ref denominators[0], temp.Words);
            WordOps.CopyTrio(ref result[0], temp.TripleWords);
            if (bits > 0) {
                // The point after one DoubleGroup becomes step, which every entry from 2 on adds.
                WordOps.DoubleGroup(point);
                WordOps.ToProjectiveNiels(ref step, point);
                // Entry 1 comes from the doubled point plus entry 0's form. For bits 1 the loop
                // below does not run, so only entries 0 and 1 exist.
                WordOps.AddProjectiveNiels(ref point, temp);
                WordOps.ToProjectiveNiels(ref temp, point);
                WordOps.CopyElement(ref denominators[1], temp.Words);
                WordOps.CopyTrio(ref result[1], temp.TripleWords);
                i = 2;
                // The bound is (1 << bits) - 1, so every entry of the table is filled. That is 31
                // for bits 5.
                for (; i <= (1 << bits) - 1; i++) {
                    WordOps.AddProjectiveNiels(ref point, step);
                    WordOps.ToProjectiveNiels(ref temp, point);
                    WordOps.CopyElement(ref denominators[i], temp.Words);
                    WordOps.CopyTrio(ref result[i], temp.TripleWords);
                }
            }
            // As in BuildMainTable, all denominators are inverted in one batched call and then
            // applied entry by entry below.
            WordOps.BatchInvert(ref inverses, denominators, 1 << bits);
            i = 0;
            for (; i <= (1 << bits) - 1; i++) {
                WordOps.MultiplyElements(ref scratch, result[i].FirstWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].FirstWords, scratch);
                WordOps.MultiplyElements(ref scratch, result[i].SecondWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].SecondWords, scratch);
                WordOps.MultiplyElements(ref scratch, result[i].ThirdWords, inverses[i]);
                WordOps.Canonicalize(ref scratch);
                WordOps.CopyElement(ref result[i].ThirdWords, scratch);
            }
            return result;
        }
    }
}
