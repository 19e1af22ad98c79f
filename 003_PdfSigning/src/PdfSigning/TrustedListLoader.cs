using System;
using System.Threading.Tasks;

namespace PdfSigning {
	#region TrustedListLoader

    ///<summary>Handler for including remote Trusted Lists.</summary>
	class TrustedListLoader : TrustedListLoader2 {
		///<summary>Constructs a new handler instance.</summary>
		public TrustedListLoader() : base() { }

        #region Public Methods
        ///<summary>Indicates the associated context.</summary>
        ///<param name='context'>The associated context.</param>
        public void SetHost(IAsyncStringOps context) { host = context; }

        #pragma warning disable 1998
        ///<summary>Asynchronously downloads again a Trusted List that has expired.</summary>
        ///<param name='location'>The location of the TSL.</param>
        ///<returns>The resultant XML TSL.</returns>
        protected internal override async Task<string> FetchContentAsync(string location) {
            // Called by the base class when a downloaded list has expired, so the cache is always
            // bypassed here and the fresh copy replaces the stale entry.
            string content;
            ReportError(1, "Downloaded TSL (" + location + ") is expired.");
            content = await GetListContentAsync(location, false);
            return content;
        }

        ///<summary>Asynchronously loads all configured Trusted Lists.</summary>
        ///<param name='countries'>The countries to filter the lists by.</param>
        ///<returns> The resultant XML TSL(s).</returns>
        public async Task<string> LoadTrustedListsAsync(string[] countries) {
            string result;
			// An empty or null location string skips loading entirely and yields an empty result.
			if (listUrls != null && listUrls.Length > 0) {
				// The filter is set before any list is loaded so each load sees the requested
				// countries.
				SetCountryFilter(countries);
				StringTokenizer tokenizer = new StringTokenizer();
				tokenizer.SetSkipDelimiters(true);
				tokenizer.Initialize(listUrls, ";");
				while (tokenizer.HasMoreTokens()) {
					string entry = tokenizer.ReadToken();
					entry = entry.Trim();
					try {
                        // The placeholder is matched exactly after trimming, so any other spelling
                        // falls through to the URL and file checks.
                        if (entry.Equals("%EUTL%")) {
                            await LoadListAsync("https://ec.europa.eu/tools/lotl/eu-lotl.xml");
						}
						else if (entry.StartsWith("http://", StringComparison.Ordinal) || entry.StartsWith("https://", StringComparison.Ordinal)) {
							await LoadListAsync(entry);
						}
						else if (PdfUtil.IsValidPathText(entry)) {
							byte[] data = CertificateBuilder.ReadFileBytes(entry);
							await ImportListAsync(StringUtil.BytesToString(data));
						}
						else {
							throw new PdfException(833, "Unsupported Trusted List format.");
						}
					}
					catch (Exception ex) {
						string message = "Cannot process Trusted List \"" + entry + "\" due to error " + PdfException.GetErrorCode(ex) + ". " + PdfException.GetErrorMessage(ex);
						ReportFault(833, message);
					}
				}
                // Runs once after every entry has been tried, including when all of them failed.
                result = await LoadCaListTypesAsync();
			}
			else {
                result = "";
            }
            return result;
		}

        ///<summary>Asynchronously gets a Trusted List, using cached data when available.</summary>
        ///<param name='location'>The location of the TSL.</param>
        ///<returns>The resultant XML TSL.</returns>
        public override async Task<string> DownloadAsync(string location) {
            string content;
            // Unlike FetchContentAsync, a cached copy is returned when one exists, so no download
            // happens for a known location.
            content = await GetListContentAsync(location, true);
            return content;
        }
		#pragma warning restore 1998

        ///<summary>Informational messages are ignored.</summary>
        ///<param name='message'>The message.</param>
        public override void ReportInfo(string message) { }

        ///<summary>Forwards a log message to the associated context.</summary>
        ///<param name='level'>The log level.</param>
        ///<param name='message'>The message.</param>
        public override void ReportError(int level, string message) { host.NotifyString(level, message); }

        ///<summary>Forwards a warning to the associated context.</summary>
        ///<param name='message'>The message.</param>
        public override void ReportWarning(string message) { host.NotifyFault(839, message); }
		#endregion

		#region Protected Methods
		///<summary>Processes a TSL, downloading it again once if it cannot be parsed.</summary>
		///<param name='location'>XsTrustedList entry.</param>
		///<param name='content'>The list content.</param>
		///<returns>An asynchronous task.</returns>
		protected internal override async Task ProcessListAsync(string location, string content) {
			// A parse failure on the first attempt triggers one fresh download; a failure on the
			// retry propagates to the caller.
			try {
				await base.ProcessListAsync(location, content);
			}
			catch (PdfException ex) {
				// Content without a location cannot be downloaded again, so the exception is
				// rethrown as is.
				if (location.Length > 0) {
					string message = "Failed to parse TSL for " + location + " with error \"" + PdfException.GetErrorMessage(ex) + "\". Try downloading it again.";
					ReportError(2, message);
					// The cache is bypassed because the cached copy may be the data that failed to
					// parse.
					string downloaded = await GetListContentAsync(location, false);
					await base.ProcessListAsync(location, downloaded);
				}
				else {
					throw ex;
				}
			}
		}
		#endregion

		#region Private Members
		private IAsyncStringOps host;
		private string listUrls = "";

		private async Task<string> GetListContentAsync(string location, bool useCache) {
			string content;
			if (useCache) {
				string cached = TrustedListCache.GetCached(location);
				// An empty cached string counts as a miss, so empty content is always downloaded
				// again.
				if (cached.Length > 0) {
					ReportError(2, "Found cached data for " + location);
					return cached;
				}
			}
            ReportError(1, "Downloading TSL from " + location);
            content = await host.ReadStringAsync(location);
			ReportError(2, "Downloaded TSL size: " + content.Length);
			// Every download replaces any earlier entry for the same location.
			TrustedListCache.AddToCache(location, content);
			return content;
		}

		private void ReportFault(int code, string message) { host.NotifyFault(code, message); }

        ///<summary>Specifies the locations of the remotely included Trusted Lists.</summary>
        ///<param name='urls'>The semicolon separated locations.</param>
        public void SetListUrls(string urls) { listUrls = urls; }

        ///<summary>Specifies the locations of the remotely included Trusted Lists.</summary>
        public string GetListUrls() { return listUrls; }
        #endregion
    }
	#endregion
}
