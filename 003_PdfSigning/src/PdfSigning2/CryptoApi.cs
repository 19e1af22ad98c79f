/*
 * Provides constants and helpers for reading RSA key material and opening certificate stores
 * through native calls. The constants fall into groups: bit flags, aliases that repeat the same
 * number under another name, PKCS and X9.57 object identifiers, and 16-bit values built from
 * shifted fields. ReadRsaKeyBlob copies a binary key blob into unmanaged memory and walks it with
 * a single moving address, so its field reads must follow the blob's layout order. ParseRsaKeyDer
 * instead reads a DER-encoded RSA private key sequence by element index. Both RSA readers report
 * decoding failures as EngineException code 280, and OpenCertStore reports failure as code 271.
 */
using nsoftware.Sys.Internal.Public;
using System.Runtime.InteropServices;
using System;
using System.Security.Cryptography;




namespace PdfSigning2
{
    /// <summary>
    /// Many constants below share a value under different names, for example Flag2, Flag2Secondary
    /// and Flag2Tertiary are all 2, so a value compared at run time cannot tell which name produced
    /// it.
    /// </summary>
    internal class CryptoApi
    {

        internal const string UnifiedSecurityProviderName = "Microsoft Unified Security Protocol Provider";

        /// <summary>
        /// Each of these is a single bit: the shift count is the bit position, so Flag128 is 1
        /// &lt;&lt; 7 = 0x80.
        /// </summary>
        internal const int Flag128 = (1 << 7);
        internal const int Flag64 = (1 << 6);
        internal const int Flag32 = (1 << 5);
        internal const int Flag16 = (1 << 4);
        internal const int Flag8 = (1 << 3);
        internal const int Flag4 = (1 << 2);
        internal const int Flag2 = (1 << 1);

        internal const int Flag2Secondary = (1 << 1);
        internal const int Flag1 = (1 << 0);
        internal const int Flag1Secondary = (1 << 0);
        internal const int Flag2Tertiary = (1 << 1);
        internal const int Flag16Secondary = (1 << 4);
        internal const int Flag65536 = (1 << 16);
        /// <summary>
        /// Here 2 &lt;&lt; 16 is used instead of 1 &lt;&lt; 17; both give 131072, a single bit one
        /// position above Flag65536.
        /// </summary>
        internal const int Flag131072 = (2 << 16);

        internal const int Flag1Tertiary = (1 << 0);
        /// <summary>
        /// 2 &lt;&lt; 0 is simply 2, the same value as Flag2Secondary and Flag2Tertiary.
        /// </summary>
        internal const int Flag2Quaternary = (2 << 0);
        internal const int Flag4Secondary = (1 << 2);
        internal const int Flag8Secondary = (1 << 3);
        internal const int Flag32768 = (1 << 15);

        internal const int Flag1Quaternary = (1 << 0);
        internal const int Value6 = 6;
        internal const int Value7 = 7;
        internal const int Value8 = 8;
        internal const int Value9 = 9;
        internal const int Value10 = 10;
        internal const int Value11 = 11;


        //---------------------------------------------------------------------
        // ASN object ID definitions
        //---------------------------------------------------------------------
        internal const string RsaDsiRootOid = "1.2.840.113549";
        /// <summary>
        /// The identifiers below extend RsaDsiRootOid by arc: .1 for the PKCS branch, .2 for
        /// digests and .3 for encryption, and each deeper constant adds its own arc to one of
        /// these.
        /// </summary>
        internal const string PkcsRootOid = "1.2.840.113549.1";
        internal const string PkcsDigestOidRoot = "1.2.840.113549.2";
        internal const string PkcsEncryptionOidRoot = "1.2.840.113549.3";
        internal const string PkcsOid1 = "1.2.840.113549.1.1";
        internal const string PkcsOid2 = "1.2.840.113549.1.2";
        internal const string PkcsOid3 = "1.2.840.113549.1.3";
        internal const string PkcsOid4 = "1.2.840.113549.1.4";
        internal const string PkcsOid5 = "1.2.840.113549.1.5";
        internal const string PkcsOid6 = "1.2.840.113549.1.6";
        internal const string PkcsOid7 = "1.2.840.113549.1.7";
        internal const string PkcsOid8 = "1.2.840.113549.1.8";
        internal const string PkcsOid9 = "1.2.840.113549.1.9";
        internal const string PkcsOid10 = "1.2.840.113549.1.10";
        internal const string PkcsOid12 = "1.2.840.113549.1.12";
        internal const string Pkcs1RsaEncryptionOid = "1.2.840.113549.1.1.1";
        internal const string Pkcs1Md2WithRsaOid = "1.2.840.113549.1.1.2";
        internal const string Pkcs1Md4WithRsaOid = "1.2.840.113549.1.1.3";
        internal const string Pkcs1Md5WithRsaOid = "1.2.840.113549.1.1.4";
        internal const string Pkcs1Sha1WithRsaOid = "1.2.840.113549.1.1.5";
        internal const string Pkcs1Oid6 = "1.2.840.113549.1.1.6";
        internal const string Pkcs1Oid7 = "1.2.840.113549.1.1.7";
        internal const string Pkcs1Oid8 = "1.2.840.113549.1.1.8";
        internal const string Pkcs1Oid9 = "1.2.840.113549.1.1.9";
        internal const string Pkcs1Oid10 = "1.2.840.113549.1.1.10";
        internal const string Sha256WithRsaOid = "1.2.840.113549.1.1.11";
        internal const string Sha384WithRsaOid = "1.2.840.113549.1.1.12";
        internal const string Sha512WithRsaOid = "1.2.840.113549.1.1.13";
        internal const string Sha224WithRsaOid = "1.2.840.113549.1.1.14";
        internal const string Pkcs3DhKeyAgreementOid = "1.2.840.113549.1.3.1";
        internal const string Pkcs7DataOid = "1.2.840.113549.1.7.1";
        internal const string Pkcs7SignedDataOid = "1.2.840.113549.1.7.2";
        internal const string Pkcs7EnvelopedDataOid = "1.2.840.113549.1.7.3";
        internal const string Pkcs7SignedAndEnvelopedOid = "1.2.840.113549.1.7.4";
        internal const string Pkcs7DigestedDataOid = "1.2.840.113549.1.7.5";
        /// <summary>
        /// Holds exactly the same identifier string as Pkcs7DigestedDataOid, so either name matches
        /// the same value.
        /// </summary>
        internal const string Pkcs7DigestedDataAlias = "1.2.840.113549.1.7.5";
        internal const string Pkcs7EncryptedDataOid = "1.2.840.113549.1.7.6";
        internal const string Pkcs9EmailOid = "1.2.840.113549.1.9.1";
        internal const string Pkcs9UnstructuredNameOid = "1.2.840.113549.1.9.2";
        internal const string Pkcs9ContentTypeOid = "1.2.840.113549.1.9.3";
        internal const string Pkcs9MessageDigestOid = "1.2.840.113549.1.9.4";
        internal const string Pkcs9SigningTimeOid = "1.2.840.113549.1.9.5";
        internal const string Pkcs9CounterSignatureOid = "1.2.840.113549.1.9.6";
        internal const string Pkcs9ChallengePasswordOid = "1.2.840.113549.1.9.7";
        internal const string Pkcs9UnstructuredAddressOid = "1.2.840.113549.1.9.8";
        internal const string Pkcs9ExtendedCertAttributesOid = "1.2.840.113549.1.9.9";
        internal const string Pkcs9ExtensionRequestOid = "1.2.840.113549.1.9.14";
        internal const string Pkcs9SmimeCapabilitiesOid = "1.2.840.113549.1.9.15";
        /// <summary>
        /// This is a child arc of Pkcs9SmimeCapabilitiesOid, formed by appending .1.
        /// </summary>
        internal const string Pkcs9SmimeCapabilitiesSubOid = "1.2.840.113549.1.9.15.1";
        internal const string Smime16Oid = "1.2.840.113549.1.9.16.3"; // cms stuff
        internal const string SmimeSigningCertOid = "1.2.840.113549.1.9.16.3.5";
        internal const string SmimeEncryptionCertOid = "1.2.840.113549.1.9.16.3.6";
        internal const string SmimeSigningCertV2Oid = "1.2.840.113549.1.9.16.3.7";
        internal const string RsaDigestMd2Oid = "1.2.840.113549.2.2";
        internal const string RsaDigestMd4Oid = "1.2.840.113549.2.4";
        internal const string RsaDigestMd5Oid = "1.2.840.113549.2.5";
        internal const string RsaEncryptionRc2Oid = "1.2.840.113549.3.2";
        internal const string RsaEncryptionRc4Oid = "1.2.840.113549.3.4";
        internal const string RsaEncryptionDesOid = "1.2.840.113549.3.7";
        internal const string RsaEncryptionRc2CbcOid = "1.2.840.113549.3.9";
        /// <summary>
        /// These lie outside the 1.2.840.113549 tree, under the separate 1.2.840.10046 and
        /// 1.2.840.10040 arcs.
        /// </summary>
        internal const string X957Oid = "1.2.840.10046";
        internal const string X957DhOid = "1.2.840.10046.2.1";
        internal const string X957DsaRootOid = "1.2.840.10040";
        internal const string X957DsaOid = "1.2.840.10040.4.1";
        internal const string X957DsaSha1Oid = "1.2.840.10040.4.3";

        internal const int Index5 = 5;
        internal const int Index6 = 6;
        internal const int Index7 = 7;
        internal const int Index8 = 8;
        /// <summary>
        /// The Alias constants in this block repeat the value of the constant before them, so
        /// Index8 and Index8Alias are both 8.
        /// </summary>
        internal const int Index8Alias = 8;
        internal const int Index9 = 9;
        internal const int Index10 = 10;
        internal const int Index10Alias = 10;
        internal const int Index11 = 11;
        internal const int Index12 = 12;
        internal const int Index13 = 13;
        internal const int Index13Alias = 13;
        internal const int Index14 = 14;
        internal const int Index14Alias = 14;
        internal const int Index15 = 15;
        internal const int Index15Alias = 15;
        internal const int Index16 = 16;
        internal const int Index16Alias = 16;

        internal const int Index3 = 3;
        internal const int Index4 = 4;
        internal const uint Mask1 = 0x1;
        internal const uint Mask2 = 0x2;
        internal const uint Mask4 = 0x4;
        /// <summary>
        /// Keeps only the upper 16 bits of a 32-bit value, for example 0x12345678 &amp;
        /// HighWordMask = 0x12340000.
        /// </summary>
        internal const uint HighWordMask = 0xFFFF0000;

        internal const int Choice1 = 1;
        internal const int Choice2 = 2;
        internal const int Usage1 = 1;
        internal const int Usage2 = 2;
        internal const int Usage3 = 3;
        internal const int Usage4 = 4;
        internal const int UsageAlias4 = 4;

        internal const int NoneValue = 0x0;
        /// <summary>
        /// 0x4000000 is bit 26 alone (1 &lt;&lt; 26).
        /// </summary>
        internal const int Flag67108864 = 0x4000000;


        internal const int Option1 = 0x1;
        internal const int Option2 = 0x2;
        internal const int Option4 = 0x4;
        internal const int Option16 = 0x10;
        internal const int Option64 = 0x40;
        internal const int Option128 = 0x80;
        internal const int Option256 = 0x100;
        internal const int Option512 = 0x200;
        internal const int Option1024 = 0x400;
        internal const int Option2048 = 0x800;
        internal const int Option32768 = 0x8000;
        internal const int Option16384 = 0x4000;
        internal const int Option8192 = 0x2000;

        internal const int Option4096 = 0x1000;

        /// <summary>
        /// These aliases repeat Option256 through Option4096 exactly, so OR-ing a value with its
        /// alias changes nothing.
        /// </summary>
        internal const int Option256Alias = 0x100;
        internal const int Option512Alias = 0x200;
        internal const int Option1024Alias = 0x400;
        internal const int Option2048Alias = 0x800;
        internal const int Option4096Alias = 0x1000;

        internal const uint CodeA1 = 0x00000001;
        internal const uint CodeA2 = 0x00000002;


        internal const uint CodeB1 = 0x00000001;
        internal const uint CodeB2 = 0x00000002;

        /// <summary>
        /// Combined constants OR two neighbouring single-bit codes, so CodeB3 = 1 | 2 = 3 and
        /// CodeB12 = 4 | 8 = 12.
        /// </summary>
        internal const uint CodeB3 = CodeB1 | CodeB2;
        internal const uint CodeB4 = 0x00000004;
        internal const uint CodeB8 = 0x00000008;
        internal const uint CodeB12 = CodeB4 | CodeB8;


        internal const uint CodeB16 = 0x00000010;
        internal const uint CodeB32 = 0x00000020;
        internal const uint CodeB48 = CodeB32 | CodeB16;

        internal const uint CodeB64 = 0x00000040;
        internal const uint CodeB128 = 0x00000080;
        internal const uint CodeB192 = CodeB64 | CodeB128;

        internal const uint CodeB256 = 0x00000100;
        internal const uint CodeB512 = 0x00000200;
        internal const uint CodeB768 = CodeB256 | CodeB512;

        internal const uint CodeB1024 = 0x00000400;
        internal const uint CodeB2048 = 0x00000800;
        internal const uint CodeB3072 = CodeB1024 | CodeB2048;
        internal const uint CodeB4096 = 0x00001000;
        internal const uint CodeB8192 = 0x00002000;
        internal const uint CodeB12288 = CodeB4096 | CodeB8192;
        /// <summary>
        /// Unlike the pairs above, CodeB160 and CodeB80 join non-adjacent bits: 0x20 | 0x80 = 0xA0
        /// and 0x10 | 0x40 = 0x50.
        /// </summary>
        internal const uint CodeB160 = CodeB32 | CodeB128;
        internal const uint CodeB80 = CodeB16 | CodeB64;

        /// <summary>
        /// Built from two combined codes: 0x30 | 0xC0 = 0xF0, bits 4 through 7 together.
        /// </summary>
        internal const uint CodeB240 = CodeB48 | CodeB192;

        internal const uint Bit30 = 0x40000000;  //GENERIC_WRITE
        internal const uint Bit31 = 0x80000000;  //GENERIC_READ
        /// <summary>
        /// OR of both high bits gives 0xC0000000.
        /// </summary>
        internal const uint Bits30To31 = Bit31 | Bit30;

        /// <summary>
        /// The values shifted by 12 put a small number in bits 12-15, and the values shifted by 8
        /// put one in bits 8-11, so one of each can be OR-ed together without overlapping.
        /// </summary>
        internal const ushort ElementTag8192 = (1 << 13);
        internal const ushort ElementTag24576 = (6 << 12);
        internal const ushort ElementTag32768 = (8 << 12);
        internal const ushort ElementTag40960 = (10 << 12);
        /// <summary>
        /// 0 &lt;&lt; 12 is zero, so OR-ing it into a value leaves the value unchanged.
        /// </summary>
        internal const ushort ElementTagZero = (0 << 12);
        internal const ushort ElementTag1024 = (1 << 10);
        internal const ushort ElementTag1536 = (6 << 8);
        internal const ushort ElementTag2048 = (8 << 8);
        internal const ushort ElementTag2560 = (10 << 8);


        /// <summary>
        /// 0 &lt;&lt; 4 is zero, the same as ZeroShort's neighbours ElementTagZero and NoneValue.
        /// </summary>
        internal const ushort ZeroShort = (0 << 4);

        internal const ushort Short2 = (1 << 1);
        internal const ushort Short2Alias = (1 << 1);
        internal const ushort Short1 = (1 << 0);
        internal const ushort Short1Alias = (1 << 0);

        internal const ushort Short3 = 3;
        internal const ushort Short12 = 12;
        internal const ushort Short10 = 10;
        internal const ushort Short3Alias = 3;
        internal const ushort Short4 = 4;
        internal const ushort Short4Alias = 4;
        internal const ushort Short14 = 14;
        internal const ushort Short15 = 15;


        /// <summary>
        /// Written as a shift plus offset, these equal 16 and 17.
        /// </summary>
        internal const ushort Short16 = ((1 << 4) + 0);
        internal const ushort Short17 = ((1 << 4) + 1);

        internal const ushort Short12Alias = 12;
        internal const ushort Short13 = 13;
        internal const ushort Short14Alias = 14;



        /// <summary>
        /// These decompose into the shifted fields above plus a low number: 0xAA04 =
        /// ElementTag40960 | ElementTag2560 | 4, 0xA400 = ElementTag40960 | ElementTag1024 and
        /// 0x2400 = ElementTag8192 | ElementTag1024.
        /// </summary>
        internal const ushort ShortMask43524 = 0xAA04;
        internal const ushort ShortMask41984 = 0xA400;
        internal const ushort ShortMask9216 = 0x2400;
        internal const ushort ShortMask43522 = 0xAA02;
        internal const ushort ShortMask44550 = 0xAE06;

        // Algclasses, Algtypes, and AlgIds
        internal const ushort ShortMask32771 = 0x8003;
        /// <summary>
        /// 0x8003 and 0x8004 are ElementTag32768 with 3 and 4 in the low bits.
        /// </summary>
        internal const ushort ShortMask32772 = 0x8004;

        /// <summary>
        /// 0x6601 = ElementTag24576 | ElementTag1536 | 1, and the other 0x66xx values differ only
        /// in that low byte.
        /// </summary>
        internal const ushort ShortMask26113 = 0x6601;
        internal const ushort ShortMask26115 = 0x6603;
        internal const ushort ShortMask26114 = 0x6602;
        /// <summary>
        /// 0x6801 uses ElementTag2048 in bits 8-11 instead of ElementTag1536: 0x6000 | 0x800 | 1.
        /// </summary>
        internal const ushort ShortMask26625 = 0x6801;
        internal const ushort ShortMask26124 = 0x660C;
        internal const ushort ShortMask26122 = 0x660A;
        internal const ushort ShortMask26126 = 0x660E;
        internal const ushort ShortMask26127 = 0x660F;
        internal const ushort ShortMask26128 = 0x6610;
        internal const ushort ShortMask26129 = 0x6611;

        /// <summary>
        /// 0x800C through 0x800E share the same high field as 0x8003, with 12, 13 and 14 in the low
        /// bits.
        /// </summary>
        internal const ushort ShortMask32780 = 0x800C;
        internal const ushort ShortMask32781 = 0x800D;
        internal const ushort ShortMask32782 = 0x800E;

        internal const uint Kind1 = 0x00000001;
        internal const uint Kind2 = 0x00000002;
        internal const uint Kind3 = 0x00000003;
        internal const uint Kind4 = 0x00000004;
        /// <summary>
        /// Kind1Alias through Kind4Alias repeat Kind1 through Kind4 as plain decimal literals.
        /// </summary>
        internal const uint Kind1Alias = 1;
        internal const uint Kind2Alias = 2;
        internal const uint Kind3Alias = 3;
        internal const uint Kind4Alias = 4;
        internal const uint Kind5 = 5;
        internal const uint Kind6 = 6;
        internal const uint Kind7 = 7;
        internal const uint Kind8 = 8;
        internal const uint Kind9 = 9;
        internal const uint Kind10 = 10;
        internal const uint Kind11 = 11;
        internal const uint Kind12 = 12;
        internal const uint Kind13 = 13;
        internal const uint Kind14 = 14;
        internal const uint Kind15 = 15;
        internal const uint Mode1 = 1;
        internal const uint Mode2 = 2;

        /// <summary>
        /// Passes false, so every key field keeps the byte order it has in the blob.
        /// </summary>
        internal static KEYBLOB ParseRsaKeyBlob(byte[] key, int offset)
        {
            return ReadRsaKeyBlob(key, offset, false);
        }
        // If returnPrivate is set, the key values are returned in reversed byte order
        internal static KEYBLOB ReadRsaKeyBlob(byte[] key, int offset, bool returnPrivate)
        {
            // The offset argument serves as the byte count here: that many leading bytes of key
            // are copied into a fresh unmanaged buffer, which the reads below walk.
            IntPtr buffer = Marshal.AllocHGlobal(offset);
            Marshal.Copy(key, 0, buffer, offset);
            // The address is held as a long so it can be advanced by byte counts, and each read
            // rebuilds an IntPtr from it; Int64 keeps 64-bit addresses intact.
            long p = buffer.ToInt64();

            // Retrieve the header and pubkey fields from the buffer
            KEYBLOB kb = new KEYBLOB();
            // The blob header is read first, and the public-key header directly after it, because
            // the field reads below depend on the bit length that the public-key header carries.
            kb.blobheader = (BLOBHEADER)Marshal.PtrToStructure(new IntPtr(p), typeof(BLOBHEADER));
            // Advancing by the marshaled size of each structure places p on the next field, so the
            // layout of these structure types decides where the key values start.
            p = p + Marshal.SizeOf(kb.blobheader);
            kb.rsapubkey = (RSAPUBKEY)Marshal.PtrToStructure(new IntPtr(p), typeof(RSAPUBKEY));
            p = p + Marshal.SizeOf(kb.rsapubkey);

            // Any other magic value stops parsing before the variable-length fields are read,
            // raising EngineException 280.
            if (kb.rsapubkey.magic != 0x32415352)
            {
                string m = "The certificate could not be decoded: corrupt RSA key blob.";
                throw new EngineException(280, m);
            }

            // Parse the key values since we know the bit length
            // Each field has an expected length of bitlen/8, bitlen/16 (the sizes of which are expected for a MS public key blob)
            MarshalBytes(ref p, ref kb.modulus, kb.rsapubkey.bitlen / 8, returnPrivate);
            // A 2048-bit key gives a 256-byte modulus, then 128 bytes each for the two primes,
            // both exponents and the coefficient, then a 256-byte private exponent: 1152 bytes
            // after the headers.
            MarshalBytes(ref p, ref kb.prime1, kb.rsapubkey.bitlen / 16, returnPrivate);
            MarshalBytes(ref p, ref kb.prime2, kb.rsapubkey.bitlen / 16, returnPrivate);
            MarshalBytes(ref p, ref kb.exponent1, kb.rsapubkey.bitlen / 16, returnPrivate);
            MarshalBytes(ref p, ref kb.exponent2, kb.rsapubkey.bitlen / 16, returnPrivate);
            MarshalBytes(ref p, ref kb.coefficient, kb.rsapubkey.bitlen / 16, returnPrivate);
            // The private exponent is full modulus length (bitlen / 8), unlike the five
            // half-length fields before it.
            MarshalBytes(ref p, ref kb.privateExponent, kb.rsapubkey.bitlen / 8, returnPrivate);

            // Freed only after the last field is copied out; MarshalBytes copies each field into
            // its own managed array, so the returned KEYBLOB does not point into this buffer.
            Marshal.FreeHGlobal(buffer);

            return kb;
        }

        /// <summary>
        /// Allocates dest as a new array of len bytes, copies len bytes from address p, then moves
        /// p forward by len so the next call starts at the following field. With returnPrivate set,
        /// a field read as [1,2,3] is stored as [3,2,1].
        /// </summary>
        private static void MarshalBytes(ref long p, ref byte[] dest, int len, bool returnPrivate)
        {
            dest = new byte[len];
            Marshal.Copy(new IntPtr(p), dest, 0, len);
            p = p + len;
            if (returnPrivate)
            {
                Array.Reverse(dest, 0, len);
            }
        }

        /// <summary>
        /// Reads a DER-encoded RSA private key sequence by element position; with returnPrivate
        /// set, every byte-array field is reversed in place before being returned.
        /// </summary>
        internal static RsaKey ParseRsaKeyDer(byte[] key, bool returnPrivate)
        {
            try
            {

                // Decode PKCS#1 RSA key
                BerCodec d = new BerCodec(key);
                // IsolateContent is called before any indexed read, and the indices 0 through 8
                // below are read after it.
                d.IsolateContent();
                // Element 0 is read but its value discarded; the key fields start at index 1.
                d.ReadBytesAt(0);

                RsaKey ret = new RsaKey();
                ret.modulus = d.ReadBytesAt(1);
                // The public exponent is read as a number rather than bytes, so it is not included
                // in the reversal below.
                ret.publicExponent = (uint)d.ReadUInt32At(2);
                ret.privateExponent = d.ReadBytesAt(3);
                ret.prime1 = d.ReadBytesAt(4);
                ret.prime2 = d.ReadBytesAt(5);
                ret.exponent1 = d.ReadBytesAt(6);
                ret.exponent2 = d.ReadBytesAt(7);
                ret.coefficient = d.ReadBytesAt(8);

                if (returnPrivate)
                {

                    // Each array is reversed in place, so the order of all seven byte fields
                    // flips, including the modulus.
                    Array.Reverse(ret.modulus);
                    Array.Reverse(ret.privateExponent);
                    Array.Reverse(ret.prime1);
                    Array.Reverse(ret.prime2);
                    Array.Reverse(ret.exponent1);
                    Array.Reverse(ret.exponent2);
                    Array.Reverse(ret.coefficient);
                }

                return ret;
            }
            catch (EngineException de)
            {
                // Only EngineException from decoding is caught; it is rethrown as code 280 with
                // the inner text appended, so callers see one error code for any decoding failure
                // here.
                string m = String.Format("The certificate could not be decoded: {0}.", de.GetText());
                throw new EngineException(280, m);
            }
        }

        /// <summary>
        /// Returns a store handle for the given location and name; a zero handle is never returned,
        /// and the handle is not closed here, so the caller holds it.
        /// </summary>
        internal static IntPtr OpenCertStore(int storelocation, string storename)
        {
            IntPtr hStore = WinSSL.CertOpenStore(10, 0,
                       IntPtr.Zero, storelocation, storename);
            if (hStore == IntPtr.Zero)
            {
                // The message includes the formatted last OS error from the failed open, and the
                // exception uses code 271.
                string m = "Cannot open certificate store: " + NSSystem.FormatLastError();
                throw new EngineException(271, m);
            }
            return hStore;
        }
    }
}
