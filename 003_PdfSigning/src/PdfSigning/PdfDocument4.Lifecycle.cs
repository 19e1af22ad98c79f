/*
 * Drives the document's lifecycle: opening a new document from embedded bytes, attaching,
 * checking, finalizing, and reading or writing named settings through ConfigAsync. Most public
 * steps call ValidateState first, then branch on context.IsOpen() to choose one of two paths.
 * Settings such as isEnforced, sequenceNumber, ratio and elapsedSeconds are stored in fields that
 * later calls read, so CreateAsync only applies the page size and level metadata if those were
 * configured beforehand.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
	{
		/// <summary>
		/// Pending encryption takes priority: when it is set, no plain incremental save happens
		/// here, and the algorithm is reloaded after EncryptAsync finishes.
		/// </summary>
		private async Task CompletePendingAsync(bool incremental)
		{
			if (context.IsEncryptionPending())
			{
				// An incremental call sets mode 1; any other call sets mode 3.
				context.SetEncryptionMode(incremental ? 1 : 3);
				ApplyEncryption(context.GetEncryptionHandler());
				await context.EncryptAsync();
				LoadEncryptionAlgorithm();
			}
			else if ((context.IsModified() & incremental) && context.GetSaveMode() != 1)
			{
				// Reached only when the document is modified, incremental is true, and the save
				// mode is not 1; the non-short-circuit & still evaluates both operands.
				await context.SaveIncrementalAsync();
			}
		}

		public async Task AttachAsync(string sourcePath, string targetPath)
		{
			// When isEnforced is set and sequenceNumber is 1, this call fails with error 893
			// before any state check.
			if (isEnforced && sequenceNumber == 1)
			{
				throw new PdfException(893, "This operation is not supported for this PDF/A level.");
			}
			ValidateState();
			if (context.IsOpen())
			{
				AttachToOpenDocument(sourcePath, targetPath);
			}
			else
			{
				await AddSignatureAsync(sourcePath, targetPath);
			}
		}

		/// <summary>
		/// Runs the open-document check when a document is open; otherwise it builds the revocation
		/// list.
		/// </summary>
		private async Task CheckAsync()
		{
			ValidateState();
			if (context.IsOpen())
			{
				await CheckOpenDocumentAsync();
			}
			else
			{
				await BuildRevocationListAsync();
			}
		}

		private async Task EnforceLevelAsync()
		{
			ValidateState();
			SyncSignatureFields();
			// For example, depth 1 gives true, depth 2 gives true only if HasPendingWork reports
			// work, and depth 0 always gives false.
			bool enabled = depth == 1 || (depth != 0 && HasPendingWork());
			await SetLtvEnabledAsync(enabled);
		}

		/// <summary>
		/// A bare key reads the current value and returns it as text; a key with a value stores it
		/// and returns an empty string. Names not listed here are passed to ReadStringAsync.
		/// </summary>
		public async Task<string> ConfigAsync(ConfigLine propertyDataRequest)
		{
			if (propertyDataRequest.HasName("CloseInputStreamAfterProcessing"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return isRetained.ToString() ?? "";
				}
				isRetained = propertyDataRequest.GetBoolValue();
			}
			else if (propertyDataRequest.HasName("CloseOutputStreamAfterProcessing"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return isAvailable.ToString() ?? "";
				}
				isAvailable = propertyDataRequest.GetBoolValue();
			}
			else if (propertyDataRequest.HasName("TempPath"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return context.TempPath;
				}
				context.TempPath = propertyDataRequest.GetValue();
			}
			else if (propertyDataRequest.HasName("OwnerPassword"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return GetSource();
				}
				SetSource(propertyDataRequest.GetValue());
			}
			else if (propertyDataRequest.HasName("SaveChanges"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return GetDepth().ToString() ?? "";
				}
				SetDepth(propertyDataRequest.GetIntValue());
			}
			else if (propertyDataRequest.HasName("AFRelationship"))
			{
				// Only a subscripted AFRelationship, given by a non-negative index or a non-empty
				// name, reads or sets a field value; without a subscript nothing is changed and ""
				// is returned.
				if (propertyDataRequest.GetSubscriptAsInt() > -1 || propertyDataRequest.GetSubscript().Length > 0)
				{
					if (propertyDataRequest.IsBareKey())
					{
						return GetFieldValue(propertyDataRequest.GetSubscriptAsInt(), propertyDataRequest.GetSubscript());
					}
					SetFieldValue(propertyDataRequest.GetSubscriptAsInt(), propertyDataRequest.GetSubscript(), propertyDataRequest.GetRawValue());
				}
				else
				{
					propertyDataRequest.IsBareKey();
				}
			}
			else if (propertyDataRequest.HasName("FontPaths"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return await context.GetFontPathsAsync();
				}
				context.SetFontPaths(propertyDataRequest.GetValue());
			}
			else if (propertyDataRequest.HasName("FallbackFont"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return context.FallbackFont;
				}
				context.FallbackFont = propertyDataRequest.GetValue();
			}
			else if (propertyDataRequest.HasName("EnforcePDFA"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return isEnforced.ToString() ?? "";
				}
				isEnforced = propertyDataRequest.GetBoolValue();
			}
			else if (propertyDataRequest.HasName("PDFAPolicy"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return GetEnforcement();
				}
				SetEnforcement(propertyDataRequest.GetValue());
			}
			else if (propertyDataRequest.HasName("PDFALevel"))
			{
				if (propertyDataRequest.IsBareKey())
				{
					return sequenceNumber.ToString() ?? "";
				}
				sequenceNumber = propertyDataRequest.GetIntValue();
			}
			else
			{
				return await ReadStringAsync(propertyDataRequest);
			}
			return "";
		}

		public async Task FinalizeAsync()
		{
			ValidateState();
			// isExtended is set before the branch, so it stays set even if the later call throws.
			isExtended = true;
			if (context.IsOpen())
			{
				await LockFieldsAsync();
			}
			else
			{
				await UpdateCertificatesAsync();
			}
		}

		/// <summary>
		/// Fails with error 891 if a document is already open, so it must run before any other
		/// open.
		/// </summary>
		public async Task CreateAsync()
		{
			if (context.IsOpen())
			{
				throw new PdfException(891, "The document is already opened.");
			}
			byte[] blankDocument = StringUtil.HexToBytes("255044462D312E340A25E2E3CFD30A312030206F626A0A3C3C202F54797065202F436174616C6F670A2F50616765732032203020520A3E3E0A656E646F626A0A0A322030206F626A0A3C3C202F54797065202F50616765730A2F4B696473205B203320302052205D0A2F436F756E7420310A3E3E0A656E646F626A0A0A332030206F626A0A3C3C202F54797065202F506167650A2F506172656E742032203020520A2F4D65646961426F78205B203020203020203631322020373932205D0A2F5265736F7572636573203C3C202F50726F63536574203420302052203E3E0A3E3E0A656E646F626A0A0A342030206F626A0A5B202F504446205D0A656E646F626A0A0A787265660D0A3020350D0A3030303030303030303020363535333520660D0A30303030303030303135203030303030206E0D0A30303030303030303635203030303030206E0D0A30303030303030313235203030303030206E0D0A30303030303030323334203030303030206E0D0A747261696C65720D0A3C3C202F53697A6520350A2F526F6F742031203020520A3E3E0D0A7374617274787265660D0A3235390D0A2525454F460D0A");
			hasHeader = true;
			// The bytes decoded from the hex string above are kept in keySchedule and then opened
			// as the new document.
			keySchedule = LineReader.FromBytes(blankDocument, 0, blankDocument.Length);
			await context.OpenAsync(keySchedule, false);
			// Page sizes change only when ratio or elapsedSeconds is non-zero; a zero value leaves
			// that MediaBox entry unchanged.
			if (ratio != 0.0 || elapsedSeconds != 0.0)
			{
				for (int pageIndex = 0; pageIndex < context.Pages.Count; pageIndex++)
				{
					PdfArray currentPage = await context.Pages[pageIndex].Properties.GetQuadAsync("MediaBox", false);
					// Only a four-item MediaBox is changed; items 2 and 3 are replaced only when
					// IsType reports type 11 for them.
					if (currentPage != null && currentPage.GetCount() == 4)
					{
						if (ratio != 0.0)
						{
							PdfObject width = currentPage.GetItem(2);
							if (PdfObject.IsType(width, 11))
							{
								await ((NumericField)(object)width).SetDoubleAsync(ratio);
							}
						}
						if (elapsedSeconds != 0.0)
						{
							PdfObject height = currentPage.GetItem(3);
							if (PdfObject.IsType(height, 11))
							{
								await ((NumericField)(object)height).SetDoubleAsync(elapsedSeconds);
							}
						}
						await currentPage.CommitAsync(true);
					}
					currentPage = null;
				}
			}
			if (isEnforced)
			{
				// The XMP packet records sequenceNumber as the PDF/A part and fixes the
				// conformance at B; for example, level 2 writes part 2.
				byte[] metadataBytes = StringUtil.GetBytes("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n    <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n      <pdfaid:part>" + sequenceNumber.ToString() + "</pdfaid:part>\n      <pdfaid:conformance>B</pdfaid:conformance>\n    </rdf:Description>\n  </rdf:RDF>\n</x:xmpmeta>");
				PdfStream2 metadata = PdfStream2.CreateFor(context.Writer);
				PdfUtil.WriteStreamHeader(context.Writer, metadata);
				await metadata.SetStreamDataAsync(metadataBytes);
				await metadata.GetDictionary().SetTextAsync("Type", "Metadata", true);
				await metadata.GetDictionary().SetTextAsync("Subtype", "XML", true);
				Tile resources = Tile.CreateTile(context.Writer);
				await PdfUtil.ResolveObjectAsync(context, metadata, resources);
				// The metadata object is linked from the catalog under the Metadata key.
				await (await context.GetCatalogAsync()).SetLinkAsync("Metadata", resources, false);
			}
			// Loads the page array once the setup above is complete, then marks the document as
			// extended.
			await context.GetPageArrayAsync();
			isExtended = true;
		}
	}
}
