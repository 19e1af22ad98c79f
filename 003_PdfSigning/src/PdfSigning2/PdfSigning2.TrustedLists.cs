/*
 * Loads, caches and queries trusted service status lists. XML text is fetched through the abstract
 * DownloadTsl, parsed by TrustedListInfo into country, type, dates, pointers to other lists and
 * trust services, and kept in one collection keyed by location. TrustedListManager uses each
 * list's NextUpdate time to decide whether to reuse, refresh or retry it, follows pointers from
 * lists of lists to further lists, and returns matching certificates as concatenated PEM text.
 * Parse walks the document with a stateful cursor, so each relative path step depends on where the
 * step before left it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PdfSigning2
{
    /// <summary>
    /// Integer code constants. The two Alt entries repeat the values of the entries above them.
    /// </summary>
    internal class StatusCodes2 {
        public StatusCodes2() { }
        public const int Code143 = 143;
        public const int Code144 = 144;
        public const int Code221 = 221;
        public const int Code222 = 222;
        public const int Code270 = 270;
        public const int Code271 = 271;
        public const int Code272 = 272;
        public const int Code273 = 273;
        public const int Code274 = 274;
        public const int Code275 = 275;
        public const int Code276 = 276;
        public const int Code279 = 279;
        public const int Code280 = 280;
        public const int Code280Alt = 280;
        public const int Code281 = 281;
        public const int Code282 = 282;
        public const int Code283 = 283;
        public const int Code283Alt = 283;
        public const int Code284 = 284;
        public const int Code285 = 285;
        public const int Code286 = 286;
        public const int Code287 = 287;
        public const int Code288 = 288;
        public const int Code289 = 289;
        public const int Code290 = 290;
        public const int Code291 = 291;
        public const int Code292 = 292;
        public const int Code293 = 293;
        public const int Code500 = 500;
    }
    /// <summary>
    /// Holds every parsed list in lists, keyed by location. It is passed to each TrustedListInfo as
    /// its sink, so parse messages reach the abstract members below.
    /// </summary>
    internal abstract class TrustedListManager : CloneableBase, IXmpMetadataSink {
        /// <summary>
        /// Service type and status URIs. GetCaCertificates repeats these same values inline.
        /// </summary>
        public const string CaQcServiceType = "http://uri.etsi.org/TrstSvc/Svctype/CA/QC";
        public const string OcspQcServiceType = "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/OCSP/QC";
        public const string CrlQcServiceType = "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/CRL/QC";
        public const string TsaQtstServiceType = "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST";
        public const string EdsQServiceType = "http://uri.etsi.org/TrstSvc/Svctype/EDS/Q";
        public const string EdsRemQServiceType = "http://uri.etsi.org/TrstSvc/Svctype/EDS/REM/Q";
        public const string PsesQServiceType = "http://uri.etsi.org/TrstSvc/Svctype/PSES/Q";
        public const string QesValidationQServiceType = "http://uri.etsi.org/TrstSvc/Svctype/QESValidation/Q";
        public const string RemoteQscdManagementQServiceType = "http://uri.etsi.org/TrstSvc/Svctype/RemoteQSCDManagement/Q";
        public const string GrantedStatus = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted";
        public const string RecognisedAtNationalLevelStatus = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/recognisedatnationallevel";
        /// <summary>
        /// Country filter. A null array, or one holding exactly the single entry "*", lets every
        /// country through; any other entries are compared as given, so they must use the
        /// normalized codes (GR, GB).
        /// </summary>
        private string[] allowedCountries;
        public void SetAllowedCountries(string[] countries) {
            this.allowedCountries = countries;
        }
        /// <summary>
        /// Reuses the cached list for this location unless its NextUpdate has passed, in which case
        /// it is downloaded again; an unknown location is downloaded and added. Exceptions from
        /// DownloadTsl or parsing are not caught here.
        /// </summary>
        public void ProcessLocation(string location) {
            int index = this.FindListIndex(location);
            if (index >= 0) {
                if (this.lists[index].IsExpired()) {
                    this.SetXmpEntry(1, "Found cached but expired TSL for " + location);
                    this.RefreshList(index);
                } else {
                    this.SetXmpEntry(1, "Found cached TSL for " + location);
                }
            } else {
                string content = this.DownloadTsl(location);
                this.AddOrUpdateList(location, content);
            }
        }
        /// <summary>
        /// Parses caller-supplied text with no location. Parse may take the location from
        /// DistributionPoints/URI; otherwise the entry is stored with an empty location, is
        /// appended rather than replaced, and is never refreshed.
        /// </summary>
        public void ParseTslContent(string content) {
            this.AddOrUpdateList("", content);
        }
        /// <summary>
        /// Returns the internal list itself, so changes made by the caller affect the manager's
        /// cache.
        /// </summary>
        public List<TrustedListInfo> GetTrustedLists() {
            return this.lists;
        }
        public string GetCaCertificates() {
            string[] serviceTypes = new string[] {
                    "http://uri.etsi.org/TrstSvc/Svctype/CA/QC",
                    "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/OCSP/QC",
                    "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/CRL/QC",
                    "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST",
                    "http://uri.etsi.org/TrstSvc/Svctype/EDS/Q",
                    "http://uri.etsi.org/TrstSvc/Svctype/EDS/REM/Q",
                    "http://uri.etsi.org/TrstSvc/Svctype/PSES/Q",
                    "http://uri.etsi.org/TrstSvc/Svctype/QESValidation/Q",
                    "http://uri.etsi.org/TrstSvc/Svctype/RemoteQSCDManagement/Q"
                };
            string[] statuses = new string[] {
                    "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted",
                    "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/recognisedatnationallevel"
                };
            return this.GetCertificatesByFilter(serviceTypes, statuses);
        }
        /// <summary>
        /// A single "*" pattern makes MatchesAny accept every service type and status; the country
        /// filter and the expiry check still apply.
        /// </summary>
        public string GetAllCertificates() {
            string[] any = new string[] {
                    "*"
                };
            return this.GetCertificatesByFilter(any, any);
        }
        /// <summary>
        /// Works in two passes. The first pass follows the pointers of each list of lists, which
        /// may download and append further lists; its count is taken up front, so lists appended
        /// there are not scanned for pointers themselves. The second pass re-reads the count so
        /// those new lists are included, skips expired lists and lists from disallowed countries,
        /// and appends every certificate of each matching service followed by CRLF. Example: two
        /// matching services holding one and two certificates give three PEM blocks; no match gives
        /// an empty string.
        /// </summary>
        public string GetCertificatesByFilter(string[] serviceTypes, string[] statuses) {
            StringBuilder result = new StringBuilder();
            int count = this.lists.Count;
            int index;
            for (index = 0; index < count; index++) {
                TrustedListInfo info = this.lists[index];
                if (info.IsListOfLists()) {
                    this.ProcessPointers(info.GetPointers());
                }
            }
            count = this.lists.Count;
            for (index = 0; index < count; index++) {
                TrustedListInfo list = this.lists[index];
                if (this.IsCountryAllowed(list.GetCountry()) && !list.IsExpired()) {
                    List<TrustService> services = list.GetServices();
                    int serviceCount = services.Count;
                    for (int i = 0; i < serviceCount; i++) {
                        TrustService service = services[i];
                        if (this.MatchesAny(service.ServiceType, serviceTypes) && this.MatchesAny(service.Status, statuses)) {
                            int certificateCount = service.Certificates.Count;
                            for (int j = 0; j < certificateCount; j++) {
                                result.Append(service.Certificates[j]);
                                result.Append("\r\n");
                            }
                        }
                    }
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Re-downloads each expired list that has a location and replaces it through RefreshList.
        /// Lists without a location stay as they are, expired or not. count is re-read after each
        /// refresh so the loop bound follows the current size of lists.
        /// </summary>
        public void RemoveExpiredLists() {
            int count = this.lists.Count;
            int index = 0;
            while (index < count) {
                TrustedListInfo info = this.lists[index];
                if (info.GetLocation().Length <= 0 || !info.IsExpired()) {
                    index++;
                    continue;
                }
                this.RefreshList(index);
                index++;
                count = this.lists.Count;
            }
        }
        /// <summary>
        /// Fetches the XML text for a list location. Its exceptions propagate out of
        /// ProcessLocation and RefreshList, while ProcessPointers catches them.
        /// </summary>
        public abstract string DownloadTsl(string location);
        /// <summary>
        /// Receives the full text of a list whose document has a Signature element;
        /// TrustedListInfo.Parse sends it before reading any field.
        /// </summary>
        public abstract void RemoveXmpEntry(string value);
        /// <summary>
        /// Receives progress messages: level 1 for cache hits and level 2 for the summary of each
        /// parsed list.
        /// </summary>
        public abstract void SetXmpEntry(int level, string message);
        /// <summary>
        /// Receives error and warning text: pointer processing failures and NextUpdate values that
        /// could not be parsed.
        /// </summary>
        public abstract void SetXmpNamespace(string message);
        /// <summary>
        /// Builds a fresh entry each time rather than updating the cached object. If a list with a
        /// location is already expired after parsing, it is fetched once more through RetryFetch
        /// and parsed again after Initialize clears the first parse. The second result is stored
        /// even if it is still expired, so there is only one retry.
        /// </summary>
        protected internal virtual void AddOrUpdateList(string location, string content) {
            TrustedListInfo info = new TrustedListInfo();
            info.Initialize(this, location);
            info.Parse(content);
            if (location.Length > 0 && info.IsExpired()) {
                string retryContent = this.RetryFetch(location);
                info.Initialize(this, location);
                info.Parse(retryContent);
            }
            this.SetXmpEntry(2, "TSL info: " + info.ToString());
            this.StoreList(info);
        }
        /// <summary>
        /// Extension point for the single retry; by default it just downloads again.
        /// </summary>
        protected internal virtual string RetryFetch(string location) {
            return this.DownloadTsl(location);
        }
        /// <summary>
        /// Only the list side is normalized, so with allowedCountries {"GR"} a list whose territory
        /// is "EL" passes. A "*" mixed with other entries is compared literally, like any other
        /// code.
        /// </summary>
        private bool IsCountryAllowed(string country) {
            string normalized = this.NormalizeCountryCode(country);
            if (this.allowedCountries == null || (this.allowedCountries.Length == 1 && this.allowedCountries[0].Equals("*"))) {
                return true;
            }
            for (int i = 0; i < this.allowedCountries.Length; i++) {
                if (this.allowedCountries[i].Equals(normalized)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Maps EL to GR and UK to GB; any other value, including an empty one, is returned
        /// unchanged.
        /// </summary>
        private string NormalizeCountryCode(string country) {
            if (country.Equals("EL")) {
                return "GR";
            }
            if (country.Equals("UK")) {
                return "GB";
            }
            return country;
        }
        /// <summary>
        /// Follows each pointer whose territory passes the country filter and whose MIME type is
        /// empty or the XML list type. Other pointers, and pointers without a location, are
        /// skipped. Failures are caught per pointer and reported through SetXmpNamespace, so one
        /// bad location does not stop the rest.
        /// </summary>
        private void ProcessPointers(List<OtherTslPointer> pointers) {
            int count = pointers.Count;
            for (int i = 0; i < count; i++) {
                OtherTslPointer pointer = pointers[i];
                if (!this.IsCountryAllowed(pointer.Territory)) {
                    continue;
                }
                string location = pointer.Location;
                if (pointer.MimeType.Equals("") || pointer.MimeType.Equals("application/vnd.etsi.tsl+xml")) {
                    if (location.Length > 0) {
                        try {
                            this.ProcessLocation(location);
                        }
                        catch (Exception e) {
                            string error = "Failed to process TSLLocation " + location + " due to error: " + EngineException.GetMessage(e);
                            this.SetXmpNamespace(error);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// AddOrUpdateList stores the new entry under the same location, so StoreList overwrites
        /// the slot at index.
        /// </summary>
        private void RefreshList(int index) {
            string location = this.lists[index].GetLocation();
            string content = this.DownloadTsl(location);
            this.AddOrUpdateList(location, content);
        }
        /// <summary>
        /// Replaces the entry with the same non-empty location, or else appends. Entries without a
        /// location are always appended, so parsing the same unlocated content twice gives two
        /// entries.
        /// </summary>
        private void StoreList(TrustedListInfo info) {
            string location = info.GetLocation();
            if (location.Length > 0) {
                int index = this.FindListIndex(location);
                if (index >= 0) {
                    this.lists[index] = info;
                    return;
                }
            }
            this.lists.Add(info);
        }
        /// <summary>
        /// True if any pattern is "*" or equals value exactly (ordinal, case-sensitive). An empty
        /// pattern array matches nothing.
        /// </summary>
        private bool MatchesAny(string value, string[] patterns) {
            for (int i = 0; i < patterns.Length; i++) {
                if (patterns[i].Equals("*") || patterns[i].Equals(value)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Linear search by exact location. Returns the index of the first match, or -1 if there is
        /// none.
        /// </summary>
        private int FindListIndex(string location) {
            int count = this.lists.Count;
            for (int i = 0; i < count; i++) {
                if (this.lists[i].GetLocation().Equals(location)) {
                    return i;
                }
            }
            return -1;
        }
        private List<TrustedListInfo> lists = new List<TrustedListInfo>();
    }
    /// <summary>
    /// One parsed list. Initialize must run before Parse: it sets location and sink and clears
    /// pointers and services, which Parse then only appends to.
    /// </summary>
    internal class TrustedListInfo : CloneableBase {
        private IXmpMetadataSink sink;
        public void Initialize(IXmpMetadataSink owner, string location) {
            this.sink = owner;
            this.location = location;
            this.country = "";
            this.tslType = "";
            this.listIssueDate = "";
            this.nextUpdate = "";
            this.pointers.Clear();
            this.services.Clear();
        }
        public string GetLocation() {
            return this.location;
        }
        public string GetTslType() {
            return this.tslType;
        }
        public string GetCountry() {
            return this.country;
        }
        public string GetListIssueDate() {
            return this.listIssueDate;
        }
        public string GetNextUpdate() {
            return this.nextUpdate;
        }
        public List<OtherTslPointer> GetPointers() {
            return this.pointers;
        }
        public List<TrustService> GetServices() {
            return this.services;
        }
        /// <summary>
        /// Builds a DOM and walks it with the parser's cursor. As used here, ValidatePath moves to
        /// a path, SelectNode moves there and reports whether the node exists, and ".." steps up a
        /// level. Each step is relative to where the previous one stopped, so every branch climbs
        /// back before the next lookup. Indices in "[i]" count from 1.
        /// </summary>
        public void Parse(string content) {
            XmlTextParser parser = new XmlTextParser(null, new object());
            parser.SetBuildDom(true);
            parser.WriteText(content);
            if (parser.PathExists("/TrustServiceStatusList/Signature")) {
                this.NotifySignature(content, parser);
            }
            string path = "/TrustServiceStatusList/SchemeInformation";
            parser.ValidatePath(path);
            // SchemeTerritory is optional; without it, country stays empty.
            if (parser.PathExists("SchemeTerritory")) {
                parser.ValidatePath("SchemeTerritory");
                this.country = parser.GetText();
                parser.ValidatePath("..");
            }
            parser.ValidatePath("TSLType");
            this.tslType = parser.GetText();
            // After TSLType the cursor sits on a child of SchemeInformation, so sibling lookups
            // start with "../". This holds whether or not ListIssueDateTime was found, because
            // either way the cursor is one level below SchemeInformation.
            if (parser.SelectNode("../ListIssueDateTime")) {
                this.listIssueDate = parser.GetText();
            }
            // The ".." steps from dateTime back to NextUpdate, again one level below
            // SchemeInformation, so the next "../" lookups stay valid.
            if (parser.SelectNode("../NextUpdate/dateTime")) {
                this.nextUpdate = parser.GetText();
                parser.ValidatePath("..");
            }
            // Only a list supplied without a location takes its location from the document, which
            // gives StoreList a key for it.
            if (this.location.Length == 0 && parser.SelectNode("../DistributionPoints/URI")) {
                this.location = parser.GetText();
                parser.ValidatePath("..");
            }
            // Each pointer is added even when its TSLLocation is missing, with all fields empty;
            // ProcessPointers then skips it because of the empty location.
            if (parser.SelectNode("../PointersToOtherTSL")) {
                int pointerCount = parser.GetChildCount();
                for (int i = 1; i <= pointerCount; i++) {
                    OtherTslPointer pointer = new OtherTslPointer();
                    if (parser.SelectNode("[" + i.ToString() + "]/TSLLocation")) {
                        pointer.Location = parser.GetText();
                        if (parser.SelectNode("../AdditionalInformation")) {
                            int infoCount = parser.GetChildCount();
                            // Within AdditionalInformation, only the first MimeType and the first
                            // SchemeTerritory found are kept. Each child supplies at most one of
                            // them, with MimeType tried first, and "../.." returns from the value
                            // to AdditionalInformation.
                            for (int j = 1; j <= infoCount; j++) {
                                string mimeTypePath = "[" + j.ToString() + "]/MimeType";
                                string territoryPath = "[" + j.ToString() + "]/SchemeTerritory";
                                if (pointer.MimeType.Length == 0 && parser.SelectNode(mimeTypePath)) {
                                    pointer.MimeType = parser.GetText();
                                    parser.ValidatePath("../..");
                                    continue;
                                }
                                if (pointer.Territory.Length == 0 && parser.SelectNode(territoryPath)) {
                                    pointer.Territory = parser.GetText();
                                    parser.ValidatePath("../..");
                                }
                            }
                        }
                        // From either AdditionalInformation or TSLLocation, "../.." lands on
                        // PointersToOtherTSL, ready for the next "[i]".
                        parser.ValidatePath("../..");
                    }
                    this.pointers.Add(pointer);
                }
            }
            // Providers and their services count from 1. A service entry without
            // ServiceInformation is skipped.
            path = "/TrustServiceStatusList/TrustServiceProviderList/";
            if (parser.SelectNode(path)) {
                int providerCount = parser.GetChildCount();
                for (int k = 1; k <= providerCount; k++) {
                    string servicesPath = path + "[" + k.ToString() + "]/TSPServices/";
                    parser.ValidatePath(servicesPath);
                    int serviceCount = parser.GetChildCount();
                    for (int l = 1; l <= serviceCount; l++) {
                        if (!parser.SelectNode(servicesPath + "[" + l.ToString() + "]/ServiceInformation")) {
                            continue;
                        }
                        // ServiceTypeIdentifier and ServiceStatus are read without a presence
                        // check. The ".." afterwards leaves the cursor on ServiceInformation for
                        // the optional extensions and the identity.
                        TrustService service = new TrustService();
                        parser.ValidatePath("ServiceTypeIdentifier");
                        service.ServiceType = parser.GetText();
                        parser.ValidatePath("../ServiceStatus");
                        service.Status = parser.GetText();
                        parser.ValidatePath("..");
                        if (parser.SelectNode("ServiceInformationExtensions")) {
                            int extensionCount = parser.GetChildCount();
                            for (int m = 1; m <= extensionCount; m++) {
                                parser.ValidatePath("[" + m.ToString() + "]");
                                if (parser.SelectNode("Qualifications")) {
                                    // A Qualifications element in a later extension replaces the
                                    // list built from an earlier one. Services with no
                                    // Qualifications keep a null list.
                                    service.Qualifications = new List<QualificationCriteria>();
                                    int qualificationCount = parser.GetChildCount();
                                    for (int n = 1; n <= qualificationCount; n++) {
                                        parser.ValidatePath("[" + n.ToString() + "]");
                                        QualificationCriteria item = new QualificationCriteria();
                                        if (parser.SelectNode("Qualifiers")) {
                                            // Qualifier URIs are joined with ';' after the common
                                            // prefix is stripped. Example: two uri attributes made
                                            // of the prefix followed by "A" and "B" give "A;B". A
                                            // URI with another prefix is kept whole, and an empty
                                            // uri adds nothing.
                                            StringBuilder stringBuilder = new StringBuilder();
                                            int qualifierCount = parser.GetChildCount();
                                            for (int q = 1; q <= qualifierCount; q++) {
                                                parser.ValidatePath("[" + q.ToString() + "]");
                                                string uri = parser.FindAttributeValueWithCase("uri", true);
                                                if (!StringHelper.IsEmpty(uri)) {
                                                    string prefix = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/";
                                                    if (stringBuilder.Length > 0) {
                                                        stringBuilder.Append(';');
                                                    }
                                                    if (uri.StartsWith(prefix, StringComparison.Ordinal)) {
                                                        stringBuilder.Append(StringHelper.SubstringFrom(uri, prefix.Length));
                                                    } else {
                                                        stringBuilder.Append(uri);
                                                    }
                                                }
                                                parser.ValidatePath("..");
                                            }
                                            parser.ValidatePath("..");
                                            item.Qualifiers = stringBuilder.ToString();
                                        }
                                        if (parser.SelectNode("CriteriaList")) {
                                            string assertValue = parser.FindAttributeValueWithCase("assert", true);
                                            // Maps the assert attribute to 1 for all, 2 for
                                            // atLeastOne and 3 for none; any other value leaves
                                            // the default 0.
                                            if (assertValue.Equals("all")) {
                                                item.AssertMode = 1;
                                            } else if (assertValue.Equals("atLeastOne")) {
                                                item.AssertMode = 2;
                                            } else if (assertValue.Equals("none")) {
                                                item.AssertMode = 3;
                                            }
                                            // Collects the name attribute of each child whose text
                                            // is exactly "true", joined with ';'. Children set to
                                            // anything else, or without a name, are left out.
                                            if (parser.SelectNode("KeyUsage")) {
                                                string keyUsages = "";
                                                int usageCount = parser.GetChildCount();
                                                for (int u = 1; u <= usageCount; u++) {
                                                    parser.ValidatePath("[" + u.ToString() + "]");
                                                    string usageName = parser.FindAttributeValueWithCase("name", true);
                                                    if (!StringHelper.IsEmpty(usageName) && parser.GetText().Equals("true")) {
                                                        if (keyUsages.Length > 0) {
                                                            keyUsages += ";";
                                                        }
                                                        keyUsages += usageName;
                                                    }
                                                    parser.ValidatePath("..");
                                                }
                                                item.KeyUsage = keyUsages;
                                                parser.ValidatePath("..");
                                            }
                                            // Joins the Identifier text of each policy child with
                                            // ';'; children without an Identifier are skipped.
                                            if (parser.SelectNode("PolicySet")) {
                                                string policies = "";
                                                int policyCount = parser.GetChildCount();
                                                for (int p = 1; p <= policyCount; p++) {
                                                    if (parser.SelectNode("[" + p.ToString() + "]/Identifier")) {
                                                        if (policies.Length > 0) {
                                                            policies += ";";
                                                        }
                                                        policies += parser.GetText();
                                                        parser.ValidatePath("../..");
                                                    }
                                                }
                                                item.PolicyIdentifiers = policies;
                                                parser.ValidatePath("..");
                                            }
                                            // Steps back from CriteriaList to the qualification.
                                            // One QualificationCriteria is added per qualification
                                            // child, even when Qualifiers and CriteriaList are
                                            // both absent.
                                            parser.ValidatePath("..");
                                        }
                                        service.Qualifications.Add(item);
                                        parser.ValidatePath("..");
                                    }
                                    parser.ValidatePath("..");
                                }
                                parser.ValidatePath("..");
                            }
                            parser.ValidatePath("..");
                        }
                        // Each non-empty X509Certificate text is wrapped in BEGIN and END
                        // CERTIFICATE lines with CRLF, giving PEM blocks that
                        // GetCertificatesByFilter can concatenate.
                        parser.ValidatePath("ServiceDigitalIdentity");
                        int identityCount = parser.GetChildCount();
                        for (int c = 1; c <= identityCount; c++) {
                            if (parser.SelectNode("[" + c.ToString() + "]/X509Certificate")) {
                                string certificate = parser.GetText();
                                if (certificate.Length != 0) {
                                    certificate = "-----BEGIN CERTIFICATE-----\r\n" + certificate + "\r\n-----END CERTIFICATE-----";
                                    service.Certificates.Add(certificate);
                                    parser.ValidatePath("../..");
                                }
                            }
                        }
                        this.services.Add(service);
                    }
                }
            }
        }
        /// <summary>
        /// True for the EU list of lists, or for any type made of the shown prefix, then two
        /// characters, then "listofthelists". The prefix is 48 characters and the suffix 14, so a
        /// total length of 64 leaves exactly two characters between them.
        /// </summary>
        public bool IsListOfLists() {
            if (!this.tslType.Equals("http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUlistofthelists")) {
                if (this.tslType.StartsWith("http://uri.etsi.org/TrstSvc/TrustedList/TSLType/", StringComparison.Ordinal) && this.tslType.EndsWith("listofthelists", StringComparison.Ordinal)) {
                    return this.tslType.Length == 64;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Compares NextUpdate with the current time; an empty value means the list never expires.
        /// The two exact UTC formats are tried first, then a general parse. If both fail, the value
        /// is reported and the list counts as expired, so a list with a location gets downloaded
        /// again.
        /// </summary>
        public bool IsExpired() {
            if (this.nextUpdate.Length > 0) {
                DateTimeValue date = null;
                string[] formats = new string[2] {
    "yyyy-MM-ddTHH:mm:ssZ",
    "yyyy-MM-ddTHH:mm:ss.fffZ"
};
                try {
                    date = new DateTimeValue(DateTimeValue.ParseDateCore(this.nextUpdate, formats, false));
                }
                catch (Exception) {
                    try {
                        date = new DateTimeValue(DateTimeValue.ParseDateTime(this.nextUpdate));
                    }
                    catch (Exception) {
                    }
                }
                if (date == null) {
                    this.ReportWarning("Failed to parse TSL NextUpdate date time " + this.nextUpdate);
                    return true;
                }
                return date.CompareTo2(DateTimeValue.CreateNow()) < 0;
            }
            return false;
        }
        /// <summary>
        /// One-line, tab-separated summary that AddOrUpdateList logs at level 2. CertInfo count is
        /// the number of services, not of certificates.
        /// </summary>
        public override string ToString() {
            TextBuilder builder = new TextBuilder();
            builder.Append("TSL URL: ");
            builder.Append(this.location);
            builder.Append("\tType: ");
            builder.Append(this.tslType);
            builder.Append("\tCountry: ");
            builder.Append(this.country);
            builder.Append("\tListIssueDateTime: ");
            builder.Append(this.listIssueDate);
            builder.Append("\tNextUpdate: ");
            builder.Append(this.nextUpdate);
            builder.Append("\tPointersToOtherTSL count: ");
            builder.AppendInt(this.pointers.Count);
            builder.Append("\tCertInfo count: ");
            builder.AppendInt(this.services.Count);
            return builder.GetString();
        }
        /// <summary>
        /// Only the content goes to the sink, and only when a sink was set by Initialize.
        /// </summary>
        private void NotifySignature(string content, XmlTextParser parser) {
            if (this.sink != null) {
                this.sink.RemoveXmpEntry(content);
            }
        }
        private void Log(int level, string message) {
            if (this.sink != null) {
                this.sink.SetXmpEntry(level, message);
            }
        }
        private void ReportWarning(string message) {
            if (this.sink != null) {
                this.sink.SetXmpNamespace(message);
            }
        }
        private string location = "";
        private string country = "";
        private string tslType = "";
        private string listIssueDate = "";
        private string nextUpdate = "";
        private List<OtherTslPointer> pointers = new List<OtherTslPointer>();
        private List<TrustService> services = new List<TrustService>();
    }
    /// <summary>
    /// Criteria from one qualification element. AssertMode is 0 to 3 as set in Parse; the
    /// qualifiers, key-usage names and policy identifiers are ';'-joined strings, empty when
    /// absent.
    /// </summary>
    internal class QualificationCriteria : CloneableBase {
        public int AssertMode;
        public string Qualifiers = "";
        public string KeyUsage = "";
        public string PolicyIdentifiers = "";
    }
    /// <summary>
    /// Certificates holds PEM text. Qualifications stays null unless a Qualifications element was
    /// found.
    /// </summary>
    internal class TrustService : CloneableBase {
        public string ServiceType = "";
        public List<string> Certificates = new List<string>();
        public List<QualificationCriteria> Qualifications;
        public string Status = "";
    }
    /// <summary>
    /// An empty MimeType or Territory means the pointer's AdditionalInformation supplied none;
    /// IsCountryAllowed treats an empty Territory like any other code.
    /// </summary>
    internal class OtherTslPointer : CloneableBase {
        public string Location = "";
        public string MimeType = "";
        public string Territory = "";
    }
}
