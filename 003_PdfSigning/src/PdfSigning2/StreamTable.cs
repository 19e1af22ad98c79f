/*
 * Registers the connection's streams by id and hands out new ids. CreateStream builds the next id
 * for the requested direction and initiator. CreateStreamWithId admits a stream only while the
 * count of open streams of its type is below the limit that applies to this side. Closed ids move
 * to a separate list, which IsStreamClosed checks.
 */
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class StreamTable
	{
		private long _nextStreamIndex;

		private ConnectionContext _connection;

		private long _bidiStreamLimit;

		private long _uniStreamLimit;

		private long _peerBidiLimit;

		private long _peerUniLimit;

		private System.Collections.Hashtable _streams = new System.Collections.Hashtable();

		/// <summary>
		/// An id may be added more than once; IsStreamClosed only needs one match.
		/// </summary>
		private ObjectList _closedStreams = new ObjectList();

		public StreamTable(ConnectionContext connection)
		{
			_connection = connection;
		}

		public QuicStream CreateStream(bool bidirectional, bool clientInitiated)
		{
			long streamId = NextStreamId(bidirectional, clientInitiated);
			return CreateStreamWithId(streamId);
		}

		public QuicStream CreateStreamWithId(long streamId)
		{
			if (!CanCreateStream(streamId))
			{
				// Returns null rather than throwing when the stream limit for that type has been
				// reached.
				return null;
			}
			QuicStream stream = new QuicStream(_connection, streamId);
			SystemUtilities.SetSynchronized(_streams, streamId, stream);
			return stream;
		}

		public QuicStream GetStream(long streamId)
		{
			return (QuicStream)SystemUtilities.GetSynchronized(_streams, streamId);
		}

		public System.Collections.Hashtable GetStreamTable()
		{
			return _streams;
		}

		public void MarkStreamClosed(long streamId)
		{
			_streams.Remove(streamId);
			_closedStreams.Add(streamId);
		}

		public void CloseAllStreams()
		{
			System.Collections.IEnumerator enumerator = SystemUtilities.GetDictionaryKeyEnumerator(_streams);
			while (enumerator.MoveNext())
			{
				_closedStreams.Add(enumerator.Current);
			}
			_streams.Clear();
		}

		public bool IsStreamClosed(long streamId)
		{
			for (int i = 0; i < _closedStreams.Count; i++)
			{
				if ((long)_closedStreams[i] == streamId)
				{
					return true;
				}
			}
			return false;
		}

		public long GetBidiStreamLimit()
		{
			return _bidiStreamLimit;
		}

		public void SetBidiStreamLimit(long limit)
		{
			_bidiStreamLimit = limit;
		}

		public long GetUniStreamLimit()
		{
			return _uniStreamLimit;
		}

		public void SetUniStreamLimit(long limit)
		{
			_uniStreamLimit = limit;
		}

		public long GetPeerBidiLimit()
		{
			return _peerBidiLimit;
		}

		public void SetPeerBidiLimit(long limit)
		{
			_peerBidiLimit = limit;
		}

		public long GetPeerUniLimit()
		{
			return _peerUniLimit;
		}

		public void SetPeerUniLimit(long limit)
		{
			_peerUniLimit = limit;
		}

		private bool CanCreateStream(long streamId)
		{
			int streamType = (int)(streamId & 3);
			int openCount = CountStreamsOfType(streamType);
			// Limits start at 0, so no stream of a type can be created until its limit has been
			// set.
			long limit = 0L;
			if (streamType == 0)
			{
				// Which of the local and peer limits applies depends on whether this side is the
				// client; for type 0, a client uses the peer bidi limit and a server its own.
				limit = ((!_connection.IsClient()) ? GetBidiStreamLimit() : GetPeerBidiLimit());
			}
			else if (streamType == 1)
			{
				limit = ((!_connection.IsClient()) ? GetPeerBidiLimit() : GetBidiStreamLimit());
			}
			else if (streamType == 2)
			{
				limit = ((!_connection.IsClient()) ? GetUniStreamLimit() : GetPeerUniLimit());
			}
			else
			{
				limit = ((!_connection.IsClient()) ? GetPeerUniLimit() : GetUniStreamLimit());
			}
			return openCount < limit;
		}

		private int CountStreamsOfType(int streamType)
		{
			int count = 0;
			System.Collections.IEnumerator enumerator = SystemUtilities.GetDictionaryKeyEnumerator(_streams);
			while (enumerator.MoveNext())
			{
				if (((long)enumerator.Current & 3L) == streamType)
				{
					count++;
				}
			}
			return count;
		}

		private long NextStreamId(bool bidirectional, bool clientInitiated)
		{
			// Shifting the shared index left by two makes room for the type bits, and the mask
			// clears the sign bit. Example: index 2 for a server-initiated unidirectional stream
			// gives 8 + 1 + 2 = 11.
			long streamId = (_nextStreamIndex << 2) & long.MaxValue;
			if (!clientInitiated)
			{
				streamId++;
			}
			if (!bidirectional)
			{
				streamId += 2;
			}
			// One counter serves all four types, so consecutive ids of a single type can skip
			// indexes.
			_nextStreamIndex++;
			return streamId;
		}
	}
}
