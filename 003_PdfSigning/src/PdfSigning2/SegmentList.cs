/*
 * Keeps objects in a linked list sorted by a long position stored in each node's Extra field;
 * Insert finds the place, and the other methods pass straight through to the underlying list.
 */
namespace PdfSigning2
{		
	internal class SegmentList  {
		public NodeList2.Node GetFirst()
		{
			return nodes.GetHead();
		}

		public NodeList2.Node GetLast()
		{
			return nodes.GetTail();
		}

		public bool IsEmpty()
		{
			return nodes.IsEmpty();
		}

		/// <summary>
		/// Walks back from the tail to the last node whose position is at most pos, so a new entry
		/// with an equal position lands after the existing ones; with positions 10 and 30,
		/// inserting 20 stops at 10 and goes between them.
		/// </summary>
		public NodeList2.Node Insert(long pos, object obj)
		{
			NodeList2.Node cur = nodes.GetTail();
			while (cur != null)
			{
				if ((long) cur.Extra <= pos)
				{
					break;
				}
				cur = cur.Previous;
			}
			NodeList2.Node ret = null;
			// No smaller or equal position was found, so the new node goes first, or becomes the only node
			// when the list is empty.
			if (cur == null)
			{
				if (nodes.IsEmpty())
				{
					ret = nodes.AddLast(obj);
				}
				else
				{
					ret = nodes.InsertBefore(nodes.GetHead(), obj);
				}
			}
			else
			{
				ret = nodes.InsertAfter(cur, obj);
			}
			ret.Extra = pos;
			return ret;
		}

		public object DetachNode(NodeList2.Node ent)
		{
			return nodes.RemoveNode(ent);
		}

		public void RemoveFrom(NodeList2.Node ent)
		{
			nodes.RemoveHeadUntil(ent);
		}

		public void DropNode(NodeList2.Node ent)
		{
			nodes.RemoveTailUntil(ent);
		}

		public void InsertAfter(NodeList2.Node existing, NodeList2.Node newEnt)
		{
			nodes.UnlinkBetween(existing, newEnt);
		}

		public void Clear()
		{
			nodes.Clear();
		}

		public App.CertificateStorage.ObjectList GetHandle()
		{
			return nodes.ToList();
		}

		// Fields
		private NodeList2 nodes = new NodeList2();
	}
}
