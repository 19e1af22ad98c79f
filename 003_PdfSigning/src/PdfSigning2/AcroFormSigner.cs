using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using App.CertificateStorage;

namespace PdfSigning2
{
	//
	//  PDF document signing and encryption.
	//

	internal partial class AcroFormSigner : CloneableBase, IDigestPipeline
	{
		private bool IncludeAnnotationNames;
		protected internal bool IsEncrypted;
		protected internal bool IncludeFieldNames;
		private bool isLinearized;
		private bool isLoaded;
		public bool IsSignatureUpdated;
		public bool IsModified;
		public bool Adobe8Compatibility;
		private int lastObjectNumber;
		private int ObjectCount;
		public int Flags;
		private SecurityHandler securityHandler;
		public IChainBuilder Context;
		private ByteStreamReader outputFile;
		private TempFile stagingFile;
		private TempFile backupFile;
		private bool isDirty;
		private bool outputOpened;
		public bool IsIncremental;
		private byte[] originalData;
		private byte[] remoteSignature;
		private AcroFormSigner.IFontPathResolver fontPathResolver;
		public PdfDocument Document = new PdfDocument();
		public bool IncludeAllFields = true;
		public bool UseObjectStreams = true;
		private int decryptionMode = 1;
		public IList<AnnotationRef> Pages = new List<AnnotationRef>();
		private IList<PendingObject> pendingObjects = new List<PendingObject>();
		public IList<PdfStream2> EmbeddedFiles = new List<PdfStream2>();
		private IList<PdfStream2> hiddenPages = new List<PdfStream2>();
		private IList<PdfSignature> signatures = new List<PdfSignature>();
		private IList<SignatureContext> lockedSignatures = new List<SignatureContext>();
		private IList<CertificateDetails> signatureFields = new List<CertificateDetails>();
		private IList<string> pendingNames = new List<string>();
		public RevocationInfoArchive ObjectTable = new RevocationInfoArchive();
		private DocumentState documentState = new DocumentState();
		public string CustomPropertyKey = "";
		public string FilePath = "";
		public readonly IList<Certificate2> ExtraObjects = new List<Certificate2>();
		private TextBuilder dataBuffer = new TextBuilder();
		public List<string> FontDirectories = new List<string>();
		public string DefaultFont = "Arial";
		private Dictionary<string, string> fontFilesByName = new Dictionary<string, string>();
		internal List<string> ExtraNames = new List<string>();
		internal List<FontLoader> ExtraItems = new List<FontLoader>();
		internal List<TextShaper> ExtraRecords = new List<TextShaper>();

		// Constructor
		public AcroFormSigner()
		{
			Reset();
		}


		// Assign owner
		public void SetHandlerFactory(IChainBuilder factory)
			{
			Context = factory;

			ObjectTable.SetLogger(factory);
			}

		// Reset to initial state
		public void Reset()
			{
			CustomPropertyKey = "nsoftware.IPWorksPDF.AttachedData";
			FilePath = "";

			ExtraObjects.Clear();
			Pages.Clear();
			pendingObjects.Clear();

			EmbeddedFiles.Clear();
			hiddenPages.Clear();

			signatures.Clear();
			lockedSignatures.Clear();

			signatureFields.Clear();

			pendingNames.Clear();

			IsIncremental = false;
			IncludeAnnotationNames = false;
			IsEncrypted = false;
			IncludeFieldNames = false;
			isLinearized = false;
			isLoaded = false;
			isDirty = false;
			IsSignatureUpdated = false;
			IsModified = false;
			Adobe8Compatibility = false;
			IncludeAllFields = true;
			UseObjectStreams = true;

			lastObjectNumber = 0;
			decryptionMode = 1;
			ObjectCount = 0;
			Flags = 0;

			ObjectTable.Clear();
			documentState.Reset();

			Document.Reset(true);

			if (securityHandler != null)
				{
				securityHandler.ClearExcludedObjects();
				securityHandler = null;
				}

			originalData = null;
			remoteSignature = null;

			dataBuffer.Clear();

			FontDirectories.Clear();
			fontFilesByName.Clear();
			DefaultFont = "Arial";
			Cleanup();
			}

		// Open document for signature verification and decryption or viewing, adding incremental updates
		public void Open(ByteStreamReader input, bool decrypt)
			{
			// reset
			Cleanup();

			// copy stream to ms to avoid overwriting changes
			long streamOffset = -1;
			long position = -1;
			try
				{
				streamOffset = input.GetStreamOffset();
				position = input.GetPosition();
				}
			catch (Exception)
				{
				// ignore any exceptions
				}

			ByteStreamReader source = null;
			// Input is staged when its position cannot be read (-1), is at the start, or the
			// reader has a nonzero stream offset; otherwise the caller's seekable stream is parsed
			// in place.
			if (position <= 0 || streamOffset != 0)
				{
				// With a file path set, the copy goes to a temporary file opened read-write;
				// without one, the whole input is buffered in memory.
				if (FilePath.Length > 0)
					{
					// use temporary file
					stagingFile = CreateTempFile(FilePath);
					ByteStreamAdapter tempStream = ByteStreamAdapter.FromFile(stagingFile.GetPath(), false);
					// The copy starts at offset 0, so any bytes before the reader's current
					// position are kept in the staged copy.
					PdfHelper.CopyStreamFromOffset(input, 0, tempStream);
					tempStream.Flush();
					tempStream.Close();
					outputFile = ByteStreamReader.FromFile(stagingFile.GetPath(), "rw");
					}
				else
					{
					// if i/o stream or non-seekable input stream, use memory stream
					ByteBuffer buffer = new ByteBuffer();
					PdfHelper.CopyStreamTo(input, buffer);
					outputFile = ByteStreamReader.FromBytes(buffer.GetBuffer(), 0, buffer.GetLength());
					}

				source = outputFile;
				// Marks that the reader in outputFile belongs to this object; Cleanup flushes it
				// and drops the temporary files.
				outputOpened = true;
				}
			else
				{
				// seekable input stream can be used directly
				source = input;
				}

			LoadDocument(source, decrypt);

			// Set only after LoadDocument returns, so a failed parse leaves the document reported
			// as not loaded.
			isLoaded = true;
			}

		// Return the sealed signature that takes a remotely computed value
		public PdfSignature FindRemoteSignature()
			{
			int index;
			// Returns the first sealed signature whose handler is type 6 and whose format is
			// PKCS#7 or PKCS#1, or whose contents mark it as waiting for a remote value; returns
			// null if none match.
			for (index = 0; index < signatures.Count; index++)
				{
				PdfSignature signature = signatures[index];
				if (signature.IsSealed)
					{
					SecurityHandler handler = signature.GetSecurityHandler();
					// Only type-6 handlers are cast to PdfSignatureHandler; any other handler type
					// would make the cast fail.
					if (SecurityHandler.IsSameHandler(handler, 6))
						{
						PdfSignatureHandler signatureHandler = (PdfSignatureHandler)handler;
						if (signatureHandler.GetRequestedFormat() == SignatureFormat.Pkcs7 || signatureHandler.GetRequestedFormat() == SignatureFormat.Pkcs1)
							return signature;
						// if type is unknown figure out the format by checking encoded data
						byte[] contents = signatureHandler.GetContents();
						bool isEmpty = false;

						// if contents is empty or consists of 2 zero-bytes 
						// assume remote signature
						if (contents.Length == 0 ||
						    (contents.Length == 2 && contents[0] == 0 && contents[1] == 0))
							{
							isEmpty = true;
							}

						if (isEmpty)
							{
							signatureHandler.SetRequestedFormat(SignatureFormat.Pkcs7);
							return signature;
							}

						// Otherwise the contents are parsed as CMS; a first signer whose signature
						// equals the placeholder value means only the raw signature is remote, so
						// the format becomes PKCS#1.
						CmsMessageHandler message = new CmsMessageHandler();
						message.Load(contents);

						SignerInfo signer = message.GetFirstSignerInfo();
						if (signer != null)
							{
							if (StringHelper.AreEqual(signer.Signature, CharClassTable.PlaceholderSignature))
								{
								signatureHandler.SetRequestedFormat(SignatureFormat.Pkcs1);
								return signature;
								}
							}
						}
					}
				}

			return null;
			}

		// Save updated PDF with changes
		public void Save(ByteStreamAdapter output, bool append, int signOptions)
			{
			// update remote signature and exit
			if (remoteSignature != null && remoteSignature.Length != 0)
				{
				PdfSignature remote = FindRemoteSignature();
				if (remote == null)
					throw new EngineException(816, "Cannot find remote signature.");

				PdfSignatureHandler handler = (PdfSignatureHandler)remote.GetSecurityHandler();
	
				CmsMessageHandler message = new CmsMessageHandler();
				// For PKCS#1 the remote bytes replace only the signer's signature inside the
				// existing CMS; otherwise the remote bytes are the whole CMS message.
				if (handler.GetRequestedFormat() == SignatureFormat.Pkcs1)
					{
					byte[] contents = handler.GetContents();
					message.Load(contents);
					message.GetFirstSignerInfo().Signature = remoteSignature;
					}
				else
					{
					message.Load(remoteSignature);
					}

				// The timestamp is added before encoding so it is counted against the size check
				// below.
				if (handler.IsTsaConfigured())
					{
					message.AddSignatureTimestamp(handler.GetTsaClient());
					}

				byte[] encoded = message.EncodeSignedData();

				// copy up to sig.Length bytes and pad sig with zeros
				long offset = remote.Contents.EndOffset;

				PdfHelper.CopyStreamFromOffset(Document.Source, 0, output);

				byte[] placeholder = remote.Contents.DecodeString();
				// The reserved space cannot grow without breaking the signed byte range, so a
				// larger encoding fails. For example, 4000 encoded bytes in an 8192-byte
				// placeholder are zero-padded to 8192.
				if (encoded.Length > placeholder.Length)
					throw new EngineException(816, "Cannot update remote signature. Invalid signature length.");

				byte[] padded = new byte[placeholder.Length];
				ListUtil.Fill<byte>(padded, 0);
				ArrayUtil.Copy(encoded, 0, padded, 0, encoded.Length);

				byte[] hex = PdfString.EncodeString(padded, 1);

				WriteAt(output, offset, hex);

				// done, remote signature is updated
				return;
				}

			// Bit 4 of Flags requests a hybrid cross-reference on save.
			if ((Flags & 4) != 0)
				{
				Document.IsHybridXRef = true;
				}

			// After a signature update only that update is written; the normal signing path below
			// is skipped.
			if (IsSignatureUpdated)
				{
				SaveSignatureUpdate(output);
				return;
				}

			bool hasUnsigned = false;
			bool anySealed = false;

			ByteStreamAdapter tempOutput = null;
			// make a temporary copy if primary destination can't be reused
			bool useTemp = false;

			// WriteMode 0 writes a new document and WriteMode 1 preserves the existing one. Any
			// sealed signature forces mode 0; with no signatures at all, mode 1 is used.
			if (signatures.Count > 0 || lockedSignatures.Count > 0)
				{
				PdfSignature first = null;

				for (int i = 0; i < signatures.Count; i++)
					{
					PdfSignature signature = signatures[i];
					if (i == 0)
						first = signature;
					if (signature.IsSealed)
						{
						anySealed = true;
						break;
						}
					}

				// if there is a signature, new document will be created
				if (anySealed)
					{
					// create new document
					Document.WriteMode = 0;
					}
				else
					{
					// preserved document
					Document.WriteMode = 1;
					}

				// check if there are unsigned signatures
				for (int i = 0; i < signatures.Count; i++)
					{
					if (!signatures[i].IsSealed)
						{
						hasUnsigned = true;
						break;
						}
					}

				// first is only null when signatures is empty, and then hasUnsigned is false, so
				// the && never dereferences null here.
				if (hasUnsigned && first.SignatureKind == 1)
					{
					// update cross-reference table and trailer
					if (!SupportsReferences())
						{
						throw new EngineException(883, "Unsupported document format.");
						}
					UpdateDocumentCatalog();
					}

				// Without an encryption request, any signature still forces mode 0 even when none
				// is sealed.
				if (!IncludeAnnotationNames && signatures.Count > 0)
					{
					Document.WriteMode = 0;
					}
				}
			else
				{
				Document.WriteMode = 1;
				anySealed = false;
				}

			bool prepared = PrepareForSave();
			// A preserved document with no signatures to add or lock is written out as is; Prev is
			// removed first so no previous cross-reference section is pointed to.
			if (Document.WriteMode == 1)
				{
				Document.Trailer.RemoveKey("Prev");

				// If there are no signatures or new objects we have nothing to save
				if (signatures.Count == 0 && lockedSignatures.Count == 0)
					{
					Document.SaveTo(output);
					return;
					}
				}

			bool reencrypt = false;

			// determine whether decryption is going to be used for encryption too
			if (IncludeFieldNames)
				{
				for (int i = 0; i < signatures.Count; i++)
					{
					if (!signatures[i].IsSealed)
						{
						reencrypt = true;
						break;
						}
					}

				if (reencrypt == false && decryptionMode == 3)
					reencrypt = true;
				}

			if (reencrypt)
				{
				// Re-encryption depends on the encryption data that mode 3 keeps, so any other
				// mode fails here.
				if (decryptionMode != 3)
					throw new EngineException(876, "Invalid decryption mode.");

				// decrypt everything and re-encrypt after signing
				PrepareObjects(true, false, 0, false, null, false);
				PrepareObjects(false, true, ObjectCount, true, null, false);
				}

			if (Document.WriteMode == 0) // new document
				{
				if (prepared || IsModified)
					{
					if (!useTemp)
						{
						tempOutput = OpenInputStream();
						useTemp = true;
						}
					Document.SaveTo(tempOutput);
					WriteDocument(tempOutput, reencrypt);
					}
				}

			bool firstSealed = false;

			if (signatures.Count > 0)
				{
				firstSealed = signatures[0].IsSealed;
				}

			// Because && binds tighter than ||, this is (encryption or decryption requested and no
			// re-encryption) or (repair needed and the first signature not sealed).
			if ((IncludeAnnotationNames || IncludeFieldNames) && !reencrypt || Document.NeedsRepair && !firstSealed)
				{
				if (Document.WriteMode == 0)
					{
					if (reencrypt)
						{
						Document.SetSecurityHandler(null);
						}

					// The new document is written to the temporary stream first, then reopened in
					// preserve mode so the signature goes in as an incremental update.
					Document.WriteMode = 1;
					Document.Trailer.RemoveKey("Prev");

					if (!useTemp)
						{
						tempOutput = OpenInputStream();
						useTemp = true;
						}
					Document.SaveTo(tempOutput);

					WriteDocument(tempOutput, reencrypt);
					}
				}

			PrepareSignatures();

			bool saved = false;
			// sign all unsigned signature dictionaries
			List<PdfSignature> pendingSignatures = new List<PdfSignature>();
			List<PdfObject> updatedObjects = new List<PdfObject>();

			int index = 0;
			for (index = 0; index < signatures.Count; index++)
				{
				PdfSignature signature = signatures[index];
				if (!signature.IsSealed)
					{
					pendingSignatures.Add(signature);
					}
				}

			for (index = 0; index < pendingSignatures.Count; index++)
				{
				PdfSignature pending = pendingSignatures[index];

				bool hasMore;
				if (hasUnsigned)
					{
					// prepare document structures for incremental update
					int objectCount = GetObjectTable().GetCount();
					// The catalog, AcroForm and Fields objects are collected once on the first
					// pending signature and reused for later ones, so they are prepared before and
					// after each signing step.
					if (IncludeAnnotationNames || reencrypt)
						{
						// update Root dictionary and its AcroForm fields
						PdfObject root = Document.Trailer.ResolveValue("Root", true);
						if (root != null)
							{
							if (updatedObjects.Count == 0)
								{
								updatedObjects.Add(root);
								if (PdfObject.IsType(root, 4))
									{
									root = ((PdfDictionary)root).ResolveValue("AcroForm", true);
									if (PdfObject.IsType(root, 4))
										{
										updatedObjects.Add(root);
										root = ((PdfDictionary)root).ResolveValue("Fields", true);
										if (PdfObject.IsType(root, 1))
											{
											updatedObjects.Add(root);
											}
										}
									}
								}
							PrepareObjects(true, true, objectCount, false, updatedObjects, true);
							}
						}

					SignDocument(anySealed, append, signOptions);

					if (IncludeAnnotationNames || reencrypt)
						{
						PrepareObjects(true, true, objectCount, reencrypt, updatedObjects, false);
						}
					}

				// hasMore is true for every pending signature except the last; each earlier one is
				// written and re-read before the next is applied.
				hasMore = index < pendingSignatures.Count - 1;
				bool needsTemp = false;
				try
					{
					// A temporary stream is used when the output cannot seek, is not empty, or
					// more signatures follow, because InsertSignature patches bytes that were
					// already written. If a stream property throws, a temporary stream is assumed.
					needsTemp = !useTemp &&
						   // - is stream append-only
						(!output.CanSeek() || hasMore ||
						// - is stream empty
						output.GetPosition() != 0);
					}
				catch (Exception)
					{
					// property is not supported by underlaying stream
					needsTemp = true;
					}

				if (needsTemp)
					{
					tempOutput = OpenInputStream();
					useTemp = true;
					}

				ByteStreamAdapter target = null;
				if (useTemp)
					{
					target = tempOutput;
					}
				else
					{
					target = output;
					}

				Document.SaveTo(target);

				saved = true;

				// sign
				if (hasUnsigned)
					{
					InsertSignature(target, anySealed);
					}

				// Sealing inside the loop means a later WriteDocument or save sees this signature
				// as already signed.
				pending.IsSealed = true;

				if (hasMore)
					{
					WriteDocument(target, false);
					}
				}

			if (useTemp)
				{
				// All staged output is copied to the caller's stream in one final pass.
				PdfHelper.CopyFromPosition(tempOutput, 0, output);
				tempOutput.Flush();
				}
			else if (!saved)
				{
				// if there were no signing, changes should be saved manually
				Document.SaveTo(output);
				}
			}

		/// <summary>
		/// Whether the document has what a DocMDP or FieldMDP reference digest is computed over: a
		/// catalog whose Pages entry is a page tree, a readable information dictionary, and, where
		/// present, an AcroForm with a Fields array and a Names dictionary.
		/// </summary>
		public bool SupportsReferences()
			{
			PdfDictionary catalog;
			try
				{
				catalog = GetCatalog();
				GetInfoDictionary();
				}
			catch (EngineException)
				{
				return false;
				}
			if (catalog == null || !PdfObject.IsType(catalog.ResolveValue("Pages", true), 4))
				{
				return false;
				}
			PdfObject acroForm = catalog.ResolveValue("AcroForm", true);
			if (acroForm != null && (!PdfObject.IsType(acroForm, 4) || !PdfObject.IsType(((PdfDictionary)acroForm).ResolveValue("Fields", true), 1)))
				{
				return false;
				}
			PdfObject names = catalog.ResolveValue("Names", true);
			return names == null || PdfObject.IsType(names, 4);
			}

		/// <summary>
		/// Writes the document with the recomputed value of the updated signature (see
		/// PdfSignature.ComputeSignatureValue): the source is copied as it is and the value,
		/// zero-padded to the reserved size, replaces the old one inside its Contents string, so
		/// the signed byte ranges stay as they were.
		/// </summary>
		private void SaveSignatureUpdate(ByteStreamAdapter output)
			{
			PdfSignature updated = null;
			for (int i = 0; i < signatures.Count; i++)
				{
				if (signatures[i].SignatureValue.Length > 0)
					{
					updated = signatures[i];
					break;
					}
				}
			if (updated == null || updated.Contents == null)
				{
				throw new EngineException(855, "Invalid signature contents.");
				}

			PdfHelper.CopyStreamFromOffset(Document.Source, 0, output);

			byte[] placeholder = updated.Contents.DecodeString();
			if (updated.SignatureValue.Length > placeholder.Length)
				{
				throw new EngineException(866, "Not enough space for signature.");
				}
			byte[] padded = new byte[placeholder.Length];
			ArrayUtil.Copy(updated.SignatureValue, 0, padded, 0, updated.SignatureValue.Length);
			WriteAt(output, updated.Contents.EndOffset, PdfString.EncodeString(padded, 1));
			}

		/// <summary>
		/// Writes the attachment changes into the document before it is saved. Removed files leave
		/// the EmbeddedFiles name tree with their file specification and stream objects; new and
		/// changed files get their stream (a new one compressed), Params, file specification and
		/// name-tree entry, and an AF entry in the catalog when a relationship is set. Returns true
		/// when the document changed.
		/// </summary>
		private bool PrepareForSave()
			{
			bool changed = false;
			ByteBuffer buffer = new ByteBuffer();

			// Removed files: the pair whose value is the file specification leaves the Names array
			// that listed it.
			for (int i = 0; i < hiddenPages.Count; i++)
				{
				PdfStream2 file = hiddenPages[i];
				PdfArray names = file.Filters;
				if (names == null || file.StreamDictionary == null)
					{
					continue;
					}
				for (int pair = 0; pair < names.GetCount() >> 1; pair++)
					{
					PdfObject value = names.Get((pair << 1) + 1);
					PdfObject target = PdfObject.IsType(value, 12) ? ((PdfReference)value).ResolveValue(true) : value;
					if (target != file.StreamDictionary)
						{
						continue;
						}
					// An EF entry held by reference is dropped; an inline one leaves with the
					// specification.
					if (PdfObject.IsType(file.StreamDictionary.GetValue("EF"), 12))
						{
						file.StreamDictionary.RemoveKey("EF");
						}
					RemoveIndirectObject(file.Source);
					// The key is taken first, since removing the value would shift its index.
					PdfObject key = names.Get(pair << 1);
					names.SetFormatted(true);
					names.Remove(key);
					names.Remove(value);
					MarkObjectChanged(names);
					RemoveIndirectObject(file.StreamDictionary);
					changed = true;
					break;
					}
				}

			// New and changed files. A file already listed and unchanged is left alone.
			for (int i = 0; i < EmbeddedFiles.Count; i++)
				{
				PdfStream2 file = EmbeddedFiles[i];
				if (!file.IsDirty && file.Filters != null)
					{
					continue;
					}
				changed = true;

				// A file with no stream gets a new one holding its content.
				bool existingStream = file.Source != null;
				PdfStream stream = file.Source;
				if (!existingStream)
					{
					stream = PdfStream.Create(Document);
					PdfHelper.CreateStreamObject(stream, Document);
					file.SaveContent(buffer);
					stream.SetData(buffer.ToArray());
					file.Source = stream;
					}
				PdfDictionary streamDict = stream.GetDictionary();
				streamDict.SetAutoRebuild(true);
				streamDict.SetName("Subtype", StringHelper.IsNullOrEmpty(file.Creator) ? "application/octet-stream" : file.Creator, true);

				PdfDictionary parameters = streamDict.GetDictionary("Params", false);
				bool existingParams = parameters != null;
				if (!existingParams)
					{
					parameters = PdfDictionary.Create(Document);
					}
				parameters.SetAutoRebuild(true);
				// A size of -1 stands for an unknown size and is not written.
				if (file.Length >= 0)
					{
					parameters.SetInteger("Size", file.Length, true);
					}
				// Bit 2 of Flags selects the date form with apostrophes around the offset minutes.
				bool apostrophes = (Flags & 2) != 0;
				PdfHelper.WriteDateValue(file.Clock, apostrophes, buffer);
				if (buffer.GetLength() > 0)
					{
					parameters.SetBuffer("CreationDate", buffer, true);
					}
				// Without a modification time the file's last write time is taken, or now.
				if (file.Timeout == null)
					{
					try
						{
						file.Timeout = file.GetFilePath().Length > 0 ? new DateTimeValue(System.IO.File.GetLastWriteTime(file.GetFilePath())) : DateTimeValue.CreateNow();
						}
					catch (Exception)
						{
						file.Timeout = DateTimeValue.CreateNow();
						}
					}
				PdfHelper.WriteDateValue(file.Timeout, apostrophes, buffer);
				parameters.SetBuffer("ModDate", buffer, true);
				if (file.DecodedData.Length > 0)
					{
					parameters.SetBytes("CheckSum", file.DecodedData, 1, true);
					}
				if (!existingParams)
					{
					streamDict.AddEntry("Params", parameters);
					}

				// An existing stream keeps its numbers and is rewritten; a new one is compressed
				// and takes the next free number.
				int streamNumber;
				int streamGeneration;
				if (existingStream)
					{
					PdfIndirectObject holder = stream.Parent as PdfIndirectObject;
					streamNumber = holder == null ? -1 : holder.ObjectNumber;
					streamGeneration = holder == null ? -1 : holder.Generation;
					MarkObjectChanged(stream);
					}
				else
					{
					PdfHelper.ApplyFlateFilter(stream, false);
					PdfIndirectObject holder = AddObject(stream, 0, 0);
					streamNumber = holder.ObjectNumber;
					streamGeneration = holder.Generation;
					}

				bool existingSpec = file.StreamDictionary != null;
				PdfDictionary spec = existingSpec ? file.StreamDictionary : PdfDictionary.Create(Document);
				spec.SetAutoRebuild(true);
				// F takes the file name as bytes; the Unicode name goes into UF, and into F as well
				// when there is no plain name.
				string fileName = file.Author;
				if (fileName.Length > 0)
					{
					buffer.SetText(fileName);
					spec.SetBuffer("F", buffer, true);
					}
				string unicodeName = file.Subject;
				if (unicodeName.Length > 0)
					{
					PdfHelper.WriteTextString(unicodeName, buffer);
					if (fileName.Length == 0)
						{
						spec.SetBuffer("F", buffer, true);
						}
					spec.SetBuffer("UF", buffer, true);
					}
				// A relationship also lists the specification in the catalog's AF array.
				if (file.Producer.Length > 0)
					{
					spec.SetName("AFRelationship", file.Producer, true);
					if (file.Resources == null)
						{
						file.Resources = GetCatalog();
						}
					}
				else
					{
					spec.RemoveKey("AFRelationship");
					}
				PdfHelper.WriteTextString(file.Keywords, buffer);
				spec.SetBuffer("Desc", buffer, true);
				spec.SetName("Type", "Filespec", true);

				PdfDictionary ef = spec.GetDictionary("EF", false);
				bool existingEf = ef != null;
				if (!existingEf)
					{
					ef = PdfDictionary.Create(Document);
					}
				ef.SetAutoRebuild(true);
				if (streamNumber >= 0 && streamGeneration >= 0)
					{
					if (!ef.ContainsKey("F"))
						{
						PdfHelper.AddReferenceEntry(ef, this, streamNumber, streamGeneration, "F");
						}
					if (!ef.ContainsKey("UF") && unicodeName.Length > 0)
						{
						PdfHelper.AddReferenceEntry(ef, this, streamNumber, streamGeneration, "UF");
						}
					}
				if (!existingEf)
					{
					spec.AddEntry("EF", ef);
					}

				int specNumber;
				int specGeneration;
				if (existingSpec)
					{
					PdfIndirectObject holder = spec.Parent as PdfIndirectObject;
					specNumber = holder == null ? -1 : holder.ObjectNumber;
					specGeneration = holder == null ? -1 : holder.Generation;
					MarkObjectChanged(spec);
					}
				else
					{
					PdfIndirectObject holder = AddObject(spec, 0, 0);
					specNumber = holder.ObjectNumber;
					specGeneration = holder.Generation;
					}

				PdfDictionary afOwner = file.Resources;
				if (afOwner != null && specNumber >= 0 && specGeneration >= 0)
					{
					afOwner.SetAutoRebuild(true);
					PdfArray af = afOwner.GetArray("AF", false);
					if (af == null)
						{
						af = PdfArray.Create(Document);
						af.SetFormatted(true);
						afOwner.AddEntry("AF", af);
						}
					af.SetFormatted(true);
					if (!ListsReference(af, specNumber, specGeneration))
						{
						PdfReference reference = PdfReference.Create(Document);
						PdfHelper.WriteObjectNumbers(this, specNumber, specGeneration, reference);
						af.Add(reference);
						}
					MarkObjectChanged(af);
					MarkObjectChanged(afOwner);
					}

				// The Names dictionary and its EmbeddedFiles tree are created when missing.
				PdfDictionary namesDict = GetNamesDictionary();
				if (namesDict == null)
					{
					PdfDictionary catalog = GetCatalog();
					if (catalog == null)
						{
						break;
						}
					namesDict = PdfDictionary.Create(Document);
					namesDict.SetAutoRebuild(true);
					catalog.SetAutoRebuild(true);
					PdfHelper.AddElementReference(catalog, this, namesDict, "Names");
					MarkObjectChanged(catalog);
					}
				PdfDictionary treeRoot = null;
				PdfObject embedded = namesDict.GetValue("EmbeddedFiles");
				if (embedded == null)
					{
					treeRoot = PdfDictionary.Create(Document);
					treeRoot.SetAutoRebuild(true);
					namesDict.SetAutoRebuild(true);
					PdfHelper.AddElementReference(namesDict, this, treeRoot, "EmbeddedFiles");
					MarkObjectChanged(namesDict);
					}
				else
					{
					while (PdfObject.IsType(embedded, 12))
						{
						PdfObject next = ((PdfReference)embedded).ResolveValue(true);
						if (next == embedded)
							{
							break;
							}
						embedded = next;
						}
					if (PdfObject.IsType(embedded, 4))
						{
						treeRoot = (PdfDictionary)embedded;
						}
					}

				if (treeRoot != null)
					{
					PdfDictionary leaf = FindNameTreeLeaf(treeRoot);
					PdfArray names = leaf.GetArray("Names", false);
					leaf.SetAutoRebuild(true);
					if (names == null)
						{
						names = PdfArray.Create(Document);
						leaf.SetValue("Names", names);
						}
					names.SetFormatted(true);

					// A changed file listed without a name has its entry put back under its file
					// name.
					if (file.IsDirty && existingSpec && file.Title.Length == 0)
						{
						for (int pair = 0; pair + 1 < names.GetCount(); pair += 2)
							{
							PdfObject value = names.Get(pair + 1);
							if (PdfObject.IsType(names.Get(pair), 14) && PdfObject.IsType(value, 12) &&
								((PdfReference)value).GetObjectNumber() == specNumber && ((PdfReference)value).GetGeneration() == specGeneration)
								{
								names.RemoveAt(pair);
								names.RemoveAt(pair);
								file.Title = file.Author;
								InsertNameEntry(names, file.Title, specNumber, specGeneration);
								break;
								}
							}
						}

					if (!existingSpec)
						{
						// A new entry is named by its file name, else by its position.
						if (file.Title.Length == 0)
							{
							file.Title = file.Author.Length > 0 ? file.Author : i.ToString();
							}
						InsertNameEntry(names, file.Title, specNumber, specGeneration);
						if (file.Filters == null)
							{
							file.Filters = names;
							}
						WidenLimits(leaf, file.Title);
						file.StreamDictionary = spec;
						}
					MarkObjectChanged(names);
					MarkObjectChanged(leaf);
					}

				file.IsDirty = false;
				}
			return changed;
			}

		/// <summary>
		/// The node of the name tree that takes a new entry: the last leaf holding Names, else
		/// the last node without Kids, else the root.
		/// </summary>
		private PdfDictionary FindNameTreeLeaf(PdfDictionary root)
			{
			List<PdfDictionary> nodes = new List<PdfDictionary>();
			CollectKidFields(root, nodes);
			for (int i = nodes.Count - 1; i >= 0; i--)
				{
				if (nodes[i].GetValue("Kids") == null && nodes[i].GetArray("Names", false) != null)
					{
					return nodes[i];
					}
				}
			for (int i = nodes.Count - 1; i >= 0; i--)
				{
				if (nodes[i].GetValue("Kids") == null)
					{
					return nodes[i];
					}
				}
			return root;
			}

		/// <summary>
		/// Inserts the key/reference pair into a name-tree Names array at its sorted place.
		/// </summary>
		private void InsertNameEntry(PdfArray names, string name, int objectNumber, int generation)
			{
			ByteBuffer text = new ByteBuffer();
			PdfHelper.WriteTextString(name, text);
			byte[] key = text.ToArray();
			int index = names.GetCount() & ~1;
			for (int pair = 0; pair + 1 < names.GetCount(); pair += 2)
				{
				PdfObject existing = names.Get(pair);
				if (PdfObject.IsType(existing, 14) && PdfHelper.CompareBytes(((PdfString)existing).DecodeString(), key) > 0)
					{
					index = pair;
					break;
					}
				}
			PdfString keyString = PdfString.Create(Document);
			keyString.SetValue(key);
			PdfReference reference = PdfReference.Create(Document);
			PdfHelper.WriteObjectNumbers(this, objectNumber, generation, reference);
			names.Insert(reference, index);
			names.Insert(keyString, index);
			}

		/// <summary>
		/// Widens a leaf's Limits (two strings) so that they take in name.
		/// </summary>
		private static void WidenLimits(PdfDictionary leaf, string name)
			{
			PdfArray limits = leaf.GetArray("Limits", false);
			if (limits == null || limits.GetCount() != 2 || !PdfObject.IsType(limits.Get(0), 14) || !PdfObject.IsType(limits.Get(1), 14))
				{
				return;
				}
			ByteBuffer text = new ByteBuffer();
			PdfHelper.WriteTextString(name, text);
			byte[] key = text.ToArray();
			PdfString lower = (PdfString)limits.Get(0);
			PdfString upper = (PdfString)limits.Get(1);
			if (PdfHelper.CompareBytes(lower.DecodeString(), key) > 0)
				{
				lower.SetValue(key);
				}
			if (PdfHelper.CompareBytes(key, upper.DecodeString()) > 0)
				{
				upper.SetValue(key);
				}
			limits.SetFormatted(true);
			}

		private static bool ListsReference(PdfArray array, int objectNumber, int generation)
			{
			for (int i = 0; i < array.GetCount(); i++)
				{
				PdfObject item = array.Get(i);
				if (PdfObject.IsType(item, 12) && ((PdfReference)item).GetObjectNumber() == objectNumber && ((PdfReference)item).GetGeneration() == generation)
					{
					return true;
					}
				}
			return false;
			}

		/// <summary>
		/// Marks the indirect object that holds value (directly or through its containers) as
		/// changed, so an incremental save writes it again.
		/// </summary>
		private static void MarkObjectChanged(PdfObject value)
			{
			PdfObject current = value;
			while (current != null && !PdfObject.IsType(current, 8))
				{
				current = current.GetParent();
				}
			if (current != null)
				{
				PdfIndirectObject holder = (PdfIndirectObject)current;
				holder.NotifyChanged();
				holder.IncrementRefCount();
				}
			}

		/// <summary>
		/// Takes the indirect object holding value out of the object table, so it is no longer
		/// written; a value the table does not hold is left alone.
		/// </summary>
		private void RemoveIndirectObject(PdfObject value)
			{
			if (value == null)
				{
				return;
				}
			int index = Document.IndexOfObject(value);
			if (index >= 0)
				{
				try
					{
					Document.ObjectTable.Remove(Document.ObjectTable.Get(index));
					}
				catch (EngineException)
					{
					}
				}
			}

		/// <summary>
		/// Takes the removed signatures (LockSignature) out of the document. Each one's field is
		/// looked for in the AcroForm field tree; by its replace option the whole field goes, and
		/// its widgets are unlinked wherever they are referenced, or only the signature value,
		/// together with the appearance unless that is kept. A usage-rights or certification
		/// entry in Perms that names a removed signature goes too. Returns true when a removed
		/// signature was found.
		/// </summary>
		private bool PrepareSignatures()
			{
			if (lockedSignatures.Count == 0)
				{
				return false;
				}
			PdfObject rootValue = Document.Trailer.GetValue("Root");
			if (!PdfObject.IsType(rootValue, 12))
				{
				return false;
				}
			PdfObject root = ((PdfReference)rootValue).ResolveForWrite();
			if (!PdfObject.IsType(root, 4))
				{
				return false;
				}
			PdfDictionary catalog = (PdfDictionary)root;
			catalog.SetAutoRebuild(true);
			int originalCount = lockedSignatures.Count;

			PdfDictionary perms = catalog.GetDictionary("Perms", false);
			if (perms != null)
				{
				string[] keys = { "UR3", "DocMDP" };
				foreach (string key in keys)
					{
					SignatureContext context = FindLockedSignature(perms.ResolveValue(key, true));
					if (context != null)
						{
						perms.SetAutoRebuild(true);
						perms.RemoveKey(key);
						MarkObjectChanged(perms);
						// A usage-rights signature has no field, so it is done here.
						if (key.Equals("UR3"))
							{
							lockedSignatures.Remove(context);
							}
						}
					}
				}

			PdfObject acroFormValue = catalog.GetValue("AcroForm");
			if (PdfObject.IsType(acroFormValue, 12))
				{
				acroFormValue = ((PdfReference)acroFormValue).ResolveForWrite();
				}
			if (acroFormValue == null && lockedSignatures.Count == 0)
				{
				return originalCount != 0;
				}
			if (!PdfObject.IsType(acroFormValue, 4))
				{
				throw new EngineException(821, "Invalid AcroForm entry.");
				}
			PdfDictionary acroForm = (PdfDictionary)acroFormValue;
			acroForm.SetAutoRebuild(true);
			PdfObject fieldsValue = acroForm.GetValue("Fields");
			if (PdfObject.IsType(fieldsValue, 12))
				{
				fieldsValue = ((PdfReference)fieldsValue).ResolveForWrite();
				}
			if (!PdfObject.IsType(fieldsValue, 1))
				{
				throw new EngineException(821, "Invalid AcroForm entry.");
				}
			PdfArray fields = (PdfArray)fieldsValue;

			List<PdfObject> visited = new List<PdfObject>();
			List<PdfReference> widgets = new List<PdfReference>();
			// Fields are walked from last to first, so a field taken out does not shift the ones
			// still to be visited.
			for (int index = fields.GetCount() - 1; index >= 0; index--)
				{
				RemoveSignatureField(fields.Get(index), fields, visited, widgets);
				}
			visited.Clear();
			// Repeats while a pass adds widgets to unlink (an emptied OBJR reached by reference).
			for (int count = 0; count != widgets.Count; count = widgets.Count)
				{
				RemoveReferences(Document.Trailer, visited, widgets);
				}
			return lockedSignatures.Count != originalCount;
			}

		private SignatureContext FindLockedSignature(PdfObject signatureDictionary)
			{
			if (signatureDictionary == null)
				{
				return null;
				}
			for (int i = 0; i < lockedSignatures.Count; i++)
				{
				if (lockedSignatures[i].Document.SignatureDictionary == signatureDictionary)
					{
					return lockedSignatures[i];
					}
				}
			return null;
			}

		/// <summary>
		/// Looks for removed signatures in the field item of container and its kids, and removes
		/// them as their replace option says.
		/// </summary>
		private void RemoveSignatureField(PdfObject item, PdfArray container, IList<PdfObject> visited, IList<PdfReference> widgets)
			{
			PdfObject resolved = PdfObject.IsType(item, 12) ? ((PdfReference)item).ResolveValue(true) : item;
			if (!PdfObject.IsType(resolved, 4) || visited.Contains(resolved))
				{
				return;
				}
			visited.Add(resolved);
			PdfDictionary field = (PdfDictionary)resolved;
			PdfArray kids = field.GetArray("Kids", false);
			if (kids != null)
				{
				for (int k = kids.GetCount() - 1; k >= 0; k--)
					{
					RemoveSignatureField(kids.Get(k), kids, visited, widgets);
					}
				}
			SignatureContext context = FindLockedSignature(field.ResolveValue("V", true));
			if (context == null)
				{
				return;
				}
			lockedSignatures.Remove(context);
			field.SetAutoRebuild(true);
			if (context.Signer == SignatureReplaceOptions.sroFull)
				{
				container.SetFormatted(true);
				container.Remove(item);
				MarkObjectChanged(container);
				// The field's widgets: the field itself when it is one, and its widget kids.
				if (PdfObject.IsType(item, 12))
					{
					widgets.Add((PdfReference)item);
					}
				if (kids != null)
					{
					for (int k = 0; k < kids.GetCount(); k++)
						{
						if (PdfObject.IsType(kids.Get(k), 12))
							{
							widgets.Add((PdfReference)kids.Get(k));
							}
						}
					}
				return;
				}
			// The field stays as an empty signature field.
			field.RemoveKey("V");
			if (context.Signer == SignatureReplaceOptions.sroKeepField)
				{
				if (field.GetStringValue("Subtype", "", false).Equals("Widget"))
					{
					ResetAppearance(field);
					}
				for (int k = 0; kids != null && k < kids.GetCount(); k++)
					{
					PdfObject kid = kids.GetResolved(k, true);
					if (PdfObject.IsType(kid, 4) && ((PdfDictionary)kid).GetStringValue("Subtype", "", false).Equals("Widget"))
						{
						((PdfDictionary)kid).SetAutoRebuild(true);
						ResetAppearance((PdfDictionary)kid);
						MarkObjectChanged(kid);
						}
					}
				}
			MarkObjectChanged(field);
			}

		/// <summary>
		/// Drops every reference to one of the widgets from item and what it reaches. An OBJR
		/// dictionary that refers to one is emptied and taken out of its container (or, when only
		/// reached by reference, that reference joins the widgets). Within one container the walk
		/// stops at the first change. Returns true when item itself changed and is not held by
		/// reference; a changed object reached by reference is marked for writing instead.
		/// </summary>
		private bool RemoveReferences(PdfObject item, IList<PdfObject> visited, IList<PdfReference> widgets)
			{
			bool changed = false;
			PdfObject resolved = PdfObject.IsType(item, 12) ? ((PdfReference)item).ResolveValue(true) : item;
			visited.Add(resolved);
			if (PdfObject.IsType(resolved, 1) || PdfObject.IsType(resolved, 4))
				{
				PdfDictionary dictionary = PdfObject.IsType(resolved, 4) ? (PdfDictionary)resolved : null;
				PdfArray array = dictionary == null ? (PdfArray)resolved : null;
				int count = dictionary != null ? dictionary.GetCount() : array.GetCount();
				for (int index = count - 1; index >= 0; index--)
					{
					PdfObject child = dictionary != null ? dictionary.GetObjectAt(index) : array.Get(index);
					bool seen = false;
					if (PdfObject.IsType(child, 12))
						{
						PdfReference reference = (PdfReference)child;
						for (int i = 0; i < widgets.Count; i++)
							{
							if (reference.GetObjectNumber() == widgets[i].GetObjectNumber() && reference.GetGeneration() == widgets[i].GetGeneration())
								{
								seen = true;
								break;
								}
							}
						}
					if (seen)
						{
						if (dictionary != null)
							{
							if (dictionary.GetStringValue("Type", "", false).Equals("OBJR"))
								{
								dictionary.ClearEntries();
								PdfObject parent = dictionary.GetParent();
								if (PdfObject.IsType(parent, 4))
									{
									((PdfDictionary)parent).RemoveValue(dictionary);
									((PdfDictionary)parent).SetAutoRebuild(true);
									MarkObjectChanged(parent);
									}
								else if (PdfObject.IsType(parent, 1))
									{
									((PdfArray)parent).SetFormatted(true);
									((PdfArray)parent).Remove(dictionary);
									MarkObjectChanged(parent);
									}
								else if (PdfObject.IsType(item, 12))
									{
									widgets.Add((PdfReference)item);
									}
								changed = true;
								break;
								}
							dictionary.RemoveAt(index);
							}
						else
							{
							array.RemoveAt(index);
							}
						changed = true;
						continue;
						}
					try
						{
						if (PdfObject.IsType(child, 12))
							{
							PdfObject target = ((PdfReference)child).ResolveValue(true);
							if (target != null && visited.IndexOf(target) < 0 && !changed)
								{
								changed = RemoveReferences(child, visited, widgets);
								}
							}
						else if (child != null && visited.IndexOf(child) < 0 && !changed)
							{
							changed = RemoveReferences(child, visited, widgets);
							}
						}
					catch (EngineException)
						{
						}
					}
				if (changed)
					{
					if (dictionary != null)
						{
						dictionary.SetAutoRebuild(true);
						}
					else
						{
						array.SetFormatted(true);
						}
					}
				}
			else if (PdfObject.IsType(resolved, 13))
				{
				changed = RemoveReferences(((PdfStream)resolved).GetDictionary(), visited, widgets);
				}
			if (changed && PdfObject.IsType(item, 12))
				{
				((PdfReference)item).ResolveForWrite();
				changed = false;
				}
			return changed;
			}

		// Clear internal state
		public void Cleanup()
			{
			isDirty = false;
			isLoaded = false;
			signatureFields.Clear();

			signatures.Clear();
			int count = EmbeddedFiles.Count;
			// Embedded file entries are reset but stay in the list; only the signatures and
			// signature fields are cleared.
			for (int i = 0; i < count; i++)
				{
				PdfStream2 file = EmbeddedFiles[i];
				file.Reset();
				}

			if (outputFile != null)
				{
				outputFile.Flush();
				outputFile = null;
				}

			ReleaseTempFiles();
			}

		// Mark document as changed
		public void MarkDirty()
			{
			isDirty = true;
			}

		// Was document loaded
		public bool IsLoaded()
			{
			return isLoaded;
			}

		// Return security handler
		public SecurityHandler GetSecurityHandler()
			{
			return securityHandler;
			}

		// Set security handler
		public void SetSecurityHandler(SecurityHandler handler)
			{
			securityHandler = handler;
			}

		// Move signature to the locked list
		public void LockSignature(int index, SignatureReplaceOptions options)
			{
			if (IsSignatureUpdated)
				{
				throw new EngineException(864, "Cannot modify document after signature update.");
				}

			// Locked signatures leave the signature list, so later indices move down by one.
			SignatureContext context = new SignatureContext(signatures[index], options);
			lockedSignatures.Add(context);

			// delete signature
			signatures.RemoveAt(index);
			}

		// Move embedded file to the hidden list
		public void HidePage(int index)
			{
			int count = EmbeddedFiles.Count;
			if (index < 0 || index >= count)
				{
				throw new EngineException(815, "Index out of bounds.");
				}

			PdfStream2 file = EmbeddedFiles[index];
			hiddenPages.Add(file);

			// delete attachment
			EmbeddedFiles.RemoveAt(index);
			}

		// Return document version code
		public int GetObjectCount()
			{
			return Document.ParseVersionCode();
			}

		// Set document version
		public void SetDocumentText(string text)
			{
			Document.SetVersion(text);
			}

		// Return original data
		public byte[] GetOriginalData()
			{
			return originalData;
			}

		// Return remote signature value
		public byte[] GetSignatureData()
			{
			return remoteSignature;
			}

		// Set remote signature value
		public void SetSignatureData(byte[] data)
			{
			remoteSignature = data;
			}

		// Copies the properties of the specified signature field to a signature.
		public void ApplySignatureField(int index, PdfSignature signature)
			{
			CertificateDetails field = GetSignatureField(index);

			signature.SignatureDictionary = field.Dictionary;
			signature.HasLongTermData = true;
			signature.IsWidgetInvisible = false;
			signature.TimeStampUrl = field.Subject;

			signature.SetPageIndex(field.KeyUsage);

			signature.Format = field.KeyAlgorithm;

			// copy properties
			signature.Warnings.Clear();
			for (int i = 0; i < field.AltNames.Count; i++)
				{
				signature.Warnings.Add(field.AltNames[i]);
				}

			signature.ValidationLevel = field.PathLength;
			}

		// Add signature.
		public void AddSignature(PdfSignature signature)
			{
			signatures.Add(signature);
			}

		// Return signatures count
		public int GetSignatureCount()
			{
			return signatures.Count;
			}

		// Return signature
		public PdfSignature GetSignature(int index)
			{
			return signatures[index];
			}

		// Encrypt document 
		public void Encrypt(string userPassword, string ownerPassword)
			{
			// check for signatures

			int count = signatures.Count;
			if (count > 0)
				{
				// unsigned signatures can be accepted
				int index = 0;
				// Any sealed signature rejects encryption. After the loop, index equals count, so
				// more than one unsigned signature is also rejected.
				for (; index < count; index++)
					{
					if (signatures[index].IsSealed)
						{
						throw new EngineException(861, "Cannot encrypt signed document.");
						}
					}

				if (index > 1)
					{
					throw new EngineException(858, "Cannot sign and encrypt document with more than one signature.");
					}
				}

			if (IsSignatureUpdated)
				{
				throw new EngineException(864, "Cannot modify document after signature update.");
				}

			// The flag is set before ApplyEncryption, so Save treats the document as an encryption
			// request.
			IncludeAnnotationNames = true;
			ApplyEncryption(userPassword, ownerPassword);
			}

		// Return signature fields count
		public int GetSignatureFieldCount()
			{
			return signatureFields.Count;
			}

		// Return signature field
		public CertificateDetails GetSignatureField(int index)
			{
			int count = signatureFields.Count;
			if (index >= count || index < 0)
				{
				throw new EngineException(815, "SignatureField out of bounds.");
				}

			return signatureFields[index];
			}

		// Apply password encryption
		public void ApplyEncryption(string userPassword, string ownerPassword)
			{
			if (IsEncrypted)
				{
				throw new EngineException(859, "Cannot encrypt encrypted document.");
				}

			PrepareForSave();

			// Handler type 1 is the password handler. On a decrypted document with valid
			// passwords, existing objects are only prepared and no new Encrypt dictionary is
			// added.
			if (SecurityHandler.IsSameHandler(securityHandler, 1))
				{
				StandardSecurityHandler standard = (StandardSecurityHandler)securityHandler;
				if (IncludeFieldNames)
					{
					if (standard.ArePasswordsInvalid(userPassword, ownerPassword))
						{
						if (decryptionMode != 1)
							{
							ClearDecryption();
							}
						}
					else
						{
						// preserve everything as is - will copy encrypted data as is
						PrepareObjects(true, true, 0, false, null, false);
						return;
						}
					}

				standard.OnPasswordSet(userPassword, ownerPassword);
				}

			// update trailer dictionary and root dictionary of result document
			securityHandler.PrepareEncryptionDictionary(Document);
			// update all objects
			PrepareObjects(true, true, 0, false, null, false);

			// create the encryption dictionary
			PdfDictionary encryptDictionary = PdfDictionary.Create(Document);
			encryptDictionary.SetSeparatorData(PdfConstants.LineBreak);
			encryptDictionary.SetPrefix(PdfConstants.LineBreak);
			RegisterObject(encryptDictionary);

			PdfIndirectObject indirect = PdfIndirectObject.Create(Document);
			indirect.SetValue(encryptDictionary);
			// The Encrypt dictionary takes the next free object number. Size is set one higher to
			// cover it; for example, lastObjectNumber 41 gives object 42 and Size 43.
			indirect.ObjectNumber = lastObjectNumber + 1;
			indirect.Generation = 0;
			Document.AddIndirectObject(indirect);
			// add the "Encrypt" entry to the trailer
			PdfReference reference = PdfReference.Create(Document);
			reference.SetSeparator(' ');
			reference.SetReference(lastObjectNumber + 1, 0);
			Document.Trailer.SetAutoRebuild(true);
			Document.Trailer.AddEntry("Encrypt", reference);

			UpdateSize(lastObjectNumber + 2);

			// added new object with data to encrypt
			lastObjectNumber++;
			}

		public void Decrypt()
			{
			// A document that is already decrypted is left unchanged, so calling this twice has no
			// further effect.
			if (!IncludeFieldNames)
				{
				DecryptDocument();
				InitObjects();
				ReadSignatures();
				Reset2();
				}
			}

		public bool HasSignatures()
			{
			return signatures.Count > 0;
			}

		public bool HasSignedSignature()
			{
			int count = signatures.Count;

			for (int i = 0; i < count; i++)
				{
				if (signatures[i].IsSealed)
					return true;
				}

			return false;
			}

		public bool IsEncryptedDocument()
			{
			return IsEncrypted;
			}

		public bool IsDecryptedDocument()
			{
			return IncludeFieldNames;
			}

		public bool HasEmptyUserPassword()
			{
			//user password is empty and the document would be decrypted silently

			if (SecurityHandler.IsSameHandler(securityHandler, 1))
				{
				StandardSecurityHandler standard = (StandardSecurityHandler)securityHandler;
				if (standard.UserPasswordMatches())
					{
					// Returns true only when the stored user password matched and is empty, so the
					// document opens without a prompt.
					return standard.GetUserPassword().Equals("");
					}
				}

			return false;
			}

		// Return document id
		public PdfArray GetDocumentId()
			{
			PdfDictionary trailer = Document.Trailer;
			PdfObject id = trailer.GetValue("ID");

			if (id == null)
				{
				// create id
				if (IsEncrypted)
					{
					return null;
					}

				PdfArray ids = PdfArray.Create(Document);
				WriteIdentifiers(ids);

				trailer.SetValue("ID", ids);

				return ids;
				}

			if (PdfObject.IsType(id, 1))
				{
				return (PdfArray)id;
				}
			throw new EngineException(878, "Invalid document Id.");
			}

		// Return page entries count
		public int GetAttachmentCount()
			{
			return Pages.Count;
			}

		// Select decryption mode
		public void SetDecryptionMode(int mode)
			{
			// For decrypted documents it is not possible to change decryption mode - they need to be reopened
			if (IncludeFieldNames)
				{
				throw new EngineException(835, "Cannot change decryption mode for opened document.");
				}

			decryptionMode = mode;
			}

		// Return decryption mode
		public int GetDecryptionMode()
			{
			return decryptionMode;
			}

		/// <summary>
		/// Adds value to the document as an indirect object and returns that object. Object number
		/// 0 takes the next free number and raises the trailer's Size to cover it; the numbers of
		/// an object added before replace that object's value instead.
		/// </summary>
		public PdfIndirectObject AddObject(PdfObject value, int objectNumber, int generation)
			{
			if (objectNumber != 0)
				{
				PdfReference existing = Document.ObjectTable.FindReference(objectNumber, generation);
				PdfIndirectObject target = existing == null ? null : existing.ResolveTarget();
				if (target != null)
					{
					target.SetValue(value);
					existing.NotifyChanged();
					return target;
					}
				}
			else
				{
				objectNumber = lastObjectNumber + 1;
				generation = 0;
				UpdateSize(objectNumber + 1);
				lastObjectNumber = objectNumber;
				}
			PdfIndirectObject indirect = PdfIndirectObject.Create(Document);
			indirect.SetValue(value);
			indirect.ObjectNumber = objectNumber;
			indirect.Generation = generation;
			Document.AddIndirectObject(indirect);
			return indirect;
			}

		// Set the trailer's Size (one more than the highest object number)
		private void UpdateSize(int size)
			{
			Document.Trailer.SetAutoRebuild(true);
			Document.Trailer.SetInteger("Size", size, true);
			}

		/// <summary>
		/// Sets the /Action of a field lock dictionary (SigFieldLock): All, Include or Exclude.
		/// </summary>
		private static void SetLockAction(PdfDictionary lockDict, FieldMatchMode mode)
			{
			string action = mode == FieldMatchMode.fmaInclude ? "Include" : mode == FieldMatchMode.fmaExclude ? "Exclude" : "All";
			lockDict.SetName("Action", action, true);
			}

		/// <summary>
		/// Appends a field name to the /Fields array of a lock dictionary, creating the array.
		/// </summary>
		private static void AddLockField(AcroFormSigner signer, PdfDictionary lockDict, string fieldName)
			{
			PdfArray fields = lockDict.GetArray("Fields", false);
			if (fields == null)
				{
				fields = PdfArray.Create(signer.Document);
				fields.SetFormatted(true);
				lockDict.AddEntry("Fields", fields);
				}
			ByteBuffer text = new ByteBuffer();
			PdfHelper.WriteTextString(fieldName, text);
			PdfString name = PdfString.Create(signer.Document);
			name.SetBytes(text.ToArray());
			fields.Add(name);
			}

		private static void AddLockFields(AcroFormSigner signer, PdfDictionary lockDict, IList<string> fieldNames)
			{
			for (int i = 0; i < fieldNames.Count; i++)
				{
				if (fieldNames[i].Length > 0)
					{
					AddLockField(signer, lockDict, fieldNames[i]);
					}
				}
			}

		/// <summary>
		/// A signature field name not used yet: Signature1, Signature2, ... skipping the names of
		/// the existing fields. The name is recorded so the next call does not return it again.
		/// </summary>
		private string CreateFieldName()
			{
			int number = 1;
			while (pendingNames.Contains("Signature" + number.ToString()))
				{
				number++;
				}
			string name = "Signature" + number.ToString();
			pendingNames.Add(name);
			return name;
			}

		/// <summary>
		/// True when the /Fields array already refers to the indirect object holding the field.
		/// </summary>
		private static bool IsFieldListed(PdfArray fields, PdfDictionary field)
			{
			PdfIndirectObject holder = field.Parent as PdfIndirectObject;
			if (holder == null)
				{
				return false;
				}
			for (int i = 0; i < fields.GetCount(); i++)
				{
				PdfObject item = fields.Get(i);
				if (PdfObject.IsType(item, 12) && ((PdfReference)item).GetObjectNumber() == holder.ObjectNumber && ((PdfReference)item).GetGeneration() == holder.Generation)
					{
					return true;
					}
				}
			return false;
			}

		/// <summary>
		/// Readies the AcroForm for a new signature: NeedAppearances is removed, because a viewer
		/// that regenerates field appearances would change the signed document.
		/// </summary>
		private static void PrepareAcroForm(PdfDictionary acroForm)
			{
			if (acroForm.GetValue("NeedAppearances") != null)
				{
				acroForm.RemoveKey("NeedAppearances");
				}
			}

		// Load validation information into the object table
		public void WriteObjectTable()
			{
			LoadValidationInfo(ObjectTable);
			}

		private void WriteIdentifiers(PdfArray ids)
			{
			// The entropy combines the current time, the source position, the highest object
			// number and up to 100 page references. Both ID entries get the same MD5 digest, since
			// the document is new.
			TextBuilder entropy = new TextBuilder();
			entropy.Append(DateTimeValue.FormatNowUs());
			entropy.AppendInt((int)Document.GetSource().GetPosition());
			entropy.AppendInt(lastObjectNumber);

			// take references to page entries as entropy
			int count = Pages.Count;
			if (count > 100)
				{
				count = 100;
				}
			for (int i = 0; i < count; i++)
				{
				AnnotationRef page = Pages[i];
				entropy.AppendValue(page.Reference);
				}
			byte[] digest = PdfHelper.ComputeMd5(entropy.ToBytes());

			PdfString first = PdfString.Create(Document);
			PdfString second = PdfString.Create(Document);

			first.SetFormat(1);
			second.SetFormat(1);

			first.SetValue(digest);
			second.SetValue(digest);

			ids.SetFormatted(true);
			ids.Add(first);
			ids.Add(second);
			}

		// Enumerate signature dictionaries and signature content
		public void GetSignatureContents(IList<PdfObject> contents)
			{
			contents.Clear();
			PdfDictionary dictionary = null;
			PdfObject value = null;

			// enumerate signatures
			int index = 0;
			int count;
			// For unencrypted documents, the usage-rights contents come first, then signature
			// fields in pre-order tree order.
			if (!IsEncrypted)
				{
				// forms and signatures
				PdfObject root = Document.Trailer.ResolveValue("Root", true);
				if (root != null)
					{
					if (PdfObject.IsType(root, 4))
						{
						PdfDictionary catalog = (PdfDictionary)root;
						value = catalog.ResolveValue("Perms", true);
						if (PdfObject.IsType(value, 4))
							{
							dictionary = (PdfDictionary)value;
							value = dictionary.ResolveValue("UR3", true);
							if (PdfObject.IsType(value, 4))
								{
								dictionary = (PdfDictionary)value;
								value = dictionary.GetValue("Contents");
								if (PdfObject.IsType(value, 14))
									{
									contents.Add(value);
									}
								}
							}

						value = catalog.ResolveValue("AcroForm", true);
						if (PdfObject.IsType(value, 4))
							{
							dictionary = (PdfDictionary)value;
							value = dictionary.ResolveValue("Fields", true);
							if (PdfObject.IsType(value, 1))
								{
								// sort fields in pre-order tree order
								PdfArray fields = (PdfArray)value;
								List<PdfDictionary> fieldList = new List<PdfDictionary>();
								for (int i = 0; i < fields.GetCount(); i++)
									{
									value = fields.Get(i);
									if (PdfObject.IsType(value, 12))
										{
										value = ((PdfReference)value).GetResolvedValue();
										}

									if (PdfObject.IsType(value, 4))
										{
										fieldList.Add((PdfDictionary)value);
										}
									}

								// flatten tree structures
								FlattenFieldTree(fieldList);

								PdfObject field = null;
								for (int i = 0; i < fieldList.Count; i++)
									{
									field = fieldList[i];
									if (PdfObject.IsType(field, 12))
										{
										field = ((PdfReference)field).GetResolvedValue();
										}

									if (PdfObject.IsType(field, 4))
										{
										dictionary = (PdfDictionary)field;
										PdfObject fieldType = dictionary.GetValue("FT");
										if (PdfObject.IsType(fieldType, 9))
											{
											if (StringHelper.EqualsIgnoreCase(((PdfName)fieldType).GetName(), "sig"))
												{
												value = dictionary.ResolveValue("V", true);
												if (PdfObject.IsType(value, 4))
													{
													dictionary = (PdfDictionary)value;
													value = dictionary.GetValue("Contents");
													if (PdfObject.IsType(value, 14))
														{
														contents.Add(value);
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			else
				{
				// form fields and signatures are encrypted
				count = Document.ObjectTable.GetCount();
				index = 0;
				for (; index < count; index++)
					{
					value = Document.ObjectTable.Get(index);
					if (PdfObject.IsType(value, 12))
						{
						PdfIndirectObject target = ((PdfReference)value).ResolveTarget();

						try
							{
							if (target != null)
								value = target.GetValue();
							else
								value = null;
							}
						catch (EngineException)
							{
							value = null;
							}
						}
					else if (PdfObject.IsType(value, 8))
						{
						value = ((PdfIndirectObject)value).GetValue();
						}

					if (PdfObject.IsType(value, 4))
						{
						dictionary = (PdfDictionary)value;
						string type = dictionary.GetStringValue("Type", "", false);
						if (type.Length == 0)
							{
							type = dictionary.GetStringValue("FT", "", false);
							}

						if (type.Equals("Catalog"))
							{
							value = dictionary.GetValue("Perms");
							if (!PdfObject.IsType(value, 4))
								continue;
							dictionary = (PdfDictionary)value;

							type = "";
							}

						if (type.Length == 0)
							{
							// try to use Perms/UR3 chain
							PdfObject usageRights = dictionary.GetValue("UR3");
							if (usageRights != null)
								{
								if (!PdfObject.IsType(usageRights, 4))
									continue;

								value = usageRights;
								dictionary = (PdfDictionary)value;
								type = dictionary.GetStringValue("Type", "", false);
								}
							}

						// A dictionary without a usable Type still counts when it has both
						// SubFilter and ByteRange.
						if (type.Equals("Sig") || type.Equals("DocTimeStamp") || dictionary.ContainsKey("SubFilter") && dictionary.ContainsKey("ByteRange"))
							{
							value = dictionary.GetValue("Contents");
							if (PdfObject.IsType(value, 14))
								{
								contents.Add(value);
								}
							}
						}
					}
				}

			count = contents.Count;
			index = 0;
			// count is fixed before the loop, so DigestValue strings appended here are not scanned
			// again.
			for (; index < count; index++)
				{
				value = contents[index];
				if (PdfObject.IsType(value, 14))
					{
					value = value.Parent;
					if (PdfObject.IsType(value, 4))
						{
						dictionary = (PdfDictionary)value;
						PdfArray references = dictionary.GetArray("Reference", false);
						if (references != null)
							{
							for (int i = 0; i < references.GetCount(); i++)
								{
								value = references.GetResolved(i, true);
								if (PdfObject.IsType(value, 4))
									{
									dictionary = (PdfDictionary)value;
									value = dictionary.GetValue("DigestValue");
									if (PdfObject.IsType(value, 14))
										{
										contents.Add(value);
										}
									}
								}
							}
						}
					}
				}
			}

		// flatten field tree
		private void FlattenFieldTree(IList<PdfDictionary> fields)
			{
			List<PdfDictionary> pending = new List<PdfDictionary>();
			int index;
			for (index = 0; index < fields.Count; index++)
				{
				pending.Add(fields[index]);
				}

			fields.Clear();

			// Each kid is inserted right after its parent in sibling order, so the list grows in
			// pre-order. Dictionaries already in fields are skipped, which stops cycles in Kids.
			for (int position = 0; pending.Count > position; position++)
				{
				PdfDictionary node = pending[position];

				// add kids
				PdfObject kidsValue = node.ResolveValue("Kids", true);
				if (PdfObject.IsType(kidsValue, 1))
					{
					PdfArray kids = (PdfArray)kidsValue;
					// follow through the branch - add kids and move other elements
					for (index = 0; index < kids.GetCount(); index++)
						{
						PdfObject kid = kids.GetResolved(index, true);
						if (PdfObject.IsType(kid, 4) && !fields.Contains((PdfDictionary)kid))
							{
							// When there are fewer entries after the current position than the
							// kid's slot, the kid is appended instead, so the insert index never
							// runs past the end.
							if (index + 1 > pending.Count - position)
								{
								pending.Add((PdfDictionary)kid);
								}
							else
								{
								// insert in order to leave pre-order 
								pending.Insert(index + 1 + position, (PdfDictionary)kid);
								}
							}
						}
					}

				// add to elements table removing duplicates
				node = pending[position];
				if (!fields.Contains(node))
					{
					fields.Add(node);
					}
				}
			}

		// open internal
		private void LoadDocument(ByteStreamReader source, bool decrypt)
			{
			// set init state
			Document.Reset(true);

			// open core
			Document.SetSource(source);
			Document.ReadDocument();

			IsEncrypted = Document.IsEncrypted();
			// When encryption is found together with compressed objects, security is loaded before
			// InitObjects; otherwise InitObjects runs first.
			if (IsEncrypted && Document.HasCompressedObjects)
				{
				LoadSecurity(true);

				if (decrypt)
					{
					// Close runs before decryption, and signatures are read again from the
					// decrypted objects.
					Close();
					DecryptDocument();
					InitObjects();
					ReadSignatures();
					}
				}
			else
				{
				InitObjects();
				LoadSecurity(true);

				if (decrypt && IsEncrypted)
					{
					DecryptDocument();
					InitObjects();
					ReadSignatures();
					}
				}

			Reset2();
			}

		// Clear pending objects collection
		private void ClearPendingObjects()
			{
			pendingObjects.Clear();
			}

		// Clear page entries collection
		private void ClearAttachments()
			{
			Pages.Clear();
			}

		private void PrepareLoad()
			{
			}

		// Preload document cryptographic context
		private void LoadSecurity(bool prepare)
			{
			if (prepare)
				{
				PrepareLoad();
				}

			// try to preload encryption dictionary
			PdfDictionary encryptDictionary = Document.GetEncryptDictionary();
			if (encryptDictionary != null)
				{
				// encrypted
				IsEncrypted = true;
				InitSecurityHandler(encryptDictionary);
				}
			else
				{
				// not encrypted, read signatures
				ReadSignatures();
				}
			}

		// Create and set up the security handler from the encryption dictionary
		private void InitSecurityHandler(PdfDictionary encryptDictionary)
			{
			string filter = null;
			string subFilter = null;
			string streamFilter = null;
			string stringFilter = null;
			PdfDictionary cryptFilters = null;
			int version = 0;
			int length = 0;

			// Any parse error in the Encrypt dictionary is passed on to the caller, leaving the
			// handler unset.
			try
				{
				filter = encryptDictionary.GetStringValue("Filter", "", true);
				subFilter = encryptDictionary.GetStringValue("SubFilter", "", false);

				streamFilter = encryptDictionary.GetStringValue("StmF", "Identity", false);
				stringFilter = encryptDictionary.GetStringValue("StrF", "Identity", false);

				version = encryptDictionary.GetInteger("V", 0, false);
				// Length defaults to 40 bits, and version 1 always uses 40-bit keys.
				length = encryptDictionary.GetInteger("Length", 40, false);

				PdfObject filters = encryptDictionary.ResolveValue("CF", true);
				if (PdfObject.IsType(filters, 4))
					{
					cryptFilters = (PdfDictionary)filters;
					}
				else
					{
					cryptFilters = null;
					}
				}
			catch (EngineException)
				{
				throw;
				}

			// create the security handler
			if (securityHandler == null)
				{
				securityHandler = Context.FindChainCertificate(filter, subFilter, true, false);
				}

			if (securityHandler == null)
				throw new EngineException(891, "Invalid security handler.");

			// set the link back to document object
			securityHandler.Document = this;

			// set the security handler parameters
			securityHandler.ReadSecurityDictionary(encryptDictionary);
			securityHandler.ApplyDictionaryExtras(encryptDictionary);

			// Object streams are blocked while the handler reads, and the finally block always
			// unblocks them, even if reading throws.
			Document.ObjStreamsBlocked = true;
			try
				{
				securityHandler.PrepareForReading(Document);

				securityHandler.OnPrepareWriter(Document);
				}
			finally
				{
				Document.ObjStreamsBlocked = false;
				}

			// create the stream and string crypto
			if (cryptFilters != null)
				{
				securityHandler.ReadStreamAndStringFilters(cryptFilters, streamFilter, stringFilter);

				securityHandler.OnSetFilters(cryptFilters, streamFilter, stringFilter);
				}
			else
				{
				// set default values for encryption parameters
				securityHandler.StreamVersion = 1;
				securityHandler.StringVersion = 1;
				if (version == 1)
					{
					securityHandler.KeyBits = 40;
					securityHandler.MaxKeyBits = 40;
					}
				else
					{
					securityHandler.KeyBits = length;
					securityHandler.MaxKeyBits = length;
					}
				}
			}

		// Remove everything encrypted
		public void ClearDecryption()
			{
			if (!IncludeFieldNames)
				{
				throw new EngineException(891, "Document should be decrypted.");
				}

			// Mode 1 has already removed the Encrypt entry during decryption, so only the other
			// modes need the extra pass.
			if (decryptionMode != 1)
				{
				PrepareObjects(false, true, 0, false, null, true);
				RemoveEncryptionDictionary();
				}

			decryptionMode = 1;
			}

		// Decrypt document
		private void DecryptDocument()
			{
			if (!IsEncrypted)
				throw new EngineException(860, "The document is not encrypted.");
			if (IsSignatureUpdated)
				throw new EngineException(864, "Cannot modify document after signature update.");
			if (securityHandler == null)
				throw new EngineException(891, "Security handler not found.");

			// set ownership for document and all it items
			Document.SetSecurityHandler(this);

			if (decryptionMode == 1)
				{
				PrepareObjects(true, true, 0, false, null, true);
				}
			else
				{
				PrepareObjects(true, false, 0, false, null, true);
				Document.SetSecurityHandler(this);
				}

			// Mode 3 keeps the Encrypt dictionary so Save can encrypt again with the same
			// settings.
			if (decryptionMode != 3)
				{
				RemoveEncryptionDictionary();
				}

			IsEncrypted = false;
			IncludeFieldNames = true;

			// store initial count of objects
			PdfArray objectTable = GetObjectTable();
			// ObjectCount separates objects loaded at open from objects added later; Save uses it
			// as the start index when preparing objects for re-encryption.
			ObjectCount = objectTable.GetCount();
			}

		// Remove encryption dictionary
		private void RemoveEncryptionDictionary()
			{
			PdfObject encrypt = Document.Trailer.GetValue("Encrypt");
			if (encrypt != null)
				{
				Document.Trailer.RemoveKey("Encrypt");
				}

			// release referenced object
			if (PdfObject.IsType(encrypt, 12))
				{
				PdfIndirectObject target = ((PdfReference)encrypt).ResolveTarget();
				if (target != null)
					{
					target.ClearRefCount();
					}
				}
			}

		// Extract info
		private void InitObjects()
			{
			isLinearized = false;

			int index = 0;
			int count = Document.ObjectTable.GetCount();
			// The loop stops one short of the end, so index always points at a valid entry when
			// count is greater than 0.
			for (; index < count - 1; index++)
				{
				if (!PdfObject.IsType(Document.ObjectTable.Get(index), 3))
					{
					break;
					}
				}

			PdfObject value = null;
			if (index < count)
				{
				value = Document.ObjectTable.Get(index);
				if (PdfObject.IsType(value, 12))
					{
					value = ((PdfReference)value).GetResolvedValue();
					if (PdfObject.IsType(value, 4))
						{
						PdfDictionary linearization = (PdfDictionary)value;
						// Linearized counts only if it rounds to 1 and L, O, E, N and T are
						// present. H must be an array, or opening fails.
						if (PdfHelper.RoundToLong(linearization.GetReal("Linearized", 0, false)) == 1)
							{
							try
								{
								linearization.GetInteger("L", 0, true);
								linearization.GetInteger("O", 0, true);
								linearization.GetInteger("E", 0, true);
								linearization.GetInteger("N", 0, true);
								linearization.GetInteger("T", 0, true);
								linearization.GetInteger("P", 0, false);
								value = linearization.GetValue("H");
								}
							catch (EngineException)
								{
								throw new EngineException(881, "Invalid linearization dictionary.");
								}

							if (!PdfObject.IsType(value, 1))
								throw new EngineException(1022, "");

							isLinearized = true;
							}
						}
					}
				}

			// determine objects count
			value = Document.Trailer.GetValue("Size");
			if (PdfObject.IsType(value, 11))
				{
				// Size is one more than the highest object number; a larger object number actually
				// found in the document takes precedence.
				lastObjectNumber = ((PdfReal)value).GetInt() - 1;
				}
			else
				{
				lastObjectNumber = 0;
				}

			// compare size to max object number
			index = Document.GetMaxObjectNumber();
			if (index > lastObjectNumber)
				{
				lastObjectNumber = index;
				}

			ReadPages();

			ReadScripts();

			// Embedded files are not read while the document is still encrypted.
			if (!IsEncrypted)
				{
				ReadEmbeddedFiles();
				}
			}
		}
	}
