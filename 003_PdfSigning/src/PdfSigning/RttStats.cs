using System;
using App.Core;
namespace PdfSigning
{
	/// <summary>
	/// Class to handle estimation of RTT values
	/// </summary>
	internal class RttStats
	{
		private const int InitialRtt = 333;
		private int minRtt = int.MaxValue;
		private int smoothedRtt;
		private int rttVariation;
		private int latestRtt;
		private long firstSampleTime;
		/// <summary>
		/// This function will update RTT values (smoothed_rtt, rtt_variation, min_rtt, latest_rtt)
		/// <param name="a">LatestRTT</param>
		/// <param name="b">AckDelay</param>
		/// </summary>
		public void UpdateRtt(int a, int b)
		{
			// The time of the first sample decides which lost packets may count toward persistent
			// congestion.
			if (firstSampleTime == 0)
			{
				firstSampleTime = Clock.Now2();
			}
			latestRtt = a;
			if (a < minRtt) {
				minRtt = a;
			}
			// The first sample sets the smoothed RTT to itself and the variation to half of it.
			// Ack delay is not applied to it.
			if (smoothedRtt == 0)
			{
				smoothedRtt = a;
				rttVariation = a / 2;
				return;
			}
			// Ack delay is subtracted only if the result stays at or above the minimum RTT.
			if (minRtt + b < latestRtt)
			{
				a = latestRtt - b; // Adjust the latest RTT by the ack delay
			}
			// Example: smoothed 100 and sample 180 give (700 + 180) / 8 = 110, with variation
			// updated from |100 - 180| = 80.
			int c = Math.Abs(smoothedRtt - a);
			smoothedRtt = (7 * smoothedRtt + a) / 8;
			rttVariation = (3 * rttVariation + c) / 4;
		}
		/// <summary>
		/// This function returns the PTO value of time
		/// </summary>
		/// <param name="a">Peer's max ack delay</param>
		/// <remarks>
		/// smoothed_rtt + Math.Max(4 * rttvariance, 1) + MaxAckDelay
		/// </remarks>
		public long GetProbeTimeout(long a)
		{
			return GetSmoothedRtt() + Math.Max(4 * GetRttVariation(), 1) + a;
		}
		/// <summary>
		/// This function returns Smoothed RTT
		/// </summary>
		/// <remarks>
		/// Returns the initial RTT (333) until a sample has been taken
		/// </remarks>
		public int GetSmoothedRtt()
		{
			if (smoothedRtt == 0)
			{
				return InitialRtt;
			}
			return smoothedRtt;
		}
		/// <summary>
		/// Function to return rtt variation
		/// </summary>
		/// <remarks>
		/// Initial RTT variation by default : 166 (InitialRtt / 2)
		/// </remarks>
		public int GetRttVariation()
		{
			if (rttVariation == 0)
			{
				return 166;
			}
			return rttVariation;
		}
		/// <summary>
		/// Function to return Latest rtt
		/// </summary>
		public int GetLatestRtt()
		{
			return latestRtt;
		}

		public long GetFirstSampleTime()
		{
			return firstSampleTime;
		}
		/// <summary>
		/// Function to override build the log string
		/// </summary>
		public override string ToString()
		{
			return "[RTT]: min_rtt(" + minRtt + "), smoothed_rtt(" + smoothedRtt + "), rttvar(" + rttVariation + "), latest_rtt(" + latestRtt + ")";
		}
	}
}
