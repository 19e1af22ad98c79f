/*
 * Splits outgoing application data into records of at most MaxRecordSize, waiting for the
 * handshake before each one, and passes sent or received bytes to handshakeListener when one is
 * set. Incoming handshake bytes are split into messages by their 24-bit length, and an incomplete
 * trailing message is kept in pendingBytes. Received data the listener does not take is kept in
 * pendingAppData for the next call. Alerts close the connection, fail it, or only raise a status.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{

internal partial class ClientHandshake : IStreamBuffer
{
private async Task SendApplicationDataAsync(byte[] Buffer, int Offset, int Position, int ContentType)
{
// Position is used as a byte count, not an index; for example, 40000 bytes with a MaxRecordSize of
// 16384 go out as 16384, 16384 and 7232.
int remaining = Position;
while (remaining > 0)
{
int chunkSize = Math.Min(MaxRecordSize, remaining);

// Before each chunk, server handshake messages are read until the handshake completes or a
// shutdown is pending.
while (IsHandshakeIncomplete() && !shutdownPending)
{
await ReadServerHelloAsync().ConfigureAwait(false);
}

await SendEncryptedRecordAsync(23, activeContext.ProtocolVersion, Buffer, Offset, chunkSize).ConfigureAwait(false);

// Content type 2 passes a copy of each sent chunk to the listener, while type 3 passes null
// instead.
if (ContentType == 2 && handshakeListener != null)
{
byte[] chunk = StringUtil.CopyRange(Buffer, Offset, chunkSize);
handshakeListener.UpdateHash(chunk);
}
else if (ContentType == 3 && handshakeListener != null) handshakeListener.UpdateHash(null);

Offset += chunkSize;
remaining -= chunkSize;
}
}

private async Task ProcessAlertAsync(TlsBuffer Reader)
{
var level = Reader.ReadByte();
var description = Reader.ReadByte();
var alertName = TlsConstants.GetAlertName(description);
// Description 0 closes the connection; unless the state already equals
// ChangeCipherSpecContentType, a new handshake is then tried, and any PdfException it throws is
// swallowed.
if (description == 0)
{
await CloseAsync().ConfigureAwait(false);
RaiseStatus("Received ALERT_CLOSE_NOTIFY, closing SSL connection");

if (handshakeState != ChangeCipherSpecContentType)
{
try
{
await StartHandshakeAsync().ConfigureAwait(false);
}
catch (PdfException) { }
}

handshakeState = ChangeCipherSpecContentType;
}
else if (level == 2)
{
// Only level 2 alerts with a nonzero description are fatal; any other level just raises a warning
// status.
await HandleExceptionAsync(new PdfException(AlertCodeInternal, "Received fatal alert: " + alertName)).ConfigureAwait(false);
}
else
{
RaiseStatus("Warning Alert: " + alertName);
}
}

private async Task FinishEarlyDataAsync()
{
// The call fails unless the state equals PrintableMinimum, and the primary hash context is rekeyed
// before Activate.
if (handshakeState != PrintableMinimum) await LogAndFailAsync("EndOfEarlyData").ConfigureAwait(false);

handshakeState = 8;
activeContext.PrimaryHashContext.SetCipherSuite(activeContext.PrimaryHashContext.Transform.GetId());
activeContext.UpdateSecondaryHash(activeContext.ClientHandshakeKey, activeContext.ClientHandshakeIv);
activeContext.PrimaryHashContext.UpdateData(activeContext.ClientHandshakeIv);
activeContext.PrimaryHashContext.UpdateMac(activeContext.ClientFinishedKey);
activeContext.PrimaryHashContext.Activate();
}

private async Task AppendReceivedDataAsync(TlsBuffer Source, int Length)
{
if (handshakeListener != null)
{
int readCount = 0;
var sourceOffset = Source.GetPosition();
var sourceBytes = Source.GetRawData();

// Leftover bytes from an earlier call are offered first. If they are still not all taken, the new
// data is queued behind them without being offered, which keeps the bytes in order.
if (pendingAppData != null)
{
readCount += await ReadBytesAsync(pendingAppData, 0, pendingAppData.Length).ConfigureAwait(false);
if (readCount < pendingAppData.Length)
{
var combined = new TlsBuffer(pendingAppData.Length - readCount + Length);
combined.WriteRange(pendingAppData, readCount, pendingAppData.Length - readCount);
combined.WriteRange(sourceBytes, sourceOffset, Length);
pendingAppData = combined.GetRawData();
return;
}
}

readCount = await ReadBytesAsync(sourceBytes, sourceOffset, Length).ConfigureAwait(false);
// For example, with Length 100 and 60 bytes taken, the last 40 bytes are kept.
if (readCount < Length) pendingAppData = StringUtil.CopyRange(sourceBytes, sourceOffset + readCount, Length - readCount);
else pendingAppData = null;
}
}

private async Task<int> ReadBytesAsync(byte[] Data, int Offset, int Count)
{
if (handshakeListener != null)
{
// Returns how many bytes the listener took; without a listener, all Count bytes are treated as
// taken.
return await handshakeListener.ComputeHashSliceAsync(Data, Offset, Count).ConfigureAwait(false);
}
else return Count;
}

private async Task ReadHandshakeMessagesAsync(TlsBuffer Reader, int Remaining)
{
while (Remaining > 0)
{
int messageStart = Reader.GetPosition();
// The length sits after a one-byte type, so the whole message spans length plus 4 bytes; for
// example, a length of 36 means 40 bytes.
int length = Reader.GetInt24(messageStart + 1);
int bodyLength = length + 4;
if (bodyLength == Remaining)
{
// When the message fills exactly what remains, the reader itself is passed on without copying.
await HandleMessageAsync(Reader).ConfigureAwait(false);
pendingBytes = null;
Remaining -= bodyLength;
}
else if (bodyLength < Remaining)
{
var message = new TlsBuffer(Reader.ReadBytes(bodyLength));
await HandleMessageAsync(message).ConfigureAwait(false);
pendingBytes = null;
Remaining -= bodyLength;
}
else
{
// A message longer than what remains is saved from its start, and the loop ends.
pendingBytes = Reader.GetBytesFrom(messageStart);
Remaining = 0;
}
}
}

}

}
