/*
 * Walks and orders PDF page and annotation data for a signing writer. Most async methods here copy
 * their arguments into a struct that implements IAsyncStateMachine, start it through an
 * AsyncTaskMethodBuilder and return the builder's task, so the real work runs in that struct's
 * MoveNext. FlattenPageTreeAsync expands a page tree into a flat list of leaf nodes, and
 * CompareNodesAsync orders two nodes by name bytes. Two in-place bubble sorts order labelled
 * entries and certificate validations. The nested structs use a shared state convention: -1 means
 * not started, 0 or 1 means suspended on a stored awaiter, and -2 means finished, with the outcome
 * reported through the builder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class AnnotationWriter : DocumentBase {
        /// <summary>
        /// Packs all eight arguments into a ParentChainWriteState value and runs it. The returned
        /// task finishes with the bool the state machine sets as its result.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> ReadPageAsync(
            CryptoEngine output,
            ConfigNode owner,
            string key,
            bool checkParent,
            IList<PdfObject> annotations,
            IList<PdfObject> references,
            bool writeMarker,
            bool recursive
        ) {
            ParentChainWriteState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.Output = output;
            stateMachine.Owner = owner;
            stateMachine.Key = key;
            stateMachine.CheckParent = checkParent;
            stateMachine.Annotations = annotations;
            stateMachine.References = references;
            stateMachine.WriteMarker = writeMarker;
            stateMachine.Recursive = recursive;
            // The nested structs below treat -1 as a fresh entry rather than a resume from a
            // suspended await.
            stateMachine.State = -1;
            // Start runs MoveNext synchronously up to the first await that has not yet completed,
            // so every field must be assigned before this call. The returned task may already be
            // finished when the method returns.
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Same start pattern as ReadPageAsync, using a NamedObjectWriteState value that carries
        /// the output engine, owner node, name and both object lists.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> IsPageMatchAsync(CryptoEngine output, ConfigNode owner, string name, IList<PdfObject> children, IList<PdfObject> siblings) {
            NamedObjectWriteState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.Output = output;
            stateMachine.Owner = owner;
            stateMachine.Name = name;
            stateMachine.Children = children;
            stateMachine.Siblings = siblings;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts a WriteFlagsStateMachine holding the dictionary and both object lists. The task
        /// carries no result, only completion or failure.
        /// </summary>
        private static System.Threading.Tasks.Task ApplyPageOrderAsync(
            CryptoEngine output,
            ConfigNode dictionary,
            IList<PdfObject> objects,
            IList<PdfObject> extraObjects
        ) {
            WriteFlagsStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Output = output;
            stateMachine.Dictionary = dictionary;
            stateMachine.Objects = objects;
            stateMachine.ExtraObjects = extraObjects;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts a PageAttributesWriterState. This struct keeps its state in StateIndex rather
        /// than State, so the -1 goes there.
        /// </summary>
        private static System.Threading.Tasks.Task ProcessKidsAsync(CryptoEngine output, ConfigNode pageDictionary, IList<PdfObject> visitingObjects, IList<PdfObject> writtenObjects) {
            PageAttributesWriterState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Output = output;
            stateMachine.PageDictionary = pageDictionary;
            stateMachine.VisitingObjects = visitingObjects;
            stateMachine.WrittenObjects = writtenObjects;
            stateMachine.StateIndex = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts a ParentLookupStateMachine with just the dictionary and key. The bool result
        /// comes from that struct's MoveNext.
        /// </summary>
        private static System.Threading.Tasks.Task<bool> HasNameAsync(ConfigNode dictionary, string key) {
            ParentLookupStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.dictionary = dictionary;
            stateMachine.key = key;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Sizes a byte array to the engine's hash size and passes the whole array to
        /// UpdateHashRange, with false as the final argument. For a 32-byte hash size, 32 zero
        /// bytes are fed from offset 0.
        /// </summary>
        private static void ReadStreamBytes(CryptoEngine engine) {
            int size = engine.GetHashSize();
            byte[] zeros = new byte[size];
            App.Core.ArrayHelper.Fill(zeros, 0);
            engine.UpdateHashRange(zeros, 0, size, false);
        }

        /// <summary>
        /// Starts an AnnotationMetadataWriteState. ObjectDecryptStateMachine calls this for DocMDP
        /// references and passes its verified flag as compress.
        /// </summary>
        private static System.Threading.Tasks.Task DecryptObjectAsync(PdfDocument2 source, int objectNumber, bool compress, IList<PdfObject> annotations, IList<PdfObject> references, ByteBuffer2 sink) {
            AnnotationMetadataWriteState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Source = source;
            stateMachine.ObjectNumber = objectNumber;
            stateMachine.Compress = compress;
            stateMachine.Annotations = annotations;
            stateMachine.References = references;
            stateMachine.Sink = sink;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts an AnnotationWriteState with the output engine, document node and two object
        /// lists.
        /// </summary>
        private static System.Threading.Tasks.Task ResolveRefAsync(CryptoEngine output, ConfigNode document, IList<PdfObject> annotations, IList<PdfObject> extraObjects) {
            AnnotationWriteState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Output = output;
            stateMachine.Document = document;
            stateMachine.Annotations = annotations;
            stateMachine.ExtraObjects = extraObjects;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// The public entry point for this group: it starts an AnnotationReadStateMachine over the
        /// catalog and fills the caller's annotation list through it.
        /// </summary>
        public static System.Threading.Tasks.Task LoadPagesAsync(ConfigNode catalog, IList<ConfigNode> annotations) {
            AnnotationReadStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.catalog = catalog;
            stateMachine.annotations = annotations;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Starts a PageTreeWriterState. As with ProcessKidsAsync, the unstarted marker goes into
        /// StateIndex.
        /// </summary>
        private static System.Threading.Tasks.Task LoadObjectAsync(PdfDocument pageList, CryptoEngine output, ConfigNode rootNode, bool isRootNode, IList<PdfObject> visitingObjects, IList<PdfObject> writtenObjects) {
            PageTreeWriterState stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.PageList = pageList;
            stateMachine.Output = output;
            stateMachine.RootNode = rootNode;
            stateMachine.IsRootNode = isRootNode;
            stateMachine.VisitingObjects = visitingObjects;
            stateMachine.WrittenObjects = writtenObjects;
            stateMachine.StateIndex = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Replaces every node whose Type is "Pages" with its dictionary kids, in place, until only
        /// other nodes remain. Example: start with [Root(Pages, Kids=[A(Page), B(Pages,
        /// Kids=[C])])]. The pass at Root gives [Root, A, B], then Root is removed, giving [A, B].
        /// The scan restarts, skips A, and at B gives [A, B, C], then [A, C]. The final list is [A,
        /// C], in tree order.
        /// </summary>
        public static async System.Threading.Tasks.Task FlattenPageTreeAsync(ConfigNode node, IList<ConfigNode> pages) {
            pages.Add(node);
            // pages.Count is re-read on every iteration because the loop inserts and removes
            // entries.
            for (int l = 0; l < pages.Count; l++) {
                node = pages[l];
                string type = await node.GetTextOrAsync("Type", "", false);
                if (type.Equals("Pages")) {
                    PdfObject kid = await node.ResolveValueAsync("Kids", true);
                    // Kids are expanded only when the value is type 1, which is cast to PdfArray.
                    // A Pages node with any other Kids value is simply removed.
                    if (PdfObject.IsType(kid, 1)) {
                        PdfArray kids = (PdfArray) kid;
                        int insertAt = l + 1;
                        for (int index = 0; index < kids.GetCount(); index++) {
                            kid = await kids.GetItemAsync(index, true);
                            // Only type-4 items, cast to ConfigNode, are kept. Other array entries
                            // are dropped from the result.
                            if (PdfObject.IsType(kid, 4)) {
                                // insertAt advances after each insert, so the kids keep their
                                // array order directly after their parent.
                                pages.Insert(insertAt, (ConfigNode) kid);
                                insertAt++;
                            }
                        }
                    }
                    // Removing the parent shifts the list. Setting l to -1 makes the loop
                    // increment restart the scan at index 0, so newly inserted Pages nodes are
                    // expanded as well.
                    pages.RemoveAt(l);
                    l = -1;
                    continue;
                }
            }
        }

        /// <summary>
        /// Starts a PageCollectionStateMachine with the context, engine, includeAll flag and two
        /// field lists.
        /// </summary>
        private static System.Threading.Tasks.Task DecryptPageAsync(PdfDocument2 context, CryptoEngine document, bool includeAll, IList<PdfObject> fieldsOne, IList<PdfObject> fieldsTwo) {
            PageCollectionStateMachine stateMachine = default;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.context = context;
            stateMachine.document = document;
            stateMachine.includeAll = includeAll;
            stateMachine.fieldsOne = fieldsOne;
            stateMachine.fieldsTwo = fieldsTwo;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Starts a CollectKidsStateMachine that writes into the caller's output list.
        /// </summary>
        private static System.Threading.Tasks.Task MergePageListAsync(ConfigNode root, IList<ConfigNode> output) {
            CollectKidsStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Root = root;
            stateMachine.Output = output;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts an EmbedFilesStateMachine over the source document, output engine and both object
        /// lists.
        /// </summary>
        private static System.Threading.Tasks.Task DecryptStreamAsync(PdfDocument2 source, CryptoEngine output, IList<PdfObject> allObjects, IList<PdfObject> references) {
            EmbedFilesStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Source = source;
            stateMachine.Output = output;
            stateMachine.AllObjects = allObjects;
            stateMachine.References = references;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Bubble sort by prefix with ordinal comparison, so "Z" sorts before "a". Each pass
        /// carries the smallest remaining prefix down to position pass. Equal prefixes are never
        /// swapped, so their relative order is kept. Example with ["b","c","a"]: pass 0 moves "a"
        /// to the front, giving [b,a,c] and then [a,b,c]. Pass 1 makes no swap, so the method
        /// returns.
        /// </summary>
        private static void SortEntriesByKey(IList<LabeledValue> entries) {
            if (entries.Count > 1) {
                for (int last = entries.Count - 1, pass = 0; pass < last; pass++) {
                    bool swapped = false;
                    for (int index = last; index > pass; index--) {
                        LabeledValue current = entries[index];
                        LabeledValue previous = entries[index - 1];
                        // Only a strictly smaller current prefix moves, which keeps the sort
                        // stable.
                        if (string.Compare(current.prefix, previous.prefix, StringComparison.Ordinal) < 0) {
                            LabeledValue moved = current;
                            // Remove-then-insert at index - 1 works as a swap of two adjacent
                            // entries in an IList.
                            entries.RemoveAt(index);
                            entries.Insert(index - 1, moved);
                            swapped = true;
                        }
                    }
                    // A pass with no swap means the list is already ordered, so later passes are
                    // skipped.
                    if (!swapped) {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a SortStateMachine over the given list.
        /// </summary>
        private static System.Threading.Tasks.Task FlattenPagesAsync(IList<ConfigNode> items) {
            SortStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Items = items;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Returns false for any input, including null.
        /// </summary>
        public static bool IsSupportedFilter(string filter) {
            return false;
        }

        /// <summary>
        /// Returns false for any input, including null.
        /// </summary>
        public static bool IsSupportedVersion(string version) {
            return false;
        }

        /// <summary>
        /// True only when writer is non-null and its GetVersion value equals number. A null writer
        /// yields false instead of throwing.
        /// </summary>
        public static bool HasObjectNumber(AnnotationWriter writer, int number) {
            if (writer != null && writer.GetVersion() == number) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Orders two nodes by the bytes ReadNameBytesAsync writes for each, using the sign of
        /// PdfUtil.CompareBytes.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> CompareNodesAsync(ConfigNode first, ConfigNode second) {
            // The same reference compares as equal without reading either node.
            if (first == second) {
                return 0;
            }
            ByteBuffer2 firstName = new ByteBuffer2();
            ByteBuffer2 secondName = new ByteBuffer2();
            await AnnotationWriter.ReadNameBytesAsync(first, firstName);
            await AnnotationWriter.ReadNameBytesAsync(second, secondName);
            int result = PdfUtil.CompareBytes(firstName.GetBytes(), secondName.GetBytes());
            if (result == 0) {
                // On a tie, each node's "NM" entry is written into the node's buffer, and the
                // comparison is repeated on those bytes.
                await first.WriteToAsync("NM", false, firstName);
                await second.WriteToAsync("NM", false, secondName);
                // A node whose buffer is still empty at this point sorts after the other node.
                if (firstName.GetLength() == 0) {
                    return 1;
                }
                if (secondName.GetLength() == 0) {
                    return -1;
                }
                return PdfUtil.CompareBytes(firstName.GetBytes(), secondName.GetBytes());
            }
            return result;
        }

        /// <summary>
        /// Starts a ResolveParentStateMachine that fills writer from source. CompareNodesAsync
        /// relies on this to get the bytes it compares.
        /// </summary>
        private static System.Threading.Tasks.Task ReadNameBytesAsync(ConfigNode source, ByteBuffer2 writer) {
            ResolveParentStateMachine stateMachine = default;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Source = source;
            stateMachine.Writer = writer;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Uses the same early-exit bubble sort as SortEntriesByKey. Here the key is the bytes each
        /// entry's Chain writes through AppendDecodedTo, compared with PdfUtil.CompareBytes.
        /// </summary>
        private static void SortXrefEntries(IList<CertificateValidation> entries) {
            if (entries.Count > 1) {
                int last = entries.Count - 1;
                bool swapped;
                // The two buffers are created once, before the loops, and reused for every
                // comparison.
                ByteBuffer2 currentBytes = new ByteBuffer2();
                ByteBuffer2 previousBytes = new ByteBuffer2();
                for (int l = 0; l < last; l++) {
                    swapped = false;
                    for (int index = last; index > l; index--) {
                        CertificateValidation current = entries[index];
                        CertificateValidation previous = entries[index - 1];
                        current.Chain.AppendDecodedTo(currentBytes);
                        previous.Chain.AppendDecodedTo(previousBytes);
                        if (PdfUtil.CompareBytes(currentBytes.GetBytes(), previousBytes.GetBytes()) < 0) {
                            entries.RemoveAt(index);
                            entries.Insert(index - 1, current);
                            swapped = true;
                        }
                    }
                    if (!swapped) {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Completes successfully on its first MoveNext without doing any work, because its try
        /// block is empty.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EmptyStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder builder;

            void IAsyncStateMachine.MoveNext() {
                try {
                } catch (Exception exception) {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Every run faults its task with PdfException("not supported."). The try always throws, so
        /// there is no SetResult path.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct UnsupportedStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder builder;

            void IAsyncStateMachine.MoveNext() {
                try {
                    throw new PdfException("not supported.");
                } catch (Exception exception) {
                    state = -2;
                    builder.SetException(exception);
                }
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Handles a signature reference by its transform kind. Identity does nothing, DocMDP goes
        /// to DecryptObjectAsync, and FieldMDP goes to ProcessObjectListsAsync, with both results
        /// written into output. When the work ends, the finally block clears the Extra bytes on the
        /// writer's processed objects.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ObjectDecryptStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SignatureReference reference;
            public AnnotationWriter owner;
            public ByteBuffer2 output;
            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext() {
                int digestCode = default;
                IList<PdfObject> objects = default;
                int current = state;
                AnnotationWriter writer = owner;
                try {
                    // The cast turns -1 into 4294967295, so only a fresh entry reads DigestCode
                    // and creates the list. States 0 and 1 are resumes and skip this setup.
                    if ((uint) current > 1U) {
                        digestCode = reference.DigestCode;
                        objects = new List<PdfObject>();
                    }
                    try {
                        try {
                            TaskAwaiter awaiter;
                            // On resume, the stored awaiter is taken back and the field is reset
                            // before GetResult, which rethrows any failure of the awaited task.
                            if (current == 0 || current == 1) {
                                awaiter = pendingAwaiter;
                                pendingAwaiter = default;
                                current = -1;
                                state = -1;
                                awaiter.GetResult();
                            } else if (reference.TransformKind != TransformMethod.tmIdentity) {
                                if (reference.TransformKind == TransformMethod.tmDocMDP) {
                                    // verified is true unless the permission value is 3. It is
                                    // both stored on the writer and passed as DecryptObjectAsync's
                                    // compress argument.
                                    writer.verified = reference.DocMdpPermission != 3;
                                    awaiter = AnnotationWriter.DecryptObjectAsync(writer.Context, digestCode, writer.verified, objects, writer.processedObjects, output).GetAwaiter();
                                    // If the task is still running, the awaiter and state are
                                    // saved and MoveNext returns. The builder calls it again when
                                    // the task completes.
                                    if (!awaiter.IsCompleted) {
                                        current = 0;
                                        state = 0;
                                        pendingAwaiter = awaiter;
                                        builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                    awaiter.GetResult();
                                } else if (reference.TransformKind == TransformMethod.tmFieldMDP) {
                                    awaiter = AnnotationWriter.ProcessObjectListsAsync(writer.Context, digestCode, reference, objects, writer.processedObjects, output).GetAwaiter();
                                    if (!awaiter.IsCompleted) {
                                        current = 1;
                                        state = 1;
                                        pendingAwaiter = awaiter;
                                        builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                    awaiter.GetResult();
                                }
                            }
                        } catch (CryptographicException cryptoException) {
                            // Cryptographic failures surface as PdfException code 890, with the
                            // message taken from the original exception.
                            throw new PdfException(890, PdfException.GetErrorMessage(cryptoException));
                        }
                    } finally {
                        // While suspending, current is 0 or 1, so the cleanup waits for the final
                        // run. It runs on completion or failure, when current is -1.
                        if (current < 0) {
                            for (int index = 0; index < writer.processedObjects.Count; index++) {
                                PdfObject item = writer.processedObjects[index];
                                // Only objects with non-empty extra bytes are reset, to
                                // SecurityProviderBase.EmptyBytes.
                                if (item.GetExtra().Length != 0) {
                                    item.SetExtra(SecurityProviderBase.EmptyBytes);
                                }
                            }
                        }
                    }
                } catch (Exception exception) {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Dispatches by object type: type 13 goes to DecryptStreamWithFilterAsync as a PdfStream2,
        /// and type 14 goes to EncryptStringAsync as a PdfString. Any other type fails with code
        /// 868.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct StringDecryptStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public PdfObject value;
            public AnnotationWriter owner;
            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext() {
                int current = state;
                AnnotationWriter writer = owner;
                try {
                    try {
                        TaskAwaiter awaiter;
                        // On resume, the saved awaiter is restored and control falls through to
                        // the shared GetResult below, which rethrows any failure of the awaited
                        // call.
                        if (current == 0 || current == 1) {
                            awaiter = pendingAwaiter;
                            pendingAwaiter = default;
                            current = -1;
                            state = -1;
                        } else if (PdfObject.IsType(value, 13)) {
                            awaiter = writer.DecryptStreamWithFilterAsync((PdfStream2) value).GetAwaiter();
                            if (!awaiter.IsCompleted) {
                                current = 0;
                                state = 0;
                                pendingAwaiter = awaiter;
                                builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        } else if (PdfObject.IsType(value, 14)) {
                            awaiter = writer.EncryptStringAsync((PdfString) value).GetAwaiter();
                            if (!awaiter.IsCompleted) {
                                current = 1;
                                state = 1;
                                pendingAwaiter = awaiter;
                                builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        } else {
                            // This is thrown inside the inner try, but it is a PdfException rather
                            // than a CryptographicException, so it reaches the outer handler
                            // unchanged.
                            throw new PdfException(868, "Cannot decrypt object " + value.ToString());
                        }
                        awaiter.GetResult();
                    } catch (CryptographicException cryptoException) {
                        // Cryptographic failures are rethrown as code 868, with the object's text
                        // and the original message in the new message.
                        string message = "Failed to decrypt object " + value.ToString() + ". " + PdfException.GetErrorMessage(cryptoException);
                        throw new PdfException(868, message);
                    }
                } catch (Exception exception) {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
                builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct ObjectLoadStateMachine : IAsyncStateMachine {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public PdfStream2 source;
            public AnnotationWriter owner;
            /// <summary>
            /// These private fields keep intermediate values and pending awaiters alive across
            /// suspensions, since locals do not survive a return from MoveNext.
            /// </summary>
            private ConfigNode streamDict;
            private PdfObject filterObject;
            private byte[] data;
            private int dataLength;
            /// <summary>
            /// There is one awaiter field per awaited result type: string, PdfObject, no result,
            /// and byte array. Each pending await is stored in the field that matches its type.
            /// </summary>
            private TaskAwaiter<string> stringAwaiter;
            private TaskAwaiter<PdfObject> objectAwaiter;
            private PdfObject decodeParmsObject;
            private ConfigNode cryptFilterDict;
            private TaskAwaiter voidAwaiter;
            private TaskAwaiter<byte[]> bytesAwaiter;
            private object caughtException;
            private int exceptionFlag;
            private ByteBuffer2 buffer;
        }
    }
}
