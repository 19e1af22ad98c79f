using System;

using App.Core;

/* Class: ChunkedByteStream

   Purpose:
   By simulating a FIFO queue underneath a stream we do not have to use twice the
   memory when reading->converting or converting->writing from one stream to
   another. We submit our own buffers and pop them off one by one when they are
   consumed.
*/
namespace PdfSigning {
	internal class ChunkedByteStream {
		public int GetLength() {
			return length;
		}

		/// <summary>
		/// Returns at most count bytes, fewer if the queue runs short; bytes that were read are
		/// removed.
		/// </summary>
		public byte[] ReadBytes(int count) {
			int oc = count;

			buffer.ResetLength();

			DoubleLinkedList.ListNode en = chunks.GetHead();
			while (oc > 0 && en != null) {
				Chunk p = (Chunk)en.Value;
				int c = System.Math.Min(p.Data.Length - p.Offset, oc);

				buffer.AppendRange(p.Data, p.Offset, p.Offset + c);

				p.Offset += c;
				oc -= c;

				// A chunk that was only partly read keeps its advanced Offset and stays at the
				// head for the next read.
				if (p.Offset != p.Data.Length) {
					break;
				}

				// Keep the node reference so the walk can move on before the fully read chunk is
				// unlinked.
				DoubleLinkedList.ListNode en2 = en;
				en = en.Next;
				chunks.Remove(en2);
			}

			length -= buffer.Size();
			// When the buffer holds exactly count bytes its array is returned directly instead of
			// a copy.
			if (buffer.GetBuffer().Length == count) {
				return buffer.GetBuffer();
			}

			return buffer.ToByteArray();
		}

		/// <summary>
		/// Copies the caller's bytes, so the caller can reuse its buffer after the call.
		/// </summary>
		public void Write(byte[] buffer, int offset, int count) {
			Chunk p = new Chunk();

			p.Data = new byte[count];
			Array.Copy(buffer, offset, p.Data, 0, count);

			chunks.AddLast(p);

			length += count;
		}

		internal class Chunk {
			public byte[] Data;
			public int Offset;
		}

		private int length;
		private DoubleLinkedList chunks = new DoubleLinkedList();
		private ByteBuffer buffer = new ByteBuffer();
	}
}
