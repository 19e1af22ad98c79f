/*
 * Resolves TrueType font files, keeps the trailer Size entry current and supplies default form
 * font resources. FindFontPathAsync searches the font directories and then a font cache, filling
 * both lazily on first use. SetSizeEntryAsync creates the trailer Size entry when it is absent and
 * writes the given count into it. BuildFontDictionaryAsync gives the form dictionary a default
 * appearance string and, when it has no DR entry, creates an encoding object and the Helv and ZaDb
 * font objects, then links them from a new resources dictionary.
 */
using System;
using System.Text;
using App.Core;

namespace PdfSigning {
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
		private async System.Threading.Tasks.Task<string> FindFontPathAsync(string fontName)
		{
			// The directory list is filled only when it is empty, so system paths are added once.
			if (FontDirectories.Count == 0) await AddSystemFontPathsAsync(FontDirectories);
			string fallbackPath = "";

			string result = "";
			for (int i = 0; i < FontDirectories.Count; i++) {
				if (fontName.Length > 0) {
					var path = new StringBuilder(FontDirectories[i] + fontName + ".ttf");
					// Format receives the builder itself, so it can change the path that is
					// checked below.
					if (validationState != null)
						validationState.Format(this, fontName, path);
					if (new FileInfoWrapper(path.ToString()).Exists()) {
						return path.ToString();
					}
				}
				// Only the first directory that holds the default font file is kept as the
				// fallback.
				if (fallbackPath.Length == 0) {
					if (new FileInfoWrapper(FontDirectories[i] + DefaultFont + ".ttf").Exists()) {
						fallbackPath = FontDirectories[i] + DefaultFont + ".ttf";
					}
				}
			}
			if (fontCache.Count == 0) await StoreFontCacheAsync(fontCache);
			// A failing lookup leaves result empty. The order of precedence is a matching file on
			// disk, then a cache entry, then the default font file, then the cached default font.
			try { result = fontCache[fontName]; }
			catch (Exception) { }
			if (result == null || result.Length == 0) {
				if (fallbackPath.Length > 0) return fallbackPath;
				try { result = fontCache[DefaultFont]; }
				catch (Exception) { }
			}

			return result;
		}

		private async System.Threading.Tasks.Task SetSizeEntryAsync(int itemIndex)
		{
			PdfObject sizeValue = await Document.Trailer.FindValueAsync("Size");
			if (sizeValue == null) {
				sizeValue = NumericField.Create(Document);
				await Document.Trailer.AddEntryAsync("Size", sizeValue);
			}
			// A Size entry that fails this type check is left unchanged.
			if (PdfObject.IsType(sizeValue, 11)) {
				await ((NumericField)sizeValue).SetIntAsync(itemIndex);
			}
		}

		private async System.Threading.Tasks.Task BuildFontDictionaryAsync(ConfigNode acroForm)
		{
			// Despite their names, these pairs hold the object and generation numbers of the new
			// objects. They start at zero for the CreateSignatureAsync calls.
			int encodingAscent = 0, helvAscent = 0, zapfAscent = 0;
			int encodingDescent = 0, helvDescent = 0, zapfDescent = 0;

			var appearance = new ByteBuffer2();
			await acroForm.WriteToAsync("DA", false, appearance);
			if (appearance.GetLength() == 0) {
				// This sets Helv at size 0 (automatic size) and a gray level of 0 (black).
				appearance.Append("/Helv 0 Tf 0 g ");
				await acroForm.SetFromWriterAsync("DA", appearance, false);
			}

			if (await acroForm.GetNodeAsync("DR", false) == null)
			{
				var fontDict = ConfigNode.Create(Document);
				await fontDict.SetTextAsync("Type", "Encoding", false);
				var encodingDict = PdfArray.Create(Document);
				await encodingDict.SetDirectAsync(true);
				await fontDict.AddEntryAsync("Differences", encodingDict);
				await fontDict.SetEnabledAsync(true);
				PdfStream4 reference = await CreateSignatureAsync(fontDict, encodingAscent, encodingDescent);
				encodingAscent = reference.ObjectNumber;
				encodingDescent = reference.GenerationNumber;

				fontDict = ConfigNode.Create(Document);
				await fontDict.SetTextAsync("Subtype", "Type1", false);
				await fontDict.SetTextAsync("Name", "Helv", false);

				await fontDict.SetTextAsync("BaseFont", "Helvetica", false);
				await fontDict.SetTextAsync("Type", "Font", false);

				// The Encoding of Helv points to the object created first, so that object must
				// exist before this step.
				await PdfUtil.WriteNamedRefAsync(fontDict, this, encodingAscent, encodingDescent, "Encoding");

				await fontDict.SetEnabledAsync(true);

				reference = await CreateSignatureAsync(fontDict, helvAscent, helvDescent);
				helvAscent = reference.ObjectNumber;
				helvDescent = reference.GenerationNumber;

				fontDict = ConfigNode.Create(Document);
				await fontDict.SetTextAsync("Subtype", "Type1", false);
				await fontDict.SetTextAsync("Name", "ZaDb", false);

				await fontDict.SetTextAsync("BaseFont", "ZapfDingbats", false);
				await fontDict.SetTextAsync("Type", "Font", false);
				await fontDict.SetEnabledAsync(true);

				reference = await CreateSignatureAsync(fontDict, zapfAscent, zapfDescent);
				zapfAscent = reference.ObjectNumber;
				zapfDescent = reference.GenerationNumber;

				// The Font subdictionary maps Helv and ZaDb. The Encoding subdictionary maps
				// PDFDocEncoding to that same shared encoding object.
				fontDict = ConfigNode.Create(Document);
				var helvDict = ConfigNode.Create(Document);
				await PdfUtil.WriteNamedRefAsync(helvDict, this, helvAscent, helvDescent, "Helv");
				await PdfUtil.WriteNamedRefAsync(helvDict, this, zapfAscent, zapfDescent, "ZaDb");
				await helvDict.SetEnabledAsync(true);
				await fontDict.AddEntryAsync("Font", helvDict);

				helvDict = ConfigNode.Create(Document);
				await PdfUtil.WriteNamedRefAsync(helvDict, this, encodingAscent, encodingDescent, "PDFDocEncoding");
				await helvDict.SetEnabledAsync(true);
				await fontDict.AddEntryAsync("Encoding", helvDict);
				await fontDict.SetEnabledAsync(true);

				await acroForm.AddEntryAsync("DR", fontDict);
			}
		}
	}
}
