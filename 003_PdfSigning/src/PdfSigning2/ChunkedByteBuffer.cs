/*
 * Queues copies of appended bytes as chunks and hands them back in order; Read drains chunks from
 * the head, keeps a read position in a partly used chunk and unlinks each chunk it empties.
 */
using System;

namespace PdfSigning2
{		
	internal class ChunkedByteBuffer  {
		// Methods
		public int GetLength()
		{
			return length;
		}

		/// <summary>
		/// Example: with chunks of 4 and 6 bytes, Read(7) takes all 4 and removes that chunk, then
		/// takes 3 of the 6 and leaves its readPos at 3; asking for more than is held returns fewer
		/// bytes.
		/// </summary>
		public byte[] Read(int len)
		{
			int remain = len;
			readBuffer.ResetLength();
			NodeList2.Node cur = chunks.GetHead();
			while (remain > 0 && cur != null)
			{
				Chunk buf = (Chunk) cur.Value;
				int chunk = System.Math.Min(buf.data.Length - buf.readPos, remain);
				readBuffer.AppendRange(buf.data, buf.readPos, buf.readPos + chunk);
				buf.readPos += chunk;
				remain -= chunk;
				if (buf.readPos != buf.data.Length)
				{
					break;
				}
				NodeList2.Node prev = cur;
				cur = cur.Next;
				chunks.RemoveNode(prev);
			}
			length -= readBuffer.GetLength();
			if (readBuffer.GetBackingArray().Length == len)
			{
				return readBuffer.GetBackingArray();
			}
			else
			{
				return readBuffer.ToArray();
			}
		}

		public void Append(byte[] buf, int offset, int len)
		{
			Chunk msg = new Chunk();
			msg.data = new byte[len];
			App.CertificateStorage.ArrayUtil.CopyElements(buf, offset, msg.data, 0, len);
			chunks.AddLast(msg);
			length += len;
		}

		// Fields
		private int length;
		private NodeList2 chunks = new NodeList2();

		private ByteBuffer2 readBuffer = new ByteBuffer2();

		internal class Chunk
		{
			public byte[] data;

			public int readPos;
		}
	}
}
