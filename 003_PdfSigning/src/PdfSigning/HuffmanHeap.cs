/*
 * Keeps Huffman tree nodes in an array-based binary min-heap ordered by Frequency. The constructor
 * makes one leaf per nonzero entry of a count table and heapifies them. ExtractMin removes the
 * rarest node and Insert adds one, such as a merged HuffmanNode2. SetCodeLength on a tree writes
 * each leaf's depth as that symbol's code length.
 */
namespace PdfSigning {
	internal class HuffmanNode2 {
		public int Frequency;
		public int Symbol;
		public HuffmanNode2 Left;
		public HuffmanNode2 Right;

		public HuffmanNode2(int a, int b) {
			Frequency = a;
			Symbol = b;
			Left = null;
			Right = null;
		}

		public HuffmanNode2(HuffmanNode2 a, HuffmanNode2 b) {
			Left = a;
			Right = b;
			Frequency = Left.Frequency + Right.Frequency;
			Symbol = -1;
		}

		/// <summary>
		/// Recurses with depth plus one; a node without Left is a leaf, so its depth lands at
		/// a[Symbol].
		/// </summary>
		public void SetCodeLength(byte[] a, int b) {
			if (Left == null) {
				a[Symbol] = (byte) b;
				return;
			}
			Left.SetCodeLength(a, b + 1);
			Right.SetCodeLength(a, b + 1);
		}
	}

	internal class HuffmanHeap {
		/// <summary>
		/// Stands in for absent children in SiftDown so they never beat a real node.
		/// </summary>
		public static int InfiniteFrequency = 50000000;

		internal HuffmanNode2[] Nodes;
		public int Count;

		private void SiftDown(int a) {
			int b = 2 * a + 1 < Count ? Nodes[2 * a + 1].Frequency : InfiniteFrequency;
			int o = 2 * a + 2 < Count ? Nodes[2 * a + 2].Frequency : InfiniteFrequency;
			int c = a;
			if (b < Nodes[a].Frequency) {
				c = 2 * a + 1;
			}
			if (o < Nodes[c].Frequency) {
				c = 2 * a + 2;
			}
			if (c != a) {
				HuffmanNode2 d = Nodes[a];
				Nodes[a] = Nodes[c];
				Nodes[c] = d;
				SiftDown(c);
			}
		}

		public HuffmanHeap(short[] a, int b) {
			Nodes = new HuffmanNode2[b];
			Count = 0;
			for (int c = 0; c < a.Length; c++) {
				if (a[c] != 0) {
					Nodes[Count++] = new HuffmanNode2(a[c], c);
				}
			}
			if (Count < 2) {
				throw new PdfException(132, "Trivial heap exception.");
			}
			// Heapify from the last parent down to the root; with Count 5 this sifts indices 1
			// then 0.
			for (int e = (Count / 2 - 1); e >= 0; e--) {
				SiftDown(e);
			}
		}

		public HuffmanNode2 ExtractMin() {
			if (Count < 1) {
				throw new PdfException(199, "extract attempted of empty heap");
			}
			HuffmanNode2 a = Nodes[0];
			Nodes[0] = Nodes[Count - 1];
			Count--;
			SiftDown(0);
			return a;
		}

		public void Insert(HuffmanNode2 a) {
			if (Count == Nodes.Length) {
				throw new PdfException(199, "heap too large");
			}
			Count++;
			int b = Count - 1;
			for (; b > 0 && Nodes[(b - 1)/2].Frequency > a.Frequency; b = (b - 1)/2) {
				Nodes[b] = Nodes[(b - 1)/2];
			}
			Nodes[b] = a;
		}
	}
}
