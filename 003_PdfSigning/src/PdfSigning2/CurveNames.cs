namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// The key parameters of an elliptic-curve key: the curve id, the private value and the public
    /// key. Ids 0 to 2 are P-256, P-384 and P-521, 3 and 4 Ed25519 and Ed448, 5 and 6 X25519 and
    /// X448, 7 to 10 secp160k1, secp192k1, secp224k1 and secp256k1, 11 to 17 brainpoolP160r1 to
    /// brainpoolP512r1. A Weierstrass key keeps its public point as X and Y; an Edwards or
    /// Montgomery key keeps its raw public key. The static members describe the curves. Several
    /// members go by more than one name, as their callers write them.
    /// </summary>
    internal class CurveNames
    {
        private const int Weierstrass = 0, Edwards = 1, Montgomery = 2;

        private sealed class Info
        {
            public int Id, Key, Length, Bits, Kind;
            public string Name, Display, Oid;
            public string[] Aliases;
        }

        private static Info Entry(int id, string name, string display, string oid, int key, int length, int bits, int kind, params string[] aliases)
        {
            return new Info { Id = id, Name = name, Display = display, Oid = oid, Key = key, Length = length, Bits = bits, Kind = kind, Aliases = aliases };
        }

        private static readonly Info[] Curves = {
            Entry(0, "P-256", "nistp256", "1.2.840.10045.3.1.7", 0, 32, 256, Weierstrass, "secp256r1", "prime256v1"),
            Entry(1, "P-384", "nistp384", "1.3.132.0.34", 1, 48, 384, Weierstrass, "secp384r1"),
            Entry(2, "P-521", "nistp521", "1.3.132.0.35", 2, 66, 521, Weierstrass, "secp521r1"),
            Entry(3, "Ed25519", "ed25519", "1.3.101.112", 3, 32, 256, Edwards),
            Entry(4, "Ed448", "ed448", "1.3.101.113", 4, 57, 448, Edwards),
            Entry(5, "X25519", "x25519", "1.3.101.110", 3, 32, 256, Montgomery),
            Entry(6, "X448", "x448", "1.3.101.111", 4, 56, 448, Montgomery),
            Entry(7, "secp160k1", "secp160k1", "1.3.132.0.9", 7, 20, 160, Weierstrass),
            Entry(8, "secp192k1", "secp192k1", "1.3.132.0.31", 10, 24, 192, Weierstrass),
            Entry(9, "secp224k1", "secp224k1", "1.3.132.0.32", 12, 28, 224, Weierstrass),
            Entry(10, "secp256k1", "secp256k1", "1.3.132.0.10", 14, 32, 256, Weierstrass),
            Entry(11, "brainpoolP160r1", "brainpoolP160r1", "1.3.36.3.3.2.8.1.1.1", 64, 20, 160, Weierstrass, "BP-160"),
            Entry(12, "brainpoolP192r1", "brainpoolP192r1", "1.3.36.3.3.2.8.1.1.3", 66, 24, 192, Weierstrass, "BP-192"),
            Entry(13, "brainpoolP224r1", "brainpoolP224r1", "1.3.36.3.3.2.8.1.1.5", 68, 28, 224, Weierstrass, "BP-224"),
            Entry(14, "brainpoolP256r1", "brainpoolP256r1", "1.3.36.3.3.2.8.1.1.7", 70, 32, 256, Weierstrass, "BP-256"),
            Entry(15, "brainpoolP320r1", "brainpoolP320r1", "1.3.36.3.3.2.8.1.1.9", 72, 40, 320, Weierstrass, "BP-320"),
            Entry(16, "brainpoolP384r1", "brainpoolP384r1", "1.3.36.3.3.2.8.1.1.11", 74, 48, 384, Weierstrass, "BP-384"),
            Entry(17, "brainpoolP512r1", "brainpoolP512r1", "1.3.36.3.3.2.8.1.1.13", 76, 64, 512, Weierstrass, "BP-512") };

        private int curve = -1;
        private string oid;
        private byte[] privateValue;
        private byte[] x;
        private byte[] y;
        private byte[] rawPublic;

        public CurveNames()
        {
        }

        #region Curve descriptions

        private static Info Find(int id)
        {
            foreach (Info info in Curves)
            {
                if (info.Id == id)
                    return info;
            }
            return null;
        }

        /// <summary>
        /// The curve id of an OID string, or -1.
        /// </summary>
        public static int GetCurveId(string oid)
        {
            foreach (Info info in Curves)
            {
                if (info.Oid == oid)
                    return info.Id;
            }
            return -1;
        }

        public static int GetCurveIdFromOid(string oid) => GetCurveId(oid);

        /// <summary>
        /// The curve id of a name (P-256, nistp256, secp256r1, Ed25519, brainpoolP256r1, BP-256
        /// and so on, in any case), or -1.
        /// </summary>
        public static int GetIdFromName(string name)
        {
            if (name == null)
                return -1;
            foreach (Info info in Curves)
            {
                if (string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(info.Display, name, StringComparison.OrdinalIgnoreCase))
                    return info.Id;
                foreach (string alias in info.Aliases)
                {
                    if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase))
                        return info.Id;
                }
            }
            return -1;
        }

        public static string GetCurveOid(int id)
        {
            Info info = Find(id);
            return info == null ? null : info.Oid;
        }

        /// <summary>
        /// The name used in texts (P-256, secp256k1, Ed25519, ...); "unknown" for an unknown id.
        /// </summary>
        public static string GetName(int id)
        {
            Info info = Find(id);
            return info == null ? "unknown" : info.Name;
        }

        /// <summary>
        /// The name used in key files (nistp256, secp256k1, ed25519, ...), or null.
        /// </summary>
        public static string GetDisplayName(int id)
        {
            Info info = Find(id);
            return info == null ? null : info.Display;
        }

        /// <summary>
        /// The key size in bits, 0 for an unknown id.
        /// </summary>
        public static int GetKeySize(int id)
        {
            Info info = Find(id);
            return info == null ? 0 : info.Bits;
        }

        public static int GetKeyBitLength(int id) => GetKeySize(id);

        /// <summary>
        /// The byte length of a coordinate (of the raw key for Edwards and Montgomery curves), 0
        /// for an unknown id.
        /// </summary>
        public static int GetCoordinateLength(int id)
        {
            Info info = Find(id);
            return info == null ? 0 : info.Length;
        }

        /// <summary>
        /// The curve registry key (see EcCurveSpec) of a curve id, or -1.
        /// </summary>
        public static int GetCurveKey(int id)
        {
            Info info = Find(id);
            return info == null ? -1 : info.Key;
        }

        /// <summary>
        /// The Weierstrass curve id of a registry key, or -1.
        /// </summary>
        public static int GetCurveIdFromKey(int key)
        {
            foreach (Info info in Curves)
            {
                if (info.Kind == Weierstrass && info.Key == key)
                    return info.Id;
            }
            return -1;
        }

        #endregion

        #region Key state

        public int Curve
        {
            get { return curve; }
            set { curve = value; oid = null; }
        }

        public int CurveId { get { return Curve; } set { Curve = value; } }
        public int CurveType { get { return Curve; } set { Curve = value; } }
        public int GetCurve() => curve;
        public int GetCurrentCurveId() => curve;

        /// <summary>
        /// The curve OID; setting it selects the curve, and an unknown OID is kept as it is.
        /// </summary>
        public string CurveOid
        {
            get { return oid ?? GetCurveOid(curve); }
            set { SetCurve(value); }
        }

        public string GetCurveOid() => CurveOid;
        public string GetOid() => CurveOid;

        public void SetCurve(string curveOid)
        {
            curve = GetCurveId(curveOid);
            oid = curve == -1 ? curveOid : null;
        }

        public void SetAlgorithmOid(string curveOid) => SetCurve(curveOid);
        public void SetCurveByOid(string curveOid) => SetCurve(curveOid);
        public void SetCurveOid(string curveOid) => SetCurve(curveOid);
        public void SetNamedCurve(string curveOid) => SetCurve(curveOid);

        /// <summary>
        /// The private value (ECDSA scalar, EdDSA seed, X25519 or X448 scalar).
        /// </summary>
        public byte[] D { get { return privateValue; } set { privateValue = value; } }
        public byte[] PrivateKey { get { return privateValue; } set { privateValue = value; } }
        public byte[] PrivateKeyBytes { get { return privateValue; } set { privateValue = value; } }
        public byte[] privateKeyBytes { get { return privateValue; } set { privateValue = value; } }
        public byte[] PrivateBytes { get { return privateValue; } set { privateValue = value; } }
        public byte[] PrivateValue { get { return privateValue; } set { privateValue = value; } }
        public byte[] GetPrivateKey() => privateValue;
        public byte[] GetPrivateKeyBytes() => privateValue;

        /// <summary>
        /// The public point of a Weierstrass key.
        /// </summary>
        public byte[] X { get { return x; } set { x = value; } }
        public byte[] Y { get { return y; } set { y = value; } }
        public byte[] PublicX { get { return x; } set { x = value; } }
        public byte[] PublicY { get { return y; } set { y = value; } }
        public byte[] PointX { get { return x; } set { x = value; } }
        public byte[] PointY { get { return y; } set { y = value; } }

        /// <summary>
        /// The raw public key of an Edwards or Montgomery key.
        /// </summary>
        public byte[] RawPublicKey { get { return rawPublic; } set { rawPublic = value; } }
        public byte[] PublicValue { get { return rawPublic; } set { rawPublic = value; } }

        /// <summary>
        /// The public key: raw for an Edwards or Montgomery key, the uncompressed point for a
        /// Weierstrass key.
        /// </summary>
        public byte[] PublicKey
        {
            get { return IsRawKey() ? rawPublic : (HasPublicKey() ? EncodePoint(false) : null); }
            set
            {
                if (IsRawKey() || value == null)
                    rawPublic = value;
                else
                    DecodePoint(value);
            }
        }

        public byte[] PublicKeyBytes { get { return PublicKey; } set { PublicKey = value; } }

        private Info Curve_ => Find(curve);
        private int Kind => Curve_ == null ? -1 : Curve_.Kind;

        public bool IsEd25519() => curve == 3;
        public bool IsEd448() => curve == 4;
        public bool IsX25519() => curve == 5;
        public bool IsX448() => curve == 6;
        public bool IsEdDsa() => Kind == Edwards;
        public bool IsEdwardsCurve() => IsEdDsa();
        public bool IsCurve25519Based() => curve == 3 || curve == 5;
        public bool IsCurve448Based() => curve == 4 || curve == 6;

        /// <summary>
        /// True for an Edwards or Montgomery key, whose keys are raw byte strings (RFC 8410).
        /// </summary>
        public bool IsRawKey() => Kind == Edwards || Kind == Montgomery;

        /// <summary>
        /// True when the curve is a known Weierstrass curve, for which keys can be made.
        /// </summary>
        public bool IsWeierstrass() => Kind == Weierstrass;

        public bool HasPrivateKey() => privateValue != null && privateValue.Length > 0;
        public bool HoldsPrivateKey() => HasPrivateKey();
        public bool HasPrivateValue() => HasPrivateKey();

        public bool HasPublicKey()
        {
            if (IsRawKey())
                return rawPublic != null && rawPublic.Length > 0;
            return x != null && x.Length > 0 && y != null && y.Length > 0;
        }

        public bool HasPublicPart() => HasPublicKey();
        public bool HasPublicValue() => HasPublicKey();

        public int GetFieldLength() => GetCoordinateLength(curve);
        public int GetFieldSize() => GetCoordinateLength(curve);
        public int CoordinateLength() => GetCoordinateLength(curve);
        public int GetKeySize() => GetKeySize(curve);
        public int GetKeySizeInBits() => GetKeySize(curve);
        public int GetKeySizeInBytes() => GetCoordinateLength(curve);

        /// <summary>
        /// The length of the public key: the raw key, or an uncompressed point.
        /// </summary>
        public int GetPublicKeyLength() => IsRawKey() ? GetCoordinateLength(curve) : 1 + 2 * GetCoordinateLength(curve);

        /// <summary>
        /// The domain parameters of a Weierstrass curve, or null.
        /// </summary>
        public EcCurveSpec GetCurveSpec()
        {
            return Kind == Weierstrass ? EcCurveSpec.Find(GetCurveKey(curve)) : null;
        }

        /// <summary>
        /// A known curve and a public or private key of the right size; with includePrivate the
        /// private key must be there.
        /// </summary>
        public bool IsValid(bool includePrivate)
        {
            Info info = Curve_;
            if (info == null)
                return false;
            if (!HasPublicKey() && !HasPrivateKey())
                return false;
            if (includePrivate && !HasPrivateKey())
                return false;
            if (IsRawKey())
                return (rawPublic == null || rawPublic.Length == 0 || rawPublic.Length == info.Length) && (!HasPrivateKey() || privateValue.Length == info.Length);
            return !HasPublicKey() || (StripZeros(x).Length <= info.Length && StripZeros(y).Length <= info.Length);
        }


        public void CopyFrom(CurveNames source, bool includePrivate)
        {
            curve = source.curve;
            oid = source.oid;
            x = Clone(source.x);
            y = Clone(source.y);
            rawPublic = Clone(source.rawPublic);
            privateValue = includePrivate ? Clone(source.privateValue) : null;
        }


        /// <summary>
        /// Wipes and drops the key material; the curve stays.
        /// </summary>
        public void Clear()
        {
            foreach (byte[] data in new[] { privateValue, x, y, rawPublic })
            {
                if (data != null)
                    Array.Clear(data, 0, data.Length);
            }
            privateValue = x = y = rawPublic = null;
        }

        private static byte[] Clone(byte[] data) => data == null ? null : (byte[])data.Clone();

        #endregion

        #region Points

        /// <summary>
        /// The public key as an octet string: a point (04 x y, or 02/03 x when compressed) for a
        /// Weierstrass key, the raw key otherwise.
        /// </summary>
        public byte[] EncodePoint(bool compressed)
        {
            if (IsRawKey())
                return rawPublic;
            EcCurveSpec spec = GetCurveSpec();
            if (spec == null || !HasPublicKey())
                throw new CryptographicException("Invalid EC key: no public key.");
            return CurveDomainParameters.EncodePoint(StripZeros(x), StripZeros(y), spec.Parameters, compressed, false);
        }

        public byte[] GetPublicKey(bool compressed) => EncodePoint(compressed);
        public byte[] EncodePublicPoint(bool compressed) => EncodePoint(compressed);
        public byte[] EncodePublicKey(bool compressed) => EncodePoint(compressed);
        public byte[] GetEncodedPoint(bool compressed) => EncodePoint(compressed);

        /// <summary>
        /// Takes the public key from an octet string (point or raw key, as EncodePoint writes it).
        /// </summary>
        public void DecodePoint(byte[] data)
        {
            if (IsRawKey())
            {
                rawPublic = Clone(data);
                return;
            }
            EcCurveSpec spec = GetCurveSpec();
            if (spec == null)
                throw new CryptographicException("Unsupported EC curve.");
            int length = spec.Parameters.GetFieldByteLength();
            byte[][] px = { new byte[length] }, py = { new byte[length] };
            if (!CurveDomainParameters.DecodePoint(data, 0, data.Length, spec.Parameters, px, py))
                throw new CryptographicException("Invalid EC point.");
            x = px[0];
            y = py[0];
        }

        public void SetPublicKey(byte[] data) => DecodePoint(data);
        public void DecodePublicPoint(byte[] data) => DecodePoint(data);
        public void DecodePublicKey(byte[] data) => DecodePoint(data);
        public void SetPublicPoint(byte[] data) => DecodePoint(data);

        /// <summary>
        /// Checks that peer is a public key on this key's curve (for a prime-field curve, that
        /// its point satisfies y^2 = x^3 + ax + b).
        /// </summary>
        public void ValidatePeer(CurveNames peer)
        {
            if (peer == null || peer.curve != curve || curve == -1 || !peer.HasPublicKey())
                throw new CryptographicException("Invalid peer key.");
            if (peer.IsRawKey())
            {
                if (peer.rawPublic.Length != GetCoordinateLength(curve))
                    throw new CryptographicException("Invalid peer key.");
                return;
            }
            EcCurveSpec spec = GetCurveSpec();
            if (spec != null && spec.FieldType == CurveDomainParameters.RepresentationNormal)
            {
                System.Numerics.BigInteger p = Unsigned(spec.Prime), a = Unsigned(spec.A), b = Unsigned(spec.B);
                System.Numerics.BigInteger px = Unsigned(peer.x), py = Unsigned(peer.y);
                if (px >= p || py >= p || (py * py - (px * px * px + a * px + b)) % p != 0)
                    throw new CryptographicException("Invalid peer key: the point is not on the curve.");
            }
        }

        private static System.Numerics.BigInteger Unsigned(byte[] data) => new System.Numerics.BigInteger(data, true, true);

        /// <summary>
        /// Derives the public key from the private one.
        /// </summary>
        public void ComputePublicKey()
        {
            if (!HasPrivateKey())
                throw new CryptographicException("Invalid EC key: no private key.");
            switch (curve)
            {
                case 3:
                {
                    HashAlgorithm sha512 = CryptoHelpers.CreateHashAlgorithm("SHA512");
                    byte[] expanded = sha512.ComputeHash(privateValue, 0, 32);
                    expanded[0] &= 248;
                    expanded[31] = (byte)((expanded[31] & 0x3f) | 0x40);
                    MvdQuad point = new MvdQuad();
                    CurveMath.MultiplyBase(ref point, expanded);
                    rawPublic = new byte[32];
                    CurveMath.EncodePoint(rawPublic, point);
                    return;
                }
                case 4:
                {
                    Keccak512Hash shake = new Keccak512Hash();
                    shake.SetHashSize(912);
                    byte[] expanded = shake.ComputeHash(privateValue, 0, 57);
                    expanded[0] &= 0xfc;
                    expanded[55] |= 0x80;
                    uint[] scalar = new uint[14];
                    CurveMath.ParseBytesWithDefault(ref scalar, expanded);
                    BlockFive point = new BlockFive();
                    CurveMath.MultiplyByFixedBase(point, scalar);
                    rawPublic = new byte[57];
                    CurveMath.EncodeBlockFive(rawPublic, point);
                    return;
                }
                case 5:
                {
                    byte[] basePoint = new byte[32];
                    basePoint[0] = 9;
                    rawPublic = new byte[32];
                    CurveMath.ComputeX25519(privateValue, basePoint, rawPublic);
                    return;
                }
                case 6:
                {
                    byte[] basePoint = new byte[56];
                    basePoint[0] = 5;
                    rawPublic = new byte[56];
                    CurveMath.ComputeX448(privateValue, basePoint, rawPublic);
                    return;
                }
            }
            EcCurveSpec spec = GetCurveSpec();
            if (spec == null)
                throw new CryptographicException("Unsupported EC curve.");
            BigNumber field = new BigNumber(), gx = new BigNumber(), gy = new BigNumber(), a = new BigNumber(), b = new BigNumber();
            BigNumber scalarValue = new BigNumber(), resultX = new BigNumber(), resultY = new BigNumber();
            BigNumber.FromBytesRange(spec.FieldModulus, 0, spec.FieldModulus.Length, field);
            EcCurveSpec.ToFieldElement(spec.GeneratorX, field, ref gx);
            EcCurveSpec.ToFieldElement(spec.GeneratorY, field, ref gy);
            EcCurveSpec.ToFieldElement(spec.A, field, ref a);
            EcCurveSpec.ToFieldElement(spec.B, field, ref b);
            BigNumber.FromBytesRange(privateValue, 0, privateValue.Length, scalarValue);
            if (spec.FieldType == CurveDomainParameters.RepresentationNormal)
                BinaryFieldOps.LadderMultiply(gx, gy, field, a, scalarValue, spec.FieldSize, ref resultX, ref resultY);
            else
                BinaryFieldOps.ScalarMultiplyLadder(gx, gy, a, b, field, scalarValue, spec.FieldSize, ref resultX, ref resultY);
            int length = GetCoordinateLength(curve);
            x = BinaryFieldOps.ToFixedLengthBytes(resultX, length);
            y = BinaryFieldOps.ToFixedLengthBytes(resultY, length);
        }

        /// <summary>
        /// A new random key on the curve.
        /// </summary>
        public static CurveNames GenerateKey(int curveId)
        {
            Info info = Find(curveId);
            if (info == null)
                throw new CryptographicException("Unsupported EC curve.");
            CurveNames key = new CurveNames { Curve = curveId };
            if (info.Kind != Weierstrass)
                key.privateValue = CryptoHelpers.GenerateRandomBytes(info.Length);
            else
            {
                // A scalar in [1, n - 1], drawn with 64 extra bits and reduced.
                System.Numerics.BigInteger order = Unsigned(key.GetCurveSpec().Order);
                System.Numerics.BigInteger random = Unsigned(CryptoHelpers.GenerateRandomBytes((int)((order.GetBitLength() + 64 + 7) / 8)));
                System.Numerics.BigInteger d = random % (order - 1) + 1;
                key.privateValue = PadLeft(d.ToByteArray(true, true), info.Length);
            }
            key.ComputePublicKey();
            return key;
        }

        #endregion

        #region Byte helpers

        private static byte[] StripZeros(byte[] data)
        {
            int i = 0;
            while (i < data.Length - 1 && data[i] == 0)
                i++;
            if (i == 0)
                return data;
            byte[] result = new byte[data.Length - i];
            Array.Copy(data, i, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// A big-endian value at exactly length bytes: zeros added in front, or leading zeros
        /// dropped; a value longer than that without leading zeros is returned as it is.
        /// </summary>
        public static byte[] PadLeft(byte[] data, int length)
        {
            if (data == null)
                return null;
            if (data.Length == length)
                return data;
            if (data.Length > length)
            {
                byte[] stripped = StripZeros(data);
                if (stripped.Length >= length)
                    return stripped;
                data = stripped;
            }
            byte[] result = new byte[length];
            Array.Copy(data, 0, result, length - data.Length, data.Length);
            return result;
        }

        public static byte[] PadToLength(byte[] data, int length) => PadLeft(data, length);
        public static byte[] LeftPad(byte[] data, int length) => PadLeft(data, length);

        /// <summary>
        /// The OtherInfo of the SP 800-56A concatenation KDF: AlgorithmID || PartyUInfo ||
        /// PartyVInfo || SuppPubInfo || SuppPrivInfo (the last two optional).
        /// </summary>
        public static byte[] BuildOtherInfo(byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
        {
            byte[][] parts = { algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo };
            int length = 0;
            foreach (byte[] part in parts)
                length += part == null ? 0 : part.Length;
            byte[] result = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                if (part == null)
                    continue;
                Array.Copy(part, 0, result, offset, part.Length);
                offset += part.Length;
            }
            return result;
        }

        /// <summary>
        /// A raw r || s signature (two equal halves) as a DER SEQUENCE of two INTEGERs.
        /// </summary>
        public static byte[] ConvertSignature(byte[] signature)
        {
            int half = signature.Length / 2;
            byte[] r = new byte[half], s = new byte[signature.Length - half];
            Array.Copy(signature, 0, r, 0, half);
            Array.Copy(signature, half, s, 0, s.Length);
            return CryptoHelpers.EncodeDerSignature(r, s);
        }


        /// <summary>
        /// A DER signature as raw r || s, each at the coordinate length of the curve; input that
        /// is not a DER SEQUENCE is returned as it is.
        /// </summary>
        public static byte[] DerToRawSignature(byte[] signature, int curveId)
        {
            int length = GetCoordinateLength(curveId);
            int position = 0;
            if (signature == null || signature.Length < 8 || signature[0] != 0x30 || !ReadLength(signature, ref position, out int sequenceLength) || position + sequenceLength != signature.Length)
                return signature;
            byte[] r = ReadInteger(signature, ref position), s = ReadInteger(signature, ref position);
            if (r == null || s == null || position != signature.Length)
                return signature;
            if (length == 0)
                length = Math.Max(StripZeros(r).Length, StripZeros(s).Length);
            byte[] result = new byte[2 * length];
            byte[] pr = PadLeft(r, length), ps = PadLeft(s, length);
            if (pr.Length != length || ps.Length != length)
                return signature;
            Array.Copy(pr, 0, result, 0, length);
            Array.Copy(ps, 0, result, length, length);
            return result;
        }

        /// <summary>
        /// Reads the length after the tag at data[position]; position ends at the content.
        /// </summary>
        private static bool ReadLength(byte[] data, ref int position, out int length)
        {
            length = 0;
            position++;
            if (position >= data.Length)
                return false;
            int first = data[position++];
            if (first < 0x80)
            {
                length = first;
                return true;
            }
            int count = first & 0x7f;
            if (count == 0 || count > 3 || position + count > data.Length)
                return false;
            for (int i = 0; i < count; i++)
                length = length << 8 | data[position++];
            return true;
        }

        private static byte[] ReadInteger(byte[] data, ref int position)
        {
            if (position >= data.Length || data[position] != 0x02 || !ReadLength(data, ref position, out int length) || position + length > data.Length)
                return null;
            byte[] value = new byte[length];
            Array.Copy(data, position, value, 0, length);
            position += length;
            return value;
        }

        #endregion

        #region CNG key blobs

        // BCRYPT_ECCKEY_BLOB magic numbers: the P-256, P-384 and P-521 ECDSA and ECDH ones, then
        // the generic ones for a curve named apart.
        private static readonly uint[] DsaPublicMagic = { 0x31534345, 0x33534345, 0x35534345 };
        private static readonly uint[] DsaPrivateMagic = { 0x32534345, 0x34534345, 0x36534345 };
        private static readonly uint[] DhPublicMagic = { 0x314B4345, 0x334B4345, 0x354B4345 };
        private static readonly uint[] DhPrivateMagic = { 0x324B4345, 0x344B4345, 0x364B4345 };
        private const uint GenericDsaPublic = 0x50444345, GenericDsaPrivate = 0x56444345, GenericDhPublic = 0x504B4345, GenericDhPrivate = 0x564B4345;

        /// <summary>
        /// The key as a BCRYPT_ECCKEY_BLOB: magic, key length, X, Y and, for a private blob, D,
        /// each at the coordinate length.
        /// </summary>
        public static byte[] ExportBlob(CurveNames key, bool isPrivate, bool forAgreement)
        {
            int length = key.GetFieldLength();
            if (length == 0 || key.IsRawKey() || !key.HasPublicKey() || (isPrivate && !key.HasPrivateKey()))
                throw new CryptographicException("Specified ECC parameters are invalid.");
            uint magic;
            if (key.curve >= 0 && key.curve <= 2)
                magic = forAgreement ? (isPrivate ? DhPrivateMagic : DhPublicMagic)[key.curve] : (isPrivate ? DsaPrivateMagic : DsaPublicMagic)[key.curve];
            else
                magic = forAgreement ? (isPrivate ? GenericDhPrivate : GenericDhPublic) : (isPrivate ? GenericDsaPrivate : GenericDsaPublic);
            byte[] blob = new byte[8 + (isPrivate ? 3 : 2) * length];
            WriteUInt32(blob, 0, magic);
            WriteUInt32(blob, 4, (uint)length);
            Array.Copy(PadLeft(key.x, length), 0, blob, 8, length);
            Array.Copy(PadLeft(key.y, length), 0, blob, 8 + length, length);
            if (isPrivate)
                Array.Copy(PadLeft(key.privateValue, length), 0, blob, 8 + 2 * length, length);
            return blob;
        }

        public static byte[] ExportKeyBlob(CurveNames key, bool isPrivate, bool forAgreement) => ExportBlob(key, isPrivate, forAgreement);

        /// <summary>
        /// Reads a BCRYPT_ECCKEY_BLOB; the P-256, P-384 and P-521 magics also set the curve, a
        /// generic blob keeps the curve already set.
        /// </summary>
        public void ImportBlob(byte[] blob)
        {
            if (blob == null || blob.Length < 8)
                throw new CryptographicException("Invalid ECC key blob.");
            uint magic = (uint)(blob[0] | blob[1] << 8 | blob[2] << 16 | blob[3] << 24);
            int length = blob[4] | blob[5] << 8 | blob[6] << 16 | blob[7] << 24;
            bool isPrivate;
            int index = Array.IndexOf(DsaPublicMagic, magic);
            if (index < 0)
                index = Array.IndexOf(DhPublicMagic, magic);
            if (index >= 0)
                isPrivate = false;
            else
            {
                index = Array.IndexOf(DsaPrivateMagic, magic);
                if (index < 0)
                    index = Array.IndexOf(DhPrivateMagic, magic);
                if (index >= 0)
                    isPrivate = true;
                else if (magic == GenericDsaPublic || magic == GenericDhPublic)
                    isPrivate = false;
                else if (magic == GenericDsaPrivate || magic == GenericDhPrivate)
                    isPrivate = true;
                else
                    throw new CryptographicException("Invalid ECC key blob.");
            }
            if (length <= 0 || blob.Length < 8 + (isPrivate ? 3 : 2) * length)
                throw new CryptographicException("Invalid ECC key blob.");
            if (index >= 0)
                Curve = index;
            x = new byte[length];
            y = new byte[length];
            Array.Copy(blob, 8, x, 0, length);
            Array.Copy(blob, 8 + length, y, 0, length);
            if (isPrivate)
            {
                privateValue = new byte[length];
                Array.Copy(blob, 8 + 2 * length, privateValue, 0, length);
            }
        }

        public void ImportKeyBlob(byte[] blob) => ImportBlob(blob);

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)value;
            data[offset + 1] = (byte)(value >> 8);
            data[offset + 2] = (byte)(value >> 16);
            data[offset + 3] = (byte)(value >> 24);
        }

        #endregion
    }
}
