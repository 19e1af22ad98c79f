/*
 * Reopens the document over the bytes of a target stream, or of a temp file when a password is
 * set, then reparses and reloads it. An incremental save also prepares the signature, runs
 * FinishAsync between two field exports and stores the root array's count as the revision.
 * FinishAsync writes the trailer and then points each signature placement and signer dictionary at
 * the object that has the same number in the reparsed document. CheckReadyAsync walks the AcroForm
 * Fields array only when signatures have been removed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver
	{
		public async Task FinishAsync()
		{
			// The errors are copied so that anything WriteTrailerAsync adds is dropped when the
			// list is cleared and refilled; the list ends up with exactly its earlier contents.
			IList<string> savedErrors = new List<string>();
			StringUtil.AddRange<string>(savedErrors, this.errors);
			await this.WriteTrailerAsync();
			this.errors.Clear();
			StringUtil.AddRange<string>(this.errors, savedErrors);
			int annotationCount = this.signatureFieldInfos.Count;
			for (int index = 0; index < annotationCount; index++)
			{
				SignatureFieldInfo annotation = this.signatureFieldInfos[index];
				if (annotation.Placement != null)
				{
					// Only placements whose parent is a type 8 object are reloaded; any other
					// placement keeps its current node.
					if (PdfObject.IsType(annotation.Placement.parent, 8))
					{
						PdfStream4 reference = (PdfStream4)annotation.Placement.parent;
						// The lookup uses the old object and generation numbers, so the annotation
						// moves to the freshly parsed copy of the same object.
						PdfObject target = this.Document.GetObject(reference.ObjectNumber, reference.GenerationNumber);
						bool isTile = PdfObject.IsType(target, 12);
						if (!isTile)
						{
							throw new PdfException(872, "Failed to reload signature.");
						}
						PdfObject resolved = await ((Tile)target).ResolveTerminalAsync(true);
						bool isDictionary = PdfObject.IsType(resolved, 4);
						if (isDictionary)
						{
							annotation.Placement = (ConfigNode)resolved;
						}
						else
						{
							// When the resolved terminal is not a dictionary, the placement is set
							// to null, so later readers must allow a null Placement.
							annotation.Placement = null;
						}
					}
				}
			}
			// Signer dictionaries are reloaded the same way, and a non-Tile target throws error
			// 872 here too.
			int fieldCount = this.signatureFields.Count;
			for (int index = 0; index < fieldCount; index++)
			{
				PdfSigner formField = this.signatureFields[index];
				if (formField.Dictionary != null)
				{
					ConfigNode dictionary = formField.Dictionary;
					if (PdfObject.IsType(dictionary.parent, 8))
					{
						PdfStream4 reference = (PdfStream4)dictionary.parent;
						PdfObject target = this.Document.GetObject(reference.ObjectNumber, reference.GenerationNumber);
						bool isTile = PdfObject.IsType(target, 12);
						if (!isTile)
						{
							throw new PdfException(872, "Failed to reload signature.");
						}
						PdfObject resolved = await ((Tile)target).ResolveTerminalAsync(true);
						bool isDictionary = PdfObject.IsType(resolved, 4);
						if (isDictionary)
						{
							formField.Dictionary = (ConfigNode)resolved;
						}
						else
						{
							formField.Dictionary = null;
						}
					}
				}
			}
		}

		private async Task<bool> CheckReadyAsync()
		{
			bool changed = false;
			// With no removed signatures, every step is skipped and the result is false.
			bool hasRemoved = this.removedSignatures.Count > 0;
			bool result;
			if (hasRemoved)
			{
				bool hasChanges = false;
				PdfObject rootValue = await this.Document.Trailer.ResolveValueAsync("Root", false);
				bool isRootTile = PdfObject.IsType(rootValue, 12);
				if (isRootTile)
				{
					PdfObject resolvedRoot = await ((Tile)rootValue).ReleaseAsync();
					bool isRootDictionary = PdfObject.IsType(resolvedRoot, 4);
					if (isRootDictionary)
					{
						ConfigNode catalog = (ConfigNode)resolvedRoot;
						await catalog.SetEnabledAsync(true);
						PdfObject acroFormValue = await catalog.ResolveValueAsync("AcroForm", false);
						bool isAcroFormTile = PdfObject.IsType(acroFormValue, 12);
						if (isAcroFormTile)
						{
							acroFormValue = await ((Tile)acroFormValue).ReleaseAsync();
						}
						// A missing or non-dictionary AcroForm throws 821 after any Tile is
						// unwrapped, and a Fields value that is not a type 1 array throws the same
						// error.
						bool isInvalidAcroForm = !PdfObject.IsType(acroFormValue, 4);
						if (isInvalidAcroForm)
						{
							throw new PdfException(821, "Invalid AcroForm entry.");
						}
						ConfigNode acroForm = (ConfigNode)acroFormValue;
						await acroForm.SetEnabledAsync(true);
						PdfObject fieldsValue = await acroForm.ResolveValueAsync("Fields", false);
						bool isFieldsTile = PdfObject.IsType(fieldsValue, 12);
						if (isFieldsTile)
						{
							fieldsValue = await ((Tile)fieldsValue).ReleaseAsync();
						}
						bool isInvalidFields = !PdfObject.IsType(fieldsValue, 1);
						if (isInvalidFields)
						{
							throw new PdfException(821, "Invalid AcroForm entry.");
						}
						PdfArray fields = (PdfArray)fieldsValue;
						await fields.EnsureLoadedAsync(true);
						List<PdfObject> pendingObjects = new List<PdfObject>();
						List<Tile> pendingWidgets = new List<Tile>();
						int originalCount = this.removedSignatures.Count;
						// Fields are visited from the last index down to zero, and each one is
						// passed with the array and both pending lists.
						for (int index = fields.GetCount() - 1; index >= 0; index--)
						{
							PdfObject field = await fields.GetItemAsync(index, false);
							await this.TryAddAnnotationAsync(field, fields, pendingObjects, pendingWidgets);
						}
						// The result is true only when TryAddAnnotationAsync changed the number of
						// removed signatures; a root that is not a Tile or a catalog that is not a
						// dictionary leaves it false.
						bool countChanged = this.removedSignatures.Count != originalCount;
						if (countChanged)
						{
							hasChanges = true;
						}
						pendingObjects.Clear();
						// The increment sets index to the current count, so the condition fails
						// right after the body; TryUpdateAsync runs once when pendingWidgets is
						// non-empty and not at all when it is empty.
						for (int index = 0; index != pendingWidgets.Count; index = pendingWidgets.Count)
						{
							await this.TryUpdateAsync(this.Document.Trailer, pendingObjects, pendingWidgets);
						}
					}
				}
				changed = hasChanges;
			}
			result = changed;
			return result;
		}

		public async Task RefreshOptionsAsync()
		{
			await this.ApplyOptionsAsync(this.Options);
		}

		public async Task SaveAsync(StreamAdapter TargetStream, bool Incremental)
		{
			// The target is rewound so that it is read or copied from its first byte.
			TargetStream.SetPosition(0L);
			byte[] buffer = new byte[8192];
			this.ReleaseToken();
			bool hasPassword = this.Password.Length > 0;
			if (hasPassword)
			{
				bool noTempFile = this.primaryTempFile == null;
				if (noTempFile)
				{
					// The temp file is created once and then reused on later saves.
					this.primaryTempFile = PdfDocument2.CreateTempFile(this.Password);
				}
				StreamAdapter sourceStream = StreamAdapter.OpenFile(this.primaryTempFile.GetPath(), false);
				await PdfUtil.CopyBytesAsync(TargetStream, 0, sourceStream);
				await sourceStream.FlushAsync();
				sourceStream.Close();
				this.signOptions = LineReader.FromFile(this.primaryTempFile.GetPath(), "rw");
			}
			else
			{
				ByteBuffer2 memory = new ByteBuffer2();
				for (;;)
				{
					int count = await TargetStream.ReadAsync(buffer, 0, buffer.Length);
					// Only a negative count ends the loop; a zero count keeps it reading.
					bool endOfStream = count < 0;
					if (endOfStream)
					{
						break;
					}
					memory.Write(buffer, 0, count);
				}
				this.signOptions = LineReader.FromBytes(memory.GetBuffer(), 0, memory.GetLength());
			}
			this.isSaving = true;
			this.Document.SetReader(this.signOptions);
			this.Document.SetReadOnly(false);
			await this.Document.ParseAsync();
			this.Document.Position = 0;
			// FinishAsync runs here only when LoadAsync reports false.
			bool loaded = await this.Document.LoadAsync();
			if (!loaded)
			{
				await this.FinishAsync();
			}
			bool incremental = Incremental;
			if (incremental)
			{
				await this.PrepareSignatureAsync(false);
				this.Document.Attach(this);
				// The first export passes true as the last argument, before FinishAsync; the
				// export after it passes false. Attach is called both before and after this first
				// export.
				await this.ExportFieldsAsync(true, false, 0, false, null, true);
				this.Document.Attach(this);
				PdfArray p = this.GetDocumentRoot();
				// The revision is the root array's entry count; for example, a root with 3 entries
				// gives revision 3.
				this.revision = p.GetCount();
				await this.FinishAsync();
				await this.ExportFieldsAsync(true, false, 0, false, null, false);
			}
		}
	}
}
