/*
 * Derives a byte string of _tagLength bytes from a password, an optional salt and associated data,
 * the cost settings and a caller-supplied input slice, using an Argon2-style memory-hard fill over
 * Blake2b. The setters only store values in fields, so every parameter must be set before
 * DeriveKey, which reads them but never changes them. DeriveKey hashes everything into a seed and
 * expands the seed into the first two 1024-byte blocks of each lane. It then fills the remaining
 * blocks slice by slice, all lanes per slice, by mixing the previous block with a pseudorandomly
 * chosen reference block through FillBlock, Permute and GMix. The last blocks of all lanes are
 * XORed together and hashed to the output length through InitDigest and ExtractOutput.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
    internal class Argon2Kdf
    {
        /// <summary>
        /// Variant codes fed into the seed and the address blocks; ARGON2D makes reference
        /// selection data-dependent throughout, ARGON2ID only from the third slice of the first
        /// pass onward, and ARGON2I never.
        /// </summary>
        private const int ARGON2D = 0;
        private const int ARGON2I = 1;
        private const int ARGON2ID = 2;
        /// <summary>
        /// Version number hashed into the seed alongside the parameters; changing it changes every
        /// derived key.
        /// </summary>
        private const int ARGON2_VERSION = 19;
        /// <summary>
        /// Each lane is cut into this many equal segments; a segment is filled in every lane before
        /// the next segment starts, and references into another lane never fall in the segment
        /// currently being filled.
        /// </summary>
        private const int SYNC_POINTS = 4;
        /// <summary>
        /// Block size in bytes; FillBlock treats a block as 256 32-bit words, that is, 128 64-bit
        /// words.
        /// </summary>
        private const int BLOCK_SIZE = 1024;

        private int _variant;
        /// <summary>
        /// Zero passes skips the fill loop entirely, leaving only the two seeded blocks per lane
        /// before the final hash.
        /// </summary>
        private int _passes = 0;
        /// <summary>
        /// Memory cost in blocks; it must be at least 4 × _parallelism, otherwise segmentLength is
        /// 0 and writing the seeded blocks indexes past the empty block array.
        /// </summary>
        private int _memoryCost = 0;
        /// <summary>
        /// Number of lanes; it must be set to a positive value because it divides the memory cost
        /// and indexes the lanes.
        /// </summary>
        private int _parallelism;
        /// <summary>
        /// Output length in bytes; above 64 the final hash is extended by ExtractOutput's chained
        /// Blake2b outputs.
        /// </summary>
        private int _tagLength = 80;
        /// <summary>
        /// Required: DeriveKey reads its Length without a null check.
        /// </summary>
        private byte[] _password;
        /// <summary>
        /// Optional: null and empty are hashed identically, as a zero length with no bytes.
        /// </summary>
        private byte[] _salt;
        private byte[] _associatedData;

        public Argon2Kdf()
        {
        }

        public void SetVariant(int variant)
        {
            this._variant = variant;
        }

        public void SetPasses(int passes)
        {
            this._passes = passes;
        }

        public void SetMemoryCost(int memoryCost)
        {
            this._memoryCost = memoryCost;
        }

        public void SetParallelism(int parallelism)
        {
            this._parallelism = parallelism;
        }

        public void SetTagLength(int tagLength)
        {
            this._tagLength = tagLength;
        }

        public void SetPassword(byte[] password)
        {
            this._password = password;
        }

        public void SetSalt(byte[] salt)
        {
            this._salt = salt;
        }

        public void SetAssociatedData(byte[] associatedData)
        {
            this._associatedData = associatedData;
        }

        /// <summary>
        /// Matches case-insensitively against the three names; any other name leaves the current
        /// variant unchanged.
        /// </summary>
        public void SetVariantName(string name)
        {
            if (StringUtil.EqualsIgnoreCase(name, "Argon2d"))
            {
                _variant = ARGON2D;
            }
            else if (StringUtil.EqualsIgnoreCase(name, "Argon2i"))
            {
                _variant = ARGON2I;
            }
            else if (StringUtil.EqualsIgnoreCase(name, "Argon2id"))
            {
                _variant = ARGON2ID;
            }
        }

        /// <summary>
        /// Builds the seed h0 from all parameters and input[offset..offset+length), fills the block
        /// array, and returns a new array of _tagLength bytes.
        /// </summary>
        public byte[] DeriveKey(byte[] input, int offset, int length)
        {
            // The factory result is cast, so it must be a Blake2BHash; this one object is reset
            // and reused for every hash below.
            Blake2BHash digest = (Blake2BHash)CryptoHelper2.CreateHashAlgorithm("blake2B");
            // Each integer goes in as 4 little-endian bytes; the order of these inputs defines the
            // seed, so reordering them changes every derived key.
            digest.TransformBlock(IntToBytes(_parallelism), 0, 4, null, 0);
            digest.TransformBlock(IntToBytes(_tagLength), 0, 4, null, 0);
            digest.TransformBlock(IntToBytes(_memoryCost), 0, 4, null, 0);
            digest.TransformBlock(IntToBytes(_passes), 0, 4, null, 0);
            digest.TransformBlock(IntToBytes(ARGON2_VERSION), 0, 4, null, 0);
            digest.TransformBlock(IntToBytes(_variant), 0, 4, null, 0);
            // The input slice is prefixed by its length, like the password, salt and associated
            // data after it.
            digest.TransformBlock(IntToBytes(length), 0, 4, null, 0);
            digest.TransformBlock(input, offset, length, null, 0);
            digest.TransformBlock(IntToBytes(_password.Length), 0, 4, null, 0);
            digest.TransformBlock(_password, 0, _password.Length, null, 0);
            if (_salt == null || _salt.Length == 0)
            {
                digest.TransformBlock(IntToBytes(0), 0, 4, null, 0);
            }
            else
            {
                digest.TransformBlock(IntToBytes(_salt.Length), 0, 4, null, 0);
                digest.TransformBlock(_salt, 0, _salt.Length, null, 0);
            }
            // Whichever branch runs, the associated-data step is the final block that completes
            // the seed hash.
            if (_associatedData == null || _associatedData.Length == 0)
            {
                digest.TransformFinalBlock(IntToBytes(0), 0, 4);
            }
            else
            {
                digest.TransformBlock(IntToBytes(_associatedData.Length), 0, 4, null, 0);
                digest.TransformFinalBlock(_associatedData, 0, _associatedData.Length);
            }

            // Only the first 64 bytes of the seed are used below.
            byte[] h0 = CryptoHelper2.GetHashValue(digest);
            // Integer division rounds the memory down to a multiple of 4 × lanes: memoryCost 1000
            // with 3 lanes gives segmentLength 83, laneLength 332 and blockCount 996, so 4 blocks
            // go unused.
            int segmentLength = _memoryCost / (SYNC_POINTS * _parallelism);
            int laneLength = SYNC_POINTS * segmentLength;
            int blockCount = laneLength * _parallelism;
            // Blocks start zeroed, which matters because FillBlock XORs its result into the
            // existing output block.
            byte[][] blocks = new byte[blockCount][];
            for (int i = 0; i < blockCount; i++)
            {
                blocks[i] = new byte[BLOCK_SIZE];
            }

            // Lane i starts at blocks[i * laneLength]; InitDigest resets the shared digest and
            // prefixes the requested length 1024, and ExtractOutput stretches the hash to a full
            // block.
            for (int i = 0; i < _parallelism; i++)
            {
                digest = InitDigest(digest, 1024);
                digest.TransformBlock(h0, 0, 64, null, 0);
                digest.TransformBlock(IntToBytes(0), 0, 4, null, 0);
                digest.TransformFinalBlock(IntToBytes(i), 0, 4);

                // The block in V with index 0 (first block in a line) is filled by
                // H'(H_0||0||i).
                ExtractOutput(digest, 1024, blocks[i * laneLength], 0);
            }

            for (int i = 0; i < _parallelism; i++)
            {
                digest = InitDigest(digest, 1024);
                digest.TransformBlock(h0, 0, 64, null, 0);
                digest.TransformBlock(IntToBytes(1), 0, 4, null, 0);
                digest.TransformFinalBlock(IntToBytes(i), 0, 4);

                // The block in V with index 1 (second block in a line) is filled by
                // H'(H_0||1||i).
                ExtractOutput(digest, 1024, blocks[i * laneLength + 1], 0);
            }

            // Blocks 0 and 1 of each lane are already seeded, so the first slice of the first pass
            // starts at position 2; after that slice this drops to 0 for every later slice and
            // pass.
            int startIndex = 2;
            // Only Argon2d is data-dependent from the start.
            bool dataDependent = (_variant == ARGON2D);
            byte[] addressBlock = new byte[1024];
            for (int t = 0; t < _passes; t++)
            {
                for (int i = 0; i < SYNC_POINTS; i++)
                {
                    // The literal 2 is ARGON2ID; once set, dataDependent stays true for all later
                    // slices and passes.
                    if (t == 0 && i == 2 && _variant == 2)
                    {
                        dataDependent = true; // switch between i and d in Argon2id
                    }

                    for (int j = 0; j < _parallelism; j++)
                    {
                        // k is the position within the current segment, and index is the position
                        // within the lane.
                        for (int k = startIndex; k < segmentLength; k++)
                        {
                            int index = i * segmentLength + k;
                            // Only position 0 of a lane wraps to the lane's last block, which
                            // happens from the second pass on, when startIndex is 0.
                            int prev = (index == 0 ? laneLength - 1 : index - 1);
                            int piploop_number = 0;
                            int piploop_param = 0;
                            int refLane;

                            if (dataDependent)
                            {
                                // Compute the reference block using the pseudorandom values
                                // generated from the previous blocks.
                                piploop_number = ReadInt32(blocks[j * laneLength + prev], 0);
                                // The two 32-bit values come from the first 8 bytes of the
                                // previous block in the same lane.
                                piploop_param = ReadInt32(blocks[j * laneLength + prev], 4);
                            }
                            else
                            {
                                // An address block holds 128 eight-byte pairs, so it is rebuilt at
                                // the segment's first position and at every multiple of 128; k =
                                // 130 reads bytes 16 to 23 of the block built at k = 128.
                                if (k == startIndex || (k % 128) == 0)
                                {
                                    // To avoid using memory for storing them all, regenerate pseudorandom
                                    // values 128 pairs at a time and then take one pair per block.
                                    byte[] addressInput = new byte[1024];
                                    // The address input encodes pass, lane, slice, total blocks,
                                    // pass count, variant and a counter that is 1 for k 0–127, 2
                                    // for k 128–255, and so on.
                                    WriteInt64(addressInput, 0, t);
                                    WriteInt64(addressInput, 8, j);
                                    WriteInt64(addressInput, 16, i);
                                    WriteInt64(addressInput, 24, blockCount);
                                    WriteInt64(addressInput, 32, _passes);
                                    WriteInt64(addressInput, 40, _variant);
                                    WriteInt64(addressInput, 48, (k / 128) + 1);
                                    byte[] addressTemp = new byte[1024];
                                    // With output and previous both the zeroed temp block, this
                                    // computes G(input) into that block; the second call, with a
                                    // fresh zero block, applies G again to that result.
                                    FillBlock(addressTemp, 0, addressTemp, 0, addressInput, 0);
                                    // A fresh zero block is needed because FillBlock XORs into its
                                    // output.
                                    addressBlock = new byte[1024];
                                    FillBlock(addressBlock, 0, addressBlock, 0, addressTemp, 0);
                                }

                                // Each pair is read little-endian from offset 8 × (k mod 128).
                                piploop_number = ReadInt32(addressBlock, 8 * (k % 128));
                                piploop_param = ReadInt32(addressBlock, 8 * (k % 128) + 4);
                            }

                            // If this is the first slice of the first pass, the referenced block must be in the same
                            // lane. Otherwise, it can be from any lane.
                            refLane = (t == 0 && i == 0) ? j : (int)((piploop_param & 0xFFFFFFFFL) % _parallelism);

                            // area is how many blocks are eligible as reference, counted from
                            // startPos.
                            int area;
                            int startPos;

                            // In the same lane, the reference area ends at the previous block.
                            // In another lane, it ends before the current segment.
                            if (refLane == j)
                            {
                                // Same lane: the count runs up to prev, so the chosen block always
                                // lies before the previous block.
                                area = prev;
                            }
                            else
                            {
                                // Other lane: only blocks before the current segment count, so the
                                // choice does not depend on the order in which lanes fill the
                                // current segment.
                                area = segmentLength * i;

                                // At a segment's first position one block is dropped from the
                                // window; for i = 0 the count wraps from 0 to laneLength − 1.
                                if (k == 0)
                                {
                                    // It cannot be the current block.
                                    area = (area + laneLength - 1) % laneLength;
                                }
                            }

                            // The first pass counts from block 0; later passes count from the
                            // start of the next segment, so the window covers the rest of the lane
                            // from the previous pass and wraps round.
                            startPos = (t == 0) ? 0 : ((i + 1) % laneLength) * segmentLength;

                            // Adding laneLength before the modulo keeps the difference
                            // non-negative.
                            int relativePos = (area - startPos + laneLength) % laneLength;
                            // Masking with a long constant turns both values into unsigned 32-bit
                            // quantities, so negative ints count as large numbers.
                            long relativePos_ = relativePos & 0xFFFFFFFFL;
                            long piploop_number_ = piploop_number & 0xFFFFFFFFL;
                            // x is the top half of the squared value, and y scales it into [0,
                            // relativePos); because squaring skews x toward small values, zz
                            // favours recent blocks. Example: number 0x80000000 gives x = 2^30,
                            // and with relativePos 100 that gives y = 25 and zz = 74.
                            long x = (piploop_number_ * piploop_number_) >> 32;
                            long y_ = ((relativePos_ * x) >> 32);
                            int zz = relativePos - 1 - (int)y_;

                            // Reducing modulo laneLength wraps references that run past the lane's
                            // end.
                            int newIndex = (startPos + zz) % laneLength;

                            // The current block becomes its old contents XOR G(previous ⊕
                            // reference); on the first pass the old contents are zero, and on
                            // later passes they carry the prior pass.
                            FillBlock(blocks[j * laneLength + index],
                                0,
                                blocks[j * laneLength + prev],
                                0,
                                blocks[refLane * laneLength + newIndex],
                                0);
                        }
                    }
                    startIndex = 0;
                }
            }

            // The output hash covers the XOR of every lane's last block, starting from a copy of
            // lane 0's.
            byte[] finalBlock = new byte[BLOCK_SIZE];
            Array.Copy(blocks[laneLength - 1], 0, finalBlock, 0, BLOCK_SIZE);
            for (int i = 1; i < _parallelism; i++)
            {
                XorBlocks(finalBlock, 0, finalBlock, 0, blocks[i * laneLength + (laneLength - 1)], 0, BLOCK_SIZE);
            }

            // ExtractOutput writes the result from the hash of the combined block, which
            // InitDigest prefixes with the tag length.
            byte[] result = new byte[_tagLength];

            digest = InitDigest(digest, _tagLength);
            digest.TransformFinalBlock(finalBlock, 0, BLOCK_SIZE);
            ExtractOutput(digest, _tagLength, result, 0);
            return result;
        }

        /// <summary>
        /// Little-endian: 1024 becomes {0x00, 0x04, 0x00, 0x00}.
        /// </summary>
        private byte[] IntToBytes(int value)
        {
            return new byte[]
            {
                (byte)(value & 0xff),
                (byte)((value >> 8) & 0xff),
                (byte)((value >> 16) & 0xff),
                (byte)((value >> 24) & 0xff)
            };
        }

        /// <summary>
        /// Works in 16-byte chunks and writes nothing when length is not a multiple of 16; output
        /// may be the same array as left, as in the final combine.
        /// </summary>
        private void XorBlocks(byte[] output, int outOff, byte[] left, int leftOff, byte[] right, int rightOff, int length)
        {
            if ((length & 15) == 0)
            {
                while (length >= 16)
                {
                    length -= 16;
                    for (int i = 0; i < 16; i++)
                    {
                        output[outOff++] = (byte)(left[leftOff++] ^ right[rightOff++]);
                    }
                }
            }
        }

        /// <summary>
        /// Little-endian read of 4 bytes as a signed int.
        /// </summary>
        private int ReadInt32(byte[] buffer, int offset)
        {
            return (buffer[offset] & 0xff) | ((buffer[offset + 1] & 0xff) << 8) | ((buffer[offset + 2] & 0xff) << 16) | (buffer[offset + 3] & 0xff) << 24;
        }

        private void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// Writes the 8 bytes of value least significant first.
        /// </summary>
        private void WriteInt64(byte[] buffer, int offset, long value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
            buffer[offset + 4] = (byte)(value >> 32);
            buffer[offset + 5] = (byte)(value >> 40);
            buffer[offset + 6] = (byte)(value >> 48);
            buffer[offset + 7] = (byte)(value >> 56);
        }

        /// <summary>
        /// Resets the shared digest, caps each hash at Blake2b's 64-byte maximum output, and feeds
        /// the full requested length as a 4-byte prefix; callers then add data and finish the hash
        /// before calling ExtractOutput.
        /// </summary>
        private Blake2BHash InitDigest(Blake2BHash digest, int outputLength)
        {
            digest.Initialize();
            digest.SetOutputLength((outputLength > 64 ? 64 : outputLength));
            digest.TransformBlock(IntToBytes(outputLength), 0, 4, null, 0);
            return digest;
        }

        /// <summary>
        /// Stretches a finished hash to length bytes: while more than 64 remain, it keeps the first
        /// 32 bytes of the current 64-byte hash and rehashes that whole hash, then copies the last
        /// hash, sized to the remainder. For 80 bytes that is 32 bytes and then a 48-byte hash; for
        /// 1024 it is thirty 32-byte steps and a final 64-byte hash.
        /// </summary>
        private Blake2BHash ExtractOutput(Blake2BHash digest, int length, byte[] dest, int destOff)
        {
            int diff = destOff;
            byte[] output = null;

            while (length > 64)
            {
                output = CryptoHelper2.GetHashValue(digest);
                Array.Copy(output, 0, dest, diff, 32);
                diff += 32;
                length -= 32;

                digest.Initialize();
                digest.SetOutputLength((length > 64 ? 64 : length));
                // Each rehashed value is a full 64-byte hash, because the output length only drops
                // below 64 in the step that ends the loop.
                digest.TransformFinalBlock(output, 0, 64);
            }

            output = CryptoHelper2.GetHashValue(digest);
            Array.Copy(output, 0, dest, diff, length);
            return digest;
        }

        /// <summary>
        /// Builds a high-order product word from the unsigned 16-bit halves of both operands plus a
        /// carry out of the low part; GMix pairs it with MulLow.
        /// </summary>
        private int MulHigh(int left, int right)
        {
            int i11 = (int)((uint)left >> 16);
            int i12 = left & 0xFFFF;
            int i21 = (int)((uint)right >> 16);
            int i22 = right & 0xFFFF;
            int carry = (((i11 * i22 + i12 * i21) & 0xFFFF) + ((i12 * i22 >> 16) & 0xFFFF)) >> 16;
            return ((int)(((long)i11 * i22 + (long)i12 * i21) >> 16) & 0xFFFFF) + i11 * i21 + carry;
        }

        /// <summary>
        /// Equals the low 32 bits of the unsigned product: the high-by-high term falls outside 32
        /// bits, and int overflow wraps.
        /// </summary>
        private int MulLow(int left, int right)
        {
            int i11 = (int)((uint)left >> 16);
            int i12 = left & 0xFFFF;
            int i21 = (int)((uint)right >> 16);
            int i22 = right & 0xFFFF;
            return (((i11 * i22 + i12 * i21) & 0xFFFF) << 16) + i12 * i22;
        }

        /// <summary>
        /// Mixes four 64-bit words, each stored as a pair with the high half at v[p] and the low
        /// half at v[p + 1]. Each addition step computes a + b + 2·lo(a)·lo(b) with carries, and
        /// the XOR steps rotate right by 32, 24, 16 and 63 bits.
        /// </summary>
        private void GMix(int[] v, int pa, int pb, int pc, int pd)
        {
            int z = 0, s = 0;
            long t = 0L;

            z = MulHigh(v[pa + 1], v[pb + 1]);
            s = MulLow(v[pa + 1], v[pb + 1]);
            // Doubles the 64-bit product z:s by shifting z left and moving the top bit of s into
            // it.
            z = (((z << 1) + ((int)(((uint)s >> 24 & 255) >> 7))));
            s = s << 1;
            // t is the 64-bit sum of both low words and the doubled product's low word; its upper
            // bits, at most 2, carry into the high word below.
            t = ((v[pa + 1] & 0xFFFFFFFFL) + (v[pb + 1] & 0xFFFFFFFFL)
               + (s & 0xFFFFFFFFL));

            v[pa] += v[pb] + z + (int)(t >> 32);
            v[pa + 1] = (int)t;

            z = (v[pd] ^ v[pa]);
            s = (v[pd + 1] ^ v[pa + 1]);
            // Swapping the halves is the 32-bit rotation.
            v[pd] = s;
            v[pd + 1] = z;

            z = MulHigh(v[pc + 1], v[pd + 1]);
            s = MulLow(v[pc + 1], v[pd + 1]);
            z = (((z << 1) + ((int)(((uint)s >> 24 & 255) >> 7))));
            s = s << 1;
            t = ((v[pc + 1] & 0xFFFFFFFFL) + (v[pd + 1] & 0xFFFFFFFFL)
               + (s & 0xFFFFFFFFL));

            v[pc] += v[pd] + z + (int)(t >> 32);
            v[pc + 1] = (int)t;

            z = (v[pb] ^ v[pc]);
            s = (v[pb + 1] ^ v[pc + 1]);
            // Rotates the pair right by 24 bits.
            v[pb] = (s << 8) | ((int)((uint)z >> 24 & 255));
            v[pb + 1] = (z << 8) | ((int)((uint)s >> 24 & 255));

            z = MulHigh(v[pa + 1], v[pb + 1]);
            s = MulLow(v[pa + 1], v[pb + 1]);
            z = (((z << 1) + ((int)(((uint)s >> 24 & 255) >> 7))));
            s = s << 1;
            t = ((v[pa + 1] & 0xFFFFFFFFL) + (v[pb + 1] & 0xFFFFFFFFL)
               + (s & 0xFFFFFFFFL));

            v[pa] += v[pb] + z + (int)(t >> 32);
            v[pa + 1] = (int)t;

            z = (v[pd] ^ v[pa]);
            s = (v[pd + 1] ^ v[pa + 1]);
            // Rotates the pair right by 16 bits.
            v[pd] = ((s << 16) | (int)((uint)z >> 16 & 65535));
            v[pd + 1] = ((z << 16) | (int)((uint)s >> 16 & 65535));

            z = MulHigh(v[pc + 1], v[pd + 1]);
            s = MulLow(v[pc + 1], v[pd + 1]);
            z = (((z << 1) + ((int)(((uint)s >> 24 & 255) >> 7))));
            s = s << 1;
            t = ((v[pc + 1] & 0xFFFFFFFFL) + (v[pd + 1] & 0xFFFFFFFFL)
               + (s & 0xFFFFFFFFL));

            v[pc] += v[pd] + z + (int)(t >> 32);
            v[pc + 1] = (int)t;

            z = (v[pb] ^ v[pc]);
            s = (v[pb + 1] ^ v[pc + 1]);
            // Rotates the pair left by 1 bit, the same as right by 63.
            v[pb] = ((z << 1) | ((int)(((uint)s >> 24 & 255) >> 7)));
            v[pb + 1] = ((s << 1) | ((int)(((uint)z >> 24 & 255) >> 7)));
        }

        /// <summary>
        /// Copies sixteen 64-bit words from src at a word stride into dest, two adjacent words per
        /// step, then runs GMix over the four columns and then the four diagonals of that 4×4
        /// arrangement. Positions are in 64-bit words and are doubled to index the int arrays.
        /// </summary>
        private void Permute(int[] dest, int destPos, int destStride, int[] src, int srcPos, int srcStride)
        {
            for (int i = 0; i < 8; i++)
            {
                dest[(destPos + i * destStride) * 2] = src[(srcPos + i * srcStride) * 2];
                dest[(destPos + i * destStride) * 2 + 1] = src[(srcPos + i * srcStride) * 2 + 1];
                dest[(destPos + i * destStride) * 2 + 2] = src[(srcPos + i * srcStride) * 2 + 2];
                dest[(destPos + i * destStride) * 2 + 3] = src[(srcPos + i * srcStride) * 2 + 3];
            }

            GMix(dest, (destPos * 2), ((destPos + 2 * destStride) * 2), ((destPos + 4 * destStride) * 2), ((destPos + 6 * destStride) * 2));
            GMix(dest, (destPos + 1) * 2, ((destPos + 2 * destStride + 1) * 2), ((destPos + 4 * destStride + 1) * 2), ((destPos + 6 * destStride + 1) * 2));
            GMix(dest, (destPos + destStride) * 2, ((destPos + 3 * destStride) * 2), ((destPos + 5 * destStride) * 2), ((destPos + 7 * destStride) * 2));
            GMix(dest, (destPos + destStride + 1) * 2, ((destPos + 3 * destStride + 1) * 2), ((destPos + 5 * destStride + 1) * 2), ((destPos + 7 * destStride + 1) * 2));
            GMix(dest, (destPos * 2), ((destPos + 2 * destStride + 1) * 2), ((destPos + 5 * destStride) * 2), ((destPos + 7 * destStride + 1) * 2));
            GMix(dest, (destPos + 1) * 2, ((destPos + 3 * destStride) * 2), ((destPos + 5 * destStride + 1) * 2), ((destPos + 6 * destStride) * 2));
            GMix(dest, (destPos + destStride) * 2, ((destPos + 3 * destStride + 1) * 2), ((destPos + 4 * destStride) * 2), ((destPos + 6 * destStride + 1) * 2));
            GMix(dest, (destPos + destStride + 1) * 2, ((destPos + 2 * destStride) * 2), ((destPos + 4 * destStride + 1) * 2), ((destPos + 7 * destStride) * 2));
        }

        /// <summary>
        /// Computes output ^= X ^ P(X), where X = prev ^ reference and P permutes the 128-word
        /// matrix row-wise and then column-wise; all of prev is read before output is written, so
        /// output may be the same array as prev.
        /// </summary>
        private void FillBlock(byte[] output, int outOff, byte[] prev, int prevOff, byte[] reference, int refOff)
        {
            int[] x = new int[256];
            int[] b1 = new int[256];
            int[] b2 = new int[256];

            for (int i = 0; i < 256; i += 2)
            {
                // The low 4 bytes of each 8-byte word go to the odd index and the high 4 bytes to
                // the even one, matching GMix's layout.
                x[i + 1] = ReadInt32(prev, prevOff + 4 * i) ^ ReadInt32(reference, refOff + 4 * i);
                x[i] = ReadInt32(prev, prevOff + 4 * i + 4) ^ ReadInt32(reference, refOff + 4 * i + 4);
            }

            for (int i = 0; i < 8; i++)
            {
                // Rows: eight groups of 16 consecutive 64-bit words.
                Permute(b1, 16 * i, 2, x, 16 * i, 2);
            }

            for (int i = 0; i < 8; i++)
            {
                // Columns: word pairs 2i and 2i + 1 taken every 16 words, from the row result.
                Permute(b2, 2 * i, 16, b1, 2 * i, 16);
            }

            for (int i = 0; i < 256; i += 2)
            {
                // Writes back in the same low-then-high byte order it was read in.
                WriteInt32(output, outOff + 4 * i, ReadInt32(output, outOff + 4 * i) ^ x[i + 1] ^ b2[i + 1]);
                WriteInt32(output, outOff + 4 * i + 4, ReadInt32(output, outOff + 4 * i + 4) ^ x[i] ^ b2[i]);
            }
        }
    }
}
