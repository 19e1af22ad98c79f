/*
 * Caches certificate lists per file path, stamping each with the file's last-modified value when
 * stored, and returns a list only while that value still matches. Every public method locks the
 * entry list, and Find relies on the caller holding that lock. PruneExcept drops entries whose
 * keys are absent from a given array.
 */
using System;
using System.Collections.Generic;
using App.CertificateStorage;

namespace PdfSigning2 {
	internal class CacheEntry {
		public List<Certificate2> Items;
		public String Key = "";
		public long Fingerprint;
	}

	internal class ResultCache {
		private List<CacheEntry> entries = new List<CacheEntry>();

		public void Put(String path, List<Certificate2> items) {
			lock (entries) {
				// A missing file gets fingerprint 0, which Get treats as always current.
				long fingerprint = (new TempFile(path)).Exists() ? (new TempFile(path)).LastModified() : 0;
				CacheEntry entry = Find(path);
				if (entry == null) {
					entry = new CacheEntry();
					entries.Add(entry);
				}
				entry.Key = path;
				entry.Fingerprint = fingerprint;
				entry.Items = items;
			}
		}

		public List<Certificate2> Get(String path) {
			lock (entries) {
				CacheEntry entry = Find(path);
				if (entry != null) {
					// compare modified dates to see if list for this file is current.
					if (entry.Fingerprint == 0 || entry.Fingerprint == (new TempFile(path)).LastModified()) {
						return entry.Items;
					}
				}
				return null;
			}
		}

		public void PruneExcept(String[] keep) {
			lock (entries) {
				// Walks backwards so RemoveAt never shifts entries not yet visited.
				for (int i = entries.Count - 1; i >= 0; i--) {
					bool remove = true;
					for (int j = 0; j < keep.Length; j++) {
						if (keep[j].Equals(entries[i].Key)) {
							remove = false;
							break;
						}
					}
					if (remove) {
						entries.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Returns the first match; callers must already hold the lock on entries.
		/// </summary>
		private CacheEntry Find(String path) {
			for (int i = 0; i < entries.Count; i++) {
				if (StringHelper.AreEqual(entries[i].Key, path)) {
					return entries[i];
				}
			}
			return null;
		}
	}
}
