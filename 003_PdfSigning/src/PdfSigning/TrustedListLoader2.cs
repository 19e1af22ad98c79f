/*
 * Keeps an in-memory collection of parsed trust service lists keyed by their source URL, with
 * downloading and message reporting left to a subclass. LoadListAsync reuses a cached list,
 * refreshes an expired one or downloads a new one, and ProcessListAsync parses the content and
 * stores it through AddOrReplace. ExportFilteredAsync first follows the pointers in lists of
 * lists, which can add more entries, then gathers certificates from unexpired lists whose country
 * passes the filter. Because the country filter is applied during both pointer loading and export,
 * SetCountryFilter should be called before exporting.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal abstract class TrustedListLoader2 : DocumentBase, IMessageSink
    {
        /// <summary>
        /// LoadCaListTypesAsync repeats these same type and status URIs as literals, so a change
        /// here has to be mirrored there.
        /// </summary>
        public const string CaServiceType = "http://uri.etsi.org/TrstSvc/Svctype/CA/QC";

        public const string OcspServiceType = "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/OCSP/QC";

        public const string CrlServiceType = "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/CRL/QC";

        public const string TsaServiceType = "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST";

        public const string EdsServiceType = "http://uri.etsi.org/TrstSvc/Svctype/EDS/Q";

        public const string EdsRemoteServiceType = "http://uri.etsi.org/TrstSvc/Svctype/EDS/REM/Q";

        public const string PsesServiceType = "http://uri.etsi.org/TrstSvc/Svctype/PSES/Q";

        public const string QesValidationServiceType = "http://uri.etsi.org/TrstSvc/Svctype/QESValidation/Q";

        public const string RemoteQscdManagementServiceType = "http://uri.etsi.org/TrstSvc/Svctype/RemoteQSCDManagement/Q";

        public const string GrantedStatus = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted";

        public const string RecognisedAtNationalLevelStatus = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/recognisedatnationallevel";

        /// <summary>
        /// Null, or a single "*" entry, allows every country; otherwise entries are compared
        /// exactly against the list's code after EL becomes GR and UK becomes GB, so entries should
        /// use GR and GB.
        /// </summary>
        private string[] countryFilter;

        /// <summary>
        /// Holds at most one entry per non-empty URL because AddOrReplace replaces by URL; lists
        /// with an empty URL, such as imports, are always appended, so repeated imports accumulate.
        /// </summary>
        private List<TrustServiceList> trustedLists = new List<TrustServiceList>();

        public abstract Task<string> DownloadAsync(string url);

        public abstract void ReportInfo(string message);

        public abstract void ReportError(int level, string message);

        public abstract void ReportWarning(string message);

        /// <summary>
        /// The array reference is stored as given, so later changes to its contents change the
        /// filter.
        /// </summary>
        public void SetCountryFilter(string[] countries)
        {
            countryFilter = countries;
        }

        /// <summary>
        /// A cached, unexpired list is reused without any download; an expired cached list is
        /// downloaded again and replaced at its existing index.
        /// </summary>
        public async Task LoadListAsync(string url)
        {
            int num = IndexOfUrl(url);
            if (num >= 0)
            {
                if (trustedLists[num].IsExpired())
                {
                    ReportError(1, "Found cached but expired TSL for " + url);
                    await RefreshEntryAsync(num);
                }
                else
                {
                    ReportError(1, "Found cached TSL for " + url);
                }
            }
            else
            {
                string tslContent = await DownloadAsync(url);
                await ProcessListAsync(url, tslContent);
            }
        }

        public async Task ImportListAsync(string content)
        {
            // The empty URL means the list is never looked up or refreshed, is not re-downloaded
            // when expired, and is always appended.
            await ProcessListAsync("", content);
        }

        public List<TrustServiceList> GetTrustedLists()
        {
            return trustedLists;
        }

        /// <summary>
        /// Exports certificates of the nine qualified service types whose status is granted or
        /// recognised at national level.
        /// </summary>
        public async Task<string> LoadCaListTypesAsync()
        {
            string[] array = new string[9] { "http://uri.etsi.org/TrstSvc/Svctype/CA/QC", "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/OCSP/QC", "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/CRL/QC", "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST", "http://uri.etsi.org/TrstSvc/Svctype/EDS/Q", "http://uri.etsi.org/TrstSvc/Svctype/EDS/REM/Q", "http://uri.etsi.org/TrstSvc/Svctype/PSES/Q", "http://uri.etsi.org/TrstSvc/Svctype/QESValidation/Q", "http://uri.etsi.org/TrstSvc/Svctype/RemoteQSCDManagement/Q" };
            string[] array2 = new string[2] { "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted", "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/recognisedatnationallevel" };
            return await ExportFilteredAsync(array, array2);
        }

        public async Task<string> ExportAllCertificatesAsync()
        {
            // In MatchesAny, "*" matches any type and any status.
            string[] all = new string[1] { "*" };
            return await ExportFilteredAsync(all, all);
        }

        /// <summary>
        /// Each matching certificate is appended followed by CRLF. For example, matching services
        /// holding 1 and 2 certificates give three lines, and no match gives an empty string.
        /// </summary>
        public async Task<string> ExportFilteredAsync(string[] serviceTypes, string[] statuses)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int count = trustedLists.Count;
            for (int i = 0; i < count; i++)
            {
                TrustServiceList listOfLists = trustedLists[i];
                if (!listOfLists.IsListOfLists())
                {
                    continue;
                }
                // Loading pointed-to lists can append entries or replace them in place. The loop
                // bound was read beforehand, so lists appended here are not scanned for pointers
                // in this pass.
                await ProcessPointersAsync(listOfLists.GetPointers());
            }
            // Re-read so that lists added while following pointers are included in the export.
            count = trustedLists.Count;
            for (int j = 0; j < count; j++)
            {
                TrustServiceList trustList = trustedLists[j];
                // Expired lists are skipped, including one whose retry in ProcessListAsync still
                // produced an expired list.
                if (!IsCountryAllowed(trustList.GetCountry()) || trustList.IsExpired())
                {
                    continue;
                }
                List<ServiceEntry> list = trustList.GetServices();
                int count2 = list.Count;
                for (int k = 0; k < count2; k++)
                {
                    ServiceEntry service = list[k];
                    if (!MatchesAny(service.ServiceType, serviceTypes) || !MatchesAny(service.Status, statuses))
                    {
                        continue;
                    }
                    int count3 = service.Certificates.Count;
                    for (int l = 0; l < count3; l++)
                    {
                        stringBuilder.Append(service.Certificates[l]);
                        stringBuilder.Append("\r\n");
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Only lists with a URL are refreshed. Because a refresh replaces the entry at the same
        /// index, the scan keeps its position.
        /// </summary>
        public async Task RefreshExpiredAsync()
        {
            int count = trustedLists.Count;
            int num = 0;
            while (num < count)
            {
                TrustServiceList trustList = trustedLists[num];
                if (trustList.GetUrl().Length > 0 && trustList.IsExpired())
                {
                    await RefreshEntryAsync(num);
                    // A refresh can replace or append an entry, so the count is re-read instead of
                    // trusting the old size; the scan goes on with the next entry.
                    count = trustedLists.Count;
                }
                num++;
            }
        }

        /// <summary>
        /// An expired list that has a URL is fetched and parsed once more. The second result is
        /// stored even if it is still expired, and no further retry follows.
        /// </summary>
        protected internal virtual async Task ProcessListAsync(string url, string content)
        {
            TrustServiceList trustList = new TrustServiceList();
            trustList.Initialize(this, url);
            await trustList.ParseAsync(content);
            if (url.Length > 0 && trustList.IsExpired())
            {
                string text = await FetchContentAsync(url);
                // Initialized again with the same URL before the second parse.
                trustList.Initialize(this, url);
                await trustList.ParseAsync(text);
            }
            ReportError(2, "TSL info: " + trustList.ToString());
            AddOrReplace(trustList);
        }

        /// <summary>
        /// This virtual hook is used only for the retry inside ProcessListAsync; by default it
        /// delegates to DownloadAsync.
        /// </summary>
        protected internal virtual async Task<string> FetchContentAsync(string url)
        {
            return await DownloadAsync(url);
        }

        private bool IsCountryAllowed(string country)
        {
            string b = NormalizeCountryCode(country);
            if (countryFilter == null || (countryFilter.Length == 1 && countryFilter[0].Equals("*")))
            {
                return true;
            }
            for (int i = 0; i < countryFilter.Length; i++)
            {
                if (countryFilter[i].Equals(b))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps EL to GR and UK to GB; any other code is returned unchanged.
        /// </summary>
        private string NormalizeCountryCode(string country)
        {
            if (country.Equals("EL"))
            {
                return "GR";
            }
            if (country.Equals("UK"))
            {
                return "GB";
            }
            return country;
        }

        /// <summary>
        /// Only pointers for allowed territories are followed, and only those with an empty MIME
        /// type or the TSL XML type and a non-empty location.
        /// </summary>
        private async Task ProcessPointersAsync(List<PointerEntry> pointers)
        {
            int count = pointers.Count;
            for (int j = 0; j < count; j++)
            {
                PointerEntry pointer = pointers[j];
                if (!IsCountryAllowed(pointer.SchemeTerritory))
                {
                    continue;
                }
                string url = pointer.Location;
                if ((pointer.MimeType.Equals("") || pointer.MimeType.Equals("application/vnd.etsi.tsl+xml")) && url.Length > 0)
                {
                    try
                    {
                        await LoadListAsync(url);
                    }
                    catch (Exception ex)
                    {
                        string message = "Failed to process TSLLocation " + url + " due to error: " + PdfException.GetMessage(ex);
                        ReportWarning(message);
                    }
                }
            }
        }

        /// <summary>
        /// Re-downloads from the stored URL. AddOrReplace then finds that URL and overwrites the
        /// entry at this index.
        /// </summary>
        private async Task RefreshEntryAsync(int index)
        {
            TrustServiceList trustList = trustedLists[index];
            string url = trustList.GetUrl();
            string tslContent = await DownloadAsync(url);
            await ProcessListAsync(url, tslContent);
        }

        /// <summary>
        /// An empty URL skips the lookup, so such lists are always appended.
        /// </summary>
        private void AddOrReplace(TrustServiceList trustList)
        {
            string text = trustList.GetUrl();
            if (text.Length > 0)
            {
                int num = IndexOfUrl(text);
                if (num >= 0)
                {
                    trustedLists[num] = trustList;
                    return;
                }
            }
            trustedLists.Add(trustList);
        }

        /// <summary>
        /// The first pattern that is "*" or equal to the value gives true. An empty patterns array
        /// matches nothing.
        /// </summary>
        private bool MatchesAny(string value, string[] patterns)
        {
            int num = patterns.Length;
            for (int i = 0; i < num; i++)
            {
                if (patterns[i].Equals("*") || patterns[i].Equals(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first entry whose URL is exactly equal, comparing
        /// case-sensitively, or -1 when there is none.
        /// </summary>
        private int IndexOfUrl(string url)
        {
            int count = trustedLists.Count;
            for (int i = 0; i < count; i++)
            {
                if (trustedLists[i].GetUrl().Equals(url))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
