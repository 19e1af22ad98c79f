using System.Net.Sockets;

#pragma warning disable CS1591

namespace PdfSigning
{
	internal class StreamManager
	{
		public StreamManager(ConnectionHost conn)
		{
			connection = conn;
		}

		public QuicStream OpenNewStream(bool isBidi, bool fromClient)
		{
			var id = NextStreamId(isBidi, fromClient);
			return CreateStream(id);
		}

		public QuicStream CreateStream(long id)
		{
			if (!CanCreateStream(id))
			{
				return null;
			}

			var result = new QuicStream(connection, id);
			// The stream is registered only after the limit check, so a refused id leaves no
			// entry.
			CoreUtilities.SyncSet(streams, id, result);

			return result;
		}

		/// <summary>
		/// Returns the stream if it exists in the connection
		/// </summary>
		/// <param name="streamId"></param>
		/// <returns></returns>
		public QuicStream GetStream(long streamId)
		{
			return (QuicStream)CoreUtilities.SyncGet(streams, streamId);
		}

		public System.Collections.Hashtable GetStreams()
		{
			return streams;
		}

		public void RemoveStream(long id)
		{
			streams.Remove(id);
			// Closed ids are kept in a list, so WasStreamClosed is a linear scan and the list only
			// grows.
			closedStreamIds.Add(id);
		}

		public void CloseAllStreams()
		{
			var space = CoreUtilities.GetDictionaryKeyEnumerator(streams);
			while (space.MoveNext())
			{
				closedStreamIds.Add(space.Current);
			}

			streams.Clear();
		}

		public bool WasStreamClosed(long id)
		{
			for(int i = 0; i < closedStreamIds.Count; i++) {
				if ((long)closedStreamIds[i] == id) 
				{
					return true;
				}
			}

			return false;
		}

		public long GetMaxLocalBidi()
		{
			return maxLocalBidi;
		}

		public void SetMaxLocalBidi(long value)
		{
			maxLocalBidi = value;
		}

		public long GetMaxLocalUni()
		{
			return maxLocalUni;
		}

		public void SetMaxLocalUni(long value)
		{
			maxLocalUni = value;
		}

		public long GetMaxRemoteBidi()
		{
			return maxRemoteBidi;
		}

		public void SetMaxRemoteBidi(long value)
		{
			maxRemoteBidi = value;
		}

		public long GetMaxRemoteUni()
		{
			return maxRemoteUni;
		}

		public void SetMaxRemoteUni(long value)
		{
			maxRemoteUni = value;
		}

		/// Connection-wide identifier that only increments. The upper 62 bits will always increment.
		private long streamCounter;

		/// Parent connection
		private ConnectionHost connection;

		private long maxLocalBidi;

		private long maxLocalUni;

		private long maxRemoteBidi;

		private long maxRemoteUni;

		/// <summary>
		/// Master list of streams tied to this connection
		/// </summary>
		private System.Collections.Hashtable streams = new System.Collections.Hashtable();

		private Utilities.ByteArrayList closedStreamIds = new Utilities.ByteArrayList();

		/// Test if a new stream can be created
		private bool CanCreateStream(long id)
		{
			var streamType = (int)(id & 0x3);

			var amountOfExistingStreams = CountStreams(streamType);

			long maximumAllowableStreams = 0;

			if (streamType == 0)
			{
				// Type 0 is client bidirectional, so a client checks it against the limit the peer
				// granted and a server checks it against its own limit. The other types follow the
				// same pattern by initiator.
				maximumAllowableStreams = connection.IsClient() ? GetMaxRemoteBidi() : GetMaxLocalBidi();
			}
			else if (streamType == 1)
			{
				maximumAllowableStreams = connection.IsClient() ? GetMaxLocalBidi() : GetMaxRemoteBidi();
			}
			else if (streamType == 2)
			{
				maximumAllowableStreams = connection.IsClient() ? GetMaxRemoteUni() : GetMaxLocalUni();
			}
			else
			{
				maximumAllowableStreams = connection.IsClient() ? GetMaxLocalUni() : GetMaxRemoteUni();
			}

			// Only streams that still exist are counted, so removing a stream frees a slot for a
			// new one.
			return amountOfExistingStreams < maximumAllowableStreams;
		}

		/// Get the amount of streams of the given type that currently exist in the connection
		private int CountStreams(int streamType)
		{
			var result = 0;
			var space = CoreUtilities.GetDictionaryKeyEnumerator(streams);
			while (space.MoveNext())
			{
				if (((long)space.Current & 0x3) == streamType)
				{
					result++;
				}
			}
			return result;
		}

		/// The next stream id. The upper 62 bits count up, the 2 LSBits encode the stream type.
		private long NextStreamId(bool isBidi, bool fromClient)
		{
			// The mask clears the sign bit if the shift overflows. Example: counter 5 gives id 20,
			// plus 1 for a server-initiated stream and plus 2 for a unidirectional one.
			var newId = (streamCounter << 2) & long.MaxValue;
			if (!fromClient)
			{
				newId++;
			}
			if (!isBidi)
			{
				newId += 2;
			}
			// One counter serves all four types, so ids of a single type leave gaps. For example,
			// after a bidirectional id 0, the next unidirectional id is 6.
			streamCounter++;
			return newId;
		}


	}
}
