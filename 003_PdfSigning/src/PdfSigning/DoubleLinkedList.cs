using System;
using System.Collections;
using System.Collections.Generic;

using App.Core;

/* Class: DoubleLinkedList

   Purpose:
   This class represents a list, similar to a LinkedList, but we maintain a handle
   to both the head and the tail and allow for removal in O(1), as well as insertion
   anywhere. We keep head and tail for performance, tail to make appends O(1) and head
   to make prepends O(1). This is more similar to LinkedList than ArrayList.
*/
namespace PdfSigning {
	internal class DoubleLinkedList {
		public ListNode GetHead() {
			return head;
		}

		public ListNode GetTail() {
			return tail;
		}

		public bool IsEmpty() {
			return (head == null);
		}

		public ListNode AddLast(Object value) {
			if (tail == null) {
				head = new ListNode(value);
				tail = head;
				return head;
			}

			return InsertAfter(tail, value);
		}

		public ListNode InsertBefore(ListNode n, Object value) {
			ListNode m = new ListNode(value);

			// When n is the head, the node before it is null, so the new node becomes the head
			// instead of being spliced after a predecessor.
			if (n == head) {
				if (head == tail) {
					head = m;
					head.Next = tail;
					tail.Previous = head;
				}
				else {
					head.Previous = m;
					m.Next = head;
					head = m;
				}
			}
			else {
				// Here n is not the head, so n.Previous is non-null; n must belong to this list.
				ListNode o = n.Previous;
				m.Next = n;
				n.Previous = m;
				o.Next = m;
				m.Previous = o;
			}

			return m;
		}

		public ListNode InsertAfter(ListNode n, Object value) {
			ListNode m = new ListNode(value);

			// Appending at the tail moves the tail reference; otherwise n.Next is non-null and the
			// node is spliced between n and it.
			if (n == tail) {
				if (head == tail) {
					tail = m;
					head.Next = tail;
					tail.Previous = head;
				}
				else {
					tail.Next = m;
					m.Previous = tail;
					tail = m;
				}
			}
			else {
				ListNode o = n.Next;
				n.Next = m;
				m.Previous = n;
				m.Next = o;
				o.Previous = m;
			}

			return m;
		}

		/// <summary>
		/// The node must belong to this list; its links are cleared afterwards so it no longer
		/// reaches the list.
		/// </summary>
		public Object Remove(ListNode n) {
			if (n == head) {
				head = head.Next;

				if (head == null) {
					tail = null;
				}
				else {
					head.Previous = null;
				}
			}
			else if (n == tail) {
				tail = n.Previous;

				if (tail == null) {
					head = null;
				}
				else {
					tail.Next = null;
				}
			}
			else {
				ListNode p = n.Previous;
				ListNode q = n.Next;
				p.Next = q;
				q.Previous = p;
			}

			n.Previous = n.Next = null;
			return n.Value;
		}

		/// <summary>
		/// If node is not in the list, this empties the whole list.
		/// </summary>
		public void RemoveHeadUntil(ListNode node) {
			while (head != null && head != node) {
				Remove(head);
			}
		}

		public void RemoveTailUntil(ListNode node) {
			while (tail != null && tail != node) {
				Remove(tail);
			}
		}

		/// <summary>
		/// Unlinks sNode through eNode as one block without walking it; sNode must come before or
		/// equal eNode. The removed nodes keep their own links.
		/// </summary>
		public void RemoveRange(ListNode sNode, ListNode eNode) {
			if (head == sNode)
				head = eNode.Next;

			if (tail == eNode)
				tail = sNode.Previous;

			if (sNode.Previous != null)
				sNode.Previous.Next = eNode.Next;

			if (eNode.Next != null)
				eNode.Next.Previous = sNode.Previous;
		}

		/// <summary>
		/// Drops only the ends; nodes still linked to each other are left to the garbage collector.
		/// </summary>
		public void Clear() {
			head = null;
			tail = null;
		}

		public ObjectList ToList() {
			ObjectList l = new ObjectList();

			for (ListNode n = head; n != null; n = n.Next) {
				l.Add(n.Value);
			}

			return l;
		}

		internal class ListNode {
			public ListNode Next;
			public ListNode Previous;
			public Object Value;
			public Object Tag;

			public ListNode(Object value) {
				Value = value;
			}
		}

		private ListNode head;
		private ListNode tail;
	}
}
