/*
 * Keeps the local and remote connection ids. The constructor creates one random eight-byte id for
 * each side at sequence number zero and puts each in its list. UpdateRemoteConnectionId swaps the
 * current remote bytes and remembers the prior ones. AddRemoteConnectionId keeps remoteIds ordered
 * by sequence number, and RetireConnectionIds relies on that order to mark the oldest ids as
 * retired.
 */
using System.Net.Sockets;
using App.Core;
using PdfSigning;

namespace PdfSigning
{
	internal class ConnectionIdManager
	{
		private ConnectionId localId;
		private ConnectionId remoteId;
		private long retirePriorTo;
		private ObjectList localIds = new ObjectList();
		private ObjectList remoteIds = new ObjectList();
		/// <summary>
		/// Stays empty until the first UpdateRemoteConnectionId call that changes the remote bytes.
		/// </summary>
		private byte[] previousRemoteId = SecurityProviderBase.EmptyBytes;

		public ConnectionIdManager()
		{
			localId = CreateConnectionId();
			remoteId = CreateConnectionId();
			localIds.Add(localId);
			remoteIds.Add(remoteId);
		}

		public byte[] LocalConnectionIdBytes()
		{
			return localId.Bytes;
		}

		public byte[] RemoteConnectionIdBytes()
		{
			return remoteId.Bytes;
		}

		public byte[] CurrentLocalConnectionId()
		{
			return localId.Bytes;
		}

		public byte[] PreviousRemoteConnectionId()
		{
			return previousRemoteId;
		}

		public void UpdateRemoteConnectionId(byte[] newId)
		{
			if (ByteBuffer.AreEqual(newId, remoteId.Bytes))
			{
				return;
			}
			// remoteId is the same object held in remoteIds, so the list entry changes along with
			// it.
			previousRemoteId = remoteId.Bytes;
			remoteId.Bytes = newId;
		}

		public void AddRemoteConnectionId(byte[] bytes, long sequenceNumber)
		{
			for (int i = 0; i < remoteIds.Count; i++)
			{
				// The new id goes before the first larger sequence number; an equal number goes
				// after the existing entries with that number.
				if (((ConnectionId)remoteIds[i]).SequenceNumber > sequenceNumber)
				{
					remoteIds.InsertAt(new ConnectionId(bytes, sequenceNumber), i);
					return;
				}
			}
			remoteIds.Add(new ConnectionId(bytes, sequenceNumber));
		}

		/// <summary>
		/// The retire threshold never goes backward, so a stale lower value is ignored. The list
		/// being sorted lets the loop stop at the first number that is not lower.
		/// </summary>
		public void RetireConnectionIds(long priorTo)
		{
			if (priorTo < retirePriorTo)
			{
				return;
			}
			retirePriorTo = priorTo;
			for (int i = 0; i < remoteIds.Count; i++)
			{
				ConnectionId id = (ConnectionId)remoteIds[i];
				if (id.SequenceNumber >= priorTo)
				{
					break;
				}
				// Entries are only marked as retired and stay in the list.
				id.State = ConnectionId.StateRetired;
			}
		}

		private int IndexOfBytes(ObjectList ids, byte[] bytes)
		{
			for (int i = 0; i < ids.Count; i++)
			{
				if (((ConnectionId)ids[i]).MatchesBytes(bytes))
				{
					return i;
				}
			}
			// -1 means no entry matched.
			return -1;
		}

		private int IndexOfSequenceNumber(ObjectList ids, long sequenceNumber)
		{
			for (int i = 0; i < ids.Count; i++)
			{
				if (((ConnectionId)ids[i]).SequenceNumber == sequenceNumber)
				{
					return i;
				}
			}
			return -1;
		}

		private ConnectionId CreateConnectionId()
		{
			return new ConnectionId(CryptoEngine.GenerateRandomBytes(8));
		}
	}
}
