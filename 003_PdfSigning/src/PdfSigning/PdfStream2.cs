/*
 * Represents a PDF stream object whose body is held in one of two places: in memory as a complete
 * "stream … endstream" byte run, or in a source reader at a known offset and length. Readers get
 * the body by parsing the in-memory bytes or by copying from the reader. When the document has a
 * crypto handler, the body goes through it, and it is inflated when the first filter is
 * FlateDecode. Decryption uses a flag-guarded handshake: the decrypting flag is raised and the
 * document's DecryptObject is called with this stream. While the flag is up, SetStreamData2 only
 * copies its argument into storedBytes, which the caller reads afterwards and then clears. Each
 * public operation has a sync and an async twin with the same logic.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class PdfStream2 : PdfStream3
	{
		/// <summary>
		/// Stream dictionary; it supplies /Filter and /Length and is written before the body.
		/// SetDictionary makes this stream its parent.
		/// </summary>
		private ConfigNode dictionary;

		/// <summary>
		/// Written after the body and before the "endstream" keyword when SetStreamData2 rebuilds
		/// the in-memory bytes.
		/// </summary>
		private byte[] prefixBytes = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Decoded body cache. An empty array means nothing is cached, so an empty decoded result
		/// is recomputed on every call.
		/// </summary>
		private byte[] decodedCache = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Entries kept in the order AddEntry received them; indexes follow that order.
		/// </summary>
		private IList<PdfStream4> entries = new List<PdfStream4>();
		/// <summary>
		/// Bytes written after the body on every reader-backed write path.
		/// </summary>
		private byte[] suffixBytes = SecurityProviderBase.EmptyBytes;
		/// <summary>
		/// Holds the body captured during a decrypt call. Every decrypt call site resets it to
		/// empty in a finally block, so it never outlives one call.
		/// </summary>
		private byte[] storedBytes = SecurityProviderBase.EmptyBytes;

		/// <summary>
		/// Source of the body when plainFlag is false; most reader-backed paths throw error 1009 or
		/// return empty when this is null.
		/// </summary>
		private LineReader reader;
		/// <summary>
		/// Offset in the reader where the raw body starts; paired with rawLength, both set by the
		/// code that parses the file.
		/// </summary>
		private long rawOffset;
		private long rawLength;
		/// <summary>
		/// True means data holds the full stream bytes in memory. False means the body must be
		/// fetched from reader at rawOffset.
		/// </summary>
		private bool plainFlag = false;
		/// <summary>
		/// Re-entrancy guard. While true, SetStreamData2 captures bytes instead of rebuilding the
		/// stream, and ExtractStreamContent skips a nested decrypt.
		/// </summary>
		private bool decrypting;

        /// <summary>
        /// Builds a stream and registers it with the document. The object AddIndirectObject returns
        /// is cast back and handed out, not the local instance.
        /// </summary>
        public static PdfStream2 CreateFor(PdfDocument a)
        {
            PdfStream2 o = new PdfStream2(a);
            return (PdfStream2)a.AddIndirectObject(o);
        }

		/// <summary>
		/// A newly built stream has no reader, so it starts in in-memory mode with the guard
		/// lowered.
		/// </summary>
		private PdfStream2(PdfDocument a) : base(a, 13)
		{
			source = a;
			plainFlag = true;
			decrypting = false;
		}

		/// <summary>
		/// Replacing data switches the stream to in-memory mode and drops any cached decode.
		/// ExtractStreamContent then runs only for its effect on flagged; its result is discarded.
		/// </summary>
		public override void SetData(byte[] a)
		{
			base.SetData(a);
			plainFlag = true;
			decodedCache = SecurityProviderBase.EmptyBytes;
			ExtractStreamContent();
		}

		public override async Task SetDataAsync(byte[] a)
		{
			await base.SetDataAsync(a);
			plainFlag = true;
			decodedCache = SecurityProviderBase.EmptyBytes;
			await ExtractStreamContentAsync();
		}

		/// <summary>
		/// In memory mode writes data alone, since it already contains both keywords. Otherwise
		/// data is the header, followed by the body (decrypted or raw) and suffixBytes. A raw read
		/// shorter than rawLength throws error 1009.
		/// </summary>
		public override void WriteTo(ByteBuffer2 a)
		{
			if (plainFlag)
			{
				a.Write(data);
				return;
			}

			if (reader == null)
			{
				throw new PdfException(1009, "Invalid stream data.");
			}

			a.Write(data);
			if (source.HasCryptoHandler())
			{
				try
				{
					decrypting = true;
					source.DecryptObject(this);
					a.Write(storedBytes);
					a.Write(suffixBytes);
				} finally
				{
					decrypting = false;
					storedBytes = SecurityProviderBase.EmptyBytes;
				}
			}
			else
			{
				int[] readCount = new int[1];
				a.Write(ReadSourceBytes(readCount));
				if (readCount[0] != rawLength)
				{
					throw new PdfException(1009, "Invalid stream data.");
				}
				a.Write(suffixBytes);
			}
		}

		/// <summary>
		/// Async twin of WriteTo with the same order of writes and the same length check on the raw
		/// read.
		/// </summary>
		public override async Task WriteContentAsync(ByteBuffer2 a)
		{
			if (plainFlag)
			{
				a.Write(data);
				return;
			}

			if (reader == null)
			{
				throw new PdfException(1009, "Invalid stream data.");
			}

			a.Write(data);
			if (source.HasCryptoHandler())
			{
				try
				{
					decrypting = true;
					await source.DecryptObjectAsync(this);
					a.Write(storedBytes);
					a.Write(suffixBytes);
				}
				finally
				{
					decrypting = false;
					storedBytes = SecurityProviderBase.EmptyBytes;
				}

				return;
			}

			int[] readCount = new int[1];
			var rawBytes = await ReadSourceBytesAsync(readCount);
			a.Write(rawBytes);

			if (readCount[0] != rawLength)
			{
				throw new PdfException(1009, "Invalid stream data.");
			}
			a.Write(suffixBytes);
		}

		/// <summary>
		/// Returns the cached decode when present. The filter name is read as text first; if that
		/// is empty, /Filter is resolved, and an array contributes only its first element. Only
		/// FlateDecode is inflated, with the dictionary passed to the decoder, and its result is
		/// cached. Any other filter, or none, returns the extracted bytes unchanged and uncached.
		/// An empty FlateDecode body caches an empty array, which still counts as "not cached".
		/// </summary>
		public byte[] GetDecodedBytes()
		{
			if (decodedCache.Length != 0)
			{
				return decodedCache;
			}

			PdfObject filterObject = null;
			string filterName = dictionary.GetTextOr("Filter", "", false);
			if (filterName.Length == 0)
			{
				filterObject = dictionary.ResolveValue("Filter", true);
				if (PdfObject.IsType(filterObject, 1) && ((PdfArray)filterObject).GetCount() > 0)
				{
					filterObject = ((PdfArray)filterObject).GetItem(0);
				}

				if (PdfObject.IsType(filterObject, 9))
				{
                    filterName = ((RoutePath)filterObject).Path();
				}
			}

			byte[] a = ExtractStreamContent();
			if (filterName.Equals("FlateDecode"))
			{
				if (a != null && a.Length != 0)
				{
					decodedCache = StringUtil.CopyBytes(PdfUtil.DecodeFlateStream(a, dictionary));
				}
				else
				{
					decodedCache = new byte[0];
				}
				return decodedCache;
			}

			return a;
		}

        /// <summary>
        /// Async twin of GetDecodedBytes, with the same filter lookup, FlateDecode-only decoding
        /// and caching rule.
        /// </summary>
        public async Task<byte[]> GetDecodedBytesAsync()
        {
            if (decodedCache.Length != 0)
                return decodedCache;

            PdfObject filterObject = null;
            string filterName = await dictionary.GetTextOrAsync("Filter", "", false);
            if (filterName.Length == 0)
            {
                filterObject = await dictionary.ResolveValueAsync("Filter", true);
                if (PdfObject.IsType(filterObject, 1) && ((PdfArray)filterObject).GetCount() > 0)
                {
                    filterObject = ((PdfArray)filterObject).GetItem(0);
                }

                if (PdfObject.IsType(filterObject, 9))
                {
                    filterName = ((RoutePath)filterObject).Path();
                }
            }

            byte[] a = await ExtractStreamContentAsync();
            if (filterName.Equals("FlateDecode"))
            {
                if (a != null && a.Length != 0)
                {
                    decodedCache = StringUtil.CopyBytes(PdfUtil.DecodeFlateStream(a, dictionary));
                }
                else
                {
                    decodedCache = new byte[0];
                }
                return decodedCache;
            }

            return a;
        }

        /// <summary>
        /// With a crypto handler and a reader-backed body, returns the raw, undecrypted bytes from
        /// the reader and clears flagged when the full rawLength was read. In every other case it
        /// returns a copy of storedBytes, which is empty outside a decrypt call unless
        /// StoreEncodedBytes filled it.
        /// </summary>
        public async Task<byte[]> GetRawBytesAsync()
        {
            if (source.HasCryptoHandler() && !plainFlag)
            {
                int[] readCount = new int[1];
                var rawBytes = await ReadSourceBytesAsync(readCount);
                if (readCount[0] == rawLength)
                {
                    flagged = false;
                }
                return rawBytes;
            }
            else
            {
                return StringUtil.CopyBytes(storedBytes);
            }
        }

        /// <summary>
        /// Ignored while a decrypt is in progress, so only calls made outside the handshake set
        /// storedBytes.
        /// </summary>
        public void StoreEncodedBytes(byte[] a)
        {
            if (!decrypting)
            {
                storedBytes = StringUtil.CopyBytes(a);
            }
        }

		/// <summary>
		/// Clamps the read to what the reader still holds after rawOffset, never negative, at most
		/// int.MaxValue. Example: reader length 1000, rawOffset 900, rawLength 200 gives available
		/// 100, so 100 bytes are read.
		/// </summary>
		private int GetReadableLength()
		{
			long available = reader.GetLength() - rawOffset;
			long count = Math.Min(rawLength, available);
			if (count <= 0)
			{
				return 0;
			}
			return (int)Math.Min(count, int.MaxValue);
		}

		/// <summary>
		/// Reads the body from rawOffset and restores the reader's previous position, so a caller
		/// mid-parse is not disturbed. The one-element array returns the count actually read;
		/// callers compare it with rawLength to detect a truncated source.
		/// </summary>
		private byte[] ReadSourceBytes(int[] a)
		{
			long pos = reader.GetPosition();
			int num = GetReadableLength();
			reader.SetPosition(rawOffset);
			byte[] array = new byte[num];
			int num2 = reader.ReadBytes(array, 0, num);
			a[0] = num2;

			reader.SetPosition(pos);
			return array;
		}

        /// <summary>
        /// Async twin of ReadSourceBytes. The one-element array carries the read count out because
        /// async methods cannot take out parameters.
        /// </summary>
        private async Task<byte[]> ReadSourceBytesAsync(int[] a)
		{
			long pos = reader.GetPosition();
            int num = GetReadableLength();
			reader.SetPosition(rawOffset);
			byte[] array = new byte[num];
            int num2 = await reader.ReadBytesAsync(array, 0, num);
			a[0] = num2;

			reader.SetPosition(pos);
			return array;
		}

		public void SetPlainFlag(bool a)
		{
			plainFlag = a;
		}

		public bool GetPlainFlag()
		{
			return plainFlag;
		}

		public void SetRawLength(long a)
		{
			rawLength = a;
		}

		public long GetRawLength()
		{
			return rawLength;
		}

		public void SetRawOffset(long a)
		{
			rawOffset = a;
		}

		public long GetRawOffset()
		{
			return rawOffset;
		}

        /// <summary>
        /// flagged is raised on entry and cleared only when the body was fully recovered. The
        /// decrypt branch and every early return leave it raised. A reader-backed body comes from a
        /// decrypt (unless one is already running) or from a raw read.
        /// </summary>
        public byte[] ExtractStreamContent()
        {
            byte[] result = SecurityProviderBase.EmptyBytes;
            flagged = true;
            if (!plainFlag)
            {
                if (reader == null)
                    return result;

                if (source.HasCryptoHandler() && !decrypting)
                {
                    try
                    {
                        decrypting = true;
                        source.DecryptObject(this);
                        result = StringUtil.CopyBytes(storedBytes);
                    } finally
                    {
                        decrypting = false;
                        storedBytes = SecurityProviderBase.EmptyBytes;
                    }

                    return result;
                }

                int[] readCount = new int[1];
                result = ReadSourceBytes(readCount);
                if (readCount[0] == rawLength)
                {
                    flagged = false;
                }
                return result;
            }

            // The in-memory layout needs at least 15 bytes: the 6-byte "stream" keyword plus the
            // 9-byte "endstream" keyword.
            int count = data.Length;
            if (count < 15)
                return result;

            if (data[0] != 115 || data[1] != 116 || data[2] != 114 || data[3] != 101 || data[4] != 97 || data[5] != 109)
                return result;

            // Skips spaces after "stream", then one CRLF, CR or LF line end. The check before it
            // keeps data[i + 1] in range.
            int i = 6;
            for (; i < count && data[i] == 32; i++)
            {
            }

            if (count - i < 9)
                return result;

            byte b = data[i];
            if (b == 13 && data[i + 1] == 10)
            {
                i += 2;
            }
            else if (b == 10 || b == 13)
            {
                i++;
            }

            if (count - i < 9)
                return result;

            if (data[count - 9] != 101 || data[count - 8] != 110 || data[count - 7] != 100 || data[count - 6] != 115 || data[count - 5] != 116 || data[count - 4] != 114 || data[count - 3] != 101 || data[count - 2] != 97 || data[count - 1] != 109)
                return result;

            // Trims one CRLF, CR or LF before "endstream". Example: "stream\r\nABC\nendstream" has
            // count 21 and the body starts at i = 8. num2 = 12 drops the LF to 11, and 11 - 8
            // gives 3, which is "ABC". A /Length of 4 passes the check (4 <= 21 - 9 - 8), so
            // "ABC\n" is kept.
            int num2 = count - 9;
            b = data[num2 - 1];
            if (data[num2 - 2] == 13 && b == 10)
            {
                num2 -= 2;
            }
            else if (b == 13 || b == 10)
            {
                num2--;
            }
            num2 -= i;

            if (dictionary != null)
            {
                int num = dictionary.GetInt("Length", 0, false);
                // A /Length larger than the trimmed size is accepted only while it stays within the
                // span from the body start to the "endstream" keyword, so a body that really ends in
                // CR or LF keeps its final byte.
                if (num > num2 && num <= count - 9 - i)
                {
                    num2 = num;
                }
            }

            if (num2 > 0)
            {
                result = StringUtil.CopyRange(data, i, num2);
            }

            flagged = false;
            return result;
        }

        /// <summary>
        /// Async twin of ExtractStreamContent, with the same keyword checks, trimming, /Length rule
        /// and flagged handling.
        /// </summary>
        public async Task<byte[]> ExtractStreamContentAsync()
        {
            byte[] result = SecurityProviderBase.EmptyBytes;
            flagged = true;
            if (!plainFlag)
            {
                if (reader == null)
                    return result;

                if (source.HasCryptoHandler() && !decrypting)
                {
                    try
                    {
                        decrypting = true;
                        await source.DecryptObjectAsync(this);
                        result = StringUtil.CopyBytes(storedBytes);
                    } finally
                    {
                        decrypting = false;
                        storedBytes = SecurityProviderBase.EmptyBytes;
                    }

                    return result;
                }

                int[] readCount = new int[1];
                result = await ReadSourceBytesAsync(readCount);
                if (readCount[0] == rawLength)
                {
                    flagged = false;
                }
                return result;
            }

            int count = data.Length;
            if (count < 15)
                return result;

            if (data[0] != 115 || data[1] != 116 || data[2] != 114 || data[3] != 101 || data[4] != 97 || data[5] != 109)
                return result;

            int i = 6;
            for (; i < count && data[i] == 32; i++)
            { }

            if (count - i < 9)
                return result;

            byte b = data[i];
            if (b == 13 && data[i + 1] == 10)
            {
                i += 2;
            }
            else if (b == 10 || b == 13)
            {
                i++;
            }

            if (count - i < 9)
                return result;

            if (data[count - 9] != 101 || data[count - 8] != 110 || data[count - 7] != 100 || data[count - 6] != 115 || data[count - 5] != 116 || data[count - 4] != 114 || data[count - 3] != 101 || data[count - 2] != 97 || data[count - 1] != 109)
                return result;

            int num = count - 9;
            b = data[num - 1];
            if (data[num - 2] == 13 && b == 10)
            {
                num -= 2;
            }
            else if (b == 13 || b == 10)
            {
                num--;
            }
            num -= i;

            if (dictionary != null)
            {
                int num2 = await dictionary.GetIntAsync("Length", 0, false);
                if (num2 > num && num2 <= count - 9 - i)
                {
                    num = num2;
                }
            }

            if (num > 0)
            {
                result = StringUtil.CopyRange(data, i, num);
            }

            flagged = false;
            return result;
        }

		/// <summary>
		/// During a decrypt call this only captures a copy for the caller. Otherwise it rebuilds
		/// data as "stream", StreamData, the body, prefixBytes and "endstream", and switches to
		/// in-memory mode. /Length is created when absent or unwrapped when it is a type-12 Tile.
		/// It must end up as a type-11 NumericField or error 820 is thrown. It is then set to the
		/// body length.
		/// </summary>
		public void SetStreamData2(byte[] a)
		{
			if (decrypting)
			{
				storedBytes = StringUtil.CopyBytes(a);
				return;
			}

			plainFlag = true;
			ByteBuffer2 builder = new ByteBuffer2();
			builder.WriteString("stream");
			builder.Write(StreamData);
			builder.Write(a);
			builder.Write(prefixBytes);
			builder.WriteString("endstream");
			base.SetData(builder.ToArray());

			decodedCache = SecurityProviderBase.EmptyBytes;
			PdfObject lengthObject = dictionary.FindValue("Length");
			if (lengthObject == null)
			{
				lengthObject = NumericField.Create(source);
				dictionary.SetValue("Length", lengthObject);
			}
			else if (PdfObject.IsType(lengthObject, 12))
			{
				lengthObject = ((Tile)lengthObject).Release();
			}

			if (!PdfObject.IsType(lengthObject, 11))
			{
				throw new PdfException(820, "Invalid stream dictionary.");
			}

			((NumericField)lengthObject).SetInt(a.Length);
			dictionary.SetEnabled(true);
		}

        /// <summary>
        /// Async twin of SetStreamData2, with the same capture-while-decrypting rule and /Length
        /// update.
        /// </summary>
        public async Task SetStreamDataAsync(byte[] a)
		{
			if (decrypting)
			{
                storedBytes = StringUtil.CopyBytes(a);
				return;
            }

            plainFlag = true;
            ByteBuffer2 builder = new ByteBuffer2();
			builder.WriteString("stream");
			builder.Write(StreamData);
			builder.Write(a);
			builder.Write(prefixBytes);
			builder.WriteString("endstream");
            await base.SetDataAsync(builder.ToArray());

			decodedCache = SecurityProviderBase.EmptyBytes;
            PdfObject lengthObject = await dictionary.FindValueAsync("Length");
            if (lengthObject == null)
            {
                lengthObject = NumericField.Create(source);
                await dictionary.SetValueAsync("Length", lengthObject);
            }
            else if (PdfObject.IsType(lengthObject, 12))
            {
                lengthObject = await ((Tile)lengthObject).ReleaseAsync();
            }

            if (!PdfObject.IsType(lengthObject, 11))
            {
                throw new PdfException(820, "Invalid stream dictionary.");
            }
            
            await ((NumericField)lengthObject).SetIntAsync(a.Length);
			await dictionary.SetEnabledAsync(true);
		}

		/// <summary>
		/// An encrypted reader-backed body is decrypted before the dictionary is written, because
		/// the dictionary comes first and its /Length must match the body as written. Reader-backed
		/// output is then data, the body and suffixBytes. size counts those three parts but not
		/// encodedData, which follows when non-empty.
		/// </summary>
		public override void Write2(ByteBuffer2 a)
		{
			int num = 65536;
			byte[] array = SecurityProviderBase.EmptyBytes;
			if (!plainFlag && source.HasCryptoHandler())
			{
				try
				{
					decrypting = true;
					source.DecryptObject(this);
					array = storedBytes;
				}
				finally
				{
					decrypting = false;
					storedBytes = SecurityProviderBase.EmptyBytes;
				}

				if (dictionary == null)
				{
					throw new PdfException(820, "Invalid stream dictionary.");
				}

				PdfObject lengthObject = dictionary.FindValue("Length");
				if (lengthObject == null)
				{
					lengthObject = NumericField.Create(source);
					dictionary.SetValue("Length", lengthObject);
				}
				else if (PdfObject.IsType(lengthObject, 12))
				{
					lengthObject = ((Tile)lengthObject).Release();
				}

				if (!PdfObject.IsType(lengthObject, 11))
				{
					throw new PdfException(820, "Invalid stream dictionary.");
				}

				((NumericField)lengthObject).SetInt(array.Length);
				dictionary.SetEnabled(true);
			}

			dictionary.Write2(a);
			if (plainFlag)
			{
				base.Write2(a);
				return;
			}

			PrepareWrite();
			position = a.GetPosition();
			a.Write(data);
			size = data.Length;

			if (reader == null)
			{
				throw new PdfException(1009, "Invalid stream data.");
			}

			// Unencrypted bodies are copied from the reader. Up to 64 KiB is read in one exact
			// read, with any failure turned into error 1009. Larger bodies are copied in 64 KiB
			// chunks until nothing remains or the reader ends, and a shortfall throws error 1009.
			// Both paths restore the reader's position.
			if (!source.HasCryptoHandler())
			{
				if (rawLength < 0 || rawLength > int.MaxValue)
				{
					throw new PdfException(1009, "Invalid stream data.");
				}

				if (rawLength <= num)
				{
					byte[] array2 = new byte[(int)rawLength];
					long pos = reader.GetPosition();
					reader.SetPosition(rawOffset);
					try
					{
						PdfUtil.ReadExactly(reader, (int)rawLength, array2);
					}
					catch (Exception)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
					finally
					{
						reader.SetPosition(pos);
					}

					a.Write(array2);
					size += array2.Length;
				}
				else
				{
					byte[] array3 = new byte[num];
					int num2 = (int)rawLength;
					long num3 = reader.GetPosition();
					reader.SetPosition(rawOffset);
					long num4 = reader.GetLength();

					while (num2 > 0 && reader.GetPosition() < num4)
					{
						int num5 = ((num2 > num) ? num : num2);
						num5 = reader.ReadBytes(array3, 0, num5);
						a.Write(array3, 0, num5);
						num2 -= num5;
					}

					reader.SetPosition(num3);
					if (num2 != 0)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}

					size += rawLength;
				}
			}
			else
			{
				a.Write(array);
				size += array.Length;
			}

			a.Write(suffixBytes);
			size += suffixBytes.Length;
			if (encodedData.Length != 0)
			{
				a.Write(encodedData);
			}
		}

		/// <summary>
		/// Async twin of Write2, with the same decrypt-then-/Length order, 64 KiB chunking and
		/// error codes.
		/// </summary>
		public override async Task WriteAsync(ByteBuffer2 a)
		{
			int num = 65536;
			byte[] array = SecurityProviderBase.EmptyBytes;
			if (!plainFlag && source.HasCryptoHandler())
			{
				try
				{
					decrypting = true;
					await source.DecryptObjectAsync(this);
					array = storedBytes;
				}
				finally
				{
					decrypting = false;
					storedBytes = SecurityProviderBase.EmptyBytes;
				}
				
				if (dictionary == null)
				{
					throw new PdfException(820, "Invalid stream dictionary.");
				}

				PdfObject lengthObject = await dictionary.FindValueAsync("Length");
				if (lengthObject == null)
				{
					lengthObject = NumericField.Create(source);
					await dictionary.SetValueAsync("Length", lengthObject);
				}
				else if (PdfObject.IsType(lengthObject, 12))
				{
					lengthObject = await ((Tile)lengthObject).ReleaseAsync();
				}

				if (!PdfObject.IsType(lengthObject, 11))
				{
					throw new PdfException(820, "Invalid stream dictionary.");
				}

				await ((NumericField)lengthObject).SetIntAsync(array.Length);
				await dictionary.SetEnabledAsync(true);
			}

			await dictionary.WriteAsync(a);
			if (plainFlag)
			{
				await base.WriteAsync(a);
				return;
			}

			await PrepareAsync();
			position = a.GetPosition();
			a.Write(data);
			size = data.Length;

			if (reader == null)
			{
				throw new PdfException(1009, "Invalid stream data.");
			}

			if (!source.HasCryptoHandler())
			{
				if (rawLength < 0 || rawLength > int.MaxValue)
				{
					throw new PdfException(1009, "Invalid stream data.");
				}

				if (rawLength <= num)
				{
					byte[] array2 = new byte[(int)rawLength];
					long pos = reader.GetPosition();
					reader.SetPosition(rawOffset);
					try
					{
                        await PdfUtil.ReadExactlyAsync(reader, (int)rawLength, array2);
					}
					catch (Exception)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}
					finally
					{
						reader.SetPosition(pos);
					}

					a.Write(array2);
					size += array2.Length;
				}
				else
				{
					byte[] array3 = new byte[num];
					int num2 = (int)rawLength;
					long num3 = reader.GetPosition();
					reader.SetPosition(rawOffset);
					long num4 = reader.GetLength();

					while (num2 > 0 && reader.GetPosition() < num4)
					{
						int num5 = ((num2 > num) ? num : num2);
                        num5 = await reader.ReadBytesAsync(array3, 0, num5);
						a.Write(array3, 0, num5);
						num2 -= num5;
					}

					reader.SetPosition(num3);
					if (num2 != 0)
					{
						throw new PdfException(1009, "Invalid stream data.");
					}

					size += rawLength;
				}
			}
			else
			{
				a.Write(array);
				size += array.Length;
			}

			a.Write(suffixBytes);
			size += suffixBytes.Length;
			if (encodedData.Length != 0)
			{
				a.Write(encodedData);
			}
		}

		/// <summary>
		/// Stores a copy, so later changes to the caller's array do not reach the stream.
		/// </summary>
		public void SetPrefixBytes(byte[] a)
		{
			prefixBytes = StringUtil.CopyBytes(a);
		}

		public void SetSuffixBytes(byte[] a)
		{
			suffixBytes = StringUtil.CopyBytes(a);
		}

		public int GetSuffixLength()
		{
			return suffixBytes.Length;
		}

		/// <summary>
		/// Also makes this stream the dictionary's parent, which ties the two together.
		/// </summary>
		public void SetDictionary(ConfigNode a)
		{
			dictionary = a;
			a.SetParent(this);
		}

		public ConfigNode GetDictionary()
		{
			return dictionary;
		}

		public void SetSource(LineReader a)
		{
			reader = a;
		}

		/// <summary>
		/// Reports only the cached decode, so it is 0 until GetDecodedBytes or SetDecodedCache has
		/// filled the cache.
		/// </summary>
		public int GetDecodedLength()
		{
			return decodedCache.Length;
		}

		/// <summary>
		/// Seeds the cache with a copy. GetDecodedBytes returns it as-is while it is non-empty,
		/// whatever /Filter says.
		/// </summary>
		public void SetDecodedCache(byte[] a)
		{
			decodedCache = StringUtil.CopyBytes(a);
		}

		/// <summary>
		/// Indexes straight into the entries list, so an index outside 0..GetEntryCount() - 1
		/// throws from the list itself.
		/// </summary>
		public int GetEntryObjectNumber(int a)
		{
			return GetEntry(a).ObjectNumber;
		}

		public int GetEntryCount()
		{
			return entries.Count;
		}

		public PdfStream4 GetEntry(int a)
		{
			return entries[a];
		}

		public void AddEntry(PdfStream4 a)
		{
			entries.Add(a);
		}
    }
}
