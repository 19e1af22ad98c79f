/*
 * Builds and configures a symmetric cipher on Windows from an algorithm name and an options
 * string, then stores the resulting encrypt or decrypt transform. Options are parsed before the
 * key and IV are set, so block and feedback sizes apply first. The XTS tweak and data-unit length
 * are passed on only when the transform is a CngTransform. Two static helpers write and strip
 * block padding for the standard padding modes.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class CngSymmetricCipher : SymmetricCipherBase
    {
        public override void Initialize(string algorithm, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string options)
        {
            // Throws on any platform other than Windows, before anything is built.
            if (!SecurityProviderBase.IsWindows())
            {
                throw new CryptographicException("CNG implementation is only applicable on Windows.");
            }
            symmetricAlgorithm = null;
            // Names are matched case-insensitively: "aes", "aes-gcm", "3des" or "tripledes". Any
            // other name throws.
            string text = algorithm.ToLower();
            if (text.Equals("aes"))
            {
                symmetricAlgorithm = new CngAes();
            }
            else if (text.Equals("aes-gcm"))
            {
                symmetricAlgorithm = new CngAesGcm();
            }
            else if (text.Equals("3des") || text.Equals("tripledes"))
            {
                symmetricAlgorithm = new TripleDesAlgorithm();
            }
            else
            {
                throw new CryptographicException("Could not create symmetric algorithm: \"" + algorithm + "\" not supported.");
            }
            long tweak = 0L;
            int dataUnitLength = 0;
            // options is a comma-separated list of name=value pairs, such as
            // "BlockSize=128,AESXTSDataUnitLength=512". Entries that do not split into exactly two
            // parts, and unknown names, are ignored. options must not be null, because its Length
            // is read.
            if (options.Length > 0)
            {
                string[] array = StringUtil.Split(options, ",");
                foreach (string aString in array)
                {
                    string[] array2 = StringUtil.Split(aString, "=");
                    if (array2.Length == 2)
                    {
                        TextBuilder name = new TextBuilder();
                        TextBuilder value = new TextBuilder();
                        name.SetText(array2[0]);
                        value.SetText(array2[1]);
                        if (name.EqualsText("AESXTSInitialTweak"))
                        {
                            tweak = value.LongValue();
                        }
                        else if (name.EqualsText("AESXTSDataUnitLength"))
                        {
                            dataUnitLength = value.ToInt();
                        }
                        else if (name.EqualsText("BlockSize"))
                        {
                            // BlockSize and FeedbackSize go straight to the algorithm, whose
                            // setters decide which values are legal.
                            symmetricAlgorithm.BlockSize = value.ToInt();
                        }
                        else if (name.EqualsText("FeedbackSize"))
                        {
                            symmetricAlgorithm.FeedbackSize = value.ToInt();
                        }
                    }
                }
            }
            ((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetKey(key);
            // An empty IV leaves the algorithm's current IV in place.
            if (iv.Length != 0)
            {
                ((ExtendedSymmetricAlgorithm)symmetricAlgorithm).SetIV(iv);
            }
            // Zero stands for "not given". CipherMode and PaddingMode define no member with the
            // value 0, so any defined mode or padding, including PaddingMode.None, replaces the
            // default.
            if ((int)mode > 0)
            {
                symmetricAlgorithm.Mode = mode;
            }
            if ((int)padding > 0)
            {
                symmetricAlgorithm.Padding = padding;
            }
            decrypting = decrypt;
            // The parameterless create calls use the key and IV just stored on the algorithm.
            if (decrypt)
            {
                cryptoTransform = symmetricAlgorithm.CreateDecryptor();
            }
            else
            {
                cryptoTransform = symmetricAlgorithm.CreateEncryptor();
            }
            // Only CngTransform accepts tweak and data-unit settings. Other transforms return
            // here, and those options are dropped.
            if (!(cryptoTransform is CngTransform transform))
            {
                return;
            }
            // A value of zero or below leaves the transform's default unchanged.
            if (tweak > 0)
            {
                transform.SetTweak(tweak);
            }
            if (dataUnitLength > 0)
            {
                transform.SetDataUnitLength(dataUnitLength);
            }
        }

        /// <summary>
        /// Writes count padding bytes at buffer[offset]. With count 5, PKCS7 writes 05 05 05 05 05,
        /// ANSIX923 writes 00 00 00 00 05, ISO10126 writes four random bytes then 05, and Zeros
        /// writes five zeros. None and any other mode write nothing, and a count of zero or less
        /// does nothing.
        /// </summary>
        public static void ApplyPadding(byte[] buffer, int offset, int count, PaddingMode padding)
        {
            if (count <= 0)
            {
                return;
            }
            switch (padding)
            {
                case PaddingMode.ISO10126:
                    CryptoHelper2.FillRandomBytesDefault(buffer, offset, count - 1);
                    // Only the low 8 bits of count are stored, so a count of 256 is written as 0.
                    buffer[offset + count - 1] = (byte)(count & 0xFF);
                    return;
                case PaddingMode.ANSIX923:
                    {
                        for (int i = 0; i < count - 1; i++)
                        {
                            buffer[offset + i] = 0;
                        }
                        buffer[offset + count - 1] = (byte)(count & 0xFF);
                        return;
                    }
                case PaddingMode.Zeros:
                    {
                        for (int j = 0; j < count; j++)
                        {
                            buffer[offset + j] = 0;
                        }
                        return;
                    }
                // PKCS7 breaks out of the switch to the loop below; every other case has already
                // returned.
                case PaddingMode.PKCS7:
                    break;
                default:
                    return;
            }
            for (int k = 0; k < count; k++)
            {
                buffer[offset + k] = (byte)(count & 0xFF);
            }
        }

        /// <summary>
        /// Returns a new array holding the first count bytes minus the padding. For ANSIX923,
        /// ISO10126 and PKCS7, the pad length is read from the last byte alone and the other pad
        /// bytes are not checked; for example, a 16-byte block ending in 04 yields 12 bytes. Zeros
        /// strips all trailing zero bytes, so 41 42 00 00 yields 41 42. Any other mode strips
        /// nothing.
        /// </summary>
        public static byte[] RemovePadding(byte[] buffer, int offset, int count, PaddingMode padding)
        {
            int padLength = 0;
            if (count > 0)
            {
                switch (padding)
                {
                    case PaddingMode.ANSIX923:
                        padLength = buffer[offset + count - 1];
                        break;
                    case PaddingMode.ISO10126:
                        padLength = buffer[offset + count - 1];
                        break;
                    case PaddingMode.Zeros:
                        while (count > padLength && buffer[offset + count - padLength - 1] == 0)
                        {
                            padLength++;
                        }
                        break;
                    case PaddingMode.PKCS7:
                        padLength = buffer[offset + count - 1];
                        break;
                }
                // A pad length larger than the data throws PdfException 1002. A count of 0 skips
                // this check and returns an empty array.
                if (padLength > count)
                {
                    throw new PdfException(1002, "Invalid padding. This may be an indication that the key is incorrect.");
                }
            }
            byte[] array = new byte[count - padLength];
            Array.Copy(buffer, offset, array, 0, array.Length);
            return array;
        }
    }
}
