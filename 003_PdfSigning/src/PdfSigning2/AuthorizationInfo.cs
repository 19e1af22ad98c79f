/*
 * Computes and checks HTTP Digest access authentication, the RFC 2617 scheme, from both ends. As a
 * client, ParseChallenge reads the server's challenge attributes, SetCredentials and SetRequest
 * supply the user and the request, and GetAuthorization builds the Authorization value whose
 * response field ComputeResponse derives. As a server, CreateChallenge issues a random nonce and
 * opaque, ParseAuthorization checks the client's fields against them and stores them, and
 * CheckResponse recomputes the response with a candidate password. Both paths share the same
 * instance fields, so one instance holds one exchange at a time. CodecOptions separately packs two
 * mode numbers into bit flags.
 */
using System;
using System.Globalization;

namespace PdfSigning2 {
    class CodecOptions {
        public int openMode;
        public int closeMode;
        public bool isStrict;
        public bool isLenient;
        public int limit;


        /// <summary>
        /// Packs the two modes into separate bits: openMode 1 or 2 sets bit 1 or 2, closeMode 1 or
        /// 2 sets 4 or 8, and any other value adds nothing. For example openMode 2 with closeMode 1
        /// gives 2 | 4 = 6.
        /// </summary>
        public int GetFlags() {
            int type = 0;
            if (openMode == 1)
                type |= 1;
            else if (openMode == 2)
                type |= 2;
            if (closeMode == 1)
                type |= 4;
            else if (closeMode == 2)
                type |= 8;
            return type;
        }

        public bool isEnabled = true;
        public string checksum = "6d99fb265eb1c5b3744765fcbc648f3cd8e1bffafdc4c2f99b9d47cf7ff1c24f";
    }

    class DigestAuthenticator {
        private const int DigestMd5 = 6;
        private const int FormatHex = 8;

        /// <summary>
        /// Clears only the challenge state and the nonce count, so a new challenge can be parsed
        /// for the same user. Credentials and request survive. The algorithm falls back to MD5.
        /// </summary>
        public void Reset()
        {
            authRealm = "";
            authQop = "";
            authNonce = "";
            authOpaque = "";
            authAlgorithm = "MD5";
            clientNonce = "";
            nonceCount = 0;
        }

        /// <summary>
        /// Also clears credentials and request. The constructor calls it so that every string field
        /// starts non-null, which the Length and StartsWith checks below rely on.
        /// </summary>
        public void ClearAll()
        {
            Reset();
            userName = "";
            userPassword = "";
            requestUri = "";
            requestMethod = "";
            entityBody = new byte[0];
        }

        private string authRealm = "",
                       authQop = "",
                       authNonce = "",
                       authOpaque = "",
                       authAlgorithm = "",
                       clientNonce = "";
        private string userName = "",
                       userPassword = "";
        private string requestUri = "", requestMethod = "";
        private byte[] entityBody = new byte[0];
        /// <summary>
        /// On the client, this counts Authorization values built for the current nonce. On the
        /// server, it holds the client's nc after ParseAuthorization. ComputeResponse hashes it in
        /// whenever qop is set.
        /// </summary>
        private int nonceCount = 0;

        public DigestAuthenticator() {
            ClearAll();
        }

        public void SetCredentials(string username, string password) {
            userName = username;
            userPassword = password;
        }

        public string GetUsername() {
            return userName;
        }
        public string GetRealm() {
            return authRealm;
        }

        public void SetRequest(string method, string path, byte[] entityData) {
            requestMethod = method;
            requestUri = path;
            entityBody = entityData;
            if (entityBody == null)
                entityBody = new byte[0];
        }

        /// <summary>
        /// Reset runs first, so an attribute missing from the new challenge comes back empty
        /// instead of keeping an older value.
        /// </summary>
        public void ParseChallenge(string authInfo) {
            Reset();
            authQop = GetAttribute(authInfo, "qop");
            authAlgorithm = GetAttribute(authInfo, "algorithm");
            if (authAlgorithm.Length == 0)
                authAlgorithm = "MD5";
            authRealm = GetAttribute(authInfo, "realm");
            authNonce = GetAttribute(authInfo, "nonce");
            authOpaque = GetAttribute(authInfo, "opaque");
            // qop may offer several options, e.g. "auth-int,auth". The first recognized one in
            // list order is kept, so that example picks auth-int. A list with neither name leaves
            // qop empty, which drops nc, cnonce and qop from the response.
            if (authQop.Length > 0) {
                string[] qopValues = StringHelper.Split(authQop, ",", true);
                authQop = "";
                for (int i = 0; i < qopValues.Length; i++) {
                    if (qopValues[i].Equals("auth") || qopValues[i].Equals("auth-int")) {
                        authQop = qopValues[i];
                        break;
                    }
                }
            }
            // A new client nonce is made only when qop is in use. The challenge fields plus the
            // current timestamp value are hashed, and the count restarts at 0 so the first
            // GetAuthorization sends 1.
            if (authQop.Length > 0 && !clientNonce.StartsWith("*", StringComparison.Ordinal)) {
                clientNonce = authQop + authAlgorithm + authRealm + authNonce + authOpaque + App.CertificateStorage.ArrayUtil.GetTimestamp().ToString();
                clientNonce = Hash(DigestMd5, clientNonce);
                nonceCount = 0;
            }
        }

        /// <summary>
        /// Builds the digest response. A1 is user:realm:password; for MD5-sess it is
        /// hash(A1):nonce:cnonce instead. A2 is method:uri, plus a body hash for auth-int. The
        /// result is hash(hash(A1):nonce[:nc:cnonce:qop]:hash(A2)). It reads nonceCount without
        /// changing it, so the caller sets the count first.
        /// </summary>
        public string ComputeResponse()
        {
            // Only an algorithm starting with MD5 selects a digest. Any other leaves digestAlg at
            // -1 and the A1 text empty.
            int digestAlg = -1;
            string nc = "";
            String cnonce = clientNonce;
            // A leading asterisk is not part of the value used, e.g. "*abc" becomes "abc".
            // GetAuthorization strips it the same way, so the header and the hash agree.
            if (cnonce.StartsWith("*", StringComparison.Ordinal))
                cnonce = StringHelper.Substring(cnonce, 1);
            if (authAlgorithm.StartsWith("MD5", StringComparison.Ordinal)) {
                digestAlg = DigestMd5;
                nc = userName + ":" + authRealm + ":" + userPassword;
                if (authAlgorithm.Equals("MD5-sess", StringComparison.OrdinalIgnoreCase))
                    nc = Hash(digestAlg, nc) + ":" + authNonce + ":" + cnonce;
            }
            string a2 = requestMethod + ":" + requestUri;
            if (StringHelper.Matches(authQop, "auth-int"))
                a2 += ":" + Hash(digestAlg, StringHelper.BytesToString(entityBody));
            string ptrR = authNonce + ":";
            // With qop, the count goes in as four bytes through the same encoding GetAuthorization
            // uses, followed by cnonce and qop, each joined with a colon. Without qop, only
            // "nonce:" precedes hash(A2).
            if (authQop.Length > 0) {
                string s = StringHelper.BytesToString(StringHelper.Encode(FormatHex,
                                              StringHelper.IntToBytes(nonceCount, 4)));
                ptrR = ptrR + s + ":" + cnonce + ":" + authQop + ":";
            }
            ptrR += Hash(digestAlg, a2);
            string h1 = Hash(digestAlg, nc);
            ptrR = HashPair(digestAlg, h1, ptrR);
            return ptrR;
        }

        /// <summary>
        /// Returns an empty string until both a user name and a server nonce are known.
        /// </summary>
        public string GetAuthorization()
        {
            if (userName.Length == 0 || authNonce.Length == 0)
                return "";
            App.CertificateStorage.TextBuilder auth = new App.CertificateStorage.TextBuilder("Digest username=\"" + userName + "\"");
            auth.Append(", realm=\"" + authRealm + "\"");
            if (authQop.Length > 0)
                auth.Append(", qop=\"" + authQop + "\"");
            auth.Append(", algorithm=\"" + authAlgorithm + "\"");
            auth.Append(", uri=\"" + requestUri + "\"");
            auth.Append(", nonce=\"" + authNonce + "\"");
            // The count is incremented before ComputeResponse runs below, so the nc sent in the
            // header equals the one hashed into the response. The first call after ParseChallenge
            // sends 1.
            byte[] nc = StringHelper.Encode(FormatHex,
                                  StringHelper.IntToBytes(++nonceCount, 4));
            auth.Append(", nc=" + StringHelper.BytesToString(nc));
            String cnonce = clientNonce;
            if (cnonce.StartsWith("*", StringComparison.Ordinal))
                cnonce = StringHelper.Substring(cnonce, 1);
            auth.Append(", cnonce=\"" + cnonce + "\"");
            auth.Append(", response=\"" + ComputeResponse() + "\"");
            if (authOpaque.Length > 0)
                auth.Append(", opaque=\"" + authOpaque + "\"");
            return auth.GetText();
        }

        /// <summary>
        /// Server side. Stores the realm and the upper-cased algorithm, plus a fresh 20-byte random
        /// nonce and opaque, each turned to text by EncodeToText. Returns the challenge listing
        /// them. ParseAuthorization later demands these stored values back.
        /// </summary>
        public string CreateChallenge(string realm, string digestAlg) {
            authRealm = realm;
            authAlgorithm = digestAlg.ToUpper(CultureInfo.InvariantCulture);
            byte[] nonceData = CryptoProvider.GenerateRandomBytes(20);
            authNonce = StringHelper.EncodeToText(nonceData);
            byte[] opaqueData = CryptoProvider.GenerateRandomBytes(20);
            authOpaque = StringHelper.EncodeToText(opaqueData);
            TextBuilder challenge = new TextBuilder();
            challenge.Append("Digest ");
            challenge.AppendFormat("realm=\"%s\",", realm);
            challenge.Append("qop=\"auth, auth-init\",");
            challenge.AppendFormat("algorithm=%s,", authAlgorithm);
            challenge.AppendFormat("nonce=\"%s\",", authNonce);
            challenge.AppendFormat("opaque=\"%s\"", authOpaque);
            return challenge.GetText();
        }

        /// <summary>
        /// Server side. The input must start at the first name=value pair: a scheme word such as
        /// Digest in front would become part of the first name and be rejected as unsupported.
        /// Returns the client's response value after checking nonce, realm, opaque, qop and
        /// algorithm. It leaves nc, cnonce, qop, algorithm and user name in the fields for
        /// CheckResponse.
        /// </summary>
        public string ParseAuthorization(string authorization) {
            string response = "";
            string username = "";
            string realm = "";
            string nonce = "";
            string algorithm = "";
            string opaque = "";
            string qop = "";
            string nc = "";
            string cnonce = "";

            while (authorization.Length > 0) {
                while (authorization[0] == ' ' || authorization[0] == '\t')
                    authorization = StringHelper.Substring(authorization, 1);
                int eqptr = authorization.IndexOf("=", StringComparison.Ordinal);
                if (eqptr < 0)
                    break;
                string name = StringHelper.SubstringRange(authorization, 0, eqptr).Trim().ToUpper(CultureInfo.InvariantCulture);
                string value = "";
                authorization = StringHelper.Substring(authorization, eqptr + 1).Trim();
                if (authorization.Length == 0) {
                    break;
                }

                // A quoted value runs to the next quote, so commas inside it are kept: realm="a,
                // b" yields a, b. An unquoted value ends at the next comma or at the end of the
                // text.
                if (authorization[0] == '"') {
                    int end = authorization.IndexOf("\"", 1, StringComparison.Ordinal);
                    if (end < 0)
                        break;
                    value = StringHelper.SubstringRange(authorization, 1, end).Trim();
                    authorization = StringHelper.Substring(authorization, end + 1).Trim();
                    if (authorization.StartsWith(",", StringComparison.Ordinal)) {
                        authorization = StringHelper.Substring(authorization, 1).Trim();
                    }
                } else {
                    int end = authorization.IndexOf(",", StringComparison.Ordinal);
                    if (end < 0) {
                        value = authorization.Trim();
                        authorization = "";
                    } else {
                        value = StringHelper.SubstringRange(authorization, 0, end).Trim();
                        authorization = StringHelper.Substring(authorization, end + 1).Trim();
                    }
                }

                if (name.Equals("USERNAME")) {
                    username = value;
                } else if (name.Equals("REALM")) {
                    realm = value;
                } else if (name.Equals("NONCE")) {
                    nonce = value;
                } else if (name.Equals("URI")) {
                    // The uri attribute is accepted but ignored. The URI hashed by CheckResponse
                    // is the one given to SetRequest.
                    ;
                } else if (name.Equals("RESPONSE")) {
                    response = value;
                } else if (name.Equals("ALGORITHM")) {
                    algorithm = value;
                } else if (name.Equals("CNONCE")) {
                    cnonce = value;
                } else if (name.Equals("OPAQUE")) {
                    opaque = value;
                } else if (name.Equals("QOP")) {
                    qop = value;
                } else if (name.Equals("NC")) {
                    nc = value;
                } else {
                    throw new EngineException(0, "Unsupported auth attribute: " + name);
                }
            }

            // A realm or opaque that was never issued is taken from the client's value. The nonce
            // must come from an issued challenge, so a client-chosen one is refused.
            if (authRealm.Length == 0)
                authRealm = realm;
            if (authOpaque.Length == 0)
                authOpaque = opaque;
            if (authNonce.Length == 0)
                throw new EngineException(0, "Invalid auth nonce");
            if (!realm.Equals(authRealm))
                throw new EngineException(0, "Invalid auth realm");
            if (qop.Length > 0 &&
                !StringHelper.Matches(qop, "auth") &&
                !StringHelper.Matches(qop, "auth-init"))
                throw new EngineException(0, "Invalid auth qop");
            if (!opaque.Equals(authOpaque))
                throw new EngineException(0, "Invalid auth opaque");
            if (!nonce.Equals(authNonce))
                throw new EngineException(0, "Invalid auth nonce");
            if (algorithm.Length == 0)
                algorithm = "MD5";
            if (!algorithm.StartsWith("MD5", StringComparison.Ordinal))
                throw new EngineException(0, "Invalid auth algorithm");

            // These assignments replace the instance's own values with the client's. After this
            // call, ComputeResponse repeats the client's computation.
            nonceCount = StringHelper.IsNullOrEmpty(nc) ? 0 : (int)StringHelper.ParseNumber(nc);
            authQop = qop;
            clientNonce = cnonce;
            authAlgorithm = algorithm;
            userName = username;
            return response;
        }

        /// <summary>
        /// Stores the candidate password and compares the recomputed response with the client's
        /// exactly, including case. SetRequest must already hold the method and URI, since
        /// ParseAuthorization does not set them.
        /// </summary>
        public bool CheckResponse(string password, string response) {
            userPassword = password;
            return ComputeResponse().Equals(response);
        }

        /// <summary>
        /// Finds the first "token=" by plain substring search and returns its value without
        /// surrounding quotes; an absent token gives "". Example for realm in realm="x,
        /// y",nonce="n": the opening quote sets quoteCount to 1, so the comma after x is skipped.
        /// The closing quote brings it back to 0. The next comma sets end, which steps back over
        /// the quote, giving x, y.
        /// </summary>
        private static string GetAttribute(string authStr, string token) {
            int tokenPtr = 0;
            int end = -1;
            int quoteCount = 0;

            tokenPtr = authStr.IndexOf(token + "=", StringComparison.Ordinal);
            if (tokenPtr == -1)
                return "";
            tokenPtr += token.Length + 1;
            if (authStr[tokenPtr] == '"')  {
                quoteCount++;
                tokenPtr++;
            }

            for (int x = tokenPtr; end == -1 && x < authStr.Length; x++) {
                char c = authStr[x];
                switch (c) {
                case '"':
                    quoteCount--;
                    break;
                case ',':
                    if (quoteCount == 0)
                        end = x;
                    if (end > 0 && authStr[end - 1] == '"')
                        end--;
                    break;
                }
            }
            if (end == -1) {
                end = authStr.Length;
                if (end > tokenPtr && authStr[end - 1] == '"')
                    end--;
            }

            return StringHelper.SubstringRange(authStr, tokenPtr, end);
        }

        private static string Hash(int digestAlg, string bytes)
        {
            byte[] hash = StringHelper.StringToBytes(bytes);
            hash = StringHelper.Encode(digestAlg, hash);
            hash = StringHelper.Encode(FormatHex, hash);
            return StringHelper.BytesToString(hash);
        }

        private static string HashPair(int digestAlg, string h1, string h2) {
            return Hash(digestAlg, h1 + ":" + h2);
        }
    }
}
