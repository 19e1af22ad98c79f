/*
 * Holds the domain parameters of an elliptic curve over a prime field or a binary field as
 * big-endian byte arrays, together with a catalogue of named curves given as hex strings and
 * encoded object identifiers. CreateCurve turns a numeric curve id into a filled instance by first
 * fixing the field, as a prime or a reduction polynomial, and then loading the coefficients, base
 * point, order, cofactor and seed; the static constructor builds 23 such curves into a shared
 * table. The seven-array constructor and FindMatchingCurveId compare caller-supplied parameters
 * with that table and, on a match, copy in the registered curve's field type, tag and reduction
 * exponents. LookupOid and GetOidBytes map between OID bytes and curve ids, while EncodePoint and
 * DecodePoint convert a point to and from a prefixed byte string whose coordinate width comes from
 * GetFieldByteLength. Field type must be set before the prime, and the prime before the curve
 * values, because each step reads what the previous one stored.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace PdfSigning 
{
    #region ECDomainParameters

    /// <summary>
    /// Instances are mutable through public arrays and setters, and curveId caches the first match
    /// result; none of the setters resets curveId, so changing parameters after FindMatchingCurveId
    /// has run leaves the old id in place.
    /// </summary>
    internal class ECDomainParameters
    {
        /// <summary>
        /// Registry keyed by boxed int curve ids with ECDomainParameters values; it is written only
        /// by the static constructor and read through CoreUtilities by FindMatchingCurveId and
        /// GetCurve.
        /// </summary>
        private static Hashtable curves;
        /// <summary>
        /// Shared zero-length array handed out by DecodePoint for a type-0 encoding, so both output
        /// slots then refer to this one instance.
        /// </summary>
        private static byte[] emptyBytes;

        /// <summary>
        /// Stored big-endian; for a binary field it is rebuilt from the reduction exponents
        /// whenever one of them is set, and storing it through SetPrime re-derives those exponents
        /// in the other direction.
        /// </summary>
        public byte[] Prime;                          //field P   In FP, this is a prime integer. In F2, it is an irreducible binary polynomial.
        public byte[] CurveA;                         //coefficient A of the curve equation
        public byte[] CurveB;                         //coefficient B of the curve equation
        public byte[] GeneratorX;                     //x coordinate of the base point G
        public byte[] GeneratorY;                     //y coordinate of the base point G
        /// <summary>
        /// Kept at the length of its hex text, not padded to the field width, so it may be longer
        /// or shorter than Prime; secp160k1's order, for example, is 21 bytes against a 20-byte
        /// prime.
        /// </summary>
        public byte[] Order;                          //order n of the base point
        /// <summary>
        /// Stays null for curves created without a seed; SameParameters does not compare it, so two
        /// instances differing only in seed still match.
        /// </summary>
        public byte[] Seed;                           //seed used to generate the curve

        /// <summary>
        /// Overwritten by SetCurveValues and CopyTo; nothing in this class reads it back for
        /// matching or validation.
        /// </summary>
        public int Cofactor = 1;                      //cofactor h
        /// <summary>
        /// Holds one of the tag values from the first constant region; the default CurveIdP192 is
        /// 24576, below MinCurveOid, so IsValid rejects an instance until SetCurveOid, CopyTo or
        /// CreateCurve stores a tag inside the range.
        /// </summary>
        public int CurveOid = CurveIdP192;
        /// <summary>
        /// Decides between prime-field and binary-field handling in SetPrime, the reduction
        /// setters, GetFieldBitLength, GetFieldByteLength, EncodePoint and DecodePoint; at
        /// UnknownFieldType the length methods take the mixed paths described on them.
        /// </summary>
        public int FieldType = UnknownFieldType;
        /// <summary>
        /// reductionM and the three K fields hold the degree and middle exponents of the binary
        /// reduction polynomial; they matter only when FieldType is BinaryFieldType, are zeroed by
        /// SetPrime for an empty prime, and negative K values never reach them.
        /// </summary>
        private int reductionM;
        private int reductionK1;
        private int reductionK2;
        private int reductionK3;

        /// <summary>
        /// -1 means no match has been attempted; FindMatchingCurveId replaces it with a registry
        /// key or UnknownCurve, CreateCurve assigns it directly, and CopyTo carries it across.
        /// </summary>
        private int curveId = -1;

        #region Field types and field identifiers

        /// <summary>
        /// Integer tags compared in switch statements, not encoded identifiers. Several share a
        /// value: CurveIdP192 and UnknownFieldType are both 24576, and NoCurveOid, ExplicitCurveOid
        /// and MinCurveOid are all 24832, so passing any of those three to SetCurveOid takes the
        /// case that only records the tag.
        /// </summary>
        public const int CurveIdP192 = 24576;
        public const int UnknownFieldType = 24576;
        public const int PrimeFieldType = 24577;
        public const int BinaryFieldType = 24578;
        public const int OtherFieldType = 24579;
        public const int NoCurveOid = 24832;
        public const int ExplicitCurveOid = 24832;
        public const int MinCurveOid = 24832;
        /// <summary>
        /// The ten named tags run consecutively from 24833 to 24842, which lets IsValid test
        /// CurveOid against MinCurveOid and MaxCurveOid as one closed range that also admits
        /// NoCurveOid.
        /// </summary>
        public const int P192CurveOid = 24833;
        public const int P224CurveOid = 24834;
        public const int P256CurveOid = 24835;
        public const int P384CurveOid = 24836;
        public const int P521CurveOid = 24837;
        public const int B163CurveOid = 24838;
        public const int B233CurveOid = 24839;
        public const int B283CurveOid = 24840;
        public const int B409CurveOid = 24841;
        public const int B571CurveOid = 24842;
        public const int MaxCurveOid = 24842;

        #endregion Field types and field identifiers

        #region Curve identifiers

        /// <summary>
        /// Curve ids used as registry keys and switch labels. Many names are aliases for one value:
        /// Secp256r1, Prime256v1, NistP256 and ZeroValue are all 0, NistP384 and One are 1,
        /// NistP521 and Two are 2, and Prime192v1 and NistP192 equal Secp192r1 at 11. A C# switch
        /// accepts each constant value once, so GetOidBytes and CreateCurve name only one alias per
        /// value.
        /// </summary>
        public const int Unspecified = -1;
        public const int Secp256r1 = 0;
        public const int ZeroValue = 0;
        public const int One = 1;
        public const int Two = 2;
        /// <summary>
        /// Secp112r1 and Secp112r2 take 78 and 79, after GostTest and the Brainpool ids, so the
        /// numbering does not follow curve families and range checks over families cannot be
        /// assumed.
        /// </summary>
        public const int Secp112r1 = 78;
        public const int Secp112r2 = 79;
        public const int Secp128r1 = 5;
        public const int Secp128r2 = 6;
        public const int Secp160k1 = 7;
        public const int Secp160r1 = 8;
        public const int Secp160r2 = 9;
        public const int Secp192k1 = 10;
        public const int Secp192r1 = 11;
        public const int Secp224k1 = 12;
        public const int Secp224r1 = 13;
        public const int Secp256k1 = 14;
        public const int Sect113r1 = 15;
        public const int Sect113r2 = 16;
        public const int Sect131r1 = 17;
        public const int Sect131r2 = 18;
        public const int Sect163k1 = 19;
        public const int Sect163r1 = 20;
        public const int Sect163r2 = 21;
        public const int Sect193r1 = 22;
        public const int Sect193r2 = 23;
        public const int Sect233k1 = 24;
        public const int Sect233r1 = 25;
        public const int Sect239k1 = 26;
        public const int Sect283k1 = 27;
        public const int Sect283r1 = 28;
        public const int Sect409k1 = 29;
        public const int Sect409r1 = 30;
        public const int Sect571k1 = 31;
        public const int Sect571r1 = 32;
        public const int Prime192v1 = 11;
        public const int Prime192v2 = 33;
        public const int Prime192v3 = 34;
        public const int Prime239v1 = 35;
        public const int Prime239v2 = 36;
        public const int Prime239v3 = 37;
        public const int Prime256v1 = 0;
        public const int C2pnb163v1 = 38;
        public const int C2pnb163v2 = 39;
        public const int C2pnb163v3 = 40;
        public const int C2pnb176w1 = 41;
        public const int C2tnb191v1 = 42;
        public const int C2tnb191v2 = 43;
        public const int C2tnb191v3 = 44;
        public const int C2onb191v4 = 45;
        public const int C2onb191v5 = 46;
        public const int C2pnb208w1 = 47;
        public const int C2tnb239v1 = 48;
        public const int C2tnb239v2 = 49;
        public const int C2tnb239v3 = 50;
        public const int C2onb239v4 = 51;
        public const int C2onb239v5 = 52;
        public const int C2pnb272w1 = 53;
        public const int C2pnb304w1 = 54;
        public const int C2tnb359v1 = 55;
        public const int C2pnb368w1 = 56;
        public const int C2tnb431r1 = 57;
        /// <summary>
        /// The NIST names add no new values; each reuses the id of a SEC curve, for example
        /// NistB163 is 21 like Sect163r2 and NistK163 is 19 like Sect163k1, so both names select
        /// the same CreateCurve case.
        /// </summary>
        public const int NistP192 = 11;
        public const int NistP224 = 13;
        public const int NistP256 = 0;
        public const int NistP384 = 1;
        public const int NistP521 = 2;
        public const int NistB163 = 21;
        public const int NistB233 = 25;
        public const int NistB283 = 28;
        public const int NistB409 = 30;
        public const int NistB571 = 32;
        public const int NistK163 = 19;
        public const int NistK233 = 24;
        public const int NistK283 = 27;
        public const int NistK409 = 29;
        public const int NistK571 = 31;
        public const int GostTest = 58;
        public const int CryptoProA = 59;
        public const int CryptoProB = 60;
        public const int CryptoProC = 61;
        public const int CryptoProXchA = 62;
        public const int CryptoProXchB = 63;
        public const int BrainpoolP160r1 = 64;
        public const int BrainpoolP160t1 = 65;
        public const int BrainpoolP192r1 = 66;
        public const int BrainpoolP192t1 = 67;
        public const int BrainpoolP224r1 = 68;
        public const int BrainpoolP224t1 = 69;
        public const int BrainpoolP256r1 = 70;
        public const int BrainpoolP256t1 = 71;
        public const int BrainpoolP320r1 = 72;
        public const int BrainpoolP320t1 = 73;
        public const int BrainpoolP384r1 = 74;
        public const int BrainpoolP384t1 = 75;
        public const int BrainpoolP512r1 = 76;
        public const int BrainpoolP512t1 = 77;
        public const int Curve25519 = 3;
        public const int Curve448 = 4;
        /// <summary>
        /// UnknownCurve and CurveCount are both 80; FindMatchingCurveId and LookupOid return 80
        /// when nothing matches, and IsValid uses CurveCount as its inclusive upper bound.
        /// </summary>
        public const int UnknownCurve = 80;
        public const int CurveCount = 80;

        #endregion Curve identifiers

        /// <summary>
        /// Leaves every array null and curveId at -1; CreateCurve uses this constructor, so
        /// building a curve never consults the registry while the static constructor is still
        /// filling it.
        /// </summary>
        public ECDomainParameters()
        {
        }

        /// <summary>
        /// Takes parameters as separate big-endian arrays and passes each through StringUtil._ecb
        /// before storing it. It cannot set FieldType, CurveOid, Cofactor or the reduction
        /// exponents, which keep their defaults unless FindMatchingCurveId finds a registered curve
        /// with the same prime, coefficients, generator and order; in that case CopyTo fills them
        /// in from that curve.
        /// </summary>
        public ECDomainParameters(byte[] prime, byte[] curveA, byte[] curveB, byte[] generatorX, byte[] generatorY,
            byte[] order, byte[] seed)
        {
            Prime = StringUtil._ecb(prime);
            CurveA = StringUtil._ecb(curveA);
            CurveB = StringUtil._ecb(curveB);
            GeneratorX = StringUtil._ecb(generatorX);
            GeneratorY = StringUtil._ecb(generatorY);
            Order = StringUtil._ecb(order);
            Seed = StringUtil._ecb(seed);
            // Runs last so the comparison sees every stored array. With curveId still -1 a full
            // scan always happens, and a match overwrites the arrays just stored with clones of
            // the registered curve's arrays.
            curveId = FindMatchingCurveId();
        }
       
        /// <summary>
        /// Copies every field into cp, cloning each array so later writes to one instance's arrays
        /// do not reach the other. A null array on this side leaves cp's array as it was rather
        /// than clearing it.
        /// </summary>
        protected void CopyTo (ECDomainParameters cp)
        {
            if (Prime != null)
            {
                cp.Prime = (byte[]) this.Prime.Clone();
            }
            if (CurveA != null)
            {
                cp.CurveA = (byte[]) this.CurveA.Clone();
            }
            if (CurveB != null)
            {
                cp.CurveB = (byte[]) this.CurveB.Clone();
            }
            if (GeneratorX != null)
            {
                cp.GeneratorX = (byte[]) this.GeneratorX.Clone();
            }
            if (GeneratorY != null)
            {
                cp.GeneratorY = (byte[]) this.GeneratorY.Clone();
            }
            if (Order != null)
            {
                cp.Order = (byte[]) this.Order.Clone();
            }
            if (Seed != null)
            {
                cp.Seed = (byte[]) this.Seed.Clone();
            }
            // Scalars are copied unconditionally, including curveId, so afterwards cp reports the
            // same id, field type and tag as this instance.
            cp.Cofactor = this.Cofactor;
            cp.reductionM = this.reductionM;
            cp.reductionK1 = this.reductionK1;
            cp.reductionK2 = this.reductionK2;
            cp.reductionK3 = this.reductionK3;
            cp.CurveOid = this.CurveOid;
            cp.FieldType = this.FieldType;
            cp.curveId = this.curveId;
        }

        /// <summary>
        /// Resolves the registry id once and caches it in curveId. The scan walks registry entries
        /// in the hashtable's enumeration order and stops at the first whose prime, coefficients,
        /// generator and order equal this instance's under SameParameters; that entry is then
        /// copied into this instance. Without a match the id becomes UnknownCurve (80), and every
        /// later call returns the cached value without scanning again, even if parameters changed
        /// meanwhile.
        /// </summary>
        public int FindMatchingCurveId()
        {
            if (curveId == -1)
            {
                // The enumerator comes from CoreUtilities over the shared table, so the order of
                // candidates is whatever that enumeration yields, not the registration order in
                // the static constructor.
                IEnumerator ek = CoreUtilities.GetDictionaryKeyEnumerator(curves);
                while (ek.MoveNext())
                {
                    // The static constructor stored the keys as int values, so this unboxing cast
                    // matches their type.
                    int t = (int)ek.Current;
                    // Each candidate is fetched by key rather than taken from a key-value pair,
                    // going through the same SyncGet accessor that GetCurve uses.
                    ECDomainParameters cp = (ECDomainParameters)CoreUtilities.SyncGet(curves, t);
                    if (SameParameters(cp, this))
                    {
                        // Copy first, then assign t: CopyTo also writes curveId from the
                        // registered curve, which the static constructor built with this same id,
                        // so both writes agree.
                        cp.CopyTo(this);
                        curveId = t;
                        return curveId;
                    }
                }
                // Stored so the failed scan is not repeated on later calls; IsValid still accepts
                // this value because it does not exceed CurveCount.
                curveId = UnknownCurve;
            }
            return curveId;
        }

        /// <summary>
        /// Returns the registry entry for id through CoreUtilities.SyncGet. Only the 23 ids
        /// registered by the static constructor are stored; for any other id, such as Sect163k1,
        /// build an instance with CreateCurve instead.
        /// </summary>
        public static ECDomainParameters GetCurve(int id)
        {
            return (ECDomainParameters)CoreUtilities.SyncGet(curves, id);
        }

        /// <summary>
        /// Applies one of the named-field tags: sets FieldType and loads the matching built-in
        /// prime or reduction polynomial through SetPrime, which for binary fields also derives
        /// reductionM and the K exponents from that polynomial. SetFieldType must run before
        /// SetPrime, since SetPrime extracts exponents only when FieldType already equals
        /// BinaryFieldType. NoCurveOid changes nothing but the stored tag; any other unlisted value
        /// throws CryptographicException before CurveOid is written, so the instance keeps its
        /// previous tag.
        /// </summary>
        public void SetCurveOid (int oid)
        {
            switch (oid)
            {
                // Also reached for ExplicitCurveOid and MinCurveOid, which share this value;
                // SetupPrimeField and SetupBinaryField rely on this case leaving Prime untouched.
                case NoCurveOid:
                    break;
                case P192CurveOid:
                    // The five P tags select prime fields; HexToBytes is called with minLength 0,
                    // so Prime gets exactly the byte length of the hex text.
                    SetFieldType(PrimeFieldType);
                    SetPrime(HexToBytes(P192Prime, false, 0));
                    break;
                case P224CurveOid:
                    SetFieldType(PrimeFieldType);
                    SetPrime(HexToBytes(P224Prime, false, 0));
                    break;
                case P256CurveOid:
                    SetFieldType(PrimeFieldType);
                    SetPrime(HexToBytes(P256Prime, false, 0));
                    break;
                case P384CurveOid:
                    SetFieldType(PrimeFieldType);
                    SetPrime(HexToBytes(P384Prime, false, 0));
                    break;
                case P521CurveOid:
                    SetFieldType(PrimeFieldType);
                    SetPrime(HexToBytes(P521Prime, false, 0));
                    break;
                case B163CurveOid:
                    // The five B tags select binary fields; SetPrime parses the polynomial and
                    // fills reductionM and the K fields, so these curves need no separate exponent
                    // calls.
                    SetFieldType(BinaryFieldType);
                    SetPrime(HexToBytes(B163Polynomial, false, 0));
                    break;
                case B233CurveOid:
                    SetFieldType(BinaryFieldType);
                    SetPrime(HexToBytes(B233Polynomial, false, 0));
                    break;
                case B283CurveOid:
                    SetFieldType(BinaryFieldType);
                    SetPrime(HexToBytes(B283Polynomial, false, 0));
                    break;
                case B409CurveOid:
                    SetFieldType(BinaryFieldType);
                    SetPrime(HexToBytes(B409Polynomial, false, 0));
                    break;
                case B571CurveOid:
                    SetFieldType(BinaryFieldType);
                    SetPrime(HexToBytes(B571Polynomial, false, 0));
                    break;
                // Unknown tags fail loudly here instead of leaving a field that GetFieldByteLength
                // and the point codecs would misread.
                default:
                    throw new CryptographicException("Unknown curve");
            }
            // Reached only for recognised tags, so after a successful call CurveOid holds
            // NoCurveOid or one of the ten named tags, all inside IsValid's range.
            CurveOid = oid;
        }

        /// <summary>
        /// Call it before SetPrime or the reduction setters, which read FieldType to decide whether
        /// to derive or rebuild the polynomial; changing it afterwards recomputes nothing already
        /// stored.
        /// </summary>
        public void SetFieldType (int type)
        {
            this.FieldType = type;
        }

        /// <summary>
        /// Stores the field degree m without a range check, unlike the K setters. For a binary
        /// field the polynomial in Prime is rebuilt at once, so during SetupBinaryField Prime is
        /// recomputed after each of the four setter calls and only the last result, with all
        /// exponents in place, is kept.
        /// </summary>
        public void SetReductionM(int m)
        {
            reductionM = m;
            // For a prime field or an unknown field type only the number is stored, and
            // GetFieldByteLength still uses it when the type is not PrimeFieldType.
            if (this.FieldType == BinaryFieldType)
            {
                UpdateBinaryPrime();
            }
        }

        /// <summary>
        /// A negative k returns before anything is stored, leaving the previous exponent and Prime
        /// unchanged; zero is accepted and is what CreateCurve passes for K2 and K3 when a curve
        /// defines a single K value.
        /// </summary>
        public void SetReductionK1(int k)
        {
            if (k < 0)
            {
                return;
            }

            this.reductionK1 = k;
            if (this.FieldType == BinaryFieldType)
            {
                UpdateBinaryPrime();
            }
        }

        /// <summary>
        /// Same rule as SetReductionK1: a negative value is ignored, zero is stored, and a binary
        /// field gets Prime rebuilt from all four exponents.
        /// </summary>
        public void SetReductionK2(int k)
        {
            if (k < 0)
            {
                return;
            }

            this.reductionK2 = k;
            if (this.FieldType == BinaryFieldType)
            {
                UpdateBinaryPrime();
            }
        }

        /// <summary>
        /// Same rule again; with SetupBinaryField this is the last setter called, so its rebuild of
        /// Prime is the one that remains.
        /// </summary>
        public void SetReductionK3(int k)
        {
            if (k < 0)
            {
                return;
            }

            this.reductionK3 = k;
            if (this.FieldType == BinaryFieldType)
            {
                UpdateBinaryPrime();
            }
        }

        /// <summary>
        /// Stores the prime or reduction polynomial after passing it through StringUtil._ecb. An
        /// empty result clears all four exponents and returns, so for a binary field
        /// GetFieldBitLength then gives 0 and GetFieldByteLength gives (0 + 7) &gt;&gt; 3 = 0. For
        /// a binary field the polynomial is parsed into a BigNumber2 and
        /// BinaryFieldOps.ExtractExponents recovers m and the K values. A prime field stores the
        /// bytes only; its bit length is computed on demand by BitLength.
        /// </summary>
        public void SetPrime(byte[] prime)
        {
            Prime = StringUtil._ecb(prime);
            // Prime is read after assignment, so the length check applies to the value
            // StringUtil._ecb returned, not to the argument.
            if (Prime.Length == 0)
            {
                reductionM = 0;
                reductionK1 = 0;
                reductionK2 = 0;
                reductionK3 = 0;
                return;
            }

            // FieldType must already be BinaryFieldType for this branch to run, which is why
            // SetCurveOid calls SetFieldType first.
            if (FieldType == BinaryFieldType)
            {
                BigNumber2 pfe = new BigNumber2();
                BigNumber2.FromBytes(Prime, pfe);
                // The one-element arrays act as in/out slots, each seeded with the current
                // exponent, so whatever ExtractExponents leaves unwritten keeps its old value when
                // copied back below.
                int[] ar = new int[1] { reductionM }
                ;
                int[] ch = new int[1] { reductionK1 }
                ;
                int[] co = new int[1] { reductionK2 }
                ;
                int[] cr = new int[1] { reductionK3 }
                ;
                // Receives the parsed polynomial and the four slots; the fields change only after
                // it returns, through the four assignments that follow.
                BinaryFieldOps.ExtractExponents(pfe, ar, ch, co, cr);
                reductionM = ar[0];
                reductionK1 = ch[0];
                reductionK2 = co[0];
                reductionK3 = cr[0];
            }
        }

        /// <summary>
        /// Binary fields report the degree m from reductionM rather than the bit length of the
        /// polynomial bytes; every other field type, including UnknownFieldType, counts the
        /// significant bits of Prime with BitLength.
        /// </summary>
        public int GetFieldBitLength ()
        {   
            if (FieldType == BinaryFieldType)
            {
                return reductionM;
            }
            // Leading zero bytes in Prime do not raise this value, whereas they do raise
            // GetFieldByteLength for a prime field.
            return BitLength(Prime);
        }

        /// <summary>
        /// Width of one coordinate in encoded points. A prime field uses the stored length of
        /// Prime, leading zero bytes included, which matches the padding SetCurveValues applied to
        /// A, B, Gx and Gy. Any other field type rounds m up to whole bytes: in C# + binds tighter
        /// than &gt;&gt;, so m = 163 gives (163 + 7) &gt;&gt; 3 = 21 and m = 233 gives 240 &gt;&gt;
        /// 3 = 30.
        /// </summary>
        public int GetFieldByteLength()
        {
            if (FieldType == PrimeFieldType)
            {
                return Prime.Length;
            }
            // Reached for UnknownFieldType as well, where reductionM is usually 0 and the width
            // becomes 0.
            return reductionM + 7 >> 3;
        }

        /// <summary>
        /// Checks that the instance has a resolved id, a known field type, a tag inside
        /// MinCurveOid..MaxCurveOid and non-empty core arrays. Curves built by CreateCurve pass the
        /// tag test because SetupPrimeField and SetupBinaryField store NoCurveOid, which equals
        /// MinCurveOid. Seed and Cofactor are not examined, and all six arrays must be non-null,
        /// since their Length is read directly.
        /// </summary>
        public bool IsValid ()
        {
            // The accepted range is 0 through 80 inclusive, so -1, the state before
            // FindMatchingCurveId or CreateCurve has run, fails here.
            if (curveId < 0 || curveId > CurveCount)
            {
                return false;
            }
            // OtherFieldType and UnknownFieldType both fail, even though the length methods give
            // them values.
            if (FieldType != PrimeFieldType && FieldType != BinaryFieldType)
            {
                return false;
            }
            // A default-constructed instance still holds 24576 from CurveIdP192 and fails here.
            if (CurveOid < MinCurveOid || CurveOid > MaxCurveOid)
            {
                return false;
            }
            // The arrays are tested for emptiness only, not for agreement with the field width.
            if (CurveA.Length == 0 || CurveB.Length == 0 || Prime.Length == 0 || Order.Length == 0 || GeneratorX.Length ==0 ||
                GeneratorY.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds Prime from the current exponents so the stored polynomial matches reductionM
        /// and the K values. The output is sized to the polynomial's own bit length rounded up to
        /// bytes: a 114-bit polynomial gives (114 + 7) / 8 = 15 bytes, and that length later
        /// becomes the padding width in SetCurveValues.
        /// </summary>
        private void UpdateBinaryPrime ()
        {
            BigNumber2 bpf = new BigNumber2();
            // All four exponents go in on every call, including zeros for exponents not yet set,
            // so intermediate rebuilds during SetupBinaryField may differ from the final
            // polynomial.
            BinaryFieldOps.SetTrinomialPolynomial(bpf, reductionM, reductionK1, reductionK2, reductionK3);
            // Integer division rounds up here because 7 is added first; exact multiples of 8 bits
            // gain no extra byte.
            int mfg = (BigNumber2.BitLength(bpf) + 7) / 8;
            Prime = BinaryFieldOps.ToByteArrayPadded(bpf, mfg);
        }

        /// <summary>
        /// Maps OID bytes to a curve id by testing each stored array in a fixed order with
        /// StringUtil.BytesMatch; the first match wins and no match gives UnknownCurve. Some arrays
        /// hold identical bytes: Prime192v1Oid equals Secp192r1Oid and Prime256v1Oid equals
        /// Secp256r1Oid, but each pair resolves to one id value, 11 and 0 respectively, so the
        /// order of those tests does not change the result.
        /// </summary>
        public static int LookupOid(byte[] oid)
        {
            // The twenty C2 arrays come first; they map to ids that CreateCurve has no case for,
            // so callers that build a curve from this result must expect its exception.
            if (StringUtil.BytesMatch(oid, C2pnb163v1Oid))
            {
                return C2pnb163v1;
            }
            if (StringUtil.BytesMatch(oid, C2pnb163v2Oid))
            {
                return C2pnb163v2;
            }
            if (StringUtil.BytesMatch(oid, C2pnb163v3Oid))
            {
                return C2pnb163v3;
            }
            if (StringUtil.BytesMatch(oid, C2pnb176w1Oid))
            {
                return C2pnb176w1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb191v1Oid))
            {
                return C2tnb191v1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb191v2Oid))
            {
                return C2tnb191v2;
            }
            if (StringUtil.BytesMatch(oid, C2tnb191v3Oid))
            {
                return C2tnb191v3;
            }
            if (StringUtil.BytesMatch(oid, C2onb191v4Oid))
            {
                return C2onb191v4;
            }
            if (StringUtil.BytesMatch(oid, C2onb191v5Oid))
            {
                return C2onb191v5;
            }
            if (StringUtil.BytesMatch(oid, C2pnb208w1Oid))
            {
                return C2pnb208w1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb239v1Oid))
            {
                return C2tnb239v1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb239v2Oid))
            {
                return C2tnb239v2;
            }
            if (StringUtil.BytesMatch(oid, C2tnb239v3Oid))
            {
                return C2tnb239v3;
            }
            if (StringUtil.BytesMatch(oid, C2onb239v4Oid))
            {
                return C2onb239v4;
            }
            if (StringUtil.BytesMatch(oid, C2onb239v5Oid))
            {
                return C2onb239v5;
            }
            if (StringUtil.BytesMatch(oid, C2pnb272w1Oid))
            {
                return C2pnb272w1;
            }
            if (StringUtil.BytesMatch(oid, C2pnb304w1Oid))
            {
                return C2pnb304w1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb359v1Oid))
            {
                return C2tnb359v1;
            }
            if (StringUtil.BytesMatch(oid, C2pnb368w1Oid))
            {
                return C2pnb368w1;
            }
            if (StringUtil.BytesMatch(oid, C2tnb431r1Oid))
            {
                return C2tnb431r1;
            }
            // Prime192v1Oid is tested before Secp192r1Oid; since both hold the same bytes and both
            // ids are 11, the later test for Secp192r1Oid is reached only for bytes that already
            // failed here.
            if (StringUtil.BytesMatch(oid, Prime192v1Oid))
            {
                return Prime192v1;
            }
            if (StringUtil.BytesMatch(oid, Prime192v2Oid))
            {
                return Prime192v2;
            }
            if (StringUtil.BytesMatch(oid, Prime192v3Oid))
            {
                return Prime192v3;
            }
            if (StringUtil.BytesMatch(oid, Prime239v1Oid))
            {
                return Prime239v1;
            }
            if (StringUtil.BytesMatch(oid, Prime239v2Oid))
            {
                return Prime239v2;
            }
            if (StringUtil.BytesMatch(oid, Prime239v3Oid))
            {
                return Prime239v3;
            }
            // Returns 0, the id shared with Secp256r1 and NistP256, so CreateCurve and GetCurve
            // treat the result as the P-256 curve.
            if (StringUtil.BytesMatch(oid, Prime256v1Oid))
            {
                return Prime256v1;
            }
            if (StringUtil.BytesMatch(oid, Secp112r1Oid))
            {
                return Secp112r1;
            }
            if (StringUtil.BytesMatch(oid, Secp112r2Oid))
            {
                return Secp112r2;
            }
            if (StringUtil.BytesMatch(oid, Secp128r1Oid))
            {
                return Secp128r1;
            }
            if (StringUtil.BytesMatch(oid, Secp128r2Oid))
            {
                return Secp128r2;
            }
            if (StringUtil.BytesMatch(oid, Secp160k1Oid))
            {
                return Secp160k1;
            }
            if (StringUtil.BytesMatch(oid, Secp160r1Oid))
            {
                return Secp160r1;
            }
            if (StringUtil.BytesMatch(oid, Secp160r2Oid))
            {
                return Secp160r2;
            }
            // Secp192r1Oid is tested before Secp192k1Oid although the id constants run the other
            // way; the arrays differ, so the order has no effect.
            if (StringUtil.BytesMatch(oid, Secp192r1Oid))
            {
                return Secp192r1;
            }
            if (StringUtil.BytesMatch(oid, Secp192k1Oid))
            {
                return Secp192k1;
            }
            if (StringUtil.BytesMatch(oid, Secp224k1Oid))
            {
                return Secp224k1;
            }
            if (StringUtil.BytesMatch(oid, Secp224r1Oid))
            {
                return Secp224r1;
            }
            if (StringUtil.BytesMatch(oid, Secp256r1Oid))
            {
                return Secp256r1;
            }
            if (StringUtil.BytesMatch(oid, Secp256k1Oid))
            {
                return Secp256k1;
            }
            // These two OIDs resolve to NistP384 and NistP521, and GetOidBytes maps those ids back
            // to the same arrays, so the round trip keeps the bytes.
            if (StringUtil.BytesMatch(oid, Secp384r1Oid))
            {
                return NistP384;
            }
            if (StringUtil.BytesMatch(oid, Secp521r1Oid))
            {
                return NistP521;
            }
            if (StringUtil.BytesMatch(oid, Sect113r1Oid))
            {
                return Sect113r1;
            }
            if (StringUtil.BytesMatch(oid, Sect113r2Oid))
            {
                return Sect113r2;
            }
            if (StringUtil.BytesMatch(oid, Sect131r1Oid))
            {
                return Sect131r1;
            }
            if (StringUtil.BytesMatch(oid, Sect131r2Oid))
            {
                return Sect131r2;
            }
            if (StringUtil.BytesMatch(oid, Sect163k1Oid))
            {
                return Sect163k1;
            }
            if (StringUtil.BytesMatch(oid, Sect163r1Oid))
            {
                return Sect163r1;
            }
            if (StringUtil.BytesMatch(oid, Sect163r2Oid))
            {
                return Sect163r2;
            }
            if (StringUtil.BytesMatch(oid, Sect193r1Oid))
            {
                return Sect193r1;
            }
            if (StringUtil.BytesMatch(oid, Sect193r2Oid))
            {
                return Sect193r2;
            }
            if (StringUtil.BytesMatch(oid, Sect233k1Oid))
            {
                return Sect233k1;
            }
            if (StringUtil.BytesMatch(oid, Sect233r1Oid))
            {
                return Sect233r1;
            }
            if (StringUtil.BytesMatch(oid, Sect239k1Oid))
            {
                return Sect239k1;
            }
            if (StringUtil.BytesMatch(oid, Sect283k1Oid))
            {
                return Sect283k1;
            }
            if (StringUtil.BytesMatch(oid, Sect283r1Oid))
            {
                return Sect283r1;
            }
            if (StringUtil.BytesMatch(oid, Sect409k1Oid))
            {
                return Sect409k1;
            }
            if (StringUtil.BytesMatch(oid, Sect409r1Oid))
            {
                return Sect409r1;
            }
            if (StringUtil.BytesMatch(oid, Sect571k1Oid))
            {
                return Sect571k1;
            }
            if (StringUtil.BytesMatch(oid, Sect571r1Oid))
            {
                return Sect571r1;
            }
            if (StringUtil.BytesMatch(oid, GostTestOid))
            {
                return GostTest;
            }
            if (StringUtil.BytesMatch(oid, CryptoProAOid))
            {
                return CryptoProA;
            }
            if (StringUtil.BytesMatch(oid, CryptoProBOid))
            {
                return CryptoProB;
            }
            if (StringUtil.BytesMatch(oid, CryptoProCOid))
            {
                return CryptoProC;
            }
            if (StringUtil.BytesMatch(oid, CryptoProXchAOid))
            {
                return CryptoProXchA;
            }
            if (StringUtil.BytesMatch(oid, CryptoProXchBOid))
            {
                return CryptoProXchB;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP160r1Oid))
            {
                return BrainpoolP160r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP160t1Oid))
            {
                return BrainpoolP160t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP192r1Oid))
            {
                return BrainpoolP192r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP192t1Oid))
            {
                return BrainpoolP192t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP224r1Oid))
            {
                return BrainpoolP224r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP224t1Oid))
            {
                return BrainpoolP224t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP256r1Oid))
            {
                return BrainpoolP256r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP256t1Oid))
            {
                return BrainpoolP256t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP320r1Oid))
            {
                return BrainpoolP320r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP320t1Oid))
            {
                return BrainpoolP320t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP384r1Oid))
            {
                return BrainpoolP384r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP384t1Oid))
            {
                return BrainpoolP384t1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP512r1Oid))
            {
                return BrainpoolP512r1;
            }
            if (StringUtil.BytesMatch(oid, BrainpoolP512t1Oid))
            {
                return BrainpoolP512t1;
            }
            // Curve25519Oid and Curve448Oid are the last tests; anything reaching the final return
            // matched none of the arrays above.
            if (StringUtil.BytesMatch(oid, Curve25519Oid))
            {
                return Curve25519;
            }
            if (StringUtil.BytesMatch(oid, Curve448Oid))
            {
                return Curve448;
            }
            // Returns 80, the same value FindMatchingCurveId caches for unmatched parameters, so
            // one sentinel covers both lookups.
            return UnknownCurve;
        }

        /// <summary>
        /// Inverse of LookupOid: returns the stored static array itself, not a copy, so callers
        /// must not write into it or later lookups would compare against the changed bytes. Ids
        /// without a case, including UnknownCurve, give null. Prime192v1 has no case of its own
        /// because it shares 11 with Secp192r1, whose array holds the same bytes; Prime256v1 is
        /// likewise served by the Secp256r1 case.
        /// </summary>
        public static byte[] GetOidBytes(int id)
        {
            switch (id)
            {
                // Case order here follows the SEC names, not the id values; a switch on constants
                // does not depend on order.
                case Secp112r1:
                    return Secp112r1Oid;
                case Secp112r2:
                    return Secp112r2Oid;
                case Secp128r1:
                    return Secp128r1Oid;
                case Secp128r2:
                    return Secp128r2Oid;
                case Secp160k1:
                    return Secp160k1Oid;
                case Secp160r1:
                    return Secp160r1Oid;
                case Secp160r2:
                    return Secp160r2Oid;
                case Secp192k1:
                    return Secp192k1Oid;
                case Secp192r1:
                    return Secp192r1Oid;
                case Secp224k1:
                    return Secp224k1Oid;
                case Secp224r1:
                    return Secp224r1Oid;
                case Secp256k1:
                    return Secp256k1Oid;
                case Secp256r1:
                    return Secp256r1Oid;
                // The NIST ids select the secp384r1 and secp521r1 arrays, mirroring the two tests
                // in LookupOid.
                case NistP384:
                    return Secp384r1Oid;
                case NistP521:
                    return Secp521r1Oid;
                case Sect113r1:
                    return Sect113r1Oid;
                case Sect113r2:
                    return Sect113r2Oid;
                case Sect131r1:
                    return Sect131r1Oid;
                case Sect131r2:
                    return Sect131r2Oid;
                case Sect163k1:
                    return Sect163k1Oid;
                case Sect163r1:
                    return Sect163r1Oid;
                case Sect163r2:
                    return Sect163r2Oid;
                case Sect193r1:
                    return Sect193r1Oid;
                case Sect193r2:
                    return Sect193r2Oid;
                case Sect233k1:
                    return Sect233k1Oid;
                case Sect233r1:
                    return Sect233r1Oid;
                case Sect239k1:
                    return Sect239k1Oid;
                case Sect283k1:
                    return Sect283k1Oid;
                case Sect283r1:
                    return Sect283r1Oid;
                case Sect409k1:
                    return Sect409k1Oid;
                case Sect409r1:
                    return Sect409r1Oid;
                case Sect571k1:
                    return Sect571k1Oid;
                case Sect571r1:
                    return Sect571r1Oid;
                case Prime192v2:
                    return Prime192v2Oid;
                case Prime192v3:
                    return Prime192v3Oid;
                case Prime239v1:
                    return Prime239v1Oid;
                case Prime239v2:
                    return Prime239v2Oid;
                case Prime239v3:
                    return Prime239v3Oid;
                case C2pnb163v1:
                    return C2pnb163v1Oid;
                case C2pnb163v2:
                    return C2pnb163v2Oid;
                case C2pnb163v3:
                    return C2pnb163v3Oid;
                case C2pnb176w1:
                    return C2pnb176w1Oid;
                case C2tnb191v1:
                    return C2tnb191v1Oid;
                case C2tnb191v2:
                    return C2tnb191v2Oid;
                case C2tnb191v3:
                    return C2tnb191v3Oid;
                case C2onb191v4:
                    return C2onb191v4Oid;
                case C2onb191v5:
                    return C2onb191v5Oid;
                case C2pnb208w1:
                    return C2pnb208w1Oid;
                case C2tnb239v1:
                    return C2tnb239v1Oid;
                case C2tnb239v2:
                    return C2tnb239v2Oid;
                case C2tnb239v3:
                    return C2tnb239v3Oid;
                case C2onb239v4:
                    return C2onb239v4Oid;
                case C2onb239v5:
                    return C2onb239v5Oid;
                case C2pnb272w1:
                    return C2pnb272w1Oid;
                case C2pnb304w1:
                    return C2pnb304w1Oid;
                case C2tnb359v1:
                    return C2tnb359v1Oid;
                case C2pnb368w1:
                    return C2pnb368w1Oid;
                case C2tnb431r1:
                    return C2tnb431r1Oid;
                case GostTest:
                    return GostTestOid;
                case CryptoProA:
                    return CryptoProAOid;
                case CryptoProB:
                    return CryptoProBOid;
                case CryptoProC:
                    return CryptoProCOid;
                case CryptoProXchA:
                    return CryptoProXchAOid;
                case CryptoProXchB:
                    return CryptoProXchBOid;
                case BrainpoolP160r1:
                    return BrainpoolP160r1Oid;
                case BrainpoolP160t1:
                    return BrainpoolP160t1Oid;
                case BrainpoolP192r1:
                    return BrainpoolP192r1Oid;
                case BrainpoolP192t1:
                    return BrainpoolP192t1Oid;
                case BrainpoolP224r1:
                    return BrainpoolP224r1Oid;
                case BrainpoolP224t1:
                    return BrainpoolP224t1Oid;
                case BrainpoolP256r1:
                    return BrainpoolP256r1Oid;
                case BrainpoolP256t1:
                    return BrainpoolP256t1Oid;
                case BrainpoolP320r1:
                    return BrainpoolP320r1Oid;
                case BrainpoolP320t1:
                    return BrainpoolP320t1Oid;
                case BrainpoolP384r1:
                    return BrainpoolP384r1Oid;
                case BrainpoolP384t1:
                    return BrainpoolP384t1Oid;
                case BrainpoolP512r1:
                    return BrainpoolP512r1Oid;
                case BrainpoolP512t1:
                    return BrainpoolP512t1Oid;
                case Curve25519:
                    return Curve25519Oid;
                case Curve448:
                    return Curve448Oid;
                // Null tells the caller the id has no encoded identifier here; the caller must
                // check for it before using the bytes.
                default:
                    return null;
            }
        }

        /*
         * Encodes the point (x, y) on the curve defined by 'domain'
         */
        public static byte[] EncodePoint(byte[] x, byte[] y, ECDomainParameters domain,
            bool compressed, bool hybrid)
        {
            // Builds the encoded form of (x, y): a type byte followed by x and, unless the point
            // is compressed without hybrid, by y, each right-aligned in a slot of
            // GetFieldByteLength bytes. A null domain throws before any length is read.
            if (domain == null)
            {
                // Thrown as CryptographicException like the other failures here, so callers can
                // catch one exception type for every rejected input.
                throw new CryptographicException("Invalid domain parameters");
            }

            int fieldLength = domain.GetFieldByteLength();
            int xLength = x.Length;
            int yLength = y.Length;
            // Coordinates must be 1 to fieldLength bytes: for a 32-byte field a 31-byte x is
            // accepted and padded, while a 33-byte x throws even if its first byte is zero,
            // because nothing is trimmed.
            if (xLength <= 0 || yLength <= 0 || xLength > fieldLength || yLength > fieldLength)
            {
                throw new CryptographicException("Invalid point");
            }

            int totalLength;
            // Non-short-circuit | on bools gives the same truth value as ||. Uncompressed and
            // hybrid forms both carry y, so they need 1 + 2 * fieldLength bytes, 65 for a 32-byte
            // field, while plain compressed needs 33.
            if (!compressed | hybrid)
            {
                totalLength = 1 + (fieldLength << 1);
            }
            else
            {
                totalLength = 1 + fieldLength;
            }

            int prefix;
            // The low bit of the prefix is the selector DecodePoint later hands to its solver as
            // type - 2. For a prime field it is the parity of y, read from the last byte because
            // the array is big-endian; for a binary field BinaryFieldOps.ComputeTraceBit derives
            // it from x, y, the polynomial and the CurveOid tag.
            if (compressed)
            {
                if (domain.FieldType == PrimeFieldType)
                {
                    // Only the least significant bit of the final byte matters, so leading padding
                    // in y does not affect it.
                    prefix = y[yLength - 1] & 1;
                }
                else if (domain.FieldType == BinaryFieldType)
                {
                    BigNumber2 pem = new BigNumber2();
                    BigNumber2 ppe = new BigNumber2();
                    BigNumber2 pae = new BigNumber2();
                    BigNumber2.FromBytes(x, pem);
                    BigNumber2.FromBytes(y, ppe);
                    BigNumber2.FromBytes(domain.Prime, pae);
                    // The polynomial comes from domain.Prime, so a binary domain must have its
                    // Prime rebuilt or loaded before points are encoded.
                    prefix = BinaryFieldOps.ComputeTraceBit(pem, ppe, pae, domain.CurveOid);
                }
                else
                {
                    // An instance left at UnknownFieldType or OtherFieldType cannot be compressed
                    // and fails here, after the length checks already passed.
                    throw new CryptographicException("Unsupported domain parameters");
                }
            }
            else
            {
                // Uncompressed output carries no selector; the value is overwritten below anyway.
                prefix = 0;
            }
            // Final type byte: 4 for uncompressed whatever hybrid says, 2 or 3 for compressed, 6
            // or 7 for hybrid compressed. Example: a prime-field point with odd y, compressed and
            // not hybrid, gets 1 + 2 = 3.
            if (!compressed)
            {
                prefix = 4;
            }
            else if (!hybrid)
            {
                // Adding to the selector bit keeps it as the low bit, so 2 means selector 0 and 3
                // means selector 1.
                prefix += 2;
            }
            else
            {
                // Same pattern with base 6, giving 6 or 7; DecodePoint treats these as full-length
                // encodings.
                prefix += 6;
            }

            // A new byte array starts zeroed in C#, so the padding before each coordinate is zero
            // whatever the loops below cover.
            byte[] result = new byte[totalLength];
            result[0] = (byte)prefix;
            int index = 1;
            for (; index < fieldLength - xLength; index++)
            {
                result[index] = 0;
            }
            // x ends at offset fieldLength, so its slot is bytes 1 through fieldLength; with
            // fieldLength 32 and xLength 31 the copy starts at index 2 and index 1 stays zero.
            Array.Copy(x, 0, result, 1 + fieldLength - xLength, xLength);
            // y fills the second slot and ends at the last byte; its start, totalLength - yLength,
            // equals 1 + 2 * fieldLength - yLength. Plain compressed output stops after x.
            if (!compressed | hybrid)
            {
                index = 1;
                for (; index <= fieldLength - yLength; index++)
                {
                    result[fieldLength + index] = 0;
                }
                Array.Copy(y, 0, result, totalLength - yLength, yLength);
            }
            return result;
        }

        /// <summary>
        /// Reverses EncodePoint for length bytes of data starting at offset, returning false rather
        /// than throwing for an unknown type byte or a length that does not fit the field width.
        /// The outputs are one-element arrays: the full-length branch copies into xOut[0] and
        /// yOut[0], so those must already hold arrays of at least fieldLength bytes, whereas the
        /// compressed branches and the type-0 case replace them with new or shared arrays.
        /// </summary>
        public static bool DecodePoint(byte[] data, int offset, int length, ECDomainParameters domain,
            byte[][] xOut, byte[][] yOut)
        {
            // Computed before any input check, so domain must be non-null even when the input is
            // rejected afterwards.
            int fieldLength = domain.GetFieldByteLength();
            // An empty range cannot hold the type byte and is rejected before data is indexed.
            if (length < 1)
            {
                return false;
            }

            byte type = data[offset];
            // Type 0 yields empty coordinates; both outputs get the same shared zero-length array,
            // and no further bytes are inspected or required.
            if (type == 0)
            {
                xOut[0] = emptyBytes;
                yOut[0] = emptyBytes;
                return true;
            }
            // Full-length types share one branch; everything else goes to the default branch,
            // which accepts only 2 and 3.
            switch (type)
            {
                case 4:
                case 6:
                case 7:
                    {
                        // Types 4, 6 and 7 carry both coordinates, so the length is one type byte
                        // plus two equal halves and must be odd: for a 32-byte field only 65
                        // passes.
                        if ((length & 1) != 1)
                        {
                            return false;
                        }
                        // Subtraction binds before the shift, so 65 gives (65 - 1) >> 1 = 32,
                        // which must equal fieldLength exactly; shorter coordinates are never
                        // accepted here.
                        int coordLength = length - 1 >> 1;
                        if (coordLength != fieldLength)
                        {
                            return false;
                        }
                        // x comes from the first half after the type byte and y from the second;
                        // the hybrid types are handled the same way as type 4 in this branch.
                        Array.Copy(data, offset + 1, xOut[0], 0, fieldLength);
                        Array.Copy(data, offset + fieldLength + 1, yOut[0], 0, fieldLength);
                        return true;
                    }
                default:
                    {
                        // Types 1, 5 and anything above 7 return false here; 2 and 3 continue into
                        // the compressed handling.
                        if (type != 2)
                        {
                            if (type != 3)
                            {
                                return false;
                            }
                        }
                        {
                            // Compressed input is the type byte plus x alone: for a 32-byte field
                            // the length must be 33.
                            int coordLength = length - 1;
                            if (coordLength != fieldLength)
                            {
                                return false;
                            }
                            // Prime field: modulus, A, B and x are loaded as BigNumber2 values
                            // sized to the modulus, then SolveQuadraticRoot computes y from x;
                            // type - 2 turns the type byte into the 0 or 1 selector EncodePoint
                            // stored in the prefix's low bit.
                            if (domain.FieldType == PrimeFieldType)
                            {
                                BigNumber2 pael = new BigNumber2();
                                BigNumber2 pet1 = new BigNumber2();
                                BigNumber2 pet2 = new BigNumber2();
                                BigNumber2 pet3 = new BigNumber2();
                                BigNumber2 pet4 = new BigNumber2();
                                // The modulus is loaded first with no template and then serves as
                                // the template, so A, B and x share its word length.
                                LoadBigNumber(domain.Prime, null, ref pael);
                                LoadBigNumber(domain.CurveA, pael, ref pet3);
                                LoadBigNumber(domain.CurveB, pael, ref pet4);
                                // x is copied out of data because LoadBigNumber reads from index 0
                                // of its array; the same copy is returned later in a new xOut
                                // array.
                                byte[] xBytes = new byte[coordLength];
                                Array.Copy(data, offset + 1, xBytes, 0, fieldLength);
                                LoadBigNumber(xBytes, pael, ref pet1);
                                // The CurveOid tag is passed along, so a domain built with a named
                                // tag and one built with NoCurveOid reach the solver with
                                // different tags.
                                if (BinaryFieldOps.SolveQuadraticRoot(type - 2, pet1, pet3, pet4, pael,
                                    domain.CurveOid, ref pet2))
                                {
                                    // On success both outputs are replaced by fresh arrays of
                                    // fieldLength bytes, y padded to that width.
                                    yOut[0] = BinaryFieldOps.ToByteArrayPadded(pet2, fieldLength);
                                    xOut[0] = new byte[fieldLength];
                                    Array.Copy(xBytes, 0, xOut[0], 0, fieldLength);
                                    return true;
                                }
                                // Solver failure, meaning no y was produced for this x, is
                                // reported as false with the outputs left untouched.
                                return false;
                            }
                            else if (domain.FieldType == BinaryFieldType)
                            {
                                // Binary field: the same steps, with the reduction polynomial as
                                // template and SolveQuadraticPair as solver, again given the
                                // selector and the CurveOid tag.
                                BigNumber2 pepl = new BigNumber2();
                                BigNumber2 pet1 = new BigNumber2();
                                BigNumber2 pet2 = new BigNumber2();
                                BigNumber2 pet3 = new BigNumber2();
                                BigNumber2 pet4 = new BigNumber2();
                                LoadBigNumber(domain.Prime, null, ref pepl);
                                LoadBigNumber(domain.CurveA, pepl, ref pet3);
                                LoadBigNumber(domain.CurveB, pepl, ref pet4);
                                byte[] xBytes = new byte[fieldLength];
                                Array.Copy(data, offset + 1, xBytes, 0, fieldLength);
                                LoadBigNumber(xBytes, pepl, ref pet1);
                                // The result lands in pet2 through ref, exactly as in the prime
                                // branch, so both branches finish with identical output handling.
                                if (BinaryFieldOps.SolveQuadraticPair(type - 2, pet1, pet3, pet4, pepl,
                                    domain.CurveOid, ref pet2))
                                {
                                    yOut[0] = BinaryFieldOps.ToByteArrayPadded(pet2, fieldLength);
                                    xOut[0] = new byte[fieldLength];
                                    Array.Copy(xBytes, 0, xOut[0], 0, fieldLength);
                                    return true;
                                }
                                return false;
                            }
                        }
                        // A field type other than prime or binary ends the compressed case without
                        // a result and falls through to false.
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Parses data into target through BigNumber2.FromBytesRange and, when a template is given,
        /// extends target to the template's word count by zeroing the extra words and setting
        /// Length. DecodePoint uses this so operands and modulus have one common word length;
        /// target.Words must already have room for template.Length entries. The method never
        /// assigns target itself, so the caller's object is filled in place.
        /// </summary>
        public static void LoadBigNumber(byte[] data, BigNumber2 template, ref BigNumber2 target)
        {
            // The whole array is parsed, leading zero bytes included.
            BigNumber2.FromBytesRange(data, 0, data.Length, target);
            if (template != null)
            {
                // Words beyond the parsed value may hold leftovers, so each is cleared before
                // Length is widened to cover them.
                for (int d = target.Length; d < template.Length; d++)
                {
                    target.Words[d] = 0;
                }
                // Afterwards target.Length equals template.Length whatever the parsed length was.
                target.Length = template.Length;
            }
        }

        /// <summary>
        /// Builds a fresh, unregistered instance for a curve id. Each case first fixes the field by
        /// one of three routes: SetupPrimeField with an explicit prime, SetCurveOid with a named
        /// tag that supplies the built-in prime or polynomial, or SetupBinaryField with the degree
        /// and K exponents. SetCurveValues then loads coefficients, order, cofactor, generator and
        /// seed at widths taken from the prime just set. Ids without a case, such as Prime192v2,
        /// the Prime239 ids and all C2 ids, throw CryptographicException.
        /// </summary>
        public static ECDomainParameters CreateCurve(int id)
        {
            // Starts from the parameterless constructor, so no registry match is attempted and
            // curveId stays -1 until the end.
            ECDomainParameters curve = new ECDomainParameters();
            switch (id)
            {
                case Secp112r1:
                    // Secp112r1 and Secp112r2 share one prime, whose 14-byte length sets the width
                    // of A, B, Gx and Gy.
                    SetupPrimeField(curve, Secp112Prime);
                    SetCurveValues(curve, Secp112r1A, Secp112r1B, Secp112r1Order, Secp112r1Cofactor, Secp112r1Gx, Secp112r1Gy, Secp112r1Seed);
                    break;
                case Secp112r2:
                    SetupPrimeField(curve, Secp112Prime);
                    SetCurveValues(curve, Secp112r2A, Secp112r2B, Secp112r2Order, Secp112r2Cofactor, Secp112r2Gx, Secp112r2Gy, Secp112r2Seed);
                    break;
                case Secp128r1:
                    SetupPrimeField(curve, Secp128Prime);
                    SetCurveValues(curve, Secp128r1A, Secp128r1B, Secp128r1Order, Secp128r1Cofactor, Secp128r1Gx, Secp128r1Gy, Secp128r1Seed);
                    break;
                case Secp128r2:
                    SetupPrimeField(curve, Secp128Prime);
                    SetCurveValues(curve, Secp128r2A, Secp128r2B, Secp128r2Order, Secp128r2Cofactor, Secp128r2Gx, Secp128r2Gy, Secp128r2Seed);
                    break;
                case Secp160k1:
                    SetupPrimeField(curve, Secp160Prime);
                    // The k curves pass null as the seed, so Seed stays null on these instances.
                    SetCurveValues(curve, Secp160k1A, Secp160k1B, Secp160k1Order, Secp160k1Cofactor, Secp160k1Gx, Secp160k1Gy, null);
                    break;
                case Secp160r1:
                    SetupPrimeField(curve, Secp160r1Prime);
                    SetCurveValues(curve, Secp160r1A, Secp160r1B, Secp160r1Order, Secp160r1Cofactor, Secp160r1Gx, Secp160r1Gy, Secp160r1Seed);
                    break;
                case Secp160r2:
                    SetupPrimeField(curve, Secp160Prime);
                    SetCurveValues(curve, Secp160r2A, Secp160r2B, Secp160r2Order, Secp160r2Cofactor, Secp160r2Gx, Secp160r2Gy, Secp160r2Seed);
                    break;
                case Secp192k1:
                    SetupPrimeField(curve, Secp192k1Prime);
                    SetCurveValues(curve, Secp192k1A, Secp192k1B, Secp192k1Order, Secp192k1Cofactor, Secp192k1Gx, Secp192k1Gy, null);
                    break;
                case Secp192r1:
                    // The NIST prime curves go through SetCurveOid, so CurveOid holds a named tag
                    // instead of NoCurveOid, and FieldType and Prime come from the built-in prime
                    // for that tag.
                    curve.SetCurveOid(P192CurveOid);
                    SetCurveValues(curve, Secp192r1A, Secp192r1B, Secp192r1Order, Secp192r1Cofactor, Secp192r1Gx, Secp192r1Gy, Secp192r1Seed);
                    break;
                case Secp224k1:
                    SetupPrimeField(curve, Secp224k1Prime);
                    SetCurveValues(curve, Secp224k1A, Secp224k1B, Secp224k1Order, Secp224k1Cofactor, Secp224k1Gx, Secp224k1Gy, null);
                    break;
                case Secp224r1:
                    curve.SetCurveOid(P224CurveOid);
                    SetCurveValues(curve, Secp224r1A, Secp224r1B, Secp224r1Order, Secp224r1Cofactor, Secp224r1Gx, Secp224r1Gy, Secp224r1Seed);
                    break;
                case Secp256k1:
                    SetupPrimeField(curve, Secp256k1Prime);
                    SetCurveValues(curve, Secp256k1A, Secp256k1B, Secp256k1Order, Secp256k1Cofactor, Secp256k1Gx, Secp256k1Gy, null);
                    break;
                case Secp256r1:
                    curve.SetCurveOid(P256CurveOid);
                    SetCurveValues(curve, P256A, P256B, P256Order, P256Cofactor, P256Gx, P256Gy, P256Seed);
                    break;
                case NistP384:
                    curve.SetCurveOid(P384CurveOid);
                    SetCurveValues(curve, P384A, P384B, P384Order, P384Cofactor, P384Gx, P384Gy, P384Seed);
                    break;
                case NistP521:
                    curve.SetCurveOid(P521CurveOid);
                    SetCurveValues(curve, P521A, P521B, P521Order, P521Cofactor, P521Gx, P521Gy, P521Seed);
                    break;
                case Sect113r1:
                    // Curves with one K value pass 0 for K2 and K3; the setters accept zeros, and
                    // the polynomial is rebuilt from m, K and the two zeros.
                    SetupBinaryField(curve, 113, Sect113r1K, 0, 0);
                    SetCurveValues(curve, Sect113r1A, Sect113r1B, Sect113r1Order, Sect113r1Cofactor, Sect113r1Gx, Sect113r1Gy, Sect113r1Seed);
                    break;
                case Sect113r2:
                    SetupBinaryField(curve, 113, Sect113r2K, 0, 0);
                    SetCurveValues(curve, Sect113r2A, Sect113r2B, Sect113r2Order, Sect113r2Cofactor, Sect113r2Gx, Sect113r2Gy, Sect113r2Seed);
                    break;
                case Sect131r1:
                    // Three middle exponents, set in the order K1, K2, K3; Prime is rebuilt after
                    // each setter and is complete only after the last.
                    SetupBinaryField(curve, 131, Sect131r1K1, Sect131r1K2, Sect131r1K3);
                    SetCurveValues(curve, Sect131r1A, Sect131r1B, Sect131r1Order, Sect131r1Cofactor, Sect131r1Gx, Sect131r1Gy, Sect131r1Seed);
                    break;
                case Sect131r2:
                    SetupBinaryField(curve, 131, Sect131r2K1, Sect131r2K2, Sect131r2K3);
                    SetCurveValues(curve, Sect131r2A, Sect131r2B, Sect131r2Order, Sect131r2Cofactor, Sect131r2Gx, Sect131r2Gy, Sect131r2Seed);
                    break;
                case Sect163k1:
                    // The three sect163 curves share B163CurveOid, so their field and exponents
                    // come from B163Polynomial through SetPrime.
                    curve.SetCurveOid(B163CurveOid);
                    SetCurveValues(curve, Sect163k1A, Sect163k1B, Sect163k1Order, Sect163k1Cofactor, Sect163k1Gx, Sect163k1Gy, null);
                    break;
                case Sect163r1:
                    curve.SetCurveOid(B163CurveOid);
                    SetCurveValues(curve, Sect163r1A, Sect163r1B, Sect163r1Order, Sect163r1Cofactor, Sect163r1Gx, Sect163r1Gy, Sect163r1Seed);
                    break;
                case Sect163r2:
                    curve.SetCurveOid(B163CurveOid);
                    SetCurveValues(curve, Sect163r2A, Sect163r2B, Sect163r2Order, Sect163r2Cofactor, Sect163r2Gx, Sect163r2Gy, Sect163r2Seed);
                    break;
                case Sect193r1:
                    SetupBinaryField(curve, 193, Sect193r1K, 0, 0);
                    SetCurveValues(curve, Sect193r1A, Sect193r1B, Sect193r1Order, Sect193r1Cofactor, Sect193r1Gx, Sect193r1Gy, Sect193r1Seed);
                    break;
                case Sect193r2:
                    SetupBinaryField(curve, 193, Sect193r2K, 0, 0);
                    SetCurveValues(curve, Sect193r2A, Sect193r2B, Sect193r2Order, Sect193r2Cofactor, Sect193r2Gx, Sect193r2Gy, Sect193r2Seed);
                    break;
                case Sect233k1:
                    curve.SetCurveOid(B233CurveOid);
                    SetCurveValues(curve, Sect233k1A, Sect233k1B, Sect233k1Order, Sect233k1Cofactor, Sect233k1Gx, Sect233k1Gy, null);
                    break;
                case Sect233r1:
                    curve.SetCurveOid(B233CurveOid);
                    SetCurveValues(curve, Sect233r1A, Sect233r1B, Sect233r1Order, Sect233r1Cofactor, Sect233r1Gx, Sect233r1Gy, Sect233r1Seed);
                    break;
                case Sect239k1:
                    SetupBinaryField(curve, 239, Sect239k1K, 0, 0);
                    SetCurveValues(curve, Sect239k1A, Sect239k1B, Sect239k1Order, Sect239k1Cofactor, Sect239k1Gx, Sect239k1Gy, null);
                    break;
                case Sect283k1:
                    curve.SetCurveOid(B283CurveOid);
                    SetCurveValues(curve, Sect283k1A, Sect283k1B, Sect283k1Order, Sect283k1Cofactor, Sect283k1Gx, Sect283k1Gy, null);
                    break;
                case Sect283r1:
                    curve.SetCurveOid(B283CurveOid);
                    SetCurveValues(curve, Sect283r1A, Sect283r1B, Sect283r1Order, Sect283r1Cofactor, Sect283r1Gx, Sect283r1Gy, Sect283r1Seed);
                    break;
                case Sect409k1:
                    curve.SetCurveOid(B409CurveOid);
                    SetCurveValues(curve, Sect409k1A, Sect409k1B, Sect409k1Order, Sect409k1Cofactor, Sect409k1Gx, Sect409k1Gy, null);
                    break;
                case Sect409r1:
                    curve.SetCurveOid(B409CurveOid);
                    SetCurveValues(curve, Sect409r1A, Sect409r1B, Sect409r1Order, Sect409r1Cofactor, Sect409r1Gx, Sect409r1Gy, Sect409r1Seed);
                    break;
                case Sect571k1:
                    curve.SetCurveOid(B571CurveOid);
                    SetCurveValues(curve, Sect571k1A, Sect571k1B, Sect571k1Order, Sect571k1Cofactor, Sect571k1Gx, Sect571k1Gy, null);
                    break;
                case Sect571r1:
                    curve.SetCurveOid(B571CurveOid);
                    SetCurveValues(curve, Sect571r1A, Sect571r1B, Sect571r1Order, Sect571r1Cofactor, Sect571r1Gx, Sect571r1Gy, Sect571r1Seed);
                    break;
                case GostTest:
                    SetupPrimeField(curve, GostTestPrime);
                    // The GOST and CryptoPro cases give the cofactor as the literal 2 and pass no
                    // seed.
                    SetCurveValues(curve, GostTestA, GostTestB, GostTestOrder, 2, GostTestGx, GostTestGy, null);
                    break;
                case CryptoProA:
                    SetupPrimeField(curve, CryptoProAPrime);
                    SetCurveValues(curve, CryptoProACoeffA, CryptoProACoeffB, CryptoProAOrder, 2, CryptoProAGx, CryptoProAGy, null);
                    break;
                case CryptoProB:
                    SetupPrimeField(curve, CryptoProBPrime);
                    SetCurveValues(curve, CryptoProBCoeffA, CryptoProBCoeffB, CryptoProBOrder, 2, CryptoProBGx, CryptoProBGy, null);
                    break;
                case CryptoProC:
                    SetupPrimeField(curve, CryptoProCPrime);
                    SetCurveValues(curve, CryptoProCCoeffA, CryptoProCCoeffB, CryptoProCOrder, 2, CryptoProCGx, CryptoProCGy, null);
                    break;
                case CryptoProXchA:
                    SetupPrimeField(curve, CryptoProXchAPrime);
                    SetCurveValues(curve, CryptoProXchACoeffA, CryptoProXchACoeffB, CryptoProXchAOrder, 2, CryptoProXchAGx, CryptoProXchAGy, null);
                    break;
                case CryptoProXchB:
                    SetupPrimeField(curve, CryptoProXchBPrime);
                    SetCurveValues(curve, CryptoProXchBCoeffA, CryptoProXchBCoeffB, CryptoProXchBOrder, 2, CryptoProXchBGx, CryptoProXchBGy, null);
                    break;
                case BrainpoolP160r1:
                    SetupPrimeField(curve, BrainpoolP160r1Prime);
                    SetCurveValues(curve, BrainpoolP160r1A, BrainpoolP160r1B, BrainpoolP160r1Order, BrainpoolP160r1Cofactor, BrainpoolP160r1Gx, BrainpoolP160r1Gy, null);
                    break;
                case BrainpoolP160t1:
                    SetupPrimeField(curve, BrainpoolP160t1Prime);
                    SetCurveValues(curve, BrainpoolP160t1A, BrainpoolP160t1B, BrainpoolP160t1Order, BrainpoolP160t1Cofactor, BrainpoolP160t1Gx, BrainpoolP160t1Gy, null);
                    break;
                case BrainpoolP192r1:
                    SetupPrimeField(curve, BrainpoolP192r1Prime);
                    SetCurveValues(curve, BrainpoolP192r1A, BrainpoolP192r1B, BrainpoolP192r1Order, BrainpoolP192r1Cofactor, BrainpoolP192r1Gx, BrainpoolP192r1Gy, null);
                    break;
                case BrainpoolP192t1:
                    SetupPrimeField(curve, BrainpoolP192t1Prime);
                    SetCurveValues(curve, BrainpoolP192t1A, BrainpoolP192t1B, BrainpoolP192t1Order, BrainpoolP192t1Cofactor, BrainpoolP192t1Gx, BrainpoolP192t1Gy, null);
                    break;
                case BrainpoolP224r1:
                    SetupPrimeField(curve, BrainpoolP224r1Prime);
                    SetCurveValues(curve, BrainpoolP224r1A, BrainpoolP224r1B, BrainpoolP224r1Order, BrainpoolP224r1Cofactor, BrainpoolP224r1Gx, BrainpoolP224r1Gy, null);
                    break;
                case BrainpoolP224t1:
                    SetupPrimeField(curve, BrainpoolP224t1Prime);
                    SetCurveValues(curve, BrainpoolP224t1A, BrainpoolP224t1B, BrainpoolP224t1Order, BrainpoolP224t1Cofactor, BrainpoolP224t1Gx, BrainpoolP224t1Gy, null);
                    break;
                case BrainpoolP256r1:
                    SetupPrimeField(curve, BrainpoolP256r1Prime);
                    SetCurveValues(curve, BrainpoolP256r1A, BrainpoolP256r1B, BrainpoolP256r1Order, BrainpoolP256r1Cofactor, BrainpoolP256r1Gx, BrainpoolP256r1Gy, null);
                    break;
                case BrainpoolP256t1:
                    SetupPrimeField(curve, BrainpoolP256t1Prime);
                    SetCurveValues(curve, BrainpoolP256t1A, BrainpoolP256t1B, BrainpoolP256t1Order, BrainpoolP256t1Cofactor, BrainpoolP256t1Gx, BrainpoolP256t1Gy, null);
                    break;
                case BrainpoolP320r1:
                    SetupPrimeField(curve, BrainpoolP320r1Prime);
                    SetCurveValues(curve, BrainpoolP320r1A, BrainpoolP320r1B, BrainpoolP320r1Order, BrainpoolP320r1Cofactor, BrainpoolP320r1Gx, BrainpoolP320r1Gy, null);
                    break;
                case BrainpoolP320t1:
                    SetupPrimeField(curve, BrainpoolP320t1Prime);
                    SetCurveValues(curve, BrainpoolP320t1A, BrainpoolP320t1B, BrainpoolP320t1Order, BrainpoolP320t1Cofactor, BrainpoolP320t1Gx, BrainpoolP320t1Gy, null);
                    break;
                case BrainpoolP384r1:
                    SetupPrimeField(curve, BrainpoolP384r1Prime);
                    SetCurveValues(curve, BrainpoolP384r1A, BrainpoolP384r1B, BrainpoolP384r1Order, BrainpoolP384r1Cofactor, BrainpoolP384r1Gx, BrainpoolP384r1Gy, null);
                    break;
                case BrainpoolP384t1:
                    SetupPrimeField(curve, BrainpoolP384t1Prime);
                    SetCurveValues(curve, BrainpoolP384t1A, BrainpoolP384t1B, BrainpoolP384t1Order, BrainpoolP384t1Cofactor, BrainpoolP384t1Gx, BrainpoolP384t1Gy, null);
                    break;
                case BrainpoolP512r1:
                    SetupPrimeField(curve, BrainpoolP512r1Prime);
                    SetCurveValues(curve, BrainpoolP512r1A, BrainpoolP512r1B, BrainpoolP512r1Order, BrainpoolP512r1Cofactor, BrainpoolP512r1Gx, BrainpoolP512r1Gy, null);
                    break;
                case BrainpoolP512t1:
                    SetupPrimeField(curve, BrainpoolP512t1Prime);
                    SetCurveValues(curve, BrainpoolP512t1A, BrainpoolP512t1B, BrainpoolP512t1Order, BrainpoolP512t1Cofactor, BrainpoolP512t1Gx, BrainpoolP512t1Gy, null);
                    break;
                case Curve25519:
                    // Curve25519 and Curve448 take the generic prime-field path, so FieldType is
                    // PrimeFieldType and CurveOid is NoCurveOid as in the other explicit-prime
                    // cases.
                    SetupPrimeField(curve, Curve25519Prime);
                    SetCurveValues(curve, Curve25519A, Curve25519B, Curve25519Order, Curve25519Cofactor, Curve25519Gx, Curve25519Gy, null);
                    break;
                case Curve448:
                    SetupPrimeField(curve, Curve448Prime);
                    SetCurveValues(curve, Curve448A, Curve448B, Curve448Order, Curve448Cofactor, Curve448Gx, Curve448Gy, null);
                    break;
                // Reached by any id without a case, including UnknownCurve, which LookupOid
                // returns for unrecognised bytes.
                default:
                    throw new CryptographicException("Unknown curve");
            }
            // Set after the switch, so a throwing case never returns an instance; registered
            // curves get their key as curveId this way.
            curve.curveId = id;
            return curve;
        }

        /// <summary>
        /// FieldType must be PrimeFieldType before SetPrime so no exponent extraction runs, and
        /// SetCurveOid(NoCurveOid) records the tag without loading a built-in prime.
        /// </summary>
        private static void SetupPrimeField(ECDomainParameters curve, string prime)
        {
            curve.SetFieldType(PrimeFieldType);
            curve.SetCurveOid(NoCurveOid);
            // HexToBytes with minLength 0 keeps the text's own length, and that length becomes the
            // coordinate width for this curve.
            curve.SetPrime(HexToBytes(prime, false, 0));
        }

        /// <summary>
        /// Field type first, so each reduction setter rebuilds Prime; m goes in before the K values
        /// so every rebuild after it already uses the final degree. A negative K would be skipped,
        /// keeping the earlier value.
        /// </summary>
        private static void SetupBinaryField(ECDomainParameters curve, int m, int k1, int k2, int k3)
        {
            curve.SetFieldType(BinaryFieldType);
            curve.SetCurveOid(NoCurveOid);
            curve.SetReductionM(m);
            curve.SetReductionK1(k1);
            curve.SetReductionK2(k2);
            curve.SetReductionK3(k3);
        }

        /// <summary>
        /// Requires Prime to be set already, because its length is the padding width for A, B, Gx
        /// and Gy: with the 20-byte secp160 prime, the secp160k1 B text 07 becomes 19 zero bytes
        /// followed by 0x07. Order and Seed keep the length of their hex text.
        /// </summary>
        private static void SetCurveValues(ECDomainParameters curve, string curveA, string curveB, string order,
            int cofactor, string gx, string gy, string seed)
        {
            // For binary curves this is the length UpdateBinaryPrime or SetPrime left in Prime,
            // not GetFieldByteLength.
            int size = curve.Prime.Length;
            curve.CurveA = HexToBytes(curveA, false, size);
            curve.CurveB = HexToBytes(curveB, false, size);
            // minLength 0 keeps any leading zero byte written in the text; SameValue ignores such
            // bytes when matching.
            curve.Order = HexToBytes(order, false, 0);
            curve.Cofactor = cofactor;
            curve.GeneratorX = HexToBytes(gx, false, size);
            curve.GeneratorY = HexToBytes(gy, false, size);
            // A null seed leaves any existing Seed untouched rather than clearing it.
            if (seed != null)
            {
                curve.Seed = HexToBytes(seed, false, 0);
            }
        }

        /// <summary>
        /// Parses a big-endian hex string into bytes, right-aligned in an array of at least
        /// minLength bytes. Odd-length text gets a leading 0, so ABC becomes 0ABC and yields 0x0A,
        /// 0xBC. The result length is the larger of minLength and the byte count: 805A with
        /// minLength 32 gives 30 zero bytes then 0x80, 0x5A, and a minLength smaller than the data
        /// never truncates.
        /// </summary>
        public static byte[] HexToBytes(string hex, bool option, int minLength)
        {
            if ((hex.Length & 1) != 0)
            {
                hex = "0" + hex;
            }
            // hex has even length at this point, so the shift gives the exact byte count.
            int byteCount = hex.Length >> 1;
            byte[] result = new byte[Math.Max(minLength, byteCount)];
            // pos starts after the zero padding, so the writes in the loop end exactly at the last
            // byte.
            int pos = result.Length - byteCount;
            for (int i = 0; i < hex.Length; i += 2)
            {
                // Each pair of characters, from i to i + 2, is converted by StringUtil.ParseHex
                // and narrowed to a byte.
                result[pos++] = (byte)StringUtil.ParseHex(StringUtil.SubstringRange(hex, i, i + 2));
            }
            return result;
        }

        /// <summary>
        /// Counts significant bits of a big-endian unsigned value. Example: {0x00, 0x01, 0xFF}
        /// skips one byte, counts 8 bits for the byte after the top one, then adds 1 for the top
        /// byte 0x01, giving 9.
        /// </summary>
        public static int BitLength(byte[] data)
        {
            // Null and empty input both return 0 instead of throwing.
            if (data == null || data.Length == 0)
            {
                return 0;
            }
            int start = 0;
            // The loop stops before the last byte, so start always points at a valid index.
            while (start < data.Length - 1 && data[start] == 0)
            {
                start++;
            }
            // Masking with 0xFF keeps the byte value in 0..255 for the shift loop.
            int top = data[start] & 0xFF;
            int bits = (data.Length - start - 1) * 8;
            // Adds one bit per right shift until the top byte is exhausted: 0x01 adds 1, 0x80 adds
            // 8.
            while (top > 0)
            {
                bits++;
                top >>= 1;
            }
            return bits;
        }

        /// <summary>
        /// Equality used for registry matching: prime, A, B, both generator coordinates and order
        /// must agree as numbers. Seed, cofactor, field type, CurveOid and the reduction exponents
        /// are not compared, and neither is the stored width, because SameValue ignores leading
        /// zero bytes.
        /// </summary>
        private static bool SameParameters(ECDomainParameters first, ECDomainParameters second)
        {
            // && stops at the first differing array, so later arrays are not examined once one
            // differs.
            return SameValue(first.Prime, second.Prime)
                && SameValue(first.CurveA, second.CurveA)
                && SameValue(first.CurveB, second.CurveB)
                && SameValue(first.GeneratorX, second.GeneratorX)
                && SameValue(first.GeneratorY, second.GeneratorY)
                && SameValue(first.Order, second.Order);
        }

        /// <summary>
        /// The same reference, including two nulls, counts as equal; exactly one null does not.
        /// Otherwise values are compared after stripping leading zeros, so {0x00, 0x07} equals
        /// {0x07}.
        /// </summary>
        private static bool SameValue(byte[] first, byte[] second)
        {
            if (first == second)
            {
                return true;
            }
            if (first == null || second == null)
            {
                return false;
            }
            // ByteBuffer.ArraysEqual then compares the stripped arrays.
            return ByteBuffer.ArraysEqual(StripLeadingZeros(first), StripLeadingZeros(second));
        }

        /// <summary>
        /// Returns data itself when there is nothing to strip, otherwise a new array of the
        /// remaining bytes; the input is never modified.
        /// </summary>
        private static byte[] StripLeadingZeros(byte[] data)
        {
            int skip = 0;
            while (skip < data.Length && data[skip] == 0)
            {
                skip++;
            }
            // Returning the original avoids a copy for the common case of a value with a nonzero
            // first byte.
            if (skip == 0)
            {
                return data;
            }
            byte[] result = new byte[data.Length - skip];
            Array.Copy(data, skip, result, 0, result.Length);
            return result;
        }

        #region Field primes and polynomials

        /// <summary>
        /// Hex text of the field primes and binary reduction polynomials. They go through
        /// HexToBytes with minLength 0, so Prime's length, and with it the coordinate width
        /// GetFieldByteLength reports for a prime field, is the byte length of this text.
        /// </summary>
        private const string Secp112Prime = "DB7C2ABF62E35E668076BEAD208B";
        private const string Secp128Prime = "FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFF";
        private const string Secp160Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC73";
        private const string Secp160r1Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7FFFFFFF";
        private const string Secp192k1Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFEE37";
        /// <summary>
        /// P192Prime through P521Prime are loaded by SetCurveOid for the P tags; the secp k and r
        /// curves above use SetupPrimeField with their own strings.
        /// </summary>
        private const string P192Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFF";
        private const string Secp224k1Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFE56D";
        private const string P224Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF000000000000000000000001";
        private const string Secp256k1Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F";
        private const string P256Prime =
            "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF";
        private const string P384Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFF";
        /// <summary>
        /// The text starts with 01, and that first byte counts toward Prime.Length and therefore
        /// toward the encoded coordinate width.
        /// </summary>
        private const string P521Prime =
            "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
        /// <summary>
        /// Binary polynomials loaded by SetCurveOid for the B tags; SetPrime then recovers
        /// reductionM and the K exponents from them, so these curves take their exponents from this
        /// text.
        /// </summary>
        private const string B163Polynomial =
            "0800000000000000000000000000000000000000C9";
        private const string B233Polynomial =
            "020000000000000000000000000000000000000004000000000000000001";
        private const string B283Polynomial =
            "0800000000000000000000000000000000000000000000000000000000000000000010A1";
        private const string B409Polynomial =
            "02000000000000000000000000000000000000000000000000000000000000000000000000000000008000000000000000000001";
        private const string B571Polynomial =
            "080000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000425";

        #endregion Field primes and polynomials

        #region SEC prime curves

        /*
         * secp112r1
         */
        public const string Secp112r1A =
            "DB7C2ABF62E35E668076BEAD2088";
        /// <summary>
        /// Passed by CreateCurve to SetCurveValues after SetupPrimeField(Secp112Prime); A, B, Gx
        /// and Gy are padded to the prime's 14 bytes, while Order and Seed keep their own lengths.
        /// </summary>
        public const string Secp112r1B =
            "659EF8BA043916EEDE8911702B22";
        public const string Secp112r1Order =
            "DB7C2ABF62E35E7628DFAC6561C5";
        /// <summary>
        /// Stored unchanged in Cofactor; matching and validation in this class do not read it.
        /// </summary>
        public const int Secp112r1Cofactor = 1;
        public const string Secp112r1Gx =
            "09487239995A5EE76B55F9C2F098";
        public const string Secp112r1Gy =
            "A89CE5AF8724C0A23E0E0FF77500";
        public const string Secp112r1Seed =
            "00F50B028E4D696E676875615175290472783FB1";

        /*
         * secp112r2
         */
        public const string Secp112r2A =
            "6127C24C05F38A0AAAF65C0EF02C";
        /// <summary>
        /// Shares Secp112Prime with secp112r1 and differs in every other value, including cofactor
        /// 4.
        /// </summary>
        public const string Secp112r2B =
            "51DEF1815DB5ED74FCC34C85D709";
        public const string Secp112r2Order =
            "36DF0AAFD8B8D7597CA10520D04B";
        public const int Secp112r2Cofactor = 4;
        public const string Secp112r2Gx =
            "4BA30AB5E892B4E1649DD0928643";
        public const string Secp112r2Gy =
            "ADCD46F5882E3747DEF36E956E97";
        public const string Secp112r2Seed =
            "002757A1114D696E6768756151755316C05E0BD4";

        /*
         * secp128r1
         */
        public const string Secp128r1A =
            "FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFC";
        /// <summary>
        /// secp128r1 and secp128r2 share Secp128Prime; their A, B, Gx and Gy are padded to its 16
        /// bytes.
        /// </summary>
        public const string Secp128r1B =
            "E87579C11079F43DD824993C2CEE5ED3";
        public const string Secp128r1Order =
            "FFFFFFFE0000000075A30D1B9038A115";
        public const int Secp128r1Cofactor = 1;
        public const string Secp128r1Gx =
            "161FF7528B899B2D0C28607CA52C5B86";
        public const string Secp128r1Gy =
            "CF5AC8395BAFEB13C02DA292DDED7A83";
        public const string Secp128r1Seed =
            "000E0D4D696E6768756151750CC03A4473D03679";

        /*
         * secp128r2
         */
        public const string Secp128r2A =
            "D6031998D1B3BBFEBF59CC9BBFF9AEE1";
        public const string Secp128r2B =
            "5EEEFCA380D02919DC2C6558BB6D8A5D";
        public const string Secp128r2Order =
            "3FFFFFFF7FFFFFFFBE0024720613B5A3";
        public const int Secp128r2Cofactor = 4;
        public const string Secp128r2Gx =
            "7B6AA5D85E572983E6FB32A7CDEBC140";
        public const string Secp128r2Gy =
            "27B6916A894D3AEE7106FE805FC34B44";
        public const string Secp128r2Seed =
            "004D696E67687561517512D8F03431FCE63B88F4";

        /*
         * secp160k1
         */
        public const string Secp160k1A =
            "00";
        /// <summary>
        /// A and B are short texts widened to the 20-byte prime by SetCurveValues; there is no seed
        /// constant, so CreateCurve passes null.
        /// </summary>
        public const string Secp160k1B =
            "07";
        /// <summary>
        /// This order text is 21 bytes against a 20-byte prime and is kept at 21 because Order uses
        /// minLength 0.
        /// </summary>
        public const string Secp160k1Order =
            "0100000000000000000001B8FA16DFAB9ACA16B6B3";
        public const int Secp160k1Cofactor = 1;
        public const string Secp160k1Gx =
            "3B4C382CE37AA192A4019E763036F4F5DD4D7EBB";
        public const string Secp160k1Gy =
            "938CF935318FDCED6BC28286531733C3F03C4FEE";

        /*
         * secp160r1
         */
        public const string Secp160r1A =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7FFFFFFC";
        /// <summary>
        /// secp160r1 uses Secp160r1Prime, not the Secp160Prime shared by secp160k1 and secp160r2.
        /// </summary>
        public const string Secp160r1B =
            "1C97BEFC54BD7A8B65ACF89F81D4D4ADC565FA45";
        public const string Secp160r1Order =
            "0100000000000000000001F4C8F927AED3CA752257";
        public const int Secp160r1Cofactor = 1;
        public const string Secp160r1Gx =
            "4A96B5688EF573284664698968C38BB913CBFC82";
        public const string Secp160r1Gy =
            "23A628553168947D59DCC912042351377AC5FB32";
        public const string Secp160r1Seed =
            "1053CDE42C14D696E67687561517533BF3F83345";

        /*
         * secp160r2
         */
        public const string Secp160r2A =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC70";
        /// <summary>
        /// secp160r2 reuses Secp160Prime, so its widths match secp160k1.
        /// </summary>
        public const string Secp160r2B =
            "B4E134D3FB59EB8BAB57274904664D5AF50388BA";
        public const string Secp160r2Order =
            "0100000000000000000000351EE786A818F3A1A16B";
        public const int Secp160r2Cofactor = 1;
        public const string Secp160r2Gx =
            "52DCB034293A117E1F4FF11B30F7199D3144CE6D";
        public const string Secp160r2Gy =
            "FEAFFEF2E331F296E071FA0DF9982CFEA7D43F2E";
        public const string Secp160r2Seed =
            "B99B99B099B323E02709A4D696E6768756151751";

        /*
         * secp192k1
         */
        public const string Secp192k1A =
            "00";
        /// <summary>
        /// secp192k1 is registered by the static constructor, so these values are what
        /// FindMatchingCurveId compares caller parameters against.
        /// </summary>
        public const string Secp192k1B =
            "03";
        public const string Secp192k1Order =
            "FFFFFFFFFFFFFFFFFFFFFFFE26F2FC170F69466A74DEFD8D";
        public const int Secp192k1Cofactor = 1;
        public const string Secp192k1Gx =
            "DB4FF10EC057E9AE26B07D0280B7F4341DA5D1B1EAE06C7D";
        public const string Secp192k1Gy =
            "9B2F2F6D9C5628A7844163D015BE86344082AA88D95E2F9D";

        /*
         * secp192r1
         */
        public const string Secp192r1A =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFC";
        /// <summary>
        /// secp192r1 gets its prime from P192Prime through SetCurveOid(P192CurveOid), so these
        /// values are padded to that prime's 24 bytes.
        /// </summary>
        public const string Secp192r1B =
            "64210519E59C80E70FA7E9AB72243049FEB8DEECC146B9B1";
        public const string Secp192r1Order =
            "FFFFFFFFFFFFFFFFFFFFFFFF99DEF836146BC9B1B4D22831";
        public const int Secp192r1Cofactor = 1;
        public const string Secp192r1Gx =
            "188DA80EB03090F67CBF20EB43A18800F4FF0AFD82FF1012";
        public const string Secp192r1Gy =
            "07192B95FFC8DA78631011ED6B24CDD573F977A11E794811";
        public const string Secp192r1Seed =
            "3045AE6FC8422F64ED579528D38120EAE12196D5";

        /*
         * secp224k1
         */
        public const string Secp224k1A =
            "00";
        /// <summary>
        /// secp224k1 is also registered in the static constructor and has no seed.
        /// </summary>
        public const string Secp224k1B =
            "05";
        public const string Secp224k1Order =
            "010000000000000000000000000001DCE8D2EC6184CAF0A971769FB1F7";
        public const int Secp224k1Cofactor = 1;
        public const string Secp224k1Gx =
            "A1455B334DF099DF30FC28A169A467E9E47075A90F7E650EB6B7A45C";
        public const string Secp224k1Gy =
            "7E089FED7FBA344282CAFBD6F7E319F7C0B0BD59E2CA4BDB556D61A5";

        /*
         * secp224r1
         */
        public const string Secp224r1A =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFE";
        /// <summary>
        /// secp224r1 pairs with P224Prime through P224CurveOid, so its instance carries that named
        /// tag.
        /// </summary>
        public const string Secp224r1B =
            "B4050A850C04B3ABF54132565044B0B7D7BFD8BA270B39432355FFB4";
        public const string Secp224r1Order =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFF16A2E0B8F03E13DD29455C5C2A3D";
        public const int Secp224r1Cofactor = 1;
        public const string Secp224r1Gx =
            "B70E0CBD6BB4BF7F321390B94A03C1D356C21122343280D6115C1D21";
        public const string Secp224r1Gy =
            "BD376388B5F723FB4C22DFE6CD4375A05A07476444D5819985007E34";
        public const string Secp224r1Seed =
            "BD71344799D5C7FCDC45B59FA3B9AB8F6A948BC5";

        /*
         * secp256k1
         */
        public const string Secp256k1A =
            "00";
        /// <summary>
        /// secp256k1 is registered in the static constructor; like the other k curves it has no
        /// seed.
        /// </summary>
        public const string Secp256k1B =
            "07";
        public const string Secp256k1Order =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141";
        public const int Secp256k1Cofactor = 1;
        public const string Secp256k1Gx =
            "79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798";
        public const string Secp256k1Gy =
            "483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8";

        /*
         * secp256r1 (NIST P-256)
         */
        public const string P256A =
            "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC";
        /// <summary>
        /// Used for the id shared by Secp256r1, Prime256v1 and NistP256, loaded after
        /// SetCurveOid(P256CurveOid) and registered in the static constructor.
        /// </summary>
        public const string P256B =
            "5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B";
        public const string P256Order =
            "FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551";
        public const int P256Cofactor = 1;
        public const string P256Gx =
            "6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296";
        public const string P256Gy =
            "4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5";
        public const string P256Seed =
            "C49D360886E704936A6678E1139D26B7819F7E90";

        /*
         * secp384r1 (NIST P-384)
         */
        public const string P384A =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFC";
        /// <summary>
        /// Loaded for NistP384 after SetCurveOid(P384CurveOid); the instance is registered under id
        /// 1.
        /// </summary>
        public const string P384B =
            "B3312FA7E23EE7E4988E056BE3F82D19181D9C6EFE8141120314088F5013875AC656398D8A2ED19D2A85C8EDD3EC2AEF";
        public const string P384Order =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC7634D81F4372DDF581A0DB248B0A77AECEC196ACCC52973";
        public const int P384Cofactor = 1;
        public const string P384Gx =
            "AA87CA22BE8B05378EB1C71EF320AD746E1D3B628BA79B9859F741E082542A385502F25DBF55296C3A545E3872760AB7";
        public const string P384Gy =
            "3617DE4A96262C6F5D9E98BF9292DC29F8F41DBD289A147CE9DA3113B5F0B8C00A60B1CE1D7E819D7A431D7C90EA0E5F";
        public const string P384Seed =
            "A335926AA319A27A1D00896A6773A4827ACDAC73";

        /*
         * secp521r1 (NIST P-521)
         */
        public const string P521A =
            "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC";
        /// <summary>
        /// Loaded after SetCurveOid(P521CurveOid); A, B, Gx and Gy are widened to Prime.Length,
        /// which already includes the leading byte of P521Prime.
        /// </summary>
        public const string P521B =
            "0051953EB9618E1C9A1F929A21A0B68540EEA2DA725B99B315F3B8B489918EF109E156193951EC7E937B1652C0BD3BB1BF073573DF883D2C34F1EF451FD46B503F00";
        public const string P521Order =
            "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFA51868783BF2F966B7FCC0148F709A5D03BB5C9B8899C47AEBB6FB71E91386409";
        public const int P521Cofactor = 1;
        public const string P521Gx =
            "00C6858E06B70404E9CD9E3ECB662395B4429C648139053FB521F828AF606B4D3DBAA14B5E77EFE75928FE1DC127A2FFA8DE3348B3C1856A429BF97E7E31C2E5BD66";
        public const string P521Gy =
            "011839296A789A3BC0045C8A5FB42C7D1BD998F54449579B446817AFBD17273E662C97EE72995EF42640C550B9013FAD0761353C7086A272C24088BE94769FD16650";
        public const string P521Seed =
            "D09E8800291CB85396CC6717393284AAA0DA64BA";

        #endregion SEC prime curves

        #region SEC binary curves

        /*
         * sect113r1
         */
        public const int Sect113r1K = 9;
        /// <summary>
        /// These texts are 15 bytes long; SetCurveValues pads them to the length of the polynomial
        /// UpdateBinaryPrime built for degree 113 and never shortens them if that is smaller.
        /// </summary>
        public const string Sect113r1A =
            "003088250CA6E7C7FE649CE85820F7";
        public const string Sect113r1B =
            "00E8BEE4D3E2260744188BE0E9C723";
        public const string Sect113r1Order =
            "0100000000000000D9CCEC8A39E56F";
        public const int Sect113r1Cofactor = 2;
        public const string Sect113r1Gx =
            "009D73616F35F4AB1407D73562C10F";
        public const string Sect113r1Gy =
            "00A52830277958EE84D1315ED31886";
        public const string Sect113r1Seed =
            "10E723AB14D696E6768756151756FEBF8FCB49A9";

        /*
         * sect113r2
         */
        public const int Sect113r2K = 9;
        /// <summary>
        /// Same degree and K as sect113r1; only the coefficients, generator, order and seed differ.
        /// </summary>
        public const string Sect113r2A =
            "00689918DBEC7E5A0DD6DFC0AA55C7";
        public const string Sect113r2B =
            "0095E9A9EC9B297BD4BF36E059184F";
        public const string Sect113r2Order =
            "010000000000000108789B2496AF93";
        public const int Sect113r2Cofactor = 2;
        public const string Sect113r2Gx =
            "01A57A6A7B26CA5EF52FCDB8164797";
        public const string Sect113r2Gy =
            "00B3ADC94ED1FE674C06E695BABA1D";
        public const string Sect113r2Seed =
            "10C0FB15760860DEF1EEF4D696E676875615175D";

        /*
         * sect131r1
         */
        public const int Sect131r1K1 = 2;
        /// <summary>
        /// sect131r1 and sect131r2 set all three K values, so SetupBinaryField rebuilds the
        /// polynomial from four exponents.
        /// </summary>
        public const int Sect131r1K2 = 3;
        public const int Sect131r1K3 = 8;
        public const string Sect131r1A =
            "07A11B09A76B562144418FF3FF8C2570B8";
        public const string Sect131r1B =
            "0217C05610884B63B9C6C7291678F9D341";
        public const string Sect131r1Order =
            "0400000000000000023123953A9464B54D";
        public const int Sect131r1Cofactor = 2;
        public const string Sect131r1Gx =
            "0081BAF91FDF9833C40F9C181343638399";
        public const string Sect131r1Gy =
            "078C6E7EA38C001F73C8134B1B4EF9E150";
        public const string Sect131r1Seed =
            "4D696E676875615175985BD3ADBADA21B43A97E2";

        /*
         * sect131r2
         */
        public const int Sect131r2K1 = 2;
        public const int Sect131r2K2 = 3;
        public const int Sect131r2K3 = 8;
        public const string Sect131r2A =
            "03E5A88919D7CAFCBF415F07C2176573B2";
        public const string Sect131r2B =
            "04B8266A46C55657AC734CE38F018F2192";
        public const string Sect131r2Order =
            "0400000000000000016954A233049BA98F";
        public const int Sect131r2Cofactor = 2;
        public const string Sect131r2Gx =
            "0356DCD8F2F95031AD652D23951BB366A8";
        public const string Sect131r2Gy =
            "0648F06D867940A5366D9E265DE9EB240F";
        public const string Sect131r2Seed =
            "985BD3ADBAD4D696E676875615175A21B43A97E3";

        /*
         * sect163k1
         */
        public const int Sect163k1K1 = 3;
        public const int Sect163k1K2 = 6;
        public const int Sect163k1K3 = 7;
        /// <summary>
        /// sect163k1 gets its field from B163CurveOid; A and B are one-byte texts widened to the
        /// polynomial's byte length.
        /// </summary>
        public const string Sect163k1A =
            "01";
        public const string Sect163k1B =
            "01";
        public const string Sect163k1Order =
            "04000000000000000000020108A2E0CC0D99F8A5EF";
        public const int Sect163k1Cofactor = 2;
        public const string Sect163k1Gx =
            "02FE13C0537BBC11ACAA07D793DE4E6D5E5C94EEE8";
        public const string Sect163k1Gy =
            "0289070FB05D38FF58321F2E800536D538CCDAA3D9";

        /*
         * sect163r1
         */
        public const int Sect163r1K1 = 3;
        public const int Sect163r1K2 = 6;
        public const int Sect163r1K3 = 7;
        /// <summary>
        /// sect163r1 shares B163CurveOid with sect163k1 and sect163r2, so all three end up with the
        /// same Prime.
        /// </summary>
        public const string Sect163r1A =
            "07B6882CAAEFA84F9554FF8428BD88E246D2782AE2";
        public const string Sect163r1B =
            "0713612DCDDCB40AAB946BDA29CA91F73AF958AFD9";
        public const string Sect163r1Order =
            "03FFFFFFFFFFFFFFFFFFFF48AAB689C29CA710279B";
        public const int Sect163r1Cofactor = 2;
        public const string Sect163r1Gx =
            "0369979697AB43897789566789567F787A7876A654";
        public const string Sect163r1Gy =
            "00435EDB42EFAFB2989D51FEFCE3C80988F41FF883";
        public const string Sect163r1Seed =
            "24B7B137C8A14D696E6768756151756FD0DA2E5C";

        /*
         * sect163r2
         */
        public const int Sect163r2K1 = 3;
        public const int Sect163r2K2 = 6;
        public const int Sect163r2K3 = 7;
        public const string Sect163r2A =
            "01";
        public const string Sect163r2B =
            "020A601907B8C953CA1481EB10512F78744A3205FD";
        public const string Sect163r2Order =
            "040000000000000000000292FE77E70C12A4234C33";
        public const int Sect163r2Cofactor = 2;
        public const string Sect163r2Gx =
            "03F0EBA16286A2D57EA0991168D4994637E8343E36";
        /// <summary>
        /// This text is a byte shorter than Gx; SetCurveValues pads it to the prime's width, so
        /// both coordinates end up equal in length.
        /// </summary>
        public const string Sect163r2Gy =
            "D51FBC6C71A0094FA2CDD545B11C5C0C797324F1";
        public const string Sect163r2Seed =
            "85E25BFE5C86226CDB12016F7553F9D0E693A268";

        /*
         * sect193r1
         */
        public const int Sect193r1K = 15;
        /// <summary>
        /// sect193r1 goes through SetupBinaryField with degree 193 and the single Sect193r1K.
        /// </summary>
        public const string Sect193r1A =
            "0017858FEB7A98975169E171F77B4087DE098AC8A911DF7B01";
        public const string Sect193r1B =
            "00FDFB49BFE6C3A89FACADAA7A1E5BBC7CC1C2E5D831478814";
        public const string Sect193r1Order =
            "01000000000000000000000000C7F34A778F443ACC920EBA49";
        public const int Sect193r1Cofactor = 2;
        public const string Sect193r1Gx =
            "01F481BC5F0FF84A74AD6CDF6FDEF4BF6179625372D8C0C5E1";
        public const string Sect193r1Gy =
            "0025E399F2903712CCF3EA9E3A1AD17FB0B3201B6AF7CE1B05";
        public const string Sect193r1Seed =
            "103FAEC74D696E676875615175777FC5B191EF30";

        /*
         * sect193r2
         */
        public const int Sect193r2K = 15;
        public const string Sect193r2A =
            "0163F35A5137C2CE3EA6ED8667190B0BC43ECD69977702709B";
        public const string Sect193r2B =
            "00C9BB9E8927D4D64C377E2AB2856A5B16E3EFB7F61D4316AE";
        public const string Sect193r2Order =
            "010000000000000000000000015AAB561B005413CCD4EE99D5";
        public const int Sect193r2Cofactor = 2;
        public const string Sect193r2Gx =
            "00D9B67D192E0367C803F39E1A7E82CA14A651350AAE617E8F";
        public const string Sect193r2Gy =
            "01CE94335607C304AC29E7DEFBD9CA01F596F927224CDECF6C";
        public const string Sect193r2Seed =
            "10B7B4D696E676875615175137C8A16FD0DA2211";

        /*
         * sect233k1
         */
        public const int Sect233k1K = 74;
        /// <summary>
        /// sect233k1 gets its field from B233CurveOid and has no seed.
        /// </summary>
        public const string Sect233k1A =
            "00";
        public const string Sect233k1B =
            "01";
        public const string Sect233k1Order =
            "8000000000000000000000000000069D5BB915BCD46EFB1AD5F173ABDF";
        public const int Sect233k1Cofactor = 4;
        public const string Sect233k1Gx =
            "017232BA853A7E731AF129F22FF4149563A419C26BF50A4C9D6EEFAD6126";
        public const string Sect233k1Gy =
            "01DB537DECE819B7F70F555A67C427A8CD9BF18AEB9B56E0C11056FAE6A3";

        /*
         * sect233r1
         */
        public const int Sect233r1K = 74;
        public const string Sect233r1A =
            "01";
        /// <summary>
        /// B and Gx are one byte shorter in text than Gy and are left-padded to the polynomial's
        /// length by SetCurveValues.
        /// </summary>
        public const string Sect233r1B =
            "66647EDE6C332C7F8C0923BB58213B333B20E9CE4281FE115F7D8F90AD";
        public const string Sect233r1Order =
            "01000000000000000000000000000013E974E72F8A6922031D2603CFE0D7";
        public const int Sect233r1Cofactor = 2;
        public const string Sect233r1Gx =
            "FAC9DFCBAC8313BB2139F1BB755FEF65BC391F8B36F8F8EB7371FD558B";
        public const string Sect233r1Gy =
            "01006A08A41903350678E58528BEBF8A0BEFF867A7CA36716F7E01F81052";
        public const string Sect233r1Seed =
            "74D59FF07F6B413D0EA14B344B20A2DB049B50C3";

        /*
         * sect239k1
         */
        public const int Sect239k1K = 158;
        /// <summary>
        /// sect239k1 goes through SetupBinaryField with degree 239 and Sect239k1K; cofactor 4 and
        /// no seed.
        /// </summary>
        public const string Sect239k1A =
            "00";
        public const string Sect239k1B =
            "01";
        public const string Sect239k1Order =
            "2000000000000000000000000000005A79FEC67CB6E91F1C1DA800E478A5";
        public const int Sect239k1Cofactor = 4;
        public const string Sect239k1Gx =
            "29A0B6A887A983E9730988A68727A8B2D126C44CC2CC7B2A6555193035DC";
        public const string Sect239k1Gy =
            "76310804F12E549BDB011C103089E73510ACB275FC312A5DC6B76553F0CA";

        /*
         * sect283k1
         */
        public const int Sect283k1K1 = 5;
        public const int Sect283k1K2 = 7;
        public const int Sect283k1K3 = 12;
        /// <summary>
        /// sect283k1 and sect283r1 take their field from B283CurveOid.
        /// </summary>
        public const string Sect283k1A =
            "00";
        public const string Sect283k1B =
            "01";
        public const string Sect283k1Order =
            "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE9AE2ED07577265DFF7F94451E061E163C61";
        public const int Sect283k1Cofactor = 4;
        public const string Sect283k1Gx =
            "0503213F78CA44883F1A3B8162F188E553CD265F23C1567A16876913B0C2AC2458492836";
        public const string Sect283k1Gy =
            "01CCDA380F1C9E318D90F95D07E5426FE87E45C0E8184698E45962364E34116177DD2259";

        /*
         * sect283r1
         */
        public const int Sect283r1K1 = 5;
        public const int Sect283r1K2 = 7;
        public const int Sect283r1K3 = 12;
        public const string Sect283r1A =
            "01";
        public const string Sect283r1B =
            "027B680AC8B8596DA5A4AF8A19A0303FCA97FD7645309FA2A581485AF6263E313B79A2F5";
        public const string Sect283r1Order =
            "03FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEF90399660FC938A90165B042A7CEFADB307";
        public const int Sect283r1Cofactor = 2;
        public const string Sect283r1Gx =
            "05F939258DB7DD90E1934F8C70B0DFEC2EED25B8557EAC9C80E2E198F8CDBECD86B12053";
        public const string Sect283r1Gy =
            "03676854FE24141CB98FE6D4B20D02B4516FF702350EDDB0826779C813F0DF45BE8112F4";
        public const string Sect283r1Seed =
            "77E2B07370EB0F832A6DD5B62DFC88CD06BB84BE";

        /*
         * sect409k1
         */
        public const int Sect409k1K = 87;
        /// <summary>
        /// The order text starts with a zero byte that is kept, since Order uses minLength 0 and
        /// HexToBytes never strips; SameValue ignores it when matching.
        /// </summary>
        public const string Sect409k1A =
            "00";
        public const string Sect409k1B =
            "01";
        public const string Sect409k1Order =
            "007FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE5F83B2D4EA20400EC4557D5ED3E3E7CA5B4B5C83B8E01E5FCF";
        public const int Sect409k1Cofactor = 4;
        public const string Sect409k1Gx =
            "0060F05F658F49C1AD3AB1890F7184210EFD0987E307C84C27ACCFB8F9F67CC2C460189EB5AAAA62EE222EB1B35540CFE9023746";
        public const string Sect409k1Gy =
            "01E369050B7C4E42ACBA1DACBF04299C3460782F918EA427E6325165E9EA10E3DA5F6C42E9C55215AA9CA27A5863EC48D8E0286B";

        /*
         * sect409r1
         */
        public const int Sect409r1K = 87;
        /// <summary>
        /// sect409r1 shares B409CurveOid with sect409k1.
        /// </summary>
        public const string Sect409r1A =
            "01";
        public const string Sect409r1B =
            "0021A5C2C8EE9FEB5C4B9A753B7B476B7FD6422EF1F3DD674761FA99D6AC27C8A9A197B272822F6CD57A55AA4F50AE317B13545F";
        public const string Sect409r1Order =
            "010000000000000000000000000000000000000000000000000001E2AAD6A612F33307BE5FA47C3C9E052F838164CD37D9A21173";
        public const int Sect409r1Cofactor = 2;
        public const string Sect409r1Gx =
            "015D4860D088DDB3496B0C6064756260441CDE4AF1771D4DB01FFE5B34E59703DC255A868A1180515603AEAB60794E54BB7996A7";
        public const string Sect409r1Gy =
            "0061B1CFAB6BE5F32BBFA78324ED106A7636B9C5A7BD198D0158AA4F5488D08F38514F1FDF4B4F40D2181B3681C364BA0273C706";
        public const string Sect409r1Seed =
            "4099B5A457F9D69F79213D094C4BCD4D4262210B";

        /*
         * sect571k1
         */
        public const int Sect571k1K1 = 2;
        public const int Sect571k1K2 = 5;
        public const int Sect571k1K3 = 10;
        /// <summary>
        /// sect571k1 and sect571r1 take their field from B571CurveOid.
        /// </summary>
        public const string Sect571k1A = "00";
        public const string Sect571k1B = "01";
        public const string Sect571k1Order =
            "020000000000000000000000000000000000000000000000000000000000000000000000131850E1F19A63E4B391A8DB917F4138B630D84BE5D639381E91DEB45CFE778F637C1001";
        public const int Sect571k1Cofactor = 4;
        public const string Sect571k1Gx =
            "026EB7A859923FBC82189631F8103FE4AC9CA2970012D5D46024804801841CA44370958493B205E647DA304DB4CEB08CBBD1BA39494776FB988B47174DCA88C7E2945283A01C8972";
        public const string Sect571k1Gy =
            "0349DC807F4FBF374F4AEADE3BCA95314DD58CEC9F307A54FFC61EFC006D8A2C9D4979C0AC44AEA74FBEBBB9F772AEDCB620B01A7BA7AF1B320430C8591984F601CD4C143EF1C7A3";

        /*
         * sect571r1
         */
        public const int Sect571r1K1 = 2;
        public const int Sect571r1K2 = 5;
        public const int Sect571r1K3 = 10;
        public const string Sect571r1A = "01";
        public const string Sect571r1B =
            "02F40E7E2221F295DE297117B7F3D62F5C6A97FFCB8CEFF1CD6BA8CE4A9A18AD84FFABBD8EFA59332BE7AD6756A66E294AFD185A78FF12AA520E4DE739BACA0C7FFEFF7F2955727A";
        public const string Sect571r1Order =
            "03FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE661CE18FF55987308059B186823851EC7DD9CA1161DE93D5174D66E8382E9BB2FE84E47";
        public const int Sect571r1Cofactor = 2;
        public const string Sect571r1Gx =
            "0303001D34B856296C16C0D40D3CD7750A93D1D2955FA80AA5F40FC8DB7B2ABDBDE53950F4C0D293CDD711A35B67FB1499AE60038614F1394ABFA3B4C850D927E1E7769C8EEC2D19";
        public const string Sect571r1Gy =
            "037BF27342DA639B6DCCFFFEB73D69D78C6C27A6009CBBCA1980F8533921E8A684423E43BAB08A576291AF8F461BB2A8B3531D2F0485C19B16E2F1516E23DD3C1A4827AF1B8AC15B";
        public const string Sect571r1Seed =
            "2AA058F73A0E33AB486B0F610410C53A7F132310";

        #endregion SEC binary curves

        #region GOST curves

        /*
         * GOST R 34.10-2001 test parameters
         */
        public const string GostTestA =
            "07";
        /// <summary>
        /// Loaded with SetupPrimeField(GostTestPrime) and cofactor 2 from CreateCurve; the prime is
        /// declared after the coefficients here, which does not affect loading.
        /// </summary>
        public const string GostTestB =
            "5FBFF498AA938CE739B8E022FBAFEF40563F6E6A3472FC2A514C0CE9DAE23B7E";
        public const string GostTestPrime =
            "8000000000000000000000000000000000000000000000000000000000000431";
        public const string GostTestOrder =
            "8000000000000000000000000000000150FE8A1892976154C59CFC193ACCF5B3";
        /// <summary>
        /// Already written at full width, so the padding in SetCurveValues adds nothing.
        /// </summary>
        public const string GostTestGx =
            "0000000000000000000000000000000000000000000000000000000000000002";
        public const string GostTestGy =
            "08E2A8A0E65147D4BD6316030E16D19C85C97F0A9CA267122B96ABBCEA7E8FC8";

        /*
         * CryptoPro-A
         */
        public const string CryptoProACoeffA =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD94";
        /// <summary>
        /// This two-character text is padded by SetCurveValues to the 32-byte prime.
        /// </summary>
        public const string CryptoProACoeffB =
            "A6";
        public const string CryptoProAPrime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97";
        public const string CryptoProAOrder =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF6C611070995AD10045841B09B761B893";
        public const string CryptoProAGx =
            "0000000000000000000000000000000000000000000000000000000000000001";
        public const string CryptoProAGy =
            "8D91E471E0989CDA27DF505A453F2B7635294F2DDF23E3B122ACC99C9E9F1E14";

        /*
         * CryptoPro-B
         */
        public const string CryptoProBCoeffA =
            "8000000000000000000000000000000000000000000000000000000000000C96";
        /// <summary>
        /// CryptoPro-B is built the same way as CryptoPro-A, through SetupPrimeField with its own
        /// prime.
        /// </summary>
        public const string CryptoProBCoeffB =
            "3E1AF419A269A5F866A7D3C25C3DF80AE979259373FF2B182F49D4CE7E1BBC8B";
        public const string CryptoProBPrime =
            "8000000000000000000000000000000000000000000000000000000000000C99";
        public const string CryptoProBOrder =
            "800000000000000000000000000000015F700CFFF1A624E5E497161BCC8A198F";
        public const string CryptoProBGx =
            "0000000000000000000000000000000000000000000000000000000000000001";
        public const string CryptoProBGy =
            "3FA8124359F96680B83D1C3EB2C070E5C545C9858D03ECFB744BF8D717717EFC";

        /*
         * CryptoPro-C
         */
        public const string CryptoProCCoeffA =
            "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D7598";
        /// <summary>
        /// 805A is widened to 32 bytes: 30 zero bytes, then 0x80 and 0x5A.
        /// </summary>
        public const string CryptoProCCoeffB =
            "805A";
        public const string CryptoProCPrime =
            "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D759B";
        public const string CryptoProCOrder =
            "9B9F605F5A858107AB1EC85E6B41C8AA582CA3511EDDFB74F02F3A6598980BB9";
        public const string CryptoProCGx =
            "0000000000000000000000000000000000000000000000000000000000000000";
        public const string CryptoProCGy =
            "41ECE55743711A8C3CBF3783CD08C0EE4D4DC440D4641A8F366E550DFDB3BB67";

        /*
         * CryptoPro-XchA
         */
        public const string CryptoProXchACoeffA =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD94";
        /// <summary>
        /// Same text as the CryptoPro-A constants, so the two ids build instances that
        /// SameParameters treats as equal; only their OID arrays keep them apart.
        /// </summary>
        public const string CryptoProXchACoeffB =
            "A6";
        public const string CryptoProXchAPrime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97";
        public const string CryptoProXchAOrder =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF6C611070995AD10045841B09B761B893";
        public const string CryptoProXchAGx =
            "0000000000000000000000000000000000000000000000000000000000000001";
        public const string CryptoProXchAGy =
            "8D91E471E0989CDA27DF505A453F2B7635294F2DDF23E3B122ACC99C9E9F1E14";

        /*
         * CryptoPro-XchB
         */
        public const string CryptoProXchBCoeffA =
            "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D7598";
        /// <summary>
        /// Same text as the CryptoPro-C constants, with the same consequence as for XchA.
        /// </summary>
        public const string CryptoProXchBCoeffB =
            "805A";
        public const string CryptoProXchBPrime =
            "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D759B";
        public const string CryptoProXchBOrder =
            "9B9F605F5A858107AB1EC85E6B41C8AA582CA3511EDDFB74F02F3A6598980BB9";
        public const string CryptoProXchBGx =
            "0000000000000000000000000000000000000000000000000000000000000000";
        public const string CryptoProXchBGy =
            "41ECE55743711A8C3CBF3783CD08C0EE4D4DC440D4641A8F366E550DFDB3BB67";

        #endregion GOST curves

        #region Brainpool curves

        /*
         * brainpoolP160r1
         */
        public const string BrainpoolP160r1A =
            "340E7BE2A280EB74E2BE61BADA745D97E8F7C300";
        /// <summary>
        /// Registered by the static constructor and loaded through SetupPrimeField with the prime
        /// defined in this block.
        /// </summary>
        public const string BrainpoolP160r1B =
            "1E589A8595423412134FAA2DBDEC95C8D8675E58";
        public const string BrainpoolP160r1Prime =
            "E95E4A5F737059DC60DFC7AD95B3D8139515620F";
        public const string BrainpoolP160r1Order =
            "E95E4A5F737059DC60DF5991D45029409E60FC09";
        public const int BrainpoolP160r1Cofactor = 1;
        public const string BrainpoolP160r1Gx =
            "BED5AF16EA3F6A4F62938C4631EB5AF7BDBCDBC3";
        public const string BrainpoolP160r1Gy =
            "1667CB477A1A8EC338F94741669C976316DA6321";

        /*
         * brainpoolP160t1
         */
        public const string BrainpoolP160t1A =
            "E95E4A5F737059DC60DFC7AD95B3D8139515620C";
        /// <summary>
        /// The t1 variants share prime, order and cofactor with their r1 twins and differ in A, B
        /// and the generator, so SameParameters tells them apart.
        /// </summary>
        public const string BrainpoolP160t1B =
            "7A556B6DAE535B7B51ED2C4D7DAA7A0B5C55F380";
        public const string BrainpoolP160t1Prime =
            "E95E4A5F737059DC60DFC7AD95B3D8139515620F";
        public const string BrainpoolP160t1Order =
            "E95E4A5F737059DC60DF5991D45029409E60FC09";
        public const int BrainpoolP160t1Cofactor = 1;
        public const string BrainpoolP160t1Gx =
            "B199B13B9B34EFC1397E64BAEB05ACC265FF2378";
        public const string BrainpoolP160t1Gy =
            "ADD6718B7C7C1961F0991B842443772152C9E0AD";

        /*
         * brainpoolP192r1
         */
        public const string BrainpoolP192r1A =
            "6A91174076B1E0E19C39C031FE8685C1CAE040E5C69A28EF";
        public const string BrainpoolP192r1B =
            "469A28EF7C28CCA3DC721D044F4496BCCA7EF4146FBF25C9";
        public const string BrainpoolP192r1Prime =
            "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86297";
        public const string BrainpoolP192r1Order =
            "C302F41D932A36CDA7A3462F9E9E916B5BE8F1029AC4ACC1";
        public const int BrainpoolP192r1Cofactor = 1;
        public const string BrainpoolP192r1Gx =
            "C0A0647EAAB6A48753B033C56CB0F0900A2F5C4853375FD6";
        public const string BrainpoolP192r1Gy =
            "14B690866ABD5BB88B5F4828C1490002E6773FA2FA299B8F";

        /*
         * brainpoolP192t1
         */
        public const string BrainpoolP192t1A =
            "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86294";
        public const string BrainpoolP192t1B =
            "13D56FFAEC78681E68F9DEB43B35BEC2FB68542E27897B79";
        public const string BrainpoolP192t1Prime =
            "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86297";
        public const string BrainpoolP192t1Order =
            "C302F41D932A36CDA7A3462F9E9E916B5BE8F1029AC4ACC1";
        public const int BrainpoolP192t1Cofactor = 1;
        public const string BrainpoolP192t1Gx =
            "3AE9E58C82F63C30282E1FE7BBF43FA72C446AF6F4618129";
        public const string BrainpoolP192t1Gy =
            "097E2C5667C2223A902AB5CA449D0084B7E5B3DE7CCC01C9";

        /*
         * brainpoolP224r1
         */
        public const string BrainpoolP224r1A =
            "68A5E62CA9CE6C1C299803A6C1530B514E182AD8B0042A59CAD29F43";
        public const string BrainpoolP224r1B =
            "2580F63CCFE44138870713B1A92369E33E2135D266DBB372386C400B";
        public const string BrainpoolP224r1Prime =
            "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FF";
        public const string BrainpoolP224r1Order =
            "D7C134AA264366862A18302575D0FB98D116BC4B6DDEBCA3A5A7939F";
        public const int BrainpoolP224r1Cofactor = 1;
        public const string BrainpoolP224r1Gx =
            "0D9029AD2C7E5CF4340823B2A87DC68C9E4CE3174C1E6EFDEE12C07D";
        public const string BrainpoolP224r1Gy =
            "58AA56F772C0726F24C6B89E4ECDAC24354B9E99CAA3F6D3761402CD";

        /*
         * brainpoolP224t1
         */
        public const string BrainpoolP224t1A =
            "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FC";
        public const string BrainpoolP224t1B =
            "4B337D934104CD7BEF271BF60CED1ED20DA14C08B3BB64F18A60888D";
        public const string BrainpoolP224t1Prime =
            "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FF";
        public const string BrainpoolP224t1Order =
            "D7C134AA264366862A18302575D0FB98D116BC4B6DDEBCA3A5A7939F";
        public const int BrainpoolP224t1Cofactor = 1;
        public const string BrainpoolP224t1Gx =
            "6AB1E344CE25FF3896424E7FFE14762ECB49F8928AC0C76029B4D580";
        public const string BrainpoolP224t1Gy =
            "0374E9F5143E568CD23F3F4D7C0D4B1E41C8CC0D1C6ABD5F1A46DB4C";

        /*
         * brainpoolP256r1
         */
        public const string BrainpoolP256r1A =
            "7D5A0975FC2C3057EEF67530417AFFE7FB8055C126DC5C6CE94A4B44F330B5D9";
        public const string BrainpoolP256r1B =
            "26DC5C6CE94A4B44F330B5D9BBD77CBF958416295CF7E1CE6BCCDC18FF8C07B6";
        public const string BrainpoolP256r1Prime =
            "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377";
        public const string BrainpoolP256r1Order =
            "A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7";
        public const int BrainpoolP256r1Cofactor = 1;
        public const string BrainpoolP256r1Gx =
            "8BD2AEB9CB7E57CB2C4B482FFC81B7AFB9DE27E1E3BD23C23A4453BD9ACE3262";
        public const string BrainpoolP256r1Gy =
            "547EF835C3DAC4FD97F8461A14611DC9C27745132DED8E545C1D54C72F046997";

        /*
         * brainpoolP256t1
         */
        public const string BrainpoolP256t1A =
            "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5374";
        public const string BrainpoolP256t1B =
            "662C61C430D84EA4FE66A7733D0B76B7BF93EBC4AF2F49256AE58101FEE92B04";
        public const string BrainpoolP256t1Prime =
            "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377";
        public const string BrainpoolP256t1Order =
            "A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7";
        public const int BrainpoolP256t1Cofactor = 1;
        public const string BrainpoolP256t1Gx =
            "A3E8EB3CC1CFE7B7732213B23A656149AFA142C47AAFBC2B79A191562E1305F4";
        public const string BrainpoolP256t1Gy =
            "2D996C823439C56D7F7B22E14644417E69BCB6DE39D027001DABE8F35B25C9BE";

        /*
         * brainpoolP320r1
         */
        public const string BrainpoolP320r1A =
            "3EE30B568FBAB0F883CCEBD46D3F3BB8A2A73513F5EB79DA66190EB085FFA9F4" + "92F375A97D860EB4";
        /// <summary>
        /// Split into two literals; the concatenation of constants is itself a constant, so
        /// HexToBytes sees one string.
        /// </summary>
        public const string BrainpoolP320r1B =
            "520883949DFDBC42D3AD198640688A6FE13F41349554B49ACC31DCCD" + "884539816F5EB4AC8FB1F1A6";
        public const string BrainpoolP320r1Prime =
            "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E27";
        public const string BrainpoolP320r1Order =
            "D35E472036BC4FB7E13C785ED201E065F98FCFA5B68F12A32D482EC7EE8658E98691555B44C59311";
        public const int BrainpoolP320r1Cofactor = 1;
        public const string BrainpoolP320r1Gx =
            "43BD7E9AFB53D8B85289BCC48EE5BFE6F20137D10A087EB6E7871E2A10A599C710AF8D0D39E20611";
        public const string BrainpoolP320r1Gy =
            "14FDD05545EC1CC8AB4093247F77275E0743FFED117182EAA9C77877AAAC6AC7D35245D1692E8EE1";

        /*
         * brainpoolP320t1
         */
        public const string BrainpoolP320t1A =
            "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E24";
        public const string BrainpoolP320t1B =
            "A7F561E038EB1ED560B3D147DB782013064C19F27ED27C6780AAF77FB8A547CEB5B4FEF422340353";
        public const string BrainpoolP320t1Prime =
            "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E27";
        public const string BrainpoolP320t1Order =
            "D35E472036BC4FB7E13C785ED201E065F98FCFA5B68F12A32D482EC7EE8658E98691555B44C59311";
        public const int BrainpoolP320t1Cofactor = 1;
        /// <summary>
        /// Also joined at compile time into one constant string.
        /// </summary>
        public const string BrainpoolP320t1Gx =
            "925BE9FB01AFC6FB4D3E7D4990010F813408AB106C4F09CB7EE07868C" + "C136FFF3357F624A21BED52";
        public const string BrainpoolP320t1Gy =
            "63BA3A7A27483EBF6671DBEF7ABB30EBEE084E58A0B077AD42A5A0989" + "D1EE71B1B9BC0455FB0D2C3";

        /*
         * brainpoolP384r1
         */
        public const string BrainpoolP384r1A =
            "7BC382C63D8C150C3C72080ACE05AFA0C2BEA28E4FB22787139165EFBA91F90F" + "8AA5814A503AD4EB04A8C7DD22CE2826";
        /// <summary>
        /// A single literal, while the A constant above it is joined from two.
        /// </summary>
        public const string BrainpoolP384r1B =
            "04A8C7DD22CE28268B39B55416F0447C2FB77DE107DCD2A62E880EA53EEB62D57CB4390295DBC9943AB78696FA504C11";
        public const string BrainpoolP384r1Prime =
            "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC53";
        public const string BrainpoolP384r1Order =
            "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B31F166E6CAC0425A7CF3AB6AF6B7FC3103B883202E9046565";
        public const int BrainpoolP384r1Cofactor = 1;
        public const string BrainpoolP384r1Gx =
            "1D1C64F068CF45FFA2A63A81B7C13F6B8847A3E77EF14FE3DB7FCAFE0CBD10E8E826E03436D646AAEF87B2E247D4AF1E";
        public const string BrainpoolP384r1Gy =
            "8ABE1D7520F9C2A45CB1EB8E95CFD55262B70B29FEEC5864E19C054FF99129280E4646217791811142820341263C5315";

        /*
         * brainpoolP384t1
         */
        public const string BrainpoolP384t1A =
            "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC50";
        public const string BrainpoolP384t1B =
            "7F519EADA7BDA81BD826DBA647910F8C4B9346ED8CCDC64E4B1ABD11756DCE1D2074AA263B88805CED70355A33B471EE";
        public const string BrainpoolP384t1Prime =
            "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC53";
        public const string BrainpoolP384t1Order =
            "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B31F166E6CAC0425A7CF3AB6AF6B7FC3103B883202E9046565";
        public const int BrainpoolP384t1Cofactor = 1;
        public const string BrainpoolP384t1Gx =
            "18DE98B02DB9A306F2AFCD7235F72A819B80AB12EBD653172476FECD462AABFFC4FF191B946A5F54D8D0AA2F418808CC";
        public const string BrainpoolP384t1Gy =
            "25AB056962D30651A114AFD2755AD336747F93475B7A1FCA3B88F2B6A208CCFE469408584DC2B2912675BF5B9E582928";

        /*
         * brainpoolP512r1
         */
        public const string BrainpoolP512r1A =
            "7830A3318B603B89E2327145AC234CC594CBDD8D3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CA";
        /// <summary>
        /// Widened to the 64-byte prime, which this text already fills.
        /// </summary>
        public const string BrainpoolP512r1B =
            "3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CADC083E67984050B75EBAE5DD2809BD638016F723";
        public const string BrainpoolP512r1Prime =
            "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F3";
        public const string BrainpoolP512r1Order =
            "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA70330870553E5C414CA92619418661197FAC10471DB1D381085DDADDB58796829CA90069";
        public const int BrainpoolP512r1Cofactor = 1;
        public const string BrainpoolP512r1Gx =
            "81AEE4BDD82ED9645A21322E9C4C6A9385ED9F70B5D916C1B43B62EEF4D0098EFF3B1F78E2D0D48D50D1687B93B97D5F7C6D5047406A5E688B352209BCB9F822";
        public const string BrainpoolP512r1Gy =
            "7DDE385D566332ECC0EABFA9CF7822FDF209F70024A57B1AA000C55B881F8111B2DCDE494A5F485E5BCA4BD88A2763AED1CA2B2FA8F0540678CD1E0F3AD80892";

        /*
         * brainpoolP512t1
         */
        public const string BrainpoolP512t1A =
            "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F0";
        /// <summary>
        /// Same prime and order as brainpoolP512r1, different A, B and generator.
        /// </summary>
        public const string BrainpoolP512t1B =
            "7CBBBCF9441CFAB76E1890E46884EAE321F70C0BCB4981527897504BEC3E36A62BCDFA2304976540F6450085F2DAE145C22553B465763689180EA2571867423E";
        public const string BrainpoolP512t1Prime =
            "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F3";
        public const string BrainpoolP512t1Order =
            "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA70330870553E5C414CA92619418661197FAC10471DB1D381085DDADDB58796829CA90069";
        public const int BrainpoolP512t1Cofactor = 1;
        public const string BrainpoolP512t1Gx =
            "640ECE5C12788717B9C1BA06CBC2A6FEBA85842458C56DDE9DB1758D39C0313D82BA51735CDB3EA499AA77A7D6943A64F7A3F25FE26F06B51BAA2696FA9035DA";
        public const string BrainpoolP512t1Gy =
            "5B534BD595F5AF0FA2C892376C84ACE1BB4E3019B71634C01131159CAE03CEE9D9932184BEEF216BD71DF2DADF86A627306ECFF96DBB8BACE198B61E00F8B332";

        #endregion Brainpool curves

        #region Curve25519 and Curve448

        /// <summary>
        /// Loaded by CreateCurve through the generic prime-field path with Curve25519Prime and
        /// registered in the static constructor.
        /// </summary>
        public const string Curve25519A =
            "2AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA984914A144";
        public const string Curve25519B =
            "7B425ED097B425ED097B425ED097B425ED097B425ED097B4260B5E9C7710C864";
        public const string Curve25519Prime =
            "7FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFED";
        public const string Curve25519Order =
            "1000000000000000000000000000000014DEF9DEA2F79CD65812631A5CF5D3ED";
        /// <summary>
        /// Cofactor 8 is stored but, like every cofactor, not compared by SameParameters.
        /// </summary>
        public const int Curve25519Cofactor = 8;
        public const string Curve25519Gx =
            "2AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD245A";
        public const string Curve25519Gy =
            "20AE19A1B8A086B4E01EDD2C7748D14C923D4D7E6D7C61B229E9C5A27ECED3D9";
        /// <summary>
        /// Three bytes of text widened to the 56-byte prime.
        /// </summary>
        public const string Curve448A =
            "0262A6";
        public const string Curve448B =
            "01";
        public const string Curve448Prime =
            "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";
        public const string Curve448Order =
            "3FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7CCA23E9C44EDB49AED63690216CC2728DC58F552378C292AB5844F3";
        public const int Curve448Cofactor = 4;
        /// <summary>
        /// Becomes 55 zero bytes followed by 0x05.
        /// </summary>
        public const string Curve448Gx = "05";
        public const string Curve448Gy =
            "7D235D1295F5B1F66C98AB6E58326FCECBAE5D34F55545D060F75DC28DF3F6EDB8027E2346430D211312C4B150677AF76FD7223D457B5B1A";

        #endregion Curve25519 and Curve448

        #region Object identifiers

        /// <summary>
        /// Bytes compared by LookupOid and returned by GetOidBytes. These fields are public, static
        /// and not readonly, and GetOidBytes hands out the same arrays, so nothing may write into
        /// them without changing every later lookup.
        /// </summary>
        public static byte[] C2pnb163v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 1
                };

        public static byte[] C2pnb163v2Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 2
                };

        public static byte[] C2pnb163v3Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 3
                };

        public static byte[] C2pnb176w1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 4
                };

        public static byte[] C2tnb191v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 5
                };

        public static byte[] C2tnb191v2Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 6
                };

        public static byte[] C2tnb191v3Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 7
                };

        public static byte[] C2onb191v4Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 8
                };

        public static byte[] C2onb191v5Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 9
                };

        public static byte[] C2pnb208w1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 10
                };

        public static byte[] C2tnb239v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 11
                };

        public static byte[] C2tnb239v2Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 12
                };

        public static byte[] C2tnb239v3Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 13
                };

        public static byte[] C2onb239v4Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 14
                };

        public static byte[] C2onb239v5Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 15
                };

        public static byte[] C2pnb272w1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 16
                };

        public static byte[] C2pnb304w1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 17
                };

        public static byte[] C2tnb359v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 18
                };

        public static byte[] C2pnb368w1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 19
                };

        public static byte[] C2tnb431r1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 0, 20
                };

        /// <summary>
        /// Prime192v1Oid and Secp192r1Oid hold the same bytes, as do Prime256v1Oid and
        /// Secp256r1Oid; LookupOid maps either array of a pair to one id.
        /// </summary>
        public static byte[] Prime192v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 1
                };

        public static byte[] Prime192v2Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 2
                };

        public static byte[] Prime192v3Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 3
                };

        public static byte[] Prime239v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 4
                };

        public static byte[] Prime239v2Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 5
                };

        public static byte[] Prime239v3Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 6
                };

        public static byte[] Prime256v1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 7
                };

        /// <summary>
        /// The SEC arrays are declared by curve name, and their values do not follow the order of
        /// the curve ids, so LookupOid and GetOidBytes pair them by name.
        /// </summary>
        public static byte[] Secp112r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 6
                };

        public static byte[] Secp112r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 7
                };

        public static byte[] Secp128r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 28
                };

        public static byte[] Secp128r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 29
                };

        public static byte[] Secp160k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 9
                };

        public static byte[] Secp160r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 8
                };

        public static byte[] Secp160r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 30
                };

        public static byte[] Secp192k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 31
                };

        public static byte[] Secp192r1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 1
                };

        public static byte[] Secp224k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 32
                };

        public static byte[] Secp224r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 33
                };

        public static byte[] Secp256k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 10
                };

        public static byte[] Secp256r1Oid =
            new byte[]
                {
                    42, 134, 72, 206, 61, 3, 1, 7
                };

        public static byte[] Secp384r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 34
                };

        public static byte[] Secp521r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 35
                };

        public static byte[] Sect113r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 4
                };

        public static byte[] Sect113r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 5
                };

        public static byte[] Sect131r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 22
                };

        public static byte[] Sect131r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 23
                };

        public static byte[] Sect163k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 1
                };

        public static byte[] Sect163r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 2
                };

        public static byte[] Sect163r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 15
                };

        public static byte[] Sect193r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 24
                };

        public static byte[] Sect193r2Oid =
            new byte[]
                {
                    43, 129, 4, 0, 25
                };

        public static byte[] Sect233k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 26
                };

        public static byte[] Sect233r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 27
                };

        public static byte[] Sect239k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 3
                };

        public static byte[] Sect283k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 16
                };

        public static byte[] Sect283r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 17
                };

        public static byte[] Sect409k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 36
                };

        public static byte[] Sect409r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 37
                };

        public static byte[] Sect571k1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 38
                };

        public static byte[] Sect571r1Oid =
            new byte[]
                {
                    43, 129, 4, 0, 39
                };

        public static byte[] GostTestOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 35, 0
                };

        public static byte[] CryptoProAOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 35, 1
                };

        public static byte[] CryptoProBOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 35, 2
                };

        public static byte[] CryptoProCOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 35, 3
                };

        /// <summary>
        /// CryptoProXchAOid differs from CryptoProAOid although CreateCurve builds equal parameters
        /// for both ids, so the OID is what distinguishes them.
        /// </summary>
        public static byte[] CryptoProXchAOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 36, 0
                };

        public static byte[] CryptoProXchBOid =
            new byte[]
                {
                    42, 133, 3, 2, 2, 36, 1
                };

        /// <summary>
        /// Fourteen Brainpool arrays, r1 and t1 alternating, tested by LookupOid in the same
        /// alternating order.
        /// </summary>
        public static byte[] BrainpoolP160r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 1
                };

        public static byte[] BrainpoolP160t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 2
                };

        public static byte[] BrainpoolP192r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 3
                };

        public static byte[] BrainpoolP192t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 4
                };

        public static byte[] BrainpoolP224r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 5
                };

        public static byte[] BrainpoolP224t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 6
                };

        public static byte[] BrainpoolP256r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 7
                };

        public static byte[] BrainpoolP256t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 8
                };

        public static byte[] BrainpoolP320r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 9
                };

        public static byte[] BrainpoolP320t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 10
                };

        public static byte[] BrainpoolP384r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 11
                };

        public static byte[] BrainpoolP384t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 12
                };

        public static byte[] BrainpoolP512r1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 13
                };

        public static byte[] BrainpoolP512t1Oid =
            new byte[]
                {
                    43, 36, 3, 3, 2, 8, 1, 1, 14
                };

        public static byte[] Curve25519AltOid =
            new byte[]
                {
                    1, 3, 6, 1, 4, 1, 30, 29, 1, 5, 1
                };

        public static byte[] Curve448Oid =
            new byte[]
                {
                    43, 6, 1, 4, 1, 218, 71, 15, 2
                };

        public static byte[] Curve25519Oid =
            new byte[]
                {
                    43, 6, 1, 4, 1, 218, 71, 15, 1
                };

        public static byte[] GnuCurve3Oid =
            new byte[]
                {
                    43, 6, 1, 4, 1, 218, 71, 15, 3
                };

        public static byte[] GnuCurve4Oid =
            new byte[]
                {
                    43, 6, 1, 4, 1, 218, 71, 15, 4
                };

        public static byte[] Oid101_100 =
            new byte[]
                {
                    43, 101, 100
                };

        public static byte[] Oid101_101 =
            new byte[]
                {
                    43, 101, 101
                };

        public static byte[] X25519Oid =
            new byte[]
                {
                    43, 101, 110
                };

        public static byte[] X448Oid =
            new byte[]
                {
                    43, 101, 111
                };

        public static byte[] Ed25519Oid =
            new byte[]
                {
                    43, 101, 112
                };

        public static byte[] Ed448Oid =
            new byte[]
                {
                    43, 101, 113
                };

        public static byte[] Oid101_114 =
            new byte[]
                {
                    43, 101, 114
                };

        public static byte[] Oid101_115 =
            new byte[]
                {
                    43, 101, 115
                };

        #endregion Object identifiers

        /// <summary>
        /// Runs once before the class is first used. Creates the registry and the shared empty
        /// array, then builds and stores 23 curves keyed by their ids: the P-256, P-384 and P-521
        /// ids, Curve25519 and Curve448, the four secp k curves and all fourteen Brainpool curves.
        /// Only these are reachable through GetCurve and the matching in the seven-array
        /// constructor. A CryptographicException from CreateCurve ends the sequence without
        /// rethrowing, so the registry then holds only the curves added before it.
        /// </summary>
        static ECDomainParameters()
        {
            // The table must exist before the first SyncSet; CreateCurve never reads it, so
            // filling it from here does not recurse into an unfinished registry.
            curves = new Hashtable();
            emptyBytes = new byte[0];

            try
            {
                // Each key equals the id passed to CreateCurve, which also stores it in curveId,
                // so a registered curve's key and curveId agree.
                CoreUtilities.SyncSet(curves, Secp256r1, CreateCurve(Secp256r1));
                CoreUtilities.SyncSet(curves, NistP384, CreateCurve(NistP384));
                CoreUtilities.SyncSet(curves, NistP521, CreateCurve(NistP521));
                CoreUtilities.SyncSet(curves, Curve25519, CreateCurve(Curve25519));
                CoreUtilities.SyncSet(curves, Curve448, CreateCurve(Curve448));
                CoreUtilities.SyncSet(curves, Secp160k1, CreateCurve(Secp160k1));
                CoreUtilities.SyncSet(curves, Secp192k1, CreateCurve(Secp192k1));
                CoreUtilities.SyncSet(curves, Secp224k1, CreateCurve(Secp224k1));
                CoreUtilities.SyncSet(curves, Secp256k1, CreateCurve(Secp256k1));
                CoreUtilities.SyncSet(curves, BrainpoolP160r1, CreateCurve(BrainpoolP160r1));
                CoreUtilities.SyncSet(curves, BrainpoolP192r1, CreateCurve(BrainpoolP192r1));
                CoreUtilities.SyncSet(curves, BrainpoolP224r1, CreateCurve(BrainpoolP224r1));
                CoreUtilities.SyncSet(curves, BrainpoolP256r1, CreateCurve(BrainpoolP256r1));
                CoreUtilities.SyncSet(curves, BrainpoolP320r1, CreateCurve(BrainpoolP320r1));
                CoreUtilities.SyncSet(curves, BrainpoolP384r1, CreateCurve(BrainpoolP384r1));
                CoreUtilities.SyncSet(curves, BrainpoolP512r1, CreateCurve(BrainpoolP512r1));
                CoreUtilities.SyncSet(curves, BrainpoolP160t1, CreateCurve(BrainpoolP160t1));
                CoreUtilities.SyncSet(curves, BrainpoolP192t1, CreateCurve(BrainpoolP192t1));
                CoreUtilities.SyncSet(curves, BrainpoolP224t1, CreateCurve(BrainpoolP224t1));
                CoreUtilities.SyncSet(curves, BrainpoolP256t1, CreateCurve(BrainpoolP256t1));
                CoreUtilities.SyncSet(curves, BrainpoolP320t1, CreateCurve(BrainpoolP320t1));
                CoreUtilities.SyncSet(curves, BrainpoolP384t1, CreateCurve(BrainpoolP384t1));
                CoreUtilities.SyncSet(curves, BrainpoolP512t1, CreateCurve(BrainpoolP512t1));
            }
            catch (CryptographicException)
            {
            }
        }
    }
    #endregion ECDomainParameters
}
