using System;

using App.Core;

/* Class: KeyedList

   Purpose:
   Keeps its values in a linked list ordered by an ascending long key.
*/
namespace PdfSigning {
	internal class KeyedList {
		public DoubleLinkedList.ListNode GetFirst() {
			return list.GetHead();
		}

		public DoubleLinkedList.ListNode GetLast() {
			return list.GetTail();
		}

		public bool IsEmpty() {
			return list.IsEmpty();
		}

		/// <summary>
		/// Scans from the tail, so inserts in ascending key order cost O(1). Equal keys go after
		/// existing ones, keeping arrival order among duplicates.
		/// </summary>
		public DoubleLinkedList.ListNode Insert(long key, Object value) {
			DoubleLinkedList.ListNode en = list.GetTail();

			for (; en != null; en = en.Previous) {
				if ((long)en.Tag <= key) {
					break;
				}
			}

			DoubleLinkedList.ListNode t = null;
			// No smaller or equal key was found, so the value becomes the new first node, or the only one
			// if the list was empty.
			if (en == null) {
				t = list.IsEmpty() ? list.AddLast(value) : list.InsertBefore(list.GetHead(), value);
			}
			else {
				t = list.InsertAfter(en, value);
			}
			// The key lives in the node Tag; every node in this list must carry a long there.
			t.Tag = key;
			return t;
		}

		public Object Remove(DoubleLinkedList.ListNode node) {
			return list.Remove(node);
		}

		public void RemoveBefore(DoubleLinkedList.ListNode node) {
			list.RemoveHeadUntil(node);
		}

		public void RemoveAfter(DoubleLinkedList.ListNode node) {
			list.RemoveTailUntil(node);
		}

		public void RemoveRange(DoubleLinkedList.ListNode sNode, DoubleLinkedList.ListNode eNode) {
			list.RemoveRange(sNode, eNode);
		}

		public void Clear() {
			list.Clear();
		}

		public ObjectList ToList() {
			return list.ToList();
		}

		private DoubleLinkedList list = new DoubleLinkedList();
	}
}
