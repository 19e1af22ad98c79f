/*
 * Decrypts PDF stream and string objects in place, using a key derived separately for each object.
 * DecryptObject sends streams (type code 13) to DecryptStream and strings (type code 14) to
 * DecryptString. Each picks RC4, AES-CBC or an overridable hook path from encryptionAlgorithm
 * combined with cryptFilterMethod or stringFilterMethod. Both cipher paths first call
 * InitRc4Cipher or InitAesCipher, which rebuild the shared rc4Cipher or aesCipher field with a key
 * from BuildObjectKey, so that call must come before DecryptBlock. Most virtual members here have
 * empty or false bodies that derived types can override.
 */
using System.Buffers;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

#pragma warning disable 219, 1591
using PdfSigning;
namespace PdfSigning
{
	internal partial class AnnotationWriter : DocumentBase
	{
		public const int VariantRc4 = 1;
		public const int VariantAes = 2;
		public const int VariantCustom = 6;

		/// <summary>
		/// Replaced by InitRc4Cipher before every RC4 decryption, so it only ever holds the key of
		/// the last object processed.
		/// </summary>
		private CryptoEngine rc4Cipher;

		private CryptoEngine aesCipher;

		private bool verified;

		private int version;

		public PdfDocument2 Context;

		protected internal PdfStream2 metadataStream;

		public Certificate2 Resolver;

		/// <summary>
		/// Streams and strings found in this list are skipped by DecryptStream and
		/// IsCrossReferenceObject; only ClearDecryptedCache changes it here, by emptying it.
		/// </summary>
		private List<PdfObject> excludedObjects = new List<PdfObject>();

		private List<PdfObject> processedObjects = new List<PdfObject>();

		/// <summary>
		/// Strings in this list are returned untouched by DecryptString before any other check.
		/// </summary>
		protected internal List<PdfObject> unencryptedStrings = new List<PdfObject>();

		/// <summary>
		/// Read together with encryptionAlgorithm to choose the stream path: algorithm 4 with
		/// method 1 selects RC4, 4 with 2 selects AES, and 5 with 3 selects AES; the string path
		/// reads stringFilterMethod the same way.
		/// </summary>
		private int cryptFilterMethod = 4;

		private int stringFilterMethod = 4;

		protected internal string FilterName = "";

		public bool encryptMetadata = true;

		/// <summary>
		/// BuildObjectKey appends four extra fixed bytes only when the variant passed to it is 2;
		/// InitRc4Cipher and InitAesCipher pass stringKeyVariant for strings and streamKeyVariant
		/// for streams.
		/// </summary>
		public int streamKeyVariant = 1;

		public int stringKeyVariant = 1;

		public int maxStreamKeyBits = 128;

		public int maxStringKeyBits = 128;

		/// <summary>
		/// Values 1 and 2 always take the RC4 path; 4 defers to the filter methods; 5 selects AES
		/// with the key from InitKeyBuffer used as is; any other value ends in PdfException 852.
		/// </summary>
		protected internal int encryptionAlgorithm = 2;

		protected internal int keyBits = 128;

		public AnnotationWriter(int handlerVersion)
		{
			version = handlerVersion;
		}

		public int GetVersion()
		{
			return version;
		}

		public virtual void ClearDecryptedCache()
		{
			excludedObjects.Clear();
		}

		/// <summary>
		/// A CryptographicException raised while decrypting becomes PdfException 868, with the
		/// object's text and the inner message; objects that are neither streams nor strings also
		/// get 868.
		/// </summary>
		public void DecryptObject(PdfObject obj)
		{
			try
			{
				if (PdfObject.IsType(obj, 13))
				{
					DecryptStream((PdfStream2)obj);
				}
				else
				{
					if (!PdfObject.IsType(obj, 14))
					{
						throw new PdfException(868, "Cannot decrypt object " + obj.ToString());
					}
					DecryptString((PdfString)obj);
				}
			}
			catch (CryptographicException ex)
			{
				string text = "Failed to decrypt object " + obj.ToString() + ". " + PdfException.GetMessage(ex);
				throw new PdfException(868, text);
			}
		}

		public void SetFilterName(string name)
		{
			FilterName = name;
		}

		public void OnDictionaryRead(ConfigNode dictionary, int mode)
		{
		}

		protected internal virtual string GetStreamFilterName()
		{
			return "";
		}

		protected internal virtual string GetStringFilterName()
		{
			return "";
		}

		public virtual bool IsAuthenticated()
		{
			return false;
		}

		public virtual void OnPasswordSet(string user, string owner)
		{
		}

		public virtual void OnContentRead(PdfDocument document)
		{
		}

		/// <summary>
		/// Returns 3 only when streamKeyVariant is 3; every other value yields -1.
		/// </summary>
		protected internal virtual int GetKeyVariant()
		{
			if (streamKeyVariant == 3)
			{
				return 3;
			}
			return -1;
		}

		/// <summary>
		/// Any exception from the engine is rethrown as PdfException 838 carrying its message, so
		/// callers see a single error type.
		/// </summary>
		protected internal byte[] EncryptBlock(CryptoEngine engine, byte[] data, int offset, int count, bool final)
		{
			try
			{
				return engine.EncryptBlocks(data, offset, count, final);
			}
			catch (System.Exception ex)
			{
				throw new PdfException(838, PdfException.GetMessage(ex));
			}
		}

		protected internal byte[] DecryptBlock(CryptoEngine engine, byte[] data, int offset, int count, bool final)
		{
			try
			{
				return engine.DecryptBlocks(data, offset, count, final);
			}
			catch (System.Exception ex)
			{
				throw new PdfException(838, PdfException.GetMessage(ex));
			}
		}

		protected internal virtual void OnContentProcessed(PdfDocument document)
		{
		}

		public virtual void OnContentWrite(PdfDocument document)
		{
		}

		public virtual void OnContentClose(PdfDocument document)
		{
		}

		public virtual void OnContentFlush(PdfDocument document)
		{
		}

		protected internal virtual void InitKeyBuffer(ByteBuffer2 key)
		{
		}

		protected internal virtual void ThrowUnsupportedObject(PdfObject obj)
		{
			throw new PdfException("not supported.");
		}

		/// <summary>
		/// In this class the buffer hooks do nothing and report false; DecryptStream and
		/// DecryptString depend on overrides of them for their algorithm 4 fallback.
		/// </summary>
		protected internal virtual bool TryDecryptBuffer(byte[] data, int offset, int count, ByteBuffer2 output)
		{
			return false;
		}

		protected internal virtual bool TryFinalizeBuffer(ByteBuffer2 output)
		{
			return false;
		}

		protected internal virtual void RequireSupportedObject(PdfObject obj)
		{
			throw new PdfException("not supported.");
		}

		protected internal virtual bool TryEncryptBuffer(byte[] data, int offset, int count, ByteBuffer2 output)
		{
			return false;
		}

		protected internal virtual bool TryCompleteBuffer(ByteBuffer2 output)
		{
			return false;
		}

		public virtual void ResetState()
		{
		}

		public virtual bool TryProcessBytes(byte[] data, int offset, int count)
		{
			return false;
		}

		public virtual void OnBufferWritten(ByteBuffer2 buffer)
		{
		}

		public virtual void ClearProcessedCache(PdfObject obj)
		{
			processedObjects.Clear();
		}

		public virtual bool TryMatchState(TextBuilder first, TextBuilder second, TextBuilder third)
		{
			return false;
		}

		/// <summary>
		/// Codes 1, 2 and 3 map to themselves and anything else maps to 0.
		/// </summary>
		private int MapVersionCode(int code)
		{
			if (code == 1)
			{
				return 1;
			}
			if (code == 2)
			{
				return 2;
			}
			if (code == 3)
			{
				return 3;
			}
			return 0;
		}

		/// <summary>
		/// Cross-reference streams are returned undecrypted, and so are streams whose first filter
		/// is Crypt when the filter strips rather than decrypts.
		/// </summary>
		private void DecryptStream(PdfStream2 stream)
		{
			ConfigNode dictionary = stream.GetDictionary();
			string text = dictionary.GetTextOr("Type", "", false);
			if (text.Equals("XRef"))
			{
				return;
			}
			// Filter may be one name or an array of names; only the first entry of an array is
			// checked for Crypt.
			PdfObject filter = dictionary.ResolveValue("Filter", true);
			if (filter != null)
			{
				text = "";
				if (PdfObject.IsType(filter, 9))
				{
					text = ((RoutePath)filter).Path();
				}
				else if (PdfObject.IsType(filter, 1))
				{
					PdfArray filterArray = (PdfArray)filter;
					if (filterArray.GetCount() > 0)
					{
						PdfObject firstFilter = filterArray.GetItem(0);
						if (PdfObject.IsType(firstFilter, 9))
						{
							text = ((RoutePath)firstFilter).Path();
						}
					}
				}
				if (text.Equals("Crypt"))
				{
					PdfObject decodeParms = dictionary.ResolveValue("DecodeParms", true);
					if (decodeParms == null)
					{
						decodeParms = dictionary.ResolveValue("DP", true);
					}
					ConfigNode parms = null;
					if (PdfObject.IsType(decodeParms, 4))
					{
						parms = (ConfigNode)decodeParms;
					}
					else if (PdfObject.IsType(decodeParms, 1))
					{
						PdfArray parmsArray = (PdfArray)decodeParms;
						if (parmsArray.GetCount() > 0)
						{
							PdfObject firstParms = parmsArray.GetItem(0);
							if (PdfObject.IsType(firstParms, 4))
							{
								parms = (ConfigNode)firstParms;
							}
						}
					}
					// A missing or unusable parameter dictionary leaves the type empty, which
					// leads to the else branch: the Crypt filter is removed and nothing is
					// decrypted.
					text = "";
					if (parms != null)
					{
						text = parms.GetTextOr("Type", "CryptFilterDecodeParms", false);
					}
					// When the Name parameter is present and is not Identity, the code falls out
					// of this block and decrypts the stream below with the document key.
					if (text.Equals("CryptFilterDecodeParms"))
					{
						text = parms.GetTextOr("Name", "Identity", false);
						if (text.Equals("Identity"))
						{
							if (PdfObject.IsType(filter, 9) || (PdfObject.IsType(filter, 1) && ((PdfArray)filter).GetCount() == 1))
							{
								dictionary.Remove("Filter");
							}
							else if (PdfObject.IsType(filter, 1))
							{
								((PdfArray)filter).Remove(((PdfArray)filter).GetItem(0));
							}
							if (PdfObject.IsType(decodeParms, 4) || (PdfObject.IsType(decodeParms, 1) && ((PdfArray)decodeParms).GetCount() == 1))
							{
								dictionary.Remove("DecodeParms");
							}
							else if (PdfObject.IsType(decodeParms, 1))
							{
								((PdfArray)decodeParms).Remove(parms);
							}
							return;
						}
					}
					else
					{
						// Parameters of a different Type also strip the Crypt entry and return
						// undecrypted; a one-item array is removed whole, and a longer array loses
						// its first item.
						if (PdfObject.IsType(filter, 9) || (PdfObject.IsType(filter, 1) && ((PdfArray)filter).GetCount() == 1))
						{
							dictionary.Remove("Filter");
							return;
						}
						if (PdfObject.IsType(filter, 1))
						{
							((PdfArray)filter).Remove(((PdfArray)filter).GetItem(0));
						}
						return;
					}
				}
			}
			// With encryptMetadata false the metadata stream is left as stored.
			if ((object)stream == (object)metadataStream && !encryptMetadata)
			{
				return;
			}
			// An object already in excludedObjects is skipped, which prevents decrypting it
			// twice.
			if (excludedObjects.IndexOf(stream) >= 0)
			{
				return;
			}
			// The stored bytes are kept by StoreEncodedBytes on each successful path, while the
			// decrypted bytes become the stream data.
			byte[] content = stream.ExtractStreamContent();
			int length = content.Length;
			stream.SetPrefixBytes(SecurityProviderBase.CrLfBytes);
			if (encryptionAlgorithm == 1 || encryptionAlgorithm == 2 || (encryptionAlgorithm == 4 && cryptFilterMethod == 1))
			{
				stream.StoreEncodedBytes(content);
				InitRc4Cipher(stream, encrypt: false);
				byte[] decrypted = DecryptBlock(rc4Cipher, content, 0, length, final: true);
				// The RC4 output is cut back to the input length if the engine returns more, so
				// the plaintext size equals the stored size.
				if (decrypted.Length > length)
				{
					decrypted = StringUtil.SubArray(decrypted, 0, length);
				}
				stream.SetStreamData2(decrypted);
				return;
			}
			if ((encryptionAlgorithm == 4 && cryptFilterMethod == 2) || (encryptionAlgorithm == 5 && cryptFilterMethod == 3))
			{
				// AES data must hold a 16-byte IV and whole blocks: 48 bytes passes and decrypts
				// 32 bytes after the IV, while 20 bytes throws 870.
				if (length < 16 || length % 16 != 0)
				{
					throw new PdfException(870, "Invalid encrypted data.");
				}
				try
				{
					// Exactly 16 bytes holds only the IV, so the stream becomes empty without
					// calling the cipher.
					if (length > 16)
					{
						InitAesCipher(stream, content, encrypt: false);
						byte[] plain = ProcessAesBlock(content, 16, length - 16, encrypt: false);
						stream.SetStreamData2(plain);
					}
					else
					{
						stream.SetStreamData2(SecurityProviderBase.EmptyBytes);
					}
					stream.StoreEncodedBytes(content);
					return;
				}
				catch (PdfException ex)
				{
					// When encryptMetadata is true and the failing stream is the metadata stream,
					// the error is swallowed and the raw bytes are kept as the data; every other
					// failure is rethrown.
					if (!encryptMetadata || (object)stream != (object)metadataStream)
					{
						throw ex;
					}
					stream.SetStreamData2(content);
					stream.StoreEncodedBytes(content);
					return;
				}
			}
			// This path completes only where RequireSupportedObject is overridden, because the
			// version in this class throws.
			if (encryptionAlgorithm == 4)
			{
				ByteBuffer2 output = new ByteBuffer2();
				RequireSupportedObject(stream);
				TryEncryptBuffer(content, 0, length, output);
				TryCompleteBuffer(output);
				stream.SetStreamData2(output.ToArray());
				stream.StoreEncodedBytes(content);
				return;
			}
			throw new PdfException(852, "Unsupported encryption algorithm: " + encryptionAlgorithm.ToString());
		}

		/// <summary>
		/// Reports true for strings in excludedObjects, strings held in a dictionary of Type XRef,
		/// and the strings of a two-item ID array in a dictionary with Size above 1 that has a Root
		/// entry or Type XRef.
		/// </summary>
		private bool IsCrossReferenceObject(PdfString value)
		{
			if (excludedObjects.Contains(value))
			{
				return true;
			}
			PdfObject owner = value.parent;
			if (PdfObject.IsType(owner, 4))
			{
				string text = ((ConfigNode)owner).GetTextOr("Type", "", false);
				if (text.Equals("XRef"))
				{
					return true;
				}
			}
			// The array must be the very object returned for ID; a different two-item array in the
			// same dictionary does not match.
			if (PdfObject.IsType(owner, 1) && ((PdfArray)owner).GetCount() == 2 && PdfObject.IsType(owner.parent, 4))
			{
				ConfigNode trailer = (ConfigNode)owner.parent;
				string text = trailer.GetTextOr("Type", "", false);
				PdfArray ids = trailer.GetQuad("ID", false);
				if ((object)owner == (object)ids && trailer.GetInt("Size", 0, false) > 1)
				{
					return trailer.FindValue("Root") != null || text.Equals("XRef");
				}
			}
			return false;
		}

		/// <summary>
		/// Rewrites the string's bytes with its plaintext unless it is listed, belongs to
		/// cross-reference data, or sits in a dictionary with non-empty Filter, StmF and StrF
		/// values.
		/// </summary>
		private void DecryptString(PdfString value)
		{
			if (unencryptedStrings.Contains(value))
			{
				return;
			}
			if (IsCrossReferenceObject(value))
			{
				return;
			}
			ConfigNode owner = null;
			PdfObject parentObject = value.parent;
			if (PdfObject.IsType(parentObject, 4))
			{
				owner = (ConfigNode)parentObject;
				if (owner.GetTextOr("Filter", "", false).Length > 0 && owner.GetTextOr("StmF", "", false).Length > 0 && owner.GetTextOr("StrF", "", false).Length > 0)
				{
					return;
				}
			}
			byte[] content = value.DecodeValue();
			int length = content.Length;
			// Unlike the stream path, the RC4 output is not trimmed to the input length here.
			if (encryptionAlgorithm == 1 || encryptionAlgorithm == 2 || (encryptionAlgorithm == 4 && stringFilterMethod == 1))
			{
				InitRc4Cipher(value, encrypt: false);
				byte[] data = DecryptBlock(rc4Cipher, content, 0, length, final: true);
				value.WriteEncoded(data);
				return;
			}
			// Like the RC4 test above, this AES test reads stringFilterMethod.
			if ((encryptionAlgorithm == 4 && stringFilterMethod == 2) || (encryptionAlgorithm == 5 && stringFilterMethod == 3))
			{
				// A bad length is tolerated when StringUtil.IsBlank accepts the content; such
				// input, like any input of 16 bytes or fewer, produces an empty string.
				if (length < 16 || length % 16 != 0)
				{
					if (!StringUtil.IsBlank(content))
					{
						throw new PdfException(870, "Invalid encrypted data.");
					}
				}
				if (length > 16)
				{
					InitAesCipher(value, content, encrypt: false);
					byte[] data2 = ProcessAesBlock(content, 16, length - 16, encrypt: false);
					value.WriteEncoded(data2);
				}
				else
				{
					value.WriteEncoded(SecurityProviderBase.EmptyBytes);
				}
				return;
			}
			if (encryptionAlgorithm == 4)
			{
				ByteBuffer2 output = new ByteBuffer2();
				RequireSupportedObject(value);
				TryEncryptBuffer(content, 0, length, output);
				TryCompleteBuffer(output);
				value.WriteEncoded(output.ToArray());
				return;
			}
			throw new PdfException(852, "Unsupported encryption algorithm: " + encryptionAlgorithm.ToString());
		}

		/// <summary>
		/// The key uses stringKeyVariant for strings and streamKeyVariant for anything else; the IV
		/// is eight zero bytes.
		/// </summary>
		private void InitRc4Cipher(PdfObject obj, bool encrypt)
		{
			ByteBuffer2 key = new ByteBuffer2();
			int variant = streamKeyVariant;
			if (PdfObject.IsType(obj, 14))
			{
				variant = stringKeyVariant;
			}
			BuildObjectKey(obj, variant, key);
			byte[] iv = new byte[8];
			rc4Cipher = new CryptoEngine();
			rc4Cipher.InitializeSymmetric("rc4", key.ToArray(), iv, !encrypt, CipherMode.CBC, PaddingMode.None);
		}

		/// <summary>
		/// Only streams and strings get a key here; anything else throws 873.
		/// </summary>
		private void InitAesCipher(PdfObject obj, byte[] data, bool encrypt)
		{
			int variant;
			if (PdfObject.IsType(obj, 13))
			{
				variant = streamKeyVariant;
			}
			else
			{
				if (!PdfObject.IsType(obj, 14))
				{
					throw new PdfException(873, "Object is not encrypted.");
				}
				variant = stringKeyVariant;
			}
			ByteBuffer2 key = new ByteBuffer2();
			BuildObjectKey(obj, variant, key);
			// The IV is the first 16 bytes of the stored data, which is why the callers pass
			// offset 16 and count length minus 16 to ProcessAesBlock.
			byte[] iv = new byte[16];
			System.Array.Copy(data, 0, iv, 0, 16);
			aesCipher = new CryptoEngine();
			aesCipher.InitializeSymmetric("aes", key.ToArray(), iv, !encrypt, CipherMode.CBC, PaddingMode.PKCS7);
		}

		/// <summary>
		/// When decrypting, count must be a whole number of 16-byte blocks or PdfException 871 is
		/// thrown; encryption has no such check.
		/// </summary>
		private byte[] ProcessAesBlock(byte[] data, int offset, int count, bool encrypt)
		{
			if (!encrypt && count % 16 != 0)
			{
				throw new PdfException(871, "Invalid block cipher padding.");
			}
			if (!encrypt)
			{
				return DecryptBlock(aesCipher, data, offset, count, final: true);
			}
			return EncryptBlock(aesCipher, data, offset, count, final: true);
		}

		/// <summary>
		/// Builds the per-object key in the buffer passed in: the base key from InitKeyBuffer, then
		/// the object and generation numbers, then an MD5 digest cut to a fixed length.
		/// </summary>
		private void BuildObjectKey(PdfObject obj, int variant, ByteBuffer2 key)
		{
			// For algorithm 5 no per-object data is mixed in, and the buffer holds InitKeyBuffer's
			// output unchanged.
			if (encryptionAlgorithm == 5)
			{
				if (!PdfObject.IsType(obj, 13) && !PdfObject.IsType(obj, 14))
				{
					throw new PdfException(873, "Object is not encrypted.");
				}
				InitKeyBuffer(key);
				return;
			}
			int objectNumber = 0;
			int generationNumber = 0;
			// The numbers come from the nearest ancestor with type code 8, treated as a
			// PdfStream4; when there is none, both stay 0.
			for (PdfObject node = obj; node != null; node = node.parent)
			{
				if (PdfObject.IsType(node, 8))
				{
					objectNumber = ((PdfStream4)node).ObjectNumber;
					generationNumber = ((PdfStream4)node).GenerationNumber;
					break;
				}
			}
			InitKeyBuffer(key);
			int keyLength = key.GetLength();
			// Three low-order bytes of the object number and two of the generation number follow,
			// least significant first; object 300 gives 0x2C, 0x01, 0x00.
			key.Append((byte)(objectNumber & 0xFF));
			key.Append((byte)((uint)(objectNumber >> 8) & 0xFFu));
			key.Append((byte)((uint)(objectNumber >> 16) & 0xFFu));
			key.Append((byte)(generationNumber & 0xFF));
			key.Append((byte)((uint)(generationNumber >> 8) & 0xFFu));
			if (variant == 2)
			{
				key.Append(115);
				key.Append(65);
				key.Append(108);
				key.Append(84);
			}
			// The buffer is replaced by the 16-byte digest and then cut to the base key length
			// plus 5, capped at 16: a 5-byte base key gives 10 bytes, and a 16-byte one gives 16.
			byte[] digest = PdfUtil.ComputeMd5(key.ToArray());
			key.SetBytes(digest);
			keyLength += 5;
			if (keyLength > 16)
			{
				keyLength = 16;
			}
			key.SetLength(keyLength);
		}
	}
}
