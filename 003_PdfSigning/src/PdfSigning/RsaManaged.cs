/*
 * Implements RSA on the BigNumber type. Raw modular exponentiation sits in PublicTransform and
 * PrivateTransform, and the padding schemes are built on top of them: PKCS#1 v1.5 and OAEP for
 * encryption, PKCS#1 v1.5 and PSS for signatures. The key lives in eight BigNumber fields shared
 * by every method. ImportParameters sets them, and ExportParameters generates a key when none is
 * set. No other method creates a key, so signing, verifying, encrypting or decrypting before an
 * import or export throws. The public Sign, Verify, Encrypt and Decrypt overloads all funnel into
 * Core methods, which pick the scheme and resolve the hash from a name or an instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {
  /// <summary>
  /// Provides direct RSA 
  /// functionality.
  ///
  /// Signature creation and 
  /// verification is supported, along with RSA encryption and decryption.
  ///</summary>
  internal class RsaManaged : RSA
  {
      /// <summary>
      /// Pkcs1Decrypt raises this same text for every padding failure it finds: the type byte, a
      /// short padding run, or a missing separator.
      /// </summary>
      private const string InvalidCipherTextMessage = "Invalid cipher text. The data may not have been encrypted with the public key corresponding to the specified private key data.";
      /// <summary>
      /// _modulus together with _exponent is the public key. A null _modulus means no key is
      /// loaded, and every operation checks it first.
      /// </summary>
      private BigNumber _modulus;
      private BigNumber _exponent;
      /// <summary>
      /// Private exponent. PrivateTransform uses it only when the CRT values in _dp, _dq, _p, _q
      /// and _inverseQ are not all present.
      /// </summary>
      private BigNumber _d;
      /// <summary>
      /// The generators swap the primes so that _p is never smaller than _q. This is the order in
      /// which _inverseQ, q⁻¹ mod p, is computed.
      /// </summary>
      private BigNumber _p;
      private BigNumber _q;
      private BigNumber _inverseQ;
      /// <summary>
      /// _dp and _dq are the CRT exponents, d mod (p−1) and d mod (q−1). ImportParameters derives
      /// them from _d when the parameters omit them.
      /// </summary>
      private BigNumber _dp;
      private BigNumber _dq;

      #region Private Static Methods

      // Hashes of the empty string, used when no OAEP label is given
      private static byte[] Sha1EmptyHash = new byte[] { 0xda, 0x39, 0xa3, 0xee, 0x5e, 0x6b, 0x4b, 0xd, 0x32, 0x55, 0xbf, 0xef, 0x95, 0x60, 0x18, 0x90, 0xaf, 0xd8, 7, 9 };
      /// <summary>
      /// OaepEncrypt and OaepDecrypt pick among these tables by hash length in bytes alone (20, 28,
      /// 32, 48 or 64), not by which algorithm is in use.
      /// </summary>
      private static byte[] Sha224EmptyHash = new byte[] { 0xd1, 0x4a, 2, 0x8c, 0x2a, 0x3a, 0x2b, 0xc9, 0x47, 0x61, 2, 0xbb, 40, 130, 0x34, 0xc4, 0x15, 0xa2, 0xb0, 0x1f, 130, 0x8e, 0xa6, 0x2a, 0xc5, 0xb3, 0xe4, 0x2f };
      private static byte[] Sha256EmptyHash = new byte[] { 0xe3, 0xb0, 0xc4, 0x42, 0x98, 0xfc, 0x1c, 20, 0x9a, 0xfb, 0xf4, 200, 0x99, 0x6f, 0xb9, 0x24, 0x27, 0xae, 0x41, 0xe4, 100, 0x9b, 0x93, 0x4c, 0xa4, 0x95, 0x99, 0x1b, 120, 0x52, 0xb8, 0x55 };
      private static byte[] Sha384EmptyHash = new byte[] { 0x38, 0xb0, 0x60, 0xa7, 0x51, 0xac, 150, 0x38, 0x4c, 0xd9, 50, 0x7e, 0xb1, 0xb1, 0xe3, 0x6a, 0x21, 0xfd, 0xb7, 0x11, 20, 190, 7, 0x43, 0x4c, 12, 0xc7, 0xbf, 0x63, 0xf6, 0xe1, 0xda, 0x27, 0x4e, 0xde, 0xbf, 0xe7, 0x6f, 0x65, 0xfb, 0xd5, 0x1a, 210, 0xf1, 0x48, 0x98, 0xb9, 0x5b };
      private static byte[] Sha512EmptyHash = new byte[] { 0xcf, 0x83, 0xe1, 0x35, 0x7e, 0xef, 0xb8, 0xbd, 0xf1, 0x54, 40, 80, 0xd6, 0x6d, 0x80, 7, 0xd6, 0x20, 0xe4, 5, 11, 0x57, 0x15, 220, 0x83, 0xf4, 0xa9, 0x21, 0xd3, 0x6c, 0xe9, 0xce, 0x47, 0xd0, 0xd1, 60, 0x5d, 0x85, 0xf2, 0xb0, 0xff, 0x83, 0x18, 210, 0x87, 0x7e, 0xec, 0x2f, 0x63, 0xb9, 0x31, 0xbd, 0x47, 0x41, 0x7a, 0x81, 0xa5, 0x38, 50, 0x7a, 0xf9, 39, 0xda, 0x3e };
      // DER DigestInfo headers
      private static byte[] Md2DerHeader = new byte[] { 0x30, 0x20, 0x30, 12, 6, 8, 0x2a, 0x86, 0x48, 0x86, 0xf7, 13, 2, 2, 5, 0, 4, 0x10 };
      /// <summary>
      /// Each header's last byte must equal the digest length. SignPkcs1 and VerifyPkcs1 compare
      /// rgbHash.Length against header[header.Length - 1].
      /// </summary>
      private static byte[] Md5DerHeader = new byte[] { 0x30, 0x20, 0x30, 12, 6, 8, 0x2a, 0x86, 0x48, 0x86, 0xf7, 13, 2, 5, 5, 0, 4, 0x10 };
      private static byte[] Sha1DerHeader = new byte[] { 0x30, 0x21, 0x30, 9, 6, 5, 0x2b, 14, 3, 2, 0x1a, 5, 0, 4, 20 };
      private static byte[] Sha256DerHeader = new byte[] { 0x30, 0x31, 0x30, 13, 6, 9, 0x60, 0x86, 0x48, 1, 0x65, 3, 4, 2, 1, 5, 0, 4, 0x20 };
      private static byte[] Sha384DerHeader = new byte[] { 0x30, 0x41, 0x30, 13, 6, 9, 0x60, 0x86, 0x48, 1, 0x65, 3, 4, 2, 2, 5, 0, 4, 0x30 };
      private static byte[] Sha512DerHeader = new byte[] { 0x30, 0x51, 0x30, 13, 6, 9, 0x60, 0x86, 0x48, 1, 0x65, 3, 4, 2, 3, 5, 0, 4, 0x40 };
      private static byte[] Sha224DerHeader = new byte[] { 0x30, 0x2d, 0x30, 13, 6, 9, 0x60, 0x86, 0x48, 1, 0x65, 3, 4, 2, 4, 5, 0, 4, 0x1c };
      private static byte[] Ripemd160DerHeader = new byte[] { 0x30, 0x21, 0x30, 9, 6, 5, 0x2b, 0x24, 3, 2, 1, 5, 0, 4, 20 };
      // MD5+SHA1 has no DER header; the single byte holds the hash length
      private static byte[] Md5Sha1Header = new byte[] { 0x24 };
      /// <summary>
      /// SignHashPss passes this zero-length header so that SignPkcs1 skips its hash-size check and
      /// places the raw hash right after the zero separator, with no DigestInfo.
      /// </summary>
      private static byte[] EmptyHeader = new byte[0];

      // return the correct fixed DER header based on HashAlgorithm
      private static byte[] GetDerHeader(HashAlgorithm hash) {
        // Dispatches on the runtime type of the instance, and the first matching test wins. A type
        // that matches none of them throws, so SignData and VerifyData reject unknown hash classes
        // before any key work.
        if (hash is Md5Hash) return Md5DerHeader;
        if (hash is Md2Hash) return Md2DerHeader;
        if (hash is Sha1Algorithm) return Sha1DerHeader;
        if (hash is Sha224Algorithm) return Sha224DerHeader;
        if (hash is Sha256Algorithm) return Sha256DerHeader;
        if (hash is WideHash384) return Sha384DerHeader;
        if (hash is Sha512Digest) return Sha512DerHeader;
        if (hash is Md5Sha1Hash) return Md5Sha1Header;
        if (hash is Ripemd160Hash) return Ripemd160DerHeader;
        throw new CryptographicException("Unsupported hash.");
      }

      // return the correct DER header based on HashAlgorithm name
      private static byte[] GetDerHeaderByName(string name) {
        // The name is matched in invariant uppercase, so "sha256" and "SHA256" both resolve. A
        // null name falls through to the SHA-1 header.
        if (name != null)
            name = name.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        if ((name == null) || (name.Equals("SHA1")))
            return Sha1DerHeader;
        if (name.Equals("MD5"))
            return Md5DerHeader;
        if (name.Equals("MD2"))
            return Md2DerHeader;
        if (name.Equals("SHA256"))
            return Sha256DerHeader;
        if (name.Equals("SHA384"))
            return Sha384DerHeader;
        if (name.Equals("SHA512"))
            return Sha512DerHeader;
        if (name.Equals("SHA224"))
            return Sha224DerHeader;
        // Both spellings of the name resolve to the same header.
        if (name.Equals("RIPEMD160") || name.Equals("RIPEMD-160"))
            return Ripemd160DerHeader;
        if (name.Equals("MD5SHA1"))
            return Md5Sha1Header;
        
        throw new CryptographicException("Unsupported hash.");
      }

      // Builds the DigestInfo header without the NULL parameters of the
      // algorithm identifier.
      private static byte[] AdjustHeader(byte[] header) {
        // Used by VerifyPkcs1 when the 0xff run is two bytes longer than expected. It decrements
        // the length bytes at index 1 and index 3 by 2 and drops the two bytes just before the
        // final two. A 19-byte header becomes 17 bytes, and its last byte, the digest length, is
        // kept.
        ByteBuffer buffer = new ByteBuffer();
        for (int i=0; i < header.Length; i++) {
            if (i == 1 || i == 3) {
                // the outer and inner sequence lengths shrink by the two dropped bytes
                buffer.WriteByte((byte)((int)header[i] - 2));
            } else if (i == header.Length - 4 || i == header.Length - 3) {
                // drop the NULL parameters
                continue;
            } else {
                buffer.WriteByte(header[i]);
            }
        }
        return buffer.ToArray();
      }
      #endregion

      #region Private Instance Methods

      /// <summary>
      /// A string is resolved through CryptoHelper2.CreateHashAlgorithm. An instance is returned as
      /// it is, so its state is shared with the caller: EncodePss and VerifyPssEncoding feed blocks
      /// into the very object passed in. A null argument throws ArgumentNullException, and any
      /// other type throws ArgumentException.
      /// </summary>
      private static HashAlgorithm GetHashAlgorithm(object halg) {
        if (halg == null)
          throw new ArgumentNullException("halg");

        HashAlgorithm hash;

        if (halg is string)
          hash = CryptoHelper2.CreateHashAlgorithm((string)halg);
        else if (halg is HashAlgorithm)
          hash = (HashAlgorithm) halg;
        else
          throw new ArgumentException("RSA requires a hash.");

        return hash;
      }

      #endregion

      #region Constructors

      /// <summary>
      /// Legal sizes run from 384 to 4096 bits in steps of 8, with a default of 1024. No key is
      /// made here: one appears only on ImportParameters or on the first export.
      /// </summary>
      public RsaManaged() {
        LegalKeySizesValue = new KeySizes[1];
        LegalKeySizesValue[0] = new KeySizes(384, 4096, 8);
        KeySizeValue = 1024;
      }

      #endregion

      #region Public Overriden Methods

      // Required internal implementations

      private byte[] PublicTransform(byte[] input) {
        // Needs only the public half of the key. The input is read as a positive number and raised
        // to _exponent mod _modulus.
        if ((_modulus == null) || (_exponent == null))
          throw new CryptographicException("RSA parameters not set (public key data missing).");

        BigNumber value = new BigNumber(1, input);

        // The exported value can be shorter than the key, so it is left-padded with zeros up to
        // KeySizeValue/8 bytes. With a 1024-bit key, a 127-byte result gets one leading zero and
        // becomes 128 bytes. Longer results are left unchanged.
        byte[] result = CryptoHelper2.ExportTrimmedBytes(value.ModPow(_exponent, _modulus));
        if (result.Length < KeySizeValue / 8) {
            byte[] padded = new byte[KeySizeValue / 8];
            CoreUtilities.CopyBytes(result, 0, padded, padded.Length - result.Length, result.Length);
            result = padded;
        }
        return result;
      }

      private byte[] PrivateTransform(byte[] input) {
        // Throws unless either (_d and _modulus) or (_p, _q and _inverseQ) are present. The branch
        // below still needs _dp and _dq for the CRT path.
        if ((_d == null || _modulus == null) && (_p == null || _q == null || _inverseQ == null))
          throw new CryptographicException("RSA parameters not set (private key data missing).");
        BigNumber value = new BigNumber(1, input);

        byte[] result = null;

        if ((_dp != null) && (_dq != null) && (_p != null) && (_q != null) && (_inverseQ != null)) {
            // Chinese remainder theorem; this is purely a performance boost
            BigNumber m1 = value.ModPow(_dp, _p);
            BigNumber m2 = value.ModPow(_dq, _q);
            BigNumber h = (m1.Subtract(m2)).Multiply(_inverseQ).Mod(_p);
            BigNumber hq = _q.Multiply(h);
            BigNumber m = m2.Add(hq);

            // The bytes here can begin with a zero byte. The check below removes exactly one such
            // byte, so callers get a value that may be shorter than the key length and must re-pad
            // it themselves.
            result = m.ToByteArray();
        } else if ((_d != null) && (_modulus != null)) {
            result = value.ModPow(_d, _modulus).ToByteArray();
        } else {
            throw new CryptographicException("RSA parameters not set (private key data missing).");
        }

        // Drop a leading zero byte.
        if (result[0] == 0) {
            byte[] trimmed = new byte[result.Length - 1];
            Array.Copy(result, 1, trimmed, 0, trimmed.Length);
            result = trimmed;
        }

        return result;
      }

      /// <summary>
      /// The encoded block is 0x00 || masked seed (hashLength bytes) || masked DB
      /// (keyLength−hashLength−1 bytes). With no halg, hashLength stays 20. For example, a 128-byte
      /// key with a 20-byte hash gives seed bytes 1..20 and a 107-byte masked DB. The size check
      /// requires 128 ≥ 2·20+2.
      /// </summary>
      internal byte[] OaepDecrypt(byte[] rgb, byte[] label, object halg, string mgf1HashAlg) {
        if (rgb == null)
          throw new ArgumentNullException("rgb");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
		
        int hashLength = 20;
        HashAlgorithm hash = null;
        if (halg != null) {
          hash = GetHashAlgorithm(halg);
          hashLength = CryptoHelper2.GetHashSize(hash)/8;
        }

        // Length of encoded message
        int keyLength = (_modulus.BitLength() + 7) / 8;

        // Length checking
        if (keyLength < 2*hashLength+2)
          throw new CryptographicException("RSA key too short.");

        // Decrypt message
        byte[] decrypted = PrivateTransform(rgb);
        if (decrypted.Length > keyLength)
          throw new CryptographicException("Invalid cipher text length.");

        // Add leading zeroes
        byte[] encoded = new byte[keyLength];
        // Re-adds the leading zeros that PrivateTransform trimmed, so seed and DB offsets line up
        // with the encryption layout.
        Array.Copy(decrypted, 0, encoded, keyLength - decrypted.Length, decrypted.Length);

        Pbkdf1Derivation mgf = new Pbkdf1Derivation();
        if (!StringUtil.IsNullOrEmpty(mgf1HashAlg)) {
            try {
                mgf.SetHashAlgorithmName(mgf1HashAlg);
            }
            catch (Exception x) {
                throw new CryptographicException(x.Message);
            }
        }
        byte[] maskedDb = new byte[keyLength - hashLength - 1];
        Array.Copy(encoded, hashLength + 1, maskedDb, 0, keyLength - hashLength - 1);
        // Unmasks in the reverse order of OaepEncrypt: the seed mask comes from the masked DB
        // first, then the DB mask from the recovered seed.
        byte[] seedMask = mgf.Transform(maskedDb, hashLength);
        byte[] seed = new byte[hashLength];
        for (int i=0; i < hashLength; i++) {
            seed[i] = (byte)(encoded[1 + i] ^ seedMask[i]);
        }

        // Unmask the data block
        byte[] dbMask = mgf.Transform(seed, maskedDb.Length);

        for(int i=0; i<maskedDb.Length; i++)
          maskedDb[i] ^= dbMask[i];

        // Compare hash values
        int check = encoded[0];
        byte[] labelHash = null;
        if ((label == null) || (label.Length == 0)) {
            if (hashLength == 0x14) {
                labelHash = Sha1EmptyHash;
			} else if (hashLength == 0x1C) {
				labelHash = Sha224EmptyHash;
			} else if (hashLength == 0x20) {
				labelHash = Sha256EmptyHash;
			} else if (hashLength == 0x30) {
				labelHash = Sha384EmptyHash;
			} else if (hashLength == 0x40) {
				labelHash = Sha512EmptyHash;
			} else {
				// Default to SHA1 hash of the empty string
				labelHash = Sha1EmptyHash;
			}
        } else if (hash != null) {
            labelHash = hash.ComputeHash(label);
        } else {
            using (HashAlgorithm sha1 = SHA1.Create())
                labelHash = sha1.ComputeHash(label);
        }


        for(int i=0; i<hashLength; i++)
          check |= (maskedDb[i] ^ labelHash[i]);

        // Look for 0x01 separator
        int index = hashLength;
        // The scan over the zero padding stops at the last index of maskedDb, which is
        // keyLength−hashLength−2. Whatever byte it lands on must be 0x01.
        for(; index<keyLength-hashLength-2; index++)
          if (maskedDb[index] != 0)
            break;

        check |= maskedDb[index] ^ 0x01;

        if (check != 0)
          throw new CryptographicException("Invalid cipher text length.");

        // Extract the message
        index++;
        byte[] message = new byte[maskedDb.Length - index];
        Array.Copy(maskedDb, index, message, 0, maskedDb.Length - index);

        return message;
      }

      /// <summary>
      /// The minimum of 11 bytes leaves room for the 0x00, type byte, eight padding bytes and the
      /// 0x00 separator.
      /// </summary>
      internal byte[] Pkcs1Decrypt(byte[] rgb) {

        if (rgb == null)
          throw new ArgumentNullException("rgb");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");

        int keyLength = (_modulus.BitLength() + 7) / 8;
        if (keyLength < 11)
          throw new CryptographicException("RSA key too short to decrypt message.");

        byte[] decrypted = PrivateTransform(rgb);

        if (decrypted.Length > keyLength)
          throw new CryptographicException("Invalid cipher text length.");

        // Because PrivateTransform dropped the leading zero, the first byte here is the block
        // type, and any value above 2 is rejected.
        if ((int)(decrypted[0] & 0xff) > 2) {
            throw new CryptographicException(InvalidCipherTextMessage);
        }
        // Scans from index 1 to the first zero byte. That zero is the separator, and everything
        // after it is the message.
        int i=1;
        for (; i < decrypted.Length && decrypted[i] != 0; i++)
            ;

        // i below 9 means fewer than eight non-zero padding bytes sit before the separator.
        if (i < 9) {
            throw new CryptographicException(InvalidCipherTextMessage);
        }
        // look for the 0x00 byte marker that delimits padding and data
        if (i == decrypted.Length)
            throw new CryptographicException(InvalidCipherTextMessage);

        byte[] message = new byte[decrypted.Length - i - 1];
        Array.Copy(decrypted, i+1, message, 0, message.Length);
		
        return message;
      }

      public byte[] Decrypt(byte[] data, bool useOaep) {
        // Passes no hash, so OAEP falls back to a hash length of 20 and an empty label.
        return this.DecryptCore(data, useOaep, null, null, null);
      }

      public byte[] DecryptCore(byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgf1HashAlg) {
        if (useOaep) {
            return OaepDecrypt(data, label, hashAlgorithm, mgf1HashAlg);
        } else {
            return Pkcs1Decrypt(data);
        }
      }

      public override byte[] DecryptValue(byte[] rgb) {
        // The base-class raw value operation is routed through PKCS#1 v1.5 unpadding, not a bare
        // private transform.
        return Pkcs1Decrypt(rgb);
      }


      /// <summary>
      /// padding, when given, fills the PS area instead of leaving it zero. It is truncated to
      /// psLength if too long, and EncryptCore always passes null. Example with a 128-byte key, a
      /// 20-byte hash and a 30-byte message: DB is 107 bytes, made of the label hash at 0..19, 56
      /// PS bytes at 20..75, 0x01 at 76 and the message at 77..106.
      /// </summary>
      internal byte[] OaepEncrypt(byte[] rgb, byte[] padding, byte[] label, object halg, string mgf1HashAlg) {
        if (rgb == null)
          throw new ArgumentNullException("rgb");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");

        int hashLength = 20;
        HashAlgorithm hash = null;
        if (halg != null) {
          hash = GetHashAlgorithm(halg);
          hashLength = CryptoHelper2.GetHashSize(hash)/8;
        }

        // Length of encoded message
        int keyLength = (_modulus.BitLength() + 7) / 8;

        // Length checking
        if (rgb.Length > keyLength - 2*hashLength - 2)
          throw new CryptographicException("Message too long.");

        // Data block
        byte[] dataBlock = new byte[keyLength - hashLength - 1];

        // Hash of the label
        byte[] labelHash = null;
        if ((label == null) || (label.Length == 0)) {
            if (hashLength == 0x14) {
                labelHash = Sha1EmptyHash;
			} else if (hashLength == 0x1C) {
				labelHash = Sha224EmptyHash;
			} else if (hashLength == 0x20) {
				labelHash = Sha256EmptyHash;
			} else if (hashLength == 0x30) {
				labelHash = Sha384EmptyHash;
			} else if (hashLength == 0x40) {
				labelHash = Sha512EmptyHash;
			} else {
				// Default to SHA1 hash of the empty string
				labelHash = Sha1EmptyHash;
			}
        } else if (hash != null) {
            labelHash = hash.ComputeHash(label);
        } else {
            using (HashAlgorithm sha1 = SHA1.Create())
                labelHash = sha1.ComputeHash(label); // Default to SHA1 hash of the label
        }

        int i = 0;
        Array.Copy(labelHash, 0, dataBlock, i, labelHash.Length);
        i += hashLength;

        // PS section of the data block
        int psLength = keyLength - rgb.Length - 2 * hashLength - 2;
        if (psLength > 0 && padding != null) {
            if (padding.Length <= psLength)
                Array.Copy(padding, 0, dataBlock, i, padding.Length);
            else
                Array.Copy(padding, 0, dataBlock, i, psLength);
        }
        i += psLength;

        // divider (single byte, 0x01)
        dataBlock[i++] = 0x01;

        // the message
        Array.Copy(rgb, 0, dataBlock, i, rgb.Length);

        // Mask the data block and the random seed
        Pbkdf1Derivation mgf = new Pbkdf1Derivation();
        if (!StringUtil.IsNullOrEmpty(mgf1HashAlg)) {
            try {
                mgf.SetHashAlgorithmName(mgf1HashAlg);
            }
            catch (Exception x) {
                throw new CryptographicException(x.Message);
            }
        }
        // The DB is masked from the random seed first, and then the seed is masked from the
        // already-masked DB. OaepDecrypt depends on this order to undo the two steps.
        byte[] seed = CryptoHelper2.GenerateRandomBytes(hashLength);
        byte[] dbMask = mgf.Transform(seed, dataBlock.Length);

        for(i=0; i<dataBlock.Length; i++)
          dataBlock[i] ^= dbMask[i];

        byte[] seedMask = mgf.Transform(dataBlock, hashLength);

        for(i=0; i<hashLength; i++)
          seed[i] ^= seedMask[i];

        // Byte 0 of encoded stays zero, so the encoded number is smaller than the modulus.
        byte[] encoded = new byte[keyLength];

        // Skip the leading zero octet
        Array.Copy(seed, 0, encoded, 1, hashLength);

        Array.Copy(dataBlock, 0, encoded, hashLength + 1, dataBlock.Length);

        return PublicTransform(encoded);
      }

      /// <summary>
      /// Builds 0x00 || 0x02 || non-zero random PS || 0x00 || message. For a 128-byte key and a
      /// 20-byte message, PS fills indices 2..106, the zero separator sits at 107, and the message
      /// occupies 108..127.
      /// </summary>
      internal byte[] Pkcs1Encrypt(byte[] rgb) {
        if (rgb == null)
          throw new ArgumentNullException("rgb");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
        // Length of encoded message
        int keyLength = (_modulus.BitLength() + 7) / 8;

        // The 11-byte overhead guarantees at least eight bytes of PS.
        if (rgb.Length > keyLength - 11)
          throw new CryptographicException("Message too long.");

        byte[] encoded = new byte[keyLength];
        encoded[1] = 0x02;

        // Generate variable non-zero bytes in encoded message
        CryptoHelper2.FillRandomBytesDefault(encoded, 2, keyLength - rgb.Length - 3);

        // Make sure all bytes are non-zero in the variable length section.
        for (int i = 2; i < keyLength - rgb.Length - 1; i++) {
            if (encoded[i] == 0)
                encoded[i] = 0x01;
        }

        Array.Copy(rgb, 0, encoded, keyLength - rgb.Length, rgb.Length);

        return PublicTransform(encoded);
      }

      public byte[] Encrypt(byte[] data, bool useOaep) {
        return this.EncryptCore(data, useOaep, null, null, null);
      }

      public byte[] EncryptCore(byte[] data, bool useOaep, byte[] label, object hashAlgorithm, string mgf1HashAlg) {
        if (useOaep) {
            // Always passes null padding, so the PS area in OAEP stays all zeros.
            return OaepEncrypt(data, null, label, hashAlgorithm, mgf1HashAlg);
        } else {
            return Pkcs1Encrypt(data);
        }
      }

      public override byte[] EncryptValue(byte[] rgb) {
        // Like DecryptValue, this applies PKCS#1 v1.5 padding rather than a bare public transform.
        return Pkcs1Encrypt(rgb);
      }

      /// <summary>
      /// Exports the parameters, generating a new key first if none is set,
      /// unless that is suppressed.
      /// </summary>
      public System.Security.Cryptography.RSAParameters ExportKeyParameters(bool includePrivateParameters, bool skipGeneration) {
        // When no key is set, this picks GenerateKeyWithLowerBound. With skipGeneration set,
        // ExportParameters below still finds no modulus and calls GenerateKey.
        if ((_modulus == null) && !skipGeneration) {
            GenerateKeyWithLowerBound();
        }
        return this.ExportParameters(includePrivateParameters);
      }

      public override RSAParameters ExportParameters(bool includePrivateParameters) {
        // Exporting from an empty instance creates a key as a side effect, and that key then
        // serves every later operation.
        if (_modulus == null) {
          GenerateKey();
        }
        RSAParameters p;
        p = new RSAParameters();
        // Modulus is taken from ToByteArray, which may keep a leading zero byte. The other values
        // go through ExportTrimmedBytes.
        p.Modulus = _modulus.ToByteArray();
        p.Exponent = CryptoHelper2.ExportTrimmedBytes(_exponent);
        if (includePrivateParameters) {
          p.P = CryptoHelper2.ExportTrimmedBytes(_p);
          p.Q = CryptoHelper2.ExportTrimmedBytes(_q);
          p.DP = CryptoHelper2.ExportTrimmedBytes(_dp);
          p.DQ = CryptoHelper2.ExportTrimmedBytes(_dq);
          p.InverseQ = CryptoHelper2.ExportTrimmedBytes(_inverseQ);
          p.D = CryptoHelper2.ExportTrimmedBytes(_d);
        }
        return p;
      }

      /// <summary>
      /// All validation throws before any field is assigned, so a rejected import leaves the
      /// previous key intact. A key with only D and no Exponent is accepted.
      /// </summary>
      public override void ImportParameters(RSAParameters parameters) {
        BigNumber modulus = null;
        BigNumber exponent = null;
        BigNumber d = null;

        if (parameters.Modulus == null) {
          throw new CryptographicException("Missing RSA parameter: Modulus.");
        } else {
          modulus = new BigNumber(1, parameters.Modulus);
          if (modulus.Equals(BigNumber.Zero))
            throw new CryptographicException("Invalid RSA parameter: Modulus cannot be zero.");
        }
        if ((parameters.Exponent == null) && (parameters.D == null))
          throw new CryptographicException("Missing RSA parameters: Public or Private exponent must be present.");
        if (parameters.Exponent != null) {
          exponent = new BigNumber(1, parameters.Exponent);
          if (exponent.Equals(BigNumber.Zero))
            throw new CryptographicException("Invalid RSA parameter: Exponent cannot be zero.");
        }
        if (parameters.D != null) {
          d = new BigNumber(1, parameters.D);
          if (d.Equals(BigNumber.Zero))
            throw new CryptographicException("Invalid RSA paramete: D cannot be zero.");
        }
        // The key size comes from the modulus bit length, and PublicTransform pads its output to
        // this value divided by 8.
        KeySizeValue = modulus.BitLength();
        _modulus = modulus;
        _exponent = exponent;
        _d = d;
        _p = null;
        _q = null;
        _dp = null;
        _dq = null;
        _inverseQ = null;
        // Null or zero-length CRT members count as absent. Missing DP, DQ or InverseQ are derived
        // when D and the primes allow it.
        if (parameters.P != null && parameters.P.Length > 0)
          _p = new BigNumber(1, parameters.P);
        if (parameters.Q != null && parameters.Q.Length > 0)
          _q = new BigNumber(1, parameters.Q);
        if (parameters.DP != null && parameters.DP.Length > 0)
          _dp = new BigNumber(1, parameters.DP);
        else if (_d != null && _p != null)
          _dp = _d.Mod(_p.Subtract(BigNumber.One));
        if (parameters.DQ != null && parameters.DQ.Length > 0)
          _dq = new BigNumber(1, parameters.DQ);
        else if (_d != null && _q != null)
          _dq = _d.Mod(_q.Subtract(BigNumber.One));
        if (parameters.InverseQ != null && parameters.InverseQ.Length > 0)
          _inverseQ = new BigNumber(1, parameters.InverseQ);
        else if (_p != null && _q != null)
          _inverseQ = _q.ModInverse(_p);
        return;
      }

      // PKCS#1 v1.5 signature of a hash value
      private byte[] SignPkcs1(byte[] rgbHash, byte[] header) {
        if (rgbHash == null)
          throw new ArgumentNullException("rgbHash");
        if (header.Length != 0 && rgbHash.Length != header[header.Length - 1])
          throw new CryptographicException("Hash size invalid.");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
        int keyLength = (_modulus.BitLength() + 7) / 8;
        if (keyLength < header.Length + rgbHash.Length + 11)
          throw new CryptographicException("RSA key too short to sign message.");
        byte[] encoded = new byte[keyLength];
        encoded[1] = 0x01;
        // Compares by reference, so only the Md5Sha1Header instance itself takes the branch
        // without DigestInfo. For a 36-byte hash in 128 bytes, padLength is 89: 0xff fills 2..90,
        // the zero sits at 91 and the hash at 92..127.
        if (header != Md5Sha1Header) {
            int offset = keyLength - header.Length - rgbHash.Length;
            for (int i = 2; i < offset - 1; i++)
                encoded[i] = 0xff;
            Array.Copy(header, 0, encoded, offset, header.Length);
            Array.Copy(rgbHash, 0, encoded, offset + header.Length, rgbHash.Length);
        } else {
            int padLength = keyLength - rgbHash.Length - 3;
            for (int i = 2; i < padLength + 2; i++)
                encoded[i] = 0xff;
            Array.Copy(rgbHash, 0, encoded, padLength + 3, rgbHash.Length);
        }
        byte[] signature = PrivateTransform(encoded);
        // PrivateTransform can return fewer bytes than the key, so the signature is left-padded
        // back to keyLength.
        return PadToLength(signature, keyLength);
      }

      // Left-pad a value with zeroes to the given length
      private byte[] PadToLength(byte[] value, int length) {
        // Values already at or above the length are returned unchanged.
        if (value.Length < length) {
            byte[] padded = new byte[length];
            Array.Copy(value, 0, padded, length - value.Length, value.Length);
            value = padded;
        }
        return value;
      }

      // RSASSA-PSS signature of a hash value
      private byte[] SignPss(byte[] rgbHash, object halg, string mgf1HashAlg, int saltLength) {
        // An MGF1 hash name is required here, unlike OAEP, which falls back to a default mask
        // hash.
        if ((mgf1HashAlg == null) || (mgf1HashAlg.Length == 0))
          throw new ArgumentNullException("mgf1HashAlg");
        if (rgbHash == null)
          throw new ArgumentNullException("rgbHash");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
        // RFC 3447 9.1.1 Encoding
        byte[] encoded = EncodePss(rgbHash, halg, mgf1HashAlg, _modulus.BitLength() - 1, saltLength);
        // RSA Signature

        byte[] signature = PrivateTransform(encoded);

        int keyLength = (_modulus.BitLength() + 7) / 8;
        return PadToLength(signature, keyLength);
      }

      // EMSA-PSS encoding (RFC 3447 9.1.1) of an already computed message hash
      private byte[] EncodePss(byte[] rgbHash, object halg, string mgf1HashAlg, int emBits, int saltLength) {
        HashAlgorithm hash = GetHashAlgorithm(halg);
        int emLength = (emBits + 7) / 8;
        if (saltLength < 0)
            saltLength = CryptoHelper2.GetHashSize(hash)/8;

        if (emLength < rgbHash.Length + saltLength + 2)
          throw new CryptographicException("RSA key too short to sign message.");

        byte[] salt = new byte[0];
        if (saltLength > 0) {
          salt = CryptoHelper2.GenerateRandomBytes(saltLength);
        }

        // H = Hash(8 zero bytes || mHash || salt)
        byte[] messageHash = new byte[rgbHash.Length];
        byte[] zeroes = new byte[8];
        // The output buffer only receives copies of the input blocks. H itself is read from
        // hash.Hash once the final block is in.
        hash.TransformBlock(zeroes, 0, zeroes.Length, messageHash, 0);
        hash.TransformBlock(rgbHash, 0, rgbHash.Length, messageHash, 0);
        hash.TransformFinalBlock(salt, 0, salt.Length);
        messageHash = hash.Hash;

        int dbLength = emLength - rgbHash.Length - 1;
        Pbkdf1Derivation mgf = new Pbkdf1Derivation();
        try {
            mgf.SetHashAlgorithmName(mgf1HashAlg);
        }
        catch (Exception x) {
            throw new CryptographicException(x.Message);
        }
        byte[] dbMask = mgf.Transform(messageHash, dbLength);

        // DB = PS || 0x01 || salt, masked
        byte[] maskedDb = new byte[dbLength];
        maskedDb[dbLength - saltLength - 1] = 0x01;
        Array.Copy(salt, 0, maskedDb, dbLength - saltLength, saltLength);

        for (int i = 0; i < dbLength; i++) {
            maskedDb[i] ^= dbMask[i];
        }

        // Minus binds tighter than AND, so this is (bits−1) & 7. For 2048 bits, topBits is 7, and
        // the mask 0x7f clears the top bit of the first byte. When bits−1 is a multiple of 8,
        // nothing is cleared.
        int topBits = _modulus.BitLength() - 1 & 0x07;
        if (topBits > 0) {
            maskedDb[0] &= (byte)(0xff >> (8 - topBits));
        }

        byte[] encoded = new byte[dbLength + messageHash.Length + 1];
        Array.Copy(maskedDb, 0, encoded, 0, dbLength);
        Array.Copy(messageHash, 0, encoded, dbLength, messageHash.Length);
        // The trailer byte 188 is 0xbc, which VerifyPssEncoding checks.
        encoded[encoded.Length - 1] = ((byte)188);

        // EM = masked DB || H || 0xbc
        return encoded;
      }

      public byte[] SignData(byte[] data, object hashAlgorithm) {
        HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);
        // Hashes the whole array and signs it with PKCS#1 v1.5. The DigestInfo header is picked by
        // the hash instance's runtime type.
        return SignPkcs1(hash.ComputeHash(data), GetDerHeader(hash));
      }

      public byte[] SignDataSegment(byte[] buffer, int offset, int count, object hashAlgorithm) {
        // The salt length of 0 is unused because PSS is off.
        return SignDataSegmentCore(buffer, offset, count, hashAlgorithm, false, "", 0);
      }

      public byte[] SignDataSegmentPss(byte[] buffer, int offset, int count, object hashAlgorithm, bool usePss, string mgf1HashAlg)
      {
        // A salt length of −1 makes EncodePss use the digest size as the salt length.
        return SignDataSegmentCore(buffer, offset, count, hashAlgorithm, usePss, mgf1HashAlg, -1);
      }

      public byte[] SignDataSegmentCore(byte[] buffer, int offset, int count, object hashAlgorithm, bool usePss, string mgf1HashAlg, int saltLength) {
        HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);
        if (usePss) {
            // Passes the caller's original hashAlgorithm object, not the resolved instance, so
            // EncodePss resolves it again.
            return SignPss(hash.ComputeHash(buffer, offset, count), hashAlgorithm, mgf1HashAlg, saltLength);
        } else {
            return SignPkcs1(hash.ComputeHash(buffer, offset, count), GetDerHeader(hash));
        }
      }

      public async Task<byte[]> SignDataAsync(ByteStream input, object hashAlgorithm) {
        HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);
        try {
          // Hashes the stream asynchronously. Only an IOException is converted into a
          // CryptographicException, and other exceptions propagate unchanged.
          Task<byte[]> hashTask = hash.ComputeHashAsync(ByteStream.ToStream(input));
          byte[] digest = await hashTask;
          return SignPkcs1(digest, GetDerHeader(hash));
        }
        catch (IOException) {
          throw new CryptographicException("Cannot read from input stream.");
        }
      }

      public byte[] SignHashByName(byte[] rgbHash, string str) {
        // A null name signs with the SHA-1 DigestInfo header.
        return SignPkcs1(rgbHash, GetDerHeaderByName(str));
      }

      public byte[] SignHashWithOptions(byte[] rgbHash, string str, bool usePss, string mgf1HashAlg, int saltLength) {
        if (usePss) {
            return SignPss(rgbHash, str, mgf1HashAlg, saltLength);
        } else {
            return SignPkcs1(rgbHash, GetDerHeaderByName(str));
        }
      }

      public byte[] SignHashPss(byte[] rgbHash, bool usePss, string mgf1HashAlg, int saltLength) {
        if (usePss) {
            // The PSS path uses mgf1HashAlg both as the digest algorithm and as the MGF1 hash. The
            // other path signs the raw hash with no DigestInfo.
            return SignPss(rgbHash, mgf1HashAlg, mgf1HashAlg, saltLength);
        } else {
            return SignPkcs1(rgbHash, EmptyHeader);
        }
      }

      public byte[] SignHash(byte[] rgbHash) {
        // Produces a PKCS#1 v1.5 block that holds the bare hash.
        return SignHashPss(rgbHash, false, "", -1);
      }

      private bool VerifyPss(byte[] rgbHash, object hashAlgorithm, string mgf1HashAlg, byte[] signature, int saltLength) {
        if (rgbHash == null)
          throw new ArgumentNullException("rgbHash");
        if (signature == null)
          throw new ArgumentNullException("rgbSignature");
        if ((mgf1HashAlg == null) || (mgf1HashAlg.Length == 0))
          throw new ArgumentNullException("mgf1HashAlg");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
        int keyLength = (_modulus.BitLength() + 7) / 8;
        // The signature must be exactly keyLength bytes. The decrypted value is re-padded to that
        // size before the encoding checks.
        if (signature.Length != keyLength)
          throw new CryptographicException("Invalid signature.");
        byte[] decrypted = PublicTransform(signature);
        byte[] encoded = PadToLength(decrypted, keyLength);
        return VerifyPssEncoding(rgbHash, encoded, hashAlgorithm, mgf1HashAlg, _modulus.BitLength() - 1, saltLength);
      }

      // EMSA-PSS verification (RFC 3447 9.1.2)
      private bool VerifyPssEncoding(byte[] rgbMessageHash, byte[] encoded, object halg, string mgf1HashAlg, int emBits, int saltLength) {
        HashAlgorithm hash = GetHashAlgorithm(halg);
        // Length checks
        int hashLength = rgbMessageHash.Length;
        int emLength = (emBits + 7) / 8;
        if (saltLength < 0)
            saltLength = CryptoHelper2.GetHashSize(hash)/8;
        if (emLength < hashLength + saltLength + 2)
            return false;

        // trailer and leftmost bits checks
        if (encoded[encoded.Length - 1] != 0xBC)
            return false;
        int topBits = _modulus.BitLength() - 1 & 0x07;
        // For a 2048-bit key, topBits is 7, so this tests only bit 7 of the first byte, which the
        // signer cleared.
        if ((encoded[0] & (0xff << topBits)) != 0)
            return false;

        // Split EM into masked DB and H
        int dbLength = emLength - hashLength - 1;
        byte[] maskedDb = new byte[dbLength];
        byte[] messageHash = new byte[hashLength];
        Array.Copy(encoded, 0, maskedDb, 0, maskedDb.Length);
        Array.Copy(encoded, maskedDb.Length, messageHash, 0, hashLength);

        Pbkdf1Derivation mgf = new Pbkdf1Derivation();
        try {
            mgf.SetHashAlgorithmName(mgf1HashAlg);
        }
        catch (Exception x) {
            throw new CryptographicException(x.Message);
        }
        byte[] dbMask = mgf.Transform(messageHash, dbLength);
        byte[] db = new byte[dbLength];
        for (int i = 0; i < dbLength; i++) {
            db[i] = (byte)(maskedDb[i] ^ dbMask[i]);
        }

        if (topBits > 0) {
            db[0] &= (byte)(0xff >> (8 - topBits));
        }

        // Skip the zero padding and expect the 0x01 separator
        int m = 0;
        while ((db[m] == 0) && (m < dbLength - 1)) { m++; };
        if (db[m++] != 0x01)
            return false;

        // The salt length is checked only when positive. With saltLength 0, the salt is empty and
        // the bytes after the separator are not compared.
        if (saltLength > 0) {
            if ((dbLength - m) != saltLength)
                return false;
        }

        byte[] salt = new byte[saltLength];
        Array.Copy(db, dbLength - saltLength, salt, 0, saltLength);

        // H' = Hash(8 zero bytes || mHash || salt)
        byte[] pad1 = new byte[8];
        byte[] expected = new byte[hashLength];
        hash.Initialize();
        hash.TransformBlock(pad1, 0, pad1.Length, expected, 0);
        hash.TransformBlock(rgbMessageHash, 0, rgbMessageHash.Length, expected, 0);
        hash.TransformFinalBlock(salt, 0, salt.Length);
        expected = hash.Hash;
        // Compares H' against the H taken from the encoding, byte by byte.
        for (m = 0; m < messageHash.Length; m++) {
            if (messageHash[m] != expected[m])
                return false;
        }
        return true;
      }

      // PKCS#1 v1.5 signature verification
      private bool VerifyPkcs1(byte[] rgbHash, byte[] header, byte[] signature, bool verifyHeader) {
        if (rgbHash == null)
          throw new ArgumentNullException("rgbHash");
        if (signature == null)
          throw new ArgumentNullException("rgbSignature");
        // The header's last byte holds the expected digest length.
        if (rgbHash.Length != header[header.Length - 1])
          throw new CryptographicException("Invalid hash size.");
        if (_modulus == null)
          throw new CryptographicException("RSA parameters not set.");
        int keyLength = (_modulus.BitLength() + 7) / 8;
        if (keyLength < header.Length + rgbHash.Length + 11)
          throw new CryptographicException("RSA key too short to decrypt message.");
        byte[] decrypted = PublicTransform(signature);
        byte[] encoded = PadToLength(decrypted, keyLength);
        if ((encoded[0] != 0) || (encoded[1] != 0x01))
          return false;
        int i = 2;
        for (; i < keyLength && encoded[i] == 0xff; i++) ;
        int offset;
        if (header == Md5Sha1Header) {
            // no DigestInfo: the hash follows the zero separator directly
            offset = keyLength - rgbHash.Length - 1;
        } else {
            offset = keyLength - header.Length - rgbHash.Length - 1;
            if (i == offset + 2) {
                // the header was encoded without the NULL parameters
                header = AdjustHeader(header);
                offset += 2;
            }
        }

        // the 0xff padding must reach exactly up to the zero separator
        if (i != offset || encoded[offset] != 0)
            return false;
        offset++;

        if (header != Md5Sha1Header) {
            // With verifyHeader false, the DigestInfo bytes are skipped over but not compared.
            // Every public caller in this class passes true.
            if (verifyHeader) {
                for (int j=0; j < header.Length; j++) {
                    if (header[j] != encoded[offset + j])
                        return false;
                }
            }
            offset += header.Length;
        }

        for (int j = 0; j < rgbHash.Length; j++) {
            if (encoded[offset] != rgbHash[j])
                return false;
            offset++;
        }
        return true;
      }

      public bool VerifyData(byte[] data, object hashAlgorithm, byte[] signature) {
        // saltLength 0 is unused because PSS is off.
        return VerifyDataCore(data, hashAlgorithm, signature, false, null, 0, true);
      }

      public bool VerifyDataPadded(byte[] data, object hashAlgorithm, byte[] signature, bool usePss, string mgf1HashAlg) {
        // −1 lets the PSS path use the digest size as the salt length.
        return VerifyDataCore(data, hashAlgorithm, signature, usePss, mgf1HashAlg, -1, true);
      }

      public bool VerifyDataPss(byte[] data, object hashAlgorithm, byte[] signature, bool usePss, string mgf1HashAlg, int saltLength) {
        return VerifyDataCore(data, hashAlgorithm, signature, usePss, mgf1HashAlg, saltLength, true);
      }

      public bool VerifyDataCore(byte[] data, object hashAlgorithm, byte[] signature, bool usePss, string mgf1HashAlg, int saltLength, bool verifyHeader) {
        HashAlgorithm hash = GetHashAlgorithm(hashAlgorithm);

        if (usePss) {
            return VerifyPss(hash.ComputeHash(data), hashAlgorithm, mgf1HashAlg, signature, saltLength);
        } else {
            return VerifyPkcs1(hash.ComputeHash(data), GetDerHeader(hash), signature, verifyHeader);
        }
      }

      public bool VerifyHash(byte[] rgbHash, string hashName, byte[] signature) {
        // hashName is also passed as the MGF1 name, which goes unused because PSS is off.
        return VerifyHashPadded(rgbHash, hashName, signature, false, hashName, 0);
      }

      public bool VerifyHashPadded(byte[] rgbHash, string hashName, byte[] signature, bool usePss, string mgf1HashAlg, int saltLength) {
        return VerifyHashCore(rgbHash, hashName, signature, usePss, mgf1HashAlg, saltLength, true);
      }

      public bool VerifyHashCore(byte[] rgbHash, string hashName, byte[] signature, bool usePss, string mgf1HashAlg, int saltLength, bool verifyHeader) {
        if (usePss) {
            return VerifyPss(rgbHash, hashName, mgf1HashAlg, signature, saltLength);
        } else {
            // The DigestInfo header is looked up by name, and a null name means SHA-1.
            return VerifyPkcs1(rgbHash, GetDerHeaderByName(hashName), signature, verifyHeader);
        }
      }

      /// <summary>
      /// Drops all key material. After this, operations throw until a new import, and the next
      /// ExportParameters generates a fresh key.
      /// </summary>
      public void ClearKeys() {
        _modulus = null;
        _exponent = null;
        _d = null;
        _p = null;
        _q = null;
        _inverseQ = null;
        _dp = null;
        _dq = null;
      }

      /// <summary>
      /// p comes from CryptoHelper2 within [182·2^(k/2−8), 2^(k/2)−1]. For a 1024-bit key, that is
      /// 182 shifted left by 504, so p is 512 bits long. Only q is redrawn on each pass. The swap
      /// keeps the larger value in _p.
      /// </summary>
      private void GenerateKeyWithLowerBound() {
        _exponent = new BigNumber("65537");

        RandomSource random = new RandomSource();
        var two = BigNumber.ValueOf(2);
        var lowerBound = BigNumber.ValueOf(182).ShiftLeft(KeySizeValue / 2 - 8);
        var upperBound = two.Pow(KeySizeValue / 2).Subtract(BigNumber.One);
        _p = CryptoHelper2.ComputeModularRootRandom(lowerBound, upperBound, BigNumber.Zero, BigNumber.One, random);

        BigNumber pMinusOne, qMinusOne, phi;
        while (true) {
          _q = new BigNumber(KeySizeValue / 2, 100, random);
          if (_p.CompareTo(_q) < 0) {
            BigNumber swap = _p;
            _p = _q;
            _q = swap;
          }
          _modulus = _p.Multiply(_q);
          // A candidate pair is kept only if the modulus has exactly KeySizeValue bits and e is
          // coprime to (p−1)(q−1). Without coprimality, the inverses below would not exist.
          if ((_modulus.BitLength() == KeySizeValue)) {
            pMinusOne = _p.Subtract(BigNumber.One);
            qMinusOne = _q.Subtract(BigNumber.One);
            phi = pMinusOne.Multiply(qMinusOne);

            if (_exponent.Gcd(phi).Equals(BigNumber.One))
              break;
          }
        }

        // e⁻¹ mod (p−1) gives the same value as d mod (p−1), which is how ImportParameters derives
        // _dp, so both paths fill the CRT fields alike.
        _d = _exponent.ModInverse(phi);
        _dp = _exponent.ModInverse(pMinusOne);
        _dq = _exponent.ModInverse(qMinusOne);
        _inverseQ = _q.ModInverse(_p);
      }

      /// <summary>
      /// Redraws both primes on each pass. It stops once the modulus has exactly KeySizeValue bits
      /// and _d has the same byte length as the modulus.
      /// </summary>
      private void GenerateKey() {
        _exponent = new BigNumber("65537");
        RandomSource random = new RandomSource();
        while (true) {
          _p = new BigNumber(KeySizeValue / 2, 100, random);
          _q = new BigNumber(KeySizeValue / 2, 100, random);

          if (_p.CompareTo(_q) < 0) {
            BigNumber swap = _p;
            _p = _q;
            _q = swap;
          }
          _modulus = _p.Multiply(_q);
          if (_modulus.BitLength() == KeySizeValue) {
            BigNumber pMinusOne = _p.Subtract(BigNumber.One);
            BigNumber qMinusOne = _q.Subtract(BigNumber.One);
            BigNumber phi = pMinusOne.Multiply(qMinusOne);
            if (_exponent.Gcd(phi).Equals(BigNumber.One)) {
              _d = _exponent.ModInverse(phi);
              _dp = _exponent.ModInverse(pMinusOne);
              _dq = _exponent.ModInverse(qMinusOne);
              _inverseQ = _q.ModInverse(_p);

            }
            if (_d != null && (_d.BitLength() + 7) / 8 == (KeySizeValue / 8))
              break;
          }
        }
      }

      public override string SignatureAlgorithm{ get {
                return "RSA-PKCS1-KeyEx";
        }}

      public override string KeyExchangeAlgorithm{ get {
        return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
      }}

      /// <summary>
      /// The key is held only in managed BigNumber fields, so neither the finalizer nor Dispose
      /// frees anything. ClearKeys is what drops the key.
      /// </summary>
      ~RsaManaged() {
        Dispose(false);
      }

      protected override void Dispose(bool disposing) {
        // no unmanaged resource
      }

      #endregion
  }
}
