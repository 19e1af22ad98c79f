/*
 * Signs and decrypts the PDF objects and handles temporary storage when a document is saved.
 * Synchronous members decrypt strings and streams, produce or defer the CMS signature, and fill
 * the text shown in a signature's appearance. Each Task-returning member fills a state struct with
 * this document and its arguments, starts it through its builder and returns the builder's task.
 * The cleanup members share the isSaving flag and the two temp-file fields: they flush the source,
 * delete any temp files and then clear the flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace PdfSigning {
using App.Core;

internal partial class PdfDocument2 : DocumentBase, IPdfSaver {

	/// <summary>
	/// Start runs the state struct on the calling thread until its first incomplete await, so some
	/// work may finish before the task is returned; the other async wrappers below follow the same
	/// pattern.
	/// </summary>
	private Task ProcessObjectsAsync(IList<PdfObject> objects, PdfObject parent) {
		ProcessObjectsStateMachine machine = default;
		machine.builder = AsyncTaskMethodBuilder.Create();
		machine.owner = this;
		machine.targetList = objects;
		machine.item = parent;
		machine.state = -1;
		machine.builder.Start(ref machine);
		return machine.builder.Task;
	}

	/// <summary>
	/// This method decrypts the corresponding encrypted object if required (stream or string).
	/// </summary>
	public void SaveTo(PdfObject obj) {
		// Only types 13 and 14 are decrypted, and only while a signature is current; every other
		// case falls through to error 868.
		if (currentSignature != null) {
			if (PdfObject.IsType(obj, 13) || PdfObject.IsType(obj, 14)) {
				currentSignature.DecryptObject(obj);
				PdfObject parent = obj.GetParent();
				// After decrypting, a parent of type 8 is cast to PdfStream4 and marked in use,
				// unless DecryptionMode is 3.
				if (PdfObject.IsType(parent, 8) && DecryptionMode != 3)
					((PdfStream4)parent).MarkInUse();
				return;
			}
		}
		throw new PdfException(868, "Cannot decrypt object.");
	}

	public Task SaveToAsync(PdfObject obj) {
		DecryptObjectAsyncState machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Target = obj;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	/// <summary>
	/// sign the source data and return the signature in CMS format.
	/// </summary>
	public byte[] Encrypt(Certificate2 certificate, byte[] data, string algorithm, bool flag) {
		
		AnnotationWriter handler = null;

		// Picks the handler of the first field that is neither dirty nor form-filled; if no field
		// matches, handler stays null.
		for (int index = 0; index < signatureFields.Count; index++) {
			PdfSigner field = signatureFields[index];
			if (!field.IsDirty && !field.IsFormFilled) {
				handler = field.GetHandler();
				break;
			}
		}

		// For a handler that passes the check for object number 6 and uses PKCS#1 padding, no CMS
		// signing happens here: a copy of the data is kept in encodedData and an empty placeholder
		// signature is returned.
		if (AnnotationWriter.HasObjectNumber(handler, 6) && ((PdfSignatureHandler)handler).GetSignatureFormat() == PadScheme.pkcs1) {
			encodedData = StringUtil.Copy(data);
			return Oids.EmptySignature;
		}

		// Any PdfException from signing is rethrown as error 831, with the inner message added to
		// the text.
		try {
			return SignatureHelper.SignDataWithOptions(certificate, data, algorithm, flag, true, 1);
		} catch (PdfException ex) {
			throw new PdfException(831, "Unable to sign data: " + PdfException.GetMessage(ex));
		}
	}

	/// <summary>
	/// Sets the signature to be embedded.
	/// </summary>
	public void Validate(byte[] data) {
		// A copy is stored, so later changes to the caller's array do not alter the embedded
		// signature.
		encodedData = StringUtil.Copy(data);
	}

	private void ReleaseToken() {
		// The source is flushed only during a save, and a flush failure is ignored so cleanup can
		// go on.
		if (isSaving) {
			LineReader reader = Document.GetSource();
			if (reader != null) {
				try {
					reader.Flush();
				} catch (Exception) {
				}
			}
		}
	}

	private void CleanUp() {
		// This must run before isSaving is reset below, because ReleaseToken does nothing once the
		// flag is false.
		ReleaseToken();

		if (primaryTempFile != null) {
			// Each field is nulled after deletion, so a second CleanUp call does not try to delete
			// the same file again.
			DisposeTempFile(primaryTempFile);
			primaryTempFile = null;
		}

		if (secondaryTempFile != null) {
			DisposeTempFile(secondaryTempFile);
			secondaryTempFile = null;
		}

		isSaving = false;
	}

	private void DisposeTempFile(FileInfoWrapper file) {
		if (file != null) {
			try {
				// A failed delete is ignored, so one stuck file does not stop the rest of cleanup.
				file.Delete();
			} catch (Exception) {
			}
		}
	}

	private static FileInfoWrapper CreateTempFile(string directory) {
		FileInfoWrapper folder = new FileInfoWrapper(directory);
		try {
			// An IOException is rethrown as error 813 with the inner message added.
			return FileInfoWrapper.CreateTemp("ipwpdf", ".tmp", folder);
		} catch (System.IO.IOException ex) {
			throw new PdfException(813, "Failed to create temporary file. " + PdfException.GetMessage(ex));
		}
	}

	private StreamAdapter OpenTempStream() {
		// A non-empty Password is used as the directory for a file-backed temp stream; otherwise
		// the data stays in memory.
		if (Password.Length > 0) {
			// The file is created once and then reused, so later calls open the same path instead
			// of creating new files.
			if (secondaryTempFile == null) {
				secondaryTempFile = CreateTempFile(Password);
			}
			return StreamAdapter.OpenFile(secondaryTempFile.GetPath(), false);
		}
		return StreamAdapter.CreateInMemory();
	}

	private Task WriteStreamAsync(StreamAdapter target, bool incremental) {
		SaveStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.TargetStream = target;
		machine.Incremental = incremental;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task FinishAsync() {
		FinishStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task ProcessObjectAsync(PdfObject obj) {
		DecryptValueAsyncState machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Target = obj;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task ReadStreamAsync(StreamAdapter output, bool flag) {
		ReadStreamStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Output = output;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task CopyRangeAsync(StreamAdapter source, AnnotationWriter buffer, long offset, long endOffset) {
		CopyRangeStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Source = source;
		machine.Buffer = buffer;
		machine.Offset = offset;
		machine.EndOffset = endOffset;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private static void WriteRepeatedChar(ByteBuffer2 buffer, int count, char value) {
		// A zero or negative count appends nothing; a count of 3 with '0' appends "000".
		if (count <= 0) {
			return;
		}
		for (int index = 0; index < count; index++) {
			buffer.Append(value);
		}
	}

	private static void WriteBytesAt(StreamAdapter stream, long position, byte[] data) {
		// Patches bytes in place without moving the write cursor: at position 500, writing 10
		// bytes at 100 fills 100 to 109 and then returns to 500.
		long current = stream.GetPosition();
		stream.SetPosition(position);
		stream.Write(data, 0, data.Length);
		stream.SetPosition(current);
	}

	private Task ApplyOptionsAsync(bool flag, bool completed, int index) {
		ApplyOptionsStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Completed = completed;
		machine.Index = index;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task<PdfArray> ResolveAsync(ConfigNode dictionary, Tile reader) {
		GetAnnotationStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder<PdfArray>.Create();
		machine.Document = this;
		machine.Dictionary = dictionary;
		machine.Reader = reader;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task ProcessPagesAsync(ConfigNode owner, Tile field, bool trackAnnotations, List<PdfObject> annotations) {
		AnnotationSigningState machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Document = this;
		machine.Owner = owner;
		machine.Field = field;
		machine.TrackAnnotations = trackAnnotations;
		machine.Annotations = annotations;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	/// <summary>
	/// Returns the text unchanged, so each call below passes its value through as is.
	/// </summary>
	private string ExpandText(string text, SignatureAppearance appearance) {
		return text;
	}

	private void FillAppearanceText(PdfSigner signer, TextBuilder signerLabel, TextBuilder publicKeyLabel, TextBuilder widthText, TextBuilder positionText, TextBuilder dateText, IList<string> heightLines) {
		signerLabel.SetText(ExpandText(signer.Tracker.SignerLabel, signer.Tracker));
		publicKeyLabel.SetText(ExpandText(signer.Tracker.PublicKeyLabel, signer.Tracker));
		string width = signer.Tracker.WidthMode;
		string height = signer.Tracker.HeightMode;
		string position = signer.Tracker.PositionMode;
		TextBuilder autoWidth = new TextBuilder();
		TextBuilder autoHeight = new TextBuilder();
		TextBuilder autoPosition = new TextBuilder();
		// The signer state is queried only if at least one mode is "#auto"; when there is no
		// handler or the match fails, all three placeholder texts are used.
		if (signer.Tracker.WidthMode.Equals("#auto") || signer.Tracker.HeightMode.Equals("#auto") || signer.Tracker.PositionMode.Equals("#auto")) {
			AnnotationWriter handler = signer.GetHandler();
			if (handler == null || !handler.TryMatchState(autoWidth, autoHeight, autoPosition)) {
				autoWidth.SetText("UNKNOWN SIGNER");
				autoHeight.SetText("Not available");
				autoPosition.SetText("Unknown");
			}
			if (signer.Tracker.WidthMode.Equals("#auto")) {
				width = autoWidth.GetText();
			}
			if (signer.Tracker.HeightMode.Equals("#auto")) {
				height = autoHeight.GetText();
			}
			if (signer.Tracker.PositionMode.Equals("#auto")) {
				position = autoPosition.GetText();
			}
		}
		// The height text is split on CR and LF, and at most four lines are appended to the
		// caller's list, which is not cleared first.
		StringTokenizer tokenizer = new StringTokenizer();
		tokenizer.SetSkipDelimiters(true);
		tokenizer.Initialize(height, "\r\n");
		for (int line = 0; line < 4 && tokenizer.HasMoreTokens(); line++) {
			string token = tokenizer.NextToken();
			heightLines.Add(ExpandText(token, signer.Tracker));
		}
		widthText.SetText(ExpandText(width, signer.Tracker));
		positionText.SetText(ExpandText(position, signer.Tracker));
		TextBuilder format = new TextBuilder();
		if (signer.Tracker.ShowText) {
			string date;
			// The date comes from FieldValue if it is not blank, else from the formatted Lock
			// date, else from the current date.
			if (!PdfUtil.IsBlankText(signer.Tracker.FieldValue)) {
				date = signer.Tracker.FieldValue;
			} else if (!PdfUtil.IsNullDate(signer.Lock)) {
				date = PdfUtil.FormatDate(signer.Lock);
			} else {
				date = PdfUtil.NowDateText();
			}
			format.SetText(signer.Tracker.SignerName);
			// A format of exactly "L" converts the date and clears the format, so the plain
			// timestamp path runs; "L:" or "l:" converts it and strips two characters, so "L:yyyy"
			// leaves "yyyy" for AppendFormattedDate.
			if (format.IsEqual("L")) {
				date = PdfUtil.DateToPdfText(date);
				format.Clear();
			} else if (format.StartsWith("L:") || format.StartsWith("l:")) {
				date = PdfUtil.DateToPdfText(date);
				format.DeleteStart(2);
			}
			if (format.GetLength() == 0) {
				AppendTimestamp(date, dateText);
			} else {
				AppendFormattedDate(date, format.GetText(), dateText);
			}
			dateText.SetText(ExpandText(dateText.GetText(), signer.Tracker));
			return;
		}
		// If ShowText is false, the date text is emptied instead of keeping an earlier value.
		dateText.Clear();
	}

	private Task SignFieldAsync(PdfSigner signer, ConfigNode target) {
		SignFieldStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Options = signer;
		machine.Target = target;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task PrepareFieldAsync(PdfSigner signer, ConfigNode acroForm) {
		FontSetupStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Context = signer;
		machine.AcroForm = acroForm;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task CommitFieldAsync(PdfSigner signer, ConfigNode target) {
		CommitFieldStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Owner = this;
		machine.Options = signer;
		machine.Target = target;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task SaveDocumentAsync(ConfigNode dictionary) {
		AppearanceStateMachine machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.Document = this;
		machine.Dictionary = dictionary;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}

	private Task RenderAppearanceAsync(PdfSigner signer, ConfigNode formDict, double boundsWidth, double boundsHeight, int rotation, int[] pageIndices, int pageCount, bool isCompressed, int pageIndex) {
		BuildPageState machine = default;
		machine.Builder = AsyncTaskMethodBuilder.Create();
		machine.FormWriter = this;
		machine.Writer = signer;
		machine.formDict = formDict;
		machine.boundsWidth = boundsWidth;
		machine.boundsHeight = boundsHeight;
		machine.rotation = rotation;
		machine.pageIndices = pageIndices;
		machine.pageCount = pageCount;
		machine.isCompressed = isCompressed;
		machine.pageIndex = pageIndex;
		machine.State = -1;
		machine.Builder.Start(ref machine);
		return machine.Builder.Task;
	}
}
}
;
#pragma warning restore 1591
