/*
 * Static helpers wrap platform calls: Unix-millisecond time, monitor waits, DNS and socket
 * endpoint lookups, dictionary access under the dictionary's SyncRoot lock, null-aware list
 * searches, path joining and moving through TempFile, and text readers and writers over a
 * StreamAdapter. WrappedEncoding passes all encoding work to an inner Encoding and decides
 * separately whether a preamble is emitted. RegexPattern turns its own integer flags into
 * RegexOptions and hands the matches to RegexMatchCursor. The cursor walks a MatchCollection and
 * remembers where the previous match ended, so ReplaceAll can rebuild the input from the gaps and
 * the substituted matches. CloneableBase gives subclasses a shallow Clone and empty hooks to
 * override.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using App.CertificateStorage;
using PdfSigning2;

namespace PdfSigning2 {
internal class SystemUtilities {
  public SystemUtilities() {
  }

  /// <summary>
  /// DateTime ticks count 100-nanosecond units. Subtracting the tick count of the Unix epoch and
  /// dividing by 10000 ticks per millisecond gives milliseconds since that epoch. Example:
  /// 621355968000020000 ticks gives 20000 / 10000 = 2 ms.
  /// </summary>
  public static long CurrentUnixMillis() {
    return ((DateTime.UtcNow.Ticks - 621355968000000000L) / 10000L);
  }
  public static void CopyBytes(byte[] source, int sourceIndex, byte[] destination, int destinationIndex, int length) {
    Array.Copy(source, sourceIndex, destination, destinationIndex, length);
  }
  public static Thread GetCurrentThread() {
    return Thread.CurrentThread;
  }
  public static void NotifyAllWaiters(Object monitor) {
    Monitor.PulseAll(monitor);
  }
  public static void WaitOnMonitorWithTimeout(Object monitor, int timeout) {
    Monitor.Wait(monitor, timeout);
  }
  public static void WaitOnMonitor(Object monitor) {
    Monitor.Wait(monitor);
  }

	public static string GetLocalHostName() {
		return (System.Net.Dns.GetHostName());
	}
	public static bool IsIPv6Address(System.Net.IPAddress address) {
		return (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
	}
	public static bool IsIPv6Literal(string text) {
		try {
			System.Net.IPAddress address = null;
			if (!System.Net.IPAddress.TryParse(text, out address)) {
				return false;
			}
			return (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
		}
		catch (System.Exception) {
			return false;
		}
	}
	/// <summary>
	/// Takes the first address of the requested family, in the order DNS returned them. Any lookup
	/// failure is rethrown wrapped in EngineException. A host that resolves only to the other
	/// family throws an EngineException with code 0 that names the family and host.
	/// </summary>
	public static System.Net.IPAddress ResolveHostAddress(string host, bool ipv6) {
		System.Net.IPAddress[] addresses = null;
		try {
			addresses = System.Net.Dns.GetHostAddresses(host);
		}
		catch (System.Exception ex) {
			throw new EngineException(ex);
		}
		
		for (int i = 0; i < addresses.Length; i++) {
			if ((ipv6) && IsIPv6Address(addresses[i])) {
				return (addresses[i]);
			}
			if ((!ipv6) && (!IsIPv6Address(addresses[i]))) {
				return (addresses[i]);
			}
		}
		throw new EngineException(0, "Could not detect an IPv" + ((ipv6) ? "6" : "4") + " address for hostname \"" + host + "\".");
	}
	public static string ResolveHostAddressText(string host, bool ipv6) {
		return (ResolveHostAddress(host, ipv6).ToString());
	}
	/// <summary>
	/// Never returns an empty array. When the lookup fails, or yields no addresses, the result is a
	/// one-element array holding an empty string, so callers can read element 0 without a length
	/// check.
	/// </summary>
	public static string[] ResolveHostAddresses(string host) {
		string[] result = new string[] {
		    ""
		};
		try {
			System.Net.IPAddress[] addresses = null;
			addresses = System.Net.Dns.GetHostAddresses(host);
			if (addresses.Length > 0) {
				result = new string[addresses.Length];
			}
			for (int h = 0; h < addresses.Length; h++) {
				result[h] = addresses[h].ToString();
			}
		}
		catch (System.Exception) {
			result = new string[] {
			    ""
			};		
		}
		return (result);
	}
	public static string GetLocalHostAddress(bool ipv6) {
		return (ResolveHostAddressText(GetLocalHostName(), ipv6));
	}
	public static string GetLocalIPv4Address() {
		return (GetLocalHostAddress(false));
	}
	/// <summary>
	/// These accessors lock on the dictionary's SyncRoot. Other code that locks on the same object
	/// is kept out for the duration of each single call, though a sequence of calls is not atomic.
	/// </summary>
	public static object GetSynchronized(IDictionary dictionary, object key) {
		lock (dictionary.SyncRoot) { return (dictionary[key]); }
	}
	public static void SetSynchronized(IDictionary dictionary, object key, object value) {
		lock (dictionary.SyncRoot) { dictionary[key] = value; }
	}
	public static void RemoveSynchronized(IDictionary dictionary, object key) {
		lock (dictionary.SyncRoot) { dictionary.Remove(key); }
	}
	public static void ClearSynchronized(IDictionary dictionary) {
		lock (dictionary.SyncRoot) { dictionary.Clear(); }
	}
	public static bool ContainsSynchronized(IDictionary dictionary, object key) {
		lock (dictionary.SyncRoot) { return dictionary.Contains(key); }
	}
	public static void InsertItem(ObjectList list, int index, object item) {
		list.Insert(index, item);
	}
	public static int IndexOfItem(ObjectList list, Object item) {
		return (IndexOfItemFrom(list, item, 0));
	}
	/// <summary>
	/// Null entries match a null item, and other entries are compared with Equals on the stored
	/// element. A startIndex at or past Count returns -1 without looping.
	/// </summary>
	public static int IndexOfItemFrom(ObjectList list, Object item, int startIndex) {
		for (int i = startIndex; i < list.Count; i++) {
			Object current = list[i];
			if (((current == null) && (item == null)) || ((current != null) && (current.Equals(item)))) {
				return (i);
			}
		}
		return (-1);
	}
	public static int LastIndexOfItem(ObjectList list, object item) {
		for (int i = list.Count - 1; i >= 0; i--) {
			Object current = list[i];
			if (((current == null) && (item == null)) || ((current != null) && (current.Equals(item)))) {
				return (i);
			}
		}
		return (-1);
	}
	/// <summary>
	/// A Hashtable is cloned first, so its keys are enumerated from a snapshot that later changes
	/// to the original do not touch. Any other IDictionary is enumerated live.
	/// </summary>
	public static IEnumerator GetDictionaryKeyEnumerator(IDictionary dictionary) {
		if (dictionary is Hashtable) {
			dictionary = (IDictionary)((Hashtable)dictionary).Clone();
		}
		return (GetCollectionEnumerator(dictionary.Keys));
	}
	public static IEnumerator GetCollectionEnumerator(ICollection collection) {
		return (collection.GetEnumerator());
	}
	public static int GetDictionaryCount(IDictionary dictionary) {
		return (dictionary.Count);
	}
	/// <summary>
	/// A null socket or one with no local endpoint yields 0. Otherwise the endpoint is cast to
	/// IPEndPoint.
	/// </summary>
	public static int GetLocalPort(System.Net.Sockets.Socket socket) {
		if (socket == null) {
			return 0;
		}
		if (socket.LocalEndPoint == null) {
			return 0;
		}
		return (((System.Net.IPEndPoint)socket.LocalEndPoint).Port);
	}
	public static string GetLocalAddress(System.Net.Sockets.Socket socket) {
		if (socket == null) {
			return "";
		}
		if (socket.LocalEndPoint == null) {
			return "";
		}
		return (((System.Net.IPEndPoint)socket.LocalEndPoint).Address.ToString());
	}
	public static bool MoveFileOrDirectory(TempFile source, TempFile destination) {
		return MovePath(source.GetAbsolutePath(), destination.GetAbsolutePath());
	}
	/// <summary>
	/// A source folder is moved into destinationPath under its own entry name, and this branch
	/// reports true once Directory.Move returns. A file goes into the destination when that is a
	/// folder, and otherwise is renamed to the destination path; the rename's result is returned.
	/// </summary>
	public static bool MovePath(string sourcePath, string destinationPath) {
		TempFile destination = new TempFile(destinationPath);
		TempFile source = new TempFile(sourcePath);
		if (source.IsFolder()) {
			Directory.Move(sourcePath, Path.Combine(destinationPath, source.GetEntryName()));		   
		}
		else if (destination.IsFolder()) {
			return (source.RenameTo(new TempFile(Path.Combine(destinationPath, source.GetEntryName()))));
		}
		else {
			return (source.RenameTo(destination));
		}
		return true;
	}
	/// <summary>
	/// An empty base returns the relative path, an empty relative path returns the base, and a
	/// relative path that starts with a slash or backslash is returned unchanged. Otherwise pairs
	/// of backslashes become '/' and exactly one '/' joins the two parts. Example: "a" and "b" give
	/// "a/b" before the final separator swap.
	/// </summary>
	public static string CombinePaths(string basePath, string relativePath) {
		if ((basePath == null) || (basePath.Length == 0)) {
			return (relativePath);
		}
		else if ((relativePath == null) || (relativePath.Length == 0)) {
			return (basePath);
		}
		else if ((relativePath.StartsWith("\\", StringComparison.Ordinal)) || (relativePath.StartsWith("/", StringComparison.Ordinal))) {
			return (relativePath);
		}
		// The literal "\\\\" is two backslash characters, so only doubled backslashes are
		// rewritten here; single backslashes stay as they are.
		basePath = basePath.Replace("\\\\", "/");
		relativePath = relativePath.Replace("\\\\", "/");
		string combined = basePath;
		if (!combined.EndsWith("/", StringComparison.Ordinal)) {
			combined += "/";
		}
		combined += relativePath;
		// Every '/' becomes TempFile.Separator, with each backslash pair in that separator doubled
		// first.
		return (combined.Replace("/", (TempFile.Separator).Replace("\\\\", "\\\\\\\\")));
	}

	/// <summary>
	/// Same null handling as the local-endpoint helpers: "" for a missing socket or endpoint, else
	/// the address text.
	/// </summary>
	public static string GetRemoteAddress(System.Net.Sockets.Socket socket) {
		if ((socket == null) || (socket.RemoteEndPoint == null)) {
			return "";
		}
		else {
			return (((System.Net.IPEndPoint)socket.RemoteEndPoint).Address.ToString());
		}
	}
	public static int GetRemotePort(System.Net.Sockets.Socket socket) {
		if ((socket == null) || (socket.RemoteEndPoint == null)) {
			return 0;
		}
		else {
			return (((System.Net.IPEndPoint)socket.RemoteEndPoint).Port);
		}
	}

	/// <summary>
	/// Any exception thrown while building or checking the TempFile is reported as false.
	/// </summary>
	public static bool PathExists(string path) {
	  try {
      return (new TempFile(path).ExistsOnDisk());
		}
		catch (System.Exception) {
			return false;
		}
	}

	public static TextReader CreateTextReader(StreamAdapter stream) {
		return (new StreamReader(StreamAdapter.ToSystemStream(stream)));
	}
	/// <summary>
	/// If the encoding name cannot be resolved, GetEncoding throws and the reader falls back to
	/// StreamReader's default encoding instead of failing.
	/// </summary>
	public static TextReader CreateTextReaderWithEncoding(StreamAdapter stream, string encoding) {
		try {
			return (new StreamReader(StreamAdapter.ToSystemStream(stream), System.Text.Encoding.GetEncoding(encoding)));
		}
		catch {
			return (new StreamReader(StreamAdapter.ToSystemStream(stream)));
		}
	}

	public static TextWriter CreateTextWriter(StreamAdapter stream) {
		return (new StreamWriter(StreamAdapter.ToSystemStream(stream)));
	}
	/// <summary>
	/// Same fallback as the reader: an unresolvable encoding name gives a StreamWriter with its
	/// default encoding.
	/// </summary>
	public static TextWriter CreateTextWriterWithEncoding(StreamAdapter stream, string encoding) {
		try {
			return (new StreamWriter(StreamAdapter.ToSystemStream(stream), System.Text.Encoding.GetEncoding(encoding)));
		}
		catch {
			return (new StreamWriter(StreamAdapter.ToSystemStream(stream)));
		}
	}

	/// <summary>
	/// Length minus Position is tried first. If that throws IOException, or NotSupportedException because
	/// the stream cannot seek, Available is used, and if both throw the result is 0.
	/// </summary>
	public static long GetRemainingLength(StreamAdapter stream) {
	  try {
		  // Reads the adapter's baseStream field directly; example: Length 100 and Position 30
		  // give 70.
		  Stream inner = stream.baseStream;
			return (inner.Length - inner.Position);
		}
		catch (IOException) {
		}
		catch (NotSupportedException) {
		}

		try {
			return (stream.Available());
		}
		catch (IOException) {
		}

		return 0;
	}

	/// <summary>
	/// Null, empty, or a path containing a NUL character returns false before the file system is
	/// touched; otherwise the result is whether the TempFile exists on disk.
	/// </summary>
	public static bool IsSafePath(string path) {
		if ((path == null) || (path.Length == 0)) {
			return (false);
		}
		if (path.IndexOf('\0') >= 0) {
			return (false);
		}
		return (new TempFile(path).ExistsOnDisk());
	}
}
}
namespace PdfSigning2 {
/// <summary>
/// Every count and conversion method forwards to the inner encoding, so byte output matches it
/// exactly; only GetPreamble differs.
/// </summary>
internal class WrappedEncoding : System.Text.Encoding {
	public WrappedEncoding(System.Text.Encoding encoding, bool emitPreamble) {
		_inner = encoding;
		_emitPreamble = emitPreamble;
	}
	/// <summary>
	/// The internal constructor defaults emitPreamble to false.
	/// </summary>
	internal WrappedEncoding(System.Text.Encoding encoding) : this (encoding, false) {
	}
	/// <summary>
	/// Unless emitPreamble was set, the preamble comes from PlatformInfo.EmptyByteArray instead of the inner
	/// encoding. Writers built on this wrapper then emit no byte-order mark of the inner encoding.
	/// </summary>
	public override byte[] GetPreamble() {
	  if (_emitPreamble) {
			return (_inner.GetPreamble());
		}
		return (PlatformInfo.EmptyByteArray);
	}

	public override int GetByteCount(char[] chars, int index, int count) {
		return (_inner.GetByteCount(chars, index, count));
	}
	public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) {
		return (_inner.GetBytes(chars, charIndex, charCount, bytes, byteIndex));
	}
	public override int GetCharCount(byte[] bytes, int index, int count) {
		return (_inner.GetCharCount(bytes, index, count));
	}
	public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) {
		return (_inner.GetChars(bytes, byteIndex, byteCount, chars, charIndex));
	}
	public override int GetMaxByteCount(int charCount) {
		return (_inner.GetMaxByteCount(charCount));
	}
	public override int GetMaxCharCount(int byteCount) {
		return (_inner.GetMaxCharCount(byteCount));
	}

  /// <summary>
  /// The wrapped encoding and the preamble switch, both fixed at construction.
  /// </summary>
  private System.Text.Encoding _inner;
	private bool _emitPreamble;

}
}
namespace PdfSigning2 {
internal class RegexPattern {
	/// <summary>
	/// These flag values are this class's own bit set, combined with OR and tested bit by bit in
	/// the constructor.
	/// </summary>
	public const int Default = 0;
	public const int CultureInvariant = 1;
	public const int Multiline = 2;
	public const int IgnoreCase = 4;

	public RegexPattern(string pattern) : this (pattern, 0) {
	}
	public RegexPattern(string pattern, int flags) {
		_options = RegexOptions.None;
		// Flag value 1 maps to RegexOptions.Singleline.
		if ((flags & CultureInvariant) == CultureInvariant) {
			_options |= RegexOptions.Singleline;
		}
		if ((flags & Multiline) == Multiline) {
			_options |= RegexOptions.Multiline;
		}
		if ((flags & IgnoreCase) == IgnoreCase) {
			_options |= RegexOptions.IgnoreCase;
		}
		// CultureInvariant is added whatever flags were passed, so IgnoreCase comparisons never
		// depend on the current culture.
		_options |= RegexOptions.CultureInvariant;
		_pattern = pattern;
	}

  public string GetPattern() {
		return (_pattern);
	}
  /// <summary>
  /// The pattern string and options are passed to Regex's static methods on every call.
  /// </summary>
  public bool IsMatch(string input) {
	  return (Regex.IsMatch(input, _pattern, _options));
	}
  public RegexMatchCursor FindMatches(string input) {
    return (new RegexMatchCursor(input, Regex.Matches(input, _pattern, _options)));
	}
  /// <summary>
  /// Returns the input unchanged when nothing matches. The check is needed because
  /// AppendAllReplacements appends the current match before testing for another and so assumes at
  /// least one match. The replacement goes through Match.Result, so $1-style group references are
  /// expanded.
  /// </summary>
  public static string ReplacePattern(string input, string pattern, string replacement) {
	  RegexPattern regex = new RegexPattern(pattern, 0);
	  RegexMatchCursor cursor = regex.FindMatches(input);
		if (!cursor.HasMatchResult()) {
			return (input);
		}
		else {
			return (cursor.ReplaceAll(replacement));
		}
	}

	private string _pattern = "";
	private RegexOptions _options;
}
}
namespace PdfSigning2 {
/// <summary>
/// Holds a position in a MatchCollection. _previousEnd and _matchEnd bracket the unmatched text
/// between consecutive matches.
/// </summary>
internal class RegexMatchCursor {
	private string _input = "";
	private System.Text.RegularExpressions.MatchCollection _matches;

	private int _matchIndex;
	private Match _currentMatch;
	private int _matchStart;
	private int _matchEnd;
	private int _previousEnd;
	private bool _hasMatch;

	public RegexMatchCursor(string input, MatchCollection matches) {
		_input = input;
		_matches = matches;
		Reset();
	}

	public bool HasMatchResult() {
		return (_hasMatch);
	}
	/// <summary>
	/// Advancing moves the old match end into _previousEnd before reading the new match's start and
	/// end. Past the last match, _currentMatch becomes null but the start and end positions keep
	/// their last values.
	/// </summary>
	public bool MoveNextMatch() {
		bool found = false;
		if (_matches != null) {
			found = _matchIndex < _matches.Count;
			if (found) {
				_currentMatch = _matches[_matchIndex++];
				_previousEnd = _matchEnd;
				_matchStart = ((Capture)_currentMatch).Index;
				_matchEnd = _matchStart + ((Capture)_currentMatch).Length;
			}
			else {
				_currentMatch = null;
			}
		}
		return found;
	}
	/// <summary>
	/// Returns the flag set by the last Reset, which records whether the collection had any match,
	/// not whether the cursor is still on one.
	/// </summary>
	public bool HasCurrentMatch() {
		return (_hasMatch);
	}
	public bool IsGroupEmpty(int group) {
		string value = GetGroupValue(group);
		return (value == null || value.Length == 0);
	}
	public string GetGroupValue(int group) {
		return (((Capture)_currentMatch.Groups[group]).Value);
	}
	/// <summary>
	/// Reset immediately advances onto the first match, so after construction the cursor already
	/// points at it when one exists.
	/// </summary>
	public void Reset() {
	  _matchIndex = 0;
		_currentMatch = null;
		_matchStart = 0;
		_matchEnd = 0;
		_previousEnd = 0;
		_hasMatch = MoveNextMatch();
	}
  public string GetTextBeforeMatch() {
	  return (StringHelper.SubstringBetween(_input, _previousEnd, _matchStart));
	}
	public void AppendMatchResult(TextBuilder builder, string replacement) {
	  builder.AppendStr(_currentMatch.Result(replacement));
	}
	public string GetMatchResult(string replacement) {
		TextBuilder builder = new TextBuilder();
		AppendMatchResult(builder, replacement);
		return builder.GetText();
	}
	public string GetTextAfterMatch() {
	  return (StringHelper.RestFrom(_input, _matchEnd));
	}
	/// <summary>
	/// Example: input "abXXcdeYf" with matches at [2,4) and [7,8). The steps append "ab" and the
	/// first result, then "cde" and the second result, then "f" after the loop ends. Reset at both
	/// ends makes the walk start at the first match and leaves the cursor back there afterwards.
	/// </summary>
	public void AppendAllReplacements(TextBuilder builder, string replacement) {
	  Reset();
		do {
			builder.AppendStr(GetTextBeforeMatch());
			AppendMatchResult(builder, replacement);
		}
		while (MoveNextMatch());
		builder.AppendStr(GetTextAfterMatch());
		Reset();
	}
	public string ReplaceAll(string replacement) {
	  TextBuilder builder = new TextBuilder();
		AppendAllReplacements(builder, replacement);
		return builder.GetText();
	}
}
}
namespace PdfSigning2 {
internal abstract class CloneableBase : PlatformInfo, ICloneable {
	/// <summary>
	/// MemberwiseClone makes a shallow copy, so reference fields are shared between the clone and
	/// the source.
	/// </summary>
	public virtual object Clone() {
		return (MemberwiseClone());
	}
	/// <summary>
	/// Equals9 and GetHashCode3 pass to the base class's Equals and GetHashCode, so subclasses get
	/// reference-style behavior unless they override these further.
	/// </summary>
	public override bool Equals9(object other) {
		return (base.Equals(other));
	}
	public override int GetHashCode3() {
		return (base.GetHashCode());
	}
	/// <summary>
	/// Default hooks: no description, and ApplyState copies nothing until a subclass overrides it.
	/// </summary>
	public virtual string GetDescription() {
		return (null);
	}
	public virtual void ApplyState(CloneableBase source) {
	}
};
}
