/*
 * Buffers single bytes in a 1000-byte array and sends each flushed run, plus any direct byte
 * writes, to an optional stream and an optional buffer writer in the order they were given. When
 * only a seekable stream is present, it can also record named positions. SetStateName stores the
 * stream position under a name, HasStateName saves the current position and seeks back to the last
 * mark with that name, and ClearStateNames seeks to the saved position again. Every path that
 * reads or moves the position flushes pending bytes first, so the position matches what was
 * written.
 */
using System;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class BookmarkingWriter : IStreamState
	{
		/// <summary>
		/// Holds the position from before the most recent HasStateName seek; ClearStateNames
		/// returns to it.
		/// </summary>
		internal long SavedPosition;

		private StreamAdapter stream;

		private IBufferWriter bufferWriter;

		/// <summary>
		/// Number of pending bytes in ByteBuffer, from 0 up to its length.
		/// </summary>
		internal int BufferCount = 0;

		/// <summary>
		/// When false, CommitState empties ByteBuffer but does not call Flush on the stream.
		/// </summary>
		private bool flushStreams;

		public 
		void 
		SetStateEnabled(bool 
		enabled)
		{
			flushStreams = enabled;
		}

		internal ObjectList MarkNames = new ObjectList();


		/// <summary>
		/// Boxed long positions, kept parallel to MarkNames by index.
		/// </summary>
		internal ObjectList MarkPositions = new ObjectList();



		internal byte[] ByteBuffer = new byte[1000];




		public BookmarkingWriter(StreamAdapter target, IBufferWriter writer)
		{
			stream = target;
			bufferWriter = writer;
		}

		public 
		void 
		WriteStateBytes(
		byte[] data, 
		int offset, 
		int count)
		{
			// First, flush any pending data
			if (BufferCount > 0)
			{
				// Pending single bytes go out before the new run, so they keep their place ahead
				// of it in both targets.
				if (stream != null)
				{
					stream.Write(ByteBuffer, 0, BufferCount);
				}
				if (bufferWriter != null)
				{
					bufferWriter.WriteSpan(ByteBuffer, 0, BufferCount);
				}

				BufferCount = 0;
			}

			// Write the incoming data
			if (count != 0)
			{
				if (stream != null)
				{
					stream.Write(data, offset, count);
				}
				if (bufferWriter != null)
				{
					bufferWriter.WriteSpan(data, offset, count);
				}
			}
		}

		public 
		void 
		SetStateIndex(
		int value)
		{
			// The buffer is flushed only when it is full, so the 1001st byte in a row triggers a
			// 1000-byte write before it is stored.
			if (BufferCount == ByteBuffer.Length)
			{
				// Flush the buffer
				if (stream != null)
				{
					stream.Write(ByteBuffer, 0, ByteBuffer.Length);
				}
				if (bufferWriter != null)
				{
					bufferWriter.WriteSpan(ByteBuffer, 0, ByteBuffer.Length);
				}
				BufferCount = 0;
			}
			// Only the low 8 bits are kept; for example, 300 is stored as 44.
			ByteBuffer[BufferCount++] = (byte)value;
		}

		public 
		void 
		ResetState(
		)
		{
			// Passing null data with count 0 only flushes the buffer.
			WriteStateBytes(null, 0, 0);
			if (stream != null)
			{
				stream.Close();
			}
		}

		public 
		void 
		CommitState(
		)
		{
			WriteStateBytes(null, 0, 0);
			if (stream != null && flushStreams)
			{
				stream.Flush();
			}
		}

		public 
		void 
		SetStateName(
		string name)
		{
			if (stream != null && bufferWriter == null && stream.BaseStream.CanSeek)
			{
				// Mark this position in this stream so we can return 
				// to it later.
				WriteStateBytes(null, 0, 0);
				MarkNames.Add(name);
				// The position is read after the flush, so it includes the bytes that were
				// buffered.
				MarkPositions.Add(stream.BaseStream.Position);
			}

		}

		public 
		bool 
		HasStateName(
		string name)
		{
			if (bufferWriter != null || stream == null || !stream.BaseStream.CanSeek)
			{
				return false;
			}

			// Save the current position
			WriteStateBytes(null, 0, 0);
			SavedPosition = stream.BaseStream.Position;

			// Move to the marked position
			for (int i = MarkNames.Size() - 1; i >= 0; i--)
			{
				if (((string)MarkNames.Get(i)).Equals(name))
				{
					stream.BaseStream.Seek((long)MarkPositions.Get(i), System.IO.SeekOrigin.Begin);
					return true;
				}
			}
			return false;
		}

		public 
		void 
		ClearStateNames(
		)
		{
			if (bufferWriter != null || stream == null || !stream.BaseStream.CanSeek)
			{
				return;
			}

			// Restore the previous position
			WriteStateBytes(null, 0, 0);
			stream.BaseStream.Seek(SavedPosition, System.IO.SeekOrigin.Begin);
		}

		public 
		bool 
		IsStateDirty(
		)
		{
			// True exactly when marks cannot be recorded, matching the guards in SetStateName,
			// HasStateName and ClearStateNames.
			return ((bufferWriter != null) || (stream == null) || !stream.BaseStream.CanSeek);
		}

	}

}
