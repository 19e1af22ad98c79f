/*
 * Finds the document catalog and its signature fields, copies the document into a temporary file
 * or memory buffer, re-reads it, and writes signature data into the copy in place. WriteDocument
 * copies the source and re-parses it. ReloadSignatures then points the field and signature records
 * at the newly parsed dictionaries. When WriteDocument's prepare flag is set, PrepareObjects runs
 * twice, once with decrypt true and once with it false. InsertSignature then overwrites
 * fixed-length slots for digest references, the byte range and Contents, hashing every byte
 * outside the Contents window. Long loops report progress through IsActive in three bands, 0-45,
 * 45-84 and 84-100, and throw the interruption error when it returns false.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning2
{
    internal partial class AcroFormSigner : CloneableBase, IDigestPipeline
    {
        /// <summary>
        /// Maps an incoming revision number to an internal code: 3 stays 3, 2 becomes 1, and every
        /// other value, including 0, 1 and anything above 3, gives 0.
        /// </summary>
        private static int MapRevision(int revision)
        {
            if (revision == 3)
            {
                return 3;
            }
            if (revision == 2)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Appends candidate signature fields to the caller's list without clearing it. Pages come
        /// from the Pages collection when it has entries, otherwise from walking the catalog's page
        /// tree. Each annotation on each page is then checked.
        /// </summary>
        private void CollectSignatureFields(IList<PdfDictionary> fields)
        {
            PdfDictionary catalog = GetCatalog();
            PdfObject pagesRoot = null;
            if (catalog != null)
            {
                pagesRoot = catalog.ResolveValue("Pages", true);
            }
            // Nothing is collected unless the catalog has a Pages value that resolves to type 4,
            // which is then cast to PdfDictionary; a missing catalog leaves pagesRoot null and
            // fails this test.
            if (PdfObject.IsType(pagesRoot, 4))
            {
                IList<PdfDictionary> pageList = new List<PdfDictionary>();
                int pageCount = Pages.Count;
                // Already loaded Pages entries take priority; the tree under the catalog's Pages
                // dictionary is flattened only when that collection is empty.
                if (pageCount > 0)
                {
                    for (int i = 0; i < pageCount; i++)
                    {
                        AnnotationRef pageRef = Pages[i];
                        pageList.Add(pageRef.Dictionary);
                    }
                }
                else
                {
                    SecurityHandler.FlattenPageTree((PdfDictionary) pagesRoot, pageList);
                }
                for (int i = 0; i < pageList.Count; i++)
                {
                    PdfDictionary page = pageList[i];
                    IList<PdfDictionary> annotations = new List<PdfDictionary>();
                    SecurityHandler.CollectAnnotations(page, annotations);
                    for (int j = 0; j < annotations.Count; j++)
                    {
                        PdfDictionary annotation = annotations[j];
                        PdfObject value = annotation.GetValue("Kids");
                        if (value != null)
                        {
                            // An annotation with Kids adds the annotation itself; the Kids are
                            // expanded later.
                            fields.Add(annotation);
                        }
                        else
                        {
                            // Without Kids, an annotation is kept only when FT is a name object
                            // equal to "Sig"; a missing FT, or an FT of any other type, drops it.
                            value = annotation.GetValue("FT");
                            if (PdfObject.IsType(value, 9) && StringHelper.AreEqual(((PdfName) value).GetName(), "Sig"))
                            {
                                fields.Add(annotation);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the caller's list as root followed by all of its Kids descendants in
        /// depth-first pre-order. Example: root R has kids A and B, and A has kid C. The list goes
        /// [R], then [R,A,B], then [R,A,C,B]. Because the loop bound re-reads fields.Count,
        /// inserted kids are visited too.
        /// </summary>
        private void CollectKidFields(PdfDictionary root, IList<PdfDictionary> fields)
        {
            // Earlier contents are discarded, so the list holds only this root's tree afterwards.
            fields.Clear();
            fields.Add(root);
            for (int i = 0; i < fields.Count; i++)
            {
                PdfObject kids = fields[i].ResolveValue("Kids", true);
                if (PdfObject.IsType(kids, 1))
                {
                    int insertAt = i + 1;
                    for (int j = 0; j < ((PdfArray) kids).GetCount(); j++)
                    {
                        PdfObject kid = ((PdfArray) kids).GetResolved(j, true);
                        if (PdfObject.IsType(kid, 4) && !fields.Contains((PdfDictionary) kid))
                        {
                            // Kids are inserted one after another right after their parent so
                            // the list stays in depth-first order; a skipped kid takes no slot.
                            // Contains skips fields already seen, which stops cycles.
                            fields.Insert(insertAt++, (PdfDictionary) kid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the catalog's Requirements array, or null when there is no catalog or no
        /// Requirements entry. A value that does not end up as an array throws error 880.
        /// </summary>
        private PdfArray GetRequirements()
        {
            PdfDictionary catalog = GetCatalog();
            if (catalog != null)
            {
                PdfObject requirements = catalog.GetValue("Requirements");
                if (requirements != null)
                {
                    // Follows chains of references of any length until the value is no longer a
                    // reference.
                    for (; PdfObject.IsType(requirements, 12); requirements = ((PdfReference) requirements).GetResolvedValue())
                    {
                    }
                    if (PdfObject.IsType(requirements, 1))
                    {
                        return (PdfArray) requirements;
                    }
                    throw new EngineException(880, "Invalid document. Invalid requirements dictionary.");
                }
            }
            return null;
        }

        /// <summary>
        /// Reads Root from the trailer, following references until a non-reference is reached.
        /// Returns null only when Root is absent; a Root that is not a dictionary throws error 877.
        /// Most lookups in this file go through this method.
        /// </summary>
        public PdfDictionary GetCatalog()
        {
            PdfObject root = Document.Trailer.GetValue("Root");
            if (root != null)
            {
                for (; PdfObject.IsType(root, 12); root = ((PdfReference) root).GetResolvedValue())
                {
                }
                if (PdfObject.IsType(root, 4))
                {
                    return (PdfDictionary) root;
                }
                throw new EngineException(877, "Invalid document. Bad document catalog.");
            }
            return null;
        }

        /// <summary>
        /// Same resolution as GetCatalog, but for the trailer's Info entry; a non-dictionary value
        /// throws error 879 instead of returning null.
        /// </summary>
        public PdfDictionary GetInfoDictionary()
        {
            PdfObject info = Document.Trailer.GetValue("Info");
            if (info != null)
            {
                for (; PdfObject.IsType(info, 12); info = ((PdfReference) info).GetResolvedValue())
                {
                }
                if (PdfObject.IsType(info, 4))
                {
                    return (PdfDictionary) info;
                }
                throw new EngineException(879, "Invalid document. Bad information dictionary.");
            }
            return null;
        }

        /// <summary>
        /// Returns null when the document has no catalog; otherwise the result is whatever
        /// GetDictionary returns for "Names" with a false flag.
        /// </summary>
        private PdfDictionary GetNamesDictionary()
        {
            PdfDictionary catalog = GetCatalog();
            if (catalog != null)
            {
                return catalog.GetDictionary("Names", false);
            }
            return null;
        }

        private PdfArray GetObjectTable()
        {
            return Document.ObjectTable;
        }

        /// <summary>
        /// Gathers every object reachable from the object table from startIndex onward, plus any
        /// extra objects and, with includeShared, objects referenced exactly once. It expands them
        /// into the types selected by the flags and sends each type 13 or 14 result through the
        /// security handler. With decrypt set, it calls AttachIntegrityHandler and clears the
        /// document's security handler. Otherwise it calls DecryptObject.
        /// </summary>
        private void PrepareObjects(Boolean includeStrings, Boolean includeStreams, int startIndex, Boolean includeShared, IList<PdfObject> extraObjects, Boolean decrypt)
        {
            IList<PdfObject> objects = new List<PdfObject>();
            IList<PdfObject> targets = new List<PdfObject>();
            int index = startIndex;
            PdfArray table = GetObjectTable();
            int count = table.GetCount();
            PdfObject item = null;
            // Only entries that are references and resolve to a non-null value are gathered; other
            // table entries are skipped. When startIndex equals count, the loop body never runs,
            // so the division below cannot divide by zero.
            for (; index < count; index++)
            {
                item = table.Get(index);
                if (PdfObject.IsType(item, 12))
                {
                    item = ((PdfReference) item).ResolveValue(true);
                    if (item != null)
                    {
                        objects.Add(item);
                    }
                }
                // Maps this loop onto progress 0-45. Example: count 200 and startIndex 0 give (100
                // * 45) / 200 = 22 at index 100.
                if (!IsActive((index * 45) / (count - startIndex)))
                {
                    throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                }
            }
            // Extra objects are dereferenced one level with GetResolvedValue and added only if not
            // already present, so duplicates are not queued twice.
            if (extraObjects != null)
            {
                count = extraObjects.Count;
                index = 0;
                for (; index < count; index++)
                {
                    item = extraObjects[index];
                    if (PdfObject.IsType(item, 12))
                    {
                        item = ((PdfReference) item).GetResolvedValue();
                    }
                    if (!objects.Contains(item))
                    {
                        objects.Add(item);
                    }
                }
            }
            // Adds the values of indirect objects whose target reports a single reference,
            // skipping those already in the list.
            if (includeShared)
            {
                ReferenceTable referenceTable = Document.ObjectTable;
                count = referenceTable.GetCount();
                index = 0;
                for (; index < count; index++)
                {
                    item = referenceTable.Get(index);
                    if (PdfObject.IsType(item, 12))
                    {
                        PdfIndirectObject target = ((PdfReference) item).ResolveTarget();
                        if (target != null && target.HasSingleReference())
                        {
                            item = target.GetValue();
                            if (!objects.Contains(item))
                            {
                                objects.Add(item);
                            }
                        }
                    }
                }
            }
            // Fills targets with the strings and/or streams reachable from the gathered objects,
            // depending on the two include flags.
            ExpandObjectList(objects, targets, includeStrings, includeStreams);
            // Targets reached through objects whose cross-reference entry lies in an object stream
            // are dropped before the handler step below runs.
            if (decrypt)
            {
                count = table.GetCount();
                index = 0;
                for (; index < count; index++)
                {
                    item = table.Get(index);
                    if (PdfObject.IsType(item, 12))
                    {
                        PdfReference reference = (PdfReference) item;
                        PdfIndirectObject target = reference.ResolveTarget();
                        if (target != null)
                        {
                            ListEntry entry = Document.FindXRefEntry(reference.GetObjectNumber(), reference.GetGeneration());
                            if (entry != null && entry.IsInObjectStream())
                            {
                                // Objects whose cross-reference entry lies in an object stream are
                                // removed together with their whole subtree so they are not
                                // processed again.
                                RemoveObjectTree(targets, target.GetValue());
                            }
                        }
                    }
                }
                // The document's security handler is cleared at this point. WriteDocument sets it
                // again after this call.
                Document.SetSecurityHandler(null);
            }
            // Objects of any other type in targets are skipped silently and report no progress.
            count = targets.Count;
            index = 0;
            for (; index < count; index++)
            {
                item = targets[index];
                // count is at least 1 inside this loop, so the progress division is defined.
                if (PdfObject.IsType(item, 13) || PdfObject.IsType(item, 14))
                {
                    if (decrypt)
                    {
                        AttachIntegrityHandler(item);
                    }
                    else
                    {
                        DecryptObject(item);
                    }
                    // Maps this loop onto progress 84-100. Example: count 50 and index 25 give 84
                    // + (16 * 25) / 50 = 92.
                    if (!IsActive(84 + ((16 * index) / count)))
                    {
                        throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first expansion: the queue is read from position onward while dictionary,
        /// stream-dictionary and array members are appended to its end. Strings and streams that
        /// match the flags are added to targets once each.
        /// </summary>
        private void ExpandObjectList(IList<PdfObject> queue, IList<PdfObject> targets, Boolean includeStrings, Boolean includeStreams)
        {
            PdfObject item = null;
            int lastProgress = 0;
            int position = 0;
            PdfDictionary dictionary = null;
            while (queue.Count > position)
            {
                item = queue[position];
                int progress;
                // A type 14 item is collected only when includeStrings is set. Otherwise it falls
                // through the type checks below, none of which match it, so it is simply skipped.
                if (includeStrings && PdfObject.IsType(item, 14) && !targets.Contains(item))
                {
                    targets.Add(item);
                }
                else
                {
                    if (PdfObject.IsType(item, 13))
                    {
                        if (includeStreams && !targets.Contains(item))
                        {
                            targets.Add(item);
                        }
                        // A stream's dictionary entries are always queued, whether or not the
                        // stream itself was added to targets.
                        dictionary = ((PdfStream) item).GetDictionary();
                        for (int i = 0; i < dictionary.GetCount(); i++)
                        {
                            queue.Add(dictionary.GetObjectAt(i));
                        }
                    }
                    else
                    {
                        if (PdfObject.IsType(item, 4))
                        {
                            dictionary = (PdfDictionary) item;
                            for (int i = 0; i < dictionary.GetCount(); i++)
                            {
                                queue.Add(dictionary.GetObjectAt(i));
                            }
                        }
                        else
                        {
                            if (PdfObject.IsType(item, 1))
                            {
                                for (int i = 0; i < ((PdfArray) item).GetCount(); i++)
                                {
                                    queue.Add(((PdfArray) item).Get(i));
                                }
                            }
                        }
                    }
                }
                position++;
                // The queue can grow faster than position advances, so the raw ratio may fall.
                // Example: 10 of 20 gives 50. If the queue then grows to 40, 11 of 40 gives 27,
                // which is raised back to 50 so reported progress never goes backwards.
                progress = (int)((position * 100L) / queue.Count);
                if (progress < lastProgress)
                {
                    progress = lastProgress;
                }
                lastProgress = progress;
                // Scales the 0-100 value into the 45-84 band. Example: 50 becomes 45 + 1950 / 100
                // = 64.
                if (!IsActive(45 + ((progress * 39) / 100)))
                {
                    throw new EngineException(PdfConstants.InterruptedErrorCode, "Operation was interrupted by user.");
                }
            }
        }

        /// <summary>
        /// Removes root, and everything nested under it through dictionaries, stream dictionaries
        /// and arrays, from the list.
        /// </summary>
        private void RemoveObjectTree(IList<PdfObject> objects, PdfObject root)
        {
            PdfDictionary dictionary = null;
            // Only the first occurrence is removed. The recursion into children still happens when
            // root itself was not in the list.
            int index = objects.IndexOf(root);
            if (index >= 0)
            {
                objects.RemoveAt(index);
            }
            if (PdfObject.IsType(root, 13))
            {
                dictionary = ((PdfStream) root).GetDictionary();
                for (int i = 0; i < dictionary.GetCount(); i++)
                {
                    RemoveObjectTree(objects, dictionary.GetObjectAt(i));
                }
                return;
            }
            if (PdfObject.IsType(root, 4))
            {
                dictionary = (PdfDictionary) root;
                for (int i = 0; i < dictionary.GetCount(); i++)
                {
                    RemoveObjectTree(objects, dictionary.GetObjectAt(i));
                }
                return;
            }
            if (PdfObject.IsType(root, 1))
            {
                PdfArray array = (PdfArray) root;
                for (int i = 0; i < array.GetCount(); i++)
                {
                    RemoveObjectTree(objects, array.Get(i));
                }
            }
        }

        /// <summary>
        /// Passes a type 13 or 14 object to securityHandler.DecryptObject. A null securityHandler,
        /// or an object of any other type, throws error 868.
        /// </summary>
        public void AttachIntegrityHandler(PdfObject obj)
        {
            if (securityHandler != null)
            {
                if (PdfObject.IsType(obj, 13) || PdfObject.IsType(obj, 14))
                {
                    securityHandler.DecryptObject(obj);
                    PdfObject parent = obj.GetParent();
                    // The owning indirect object's reference count is incremented only when
                    // decryptionMode is not 3.
                    if (PdfObject.IsType(parent, 8) && decryptionMode != 3)
                    {
                        ((PdfIndirectObject) parent).IncrementRefCount();
                    }
                    return;
                }
            }
            throw new EngineException(868, "Cannot decrypt object.");
        }

        /// <summary>
        /// Produces signature bytes for data using the handler of the first signature that is
        /// neither sealed nor encrypted.
        /// </summary>
        public byte[] ComputePageDigest(Certificate2 certificate, byte[] data, String algorithm, Boolean detached)
        {
            SecurityHandler handler = null;
            // Later qualifying signatures are ignored. If none qualifies, handler stays null.
            for (int i = 0; i < signatures.Count; i++)
            {
                PdfSignature signature = signatures[i];
                if (!signature.IsSealed && !signature.IsEncrypted)
                {
                    handler = signature.GetSecurityHandler();
                    break;
                }
            }
            // For a handler of kind 6 that requests PKCS#1 format, no signing happens here. A copy
            // of data is kept in originalData, and CharClassTable.EmptyBytes is returned.
            if (SecurityHandler.IsSameHandler(handler, 6) && ((PdfSignatureHandler) handler).GetRequestedFormat() == SignatureFormat.Pkcs1)
            {
                originalData = StringHelper.CloneBytes(data);
                return CharClassTable.EmptyBytes;
            }
            try
            {
                // Engine errors from signing are rethrown as error 831, with the original message
                // appended.
                return SignatureHelper.SignDataWithOptions(certificate, data, algorithm, detached, true, 1);
            }
            catch (EngineException ex)
            {
                throw new EngineException(831, "Unable to sign data: " + EngineException.GetMessage(ex));
            }
        }

        /// <summary>
        /// Stores a copy of the given bytes so that later changes to the caller's array do not
        /// affect originalData.
        /// </summary>
        public void UpdateDigest(byte[] digest)
        {
            originalData = StringHelper.CloneBytes(digest);
        }

        /// <summary>
        /// Flushes the document's current source only after WriteDocument has opened output. Any
        /// exception from Flush is swallowed.
        /// </summary>
        private void CloseOutputFile()
        {
            if (outputOpened)
            {
                ByteStreamReader source = Document.GetSource();
                if (source != null)
                {
                    try
                    {
                        source.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Flushes output, then deletes both temporary files. Clearing the fields makes the next
        /// OpenInputStream or WriteDocument call create fresh files instead of reusing deleted
        /// ones.
        /// </summary>
        private void ReleaseTempFiles()
        {
            CloseOutputFile();
            if (stagingFile != null)
            {
                DeleteTempFile(stagingFile);
                stagingFile = null;
            }
            if (backupFile != null)
            {
                DeleteTempFile(backupFile);
                backupFile = null;
            }
            outputOpened = false;
        }

        /// <summary>
        /// Delete failures are ignored, so cleanup continues with the remaining file.
        /// </summary>
        private void DeleteTempFile(App.CertificateStorage.TempFile file)
        {
            if (file != null)
            {
                try
                {
                    file.Delete();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The given path is wrapped as the directory argument for CreateTemp. An IOException
        /// becomes error 813.
        /// </summary>
        private static App.CertificateStorage.TempFile CreateTempFile(String path)
        {
            App.CertificateStorage.TempFile directory = new App.CertificateStorage.TempFile(path);
            try
            {
                return App.CertificateStorage.TempFile.CreateTemp("ipwpdf", ".tmp", directory);
            }
            catch (System.IO.IOException ex)
            {
                throw new EngineException(813, "Failed to create temporary file. " + EngineException.GetMessage(ex));
            }
        }

        /// <summary>
        /// With a non-empty FilePath, the input stream is backed by a temporary file that is
        /// created on first use and reused by later calls. Otherwise the stream is in memory.
        /// </summary>
        private ByteStreamAdapter OpenInputStream()
        {
            if (FilePath.Length > 0)
            {
                if (backupFile == null)
                {
                    backupFile = CreateTempFile(FilePath);
                }
                return ByteStreamAdapter.FromFile(backupFile.GetPath(), false);
            }
            return ByteStreamAdapter.CreateInMemory();
        }

        /// <summary>
        /// Copies source from its start into new output, either a temporary file or a byte buffer,
        /// then makes that output the document source and re-parses it. With prepare set, it also
        /// runs the security preparation passes.
        /// </summary>
        private void WriteDocument(ByteStreamAdapter source, Boolean prepare)
        {
            source.SetPosition(0L);
            byte[] chunk = new byte[8192];
            // Any earlier output is flushed before outputFile is replaced.
            CloseOutputFile();
            int read;
            // The temporary staging file is created once and reused. It is reopened read-write
            // after the copy, so InsertSignature-style in-place writes can go to it.
            if (FilePath.Length > 0)
            {
                if (stagingFile == null)
                {
                    stagingFile = CreateTempFile(FilePath);
                }
                ByteStreamAdapter staging = ByteStreamAdapter.FromFile(stagingFile.GetPath(), false);
                PdfHelper.CopyFromPosition(source, 0, staging);
                staging.Flush();
                staging.Close();
                outputFile = ByteStreamReader.FromFile(stagingFile.GetPath(), "rw");
            }
            else
            {
                // In-memory path: reads 8192-byte chunks until Read returns a negative count, then
                // wraps the collected bytes.
                ByteBuffer buffer = new ByteBuffer();
                while (true)
                {
                    read = source.Read(chunk, 0, chunk.Length);
                    if (read < 0)
                    {
                        break;
                    }
                    buffer.Append(chunk, 0, read);
                }
                outputFile = ByteStreamReader.FromBytes(buffer.ToArray(), 0, buffer.GetLength());
            }
            // The flag must be set before the next CloseOutputFile or ReleaseTempFiles call, or
            // the new output would not be flushed.
            outputOpened = true;
            Document.SetSource(outputFile);
            Document.Reset(false);
            Document.ReadDocument();
            Document.WriteMode = 0;
            // For a document that reports itself as encrypted, signatures are not reloaded here.
            // With prepare set, the second reload below still runs.
            if (!Document.IsEncrypted())
            {
                ReloadSignatures();
            }
            // The first PrepareObjects pass uses decrypt true and ends by clearing the document's
            // security handler. The handler is therefore set again before the table count is taken
            // and the second pass, with decrypt false, runs.
            if (prepare)
            {
                LoadSecurity(false);
                Document.SetSecurityHandler(this);
                PrepareObjects(true, false, 0, false, null, true);
                // Without this second assignment, the document would have no security handler when
                // ObjectCount is read and signatures are reloaded.
                Document.SetSecurityHandler(this);
                PdfArray table = GetObjectTable();
                ObjectCount = table.GetCount();
                ReloadSignatures();
                PrepareObjects(true, false, 0, false, null, false);
            }
        }

        /// <summary>
        /// Re-links field and signature records to the dictionaries of the newly parsed document,
        /// looking each one up by its owner's object number and generation.
        /// </summary>
        private void ReloadSignatures()
        {
            // pendingNames is copied out before InitObjects and restored afterwards, so its
            // contents survive whatever InitObjects does to the list.
            IList<String> savedNames = new List<String>();
            StringHelper.AddAll<String>(savedNames, pendingNames);
            InitObjects();
            pendingNames.Clear();
            StringHelper.AddAll<String>(pendingNames, savedNames);
            int fieldCount;
            {
                // Only field dictionaries owned by an indirect object (type 8) are looked up
                // again; others keep their current dictionary.
                fieldCount = signatureFields.Count;
                int i = 0;
                for (; i < fieldCount; i++)
                {
                    CertificateDetails field = signatureFields[i];
                    if (field.Dictionary != null && PdfObject.IsType(field.Dictionary.Parent, 8))
                    {
                        PdfIndirectObject owner = (PdfIndirectObject) field.Dictionary.Parent;
                        // If the object number no longer yields a reference, error 872 is thrown.
                        // If it resolves to a non-dictionary, the field's dictionary becomes null.
                        PdfObject reloaded = Document.GetObject(owner.ObjectNumber, owner.Generation);
                        if (!PdfObject.IsType(reloaded, 12))
                        {
                            throw new EngineException(872, "Failed to reload signature.");
                        }
                        PdfObject value = ((PdfReference) reloaded).ResolveValue(true);
                        if (PdfObject.IsType(value, 4))
                        {
                            field.Dictionary = (PdfDictionary) value;
                        }
                        else
                        {
                            field.Dictionary = null;
                        }
                    }
                }
            }
            {
                // The same re-linking is applied to each signature's SignatureDictionary, with the
                // same error and null rules.
                int signatureCount = signatures.Count;
                int i = 0;
                for (; i < signatureCount; i++)
                {
                    PdfSignature signature = signatures[i];
                    if (signature.SignatureDictionary != null)
                    {
                        PdfDictionary dictionary = signature.SignatureDictionary;
                        if (PdfObject.IsType(dictionary.Parent, 8))
                        {
                            PdfIndirectObject owner = (PdfIndirectObject) dictionary.Parent;
                            PdfObject reloaded = Document.GetObject(owner.ObjectNumber, owner.Generation);
                            if (!PdfObject.IsType(reloaded, 12))
                            {
                                throw new EngineException(872, "Failed to reload signature.");
                            }
                            PdfObject value = ((PdfReference) reloaded).ResolveValue(true);
                            if (PdfObject.IsType(value, 4))
                            {
                                signature.SignatureDictionary = (PdfDictionary) value;
                            }
                            else
                            {
                                signature.SignatureDictionary = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes a type 13 or 14 object to securityHandler.EncryptObject and always increments the
        /// owning indirect object's reference count. Unlike AttachIntegrityHandler, decryptionMode
        /// is not checked. A null handler or another object type throws error 868.
        /// </summary>
        private void DecryptObject(PdfObject obj)
        {
            if (securityHandler != null)
            {
                if (PdfObject.IsType(obj, 13) || PdfObject.IsType(obj, 14))
                {
                    securityHandler.EncryptObject(obj);
                    PdfObject parent = obj.GetParent();
                    if (PdfObject.IsType(parent, 8))
                    {
                        ((PdfIndirectObject) parent).IncrementRefCount();
                    }
                    return;
                }
            }
            throw new EngineException(868, "Cannot decrypt object.");
        }

        /// <summary>
        /// Patches the first signature that is neither sealed nor encrypted directly in output:
        /// digest references, then ByteRange, then Contents. The method returns after that one
        /// signature.
        /// </summary>
        private void InsertSignature(ByteStreamAdapter output, Boolean appendMode)
        {
            int digestLength = 0;
            ByteBuffer digest = new ByteBuffer();
            ByteBuffer buffer = new ByteBuffer();
            long offset = 0L;
            for (int i = 0; i < signatures.Count; i++)
            {
                PdfSignature signature = signatures[i];
                // Such a signature with no security handler throws error 891 before anything is
                // written.
                if (!signature.IsSealed && !signature.IsEncrypted)
                {
                    if (signature.GetSecurityHandler() == null)
                    {
                        throw new EngineException(891, "Security handler is not assigned.");
                    }
                    long contentsLength;
                    long rangeOffset;
                    long rangeLength;
                    long start1;
                    long length1;
                    long start2;
                    long length2;
                    SecurityHandler handler;
                    int windowLength;
                    byte[] encoded;
                    // Reference digests are written only for signature kinds 0 and 1, and only
                    // when V holds a Reference array with one or two entries.
                    if (signature.SignatureKind == 1 || signature.SignatureKind == 0)
                    {
                        PdfDictionary value = signature.SignatureDictionary.GetDictionary("V", false);
                        if (value != null)
                        {
                            PdfArray references = value.GetArray("Reference", false);
                            if (references != null)
                            {
                                // Array lengths other than 1 or 2 skip the whole reference step
                                // without an error.
                                if (references.GetCount() == 2 || references.GetCount() == 1)
                                {
                                    for (int j = 0; j < references.GetCount(); j++)
                                    {
                                        SignatureDictionaryReference reference = new SignatureDictionaryReference();
                                        PdfObject entry = references.GetResolved(j, true);
                                        if (PdfObject.IsType(entry, 4))
                                        {
                                            PdfDictionary referenceDictionary = (PdfDictionary) entry;
                                            reference.FromDictionary(referenceDictionary);
                                            // For these two cases, the digest is replaced by a
                                            // single fixed byte instead of being computed by the
                                            // handler's transform.
                                            if ((reference.TransformKind == TransformMethod.tmDocMDP && signature.HasCertificate) || (reference.TransformKind == TransformMethod.tmFieldMDP && signature.HasRevocationData))
                                            {
                                                digest.Clear();
                                                digest.AppendByte(170);
                                            }
                                            else
                                            {
                                                signature.GetSecurityHandler().ApplySignatureTransform(reference, digest);
                                            }
                                            offset = 0L;
                                            entry = referenceDictionary.GetValue("DigestValue");
                                            if (entry != null)
                                            {
                                                // The encoded digest is padded with spaces up to the
                                                // slot's original length, so the surrounding bytes
                                                // keep their offsets. A longer value is written
                                                // unpadded.
                                                buffer.Assign(PdfString.EncodeString(digest.ToArray(), 1));
                                                digestLength = buffer.GetLength();
                                                PadWith(buffer, (int) (entry.GetDataLength() - buffer.GetLength()), ' ');
                                                // Absolute offset is the entry's StartOffset plus
                                                // the StartOffset of every ancestor up the Parent
                                                // chain.
                                                offset = entry.StartOffset;
                                                for (; entry.Parent != null; entry = entry.Parent)
                                                {
                                                    offset += entry.Parent.StartOffset;
                                                }
                                                WriteAt(output, offset, buffer.ToArray());
                                            }
                                            entry = referenceDictionary.GetValue("DigestLocation");
                                            if (entry != null)
                                            {
                                                long locationOffset = entry.StartOffset;
                                                long locationLength = entry.GetDataLength();
                                                for (; entry.Parent != null; entry = entry.Parent)
                                                {
                                                    locationOffset += entry.Parent.StartOffset;
                                                }
                                                // Writes "[offset length]" into the DigestLocation
                                                // slot, padded with spaces. Example: "[5120 42]".
                                                // The offset is 0 when no DigestValue entry exists.
                                                buffer.Clear();
                                                buffer.AppendChar('[');
                                                buffer.AppendInt((int) offset);
                                                buffer.AppendChar(' ');
                                                buffer.AppendInt(digestLength);
                                                buffer.AppendChar(']');
                                                PadWith(buffer, (int) (locationLength - buffer.GetLength()), ' ');
                                                WriteAt(output, locationOffset, buffer.ToArray());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Only the Contents parent and grandparent offsets are added here, not the
                    // full chain used for digest references.
                    offset = signature.Contents.StartOffset;
                    contentsLength = signature.Contents.DataLength;
                    if (signature.Contents.Parent != null)
                    {
                        offset += signature.Contents.Parent.StartOffset;
                        if (signature.Contents.Parent.Parent != null)
                        {
                            offset += signature.Contents.Parent.Parent.StartOffset;
                        }
                    }
                    rangeOffset = signature.Appearance.StartOffset;
                    rangeLength = signature.Appearance.DataLength;
                    // The ByteRange slot must be exactly 46 bytes; any other length throws error
                    // 856 before anything is hashed.
                    if (rangeLength != 46L)
                    {
                        throw new EngineException(856, "Cannot insert signature information. Invalid byte range length.");
                    }
                    if (signature.Appearance.Parent != null)
                    {
                        rangeOffset += signature.Appearance.Parent.StartOffset;
                        if (signature.Appearance.Parent.Parent != null)
                        {
                            rangeOffset += signature.Appearance.Parent.Parent.StartOffset;
                        }
                    }
                    // The two ranges cover every byte except the Contents window. Example:
                    // Contents at 1000 with length 8194, in a 20000-byte output, gives [0 1000
                    // 9194 10806].
                    start1 = 0L;
                    length1 = offset;
                    start2 = offset + contentsLength;
                    length2 = output.GetLength() - start2;
                    buffer.Clear();
                    PdfArray byteRange = new PdfArray(Document);
                    byteRange.ClearValueBytes();
                    byteRange.AddDoubleValue(start1, true);
                    byteRange.AddDoubleValue(length1, true);
                    byteRange.AddDoubleValue(start2, true);
                    byteRange.AddDoubleValue(length2, true);
                    byteRange.SetFormatted(true);
                    byteRange.WriteBody(buffer);
                    // Pads with spaces to the full slot length, so the written range replaces the
                    // old placeholder exactly.
                    PadWith(buffer, (int) (rangeLength - buffer.GetLength()), ' ');
                    WriteAt(output, rangeOffset, buffer.ToArray());
                    handler = signature.GetSecurityHandler();
                    try
                    {
                        // Handler call order matters: start, reset, hash both ranges, then derive
                        // into digest. Only cryptographic exceptions in this block become error
                        // 838.
                        handler.OnSignatureStart(Document);
                        handler.ResetState();
                        HashByteRange(output, handler, start1, length1);
                        HashByteRange(output, handler, start2, length2);
                        handler.OnKeyDerived(digest);
                    }
                    catch (System.Security.Cryptography.CryptographicException ex)
                    {
                        throw new EngineException(838, EngineException.GetMessage(ex));
                    }
                    // The handler turns the digest into the final signature bytes in buffer, which
                    // then replace digest.
                    handler.OnPasswordHash(digest.ToArray(), buffer);
                    digest.AssignFrom(buffer);
                    buffer.Assign(signature.Contents.DecodeString());
                    // The window size is the decoded length of the current Contents value, not its
                    // encoded length on disk.
                    windowLength = buffer.GetLength();
                    if (windowLength < digest.GetLength())
                    {
                        throw new EngineException(865, "Signature is too large to fit in the allocated window. Please consider extending the window by assigning the number of bytes to add to the ExtraSpace config before closing the document.");
                    }
                    // A shorter signature is padded with zero bytes to fill the window. Example: a
                    // 4096-byte window and 1500 bytes of signature add 2596 zeros.
                    if (windowLength > digest.GetLength())
                    {
                        PadWith(digest, windowLength - digest.GetLength(), '\0');
                    }
                    encoded = PdfString.EncodeString(digest.ToArray(), 1);
                    // After encoding, the value must match the original Contents length exactly,
                    // or error 816 is thrown and Contents is left unchanged.
                    if (encoded.Length != contentsLength)
                    {
                        throw new EngineException(816, "Cannot insert signature information. Invalid signature length.");
                    }
                    WriteAt(output, offset, encoded);
                    handler.ClearPendingObjects(signature.Contents.Parent);
                    // Only the first qualifying signature is filled per call.
                    return;
                }
            }
        }

        /// <summary>
        /// Feeds length bytes starting at start to the handler in chunks of up to 8192 bytes.
        /// Example: 20000 bytes are read as 8192, 8192 and 3616.
        /// </summary>
        private void HashByteRange(ByteStreamAdapter input, SecurityHandler handler, long start, long length)
        {
            byte[] chunk = new byte[8192];
            input.SetPosition(start);
            while (length > 0L)
            {
                int toRead = (int) PdfHelper.MinLong(length, chunk.Length);
                int read = input.Read(chunk, 0, toRead);
                // A read of zero or less ends hashing early, even if part of the range was not
                // read.
                if (read <= 0)
                {
                    break;
                }
                handler.CanPassThroughBytes(chunk, 0, read);
                length -= read;
            }
        }

        /// <summary>
        /// Appends count copies of the padding character. A zero or negative count, which arises
        /// when the content already fills or exceeds its slot, appends nothing.
        /// </summary>
        private static void PadWith(ByteBuffer buffer, int count, char padding)
        {
            if (count <= 0)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                buffer.AppendChar(padding);
            }
        }

        /// <summary>
        /// Overwrites bytes at an absolute position and restores the previous stream position, so
        /// callers' sequential reads or writes are not disturbed.
        /// </summary>
        private static void WriteAt(ByteStreamAdapter stream, long position, byte[] data)
        {
            long saved = stream.GetPosition();
            stream.SetPosition(position);
            stream.Write(data, 0, data.Length);
            stream.SetPosition(saved);
        }
    }
}
