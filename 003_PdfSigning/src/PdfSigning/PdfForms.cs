using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using App.Core;

namespace PdfSigning {
#region Secondary Types

internal class IntStack {
  private int[] items = new int[16];
  private int capacity = 16;
  private int count;

  public void Reset() {
    count = 0;
  }

  public void Push(int value) {
    // The array is grown right after it becomes full, so the next Push always has room. With 16
    // slots, the 16th push doubles the array to 32. Pop and Peek on an empty stack throw.
    items[count++] = value;
    if (count == capacity) {
      capacity *= 2;
      int[] grown = new int[capacity];
      Array.Copy(items, 0, grown, 0, count);
      items = grown;
    }
  }

  public int Pop() {
    return items[--count];
  }

  public int Peek() {
    return items[count-1];
  }

  public int Size() {
    return count;
  }
}

internal class NameStack {
  private string[] names = new string[16];
  private int[] counts = new int[16];
  private int[] visits = new int[16];
  private int capacity = 16;
  private int depth;
  private int marker;

  public void Reset() {
    depth = 0;
  }

  public void Push(string name) {
    if (depth == capacity) {
      capacity *= 2;
      string[] newNames = new string[capacity];
      Array.Copy(names, 0, newNames, 0, depth);
      names = newNames;
      int[] newCounts = new int[capacity];
      Array.Copy(counts, 0, newCounts, 0, depth);
      counts = newCounts;
      int[] newVisits = new int[capacity];
      Array.Copy(visits, 0, newVisits, 0, depth);
      visits = newVisits;
    }
    // Counts how many times an element has been pushed at this depth since the level above was
    // last popped. BuildPath uses this count as the index of unnamed elements.
    visits[depth]++;
    names[depth] = name;
    counts[depth] = 0;
    depth++;
  }

  public void Pop() {
    // Clears the visit count of the level below the one being removed, so its siblings are
    // numbered again from 1. At full capacity that slot does not exist.
    if (depth < capacity) {
      visits[depth] = 0;
    }
    depth--;
  }

  public void SetMarker(int value) {
    marker = value;
  }

  public int GetMarker() {
    return marker;
  }

  public string Peek() {
    return names[depth-1];
  }

  public string NameAt(int index) {
    return names[index];
  }

  public void SetTopCount(int value) {
    counts[depth-1] = value;
  }

  public int TopCount() {
    return counts[depth-1];
  }

  public int CountAt(int index) {
    return counts[index];
  }

  public void IncrementTopCount() {
    counts[depth-1]++;
  }

  public int Depth() {
    return depth;
  }

  /// <summary>
  /// Joins the stack into a path such as "/a/[2]/b". An empty name is written as its visit count in
  /// brackets.
  /// </summary>
  public string BuildPath() {
    string path = "";
    for (int i = 0; i < depth; i++) {
      if (names[i].Length > 0) {
        path += "/" + names[i];
      } else {
        path += "/[" + visits[i] + "]";
      }
    }
    return path;
  }
}

internal class CharBuffer {
  private char[] buffer;
  private int size;
  private int capacity;

  public CharBuffer() : this(16) {}

  public CharBuffer(int initialCapacity) {
    buffer = new char[initialCapacity];
    capacity = initialCapacity;
  }

  private void Grow() {
    capacity *= 2;
    // Doubling past int.MaxValue wraps to a negative number, so the size is held at int.MaxValue
    // instead.
    if (capacity < 0) capacity = int.MaxValue;
    char[] grown = new char[capacity];
    Array.Copy(buffer, 0, grown, 0, size);
    buffer = grown;
  }

  public void Append(char value) {
    // As in IntStack, the buffer grows as soon as it becomes full, so the next Append always has
    // room.
    buffer[size++] = value;
    if (size == capacity) Grow();
  }

  public int Length {
    get {
      return size;
    }
  }

  public void Clear() {
    size = 0;
  }

  public override string ToString() {
    return new string(buffer, 0, size);
  }

  /// <summary>
  /// The bounds are clamped rather than checked. An empty or reversed range returns "".
  /// </summary>
  public string Substring(int start, int end) {
    if (start < 0) start = 0;
    if (end > size) end = size;
    if (end <= start) return "";
    return new string(buffer, start, end-start);
  }
}

internal class ConfigPathTokenizer {
  private List<string> tokens;
  private int position;

  public void Clear() {
    tokens.Clear();
    position = 0;
  }

  public void Parse(string path) {
    tokens = Tokenize(path);
    position = 0;
  }

  public string Next() {
    if (tokens == null || !HasMore()) return null;
    return tokens[position++];
  }

  public bool HasMore() {
    return (tokens != null && position < tokens.Count);
  }

  /// <summary>
  /// Returns true for text that looks like a dotted or bracketed path rather than a slash path. A
  /// leading '$' always counts, and a leading '/' never does. A dot counts only when something
  /// other than a dot or a slash follows it.
  /// </summary>
  public static bool IsPathSpec(string path) {
    if (StringUtil.IsNullOrEmpty(path)) return false;
    if (path[0] == '$') return true;
    if (path[0] == '/') return false;
    if (path.IndexOf("['",StringComparison.OrdinalIgnoreCase) >= 0 && path.IndexOf("']",StringComparison.OrdinalIgnoreCase) > 0) return true;
    int dot = path.IndexOf('.');
    if (dot > 0 && path.Length > dot+1 && path[dot+1] != '.' && path[dot+1] != '/') return true;
    return false;
  }

  private static List<string> Tokenize(string path) {
    // Splits a path such as a.b['c'].d[0] into tokens: dotted names, "..", bracketed parts and
    // quoted keys. On "a.b['c'].d[0]" the result is a, b, c, d, [0]. An empty path gives an empty
    // list.
    List<string> result = new List<string>();
    int start = 0;
    int length = path.Length;
    char current;   //// Current char.
    // Starts as a character that matches none of the cases, so the first character never counts as
    // following a dot or a quote.
    char previous = '0';  //// Previous char.
    if (length <= 0) return result;
    for (int i = 0; i < length; i++) {
      current = path[i];
      switch (current) {
        case '.':
          // A second dot right after a dot adds ".." as its own token, so "a..b" gives a, .., b.
          if (previous == '.') {
            result.Add("..");
          } else if (i-start > 0) {
            result.Add(StringUtil.Slice(path, start, i));
          }
          start = i + 1;
          break;
        case '[':
          if (i-start > 0) {
            result.Add(StringUtil.Slice(path, start, i));
          }
          // The start moves to the bracket itself, so an unquoted index keeps its brackets, as in
          // "[0]".
          start = i;
          break;
        case ']':
          // For a quoted key the start sits on "[" and the quote follows it, so start+2 and i-1
          // cut the text between the quotes: "['c']" gives c.
          if (previous == '\'') {
            result.Add(StringUtil.Slice(path, start+2, i-1));
          } else {
            result.Add(StringUtil.Slice(path, start, i+1));
          }
          start = i+1;
          break;
        case '\'':
          // Skips to the closing quote so that dots and brackets inside a quoted key are not
          // treated as separators. With no closing quote, the scan goes on from the next
          // character.
          for (int j = i+1; j < length; j++) {
            if (path[j] == '\'') {
              i = j;
              break;
            }
          } 
          break;
      }
      previous = current;
    }
    // Whatever follows the last separator becomes the final token.
    if (start < length) {
      result.Add(StringUtil.SliceFrom(path, start));
    }
    return result;
  }
}

/**
 * A simple data structure for holding ticket info.
 */
internal class CredentialEntry {
  public int TotalLength;
  public int ComponentCount; 
  public int KeyVersion;
  public Int32 Timestamp;
  public Int32 Flags;
  public int Expiration;
  public int NameType;

  public TextBuilder Realm = new TextBuilder();
  public StringList2 Components = new StringList2();
  public ByteBuffer2 Principal = new ByteBuffer2();

  /**
   * Default Constructor
   */
  public CredentialEntry () {
    TotalLength = 0;
    ComponentCount = 0;
    KeyVersion = 0;
    Timestamp = 0;
    Flags = 0;
    Expiration = 0;
    NameType = 0;
  }

  public void ReadFrom(int version,  TlsBuffer buffer) {
    TotalLength = buffer.ReadInt();
    int start = buffer.Position();
    ComponentCount = buffer.ReadCount();
    Realm.Set(buffer.ReadBytes(buffer.ReadCount()));
    for (int i = 0; i < ComponentCount; i++) {
      Components.Add(StringUtil.DecodeBytes(buffer.ReadBytes(buffer.ReadCount())));
    }    

    // Files of version 1 have no key version field, so KeyVersion stays 0 for them.
    if (version != 1) KeyVersion = buffer.ReadInt(); 

    Timestamp = buffer.ReadInt();
    Flags = buffer.ReadShort();
    NameType = buffer.ReadCount();
    int nameLength = buffer.ReadCount();

    Principal.Set(buffer.ReadBytes(nameLength), nameLength);

    // The expiration field is optional. It is read only when at least 4 bytes of this entry's
    // declared length are still unread, counted from just after the length field.
    if (TotalLength - buffer.Position() + start >= 4) Expiration = buffer.ReadInt();
  }
}

/**
 * A simple data structure that 
 * holds the tickets
 */
internal class CredentialCache2 {
  public int Version;
  public int EntryCount;

  public ObjectList Entries = new ObjectList();
  public TextBuilder PrimaryName = new TextBuilder();
  public TextBuilder ServerName = new TextBuilder();
  public TextBuilder RealmName = new TextBuilder();
  public TextBuilder PathOutput = new TextBuilder();

  public void Load() {
    TlsBuffer buffer = new TlsBuffer(CertificateBuilder.ReadFileBytes(PrimaryName.Text()));
    Version = buffer.ReadShort();
    EntryCount = buffer.ReadShort();
    while (buffer.Remaining() > 0) {
      CredentialEntry entry = new CredentialEntry();
      // The header's second short is passed as the version that ReadFrom checks. Entries are read
      // until the buffer is used up, and no count limits the loop.
      entry.ReadFrom(EntryCount, buffer);
      Entries.Add(entry);
    }
  }
  
  /**
   * Selects the entry that matches the name type, narrowed down by realm and expiration time if needed.
   * @return Boolean
   */
  public bool TryGetCredential(int nameType, string realm, int expiration) {
    // Without a file name no entries can have been loaded, so the lookup fails at once.
    if (PrimaryName.Length() > 0) {
      ObjectList candidates = new ObjectList();
      ////create a list of all elements that match the input name type
      for (int i = 0; i < Entries.Count; i++) {
        CredentialEntry entry = (CredentialEntry) Entries[i];

        if (nameType == entry.NameType) {
          candidates.Add(i);
        }
      }

      ////we ended up with more than one match, see if the realm will whittle it down
      if (candidates.Count > 1 && !StringUtil.IsNullOrEmpty(realm)) {
        // Walks backward so that RemoveAt does not shift the entries still to be checked. It stops
        // once a single candidate is left, so the realm filter never empties a list that had
        // matches.
        for (int i = candidates.Count-1; i >= 0 && candidates.Count > 1; i--) {
           if (!(((CredentialEntry)Entries.Get((int) candidates[i])).Realm.EqualsString(realm))) {
              //knock it off our list of candidates
              candidates.RemoveAt(i);
           }
        }
      } 

      ////if we still have multiple values, see if the expiration time will whittle it down further
      if (candidates.Count > 1 && expiration > 0) {
        // This filter likewise keeps at least one candidate. If every candidate fails, the last
        // one checked (the first in order) survives.
        for (int i = candidates.Count-1; i >= 0 && candidates.Count > 1; i--) {
           CredentialEntry entry = (CredentialEntry)Entries.Get((int) candidates[i]);
           // When an entry has no expiration, its Flags value is compared in its place.
           int time = entry.Expiration > 0 ? entry.Expiration : entry.Flags;
           if (time <= 0 || time != expiration) {
              //knock it off our list of candidates
              candidates.RemoveAt(i);
           }
        }
      }

      if (candidates.Count > 0) {
        // When several candidates remain, the one that comes first in file order is used.
        CredentialEntry match = (CredentialEntry) Entries.Get((int) candidates[0]);
        ServerName.SetRange(match.Principal.Bytes(), match.Principal.Length());
        RealmName.Assign(match.Realm);
        PathOutput.Clear();
        // The name components are joined with "/", so components "host" and "srv" produce
        // "host/srv".
        for (int i = 0; i < match.ComponentCount; i++) {
          if (i != 0) PathOutput.Append("/");
          PathOutput.Append(match.Components.GetAt(i));   
        }

        return true;
      }
    }

    return false;
  }

  public void Reset(){
    Version = 0;
    EntryCount = 0;
    Entries.Clear();
    PrimaryName.Clear();
    ServerName.Clear();
    RealmName.Clear();
    PathOutput.Clear();
  }
}

internal class EntryList {
  public ObjectList Items = new ObjectList();
}

internal class SealedBlock {
  public int Type;
  public byte[] Data;
  public byte[] Tag;
}
#endregion Secondary Types
#region Auxiliary Types

internal class TicketRecord : DocumentBase {
  public long authTime;
  public long startTime;
  public long endTime;
  public long renewTill;
  public bool isRenewable;
  public int flagBits;

  public PrincipalName client = new PrincipalName();
  public PrincipalName server = new PrincipalName();
  public KeyInfo sessionKey = new KeyInfo();
  public ObjectList addresses = new ObjectList();
  public ObjectList authData = new ObjectList();

  public byte[] ticketBytes = ProtocolConstants.EmptyBytes;
  public byte[] encPartBytes = ProtocolConstants.EmptyBytes;

  public override object Clone() { 
    // This is a shallow copy: the clone shares the principal names, key, lists and byte arrays
    // with the original.
    return base.MemberwiseClone();    
  }
}

internal class PrincipalName {
  public string Realm = "";
  public int NameKind = -1;
  public string[] Parts = new string[0];
}

internal class TicketCacheHolder {
  public PrincipalName Principal = new PrincipalName();
  public List<TicketRecord> Tickets = new List<TicketRecord>();
}

internal class RealmSettings {
  public string Name = "";
  
  public string DefaultDomain = "";
  public string AdminServer = "";
  public List<string> KdcList = new List<string>();
}

internal class CapathEntry {
  public string ClientName = "";
  public List<string> SourceRealms = new List<string>();
  public List<string> TargetRealms = new List<string>();
}

internal class Krb5ConfigReader {
  public string ConfigPath = "";
  public string DefaultRealm = "";
  public List<RealmSettings> Realms = new List<RealmSettings>();
  public List<string> DomainRealmPairs = new List<string>();
  public List<CapathEntry> Capaths = new List<CapathEntry>();
  public bool DnsLookupKdc;

  public void Load(string path) {
    // Clears earlier results first, so loading a second file does not merge with the first one. An
    // empty path leaves everything empty.
    Reset();
    ConfigPath = path;
    if (StringUtil.IsNullOrEmpty(path)) return;
    List<string> lines = ReadLines(path);
    //// "libdefaults" section.
    List<string> defaults = GetSection(lines, "libdefaults");
    for (int i=0; i<defaults.Count; i++) {
      string[] pair = SplitPair(defaults[i]);
      if (StringUtil.EqualsIgnoreCase(pair[0], "default_realm")) {
        DefaultRealm = pair[1];
      } else if (StringUtil.EqualsIgnoreCase(pair[0], "dns_lookup_kdc")) {
        // Only the exact lowercase "true" turns on the KDC lookup.
        DnsLookupKdc = pair[1].Equals("true");
      }
    }
    //// "realms" section.
    List<string> realmLines = GetSection(lines, "realms");
    RealmSettings realm = null;
    for (int i=0; i<realmLines.Count; i++) {
      string line = realmLines[i];
      // A closing brace ends the current realm block. Keys that appear outside a block leave realm
      // null and fail when they are assigned.
      if (line.Equals("}")) {
        realm = null;
        continue;
      }
      string[] pair = SplitPair(line);
      // A line of the form "NAME = {" opens a new realm block.
      if (StringUtil.EqualsIgnoreCase(pair[1], "{")) {
        realm = new RealmSettings();
        realm.Name = pair[0];
        Realms.Add(realm);
      } else if (StringUtil.EqualsIgnoreCase(pair[0], "default_domain")) {
        realm.DefaultDomain = pair[1];
      } else if (StringUtil.EqualsIgnoreCase(pair[0], "kdc")) {
        realm.KdcList.Add(pair[1]);
      } else if (StringUtil.EqualsIgnoreCase(pair[0], "admin_server")) {
        realm.AdminServer = pair[1];
      }
    }
    //// "domain_realm" section.
    List<string> domainLines = GetSection(lines, "domain_realm");
    for (int i=0; i<domainLines.Count; i++) {
      string[] pair = SplitPair(domainLines[i]);
      // The pairs are stored flat as domain followed by realm, so even indexes hold domains and
      // odd indexes hold realms.
      DomainRealmPairs.Add(pair[0]);
      DomainRealmPairs.Add(pair[1]);
    }
    //// "capaths" section.
    List<string> capathLines = GetSection(lines, "capaths");
    CapathEntry capath = null;
    for (int i=0; i<capathLines.Count; i++) {
      string line = capathLines[i];
      if (line.Equals("}")) {
        capath = null;
        continue;
      }
      string[] pair = SplitPair(line);
      if (StringUtil.EqualsIgnoreCase(pair[1], "{")) {
        capath = new CapathEntry();
        capath.ClientName = pair[0];
        Capaths.Add(capath);
      } else {
        // Each line inside a capaths block adds a source and a target at the same index in the two
        // lists.
        capath.SourceRealms.Add(pair[0]);
        capath.TargetRealms.Add(pair[1]);
      }
    }
  }

  public List<string> GetKdcs(string realmName) {
    for (int i = 0; i < Realms.Count; i++) {
      // Realm names are compared without case. The first matching realm wins, and an unknown realm
      // gives an empty list, not null.
      if (StringUtil.EqualsIgnoreCase(realmName, Realms[i].Name)) { //// Case Insensitive
        return Realms[i].KdcList;
      }
    }
    return new List<string>();
  }

  /// <summary>
  /// An unknown realm gives an empty string.
  /// </summary>
  public string GetAdminServer(string realmName) {
    for (int i = 0; i < Realms.Count; i++) {
      if (StringUtil.EqualsIgnoreCase(realmName, Realms[i].Name)) { //// Case Insensitive
        return Realms[i].AdminServer;
      }
    }
    return "";
  }

  public void Reset() {
    ConfigPath = "";
    DefaultRealm = "";
    Realms.Clear();
    DomainRealmPairs.Clear();
    Capaths.Clear();
  }

  private List<string> ReadLines(string path) {
    ////Read file contents into string.
    byte[] data = null;
    try {
      data = CertificateBuilder.ReadFileBytes(path);
    } catch (Exception ex) {
      throw new PdfException(ex);
    }
    // Converts all line endings to "\n" before splitting, so files from any platform produce the
    // same lines.
    string[] rawLines = StringUtil.Split(StringUtil.BytesToString(data).Replace("\r\n", "\n").Replace("\r", "\n"), "\n", true, false);
    List<string> lines = new List<string>();
    for (int i = 0; i < rawLines.Length; i++) {
      string line = rawLines[i].Trim();
      // Lines are trimmed first, then comment lines starting with ';' or '#' and blank lines are
      // dropped.
      if (!line.StartsWith(";",StringComparison.OrdinalIgnoreCase) && !line.StartsWith("#",StringComparison.OrdinalIgnoreCase) && line.Length != 0) {
          lines.Add(line);
      }
    }
    return lines;
  }

  private List<string> GetSection(List<string> lines, string section) {
    List<string> result = new List<string>();
    bool inSection = false;
    for (int i = 0; i < lines.Count; i++) {
      // The next header line ends the current section. The header must match exactly and is
      // case-sensitive, so "[Realms]" is not "[realms]".
      if (lines[i].StartsWith("[",StringComparison.OrdinalIgnoreCase)) {
        // Only the first section with a given name is read. Any later section with the same name
        // is ignored.
        if (inSection) break;
        inSection = lines[i].Equals("[" + section + "]");
        if (inSection) continue;
      }
      if (inSection) {
        result.Add(lines[i]);
      }
    }
    return result;
  }

  /// <summary>
  /// Splits at the first '=' and trims spaces and tabs from both parts. A line without '=' throws,
  /// and this includes a bare "}" inside a section that is not checked for braces first.
  /// </summary>
  private string[] SplitPair(String line) {
    char[] blanks = {' ','\t'};
    int equals = line.IndexOf("=",StringComparison.OrdinalIgnoreCase);
    if (equals < 0) {
      throw new PdfException(202, "Invalid Krb5 config file: "+line);
    }
    string[] pair = new string[2];
    pair[0] = StringUtil.TrimAny(StringUtil.Slice(line,0,equals), blanks);
    pair[1] = StringUtil.TrimAny(StringUtil.SliceFrom(line, equals+1), blanks);
    // A '#' or ';' in the value starts an inline comment and is cut off, so "a = b # c" gives the
    // value b.
    for (int i=0; i<pair[1].Length; i++) {
      if (pair[1][i] == '#' || pair[1][i] == ';') {
        pair[1] = StringUtil.TrimAny(StringUtil.Slice(pair[1], 0, i), blanks);
        break;
      }
    }
    return pair;
  }
}

internal class HostAddresses {
  public int AddressType;
  public string[] Addresses = new string[0];
}

internal class KeyBlock {
  public int KeyType;
  public byte[] KeyValue;
}

/**
 * Contains the result of the Kerberos authentication.
 */
internal class TicketRequest {
  public string ClientRealm = "";
  public HostAddresses ClientAddresses = new HostAddresses();
  public byte[] Ticket = new byte[0];
  public int Nonce = -1;
  public byte[] Checksum = new byte[0];
  public byte[] clientKey;
  public string ServiceName = "";
  public HostAddresses ServiceAddresses = new HostAddresses();
  public string Password = "";
  public string Salt = "";
  public byte[] serverKey;
  public byte[] sessionKeyBytes;
  public string Pin = "";
  public string Otp = "";
}

internal class AuthenticatorData {
  public string Realm = "";
  public HostAddresses CAddresses = new HostAddresses();
  public int cusec;
  public byte[] Subkey = SecurityProviderBase.EmptyBytes;
  public long subkeyTime;
  public long ctime;
  public string AuthzInfo = "";
  public byte[] Seq = SecurityProviderBase.EmptyBytes;
  public byte[] Cksum = SecurityProviderBase.EmptyBytes;
}

internal class TypedBlobMap {
  public const int TypeNone = 1;
  public const int TypeEncTimestamp = 4;
  public const int TypePwSalt = 5;
  public const int TypeEtypeInfo = 8;
  public const int TypeEtypeInfo2 = 129; ////0x81

  public List<int> Types = new List<int>();
  public List<byte[]> Blobs = new List<byte[]>();

  /// <summary>
  /// Returns the first blob stored with the type, or null when there is none.
  /// </summary>
  public byte[] GetBlob(int type) {
    for (int i=0; i<Types.Count; i++) {
      if (Types[i] == type) {
        return Blobs[i];
      }
    }
    return null;
  }
}

internal class KeyData {
  public int Type = -1;
  public TextBuilder Data = new TextBuilder();
  public int Kvno = -1;
  public byte[] Bytes = SecurityProviderBase.EmptyBytes;

  public KeyData() {}

  public KeyData(int type, byte[] data) {
    Type = type;
    Data.Set(data);
  }
}

internal class KeyInfo {
  public int Etype = -1;
  public byte[] Cipher = SecurityProviderBase.EmptyBytes;

  public KeyInfo() {}

  public KeyInfo(int etype, byte[] cipher) {
    Etype = etype;
    Cipher = cipher;
  }
}

internal class KeyWrapper {
  public KeyInfo Info;

}

internal class TypedData {
  public int Type;
  public byte[] Value = SecurityProviderBase.EmptyBytes;
}

internal class TypedDataList {
  public List<TypedData> Items = new List<TypedData>();
  
}

internal class FlagHolder {
  public bool Enabled;

  public FlagHolder(bool enabled) {
    Enabled = enabled;
  }
}

internal class EncryptedPart {
  public byte[] Header;
  public byte[] Body;
  public byte[] Trailer;
}

internal class ChecksumInfo {
  public byte[] Data;
  public int Etype;
  public string Label = "";
  public int Kvno;
}

internal class KdcRequestPart {
  public byte[] Payload;
  public ChecksumInfo Checksum = new ChecksumInfo();
  public PublicKeyInfo ChecksumSet = new PublicKeyInfo();
  public List<AlgorithmIdentifier> AuthData = new List<AlgorithmIdentifier>();
}

internal class AsRequestData {
  public ContentInfo PaData = new ContentInfo();
  public List<EncryptedPart> Keys = new List<EncryptedPart>();
}

internal class ConnectionInfo {
  public byte[] Data;
  public int Length;
  public string Host = "";
}

internal class ServerContext {
  public byte[] Token;
  public ContentInfo PaData = new ContentInfo();
  public ConnectionInfo Connection;
}

internal class ServerWrapper {
  public ServerContext Context;
}

internal class Salt {
  public int Version = 1;
  public byte[] Bytes;
}

internal class ProtocolState {
  public int Status;
  public MessageList Messages = new MessageList();
  public RequestData Request = new RequestData();
}

internal class EncryptionState {
  public Salt Salt;

  public KeyBlock Key = new KeyBlock();
  public KeyData Data = new KeyData();
}

internal class ReplyState {
  public EncryptionState State = new EncryptionState();
}

internal class TicketInfo {
  public string Realm = "";
  public string Name = "";
  public int Type;
  public HostAddresses Addresses;
  public KeyBlock Key;
}

internal class AuthState {
  public MessageList Messages = new MessageList();
  public KeyInfo Key;
  public TicketInfo Info;
  public int Nonce;
}

internal class ClientState {
  public KeyData Data = new KeyData();
  public AuthState Auth = new AuthState();
}

internal class ContextState {
  public ClientState State;
}

internal class NameValuePair {
  public string Name = "";
  public string Value = "";
}

#endregion Auxiliary Types
#region Kerberos Messages

/** A data class for various KDC encoded structures */
internal class KrbMessage {
  public int MessageType;
  public byte[] Payload;
  
  public TypedDataList Items;
  public EntryList Holder;
  public FlagHolder Flag;
  public KeyData Data;
  public AsRequestData Settings;
  public ServerWrapper Wrapper;
  public KeyData Key;
  public ReplyState Reply;
  public ContextState Context;
  public KdcInfo Kdc;
  public NameValuePair Hostname;
  
  public PreauthState Preauth;

  public KrbMessage() {}

  public KrbMessage(int messageType, byte[] payload) {
    MessageType = messageType;
    Payload = payload;
  }

  public override string ToString() {
    // An empty or missing payload is marked so that an empty message stands out in logs.
    string text = KerberosHandlerBase.MessageTypeName(MessageType);
    if (Payload == null || Payload.Length == 0) {
      text += "[Empty]";
    }
    return text;
  }
}

internal class MessageList {
  private List<KrbMessage> items = new List<KrbMessage>();

  public KrbMessage AddNew() {
    KrbMessage message = new KrbMessage();
    items.Add(message);
    return message;
  }

  public void Add(KrbMessage message){
    items.Add(message);
  }

  internal int Count() {
    return items.Count;
  }

  internal KrbMessage Get(int index) {
    return items[index];
  }

  /**
   * Returns true if a message already exists
   * with the given type.
   * @return boolean
   */
  public bool Contains(int type) {
    return (Find(type) != null);
  }

  /// <summary>
  /// Returns the first message of the given type in the order added, or null when there is none.
  /// </summary>
  public KrbMessage Find(int type){
    for (int i = 0; i < items.Count; i++) {
      if (items[i].MessageType == type) {
        return items[i];
      }
    }
    return null;
  }
}

internal class RequestData {
  public string Realm = ""; ////Realm
  public int Version;
  public HostAddresses Key;
  public string Name = "";
  public string Host = "";
  public string Service = "";
  public HostAddresses Addresses;
  public int Flags;
  public List<int> Codes = new List<int>();
  public object Extra;
  public byte[] Raw;
  public List<byte[]> Blobs = new List<byte[]>();
}

internal class ChannelState {
  public int Status;
  public RequestData Request;
  public int Version = 5;
  public MessageList Messages = new MessageList();
}

internal class KdcInfo {
  public int Port;
  public int Timeout;
  public int Retries;
  public int MinVersion = 5;
  public HostAddresses Addresses;
  public string Realm = "";
  public HostAddresses Hosts;
  public string Url = "";
  public string Proxy = "";
  public string Agent = "";
  public string Label = "";
  public int MaxAge = 30;
  public byte[] Token;   
  public MessageList Messages = new MessageList();

  public bool HasMessage(int type) {
    return (Messages.Contains(type));
  }

  public KrbMessage FindMessage(int type) {
    return (Messages.Find(type));
  }
}

internal class KdcClientState {
  public int State;

  public HostAddresses Addresses;
  public int Version = 5;
  public string Realm = ""; ////Realm
  public MessageList Messages = new MessageList();
  public byte[] Token;
  public KeyData Key;
  public TicketDetails Details;

  public bool HasMessage(int type) {
    return (Messages.Contains(type));
  }

  public KrbMessage FindMessage(int type) {
    return(Messages.Find(type));
  }
}

internal class TicketDetails {
  public KeyInfo Key;

  public string Realm = ""; 
  public string Name = ""; 
  public string Host = ""; 
  public string Service = ""; 
  public string Label = ""; 
  public string Comment = ""; 
  public byte[] Token;
  public int Flags;
  public byte[] Nonce;
  public HostAddresses Addresses;
  public byte[] Checksum;
}

internal class PreauthState {
  public int Type;
  public int Version = 5;
  public int Etype = 14;
  public byte[] Data;
  public KeyData Key;
}

internal class BufferSegment {
  public int Start = -1;
  public int End = -1;
  public TextBuilder Buffer;
  public CryptoEngine Cursor;

  public TextBuilder Items = new TextBuilder();

  public BufferSegment(int start,  int end, TextBuilder buffer) {
    Start = start;
    End = end;
    Buffer = buffer;
  }
}

internal class SegmentState : BufferSegment {
  public CryptoEngine Cursor2;
  public int Index;

  public TextBuilder Pending = new TextBuilder();
  public TextBuilder Completed = new TextBuilder();

  public const int StateNew = 0;
  public const int StateActive = 1;
  public const int StateDone = 2;

  public SegmentState(int start, int end, TextBuilder buffer) : base(start, end, buffer) {
  }
}

#endregion Kerberos Messages
}
