using System;
using System.Collections.Generic;
using System.Security;

namespace PdfSigning {
	#region TrustedListCache

	///<summary>Container for downloaded Trusted Lists.</summary>
	class TrustedListCache {
		///<summary>Set of TSLs.</summary>
		private static IList<string> locations = new List<string>();

		///<summary>Set of TSL data.</summary>
		private static IList<string> contents = new List<string>();

		///<summary>Internal lock.</summary>
		private static object syncRoot = new object();
		

		///<summary>Prevent instantiation.</summary>
		private TrustedListCache() { }

		#region Methods
		///<summary>Adds the content of the TSL.</summary>
		///<param name='location'>The location of the TSL.</param>
		///<param name='content'>The content of the TSL.</param>
		public static void AddToCache(string location, string content) {
			// Removing first keeps at most one entry per location and keeps both lists aligned by
			// index.
			lock (syncRoot) {
				RemoveFromCache(location);
				locations.Add(location);
				contents.Add(content);
			}
		}

		///<summary>Removes the TSL content by location.</summary>
		///<param name="location">The location of the TSL.</param>
		public static void RemoveFromCache(string location) {
			// Both lists are removed at the same index so location and content stay paired.
			lock (syncRoot) {
				int index = IndexOf(location);
				if (index >= 0) {
					locations.RemoveAt(index);
					contents.RemoveAt(index);
				}
			}
		}

        ///<summary>Gets the TSL content.</summary>
        ///<param name="location">The location of the TSL.</param>
        ///<returns>The TSL content if found only, otherwise an empty string.</returns>
        public static string GetCached(string location) {
			// The lock is released before the empty string is returned; an empty string means not
			// found.
			lock (syncRoot) {
				int index = IndexOf(location);
				if (index >= 0) {
					return contents[index];
				}
			}
			return "";
		}

        ///<summary>Gets all TSL data.</summary>
        ///<returns>All TSLs in a LF delimited string of each location and its content.</returns>
        public static string ExportCache() {
			// Reads the lists while holding the lock.
			TextBuilder builder = new TextBuilder();
			lock (syncRoot) {
			int count = locations.Count;
			for (int i = 0; i < count; i++) {
				builder.Append(locations[i]);
				builder.AppendChar('\n');
				string content = contents[i];
				// Content is written in base64 on one line after its location, so content spanning
				// several lines stays on one.
				builder.Append(Convert.ToBase64String(StringUtil.StringToBytes(content)));
				builder.AppendChar('\n');
			}
			}
			return builder.GetText();
		}

        ///<summary>Initializes the container with a series of [location] [content] pairs.</summary>
        ///<param name='cache'>The data to assign.</param>
        ///<remarks>The format of each TSL is [location][LF][content in base64][LF]. The global cache is cleared before the entries are added.</remarks>
        public static void ImportCache(string cache) {
			StringTokenizer tokenizer = new StringTokenizer();
			tokenizer.Initialize(cache, "\n");
			tokenizer.SetSkipDelimiters(true);
			// Clearing and refilling happen under one lock so no reader sees a partly imported
			// cache; AddToCache takes the same lock again, which C# allows for the same thread.
			lock (syncRoot) {
				locations.Clear();
				contents.Clear();
				while (tokenizer.HasMoreTokens()) {
					string line = tokenizer.NextToken();
					line = line.Trim();
					// Only lines starting with http, in any case, are taken as locations; the
					// token after each location is read as its content, and other lines are
					// skipped.
					if (line.Length != 0 && line.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http", StringComparison.Ordinal)) {
						string location = line;
						// The content is decoded from base64 and turned back into a string before
						// it is stored.
						string content = StringUtil.BytesToString(StringUtil.FromBase64(tokenizer.NextToken()));
						AddToCache(location, content);
					}
				}
			}
		}

		///<summary>Finds the position of a TSL.</summary>
		///<param name="location">Location (URI) of a TSL.</param>
		///<returns>Index of the TSL.</returns>
		///<remarks>Returns -1 if no TSL is found matching the location.</remarks>
		private static int IndexOf(string location) {
			int count = locations.Count;
			for (int i = 0; i < count; i++) {
				// Matching is ordinal and case-sensitive, so locations that differ only in case
				// are kept as separate entries.
				if (locations[i].Equals(location)) {
					return i;
				}
			}
			return -1;
		}
		#endregion
	}
	#endregion
}
