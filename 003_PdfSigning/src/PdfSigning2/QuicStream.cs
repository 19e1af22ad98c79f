/*
 * Models the send and receive sides of one stream. Write copies caller bytes into _sendBuffer,
 * limited by GetSendCapacity. DequeueFrame later cuts them into StreamFrames, resending lost
 * frames first, and tracks each frame in _inFlight by offset until OnFrameAcknowledged or
 * OnFrameLost is called. Incoming frames go through ReadReceived into a reassembler that returns
 * the data in order. Stop-sending, reset and abort set flags that CheckWritable and
 * CollectPendingFrames consult, and the type in the id's low two bits decides which side may write
 * and which control frames are produced.
 */
using System;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class QuicStream : CloneableBase
	{
		public const int ClientBidirectional = 0;
		public const int ServerBidirectional = 1;
		public const int ClientUnidirectional = 2;
		public const int ServerUnidirectional = 3;
		
		private long _streamId;

		private int _streamType;

		private bool _closed;

		private int _lastWriteLength;

		private bool _active;

		private bool _notifyWhenWritable;

		/// <summary>
		/// Bytes accepted by Write and not yet acknowledged; GetSendCapacity keeps this total under
		/// 1048576.
		/// </summary>
		private int _bufferedBytes;

		private long _sendOffset;

		private bool _stopSending;

		private bool _finPending;

		private bool _reset;

		private bool _finReceived;

		private long _errorCode;

		private StreamFlowControl _flowControl;

		private ConnectionContext _connection;

		private ChunkedByteBuffer _sendBuffer = new ChunkedByteBuffer();

		private ObjectList _lostFrames = new ObjectList();

		private System.Collections.Hashtable _inFlight = new System.Collections.Hashtable();

		private StreamReassembler _reassembler = new StreamReassembler();

		public QuicStream(ConnectionContext connection, long streamId)
		{
			// The low two bits of the id give the type: 0 and 1 are bidirectional, 2 and 3
			// unidirectional, matching the constants above.
			_streamType = (int)(streamId & 3L);
			_streamId = streamId;
			_connection = connection;
			TransportParameters parameters = connection.GetHandshake().GetRemoteTransportParams();
			long initialMaxData = parameters.InitialMaxStreamDataUni;
			if (_streamType == 0 || _streamType == 1)
			{
				// A bidirectional stream opened by this side uses the peer's bidi-remote limit,
				// and one opened by the peer uses bidi-local. Unidirectional streams keep the uni
				// limit.
				initialMaxData = ((_streamType == 0 && connection.IsClient()) || (_streamType == 1 && !connection.IsClient()) ? parameters.InitialMaxStreamDataBidiRemote : parameters.InitialMaxStreamDataBidiLocal);
			}
			_flowControl = new StreamFlowControl(connection, _streamId, connection.GetFlowControlLimit(), connection.GetFlowControlIncrement(), initialMaxData);
		}

		public int Write(byte[] buffer, int offset, int count, bool fin)
		{
			CheckWritable();
			// Accepts at most the current capacity. A partial write is still buffered and counted
			// before the exception below, so the caller can learn the short count from
			// GetLastWriteLength.
			_lastWriteLength = (int)Math.Min(count, GetSendCapacity());
			if (_lastWriteLength > 0)
			{
				_sendBuffer.Append(buffer, offset, _lastWriteLength);
			}
			_bufferedBytes += _lastWriteLength;
			if (_lastWriteLength < count)
			{
				// With a zero timeout the stream asks to be notified, and OnFrameAcknowledged then
				// fires ReadyToSend once.
				_notifyWhenWritable = _connection.GetTimeout() == 0;
				throw new EngineException(135, "Operation would block.");
			}
			_active = true;
			// The fin flag only takes effect on a write that was fully accepted.
			_finPending = fin;
			return _lastWriteLength;
		}

		public byte[] ReadReceived(StreamFrame frame)
		{
			_active = true;
			_finReceived |= frame.IsFin();
			long offset = ((!frame.HasOffset()) ? 0L : frame.Offset);
			// Receive reports -1 for a duplicate and 1 for an out-of-order frame; both are only
			// logged, and the assembled data is returned in every case.
			switch (_reassembler.Receive(offset, frame.Data))
			{
			case -1:
				_connection.LogDebug("Duplicated Stream Frame received: stream id: " + frame.StreamId + ", offset: " + offset + ", expected offset: " + _reassembler.GetNextOffset());
				break;
			case 1:
				_connection.LogDebug("Out of order Stream Frame received: stream id: " + frame.StreamId + ", offset: " + offset + ", expected offset: " + _reassembler.GetNextOffset());
				break;
			}
			return _reassembler.GetAssembledData();
		}

		public void HandleStopSending(StopSendingFrame frame)
		{
			// All unsent, lost and in-flight data is dropped, and the flag makes further writes
			// fail.
			_sendBuffer = new ChunkedByteBuffer();
			_lostFrames.Clear();
			_inFlight.Clear();
			_bufferedBytes = 0;
			_stopSending = true;
		}

		public void HandleResetStream(ResetStreamFrame frame)
		{
			_reassembler.Reset();
			_reset = true;
		}

		public void AbortWithError(long errorCode)
		{
			_reset = true;
			_stopSending = true;
			_closed = true;
			_errorCode = errorCode;
		}

		public StreamFrame DequeueFrame(int maxLength)
		{
			if (IsWriteClosed() || !HasPendingData())
			{
				return null;
			}
			// The frame size is capped by the stream's flow-control window as well as by the
			// caller's limit.
			if (maxLength > _flowControl.GetSendWindowAvailable())
			{
				maxLength = (int)_flowControl.GetSendWindowAvailable();
			}
			StreamFrame frame = null;
			if (_lostFrames.Count > 0)
			{
				// Only the first lost frame that fits whole is resent; lost frames are never
				// split.
				for (int i = 0; i < _lostFrames.Count; i++)
				{
					StreamFrame lostFrame = (StreamFrame)_lostFrames[i];
					if (maxLength >= lostFrame.Data.Length)
					{
						_lostFrames.RemoveAt(i);
						frame = lostFrame;
						break;
					}
				}
			}
			if (frame == null && _sendBuffer.GetLength() > 0)
			{
				// New data starts at _sendOffset, which advances by the bytes read, so each byte
				// gets exactly one offset.
				byte[] data = _sendBuffer.Read(maxLength);
				frame = new StreamFrame(_streamId, _sendOffset, data.Length, data, false);
				_sendOffset += data.Length;
			}
			if (frame != null)
			{
				_flowControl.AddBytesSent(frame.Data.Length);
				// Frames are keyed by offset, so acknowledgment and loss reports can find the
				// frame again.
				SystemUtilities.SetSynchronized(_inFlight, frame.Offset, frame);
			}
			// FIN rides on the frame that reaches the stream end once the send buffer is empty,
			// including a resent lost frame that ends there.
			if (frame != null && _finPending && _sendBuffer.GetLength() == 0 && frame.Offset + frame.Data.Length == _sendOffset)
			{
				frame.SetFin(true);
			}
			return frame;
		}

		public bool HasPendingData()
		{
			return _sendBuffer.GetLength() > 0 || _lostFrames.Count > 0;
		}

		public int GetPendingByteCount()
		{
			int count = _sendBuffer.GetLength();
			if (_lostFrames.Count > 0)
			{
				for (int i = 0; i < _lostFrames.Count; i++)
				{
					StreamFrame frame = (StreamFrame)_lostFrames[i];
					count += frame.Data.Length;
				}
			}
			return count;
		}

		public ObjectList CollectPendingFrames()
		{
			ObjectList frames = new ObjectList();
			if (ShouldSendFinOrReset())
			{
				// An error code of zero produces an empty FIN frame at the current send offset;
				// any other code produces a RESET_STREAM carrying that code.
				if (_errorCode == 0L)
				{
					frames.Add(new StreamFrame(_streamId, _sendOffset, 0, PdfConstants.EmptyBytes, true));
				}
				else
				{
					frames.Add(new ResetStreamFrame(_streamId, _errorCode, _sendOffset));
				}
			}
			if (ShouldSendStopSending())
			{
				frames.Add(new StopSendingFrame(_streamId, _errorCode));
			}
			return frames;
		}

		public void OnFrameAcknowledged(StreamFrame frame)
		{
			_inFlight.Remove(frame.Offset);
			_bufferedBytes -= frame.Data.Length;
			if (_notifyWhenWritable)
			{
				_notifyWhenWritable = false;
				_connection.FireReadyToSend(_streamId);
			}
		}

		public void OnFrameLost(StreamFrame frame)
		{
			_inFlight.Remove(frame.Offset);
			_lostFrames.Add(frame);
			// The lost bytes are taken off the sent count so that resending them counts them once
			// again.
			_flowControl.AddBytesSent(-1 * frame.Data.Length);
		}

		public StreamFlowControl GetFlowControl()
		{
			return _flowControl;
		}

		private bool ShouldSendFinOrReset()
		{
			if (_finPending)
			{
				return false;
			}
			if (_streamType == 0 || _streamType == 1)
			{
				return true;
			}
			if (_streamType == 2)
			{
				return _connection.IsClient();
			}
			if (_streamType == 3)
			{
				return !_connection.IsClient();
			}
			return false;
		}

		private bool ShouldSendStopSending()
		{
			if (_streamType == 0 || _streamType == 1)
			{
				return true;
			}
			if (_streamType == 2)
			{
				return !_connection.IsClient();
			}
			if (_streamType == 3)
			{
				return _connection.IsClient();
			}
			return false;
		}

		private void CheckWritable()
		{
			if (_closed)
			{
				throw new EngineException(1003, "Cannot write to a closed stream");
			}
			if (_stopSending)
			{
				throw new EngineException(1003, "Cannot write to a stop sending stream");
			}
			switch (_streamType)
			{
			case 2:
				if (!_connection.IsClient())
				{
					throw new EngineException(1003, "Server cannot write to a Client-Initiated Unidirectional Stream");
				}
				break;
			case 3:
				if (_connection.IsClient())
				{
					throw new EngineException(1003, "Client cannot write to a Server-Initiated Unidirectional Stream");
				}
				break;
			case 0:
			case 1:
				break;
			}
		}

		public long GetSendCapacity()
		{
			long windowAvailable = _flowControl.GetSendWindowAvailable();
			int pendingBytes = GetPendingByteCount();
			// Example: window 5000, connection capacity 8000, 1000 bytes pending and none buffered
			// give min(5000, 8000) - 1000 = 4000, then min(4000, 1048576) = 4000. A negative
			// result is returned as 0.
			int bufferRoom = 1048576 - _bufferedBytes;
			long capacity = _connection.GetSendCapacity();
			capacity = Math.Min(windowAvailable, capacity);
			capacity -= pendingBytes;
			capacity = Math.Min(capacity, bufferRoom);
			return Math.Max(capacity, 0L);
		}

		public QuicStream()
		{
		}

		public QuicStream(long streamId, int offset, int length, bool fin, byte[] data)
		{
		}

		public long GetStreamId()
		{
			return _streamId;
		}

		public void SetStreamId(long streamId)
		{
			_streamId = streamId;
		}

		public int GetStreamType()
		{
			return _streamType;
		}

		public void SetStreamType(int streamType)
		{
			_streamType = streamType;
		}

		public int GetLastWriteLength()
		{
			return _lastWriteLength;
		}

		public void SetLastWriteLength(int length)
		{
			_lastWriteLength = length;
		}

		public bool IsWriteClosed()
		{
			return _closed;
		}

		public bool HasSendCapacity()
		{
			if (!_connection.IsConnected())
			{
				return false;
			}
			return GetSendCapacity() > 0L;
		}

		public bool IsActive()
		{
			return _active;
		}

		public bool HasBufferedBytes()
		{
			return _bufferedBytes > 0;
		}

		public bool IsFinReceived()
		{
			return _finReceived;
		}
	}
}
