/*
 * Keeps a doubly linked list of object values and hands its nodes back to callers, so later
 * inserts and removals can target a node directly instead of searching. _head and _tail are the
 * only entry points. Every insert and removal rewires the neighbour links and moves these two
 * references when an end changes. Trimming helpers remove from either end up to a stop node, and
 * ToList copies the values from head to tail.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class NodeList2
	{
		internal class Node
		{
			public Node Previous;

			public Node Next;

			public object Value;

			/// <summary>
			/// The list itself never reads or writes Extra; it is a spare slot that callers may
			/// attach to a node.
			/// </summary>
			public object Extra;

			public Node(object value)
			{
				Value = value;
			}
		}

		private Node _head;

		private Node _tail;

		public Node GetHead()
		{
			return _head;
		}

		public Node GetTail()
		{
			return _tail;
		}

		public bool IsEmpty()
		{
			return _head == null;
		}

		public Node AddLast(object value)
		{
			if (_tail == null)
			{
				_head = new Node(value);
				_tail = _head;
				return _head;
			}
			return InsertAfter(_tail, value);
		}

		public Node InsertBefore(Node target, object value)
		{
			Node node = new Node(value);
			// When target is the head, the new node becomes the head; in the one-node branch it is
			// linked to _tail, which is the same node as the old head.
			if ((object)target == _head)
			{
				if ((object)_head == _tail)
				{
					_head = node;
					_head.Next = _tail;
					_tail.Previous = _head;
				}
				else
				{
					_head.Previous = node;
					node.Next = _head;
					_head = node;
				}
			}
			else
			{
				// Middle insert: target has a predecessor here, so all four links between
				// previous, node and target are rewired.
				Node previous = target.Previous;
				node.Next = target;
				target.Previous = node;
				previous.Next = node;
				node.Previous = previous;
			}
			return node;
		}

		public Node InsertAfter(Node target, object value)
		{
			Node node = new Node(value);
			if ((object)target == _tail)
			{
				if ((object)_head == _tail)
				{
					_tail = node;
					_head.Next = _tail;
					_tail.Previous = _head;
				}
				else
				{
					_tail.Next = node;
					node.Previous = _tail;
					_tail = node;
				}
			}
			else
			{
				Node next = target.Next;
				target.Next = node;
				node.Previous = target;
				node.Next = next;
				next.Previous = node;
			}
			return node;
		}

		public object RemoveNode(Node node)
		{
			if ((object)node == _head)
			{
				_head = _head.Next;
				if (_head == null)
				{
					_tail = null;
				}
				else
				{
					_head.Previous = null;
				}
			}
			else if ((object)node == _tail)
			{
				_tail = node.Previous;
				if (_tail == null)
				{
					_head = null;
				}
				else
				{
					_tail.Next = null;
				}
			}
			else
			{
				Node previous = node.Previous;
				Node next = node.Next;
				previous.Next = next;
				next.Previous = previous;
			}
			// The removed node's links are cleared so it no longer reaches into the list, and its
			// value is returned to the caller.
			node.Previous = (node.Next = null);
			return node.Value;
		}

		public void RemoveHeadUntil(Node stop)
		{
			// If stop is not in the list, the loop runs until the list is empty.
			while (_head != null && (object)_head != stop)
			{
				RemoveNode(_head);
			}
		}

		public void RemoveTailUntil(Node stop)
		{
			while (_tail != null && (object)_tail != stop)
			{
				RemoveNode(_tail);
			}
		}

		/// <summary>
		/// Cuts the run from first to last out in one step, assuming first comes no later than
		/// last. The cut nodes keep their own outer links, and a run that covers the whole list
		/// leaves both ends null.
		/// </summary>
		public void UnlinkBetween(Node first, Node last)
		{
			if ((object)_head == first)
			{
				_head = last.Next;
			}
			if ((object)_tail == last)
			{
				_tail = first.Previous;
			}
			if (first.Previous != null)
			{
				first.Previous.Next = last.Next;
			}
			if (last.Next != null)
			{
				last.Next.Previous = first.Previous;
			}
		}

		/// <summary>
		/// Only the ends are dropped; nodes still referenced elsewhere keep their links.
		/// </summary>
		public void Clear()
		{
			_head = null;
			_tail = null;
		}

		public ObjectList ToList()
		{
			ObjectList list = new ObjectList();
			for (Node node = _head; node != null; node = node.Next)
			{
				list.Add(node.Value);
			}
			return list;
		}
	}
}
