/*
 * Caches certificate lists per certstore path and uses the file's last-modified time as a version
 * to tell whether a cached list is still current. Store records the list with the file's current
 * time, Fetch returns it only while that time is unchanged, and PurgeExcept drops entries for
 * paths no longer wanted. All three lock the shared entry list.
 */
using System;
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
    internal class CacheEntry // certstore-specific cache fields
    {
        public List<Certificate2> Items = null; // cached list of Certificate2 objects
        public long Version = 0; // modification time
        public string Key = ""; // certstore path associated with this item
    }

    internal class ResponseCache // cache of data from a certStore
    {
        private List<CacheEntry> entries = new List<CacheEntry>();

        public void Store(string path, List<Certificate2> items) // set cache with items for the certstore at path
        {
            lock (entries)
            {
                // A path whose file does not exist is stored with version 0.
                long fileTime = (new FileInfoWrapper(path).Exists()) ?
                    (new FileInfoWrapper(path)).LastModified() : 0;
                // Reuses the entry already held for this path, so repeated stores keep one entry
                // per path.
                CacheEntry entry = FindEntry(path);
                if (entry == null)
                {
                    entry = new CacheEntry();
                    entries.Add(entry);
                }
                entry.Key = path;
                entry.Version = fileTime;
                entry.Items = items;
            }
        }

        public List<Certificate2> Fetch(string path) // get items for this path
        {
            lock (entries)
            {
                CacheEntry entry = FindEntry(path);
                if (entry != null)
                {
                    // Version 0 counts as always current, so a list stored while the file was
                    // missing is returned even after the file later appears.
                    if (entry.Version == 0 || entry.Version == (new FileInfoWrapper(path)).LastModified())
                    {
                        return entry.Items;
                    }
                }
                return null;
            }
        }

        // Removes cache corresponding to certstores not in array paths
        public void PurgeExcept(string[] paths)
        {
            lock (entries)
            {
                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    bool removeIt = true;
                    for (int j = 0; j < paths.Length; j++)
                    {
                        // Matches keys by exact string equality, not the PathEquals match that
                        // FindEntry uses.
                        if (paths[j].Equals(entries[i].Key))
                        {
                            removeIt = false;
                            break;
                        }
                    }
                    if (removeIt)
                    {
                        entries.RemoveAt(i);
                    }
                }
            }
        }


        /// <summary>
        /// Takes no lock itself. Its callers already hold the lock on entries.
        /// </summary>
        private CacheEntry FindEntry(string path)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (StringUtil.PathEquals(entries[i].Key, path))
                {
                    return entries[i];
                }
            }

            return null;
        }
    }
}
