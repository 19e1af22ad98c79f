namespace PdfSigning2
{
    using System;
    using System.Numerics;

    /// <summary>
    /// Ed25519 (RFC 8032) and the X25519 and X448 functions (RFC 7748) for CurveMath. A field
    /// element of GF(2^255 - 19) is an IntRecord of ten signed limbs of 26 and 25 bits in turn;
    /// a point is an MvdQuad (X, Y, Z, T with XY = ZT) or an MvdTriple (X, Y, Z) on
    /// -x^2 + y^2 = 1 + d x^2 y^2, d = -121665 / 121666. Scalars are 32 little-endian bytes
    /// modulo the group order L.
    /// </summary>
    internal partial class CurveMath
    {
        private static readonly BigInteger P25519 = (BigInteger.One << 255) - 19;
        private static readonly BigInteger L25519 = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D25519 = (P25519 - 121665) * BigInteger.ModPow(121666, P25519 - 2, P25519) % P25519;
        private static readonly int[] LimbShift = { 0, 26, 51, 77, 102, 128, 153, 179, 204, 230 };
        private static readonly IntRecord D2Record = FeFromInteger(2 * D25519 % P25519);
        private static readonly MvdQuad BasePoint = DecodeAffine(BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202"), BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960"));

        #region Field elements

        private static long[] FeLoad(IntRecord r)
        {
            return new long[] { r.Slot01, r.Slot02, r.Slot03, r.Slot04, r.Slot05, r.Slot06, r.Slot07, r.Slot08, r.Slot09, r.Slot10 };
        }

        /// <summary>
        /// Carries each limb into 26 or 25 bits (signed, rounded), folding the top carry back
        /// times 19, and stores the limbs.
        /// </summary>
        private static IntRecord FeStore(IntRecord r, long[] t)
        {
            for (int round = 0; round < 2; round++)
            {
                for (int i = 0; i < 10; i++)
                {
                    int width = (i & 1) == 0 ? 26 : 25;
                    long carry = (t[i] + (1L << (width - 1))) >> width;
                    t[i] -= carry << width;
                    if (i < 9)
                        t[i + 1] += carry;
                    else
                        t[0] += 19 * carry;
                }
            }
            if (r == null)
                r = new IntRecord();
            r.Slot01 = (int)t[0]; r.Slot02 = (int)t[1]; r.Slot03 = (int)t[2]; r.Slot04 = (int)t[3]; r.Slot05 = (int)t[4];
            r.Slot06 = (int)t[5]; r.Slot07 = (int)t[6]; r.Slot08 = (int)t[7]; r.Slot09 = (int)t[8]; r.Slot10 = (int)t[9];
            return r;
        }

        private static IntRecord FeMul(IntRecord a, IntRecord b)
        {
            long[] f = FeLoad(a), g = FeLoad(b);
            long[] t = new long[19];
            for (int i = 0; i < 10; i++)
                for (int j = 0; j < 10; j++)
                    t[i + j] += f[i] * g[j] * ((i & 1) == 1 && (j & 1) == 1 ? 2 : 1);
            // 2^255 = 19 modulo p: limb k >= 10 sits at 2^(k*25.5), which is 19 times limb k - 10.
            for (int k = 18; k >= 10; k--)
                t[k - 10] += 19 * t[k];
            long[] r = new long[10];
            Array.Copy(t, r, 10);
            return FeStore(null, r);
        }

        private static IntRecord FeSquare(IntRecord a) => FeMul(a, a);

        private static IntRecord FeAdd(IntRecord a, IntRecord b)
        {
            long[] f = FeLoad(a), g = FeLoad(b);
            for (int i = 0; i < 10; i++)
                f[i] += g[i];
            return FeStore(null, f);
        }

        private static IntRecord FeSub(IntRecord a, IntRecord b)
        {
            long[] f = FeLoad(a), g = FeLoad(b);
            for (int i = 0; i < 10; i++)
                f[i] -= g[i];
            return FeStore(null, f);
        }

        private static IntRecord FeNeg(IntRecord a)
        {
            long[] f = FeLoad(a);
            for (int i = 0; i < 10; i++)
                f[i] = -f[i];
            return FeStore(null, f);
        }

        private static BigInteger FeToInteger(IntRecord r)
        {
            long[] f = FeLoad(r);
            BigInteger v = BigInteger.Zero;
            for (int i = 0; i < 10; i++)
                v += (BigInteger)f[i] << LimbShift[i];
            v %= P25519;
            return v.Sign < 0 ? v + P25519 : v;
        }

        private static IntRecord FeFromInteger(BigInteger v)
        {
            v %= P25519;
            if (v.Sign < 0)
                v += P25519;
            long[] t = new long[10];
            for (int i = 0; i < 10; i++)
            {
                int width = (i & 1) == 0 ? 26 : 25;
                t[i] = (long)(v & ((BigInteger.One << width) - 1));
                v >>= width;
            }
            return FeStore(null, t);
        }

        private static IntRecord FeCopy(IntRecord a) => FeStore(null, FeLoad(a));

        #endregion

        #region Points

        private static MvdQuad DecodeAffine(BigInteger x, BigInteger y)
        {
            MvdQuad p = new MvdQuad();
            p.First = FeFromInteger(x);
            p.Second = FeFromInteger(y);
            p.Third = FeFromInteger(1);
            p.Fourth = FeFromInteger(x * y % P25519);
            return p;
        }

        private static MvdQuad Identity25519()
        {
            return DecodeAffine(0, 1);
        }

        /// <summary>
        /// p + q (unified formula for a = -1).
        /// </summary>
        private static MvdQuad PointAdd(MvdQuad p, MvdQuad q)
        {
            IntRecord a = FeMul(FeSub(p.Second, p.First), FeSub(q.Second, q.First));
            IntRecord b = FeMul(FeAdd(p.Second, p.First), FeAdd(q.Second, q.First));
            IntRecord c = FeMul(FeMul(p.Fourth, D2Record), q.Fourth);
            IntRecord d = FeMul(p.Third, q.Third);
            d = FeAdd(d, d);
            IntRecord e = FeSub(b, a), f = FeSub(d, c), g = FeAdd(d, c), h = FeAdd(b, a);
            return new MvdQuad { First = FeMul(e, f), Second = FeMul(g, h), Third = FeMul(f, g), Fourth = FeMul(e, h) };
        }

        /// <summary>
        /// 2p (a = -1).
        /// </summary>
        private static MvdQuad PointDouble(MvdQuad p)
        {
            IntRecord a = FeSquare(p.First), b = FeSquare(p.Second);
            IntRecord c = FeSquare(p.Third);
            c = FeAdd(c, c);
            IntRecord d = FeNeg(a);
            IntRecord e = FeSub(FeSub(FeSquare(FeAdd(p.First, p.Second)), a), b);
            IntRecord g = FeAdd(d, b), f = FeSub(g, c), h = FeSub(d, b);
            return new MvdQuad { First = FeMul(e, f), Second = FeMul(g, h), Third = FeMul(f, g), Fourth = FeMul(e, h) };
        }

        private static MvdQuad Select(MvdQuad a, MvdQuad b, bool second)
        {
            MvdQuad s = second ? b : a;
            return new MvdQuad { First = FeCopy(s.First), Second = FeCopy(s.Second), Third = FeCopy(s.Third), Fourth = FeCopy(s.Fourth) };
        }

        /// <summary>
        /// scalar * p, the 256 bits from the top, one doubling and one addition each.
        /// </summary>
        private static MvdQuad ScalarMultiply(MvdQuad p, byte[] scalar)
        {
            MvdQuad r = Identity25519();
            for (int i = 255; i >= 0; i--)
            {
                r = PointDouble(r);
                MvdQuad sum = PointAdd(r, p);
                r = Select(r, sum, ((scalar[i >> 3] >> (i & 7)) & 1) != 0);
            }
            return r;
        }

        /// <summary>
        /// Encodes affine y with the low bit of x in the top bit.
        /// </summary>
        private static void EncodeXY(byte[] output, int offset, IntRecord x, IntRecord y, IntRecord z)
        {
            BigInteger zi = BigInteger.ModPow(FeToInteger(z), P25519 - 2, P25519);
            BigInteger ax = FeToInteger(x) * zi % P25519, ay = FeToInteger(y) * zi % P25519;
            byte[] bytes = ay.ToByteArray(true, false);
            Array.Clear(output, offset, 32);
            Array.Copy(bytes, 0, output, offset, Math.Min(32, bytes.Length));
            if (!ax.IsEven)
                output[offset + 31] |= 0x80;
        }

        /// <summary>
        /// h = a * B for a 32-byte scalar a and the base point B.
        /// </summary>
        internal static void MultiplyBase(ref MvdQuad h, byte[] a)
        {
            MvdQuad r = ScalarMultiply(BasePoint, a);
            if (h == null)
                h = new MvdQuad();
            h.First = r.First; h.Second = r.Second; h.Third = r.Third; h.Fourth = r.Fourth;
        }

        /// <summary>
        /// The 32-byte encoding of h into output.
        /// </summary>
        internal static void EncodePoint(byte[] output, MvdQuad h)
        {
            EncodeXY(output, 0, h.First, h.Second, h.Third);
        }

        internal static void EncodeTriple(byte[] output, MvdTriple h)
        {
            EncodeXY(output, 0, h.Primary, h.Secondary, h.Tertiary);
        }

        /// <summary>
        /// Decodes a 32-byte point and stores its negation, as verification needs -A; false
        /// when the bytes are no point.
        /// </summary>
        internal static bool DecodePoint(ref MvdQuad h, byte[] input)
        {
            byte[] yBytes = new byte[32];
            Array.Copy(input, yBytes, 32);
            int sign = yBytes[31] >> 7;
            yBytes[31] &= 0x7f;
            BigInteger y = new BigInteger(yBytes, true, false);
            if (y >= P25519)
                return false;
            BigInteger yy = y * y % P25519;
            BigInteger u = (yy - 1 + P25519) % P25519;
            BigInteger v = (D25519 * yy + 1) % P25519;
            // x = u v^3 (u v^7)^((p - 5) / 8), then fixed by sqrt(-1) when needed.
            BigInteger v3 = BigInteger.ModPow(v, 3, P25519);
            BigInteger x = u * v3 % P25519 * BigInteger.ModPow(u * BigInteger.ModPow(v, 7, P25519) % P25519, (P25519 - 5) / 8, P25519) % P25519;
            BigInteger check = v * x % P25519 * x % P25519;
            if (check != u)
            {
                if (check != (P25519 - u) % P25519)
                    return false;
                x = x * BigInteger.ModPow(2, (P25519 - 1) / 4, P25519) % P25519;
            }
            if (x.IsZero && sign == 1)
                return false;
            if ((int)(x & 1) != sign)
                x = P25519 - x;
            MvdQuad p = DecodeAffine((P25519 - x) % P25519, y);
            if (h == null)
                h = new MvdQuad();
            h.First = p.First; h.Second = p.Second; h.Third = p.Third; h.Fourth = p.Fourth;
            return true;
        }

        /// <summary>
        /// r = a * A + b * B (B the base point), variable time: for verification only.
        /// </summary>
        internal static void DoubleScalarMultiplyVartime(ref MvdTriple r, byte[] a, MvdQuad A, byte[] b)
        {
            MvdQuad sum = PointAdd(A, BasePoint);
            MvdQuad acc = Identity25519();
            for (int i = 255; i >= 0; i--)
            {
                acc = PointDouble(acc);
                bool bitA = ((a[i >> 3] >> (i & 7)) & 1) != 0, bitB = ((b[i >> 3] >> (i & 7)) & 1) != 0;
                if (bitA && bitB)
                    acc = PointAdd(acc, sum);
                else if (bitA)
                    acc = PointAdd(acc, A);
                else if (bitB)
                    acc = PointAdd(acc, BasePoint);
            }
            if (r == null)
                r = new MvdTriple();
            r.Primary = acc.First; r.Secondary = acc.Second; r.Tertiary = acc.Third;
        }

        #endregion

        #region Scalars

        private static BigInteger ScalarFromBytes(byte[] data, int offset, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            return new BigInteger(bytes, true, false);
        }

        private static void ScalarToBytes(BigInteger value, byte[] output, int offset)
        {
            byte[] bytes = value.ToByteArray(true, false);
            Array.Clear(output, offset, 32);
            Array.Copy(bytes, 0, output, offset, Math.Min(32, bytes.Length));
        }

        /// <summary>
        /// Reduces the 64-byte little-endian value in s modulo L into its first 32 bytes.
        /// </summary>
        internal static void ReduceScalar(byte[] s)
        {
            ScalarToBytes(ScalarFromBytes(s, 0, 64) % L25519, s, 0);
        }

        /// <summary>
        /// output[offset..] = (a * b + c) mod L, from 32-byte a, b and c.
        /// </summary>
        internal static void ComputeSignatureScalar(byte[] output, int offset, byte[] a, byte[] b, byte[] c)
        {
            BigInteger s = (ScalarFromBytes(a, 0, 32) * ScalarFromBytes(b, 0, 32) + ScalarFromBytes(c, 0, 32)) % L25519;
            ScalarToBytes(s, output, offset);
        }

        #endregion

        #region X25519 and X448

        /// <summary>
        /// X25519: the u coordinate of the clamped scalar times the point with u coordinate
        /// publicKey, 32 bytes into output.
        /// </summary>
        internal static void ComputeX25519(byte[] privateKey, byte[] publicKey, byte[] output)
        {
            byte[] k = new byte[32];
            Array.Copy(privateKey, k, 32);
            k[0] &= 248;
            k[31] &= 127;
            k[31] |= 64;
            byte[] u = new byte[32];
            Array.Copy(publicKey, u, 32);
            u[31] &= 127;
            BigInteger result = Ladder(new BigInteger(k, true, false), new BigInteger(u, true, false) % P25519, P25519, 121665, 255);
            ScalarToBytes(result, output, 0);
        }

        /// <summary>
        /// X448: as X25519 on curve448 with 56-byte values.
        /// </summary>
        internal static void ComputeX448(byte[] privateKey, byte[] publicKey, byte[] output)
        {
            byte[] k = new byte[56];
            Array.Copy(privateKey, k, 56);
            k[0] &= 252;
            k[55] |= 128;
            byte[] u = new byte[56];
            Array.Copy(publicKey, u, 56);
            BigInteger result = Ladder(new BigInteger(k, true, false), new BigInteger(u, true, false) % P448, P448, 39081, 448);
            byte[] bytes = result.ToByteArray(true, false);
            Array.Clear(output, 0, 56);
            Array.Copy(bytes, output, Math.Min(56, bytes.Length));
        }

        /// <summary>
        /// The Montgomery ladder of RFC 7748 section 5, a24 = (A - 2) / 4.
        /// </summary>
        private static BigInteger Ladder(BigInteger k, BigInteger u, BigInteger p, int a24, int bits)
        {
            BigInteger x1 = u, x2 = 1, z2 = 0, x3 = u, z3 = 1;
            int swap = 0;
            for (int t = bits - 1; t >= 0; t--)
            {
                int kt = (int)((k >> t) & 1);
                swap ^= kt;
                if (swap != 0)
                {
                    (x2, x3) = (x3, x2);
                    (z2, z3) = (z3, z2);
                }
                swap = kt;
                BigInteger a = (x2 + z2) % p, aa = a * a % p;
                BigInteger b = (x2 - z2 + p) % p, bb = b * b % p;
                BigInteger e = (aa - bb + p) % p;
                BigInteger c = (x3 + z3) % p, d = (x3 - z3 + p) % p;
                BigInteger da = d * a % p, cb = c * b % p;
                x3 = (da + cb) % p;
                x3 = x3 * x3 % p;
                z3 = (da - cb + p) % p;
                z3 = x1 * (z3 * z3 % p) % p;
                x2 = aa * bb % p;
                z2 = e * ((aa + (BigInteger)a24 * e) % p) % p;
            }
            if (swap != 0)
            {
                (x2, x3) = (x3, x2);
                (z2, z3) = (z3, z2);
            }
            return x2 * BigInteger.ModPow(z2, p - 2, p) % p;
        }

        #endregion
    }
}
