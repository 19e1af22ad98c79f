namespace PdfSigning2
{
    using System;
    using System.Numerics;
    using System.Security.Cryptography;

    /// <summary>
    /// Ed448 for CurveMath: the field GF(p), p = 2^448 - 2^224 - 1, with a UIntRecord holding an
    /// element as sixteen 28-bit limbs (least significant first), and the point operations on
    /// Ed448 (x^2 + y^2 = 1 - 39081 x^2 y^2, BlockFive) and on its twist (-x^2 + y^2 = 1 - 39082
    /// x^2 y^2, BlockGroup). Points are in extensible coordinates (X, Y, Z, T, U) with
    /// XY = ZTU; a BlockTrio holds a twist point as (y - x, y + x, 2d'xy), a TrioWithBlock the
    /// same projectively with the 2Z beside it. Every operation leaves its limbs below 2^28.
    /// </summary>
    internal partial class CurveMath
    {
        /// <summary>
        /// Words in a scalar (448 bits).
        /// </summary>
        internal const int WordCount = 14;

        internal const string CurveErrorMessage = "Internal error in the curve arithmetic.";
        internal const string InvalidScalarLengthMessage = "Invalid scalar length.";

        private const uint LimbMask = 0xfffffff;
        private static readonly BigInteger P448 = (BigInteger.One << 448) - (BigInteger.One << 224) - 1;
        private const int TwistD = -39082;

        /// <summary>
        /// The base point of RFC 8032 (x, y).
        /// </summary>
        internal static readonly UIntRecord BasePointX = Record(0x70cc05e, 0x26a82bc, 0x0938e26, 0x80e18b0, 0x511433b, 0xf72ab66, 0x412ae1a, 0xa3d3a46, 0xa6de324, 0x0f1767e, 0x4657047, 0x36da9e1, 0x5a622bf, 0xed221d1, 0x66bed0d, 0x4f1970c);
        internal static readonly UIntRecord BasePointY = Record(0x230fa14, 0x08795bf, 0x7c8ad98, 0x132c4ed, 0x9c4fdbd, 0x1ce67c3, 0x73ad3ff, 0x05a0c2d, 0x7789c1e, 0xa398408, 0xa73736c, 0xc7624be, 0x03756c9, 0x2488762, 0x16eb6bc, 0x693f467);

        /// <summary>
        /// The even x of the point with y = 19, the base of the older scheme (SmallTables).
        /// </summary>
        internal static readonly UIntRecord SpecialPointX = Record(0x5126c60, 0x0f217bf, 0x0b45f38, 0x3e8ffcc, 0xb39c269, 0x0c6cd26, 0x9eb8155, 0x6313056, 0x3a62f8e, 0xa0f9a3c, 0x208ccdb, 0xc595d95, 0xb9f67ba, 0xe4b0500, 0x5d96d00, 0xd6815f1);

        /// <summary>
        /// A square root of d - 1 = -39082.
        /// </summary>
        internal static readonly UIntRecord SqrtTwistD = Record(0x6749f46, 0xd2e2183, 0xb4f0179, 0x888db42, 0xbdeea38, 0x5a189aa, 0x6f14c06, 0x51e65ca, 0x24d9770, 0xa49f7b4, 0x8c5f656, 0xdcac462, 0x748734a, 0x49443b8, 0x0b25b7a, 0x12fec0c);

        /// <summary>
        /// 2^450 - 1 modulo the group order, the even representative first, then the odd one:
        /// HalveModulo adds the one that makes the sum even, so that the signed 5-bit windows of
        /// MultiplyWindowedScalar add up to the scalar.
        /// </summary>
        internal static readonly uint[] ScalarHalvingModulus = {
            0xf5d3f5c2, 0xebec9967, 0xb16c9a02, 0x0aa09b49, 0xc172cd8e, 0x7f6126ae, 0xb027e54d, 0x00000007, 0, 0, 0, 0, 0, 0x40000000,
            0x4a7bb0cf, 0xc873d6d5, 0x23a70aad, 0xe933d8d7, 0x129c96fd, 0xbb124b65, 0x335dc163, 0x00000008, 0, 0, 0, 0, 0, 0 };

        private static UIntRecord Record(params uint[] w)
        {
            return new UIntRecord(w[0], w[1], w[2], w[3], w[4], w[5], w[6], w[7], w[8], w[9], w[10], w[11], w[12], w[13], w[14], w[15]);
        }

        #region Field elements

        private static ulong[] Load(UIntRecord r)
        {
            return new ulong[] { r.Word01, r.Word02, r.Word03, r.Word04, r.Word05, r.Word06, r.Word07, r.Word08, r.Word09, r.Word10, r.Word11, r.Word12, r.Word13, r.Word14, r.Word15, r.Word16 };
        }

        /// <summary>
        /// Carries every limb below 2^28, folding what passes bit 448 back as 2^224 + 1, and
        /// stores the limbs into r.
        /// </summary>
        private static void Store(ref UIntRecord r, ulong[] c)
        {
            for (int round = 0; round < 2; round++)
            {
                for (int i = 0; i < 15; i++)
                {
                    c[i + 1] += c[i] >> 28;
                    c[i] &= LimbMask;
                }
                ulong top = c[15] >> 28;
                c[15] &= LimbMask;
                c[0] += top;
                c[8] += top;
            }
            if (r == null)
                r = new UIntRecord();
            r.Word01 = (uint)c[0]; r.Word02 = (uint)c[1]; r.Word03 = (uint)c[2]; r.Word04 = (uint)c[3];
            r.Word05 = (uint)c[4]; r.Word06 = (uint)c[5]; r.Word07 = (uint)c[6]; r.Word08 = (uint)c[7];
            r.Word09 = (uint)c[8]; r.Word10 = (uint)c[9]; r.Word11 = (uint)c[10]; r.Word12 = (uint)c[11];
            r.Word13 = (uint)c[12]; r.Word14 = (uint)c[13]; r.Word15 = (uint)c[14]; r.Word16 = (uint)c[15];
        }

        private static BigInteger ToInteger(UIntRecord r)
        {
            ulong[] a = Load(r);
            BigInteger v = BigInteger.Zero;
            for (int i = 15; i >= 0; i--)
                v = (v << 28) + a[i];
            return v % P448;
        }

        private static void FromInteger(ref UIntRecord r, BigInteger v)
        {
            v %= P448;
            if (v.Sign < 0)
                v += P448;
            ulong[] a = new ulong[16];
            for (int i = 0; i < 16; i++)
            {
                a[i] = (ulong)(v & LimbMask);
                v >>= 28;
            }
            Store(ref r, a);
        }

        /// <summary>
        /// dst = src.
        /// </summary>
        internal static void CopyElement(ref UIntRecord dst, UIntRecord src)
        {
            Store(ref dst, Load(src));
        }

        /// <summary>
        /// dst = a * b.
        /// </summary>
        internal static void MultiplyElements(ref UIntRecord dst, UIntRecord a, UIntRecord b)
        {
            ulong[] x = Load(a), y = Load(b);
            ulong[] c = new ulong[31];
            for (int i = 0; i < 16; i++)
                for (int j = 0; j < 16; j++)
                    c[i + j] += x[i] * y[j];
            // 2^448 = 2^224 + 1 modulo p; limb k >= 16 moves to k - 16 and k - 8.
            for (int k = 30; k >= 16; k--)
            {
                c[k - 16] += c[k];
                c[k - 8] += c[k];
            }
            ulong[] r = new ulong[16];
            Array.Copy(c, r, 16);
            Store(ref dst, r);
        }

        /// <summary>
        /// dst = a^2.
        /// </summary>
        internal static void SquareElement(ref UIntRecord dst, UIntRecord a)
        {
            MultiplyElements(ref dst, a, a);
        }

        /// <summary>
        /// dst = a + b.
        /// </summary>
        internal static void AddElements(ref UIntRecord dst, UIntRecord a, UIntRecord b)
        {
            ulong[] x = Load(a), y = Load(b);
            for (int i = 0; i < 16; i++)
                x[i] += y[i];
            Store(ref dst, x);
        }

        /// <summary>
        /// dst = a - b, computed as a + 2p - b.
        /// </summary>
        internal static void SubtractElements(ref UIntRecord dst, UIntRecord a, UIntRecord b)
        {
            ulong[] x = Load(a), y = Load(b);
            for (int i = 0; i < 16; i++)
                x[i] = x[i] + (i == 8 ? 0x1FFFFFFCUL : 0x1FFFFFFEUL) - y[i];
            Store(ref dst, x);
        }

        /// <summary>
        /// dst = -a.
        /// </summary>
        internal static void NegateElement(ref UIntRecord dst, UIntRecord a)
        {
            ulong[] y = Load(a);
            ulong[] x = new ulong[16];
            for (int i = 0; i < 16; i++)
                x[i] = (i == 8 ? 0x1FFFFFFCUL : 0x1FFFFFFEUL) - y[i];
            Store(ref dst, x);
        }

        /// <summary>
        /// dst = a * w for a word of up to 34 bits.
        /// </summary>
        internal static void MultiplyByWord(ref UIntRecord dst, UIntRecord a, ulong w)
        {
            ulong[] x = Load(a);
            ulong low = w & LimbMask, high = w >> 28;
            ulong[] c = new ulong[17];
            for (int i = 0; i < 16; i++)
            {
                c[i] += x[i] * low;
                c[i + 1] += x[i] * high;
            }
            c[0] += c[16];
            c[8] += c[16];
            ulong[] r = new ulong[16];
            Array.Copy(c, r, 16);
            Store(ref dst, r);
        }

        /// <summary>
        /// x = x + w.
        /// </summary>
        internal static void AddWord(ref UIntRecord x, uint w)
        {
            ulong[] a = Load(x);
            a[0] += w;
            Store(ref x, a);
        }

        /// <summary>
        /// x = x - w.
        /// </summary>
        internal static void SubtractWord(ref UIntRecord x, uint w)
        {
            ulong[] a = Load(x);
            for (int i = 0; i < 16; i++)
                a[i] += i == 8 ? 0x1FFFFFFCUL : 0x1FFFFFFEUL;
            a[0] -= w;
            Store(ref x, a);
        }

        /// <summary>
        /// x = w.
        /// </summary>
        internal static void SetWord(UIntRecord x, uint w)
        {
            ulong[] a = new ulong[16];
            a[0] = w;
            Store(ref x, a);
        }

        /// <summary>
        /// All ones (-1) when a is zero modulo p, else 0.
        /// </summary>
        internal static int IsZeroMask(UIntRecord a)
        {
            return ToInteger(a).IsZero ? -1 : 0;
        }

        /// <summary>
        /// All ones when a and b are equal modulo p, else 0.
        /// </summary>
        internal static int RecordsEqual(UIntRecord a, UIntRecord b)
        {
            return ToInteger(a) == ToInteger(b) ? -1 : 0;
        }

        /// <summary>
        /// The canonical representative (below p).
        /// </summary>
        internal static void Canonicalize(ref UIntRecord x)
        {
            FromInteger(ref x, ToInteger(x));
        }

        /// <summary>
        /// Carries the limbs below 2^28.
        /// </summary>
        internal static void CarryLimbs(ref UIntRecord x)
        {
            Store(ref x, Load(x));
        }

        internal static void CarryLimbsInPlace(UIntRecord x)
        {
            CarryLimbs(ref x);
        }

        /// <summary>
        /// dst = a^((p - 3) / 4), the inverse square root of a when a is a square.
        /// </summary>
        internal static void InverseSquareRoot(ref UIntRecord dst, UIntRecord a)
        {
            FromInteger(ref dst, BigInteger.ModPow(ToInteger(a), (P448 - 3) / 4, P448));
        }

        private static void Invert(ref UIntRecord dst, UIntRecord a)
        {
            FromInteger(ref dst, BigInteger.ModPow(ToInteger(a), P448 - 2, P448));
        }

        /// <summary>
        /// output[i] = 1 / input[i] for the first count elements, with one inversion in all
        /// (Montgomery's trick); a zero input makes every output zero.
        /// </summary>
        internal static void BatchInvert(ref UIntRecord[] output, UIntRecord[] input, int count)
        {
            if (count == 0)
                return;
            UIntRecord[] prefix = new UIntRecord[count];
            CopyElement(ref prefix[0], input[0]);
            for (int i = 1; i < count; i++)
                MultiplyElements(ref prefix[i], prefix[i - 1], input[i]);
            UIntRecord running = null;
            Invert(ref running, prefix[count - 1]);
            for (int i = count - 1; i > 0; i--)
            {
                UIntRecord value = null;
                MultiplyElements(ref value, running, prefix[i - 1]);
                UIntRecord next = null;
                MultiplyElements(ref next, running, input[i]);
                CopyElement(ref output[i], value);
                running = next;
            }
            CopyElement(ref output[0], running);
        }

        /// <summary>
        /// Swaps a and b when swap is nonzero.
        /// </summary>
        internal static void ConditionalSwap(ref UIntRecord a, ref UIntRecord b, int swap)
        {
            if (swap == 0)
                return;
            UIntRecord t = null;
            CopyElement(ref t, a);
            CopyElement(ref a, b);
            CopyElement(ref b, t);
        }

        /// <summary>
        /// Negates x when mask is nonzero.
        /// </summary>
        internal static void ConditionalNegate(ref UIntRecord x, uint mask)
        {
            if (mask != 0)
                NegateElement(ref x, x);
        }

        private static UIntRecord Small(uint w)
        {
            UIntRecord r = new UIntRecord();
            SetWord(r, w);
            return r;
        }

        #endregion

        #region Ed448 points (BlockFive, BlockPair)

        internal static void CopyBlockFive(ref BlockFive dst, BlockFive src)
        {
            if (dst == null)
                dst = new BlockFive();
            CopyElement(ref dst.Block1, src.Block1);
            CopyElement(ref dst.Block2, src.Block2);
            CopyElement(ref dst.Block3, src.Block3);
            CopyElement(ref dst.Block4, src.Block4);
            CopyElement(ref dst.Block5, src.Block5);
        }

        /// <summary>
        /// The neutral point (0, 1).
        /// </summary>
        internal static void SetBlockFiveNeutral(BlockFive p)
        {
            SetWord(p.Block1, 0);
            SetWord(p.Block2, 1);
            SetWord(p.Block3, 1);
            SetWord(p.Block4, 0);
            SetWord(p.Block5, 1);
        }

        /// <summary>
        /// From affine (x, y).
        /// </summary>
        internal static void BlockFiveFromAffine(ref BlockFive dst, BlockPair src)
        {
            if (dst == null)
                dst = new BlockFive();
            CopyElement(ref dst.Block1, src.Low);
            CopyElement(ref dst.Block2, src.High);
            SetWord(dst.Block3, 1);
            CopyElement(ref dst.Block4, src.Low);
            CopyElement(ref dst.Block5, src.High);
        }

        /// <summary>
        /// p = 2p on Ed448 (a = 1).
        /// </summary>
        internal static void DoubleBlockFive(BlockFive p)
        {
            UIntRecord a = null, b = null, c = null, e = null, f = null, g = null, h = null, s = null;
            SquareElement(ref a, p.Block1);
            SquareElement(ref b, p.Block2);
            SquareElement(ref c, p.Block3);
            AddElements(ref c, c, c);
            AddElements(ref s, p.Block1, p.Block2);
            SquareElement(ref e, s);
            SubtractElements(ref e, e, a);
            SubtractElements(ref e, e, b);
            AddElements(ref g, a, b);
            SubtractElements(ref f, g, c);
            SubtractElements(ref h, a, b);
            MultiplyElements(ref p.Block1, e, f);
            MultiplyElements(ref p.Block2, g, h);
            MultiplyElements(ref p.Block3, f, g);
            CopyElement(ref p.Block4, e);
            CopyElement(ref p.Block5, h);
        }

        /// <summary>
        /// p = p + q on Ed448 (a = 1, d = -39081), complete.
        /// </summary>
        internal static void AddBlockFive(ref BlockFive p, BlockFive q)
        {
            UIntRecord a = null, b = null, c = null, d = null, e = null, f = null, g = null, h = null, t1 = null, t2 = null, s1 = null, s2 = null;
            MultiplyElements(ref a, p.Block1, q.Block1);
            MultiplyElements(ref b, p.Block2, q.Block2);
            MultiplyElements(ref t1, p.Block4, p.Block5);
            MultiplyElements(ref t2, q.Block4, q.Block5);
            MultiplyElements(ref c, t1, t2);
            MultiplyByWord(ref c, c, 39081);
            NegateElement(ref c, c);
            MultiplyElements(ref d, p.Block3, q.Block3);
            AddElements(ref s1, p.Block1, p.Block2);
            AddElements(ref s2, q.Block1, q.Block2);
            MultiplyElements(ref e, s1, s2);
            SubtractElements(ref e, e, a);
            SubtractElements(ref e, e, b);
            SubtractElements(ref f, d, c);
            AddElements(ref g, d, c);
            SubtractElements(ref h, b, a);
            MultiplyElements(ref p.Block1, e, f);
            MultiplyElements(ref p.Block2, g, h);
            MultiplyElements(ref p.Block3, f, g);
            CopyElement(ref p.Block4, e);
            CopyElement(ref p.Block5, h);
        }

        /// <summary>
        /// The 4-isogeny to the twist: (x, y) goes to (2xy / (y^2 - x^2), (y^2 + x^2) / (2 - y^2 -
        /// x^2)), a group homomorphism whose kernel is the 4-torsion.
        /// </summary>
        internal static void MapToTwist(ref BlockGroup dst, BlockFive src)
        {
            if (dst == null)
                dst = new BlockGroup();
            UIntRecord xx = null, yy = null, zz = null, xy = null, sum = null, diff = null, w = null;
            SquareElement(ref xx, src.Block1);
            SquareElement(ref yy, src.Block2);
            SquareElement(ref zz, src.Block3);
            MultiplyElements(ref xy, src.Block1, src.Block2);
            AddElements(ref xy, xy, xy);
            AddElements(ref sum, yy, xx);
            SubtractElements(ref diff, yy, xx);
            AddElements(ref w, zz, zz);
            SubtractElements(ref w, w, sum);
            MultiplyElements(ref dst.Stage1, xy, w);
            MultiplyElements(ref dst.Stage2, sum, diff);
            MultiplyElements(ref dst.Stage3, diff, w);
            CopyElement(ref dst.Stage4, xy);
            CopyElement(ref dst.Stage5, sum);
        }

        internal static void ToBlockGroup(ref BlockGroup dst, BlockFive src)
        {
            MapToTwist(ref dst, src);
        }

        /// <summary>
        /// RFC 8032 encoding: y in 56 little-endian bytes, the low bit of x in the top bit of byte
        /// 56.
        /// </summary>
        internal static void EncodeBlockFive(byte[] output, BlockFive p)
        {
            BigInteger z = BigInteger.ModPow(ToInteger(p.Block3), P448 - 2, P448);
            BigInteger x = ToInteger(p.Block1) * z % P448;
            BigInteger y = ToInteger(p.Block2) * z % P448;
            byte[] bytes = y.ToByteArray(true, false);
            Array.Clear(output, 0, 57);
            Array.Copy(bytes, output, Math.Min(bytes.Length, 56));
            output[56] = (byte)(x.IsEven ? 0 : 0x80);
        }

        /// <summary>
        /// RFC 8032 decoding of the first 57 bytes; false for a value that is no point.
        /// </summary>
        internal static bool DecodeBlockFive(ref BlockFive p, byte[] input)
        {
            if ((input[56] & 0x7f) != 0)
                return false;
            byte[] yBytes = new byte[56];
            Array.Copy(input, yBytes, 56);
            BigInteger y = new BigInteger(yBytes, true, false);
            if (y >= P448)
                return false;
            int sign = input[56] >> 7;
            BigInteger yy = y * y % P448;
            BigInteger u = (yy - 1 + P448) % P448;
            BigInteger v = ((-39081 * yy - 1) % P448 + P448) % P448;
            // x = u^3 v (u^5 v^3)^((p - 3) / 4), a square root of u / v when one exists.
            BigInteger x = BigInteger.ModPow(u, 3, P448) * v % P448 * BigInteger.ModPow(BigInteger.ModPow(u, 5, P448) * BigInteger.ModPow(v, 3, P448) % P448, (P448 - 3) / 4, P448) % P448;
            if (v * x % P448 * x % P448 != u)
                return false;
            if (x.IsZero && sign == 1)
                return false;
            if ((int)(x & 1) != sign)
                x = P448 - x;
            if (p == null)
                p = new BlockFive();
            UIntRecord xr = null, yr = null;
            FromInteger(ref xr, x);
            FromInteger(ref yr, y);
            BlockFiveFromAffine(ref p, new BlockPair { Low = xr, High = yr });
            return true;
        }

        #endregion

        #region Twist points (BlockGroup, BlockTrio, TrioWithBlock)

        internal static void CopyGroup(ref BlockGroup dst, BlockGroup src)
        {
            if (dst == null)
                dst = new BlockGroup();
            CopyElement(ref dst.Stage1, src.Stage1);
            CopyElement(ref dst.Stage2, src.Stage2);
            CopyElement(ref dst.Stage3, src.Stage3);
            CopyElement(ref dst.Stage4, src.Stage4);
            CopyElement(ref dst.Stage5, src.Stage5);
        }

        /// <summary>
        /// The neutral point.
        /// </summary>
        internal static void SetGroupNeutral(BlockGroup p)
        {
            SetWord(p.Stage1, 0);
            SetWord(p.Stage2, 1);
            SetWord(p.Stage3, 1);
            SetWord(p.Stage4, 0);
            SetWord(p.Stage5, 1);
        }

        /// <summary>
        /// p = 2p on the twist (a = -1).
        /// </summary>
        internal static void DoubleGroup(BlockGroup p)
        {
            UIntRecord a = null, b = null, c = null, d = null, e = null, f = null, g = null, h = null, s = null;
            SquareElement(ref a, p.Stage1);
            SquareElement(ref b, p.Stage2);
            SquareElement(ref c, p.Stage3);
            AddElements(ref c, c, c);
            NegateElement(ref d, a);
            AddElements(ref s, p.Stage1, p.Stage2);
            SquareElement(ref e, s);
            SubtractElements(ref e, e, a);
            SubtractElements(ref e, e, b);
            AddElements(ref g, d, b);
            SubtractElements(ref f, g, c);
            SubtractElements(ref h, d, b);
            MultiplyElements(ref p.Stage1, e, f);
            MultiplyElements(ref p.Stage2, g, h);
            MultiplyElements(ref p.Stage3, f, g);
            CopyElement(ref p.Stage4, e);
            CopyElement(ref p.Stage5, h);
        }

        /// <summary>
        /// p = p + (a, b, c, z), the projective form with z = 2Z; the affine form (a table entry
        /// divided by its z, as the table builders leave it) has z = 1 and passes null. Subtract
        /// swaps a and b and negates c.
        /// </summary>
        private static void AddNiels(BlockGroup p, UIntRecord na, UIntRecord nb, UIntRecord nc, UIntRecord z, bool subtract)
        {
            UIntRecord a = null, b = null, c = null, d = null, e = null, f = null, g = null, h = null, diff = null, sum = null, t = null;
            SubtractElements(ref diff, p.Stage2, p.Stage1);
            AddElements(ref sum, p.Stage2, p.Stage1);
            MultiplyElements(ref a, diff, subtract ? nb : na);
            MultiplyElements(ref b, sum, subtract ? na : nb);
            MultiplyElements(ref t, p.Stage4, p.Stage5);
            MultiplyElements(ref c, t, nc);
            if (subtract)
                NegateElement(ref c, c);
            if (z == null)
                CopyElement(ref d, p.Stage3);
            else
                MultiplyElements(ref d, p.Stage3, z);
            SubtractElements(ref e, b, a);
            SubtractElements(ref f, d, c);
            AddElements(ref g, d, c);
            AddElements(ref h, b, a);
            MultiplyElements(ref p.Stage1, e, f);
            MultiplyElements(ref p.Stage2, g, h);
            MultiplyElements(ref p.Stage3, f, g);
            CopyElement(ref p.Stage4, e);
            CopyElement(ref p.Stage5, h);
        }

        internal static void AddProjectiveNiels(ref BlockGroup p, TrioWithBlock q) => AddNiels(p, q.Trio.XPart, q.Trio.YPart, q.Trio.ZPart, q.Pivot, false);
        internal static void SubtractProjectiveNiels(ref BlockGroup p, TrioWithBlock q) => AddNiels(p, q.Trio.XPart, q.Trio.YPart, q.Trio.ZPart, q.Pivot, true);
        internal static void AddAffineNiels(ref BlockGroup p, BlockTrio q) => AddNiels(p, q.XPart, q.YPart, q.ZPart, null, false);
        internal static void SubtractAffineNiels(ref BlockGroup p, BlockTrio q) => AddNiels(p, q.XPart, q.YPart, q.ZPart, null, true);
        internal static void AddTrio(ref BlockGroup p, TrioWithBlock q) => AddProjectiveNiels(ref p, q);

        /// <summary>
        /// To the projective (y - x, y + x, 2d'xy, 2z) form.
        /// </summary>
        internal static void ToProjectiveNiels(ref TrioWithBlock dst, BlockGroup src)
        {
            if (dst == null)
                dst = new TrioWithBlock();
            UIntRecord t = null;
            SubtractElements(ref dst.Trio.XPart, src.Stage2, src.Stage1);
            AddElements(ref dst.Trio.YPart, src.Stage2, src.Stage1);
            MultiplyElements(ref t, src.Stage4, src.Stage5);
            MultiplyByWord(ref t, t, (ulong)(-2 * TwistD));
            NegateElement(ref dst.Trio.ZPart, t);
            AddElements(ref dst.Pivot, src.Stage3, src.Stage3);
        }

        internal static void ToTrio(ref TrioWithBlock dst, BlockGroup src)
        {
            ToProjectiveNiels(ref dst, src);
        }

        /// <summary>
        /// From the projective form: X = (b - a) z, Y = (b + a) z, Z = z^2, T = b - a, U = b + a.
        /// </summary>
        internal static void GroupFromProjectiveNiels(ref BlockGroup dst, TrioWithBlock src)
        {
            if (dst == null)
                dst = new BlockGroup();
            UIntRecord diff = null, sum = null;
            SubtractElements(ref diff, src.Trio.YPart, src.Trio.XPart);
            AddElements(ref sum, src.Trio.YPart, src.Trio.XPart);
            MultiplyElements(ref dst.Stage1, diff, src.Pivot);
            MultiplyElements(ref dst.Stage2, sum, src.Pivot);
            SquareElement(ref dst.Stage3, src.Pivot);
            CopyElement(ref dst.Stage4, diff);
            CopyElement(ref dst.Stage5, sum);
        }

        /// <summary>
        /// From the affine form ((y - x) / 2, (y + x) / 2, d'xy): X = T = x, Y = U = y, Z = 1.
        /// </summary>
        internal static void GroupFromAffineNiels(ref BlockGroup dst, BlockTrio src)
        {
            if (dst == null)
                dst = new BlockGroup();
            UIntRecord diff = null, sum = null;
            SubtractElements(ref diff, src.YPart, src.XPart);
            AddElements(ref sum, src.YPart, src.XPart);
            CopyElement(ref dst.Stage1, diff);
            CopyElement(ref dst.Stage2, sum);
            SetWord(dst.Stage3, 1);
            CopyElement(ref dst.Stage4, diff);
            CopyElement(ref dst.Stage5, sum);
        }

        internal static void CopyTrio(ref BlockTrio dst, BlockTrio src)
        {
            if (dst == null)
                dst = new BlockTrio();
            CopyElement(ref dst.XPart, src.XPart);
            CopyElement(ref dst.YPart, src.YPart);
            CopyElement(ref dst.ZPart, src.ZPart);
        }

        internal static void CopyTrioWithBlock(ref TrioWithBlock dst, TrioWithBlock src)
        {
            if (dst == null)
                dst = new TrioWithBlock();
            CopyTrio(ref dst.Trio, src.Trio);
            CopyElement(ref dst.Pivot, src.Pivot);
        }

        /// <summary>
        /// The neutral point in the affine form (1/2, 1/2, 0).
        /// </summary>
        internal static void SetAffineNielsNeutral(BlockTrio p)
        {
            UIntRecord half = p.XPart;
            FromInteger(ref half, (P448 + 1) / 2);
            CopyElement(ref p.YPart, half);
            SetWord(p.ZPart, 0);
        }

        /// <summary>
        /// The neutral point in the projective form (1, 1, 0, 2).
        /// </summary>
        internal static void SetProjectiveNielsNeutral(TrioWithBlock p)
        {
            SetWord(p.Trio.XPart, 1);
            SetWord(p.Trio.YPart, 1);
            SetWord(p.Trio.ZPart, 0);
            SetWord(p.Pivot, 2);
        }

        /// <summary>
        /// Brings every coordinate to its canonical value; the point is unchanged.
        /// </summary>
        internal static void NormalizeGroup(BlockGroup p)
        {
            Canonicalize(ref p.Stage1);
            Canonicalize(ref p.Stage2);
            Canonicalize(ref p.Stage3);
            Canonicalize(ref p.Stage4);
            Canonicalize(ref p.Stage5);
        }

        /// <summary>
        /// The affine y of a twist point, the value the older scheme encodes.
        /// </summary>
        internal static void ToRecord(ref UIntRecord dst, BlockGroup p)
        {
            UIntRecord inverse = null;
            Invert(ref inverse, p.Stage3);
            MultiplyElements(ref dst, p.Stage2, inverse);
            Canonicalize(ref dst);
        }

        /// <summary>
        /// 56 little-endian bytes of the canonical value.
        /// </summary>
        internal static void EncodeRecord(byte[] output, UIntRecord x)
        {
            byte[] bytes = ToInteger(x).ToByteArray(true, false);
            Array.Clear(output, 0, 56);
            Array.Copy(bytes, output, Math.Min(bytes.Length, 56));
        }

        /// <summary>
        /// Reads 56 little-endian bytes; false when the value is not below p.
        /// </summary>
        internal static bool DecodeRecord(ref UIntRecord x, byte[] input)
        {
            byte[] bytes = new byte[56];
            Array.Copy(input, bytes, 56);
            BigInteger v = new BigInteger(bytes, true, false);
            if (v >= P448)
                return false;
            FromInteger(ref x, v);
            return true;
        }

        #endregion
    }
}
