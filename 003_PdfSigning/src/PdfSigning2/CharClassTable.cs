namespace PdfSigning2
{
    using System;
    using System.Text;

    /// <summary>
    /// Fixed tables of the PDF code: the character classes of the lexer, hex digits, the
    /// password padding of the standard security handler, the type tags of the object digest,
    /// placeholders for externally made signatures, and an sRGB ICC profile for PDF/A output
    /// intents.
    /// </summary>
    internal static class CharClassTable
    {
        // Bits of Flags, one entry per byte value.
        private const byte White = 1;       // NUL, TAB, LF, FF, CR, SPACE
        private const byte Delimiter = 2;   // ( ) < > [ ] { } / %
        private const byte NameEscape = 4;  // '#' and bytes outside '!'..'~', escaped in names
        private const byte LineBreak = 8;   // CR, LF
        private const byte Octal = 16;      // 0-7
        private const byte Digit = 32;      // 0-9
        private const byte Hex = 64;        // 0-9, A-F, a-f

        public static readonly byte[] Flags = BuildFlags();

        private static byte[] BuildFlags()
        {
            byte[] flags = new byte[256];
            for (int c = 0; c < 256; c++) {
                byte f = 0;
                if (c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32) f |= White;
                if ("()<>[]{}/%".IndexOf((char)c) >= 0) f |= Delimiter;
                if (c == '#' || ((f & White) == 0 && (c < 0x21 || c > 0x7E))) f |= NameEscape;
                if (c == 10 || c == 13) f |= LineBreak;
                if (c >= '0' && c <= '7') f |= Octal;
                if (c >= '0' && c <= '9') f |= Digit;
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')) f |= Hex;
                flags[c] = f;
            }
            return flags;
        }

        public static readonly byte[] HexDigits = Encoding.ASCII.GetBytes("0123456789ABCDEF");

        /// <summary>The 32-byte padding string that completes passwords (ISO 32000-1, 7.6.3.3).</summary>
        public static readonly byte[] PasswordPadding = {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };

        // Type tags of the object digest: one byte before each value, and a four-byte marker
        // for an object met again on the current path. The values only need to differ.
        public static readonly byte[] NullTag = { 0 };   // null, or a missing entry
        public static readonly byte[] BooleanTag = { 1 };   // boolean
        public static readonly byte[] FalseTag = { 0 };   // false
        public static readonly byte[] TrueTag = { 1 };   // true
        public static readonly byte[] IntegerTag = { 2 };   // integer
        public static readonly byte[] RealTag = { 3 };   // real
        public static readonly byte[] StringTag = { 4 };   // string
        public static readonly byte[] NameTag = { 5 };    // name, and each dictionary key
        public static readonly byte[] ArrayTag = { 6 };   // array
        public static readonly byte[] DictionaryTag = { 7 };   // dictionary
        public static readonly byte[] StreamTag = { 8 };   // stream
        public static readonly byte[] RevisitMarker = { 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>The signature value handed back when the signature is made elsewhere: none yet.</summary>
        public static readonly byte[] EmptyBytes = new byte[0];

        /// <summary>The signature value of a CMS built before the external signature exists.</summary>
        public static readonly byte[] PlaceholderSignature = new byte[0];

        // An sRGB IEC61966-2.1 ICC profile (version 2, display class), kept in four parts.
        private static readonly byte[] SrgbProfile = BuildSrgbProfile();
        public static readonly byte[] SrgbProfilePart1 = Part(0);
        public static readonly byte[] SrgbProfilePart2 = Part(1);
        public static readonly byte[] SrgbProfilePart3 = Part(2);
        public static readonly byte[] SrgbProfilePart4 = Part(3);

        private static byte[] Part(int index)
        {
            int size = (SrgbProfile.Length + 3) / 4;
            int start = Math.Min(SrgbProfile.Length, index * size);
            int end = Math.Min(SrgbProfile.Length, start + size);
            byte[] part = new byte[end - start];
            Buffer.BlockCopy(SrgbProfile, start, part, 0, part.Length);
            return part;
        }

        /// <summary>
        /// Builds the profile from the sRGB definition: D50-adapted primaries, the D50 white
        /// point and the sRGB transfer curve sampled at 1024 points.
        /// </summary>
        private static byte[] BuildSrgbProfile()
        {
            byte[] desc = TextDescription("sRGB IEC61966-2.1");
            byte[] cprt = Text("No copyright, use freely");
            byte[] wtpt = Xyz(0.964203, 1.0, 0.824905);
            byte[] rXyz = Xyz(0.436066, 0.222488, 0.013916);
            byte[] gXyz = Xyz(0.385147, 0.716873, 0.097076);
            byte[] bXyz = Xyz(0.143066, 0.060608, 0.714096);
            byte[] trc = SrgbCurve(1024);
            string[] tags = { "desc", "cprt", "wtpt", "rXYZ", "gXYZ", "bXYZ", "rTRC", "gTRC", "bTRC" };
            byte[][] data = { desc, cprt, wtpt, rXyz, gXyz, bXyz, trc, null, null };

            int tableSize = 4 + tags.Length * 12;
            int offset = 128 + tableSize;
            int[] offsets = new int[tags.Length];
            int[] sizes = new int[tags.Length];
            using (System.IO.MemoryStream body = new System.IO.MemoryStream()) {
                for (int i = 0; i < tags.Length; i++) {
                    if (data[i] == null) {
                        // the three curves share one data block
                        offsets[i] = offsets[6];
                        sizes[i] = sizes[6];
                        continue;
                    }
                    offsets[i] = offset + (int)body.Length;
                    sizes[i] = data[i].Length;
                    body.Write(data[i], 0, data[i].Length);
                    while (body.Length % 4 != 0) body.WriteByte(0);
                }
                byte[] profile = new byte[offset + body.Length];
                PutUInt(profile, 0, (uint)profile.Length);
                PutUInt(profile, 8, 0x02100000u);                  // version 2.1
                PutSig(profile, 12, "mntr");
                PutSig(profile, 16, "RGB ");
                PutSig(profile, 20, "XYZ ");
                PutUShort(profile, 24, 2000); PutUShort(profile, 26, 1); PutUShort(profile, 28, 1);
                PutSig(profile, 36, "acsp");
                Buffer.BlockCopy(Xyz(0.964203, 1.0, 0.824905), 8, profile, 68, 12);   // D50 illuminant
                PutUInt(profile, 128, (uint)tags.Length);
                for (int i = 0; i < tags.Length; i++) {
                    int entry = 132 + i * 12;
                    PutSig(profile, entry, tags[i]);
                    PutUInt(profile, entry + 4, (uint)offsets[i]);
                    PutUInt(profile, entry + 8, (uint)sizes[i]);
                }
                body.Position = 0;
                body.Read(profile, offset, (int)body.Length);
                return profile;
            }
        }

        private static byte[] Xyz(double x, double y, double z)
        {
            byte[] tag = new byte[20];
            PutSig(tag, 0, "XYZ ");
            PutUInt(tag, 8, (uint)(int)Math.Round(x * 65536));
            PutUInt(tag, 12, (uint)(int)Math.Round(y * 65536));
            PutUInt(tag, 16, (uint)(int)Math.Round(z * 65536));
            return tag;
        }

        private static byte[] SrgbCurve(int points)
        {
            byte[] tag = new byte[12 + points * 2];
            PutSig(tag, 0, "curv");
            PutUInt(tag, 8, (uint)points);
            for (int i = 0; i < points; i++) {
                double v = (double)i / (points - 1);
                double linear = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
                PutUShort(tag, 12 + i * 2, (int)Math.Round(linear * 65535));
            }
            return tag;
        }

        private static byte[] Text(string text)
        {
            byte[] ascii = Encoding.ASCII.GetBytes(text);
            byte[] tag = new byte[8 + ascii.Length + 1];
            PutSig(tag, 0, "text");
            Buffer.BlockCopy(ascii, 0, tag, 8, ascii.Length);
            return tag;
        }

        private static byte[] TextDescription(string text)
        {
            byte[] ascii = Encoding.ASCII.GetBytes(text);
            // type, reserved, ASCII count and text, Unicode code and count, ScriptCode code, count and 67 bytes
            byte[] tag = new byte[8 + 4 + ascii.Length + 1 + 8 + 3 + 67];
            PutSig(tag, 0, "desc");
            PutUInt(tag, 8, (uint)(ascii.Length + 1));
            Buffer.BlockCopy(ascii, 0, tag, 12, ascii.Length);
            return tag;
        }

        private static void PutSig(byte[] target, int offset, string sig) { Encoding.ASCII.GetBytes(sig, 0, 4, target, offset); }

        private static void PutUInt(byte[] target, int offset, uint value)
        {
            target[offset] = (byte)(value >> 24);
            target[offset + 1] = (byte)(value >> 16);
            target[offset + 2] = (byte)(value >> 8);
            target[offset + 3] = (byte)value;
        }

        private static void PutUShort(byte[] target, int offset, int value)
        {
            target[offset] = (byte)(value >> 8);
            target[offset + 1] = (byte)value;
        }
    }
}
