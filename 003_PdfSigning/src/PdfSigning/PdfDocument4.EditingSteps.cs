/*
 * Exposes the document's public editing operations. Most of them call EnsureReady and then take
 * one of two paths, depending on whether the context reports itself validated.
 * EncryptDocumentAsync saves the document, installs a new signer and reopens it from path and
 * source. It then clears isBound, which NeedsUpdateAsync reads to decide whether an integrity
 * check runs. Page properties are read by case-insensitive name, TrueType fonts are gathered from
 * system font folders, and warnings are joined into the shared header buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using App.Core;

namespace PdfSigning
{
	internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
	{
		public async Task SetTargetKeyAsync(Utilities.HttpRequestData pending)
		{
			// Only stores the request; nothing is sent or awaited here.
			this.targetKey = pending;
		}

		public async Task ProcessPairAsync(string first, string second)
		{
			this.EnsureReady();
			await this.ApplyValuesAsync(first, second);
		}

		public async Task PrepareAndRunAsync()
		{
			this.EnsureReady();
			// Set before the branch so that both the import path and the preparation path see the
			// extended flag.
			this.isExtended = true;
			if (this.context.IsValidated())
			{
				await this.ImportCertificatesAsync();
			}
			else
			{
				await this.PrepareSigningAsync();
			}
		}

		public async Task<bool> HasSignatureFieldsAsync()
		{
			this.EnsureReady();
			if (this.context.IsValidated())
			{
				return this.context.HasSignatureFields();
			}
			// When not validated, the answer comes from the revocation check rather than from the
			// context's field list.
			return await this.IsRevocationValidAsync();
		}

		public async Task MoveAsync(int index, int value)
		{
			this.EnsureReady();
			if (this.context.IsValidated())
			{
				this.MoveField(index, value);
			}
			else
			{
				await this.MoveFieldAsync(index, value);
			}
		}

		public async Task RemoveAsync(int id)
		{
			this.EnsureReady();
			if (this.context.IsValidated())
			{
				await this.RemoveEntryAsync(id);
			}
			else
			{
				await this.DeleteEntryAsync(id);
			}
		}

		public async Task FinalizeAsync()
		{
			this.EnsureReady();
			if (this.context.IsValidated())
			{
				// The validated path checks the signed state before saving, while the other path
				// commits in a single call.
				this.EnsureDocumentSigned();
				await this.SaveChangesAsync();
			}
			else
			{
				await this.CommitChangesAsync();
			}
		}

		public async Task EncryptDocumentAsync()
		{
			// Pending fields are checked before the signed flag, so when both hold, error 861 is
			// raised.
			if (this.context.HasPendingFields())
			{
				throw new PdfException(861, "Cannot encrypt signed document.");
			}
			if (this.context.Signed)
			{
				throw new PdfException(864, "Cannot modify document after signature update.");
			}
			AnnotationWriter signer;
			// The save happens before the signer is replaced and the file is reopened, so the
			// reopen reads the saved output.
			await this.SaveSignedDocumentAsync();
			signer = this.CreateSigner();
			this.context.SetCurrentSignature(signer);
			await this.context.OpenAsync(this.path, this.source);
			// Cleared so that NeedsUpdateAsync skips the integrity check until the document is
			// bound again.
			this.isBound = false;
		}

		public async Task<bool> NeedsUpdateAsync()
		{
			// An encrypted context always needs an update, and the integrity check runs only when
			// the document is both bound and opened.
			if (this.context.IsEncrypted())
			{
				return true;
			}
			if (this.isBound && this.context.IsOpened())
			{
				return !(await this.context.CheckIntegrityAsync());
			}
			return false;
		}

		public async Task WritePagePropertyAsync(TextBuilder writer, int pageIndex, string propertyName)
		{
			// Cleared first, so the writer is left empty when an exception is thrown.
			writer.Clear();
			int pageCount = this.context.Annotations.Count;
			// Valid indexes run from 0 to count-1 over the context's Annotations list, so with 3
			// entries, index 3 or -1 is rejected.
			if (pageIndex >= pageCount || pageIndex < 0)
			{
				throw new PdfException(815, "Invalid parameter: Page.");
			}
			Annotation page = this.context.Annotations[pageIndex];
			// Matching ignores case, so "height" selects Height; sizes go through NumberToText,
			// Rotation is written as an integer and the box corners via AppendNumber.
			if (this.CompareIgnoreCase("Height", propertyName) == 0)
			{
				writer.AppendText(PdfUtil.NumberToText(page.Height));
				return;
			}
			if (this.CompareIgnoreCase("Width", propertyName) == 0)
			{
				writer.AppendText(PdfUtil.NumberToText(page.Width));
				return;
			}
			if (this.CompareIgnoreCase("Rotation", propertyName) == 0)
			{
				writer.AppendInt(page.Rotation);
				return;
			}
			if (this.CompareIgnoreCase("CropLowerLeftX", propertyName) == 0)
			{
				writer.AppendNumber(page.CropLowerLeftX);
				return;
			}
			if (this.CompareIgnoreCase("CropLowerLeftY", propertyName) == 0)
			{
				writer.AppendNumber(page.CropLowerLeftY);
				return;
			}
			if (this.CompareIgnoreCase("CropUpperRightX", propertyName) == 0)
			{
				writer.AppendNumber(page.CropUpperRightX);
				return;
			}
			if (this.CompareIgnoreCase("CropUpperRightY", propertyName) == 0)
			{
				writer.AppendNumber(page.CropUpperRightY);
				return;
			}
			if (this.CompareIgnoreCase("MediaLowerLeftX", propertyName) == 0)
			{
				writer.AppendNumber(page.MediaLowerLeftX);
				return;
			}
			if (this.CompareIgnoreCase("MediaLowerLeftY", propertyName) == 0)
			{
				writer.AppendNumber(page.MediaLowerLeftY);
				return;
			}
			if (this.CompareIgnoreCase("MediaUpperRightX", propertyName) == 0)
			{
				writer.AppendNumber(page.MediaUpperRightX);
				return;
			}
			if (this.CompareIgnoreCase("MediaUpperRightY", propertyName) == 0)
			{
				writer.AppendNumber(page.MediaUpperRightY);
				return;
			}
			// An unknown name raises the same code, 815, as a bad index.
			throw new PdfException(815, "Unknown page property \"" + propertyName + "\".");
		}

		/// <summary>
		/// Appends to fontNames and fontPaths in step, so each name pairs with the path at the same
		/// index.
		/// </summary>
		public static async Task LoadFontsAsync(List<string> fontNames, List<string> fontPaths, TextBuilder log)
		{
			List<string> fontFiles = new List<string>();
			await PdfDocument2.AddSystemFontPathsAsync(fontFiles);
			int fileCount = fontFiles.Count;
			for (int fileIndex = 0; fileIndex < fileCount; fileIndex++)
			{
				FileInfoWrapper folder = new FileInfoWrapper(fontFiles[fileIndex]);
				// Only direct children of existing directories are scanned, with no descent into
				// subfolders.
				if (!folder.Exists() || !folder.IsDirectory())
				{
					continue;
				}
				FileInfoWrapper[] tables = null;
				// A folder that cannot be listed is skipped silently.
				try
				{
					tables = folder.GetChildren();
				}
				catch (Exception)
				{
				}
				if (tables == null)
				{
					continue;
				}
				int tableCount = tables.Length;
				for (int tableIndex = 0; tableIndex < tableCount; tableIndex++)
				{
					FileInfoWrapper entry = tables[tableIndex];
					if (!entry.IsFile())
					{
						continue;
					}
					string currentFileName = entry.GetName();
					// The extension is lower-cased first, so ".TTF" is accepted too.
					if (!currentFileName.ToLower(CultureInfo.InvariantCulture).EndsWith(".ttf", StringComparison.Ordinal))
					{
						continue;
					}
					try
					{
						LayoutSession resolver = new LayoutSession();
						string fontPath = entry.GetFullPath();
						await resolver.InitializeAsync(fontPath);
						string fontName = resolver.GetFullName();
						// Falls back to the family name, and a font with neither name is dropped
						// without a log entry.
						if (fontName.Length == 0)
						{
							fontName = resolver.GetFamilyName();
						}
						if (fontName.Length > 0)
						{
							fontNames.Add(fontName);
							fontPaths.Add(fontPath);
						}
					}
					catch (Exception ex)
					{
						log.Append("Failed to load font ");
						log.Append(currentFileName);
						log.Append(": ");
						log.Append(PdfException.GetMessage(ex));
						log.Append("\n");
					}
				}
			}
		}

		public async Task<string> GetWarningsAsync()
		{
			await this.CollectWarningsAsync();
			int count = this.warnings.Count;
			// The shared header buffer is reused, and CRLF is placed only between warnings, never
			// before the first or after the last.
			this.header.Clear();
			for (int index = 0; index < count; index++)
			{
				if (index > 0)
				{
					this.header.Append("\r\n");
				}
				this.header.Append(this.warnings[index]);
			}
			return this.header.GetText();
		}
	}
}
