/*
 * Two ConnectionManager subclasses exchange records prefixed with a two-byte length, pass each
 * complete record to a DnsQueryClient through its SendDataAsync, and then close the connection.
 * SslControlProxy sends one prefixed record and then rebuilds the reply, even when the reply
 * arrives across several reads. DnsSocketTransport connects or reconnects to the client's server
 * host and port before each write, and buffers incoming bytes under a host:port key until a full
 * record is present. Status and certificate events go to the client or, when one was supplied, to
 * an IDocumentOperations.
 */
using System.Collections;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace PdfSigning {
	internal class SslControlProxy : ConnectionManager {
		private DnsQueryClient client;
		private int recordLength;
		private int headerBytesRead;
		private System.IO.MemoryStream received = new System.IO.MemoryStream();
		public SslControlProxy(object obj, DnsQueryClient client) : base(null, obj) {
			this.client = client;
			recordLength = 0;
			headerBytesRead = 0;
		}
		/// <summary>
		/// Resets the header count, the expected length and the reply stream before sending, so the
		/// reply is parsed as a new record; the length is written high byte first, so a 300-byte
		/// payload gets the prefix 0x01, 0x2C.
		/// </summary>
		public async Task SendRecord(byte[] payload) {
			recordLength = 0;
			headerBytesRead = 0;
			received.SetLength(0);
			ByteBuffer buffer = new ByteBuffer();
			buffer.AppendByte((byte)(payload.Length >> 8 & 255));
			buffer.AppendByte((byte)(payload.Length & 255));
			buffer.AppendAll(payload);
			await SendBytesAsync2(buffer.ToByteArray());
		}
		public override Task OnStatusAsync(int statusCode, string description) {
			return Task.CompletedTask;
		}
		public void LogEvent(string host, int port, string message) {
		}
		public override void FireSSLStatus(string message) {
		}
		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
		}
		public override async Task SendDataAsync(byte[] data, bool eol) {
			// Read the two-byte length header of the record first.
			int offset = 0;
			// headerBytesRead persists between calls, so a header split across two reads still
			// decodes. For the bytes 0x01 and 0x2C, the first is shifted by 8 to give 256 and the
			// second adds 44, so recordLength is 300.
			for (; headerBytesRead < 2 && offset < data.Length; offset++) {
				headerBytesRead = headerBytesRead + 1;
				recordLength = recordLength | (255 & data[offset]) << 8 * (2 - headerBytesRead);
			}
			// Stops when the header is still incomplete or the chunk held nothing but header
			// bytes; the next call then skips the loop and treats all of its data as payload.
			if (headerBytesRead != 2 || offset >= data.Length) {
				return;
			}
			if (offset > 0) {
				byte[] rest = new byte[data.Length - offset];
				CoreUtilities.CopyBytes(data, offset, rest, 0, rest.Length);
				data = rest;
			}
			// The chunks are collected, so a record split across reads reaches the client whole.
			received.Write(data, 0, data.Length);
			// recordLength counts down the payload still expected; the record is passed on and the
			// connection closes once it reaches zero or below.
			recordLength = recordLength - data.Length;
			if (recordLength > 0) {
				return;
			}
			await client.SendDataAsync(received.ToArray(), GetRemoteHost(), GetRemotePort());
			// The record has already reached the client, so a PdfException raised while closing is
			// ignored.
			try {
				await CloseCoreAsync(false, false);
			} catch (PdfException) {
			}
		}
		public override Task ProcessStatusAsync(int statusCode, string description) {
			return Task.CompletedTask;
		}
		public override void OnStatusMessage(int indType, string inData) {
			client.NotifyStatus(indType, inData);
		}
		public override Task ShutdownAsync2() {
			return Task.CompletedTask;
		}
	}

	internal class DnsSocketTransport : ConnectionManager, IAsyncFlags {
		private DnsQueryClient client;
		private IDocumentOperations operations;
		private bool active;
		private Hashtable records = new Hashtable();
		public DnsSocketTransport(object implementation, object obj, DnsQueryClient client) : base(null, obj) {
			this.client = client;
			if (implementation is IDocumentOperations) {
				operations = (IDocumentOperations)implementation;
			}
			if (this.client.GetTransportMode() == 2) {
				SetModeEnabled(true);
			}
		}
		public bool IsOpen() {
			return active;
		}
		/// <summary>
		/// Enabling a control that is already active throws. Every call applies the client's
		/// timeout and discards any partly buffered records.
		/// </summary>
		public void SetOpen(bool enable) {
			if (IsOpen() & enable) {
				throw new PdfException(104, "Control is already Active.");
			}
			SetFlowLimit(client.GetTimeout());
			active = enable;
			records = new Hashtable();
		}
		public async Task WriteAsyncBytes(byte[] data) {
			if (data == null || data.Length == 0) {
				return;
			}
			int length = data.Length;
			string host = client.GetServerName();
			int port = client.GetServerPort();
			// Prefix the data with its two-byte length.
			byte[] prefix = StringUtil.ToBigEndianBytes(length, 2);
			data = StringUtil.ConcatBytes(prefix, data);
			length += 2;
			await ConnectAsync(0);
			// A live connection to a different host or port is taken down, retargeted and brought
			// up again; with no connection, both local and remote endpoints are set from the
			// client first.
			if (IsConnected()) {
				if (!(GetRemoteHost().Equals(host) && GetRemotePort() == port)) {
					await SetActiveAsync(false);
					SetRemoteHost(host);
					SetRemotePort(port);
					await SetActiveAsync(true);
				}
			} else {
				SetLocalHost(client.GetLocalHost());
				SetLocalPort(client.GetLocalPort());
				SetRemoteHost(host);
				SetRemotePort(port);
				await SetActiveAsync(true);
			}
			await SendRangeAsync2(data, 0, length);
		}
		/// <summary>
		/// A flow limit of 60 applies only while ShutdownAsync runs, and the client's timeout is
		/// restored afterwards.
		/// </summary>
		private async Task SetActiveAsync(bool enable) {
			SetFlowLimit(60);
			await ShutdownAsync(enable);
			SetFlowLimit(client.GetTimeout());
		}
		private async Task SendCachedRecordAsync(byte[] data, string host, int port) {
			string key = host + ":" + port.ToString();
			ByteBuffer buffer = null;
			// Each remote host:port has its own buffer, so partial records from different peers
			// are not mixed.
			if (!records.ContainsKey(key)) {
				buffer = new ByteBuffer();
				CoreUtilities.SyncSet(records, key, buffer);
			} else {
				buffer = (ByteBuffer)CoreUtilities.SyncGet(records, key);
			}
			buffer.AppendAll(data);
			// The first two buffered bytes give the record length. The buffer must hold that many
			// bytes plus the two-byte prefix before anything is passed on.
			int length = StringUtil.BytesToInt(buffer.ToByteArray(), 0, 2);
			// With the buffered bytes 0x00, 0x05 and three more bytes, the size is 5, which is
			// less than 7, so nothing is sent; once two more bytes arrive, the bytes from offset 2
			// go to the client and the first 7 are removed.
			if (buffer.Size() < length + 2) {
				return;
			}
			await client.SendDataAsync(buffer.GetFrom(2), host, port);
			buffer.Remove(0, length + 2);
			try {
				await CloseCoreAsync(false, false);
			} catch (PdfException) {
			}
		}
		public override async Task SendDataAsync(byte[] data, bool eol) {
			await SendCachedRecordAsync(data, GetRemoteHost(), GetRemotePort());
		}
		/// <summary>
		/// Status messages are dropped when no IDocumentOperations was supplied.
		/// </summary>
		public override void OnStatusMessage(int indType, string inData) {
			if (operations != null) {
				operations.AddPage(indType, inData);
			}
		}
		public override void FireSSLStatus(string message) {
			if (operations != null) {
				operations.ImportForm(GetRemoteHostIP(), GetRemotePort(), message);
			}
		}
		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (operations != null) {
				operations.ExportForm(GetRemoteHost(), GetRemotePort(), certEncoded, certSubject, certIssuer, status, accept);
			}
		}
		public void Open() {
			base._WNg();
		}
		public async Task OpenAsync() {
			await base._qRh();
		}
		public async Task CloseAsync3() {
			await base._D1d();
		}
	}
}
