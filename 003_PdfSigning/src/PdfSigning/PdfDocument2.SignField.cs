/*
 * Fills in and writes PDF signatures. SignFieldAsync prepares a form node, then has the current
 * signature load its trailer and dictionary into it. SaveToStreamAsync works in one of two ways.
 * With externally made signature data, it writes that data into the reserved Contents placeholder
 * of a copied document. Otherwise it sets Document.WriteMode from the fields' dirty flags, runs
 * any needed full saves through a temporary stream, and then saves once per undirty field, marking
 * each field dirty.
 */
using System;
using System.Collections.Generic;

using App.Core;

namespace PdfSigning {
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
		async private System.Threading.Tasks.Task SignFieldAsync(ConfigNode form) {
			// Without a current signature nothing is loaded and the form is left untouched.
			if (currentSignature == null) {
				return;
			}
			await form.SetEnabledAsync(true);
			// The form is enabled and given a CR LF prefix before the signature loads its trailer
			// and then its dictionary into it.
			form.SetPrefix(SecurityProviderBase.CrLfBytes);
			await currentSignature.LoadTrailerAsync(form);
			await currentSignature.LoadDictionaryAsync(form);
		}

		/// <summary>
		/// isFinal and offset reach only ApplyOptionsAsync. source receives the finished bytes,
		/// possibly by way of a temporary stream when it cannot be written in one pass.
		/// </summary>
		async private System.Threading.Tasks.Task SaveToStreamAsync(bool isFinal, int offset, StreamAdapter source) {
			// A non-empty signatureData means a signature made elsewhere is inserted into a
			// document already laid out with a placeholder.
			if (signatureData != null && signatureData.Length > 0) {
				PdfSigner currentField = FindFieldForSubFilter();
				if (currentField == null) {
					throw new PdfException(816, "Cannot find remote signature.");
				}
				PdfSignatureHandler handler = (PdfSignatureHandler)currentField.GetHandler();
				CmsSignedMessage signer = new CmsSignedMessage();
				// For PKCS#1 the handler's stored CMS message is reused and only its raw signature
				// value is replaced. Otherwise signatureData must already be a whole CMS message.
				if (handler.GetSignatureFormat() == PadScheme.pkcs1) {
					byte[] contents = handler.GetContents();
					signer.DecodeContent(contents);
					signer.GetPrimarySignerInfo().Signature = signatureData;
				}
				else {
					signer.DecodeContent(signatureData);
				}
				if (handler.HasTimestampClient()) {
					await signer.AddSignatureTimestampAsync(handler.GetTimestampClient());
				}
				byte[] signatureBytes = signer.Encode();
				long byteOffset = currentField.Contents.offset;
				// The original source is copied in full first, so the placeholder can then be
				// overwritten in place at its recorded offset.
				await PdfUtil.CopyFromOffsetAsync(Document.Source, 0, source);
				byte[] placeholder = currentField.Contents.DecodeValue();
				// The placeholder's size is fixed in the saved file, so the encoded signature may
				// not be longer than it.
				if (signatureBytes.Length > placeholder.Length) {
					throw new PdfException(816, "Cannot update remote signature. Invalid signature length.");
				}
				// For example, an 8192-byte placeholder and a 6000-byte signature give the 6000
				// signature bytes followed by 2192 zero bytes.
				byte[] padded = new byte[placeholder.Length];
				Collections3.ArrayHelper.Fill(padded, (byte)0);
				System.Array.Copy(signatureBytes, 0, padded, 0, signatureBytes.Length);
				byte[] encoded = PdfString.EncodeBytes(padded, 1);
				WriteBytesAt(source, byteOffset, encoded);
			}
			else {
				// Bit 0x4 of Version turns on hybrid cross-reference output.
				if ((Version & 0x00000004) != 0) {
					Document.IsHybridXRef = true;
				}
				// An already signed document only gets its signature contents written, with no new
				// save.
				if (Signed) {
					WriteSignatureContents(source);
					return;
				}
				bool needsDecrypt = false;
				bool hasUnsignedFields = false;
				bool hasClonedDocument = false;
				StreamAdapter clonedDocument = null;
				bool anySigned = false;
				int fieldIndex;
				// With no signature fields and no removed signatures, WriteMode is set to 1 and the
				// trailer's Prev entry is removed below.
				if (signatureFields.Count <= 0 && removedSignatures.Count <= 0) {
					Document.WriteMode = 1;
				}
				else {
					PdfSigner firstField = null;
					fieldIndex = 0;
					// Finds whether any field is dirty. firstField is the field at index 0
					// whenever the list is non-empty.
					while (fieldIndex < signatureFields.Count) {
						PdfSigner field = signatureFields[fieldIndex];
						if (fieldIndex == 0) {
							firstField = field;
						}
						if (field.IsDirty) {
							anySigned = true;
							break;
						}
						fieldIndex++;
					}
					// Any dirty field selects write mode 0, otherwise mode 1.
					if (anySigned) {
						Document.WriteMode = 0;
					}
					else {
						Document.WriteMode = 1;
					}
					fieldIndex = 0;
					while (fieldIndex < signatureFields.Count) {
						if (signatureFields[fieldIndex].IsDirty == false) {
							hasUnsignedFields = true;
							break;
						}
						fieldIndex++;
					}
					// When signatureFields is empty and only removed signatures exist,
					// hasUnsignedFields stays false, so the null firstField is never read.
					if (hasUnsignedFields && firstField.SignatureMode == 1) {
						if (await ApplySignaturesAsync() == false) {
							throw new PdfException(883, "Unsupported document format.");
						}
						await CommitAsync2();
					}
					// Without pending changes, mode 0 is forced even when no field was dirty.
					if (!hasChanges && signatureFields.Count > 0) {
						Document.WriteMode = 0;
					}
				}
				bool needsSave = await ValidateSignaturesAsync();
				if (Document.WriteMode == 1) {
					await Document.Trailer.RemoveAsync("Prev");
					// With nothing to sign or remove, the document is saved straight to source and
					// the rest is skipped.
					if (signatureFields.Count == 0 && removedSignatures.Count == 0) {
						await Document.SaveToAsync(source);
						return;
					}
				}
				needsDecrypt = false;
				// Decryption is needed only for an opened document with an undirty field, or one
				// using decryption mode 3. Any other mode then fails with error 876.
				if (Opened) {
					fieldIndex = 0;
					while (fieldIndex < signatureFields.Count) {
						if (signatureFields[fieldIndex].IsDirty == false) {
							needsDecrypt = true;
							break;
						}
						fieldIndex++;
					}
					if (needsDecrypt == false && DecryptionMode == 3) {
						needsDecrypt = true;
					}
				}
				if (needsDecrypt) {
					if (DecryptionMode != 3) {
						throw new PdfException(876, "Invalid decryption mode.");
					}
					await ExportFieldsAsync(true, false, 0, false, null, false);
					await ExportFieldsAsync(false, true, revision, true, null, false);
				}
				// The temporary stream is opened at most once here and is reused by the second
				// save and the per-field loop.
				if (Document.WriteMode == 0 && (needsSave || Modified)) {
					if (hasClonedDocument == false) {
						clonedDocument = OpenTempStream();
						hasClonedDocument = true;
					}
					await Document.SaveToAsync(clonedDocument);
					await WriteStreamAsync(clonedDocument, needsDecrypt);
				}
				bool firstSigned = false;
				if (signatureFields.Count > 0) {
					firstSigned = signatureFields[0].IsDirty;
				}
				// A second full save runs with WriteMode set to 1 and Prev removed, except when the
				// document has no changes and was never opened, or when it needs decrypting, and
				// in either case UsesXRefStreams is set and the first field is not dirty.
				if (Document.WriteMode == 0 && !(((hasChanges == false && Opened == false) || needsDecrypt) && (!Document.UsesXRefStreams || firstSigned))) {
					if (needsDecrypt) {
						Document._ds(null);
					}
					Document.WriteMode = 1;
					await Document.Trailer.RemoveAsync("Prev");
					if (hasClonedDocument == false) {
						clonedDocument = OpenTempStream();
						hasClonedDocument = true;
					}
					await Document.SaveToAsync(clonedDocument);
					await WriteStreamAsync(clonedDocument, needsDecrypt);
				}
				await CheckReadyAsync();
				bool finished = false;
				System.Collections.Generic.List<PdfSigner> unsignedFields = new System.Collections.Generic.List<PdfSigner>();
				System.Collections.Generic.List<PdfObject> formObjects = new System.Collections.Generic.List<PdfObject>();
				fieldIndex = 0;
				// Undirty fields are collected first, because the loop below sets IsDirty on each
				// one it saves.
				while (fieldIndex < signatureFields.Count) {
					PdfSigner field = signatureFields[fieldIndex];
					if (field.IsDirty == false) {
						unsignedFields.Add(field);
					}
					fieldIndex++;
				}
				fieldIndex = 0;
				while (fieldIndex < unsignedFields.Count) {
					PdfSigner currentField = unsignedFields[fieldIndex];
					if (hasUnsignedFields) {
						PdfArray documentRoot = GetDocumentRoot();
						int pageNumber = documentRoot.Count2();
						if (hasChanges || needsDecrypt) {
							PdfObject rootObject = await Document.Trailer.ResolveValueAsync("Root", true);
							if (rootObject != null) {
								// formObjects is filled only once: Root, then AcroForm when it is
								// of type 4, then Fields when that is of type 1. The same list is
								// passed to every later export.
								if (formObjects.Count == 0) {
									formObjects.Add(rootObject);
									if (PdfObject.IsType(rootObject, 4)) {
										PdfObject acroForm = await ((ConfigNode)rootObject).ResolveValueAsync("AcroForm", true);
										if (PdfObject.IsType(acroForm, 4)) {
											formObjects.Add(acroForm);
											PdfObject fields;
											fields = await ((ConfigNode)acroForm).ResolveValueAsync("Fields", true);
											if (PdfObject.IsType(fields, 1)) {
												formObjects.Add(fields);
											}
										}
									}
								}
								await ExportFieldsAsync(true, true, pageNumber, false, formObjects, true);
							}
						}
						await ApplyOptionsAsync(anySigned, isFinal, offset);
						if (hasChanges || needsDecrypt) {
							await ExportFieldsAsync(true, true, pageNumber, needsDecrypt, formObjects, false);
						}
					}
					// Every field except the last is followed by WriteStreamAsync on its target.
					bool hasMoreFields = fieldIndex < unsignedFields.Count - 1;
					bool needsTempStream = false;
					try {
						// A temporary stream is needed when source cannot seek, is not at position
						// 0, or more fields follow. Any exception thrown while probing source also
						// counts as needing one.
						needsTempStream = !hasClonedDocument && (!source.CanSeek() || hasMoreFields || source.GetPosition() != 0);
					}
					catch (System.Exception) {
						needsTempStream = true;
					}
					if (needsTempStream) {
						clonedDocument = OpenTempStream();
						hasClonedDocument = true;
					}
					StreamAdapter targetDocument = null;
					if (hasClonedDocument) {
						targetDocument = clonedDocument;
					}
					else {
						targetDocument = source;
					}
					await Document.SaveToAsync(targetDocument);
					finished = true;
					if (hasUnsignedFields) {
						await ReadStreamAsync(targetDocument, anySigned);
					}
					// Marking the field dirty after its save means it is treated as signed by
					// anything checking IsDirty afterwards.
					currentField.IsDirty = true;
					if (hasMoreFields) {
						await WriteStreamAsync(targetDocument, false);
					}
					currentField = null;
					targetDocument = null;
					++fieldIndex;
				}
				// Buffered output is copied to source from offset 0. If no save ran at all, the
				// document is saved directly.
				if (hasClonedDocument) {
					await PdfUtil.CopyBytesAsync(clonedDocument, 0, source);
					await clonedDocument.FlushAsync();
				}
				else if (!finished) {
					await Document.SaveToAsync(source);
				}
			}
		}
	}
}
