/*
 * Reads an XML trust service status list and keeps the parts the rest of the signing code reads:
 * scheme header values, pointers to other lists, and each provider service with its type, status,
 * qualification criteria and PEM certificates. Callers reset state with Initialize, run
 * ParseAsync, then read results through the getters, IsListOfLists and IsExpired. ParseAsync walks
 * the parsed tree with one XmlStreamParser cursor, so each relative XPath depends on where the
 * previous step left it, and each descent is matched by a ".." step back up. Info and warnings go
 * to an optional IMessageSink and are dropped when none is set.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class TrustServiceList : DocumentBase
    {
        /// <summary>
        /// ParseAsync never clears the lists or header strings, so parsing twice without calling
        /// this first appends pointers and services from both documents. The url kept here is
        /// replaced from the document only when it is empty.
        /// </summary>
        public void Initialize(IMessageSink sink, string url)
        {
            _sink = sink;
            _url = url;
            _country = "";
            _listType = "";
            _issueDateTime = "";
            _nextUpdate = "";
            _pointers.Clear();
            _services.Clear();
        }

        public string GetUrl()
        {
            return _url;
        }

        public string GetListType()
        {
            return _listType;
        }

        public string GetCountry()
        {
            return _country;
        }

        public string GetIssueDateTime()
        {
            return _issueDateTime;
        }

        public string GetNextUpdate()
        {
            return _nextUpdate;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by a caller show up in this object.
        /// </summary>
        public List<PointerEntry> GetPointers()
        {
            return _pointers;
        }

        public List<ServiceEntry> GetServices()
        {
            return _services;
        }

        /// <summary>
        /// The url argument goes only to the parser and to the signature report; it never changes
        /// _url, which comes from Initialize or from DistributionPoints.
        /// </summary>
        public async System.Threading.Tasks.Task ParseAsync(string url)
        {
            var parser = new XmlStreamParser(null, new object());
            parser.SetBuildDom(true);
            await parser.WriteTextAsync(url);
            // A Signature element only triggers OnSignedList; nothing in this method checks the
            // signature itself.
            if (parser.HasXPath("/TrustServiceStatusList/Signature"))
            {
                OnSignedList(url, parser);
            }

            var xpath = "/TrustServiceStatusList/SchemeInformation";

            // SchemeInformation and TSLType are reached with ValidateXPath, so the code treats
            // them as required, while SchemeTerritory is optional and stays "" when absent.
            parser.ValidateXPath(xpath);
            if (parser.HasXPath("SchemeTerritory"))
            {
                parser.ValidateXPath("SchemeTerritory");
                _country = parser.GetText();
                parser.ValidateXPath("..");
            }

            parser.ValidateXPath("TSLType");
            _listType = parser.GetText();

            // Every lookup from here on starts with "../", which works because the cursor always
            // rests on some child of SchemeInformation, whether or not the previous optional
            // SetXPath matched.
            if (parser.SetXPath("../ListIssueDateTime"))
            {
                _issueDateTime = parser.GetText();
            }

            if (parser.SetXPath("../NextUpdate/dateTime"))
            {
                _nextUpdate = parser.GetText();
                parser.ValidateXPath("..");
            }

            // DistributionPoints is consulted only when Initialize received an empty url.
            if (_url.Length == 0)
            {
                if (parser.SetXPath("../DistributionPoints/URI"))
                {
                    _url = parser.GetText();
                    parser.ValidateXPath("..");
                }
            }

            // Pointers are addressed by 1-based XPath positions, and each one is added even when
            // it has no TSLLocation, keeping its empty strings.
            if (parser.SetXPath("../PointersToOtherTSL"))
            {
                var ntsl = parser.GetChildCount();
                for (int i = 1; i <= ntsl; i++)
                {
                    var ptsl = new PointerEntry();
                    if (parser.SetXPath("[" + Convert.ToString(i) + "]/TSLLocation"))
                    {
                        ptsl.Location = parser.GetText();
                        if (parser.SetXPath("../AdditionalInformation"))
                        {
                            var naddit = parser.GetChildCount();
                            for (int j = 1; j <= naddit; j++)
                            {
                                var mpath = "[" + Convert.ToString(j) + "]/MimeType";
                                var scpath = "[" + Convert.ToString(j) + "]/SchemeTerritory";
                                // For each AdditionalInformation child, MimeType is tried only
                                // while still unset, otherwise SchemeTerritory, so the first value
                                // of each wins; "../.." climbs from [j]/Name back to
                                // AdditionalInformation.
                                if ((0 == ptsl.MimeType.Length) && parser.SetXPath(mpath))
                                {
                                    ptsl.MimeType = parser.GetText();
                                    parser.ValidateXPath("../..");
                                }
                                else if ((0 == ptsl.SchemeTerritory.Length) && parser.SetXPath(scpath))
                                {
                                    ptsl.SchemeTerritory = parser.GetText();
                                    parser.ValidateXPath("../..");
                                }
                            }
                        }

                        // Two levels up from TSLLocation (no AdditionalInformation) or from
                        // AdditionalInformation both land on PointersToOtherTSL, ready for the
                        // next [i].
                        parser.ValidateXPath("../..");
                    }

                    _pointers.Add(ptsl);
                }
            }

            // An absolute path, so the cursor position left by the pointer loop does not matter;
            // without a provider list the method returns with no services.
            xpath = "/TrustServiceStatusList/TrustServiceProviderList/";
            if (!parser.SetXPath(xpath))
            {
                return;
            }

            var ntsp = parser.GetChildCount();

            for (int itsp = 1; itsp <= ntsp; itsp++)
            {
                var path = xpath + "[" + Convert.ToString(itsp) + "]/TSPServices/";
                // Each provider is treated as required to have TSPServices.
                parser.ValidateXPath(path);
                var ntsps = parser.GetChildCount();
                for (int itspr = 1; itspr <= ntsps; itspr++)
                {
                    // A service lacking ServiceInformation is skipped and gets no entry.
                    if (!parser.SetXPath(path + "[" + Convert.ToString(itspr) + "]/ServiceInformation"))
                    {
                        continue;
                    }

                    var svc = new ServiceEntry();

                    // Type and status are treated as required; the ".." returns to
                    // ServiceInformation before the optional extensions are looked up.
                    parser.ValidateXPath("ServiceTypeIdentifier");
                    svc.ServiceType = parser.GetText();

                    parser.ValidateXPath("../ServiceStatus");
                    svc.Status = parser.GetText();
                    parser.ValidateXPath("..");

                    if (parser.SetXPath("ServiceInformationExtensions"))
                    {
                        var nie = parser.GetChildCount();
                        for (int ie = 1; ie <= nie; ie++)
                        {
                            parser.ValidateXPath("[" + Convert.ToString(ie) + "]");
                            if (parser.SetXPath("Qualifications"))
                            {
                                // Qualifications stays null for a service with no Qualifications
                                // element, and a new list is created each time one is met.
                                svc.Qualifications = new List<QualifierCriteria>();
                                var nq = parser.GetChildCount();
                                for (int iq = 1; iq <= nq; iq++)
                                {
                                    parser.ValidateXPath("[" + Convert.ToString(iq) + "]");

                                    var qw = new QualifierCriteria();

                                    if (parser.SetXPath("Qualifiers"))
                                    {
                                        var qs = new System.Text.StringBuilder();
                                        var nqf = parser.GetChildCount();
                                        for (int iqf = 1; iqf <= nqf; iqf++)
                                        {
                                            parser.ValidateXPath("[" + Convert.ToString(iqf) + "]");
                                            // Entries without a uri attribute are skipped and the
                                            // separator goes only before later entries; for
                                            // example ".../SvcInfoExt/QCWithSSCD" then "urn:x"
                                            // yields "QCWithSSCD;urn:x".
                                            var u9 = parser.GetAttributeByNameCase("uri", true);
                                            if (!StringUtil.IsNullOrEmpty(u9))
                                            {
                                                var plain = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/";
                                                if (0 < qs.Length)
                                                {
                                                    qs.Append(';');
                                                }

                                                if (u9.StartsWith(plain, StringComparison.Ordinal))
                                                {
                                                    qs.Append(StringUtil.Substring(u9, plain.Length));
                                                }
                                                else
                                                {
                                                    qs.Append(u9);
                                                }
                                            }

                                            parser.ValidateXPath("..");
                                        }

                                        parser.ValidateXPath("..");
                                        qw.QualifierUris = qs.ToString();
                                    }
                                    if (parser.SetXPath("CriteriaList"))
                                    {
                                        // Exact, case-sensitive match: all gives 1, atLeastOne 2,
                                        // none 3; any other value leaves Criteria at 0.
                                        var assert = parser.GetAttributeByNameCase("assert", true);
                                        if (assert.Equals("all"))
                                        {
                                            qw.Criteria = 1;
                                        }
                                        else if (assert.Equals("atLeastOne"))
                                        {
                                            qw.Criteria = 2;
                                        }
                                        else if (assert.Equals("none"))
                                        {
                                            qw.Criteria = 3;
                                        }

                                        if (parser.SetXPath("KeyUsage"))
                                        {
                                            var nkeyusage = "";
                                            var nku = parser.GetChildCount();
                                            for (int iku = 1; iku <= nku; iku++)
                                            {
                                                parser.ValidateXPath("[" + Convert.ToString(iku) + "]");
                                                // Only children with a non-empty name and text
                                                // exactly "true" count; names a=true, b=false,
                                                // c=true give "a;c".
                                                var kun = parser.GetAttributeByNameCase("name", true);
                                                if (!StringUtil.IsNullOrEmpty(kun))
                                                {
                                                    if (parser.GetText().Equals("true"))
                                                    {
                                                        if (0 < nkeyusage.Length)
                                                        {
                                                            nkeyusage = nkeyusage + ";";
                                                        }

                                                        nkeyusage = nkeyusage + kun;
                                                    }
                                                }

                                                parser.ValidateXPath("..");
                                            }

                                            qw.KeyUsage = nkeyusage;
                                            parser.ValidateXPath("..");
                                        }

                                        if (parser.SetXPath("PolicySet"))
                                        {
                                            var pol = "";
                                            var npol = parser.GetChildCount();
                                            for (int ipol = 1; ipol <= npol; ipol++)
                                            {
                                                // Identifier texts are joined with ";"; children
                                                // without an Identifier add nothing.
                                                if (parser.SetXPath("[" + Convert.ToString(ipol) + "]/Identifier"))
                                                {
                                                    if (0 < pol.Length)
                                                    {
                                                        pol = pol + ";";
                                                    }

                                                    pol = pol + parser.GetText();
                                                    parser.ValidateXPath("../..");
                                                }
                                            }

                                            qw.PolicySet = pol;
                                            parser.ValidateXPath("..");
                                        }

                                        // Each ".." in this block undoes one earlier descent;
                                        // dropping one would leave the cursor too deep for the
                                        // next [index] lookup.
                                        parser.ValidateXPath("..");
                                    }

                                    svc.Qualifications.Add(qw);
                                    parser.ValidateXPath("..");
                                }

                                parser.ValidateXPath("..");
                            }

                            parser.ValidateXPath("..");
                        }

                        parser.ValidateXPath("..");
                    }

                    // ServiceDigitalIdentity is treated as required for every service that has
                    // ServiceInformation.
                    parser.ValidateXPath("ServiceDigitalIdentity");
                    var nid = parser.GetChildCount();
                    for (int iid = 1; iid <= nid; iid++)
                    {
                        if (parser.SetXPath("[" + Convert.ToString(iid) + "]/X509Certificate"))
                        {
                            // Empty certificate texts are skipped; others are wrapped with CRLF
                            // header and footer lines, so text T becomes "-----BEGIN
                            // CERTIFICATE-----", T, "-----END CERTIFICATE-----".
                            var pem = parser.GetText();
                            if (pem.Length == 0)
                            {
                                continue;
                            }

                            pem = "-----BEGIN CERTIFICATE-----\r\n" + pem + "\r\n-----END CERTIFICATE-----";
                            svc.Certificates.Add(pem);
                            parser.ValidateXPath("../..");
                        }
                    }

                    _services.Add(svc);
                }
            }
        }

        /// <summary>
        /// The prefix is 48 characters and "listofthelists" 14, so the length test of 64 admits
        /// exactly two characters between them; "EUlistofthelists" also makes 48 + 16 = 64.
        /// </summary>
        public bool IsListOfLists()
        {
            return (_listType.Equals("http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUlistofthelists") ||
                    (_listType.StartsWith("http://uri.etsi.org/TrstSvc/TrustedList/TSLType/", StringComparison.Ordinal)
                        && _listType.EndsWith("listofthelists", StringComparison.Ordinal) && _listType.Length == 64));
        }

        /// <summary>
        /// An empty NextUpdate counts as not expired; one that cannot be parsed logs a warning and
        /// counts as expired.
        /// </summary>
        public bool IsExpired()
        {
            if (0 < _nextUpdate.Length)
            {
                Asn1Time dt = null;
                // The strict formats, with and without milliseconds and both ending in Z, are
                // tried first; any exception from either parse is swallowed and leaves dt null.
                string[] dfm = { "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ" };
                try
                {
                    dt = new Asn1Time(Asn1Time.ParseDateStrict(_nextUpdate, dfm, false));
                }
                catch (Exception)
                {
                    try
                    {
                        dt = new Asn1Time(Asn1Time.ParseDate(_nextUpdate));
                    }
                    catch (Exception)
                    {
                    }
                }

                if (null == dt)
                {
                    LogWarning("Failed to parse TSL NextUpdate date time " + _nextUpdate);
                    return true;
                }

                // Expired only when NextUpdate is strictly earlier than the value from
                // Asn1Time.Create(); an equal time is not expired.
                return dt.CompareWith(Asn1Time.Create()) < 0;
            }

            return false;
        }

        /// <summary>
        /// Builds one tab-separated line; "CertInfo count" is the number of services, not of
        /// certificates.
        /// </summary>
        public override string ToString10()
        {
            var result = new TextBuilder();
            result.Append("TSL URL: ");
            result.Append(_url);
            result.Append("\tType: ");
            result.Append(_listType);
            result.Append("\tCountry: ");
            result.Append(_country);
            result.Append("\tListIssueDateTime: ");
            result.Append(_issueDateTime);
            result.Append("\tNextUpdate: ");
            result.Append(_nextUpdate);
            result.Append("\tPointersToOtherTSL count: ");
            result.AppendInt(_pointers.Count);
            result.Append("\tCertInfo count: ");
            result.AppendInt(_services.Count);
            return result.GetString();
        }

        /// <summary>
        /// Only passes the url to the sink's ReportInfo; the parser argument is not read.
        /// </summary>
        void OnSignedList(string url, XmlStreamParser parser)
        {
            if (null != _sink)
            {
                _sink.ReportInfo(url);
            }
        }

        void LogError(int code, string message)
        {
            if (null != _sink)
            {
                _sink.ReportError(code, message);
            }
        }

        void LogWarning(string message)
        {
            if (null != _sink)
            {
                _sink.ReportWarning(message);
            }
        }

        /// <summary>
        /// May be null, in which case the logging helpers do nothing.
        /// </summary>
        IMessageSink _sink;
        string _url = "";
        string _country = "";
        string _listType = "";
        string _issueDateTime = "";
        string _nextUpdate = "";
        List<PointerEntry> _pointers = new List<PointerEntry>();
        List<ServiceEntry> _services = new List<ServiceEntry>();
    }

    /// <summary>
    /// Holds one Qualification; the string fields are ";"-joined lists and stay "" when their
    /// element is absent, and Criteria stays 0 when CriteriaList is missing or its assert value is
    /// unknown.
    /// </summary>
    internal class QualifierCriteria : DocumentBase
    {
        public int Criteria;
        public string QualifierUris = "";
        public string KeyUsage = "";
        public string PolicySet = "";
    }

    /// <summary>
    /// Holds one service; Certificates holds PEM strings in document order.
    /// </summary>
    internal class ServiceEntry : DocumentBase
    {
        public List<QualifierCriteria> Qualifications;
        public string ServiceType = "";
        public List<string> Certificates = new List<string>();
        public string Status = "";
    }

    /// <summary>
    /// Holds one pointer to another list; fields stay "" when their element is absent.
    /// </summary>
    internal class PointerEntry : DocumentBase
    {
        public string Location = "";
        public string MimeType = "";
        public string SchemeTerritory = "";
    }
}
