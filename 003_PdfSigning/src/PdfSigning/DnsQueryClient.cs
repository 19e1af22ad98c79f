/*
 * Resolves DNS names. It builds a query message, sends it through the base socket, a transport
 * object or a TCP connection, and parses each reply into three record lists: answer, authority and
 * additional. When UseDNSAPIDLL is set, it instead hands the lookup to a system DNS API callback.
 * ResolveAsync decides whether TCP is used, then LookupAsync clears old results, encodes the
 * question, sends it and, when a timeout is set, waits until a status text appears. SendDataAsync
 * handles an incoming reply, either as JSON or as a binary message, fills the record lists and
 * reports the result to the owner. In auto connection mode it repeats the lookup over TCP after a
 * truncated reply. The processingResponse flag and statusText are the shared state that orders
 * sending and receiving.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

namespace PdfSigning {
    internal class DnsQueryClient : MxLookupClient {
        public const int RecordSourceAnswer = 0;
        public const int RecordSourceAuthority = 1;
        public const int RecordSourceAdditional = 2;
        public const int RecordSourceAll = 3;
        public const int SectionAnswer = 0;
        public const int SectionAuthority = 1;
        public const int SectionAdditional = 2;
        protected internal const int ErrorNone = 0;
        protected internal const int ErrorInvalidRecordIndex = 220;
        protected internal const int ErrorReserved221 = 221;
        protected internal const int ErrorInvalidRecordSource = 222;
        protected internal const int ErrorInvalidQueryType = 223;
        protected internal const int ErrorNoServer = 224;
        protected internal const int ErrorParseAddress = 225;
        private const int ReservedLimit = 280;
        private const int ByteRange = 256;
        public const int ConnectionModeAuto = 0;
        public const int ConnectionModeUdp = 1;
        public const int ConnectionModeTcp = 2;
        private const int ConnectionModeDoh = 3;
        private const int DohMethodDefault = 0;
        public const int DohMethodGet = 1;
        public const int DohMethodPost = 2;

        /// <summary>
        /// Which record list GetCurrentRecords exposes: 0 to 2 select one section list and 3 merges
        /// all three; SetRecordSource rejects anything outside 0..3.
        /// </summary>
        private int recordSource;

        /// <summary>
        /// Result code of the last lookup: the DNS rcode from the reply header or JSON Status, or
        /// 100 when no records were found or the system DNS API failed.
        /// </summary>
        private int statusCode;

        private string domainName = "";

        /// <summary>
        /// Requested record type; 100 is handled specially by LookupAsync as a reverse lookup sent
        /// as type 12 (PTR).
        /// </summary>
        private int queryType = 1;

        private bool recursionDesired = true;

        private int attemptCount = 1;

        /// <summary>
        /// Empty while a lookup is pending; LookupAsync waits until this becomes non-empty, so
        /// every completed reply path sets it.
        /// </summary>
        private string statusText = "";

        /// <summary>
        /// Holds the raw bytes of the last binary reply so ReadName can follow compression pointers
        /// anywhere in the message.
        /// </summary>
        private ByteBuffer responseBuffer = new ByteBuffer();

        /// <summary>
        /// One list per section, indexed by SectionAnswer, SectionAuthority and SectionAdditional;
        /// ResetState creates the lists and ClearResults only empties them.
        /// </summary>
        private Utilities.ByteArrayList[] records = new Utilities.ByteArrayList[3];

        private bool responseTruncated;

        /// <summary>
        /// True while a reply is being reported; LookupAsync will not clear results or start a new
        /// query until it drops back to false.
        /// </summary>
        private bool processingResponse;

        /// <summary>
        /// Text copy of decoded replies, filled by LogProtocol only while protocolLogEnabled is set
        /// and read back through the DNSProtocolLog setting.
        /// </summary>
        private Utilities.StringBuilderLite protocolLog = new Utilities.StringBuilderLite();

        private bool protocolLogEnabled;

        /// <summary>
        /// Receives results, status and log lines; stays null when the parent does not implement
        /// IDocumentOperations, and the forwarding methods then do nothing.
        /// </summary>
        private IDocumentOperations owner;

        /// <summary>
        /// Connection used instead of the transport whenever useTcp is set for the current lookup.
        /// </summary>
        private SslControlProxy tcpConnection;

        /// <summary>
        /// Decided per lookup: ResolveAsync sets it from connectionMode, and in auto mode a
        /// truncated binary reply switches it on for a TCP retry.
        /// </summary>
        private bool useTcp;

        /// <summary>
        /// 0 is auto (UDP first, TCP after truncation), 1 is UDP and 2 is TCP, matching the
        /// ConnectionMode constants.
        /// </summary>
        private int connectionMode = 1;

        private int transportMode;

        /// <summary>
        /// When null, the private transport helpers fall back to the base-class socket calls;
        /// otherwise every open, write and wait goes through this object.
        /// </summary>
        private IAsyncFlags transport;

        private string dohUrl = "";

        private int dohMethod;

        private bool useDnsApiDll;

        private bool useIdns;

        /// <summary>
        /// Only an IDocumentOperations parent becomes the owner; any other parent still reaches the
        /// base class but gets no result callbacks.
        /// </summary>
        public DnsQueryClient(object parent, object syncObject)
        : base(parent, syncObject) {
            if (parent is IDocumentOperations) {
                owner = (IDocumentOperations)parent;
            }
            ResetState();
        }

        public override async Task InitializeAsync() {
            ResetState();
        }

        /// <summary>
        /// Restores every setting and result to its default and creates fresh objects. The record
        /// lists must be created before ClearResults runs, because ClearResults calls Clear on each
        /// one. A PdfException from EnableReceive is swallowed, so construction does not fail on
        /// it.
        /// </summary>
        private void ResetState() {
            domainName = "";
            queryType = 1;
            recursionDesired = true;
            attemptCount = 1;
            recordSource = 0;
            statusCode = 0;
            statusText = "";
            responseBuffer = new ByteBuffer();
            records = new Utilities.ByteArrayList[3];
            processingResponse = false;
            protocolLogEnabled = false;
            protocolLog = new Utilities.StringBuilderLite();
            tcpConnection = null;
            useTcp = false;
            connectionMode = 1;
            // Mode 0 leaves transport null, so by default the base socket methods carry the
            // traffic.
            SetTransportMode(0);
            SetTimeoutMs(60);
            dohUrl = "";
            dohMethod = 0;
            useIdns = false;
            tcpConnection = new SslControlProxy(SyncRoot, this);
            for (int i = 0; i < records.Length; i++) {
                records[i] = new Utilities.ByteArrayList();
            }
            SetRecursionDesired(true);
            ClearResults();
            try {
                EnableReceive(true);
            }
            catch (PdfException) {
            }
        }

        /// <summary>
        /// Clears the results of the previous lookup but not the settings. An emptied statusText is
        /// what makes LookupAsync wait for the next reply. The protocol log is emptied only when
        /// logging is on, so a disabled log keeps its last contents.
        /// </summary>
        private void ClearResults() {
            statusCode = 0;
            statusText = "";
            attemptCount = 1;
            responseTruncated = false;
            for (int i = 0; i < records.Length; i++) {
                records[i].Clear();
            }
            if (protocolLogEnabled) {
                protocolLog.SetLength(0);
            }
        }

        public override void SetServer(string server) {
            if (IsSocketActive()) {
                App.Core.AsyncResultHelper.Post(SetSocketActiveAsync(false));
            }
            if (!StringUtil.IsNullOrEmpty(server) && server.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("https://", StringComparison.Ordinal)) {
                dohUrl = server;
            }
            else {
                base.SetServer(server);
            }
        }

        /// <summary>
        /// With source 3, builds a new list in answer, authority, additional order. For example, 2
        /// answers and 1 additional record give indexes 0 and 1 for the answers and 2 for the
        /// additional record. Any other source returns the live list itself, which the next lookup
        /// clears.
        /// </summary>
        public Utilities.ByteArrayList GetCurrentRecords() {
            if (recordSource == RecordSourceAll) {
                Utilities.ByteArrayList all = new Utilities.ByteArrayList();
                for (int i = 0; i < records.Length; i++) {
                    for (int j = 0; j < records[i].Count; j++) {
                        all.Add((DnsRecord)records[i][j]);
                    }
                }
                return all;
            }
            return records[recordSource];
        }

        /// <summary>
        /// Same check and lookup as GetRecordData. Index is checked against the list chosen by
        /// recordSource, so the same index can name a different record after SetRecordSource.
        /// </summary>
        public async Task<string> GetRecordDataAsync(int index, string field) {
            Utilities.ByteArrayList current = GetCurrentRecords();
            if (index < 0 || index >= current.Count) {
                string text = "Invalid record index (out of range).";
                throw new PdfException(ErrorInvalidRecordIndex, text);
            }
            return StringUtil.BytesToString(((DnsRecord)current[index]).GetFieldByName(field));
        }

        public string GetRecordData(int index, string field) {
            Utilities.ByteArrayList current = GetCurrentRecords();
            if (index < 0 || index >= current.Count) {
                string text = "Invalid record index (out of range).";
                throw new PdfException(ErrorInvalidRecordIndex, text);
            }
            return StringUtil.BytesToString(((DnsRecord)current[index]).GetFieldByName(field));
        }

        public void SetConnectionMode(int value) {
            connectionMode = value;
        }

        public void SetQueryType(int value) {
            queryType = value;
        }

        public int GetQueryType() {
            return queryType;
        }

        public string GetDomainName() {
            return domainName;
        }

        public void SetRecursionDesired(bool value) {
            recursionDesired = value;
        }

        public bool GetRecursionDesired() {
            return recursionDesired;
        }

        public override int GetPaddingLength() {
            return statusCode;
        }

        public override string GetStatusText() {
            return statusText;
        }

        public int GetAttemptCount() {
            return attemptCount;
        }

        public void SetAttemptCount(int value) {
            attemptCount = value;
        }

        /// <summary>
        /// The transport object is replaced on each call. Mode 3 creates a DohClient. Every other
        /// non-zero mode creates a DnsSocketTransport that copies the timeout in force at that
        /// moment.
        /// </summary>
        public void SetTransportMode(int value) {
            transportMode = value;
            switch (value) {
                case 0:
                    transport = null;
                    break;
                case 3:
                    transport = new DohClient(owner, SyncRoot, this);
                    break;
                default:
                    transport = new DnsSocketTransport(owner, SyncRoot, this);
                    ((DnsSocketTransport)transport).SetTimeoutMs(GetTimeoutMs());
                    break;
            }
        }

        public int GetTransportMode() {
            return transportMode;
        }

        public string GetDohUrl() {
            return dohUrl;
        }

        public int GetDohMethod() {
            return dohMethod;
        }

        public int GetRecordSource() {
            return recordSource;
        }

        /// <summary>
        /// Accepts 0 to 3 inclusive; any other value throws ErrorInvalidRecordSource and leaves the
        /// current source unchanged.
        /// </summary>
        public void SetRecordSource(int value) {
            if (value < 0 || value > 3) {
                string text = "Invalid record source.";
                throw new PdfException(ErrorInvalidRecordSource, text);
            }
            recordSource = value;
        }

        /// <summary>
        /// Starts the transport, or probes the base socket when there is none, then disposes the
        /// TCP connection if this lookup uses TCP and it is still connected.
        /// </summary>
        public override async Task ReconnectAsync() {
            await StartTransportAsync();
            if (useTcp && tcpConnection.IsConnected()) {
                await tcpConnection.DisposeAsync();
            }
        }

        /// <summary>
        /// Applies the mode to the base class first, then connects the TCP connection with the same
        /// mode.
        /// </summary>
        internal override async Task SetTransportModeAsync(int mode) {
            await base.SetTransportModeAsync(mode);
            await tcpConnection.ConnectAsync(mode);
        }

        /// <summary>
        /// This method and the five helpers after it share one rule: use the transport object when
        /// one is set, otherwise use the matching base-class socket call.
        /// </summary>
        private bool IsTransportOpen() {
            if (transport != null) {
                return transport.IsOpen();
            }
            return IsSocketActive();
        }

        private async Task SetTransportActiveAsync(bool active) {
            if (transport != null) {
                transport.SetOpen(active);
            }
            else {
                await SetSocketActiveAsync(active);
            }
        }

        private async Task WriteTransportAsync(byte[] data) {
            if (transport != null) {
                await transport.WriteAsyncBytes(data);
            }
            else {
                await SendBytesAsync(data);
            }
        }

        private async Task WaitForResponseAsync() {
            if (transport != null) {
                await transport.CloseAsync3();
            }
            else {
                await WaitTimeoutAsync();
            }
        }

        private void OpenTransport() {
            if (transport != null) {
                transport.Open();
            }
            else {
                UpdateTimeoutDeadline();
            }
        }

        private async Task StartTransportAsync() {
            if (transport != null) {
                await transport.OpenAsync();
            }
            else {
                await ProbeAsync();
            }
        }

        /// <summary>
        /// Only one of the two paths is opened. In TCP mode the TCP connection is given the
        /// timeout, host and port and CloseCoreAsync is called with true arguments (DisconnectAsync
        /// passes false). Otherwise the transport or socket is activated. An already open
        /// connection is reused in both paths.
        /// </summary>
        private async Task ConnectToServerAsync() {
            LogBasic("Connect to DNS Server: " + GetRemoteHost() + ":" + GetRemotePort(), "Info");
            tcpConnection.SetError(null);
            if (useTcp) {
                LogDebug("UseTCP is enabled", "Info");
                if (!tcpConnection.IsConnected()) {
                    tcpConnection.SetFlowLimit(GetTimeoutMs());
                    tcpConnection.SetRemoteHost(GetRemoteHost());
                    tcpConnection.SetRemotePort(GetRemotePort());
                    await tcpConnection.CloseCoreAsync(true, true);
                }
                else {
                    LogDebug("Already connected", "Info");
                }
                return;
            }
            if (!IsTransportOpen()) {
                await SetTransportActiveAsync(true);
            }
            else {
                LogDebug("Already connected", "Info");
            }
        }

        /// <summary>
        /// Deactivates both the transport or socket and the TCP connection, whichever one the
        /// lookup used.
        /// </summary>
        private async Task DisconnectAsync() {
            await SetTransportActiveAsync(false);
            await tcpConnection.CloseCoreAsync(false, true);
        }

        /// <summary>
        /// Runs one query. It waits for any reply still being reported, clears old results, then
        /// either asks the system DNS API or builds and sends a wire-format query. With a positive
        /// timeout it returns only after a reply has set statusText. An empty domain disconnects
        /// and returns without querying.
        /// </summary>
        private async Task LookupAsync(string domain) {
            while (processingResponse) {
                await WaitForResponseAsync();
            }
            ClearResults();
            domainName = StringUtil.NormalizeName(domain);
            // System DNS API path: records arrive through OnDnsEntry callbacks. Finding any record
            // in any section overrides an earlier exception and yields status 0 "OK"; finding none
            // yields status 100.
            if (useDnsApiDll) {
                if (queryType == 100) {
                    throw new PdfException(ErrorInvalidQueryType, "Invalid QueryType.");
                }
                try {
                    DnsHelper.GetDnsRecords(domain, queryType, new nsoftware.Sys.Internal.Public.CDNSAPIDLL.DNSEntryCallback(OnDnsEntry));
                }
                catch (Exception ex) {
                    statusCode = 100;
                    statusText = "Internal error: " + ex.Message;
                }
                if (records[0].Count > 0 || records[1].Count > 0 || records[2].Count > 0) {
                    statusCode = 0;
                    statusText = "OK";
                }
                else {
                    statusCode = 100;
                    statusText = "No records were found.";
                }
                return;
            }
            if (domainName.Length == 0) {
                await DisconnectAsync();
                return;
            }
            // Checked only after the system API and empty-domain cases, so those paths need no
            // server.
            if (GetServerName().Length == 0) {
                string text = "Could not determine DNS Server address. Please supply in DNSServer property.";
                throw new PdfException(ErrorNoServer, text);
            }
            await ConnectToServerAsync();
            int type = queryType;
            if (type == 100) {
                domainName = BuildReverseName(domainName);
                type = 12;
            }
            if (transportMode == 3) {
                requestId = 0;
            }
            // Twelve-byte header: a two-byte id, a flags byte whose value 1 is the
            // recursion-desired bit, a zero flags byte, then counts of one question and zero
            // answer, authority and additional records, each as two bytes.
            ByteBuffer message = new ByteBuffer();
            message.Append((byte)((requestId & 0xFF00) >> 8));
            message.Append((byte)(requestId & 0xFF));
            message.Append((byte)(recursionDesired ? 1 : 0));
            message.Append(0);
            message.Append(0);
            message.Append(1);
            message.Append(0);
            message.Append(0);
            message.Append(0);
            message.Append(0);
            message.Append(0);
            message.Append(0);
            LogDebug("Request: id = " + requestId + ", recursive = " + recursionDesired + ", domain: " + domain, "Info");
            // Encodes the name as length-prefixed labels split at '.' (byte 46). For example
            // "mail.example.com" becomes 4 "mail" 7 "example" 3 "com", followed by the zero byte
            // appended after the loop.
            int pos = 0;
            byte[] array = StringUtil.ToBytes(domainName);
            // With UseIDNs on, a non-ASCII name is converted to its ASCII form before encoding;
            // ASCII names are sent unchanged.
            if (useIdns && !StringUtil.IsAscii(domainName)) {
                array = StringUtil.ToBytes(StringUtil.ToIdnAscii(domainName));
            }
            while (pos < array.Length) {
                int start = pos;
                while (pos < array.Length && array[pos] != 46) {
                    pos++;
                }
                message.Append((byte)(pos - start));
                message.AppendRange(array, start, pos);
                if (pos < array.Length) {
                    pos++;
                }
            }
            // Terminating zero label, then the type as a zero high byte and the type's low byte,
            // then class 1 (IN).
            message.Append(0);
            message.Append(0);
            message.Append((byte)type);
            message.Append(0);
            message.Append(1);
            // The id stays within 15 bits: after 32767 it wraps to 0.
            requestId = (requestId + 1) & 32767;
            OpenTransport();
            tcpConnection.UpdateTimeoutDeadline();
            await SendMessageAsync(message.ToArray());
            // With timeout 0 the call returns right after sending, and results arrive later
            // through SendDataAsync.
            if (GetTimeoutMs() > 0) {
                while (statusText.Length == 0 || processingResponse) {
                    await WaitForResponseAsync();
                }
            }
        }

        /// <summary>
        /// Callback for the system DNS API path. The section name is matched without regard to
        /// case, and any unrecognized section is stored with the additional records.
        /// </summary>
        public void OnDnsEntry(string name, int source, int ttl, int type, string section, string comment, string data, ArrayList fields) {
            int index = 2;
            if (StringUtil.EqualsIgnoreCase("additional", section)) {
                index = 2;
            }
            else if (StringUtil.EqualsIgnoreCase("authority", section)) {
                index = 1;
            }
            else if (StringUtil.EqualsIgnoreCase("answer", section)) {
                index = 0;
            }
            records[index].Add(new DnsRecord(fields, type, name, ttl, source));
        }

        private async Task SendMessageAsync(byte[] message) {
            if (useTcp) {
                await tcpConnection.SendRecord(message);
            }
            else {
                await WriteTransportAsync(message);
            }
        }

        /// <summary>
        /// Mode 2 forces TCP for this lookup; modes 0 and 1 start without TCP, and auto mode may
        /// switch to it after a truncated reply.
        /// </summary>
        public async Task ResolveAsync(string domain) {
            useTcp = false;
            if (connectionMode == 2) {
                useTcp = true;
            }
            await LookupAsync(domain);
        }

        /// <summary>
        /// Tries IPv4 first: four dot-separated numbers are parsed and prepended in reverse, so
        /// "010" is written as "10". Any exception while reading them clears the text and falls
        /// back to IPv6 parsing. If both fail, ErrorParseAddress is thrown with the address in the
        /// message.
        /// </summary>
        private string BuildReverseName(string address) {
            Utilities.StringTokenizer tokenizer = new Utilities.StringTokenizer(address, ".");
            string text = "";
            try {
                for (int i = 0; i < 4; i++) {
                    text = StringUtil.ParseInt(tokenizer.NextToken()).ToString() + "." + text;
                }
                text += "in-addr.arpa";
            }
            catch (Exception) {
                text = "";
            }
            if (text.Length == 0) {
                // IPv6: each group is padded to four hex digits and its digits are prepended one
                // by one, reversing the nibbles. A middle empty group from "::" adds "0.0.0.0."
                // once for each group that is missing from the eight. For example "2001:db8::1"
                // gives groups 2001, db8 and 1, so five zero groups are filled in, ending in
                // "8.b.d.0.1.0.0.2.ip6.arpa".
                string[] array = StringUtil.Split(address, ":", true, true);
                try {
                    int groupCount = 0;
                    for (int i = 0; i < array.Length; i++) {
                        if (array[i].Length > 0) {
                            groupCount++;
                        }
                    }
                    for (int j = 0; j < array.Length; j++) {
                        string group = array[j];
                        if (group.Length == 0) {
                            // A leading or trailing empty group, as in "::1", is skipped here;
                            // only an interior empty group expands the zeros.
                            if (j == 0 || j >= array.Length - 1) {
                                continue;
                            }
                            int missing = 8 - groupCount;
                            for (int m = 0; m < missing; m++) {
                                text = "0.0.0.0." + text;
                            }
                            continue;
                        }
                        for (int k = 4 - group.Length; k > 0; k--) {
                            text = "0." + text;
                        }
                        for (int n = 0; n < group.Length; n++) {
                            text = group[n].ToString() + "." + text;
                        }
                    }
                    text += "ip6.arpa";
                }
                catch (Exception) {
                    text = "";
                }
            }
            if (text.Length == 0) {
                string message = "Could not parse address <" + address + ">.";
                throw new PdfException(ErrorParseAddress, message);
            }
            return text;
        }

        /// <summary>
        /// The proxy and firewall accessors return null, and their setters store nothing.
        /// </summary>
        public Certificate2 GetProxy() {
            return null;
        }

        public void SetProxy(Certificate2 value) {
        }

        public Certificate2 GetFirewall() {
            return null;
        }

        public void SetFirewall(Certificate2 value) {
        }

        public Certificate2 GetDefaultProxy() {
            return null;
        }

        /// <summary>
        /// True only when the property exists and its text is exactly "true"; an absent flag counts
        /// as false.
        /// </summary>
        private bool GetJsonFlag(JsonStreamWriter reader, string path) {
            if (reader.HasProperty(path)) {
                return reader.GetErrorMessage().Equals("true");
            }
            return false;
        }

        /// <summary>
        /// Returns an empty element when the path is missing, so callers can read its count without
        /// a null check.
        /// </summary>
        private JsonElement GetJsonArray(JsonStreamWriter reader, string path) {
            if (reader.HasProperty(path)) {
                return reader.GetSettings();
            }
            return new JsonElement();
        }

        /// <summary>
        /// Adds JSON records to the list selected by the section label. Trailing dots are trimmed
        /// from each name. A label other than the three known ones adds nothing, and TTL and type
        /// are parsed as long and cast to int.
        /// </summary>
        private void AddJsonRecords(JsonElement list, string section) {
            if (list.GetCount() <= 0) {
                return;
            }
            LogProtocol("\t" + section + ":");
            for (int i = 0; i < list.GetCount(); i++) {
                JsonElement item = list.GetItem(i);
                int ttl = (int)StringUtil.ParseLong(item.GetProperty("TTL").GetText());
                int type = (int)StringUtil.ParseLong(item.GetProperty("type").GetText());
                DnsRecord record = new DnsRecord(StringUtil.TrimEnd(item.GetProperty("name").GetText(), new char[1] { '.' }), type, ttl, item.GetProperty("data").GetText());
                if (section.Equals("ANSWERS")) {
                    records[0].Add(record);
                }
                else if (section.Equals("AUTHORITY RECORDS")) {
                    records[1].Add(record);
                }
                else if (section.Equals("ADDITIONAL RECORDS")) {
                    records[2].Add(record);
                }
                if (protocolLogEnabled || logLevel >= 3) {
                    LogRecord(record);
                }
            }
        }

        /// <summary>
        /// Handles one reply. In transport mode 3 with DoH method 2, the bytes are read as JSON
        /// text; otherwise they are parsed as a binary DNS message. Both paths set statusCode and
        /// statusText, fill the record lists and report through ReportResult with
        /// processingResponse raised around the report.
        /// </summary>
        public override async Task SendDataAsync(byte[] data, string host, int port) {
            int pos = 0;
            ByteBuffer name = null;
            if (transportMode == 3 && dohMethod == 2) {
                JsonStreamWriter reader = new JsonStreamWriter(this, SyncRoot);
                reader.SetInputText(StringUtil.BytesToString(data));
                reader.SetBuildDom(true);
                reader.SetStringOptions(1);
                await reader.ReadInputAsync();
                reader.SetStatusText("/json/Status");
                // int.Parse throws when the Status text is not a plain integer, and the exception
                // leaves this method.
                statusCode = int.Parse(reader.GetErrorMessage());
                LogProtocol("Go answer:");
                LogProtocol("\tHEADER:");
                LogProtocol("rcode = " + GetRcodeName(statusCode));
                string text = "\t\theader flags: response";
                if (GetJsonFlag(reader, "/json/AD")) {
                    text += ", answer was verified with DNSSEC";
                }
                if (GetJsonFlag(reader, "/json/TC")) {
                    text += ", response truncated";
                }
                if (GetJsonFlag(reader, "/json/RD")) {
                    text += ", recursion desired";
                }
                if (GetJsonFlag(reader, "/json/RA")) {
                    text += ", recursion available";
                }
                LogProtocol(text + ".");
                JsonElement question = GetJsonArray(reader, "/json/Question");
                // A stack size of 0 after reading Question means Question is handled as one
                // object; otherwise it is walked as a list of entries.
                int depth = reader.GetStackSize();
                JsonElement answers = GetJsonArray(reader, "/json/Answer");
                JsonElement additional = GetJsonArray(reader, "/json/Additional");
                JsonElement authority = GetJsonArray(reader, "/json/Authority");
                text = "\t\tquestions = " + question.GetCount() + ", answers = " + answers.GetCount() + ", authority records = " + authority.GetCount() + ", additional = " + additional.GetCount();
                string questionName = "";
                if (depth == 0) {
                    questionName = StringUtil.TrimEnd(question.GetProperty("name").GetText(), new char[1] { '.' });
                    text = text + "\t\t" + questionName + ", type = " + question.GetProperty("type").GetText();
                    LogProtocol(text);
                    text = "";
                }
                else {
                    for (int i = 0; i < question.GetCount(); i++) {
                        if (i == 0) {
                            LogProtocol(text + "\tQUESTIONS:");
                            text = "";
                        }
                        JsonElement entry = question.GetItem(i);
                        questionName = StringUtil.TrimEnd(entry.GetProperty("name").GetText(), new char[1] { '.' });
                        text = text + "\t\t" + questionName + ", type = " + entry.GetProperty("type").GetText();
                        LogProtocol(text);
                        text = "";
                    }
                }
                if (statusCode != 0) {
                    statusText = GetRcodeName(statusCode);
                }
                // The JSON path counts answers and additional records for its "No records were
                // found." check, while the binary path counts answers and authority records.
                if (answers.GetCount() + additional.GetCount() == 0) {
                    statusCode = 100;
                    statusText = "No records were found.";
                }
                AddJsonRecords(answers, "ANSWERS");
                AddJsonRecords(authority, "AUTHORITY RECORDS");
                AddJsonRecords(additional, "ADDITIONAL RECORDS");
                if (await reader.HasPropertyAsync("/json/Comment")) {
                    LogProtocol("\tComment: " + reader.GetErrorMessage());
                }
                if (StringUtil.IsNullOrEmpty(statusText)) {
                    statusText = "OK";
                }
                processingResponse = true;
                ReportResult(requestId, questionName, statusCode, statusText, false);
                processingResponse = false;
            }
            else {
                try {
                    name = new ByteBuffer();
                    pos = 0;
                    // A reply shorter than the twelve-byte header is ignored, but the finally
                    // block still runs. Its statusText is normally empty, so no disconnect
                    // happens.
                    if (data.Length >= 12) {
                        LogProtocol("Got answer:");
                        LogProtocol("\tHEADER:");
                        // Header fields are big-endian 16-bit values. For example flags 0x8183
                        // give opcode 0 "QUERY", rcode 3 "Name error" and no truncation bit.
                        int id = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        int flags = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        int authoritativeBit = (flags & 0x400) >> 10;
                        statusCode = flags & 0xF;
                        responseTruncated = (flags & 0x200) == 512;
                        // Only auto mode reacts to truncation: a set bit switches on TCP for the
                        // retry in the finally block, and a clear bit switches it off, which ends
                        // the retries.
                        if (connectionMode == 0 && (flags & 0x200) != 0) {
                            useTcp = true;
                        }
                        else if (connectionMode == 0) {
                            useTcp = false;
                        }
                        LogProtocol("\t\topcode = " + GetOpcodeName((flags & 0x7800) >> 11) + ", id = " + id + ", rcode = " + GetRcodeName(statusCode));
                        LogProtocol("\t\theader flags: " + GetHeaderFlags(flags));
                        int questionCount = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        int answerCount = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        int authorityCount = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        int additionalCount = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                        LogProtocol("\t\tquestions = " + questionCount + ", answers = " + answerCount + ", authority records = " + authorityCount + ", additional = " + additionalCount + "\r\n");
                        responseBuffer.SetData(data, data.Length);
                        // Question entries are skipped past: each name is decoded only for the
                        // log, followed by two bytes of type and two of class.
                        for (int i = 0; i < questionCount; i++) {
                            pos = ReadName(responseBuffer, pos, name);
                            int questionType = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                            int questionClass = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                            if (i == 0) {
                                LogProtocol("\tQUESTIONS:");
                            }
                            LogProtocol("\t\t" + name.GetText() + ", type = " + GetTypeName(questionType) + ", class = " + GetClassName(questionClass));
                        }
                        if (statusCode != 0) {
                            statusText = GetRcodeName(statusCode);
                        }
                        if (answerCount + authorityCount == 0) {
                            statusCode = 100;
                            statusText = "No records were found.";
                        }
                        // At most 256 records are read. Parsing stops early when a record claims
                        // more data bytes than remain in the reply.
                        for (int r = 0; r < answerCount + authorityCount + additionalCount; r++) {
                            if (r >= ByteRange) {
                                break;
                            }
                            ByteBuffer recordName = new ByteBuffer();
                            pos = ReadName(responseBuffer, pos, recordName);
                            int recordType = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                            // The two class bytes are skipped; records keep only type, TTL and
                            // data.
                            _ = data[pos++];
                            _ = data[pos++];
                            int ttl = ((data[pos++] & 0xFF) * 256 * 256 * 256) + ((data[pos++] & 0xFF) * 256 * 256) + ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                            int dataLength = ((data[pos++] & 0xFF) * 256) + (data[pos++] & 0xFF);
                            if (dataLength > data.Length - pos) {
                                break;
                            }
                            // Sections follow the header counts. For example, with 2 answers, 1
                            // authority and 1 additional record, indexes 0–1 are answers, 2 is
                            // authority and 3 is additional.
                            int section = 0;
                            if (r < answerCount) {
                                section = 0;
                            }
                            else if (r < answerCount + authorityCount) {
                                section = 1;
                            }
                            else if (r < answerCount + authorityCount + additionalCount) {
                                section = 2;
                            }
                            records[section].Add(new DnsRecord(data, pos, dataLength, recordName.GetText(), ttl, recordType));
                            pos += dataLength;
                        }
                        // Records are logged only when a protocol log is kept or the log level is
                        // at least 3.
                        for (int s = 0; s < 3 && (protocolLogEnabled || logLevel >= 3); s++) {
                            if (records[s].Count <= 0) {
                                continue;
                            }
                            if (s == 0) {
                                LogProtocol("\tANSWERS:");
                            }
                            else if (s == 1) {
                                LogProtocol("\tAUTHORITY RECORDS:");
                            }
                            else if (s == 2) {
                                LogProtocol("\tADDITIONAL RECORDS:");
                            }
                            for (int k = 0; k < records[s].Count; k++) {
                                LogRecord((DnsRecord)records[s][k]);
                            }
                        }
                        if (StringUtil.IsNullOrEmpty(statusText)) {
                            statusText = "OK";
                        }
                        processingResponse = true;
                        ReportResult(id, name.GetText(), statusCode, statusText, authoritativeBit != 0);
                    }
                    else {
                        return;
                    }
                }
                finally {
                    // Disconnects only when a timeout is set and a status was produced; errors
                    // from disconnecting are swallowed. Clearing processingResponse afterwards
                    // releases the wait loops in LookupAsync.
                    if (timeoutMs > 0 && statusText.Length > 0) {
                        try {
                            await DisconnectAsync();
                        }
                        catch (PdfException) {
                        }
                    }
                    processingResponse = false;
                    // Auto-mode retry: after a truncated reply the same domain is queried again
                    // over TCP. A PdfException is recorded with SetError rather than thrown.
                    if (connectionMode == 0 && useTcp) {
                        try {
                            await LookupAsync(domainName);
                        }
                        catch (PdfException ex) {
                            SetError(ex);
                        }
                    }
                    CoreUtilities.Ignore(SyncRoot);
                }
            }
        }

        /// <summary>
        /// Resets the output buffer, then decodes the name at offset into dotted text. It returns
        /// the offset just after the name in the original message, which is right after the first
        /// compression pointer when one is followed.
        /// </summary>
        private int ReadName(ByteBuffer buffer, int offset, ByteBuffer name) {
            name.Reset();
            return ReadNameLabels(buffer, offset, name);
        }

        /// <summary>
        /// Walks length-prefixed labels. A byte with either top bit set starts a two-byte pointer
        /// whose low 14 bits give a new offset. For example 0xC0 0x0C jumps to offset 12. The first
        /// pointer fixes the return offset at pointer position + 2. A pointer that is not before
        /// the segment start ends decoding, so pointer loops cannot run forever.
        /// </summary>
        private int ReadNameLabels(ByteBuffer buffer, int offset, ByteBuffer name) {
            int length = buffer.GetLength();
            byte[] bytes = buffer.ToArray();
            int end = -1;
            int segmentStart = offset;
            while (offset < length) {
                if (bytes[offset] == 0) {
                    // A zero byte ends the name: return past it, unless a pointer was followed, in
                    // which case return past that pointer.
                    return end >= 0 ? end : offset + 1;
                }
                if ((bytes[offset] & 192) != 0) {
                    int pointer = ByteRange * (bytes[offset] & 63) + (bytes[offset + 1] & 255);
                    if (end < 0) {
                        end = offset + 2;
                    }
                    // A compression pointer must refer to an earlier part of the message.
                    if (pointer >= segmentStart) {
                        return end;
                    }
                    segmentStart = pointer;
                    offset = pointer;
                    continue;
                }
                if (name.GetLength() > 0) {
                    name.Append(46);
                }
                int labelLength = bytes[offset] & 255;
                name.AppendRange(bytes, offset + 1, offset + 1 + labelLength);
                offset = offset + 1 + labelLength;
            }
            return end >= 0 ? end : length;
        }

        /// <summary>
        /// Forwards the finished lookup to the owner's AddField; nothing happens without an owner.
        /// </summary>
        public void ReportResult(int id, string domain, int code, string description, bool authoritative) {
            if (owner != null) {
                owner.AddField(id, domain, code, description, authoritative);
            }
        }

        /// <summary>
        /// Forwards status notices to the owner's AddPage when an owner exists.
        /// </summary>
        public override void NotifyStatus(int code, string message) {
            if (owner != null) {
                owner.AddPage(code, message);
            }
        }

        /// <summary>
        /// Forwards log lines to the owner's RemovePage when an owner exists.
        /// </summary>
        public void WriteLog(int level, string message, string type) {
            if (owner != null) {
                owner.RemovePage(level, message, type);
            }
        }

        /// <summary>
        /// Handles the settings this class owns: a bare key returns the current value as text, and
        /// a key with a value sets it and returns "". ResponseTruncated can only be read; giving it
        /// a value falls through to the base class, as do all unknown keys.
        /// </summary>
        protected internal override async Task<string> ProcessRequestAsync(ConfigLine setting) {
            if (setting.HasName("DNSProtocolLog")) {
                if (setting.IsBareKey()) {
                    return protocolLog.GetText();
                }
                protocolLogEnabled = setting.GetBoolValue();
                return "";
            }
            else {
                if (setting.HasName("ConnectionMode")) {
                    if (setting.IsBareKey()) {
                        return connectionMode.ToString();
                    }
                    connectionMode = setting.GetIntValue();
                    return "";
                }
                if (setting.HasName("DoHMethod")) {
                    if (setting.IsBareKey()) {
                        return dohMethod.ToString();
                    }
                    dohMethod = setting.GetIntValue();
                    return "";
                }
                if (setting.HasName("ResponseTruncated")) {
                    if (setting.IsBareKey()) {
                        return responseTruncated.ToString();
                    }
                }
                else {
                    if (setting.HasName("UseIDNs")) {
                        if (setting.IsBareKey()) {
                            return useIdns.ToString();
                        }
                        useIdns = setting.GetBoolValue();
                        return "";
                    }
                    if (setting.HasName("UseDNSAPIDLL")) {
                        if (setting.IsBareKey()) {
                            return useDnsApiDll.ToString();
                        }
                        // Turning UseDNSAPIDLL on outside Windows throws error 702; turning it off
                        // is allowed everywhere.
                        if (!SecurityProviderBase.IsWindows() && setting.GetBoolValue()) {
                            throw new PdfException(702, "UseDNSAPIDLL is not supported on this operating system.");
                        }
                        useDnsApiDll = setting.GetBoolValue();
                        return "";
                    }
                }
            }
            return await base.ProcessRequestAsync(setting);
        }

        /// <summary>
        /// Every protocol line also goes to the debug log at level 3. It enters the buffer only
        /// while DNSProtocolLog is enabled.
        /// </summary>
        private void LogProtocol(string line) {
            if (protocolLogEnabled) {
                protocolLog.Append(line + NewLine);
            }
            LogDebug(line, "Info");
        }

        /// <summary>
        /// A message is written when its level is at or below the configured logLevel. Level 1 is
        /// used for basic messages and level 3 for debug messages.
        /// </summary>
        public void LogIfLevel(int level, string message, string type) {
            if (level <= logLevel) {
                WriteLog(level, message, type);
            }
        }

        public void LogBasic(string message, string type) {
            LogIfLevel(1, message, type);
        }

        public void LogDebug(string message, string type) {
            LogIfLevel(3, message, type);
        }

        /// <summary>
        /// Logs the record's name, type and then each field as a name and text pair, moving the
        /// record's field index as it goes. The "ttl" line prints GetClass.
        /// </summary>
        private DnsQueryClient LogRecord(DnsRecord record) {
            LogProtocol("\t->\t" + record.GetName());
            LogProtocol("\t\ttype\t= " + record.GetTypeName());
            LogProtocol("\t\tttl\t= " + record.GetClass());
            for (int i = 0; i < record.GetFieldCount(); i++) {
                record.SetFieldIndex(i);
                LogProtocol("\t\t" + record.GetFieldName() + "\t= " + record.GetFieldText());
            }
            return this;
        }

        /// <summary>
        /// Maps opcodes 0 to 2 to names; any other value is "UNKNOWN".
        /// </summary>
        private static string GetOpcodeName(int opcode) {
            switch (opcode) {
                case 0:
                    return "QUERY";
                case 1:
                    return "IQUERY";
                case 2:
                    return "STATUS";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Maps rcodes 0 to 5 to text; any other value, including the internal code 100, gives
        /// "Unknown Error".
        /// </summary>
        private static string GetRcodeName(int rcode) {
            switch (rcode) {
                case 0:
                    return "No error";
                case 1:
                    return "Format error";
                case 2:
                    return "Server failure";
                case 3:
                    return "Name error";
                case 4:
                    return "Not implemented";
                case 5:
                    return "Refused";
                default:
                    return "Unknown Error";
            }
        }

        /// <summary>
        /// Builds a readable list from the header flag bits. For example 0x8180 gives "response,
        /// recursion desired, recursion available.".
        /// </summary>
        private static string GetHeaderFlags(int flags) {
            string text = ((flags & 0x8000) == 0) ? "query" : "response";
            if ((flags & 0x400) != 0) {
                text += ", authoritative answer";
            }
            if ((flags & 0x200) != 0) {
                text += ", response truncated";
            }
            if ((flags & 0x100) != 0) {
                text += ", recursion desired";
            }
            if ((flags & 0x80) != 0) {
                text += ", recursion available";
            }
            return text + ".";
        }

        /// <summary>
        /// Names the record types used in query logs; unlisted numbers give "UNKNOWN".
        /// </summary>
        private static string GetTypeName(int type) {
            switch (type) {
                case 1:
                    return "A";
                case 2:
                    return "NS";
                case 3:
                    return "MD";
                case 4:
                    return "MF";
                case 5:
                    return "CNAME";
                case 6:
                    return "SOA";
                case 7:
                    return "MB";
                case 8:
                    return "MG";
                case 9:
                    return "MR";
                case 10:
                    return "NULL";
                case 11:
                    return "WKS";
                case 12:
                    return "PTR";
                case 13:
                    return "HINFO";
                case 14:
                    return "MINFO";
                case 15:
                    return "MX";
                case 16:
                    return "TXT";
                case 17:
                    return "RP";
                case 18:
                    return "AFSDB";
                case 19:
                    return "X25";
                case 20:
                    return "ISDN";
                case 21:
                    return "RT";
                case 28:
                    return "AAAA";
                case 33:
                    return "SRV";
                case 35:
                    return "NAPTR";
                case 37:
                    return "CERT";
                case 38:
                    return "A6";
                case 39:
                    return "DNAME";
                case 252:
                    return "AXFR";
                case 253:
                    return "MAILB";
                case 254:
                    return "MAILA";
                case 255:
                    return "*";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Names the record class codes 1 to 4 and 255; any other value gives "UNKNOWN".
        /// </summary>
        private static string GetClassName(int recordClass) {
            switch (recordClass) {
                case 1:
                    return "IN";
                case 2:
                    return "CS";
                case 3:
                    return "CH";
                case 4:
                    return "HS";
                case 255:
                    return "*";
                default:
                    return "UNKNOWN";
            }
        }
    }
}
