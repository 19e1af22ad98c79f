/*
 * Extension helpers for concurrent bags, async stream I/O and hashing a stream. ConfigLine splits
 * one "name[subscript] = value" configuration line into its parts and converts the value on
 * request. ProtocolConstants holds shared line-ending and separator text and bytes. ConfigLine
 * does all its parsing in the constructor; its getters only read or convert stored fields,
 * throwing PdfException code 202 when a value cannot be converted. ProtocolConstants fills its
 * static fields in a static constructor on first use.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning {
	internal static class MiscExtensions {
		public static int BagCount<T>(this ConcurrentBag<T> bag) {
			return bag.Count;
		}
		public static void ClearBag<T>(this ConcurrentBag<T> bag) {
			// TryTake removes one item per pass until Count reaches zero, so an empty bag exits at
			// once.
			while (bag.Count > 0) {
				T item;
				bag.TryTake(out item);
			}
		}
		public static Task WriteStreamAsync(this Stream stream, byte[] buffer, int offset, int count) {
			return stream.WriteAsync(buffer, offset, count);
		}
		public static Task<int> ReadStreamAsync(this Stream stream, byte[] buffer, int offset, int count) {
			return stream.ReadAsync(buffer, offset, count);
		}
		/// <summary>
		/// Initialize resets any earlier state. The stream is then read in 32 KiB chunks until
		/// ReadAsync returns 0, and each chunk goes to TransformBlock. The zero-length
		/// TransformFinalBlock finishes the hash so Hash can be read; an empty stream gives the
		/// hash of empty input.
		/// </summary>
		public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm algorithm, Stream input) {
			algorithm.Initialize();
			byte[] buffer = new byte[32768];
			int read;
			while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
				algorithm.TransformBlock(buffer, 0, read, null, 0);
			}
			algorithm.TransformFinalBlock(buffer, 0, 0);
			return algorithm.Hash;
		}
	}

	internal class ConfigLine {
		private bool isBareKey;
		public ConfigLine(string line) : this(line, false) {
		}
		private string name = "";
		private string value = "";
		private int subscriptNumber = -1;
		private string subscript = "";
		/// <summary>
		/// For example, Port[2] = "a\tb" gives name "Port", subscript "2" and, with unescape, the
		/// value a, tab, b. A line without "=" becomes a bare key with an empty value. Null or
		/// empty input leaves every field at its initial value.
		/// </summary>
		public ConfigLine(string line, bool unescape) {
			if (line == null || line.Length == 0) {
				return;
			}
			int index = line.IndexOf("=", StringComparison.Ordinal);
			if (index == -1) {
				isBareKey = true;
				name = line.Trim();
			} else {
				name = StringUtil.Slice(line, 0, index).Trim();
				if (index < line.Length - 1) {
					value = StringUtil.SliceFrom(line, index + 1).Trim();
				}
				// Only a leading quote is required; a trailing quote is dropped when present, so
				// "abc without a closing quote also yields abc.
				if (value.StartsWith("\"", StringComparison.Ordinal)) {
					int end = value.Length;
					if (value[end - 1] == '"') {
						end--;
					}
					value = StringUtil.Slice(value, 1, end);
					if (unescape) {
						TextBuilder builder = new TextBuilder();
						for (int i = 0; i < value.Length; i++) {
							// A backslash before r, n or t becomes that control character. Before
							// any other character, the backslash is dropped and the character
							// kept. A final lone backslash is kept.
							if (value[i] == '\\' && i + 1 < value.Length) {
								i++;
								if (value[i] == 'r') {
									builder.Append('\r');
								} else if (value[i] == 'n') {
									builder.Append('\n');
								} else if (value[i] == 't') {
									builder.Append('\t');
								} else {
									builder.Append(value[i]);
								}
							} else {
								builder.Append(value[i]);
							}
						}
						value = builder.GetText();
					}
				}
			}
			index = name.IndexOf("[", StringComparison.Ordinal);
			if (index != -1) {
				int close = name.IndexOf("]", index, StringComparison.Ordinal);
				// With an unclosed bracket, the rest of the name becomes the subscript and only
				// the text before "[" stays as the name.
				if (close < 0) {
					close = name.Length;
				}
				if (close != index) {
					subscript = StringUtil.Slice(name, index + 1, close).Trim();
				}
				name = StringUtil.Slice(name, 0, index) + (close == name.Length ? "" : StringUtil.SliceFrom(name, close + 1));
			}
		}
		/// <summary>
		/// The parsed number is cached in subscriptNumber. While it is below 0 (unparsed,
		/// unparsable or negative), each call parses again, and a failed parse returns -1.
		/// </summary>
		public int GetSubscriptAsInt() {
			if (subscriptNumber < 0) {
				try {
					subscriptNumber = int.Parse(subscript);
				} catch (Exception) {
				}
			}
			return subscriptNumber;
		}
		public string GetSubscript() {
			return subscript;
		}
		public bool IsBareKey() {
			return isBareKey;
		}
		public bool HasName(string candidate) {
			return StringUtil.EqualsIgnoreCase(name, candidate);
		}
		public string GetName() {
			return name;
		}
		public string GetValue() {
			return value;
		}
		public string GetRawValue() {
			return value;
		}
		/// <summary>
		/// Accepts 1, yes, true, 0, no and false case-insensitively after trimming. Anything else,
		/// including an empty value, throws PdfException 202.
		/// </summary>
		public bool GetBoolValue() {
			string text = value.ToLower(CultureInfo.InvariantCulture).Trim();
			if (text.Equals("1") || text.Equals("yes") || text.Equals("true")) {
				return true;
			}
			if (text.Equals("0") || text.Equals("no") || text.Equals("false")) {
				return false;
			}
			throw new PdfException(202, "Error parsing boolean value \"" + name + "\": [" + value + "]");
		}
		/// <summary>
		/// The boolean words map to 1 or 0 first. A "0x" prefix sends the rest to
		/// StringUtil.ParseHexInt, and any other text goes to int.Parse. Every parse failure
		/// becomes PdfException 202.
		/// </summary>
		public int GetIntValue() {
			string text = value.ToLower(CultureInfo.InvariantCulture).Trim();
			if (text.Equals("1") || text.Equals("yes") || text.Equals("true")) {
				return 1;
			}
			if (text.Equals("0") || text.Equals("no") || text.Equals("false")) {
				return 0;
			}
			try {
				if (text.StartsWith("0x", StringComparison.Ordinal)) {
					return (int)StringUtil.ParseHexInt(StringUtil.SliceFrom(text, 2));
				}
				return int.Parse(text);
			} catch (Exception) {
				throw new PdfException(202, "Error parsing integer value \"" + name + "\": [" + value + "]");
			}
		}
		/// <summary>
		/// Works like GetIntValue but without the boolean words, so "yes" throws here.
		/// </summary>
		public long GetLongValue() {
			string text = value.ToLower(CultureInfo.InvariantCulture).Trim();
			try {
				if (text.StartsWith("0x", StringComparison.Ordinal)) {
					return StringUtil.ParseHexLong(StringUtil.SliceFrom(text, 2));
				}
				return long.Parse(text);
			} catch (Exception) {
				throw new PdfException(202, "Error parsing long value \"" + name + "\": [" + value + "]");
			}
		}
	}

	internal class ProtocolConstants {
		public static byte[] EmptyBytes;
		public static char[] EmptyChars;
		public const string Empty = "";
		public const char CarriageReturn = '\r';
		public const char LineFeed = '\n';
		public const char Space = ' ';
		public const char Tab = '\t';
		public const char Colon = ':';
		public const byte CarriageReturnByte = 13;
		public const byte LineFeedByte = 10;
		public const byte SpaceByte = 32;
		public const byte TabByte = 9;
		public const byte ColonByte = 58;
		public static string CarriageReturnText;
		public static string LineFeedText;
		public static string ColonText;
		public static string CrLf;
		public static byte[] CarriageReturnBytes;
		public static byte[] LineFeedBytes;
		public static byte[] SpaceBytes;
		public static byte[] TabBytes;
		public static byte[] CrLfBytes;
		public static byte[] HeaderEndBytes;
		public const string Backslash = "\\";
		public static string NewLine;
		public static byte[] NewLineBytes;
		public static string VersionLabel;
		public static string GetNewLine() {
			return Environment.NewLine;
		}
		public static string GetDnVersionTag() {
			return "DN" + Environment.Version.Major.ToString();
		}
		/// <summary>
		/// Any OS other than Windows or macOS is reported as Linux/Unix.
		/// </summary>
		public static string GetPlatformName() {
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
				return ".NET (Windows)";
			}
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
				return ".NET (macOS)";
			}
			return ".NET (Linux/Unix)";
		}
		public static int GetOsMajorVersion() {
			return Environment.OSVersion.Version.Major;
		}
		/// <summary>
		/// Assignment order matters. CrLf is built from CarriageReturnText and LineFeedText, and
		/// NewLineBytes from NewLine, so each source must be set first.
		/// </summary>
		static ProtocolConstants() {
			EmptyBytes = new byte[0];
			EmptyChars = new char[0];
			CarriageReturnText = "\r";
			LineFeedText = "\n";
			ColonText = ":";
			CrLf = CarriageReturnText + LineFeedText;
			CarriageReturnBytes = new byte[] { 13 };
			LineFeedBytes = new byte[] { 10 };
			SpaceBytes = new byte[] { 32 };
			TabBytes = new byte[] { 9 };
			CrLfBytes = new byte[] { 13, 10 };
			HeaderEndBytes = new byte[] { 13, 10, 13, 10 };
			NewLine = GetNewLine();
			NewLineBytes = StringUtil.GetBytes(NewLine);
			VersionLabel = GetDnVersionTag();
		}
	}
}
