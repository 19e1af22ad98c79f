/*
 * Builds TLS handshake messages and sends them out as records. Every sender except
 * SendNewSessionTicketAsync starts from CreateMessageHeader with a handshake type and appends the
 * body fields. It then calls ProcessRecordAsync, which writes the record header, appends the bytes
 * to the handshakeMessages transcript and passes them to SendHandshakeMessageAsync with content
 * type 22. That method either gives the bytes directly to ProcessApplicationDataAsync or wraps
 * them in a record through SendEncryptedRecordAsync. SendFinishedAsync stores its verify data in
 * handshakeHash or verifyBuffer, and SendLegacyServerHelloAsync later reads both fields for
 * extension 65281.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using PdfSigning;

namespace PdfSigning { 
internal partial class ClientHandshake: IStreamBuffer
{
internal async Task SendEncryptedExtensionsAsync()
{TlsBuffer message;
message = CreateMessageHeader (8);
var extensions = new ExtensionList();
// Extension 42 is added, with an empty body, only when early data is enabled; otherwise the
// extension list is written empty.
if (earlyDataEnabled)
{extensions.AddExtension(new TlsExtension(42, SecurityProviderBase.EmptyBytes));
}
message.Append(extensions.WriteExtensions());
await ProcessRecordAsync(message);
RaiseStatus("Encrypted Extensions message sent");}

internal async Task SendClientKeyExchangeAsync()
{byte[] PreMasterSecret;
PreMasterSecret = CryptoEngine.GenerateRandomBytes(MasterSecretLength);
// The first two bytes of the random secret are overwritten with the version offered in the
// ClientHello (held in ClientVersion), high byte first; for example, 0x0303 gives 0x03 then 0x03.
PreMasterSecret[0] = (byte)(pendingContext.ClientVersion >> 8);
PreMasterSecret[1] = (byte)(pendingContext.ClientVersion & 0xFF);
TlsBuffer message;
message = CreateMessageHeader(16);
byte[] encryptedSecret;
encryptedSecret = pendingContext.RsaEncryptPremaster(PreMasterSecret);
// Only TLS 1.0 and later prefix the RSA ciphertext with its two-byte length; otherwise the
// ciphertext is appended without one.
if (pendingContext.IsTls10OrLater())
message.WriteUInt16(encryptedSecret.Length);
message.Append(encryptedSecret);
await ProcessRecordAsync (message);
RaiseStatus("ClientKeyExchange message with encrypted pre-master-secret sent");
// SetPreMasterSecret receives the array before ClearBytes is called on it, so these two calls must
// stay in this order.
SetPreMasterSecret(PreMasterSecret);
ClearBytes(PreMasterSecret);}

internal async Task SendFinishedAsync(TlsContext Parameters)
{var label = Parameters.GetFinishedLabel(true);
TlsBuffer message;
message = CreateMessageHeader(ChangeCipherSpecContentType);
// In strict mode the verify data goes to handshakeHash, otherwise to verifyBuffer;
// SendLegacyServerHelloAsync reads both fields later.
if(IsStrictMode())
{handshakeHash = ComputeVerifyData (Parameters, label, true);
message.Append(handshakeHash);
}
else
{verifyBuffer = ComputeVerifyData (Parameters, label, true);
message.Append(verifyBuffer);
}
await ProcessRecordAsync (message);
RaiseStatus("Finished message sent");}

internal async Task ProcessRecordAsync(TlsBuffer Message)
{WriteRecordHeader(Message);handshakeMessages.Append(Message.ToArray());
await SendHandshakeMessageAsync (22, pendingContext.ProtocolVersion, Message);
}

internal async Task SendHelloRetryRequestAsync(TlsContext Parameters, int CipherSuiteId, int SelectedGroup)
{TlsBuffer message;
{
message = CreateMessageHeader(2);
// 771 (0x0303) fills the fixed version field; the negotiated version is carried in extension 43
// below.
message.WriteUInt16(771);
message.Append(TlsConstants.HelloRetryRequestRandom);
message.WriteByte(Parameters.SessionId.Length);
message.Append(Parameters.SessionId);
message.WriteUInt16(CipherSuiteId);
message.WriteByte(Parameters.PrimaryHashContext.GetCompressionMethod());
var extensions = new TlsBuffer();
// Extensions are written as raw type, length and value: 51 carries the two-byte selected group and
// 43 the two-byte version, so each length is 2.
extensions.WriteUInt16(51);
extensions.WriteUInt16(2);
extensions.WriteUInt16(SelectedGroup);
extensions.WriteUInt16(43);
extensions.WriteUInt16(2);
extensions.WriteVersion(Parameters.ProtocolVersion);
message.WriteUInt16(extensions.GetLength());
message.Append(extensions.ToArray());
await ProcessRecordAsync (message);
}

RaiseStatus("HelloRetryRequest message sent");
Parameters.IsRenegotiating = true;}

internal async Task SendNewSessionTicketAsync(bool enabled)
{
{
// When enabled is false, nothing is built or sent.
if(enabled)
{TlsBuffer message;
message = CreateMessageHeader(4);
NewSessionTicket ticket;
ticket = new NewSessionTicket(true);
SessionTicketState ticketState;
// The ticket state holds version 772 (0x0304), the active suite id and the resumption master
// secret. Its Flags take MaxEarlyData, and the ticket's max early data size is set only when that
// value is above zero.
ticketState = new SessionTicketState(
	772,
	activeContext.PrimaryHashContext.Suite.GetId(),
	activeContext.ResumptionMasterSecret);
	ticketState.Flags = extensionFlags.MaxEarlyData;
ticket.Ticket = ticketState.EncryptTicket();
if(extensionFlags.MaxEarlyData > 0)
ticket.SetMaxEarlyDataSize(extensionFlags.MaxEarlyData);
message.Append(ticket.Serialize());
// This sender writes the record header itself and calls SendHandshakeMessageAsync directly, so the
// ticket is not appended to handshakeMessages.
WriteRecordHeader(message);
await SendHandshakeMessageAsync (22, pendingContext.ProtocolVersion, message);
RaiseStatus("NewSessionTicket message sent");
}
}
}

internal async Task SendHandshakeMessageAsync(Byte AlertLevel, Int16 AlertDescription, TlsBuffer Message)
{if(extraExtensionEnabled)
{await ProcessApplicationDataAsync (Message);
if(resumeSession)
TraceRecord(Message, null, true);
}
else
{await SendEncryptedRecordAsync(AlertLevel, AlertDescription, Message.GetBuffer(), 0, Message.GetLength());
}}

internal async Task SendEncryptedRecordAsync(Byte RecordType, Int16 RecordVersion, byte[] Data, Int32 Offset, Int32 Length)
{
// With useServerKeys set, the record version is forced to 771 whatever the caller passed.
if (useServerKeys) RecordVersion = 771;
TlsBuffer Record = CreateHandshakeMessage(RecordType, RecordVersion);
Record.WriteUInt16(Length);
Record.Write(Data, Offset, Length);

// Once activeContext exists and HasSecondaryHashBuilt returns true, the record is completed and
// handed to ProcessHandshakeMessageAsync; before that it is delivered as plain bytes.
if (activeContext != null && activeContext.HasSecondaryHashBuilt())
{
	Record.Complete();
	await ProcessHandshakeMessageAsync(Record);
}
else
{
	await ProcessApplicationDataAsync (Record);
	if(resumeSession)
		TraceRecord (Record, null, true);
}
}

internal async Task ProcessApplicationDataAsync(TlsBuffer Message)
{byte[] buffer;
Int32 length;
buffer = Message.GetBuffer();
length = Message.GetLength();
// receiveBuffer takes precedence over handshakeListener; if both are null, the bytes are written
// nowhere.
if (this.receiveBuffer != null)
this.receiveBuffer.Write(buffer, 0, length);
else if (this.handshakeListener != null)
await handshakeListener.WriteAsync(buffer, 0, length, 1, length);}

internal async Task SendServerKeyExchangeAsync()
{var rsaParameters = TlsContext.GetCachedRsaParameters();
var modulus = TlsContext.StripLeadingZero(rsaParameters.Modulus);
var exponent = TlsContext.StripLeadingZero(rsaParameters.Exponent);
pendingContext.SetRsaParameters(rsaParameters);
TlsBuffer keyParameters;
// Capacity is both values plus two two-byte length prefixes; for example, a 256-byte modulus and a
// 3-byte exponent give 256 + 3 + 4 = 263.
keyParameters = new TlsBuffer(modulus.Length + exponent.Length + 2 + 2);
keyParameters.WriteUInt16(modulus.Length);
keyParameters.Append(modulus);
keyParameters.WriteUInt16(exponent.Length);
keyParameters.Append(exponent);

var parameterBytes = keyParameters.ToArray();
TlsBuffer message;
message = CreateMessageHeader(ProtocolFlagsLow);
message.Append(parameterBytes);
// The signature covers only the serialized key parameters and follows them with its own two-byte
// length.
var signature = ComputeLabeledSecret(parameterBytes, "MD5SHA1");

message.WriteUInt16(signature.Length);
message.Append(signature);
await ProcessRecordAsync (message);
RaiseStatus("ServerKeyExchange message with ephemeral RSA keys sent");
proxyPassword = FormatKeyLogLabel (pendingContext.LocalCertificate, "MD5SHA1", false);
}

internal async Task SendServerHelloAsync(TlsContext Parameters)
{TlsBuffer Message;
{
Message = CreateMessageHeader(2);
var serverHello = new ServerHello();
serverHello.Version = 771;
serverHello.Random = Parameters.ServerRandom;
serverHello.SessionId = Parameters.SessionId;
serverHello.CipherSuite = Parameters.PrimaryHashContext.Suite.GetId();
var keyShare = new TlsExtension();
keyShare.SetKeyShare(Parameters.Session.GetGroup(), Parameters.Session.GetPublicKey());
serverHello.Extensions.AddExtension(keyShare);
var supportedVersion = new TlsExtension();
supportedVersion.SetSelectedVersion(Parameters.ProtocolVersion);
serverHello.Extensions.AddExtension(supportedVersion);
// The pre_shared_key extension, carrying index lastRecordSequence, is added only when that value
// is zero or more.
if(lastRecordSequence >= 0)
{
	var preSharedKey = new TlsExtension();
	preSharedKey.SetPreSharedKeyIndex(lastRecordSequence);
	serverHello.Extensions.AddExtension(preSharedKey);
}
Message.Append(serverHello.Serialize());
await ProcessRecordAsync (Message);
}

if(debugEnabled)
WriteHexDump ("ServerHello", Message.ToArray());
RaiseStatus("ServerHello message sent");}

internal async Task SendLegacyServerHelloAsync(TlsContext Parameters)
{TlsBuffer Message;
{
Message = CreateMessageHeader(2);
Message.WriteVersion(Parameters.ProtocolVersion);
Message.Append(Parameters.ServerRandom);
Message.WriteByte(Parameters.SessionId.Length);
Message.Append(Parameters.SessionId);
var suiteId = Parameters.PrimaryHashContext.Suite.GetId();
Message.WriteUInt16(suiteId);
var extensions = new TlsBuffer();
Message.WriteByte(Parameters.PrimaryHashContext.GetCompressionMethod());

// Extension 11 is added only for ECDH cipher suites and lists each EcPointFormats byte.
if (CipherSuite.IsEcdhCipherId(suiteId))
{
	var pointFormats = new TlsBuffer();
	for (int i = 0; i < EcPointFormats.Length; i++)
	{
		pointFormats.WriteByte(EcPointFormats[i]);
	}
	WriteHandshakeHeader(extensions, 11, pointFormats.ToArray(), 1);
}

if (isFinished)
{
	// Extension 65281 carries handshakeHash followed by verifyBuffer, or an empty body when
	// handshakeHash has length zero.
	WriteHandshakeHeader(extensions, 65281, (handshakeHash.Length == 0) ? SecurityProviderBase.EmptyBytes : StringUtil.Concat(handshakeHash, verifyBuffer), 1);
}

if (extendedMasterRequested)
{
	// The four bytes are the two-byte extension type 0x0017 followed by a two-byte length of zero.
	extensions.Append(new byte[] { 0, 0x17, 0, 0 });
}

var extensionsLength = extensions.GetLength();
// When no extension was added, both the length field and the block are left out, so the message
// ends after the compression method.
if (extensionsLength > 0)
{
	Message.WriteUInt16(extensionsLength);
	Message.Append(extensions.ToArray());
}
await ProcessRecordAsync (Message);
}

if(debugEnabled)
WriteHexDump ("ServerHello", Message.ToArray());
RaiseStatus("ServerHello message sent");}

}
}
