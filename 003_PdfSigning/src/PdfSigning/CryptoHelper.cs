/*
 * Gathers CryptoAPI-related numeric and OID constants with the helpers that turn raw key material
 * into RSA key structures and open a certificate store. ParseKeyBlob and ParseKeyBlobCore copy a
 * header-prefixed key blob into unmanaged memory and read its fixed structures and variable-length
 * fields in sequence through ReadBlobField, which advances a shared offset. ParseRsaKey instead
 * reads the same components by position from a DER-encoded sequence. Failures in both parsers
 * surface as PdfException code 280, and a failed store open surfaces as code 271.
 */
using nsoftware.Sys.Internal.Public;
using System;
using System.Runtime.InteropServices;

namespace PdfSigning {
    /// <summary>
    /// Every member is static or const, so the helpers need no instance and share no state between
    /// calls.
    /// </summary>
    internal class CryptoHelper {
        internal const string UnifiedSecurityProtocolProviderName = "Microsoft Unified Security Protocol Provider";
        
        /// <summary>
        /// Several constants share a value under different names (KeyFlag2, KeyFlag2Alt and
        /// KeyFlag2Alt2 are all 2), so code testing a value cannot tell such aliases apart.
        /// </summary>
        internal const int KeyFlag128 = 128;
        internal const int KeyFlag64 = 64;
        internal const int KeyFlag32 = 32;
        internal const int KeyFlag16 = 16;
        internal const int KeyFlag8 = 8;
        internal const int KeyFlag4 = 4;
        internal const int KeyFlag2 = 2;
        internal const int KeyFlag2Alt = 2;
        internal const int KeyFlag1 = 1;
        internal const int KeyFlag1Alt = 1;
        internal const int KeyFlag2Alt2 = 2;
        internal const int KeyFlag16Alt = 16;
        internal const int KeyFlag65536 = 65536;
        internal const int KeyFlag131072 = 131072;
        internal const int ContextFlag1 = 1;
        internal const int ContextFlag2 = 2;
        internal const int ContextFlag4 = 4;
        internal const int ContextFlag8 = 8;
        internal const int ContextFlag32768 = 32768;
        internal const int AlgorithmFlag1 = 1;
        internal const int AlgorithmCode6 = 6;
        internal const int AlgorithmCode7 = 7;
        internal const int AlgorithmCode8 = 8;
        internal const int AlgorithmCode9 = 9;
        internal const int AlgorithmCode10 = 10;
        internal const int AlgorithmCode11 = 11;

        /// <summary>
        /// The OID constants are composed by compile-time string concatenation; for example
        /// OidPkcs1Sub1Sub5 expands to "1.2.840.113549.1.1.5".
        /// </summary>
        internal const string OidPkcsRoot = "1.2.840.113549";
        internal const string OidPkcs1 = OidPkcsRoot+".1";
        internal const string OidPkcs2 = OidPkcsRoot+".2";
        internal const string OidPkcs3 = OidPkcsRoot+".3";

        internal const string OidPkcs1Sub1 = OidPkcs1 + ".1";
        internal const string OidPkcs1Sub2 = OidPkcs1 + ".2";
        internal const string OidPkcs1Sub3 = OidPkcs1 + ".3";
        internal const string OidPkcs1Sub4 = OidPkcs1 + ".4";
        internal const string OidPkcs1Sub5 = OidPkcs1 + ".5";
        internal const string OidPkcs1Sub6 = OidPkcs1 + ".6";
        internal const string OidPkcs1Sub7 = OidPkcs1 + ".7";
        internal const string OidPkcs1Sub8 = OidPkcs1 + ".8";
        internal const string OidPkcs1Sub9 = OidPkcs1 + ".9";
        internal const string OidPkcs1Sub10 = OidPkcs1 + ".10";
        internal const string OidPkcs1Sub12 = OidPkcs1 + ".12";

        internal const string OidPkcs1Sub1Sub1 = OidPkcs1Sub1 + ".1";
        internal const string OidPkcs1Sub1Sub2 = OidPkcs1Sub1 + ".2";
        internal const string OidPkcs1Sub1Sub3 = OidPkcs1Sub1 + ".3";
        internal const string OidPkcs1Sub1Sub4 = OidPkcs1Sub1 + ".4";
        internal const string OidPkcs1Sub1Sub5 = OidPkcs1Sub1 + ".5";
        internal const string OidPkcs1Sub1Sub6 = OidPkcs1Sub1 + ".6";
        internal const string OidPkcs1Sub1Sub7 = OidPkcs1Sub1 + ".7";
        internal const string OidPkcs1Sub1Sub8 = OidPkcs1Sub1 + ".8";
        internal const string OidPkcs1Sub1Sub9 = OidPkcs1Sub1 + ".9";
        internal const string OidPkcs1Sub1Sub10 = OidPkcs1Sub1 + ".10";
        internal const string OidPkcs1Sub1Sub11 = OidPkcs1Sub1 + ".11";
        internal const string OidPkcs1Sub1Sub12 = OidPkcs1Sub1 + ".12";
        internal const string OidPkcs1Sub1Sub13 = OidPkcs1Sub1 + ".13";
        internal const string OidPkcs1Sub1Sub14 = OidPkcs1Sub1 + ".14";

        internal const string OidPkcs1Sub3Sub1 = OidPkcs1Sub3 + ".1";

        internal const string OidPkcs1Sub7Sub1 = OidPkcs1Sub7 + ".1";
        internal const string OidPkcs1Sub7Sub2 = OidPkcs1Sub7 + ".2";
        internal const string OidPkcs1Sub7Sub3 = OidPkcs1Sub7 + ".3";
        internal const string OidPkcs1Sub7Sub4 = OidPkcs1Sub7 + ".4";
        internal const string OidPkcs1Sub7Sub5 = OidPkcs1Sub7 + ".5";
        /// <summary>
        /// Holds the same string as OidPkcs1Sub7Sub5, so a comparison against either name matches
        /// the same OID.
        /// </summary>
        internal const string OidPkcs1Sub7Sub5Alt = OidPkcs1Sub7 + ".5";
        internal const string OidPkcs1Sub7Sub6 = OidPkcs1Sub7 + ".6";

        internal const string OidPkcs1Sub9Sub1 = OidPkcs1Sub9 + ".1";
        internal const string OidPkcs1Sub9Sub2 = OidPkcs1Sub9 + ".2";
        internal const string OidPkcs1Sub9Sub3 = OidPkcs1Sub9 + ".3";
        internal const string OidPkcs1Sub9Sub4 = OidPkcs1Sub9 + ".4";
        internal const string OidPkcs1Sub9Sub5 = OidPkcs1Sub9 + ".5";
        internal const string OidPkcs1Sub9Sub6 = OidPkcs1Sub9 + ".6";
        internal const string OidPkcs1Sub9Sub7 = OidPkcs1Sub9 + ".7";
        internal const string OidPkcs1Sub9Sub8 = OidPkcs1Sub9 + ".8";
        internal const string OidPkcs1Sub9Sub9 = OidPkcs1Sub9 + ".9";
        internal const string OidPkcs1Sub9Sub14 = OidPkcs1Sub9 + ".14";
        internal const string OidPkcs1Sub9Sub15 = OidPkcs1Sub9 + ".15";
        internal const string OidPkcs1Sub9Sub15Sub1 = OidPkcs1Sub9Sub15 + ".1";
        /// <summary>
        /// The .16 and .3 arcs are appended in one step, giving "1.2.840.113549.1.9.16.3", with
        /// three child OIDs built on it below.
        /// </summary>
        internal const string OidPkcs1Sub9Sub16Sub3 = OidPkcs1Sub9 + ".16" + ".3";
        internal const string OidPkcs1Sub9Sub16Sub3Sub5 = OidPkcs1Sub9Sub16Sub3 + ".5";
        internal const string OidPkcs1Sub9Sub16Sub3Sub6 = OidPkcs1Sub9Sub16Sub3 + ".6";
        internal const string OidPkcs1Sub9Sub16Sub3Sub7 = OidPkcs1Sub9Sub16Sub3 + ".7";

        internal const string OidPkcs2Sub2 = OidPkcs2 + ".2";
        internal const string OidPkcs2Sub4 = OidPkcs2 + ".4";
        internal const string OidPkcs2Sub5 = OidPkcs2 + ".5";

        internal const string OidPkcs3Sub2 = OidPkcs3 + ".2";
        internal const string OidPkcs3Sub4 = OidPkcs3 + ".4";
        internal const string OidPkcs3Sub7 = OidPkcs3 + ".7";
        internal const string OidPkcs3Sub9 = OidPkcs3 + ".9";

        internal const string OidAnsiRoot = "1.2.840.10046";
        internal const string OidAnsiRootSub2Sub1 = OidAnsiRoot + ".2.1";

        internal const string OidDsaRoot = "1.2.840.10040";
        internal const string OidDsaSub4Sub1 = OidDsaRoot + ".4.1";
        internal const string OidDsaSub4Sub3 = OidDsaRoot + ".4.3";

        /// <summary>
        /// These codes repeat the numbers of AlgorithmCode6 to AlgorithmCode11 above and reuse
        /// several values under Alt and Second names; a comparison sees only the number.
        /// </summary>
        internal const int AlgorithmCode5 = 5;
        internal const int AlgorithmCode6Alt = 6;
        internal const int AlgorithmCode7Alt = 7;
        internal const int AlgorithmCode8Alt = 8;
        internal const int AlgorithmCode8Second = 8;
        internal const int AlgorithmCode9Alt = 9;
        internal const int AlgorithmCode10Alt = 10;
        internal const int AlgorithmCode10Second = 10;
        internal const int AlgorithmCode11Alt = 11;
        internal const int AlgorithmCode12 = 12;
        internal const int AlgorithmCode13 = 13;
        internal const int AlgorithmCode13Alt = 13;
        internal const int AlgorithmCode14 = 14;
        internal const int AlgorithmCode14Alt = 14;
        internal const int AlgorithmCode15 = 15;
        internal const int AlgorithmCode15Alt = 15;
        internal const int AlgorithmCode16 = 16;
        internal const int AlgorithmCode16Alt = 16;

        internal const int AlgorithmCode3 = 3;

        internal const int AlgorithmCode4 = 4;

        internal const uint UsageFlag1 = 1;

        internal const uint UsageFlag2 = 2;

        internal const uint UsageFlag4 = 4;

        /// <summary>
        /// Keeps only the upper 16 bits of a 32-bit value; ANDing it with 0x00020001 leaves
        /// 0x00020000, clearing all of the UsageFlag bits above.
        /// </summary>
        internal const uint UsageMaskHigh = 0xFFFF0000u;

        internal const int ProtocolFlag1 = 1;

        internal const int ProtocolFlag2 = 2;

        internal const int RoleFlag1 = 1;

        internal const int RoleFlag2 = 2;

        internal const int RoleFlag3 = 3;

        internal const int RoleFlag4 = 4;

        internal const int RoleFlag4Alt = 4;

        internal const int RoleNone = 0;

        internal const int FlagBit67108864 = 67108864;

        internal const int ModeFlag1 = 1;
        internal const int ModeFlag2 = 2;
        internal const int ModeFlag4 = 4;
        internal const int ModeFlag16 = 16;
        internal const int ModeFlag64 = 64;
        internal const int ModeFlag128 = 128;
        internal const int ModeFlag256 = 256;
        internal const int ModeFlag512 = 512;
        internal const int ModeFlag1024 = 1024;
        internal const int ModeFlag2048 = 2048;
        internal const int ModeFlag32768 = 32768;
        internal const int ModeFlag16384 = 16384;
        internal const int ModeFlag8192 = 8192;
        internal const int ModeFlag4096 = 4096;
        internal const int OptionFlag256 = 256;
        internal const int OptionFlag512 = 512;
        internal const int OptionFlag1024 = 1024;
        internal const int OptionFlag2048 = 2048;
        internal const int OptionFlag4096 = 4096;

        internal const uint KeyUsage1 = 1;
        internal const uint KeyUsage2 = 2;

        /// <summary>
        /// Several SpecFlag values are the OR of a pair of others, such as 3 = 1|2, 12 = 4|8, 48 =
        /// 16|32, 240 = 160|80 and 3221225472 = 1073741824|2147483648, so a combined constant
        /// covers both members of its pair.
        /// </summary>
        internal const uint SpecFlag1 = 1;
        internal const uint SpecFlag2 = 2;
        internal const uint SpecFlag3 = 3;
        internal const uint SpecFlag4 = 4;
        internal const uint SpecFlag8 = 8;
        internal const uint SpecFlag12 = 12;
        internal const uint SpecFlag16 = 16;
        internal const uint SpecFlag32 = 32;
        internal const uint SpecFlag48 = 48;
        internal const uint SpecFlag64 = 64;
        internal const uint SpecFlag128 = 128;
        internal const uint SpecFlag192 = 192;
        internal const uint SpecFlag256 = 256;
        internal const uint SpecFlag512 = 512;
        internal const uint SpecFlag768 = 768;
        internal const uint SpecFlag1024 = 1024;
        internal const uint SpecFlag2048 = 2048;
        internal const uint SpecFlag3072 = 3072;
        internal const uint SpecFlag4096 = 4096;
        internal const uint SpecFlag8192 = 8192;
        internal const uint SpecFlag12288 = 12288;
        internal const uint SpecFlag160 = 160;
        internal const uint SpecFlag80 = 80;
        internal const uint SpecFlag240 = 240;
        internal const uint SpecFlag1073741824 = 1073741824u;
        internal const uint SpecFlag2147483648 = 2147483648u;
        internal const uint SpecFlag3221225472 = 3221225472u;

        /// <summary>
        /// Some ExtFlag values are sums of others, for example ExtFlag40960 equals ExtFlag32768
        /// plus ExtFlag8192, and ExtFlagNone and ExtFlagZero are both 0.
        /// </summary>
        internal const ushort ExtFlag8192 = 8192;
        internal const ushort ExtFlag24576 = 24576;
        internal const ushort ExtFlag32768 = 32768;
        internal const ushort ExtFlag40960 = 40960;
        internal const ushort ExtFlagNone = 0;
        internal const ushort ExtFlag1024 = 1024;
        internal const ushort ExtFlag1536 = 1536;
        internal const ushort ExtFlag2048 = 2048;
        internal const ushort ExtFlag2560 = 2560;
        internal const ushort ExtFlagZero = 0;
        internal const ushort ExtFlag2 = 2;
        internal const ushort ExtFlag2Alt = 2;
        internal const ushort ExtFlag1 = 1;
        internal const ushort ExtFlag1Alt = 1;
        internal const ushort ExtFlag3 = 3;
        internal const ushort ExtFlag12 = 12;
        internal const ushort ExtFlag10 = 10;
        internal const ushort ExtFlag3Alt = 3;
        internal const ushort ExtFlag4 = 4;
        internal const ushort ExtFlag4Alt = 4;
        internal const ushort ExtFlag14 = 14;
        internal const ushort ExtFlag15 = 15;
        internal const ushort ExtFlag16 = 16;
        internal const ushort ExtFlag17 = 17;
        internal const ushort ExtFlag12Alt = 12;
        internal const ushort ExtFlag13 = 13;
        internal const ushort ExtFlag14Alt = 14;
        internal const ushort ExtCode43524 = 43524;
        internal const ushort ExtCode41984 = 41984;
        internal const ushort ExtCode9216 = 9216;
        internal const ushort ExtCode43522 = 43522;
        internal const ushort ExtCode44550 = 44550;
        internal const ushort ExtCode32771 = 32771;
        internal const ushort ExtCode32772 = 32772;
        internal const ushort ExtCode26113 = 26113;
        internal const ushort ExtCode26115 = 26115;
        internal const ushort ExtCode26114 = 26114;
        internal const ushort ExtCode26625 = 26625;
        internal const ushort ExtCode26124 = 26124;
        internal const ushort ExtCode26122 = 26122;
        internal const ushort ExtCode26126 = 26126;
        internal const ushort ExtCode26127 = 26127;
        internal const ushort ExtCode26128 = 26128;
        internal const ushort ExtCode26129 = 26129;
        internal const ushort ExtCode32780 = 32780;
        internal const ushort ExtCode32781 = 32781;
        internal const ushort ExtCode32782 = 32782;

        internal const uint CertEncodingFlag1 = 1;
        internal const uint CertEncodingFlag2 = 2;
        internal const uint CertEncodingFlag3 = 3;
        internal const uint CertEncodingFlag4 = 4;

        internal const uint KeySpecType1 = 1;
        internal const uint KeySpecType2 = 2;
        internal const uint KeySpecType3 = 3;
        internal const uint KeySpecType4 = 4;
        internal const uint KeySpecType5 = 5;
        internal const uint KeySpecType6 = 6;
        internal const uint KeySpecType7 = 7;
        internal const uint KeySpecType8 = 8;
        internal const uint KeySpecType9 = 9;
        internal const uint KeySpecType10 = 10;
        internal const uint KeySpecType11 = 11;
        internal const uint KeySpecType12 = 12;
        internal const uint KeySpecType13 = 13;
        internal const uint KeySpecType14 = 14;
        internal const uint KeySpecType15 = 15;

        internal const uint HashFlag1 = 1;
        internal const uint HashFlag2 = 2;

        /// <summary>
        /// Reads the blob fields in their stored byte order; ParseKeyBlobCore with reverseBytes
        /// true returns each field reversed.
        /// </summary>
        internal static KEYBLOB ParseKeyBlob(byte[] buffer, int buffer_len) {
            return ParseKeyBlobCore(buffer, buffer_len, false);
        }

        /// <summary>
        /// Walks the blob with a moving pointer: the BLOBHEADER, then the RSAPUBKEY, then seven
        /// fields whose sizes come from bitlen in the blob, not from buffer_len. For bitlen 2048
        /// the modulus and private exponent take 256 bytes each and the five half-length fields 128
        /// bytes each, 1152 bytes after the two headers, so buffer_len must cover the headers plus
        /// bitlen*9/16 bytes.
        /// </summary>
        internal static KEYBLOB ParseKeyBlobCore(byte[] buffer, int buffer_len, bool reverseBytes) {
            // The managed bytes are copied into unmanaged memory so Marshal.PtrToStructure can map
            // the header structures directly; buffer_len bytes are copied, so buffer must hold at
            // least that many.
            nint lpData = Marshal.AllocHGlobal(buffer_len);
            Marshal.Copy(buffer, 0, lpData, buffer_len);
            nint offset = lpData;

            KEYBLOB key = new KEYBLOB();

            key.blobheader = (BLOBHEADER)Marshal.PtrToStructure((IntPtr)offset, typeof(BLOBHEADER));
            offset += Marshal.SizeOf(key.blobheader);

            key.rsapubkey = (RSAPUBKEY)Marshal.PtrToStructure((IntPtr)offset, typeof(RSAPUBKEY));
            offset += Marshal.SizeOf(key.rsapubkey);

            // A blob whose RSAPUBKEY magic differs from the single expected value is rejected
            // before any field is read, with the same code 280 that ParseRsaKey uses.
            if (key.rsapubkey.magic != 843141970) {
                string message = "The certificate could not be decoded: corrupt RSA key blob.";
                throw new PdfException(280, message);
            }
            // Field order and sizes must stay as written: each read advances offset, so swapping
            // two reads would misalign every later field. Integer division means a bitlen not
            // divisible by 16 truncates the half-length fields.
            ReadBlobField(ref offset, ref key.modulus, key.rsapubkey.bitlen / 8, reverseBytes);
            ReadBlobField(ref offset, ref key.prime1, key.rsapubkey.bitlen / 16, reverseBytes);
            ReadBlobField(ref offset, ref key.prime2, key.rsapubkey.bitlen / 16, reverseBytes);
            ReadBlobField(ref offset, ref key.exponent1, key.rsapubkey.bitlen / 16, reverseBytes);
            ReadBlobField(ref offset, ref key.exponent2, key.rsapubkey.bitlen / 16, reverseBytes);
            ReadBlobField(ref offset, ref key.coefficient, key.rsapubkey.bitlen / 16, reverseBytes);
            ReadBlobField(ref offset, ref key.privateExponent, key.rsapubkey.bitlen / 8, reverseBytes);

            // Freed only after every field has been copied into its own managed array, so the
            // returned KEYBLOB holds no pointer into this memory.
            Marshal.FreeHGlobal(lpData);

            return key;
        }

        /// <summary>
        /// Allocates a fresh array of exactly pbDataLen bytes, copies from the current position and
        /// advances offset by that length; reversal acts on the copy only, so it does not change
        /// where the next field starts.
        /// </summary>
        private static void ReadBlobField(ref nint offset, ref byte[] dst, int pbDataLen, bool reverseBytes) {
            dst = new byte[pbDataLen];
            Marshal.Copy((IntPtr)offset, dst, 0, pbDataLen);
            offset += pbDataLen;
            if (reverseBytes) Array.Reverse(dst, 0, pbDataLen);
        }

        /// <summary>
        /// Expects a DER sequence whose elements 1 to 8 are modulus, public exponent, private
        /// exponent, the two primes, the two exponents and the coefficient, the element order of
        /// the PKCS #1 RSAPrivateKey structure.
        /// </summary>
        internal static RsaKey ParseRsaKey(byte[] blob, bool reverseBytes) {
            try {
                DerStream asn = new DerStream(blob);

                asn.ExtractCurrent();

                // Element 0 is read but its value is discarded; only elements 1 to 8 populate the
                // key.
                asn.ReadBytesAt(0);

                RsaKey rawkey;
                rawkey = new RsaKey();
                rawkey.modulus = asn.ReadBytesAt(1);
                // The public exponent is read as a 32-bit integer rather than as bytes, so the
                // reversal below leaves it alone.
                rawkey.publicExponent = (uint)asn.ReadUInt32At(2);
                rawkey.privateExponent = asn.ReadBytesAt(3);
                rawkey.prime1 = asn.ReadBytesAt(4);
                rawkey.prime2 = asn.ReadBytesAt(5);
                rawkey.exponent1 = asn.ReadBytesAt(6);
                rawkey.exponent2 = asn.ReadBytesAt(7);
                rawkey.coefficient = asn.ReadBytesAt(8);

                // Reverses each byte-array component in place; with reverseBytes false the arrays
                // keep the order in which the DER elements were read.
                if (reverseBytes) {
                    Array.Reverse(rawkey.modulus);
                    Array.Reverse(rawkey.privateExponent);
                    Array.Reverse(rawkey.prime1);
                    Array.Reverse(rawkey.prime2);
                    Array.Reverse(rawkey.exponent1);
                    Array.Reverse(rawkey.exponent2);
                    Array.Reverse(rawkey.coefficient);
                }

                return rawkey;
            } catch (PdfException exc) {
                string message = String.Format("The certificate could not be decoded: {0}.", exc.GetErrorMessage());
                throw new PdfException(280, message);
            }
        }

        /// <summary>
        /// Opens the store named by szStoreName with the caller's flags; the returned nonzero
        /// handle is not closed here, so releasing it falls to the caller.
        /// </summary>
        internal static IntPtr OpenCertStore(int certstoreflags, string szStoreName) {
            IntPtr hStore = WinSSL.CertOpenStore(10, 0, IntPtr.Zero,
                                                 certstoreflags, szStoreName);
            // A zero handle is the only failure signal checked, and the last error is formatted
            // straight after the failed call so the message reflects that call.
            if (hStore == IntPtr.Zero) { // failed
                string message = "Cannot open certificate store: " + NSSystem.FormatLastError();
                throw new PdfException(271, message);
            }
            return hStore;
        }

    }
}
