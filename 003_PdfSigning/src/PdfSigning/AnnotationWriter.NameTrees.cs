/*
 * Computes one digest over the embedded-files name tree reachable from the source root and folds
 * it into Output. The root's "Names" entry, then its "EmbeddedFiles" entry, are resolved, and
 * MergePageListAsync gathers the tree's nodes into dictionaries. Each node's "Names" array is
 * split into key/value pairs, which are sorted and then hashed one by one. Each pair gets its own
 * fresh engine, and that digest is appended to the outer engine in buffer. State, index and the
 * awaiter fields let the chain of helpers pause at any await and resume in MoveNext at the
 * matching case.
 */
namespace PdfSigning
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    internal partial class AnnotationWriter : DocumentBase
    {
        private partial struct EmbedFilesStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Each case resumes at one await point and then calls the same helper chain the
            /// synchronous path would have used. So a step that finishes without waiting flows
            /// straight on, and only a real wait returns early.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    bool suspended;
                    switch (State)
                    {
                        // State 0 is the only wait on a TaskAwaiter<ConfigNode>, so it is taken
                        // from dictAwaiter directly rather than through TakeObjectAwaiter.
                        case 0:
                        {
                            TaskAwaiter<ConfigNode> rootAwaiter = dictAwaiter;
                            dictAwaiter = default(TaskAwaiter<ConfigNode>);
                            State = -1;
                            suspended = ResolveNames(rootAwaiter.GetResult());
                            break;
                        }
                        case 1:
                            suspended = ResolveEmbeddedFiles(TakeObjectAwaiter().GetResult());
                            break;
                        case 2:
                            suspended = CollectNameTree(TakeObjectAwaiter().GetResult());
                            break;
                        case 3:
                            suspended = StartCollectingPairs(TakeVoidAwaiter());
                            break;
                        // CollectPairs does not advance index before suspending, so the resumed
                        // dictionary's pairs are added and index is stepped here before the loop
                        // continues.
                        case 4:
                            AddPairs(TakeObjectAwaiter().GetResult());
                            index++;
                            suspended = CollectPairs();
                            break;
                        // The resolved terminal object replaces the Tile in current. If hashing
                        // does not suspend, ProcessPairs carries on with the next pair.
                        case 5:
                            current = TakeObjectAwaiter().GetResult();
                            suspended = HashCurrentPair() || ProcessPairs();
                            break;
                        // HashPairValue returns false once the pair is finished, so the || falls
                        // through to ProcessPairs. State 7 finishes the pair here and then
                        // continues the same way.
                        case 6:
                            suspended = HashPairValue(TakeVoidAwaiter()) || ProcessPairs();
                            break;
                        case 7:
                            FinishPair(TakeVoidAwaiter());
                            suspended = ProcessPairs();
                            break;
                        default:
                            suspended = Start();
                            break;
                    }
                    // True means an awaiter was registered and MoveNext will run again later. Only
                    // a false return reaches the final digest.
                    if (suspended)
                    {
                        return;
                    }
                    // Early exits also land here: a null root or a missing name tree still
                    // finalize buffer, so the digest of no input is folded into Output.
                    buffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
                    byte[] digest = buffer.FinishHash();
                    Output.UpdateHashRange(digest, 0, digest.Length, false);
                }
                catch (Exception exception)
                {
                    // State -2 marks the machine done. The engine and node list are dropped before
                    // the exception is handed to the builder, so a faulted run holds no
                    // references.
                    State = -2;
                    buffer = null;
                    dictionaries = null;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                buffer = null;
                dictionaries = null;
                Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }

            /// <summary>
            /// The outer engine uses the same digest algorithm as Output, so every inner digest and
            /// the final one share a length.
            /// </summary>
            private bool Start()
            {
                buffer = new CryptoEngine();
                buffer.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
                dictionaries = new List<ConfigNode>();
                TaskAwaiter<ConfigNode> awaiter = Source.GetRootFieldAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    State = 0;
                    dictAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return true;
                }
                return ResolveNames(awaiter.GetResult());
            }

            /// <summary>
            /// A null root ends the walk with nothing hashed rather than throwing.
            /// </summary>
            private bool ResolveNames(ConfigNode root)
            {
                if (root == null)
                {
                    return false;
                }
                TaskAwaiter<PdfObject> awaiter = root.ResolveValueAsync("Names", true).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    return Suspend(awaiter, 1);
                }
                return ResolveEmbeddedFiles(awaiter.GetResult());
            }

            private bool ResolveEmbeddedFiles(PdfObject names)
            {
                // A "Names" entry of any other object type means there is no name tree, and the
                // walk ends without hashing.
                if (!PdfObject.IsType(names, 4))
                {
                    return false;
                }
                TaskAwaiter<PdfObject> awaiter = ((ConfigNode)names).ResolveValueAsync("EmbeddedFiles", true).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    return Suspend(awaiter, 2);
                }
                return CollectNameTree(awaiter.GetResult());
            }

            private bool CollectNameTree(PdfObject embeddedFiles)
            {
                if (!PdfObject.IsType(embeddedFiles, 4))
                {
                    return false;
                }
                // MergePageListAsync appends the tree's nodes to dictionaries. Those nodes'
                // "Names" arrays are the only source of pairs.
                TaskAwaiter awaiter = MergePageListAsync((ConfigNode)embeddedFiles, dictionaries).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    return Suspend(awaiter, 3);
                }
                return StartCollectingPairs(awaiter);
            }

            private bool StartCollectingPairs(TaskAwaiter mergeAwaiter)
            {
                mergeAwaiter.GetResult();
                pairs = new List<CertificateValidation>();
                index = 0;
                return CollectPairs();
            }

            /// <summary>
            /// Resolves each collected node's "Names" entry in order, then sorts all pairs
            /// together, so hashing follows the order SortXrefEntries produces rather than the
            /// order the nodes were collected.
            /// </summary>
            private bool CollectPairs()
            {
                while (index < dictionaries.Count)
                {
                    TaskAwaiter<PdfObject> awaiter = dictionaries[index].ResolveValueAsync("Names", true).GetAwaiter();
                    if (!awaiter.IsCompleted)
                    {
                        return Suspend(awaiter, 4);
                    }
                    AddPairs(awaiter.GetResult());
                    index++;
                }
                SortXrefEntries(pairs);
                index = 0;
                return ProcessPairs();
            }

            /// <summary>
            /// Names arrays alternate key and value. A value whose key is not of type 14 is skipped
            /// together with its key.
            /// </summary>
            private void AddPairs(PdfObject names)
            {
                if (!PdfObject.IsType(names, 1))
                {
                    return;
                }
                PdfArray array = (PdfArray)names;
                // The count is halved with flooring: a 5-item array gives i = 0 and 1, reading
                // items 0/1 and 2/3, so the unpaired item 4 is ignored.
                for (int i = 0; i < array.GetCount() >> 1; i++)
                {
                    PdfObject key = array.GetItem(i << 1);
                    if (PdfObject.IsType(key, 14))
                    {
                        CertificateValidation pair = new CertificateValidation();
                        pair.Chain = (PdfString)key;
                        pair.Status = array.GetItem((i << 1) + 1);
                        pairs.Add(pair);
                    }
                }
            }

            /// <summary>
            /// Every path through HashCurrentPair advances index, through NextPair or FinishPair,
            /// so this loop cannot spin on one pair.
            /// </summary>
            private bool ProcessPairs()
            {
                while (index < pairs.Count)
                {
                    currentPair = pairs[index];
                    current = currentPair.Status;
                    // A Tile value is first reduced to its terminal object, and only that result
                    // is hashed.
                    if (PdfObject.IsType(current, 12))
                    {
                        TaskAwaiter<PdfObject> awaiter = ((Tile)current).GetTerminalAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            return Suspend(awaiter, 5);
                        }
                        current = awaiter.GetResult();
                    }
                    if (HashCurrentPair())
                    {
                        return true;
                    }
                }
                // The pair list is released once every pair is hashed. An empty list goes straight
                // to the final digest.
                pairs = null;
                return false;
            }

            /// <summary>
            /// Values that are not of type 4 contribute nothing and are skipped. Otherwise a new
            /// per-pair engine is created, and the key is fed into it before the value.
            /// </summary>
            private bool HashCurrentPair()
            {
                if (!PdfObject.IsType(current, 4))
                {
                    NextPair();
                    return false;
                }
                pageWriter = new CryptoEngine();
                pageWriter.InitializeHash(PdfUtil.DigestAlgorithmName(Output.GetAlgorithmId()));
                // AllObjects and References are passed through to EncryptAllAsync together with
                // the key.
                TaskAwaiter awaiter = EncryptAllAsync(pageWriter, currentPair.Chain, AllObjects, References, false).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    return Suspend(awaiter, 6);
                }
                return HashPairValue(awaiter);
            }

            /// <summary>
            /// Key and value share the per-pair engine, so the pair's digest covers both in that
            /// order.
            /// </summary>
            private bool HashPairValue(TaskAwaiter keyAwaiter)
            {
                keyAwaiter.GetResult();
                TaskAwaiter awaiter = EncryptAllAsync(pageWriter, current, AllObjects, References, false).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                    return Suspend(awaiter, 7);
                }
                FinishPair(awaiter);
                return false;
            }

            /// <summary>
            /// The pair's digest, not its raw bytes, is appended to buffer, and each appended entry
            /// is exactly one digest long.
            /// </summary>
            private void FinishPair(TaskAwaiter valueAwaiter)
            {
                valueAwaiter.GetResult();
                // A zero-length update flagged true ends the input before FinishHash reads the
                // digest.
                pageWriter.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
                byte[] digest = pageWriter.FinishHash();
                buffer.UpdateHashRange(digest, 0, digest.Length, false);
                pageWriter = null;
                NextPair();
            }

            private void NextPair()
            {
                currentPair = null;
                current = null;
                index++;
            }

            /// <summary>
            /// State and the awaiter are stored before AwaitUnsafeOnCompleted because the builder
            /// captures this struct at that call, and later writes to the local copy would be lost.
            /// </summary>
            private bool Suspend(TaskAwaiter<PdfObject> awaiter, int state)
            {
                State = state;
                objectAwaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return true;
            }

            private bool Suspend(TaskAwaiter awaiter, int state)
            {
                State = state;
                voidAwaiter = awaiter;
                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                return true;
            }

            /// <summary>
            /// Clearing the stored awaiter releases its task. State -1 marks the machine as running
            /// again before GetResult is called.
            /// </summary>
            private TaskAwaiter<PdfObject> TakeObjectAwaiter()
            {
                TaskAwaiter<PdfObject> awaiter = objectAwaiter;
                objectAwaiter = default(TaskAwaiter<PdfObject>);
                State = -1;
                return awaiter;
            }

            private TaskAwaiter TakeVoidAwaiter()
            {
                TaskAwaiter awaiter = voidAwaiter;
                voidAwaiter = default(TaskAwaiter);
                State = -1;
                return awaiter;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct ResolveNamesStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public CryptoEngine Output;
            public ConfigNode Root;
            public IList<PdfObject> Objects;
            public IList<PdfObject> ExtraObjects;
            public PdfDocument Context;
            private PdfObject current;
            private CryptoEngine buffer;
            private TaskAwaiter<PdfObject> pendingResultAwaiter;
            private TaskAwaiter pendingAwaiter;
            private TaskAwaiter<ConfigNode> dictionaryAwaiter;
            private TaskAwaiter<int> countAwaiter;
            private NumericField node;
        }
    }
}
