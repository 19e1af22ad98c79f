/*
 * Keeps the proxy or firewall settings for a connection: host, port, type, credentials and a few
 * flags. While SetConnected(true) is in effect, the setters for authorization, host, password,
 * port, type, user and auto-detect throw error 211. The proxy-enabled flag, bypass list, tag and
 * proxy-in-use flag can still change. Setting the user or password rebuilds the authorization
 * string from both, so a later such change replaces any value given through
 * SetFirewallAuthorization.
 */
namespace PdfSigning {
    internal class FirewallSettings : DocumentBase {
        public const int ErrorCodeConnected = 211;

        // Firewall codes
        public const int FirewallTypeNone = 0;
        public const int FirewallTypeOne = 1;
        public const int FirewallTypeTwo = 2;
        public const int FirewallTypeThree = 3;
        public const int FirewallTypeFour = 4;
        public const int FirewallTypeFive = 5;
        public const int FirewallTypeEight = 8;
        public const int FirewallTypeEleven = 11;
        public const int FirewallTypeTen = 10;
        public const int FirewallTypeSeven = 7;

        private bool _connected;
        private string _authorization = "";
        private string _host = "";
        private int _port;
        private int _type;
        private string _password = "";
        private string _user = "";
        private bool _autoDetect;
        private bool _proxyEnabled;
        private string _bypassList = "";
        private string _tag = "";
        private bool _proxyInUse = true;

        public FirewallSettings() { }
        /// <summary>
        /// Order matters here: the port is stored before the type, so a non-zero port is kept,
        /// while port 0 with a non-zero type takes that type's default.
        /// </summary>
        public FirewallSettings(string host, string password, int port, int type, string user) {
            SetFirewallHost(host);
            SetFirewallPassword(password);
            SetFirewallPort(port);
            SetFirewallType(type);
            SetFirewallUser(user);
        }
        public string GetFirewallAuthorization() { return _authorization; }
        public string GetFirewallHost() { return _host; }
        public string GetFirewallPassword() { return _password; }
        public int GetFirewallPort() { return _port; }
        public int GetFirewallType() { return _type; }
        public string GetFirewallUser() { return _user; }
        public bool IsConnected() { return _connected; }
        public bool GetAutoDetect() { return _autoDetect; }
        public bool IsProxyEnabled() { return _proxyEnabled; }
        public string GetBypassList() { return _bypassList; }
        public string GetTag() { return _tag; }

        public void SetFirewallAuthorization(string authorization) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall Authorization while connected.");

            // Null is stored as an empty string here and in the other string setters, so the
            // getters, Equals and GetHashCode never see null.
            _authorization = (authorization != null ? authorization : "");
        }

        public void SetFirewallHost(string host) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall Host while connected.");

            _host = (host != null ? host : "");
        }

        public void SetFirewallPassword(string password) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall Password while connected.");

            _password = (password != null ? password : "");
            UpdateAuthorization();
        }

        public void SetFirewallPort(int port) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall Port while connected.");

            _port = port;
        }

        public void SetFirewallType(int type) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall Type while connected.");

            _type = type;

            // A default is filled in only while the port is unset: type 1 gives 80 and any other
            // non-zero type gives 1080, e.g. SetFirewallType(2) on a fresh object sets port 1080.
            // Type 0 leaves the port at 0.
            if (_port == 0 && type != 0) {
                _port = (type == 1 ? 80 : 1080); // 1=http, *=socks
            }
        }

        public void SetFirewallUser(string user) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall User while connected.");

            _user = (user != null ? user : "");
            UpdateAuthorization();
        }

        public void SetAutoDetect(bool autoDetect) {
            if (_connected)
                throw new PdfException(ErrorCodeConnected, "Cannot change Firewall AutoDetect while connected.");

            _autoDetect = autoDetect;
        }

        public void SetProxyEnabled(bool proxyEnabled) { _proxyEnabled = proxyEnabled; }
        public void SetBypassList(string bypassList) { _bypassList = (bypassList != null ? bypassList : ""); }
        public void SetTag(string tag) { _tag = (tag != null ? tag : ""); }

        void UpdateAuthorization() {
            // Both Length checks compare with '\0', that is with 0, so the authorization is
            // cleared only when user and password are both empty. A user with no password still
            // gets an encoded "name:" string.
            if (_user.Length == '\0' && _password.Length == '\0') {
                _authorization = "";
                return;
            }

            // Encodes "user:password" through DigestWriter with format 1 and a line length of
            // 0xffff.
            DigestWriter stun = new DigestWriter(null, new object());

            stun.SetFormat(1);
            stun.SetLineLength(0xffff);
            stun.SetInput(StringUtil.ToBytes(_user + ":" + _password));

            // A PdfException from SetLineBreak is ignored, so the encoding still runs with the
            // settings made before it.
            try {
                stun.SetLineBreak(2);
            } catch (PdfException) {
            }

            _authorization = StringUtil.BytesAsText(stun.Encode());
        }

        public bool GetProxyInUse() { return _proxyInUse; }
        public void SetProxyInUse(bool proxyInUse) { _proxyInUse = proxyInUse; }

        /// <summary>
        /// The guarded setters read only this flag, and the class sets it nowhere else, so the
        /// caller marks the connection open and closed.
        /// </summary>
        public void SetConnected(bool b) {
            _connected = b;
        }

        // Note that this implementation doesn't require all fields to be the same, just the most important ones
        public override bool Equals(object obj) {
            if (this == obj)
                return true; // easy check

            if (!(obj is FirewallSettings))
                return false; // easy check

            FirewallSettings rhs = (FirewallSettings)obj;
            // Leaves out _connected and _proxyEnabled, so settings that differ only in those
            // compare equal.
            return _authorization.Equals(rhs._authorization) && _host.Equals(rhs._host) && _password.Equals(rhs._password) &&
              _user.Equals(rhs._user) && _bypassList.Equals(rhs._bypassList) && _tag.Equals(rhs._tag) &&
              _autoDetect == rhs._autoDetect && _port == rhs._port && _type == rhs._type && _proxyInUse == rhs._proxyInUse;
        }

        public override int GetHashCode() {
            // XORs the hashes of exactly the fields Equals compares, so equal objects keep equal
            // hashes. A field added to one of the two methods must be added to the other.
            return _authorization.GetHashCode() ^ _host.GetHashCode() ^ _password.GetHashCode() ^ _user.GetHashCode() ^ _bypassList.GetHashCode() ^ _tag.GetHashCode() ^ _autoDetect.GetHashCode() ^ _port.GetHashCode() ^ _type.GetHashCode() ^ _proxyInUse.GetHashCode();
        }
    }
}
