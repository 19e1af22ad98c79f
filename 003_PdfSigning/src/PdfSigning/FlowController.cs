using System;
using App.Core;

namespace PdfSigning
{
	/// <summary>
	///  Base class holding the flow control state shared by stream and connection flow controllers
	/// </summary>
	internal class FlowControllerBase
	{
		private const string TracePrefix = "[FLOW CONTROL] ";

		protected internal long BytesSent2;
		protected internal long SendWindow2;
		protected internal long BlockedOffset2;
		protected internal long BytesRead2;
		protected internal long ReceivedOffset;
		protected internal long ReceiveWindow2;
		protected internal long ReceiveWindowSize2;
		protected internal long MaxReceiveWindowSize;
		protected internal long LastWindowUpdateTime;
		protected internal long LastUpdateBytesRead;
		protected internal ConnectionHost Connection;
		protected internal RttStats RttStats;
		/// <summary>
		/// Constructor of this base class
		/// <param name="a">Owning connection</param>
		/// </summary>
		public FlowControllerBase(ConnectionHost a)
		{
			Connection = a;
			RttStats = Connection.GetRttStats();
		}
		/// <summary>
		/// Returns whether no send credit is left
		/// </summary>
		public bool IsBlocked()
		{
			return GetSendCredit() == 0;
		}

		public long GetBlockedOffset()
		{
			return BlockedOffset2;
		}
		
		public bool MarkBlocked()
		{
			if (GetSendCredit() != 0 || SendWindow2 == BlockedOffset2)
			{
				return false;
			}
			BlockedOffset2 = SendWindow2;
			return true;
		}
		/// <summary>
		/// Function to return SendWindow() - BytesSend
		/// </summary>
		public virtual long GetSendCredit()
		{
			if (BytesSent2 > SendWindow2)
			{
				return 0;
			}
			return SendWindow2 - BytesSent2;
		}
		/// <summary>
		/// Function to update SendWindow
		/// </summary>
		public void UpdateSendWindow(long a)
		{
			if (a > SendWindow2)
			{
				SendWindow2 = a;
				LogFlowControl("On update send window");
			}
		}
		/// <summary>
		/// Function to add sent bytes
		/// </summary>
		public virtual void AddBytesSent(long a)
		{
			BytesSent2 += a;
		}
		/// <summary>
		/// Function to add read bytes
		/// </summary>
		public virtual void AddBytesRead(long a)
		{
			if (BytesRead2 == 0)
			{
				ResetWindowUpdateBaseline(Clock.Now2());
			}
			BytesRead2 += a;
		}
		/// <summary>
		/// Function to compute the new receive window, or 0 if no update is needed
		/// </summary>
		public virtual long GetReceiveWindowUpdate()
		{
			if (!ShouldSendWindowUpdate())
			{
				return 0;
			}
			AutoTuneReceiveWindow();
			// The new limit is always bytes read plus the window size.
			ReceiveWindow2 = BytesRead2 + ReceiveWindowSize2;
			return ReceiveWindow2;
		}
		/// <summary>
		/// Function that returns Boolean for window update
		/// </summary>
		protected internal virtual bool ShouldSendWindowUpdate()
		{
			// An update is due once no more than a quarter of the window is left. Example: window
			// size 1000 with 760 read of a limit of 1000 leaves 240, which triggers it.
			return ReceiveWindow2 - BytesRead2 <= ReceiveWindowSize2 * 0.25;
		}
		/// <summary>
		/// Function for Receivewindowsize
		/// </summary>
		protected internal void AutoTuneReceiveWindow() {
			// The window is only grown if more than half of it was used since the last baseline,
			// and only when that happened within 4 RTTs scaled by the fraction used.
			long bytesDelta = BytesRead2 - LastUpdateBytesRead;
			if (bytesDelta <= ReceiveWindowSize2 / 2) {
				return;
			}
			int rtt = RttStats.GetSmoothedRtt();
			if (rtt == 0) {
				return;
			}
			float fraction = (float)bytesDelta / (float)ReceiveWindowSize2;
			long now = Clock.Now2();
			if (now - LastWindowUpdateTime < 4 * fraction * rtt) {
				// Doubling is capped at MaxReceiveWindowSize.
				ReceiveWindowSize2 = Math.Min(2 * ReceiveWindowSize2, MaxReceiveWindowSize);
			}
			ResetWindowUpdateBaseline(now);
		}
		/// <summary>
		/// Function to record the time and bytes read of the last window update
		/// </summary>
		protected internal void ResetWindowUpdateBaseline(long a)
		{
			LastWindowUpdateTime = a;
			LastUpdateBytesRead = BytesRead2;
		}
		/// <summary>
		/// Function to check whether the receive offset is greater
		/// </summary>
		protected internal bool IsReceiveWindowExceeded()
		{
			return ReceivedOffset > ReceiveWindow2;
		}
		/// <summary>
		/// This method prints log messages of flow control
		/// </summary>
		/// <param name="a">Log to be displayed</param>
		public void LogFlowControl(string a)
		{
			if (Connection.IsFlowControlLogEnabled())
			{
				Connection.Log(TracePrefix + a + ", " + ToString18());
			}
		}
		/// <summary>
		/// This method builds string (returns string)
		/// </summary>
		public virtual string ToString18()
		{
			return "BytesSent(" + BytesSent2 + "), SendWindow(" + SendWindow2 + "), BlockedOffset(" + BlockedOffset2 + "), BytesRead(" + BytesRead2 + "), ReceiveWindow(" + ReceiveWindow2 + "), ReceiveWindowSize(" + ReceiveWindowSize2 + ")";
		}
	}

	/// <summary>
	/// Class to have the connection level control.
	/// </summary>
	///<remarks>
	///The connection-level limit applies to the sum of the bytes sent on all streams.
	///The connection-level limit also applies to the sum of the offsets on all streams.
	///</remarks>
	internal class ConnectionFlowController : FlowControllerBase
	{
		/// <summary>
		/// Constructor of the connection flow controller
		/// <param name="a">Owning connection</param>
		/// <param name="b">ReceiveWindow</param>
		/// <param name="c">MaxReceiveWindow</param>
		///</summary>
		public ConnectionFlowController(ConnectionHost a, long b, long c):base(a)
		{
			ReceiveWindow2 = b;
			ReceiveWindowSize2 = b;
			MaxReceiveWindowSize = c;
		}
		/// <summary>
		/// Function to check for EXCESSIVE data (Update bytes received)
		/// </summary>
		public void ReceiveConnectionBytes(long a)
		{
			// Connection bytes are added as deltas from the streams, so each stream reports only
			// the part of its offset that is new.
			ReceivedOffset += a;
			if (IsReceiveWindowExceeded())
			{
				throw new PdfException(1004, "Received " + ReceivedOffset + " bytes for the connection, allowed " + ReceiveWindow2 + " bytes");
			}
		}
		/// <summary>
		/// Function to add BytesRead
		/// </summary>
		public override void AddBytesRead(long a)
		{
			base.AddBytesRead(a);
			if (ShouldSendWindowUpdate())
			{
				LogFlowControl("On should update receive window");
				Connection.QueueWindowUpdate(false, -1);
			}
		}
		/// <summary>
		/// Function to calculate new Receive Window
		/// </summary>
		public override long GetReceiveWindowUpdate()
		{
			return base.GetReceiveWindowUpdate();
		}
		/// <summary>
		/// Function to increase the ReceiveWindowSize during autotuning
		/// </summary>
		public void RaiseReceiveWindow(long a)
		{
			if (a > ReceiveWindowSize2)
			{
				ReceiveWindowSize2 = Math.Min(a, MaxReceiveWindowSize);
				ResetWindowUpdateBaseline(Clock.Now2());
			}
		}
		/// <summary>
		/// Function to build the log string
		/// </summary>
		public override string ToString18()
		{
			return "Connection " + base.ToString18();
		}
	}

	/// <summary>
	/// Class for QUIC stream level flow control
	/// </summary>
	///<remarks>
	///This means that the stream-level limit does not apply to the sum of the stream data, but only considers the maximum offset of the stream data.
	///</remarks>
	internal class StreamFlowController : FlowControllerBase
	{
		ConnectionFlowController connectionFlowController;
		long streamId;
		bool finalSizeReceived;
		/// <summary>
		/// Constructor of StreamLevel flow Control
		/// </summary>
		/// <param name="a">Owning connection</param>
		/// <param name="b">Stream id</param>
		/// <param name="c">Receive window</param>
		/// <param name="d">Max receive window size</param>
		/// <param name="e">Advertised send window of the stream</param>
		public StreamFlowController(ConnectionHost a, long b, long c, long d, long e):base(a)
		{
			connectionFlowController = a.GetFlowController();
			streamId = b;
			finalSizeReceived = false;
			ReceiveWindow2 = c;
			ReceiveWindowSize2 = c;
			MaxReceiveWindowSize = d;
			SendWindow2 = e;
		}

		/// <summary>
		/// Function to record the received offset of stream data
		/// </summary>
		/// <param name="a">Received offset</param>
		/// <param name="b">Whether this offset is the final size</param>
		public void ReceiveStreamData(long a, bool b)
		{
			long c;
			if (finalSizeReceived)
			{
				// After the final size is known, a different final size or any higher offset is a
				// protocol error.
				if (b && a != ReceivedOffset)
				{
					string d = "Received inconsistent final offset for stream " + streamId + ", old: " + ReceivedOffset + ", new: " + a + " bytes";
					throw new PdfException(1003, d);
				}
				if (a > ReceivedOffset)
				{
					string e = "received offset " + a + " for stream " + streamId + ", but final offset was already received at " + ReceivedOffset;
					throw new PdfException(1003, e);
				}
			}
			if (b)
			{
				finalSizeReceived = true;
			}
			if (a == ReceivedOffset)
			{
				return;
			}
			// Offsets at or below the current one are repeats and leave the counters alone, but a
			// final size below data already received is an error.
			if (a <= ReceivedOffset)
			{
				if (b)
				{
					string o = "received final offset " + a + " for stream " + streamId + ", but already received offset " + ReceivedOffset + " before";
					throw new PdfException(1003, o);
				}
				return;
			}
			c = a - ReceivedOffset;
			ReceivedOffset = a;
			// The stream limit is checked before the connection is charged, so an over-limit
			// stream never adds to the connection total.
			if (IsReceiveWindowExceeded())
			{
				string p = "received " + a + " bytes on stream " + streamId + ", allowed " + ReceiveWindow2 + " bytes";
				throw new PdfException(1004, p);
			}
			connectionFlowController.ReceiveConnectionBytes(c);
		}
		/// <summary>
		/// Function to add BytesRead
		/// </summary>
		public override void AddBytesRead(long a)
		{
			base.AddBytesRead(a);
			if (ShouldSendStreamWindowUpdate())
			{
				LogFlowControl("On should update receive window");
				Connection.QueueWindowUpdate(true, streamId);
			}
			connectionFlowController.AddBytesRead(a);
		}
		/// <summary>
		/// Resolves an offset mismatch between the stream level and the connection level.
		/// </summary>
		public void SyncConnectionBytesRead()
		{
			long a = ReceivedOffset - BytesRead2;
			if (a > 0)
			{
				connectionFlowController.AddBytesRead(a);
			}
		}
		/// <summary>
		/// Function to add sent bytes
		/// </summary>
		public override void AddBytesSent(long a)
		{
			base.AddBytesSent(a);
			connectionFlowController.AddBytesSent(a);
		}
		/// <summary>
		/// Function to min
		/// </summary>
		public override long GetSendCredit()
		{
			// Sending is bounded by whichever of the stream and connection credits is smaller.
			return Math.Min(base.GetSendCredit(), connectionFlowController.GetSendCredit());
		}
		/// <summary>
		/// Function to check whether a stream window update should be sent
		/// </summary>
		public bool ShouldSendStreamWindowUpdate()
		{
			// Once the final size is known, the peer will not send more data, so no stream window
			// update is queued.
			return !finalSizeReceived && base.ShouldSendWindowUpdate();
		}
		/// <summary>
		/// Function to get receiveWindow
		/// </summary>
		public override long GetReceiveWindowUpdate()
		{
			if (finalSizeReceived)
			{
				return 0;
			}
			long a = ReceiveWindowSize2;
			long b = base.GetReceiveWindowUpdate();
			// When this stream's window grew, the connection window is raised to 1.5 times it, so
			// the connection limit does not become the bottleneck.
			if (ReceiveWindowSize2 > a)
			{
				connectionFlowController.RaiseReceiveWindow((long)(1.5 * ReceiveWindowSize2));
			}
			return b;
		}
		/// <summary>
		/// This method build the log string
		/// </summary>
		public override string ToString18()
		{
			return "StreamID(" + streamId + "), " + base.ToString18();
		}
	}
}
