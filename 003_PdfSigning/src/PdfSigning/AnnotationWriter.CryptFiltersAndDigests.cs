/*
 * Maps a crypt filter's CFM name to a numeric method code, derives a per-object key by appending
 * object and generation numbers to a base key and hashing it with MD5, and walks Parent chains of
 * dictionaries to find an inherited value or collect field titles. It also hashes a fixed list of
 * action-dictionary entries into an inner digest, which is then fed to an outer hash.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;

namespace PdfSigning
{
	internal partial class AnnotationWriter : DocumentBase
	{
		/// <summary>
		/// Returns 0 for a null dictionary, an absent CFM or "None"; 1 for V2, 2 for AESV2 and 3
		/// for AESV3. Any other name gives 4.
		/// </summary>
		private static async Task<int> GetCryptFilterMethodAsync(ConfigNode document)
		{
			if (document == null)
			{
				return 0;
			}
			string text = await document.GetTextOrAsync("CFM", "None", false);
			if (text.Equals("None"))
			{
				return 0;
			}
			if (text.Equals("V2"))
			{
				return 1;
			}
			if (text.Equals("AESV2"))
			{
				return 2;
			}
			if (text.Equals("AESV3"))
			{
				return 3;
			}
			return 4;
		}

		private static async Task CompleteAsync()
		{
		}

		private static async Task<int> GetDefaultValueAsync()
		{
			return 0;
		}

		/// <summary>
		/// When encryptionAlgorithm is not 5, the object and generation numbers come from the
		/// nearest ancestor of type 8, or stay 0 if there is none.
		/// </summary>
		private async Task ComputeObjectKeyAsync(PdfObject rootObject, ByteBuffer2 writer, int version)
		{
			if (encryptionAlgorithm != 5)
			{
				uint num = 0u;
				uint num2 = 0u;
				for (PdfObject parent = rootObject; parent != null; parent = parent.parent)
				{
					if (PdfObject.IsType(parent, 8))
					{
						num = (uint)((PdfStream4)parent).ObjectNumber;
						num2 = (uint)((PdfStream4)parent).GenerationNumber;
						break;
					}
				}
				await FinalizeBufferAsync(writer);
				// The base key length is taken after finalizing but before the extra bytes are
				// appended, so the truncation length below depends only on the key.
				int num3 = (int)writer.ByteCount();
				// Writes the low three bytes of the object number, then the low two bytes of the
				// generation number, each least significant byte first.
				writer.AppendByte((byte)(num & 0xFFu));
				writer.AppendByte((byte)((num >> 8) & 0xFFu));
				writer.AppendByte((byte)((num >> 16) & 0xFFu));
				writer.AppendByte((byte)(num2 & 0xFFu));
				writer.AppendByte((byte)((num2 >> 8) & 0xFFu));
				if (version == 2)
				{
					writer.AppendByte(115);
					writer.AppendByte(65);
					writer.AppendByte(108);
					writer.AppendByte(84);
				}
				byte[] array = PdfUtil.ComputeMd5(writer.ToByteArray());
				writer.Assign(array);
				// The key length becomes the base length plus 5, capped at 16. For example, a
				// 5-byte base gives 10 bytes, while 11 or more bytes give 16.
				num3 += 5;
				if (num3 > 16)
				{
					num3 = 16;
				}
				writer.Truncate(num3);
				return;
			}
			// With algorithm 5 the finalized buffer is used as is, but only for objects of type 13
			// or 14; anything else throws error 873.
			if (PdfObject.IsType(rootObject, 13) || PdfObject.IsType(rootObject, 14))
			{
				await FinalizeBufferAsync(writer);
				return;
			}
			throw new PdfException(873, "Object is not encrypted.");
		}

		/// <summary>
		/// Returns the first value for name found from start upward. The walk stops when Parent is
		/// not type 4, and the result is null if no value was found.
		/// </summary>
		private static async Task<PdfObject> FindInheritedAsync(ConfigNode start, string name)
		{
			PdfObject parentObject = null;
			PdfObject result = null;
			ConfigNode current = start;
			while (current != null)
			{
				result = await current.FindValueAsync(name);
				if (result != null)
				{
					break;
				}
				parentObject = await current.ResolveValueAsync("Parent", true);
				if (!PdfObject.IsType(parentObject, 4))
				{
					break;
				}
				current = (ConfigNode)parentObject;
			}
			return result;
		}

		/// <summary>
		/// Passes each non-empty decoded T value to the writer, from the start node up to the
		/// topmost parent of type 4.
		/// </summary>
		private static async Task AppendFieldNamesAsync(ConfigNode source, ByteBuffer2 writer)
		{
			ConfigNode current = source;
			while (current != null)
			{
				PdfObject title = await current.FindValueAsync("T");
				if (PdfObject.IsType(title, 14))
				{
					byte[] array = ((PdfString)title).DecodeValue();
					if (array.Length != 0)
					{
						writer.Assign(array);
					}
				}
				PdfObject parentObject = await current.ResolveValueAsync("Parent", true);
				if (PdfObject.IsType(parentObject, 4))
				{
					current = (ConfigNode)parentObject;
				}
				else
				{
					current = null;
				}
			}
		}

		/// <summary>
		/// The inner hash uses the same digest algorithm as output. The keys are read in this fixed
		/// order, so changing the order changes the digest.
		/// </summary>
		private static async Task WriteActionDigestAsync(CryptoEngine output, ConfigNode dictionary, IList<PdfObject> objects, IList<PdfObject> extraObjects)
		{
			CryptoEngine hash = new CryptoEngine();
			hash.InitializeHash(PdfUtil.DigestAlgorithmName(output.GetAlgorithmId()));
			await ReadPageAsync(hash, dictionary, "S", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "D", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "F", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "NewWindow", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "O", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "P", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "B", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "Base", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "Sound", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "Vol", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "Annot", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "T", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "H", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "N", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "JS", false, objects, extraObjects, false, false);
			await ReadPageAsync(hash, dictionary, "URI", false, objects, extraObjects, false, false);
			// A zero-length update with the flag set to true comes before FinishHash.
			hash.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
			byte[] digest = hash.FinishHash();
			// Only the finished inner digest reaches output, added with the flag false.
			output.UpdateHashRange(digest, 0, digest.Length, false);
		}
	}
}
