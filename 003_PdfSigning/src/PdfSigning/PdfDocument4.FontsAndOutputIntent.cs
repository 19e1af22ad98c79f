/*
 * Builds PDF output intents and embedded CID fonts for a signing document, and runs a final flush
 * with temporarily changed state. AddOutputIntentAsync ensures the document root has an
 * OutputIntents array. It then appends an sRGB intent pointing at an ICC profile stream, unless an
 * intent with the same S name already exists. EmbedFontAsync registers four linked font objects on
 * a SignatureAppearance and fills them from .ttf, .ufm, .w and .ctg files in one folder. The
 * public virtual writer and setter hooks do nothing by default.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
namespace PdfSigning
{
	internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
	{
		/// <summary>
		/// Empty default body; like the other virtual hooks here, it has an effect only if a
		/// subclass overrides it.
		/// </summary>
		public virtual void WriteEmbeddedFont(byte[] data, string name, string subtype, string encoding, int[] widths, int[] glyphs) {
		}

		public override void OnError(int code, string description) {
		}

		public virtual void SetSize(int width, int height) {
		}

		public virtual void WriteCMap(string name, string registry, string ordering, bool vertical, bool[] usedGlyphs) {
		}

		public virtual void SetFlags(bool enabled, bool[] flags) {
		}

		public virtual void WriteEntry(int index, string key, string value) {
		}

		public virtual void WriteGlyphMask(int count, bool[] used, bool[] mapped) {
		}

		public virtual void SetBounds(int left, int top, int right, int bottom) {
		}

		public virtual void WriteTitle(string title) {
		}

		public virtual void WriteProfileData(byte[] data, string name, string condition, string info, bool[] flags) {
		}

		[DebuggerHidden]
		private Task<string> ReadStringAsync(ConfigLine line) {
			// Forwards straight to the base implementation; DebuggerHidden keeps the debugger from
			// stepping into this wrapper.
			return base.ProcessConfigAsync(line);
		}

		[DebuggerHidden]
		private Task FlushAsync() {
			return base.InterruptAsync();
		}

		private async Task FlushFinalAsync()
		{
			EnsureDocumentOpened();
			// isExtended stays set after the call, unlike tagLength and isFinal, which are
			// restored below.
			isExtended = true;
			bool savedFlag = isFinal;
			int savedCount = tagLength;
			try
			{
				// These values hold only while FinishAsync runs; the finally block puts the saved
				// ones back even if it throws.
				tagLength = 2;
				isFinal = true;
				await FinishAsync();
			}
			finally
			{
				tagLength = savedCount;
				isFinal = savedFlag;
			}
		}

		private async Task AddOutputIntentAsync(PdfDocument2 document, string profileName)
		{
			ConfigNode root = await document.GetRootFieldAsync();
			PdfArray intents = await root.GetQuadAsync("OutputIntents", false);
			if (intents == null)
			{
				// A missing OutputIntents array is created compressed and stored on the root
				// before any intent is added.
				intents = PdfArray.Create(document.Document);
				await intents.SetCompressedAsync(true);
				await root.SetValueAsync("OutputIntents", intents);
				await root.SetEnabledAsync(true);
				PdfObject parent = root.parent;
				if (PdfObject.IsType(parent, 8))
				{
					((PdfStream4)parent).MarkInUse();
				}
			}
			PdfObject profileObject = null;
			bool found = false;
			ConfigNode profileDict = null;
			int intentCount = intents.GetCount();
			// Items that fail type check 4 are skipped. After the loop, profileObject holds the
			// DestOutputProfile of the last dictionary read, or the last skipped item, and it is
			// reused below. For an empty array it stays null.
			for (int index = 0; index < intentCount; index++)
			{
				profileObject = await intents.GetItemAsync(index, true);
				if (!PdfObject.IsType(profileObject, 4))
				{
					continue;
				}
				profileDict = (ConfigNode)profileObject;
				profileObject = await profileDict.FindValueAsync("DestOutputProfile");
				string savedName = profileName;
				// A missing S entry is read as an empty string.
				string existingName = await profileDict.GetTextOrAsync("S", "", false);
				// An ordinal, case-sensitive match means an intent with this name exists, so the
				// method returns without changing anything.
				if (CompareOrdinal(savedName, existingName) == 0)
				{
					found = true;
					break;
				}
			}
			if (found)
			{
				return;
			}
			// The new intent dictionary is appended to the array first and filled in afterwards.
			profileDict = ConfigNode.Create(document.Document);
			await profileDict.SetEnabledAsync(true);
			await intents.AddAsync(profileDict);
			int objectNumber;
			int generation;
			PdfStream4 resolved = null;
			// For example, if the last intent's DestOutputProfile is a link that resolves to a
			// stream, that link's row and column are reused. The new intent then points at the
			// same profile object instead of a new copy.
			if (PdfObject.IsType(profileObject, 12))
			{
				resolved = await ((Tile)profileObject).ResolveLinkAsync();
			}
			if (resolved != null)
			{
				objectNumber = ((Tile)profileObject).GetRow();
				generation = ((Tile)profileObject).GetColumn();
			}
			else
			{
				// No profile to reuse, so a new ICC stream is built. N = 3 declares three colour
				// components.
				PdfStream2 iccBuilder = PdfStream2.CreateFor(document.Document);
				iccBuilder.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
				PdfUtil.WriteStreamHeader(document.Document, iccBuilder);
				await iccBuilder.GetDictionary().SetIntAsync("N", 3, false);
				// The profile bytes are the four parts joined in order, each copied at an offset
				// equal to the summed lengths of the parts before it.
				byte[] profile = new byte[Oids.SrgbProfilePart1.Length + Oids.SrgbProfilePart2.Length + Oids.SrgbProfilePart3.Length + Oids.SrgbProfilePart4.Length];
				Array.Copy(Oids.SrgbProfilePart1, 0, profile, 0, Oids.SrgbProfilePart1.Length);
				Array.Copy(Oids.SrgbProfilePart2, 0, profile, Oids.SrgbProfilePart1.Length, Oids.SrgbProfilePart2.Length);
				Array.Copy(Oids.SrgbProfilePart3, 0, profile, Oids.SrgbProfilePart1.Length + Oids.SrgbProfilePart2.Length, Oids.SrgbProfilePart3.Length);
				Array.Copy(Oids.SrgbProfilePart4, 0, profile, Oids.SrgbProfilePart1.Length + Oids.SrgbProfilePart2.Length + Oids.SrgbProfilePart3.Length, Oids.SrgbProfilePart4.Length);
				await iccBuilder.SetStreamDataAsync(profile);
				await PdfUtil.ApplyFlateFilterAsync(iccBuilder, false);
				// Registering the stream gives it the object and generation numbers used for the
				// reference below.
				PdfStream4 created = await document.CreateSignatureAsync(iccBuilder, 0, 0);
				objectNumber = created.ObjectNumber;
				generation = created.GenerationNumber;
			}
			// The reference is written from the number pair and then stored as DestOutputProfile.
			Tile stream = Tile.CreateTile(document.Document);
			await PdfUtil.WriteNumberPairAsync(document, objectNumber, generation, stream);
			await profileDict.SetLinkAsync("DestOutputProfile", stream, true);
			await profileDict.SetTextAsync("Type", "OutputIntent", false);
			await profileDict.SetTextAsync("S", profileName, false);
			await profileDict.SetEncodedStringAsync("OutputCondition", "sRGB", false);
			await profileDict.SetEncodedStringAsync("RegistryName", "http://www.color.org", false);
			await profileDict.SetEncodedStringAsync("Info", "sRGB IEC61966-2.1", false);
			await profileDict.SetEncodedStringAsync("OutputConditionIdentifier", "Custom", false);
		}

		/// <summary>
		/// The font is built from files named fontName plus an extension in fontPath. For example,
		/// path "fonts" and name "FreeSerif" with '/' as separator gives "fonts/FreeSerif.ttf".
		/// </summary>
		private static async Task EmbedFontAsync(SignatureAppearance stack, string fontPath, string fontName)
		{
			Type0Font type0Font = new Type0Font();
			stack.AddFont(type0Font);
			// Each object is fetched back by the last index right after being added, so the code
			// works on the instance held by the appearance.
			Type0Font cmapDictionary = (Type0Font)stack.GetFont(stack.GetFontCount() - 1);
			CidFontWriter cidFont = new CidFontWriter();
			stack.AddFont(cidFont);
			CidFontWriter fontFile = (CidFontWriter)stack.GetFont(stack.GetFontCount() - 1);
			CidSystemInfo systemInfo = new CidSystemInfo();
			stack.AddAnnotation(systemInfo);
			CidSystemInfo cidInfo = (CidSystemInfo)stack.GetAnnotation(stack.GetAnnotationCount() - 1);
			CidFontWriter2 descriptor = new CidFontWriter2();
			stack.AddAnnotation(descriptor);
			CidFontWriter2 metrics = (CidFontWriter2)stack.GetAnnotation(stack.GetAnnotationCount() - 1);
			TextBuilder pathBuffer = new TextBuilder();
			pathBuffer.SetText(fontPath);
			// A separator is appended only to a non-empty path that lacks one; an empty path
			// leaves bare file names.
			if (pathBuffer.GetLength() > 0)
			{
				char separator = PdfUtil.GetPathSeparator();
				if (pathBuffer.CharAt(pathBuffer.GetLength() - 1) != separator)
				{
					pathBuffer.AppendChar(separator);
				}
			}
			TextBuilder nameBuffer = new TextBuilder();
			nameBuffer.CopyFrom(pathBuffer);
			nameBuffer.Append(fontName);
			nameBuffer.Append(".ttf");
			// The .ttf file is read unconditionally and becomes the FontFile2 data.
			byte[] value = CertificateBuilder.ReadFileBytes(nameBuffer.GetText());
			metrics.FontFile2Buffer.SetBytes(value);
			nameBuffer.CopyFrom(pathBuffer);
			nameBuffer.Append(fontName);
			nameBuffer.Append(".ufm");
			// Metrics come from a .ufm file when its path passes the check. Without one, only
			// FreeSerif gets the built-in values below; any other font keeps the descriptor's
			// defaults.
			if (PdfUtil.IsValidPathText(nameBuffer.GetText()))
			{
				await LoadFontMetricsAsync(metrics, fontFile, nameBuffer.GetText());
			}
			else if (fontName.Equals("FreeSerif"))
			{
				metrics.FontName = fontName;
				metrics.Ascent = 1166;
				metrics.Descent = -446;
				metrics.CapHeight = 1166;
				metrics.Flags = 32;
				metrics.BBoxLeft = -672;
				metrics.BBoxBottom = -446;
				metrics.BBoxRight = 1588;
				metrics.BBoxTop = 1166;
				metrics.ItalicAngle = 0d;
				metrics.StemV = 70;
				metrics.MissingWidth = 700;
				fontFile.DefaultWidth = 700;
				nameBuffer.CopyFrom(pathBuffer);
				nameBuffer.Append(fontName);
				nameBuffer.Append(".w");
				// Glyph widths from .w are loaded only in this fallback, and the .ctg CID-to-GID
				// map is read only when the .w file was found.
				if (PdfUtil.IsValidPathText(nameBuffer.GetText()))
				{
					await LoadFontWidthsAsync(fontFile, nameBuffer.GetText());
					nameBuffer.CopyFrom(pathBuffer);
					nameBuffer.Append(fontName);
					nameBuffer.Append(".ctg");
					if (PdfUtil.IsValidPathText(nameBuffer.GetText()))
					{
						byte[] cidToGidMap = CertificateBuilder.ReadFileBytes(nameBuffer.GetText());
						fontFile.CidToGidMapBytes = cidToGidMap;
					}
				}
			}
			// BaseFont is taken from metrics.FontName, which the .ufm load or the FreeSerif branch
			// set.
			cmapDictionary.BaseFont = metrics.FontName;
			cmapDictionary.EncodingName = "Identity-H";
			cmapDictionary.FontFileName = "T1_0";
			// This ToUnicode CMap maps every two-byte code from 0000 to FFFF to the Unicode value
			// with the same number, which pairs with the Identity-H encoding above.
			cmapDictionary.ToUnicodeData = "%!PS-Adobe-3.0 Resource-CMap\r\n%%BeginResource: CMap " + fontName + "-Map-Name\r\n%%Title: (" + fontName + "-Map-Name Adobe UCS 0)\r\n%%Version: 1\r\n/CIDInit /ProcSet findresource begin\r\n12 dict begin\r\nbegincmap\r\n/CIDSystemInfo 3 dict dup begin\r\n/Registry (Adobe) def\r\n/Ordering (UCS) def\r\n/Supplement 0 def\r\nend def\r\n/CMapName /" + fontName + "-Map-Name def\r\n/CMapVersion 1 def\r\n/CMapType 0 def\r\n/WMode 0 def\r\n1 begincodespacerange\r\n<0000> <FFFF>\r\nendcodespacerange\r\n1 beginbfrange\r\n<0000> <FFFF> <0000>\r\nendbfrange\r\nendcmap\r\nCMapName currentdict /CMap defineresource pop\r\nend\r\nend\r\n%%EndResource\r\n%%EOF";
			// The Type0 font points to the CID font, which in turn points to the system info and
			// the descriptor.
			cmapDictionary.DescendantFont = fontFile;
			cidInfo.Registry = "Adobe";
			cidInfo.Ordering = "UCS";
			fontFile.Subtype = "CIDFontType2";
			fontFile.BaseFont = metrics.FontName;
			fontFile.CidSystemInfo = cidInfo;
			fontFile.FontDescriptor = metrics;
		}
	}
}
