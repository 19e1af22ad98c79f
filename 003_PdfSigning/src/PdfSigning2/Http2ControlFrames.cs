namespace PdfSigning2
{
	/// <summary>
	/// HTTP/2 SETTINGS frame (type 4) as the client sends it in its preface: the parameters set here
	/// are written as 16-bit identifier and 32-bit value pairs on stream 0.
	/// </summary>
	internal class ConfigMessage : Http2Frame
	{
		private const int MaxConcurrentStreamsId = 3;
		private const int InitialWindowSizeId = 4;
		private int maxConcurrentStreams = -1;
		private int initialWindowSize = -1;

		/// <summary>SETTINGS_MAX_CONCURRENT_STREAMS (parameter 3); a negative value leaves it out.</summary>
		public void SetFieldThree(int value)
		{
			maxConcurrentStreams = value;
		}

		/// <summary>SETTINGS_INITIAL_WINDOW_SIZE (parameter 4); a negative value leaves it out.</summary>
		public void SetFieldFour(int value)
		{
			initialWindowSize = value;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buffer = new PacketBuffer();
			if (maxConcurrentStreams >= 0)
			{
				buffer.WriteUInt16(MaxConcurrentStreamsId);
				buffer.WriteInt32(maxConcurrentStreams);
			}
			if (initialWindowSize >= 0)
			{
				buffer.WriteUInt16(InitialWindowSizeId);
				buffer.WriteInt32(initialWindowSize);
			}
			SetFrameType(SettingsFrameType);
			SetStreamId(0);
			SetPayload(buffer.ToArray());
			return base.Serialize();
		}
	}

	/// <summary>
	/// HTTP/2 WINDOW_UPDATE frame (type 8) for the whole connection: a 31-bit window size increment
	/// on stream 0.
	/// </summary>
	internal class ValueMessage : Http2Frame
	{
		private int increment;

		public void SetValue(int value)
		{
			increment = value;
		}

		public override byte[] Serialize()
		{
			PacketBuffer buffer = new PacketBuffer();
			buffer.WriteInt32(increment & 0x7FFFFFFF);
			SetFrameType(WindowUpdateFrameType);
			SetStreamId(0);
			SetPayload(buffer.ToArray());
			return base.Serialize();
		}
	}
}
