/*
 * Holds the domain parameters of an elliptic curve as big-endian byte arrays and builds a fixed
 * registry of named curves from hex constants. The arrays are the field value, coefficients A and
 * B, SeedBytes, Order, CofactorBytes and ExtraSeedBytes. A static constructor fills a Hashtable
 * with instances made by CreateNamedCurve; LookupCurveId matches any other instance against that
 * table and, on a match, copies the registered fields in. Field setup runs through SetFieldCode,
 * SetRepresentation, SetSeedBytes and the exponent setters, and it must finish before the
 * coefficient arrays are padded to FieldPrime.Length. Static helpers map between OID byte arrays
 * and integer ids and encode or decode points as a prefix byte followed by fixed-width
 * coordinates.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace PdfSigning2
{
	/// <summary>
	/// Mutable parameter set whose fields are public and written directly by CreateNamedCurve.
	/// Instances built by the static constructor live in NamedCurves and are shared with every
	/// caller that reads the registry. The seven-array constructor and CopyTo are the paths that
	/// give an instance its own arrays.
	/// </summary>
	internal class CurveDomainParameters
	{
		/// <summary>
		/// Small integer that CreateNamedCurve sets to 1, 2, 4 or 8 in each case. ParametersEqual
		/// ignores it, so it changes only through direct assignment or CopyTo from a matched
		/// registry entry.
		/// </summary>
		public int CofactorValue = 1;

		/// <summary>
		/// Field value in bytes. In RepresentationNormal its byte length is GetFieldByteLength and
		/// its bit length is GetFieldDegreeBits. In RepresentationCompressed it is rebuilt from the
		/// four reducePoly exponents by RebuildFieldPolynomial, or parsed into them by
		/// SetSeedBytes. CreateNamedCurve left-pads CurveA, CurveB, Order and CofactorBytes to its
		/// length, so it must be final before those are parsed.
		/// </summary>
		public byte[] FieldPrime;

		/// <summary>
		/// Coefficient that DecodePoint widens with LoadBigInt to the field's word count and passes
		/// to the y-recovery solver. Named curves store it left-padded to FieldPrime.Length.
		/// </summary>
		public byte[] CurveA;

		/// <summary>
		/// Second coefficient, handled the same way as CurveA in DecodePoint and in
		/// ParametersEqual.
		/// </summary>
		public byte[] CurveB;

		/// <summary>
		/// Compared by ParametersEqual and required to be non-empty by IsValid. CreateNamedCurve
		/// pads it to FieldPrime.Length, but leading zeros do not affect equality.
		/// </summary>
		public byte[] Order;

		/// <summary>
		/// Byte array beside CofactorValue, padded to FieldPrime.Length in named curves and part of
		/// both ParametersEqual and IsValid. Nothing keeps it consistent with CofactorValue.
		/// </summary>
		public byte[] CofactorBytes;

		/// <summary>
		/// Parsed in CreateNamedCurve with minLength 0, so it keeps its natural length rather than
		/// the field length. It takes part in ParametersEqual and must be non-empty for IsValid.
		/// The method named SetSeedBytes does not write this field; it writes FieldPrime.
		/// </summary>
		public byte[] SeedBytes;

		/// <summary>
		/// Optional array that many named cases never assign, leaving it null. ParametersEqual and
		/// IsValid ignore it, and CopyTo copies it only when the source holds one.
		/// </summary>
		public byte[] ExtraSeedBytes;

		/// <summary>
		/// Code last accepted by SetFieldCode. It stays at 24576 until SetFieldCode stores an
		/// accepted code, and IsValid requires a value from FieldCodeBase to FieldCodeTen.
		/// EncodePoint and DecodePoint pass it to BinaryFieldOps unchanged.
		/// </summary>
		public int FieldCode = 24576;

		/// <summary>
		/// Chooses how the field is held. RepresentationNormal keeps FieldPrime as given;
		/// RepresentationCompressed keeps FieldPrime and the four exponents in step. The starting
		/// value 24576 matches neither, so GetFieldByteLength falls to the exponent formula and
		/// IsValid returns false until a mode is set.
		/// </summary>
		public int RepresentationMode = 24576;

		/// <summary>
		/// Highest exponent. In compressed mode it is what GetFieldDegreeBits returns and the input
		/// to GetFieldByteLength; for example 131 gives (131 + 7) &gt;&gt; 3 = 17 bytes.
		/// </summary>
		private int reducePolyTop;

		/// <summary>
		/// These three lower exponents go with reducePolyTop to BinaryFieldOps.SetTrinomialBits.
		/// Their setters ignore negative values, and SetSeedBytes with an empty array resets all
		/// four exponents to zero.
		/// </summary>
		private int reducePolyMid1;

		private int reducePolyMid2;

		private int reducePolyLow;

		/// <summary>
		/// CurveIdUnset and CurveIdDefault both equal the initial FieldCode and RepresentationMode,
		/// so they mark an instance where neither field code nor mode has been chosen.
		/// </summary>
		public const int CurveIdUnset = 24576;

		public const int CurveIdDefault = 24576;

		/// <summary>
		/// In this mode EncodePoint takes the compression bit from the last byte of y, and
		/// DecodePoint recovers y with BinaryFieldOps.SolveHalfTrace.
		/// </summary>
		public const int RepresentationNormal = 24577;

		/// <summary>
		/// In this mode the exponent setters rebuild FieldPrime, SetSeedBytes extracts exponents,
		/// and point compression uses TraceOfElement and SolveQuadraticEquation.
		/// </summary>
		public const int RepresentationCompressed = 24578;

		/// <summary>
		/// IsValid rejects this mode, and EncodePoint throws for it when compression is requested.
		/// EncodePoint chooses the hybrid point layout from its own flag, not from this value.
		/// </summary>
		public const int RepresentationHybrid = 24579;

		/// <summary>
		/// Lower bound for IsValid. SetFieldCode accepts it without touching FieldPrime or the
		/// mode, so the caller must set both afterwards, as CreateNamedCurve does.
		/// </summary>
		public const int FieldCodeBase = 24832;

		public const int FieldCodeStandard = 24832;

		public const int FieldCodeDefault = 24832;

		/// <summary>
		/// With FieldCodeOne to FieldCodeFive, SetFieldCode picks RepresentationNormal and loads a
		/// PrimeHex value. With FieldCodeSix to FieldCodeTen it picks RepresentationCompressed and
		/// loads a PolyHex value.
		/// </summary>
		public const int FieldCodeOne = 24833;

		public const int FieldCodeTwo = 24834;

		public const int FieldCodeThree = 24835;

		public const int FieldCodeFour = 24836;

		public const int FieldCodeFive = 24837;

		public const int FieldCodeSix = 24838;

		public const int FieldCodeSeven = 24839;

		public const int FieldCodeEight = 24840;

		public const int FieldCodeNine = 24841;

		public const int FieldCodeTen = 24842;

		/// <summary>
		/// Shares its value with FieldCodeTen, so both names select the same SetFieldCode case and
		/// load PolyHex05.
		/// </summary>
		public const int FieldCodeEleven = 24842;

		/// <summary>
		/// Same value that namedCurveId starts with; LookupCurveId searches the registry only while
		/// the id holds it.
		/// </summary>
		public const int NoCurveId = -1;

		/// <summary>
		/// The CurveId constants, including the Alt variants that repeat a value, are plain
		/// integers equal to the number in their name. They serve as MapOidToCurveId return values,
		/// and some also supply byte values inside the OidBytes arrays.
		/// </summary>
		public const int CurveIdZero = 0;

		public const int CurveIdZeroAlt = 0;

		public const int CurveIdOne = 1;

		public const int CurveIdTwo = 2;

		public const int CurveId78 = 78;

		public const int CurveId79 = 79;

		public const int CurveId5 = 5;

		public const int CurveId6 = 6;

		public const int CurveId7 = 7;

		public const int CurveId8 = 8;

		public const int CurveId9 = 9;

		public const int CurveId10 = 10;

		public const int CurveId11 = 11;

		public const int CurveId12 = 12;

		public const int CurveId13 = 13;

		public const int CurveId14 = 14;

		public const int CurveId15 = 15;

		public const int CurveId16 = 16;

		public const int CurveId17 = 17;

		public const int CurveId18 = 18;

		public const int CurveId19 = 19;

		public const int CurveId20 = 20;

		public const int CurveId21 = 21;

		public const int CurveId22 = 22;

		public const int CurveId23 = 23;

		public const int CurveId24 = 24;

		public const int CurveId25 = 25;

		public const int CurveId26 = 26;

		public const int CurveId27 = 27;

		public const int CurveId28 = 28;

		public const int CurveId29 = 29;

		public const int CurveId30 = 30;

		public const int CurveId31 = 31;

		public const int CurveId32 = 32;

		public const int CurveId11Alt = 11;

		public const int CurveId33 = 33;

		public const int CurveId34 = 34;

		public const int CurveId35 = 35;

		public const int CurveId36 = 36;

		public const int CurveId37 = 37;

		public const int CurveIdZeroAlt2 = 0;

		public const int CurveId38 = 38;

		public const int CurveId39 = 39;

		public const int CurveId40 = 40;

		public const int CurveId41 = 41;

		public const int CurveId42 = 42;

		public const int CurveId43 = 43;

		public const int CurveId44 = 44;

		public const int CurveId45 = 45;

		public const int CurveId46 = 46;

		public const int CurveId47 = 47;

		public const int CurveId48 = 48;

		public const int CurveId49 = 49;

		public const int CurveId50 = 50;

		public const int CurveId51 = 51;

		public const int CurveId52 = 52;

		public const int CurveId53 = 53;

		public const int CurveId54 = 54;

		public const int CurveId55 = 55;

		public const int CurveId56 = 56;

		public const int CurveId57 = 57;

		public const int CurveId11Alt2 = 11;

		public const int CurveId13Alt = 13;

		public const int CurveIdZeroAlt3 = 0;

		public const int CurveIdOneAlt = 1;

		public const int CurveIdTwoAlt = 2;

		public const int CurveId21Alt = 21;

		public const int CurveId25Alt = 25;

		public const int CurveId28Alt = 28;

		public const int CurveId30Alt = 30;

		public const int CurveId32Alt = 32;

		public const int CurveId19Alt = 19;

		public const int CurveId24Alt = 24;

		public const int CurveId27Alt = 27;

		public const int CurveId29Alt = 29;

		public const int CurveId31Alt = 31;

		public const int CurveId58 = 58;

		public const int CurveId59 = 59;

		public const int CurveId60 = 60;

		public const int CurveId61 = 61;

		public const int CurveId62 = 62;

		public const int CurveId63 = 63;

		public const int CurveId64 = 64;

		public const int CurveId65 = 65;

		public const int CurveId66 = 66;

		public const int CurveId67 = 67;

		public const int CurveId68 = 68;

		public const int CurveId69 = 69;

		public const int CurveId70 = 70;

		public const int CurveId71 = 71;

		public const int CurveId72 = 72;

		public const int CurveId73 = 73;

		public const int CurveId74 = 74;

		public const int CurveId75 = 75;

		public const int CurveId76 = 76;

		public const int CurveId77 = 77;

		/// <summary>
		/// Ids 3 and 4 are returned by MapOidToCurveId for OidBytes083 and OidBytes082, built by
		/// CreateNamedCurve, and registered by the static constructor.
		/// </summary>
		public const int CurveId3 = 3;

		public const int CurveId4 = 4;

		/// <summary>
		/// Result of LookupCurveId when no registry entry matches and of MapOidToCurveId for an
		/// unknown OID. IsValid's range check is inclusive, so this id passes it.
		/// </summary>
		public const int CurveId80 = 80;

		public const int CurveId80Alt = 80;

		/// <summary>
		/// Registry filled once by the static constructor, keyed by integer id and holding
		/// CurveDomainParameters values. GetCurveById and LookupCurveId read it through
		/// SystemUtilities helpers.
		/// </summary>
		private static Hashtable NamedCurves = new Hashtable();

		/// <summary>
		/// Single zero-length array that DecodePoint returns for prefix 0, so both output slots
		/// then point to this one instance.
		/// </summary>
		private static byte[] EmptyBytes = new byte[0];

		/// <summary>
		/// CreateNamedCurve passes PrimeHex01 to PrimeHex05, PrimeHex07 and PrimeHex09 to
		/// SetSeedBytes; SetFieldCode passes PrimeHex06, 08, 10, 11 and 12. All are parsed through
		/// HexToBytes without padding, so their length sets FieldPrime.Length.
		/// </summary>
		private const string PrimeHex01 = "DB7C2ABF62E35E668076BEAD208B";

		private const string PrimeHex02 = "FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFF";

		private const string PrimeHex03 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC73";

		private const string PrimeHex04 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7FFFFFFF";

		private const string PrimeHex05 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFEE37";

		private const string PrimeHex06 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFF";

		private const string PrimeHex07 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFE56D";

		private const string PrimeHex08 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF000000000000000000000001";

		private const string PrimeHex09 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFC2F";

		private const string PrimeHex10 = "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF";

		private const string PrimeHex11 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFF";

		private const string PrimeHex12 = "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";

		/// <summary>
		/// SetFieldCode loads these for FieldCodeSix to FieldCodeTen after switching to compressed
		/// mode, so SetSeedBytes also derives the four reducePoly exponents from each.
		/// </summary>
		private const string PolyHex01 = "0800000000000000000000000000000000000000C9";

		private const string PolyHex02 = "020000000000000000000000000000000000000004000000000000000001";

		private const string PolyHex03 = "0800000000000000000000000000000000000000000000000000000000000000000010A1";

		private const string PolyHex04 = "02000000000000000000000000000000000000000000000000000000000000000000000000000000008000000000000000000001";

		private const string PolyHex05 = "080000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000425";

		/// <summary>
		/// Each CreateNamedCurve case reads CurveA, CurveB, SeedBytes, Order, CofactorBytes and
		/// sometimes ExtraSeedBytes from these strings. Several strings are read by more than one
		/// case; CurveHexParam046 and CurveHexParam158 each serve six cases. Editing a shared
		/// string therefore changes every curve that uses it and can stop registry matches for
		/// stored parameters.
		/// </summary>
		public const string CurveHexParam018 = "DB7C2ABF62E35E668076BEAD2088";

		public const string CurveHexParam019 = "659EF8BA043916EEDE8911702B22";

		public const string CurveHexParam020 = "DB7C2ABF62E35E7628DFAC6561C5";

		/// <summary>
		/// Its value 1 serves as the low-bit mask and as the one-byte step past the point prefix in
		/// EncodePoint, DecodePoint, HexToBytes and BitLength. Changing it changes all of those
		/// methods at once.
		/// </summary>
		public const int CurveIdSlot021 = 1;

		public const string CurveHexParam022 = "09487239995A5EE76B55F9C2F098";

		public const string CurveHexParam023 = "A89CE5AF8724C0A23E0E0FF77500";

		public const string CurveHexParam024 = "00F50B028E4D696E676875615175290472783FB1";

		public const string CurveHexParam025 = "6127C24C05F38A0AAAF65C0EF02C";

		public const string CurveHexParam026 = "51DEF1815DB5ED74FCC34C85D709";

		public const string CurveHexParam027 = "36DF0AAFD8B8D7597CA10520D04B";

		public const int CurveIdSlot028 = 4;

		public const string CurveHexParam029 = "4BA30AB5E892B4E1649DD0928643";

		public const string CurveHexParam030 = "ADCD46F5882E3747DEF36E956E97";

		public const string CurveHexParam031 = "002757A1114D696E6768756151755316C05E0BD4";

		public const string CurveHexParam032 = "FFFFFFFDFFFFFFFFFFFFFFFFFFFFFFFC";

		public const string CurveHexParam033 = "E87579C11079F43DD824993C2CEE5ED3";

		public const string CurveHexParam034 = "FFFFFFFE0000000075A30D1B9038A115";

		public const int CurveIdSlot035 = 1;

		public const string CurveHexParam036 = "161FF7528B899B2D0C28607CA52C5B86";

		public const string CurveHexParam037 = "CF5AC8395BAFEB13C02DA292DDED7A83";

		public const string CurveHexParam038 = "000E0D4D696E6768756151750CC03A4473D03679";

		public const string CurveHexParam039 = "D6031998D1B3BBFEBF59CC9BBFF9AEE1";

		public const string CurveHexParam040 = "5EEEFCA380D02919DC2C6558BB6D8A5D";

		public const string CurveHexParam041 = "3FFFFFFF7FFFFFFFBE0024720613B5A3";

		public const int CurveIdSlot042 = 4;

		public const string CurveHexParam043 = "7B6AA5D85E572983E6FB32A7CDEBC140";

		public const string CurveHexParam044 = "27B6916A894D3AEE7106FE805FC34B44";

		public const string CurveHexParam045 = "004D696E67687561517512D8F03431FCE63B88F4";

		public const string CurveHexParam046 = "00";

		public const string CurveHexParam047 = "07";

		public const string CurveHexParam048 = "0100000000000000000001B8FA16DFAB9ACA16B6B3";

		public const int CurveIdSlot049 = 1;

		public const string CurveHexParam050 = "3B4C382CE37AA192A4019E763036F4F5DD4D7EBB";

		public const string CurveHexParam051 = "938CF935318FDCED6BC28286531733C3F03C4FEE";

		public const string CurveHexParam052 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7FFFFFFC";

		public const string CurveHexParam053 = "1C97BEFC54BD7A8B65ACF89F81D4D4ADC565FA45";

		public const string CurveHexParam054 = "0100000000000000000001F4C8F927AED3CA752257";

		public const int CurveIdSlot055 = 1;

		public const string CurveHexParam056 = "4A96B5688EF573284664698968C38BB913CBFC82";

		public const string CurveHexParam057 = "23A628553168947D59DCC912042351377AC5FB32";

		public const string CurveHexParam058 = "1053CDE42C14D696E67687561517533BF3F83345";

		public const string CurveHexParam059 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFAC70";

		public const string CurveHexParam060 = "B4E134D3FB59EB8BAB57274904664D5AF50388BA";

		public const string CurveHexParam061 = "0100000000000000000000351EE786A818F3A1A16B";

		public const int CurveIdSlot062 = 1;

		public const string CurveHexParam063 = "52DCB034293A117E1F4FF11B30F7199D3144CE6D";

		public const string CurveHexParam064 = "FEAFFEF2E331F296E071FA0DF9982CFEA7D43F2E";

		public const string CurveHexParam065 = "B99B99B099B323E02709A4D696E6768756151751";

		public const string CurveHexParam066 = "00";

		public const string CurveHexParam067 = "03";

		public const string CurveHexParam068 = "FFFFFFFFFFFFFFFFFFFFFFFE26F2FC170F69466A74DEFD8D";

		public const int CurveIdSlot069 = 1;

		public const string CurveHexParam070 = "DB4FF10EC057E9AE26B07D0280B7F4341DA5D1B1EAE06C7D";

		public const string CurveHexParam071 = "9B2F2F6D9C5628A7844163D015BE86344082AA88D95E2F9D";

		public const string CurveHexParam072 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFC";

		public const string CurveHexParam073 = "64210519E59C80E70FA7E9AB72243049FEB8DEECC146B9B1";

		public const string CurveHexParam074 = "FFFFFFFFFFFFFFFFFFFFFFFF99DEF836146BC9B1B4D22831";

		public const int CurveIdSlot075 = 1;

		public const string CurveHexParam076 = "188DA80EB03090F67CBF20EB43A18800F4FF0AFD82FF1012";

		public const string CurveHexParam077 = "07192B95FFC8DA78631011ED6B24CDD573F977A11E794811";

		public const string CurveHexParam078 = "3045AE6FC8422F64ED579528D38120EAE12196D5";

		public const string CurveHexParam079 = "00";

		public const string CurveHexParam080 = "05";

		public const string CurveHexParam081 = "010000000000000000000000000001DCE8D2EC6184CAF0A971769FB1F7";

		public const int CurveIdSlot082 = 1;

		public const string CurveHexParam083 = "A1455B334DF099DF30FC28A169A467E9E47075A90F7E650EB6B7A45C";

		public const string CurveHexParam084 = "7E089FED7FBA344282CAFBD6F7E319F7C0B0BD59E2CA4BDB556D61A5";

		public const string CurveHexParam085 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFE";

		public const string CurveHexParam086 = "B4050A850C04B3ABF54132565044B0B7D7BFD8BA270B39432355FFB4";

		public const string CurveHexParam087 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFF16A2E0B8F03E13DD29455C5C2A3D";

		public const int CurveIdSlot088 = 1;

		public const string CurveHexParam089 = "B70E0CBD6BB4BF7F321390B94A03C1D356C21122343280D6115C1D21";

		public const string CurveHexParam090 = "BD376388B5F723FB4C22DFE6CD4375A05A07476444D5819985007E34";

		public const string CurveHexParam091 = "BD71344799D5C7FCDC45B59FA3B9AB8F6A948BC5";

		public const string CurveHexParam092 = "00";

		public const string CurveHexParam093 = "07";

		public const string CurveHexParam094 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEBAAEDCE6AF48A03BBFD25E8CD0364141";

		public const int CurveIdSlot095 = 1;

		public const string CurveHexParam096 = "79BE667EF9DCBBAC55A06295CE870B07029BFCDB2DCE28D959F2815B16F81798";

		public const string CurveHexParam097 = "483ADA7726A3C4655DA4FBFC0E1108A8FD17B448A68554199C47D08FFB10D4B8";

		public const string CurveHexParam098 = "FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFC";

		public const string CurveHexParam099 = "5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B";

		public const string CurveHexParam100 = "FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551";

		public const int CurveIdSlot101 = 1;

		public const string CurveHexParam102 = "6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296";

		public const string CurveHexParam103 = "4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5";

		public const string CurveHexParam104 = "C49D360886E704936A6678E1139D26B7819F7E90";

		public const string CurveHexParam105 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFF0000000000000000FFFFFFFC";

		public const string CurveHexParam106 = "B3312FA7E23EE7E4988E056BE3F82D19181D9C6EFE8141120314088F5013875AC656398D8A2ED19D2A85C8EDD3EC2AEF";

		public const string CurveHexParam107 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC7634D81F4372DDF581A0DB248B0A77AECEC196ACCC52973";

		public const int CurveIdSlot108 = 1;

		public const string CurveHexParam109 = "AA87CA22BE8B05378EB1C71EF320AD746E1D3B628BA79B9859F741E082542A385502F25DBF55296C3A545E3872760AB7";

		public const string CurveHexParam110 = "3617DE4A96262C6F5D9E98BF9292DC29F8F41DBD289A147CE9DA3113B5F0B8C00A60B1CE1D7E819D7A431D7C90EA0E5F";

		public const string CurveHexParam111 = "A335926AA319A27A1D00896A6773A4827ACDAC73";

		public const string CurveHexParam112 = "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFC";

		public const string CurveHexParam113 = "0051953EB9618E1C9A1F929A21A0B68540EEA2DA725B99B315F3B8B489918EF109E156193951EC7E937B1652C0BD3BB1BF073573DF883D2C34F1EF451FD46B503F00";

		public const string CurveHexParam114 = "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFA51868783BF2F966B7FCC0148F709A5D03BB5C9B8899C47AEBB6FB71E91386409";

		public const int CurveIdSlot115 = 1;

		public const string CurveHexParam116 = "00C6858E06B70404E9CD9E3ECB662395B4429C648139053FB521F828AF606B4D3DBAA14B5E77EFE75928FE1DC127A2FFA8DE3348B3C1856A429BF97E7E31C2E5BD66";

		public const string CurveHexParam117 = "011839296A789A3BC0045C8A5FB42C7D1BD998F54449579B446817AFBD17273E662C97EE72995EF42640C550B9013FAD0761353C7086A272C24088BE94769FD16650";

		public const string CurveHexParam118 = "D09E8800291CB85396CC6717393284AAA0DA64BA";

		public const int CurveIdSlot119 = 9;

		public const string CurveHexParam120 = "003088250CA6E7C7FE649CE85820F7";

		public const string CurveHexParam121 = "00E8BEE4D3E2260744188BE0E9C723";

		public const string CurveHexParam122 = "0100000000000000D9CCEC8A39E56F";

		public const int CurveIdSlot123 = 2;

		public const string CurveHexParam124 = "009D73616F35F4AB1407D73562C10F";

		public const string CurveHexParam125 = "00A52830277958EE84D1315ED31886";

		public const string CurveHexParam126 = "10E723AB14D696E6768756151756FEBF8FCB49A9";

		public const int CurveIdSlot127 = 9;

		public const string CurveHexParam128 = "00689918DBEC7E5A0DD6DFC0AA55C7";

		public const string CurveHexParam129 = "0095E9A9EC9B297BD4BF36E059184F";

		public const string CurveHexParam130 = "010000000000000108789B2496AF93";

		public const int CurveIdSlot131 = 2;

		public const string CurveHexParam132 = "01A57A6A7B26CA5EF52FCDB8164797";

		public const string CurveHexParam133 = "00B3ADC94ED1FE674C06E695BABA1D";

		public const string CurveHexParam134 = "10C0FB15760860DEF1EEF4D696E676875615175D";

		public const int CurveIdSlot135 = 2;

		public const int CurveIdSlot136 = 3;

		public const int CurveIdSlot137 = 8;

		public const string CurveHexParam138 = "07A11B09A76B562144418FF3FF8C2570B8";

		public const string CurveHexParam139 = "0217C05610884B63B9C6C7291678F9D341";

		public const string CurveHexParam140 = "0400000000000000023123953A9464B54D";

		public const int CurveIdSlot141 = 2;

		public const string CurveHexParam142 = "0081BAF91FDF9833C40F9C181343638399";

		public const string CurveHexParam143 = "078C6E7EA38C001F73C8134B1B4EF9E150";

		public const string CurveHexParam144 = "4D696E676875615175985BD3ADBADA21B43A97E2";

		public const int CurveIdSlot145 = 2;

		public const int CurveIdSlot146 = 3;

		public const int CurveIdSlot147 = 8;

		public const string CurveHexParam148 = "03E5A88919D7CAFCBF415F07C2176573B2";

		public const string CurveHexParam149 = "04B8266A46C55657AC734CE38F018F2192";

		public const string CurveHexParam150 = "0400000000000000016954A233049BA98F";

		public const int CurveIdSlot151 = 2;

		public const string CurveHexParam152 = "0356DCD8F2F95031AD652D23951BB366A8";

		public const string CurveHexParam153 = "0648F06D867940A5366D9E265DE9EB240F";

		public const string CurveHexParam154 = "985BD3ADBAD4D696E676875615175A21B43A97E3";

		public const int CurveIdSlot155 = 3;

		public const int CurveIdSlot156 = 6;

		public const int CurveIdSlot157 = 7;

		public const string CurveHexParam158 = "01";

		public const string CurveHexParam159 = "01";

		public const string CurveHexParam160 = "04000000000000000000020108A2E0CC0D99F8A5EF";

		public const int CurveIdSlot161 = 2;

		public const string CurveHexParam162 = "02FE13C0537BBC11ACAA07D793DE4E6D5E5C94EEE8";

		public const string CurveHexParam163 = "0289070FB05D38FF58321F2E800536D538CCDAA3D9";

		public const int CurveIdSlot164 = 3;

		public const int CurveIdSlot165 = 6;

		public const int CurveIdSlot166 = 7;

		public const string CurveHexParam167 = "07B6882CAAEFA84F9554FF8428BD88E246D2782AE2";

		public const string CurveHexParam168 = "0713612DCDDCB40AAB946BDA29CA91F73AF958AFD9";

		public const string CurveHexParam169 = "03FFFFFFFFFFFFFFFFFFFF48AAB689C29CA710279B";

		public const int CurveIdSlot170 = 2;

		public const string CurveHexParam171 = "0369979697AB43897789566789567F787A7876A654";

		public const string CurveHexParam172 = "00435EDB42EFAFB2989D51FEFCE3C80988F41FF883";

		public const string CurveHexParam173 = "24B7B137C8A14D696E6768756151756FD0DA2E5C";

		public const int CurveIdSlot174 = 3;

		public const int CurveIdSlot175 = 6;

		public const int CurveIdSlot176 = 7;

		public const string CurveHexParam177 = "01";

		public const string CurveHexParam178 = "020A601907B8C953CA1481EB10512F78744A3205FD";

		public const string CurveHexParam179 = "040000000000000000000292FE77E70C12A4234C33";

		public const int CurveIdSlot180 = 2;

		public const string CurveHexParam181 = "03F0EBA16286A2D57EA0991168D4994637E8343E36";

		public const string CurveHexParam182 = "D51FBC6C71A0094FA2CDD545B11C5C0C797324F1";

		public const string CurveHexParam183 = "85E25BFE5C86226CDB12016F7553F9D0E693A268";

		public const int CurveIdSlot184 = 15;

		public const string CurveHexParam185 = "0017858FEB7A98975169E171F77B4087DE098AC8A911DF7B01";

		public const string CurveHexParam186 = "00FDFB49BFE6C3A89FACADAA7A1E5BBC7CC1C2E5D831478814";

		public const string CurveHexParam187 = "01000000000000000000000000C7F34A778F443ACC920EBA49";

		public const int CurveIdSlot188 = 2;

		public const string CurveHexParam189 = "01F481BC5F0FF84A74AD6CDF6FDEF4BF6179625372D8C0C5E1";

		public const string CurveHexParam190 = "0025E399F2903712CCF3EA9E3A1AD17FB0B3201B6AF7CE1B05";

		public const string CurveHexParam191 = "103FAEC74D696E676875615175777FC5B191EF30";

		public const int CurveIdSlot192 = 15;

		public const string CurveHexParam193 = "0163F35A5137C2CE3EA6ED8667190B0BC43ECD69977702709B";

		public const string CurveHexParam194 = "00C9BB9E8927D4D64C377E2AB2856A5B16E3EFB7F61D4316AE";

		public const string CurveHexParam195 = "010000000000000000000000015AAB561B005413CCD4EE99D5";

		public const int CurveIdSlot196 = 2;

		public const string CurveHexParam197 = "00D9B67D192E0367C803F39E1A7E82CA14A651350AAE617E8F";

		public const string CurveHexParam198 = "01CE94335607C304AC29E7DEFBD9CA01F596F927224CDECF6C";

		public const string CurveHexParam199 = "10B7B4D696E676875615175137C8A16FD0DA2211";

		public const int CurveIdSlot200 = 74;

		public const string CurveHexParam201 = "00";

		public const string CurveHexParam202 = "01";

		public const string CurveHexParam203 = "8000000000000000000000000000069D5BB915BCD46EFB1AD5F173ABDF";

		public const int CurveIdSlot204 = 4;

		public const string CurveHexParam205 = "017232BA853A7E731AF129F22FF4149563A419C26BF50A4C9D6EEFAD6126";

		public const string CurveHexParam206 = "01DB537DECE819B7F70F555A67C427A8CD9BF18AEB9B56E0C11056FAE6A3";

		public const int CurveIdSlot207 = 74;

		public const string CurveHexParam208 = "01";

		public const string CurveHexParam209 = "66647EDE6C332C7F8C0923BB58213B333B20E9CE4281FE115F7D8F90AD";

		public const string CurveHexParam210 = "01000000000000000000000000000013E974E72F8A6922031D2603CFE0D7";

		public const int CurveIdSlot211 = 2;

		public const string CurveHexParam212 = "FAC9DFCBAC8313BB2139F1BB755FEF65BC391F8B36F8F8EB7371FD558B";

		public const string CurveHexParam213 = "01006A08A41903350678E58528BEBF8A0BEFF867A7CA36716F7E01F81052";

		public const string CurveHexParam214 = "74D59FF07F6B413D0EA14B344B20A2DB049B50C3";

		/// <summary>
		/// CreateNamedCurve passes this value to SetReducePolyMid1 when building id 26.
		/// </summary>
		public const int CurveIdSlot215 = 158;

		public const string CurveHexParam216 = "00";

		public const string CurveHexParam217 = "01";

		public const string CurveHexParam218 = "2000000000000000000000000000005A79FEC67CB6E91F1C1DA800E478A5";

		public const int CurveIdSlot219 = 4;

		public const string CurveHexParam220 = "29A0B6A887A983E9730988A68727A8B2D126C44CC2CC7B2A6555193035DC";

		public const string CurveHexParam221 = "76310804F12E549BDB011C103089E73510ACB275FC312A5DC6B76553F0CA";

		public const int CurveIdSlot222 = 5;

		public const int CurveIdSlot223 = 7;

		public const int CurveIdSlot224 = 12;

		public const string CurveHexParam225 = "00";

		public const string CurveHexParam226 = "01";

		public const string CurveHexParam227 = "01FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE9AE2ED07577265DFF7F94451E061E163C61";

		public const int CurveIdSlot228 = 4;

		public const string CurveHexParam229 = "0503213F78CA44883F1A3B8162F188E553CD265F23C1567A16876913B0C2AC2458492836";

		public const string CurveHexParam230 = "01CCDA380F1C9E318D90F95D07E5426FE87E45C0E8184698E45962364E34116177DD2259";

		public const int CurveIdSlot231 = 5;

		public const int CurveIdSlot232 = 7;

		public const int CurveIdSlot233 = 12;

		public const string CurveHexParam234 = "01";

		public const string CurveHexParam235 = "027B680AC8B8596DA5A4AF8A19A0303FCA97FD7645309FA2A581485AF6263E313B79A2F5";

		public const string CurveHexParam236 = "03FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEF90399660FC938A90165B042A7CEFADB307";

		public const int CurveIdSlot237 = 2;

		public const string CurveHexParam238 = "05F939258DB7DD90E1934F8C70B0DFEC2EED25B8557EAC9C80E2E198F8CDBECD86B12053";

		public const string CurveHexParam239 = "03676854FE24141CB98FE6D4B20D02B4516FF702350EDDB0826779C813F0DF45BE8112F4";

		public const string CurveHexParam240 = "77E2B07370EB0F832A6DD5B62DFC88CD06BB84BE";

		public const int CurveIdSlot241 = 87;

		public const string CurveHexParam242 = "00";

		public const string CurveHexParam243 = "01";

		public const string CurveHexParam244 = "007FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE5F83B2D4EA20400EC4557D5ED3E3E7CA5B4B5C83B8E01E5FCF";

		public const int CurveIdSlot245 = 4;

		public const string CurveHexParam246 = "0060F05F658F49C1AD3AB1890F7184210EFD0987E307C84C27ACCFB8F9F67CC2C460189EB5AAAA62EE222EB1B35540CFE9023746";

		public const string CurveHexParam247 = "01E369050B7C4E42ACBA1DACBF04299C3460782F918EA427E6325165E9EA10E3DA5F6C42E9C55215AA9CA27A5863EC48D8E0286B";

		public const int CurveIdSlot248 = 87;

		public const string CurveHexParam249 = "01";

		public const string CurveHexParam250 = "0021A5C2C8EE9FEB5C4B9A753B7B476B7FD6422EF1F3DD674761FA99D6AC27C8A9A197B272822F6CD57A55AA4F50AE317B13545F";

		public const string CurveHexParam251 = "010000000000000000000000000000000000000000000000000001E2AAD6A612F33307BE5FA47C3C9E052F838164CD37D9A21173";

		public const int CurveIdSlot252 = 2;

		public const string CurveHexParam253 = "015D4860D088DDB3496B0C6064756260441CDE4AF1771D4DB01FFE5B34E59703DC255A868A1180515603AEAB60794E54BB7996A7";

		public const string CurveHexParam254 = "0061B1CFAB6BE5F32BBFA78324ED106A7636B9C5A7BD198D0158AA4F5488D08F38514F1FDF4B4F40D2181B3681C364BA0273C706";

		public const string CurveHexParam255 = "4099B5A457F9D69F79213D094C4BCD4D4262210B";

		public const int CurveIdSlot256 = 2;

		public const int CurveIdSlot257 = 5;

		public const int CurveIdSlot258 = 10;

		public const string CurveHexParam259 = "00";

		public const string CurveHexParam260 = "01";

		public const string CurveHexParam261 = "020000000000000000000000000000000000000000000000000000000000000000000000131850E1F19A63E4B391A8DB917F4138B630D84BE5D639381E91DEB45CFE778F637C1001";

		public const int CurveIdSlot262 = 4;

		public const string CurveHexParam263 = "026EB7A859923FBC82189631F8103FE4AC9CA2970012D5D46024804801841CA44370958493B205E647DA304DB4CEB08CBBD1BA39494776FB988B47174DCA88C7E2945283A01C8972";

		public const string CurveHexParam264 = "0349DC807F4FBF374F4AEADE3BCA95314DD58CEC9F307A54FFC61EFC006D8A2C9D4979C0AC44AEA74FBEBBB9F772AEDCB620B01A7BA7AF1B320430C8591984F601CD4C143EF1C7A3";

		public const int CurveIdSlot265 = 2;

		public const int CurveIdSlot266 = 5;

		public const int CurveIdSlot267 = 10;

		public const string CurveHexParam268 = "01";

		public const string CurveHexParam269 = "02F40E7E2221F295DE297117B7F3D62F5C6A97FFCB8CEFF1CD6BA8CE4A9A18AD84FFABBD8EFA59332BE7AD6756A66E294AFD185A78FF12AA520E4DE739BACA0C7FFEFF7F2955727A";

		public const string CurveHexParam270 = "03FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFE661CE18FF55987308059B186823851EC7DD9CA1161DE93D5174D66E8382E9BB2FE84E47";

		public const int CurveIdSlot271 = 2;

		public const string CurveHexParam272 = "0303001D34B856296C16C0D40D3CD7750A93D1D2955FA80AA5F40FC8DB7B2ABDBDE53950F4C0D293CDD711A35B67FB1499AE60038614F1394ABFA3B4C850D927E1E7769C8EEC2D19";

		public const string CurveHexParam273 = "037BF27342DA639B6DCCFFFEB73D69D78C6C27A6009CBBCA1980F8533921E8A684423E43BAB08A576291AF8F461BB2A8B3531D2F0485C19B16E2F1516E23DD3C1A4827AF1B8AC15B";

		public const string CurveHexParam274 = "2AA058F73A0E33AB486B0F610410C53A7F132310";

		public const string CurveHexParam275 = "07";

		public const string CurveHexParam276 = "5FBFF498AA938CE739B8E022FBAFEF40563F6E6A3472FC2A514C0CE9DAE23B7E";

		public const string CurveHexParam277 = "8000000000000000000000000000000000000000000000000000000000000431";

		public const string CurveHexParam278 = "8000000000000000000000000000000150FE8A1892976154C59CFC193ACCF5B3";

		public const string CurveHexParam279 = "0000000000000000000000000000000000000000000000000000000000000002";

		public const string CurveHexParam280 = "08E2A8A0E65147D4BD6316030E16D19C85C97F0A9CA267122B96ABBCEA7E8FC8";

		public const string CurveHexParam281 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD94";

		public const string CurveHexParam282 = "A6";

		public const string CurveHexParam283 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97";

		public const string CurveHexParam284 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF6C611070995AD10045841B09B761B893";

		public const string CurveHexParam285 = "0000000000000000000000000000000000000000000000000000000000000001";

		public const string CurveHexParam286 = "8D91E471E0989CDA27DF505A453F2B7635294F2DDF23E3B122ACC99C9E9F1E14";

		public const string CurveHexParam287 = "8000000000000000000000000000000000000000000000000000000000000C96";

		public const string CurveHexParam288 = "3E1AF419A269A5F866A7D3C25C3DF80AE979259373FF2B182F49D4CE7E1BBC8B";

		public const string CurveHexParam289 = "8000000000000000000000000000000000000000000000000000000000000C99";

		public const string CurveHexParam290 = "800000000000000000000000000000015F700CFFF1A624E5E497161BCC8A198F";

		public const string CurveHexParam291 = "0000000000000000000000000000000000000000000000000000000000000001";

		public const string CurveHexParam292 = "3FA8124359F96680B83D1C3EB2C070E5C545C9858D03ECFB744BF8D717717EFC";

		public const string CurveHexParam293 = "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D7598";

		public const string CurveHexParam294 = "805A";

		public const string CurveHexParam295 = "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D759B";

		public const string CurveHexParam296 = "9B9F605F5A858107AB1EC85E6B41C8AA582CA3511EDDFB74F02F3A6598980BB9";

		public const string CurveHexParam297 = "0000000000000000000000000000000000000000000000000000000000000000";

		public const string CurveHexParam298 = "41ECE55743711A8C3CBF3783CD08C0EE4D4DC440D4641A8F366E550DFDB3BB67";

		public const string CurveHexParam299 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD94";

		public const string CurveHexParam300 = "A6";

		public const string CurveHexParam301 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFD97";

		public const string CurveHexParam302 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF6C611070995AD10045841B09B761B893";

		public const string CurveHexParam303 = "0000000000000000000000000000000000000000000000000000000000000001";

		public const string CurveHexParam304 = "8D91E471E0989CDA27DF505A453F2B7635294F2DDF23E3B122ACC99C9E9F1E14";

		public const string CurveHexParam305 = "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D7598";

		public const string CurveHexParam306 = "805A";

		public const string CurveHexParam307 = "9B9F605F5A858107AB1EC85E6B41C8AACF846E86789051D37998F7B9022D759B";

		public const string CurveHexParam308 = "9B9F605F5A858107AB1EC85E6B41C8AA582CA3511EDDFB74F02F3A6598980BB9";

		public const string CurveHexParam309 = "0000000000000000000000000000000000000000000000000000000000000000";

		public const string CurveHexParam310 = "41ECE55743711A8C3CBF3783CD08C0EE4D4DC440D4641A8F366E550DFDB3BB67";

		public const string CurveHexParam311 = "340E7BE2A280EB74E2BE61BADA745D97E8F7C300";

		public const string CurveHexParam312 = "1E589A8595423412134FAA2DBDEC95C8D8675E58";

		public const string CurveHexParam313 = "E95E4A5F737059DC60DFC7AD95B3D8139515620F";

		public const string CurveHexParam314 = "E95E4A5F737059DC60DF5991D45029409E60FC09";

		public const int CurveIdSlot315 = 1;

		public const string CurveHexParam316 = "BED5AF16EA3F6A4F62938C4631EB5AF7BDBCDBC3";

		public const string CurveHexParam317 = "1667CB477A1A8EC338F94741669C976316DA6321";

		public const string CurveHexParam318 = "E95E4A5F737059DC60DFC7AD95B3D8139515620C";

		public const string CurveHexParam319 = "7A556B6DAE535B7B51ED2C4D7DAA7A0B5C55F380";

		public const string CurveHexParam320 = "E95E4A5F737059DC60DFC7AD95B3D8139515620F";

		public const string CurveHexParam321 = "E95E4A5F737059DC60DF5991D45029409E60FC09";

		public const int CurveIdSlot322 = 1;

		public const string CurveHexParam323 = "B199B13B9B34EFC1397E64BAEB05ACC265FF2378";

		public const string CurveHexParam324 = "ADD6718B7C7C1961F0991B842443772152C9E0AD";

		public const string CurveHexParam325 = "6A91174076B1E0E19C39C031FE8685C1CAE040E5C69A28EF";

		public const string CurveHexParam326 = "469A28EF7C28CCA3DC721D044F4496BCCA7EF4146FBF25C9";

		public const string CurveHexParam327 = "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86297";

		public const string CurveHexParam328 = "C302F41D932A36CDA7A3462F9E9E916B5BE8F1029AC4ACC1";

		public const int CurveIdSlot329 = 1;

		public const string CurveHexParam330 = "C0A0647EAAB6A48753B033C56CB0F0900A2F5C4853375FD6";

		public const string CurveHexParam331 = "14B690866ABD5BB88B5F4828C1490002E6773FA2FA299B8F";

		public const string CurveHexParam332 = "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86294";

		public const string CurveHexParam333 = "13D56FFAEC78681E68F9DEB43B35BEC2FB68542E27897B79";

		public const string CurveHexParam334 = "C302F41D932A36CDA7A3463093D18DB78FCE476DE1A86297";

		public const string CurveHexParam335 = "C302F41D932A36CDA7A3462F9E9E916B5BE8F1029AC4ACC1";

		public const int CurveIdSlot336 = 1;

		public const string CurveHexParam337 = "3AE9E58C82F63C30282E1FE7BBF43FA72C446AF6F4618129";

		public const string CurveHexParam338 = "097E2C5667C2223A902AB5CA449D0084B7E5B3DE7CCC01C9";

		public const string CurveHexParam339 = "68A5E62CA9CE6C1C299803A6C1530B514E182AD8B0042A59CAD29F43";

		public const string CurveHexParam340 = "2580F63CCFE44138870713B1A92369E33E2135D266DBB372386C400B";

		public const string CurveHexParam341 = "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FF";

		public const string CurveHexParam342 = "D7C134AA264366862A18302575D0FB98D116BC4B6DDEBCA3A5A7939F";

		public const int CurveIdSlot343 = 1;

		public const string CurveHexParam344 = "0D9029AD2C7E5CF4340823B2A87DC68C9E4CE3174C1E6EFDEE12C07D";

		public const string CurveHexParam345 = "58AA56F772C0726F24C6B89E4ECDAC24354B9E99CAA3F6D3761402CD";

		public const string CurveHexParam346 = "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FC";

		public const string CurveHexParam347 = "4B337D934104CD7BEF271BF60CED1ED20DA14C08B3BB64F18A60888D";

		public const string CurveHexParam348 = "D7C134AA264366862A18302575D1D787B09F075797DA89F57EC8C0FF";

		public const string CurveHexParam349 = "D7C134AA264366862A18302575D0FB98D116BC4B6DDEBCA3A5A7939F";

		public const int CurveIdSlot350 = 1;

		public const string CurveHexParam351 = "6AB1E344CE25FF3896424E7FFE14762ECB49F8928AC0C76029B4D580";

		public const string CurveHexParam352 = "0374E9F5143E568CD23F3F4D7C0D4B1E41C8CC0D1C6ABD5F1A46DB4C";

		public const string CurveHexParam353 = "7D5A0975FC2C3057EEF67530417AFFE7FB8055C126DC5C6CE94A4B44F330B5D9";

		public const string CurveHexParam354 = "26DC5C6CE94A4B44F330B5D9BBD77CBF958416295CF7E1CE6BCCDC18FF8C07B6";

		public const string CurveHexParam355 = "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377";

		public const string CurveHexParam356 = "A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7";

		public const int CurveIdSlot357 = 1;

		public const string CurveHexParam358 = "8BD2AEB9CB7E57CB2C4B482FFC81B7AFB9DE27E1E3BD23C23A4453BD9ACE3262";

		public const string CurveHexParam359 = "547EF835C3DAC4FD97F8461A14611DC9C27745132DED8E545C1D54C72F046997";

		public const string CurveHexParam360 = "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5374";

		public const string CurveHexParam361 = "662C61C430D84EA4FE66A7733D0B76B7BF93EBC4AF2F49256AE58101FEE92B04";

		public const string CurveHexParam362 = "A9FB57DBA1EEA9BC3E660A909D838D726E3BF623D52620282013481D1F6E5377";

		public const string CurveHexParam363 = "A9FB57DBA1EEA9BC3E660A909D838D718C397AA3B561A6F7901E0E82974856A7";

		public const int CurveIdSlot364 = 1;

		public const string CurveHexParam365 = "A3E8EB3CC1CFE7B7732213B23A656149AFA142C47AAFBC2B79A191562E1305F4";

		public const string CurveHexParam366 = "2D996C823439C56D7F7B22E14644417E69BCB6DE39D027001DABE8F35B25C9BE";

		public const string CurveHexParam367 = "3EE30B568FBAB0F883CCEBD46D3F3BB8A2A73513F5EB79DA66190EB085FFA9F492F375A97D860EB4";

		public const string CurveHexParam368 = "520883949DFDBC42D3AD198640688A6FE13F41349554B49ACC31DCCD884539816F5EB4AC8FB1F1A6";

		public const string CurveHexParam369 = "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E27";

		public const string CurveHexParam370 = "D35E472036BC4FB7E13C785ED201E065F98FCFA5B68F12A32D482EC7EE8658E98691555B44C59311";

		public const int CurveIdSlot371 = 1;

		public const string CurveHexParam372 = "43BD7E9AFB53D8B85289BCC48EE5BFE6F20137D10A087EB6E7871E2A10A599C710AF8D0D39E20611";

		public const string CurveHexParam373 = "14FDD05545EC1CC8AB4093247F77275E0743FFED117182EAA9C77877AAAC6AC7D35245D1692E8EE1";

		public const string CurveHexParam374 = "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E24";

		public const string CurveHexParam375 = "A7F561E038EB1ED560B3D147DB782013064C19F27ED27C6780AAF77FB8A547CEB5B4FEF422340353";

		public const string CurveHexParam376 = "D35E472036BC4FB7E13C785ED201E065F98FCFA6F6F40DEF4F92B9EC7893EC28FCD412B1F1B32E27";

		public const string CurveHexParam377 = "D35E472036BC4FB7E13C785ED201E065F98FCFA5B68F12A32D482EC7EE8658E98691555B44C59311";

		public const int CurveIdSlot378 = 1;

		public const string CurveHexParam379 = "925BE9FB01AFC6FB4D3E7D4990010F813408AB106C4F09CB7EE07868CC136FFF3357F624A21BED52";

		public const string CurveHexParam380 = "63BA3A7A27483EBF6671DBEF7ABB30EBEE084E58A0B077AD42A5A0989D1EE71B1B9BC0455FB0D2C3";

		public const string CurveHexParam381 = "7BC382C63D8C150C3C72080ACE05AFA0C2BEA28E4FB22787139165EFBA91F90F8AA5814A503AD4EB04A8C7DD22CE2826";

		public const string CurveHexParam382 = "04A8C7DD22CE28268B39B55416F0447C2FB77DE107DCD2A62E880EA53EEB62D57CB4390295DBC9943AB78696FA504C11";

		public const string CurveHexParam383 = "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC53";

		public const string CurveHexParam384 = "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B31F166E6CAC0425A7CF3AB6AF6B7FC3103B883202E9046565";

		public const int CurveIdSlot385 = 1;

		public const string CurveHexParam386 = "1D1C64F068CF45FFA2A63A81B7C13F6B8847A3E77EF14FE3DB7FCAFE0CBD10E8E826E03436D646AAEF87B2E247D4AF1E";

		public const string CurveHexParam387 = "8ABE1D7520F9C2A45CB1EB8E95CFD55262B70B29FEEC5864E19C054FF99129280E4646217791811142820341263C5315";

		public const string CurveHexParam388 = "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC50";

		public const string CurveHexParam389 = "7F519EADA7BDA81BD826DBA647910F8C4B9346ED8CCDC64E4B1ABD11756DCE1D2074AA263B88805CED70355A33B471EE";

		public const string CurveHexParam390 = "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B412B1DA197FB71123ACD3A729901D1A71874700133107EC53";

		public const string CurveHexParam391 = "8CB91E82A3386D280F5D6F7E50E641DF152F7109ED5456B31F166E6CAC0425A7CF3AB6AF6B7FC3103B883202E9046565";

		public const int CurveIdSlot392 = 1;

		public const string CurveHexParam393 = "18DE98B02DB9A306F2AFCD7235F72A819B80AB12EBD653172476FECD462AABFFC4FF191B946A5F54D8D0AA2F418808CC";

		public const string CurveHexParam394 = "25AB056962D30651A114AFD2755AD336747F93475B7A1FCA3B88F2B6A208CCFE469408584DC2B2912675BF5B9E582928";

		public const string CurveHexParam395 = "7830A3318B603B89E2327145AC234CC594CBDD8D3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CA";

		public const string CurveHexParam396 = "3DF91610A83441CAEA9863BC2DED5D5AA8253AA10A2EF1C98B9AC8B57F1117A72BF2C7B9E7C1AC4D77FC94CADC083E67984050B75EBAE5DD2809BD638016F723";

		public const string CurveHexParam397 = "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F3";

		public const string CurveHexParam398 = "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA70330870553E5C414CA92619418661197FAC10471DB1D381085DDADDB58796829CA90069";

		public const int CurveIdSlot399 = 1;

		public const string CurveHexParam400 = "81AEE4BDD82ED9645A21322E9C4C6A9385ED9F70B5D916C1B43B62EEF4D0098EFF3B1F78E2D0D48D50D1687B93B97D5F7C6D5047406A5E688B352209BCB9F822";

		public const string CurveHexParam401 = "7DDE385D566332ECC0EABFA9CF7822FDF209F70024A57B1AA000C55B881F8111B2DCDE494A5F485E5BCA4BD88A2763AED1CA2B2FA8F0540678CD1E0F3AD80892";

		public const string CurveHexParam402 = "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F0";

		public const string CurveHexParam403 = "7CBBBCF9441CFAB76E1890E46884EAE321F70C0BCB4981527897504BEC3E36A62BCDFA2304976540F6450085F2DAE145C22553B465763689180EA2571867423E";

		public const string CurveHexParam404 = "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA703308717D4D9B009BC66842AECDA12AE6A380E62881FF2F2D82C68528AA6056583A48F3";

		public const string CurveHexParam405 = "AADD9DB8DBE9C48B3FD4E6AE33C9FC07CB308DB3B3C9D20ED6639CCA70330870553E5C414CA92619418661197FAC10471DB1D381085DDADDB58796829CA90069";

		public const int CurveIdSlot406 = 1;

		public const string CurveHexParam407 = "640ECE5C12788717B9C1BA06CBC2A6FEBA85842458C56DDE9DB1758D39C0313D82BA51735CDB3EA499AA77A7D6943A64F7A3F25FE26F06B51BAA2696FA9035DA";

		public const string CurveHexParam408 = "5B534BD595F5AF0FA2C892376C84ACE1BB4E3019B71634C01131159CAE03CEE9D9932184BEEF216BD71DF2DADF86A627306ECFF96DBB8BACE198B61E00F8B332";

		public const string CurveHexParam409 = "2AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA984914A144";

		public const string CurveHexParam410 = "7B425ED097B425ED097B425ED097B425ED097B425ED097B4260B5E9C7710C864";

		public const string CurveHexParam411 = "7FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFED";

		public const string CurveHexParam412 = "1000000000000000000000000000000014DEF9DEA2F79CD65812631A5CF5D3ED";

		public const int CurveIdSlot413 = 8;

		public const string CurveHexParam414 = "2AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD245A";

		public const string CurveHexParam415 = "20AE19A1B8A086B4E01EDD2C7748D14C923D4D7E6D7C61B229E9C5A27ECED3D9";

		public const string CurveHexParam416 = "0262A6";

		public const string CurveHexParam417 = "01";

		public const string CurveHexParam418 = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";

		public const string CurveHexParam419 = "3FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF7CCA23E9C44EDB49AED63690216CC2728DC58F552378C292AB5844F3";

		public const int CurveIdSlot420 = 4;

		public const string CurveHexParam421 = "05";

		public const string CurveHexParam422 = "7D235D1295F5B1F66C98AB6E58326FCECBAE5D34F55545D060F75DC28DF3F6EDB8027E2346430D211312C4B150677AF76FD7223D457B5B1A";

		/// <summary>
		/// OidBytes001 to OidBytes020 share their first seven bytes and differ only in the last, 1
		/// to 20. MapOidToCurveId maps them in order to ids 38 through 57. The CurveId constants
		/// inside contribute only their numeric values, so changing such a constant also changes
		/// these bytes. GetOidBytes returns these arrays themselves, so writing into a returned
		/// array alters every later comparison.
		/// </summary>
		public static byte[] OidBytes001 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			1
		};

		public static byte[] OidBytes002 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			2
		};

		public static byte[] OidBytes003 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			3
		};

		public static byte[] OidBytes004 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			4
		};

		public static byte[] OidBytes005 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			5
		};

		public static byte[] OidBytes006 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			6
		};

		public static byte[] OidBytes007 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			7
		};

		public static byte[] OidBytes008 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			8
		};

		public static byte[] OidBytes009 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			9
		};

		public static byte[] OidBytes010 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			10
		};

		public static byte[] OidBytes011 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			11
		};

		public static byte[] OidBytes012 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			12
		};

		public static byte[] OidBytes013 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			13
		};

		public static byte[] OidBytes014 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			14
		};

		public static byte[] OidBytes015 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			15
		};

		public static byte[] OidBytes016 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			16
		};

		public static byte[] OidBytes017 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			17
		};

		public static byte[] OidBytes018 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			18
		};

		public static byte[] OidBytes019 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			19
		};

		public static byte[] OidBytes020 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			0,
			20
		};

		/// <summary>
		/// OidBytes021 to OidBytes027 reuse the first six bytes above with 1 in the seventh
		/// position. MapOidToCurveId maps 021 to 11, 022 through 026 to 33 through 37, and 027 to
		/// 0.
		/// </summary>
		public static byte[] OidBytes021 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			1
		};

		public static byte[] OidBytes022 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			2
		};

		public static byte[] OidBytes023 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			3
		};

		public static byte[] OidBytes024 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			4
		};

		public static byte[] OidBytes025 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			5
		};

		public static byte[] OidBytes026 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			6
		};

		public static byte[] OidBytes027 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			7
		};

		/// <summary>
		/// Five-byte sequences that differ only in their final byte, which sometimes comes from a
		/// CurveId constant such as CurveId33. Every final byte occurs once in this group, so no
		/// two of these arrays are equal and the order of checks in MapOidToCurveId does not affect
		/// them.
		/// </summary>
		public static byte[] OidBytes028 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			6
		};

		public static byte[] OidBytes029 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			7
		};

		public static byte[] OidBytes030 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			28
		};

		public static byte[] OidBytes031 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			29
		};

		public static byte[] OidBytes032 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			9
		};

		public static byte[] OidBytes033 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			8
		};

		public static byte[] OidBytes034 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			30
		};

		public static byte[] OidBytes035 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			31
		};

		/// <summary>
		/// Holds the same eight bytes as OidBytes021. GetOidBytes returns this array for id 11, and
		/// MapOidToCurveId already returns 11 when it reaches OidBytes021.
		/// </summary>
		public static byte[] OidBytes036 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			1
		};

		public static byte[] OidBytes037 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			32
		};

		public static byte[] OidBytes038 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId33
		};

		public static byte[] OidBytes039 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			10
		};

		/// <summary>
		/// Holds the same bytes as OidBytes027. GetOidBytes returns this array for id 0, and either
		/// array maps back to 0.
		/// </summary>
		public static byte[] OidBytes040 = new byte[8] {
			CurveId42,
			134,
			CurveId72,
			206,
			CurveId61,
			3,
			1,
			7
		};

		public static byte[] OidBytes041 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId34
		};

		public static byte[] OidBytes042 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId35
		};

		public static byte[] OidBytes043 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			4
		};

		public static byte[] OidBytes044 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			5
		};

		public static byte[] OidBytes045 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId22
		};

		public static byte[] OidBytes046 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId23
		};

		public static byte[] OidBytes047 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			1
		};

		public static byte[] OidBytes048 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			2
		};

		public static byte[] OidBytes049 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			15
		};

		public static byte[] OidBytes050 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			24
		};

		public static byte[] OidBytes051 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			25
		};

		public static byte[] OidBytes052 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId26
		};

		public static byte[] OidBytes053 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			27
		};

		public static byte[] OidBytes054 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			3
		};

		public static byte[] OidBytes055 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId16
		};

		public static byte[] OidBytes056 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId17
		};

		public static byte[] OidBytes057 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId36
		};

		public static byte[] OidBytes058 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId37
		};

		public static byte[] OidBytes059 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId38
		};

		public static byte[] OidBytes060 = new byte[5] {
			CurveId43,
			129,
			4,
			0,
			CurveId39
		};

		/// <summary>
		/// Seven-byte sequences: 061 to 064 differ only in the last byte, as do 065 and 066.
		/// MapOidToCurveId maps them in order to ids 58 through 63.
		/// </summary>
		public static byte[] OidBytes061 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId35,
			0
		};

		public static byte[] OidBytes062 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId35,
			1
		};

		public static byte[] OidBytes063 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId35,
			2
		};

		public static byte[] OidBytes064 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId35,
			3
		};

		public static byte[] OidBytes065 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId36,
			0
		};

		public static byte[] OidBytes066 = new byte[7] {
			CurveId42,
			133,
			3,
			2,
			2,
			CurveId36,
			1
		};

		/// <summary>
		/// Nine-byte sequences that differ only in the last byte, 1 to 14. MapOidToCurveId maps
		/// them in order to ids 64 through 77, the ids that CreateNamedCurve builds in its 64-to-77
		/// cases and the static constructor registers.
		/// </summary>
		public static byte[] OidBytes067 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			1
		};

		public static byte[] OidBytes068 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			2
		};

		public static byte[] OidBytes069 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			3
		};

		public static byte[] OidBytes070 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			4
		};

		public static byte[] OidBytes071 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			5
		};

		public static byte[] OidBytes072 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			6
		};

		public static byte[] OidBytes073 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			7
		};

		public static byte[] OidBytes074 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			8
		};

		public static byte[] OidBytes075 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			9
		};

		public static byte[] OidBytes076 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			10
		};

		public static byte[] OidBytes077 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			11
		};

		public static byte[] OidBytes078 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			12
		};

		public static byte[] OidBytes079 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			13
		};

		public static byte[] OidBytes080 = new byte[9] {
			CurveId43,
			CurveId36,
			3,
			3,
			2,
			8,
			1,
			1,
			14
		};

		/// <summary>
		/// Eleven-byte sequence written entirely as literals.
		/// </summary>
		public static byte[] OidBytes081 = new byte[11]
		{
			1,
			3,
			6,
			1,
			4,
			1,
			30,
			29,
			1,
			5,
			1
		};

		/// <summary>
		/// OidBytes082 to OidBytes085 share their first eight bytes and differ only in the last.
		/// MapOidToCurveId maps OidBytes083 to 3 and OidBytes082 to 4, and GetOidBytes returns them
		/// in that crossed order.
		/// </summary>
		public static byte[] OidBytes082 = new byte[9] {
			CurveId43,
			6,
			1,
			4,
			1,
			218,
			CurveId71,
			15,
			2
		};

		public static byte[] OidBytes083 = new byte[9] {
			CurveId43,
			6,
			1,
			4,
			1,
			218,
			CurveId71,
			15,
			1
		};

		public static byte[] OidBytes084 = new byte[9] {
			CurveId43,
			6,
			1,
			4,
			1,
			218,
			CurveId71,
			15,
			3
		};

		public static byte[] OidBytes085 = new byte[9] {
			CurveId43,
			6,
			1,
			4,
			1,
			218,
			CurveId71,
			15,
			4
		};

		/// <summary>
		/// Three-byte sequences that share two leading bytes and differ only in the third.
		/// </summary>
		public static byte[] OidBytes086 = new byte[3] {
			CurveId43,
			101,
			100
		};

		public static byte[] OidBytes087 = new byte[3] {
			CurveId43,
			101,
			101
		};

		public static byte[] OidBytes088 = new byte[3] {
			CurveId43,
			101,
			110
		};

		public static byte[] OidBytes089 = new byte[3] {
			CurveId43,
			101,
			111
		};

		public static byte[] OidBytes090 = new byte[3] {
			CurveId43,
			101,
			112
		};

		public static byte[] OidBytes091 = new byte[3] {
			CurveId43,
			101,
			113
		};

		public static byte[] OidBytes092 = new byte[3] {
			CurveId43,
			101,
			114
		};

		public static byte[] OidBytes093 = new byte[3] {
			CurveId43,
			101,
			115
		};

		/// <summary>
		/// -1 means not looked up yet. CreateNamedCurve writes the requested id, LookupCurveId
		/// writes a registry key or 80, and CopyTo carries the value to its target.
		/// </summary>
		private int namedCurveId = -1;

		/// <summary>
		/// Leaves every array null and every code at its initial value. CreateNamedCurve starts
		/// from this constructor, which never touches the registry, so the static constructor can
		/// build curves without re-entering LookupCurveId.
		/// </summary>
		public CurveDomainParameters()
		{
		}

		/// <summary>
		/// Stores the seven arrays and then resolves the id. FieldCode, RepresentationMode and the
		/// exponents are not set here, so without a registry match they keep their initial values
		/// and IsValid fails on the mode.
		/// </summary>
		public CurveDomainParameters(byte[] fieldPrime, byte[] curveA, byte[] curveB, byte[] order, byte[] cofactor, byte[] seed, byte[] extraSeed)
		{
			// Each argument passes through StringHelper.CloneBytes before it is stored; no
			// padding, length check or validation happens here.
			FieldPrime = StringHelper.CloneBytes(fieldPrime);
			CurveA = StringHelper.CloneBytes(curveA);
			CurveB = StringHelper.CloneBytes(curveB);
			Order = StringHelper.CloneBytes(order);
			CofactorBytes = StringHelper.CloneBytes(cofactor);
			SeedBytes = StringHelper.CloneBytes(seed);
			ExtraSeedBytes = StringHelper.CloneBytes(extraSeed);
			// Runs last so the match sees every compared array. On a hit the entry's FieldCode,
			// mode, exponents, CofactorValue and any ExtraSeedBytes are copied in, replacing what
			// the caller passed.
			namedCurveId = LookupCurveId();
		}

		/// <summary>
		/// Copies each non-null array with Array.Clone, so target and source share no array storage
		/// afterwards. A null source array leaves the target's existing array in place rather than
		/// clearing it. The scalar fields, including namedCurveId, are always copied.
		/// </summary>
		protected void CopyTo(CurveDomainParameters target)
		{
			if (FieldPrime != null)
			{
				target.FieldPrime = (byte[])FieldPrime.Clone();
			}
			if (CurveA != null)
			{
				target.CurveA = (byte[])CurveA.Clone();
			}
			if (CurveB != null)
			{
				target.CurveB = (byte[])CurveB.Clone();
			}
			if (Order != null)
			{
				target.Order = (byte[])Order.Clone();
			}
			if (CofactorBytes != null)
			{
				target.CofactorBytes = (byte[])CofactorBytes.Clone();
			}
			if (SeedBytes != null)
			{
				target.SeedBytes = (byte[])SeedBytes.Clone();
			}
			if (ExtraSeedBytes != null)
			{
				target.ExtraSeedBytes = (byte[])ExtraSeedBytes.Clone();
			}
			target.CofactorValue = CofactorValue;
			target.reducePolyTop = reducePolyTop;
			target.reducePolyMid1 = reducePolyMid1;
			target.reducePolyMid2 = reducePolyMid2;
			target.reducePolyLow = reducePolyLow;
			target.FieldCode = FieldCode;
			target.RepresentationMode = RepresentationMode;
			target.namedCurveId = namedCurveId;
		}

		/// <summary>
		/// Returns the cached id once it has been resolved. Otherwise it walks every registry key
		/// and compares each entry with ParametersEqual; the first equal entry is copied into this
		/// instance and its key is cached. With no match the id becomes 80 and stays 80, because
		/// later calls skip the search even if the arrays change. Hashtable key order is not
		/// defined, so the walk order is arbitrary.
		/// </summary>
		public int LookupCurveId()
		{
			if (namedCurveId == -1)
			{
				// The keys are the integer ids added by the static constructor; SystemUtilities
				// supplies both the enumerator and the synchronized read of each value.
				IEnumerator keys = SystemUtilities.GetDictionaryKeyEnumerator(NamedCurves);
				while (keys.MoveNext())
				{
					int id = (int)keys.Current;
					CurveDomainParameters candidate = (CurveDomainParameters)SystemUtilities.GetSynchronized(NamedCurves, id);
					// Equality ignores leading zero bytes, so arrays passed in without padding can
					// still match the padded registry arrays.
					if (ParametersEqual(candidate, this))
					{
						// Copies before setting the id because CopyTo also writes namedCurveId;
						// the key under which the entry was found then replaces it.
						candidate.CopyTo(this);
						namedCurveId = id;
						return namedCurveId;
					}
				}
				// Caches the no-match id so that repeated calls do not search the registry again.
				namedCurveId = 80;
			}
			return namedCurveId;
		}

		/// <summary>
		/// Reads the registry only. Ids the static constructor did not register, such as 5, 6 or 8,
		/// are not in it; CreateNamedCurve builds those.
		/// </summary>
		public static CurveDomainParameters GetCurveById(int curveId)
		{
			return (CurveDomainParameters)SystemUtilities.GetSynchronized(NamedCurves, curveId);
		}

		/// <summary>
		/// Applies a field code. Codes One to Five set normal mode and load a PrimeHex field value;
		/// Six to Ten set compressed mode and load a PolyHex value; FieldCodeBase changes nothing
		/// but the stored code. The mode is set before SetSeedBytes because SetSeedBytes extracts
		/// exponents only in compressed mode. Any other value throws CryptographicException before
		/// anything is changed.
		/// </summary>
		public void SetFieldCode(int fieldCode)
		{
			switch (fieldCode)
			{
			case 24833:
				SetRepresentation(RepresentationNormal);
				SetSeedBytes(HexToBytes(PrimeHex06, detectUnicode: false, 0));
				break;
			case 24834:
				SetRepresentation(RepresentationNormal);
				SetSeedBytes(HexToBytes(PrimeHex08, detectUnicode: false, 0));
				break;
			case 24835:
				SetRepresentation(RepresentationNormal);
				SetSeedBytes(HexToBytes(PrimeHex10, detectUnicode: false, 0));
				break;
			case 24836:
				SetRepresentation(RepresentationNormal);
				SetSeedBytes(HexToBytes(PrimeHex11, detectUnicode: false, 0));
				break;
			case 24837:
				SetRepresentation(RepresentationNormal);
				SetSeedBytes(HexToBytes(PrimeHex12, detectUnicode: false, 0));
				break;
			case 24838:
				// Compressed mode must already be in place here so that SetSeedBytes derives the
				// exponents that GetFieldByteLength and GetFieldDegreeBits read.
				SetRepresentation(RepresentationCompressed);
				SetSeedBytes(HexToBytes(PolyHex01, detectUnicode: false, 0));
				break;
			case 24839:
				SetRepresentation(RepresentationCompressed);
				SetSeedBytes(HexToBytes(PolyHex02, detectUnicode: false, 0));
				break;
			case 24840:
				SetRepresentation(RepresentationCompressed);
				SetSeedBytes(HexToBytes(PolyHex03, detectUnicode: false, 0));
				break;
			case 24841:
				SetRepresentation(RepresentationCompressed);
				SetSeedBytes(HexToBytes(PolyHex04, detectUnicode: false, 0));
				break;
			case 24842:
				SetRepresentation(RepresentationCompressed);
				SetSeedBytes(HexToBytes(PolyHex05, detectUnicode: false, 0));
				break;
			default:
				// Thrown before FieldCode, FieldPrime or the mode are touched, so a rejected code
				// leaves the instance as it was.
				throw new CryptographicException("Unknown curve");
			// FieldCodeBase falls through to here: FieldPrime and the mode stay as the caller set
			// them.
			case 24832:
				break;
			}
			// Reached only for accepted codes, after any field value has been loaded.
			FieldCode = fieldCode;
		}

		/// <summary>
		/// Stores the mode without converting FieldPrime or the exponents. Call it before
		/// SetSeedBytes or the exponent setters when compressed behaviour is wanted, because those
		/// methods check the mode when they run.
		/// </summary>
		public void SetRepresentation(int mode)
		{
			RepresentationMode = mode;
		}

		/// <summary>
		/// Unlike the other three exponent setters, this one accepts any value, including
		/// negatives. In compressed mode every change rebuilds FieldPrime, so during a sequence of
		/// setter calls FieldPrime reflects whatever exponents are set at that moment.
		/// </summary>
		public void SetReducePolyTop(int value)
		{
			reducePolyTop = value;
			if (RepresentationMode == RepresentationCompressed)
			{
				RebuildFieldPolynomial();
			}
		}

		public void SetReducePolyMid1(int value)
		{
			// A negative value is ignored and leaves both the exponent and FieldPrime unchanged.
			// Zero is accepted.
			if (value >= 0)
			{
				reducePolyMid1 = value;
				if (RepresentationMode == RepresentationCompressed)
				{
					RebuildFieldPolynomial();
				}
			}
		}

		public void SetReducePolyMid2(int value)
		{
			// Same rule as SetReducePolyMid1: negatives are ignored, and in compressed mode any
			// accepted value rebuilds FieldPrime.
			if (value >= 0)
			{
				reducePolyMid2 = value;
				if (RepresentationMode == RepresentationCompressed)
				{
					RebuildFieldPolynomial();
				}
			}
		}

		public void SetReducePolyLow(int value)
		{
			// Same rule again; CreateNamedCurve calls this setter last, so FieldPrime is final
			// after it.
			if (value >= 0)
			{
				reducePolyLow = value;
				if (RepresentationMode == RepresentationCompressed)
				{
					RebuildFieldPolynomial();
				}
			}
		}

		/// <summary>
		/// Replaces FieldPrime, not SeedBytes, with the CloneBytes result of value. An empty value
		/// clears all four exponents. In compressed mode a non-empty value is parsed into a
		/// BigNumber and BinaryFieldOps.ExtractExponents fills the exponents from it. In any other
		/// mode the exponents keep their previous values.
		/// </summary>
		public void SetSeedBytes(byte[] value)
		{
			FieldPrime = StringHelper.CloneBytes(value);
			// Reads Length on the stored array, so value must give a non-null result here.
			if (FieldPrime.Length == 0)
			{
				reducePolyTop = 0;
				reducePolyMid1 = 0;
				reducePolyMid2 = 0;
				reducePolyLow = 0;
			}
			else if (RepresentationMode == RepresentationCompressed)
			{
				BigNumber prime = new BigNumber();
				BigNumber.FromBytes(FieldPrime, prime);
				// One-element arrays let ExtractExponents hand back four results. Each starts with
				// the current exponent and is copied back into its field afterwards.
				int[] top = new int[1] { reducePolyTop };
				int[] mid1 = new int[1] { reducePolyMid1 };
				int[] mid2 = new int[1] { reducePolyMid2 };
				int[] low = new int[1] { reducePolyLow };
				BinaryFieldOps.ExtractExponents(prime, top, mid1, mid2, low);
				reducePolyTop = top[0];
				reducePolyMid1 = mid1[0];
				reducePolyMid2 = mid2[0];
				reducePolyLow = low[0];
			}
		}

		/// <summary>
		/// Compressed mode returns reducePolyTop. Every other mode, including the unset 24576,
		/// measures FieldPrime with BitLength; for example a FieldPrime of 01 FF gives 9.
		/// </summary>
		public int GetFieldDegreeBits()
		{
			if (RepresentationMode == RepresentationCompressed)
			{
				return reducePolyTop;
			}
			return BitLength(FieldPrime);
		}

		/// <summary>
		/// Only normal mode uses FieldPrime.Length directly. Compressed and unset modes round
		/// reducePolyTop up to whole bytes; for example 113 gives (113 + 7) &gt;&gt; 3 = 15 and 193
		/// gives 25. EncodePoint and DecodePoint size every coordinate with this value.
		/// </summary>
		public int GetFieldByteLength()
		{
			if (RepresentationMode == RepresentationNormal)
			{
				return FieldPrime.Length;
			}
			return (reducePolyTop + 7) >> 3;
		}

		/// <summary>
		/// Checks ranges and presence, not the curve mathematics: id 0 to 80, mode normal or
		/// compressed, FieldCode from FieldCodeBase to FieldCodeTen, and six non-empty arrays. The
		/// six arrays must also be non-null, since reading Length on a null one throws.
		/// ExtraSeedBytes is not checked. A default instance fails on the id, and a seven-array
		/// instance without a match fails on mode 24576.
		/// </summary>
		public bool IsValid()
		{
			if (namedCurveId < 0 || namedCurveId > 80)
			{
				return false;
			}
			if (RepresentationMode != RepresentationNormal && RepresentationMode != RepresentationCompressed)
			{
				return false;
			}
			if (FieldCode < FieldCodeBase || FieldCode > FieldCodeTen)
			{
				return false;
			}
			if (CurveA.Length == 0 || CurveB.Length == 0 || FieldPrime.Length == 0 || SeedBytes.Length == 0 || Order.Length == 0 || CofactorBytes.Length == 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds a BigNumber from the four exponents with SetTrinomialBits and stores it in
		/// FieldPrime at its minimal byte length, (bits + 7) / 8. The previous FieldPrime is
		/// discarded, so after any exponent setter in compressed mode FieldPrime matches the
		/// current exponents.
		/// </summary>
		private void RebuildFieldPolynomial()
		{
			BigNumber polynomial = new BigNumber();
			BinaryFieldOps.SetTrinomialBits(polynomial, reducePolyTop, reducePolyMid1, reducePolyMid2, reducePolyLow);
			int byteCount = (BigNumber.BitLength(polynomial) + 7) / 8;
			FieldPrime = BinaryFieldOps.ToFixedLengthBytes(polynomial, byteCount);
		}

		/// <summary>
		/// Compares the input with the OidBytes arrays one at a time and returns the id of the
		/// first byte-equal array, or 80 if none is equal. For each id from 0 to 79, GetOidBytes
		/// returns an array that this method maps back to the same id. A new OID needs an entry
		/// here and a matching case in GetOidBytes, or the two lookups stop agreeing.
		/// </summary>
		public static int MapOidToCurveId(byte[] oid)
		{
			if (StringHelper.BytesEqual(oid, OidBytes001))
			{
				return CurveId38;
			}
			if (StringHelper.BytesEqual(oid, OidBytes002))
			{
				return CurveId39;
			}
			if (StringHelper.BytesEqual(oid, OidBytes003))
			{
				return CurveId40;
			}
			if (StringHelper.BytesEqual(oid, OidBytes004))
			{
				return CurveId41;
			}
			if (StringHelper.BytesEqual(oid, OidBytes005))
			{
				return CurveId42;
			}
			if (StringHelper.BytesEqual(oid, OidBytes006))
			{
				return CurveId43;
			}
			if (StringHelper.BytesEqual(oid, OidBytes007))
			{
				return CurveId44;
			}
			if (StringHelper.BytesEqual(oid, OidBytes008))
			{
				return CurveId45;
			}
			if (StringHelper.BytesEqual(oid, OidBytes009))
			{
				return CurveId46;
			}
			if (StringHelper.BytesEqual(oid, OidBytes010))
			{
				return CurveId47;
			}
			if (StringHelper.BytesEqual(oid, OidBytes011))
			{
				return CurveId48;
			}
			if (StringHelper.BytesEqual(oid, OidBytes012))
			{
				return CurveId49;
			}
			if (StringHelper.BytesEqual(oid, OidBytes013))
			{
				return CurveId50;
			}
			if (StringHelper.BytesEqual(oid, OidBytes014))
			{
				return CurveId51;
			}
			if (StringHelper.BytesEqual(oid, OidBytes015))
			{
				return CurveId52;
			}
			if (StringHelper.BytesEqual(oid, OidBytes016))
			{
				return CurveId53;
			}
			if (StringHelper.BytesEqual(oid, OidBytes017))
			{
				return CurveId54;
			}
			if (StringHelper.BytesEqual(oid, OidBytes018))
			{
				return CurveId55;
			}
			if (StringHelper.BytesEqual(oid, OidBytes019))
			{
				return CurveId56;
			}
			if (StringHelper.BytesEqual(oid, OidBytes020))
			{
				return CurveId57;
			}
			// OidBytes021 holds the same bytes as OidBytes036, and both give 11.
			if (StringHelper.BytesEqual(oid, OidBytes021))
			{
				return 11;
			}
			if (StringHelper.BytesEqual(oid, OidBytes022))
			{
				return CurveId33;
			}
			if (StringHelper.BytesEqual(oid, OidBytes023))
			{
				return CurveId34;
			}
			if (StringHelper.BytesEqual(oid, OidBytes024))
			{
				return CurveId35;
			}
			if (StringHelper.BytesEqual(oid, OidBytes025))
			{
				return CurveId36;
			}
			if (StringHelper.BytesEqual(oid, OidBytes026))
			{
				return CurveId37;
			}
			// OidBytes027 holds the same bytes as OidBytes040, and both give 0.
			if (StringHelper.BytesEqual(oid, OidBytes027))
			{
				return 0;
			}
			if (StringHelper.BytesEqual(oid, OidBytes028))
			{
				return CurveId78;
			}
			if (StringHelper.BytesEqual(oid, OidBytes029))
			{
				return CurveId79;
			}
			if (StringHelper.BytesEqual(oid, OidBytes030))
			{
				return 5;
			}
			if (StringHelper.BytesEqual(oid, OidBytes031))
			{
				return 6;
			}
			if (StringHelper.BytesEqual(oid, OidBytes032))
			{
				return 7;
			}
			if (StringHelper.BytesEqual(oid, OidBytes033))
			{
				return 8;
			}
			if (StringHelper.BytesEqual(oid, OidBytes034))
			{
				return 9;
			}
			if (StringHelper.BytesEqual(oid, OidBytes036))
			{
				return 11;
			}
			if (StringHelper.BytesEqual(oid, OidBytes035))
			{
				return 10;
			}
			if (StringHelper.BytesEqual(oid, OidBytes037))
			{
				return 12;
			}
			if (StringHelper.BytesEqual(oid, OidBytes038))
			{
				return 13;
			}
			if (StringHelper.BytesEqual(oid, OidBytes040))
			{
				return 0;
			}
			if (StringHelper.BytesEqual(oid, OidBytes039))
			{
				return CurveId14;
			}
			if (StringHelper.BytesEqual(oid, OidBytes041))
			{
				return 1;
			}
			if (StringHelper.BytesEqual(oid, OidBytes042))
			{
				return 2;
			}
			if (StringHelper.BytesEqual(oid, OidBytes043))
			{
				return 15;
			}
			if (StringHelper.BytesEqual(oid, OidBytes044))
			{
				return CurveId16;
			}
			if (StringHelper.BytesEqual(oid, OidBytes045))
			{
				return CurveId17;
			}
			if (StringHelper.BytesEqual(oid, OidBytes046))
			{
				return CurveId18;
			}
			if (StringHelper.BytesEqual(oid, OidBytes047))
			{
				return 19;
			}
			if (StringHelper.BytesEqual(oid, OidBytes048))
			{
				return CurveId20;
			}
			if (StringHelper.BytesEqual(oid, OidBytes049))
			{
				return 21;
			}
			if (StringHelper.BytesEqual(oid, OidBytes050))
			{
				return CurveId22;
			}
			if (StringHelper.BytesEqual(oid, OidBytes051))
			{
				return CurveId23;
			}
			if (StringHelper.BytesEqual(oid, OidBytes052))
			{
				return 24;
			}
			if (StringHelper.BytesEqual(oid, OidBytes053))
			{
				return 25;
			}
			if (StringHelper.BytesEqual(oid, OidBytes054))
			{
				return CurveId26;
			}
			if (StringHelper.BytesEqual(oid, OidBytes055))
			{
				return 27;
			}
			if (StringHelper.BytesEqual(oid, OidBytes056))
			{
				return 28;
			}
			if (StringHelper.BytesEqual(oid, OidBytes057))
			{
				return 29;
			}
			if (StringHelper.BytesEqual(oid, OidBytes058))
			{
				return 30;
			}
			if (StringHelper.BytesEqual(oid, OidBytes059))
			{
				return 31;
			}
			if (StringHelper.BytesEqual(oid, OidBytes060))
			{
				return 32;
			}
			if (StringHelper.BytesEqual(oid, OidBytes061))
			{
				return CurveId58;
			}
			if (StringHelper.BytesEqual(oid, OidBytes062))
			{
				return CurveId59;
			}
			if (StringHelper.BytesEqual(oid, OidBytes063))
			{
				return CurveId60;
			}
			if (StringHelper.BytesEqual(oid, OidBytes064))
			{
				return CurveId61;
			}
			if (StringHelper.BytesEqual(oid, OidBytes065))
			{
				return CurveId62;
			}
			if (StringHelper.BytesEqual(oid, OidBytes066))
			{
				return CurveId63;
			}
			if (StringHelper.BytesEqual(oid, OidBytes067))
			{
				return CurveId64;
			}
			if (StringHelper.BytesEqual(oid, OidBytes068))
			{
				return CurveId65;
			}
			if (StringHelper.BytesEqual(oid, OidBytes069))
			{
				return CurveId66;
			}
			if (StringHelper.BytesEqual(oid, OidBytes070))
			{
				return CurveId67;
			}
			if (StringHelper.BytesEqual(oid, OidBytes071))
			{
				return CurveId68;
			}
			if (StringHelper.BytesEqual(oid, OidBytes072))
			{
				return CurveId69;
			}
			if (StringHelper.BytesEqual(oid, OidBytes073))
			{
				return CurveId70;
			}
			if (StringHelper.BytesEqual(oid, OidBytes074))
			{
				return CurveId71;
			}
			if (StringHelper.BytesEqual(oid, OidBytes075))
			{
				return CurveId72;
			}
			if (StringHelper.BytesEqual(oid, OidBytes076))
			{
				return CurveId73;
			}
			if (StringHelper.BytesEqual(oid, OidBytes077))
			{
				return 74;
			}
			if (StringHelper.BytesEqual(oid, OidBytes078))
			{
				return CurveId75;
			}
			if (StringHelper.BytesEqual(oid, OidBytes079))
			{
				return CurveId76;
			}
			if (StringHelper.BytesEqual(oid, OidBytes080))
			{
				return CurveId77;
			}
			// OidBytes083 is checked before OidBytes082. The ids 3 and 4 follow the same crossed
			// pairing in GetOidBytes, so round trips still agree.
			if (StringHelper.BytesEqual(oid, OidBytes083))
			{
				return 3;
			}
			if (StringHelper.BytesEqual(oid, OidBytes082))
			{
				return 4;
			}
			// 80 marks an unknown OID; LookupCurveId stores the same value for unmatched
			// parameters.
			return 80;
		}

		/// <summary>
		/// Returns the shared static array itself, not a copy, so callers must treat it as
		/// read-only. Ids 0 to 79 each have an array; any other id returns null.
		/// </summary>
		public static byte[] GetOidBytes(int curveId)
		{
			switch (curveId)
			{
			case 78:
				return OidBytes028;
			case 79:
				return OidBytes029;
			case 5:
				return OidBytes030;
			case 6:
				return OidBytes031;
			case 7:
				return OidBytes032;
			case 8:
				return OidBytes033;
			case 9:
				return OidBytes034;
			case 10:
				return OidBytes035;
			case 11:
				return OidBytes036;
			case 12:
				return OidBytes037;
			case 13:
				return OidBytes038;
			case 14:
				return OidBytes039;
			case 0:
				return OidBytes040;
			case 1:
				return OidBytes041;
			case 2:
				return OidBytes042;
			case 15:
				return OidBytes043;
			case 16:
				return OidBytes044;
			case 17:
				return OidBytes045;
			case 18:
				return OidBytes046;
			case 19:
				return OidBytes047;
			case 20:
				return OidBytes048;
			case 21:
				return OidBytes049;
			case 22:
				return OidBytes050;
			case 23:
				return OidBytes051;
			case 24:
				return OidBytes052;
			case 25:
				return OidBytes053;
			case 26:
				return OidBytes054;
			case 27:
				return OidBytes055;
			case 28:
				return OidBytes056;
			case 29:
				return OidBytes057;
			case 30:
				return OidBytes058;
			case 31:
				return OidBytes059;
			case 32:
				return OidBytes060;
			case 33:
				return OidBytes022;
			case 34:
				return OidBytes023;
			case 35:
				return OidBytes024;
			case 36:
				return OidBytes025;
			case 37:
				return OidBytes026;
			case 38:
				return OidBytes001;
			case 39:
				return OidBytes002;
			case 40:
				return OidBytes003;
			case 41:
				return OidBytes004;
			case 42:
				return OidBytes005;
			case 43:
				return OidBytes006;
			case 44:
				return OidBytes007;
			case 45:
				return OidBytes008;
			case 46:
				return OidBytes009;
			case 47:
				return OidBytes010;
			case 48:
				return OidBytes011;
			case 49:
				return OidBytes012;
			case 50:
				return OidBytes013;
			case 51:
				return OidBytes014;
			case 52:
				return OidBytes015;
			case 53:
				return OidBytes016;
			case 54:
				return OidBytes017;
			case 55:
				return OidBytes018;
			case 56:
				return OidBytes019;
			case 57:
				return OidBytes020;
			case 58:
				return OidBytes061;
			case 59:
				return OidBytes062;
			case 60:
				return OidBytes063;
			case 61:
				return OidBytes064;
			case 62:
				return OidBytes065;
			case 63:
				return OidBytes066;
			case 64:
				return OidBytes067;
			case 65:
				return OidBytes068;
			case 66:
				return OidBytes069;
			case 67:
				return OidBytes070;
			case 68:
				return OidBytes071;
			case 69:
				return OidBytes072;
			case 70:
				return OidBytes073;
			case 71:
				return OidBytes074;
			case 72:
				return OidBytes075;
			case 73:
				return OidBytes076;
			case 74:
				return OidBytes077;
			case 75:
				return OidBytes078;
			case 76:
				return OidBytes079;
			case 77:
				return OidBytes080;
			case 3:
				return OidBytes083;
			case 4:
				return OidBytes082;
			default:
				return null;
			}
		}

		/// <summary>
		/// Encodes x and y, big-endian and at most GetFieldByteLength bytes each, as one prefix
		/// byte followed by x and, unless plain compression is requested, y. With compressed false
		/// the output is 1 + 2 × fieldLength bytes with prefix 4, whatever hybrid says. Compressed
		/// alone gives 1 + fieldLength bytes with prefix 2 or 3; compressed plus hybrid gives 1 + 2
		/// × fieldLength bytes with prefix 6 or 7. Shorter coordinates are right-aligned behind
		/// zero bytes.
		/// </summary>
		public static byte[] EncodePoint(byte[] x, byte[] y, CurveDomainParameters parameters, bool compressed, bool hybrid)
		{
			if (parameters == null)
			{
				throw new CryptographicException("Invalid domain parameters");
			}
			// fieldLength drives both the size check and the layout, so parameters must already
			// have a final FieldPrime in normal mode or final exponents otherwise.
			int fieldLength = parameters.GetFieldByteLength();
			int xLength = x.Length;
			int yLength = y.Length;
			// Rejects empty coordinates and any longer than the field. Both arrays must be
			// non-null, since their Length is read first.
			if (xLength <= 0 || yLength <= 0 || xLength > fieldLength || yLength > fieldLength)
			{
				throw new CryptographicException("Invalid point");
			}
			// Example with fieldLength 32: compressed without hybrid gives 33 bytes, and every
			// other combination gives 65.
			int outputLength = ((!compressed || hybrid) ? (1 + (fieldLength << 1)) : (1 + fieldLength));
			int prefix;
			if (compressed)
			{
				if (parameters.RepresentationMode == RepresentationNormal)
				{
					// Normal mode uses the lowest bit of the last byte of y, which is the parity
					// of y, as the selector.
					prefix = y[yLength - 1] & CurveIdSlot021;
				}
				else
				{
					if (parameters.RepresentationMode != RepresentationCompressed)
					{
						throw new CryptographicException("Unsupported domain parameters");
					}
					BigNumber xValue = new BigNumber();
					BigNumber yValue = new BigNumber();
					BigNumber fieldValue = new BigNumber();
					BigNumber.FromBytes(x, xValue);
					BigNumber.FromBytes(y, yValue);
					BigNumber.FromBytes(parameters.FieldPrime, fieldValue);
					// In compressed mode the selector comes from BinaryFieldOps.TraceOfElement
					// over x, y, the field value and FieldCode. Any other mode throws before
					// output is built.
					prefix = BinaryFieldOps.TraceOfElement(xValue, yValue, fieldValue, parameters.FieldCode);
				}
			}
			else
			{
				prefix = 0;
			}
			// A selector of 1 gives prefix 7 with hybrid and 3 without. An uncompressed request
			// gives 4; its selector is already 0.
			prefix = ((!compressed) ? 4 : (hybrid ? (prefix + 6) : (prefix + 2)));
			byte[] output = new byte[outputLength];
			output[0] = (byte)prefix;
			// The new array starts zeroed, so the padding before x is zero. x lands at index 1 +
			// fieldLength - xLength; for example a 31-byte x with fieldLength 32 starts at index 2
			// and index 1 stays 0.
			for (int i = 1; i < fieldLength - xLength; i++)
			{
				output[i] = 0;
			}
			Array.Copy(x, 0, output, 1 + fieldLength - xLength, xLength);
			if (!compressed || hybrid)
			{
				for (int j = 1; j <= fieldLength - yLength; j++)
				{
					output[fieldLength + j] = 0;
				}
				// y is right-aligned so that it ends at the last byte of the output; its padding
				// after x stays zero.
				Array.Copy(y, 0, output, outputLength - yLength, yLength);
			}
			return output;
		}

		/// <summary>
		/// Reads one point of length bytes starting at data[offset] and returns false rather than
		/// throwing on a malformed length or prefix. Prefix 0 yields two empty arrays; 4, 6 and 7
		/// copy both coordinates; 2 and 3 carry x only, and y is recomputed from the curve
		/// coefficients; any other prefix gives false. x and y are one-slot holders. The full forms
		/// copy into the arrays already in x[0] and y[0], which need room for fieldLength bytes,
		/// while the compressed forms replace them with new arrays.
		/// </summary>
		public static bool DecodePoint(byte[] data, int offset, int length, CurveDomainParameters parameters, byte[][] x, byte[][] y)
		{
			int fieldLength = parameters.GetFieldByteLength();
			// An empty input has no prefix byte to read.
			if (length < CurveIdSlot021)
			{
				return false;
			}
			// offset is the absolute index of the prefix byte in data; every later copy is
			// measured from it.
			byte prefix = data[offset];
			if (prefix == 0)
			{
				// Succeeds whatever length follows, putting the shared EmptyBytes in both slots.
				x[0] = EmptyBytes;
				y[0] = EmptyBytes;
				return true;
			}
			switch (prefix)
			{
			case 4:
			case 6:
			case 7:
				// The full forms need an odd total: one prefix byte plus two equal halves. With
				// fieldLength 32, length 65 gives (65 - 1) >> 1 = 32 and passes, while 64 fails
				// here.
				if ((length & 1) != CurveIdSlot021)
				{
					return false;
				}
				int payloadLength = (length - CurveIdSlot021) >> 1;
				if (payloadLength != fieldLength)
				{
					return false;
				}
				// x sits right after the prefix and y right after x. The span from offset must lie
				// inside data, and the target arrays must already exist.
				Array.Copy(data, offset + CurveIdSlot021, x[0], 0, fieldLength);
				Array.Copy(data, offset + fieldLength + CurveIdSlot021, y[0], 0, fieldLength);
				return true;
			case 2:
			case 3:
			{
				// The compressed form must be exactly one prefix byte plus one field element, for
				// example 33 bytes for fieldLength 32.
				payloadLength = length - CurveIdSlot021;
				if (payloadLength != fieldLength)
				{
					return false;
				}
				if (parameters.RepresentationMode == RepresentationNormal)
				{
					BigNumber field = new BigNumber();
					BigNumber referenceValue = new BigNumber();
					BigNumber result = new BigNumber();
					BigNumber coeffA = new BigNumber();
					BigNumber coeffB = new BigNumber();
					// The field value loads without a reference. A, B and x are then widened by
					// LoadBigInt to the field's word count, so the solver gets operands of equal
					// size.
					LoadBigInt(parameters.FieldPrime, null, ref field);
					LoadBigInt(parameters.CurveA, field, ref coeffA);
					LoadBigInt(parameters.CurveB, field, ref coeffB);
					byte[] xBytes = new byte[payloadLength];
					Array.Copy(data, offset + CurveIdSlot021, xBytes, 0, fieldLength);
					LoadBigInt(xBytes, field, ref referenceValue);
					// prefix - 2 recovers the 0 or 1 that EncodePoint added to 2. The solver
					// receives it with x, A, B, the field value and FieldCode; if it reports
					// failure, x[0] and y[0] keep what they held.
					if (BinaryFieldOps.SolveHalfTrace(prefix - 2, referenceValue, coeffA, coeffB, field, parameters.FieldCode, ref result))
					{
						// y is written at exactly fieldLength bytes, and x goes into a fresh
						// array, so arrays the caller placed in the holders are replaced rather
						// than written into.
						y[0] = BinaryFieldOps.ToFixedLengthBytes(result, fieldLength);
						x[0] = new byte[fieldLength];
						Array.Copy(xBytes, 0, x[0], 0, fieldLength);
						return true;
					}
					return false;
				}
				if (parameters.RepresentationMode == RepresentationCompressed)
				{
					BigNumber field = new BigNumber();
					BigNumber referenceValue2 = new BigNumber();
					BigNumber result2 = new BigNumber();
					BigNumber coeffA2 = new BigNumber();
					BigNumber coeffB2 = new BigNumber();
					LoadBigInt(parameters.FieldPrime, null, ref field);
					LoadBigInt(parameters.CurveA, field, ref coeffA2);
					LoadBigInt(parameters.CurveB, field, ref coeffB2);
					byte[] xBytes2 = new byte[fieldLength];
					Array.Copy(data, offset + CurveIdSlot021, xBytes2, 0, fieldLength);
					LoadBigInt(xBytes2, field, ref referenceValue2);
					// Compressed-mode counterpart that uses SolveQuadraticEquation with the same
					// arguments and handles the output in the same way.
					if (BinaryFieldOps.SolveQuadraticEquation(prefix - 2, referenceValue2, coeffA2, coeffB2, field, parameters.FieldCode, ref result2))
					{
						y[0] = BinaryFieldOps.ToFixedLengthBytes(result2, fieldLength);
						x[0] = new byte[fieldLength];
						Array.Copy(xBytes2, 0, x[0], 0, fieldLength);
						return true;
					}
					return false;
				}
				// A mode that is neither normal nor compressed, such as the initial 24576, cannot
				// recover y and ends in false.
				break;
			}
			}
			return false;
		}

		/// <summary>
		/// Parses the whole array into result. With a reference, the words from result's own count
		/// up to the reference's count are zeroed and the count is set to match, so both have the
		/// same number of words. If result already has more words, its count is lowered to the
		/// reference's. result.Words must hold at least reference.WordCount entries.
		/// </summary>
		public static void LoadBigInt(byte[] data, BigNumber reference, ref BigNumber result)
		{
			BigNumber.FromBytesRange(data, 0, data.Length, result);
			if (reference != null)
			{
				for (int i = result.WordCount; i < reference.WordCount; i++)
				{
					result.Words[i] = 0u;
				}
				result.WordCount = reference.WordCount;
			}
		}

		/// <summary>
		/// Builds a fresh instance for a known id and throws CryptographicException for any other
		/// id. Each case first fixes the field and only then parses the other constants, because
		/// CurveA, CurveB, Order and CofactorBytes are left-padded to FieldPrime.Length. The field
		/// is fixed either by SetFieldCode with FieldCodeOne or above, or by FieldCodeBase plus an
		/// explicit mode and SetSeedBytes or the four exponent setters. SeedBytes and
		/// ExtraSeedBytes are parsed unpadded.
		/// </summary>
		public static CurveDomainParameters CreateNamedCurve(int curveId)
		{
			CurveDomainParameters curve = new CurveDomainParameters();
			switch (curveId)
			{
			// Normal mode with an explicit field value: SetSeedBytes writes FieldPrime, and the
			// coefficients that follow are padded to its length.
			case 78:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex01, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam018, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam019, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam020, detectUnicode: false, 0);
				// CofactorValue is set from a literal, independent of the CofactorBytes parsed two
				// lines later.
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam022, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam023, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam024, detectUnicode: false, 0);
				break;
			case 79:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex01, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam025, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam026, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam027, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam029, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam030, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam031, detectUnicode: false, 0);
				break;
			case 5:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex02, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam032, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam033, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam034, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam036, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam037, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam038, detectUnicode: false, 0);
				break;
			case 6:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex02, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam039, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam040, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam041, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam043, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam044, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam045, detectUnicode: false, 0);
				break;
			// Cases 7, 10, 12, 14, 19, 24, 26, 27, 29 and 31, every case from 58 on, and cases 3
			// and 4 set no ExtraSeedBytes, so it stays null for those ids.
			case 7:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex03, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam047, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam048, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam050, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam051, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 8:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex04, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam052, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam053, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam054, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam056, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam057, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam058, detectUnicode: false, 0);
				break;
			case 9:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex03, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam059, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam060, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam061, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam063, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam064, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam065, detectUnicode: false, 0);
				break;
			case 10:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex05, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam067, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam068, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam070, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam071, detectUnicode: false, curve.FieldPrime.Length);
				break;
			// SetFieldCode(FieldCodeOne) both chooses normal mode and loads its PrimeHex value, so
			// no separate SetSeedBytes call is needed before padding.
			case 11:
				curve.SetFieldCode(FieldCodeOne);
				curve.CurveA = HexToBytes(CurveHexParam072, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam073, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam074, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam076, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam077, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam078, detectUnicode: false, 0);
				break;
			case 12:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex07, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam080, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam081, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam083, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam084, detectUnicode: false, curve.FieldPrime.Length);
				break;
			// FieldCodeTwo loads a different PrimeHex value through SetFieldCode; the pattern is
			// the same as in case 11.
			case 13:
				curve.SetFieldCode(FieldCodeTwo);
				curve.CurveA = HexToBytes(CurveHexParam085, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam086, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam087, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam089, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam090, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam091, detectUnicode: false, 0);
				break;
			case 14:
				curve.SetFieldCode(FieldCodeBase);
				curve.SetRepresentation(RepresentationNormal);
				curve.SetSeedBytes(HexToBytes(PrimeHex09, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam092, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam093, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam094, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam096, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam097, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 0:
				curve.SetFieldCode(FieldCodeThree);
				curve.CurveA = HexToBytes(CurveHexParam098, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam099, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam100, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam102, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam103, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam104, detectUnicode: false, 0);
				break;
			case 1:
				curve.SetFieldCode(FieldCodeFour);
				curve.CurveA = HexToBytes(CurveHexParam105, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam106, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam107, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam109, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam110, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam111, detectUnicode: false, 0);
				break;
			case 2:
				curve.SetFieldCode(FieldCodeFive);
				curve.CurveA = HexToBytes(CurveHexParam112, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam113, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam114, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam116, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam117, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam118, detectUnicode: false, 0);
				break;
			// Compressed cases set the mode first so that each exponent setter rebuilds
			// FieldPrime; SetFieldCode(FieldCodeBase) then leaves that mode alone. After the last
			// setter FieldPrime reflects all four exponents, and GetFieldByteLength gives (113 +
			// 7) >> 3 = 15.
			case 15:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(113);
				curve.SetReducePolyMid1(9);
				curve.SetReducePolyMid2(0);
				curve.SetReducePolyLow(0);
				curve.CurveA = HexToBytes(CurveHexParam120, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam121, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam122, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam124, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam125, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam126, detectUnicode: false, 0);
				break;
			case 16:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(113);
				curve.SetReducePolyMid1(9);
				curve.SetReducePolyMid2(0);
				curve.SetReducePolyLow(0);
				curve.CurveA = HexToBytes(CurveHexParam128, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam129, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam130, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam132, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam133, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam134, detectUnicode: false, 0);
				break;
			// Same pattern with four nonzero exponents, 131, 2, 3 and 8; GetFieldByteLength gives
			// (131 + 7) >> 3 = 17.
			case 17:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(131);
				curve.SetReducePolyMid1(2);
				curve.SetReducePolyMid2(3);
				curve.SetReducePolyLow(8);
				curve.CurveA = HexToBytes(CurveHexParam138, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam139, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam140, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam142, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam143, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam144, detectUnicode: false, 0);
				break;
			case 18:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(131);
				curve.SetReducePolyMid1(2);
				curve.SetReducePolyMid2(3);
				curve.SetReducePolyLow(8);
				curve.CurveA = HexToBytes(CurveHexParam148, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam149, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam150, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam152, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam153, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam154, detectUnicode: false, 0);
				break;
			// FieldCodeSix switches to compressed mode and derives the exponents from PolyHex01
			// through SetSeedBytes instead of setting them one by one.
			case 19:
				curve.SetFieldCode(FieldCodeSix);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam159, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam160, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam162, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam163, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 20:
				curve.SetFieldCode(FieldCodeSix);
				curve.CurveA = HexToBytes(CurveHexParam167, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam168, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam169, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam171, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam172, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam173, detectUnicode: false, 0);
				break;
			case 21:
				curve.SetFieldCode(FieldCodeSix);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam178, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam179, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam181, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam182, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam183, detectUnicode: false, 0);
				break;
			// Exponents 193 and 15 with the rest zero; GetFieldByteLength gives (193 + 7) >> 3 =
			// 25.
			case 22:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(193);
				curve.SetReducePolyMid1(15);
				curve.SetReducePolyMid2(0);
				curve.SetReducePolyLow(0);
				curve.CurveA = HexToBytes(CurveHexParam185, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam186, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam187, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam189, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam190, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam191, detectUnicode: false, 0);
				break;
			case 23:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(193);
				curve.SetReducePolyMid1(15);
				curve.SetReducePolyMid2(0);
				curve.SetReducePolyLow(0);
				curve.CurveA = HexToBytes(CurveHexParam193, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam194, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam195, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam197, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam198, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam199, detectUnicode: false, 0);
				break;
			case 24:
				curve.SetFieldCode(FieldCodeSeven);
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam202, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam203, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam205, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam206, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 25:
				curve.SetFieldCode(FieldCodeSeven);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam209, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam210, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam212, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam213, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam214, detectUnicode: false, 0);
				break;
			// The middle exponent comes from CurveIdSlot215; GetFieldByteLength gives (239 + 7) >>
			// 3 = 30.
			case 26:
				curve.SetRepresentation(RepresentationCompressed);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetReducePolyTop(239);
				curve.SetReducePolyMid1(CurveIdSlot215);
				curve.SetReducePolyMid2(0);
				curve.SetReducePolyLow(0);
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam202, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam218, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam220, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam221, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 27:
				curve.SetFieldCode(FieldCodeEight);
				curve.CurveA = HexToBytes(CurveHexParam046, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam202, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam227, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam229, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam230, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 28:
				curve.SetFieldCode(FieldCodeEight);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam235, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam236, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam238, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam239, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam240, detectUnicode: false, 0);
				break;
			case 29:
				curve.SetFieldCode(FieldCodeNine);
				curve.CurveA = HexToBytes(CurveHexParam242, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam243, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam244, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam246, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam247, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 30:
				curve.SetFieldCode(FieldCodeNine);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam250, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam251, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam253, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam254, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam255, detectUnicode: false, 0);
				break;
			// FieldCodeEleven equals FieldCodeTen, so this case loads PolyHex05 in compressed
			// mode.
			case 31:
				curve.SetFieldCode(FieldCodeEleven);
				curve.CurveA = HexToBytes(CurveHexParam259, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam260, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam261, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam263, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam264, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 32:
				curve.SetFieldCode(FieldCodeEleven);
				curve.CurveA = HexToBytes(CurveHexParam158, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam269, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam270, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam272, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam273, detectUnicode: false, curve.FieldPrime.Length);
				curve.ExtraSeedBytes = HexToBytes(CurveHexParam274, detectUnicode: false, 0);
				break;
			// From 58 on, and in cases 3 and 4, the mode is set before
			// SetFieldCode(FieldCodeBase). That order makes no difference here, because the base
			// code changes neither the mode nor FieldPrime.
			case 58:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam277, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam275, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam276, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam278, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam279, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam280, detectUnicode: false, curve.FieldPrime.Length);
				break;
			// Cases 59 and 62 use the same CurveA and SeedBytes strings, CurveHexParam299 and
			// CurveHexParam302, under different field values.
			case 59:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam283, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam299, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam300, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam302, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam303, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam304, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 60:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam289, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam287, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam288, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam290, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam291, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam292, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 61:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam295, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam293, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam294, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam296, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam297, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam298, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 62:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam301, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam299, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam282, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam302, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam285, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam286, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 63:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam295, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam305, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam306, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam308, detectUnicode: false, 0);
				curve.CofactorValue = 2;
				curve.Order = HexToBytes(CurveHexParam309, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam310, detectUnicode: false, curve.FieldPrime.Length);
				break;
			// Cases 64 and 65 use one field value and one SeedBytes string and differ in
			// coefficients, Order and CofactorBytes. The following pairs up to 77 follow the same
			// pattern, which keeps the registered entries distinct under ParametersEqual.
			case 64:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam313, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam311, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam312, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam314, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam316, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam317, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 65:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam313, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam318, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam319, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam314, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam323, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam324, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 66:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam327, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam325, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam326, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam328, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam330, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam331, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 67:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam327, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam332, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam333, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam328, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam337, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam338, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 68:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam341, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam339, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam340, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam342, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam344, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam345, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 69:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam348, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam346, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam347, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam349, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam351, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam352, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 70:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam355, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam353, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam354, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam356, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam358, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam359, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 71:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam355, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam360, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam361, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam356, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam365, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam366, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 72:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam369, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam367, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam368, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam370, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam372, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam373, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 73:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam369, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam374, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam375, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam370, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam379, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam380, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 74:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam383, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam381, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam382, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam384, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam386, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam387, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 75:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam383, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam388, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam389, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam384, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam393, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam394, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 76:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam397, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam395, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam396, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam398, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam400, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam401, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 77:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam397, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam402, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam403, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam398, detectUnicode: false, 0);
				curve.CofactorValue = 1;
				curve.Order = HexToBytes(CurveHexParam407, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam408, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 3:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam411, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam409, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam410, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam412, detectUnicode: false, 0);
				curve.CofactorValue = 8;
				curve.Order = HexToBytes(CurveHexParam414, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam415, detectUnicode: false, curve.FieldPrime.Length);
				break;
			case 4:
				curve.SetRepresentation(RepresentationNormal);
				curve.SetFieldCode(FieldCodeBase);
				curve.SetSeedBytes(HexToBytes(CurveHexParam418, detectUnicode: false, 0));
				curve.CurveA = HexToBytes(CurveHexParam416, detectUnicode: false, curve.FieldPrime.Length);
				curve.CurveB = HexToBytes(CurveHexParam417, detectUnicode: false, curve.FieldPrime.Length);
				curve.SeedBytes = HexToBytes(CurveHexParam419, detectUnicode: false, 0);
				curve.CofactorValue = 4;
				curve.Order = HexToBytes(CurveHexParam421, detectUnicode: false, curve.FieldPrime.Length);
				curve.CofactorBytes = HexToBytes(CurveHexParam422, detectUnicode: false, curve.FieldPrime.Length);
				break;
			// Unknown ids throw. Inside the static constructor this exception is caught, which
			// stops registration at that point.
			default:
				throw new CryptographicException("Unknown curve");
			}
			// Set directly rather than through LookupCurveId, so the id is the one requested even
			// for ids that are absent from the registry.
			curve.namedCurveId = curveId;
			return curve;
		}

		/// <summary>
		/// Turns a hex string into bytes, most significant first. An odd-length string gets a
		/// leading 0; if minLength exceeds the byte count, the result is left-padded with zeros to
		/// minLength, otherwise it is exactly the byte count and never truncated. Example: "7" with
		/// minLength 4 becomes "07" and then 00 00 00 07, while "0262A6" with minLength 0 becomes
		/// three bytes.
		/// </summary>
		public static byte[] HexToBytes(string hex, bool detectUnicode, int minLength)
		{
			if ((hex.Length & CurveIdSlot021) != 0)
			{
				hex = "0" + hex;
			}
			int position = 0;
			int byteCount = hex.Length >> 1;
			byte[] result;
			// The padding loop advances position so that parsed bytes start right after the zeros.
			if (minLength > byteCount)
			{
				result = new byte[minLength];
				position = 0;
				for (int i = 0; i < minLength - byteCount; i++)
				{
					result[position++] = 0;
				}
			}
			else
			{
				result = new byte[byteCount];
			}
			// Each two-character pair starting at j is parsed by StringHelper.ParseHex and written
			// at the next position.
			for (int j = 0; j < hex.Length; j += 2)
			{
				result[position++] = (byte)StringHelper.ParseHex(StringHelper.Substring(hex, j, j + 2));
			}
			return result;
		}

		/// <summary>
		/// Counts bits up to and including the highest set bit of a big-endian array; null or empty
		/// gives 0. The skip loop stops at the last byte, so an all-zero array also gives 0.
		/// Example: 00 01 80 skips one byte, starts from (3 - 1 - 1) × 8 = 8, and adds 1 for the
		/// top byte 01, giving 9.
		/// </summary>
		public static int BitLength(byte[] data)
		{
			if (data == null || data.Length == 0)
			{
				return 0;
			}
			int length = data.Length;
			int i = 0;
			for (; i < length - CurveIdSlot021 && data[i] == 0; i++)
			{
			}
			int topByte = data[i] & 0xFF;
			int bits = (length - i - 1) << 3;
			for (; topByte > 0; topByte >>= CurveIdSlot021)
			{
				bits++;
			}
			return bits;
		}

		/// <summary>
		/// Compares six arrays with leading zeros ignored: FieldPrime, CurveA, CurveB, Order,
		/// CofactorBytes and SeedBytes. ExtraSeedBytes, CofactorValue, FieldCode, the mode and the
		/// exponents are not compared, so instances that differ only in those count as equal.
		/// </summary>
		private static bool ParametersEqual(CurveDomainParameters first, CurveDomainParameters second)
		{
			return BytesEqualIgnoringLeadingZeros(first.FieldPrime, second.FieldPrime) && BytesEqualIgnoringLeadingZeros(first.CurveA, second.CurveA) && BytesEqualIgnoringLeadingZeros(first.CurveB, second.CurveB) && BytesEqualIgnoringLeadingZeros(first.Order, second.Order) && BytesEqualIgnoringLeadingZeros(first.CofactorBytes, second.CofactorBytes) && BytesEqualIgnoringLeadingZeros(first.SeedBytes, second.SeedBytes);
		}

		/// <summary>
		/// The same reference, including both null, is equal; a single null is not. Otherwise
		/// leading zeros are dropped before ByteBuffer2.ArraysEqual, so 00 05 equals 05 and an
		/// all-zero array equals an empty one.
		/// </summary>
		private static bool BytesEqualIgnoringLeadingZeros(byte[] first, byte[] second)
		{
			if (first == second)
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			return ByteBuffer2.ArraysEqual(StripLeadingZeros(first), StripLeadingZeros(second));
		}

		/// <summary>
		/// Returns the input array itself when it has no leading zero, and otherwise a new, shorter
		/// copy. An all-zero input becomes a zero-length array.
		/// </summary>
		private static byte[] StripLeadingZeros(byte[] data)
		{
			int i = 0;
			for (; i < data.Length && data[i] == 0; i++)
			{
			}
			if (i == 0)
			{
				return data;
			}
			byte[] result = new byte[data.Length - i];
			Array.Copy(data, i, result, 0, result.Length);
			return result;
		}

		/// <summary>
		/// Registers 23 curves by id: 0 to 4, 7, 10, 12, 14 and 64 to 77. A CryptographicException
		/// from any CreateNamedCurve call is caught and ends registration there, keeping the
		/// entries added before it and skipping the rest. The static field initialisers, including
		/// NamedCurves and the OidBytes arrays, run before this body.
		/// </summary>
		static CurveDomainParameters()
		{
			try
			{
				SystemUtilities.SetSynchronized(NamedCurves, 0, CreateNamedCurve(0));
				SystemUtilities.SetSynchronized(NamedCurves, 1, CreateNamedCurve(1));
				SystemUtilities.SetSynchronized(NamedCurves, 2, CreateNamedCurve(2));
				SystemUtilities.SetSynchronized(NamedCurves, 3, CreateNamedCurve(3));
				SystemUtilities.SetSynchronized(NamedCurves, 4, CreateNamedCurve(4));
				SystemUtilities.SetSynchronized(NamedCurves, 7, CreateNamedCurve(7));
				SystemUtilities.SetSynchronized(NamedCurves, 10, CreateNamedCurve(10));
				SystemUtilities.SetSynchronized(NamedCurves, 12, CreateNamedCurve(12));
				// The even ids 64 to 76 are added before the odd ids 65 to 77. The order matters
				// only because an exception stops every registration after it.
				SystemUtilities.SetSynchronized(NamedCurves, CurveId14, CreateNamedCurve(CurveId14));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId64, CreateNamedCurve(CurveId64));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId66, CreateNamedCurve(CurveId66));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId68, CreateNamedCurve(CurveId68));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId70, CreateNamedCurve(CurveId70));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId72, CreateNamedCurve(CurveId72));
				SystemUtilities.SetSynchronized(NamedCurves, 74, CreateNamedCurve(74));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId76, CreateNamedCurve(CurveId76));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId65, CreateNamedCurve(CurveId65));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId67, CreateNamedCurve(CurveId67));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId69, CreateNamedCurve(CurveId69));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId71, CreateNamedCurve(CurveId71));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId73, CreateNamedCurve(CurveId73));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId75, CreateNamedCurve(CurveId75));
				SystemUtilities.SetSynchronized(NamedCurves, CurveId77, CreateNamedCurve(CurveId77));
			}
			catch (CryptographicException)
			{
			}
		}
	}
}
