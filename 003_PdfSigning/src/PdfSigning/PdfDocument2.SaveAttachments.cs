/*
 * Writes pending attachment changes into the PDF object graph in two passes and reports whether
 * anything changed. The first pass walks removedPages and, for each entry, finds the key/value
 * pair in its Elements array whose value leads back to its Dictionary, then deletes the stream,
 * the file specification and that pair. The second pass walks Pages and, for each new or dirty
 * entry, builds or updates the stream with its Params, the file specification with its EF links,
 * the AF array on Resources and a leaf of the EmbeddedFiles tree under Names. Object and
 * generation numbers pass from each existing or newly registered object into later
 * SetPlaceholderAsync calls. So the stream is handled before the file specification that links to
 * it, and the file specification before the AF array and name entries. One inputBuffer serves as
 * scratch space for each encoded value in turn.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Core;
#pragma warning disable 1591

namespace PdfSigning {
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
        /// <summary>
        /// Returns true once any removed entry is deleted or any Pages entry is processed; a break
        /// out of the second loop still returns whatever was set up to that point.
        /// </summary>
        private async Task<bool> SaveAttachmentsAsync() {
            // stepIndex and retryCount hold the number pair for the stream and later for new Names
            // and EmbeddedFiles nodes; pendingCount and attempt hold the pair for the file
            // specification; -1 in a pair stops links from being built with it.
            int stepIndex = 0;
            int retryCount = 0;
            int pendingCount = 0;
            int attempt = 0;
            bool isCompleted = false;
            int batchIndex;
            int itemIndex;
            int total;
            int index;
            int count;
            PdfStream requestContext;
            PdfObject value = null;
            PdfObject target;
            PdfObject currentResult;
            PdfObject lower;
            PdfObject entry;
            ByteBuffer2 inputBuffer = new ByteBuffer2();
            ByteBuffer2 outputBuffer;
            PdfStream2 options;
            PdfStream4 streamObject;
            PdfStream4 resolved;
            ConfigNode currentItem;
            ConfigNode nextItem;
            ConfigNode selectedItem;
            ConfigNode firstItem;
            ConfigNode previousItem;
            ConfigNode lastItem;
            ConfigNode targetItem;
            ConfigNode rootItem;
            ConfigNode root;
            PdfArray snapshot;
            PdfArray currentSnapshot;
            PdfArray names;
            PdfArray limits;
            RootObjectList objects;
            PdfString limit;
            Tile cursor;
            Tile reference;
            List<ConfigNode> items;
            string path;
            string name;
            string relationship;
            bool hasFailed;
            bool isCanceled;
            bool isReady;
            bool isDone;

            for (batchIndex = 0; batchIndex < removedPages.Count; batchIndex++) {
                requestContext = removedPages[batchIndex];
                if (requestContext.Elements != null) {
                    // Elements holds key/value pairs, so Count2() >> 1 is the pair count; with 6
                    // items itemIndex runs 0 to 2 and reads values at 1, 3 and 5.
                    for (itemIndex = 0; itemIndex < requestContext.Elements.Count2() >> 1; itemIndex++) {
                        currentResult = requestContext.Elements.GetItem((itemIndex << 1) + 1); // get Value
                        // A type 12 value is treated as a Tile and resolved, and GetLength on the
                        // resolved object is what gets compared with Dictionary; any other value
                        // is compared directly.
                        if (PdfObject.IsType(currentResult, 12)) {
                            resolved = await ((Tile)currentResult).ResolveLinkAsync();
                            target = resolved != null ? resolved.GetLength() : null;
                        } else {
                            target = currentResult;
                        }
                        // Only the pair that leads to this entry's own Dictionary is removed; for
                        // every other pair currentResult is cleared and the scan moves on.
                        if (target != requestContext.Dictionary) {
                            currentResult = null;
                            continue;
                        }
                        // EF is removed from the dictionary only when its value is type 12; any
                        // other EF value stays.
                        value = await requestContext.Dictionary.FindValueAsync("EF");
                        if (PdfObject.IsType(value, 12)) {
                            await requestContext.Dictionary.RemoveAsync("EF");
                        }
                        // The stream is removed from ObjectStore by its index, and a PdfException
                        // there is swallowed so the remaining cleanup still runs.
                        index = await Document.FindObjectIndexAsync(requestContext.RawStream);
                        if (index >= 0) {
                            try {
                                value = Document.ObjectStore.GetItem(index);
                                await Document.ObjectStore.RemoveAsync(value);
                            } catch (PdfException) {
                            }
                        }
                        // The key at the even index is removed before its value, both by object
                        // rather than by position, and the array is flushed afterwards.
                        value = requestContext.Elements.GetItem(itemIndex << 1);
                        await requestContext.Elements.RemoveAsync(value);
                        await requestContext.Elements.RemoveAsync(currentResult);
                        await requestContext.Elements.FlushAsync(true);
                        // Walks up the parent chain to the first type 8 ancestor, which is marked
                        // in use so the object holding the shortened array is written again; with
                        // no such ancestor the loop ends on null and nothing is marked.
                        for (value = requestContext.Elements.parent;
                                value != null && !PdfObject.IsType(value, 8);
                                value = value.parent) {
                        }
                        if (PdfObject.IsType(value, 8)) {
                            ((PdfStream4)value).MarkInUse();
                        }
                        // The Dictionary is removed from the store last, after every lookup that
                        // goes through it is done.
                        index = await Document.FindObjectIndexAsync(requestContext.Dictionary);
                        if (index >= 0) {
                            try {
                                objects = Document.ObjectStore;
                                value = objects.GetItem(index);
                                await objects.RemoveAsync(value);
                            } catch (PdfException) {
                            }
                        }
                        // The break ends the scan after the first matching pair, so each removed
                        // entry drops at most one pair.
                        isCompleted = true;
                        break;
                    }
                }
            }

            // Change attachments.
            for (batchIndex = 0; batchIndex < Pages.Count; batchIndex++) {
                requestContext = Pages[batchIndex];
                if (!requestContext.IsDirty && requestContext.Elements != null) {
                    continue;
                }
                isCompleted = true;
                options = null;
                // With no stream yet, one is created, written as a stream object and filled with
                // what LoadAsync produces; hasFailed false marks the stream as new, true marks it
                // as existing.
                if (requestContext.RawStream == null) {
                    hasFailed = false;
                    options = PdfStream2.CreateFor(Document);
                    PdfUtil.WriteStreamObject(options, Document);
                    currentItem = options.GetDictionary();
                    await currentItem.SetEnabledAsync(true);
                    requestContext.RawStream = options;
                    options.SetPrefixBytes(Document.LineEnding);
                    // Clearing the buffer before LoadAsync keeps bytes from an earlier entry out
                    // of this stream's data.
                    inputBuffer.ResetLength();
                    await requestContext.LoadAsync(inputBuffer);
                    await options.SetStreamDataAsync(inputBuffer.ToByteArray());
                } else {
                    hasFailed = true;
                    options = requestContext.RawStream;
                }
                currentItem = options.GetDictionary();
                // An empty Target falls back to "application/octet-stream" for Subtype.
                await currentItem.SetTextAsync("Subtype", StringUtil.IsNullOrEmptyText(requestContext.Target) ? "application/octet-stream" : requestContext.Target, true);
                value = await currentItem.ResolveValueAsync("Params", true);
                if (PdfObject.IsType(value, 4)) {
                    isCanceled = true;
                    nextItem = (ConfigNode)value;
                } else {
                    isCanceled = false;
                    nextItem = ConfigNode.Create(Document);
                    await nextItem.SetEnabledAsync(true);
                }
                await nextItem.SetIntAsync("Size", requestContext.DecodedLength, true);
                // The bit with value 2 in Version gives the flag passed to both WriteDate calls.
                isReady = (Version & 2) != 0;
                PdfUtil.WriteDate(requestContext.ResourceRef, isReady, inputBuffer);
                // CreationDate is written only when WriteDate produced bytes, while ModDate below
                // is written unconditionally.
                if (inputBuffer.ByteCount() > 0) {
                    await nextItem.SetBytesAsync("CreationDate", inputBuffer.ToByteArray(), 0, true);
                }
                // An unset ParentRef comes from the file's last write time when a file path
                // exists, and from Asn1Time.Create() when there is no path or reading the time
                // throws; it is stored, so later passes reuse it.
                if (requestContext.ParentRef == null) {
                    if (requestContext.GetFilePath().Length > 0) {
                        try {
                            requestContext.ParentRef = new Asn1Time(new DateTime(DateFormatter.ToTicks(new FileInfoWrapper(requestContext.GetFilePath()).GetLastWriteTime())));
                        } catch (Exception) {
                            requestContext.ParentRef = Asn1Time.Create();
                        }
                    } else {
                        requestContext.ParentRef = Asn1Time.Create();
                    }
                }
                PdfUtil.WriteDate(requestContext.ParentRef, isReady, inputBuffer);
                await nextItem.SetBytesAsync("ModDate", inputBuffer.ToByteArray(), 0, true);
                // CheckSum is written from DecodedBytes with mode 1, where the other byte fields
                // use 0.
                await nextItem.SetBytesAsync("CheckSum", requestContext.DecodedBytes, 1, true);
                if (PdfObject.IsType(nextItem.parent, 8)) {
                    ((PdfStream4)nextItem.parent).MarkInUse();
                }

                if (!isCanceled) {
                    await currentItem.AddEntryAsync("Params", nextItem);
                }

                if (hasFailed) {
                    if (PdfObject.IsType(options.parent, 8)) {
                        streamObject = (PdfStream4)options.parent;
                        stepIndex = streamObject.ObjectNumber;
                        retryCount = streamObject.GenerationNumber;
                        streamObject.MarkInUse();
                    } else {
                        stepIndex = retryCount = -1;
                    }
                } else {
                    // A new stream is compressed with the flate filter and registered through
                    // CreateSignatureAsync, after which the pair (permissions, 0) is what the EF
                    // links use.
                    await PdfUtil.ApplyFlateFilterAsync(options, false);
                    await CreateSignatureAsync(options, stepIndex, retryCount);
                    stepIndex = permissions;
                    retryCount = 0;
                }

                selectedItem = null;
                // The file specification follows the same pattern: the existing Dictionary is
                // reused, otherwise a new node is created, and hasFailed again marks which case
                // applies.
                if (requestContext.Dictionary == null) {
                    hasFailed = false;
                    selectedItem = ConfigNode.Create(Document);
                    await selectedItem.SetEnabledAsync(true);
                } else {
                    hasFailed = true;
                    selectedItem = requestContext.Dictionary;
                }
                // F comes from Notes as given; Comments is encoded by WriteTextString into UF, and
                // into F only when Notes is empty, so Notes "" with Comments "x" puts "x" in both.
                path = requestContext.Notes;
                if (path.Length > 0) {
                    inputBuffer.AssignString(path);
                    await selectedItem.SetFromWriterAsync("F", inputBuffer, true);
                }
                name = requestContext.Comments;
                if (name.Length > 0) {
                    PdfUtil.WriteTextString(name, inputBuffer);
                    if (path.Length == 0) {
                        await selectedItem.SetFromWriterAsync("F", inputBuffer, true);
                    }
                    await selectedItem.SetFromWriterAsync("UF", inputBuffer, true);
                }
                relationship = requestContext.Alias;
                // A non-empty Alias sets AFRelationship and, if Resources is unset, takes
                // GetRootFieldAsync's result; an empty Alias removes the key, and Resources may
                // stay null, which skips the AF step.
                if (relationship.Length > 0) {
                    await selectedItem.SetTextAsync("AFRelationship", relationship, true);
                    if (requestContext.Resources == null) {
                        root = await GetRootFieldAsync();
                        if (root != null) {
                            requestContext.Resources = root;
                        }
                    }
                } else {
                    await selectedItem.RemoveAsync("AFRelationship");
                }

                // Desc and Type are written on every pass, whatever Source holds.
                PdfUtil.WriteTextString(requestContext.Source, inputBuffer);
                await selectedItem.SetBytesAsync("Desc", inputBuffer.ToByteArray(), 0, true);
                await selectedItem.SetTextAsync("Type", "Filespec", true);

                firstItem = null;
                // EF is reused or created the same way as Params, and a new one is attached only
                // after its links are set.
                value = await selectedItem.ResolveValueAsync("EF", true);
                if (PdfObject.IsType(value, 4)) {
                    isCanceled = true;
                    firstItem = (ConfigNode)value;
                } else {
                    isCanceled = false;
                    firstItem = ConfigNode.Create(Document);
                    await firstItem.SetEnabledAsync(true);
                }
                // F and UF in EF each get their own Tile built from the same stream pair; entries
                // already present are kept, and UF is added only when Comments is non-empty.
                if (stepIndex >= 0 && retryCount >= 0) {
                    if (!(await firstItem.ContainsAsync("F"))) {
                        cursor = Tile.CreateTile(Document);
                        await SetPlaceholderAsync(cursor, stepIndex, retryCount);
                        await firstItem.SetLinkAsync("F", cursor, false);
                        cursor = null;
                    }
                    if (!(await firstItem.ContainsAsync("UF")) && name.Length > 0) {
                        cursor = Tile.CreateTile(Document);
                        await SetPlaceholderAsync(cursor, stepIndex, retryCount);
                        await firstItem.SetLinkAsync("UF", cursor, false);
                        cursor = null;
                    }
                }
                if (!isCanceled) {
                    await selectedItem.AddEntryAsync("EF", firstItem);
                }

                // Same pair handling as the stream, now for the file specification: an existing
                // one gives its own numbers, a new one is registered and gets (permissions, 0).
                if (hasFailed) {
                    if (PdfObject.IsType(selectedItem.parent, 8)) {
                        streamObject = (PdfStream4)selectedItem.parent;
                        pendingCount = streamObject.ObjectNumber;
                        attempt = streamObject.GenerationNumber;
                        streamObject.MarkInUse();
                    } else {
                        pendingCount = attempt = -1;
                    }
                } else {
                    await CreateSignatureAsync(selectedItem, pendingCount, attempt);
                    pendingCount = permissions;
                    attempt = 0;
                }

                snapshot = null;
                // The AF array on Resources is reused or created and attached, and a Tile for the
                // file specification pair is appended whenever that pair is valid.
                previousItem = requestContext.Resources;
                if (previousItem != null) {
                    value = await previousItem.ResolveValueAsync("AF", true);
                    if (PdfObject.IsType(value, 1)) {
                        snapshot = (PdfArray)value;
                    } else {
                        snapshot = PdfArray.Create(Document);
                        await snapshot.FlushAsync(true);
                        await previousItem.AddEntryAsync("AF", snapshot);
                    }
                    if (pendingCount >= 0 && attempt >= 0) {
                        cursor = Tile.CreateTile(Document);
                        await SetPlaceholderAsync(cursor, pendingCount, attempt);
                        await snapshot.AddAsync(cursor);
                        cursor = null;
                    }
                    if (PdfObject.IsType(previousItem.parent, 8)) {
                        ((PdfStream4)previousItem.parent).MarkInUse();
                    }
                }

                // Attachments are kept in Names under "EmbeddedFiles".
                lastItem = await ResolveRootAsync();
                // When ResolveRootAsync finds nothing, a new node is registered and linked under
                // "Names" of GetRootFieldAsync's result; if that is null too, the break ends the
                // whole second loop and later Pages entries stay unprocessed.
                if (lastItem == null) {
                    targetItem = await GetRootFieldAsync();
                    if (targetItem == null) {
                        break;
                    }
                    lastItem = ConfigNode.Create(Document);
                    await lastItem.SetEnabledAsync(true);
                    await CreateSignatureAsync(lastItem, stepIndex, retryCount);
                    stepIndex = permissions;
                    retryCount = 0;
                    cursor = Tile.CreateTile(Document);
                    await SetPlaceholderAsync(cursor, stepIndex, retryCount);
                    await targetItem.AddEntryAsync("Names", cursor);
                    if (PdfObject.IsType(targetItem.parent, 8)) {
                        ((PdfStream4)targetItem.parent).MarkInUse();
                    }
                    targetItem = null;
                    cursor = null;
                }

                rootItem = null;
                isDone = false;
                value = await lastItem.FindValueAsync("EmbeddedFiles");
                if (value == null) {
                    rootItem = ConfigNode.Create(Document);
                    await rootItem.SetEnabledAsync(true);
                    await CreateSignatureAsync(rootItem, stepIndex, retryCount);
                    stepIndex = permissions;
                    retryCount = 0;
                    cursor = Tile.CreateTile(Document);
                    await SetPlaceholderAsync(cursor, stepIndex, retryCount);
                    await lastItem.SetLinkAsync("EmbeddedFiles", cursor, false);
                    await lastItem.SetEnabledAsync(true);
                    if (PdfObject.IsType(lastItem.parent, 8)) {
                        ((PdfStream4)lastItem.parent).MarkInUse();
                    }
                    isDone = true;
                    cursor = null;
                } else {
                    if (PdfObject.IsType(value, 12)) {
                        value = await ((Tile)value).GetTerminalAsync();
                    }
                    if (PdfObject.IsType(value, 4)) {
                        rootItem = (ConfigNode)value;
                    }
                }

                if (rootItem != null) {
                    // ProcessNodeAsync gathers the tree's nodes; the search picks the last node
                    // with no Kids and a Names array, then the last node with no Kids, then
                    // items[0], and an empty list leaves rootItem null.
                    items = new List<ConfigNode>();
                    await ProcessNodeAsync(rootItem, items);
                    rootItem = null;

                    for (itemIndex = items.Count - 1; itemIndex >= 0; itemIndex--) {
                        currentItem = items[itemIndex];
                        currentResult = await currentItem.FindValueAsync("Kids");
                        names = await currentItem.GetQuadAsync("Names", false);
                        if (currentResult == null && names != null) {
                            rootItem = currentItem;
                            break;
                        }
                        currentResult = null;
                    }
                    if (rootItem == null) {
                        for (itemIndex = items.Count - 1; itemIndex >= 0; itemIndex--) {
                            currentItem = items[itemIndex];
                            if (await currentItem.FindValueAsync("Kids") == null) {
                                rootItem = currentItem;
                                break;
                            }
                        }
                        if (rootItem == null && items.Count > 0) {
                            rootItem = items[0];
                        }
                    }
                    items = null;
                }

                if (rootItem != null) {
                    // A leaf without a Names array gets a new empty one before any key is
                    // inserted.
                    currentSnapshot = await rootItem.GetQuadAsync("Names", false);
                    if (currentSnapshot == null) {
                        currentSnapshot = PdfArray.Create(Document);
                        await currentSnapshot.FlushAsync(true);
                        await rootItem.SetValueAsync("Names", currentSnapshot);
                    }

                    // A dirty existing entry with an empty Caption is looked up by the string key
                    // followed by a Tile whose GetRow and GetColumn match the file specification
                    // pair; both RemoveAtAsync calls use the same index because the value shifts
                    // into the key's slot, so [(a) t1 (b) t2] with t2 matching becomes [(a) t1],
                    // and the entry is re-added under Notes.
                    if (requestContext.IsDirty && requestContext.Dictionary != null && requestContext.Caption.Length == 0) {
                        count = currentSnapshot.Count2();
                        for (total = 0; total < count; total++) {
                            if (!PdfObject.IsType(currentSnapshot.GetItem(total), 14) || total + 1 >= count) {
                                continue;
                            }
                            entry = currentSnapshot.GetItem(total + 1);
                            if (!PdfObject.IsType(entry, 12)) {
                                continue;
                            }
                            reference = (Tile)entry;
                            if (reference.GetRow() != pendingCount || reference.GetColumn() != attempt) {
                                continue;
                            }
                            await currentSnapshot.RemoveAtAsync(total);
                            await currentSnapshot.RemoveAtAsync(total);
                            requestContext.Caption = requestContext.Notes;
                            await UpdateByteRangeAsync(currentSnapshot, requestContext.Caption, pendingCount, attempt);
                            break;
                        }
                    }

                    if (requestContext.Dictionary == null) {
                        if (requestContext.Caption.Length == 0) {
                            requestContext.Caption = requestContext.Notes;
                            if (requestContext.Caption.Length == 0) {
                                requestContext.Caption = batchIndex.ToString();
                            }
                            requestContext.IsDirty = true;
                        }

                        // Insert file Name into a leaf node
                        await UpdateByteRangeAsync(currentSnapshot, requestContext.Caption, pendingCount, attempt);
                        if (requestContext.Elements == null) {
                            requestContext.Elements = currentSnapshot;
                        }
                        // Set up Limits entry, optional.
                        limits = await rootItem.GetQuadAsync("Limits", false);
                        // Limits is widened only when it holds exactly two strings: with (b) and
                        // (d), the name "a" lowers the first to "a", "e" raises the second to "e",
                        // and "c" leaves both.
                        if (limits != null && limits.Count2() == 2) {
                            lower = limits.GetItem(0);
                            currentResult = limits.GetItem(1);
                            if (PdfObject.IsType(lower, 14) && PdfObject.IsType(currentResult, 14)) {
                                PdfUtil.WriteUtf16Text(requestContext.Caption, inputBuffer);
                                limit = (PdfString)lower;
                                outputBuffer = new ByteBuffer2();
                                limit.AppendDecodedTo(outputBuffer);
                                if (StringUtil.Compare(outputBuffer.ToText(), inputBuffer.ToText()) > 0) {
                                    await limit.WriteTextAsync(inputBuffer.ToText());
                                }
                                limit = (PdfString)currentResult;
                                // A fresh buffer holds only the upper bound, so this comparison
                                // is against the upper bound alone.
                                outputBuffer = new ByteBuffer2();
                                limit.AppendDecodedTo(outputBuffer);
                                if (StringUtil.Compare(inputBuffer.ToText(), outputBuffer.ToText()) > 0) {
                                    await limit.WriteTextAsync(inputBuffer.ToText());
                                }
                                outputBuffer = null;
                            }
                            currentResult = null;
                        }
                        // Once Dictionary is set, later passes treat this file specification as
                        // existing and reuse it instead of creating another.
                        requestContext.Dictionary = selectedItem;
                    }

                    if (!isDone && PdfObject.IsType(rootItem.parent, 8)) {
                        ((PdfStream4)rootItem.parent).MarkInUse();
                    }
                    currentSnapshot = null;
                }

                requestContext.IsDirty = false;

                options = null;
                nextItem = null;
                selectedItem = null;
                path = null;
                name = null;
                firstItem = null;
                snapshot = null;
                previousItem = null;
                lastItem = null;
                rootItem = null;
            }
            // Reports whether either loop changed anything; the caller learns nothing about which
            // entries were skipped by the break.
            return isCompleted;
        }
    }
}
