/*
 * Static helpers that the signing code calls for concurrent and synchronized dictionaries, DNS
 * lookups, socket endpoint details, null-aware list searches, file moves, path joining, and text
 * readers or writers over a ByteStream. Most methods wrap a single .NET call. The ones with logic
 * are the DNS chain (GetLocalIPv4Address → GetLocalHostAddress → ResolveHostAddressText →
 * ResolveHostAddress), the list searches and the path helpers. The class holds no state, so the
 * helpers can be called in any order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {
    internal class CoreUtilities {
        public static async Task YieldAsync(object state) {
            await Task.Yield();
        }
        public static Task DelayAsync(object state, int milliseconds) {
            return Task.Delay(milliseconds);
        }
        public static void NoOp(object value) {
        }
        public static void Ignore(object value) {
        }
        public static bool DictionaryContainsKey<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary, TKey key) {
            return dictionary.ContainsKey(key);
        }
        /// <summary>
        /// Returns the stored value boxed, or default(TValue) boxed when the key is absent, so a
        /// missing key and a stored default look the same (null for reference types, 0 for int).
        /// </summary>
        public static object DictionaryGet<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary, TKey key) {
            TValue value = default(TValue);
            dictionary.TryGetValue(key, out value);
            return value;
        }
        public static void DictionarySet<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value) {
            // The indexer adds the key or overwrites an existing value, so a duplicate key never
            // throws.
            dictionary[key] = value;
        }
        public static void DictionaryRemove<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary, TKey key) {
            // A missing key is ignored, and the removed value is discarded.
            TValue removed;
            dictionary.TryRemove(key, out removed);
        }
        public static void DictionaryClear<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary) {
            dictionary.Clear();
        }
        public static long UnixTimeMilliseconds() {
            // 621355968000000000 is the DateTime tick count at the Unix epoch. A tick is 100 ns,
            // so dividing by 10000 turns ticks into milliseconds; for example, 10000 ticks past
            // the epoch gives 1.
            return (DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L;
        }
        public static void CopyBytes(byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int length) {
            Array.Copy(source, sourceIndex, destination, destinationIndex, length);
        }
        public static Thread GetCurrentThread() {
            return Thread.CurrentThread;
        }
        public static string GetHostName() {
            return Dns.GetHostName();
        }
        public static bool IsIPv6Address(IPAddress address) {
            return address.AddressFamily == AddressFamily.InterNetworkV6;
        }
        /// <summary>
        /// Text that does not parse as an IP address, including null, yields false rather than an
        /// exception.
        /// </summary>
        public static bool IsIPv6Text(string text) {
            try {
                IPAddress address = null;
                if (!IPAddress.TryParse(text, out address)) {
                    return false;
                }
                return address.AddressFamily == AddressFamily.InterNetworkV6;
            } catch (Exception) {
                return false;
            }
        }
        /// <summary>
        /// DNS failures are rethrown wrapped in PdfException. The first address in DNS order whose
        /// family matches wins, and with ipv6 false any non-IPv6 address counts. If nothing
        /// matches, a PdfException with code 0 names the host and the family.
        /// </summary>
        public static IPAddress ResolveHostAddress(string host, bool ipv6) {
            IPAddress[] addresses = null;
            try {
                addresses = Dns.GetHostAddresses(host);
            } catch (Exception e) {
                throw new PdfException(e);
            }
            for (int i = 0; i < addresses.Length; i++) {
                if (ipv6 && IsIPv6Address(addresses[i])) {
                    return addresses[i];
                }
                if (!ipv6 && !IsIPv6Address(addresses[i])) {
                    return addresses[i];
                }
            }
            throw new PdfException(0, "Could not detect an IPv" + (ipv6 ? "6" : "4") + " address for hostname \"" + host + "\".");
        }
        public static string ResolveHostAddressText(string host, bool ipv6) {
            return ResolveHostAddress(host, ipv6).ToString();
        }
        /// <summary>
        /// Returns each resolved address as text in DNS order. An empty result and any lookup
        /// failure both give a one-element array holding an empty string, so callers never receive
        /// an empty array.
        /// </summary>
        public static string[] ResolveHostAddresses(string host) {
            string[] result = new string[] { "" };
            try {
                IPAddress[] addresses = Dns.GetHostAddresses(host);
                if (addresses.Length != 0) {
                    result = new string[addresses.Length];
                }
                for (int i = 0; i < addresses.Length; i++) {
                    result[i] = addresses[i].ToString();
                }
            } catch (Exception) {
                result = new string[] { "" };
            }
            return result;
        }
        /// <summary>
        /// Resolves this machine's own host name, so it throws PdfException when the host has no
        /// address of the requested family.
        /// </summary>
        public static string GetLocalHostAddress(bool ipv6) {
            return ResolveHostAddressText(GetHostName(), ipv6);
        }
        public static string GetLocalIPv4Address() {
            return GetLocalHostAddress(false);
        }
        /// <summary>
        /// Each Sync* helper holds the dictionary's SyncRoot for just one operation. A caller that
        /// checks and then sets must take the same lock itself to keep the pair atomic.
        /// </summary>
        public static object SyncGet(IDictionary dictionary, object key) {
            lock (((ICollection)dictionary).SyncRoot) {
                return dictionary[key];
            }
        }
        public static void SyncSet(IDictionary dictionary, object key, object value) {
            lock (((ICollection)dictionary).SyncRoot) {
                dictionary[key] = value;
            }
        }
        public static void SyncRemove(IDictionary dictionary, object key) {
            lock (((ICollection)dictionary).SyncRoot) {
                dictionary.Remove(key);
            }
        }
        public static void SyncClear(IDictionary dictionary) {
            lock (((ICollection)dictionary).SyncRoot) {
                dictionary.Clear();
            }
        }
        public static bool SyncContains(IDictionary dictionary, object key) {
            lock (((ICollection)dictionary).SyncRoot) {
                return dictionary.Contains(key);
            }
        }
        public static void InsertAt(ObjectList list, int index, object item) {
            list.Insert(index, item);
        }
        public static int IndexOfItem(ObjectList list, object item) {
            return IndexOfItemFrom(list, item, 0);
        }
        /// <summary>
        /// Matches with Equals on the stored item, treating two nulls as equal, and scans upward
        /// from startIndex. A result of -1 means no match at or after that index.
        /// </summary>
        public static int IndexOfItemFrom(ObjectList list, object item, int startIndex) {
            for (int i = startIndex; i < list.Count; i++) {
                object current = list[i];
                if (current == null && item == null || current != null && current.Equals(item)) {
                    return i;
                }
            }
            return -1;
        }
        public static int LastIndexOfItem(ObjectList list, object item) {
            // Uses the same null-aware match as IndexOfItemFrom but scans from the end, so the
            // highest matching index wins; an empty list gives -1.
            for (int i = list.Count - 1; i >= 0; i--) {
                object current = list[i];
                if (current == null && item == null || current != null && current.Equals(item)) {
                    return i;
                }
            }
            return -1;
        }
        public static IEnumerator GetDictionaryKeyEnumerator(IDictionary dictionary) {
            // A Hashtable is cloned first, so the key enumerator walks a snapshot that later
            // changes to the original cannot invalidate. Other IDictionary types are enumerated
            // live.
            if (dictionary is Hashtable) {
                dictionary = (IDictionary)((Hashtable)dictionary).Clone();
            }
            return GetCollectionEnumerator(dictionary.Keys);
        }
        public static IEnumerator GetCollectionEnumerator(ICollection collection) {
            return collection.GetEnumerator();
        }
        public static int CountDictionary(IDictionary dictionary) {
            return dictionary.Count;
        }
        /// <summary>
        /// Returns 0 for a null socket or one without a local endpoint, such as one not yet bound.
        /// The cast assumes an IP socket.
        /// </summary>
        public static int GetLocalPort(Socket socket) {
            if (socket == null) {
                return 0;
            }
            if (socket.LocalEndPoint == null) {
                return 0;
            }
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }
        public static string GetLocalAddressText(Socket socket) {
            if (socket == null) {
                return "";
            }
            if (socket.LocalEndPoint == null) {
                return "";
            }
            return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
        }
        public static bool MoveOrCopyLocation(FileInfoWrapper source, FileInfoWrapper destination) {
            return MoveOrCopyPath(source.GetPath(), destination.GetPath());
        }
        /// <summary>
        /// A source directory is moved inside destination under its own name, so "in/a" with "out"
        /// becomes "out/a". A source file goes inside destination when that is a directory, and is
        /// otherwise renamed to the destination path. The directory branch reports failure only by
        /// Directory.Move throwing.
        /// </summary>
        public static bool MoveOrCopyPath(string source, string destination) {
            FileInfoWrapper destinationInfo = new FileInfoWrapper(destination);
            FileInfoWrapper sourceInfo = new FileInfoWrapper(source);
            if (sourceInfo.IsDirectory()) {
                Directory.Move(source, Path.Combine(destination, sourceInfo.GetName()));
            } else {
                if (destinationInfo.IsDirectory()) {
                    return sourceInfo.RenameTo(new FileInfoWrapper(Path.Combine(destination, sourceInfo.GetName())));
                }
                return sourceInfo.RenameTo(destinationInfo);
            }
            return true;
        }
        /// <summary>
        /// An empty base returns the relative path, and an empty relative returns the base. A
        /// relative path starting with "/" or "\" is returned unchanged. Otherwise backslash pairs
        /// become "/" and one "/" joins the parts, so "docs" and "a/b.pdf" give "docs/a/b.pdf".
        /// Each "/" is then replaced by text derived from FileInfoWrapper.Separator.
        /// </summary>
        public static string CombinePaths(string basePath, string relativePath) {
            if (basePath == null || basePath.Length == 0) {
                return relativePath;
            }
            if (relativePath == null || relativePath.Length == 0) {
                return basePath;
            }
            if (relativePath.StartsWith("\\", StringComparison.Ordinal) || relativePath.StartsWith("/", StringComparison.Ordinal)) {
                return relativePath;
            }
            basePath = basePath.Replace("\\\\", "/");
            relativePath = relativePath.Replace("\\\\", "/");
            string combined = basePath;
            if (!combined.EndsWith("/", StringComparison.Ordinal)) {
                combined += "/";
            }
            combined += relativePath;
            return combined.Replace("/", FileInfoWrapper.Separator.Replace("\\\\", "\\\\\\\\"));
        }
        public static string GetRemoteAddressText(Socket socket) {
            if (socket == null || socket.RemoteEndPoint == null) {
                return "";
            }
            return ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
        }
        public static int GetRemotePort(Socket socket) {
            if (socket == null || socket.RemoteEndPoint == null) {
                return 0;
            }
            return ((IPEndPoint)socket.RemoteEndPoint).Port;
        }
        public static bool IsWellFormedPath(string path) {
            try {
                // Any exception thrown while building or checking the path is reported as false.
                return new FileInfoWrapper(path).IsValid();
            } catch (Exception) {
                return false;
            }
        }
        public static TextReader OpenTextReader(ByteStream stream) {
            return new StreamReader(ByteStream.ToStream(stream));
        }
        public static TextReader OpenTextReaderWithEncoding(ByteStream stream, string encoding) {
            // An unknown encoding name makes GetEncoding throw, and the reader falls back to
            // StreamReader's default of UTF-8 with byte-order-mark detection. Any exception
            // triggers this retry, which calls ToStream again.
            try {
                return new StreamReader(ByteStream.ToStream(stream), System.Text.Encoding.GetEncoding(encoding));
            } catch {
                return new StreamReader(ByteStream.ToStream(stream));
            }
        }
        public static TextWriter OpenTextWriter(ByteStream stream) {
            return new StreamWriter(ByteStream.ToStream(stream));
        }
        public static TextWriter OpenTextWriterWithEncoding(ByteStream stream, string encoding) {
            // Uses the same fallback as the reader: an unknown encoding name gives a writer with
            // StreamWriter's default UTF-8 encoding.
            try {
                return new StreamWriter(ByteStream.ToStream(stream), System.Text.Encoding.GetEncoding(encoding));
            } catch {
                return new StreamWriter(ByteStream.ToStream(stream));
            }
        }
        /// <summary>
        /// Tries the seekable length minus the position first, then the stream's own available
        /// count. IOException, and NotSupportedException from a stream that cannot seek, fall
        /// through; 0 means neither source could answer.
        /// </summary>
        public static long GetRemainingLength(ByteStream stream) {
            try {
                Stream inner = stream.BaseStream;
                return inner.Length - inner.Position;
            } catch (IOException) {
            } catch (NotSupportedException) {
            }
            try {
                return stream.GetAvailable();
            } catch (IOException) {
            }
            return 0L;
        }
        public static bool IsSafeFilePath(string path) {
            // Null, empty and NUL-containing paths are rejected first, so FileInfoWrapper
            // validation only sees non-empty text.
            if (path == null || path.Length == 0) {
                return false;
            }
            if (path.IndexOf('\0') >= 0) {
                return false;
            }
            return new FileInfoWrapper(path).IsValid();
        }
    }
}
