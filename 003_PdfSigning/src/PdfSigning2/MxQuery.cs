using System;
using System.Collections.Generic;
using App.CertificateStorage;

namespace PdfSigning2 {
internal class MxQuery : SslConnectionRelay {

public const int BusyErrorCode = 530;
private const int DnsPort = 53;

private int activeRequestId;
private IFieldValueListener listener;
private string mailServer = "";
private string queryName = "";
/// <summary>Request Id for a query.</summary>
protected internal int nextRequestId = 1;
private string statusText = "";

/**************************************************************************
Constructor
**************************************************************************/
public MxQuery(object owner, object context): base(owner, context) {
  if (owner is IFieldValueListener ) {
    listener = (IFieldValueListener )owner;
  }
  Initialize();
}

public override void Reset() {
  Initialize();
}

/**************************************************************************
******************************* Initialize ********************************
This method is used to Initialize the object.
**************************************************************************/
private void Initialize() {
  mailServer = "";
  queryName = "";
  nextRequestId = 1;
  activeRequestId = 0;
  statusText = "";

  SetTimeout(60);

  try {
    SetPort(DnsPort);

    // The system and registry lookups are skipped on Mono; failures while setting up are swallowed
    // so construction still succeeds.
    if (System.Type.GetType ("Mono.Runtime") == null) {
      if (!UseSystemDnsServer()) {
        if (!ReadServerFromRegistry ("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters")) {
          // The second key is read only when the first gives no server.
          ReadServerFromRegistry ("System\\CurrentControlSet\\Services\\VxD\\MSTCP");
        }
      }
    }
  } catch (EngineException ) {
  }
}

private bool ReadServerFromRegistry(string keyPath) {
  if (PdfConstants.RunningOnWindows()) {
    string servers = DnsHelper.ReadRegistryDnsServer (keyPath);
    if (servers.Length > 0) {
      // The registry value may list several servers split by spaces or commas; only the first is
      // used.
      string[] parts = servers.Split(new char[] {' ', ','});
      SetServer (parts[0]);
      return true;
    }
  }

  return false;
}

private bool UseSystemDnsServer() {
  if (PdfConstants.RunningOnWindows()) {
    string server = DnsHelper.GetSystemDnsServer ();
    if (server != null) {
      SetServer (server);
      return true;
    }
  }

  return false;
}

/**************************************************************************
****************************** SendQuery **********************************
This method is used to query the DNS server for the mail exchangers
(MX records) of a given name.
**************************************************************************/
/// <summary>
/// Perform a DNS query for the mail exchangers of a name.
/// </summary>
/// <param name="name">This is the name to look up</param>
public void SendQuery(string name) {
  lock(SyncRoot) {
    // An empty or null name acts as a cancel: it clears state and calls SetActive(false), and any
    // EngineException from that is ignored.
    if (name == null || name.Length == 0) {
      mailServer = "";
      statusText = "";
      activeRequestId = 0;
      try {
        SetActive(false);
      } catch (EngineException) { return; }
      return;
    }

    // Only one query at a time; a second call while one is pending fails with BusyErrorCode.
    if (activeRequestId != 0) {
      throw new EngineException (BusyErrorCode, "Busy performing current action.");
    }
    // activeRequestId is only set when the timeout (TimeoutCount) is above zero; otherwise it stays 0 and the wait loop
    // below returns at once without waiting for an answer.
    if (TimeoutCount > 0) {
      activeRequestId = nextRequestId;
    }
    mailServer = "";
    statusText = "";
    queryName = name;
  }

  //Now establish the message
  byte[] nameBytes = StringHelper.GetBytes(name);

  // Only the part after the last '@' is looked up; with no '@' LastIndexOf returns -1 and start
  // becomes 0, so the whole name is used.
  int start = name.LastIndexOf('@') + 1;

  byte[] packet = new byte[13 + name.Length - start + 5];
  
  int pos = 0;
  packet[pos++] = (byte)(nextRequestId >> 8);         // ID (2 bytes)
  packet[pos++] = (byte)(nextRequestId & 255);        //
  packet[pos++] = 1;                         // set the RD (recursion desired) bit to 1 indicating
  packet[pos++] = 0;                         // recusion is desired.
  packet[pos++] = 0;                         // QDCOUNT (1)
  packet[pos++] = 1;                         //
  packet[pos++] = 0;                         // ANCOUNT (0)
  packet[pos++] = 0;                         //
  packet[pos++] = 0;                         // NSCOUNT (0)
  packet[pos++] = 0;                         //
  packet[pos++] = 0;                         // ARCOUNT (0)
  packet[pos++] = 0;                         //

  int labelLength;
  int dot;
  do {
    dot = name.IndexOf('.', start);
    if (dot == -1) {
      labelLength = name.Length - start;
    } else {
      labelLength = dot - start;
    }
    packet[pos++] = (byte)labelLength;
    ArrayUtil.CopyElements (nameBytes, start, packet, pos, labelLength);
    pos += labelLength;
    start = dot + 1;
  } while (dot != -1);
  packet[pos++] = 0;
  packet[pos++] = 0;      // QTYPE (MX)
  packet[pos++] = 15;     //
  packet[pos++] = 0;      // QCLASS (IN)
  packet[pos++] = 1;

  nextRequestId++;
  // Ids stay in 1..0x7FFF, the same range SetRequestId accepts; 0 is skipped because
  // activeRequestId 0 means no query is pending.
  nextRequestId &= 0x7FFF;
  if (nextRequestId == 0) {
    nextRequestId++;
  }

  try {
    long startTime = ArrayUtil.CurrentTimeMillis();

    if (!IsActive()) {
      SetActive(true);
    }
    SendData(packet);
    lock(SyncRoot) {
      while (IsActive() && activeRequestId != 0) {
        // Milliseconds left come from the start time plus the timeout in milliseconds; a value of zero or less
        // ends the wait with error 201.
        int remaining = (int)(startTime + TimeoutCount * MillisecondsPerUnit - ArrayUtil.CurrentTimeMillis());
        if (remaining <= 0) {
          throw new EngineException (201, "Timeout.");
        }
        WaitMilliseconds(remaining);
      }
    }
  } finally {
    // Cleared in finally so a timeout or send failure never leaves the component reporting busy
    // for the next SendQuery.
    lock(SyncRoot) {
      activeRequestId = 0;
    }
  }
}

internal override void Cancel() {
  SendQuery(null);
}

/// <summary>Port of the DNS server used for queries.</summary>
public int GetPort() {
  return GetRemotePort();
}

/// <summary>Set the port of the DNS server used for queries.</summary>
/// <param name="port">This is the port number of the DNS server.</param>
public void SetPort(int port) {
  SetRemotePort(port);
}

/// <summary>Address of DNS server used for queries.</summary>
public string GetServer() {
  return GetPeerHost();
}

/// <summary>Address of DNS server used for queries.</summary>
/// <param name="server">This is the host of the DNS server</param>
public virtual void SetServer (string server) {
  SetPeerHost(server);
}

/// <summary>Text of the query being made.  This is available in case you want to log errors, et cetera.</summary>
public string GetQueryName() {
  return queryName;
}

/// <summary>Indicates whether no query is pending.</summary>
public bool IsIdle() {
  return activeRequestId == 0;
}

/// <summary>Mail server with the lowest preference found by the last query.</summary>
public string GetMailServer() {
  return mailServer;
}

/// <summary>Request Id for a query.</summary>
public int GetRequestId() {
  lock(SyncRoot) {
    return nextRequestId;
  }
}

/// <summary>Request Id for a query.</summary>
public void SetRequestId (int requestId) {
  lock(SyncRoot) {
    if (requestId < 1 || requestId > 0x7fff) {
      throw new EngineException(202, "RequestId out of range.");
    }
    nextRequestId = requestId;
  }
}

public virtual string GetStatusText() {   //Returns the status of the last response from the DNS server.
  return statusText;
}

//
// Reads a (possibly compressed) domain name into the builder and
// returns the offset just past the name.
//
private int ReadName(byte[] data, int offset, TextBuilder builder) {
  if (offset >= data.Length) {
    return data.Length;
  }
  int resumeOffset = 0;
  int jumps = 0;

  // Top two bits set mark a two-byte pointer whose low 14 bits are an offset into the packet.
  while (data[offset] != 0) {
    if ((data[offset] & 0xC0) > 0) {    // compressed string.
      // Counting jumps against the packet length stops pointer loops; a pointer cut off at the end
      // also stops parsing.
      if (offset + 2 > data.Length || ++jumps > data.Length) {
        return data.Length;
      }
      // Only the first pointer sets the return point, so the caller resumes just past the name as
      // it appears in place, not past the target of the jump.
      if (resumeOffset == 0) {     // make sure we go past this on return.
        resumeOffset = offset + 2;
      }
      offset = StringHelper.ReadBigEndian(data, offset, 2) & 0x3FFF;
    } else {
      // A label longer than the remaining bytes ends the name at the packet end rather than
      // reading past it.
      if (offset + 1 + data[offset] > data.Length) {
        return data.Length;
      }
      if (builder.GetLength() > 0) {
        builder.AppendChar('.');
      }
      builder.AppendStr(StringHelper.GetLatin1String(data, offset + 1, data[offset]));
      offset += data[offset] + 1;
    }
    if (offset >= data.Length) {
      return data.Length;
    }
  }
  // Without a pointer, the offset moves past the terminating zero byte.
  if (resumeOffset > 0) {
    return resumeOffset;
  } else {
    return offset + 1;
  }
}

/**************************************************************************
******************************* ForwardData ******************************
Called with the response from the DNS server. Each MX answer is reported
to the listener; the exchange with the lowest preference is kept as the
mail server.

Resource Record format:

                                    1  1  1  1  1  1
      0  1  2  3  4  5  6  7  8  9  0  1  2  3  4  5
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    |                                               |
    /                                               /
    /                      NAME                     /
    |                                               |
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    |                      TYPE                     |
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    |                     CLASS                     |
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    |                      TTL                      |
    |                                               |
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    |                   RDLENGTH                    |
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
    /                     RDATA                     /
    /                                               /
    +--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+--+
**************************************************************************/
public override void ForwardData (byte[] data, string sourceAddress, int sourcePort) {
  TextBuilder name = new TextBuilder();
  
  if (data.Length < 12) {
    return;
  }

  int requestId = StringHelper.ReadBigEndian(data, 0, 2);
  int responseCode = data[3] & 0x0F;
  int pos = 12;  // Skip the header.
  bool flag = false;

  switch (responseCode) {
  case 1:
    statusText = "Format error";
    break;
  case 2:
    statusText = "Server failure";
    break;
  case 3:
    statusText = "Name error";
    break;
  case 4:
    statusText = "Not implemented";
    break;
  case 5:
    statusText = "Refused";
    break;
  default:
    statusText = "Unknown Error";
    break;
  
  // Case 0 is placed after default but switch order does not matter; it is the only case that
  // returns early, so error codes fall through to the report below the switch.
  case 0: // No Errors
    int questionCount = StringHelper.ReadBigEndian(data, 4, 2);
    int answerCount = StringHelper.ReadBigEndian(data, 6, 2);
    int authorityCount = StringHelper.ReadBigEndian(data, 8, 2);
    int additionalCount = StringHelper.ReadBigEndian(data, 10, 2);

    if (answerCount == 0) {
      statusText = "No mail servers were found.";
      // The code 100 marks an empty but error-free answer to the listener.
      RaiseResult (requestId, name.GetText (), "", 0, 0, 100, statusText, flag);
      return;
    } else {
      int i;
      
      for (i = 0; i < questionCount; i++) {
        // Each question entry is the name followed by 4 bytes of QTYPE and QCLASS.
        pos = ReadName(data, pos, name) + 4;
      }
      string bestServer = "";
      int bestPreference = 65535;
      List<Tuple<string, int, int>> records = new List<Tuple<string, int, int>>();
      for (int j = 0; j < answerCount; j++) {
        TextBuilder recordName = new TextBuilder();
        pos = ReadName(data, pos, recordName);
        // A record needs 10 fixed bytes after its name; a short packet stops the loop and keeps
        // whatever was found so far.
        if (pos + 10 > data.Length) {
          break;
        }
        int type = StringHelper.ReadBigEndian(data, pos, 2);
        pos += 2;
        int recordClass = StringHelper.ReadBigEndian(data, pos, 2);
        pos += 2;
        int ttl = StringHelper.ReadBigEndian(data, pos, 4);
        pos += 4;
        int dataLength = StringHelper.ReadBigEndian(data, pos, 2);
        pos += 2;
        if (pos + dataLength > data.Length) {
          break;
        }

        // Only IN-class MX records count; other answers such as CNAMEs are skipped by their data
        // length.
        if (type == 15 && recordClass == 1 && dataLength >= 2) { // we got an MX (mail exchanger) answer
          int preference = StringHelper.ReadBigEndian(data, pos, 2);
          recordName = new TextBuilder();
          ReadName(data, pos + 2, recordName);
          // Strictly lower wins, so among equal preferences the first one keeps the place; 65535
          // is the starting value, so a record with exactly that preference is never kept.
          if (preference < bestPreference) {
            bestPreference = preference;
            bestServer = recordName.GetText();
          }
          records.Add(Tuple.Create(recordName.GetText (), preference, ttl));
        }
        pos += dataLength;
      }
      mailServer = bestServer;
      if (records.Count == 0) {
        statusText = "No mail servers were found.";
        RaiseResult (requestId, name.GetText (), "", 0, 0, 100, statusText, flag);
        return;
      }
      statusText = "OK";
      foreach (Tuple<string, int, int> record in records) {
        RaiseResult (requestId, name.GetText (), record.Item1, record.Item2, record.Item3, responseCode, "OK", flag);
      }
    }
    
    return;
  }
  
  ReadName(data, pos, name);
  RaiseResult (requestId, name.GetText (), "", 0, 0, responseCode, statusText, flag);
}


public virtual int GetFallbackPreference () {
  return 0;
}

public virtual void RaiseResult (int requestId, string name, string exchange, int preference, int ttl, int code, string status, bool flag) {
  // Only an answer matching the pending id wakes the waiter in SendQuery; the listener still hears
  // answers with other ids.
  if (requestId == activeRequestId) {
    activeRequestId = 0;
    SystemUtilities.NotifyAllWaiters(SyncRoot);
  }

  if (listener != null) {
    listener.AddFieldEntry(requestId, name, exchange, preference, ttl, code, status, flag);
  }
}

public override void OnError (int code, string message) {
  // Any error releases the pending wait.
  activeRequestId = 0;
  if (listener != null) {
    listener.SetIndexedValue(code, message);
  }
}

} // class
} // namespace
