using System;
using System.IO;
using System.Net.Sockets;

#pragma warning disable CS1591

namespace PdfSigning
{
	/// <summary>
	/// Represents a single Stream within a QUIC Connection
	/// </summary>
	internal class QuicStream : DocumentBase
	{
		public const int ClientBidirectional = 0;
		public const int ServerBidirectional = 1;
		public const int ClientUnidirectional = 2;
		public const int ServerUnidirectional = 3;   // 0b11

		private long streamId;

		/// Bit 0 is server (1) or client-initiated (0), Bit 1 is bi-directional (0) or uni-directional (1)
		private int streamType;    

		private bool closed;   // close has been called on this set
		private int bytesAccepted;   // The amount of bytes that successfully wrote to the send Buffer

		private bool active;
		private bool notifyWhenWritable;

		private int bufferedBytes = 0;   // the amount of bytes that the send buffer contains

		/// <summary>
		/// Index of the next byte to write from sendBuffer onto the DataGram Frame. <br/>
		/// This updates upon generating a Frame out of the buffered data 
		/// </summary>
		private long sendOffset;   // file offset of the next byte of data to send in the buffer

		/// <summary>
		/// Set when the peer asked us to stop sending or the stream was reset
		/// </summary>
		private bool stopSending;

		/// <summary>
		/// The writer signalled the end of the data
		/// </summary>
		private bool finRequested;

		/// <summary>
		/// FIN has been put on an outgoing frame
		/// </summary>
		private bool finSent;

		/// <summary>
		/// Set when the stream was reset
		/// </summary>
		private bool resetPending;

		/// <summary>
		/// If the last received Stream Frame carried the FIN bit
		/// </summary>
		private bool finReceived;

		/// <summary>
		/// The error code that we will send to the peer
		/// </summary>
		private long errorCode;

		/// <summary>
		/// Send Buffer. May contain application data that hasn't been turned into a STREAM Frame yet
		/// </summary>
		private ChunkedByteStream sendBuffer = new ChunkedByteStream();

		private StreamFlowController flowController;

		private ConnectionHost connection;	// parent connection

		private Utilities.ByteArrayList lostFrames = new Utilities.ByteArrayList();		// Frames declared lost, awaiting retransmission
		private System.Collections.Hashtable unackedFrames = new System.Collections.Hashtable(); // Unacknowledged frames by offset
		private SegmentReassembler receiveBuffer = new SegmentReassembler();	// receiveBuffer

		public QuicStream(ConnectionHost conn, long stream_id)
		{
			// The two low bits of the id carry the stream type, so ids 0, 4, 8 are client
			// bidirectional and 3, 7, 11 are server unidirectional.
			streamType = (int)(stream_id & 0x03);
			streamId = stream_id;
			connection = conn;

			TransportParameters parameters = conn.GetHandshake().GetPeerTransportParameters();
			long initialMaxData = parameters.InitialMaxStreamDataUni;

			if (streamType == QuicStream.ClientBidirectional || streamType == QuicStream.ServerBidirectional)
			{
				// A bidirectional stream opened by this side takes the peer's limit for
				// remote-initiated streams, and one opened by the peer takes its limit for
				// local-initiated streams. Unidirectional streams keep the uni limit set above.
				initialMaxData = (streamType == QuicStream.ClientBidirectional && conn.IsClient() || streamType == QuicStream.ServerBidirectional && !conn.IsClient()) ? parameters.InitialMaxStreamDataBidiRemote : parameters.InitialMaxStreamDataBidiLocal;
			}

			flowController = new StreamFlowController(conn, streamId, conn.GetFlowControlWindow(), conn.GetMaxFlowControlWindow(), initialMaxData);

		}

		public int Write(byte[] buffer, int offset, int count, bool endOfFile)
		{
			/// check write permissions w.r.t. initiator vs server, stream unidirectionality
			CheckWritable();

			/// determined the amount of data that can be written to the internal buffer
			bytesAccepted = (int)Math.Min(count, GetWritableLength());

			if (bytesAccepted > 0)
			{
				sendBuffer.Write(buffer, offset, bytesAccepted);
			}

			/// Add the amount of data written to the internal buffer
			bufferedBytes += bytesAccepted;

			// Bytes already copied stay buffered and counted even though the caller gets an
			// exception instead of the accepted count.
			if (bytesAccepted < count)
			{
				// Only a zero timeout arms the writable notification, which fires on the next
				// acknowledgement.
				notifyWhenWritable = connection.GetTimeout() == 0;
				throw new PdfException(135, "Operation would block.");
			}

			active = true;
			// Set only on a write that was fully accepted, so a write that throws never records
			// the end of data.
			finRequested = endOfFile;

			/// returns the amount that actually written to the buffer, may be less than the amount requested
			return bytesAccepted;
		}

		public byte[] ReceiveFrame(StreamFrame frame)
		{
			/// flag the stream's existence
			active = true;

			// Once a frame with FIN is seen, later frames without FIN do not clear it.
			finReceived |= frame.IsFinal();

			// A frame with no offset field starts at offset 0.
			long offset = frame.HasOffset() ? frame.Offset : 0;

			// Push returns -1 for a duplicate and 1 for an out-of-order segment. Both are only
			// logged, and any data that became contiguous is still returned.
			switch (receiveBuffer.Push(offset, frame.Data))
			{
			case -1:
				/// Duplicate
				connection.Log("Duplicated Stream Frame received: stream id: " + frame.StreamId.ToString() + ", offset: " + offset.ToString() + ", expected offset: " + receiveBuffer.GetExpectedOffset().ToString());
				break;
			case 1:
				/// Out of order
				connection.Log("Out of order Stream Frame received: stream id: " + frame.StreamId.ToString() + ", offset: " + offset.ToString() + ", expected offset: " + receiveBuffer.GetExpectedOffset().ToString());
				break;
			}

			/// Recombine buffer with the queued messages
			return receiveBuffer.GetReadyData();
		}

		/// <summary>
		/// Handles a STOP_SENDING frame and discards the pending data. <br/>
		/// No more bytes may be written afterwards.
		/// </summary>
		public void HandleStopSending(StopSendingFrame frame)
		{
			// Replacing the buffer drops unsent data, and clearing the tracking lists stops
			// retransmission. bufferedBytes is zeroed because no acknowledgements will arrive for
			// these bytes.
			sendBuffer = new ChunkedByteStream();
			lostFrames.Clear();
			unackedFrames.Clear();
			bufferedBytes = 0;
			stopSending = true;
		}

		/// <summary>
		/// Handles a RESET_STREAM frame
		/// </summary>
		public void HandleResetFrame(ResetStreamFrame frame)
		{
			receiveBuffer.Reset();
			resetPending = true;
		}

		public void MarkResetReceived(long errorCode)
		{
			resetPending = true;
			stopSending = true;
			closed = true;
			this.errorCode = errorCode;
		}

		public StreamFrame GetNextFrame(int maxLength)
		{
			if (IsClosed() || !HasPendingData())
			{
				return null;
			}
			// The frame is capped by the peer's stream credit. With 0 credit a new frame is empty
			// and no lost frame fits unless it is empty.
			if (maxLength > flowController.GetSendCredit())
			{
				maxLength = (int)flowController.GetSendCredit();
			}

			StreamFrame output = null;

			// Lost frames go first so that earlier offsets are resent before new data. The first
			// one that fits is taken and the rest keep their order.
			if (lostFrames.Count > 0)
			{
				// check if current space is enough to store one of the lost fragments
				for (int i = 0; i < lostFrames.Count; i++)
				{
					StreamFrame lost = (StreamFrame)lostFrames[i];

					// enough space for this fragment, resend it
					if (maxLength >= lost.Data.Length)
					{
						// Removing inside the loop is fine because the loop breaks right away.
						lostFrames.RemoveAt(i);
						output = lost;
						break;
					}
				}
			}

			// Otherwise generate a new StreamFrame from the send buffer
			if (null == output && sendBuffer.GetLength() > 0)
			{
				var buffer = sendBuffer.ReadBytes(maxLength);
				output = new StreamFrame(streamId, sendOffset, buffer.Length, buffer, false);
				// sendOffset moves only for new data. Resent frames keep their original offset.
				sendOffset += buffer.Length;
			}

			/// Store the entire encoded Stream Frame in the corresponding tracking hashtable. 
			/// Needed for retransmission!
			if (null != output)
			{
				flowController.AddBytesSent(output.Data.Length);
				// The table is keyed by offset, so a resent frame replaces its own earlier entry.
				CoreUtilities.SyncSet(unackedFrames, output.Offset, output);
			}

			// FIN goes only on the frame that empties the buffer after the writer ended the data.
			// A resent frame carries it only if it ends at the current send offset.
			if (null != output && finRequested && sendBuffer.GetLength() == 0 && output.Offset + output.Data.Length == sendOffset)
			{
				output.SetFinal(true);
				finSent = true;
			}

			return output;
		}

		/// <summary>
		/// Returns a value indicating whether data is present within this Stream that needs to be written in the next transmission
		/// </summary>
		/// <returns></returns>
		public bool HasPendingData()
		{
			return sendBuffer.GetLength() > 0 || lostFrames.Count > 0;
		}

		/// <summary>
		/// Gets the amount of data that is waiting to be sent, including frames that were declared lost
		/// </summary>
		/// <returns></returns>
		public int GetBufferedLength()
		{
			int unsentBytes = sendBuffer.GetLength();

			if (lostFrames.Count > 0)
			{
				// merge unsent fragments
				for (int i = 0; i < lostFrames.Count; i++)
				{
					StreamFrame streamFrame = (StreamFrame)lostFrames[i];
					unsentBytes += streamFrame.Data.Length;
				}
			}


			return unsentBytes;

		}

		public Utilities.ByteArrayList GetPendingControlFrames()
		{
			var listOfFrames = new Utilities.ByteArrayList();
			if ((closed || finRequested) && CanSendFinOrReset())
			{
				// A zero error code means a normal close, sent as an empty STREAM frame with FIN
				// at the current offset. Any other code is sent as RESET_STREAM.
				if (errorCode == 0)
				{
					listOfFrames.Add(new StreamFrame(streamId, sendOffset, 0, SecurityProviderBase.EmptyBytes, true));
					finSent = true;
				}
				else
				{
					listOfFrames.Add(new ResetStreamFrame(streamId, errorCode, sendOffset));
				}
			}
			if (closed && CanSendStopSending())
			{
				listOfFrames.Add(new StopSendingFrame(streamId, errorCode));
			}

			return listOfFrames;
		}


		/// <summary>
		/// Called after data is acked
		/// </summary>
		/// <param name="frame"></param>
		public void OnFrameAcked(StreamFrame frame)
		{
			/// Remove the unacked frame from the hashtable along with deducting the length of data from the pending data counter
			unackedFrames.Remove(frame.Offset);

			/// Remove its length from the Buffer count for flow/congestion control
			bufferedBytes -= frame.Data.Length;

			if (notifyWhenWritable)
			{
				notifyWhenWritable = false;
				connection.OnStreamWritable(streamId);
			}
		}

		/// <summary>
		/// Called by recovery handler if any unacked packets get fired/declared lost
		/// </summary>
		public void OnFrameLost(StreamFrame frame)
		{
			/// Remove the unacked frame from the hashtable along with deducting the length of data from the pending data counter
			unackedFrames.Remove(frame.Offset);

			/// Reinsert the frame into the storage container 
			lostFrames.Add(frame);

			/// Reduce the number of bytes being currently tracked
			flowController.AddBytesSent(-1 * frame.Data.Length);
		}

		/// <summary>
		/// Gets the flow controller of this stream
		/// </summary>
		/// <returns></returns>
		public StreamFlowController GetFlowController()
		{
			return flowController;
		}

		private bool CanSendFinOrReset()
		{
			// Once the writer has requested FIN, the data path sends it while data is pending, so
			// no separate control frame is made then, nor once FIN was sent.
			if (finRequested && (finSent || HasPendingData()))
			{
				return false;
			}
			if (streamType == QuicStream.ClientBidirectional || streamType == QuicStream.ServerBidirectional)
			{
				/// Is Bidirectional
				return true;
			}
			if (streamType == QuicStream.ClientUnidirectional)
			{
				/// Client-initiated unidirectional. Only the client sends on it.
				return connection.IsClient();
			}
			if (streamType == QuicStream.ServerUnidirectional)
			{
				/// Server-initiated unidirectional. Only the server sends on it.
				return !connection.IsClient();
			}
			return false;


		}

		private bool CanSendStopSending()
		{
			if (streamType == QuicStream.ClientBidirectional || streamType == QuicStream.ServerBidirectional)
			{
				// Bidirectional.
				return true;
			}
			if (streamType == QuicStream.ClientUnidirectional)
			{
				// Client initiated, so the server is the receiving side.
				return !connection.IsClient();
			}
			if (streamType == QuicStream.ServerUnidirectional)
			{
				// Server-initiated, so this is valid on the client-side.
				return connection.IsClient();
			}
			return false;
		}

		private void CheckWritable()
		{
			if (closed)
			{
				throw new PdfException(1003, "Cannot write to a closed stream");
			}
			if (stopSending)
			{
				throw new PdfException(1003, "Cannot write to a stop sending stream");
			}
			switch (streamType)
			{
			default:
				return;
			case QuicStream.ClientUnidirectional:
				/// Client-originated unidirectional. Only the client may write.
				if (connection.IsClient())
				{
					return;
				}
				throw new PdfException(1003, "Server cannot write to a Client-Initiated Unidirectional Stream");
			case QuicStream.ServerUnidirectional:
				/// Server-originated unidirectional. Only the server may write.
				if (!connection.IsClient())
				{
					return;
				}
				throw new PdfException(1003, "Client cannot write to a Server-Initiated Unidirectional Stream");
			case QuicStream.ClientBidirectional:
			case QuicStream.ServerBidirectional:
				return;
			}
		}

		/// <summary>
		/// Amount of data that we can write to the internal buffer
		/// </summary>
		/// <returns></returns>
		public long GetWritableLength()
		{
			// The flow control credit granted by the peer
			var flowControl = flowController.GetSendCredit();

			// The current amount that is waiting to be sent
			var frameSize = GetBufferedLength();

			// Max amount that can be written to the QUIC Buffer
			int throttle = 1048576 - bufferedBytes;

			long congestion = connection.GetSendAllowance();

			/// Determine the stream-wide connection allowance for flow and congestion control
			congestion = Math.Min(flowControl, congestion);

			/// Deduct the pending unsent data from the capacity available
			congestion -= frameSize;

			/// Limit by the maximum buffer size
			congestion = Math.Min(congestion, throttle);

			// The result is clamped at 0 because pending data can exceed the allowance.
			return Math.Max(congestion, 0);
		}

		public QuicStream()
		{
		}

		public QuicStream(long id, int type, int length, bool final, byte[] data)
		{
		}

		public long GetStreamId()
		{
			return streamId;
		}

		public void SetStreamId(long value)
		{
			streamId = value;
		}

		public int GetStreamType()
		{
			return streamType;
		}

		public void SetStreamType(int value)
		{
			streamType = value;
		}

		public int GetBytesAccepted()
		{
			return bytesAccepted;
		}

		public void SetBytesAccepted(int value)
		{
			bytesAccepted = value;
		}

		public bool IsClosed()
		{
			return closed;
		}

		public bool HasSendCapacity()
		{
			if (!connection.IsConnected())
			{
				return false;
			}
			return GetWritableLength() > 0;
		}

		public bool HasActivity()
		{
			return active;
		}

		public bool HasOutstandingBytes()
		{
			return bufferedBytes > 0;
		}

		public bool HasReceivedFin()
		{
			return finReceived;
		}

	}

}
