/*
 * Computes a structural digest of a PDF object graph by walking it recursively and feeding tagged,
 * length-prefixed encodings into a CryptoEngine. EncryptAllAsync dispatches on each object's type
 * code. Dictionaries, arrays and streams are hashed in nested engines, and each nested digest is
 * then fed to the caller's engine. Page dictionaries go to ProcessKidsAsync, which hashes only
 * selected entries. Two lists are shared by every call: VisitingObjects holds the containers on
 * the current path so that a cycle hashes as a fixed marker, and WrittenObjects collects objects
 * whose digest was stored with SetExtra and is reused on later encounters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace PdfSigning
{
	internal partial class AnnotationWriter : DocumentBase
	{
		/// <summary>
		/// Feeds the encoding of CurrentObject into Output. Nested calls always pass false for
		/// StripWhitespace, so whitespace stripping only ever applies to a string passed directly
		/// at the top level.
		/// </summary>
		private static async Task EncryptAllAsync(CryptoEngine Output, PdfObject CurrentObject, IList<PdfObject> VisitingObjects, IList<PdfObject> WrittenObjects, bool StripWhitespace)
		{
			// A type-12 object is first resolved to its terminal object, and everything below
			// works on that result.
			if (PdfObject.IsType(CurrentObject, 12))
			{
				CurrentObject = await ((Tile)CurrentObject).GetTerminalAsync();
			}
			// A non-empty extra holds a digest stored by an earlier pass, set by the dictionary
			// branch or by ProcessKidsAsync. It is fed as-is, so a shared dictionary or page is
			// hashed only once per graph.
			byte[] extra = CurrentObject.GetExtra();
			if (extra.Length != 0)
			{
				Output.UpdateHashRange(extra, 0, extra.Length, false);
				return;
			}
			if (PdfObject.IsType(CurrentObject, 4))
			{
				string typeName = await ((ConfigNode)CurrentObject).GetTextOrAsync("Type", "", false);
				// A dictionary whose Type is Page and that is not already being visited is hashed
				// from a fixed set of its entries only, and the method returns right after.
				if (typeName.Equals("Page") && VisitingObjects.IndexOf(CurrentObject) < 0)
				{
					await ProcessKidsAsync(Output, (ConfigNode)CurrentObject, VisitingObjects, WrittenObjects);
					return;
				}
			}
			// Scratch buffer reused for every four-byte count or length written below.
			byte[] LengthBuffer = new byte[4];
			if (PdfObject.IsType(CurrentObject, 10))
			{
				Output.UpdateHashRange(Oids.NullTag, 0, 1, false);
			}
			else if (PdfObject.IsType(CurrentObject, 11))
			{
				NumericField number = (NumericField)CurrentObject;
				if (number.IsValidNumber())
				{
					Output.UpdateHashRange(Oids.IntegerTag, 0, 1, false);
				}
				else
				{
					Output.UpdateHashRange(Oids.RealTag, 0, 1, false);
				}
				// Both numeric tags are followed by the same four bytes taken from AsInt.
				PdfUtil.WriteInt32Ordered(number.AsInt(), false, LengthBuffer, 0);
				Output.UpdateHashRange(LengthBuffer, 0, 4, false);
			}
			else if (PdfObject.IsType(CurrentObject, 2))
			{
				Output.UpdateHashRange(Oids.BooleanTag, 0, 1, false);
				if (((PdfBoolean)CurrentObject).IsTrue())
				{
					Output.UpdateHashRange(Oids.TrueTag, 0, 1, false);
				}
				else
				{
					Output.UpdateHashRange(Oids.FalseTag, 0, 1, false);
				}
			}
			else if (PdfObject.IsType(CurrentObject, 9))
			{
				Output.UpdateHashRange(Oids.NameTag, 0, 1, false);
				// Name bytes are prefixed with their byte count. For example, a three-byte name
				// hashes as tag, length 3, and then the three bytes.
				byte[] nameBytes = StringUtil._G8c(((RoutePath)CurrentObject).Path());
				PdfUtil.WriteInt32Ordered(nameBytes.Length, false, LengthBuffer, 0);
				Output.UpdateHashRange(LengthBuffer, 0, 4, false);
				Output.UpdateHashRange(nameBytes, 0, nameBytes.Length, false);
			}
			else if (PdfObject.IsType(CurrentObject, 14))
			{
				PdfString text = (PdfString)CurrentObject;
				byte[] encoded = text.GetEncodedBytes();
				byte[] value;
				// Encoded bytes are preferred, and the decoded value is used only when no encoded
				// form exists.
				if (encoded.Length != 0)
				{
					value = encoded;
				}
				else
				{
					value = text.DecodeValue();
				}
				ByteBuffer2 buffer = new ByteBuffer2();
				// With stripping on, tab, space, CR and LF are dropped. For example, "a b\n"
				// becomes "ab" and is hashed with length 2.
				if (StripWhitespace)
				{
					for (int i = 0; i < value.Length; i++)
					{
						char ch = (char)value[i];
						if (ch != '\t' && ch != ' ' && ch != '\r' && ch != '\n')
						{
							buffer.WriteChar(ch);
						}
					}
				}
				else
				{
					buffer.Assign(value);
				}
				// A string that is empty, or all whitespace after stripping, contributes nothing
				// at all, not even its tag.
				if (buffer.ByteCount() > 0)
				{
					PdfUtil.WriteInt32Ordered(buffer.ByteCount(), false, LengthBuffer, 0);
					Output.UpdateHashRange(Oids.StringTag, 0, 1, false);
					Output.UpdateHashRange(LengthBuffer, 0, 4, false);
					Output.UpdateHashRange(buffer.ToByteArray(), 0, buffer.ByteCount(), false);
				}
			}
			else if (PdfObject.IsType(CurrentObject, 4))
			{
				ConfigNode dictionary = (ConfigNode)CurrentObject;
				CryptoEngine ObjectBuffer = new CryptoEngine();
				// Each nested engine uses the same digest algorithm as Output, so nested digests
				// have a consistent size.
				ObjectBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
				ObjectBuffer.UpdateHashRange(Oids.DictionaryTag, 0, 1, false);
				// Reaching a dictionary that is still on the current path means a cycle. A
				// four-byte marker replaces its contents, and the recursion stops there.
				if (VisitingObjects.IndexOf(CurrentObject) >= 0)
				{
					ObjectBuffer.UpdateHashRange(Oids.RevisitMarker, 0, 4, false);
				}
				else
				{
					VisitingObjects.Add(CurrentObject);
					CryptoEngine ContentBuffer = new CryptoEngine();
					ContentBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
					List<LabeledValue> Entries = new List<LabeledValue>();
					int ItemCount = dictionary.ChildCount();
					int ItemIndex;
					for (ItemIndex = 0; ItemIndex < ItemCount; ItemIndex++)
					{
						Entries.Add(dictionary.GetEntry(ItemIndex));
					}
					// Sorting makes the digest independent of entry order, and it places equal
					// keys next to each other for the pass below.
					SortEntriesByKey(Entries);
					// Removes each entry whose key equals the previous one, so only the first of a
					// run of duplicate keys (in sorted order) is hashed. For example, keys A, A, B
					// become A, B.
					ItemIndex = 1;
					while (ItemIndex < Entries.Count)
					{
						if (Entries[ItemIndex - 1].prefix.Equals(Entries[ItemIndex].prefix))
						{
							Entries.RemoveAt(ItemIndex);
						}
						else
						{
							ItemIndex++;
						}
					}
					// The count is taken after duplicates are removed, so it matches the number of
					// entries actually hashed.
					ItemCount = Entries.Count;
					PdfUtil.WriteInt32Ordered(ItemCount, false, LengthBuffer, 0);
					ObjectBuffer.UpdateHashRange(LengthBuffer, 0, 4, false);
					for (ItemIndex = 0; ItemIndex < ItemCount; ItemIndex++)
					{
						// Each key is hashed as a name tag, a four-byte length and the key bytes;
						// the length is taken from the key string while the hashed bytes come from
						// the ToBytes conversion.
						ContentBuffer.UpdateHashRange(Oids.NameTag, 0, 1, false);
						LabeledValue entry = Entries[ItemIndex];
						PdfUtil.WriteInt32Ordered(entry.prefix.Length, false, LengthBuffer, 0);
						ContentBuffer.UpdateHashRange(LengthBuffer, 0, 4, false);
						byte[] keyBytes = StringUtil.ToBytes(entry.prefix);
						ContentBuffer.UpdateHashRange(keyBytes, 0, keyBytes.Length, false);
						await EncryptAllAsync(ContentBuffer, entry.GetItem(), VisitingObjects, WrittenObjects, false);
					}
					// Every engine receives this empty final update before FinishHash is called.
					ContentBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
					byte[] contentHash = ContentBuffer.FinishHash();
					ObjectBuffer.UpdateHashRange(contentHash, 0, contentHash.Length, false);
					VisitingObjects.Remove(CurrentObject);
				}
				ObjectBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
				byte[] objectHash = ObjectBuffer.FinishHash();
				Output.UpdateHashRange(objectHash, 0, objectHash.Length, false);
				// The digest is cached on the object, so the early return at the top
				// short-circuits any later visit.
				CurrentObject.SetExtra(objectHash);
				WrittenObjects.Add(CurrentObject);
			}
			else if (PdfObject.IsType(CurrentObject, 1))
			{
				CryptoEngine ObjectBuffer = new CryptoEngine();
				ObjectBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
				ObjectBuffer.UpdateHashRange(Oids.ArrayTag, 0, 1, false);
				// Arrays use the same cycle marker as dictionaries, but their digest is not cached
				// with SetExtra.
				if (VisitingObjects.IndexOf(CurrentObject) >= 0)
				{
					ObjectBuffer.UpdateHashRange(Oids.RevisitMarker, 0, 4, false);
				}
				else
				{
					// The element count is hashed before the element contents, which go through a
					// separate engine.
					PdfArray ArrayObject = (PdfArray)CurrentObject;
					int ItemCount = ArrayObject.Count2();
					PdfUtil.WriteInt32Ordered(ItemCount, false, LengthBuffer, 0);
					ObjectBuffer.UpdateHashRange(LengthBuffer, 0, 4, false);
					VisitingObjects.Add(CurrentObject);
					CryptoEngine ContentBuffer = new CryptoEngine();
					ContentBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
					for (int ItemIndex = 0; ItemIndex < ItemCount; ItemIndex++)
					{
						await EncryptAllAsync(ContentBuffer, ArrayObject.GetItem(ItemIndex), VisitingObjects, WrittenObjects, false);
					}
					ContentBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
					byte[] contentHash = ContentBuffer.FinishHash();
					ObjectBuffer.UpdateHashRange(contentHash, 0, contentHash.Length, false);
					VisitingObjects.Remove(CurrentObject);
				}
				ObjectBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
				byte[] objectHash = ObjectBuffer.FinishHash();
				Output.UpdateHashRange(objectHash, 0, objectHash.Length, false);
			}
			else if (PdfObject.IsType(CurrentObject, 13))
			{
				PdfStream2 StreamObject = (PdfStream2)CurrentObject;
				CryptoEngine ObjectBuffer = new CryptoEngine();
				ObjectBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
				ObjectBuffer.UpdateHashRange(Oids.StreamTag, 0, 1, false);
				if (VisitingObjects.IndexOf(CurrentObject) >= 0)
				{
					ObjectBuffer.UpdateHashRange(Oids.RevisitMarker, 0, 4, false);
				}
				else
				{
					VisitingObjects.Add(CurrentObject);
					CryptoEngine ContentBuffer = new CryptoEngine();
					ContentBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
					// Only four stream-dictionary keys are considered. ItemCount counts the
					// IsPageMatchAsync calls that returned true, and it is hashed ahead of their
					// combined content digest.
					int ItemCount = 0;
					ConfigNode DictionaryObject = StreamObject.GetDictionary();
					if (await IsPageMatchAsync(ContentBuffer, DictionaryObject, "F", VisitingObjects, WrittenObjects))
					{
						ItemCount++;
					}
					if (await IsPageMatchAsync(ContentBuffer, DictionaryObject, "FFilter", VisitingObjects, WrittenObjects))
					{
						ItemCount++;
					}
					if (await IsPageMatchAsync(ContentBuffer, DictionaryObject, "Filter", VisitingObjects, WrittenObjects))
					{
						ItemCount++;
					}
					if (await IsPageMatchAsync(ContentBuffer, DictionaryObject, "Length", VisitingObjects, WrittenObjects))
					{
						ItemCount++;
					}
					PdfUtil.WriteInt32Ordered(ItemCount, false, LengthBuffer, 0);
					ObjectBuffer.UpdateHashRange(LengthBuffer, 0, 4, false);
					ContentBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
					byte[] contentHash = ContentBuffer.FinishHash();
					ObjectBuffer.UpdateHashRange(contentHash, 0, contentHash.Length, false);
					// The hashed length comes from the extracted content, even though the hashed
					// bytes are the raw bytes when any exist.
					byte[] streamBytes = await StreamObject.ExtractStreamContentAsync();
					PdfUtil.WriteInt32Ordered(streamBytes.Length, false, LengthBuffer, 0);
					ObjectBuffer.UpdateHashRange(LengthBuffer, 0, 4, false);
					// The extracted content is used as a fallback only when the raw bytes are
					// empty.
					streamBytes = await StreamObject.GetRawBytesAsync();
					if (streamBytes.Length == 0)
					{
						streamBytes = await StreamObject.ExtractStreamContentAsync();
					}
					ObjectBuffer.UpdateHashRange(streamBytes, 0, streamBytes.Length, false);
					VisitingObjects.Remove(CurrentObject);
					ObjectBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
					byte[] objectHash = ObjectBuffer.FinishHash();
					Output.UpdateHashRange(objectHash, 0, objectHash.Length, false);
					// After the stream's own digest, its Resources entry is read straight into
					// Output rather than into the nested engine.
					await ReadPageAsync(Output, DictionaryObject, "Resources", false, VisitingObjects, WrittenObjects, false, false);
				}
			}
		}

		/// <summary>
		/// Hashes a page from a fixed, ordered list of its entries into a nested engine, then feeds
		/// the digest to Output and caches it on the page.
		/// </summary>
		private static async Task ProcessKidsAsync(CryptoEngine Output, ConfigNode PageDictionary, IList<PdfObject> VisitingObjects, IList<PdfObject> WrittenObjects)
		{
			CryptoEngine ContentBuffer = new CryptoEngine();
			ContentBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
			// The page is marked as visiting before its entries are read, so any path leading back
			// to it yields the revisit marker.
			VisitingObjects.Add(PageDictionary);
			await ReadPageAsync(ContentBuffer, PageDictionary, "MediaBox", true, VisitingObjects, WrittenObjects, false, false);
			// When the CropBox read returns false, MediaBox is read a second time in its place.
			if (!await ReadPageAsync(ContentBuffer, PageDictionary, "CropBox", true, VisitingObjects, WrittenObjects, false, false))
			{
				await ReadPageAsync(ContentBuffer, PageDictionary, "MediaBox", true, VisitingObjects, WrittenObjects, false, false);
			}
			// When HasNameAsync is true for Resources, ReadStreamBytes writes to the engine
			// instead of the entry being read.
			if (await HasNameAsync(PageDictionary, "Resources"))
			{
				ReadStreamBytes(ContentBuffer);
			}
			else
			{
				await ReadPageAsync(ContentBuffer, PageDictionary, "Resources", true, VisitingObjects, WrittenObjects, true, false);
			}
			await ReadPageAsync(ContentBuffer, PageDictionary, "Contents", false, VisitingObjects, WrittenObjects, true, false);
			await ReadPageAsync(ContentBuffer, PageDictionary, "Rotate", true, VisitingObjects, WrittenObjects, true, false);
			await ReadPageAsync(ContentBuffer, PageDictionary, "AA", false, VisitingObjects, WrittenObjects, false, false);
			ContentBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
			byte[] pageHash = ContentBuffer.FinishHash();
			Output.UpdateHashRange(pageHash, 0, pageHash.Length, false);
			// The stored digest is what the early return in EncryptAllAsync feeds on later
			// encounters with this page.
			PageDictionary.SetExtra(pageHash);
			WrittenObjects.Add(PageDictionary);
			VisitingObjects.Remove(PageDictionary);
		}
	}
}
