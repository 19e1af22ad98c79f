using System;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// DNS queries through the Windows resolver (dnsapi.dll). Each record found is handed to a
	/// DNSEntryCallback with its fields as strings, in the order of the record type's fields (for MX:
	/// preference, exchange).
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal static class CDNSAPIDLL
	{
		private const string DnsApiLibrary = "dnsapi.dll";

		/// <summary>
		/// Receives one record: section is "answer", "authority" or "additional"; response is the
		/// resolver's status text and reason its detail, empty when the query succeeded.
		/// </summary>
		internal delegate void DNSEntryCallback(string name, int ttl, int type, int cls, string section, string response, string reason, ArrayList data);

		[DllImport(DnsApiLibrary, EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
		private static extern int DnsQuery(string name, short type, int options, IntPtr extra, out IntPtr results, IntPtr reserved);

		[DllImport(DnsApiLibrary, EntryPoint = "DnsRecordListFree")]
		private static extern void DnsRecordListFree(IntPtr recordList, int freeType);

		[DllImport(DnsApiLibrary, EntryPoint = "DnsFlushResolverCache")]
		private static extern bool NativeDnsFlushResolverCache();

		[DllImport(DnsApiLibrary, EntryPoint = "DnsGetCacheDataTable")]
		private static extern bool NativeDnsGetCacheDataTable(out IntPtr entries);

		private const int QueryStandard = 0;
		private const int QueryNoWireQuery = 0x10;
		private const int FreeRecordList = 1;
		private const int ErrorNameDoesNotExist = 9003;
		private const int InfoNoRecords = 9501;

		/// <summary>
		/// Queries name for records of type (1 A, 5 CNAME, 15 MX, ...) and reports each record.
		/// </summary>
		internal static void GetDNSRecords(string name, int type, DNSEntryCallback callback)
		{
			Query(name, type, QueryStandard, callback);
		}

		/// <summary>
		/// Reports the records held in the resolver's cache and returns the cached names, separated
		/// by ';'.
		/// </summary>
		internal static string DnsGetCacheDataTable(DNSEntryCallback callback)
		{
			IntPtr entries;
			if (!NativeDnsGetCacheDataTable(out entries))
			{
				throw new NSSystemException("Cannot read the DNS cache: " + NSSystem.FormatLastError());
			}
			StringBuilder names = new StringBuilder();
			try
			{
				// DNS_CACHE_ENTRY: next, name, type, data length, flags.
				for (IntPtr entry = entries; entry != IntPtr.Zero; entry = Marshal.ReadIntPtr(entry, 0))
				{
					string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(entry, IntPtr.Size));
					int type = (ushort)Marshal.ReadInt16(entry, 2 * IntPtr.Size);
					if (names.Length > 0)
					{
						names.Append(';');
					}
					names.Append(name);
					try
					{
						Query(name, type, QueryNoWireQuery, callback);
					}
					catch (NSSystemException)
					{
						// A cached negative answer has no records to report.
					}
				}
			}
			finally
			{
				if (entries != IntPtr.Zero)
				{
					DnsRecordListFree(entries, FreeRecordList);
				}
			}
			return names.ToString();
		}

		internal static bool DnsFlushResolverCache()
		{
			return NativeDnsFlushResolverCache();
		}

		private static void Query(string name, int type, int options, DNSEntryCallback callback)
		{
			IntPtr results;
			int status = DnsQuery(name, (short)type, options, IntPtr.Zero, out results, IntPtr.Zero);
			if (status == ErrorNameDoesNotExist || status == InfoNoRecords)
			{
				return;
			}
			if (status != 0)
			{
				throw new NSSystemException("DNS query failed: " + NSSystem.FormatMessage(status));
			}
			try
			{
				for (IntPtr record = results; record != IntPtr.Zero; record = Marshal.ReadIntPtr(record, 0))
				{
					ReportRecord(record, callback);
				}
			}
			finally
			{
				DnsRecordListFree(results, FreeRecordList);
			}
		}

		/// <summary>
		/// Reads one DNS_RECORD: next, name, type, data length, flags (the section in the low two
		/// bits), TTL, a reserved word, then the type's data.
		/// </summary>
		private static void ReportRecord(IntPtr record, DNSEntryCallback callback)
		{
			int ptr = IntPtr.Size;
			string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(record, ptr));
			int type = (ushort)Marshal.ReadInt16(record, 2 * ptr);
			int dataLength = (ushort)Marshal.ReadInt16(record, 2 * ptr + 2);
			int flags = Marshal.ReadInt32(record, 2 * ptr + 4);
			int ttl = Marshal.ReadInt32(record, 2 * ptr + 8);
			IntPtr data = new IntPtr(record.ToInt64() + 2 * ptr + 16);
			string section;
			switch (flags & 3)
			{
				case 1: section = "answer"; break;
				case 2: section = "authority"; break;
				case 3: section = "additional"; break;
				// Question entries are not records.
				default: return;
			}
			// Class IN: the resolver API serves the Internet class only.
			callback(name, ttl, type, 1, section, "", "", ReadData(type, data, dataLength));
		}

		private static ArrayList ReadData(int type, IntPtr data, int dataLength)
		{
			ArrayList values = new ArrayList();
			int ptr = IntPtr.Size;
			switch (type)
			{
				case 1: // A
					values.Add(new IPAddress(ReadBytes(data, 4)).ToString());
					break;
				case 28: // AAAA
					values.Add(new IPAddress(ReadBytes(data, 16)).ToString());
					break;
				case 2: case 3: case 4: case 5: case 7: case 8: case 9: case 12: case 39: // one name
					values.Add(ReadName(data, 0));
					break;
				case 6: // SOA: primary server, administrator, serial, refresh, retry, expire, minimum
					values.Add(ReadName(data, 0));
					values.Add(ReadName(data, ptr));
					for (int i = 0; i < 5; i++)
					{
						values.Add(((uint)Marshal.ReadInt32(data, 2 * ptr + 4 * i)).ToString());
					}
					break;
				case 14: case 17: // MINFO, RP: two names
					values.Add(ReadName(data, 0));
					values.Add(ReadName(data, ptr));
					break;
				case 15: case 18: case 21: // MX, AFSDB, RT: preference, then the name
					values.Add(((ushort)Marshal.ReadInt16(data, ptr)).ToString());
					values.Add(ReadName(data, 0));
					break;
				case 13: case 16: case 19: case 20: // HINFO, TXT, X25, ISDN: a string count, then the strings
					int count = Marshal.ReadInt32(data, 0);
					for (int i = 0; i < count; i++)
					{
						values.Add(ReadName(data, ptr + i * ptr));
					}
					break;
				case 33: // SRV: priority, weight, port, target
					values.Add(((ushort)Marshal.ReadInt16(data, ptr)).ToString());
					values.Add(((ushort)Marshal.ReadInt16(data, ptr + 2)).ToString());
					values.Add(((ushort)Marshal.ReadInt16(data, ptr + 4)).ToString());
					values.Add(ReadName(data, 0));
					break;
				default: // the raw data in hex
					StringBuilder hex = new StringBuilder();
					foreach (byte b in ReadBytes(data, dataLength))
					{
						hex.Append(b.ToString("X2"));
					}
					values.Add(hex.ToString());
					break;
			}
			return values;
		}

		private static string ReadName(IntPtr data, int offset)
		{
			IntPtr text = Marshal.ReadIntPtr(data, offset);
			return text == IntPtr.Zero ? "" : Marshal.PtrToStringUni(text);
		}

		private static byte[] ReadBytes(IntPtr data, int length)
		{
			byte[] bytes = new byte[length];
			Marshal.Copy(data, bytes, 0, length);
			return bytes;
		}
	}
} // end of namespace nsoftware.Sys.Internal.Public
