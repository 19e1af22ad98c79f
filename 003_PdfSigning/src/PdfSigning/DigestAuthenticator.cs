/*
 * Implements HTTP Digest authentication for both sides of an exchange, plus three small helpers: a
 * progress percentage tracker, a bit mask built from two protection modes, and a runner that holds
 * one deferred connection action. On the client side, ParseChallenge reads a server challenge,
 * SetCredentials and SetRequest supply user and request data, and BuildAuthorizationHeader
 * produces the reply, counting each use of the nonce. On the server side, CreateChallengeHeader
 * issues and stores a nonce and opaque value, ParseAuthorizationHeader checks the client's header
 * against them and adopts its fields, and Validate recomputes the response with a password. Both
 * sides share ComputeResponse, which reads the authenticator's stored fields.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace PdfSigning {
	/// <summary>
	/// Turns a position within the current phase into a whole percentage, remembering the last one
	/// computed.
	/// </summary>
	internal class ProgressTracker {
		// total amount of the current phase
		internal long Total;
		// sets Total
		public void SetTotal(long total) {
			Total = total;
		}
		// clears Total and the last percentage
		public void Reset() {
			Total = 0L;
			// -1 marks that no percentage has been computed since the reset.
			lastPercent = -1;
		}
		// returns the percentage for the position
		internal int UpdatePercent(long position) {
			// The previous percentage is kept when the total is unknown or the position is zero,
			// so -1 comes back until a first valid update. For Total 200 and position 50 the
			// result is 100*50/200 = 25; the product is taken in long before dividing, and
			// positions past Total give more than 100.
			if (Total > 0L && position > 0L) {
				lastPercent = (int)(100L * position / Total);
			}
			return lastPercent;
		}
		int lastPercent = -1;
	}
	internal class ProtectionOptions {
		public int FirstMode;
		public int SecondMode;
		public bool IsActive;
		public bool IsVerified;
		public int Level;
		// combines both modes into a bit mask
		public int GetFlags() {
			// Each mode adds one bit for value 1 or 2 and nothing for any other value; for example
			// FirstMode 2 and SecondMode 1 give 2 | 4 = 6.
			int flags = 0;
			if (FirstMode == 1) {
				flags |= 1;
			} else
				if (FirstMode == 2) {
					flags |= 2;
				}
			if (SecondMode == 1) {
				flags |= 4;
			} else if (SecondMode == 2) {
				flags |= 8;
			}
			return flags;
		}
		public bool IsStrict = true;
		public string KeyHash = "6d99fb265eb1c5b3744765fcbc648f3cd8e1bffafdc4c2f99b9d47cf7ff1c24f";
	}
	/// <summary>
	/// One instance holds a single credential, request and challenge state that every public method
	/// reads or rewrites, so interleaving two exchanges on one instance mixes their values.
	/// </summary>
	internal class DigestAuthenticator {// HTTP Digest authentication
		// nonce count
		int nonceCount;
		// clears the challenge data
		public void ClearChallenge() {
			realm = "";
			qop = "";
			nonce = "";
			opaque = "";
			// Unlike the field initializer, the cleared algorithm is MD5, so a fresh instance
			// starts with MD5 because the constructor runs ResetAll.
			algorithm = "MD5";
			cnonce = "";
			nonceCount = 0;
		}
		// clears all data
		public void ResetAll() {
			ClearChallenge();
			username = "";
			password = "";
			uri = "";
			method = "";
			body = new byte[0];
		}
		string realm = "";
		string qop = "";
		string nonce = "";
		string opaque = "";
		string algorithm = "";
		string cnonce = "";
		string username = "";
		string password = "";
		string uri = "";
		string method = "";
		byte[] body = new byte[0];
		public DigestAuthenticator() {
			ResetAll();
		}
		// set username and possible password
		public void SetCredentials(string user, string pass) {
			username = user;
			password = pass;
		}
		// returns username
		public string GetUsername() {
			return username;
		}
		// returns realm
		public string GetRealm() {
			return realm;
		}
		// binds op-specific variables
		public void SetRequest(string requestMethod, string requestUri, byte[] requestBody) {
			method = requestMethod;
			uri = requestUri;
			body = requestBody;
			if (body == null) {
				// A null body becomes empty so auth-int hashing always has bytes to convert.
				body = new byte[0];
			}
		}
		// sets a new challenge (latest one)
		public void ParseChallenge(string challenge) {
			// Clearing first means attributes missing from this challenge become empty rather than
			// keeping values from an earlier one.
			ClearChallenge();
			qop = GetAttribute(challenge, "qop");
			algorithm = GetAttribute(challenge, "algorithm");
			if (algorithm.Length == 0) {
				algorithm = "MD5";
			}
			realm = GetAttribute(challenge, "realm");
			nonce = GetAttribute(challenge, "nonce");
			opaque = GetAttribute(challenge, "opaque");
			// Only auth and auth-int are usable: the first of them in the offered list is kept,
			// and qop ends empty when neither appears, which selects the response form without nc
			// and cnonce. For qop="auth-int,auth" the choice is auth-int.
			if (qop.Length > 0) {
				string[] options = StringUtil.Split(qop, ",", true);
				qop = "";
				for (var i = 0; i < options.Length; i++) {
					if (options[i].Equals("auth") || options[i].Equals("auth-int")) {
						qop = options[i];
						break;
					}
				}
			}
			if (qop.Length > 0 && !cnonce.StartsWith("*", StringComparison.Ordinal)) {
				// A new client nonce is made by hashing the challenge values with the current
				// clock, and the count restarts so the first header sends nc for 1.
				cnonce = qop + algorithm + realm + nonce + opaque + App.Core.Clock.Now2().ToString();
				cnonce = Hash(6, cnonce);
				nonceCount = 0;
			}
		}
		// returns the response
		public string ComputeResponse() {
			int hashAlgorithm = -1;
			var clientNonce = cnonce;
			// A leading asterisk on the stored client nonce is dropped before it enters the hash.
			if (clientNonce.StartsWith("*", StringComparison.Ordinal)) {
				clientNonce = StringUtil.SubstringFrom(clientNonce, 1);
			}
			string ha1Input = "";
			if (algorithm.StartsWith("MD5", StringComparison.Ordinal)) {
				hashAlgorithm = 6;
				ha1Input = username + ":" + realm + ":" + password;
				// For MD5-sess, matched without regard to case, the first hash input becomes
				// H(user:realm:password):nonce:cnonce.
				if (algorithm.Equals("MD5-sess", StringComparison.OrdinalIgnoreCase)) {
					ha1Input = Hash(hashAlgorithm, ha1Input) + ":" + nonce + ":" + clientNonce;
				}
			}
			string ha2Input = method + ":" + uri;
			// With auth-int the request body, read as Latin-1 text, is hashed into the second
			// part.
			if (StringUtil._H5A(qop, "auth-int")) {
				ha2Input = ha2Input + ":" + Hash(hashAlgorithm, StringUtil.ToLatin1Text(body));
			}
			string response = nonce + ":";
			if (qop.Length > 0) {
				// The count is used as it stands: BuildAuthorizationHeader raises it before
				// calling here, and on the server side it comes from the client's nc, so both
				// sides hash the same value.
				string nc = StringUtil.ToLatin1Text(StringUtil.Encode(8, StringUtil.FlagsToNamedBits(nonceCount, 4)));
				response = response + nc + ":" + clientNonce + ":" + qop + ":";
			}
			response += Hash(hashAlgorithm, ha2Input);
			string ha1 = Hash(hashAlgorithm, ha1Input);
			// ComputeDigest puts HA1 and a colon in front, so the result hashes
			// HA1:nonce:nc:cnonce:qop:HA2 when a qop is set and HA1:nonce:HA2 otherwise, where HA2
			// is the hash of method:uri, extended with the body hash for auth-int.
			response = ComputeDigest(hashAlgorithm, ha1, response);
			return response;
		}
		// returns authentication header with the latest data
		public string BuildAuthorizationHeader() {
			// No header is produced before credentials and a challenge nonce exist.
			if (username.Length == 0 || nonce.Length == 0) {
				return "";
			}
			Utilities.StringBuilderLite header = new Utilities.StringBuilderLite("Digest username=\"" + username + "\"");
			header.Append(", realm=\"" + realm + "\"");
			if (qop.Length > 0) {
				header.Append(", qop=\"" + qop + "\"");
			}
			header.Append(", algorithm=\"" + algorithm + "\"");
			header.Append(", uri=\"" + uri + "\"");
			header.Append(", nonce=\"" + nonce + "\"");
			// Each header raises the count first, so repeated calls for one nonce send 1, 2, 3 and
			// so on; nc is written without quotes.
			byte[] nc = StringUtil.Encode(8, StringUtil.FlagsToNamedBits(++nonceCount, 4));
			header.Append(", nc=" + StringUtil.ToLatin1Text(nc));
			var clientNonce = cnonce;
			if (clientNonce.StartsWith("*", StringComparison.Ordinal)) {
				clientNonce = StringUtil.SubstringFrom(clientNonce, 1);
			}
			header.Append(", cnonce=\"" + clientNonce + "\"");
			// The response is computed after the increment, so it hashes the same nc placed in the
			// header.
			header.Append(", response=\"" + ComputeResponse() + "\"");
			if (opaque.Length > 0) {
				header.Append(", opaque=\"" + opaque + "\"");
			}
			return header.GetText();
		}
		// returns a challenge header and updates latest challenge data
		public string CreateChallengeHeader(string realmName, string algorithmName) {
			realm = realmName;
			// The name is upper-cased, so for example md5-sess is sent as MD5-SESS.
			algorithm = algorithmName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			// Nonce and opaque are each 20 random bytes in Base64 and stay in the fields, so a
			// later ParseAuthorizationHeader on this instance demands the same values.
			byte[] nonceBytes = CryptoEngine.GenerateRandomBytes(20);
			nonce = StringUtil.BytesToBase64(nonceBytes);
			byte[] opaqueBytes = CryptoEngine.GenerateRandomBytes(20);
			opaque = StringUtil.BytesToBase64(opaqueBytes);
			TextBuilder challenge = new TextBuilder();
			challenge.AppendText("Digest ");
			challenge.AppendFormat("realm=\"%s\",", realmName);
			challenge.AppendText("qop=\"auth, auth-int\",");
			challenge.AppendFormat("algorithm=%s,", algorithm);
			challenge.AppendFormat("nonce=\"%s\",", nonce);
			challenge.AppendFormat("opaque=\"%s\"", opaque);
			return challenge.GetText();
		}
		// parses an authorization header and returns its response value
		public string ParseAuthorizationHeader(string header) {
			string resp = "";
			string userName = "";
			string authRealm = "";
			string authNonce = "";
			string authAlgorithm = "";
			string authCnonce = "";
			string authQop = "";
			string authOpaque = "";
			string authNc = "";
			// Each pass strips leading blanks, takes the text before the next '=' as an
			// upper-cased key, then reads either a quoted value up to the next double quote or a
			// bare value up to the next comma. The scheme word must already be removed: with
			// "Digest username=..." the first key is DIGEST USERNAME, which is unknown and throws.
			while (header.Length > 0) {
				while (header[0] == ' ' || header[0] == '\t') {
					header = StringUtil.SubstringFrom(header, 1);
				}
				int eq = header.IndexOf("=", StringComparison.Ordinal);
				if (eq < 0) {
					break;
				}
				string key = StringUtil.SubstringRange(header, 0, eq).Trim().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
				string value = "";
				header = StringUtil.SubstringFrom(header, eq + 1).Trim();
				if (header.Length == 0) {
					break;
				}
				if (header[0] == '"') {
					int endQuote = header.IndexOf("\"", 1, StringComparison.Ordinal);
					if (endQuote < 0) {
						break;
					}
					value = StringUtil.SubstringRange(header, 1, endQuote).Trim();
					header = StringUtil.SubstringFrom(header, endQuote + 1).Trim();
					if (header.StartsWith(",", StringComparison.Ordinal)) {
						header = StringUtil.SubstringFrom(header, 1).Trim();
					}
				} else {
					int comma = header.IndexOf(",", StringComparison.Ordinal);
					if (comma < 0) {
						value = header.Trim();
						header = "";
					} else {
						value = StringUtil.SubstringRange(header, 0, comma).Trim();
						header = StringUtil.SubstringFrom(header, comma + 1).Trim();
					}
				}
				// Keys are compared after upper-casing, so their case does not matter; a repeated
				// key keeps its last value, and uri is read but not stored, so the request uri
				// used in the hash comes from SetRequest.
				if (key.Equals("USERNAME")) {
					userName = value;
				} else if (key.Equals("REALM")) {
					authRealm = value;
				} else if (key.Equals("NONCE")) {
					authNonce = value;
				} else if (key.Equals("URI")) {
					// nothing to do!
				} else if (key.Equals("RESPONSE")) {
					resp = value;
				} else if (key.Equals("ALGORITHM")) {
					authAlgorithm = value;
				} else if (key.Equals("CNONCE")) {
					authCnonce = value;
				} else if (key.Equals("OPAQUE")) {
					authOpaque = value;
				} else if (key.Equals("QOP")) {
					authQop = value;
				} else if (key.Equals("NC")) {
					authNc = value;
				} else {
					throw new PdfException(0, "Unsupported auth attribute: " + key);
				}
			}

			// A stored realm or opaque that is still empty is taken from the header; the nonce must
			// come from a created challenge, and once one has been created, all must match it exactly.
			if (realm.Length == 0) {
				realm = authRealm;
			}
			if (opaque.Length == 0) {
				opaque = authOpaque;
			}
			if (nonce.Length == 0) {
				throw new PdfException(0, "Invalid auth nonce");
			}
			if (!authRealm.Equals(realm)) {
				throw new PdfException(0, "Invalid auth realm");
			}
			if (authQop.Length > 0 && !StringUtil._H5A(authQop, "auth") && !StringUtil._H5A(authQop, "auth-int")) {
				throw new PdfException(0, "Invalid auth qop");
			}
			if (!authOpaque.Equals(opaque)) {
				throw new PdfException(0, "Invalid auth opaque");
			}
			if (!authNonce.Equals(nonce)) {
				throw new PdfException(0, "Invalid auth nonce");
			}
			// The client's count, qop, client nonce, algorithm and user name replace the stored
			// ones so Validate recomputes from the inputs the client used; an empty nc counts as
			// 0.
			nonceCount = StringUtil.IsNullOrEmptyText(authNc) ? 0 : (int)StringUtil.ParseLong(authNc);
			qop = authQop;
			cnonce = authCnonce;
			// A missing algorithm counts as MD5; any name not starting with upper-case MD5 is then
			// refused.
			if (authAlgorithm.Length == 0) {
				authAlgorithm = "MD5";
			}
			if (!authAlgorithm.StartsWith("MD5", StringComparison.Ordinal)) {
				throw new PdfException(0, "Invalid auth algorithm");
			}
			algorithm = authAlgorithm;
			username = userName;
			// The returned response is what a caller passes to Validate as the expected value.
			return resp;
		}
		// returns true if the expected response matches the given password
		public bool Validate(string pass, string expected) {
			password = pass;
			// The given password replaces the stored one, and the comparison is exact and
			// case-sensitive.
			return ComputeResponse().Equals(expected);
		}
		// extracts string property
		static string GetAttribute(string header, string name) {
			int start = 0;
			int end = -1;
			int quotes = 0;
			// The first occurrence of name= anywhere in the header is used, with no check of the
			// character before it.
			start = header.IndexOf(name + "=", StringComparison.Ordinal);
			if (start == -1) {
				return "";
			}
			start += name.Length + 1;
			// For a quoted value the start moves past the opening quote and quotes becomes 1, so
			// commas are ignored until the closing quote brings it back to 0.
			if (header[start] == '"') {
				start += ++quotes;
			}
			for (int i = start; end == -1 && i < header.Length; i++) {
				char ch = header[i];
				if (ch == '"') {
					quotes--;
					continue;
				}
				if (ch == ',') {
					if (quotes == 0) {
						end = i;
					}
					// A quote just before the ending comma is left out. For realm="a,b",nonce=x
					// the comma inside quotes is skipped, the comma after the closing quote ends
					// the value, and the result is a,b.
					if (end > 0 && header[end - 1] == '"') {
						end--;
					}
					continue;
				}
			}
			if (end == -1) {
				// With no ending comma the value runs to the end of the header, leaving out a
				// closing quote if there is one.
				end = header.Length;
				if (end > start && header[end - 1] == '"') {
					end--;
				}
			}
			string value = StringUtil.SubstringRange(header, start, end);
			return value;
		}
		// hashes the text and returns it as hex
		static string Hash(int hashAlgorithm, string text) {
			// The text's bytes go through StringUtil.Encode with the given algorithm code and then
			// with code 8, and the result is read as Latin-1 text.
			byte[] data = StringUtil.ToBytes(text);
			data = StringUtil.Encode(hashAlgorithm, data);
			data = StringUtil.Encode(8, data);
			string hex = StringUtil.ToLatin1Text(data);
			return hex;
		}
		// hashes both parts joined by a colon
		static string ComputeDigest(int hashAlgorithm, string text, string data) {
			// From ComputeResponse, text is HA1 and data is the rest of the response string.
			text += ":" + data;
			return Hash(hashAlgorithm, text);
		}
	}
	/// <summary>
	/// Holds at most one pending connection action with its arguments; each Set method overwrites
	/// whatever was pending, and RunAsync later hands it to the ConnectionManager.
	/// </summary>
	internal class WorkflowRunner {
		const int VALUE = 2;
		const int REQUEST = 3;
		const int FAILED = 4;
		const int CANCELED = 5;
		const int INVOKE = 6;
		const int NAMED_ERROR = 7;
		const int COMPLETE = 8;
		ConnectionManager connection;
		int state;
		PdfException error;
		string name;
		object firstArg;
		object secondArg;
		byte[] certificate;
		string subject;
		string issuer;
		string status;
		bool[] accept;
		internal WorkflowRunner(ConnectionManager manager) {
			connection = manager;
		}
		internal void SetFailed(PdfException ex) {
			state = FAILED;
			error = ex;
		}
		internal void SetNamedError(string errorName, PdfException ex) {
			state = NAMED_ERROR;
			name = errorName;
			error = ex;
		}
		internal void SetCanceled(PdfException ex) {
			state = CANCELED;
			error = ex;
		}
		internal void SetRequest(byte[] cert, string certSubject, string certIssuer, string certStatus, bool[] certAccept) {
			state = REQUEST;
			certificate = cert;
			subject = certSubject;
			issuer = certIssuer;
			status = certStatus;
			accept = certAccept;
		}
		internal void SetValue(string value) {
			state = VALUE;
			// The value shares the status field used by a certificate request.
			status = value;
		}
		internal void SetInvoke(PdfException ex, object first, object second) {
			state = INVOKE;
			error = ex;
			firstArg = first;
			secondArg = second;
		}
		internal void SetComplete(PdfException ex) {
			state = COMPLETE;
			error = ex;
			// Arguments from an earlier invoke are dropped so they are no longer held.
			firstArg = null;
			secondArg = null;
		}
		// runs the pending action and clears it
		internal async Task RunAsync() {
			int current = state;
			// The state is cleared before any await, so an action set while the connection call
			// runs stays pending for the next run; with nothing pending the switch does nothing.
			state = 0;
			switch (current) {
				case FAILED:
					await connection.SendCloseNotifyAsync(error);
					break;
				case COMPLETE:
					connection.OnHandshakeFinished(error);
					break;
				case NAMED_ERROR:
					connection.LogResult(name, error);
					break;
				case CANCELED:
					await connection.OnErrorAsync(error);
					break;
				case INVOKE:
					await connection.ReportErrorAsync(error, firstArg, secondArg);
					break;
				case REQUEST:
					connection.RaiseServerAuthentication(certificate, subject, issuer, status, accept);
					break;
				case VALUE:
					connection.RaiseSslStatus(status);
					break;
			}
		}
		// returns true if no action is pending
		internal bool IsIdle() {
			return state == 0;
		}
	}
}
