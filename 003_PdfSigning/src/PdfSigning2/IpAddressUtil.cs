namespace PdfSigning2
{
	/// <summary>Parsing of textual IPv4/IPv6 addresses for encoding as iPAddress names.</summary>
	internal static class IpAddressUtil
	{
		/// <summary>Throws IpAddressFormatException when the text is not an IP address.</summary>
		public static System.Net.IPAddress Parse(string address)
		{
			System.Net.IPAddress result;
			if (address == null || !System.Net.IPAddress.TryParse(address.Trim(), out result))
			{
				throw new IpAddressFormatException("Invalid IP address: " + address);
			}
			return result;
		}

		/// <summary>The address in network byte order: 4 bytes for IPv4, 16 for IPv6.</summary>
		public static byte[] GetAddressBytes(System.Net.IPAddress address)
		{
			return address.GetAddressBytes();
		}
	}

	/// <summary>Thrown by IpAddressUtil.Parse for text that is not an IP address.</summary>
	internal class IpAddressFormatException : System.FormatException
	{
		public IpAddressFormatException(string message) : base(message)
		{
		}
	}
}
