/*
 * Async state machines behind AnnotationWriter's encryption and object-scanning work. One writes a
 * crypt filter's Length, AuthEvent and CFM entries for a chosen mode. One derives a per-object key
 * and installs a new RC4 engine on the owner. One decides whether a string reference sits in a
 * cross-reference dictionary, one sorts nodes with an async comparer, and one gathers leaf objects
 * from nested containers. Each MoveNext runs synchronously until an awaited task is not yet
 * complete, then stores the awaiter and a resume State, registers itself with its Builder and
 * returns, and the next MoveNext resumes at that State. The remaining three machines finish at
 * once, two with no result and one with false.
 */
namespace PdfSigning
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    internal partial class AnnotationWriter : DocumentBase
    {
        private partial struct AuthenticationStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Any State outside 0 to 3 counts as a fresh start and runs the mode switch. The
            /// resume states are 0 after the length field is set, 1 after Length is added, 2 after
            /// AuthEvent and 3 after CFM. The entries go to Client in the order Length, AuthEvent,
            /// CFM, and each is awaited before the next one starts.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                AnnotationWriter owner = this.Handler;
                try
                {
                    TaskAwaiter pending;
                    if (state < 0 || state > 3)
                    {
                        int length;
                        this.cipherName = "";
                        // Mode picks the key length and the filter name: 1 gives 16 and V2, 2
                        // gives 16 and AESV2, 3 gives 32 and AESV3, and 0 gives length 0 and keeps
                        // the name set just above. Any other value throws before any object is
                        // created.
                        switch (this.Mode)
                        {
                        case 1:
                            length = 16;
                            this.cipherName = "V2";
                            break;
                        case 2:
                            length = 16;
                            this.cipherName = "AESV2";
                            break;
                        case 3:
                            length = 32;
                            this.cipherName = "AESV3";
                            break;
                        case 0:
                            length = 0;
                            break;
                        default:
                            throw new PdfException(0x354, "Unsupported encryption algorithm: " + this.Mode.ToString());
                        }
                        // The length goes into a NumericField bound to the owner's document, and
                        // that field later becomes the value of the Length entry, so SetIntAsync
                        // must finish first.
                        this.keyDeriver = NumericField.Create(owner.Context.Document);
                        pending = this.keyDeriver.SetIntAsync(length).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            // Both the local and the stored State become 0, so a later MoveNext
                            // enters the state 0 block and calls GetResult on the saved awaiter.
                            state = this.State = 0;
                            this.awaiter = pending;
                            this.Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                        state = 0;
                    }
                    else
                    {
                        // Resume path: take the saved awaiter, reset the field so the struct no
                        // longer holds the finished task, and mark State -1 while running.
                        pending = this.awaiter;
                        this.awaiter = default(TaskAwaiter);
                        this.State = -1;
                    }

                    if (state == 0)
                    {
                        // GetResult rethrows any failure from SetIntAsync, which then reaches the
                        // catch below.
                        pending.GetResult();
                        // Two path objects are built, DocOpen for the AuthEvent entry and the
                        // chosen filter name for the CFM entry.
                        this.docOpenHandler = RoutePath.Create(owner.Context.Document);
                        this.docOpenHandler.SetPath("DocOpen");
                        this.cfmHandler = RoutePath.Create(owner.Context.Document);
                        this.cfmHandler.SetPath(this.cipherName);
                        // Length is written only when the owner reports it is not authenticated.
                        // Otherwise control moves to state 1 with pending still holding the
                        // finished SetIntAsync awaiter, which the state 1 block replaces.
                        if (!owner.IsAuthenticated())
                        {
                            pending = this.Client.AddEntryAsync("Length", this.keyDeriver).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.State = 1;
                                this.awaiter = pending;
                                this.Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                return;
                            }
                            pending.GetResult();
                        }
                        state = 1;
                    }
                    else if (state == 1)
                    {
                        pending.GetResult();
                    }

                    // This block is reached both straight from the state 0 block and from a resume
                    // at state 1, so AuthEvent is written on every successful run.
                    if (state == 1)
                    {
                        pending = this.Client.AddEntryAsync("AuthEvent", this.docOpenHandler).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            this.State = 2;
                            this.awaiter = pending;
                            this.Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                        state = 2;
                    }

                    if (state == 2)
                    {
                        pending.GetResult();
                        // CFM is added last. If it finishes at once, the GetResult after this
                        // block observes it, and a resume with State 3 skips straight to that same
                        // GetResult.
                        pending = this.Client.AddEntryAsync("CFM", this.cfmHandler).GetAwaiter();
                        if (!pending.IsCompleted)
                        {
                            this.State = 3;
                            this.awaiter = pending;
                            this.Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                    }
                    pending.GetResult();
                }
                catch (Exception exception)
                {
                    // On failure the fields are cleared and State -2 marks the machine finished
                    // before the exception is passed to the Task.
                    this.State = -2;
                    this.cipherName = null;
                    this.keyDeriver = null;
                    this.docOpenHandler = null;
                    this.cfmHandler = null;
                    this.Builder.SetException(exception);
                    return;
                }
                // Success mirrors the failure path: finished State, cleared fields, then the Task
                // completes.
                this.State = -2;
                this.cipherName = null;
                this.keyDeriver = null;
                this.docOpenHandler = null;
                this.cfmHandler = null;
                this.Builder.SetResult();
            }

            /// <summary>
            /// Lets the Builder record the boxed copy of this struct, so later resumes run on that
            /// copy.
            /// </summary>
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Prepares owner.rc4Cipher for one object. The key is built from Node with a variant
        /// chosen by the node's type, and an RC4 engine is then made from it with a direction flag
        /// taken from Decrypt. There is one await, so State 0 means resume and any other value
        /// means a fresh start.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CipherSetupStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public AnnotationWriter Owner;
            /// <summary>
            /// Object whose key is derived; a type 14 node uses owner.stringKeyVariant and any
            /// other node uses owner.streamKeyVariant.
            /// </summary>
            public PdfObject Node;
            public bool Decrypt;
            /// <summary>
            /// Filled by BuildObjectKeyAsync; its bytes become the key handed to the engine.
            /// </summary>
            private ByteBuffer2 cipherParams;
            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = this.State;
                AnnotationWriter owner = this.Owner;
                try
                {
                    byte[] iv;
                    TaskAwaiter awaiter;
                    if (num != 0)
                    {
                        this.cipherParams = new ByteBuffer2();
                        // Default to the stream variant and switch only for type 14 nodes.
                        int length = owner.streamKeyVariant;
                        if (PdfObject.IsType(this.Node, 14))
                        {
                            length = owner.stringKeyVariant;
                        }
                        awaiter = owner.BuildObjectKeyAsync(this.Node, length, this.cipherParams).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = this.State = 0;
                            this.pendingAwaiter = awaiter;
                            this.Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.pendingAwaiter;
                        this.pendingAwaiter = new TaskAwaiter();
                        num = this.State = -1;
                    }
                    awaiter.GetResult();
                    // A new 8-byte array is passed as the IV argument and is not written to here.
                    iv = new byte[8];
                    // The new engine replaces whatever owner.rc4Cipher held, so callers must read
                    // it only after this task completes. The direction flag passed is the inverse
                    // of Decrypt.
                    owner.rc4Cipher = new CryptoEngine();
                    owner.rc4Cipher.InitializeSymmetric("rc4", this.cipherParams.ToArray(), iv, !this.Decrypt, CipherMode.CBC, PaddingMode.None);
                }
                catch (Exception exception)
                {
                    // cipherParams is released on both paths, so the finished machine keeps no key
                    // buffer.
                    this.State = -2;
                    this.cipherParams = null;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.cipherParams = null;
                this.Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Decides whether Reference sits in a cross-reference dictionary. The answer is true at
        /// once if owner.excludedObjects holds it, and true if its parent is a type 4 dictionary
        /// whose Type is XRef. Otherwise it is true only when the parent is a two-item array that
        /// is the very ID value of a type 4 dictionary whose Size exceeds 1 and which has a Root
        /// value or Type XRef. Any failed test ends with false.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct IsCrossRefStreamStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<bool> Builder;
            public AnnotationWriter Owner;
            public PdfString Reference;
            /// <summary>
            /// Set to the parent of Reference; when that is not an XRef dictionary, it is tested as
            /// the candidate ID array.
            /// </summary>
            private PdfObject node;
            private string typeName;
            private TaskAwaiter<string> typeAwaiter;
            /// <summary>
            /// Parent of the candidate ID array, read for Type, ID, Size and Root.
            /// </summary>
            private ConfigNode dictionary;
            private TaskAwaiter<PdfArray> idAwaiter;
            private TaskAwaiter<int> sizeAwaiter;
            private TaskAwaiter<PdfObject> rootAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                AnnotationWriter owner = this.Owner;
                bool result = false;
                try
                {
                    TaskAwaiter<string> typeWaiter = default(TaskAwaiter<string>);
                    TaskAwaiter<PdfArray> idWaiter = default(TaskAwaiter<PdfArray>);
                    TaskAwaiter<int> sizeWaiter = default(TaskAwaiter<int>);
                    TaskAwaiter<PdfObject> rootWaiter = default(TaskAwaiter<PdfObject>);
                    // States 0 and 1 both wait on a Type lookup and share typeAwaiter, while every
                    // other state has its own awaiter field. A fresh call matches no case and
                    // falls into the default step of the loop below.
                    switch (state)
                    {
                    case 0:
                    case 1:
                        typeWaiter = this.typeAwaiter;
                        this.typeAwaiter = default(TaskAwaiter<string>);
                        this.State = -1;
                        break;
                    case 2:
                        idWaiter = this.idAwaiter;
                        this.idAwaiter = default(TaskAwaiter<PdfArray>);
                        this.State = -1;
                        break;
                    case 3:
                        sizeWaiter = this.sizeAwaiter;
                        this.sizeAwaiter = default(TaskAwaiter<int>);
                        this.State = -1;
                        break;
                    case 4:
                        rootWaiter = this.rootAwaiter;
                        this.rootAwaiter = default(TaskAwaiter<PdfObject>);
                        this.State = -1;
                        break;
                    }

                    bool finished = false;
                    // Each pass runs one step, which either moves to another state, suspends and
                    // returns, or sets finished. The steps are default for entry, 0 for the Type
                    // of the direct parent, 5 for the shape of an ID array, 1 for its dictionary's
                    // Type, 2 for ID identity, 3 for Size and 4 for Root.
                    while (!finished)
                    {
                        switch (state)
                        {
                        case 0:
                            this.typeName = typeWaiter.GetResult();
                            // A direct parent with Type XRef answers true. Any other Type goes to
                            // step 5 with node still the dictionary, where the array test fails
                            // and the result stays false.
                            if (this.typeName.Equals("XRef"))
                            {
                                result = true;
                                finished = true;
                            }
                            else
                            {
                                state = 5;
                            }
                            break;
                        case 1:
                            // The Type read here is kept for step 4, and the ID lookup follows
                            // whatever its value is.
                            this.typeName = typeWaiter.GetResult();
                            idWaiter = this.dictionary.GetQuadAsync("ID", false).GetAwaiter();
                            if (!idWaiter.IsCompleted)
                            {
                                this.State = 2;
                                this.idAwaiter = idWaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref idWaiter, ref this);
                                return;
                            }
                            state = 2;
                            break;
                        case 2:
                            // The ID value must be the very object that holds Reference, not an
                            // equal copy; otherwise the result stays false.
                            if (!ReferenceEquals(this.node, idWaiter.GetResult()))
                            {
                                this.dictionary = null;
                                finished = true;
                                break;
                            }
                            sizeWaiter = this.dictionary.GetIntAsync("Size", 0, false).GetAwaiter();
                            if (!sizeWaiter.IsCompleted)
                            {
                                this.State = 3;
                                this.sizeAwaiter = sizeWaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref sizeWaiter, ref this);
                                return;
                            }
                            state = 3;
                            break;
                        case 3:
                            // A Size of 0 or 1 ends with false; for example Size 1 stops here,
                            // while Size 2 goes on to the Root lookup.
                            if (sizeWaiter.GetResult() <= 1)
                            {
                                this.dictionary = null;
                                finished = true;
                                break;
                            }
                            rootWaiter = this.dictionary.FindValueAsync("Root").GetAwaiter();
                            if (!rootWaiter.IsCompleted)
                            {
                                this.State = 4;
                                this.rootAwaiter = rootWaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref rootWaiter, ref this);
                                return;
                            }
                            state = 4;
                            break;
                        case 4:
                            // True if Root resolves to any object or if the dictionary's Type is
                            // XRef, so an XRef dictionary passes even without Root.
                            result = rootWaiter.GetResult() != null || this.typeName.Equals("XRef");
                            finished = true;
                            break;
                        case 5:
                            // Only an array of exactly two items whose parent is a type 4
                            // dictionary can continue; anything else ends with false.
                            if (!PdfObject.IsType(this.node, 1) || ((PdfArray) this.node).ItemCount() != 2 || !PdfObject.IsType(this.node.parent, 4))
                            {
                                finished = true;
                                break;
                            }
                            this.dictionary = (ConfigNode) this.node.parent;
                            typeWaiter = this.dictionary.GetTextOrAsync("Type", "", false).GetAwaiter();
                            if (!typeWaiter.IsCompleted)
                            {
                                this.State = 1;
                                this.typeAwaiter = typeWaiter;
                                this.Builder.AwaitUnsafeOnCompleted(ref typeWaiter, ref this);
                                return;
                            }
                            state = 1;
                            break;
                        default:
                            // A reference already in excludedObjects counts as a match at once,
                            // and no lookups are made.
                            if (owner.excludedObjects.Contains(this.Reference))
                            {
                                result = true;
                                finished = true;
                                break;
                            }
                            this.node = this.Reference.parent;
                            if (PdfObject.IsType(this.node, 4))
                            {
                                typeWaiter = ((ConfigNode) this.node).GetTextOrAsync("Type", "", false).GetAwaiter();
                                if (!typeWaiter.IsCompleted)
                                {
                                    this.State = 0;
                                    this.typeAwaiter = typeWaiter;
                                    this.Builder.AwaitUnsafeOnCompleted(ref typeWaiter, ref this);
                                    return;
                                }
                                state = 0;
                            }
                            else
                            {
                                state = 5;
                            }
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.node = null;
                    this.typeName = null;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.node = null;
                this.typeName = null;
                this.Builder.SetResult(result);
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Completes its Task successfully on the first MoveNext without doing any work; the try
        /// block is empty, so the catch path cannot run.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EmptyTaskStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Sorts Items in place in ascending order of CompareNodesAsync. It uses bubble passes that
        /// walk from the end toward outer and carry each smaller node forward. Lists of zero or one
        /// item are left as they are. A pass with no moves ends the sort early, and equal nodes
        /// keep their order because only a result below zero moves an item.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SortStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public IList<ConfigNode> Items;
            /// <summary>
            /// Index of the final item, fixed at Count - 1 for the whole sort.
            /// </summary>
            private int last;
            /// <summary>
            /// Set when the current pass moved any node; a pass that leaves it false stops the
            /// sort.
            /// </summary>
            private bool swapped;
            /// <summary>
            /// Number of leading positions already settled; each full pass brings the smallest
            /// remaining node to index outer.
            /// </summary>
            private int outer;
            /// <summary>
            /// Position of the node being compared with its left neighbour, moving down from last
            /// to outer + 1.
            /// </summary>
            private int inner;
            private ConfigNode current;
            private TaskAwaiter<int> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    TaskAwaiter<int> comparison = default(TaskAwaiter<int>);
                    // State 0 is the only suspension point, so resumed means a comparison is
                    // pending. Resuming skips the setup of both loops and re-enters the inner loop
                    // at the stored inner and current.
                    bool resumed = state == 0;
                    bool sorting = resumed;
                    if (resumed)
                    {
                        comparison = this.awaiter;
                        this.awaiter = new TaskAwaiter<int>();
                        state = this.State = -1;
                    }
                    else if (this.Items.Count > 1)
                    {
                        this.last = this.Items.Count - 1;
                        this.outer = 0;
                        sorting = true;
                    }

                    if (sorting)
                    {
                        while (resumed || this.outer < this.last)
                        {
                            if (!resumed)
                            {
                                this.swapped = false;
                                this.inner = this.last;
                            }
                            while (resumed || this.inner > this.outer)
                            {
                                if (!resumed)
                                {
                                    this.current = this.Items[this.inner];
                                    ConfigNode previous = this.Items[this.inner - 1];
                                    // current is compared with its left neighbour, and a negative
                                    // result means current belongs earlier.
                                    comparison = AnnotationWriter.CompareNodesAsync(this.current, previous).GetAwaiter();
                                    if (!comparison.IsCompleted)
                                    {
                                        state = this.State = 0;
                                        this.awaiter = comparison;
                                        this.Builder.AwaitUnsafeOnCompleted(ref comparison, ref this);
                                        return;
                                    }
                                }
                                resumed = false;
                                if (comparison.GetResult() < 0)
                                {
                                    // The swap is a remove followed by an insert at inner - 1,
                                    // which works on any IList. Example: with [B, A] and A ordered
                                    // before B, last is 1, outer is 0 and inner is 1. A is moved
                                    // to index 0, swapped is set and inner becomes 0, ending the
                                    // pass. outer becomes 1, and the loop stops because 1 is not
                                    // below 1.
                                    ConfigNode node = this.current;
                                    this.Items.RemoveAt(this.inner);
                                    this.Items.Insert(this.inner - 1, node);
                                    this.swapped = true;
                                }
                                this.current = null;
                                this.inner--;
                            }
                            // A full pass with no move means the remaining items are already
                            // ordered.
                            if (!this.swapped)
                            {
                                break;
                            }
                            this.outer++;
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Drains Pending, a work queue of containers, and collects leaf objects of type 13 or 14
        /// into Results in the order found. Type 4 items are read as dictionaries whose children
        /// come from GetChildAsync, and type 1 items as arrays read with GetItem. Nested containers
        /// are appended to Pending, so levels are visited breadth first. Pending ends empty,
        /// containers never go into Results, and items of other types are dropped.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct FlattenStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public List<PdfObject> Pending;
            public List<PdfObject> Results;
            /// <summary>
            /// Counts the items taken in the current sweep; the inner loop stops when it meets
            /// Pending.Count, and the outer loop starts a new sweep while items remain.
            /// </summary>
            private int pendingIndex;
            private ConfigNode dictionary;
            private PdfArray array;
            private int count;
            private int index;
            private TaskAwaiter<PdfObject> itemAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int state = this.State;
                try
                {
                    TaskAwaiter<PdfObject> childAwaiter = default(TaskAwaiter<PdfObject>);
                    // State 0 is the only suspension point and always sits inside a dictionary
                    // child fetch. The front of Pending is still the container being scanned,
                    // because it is removed only after all its children are read.
                    bool resumed = state == 0;
                    if (resumed)
                    {
                        childAwaiter = this.itemAwaiter;
                        this.itemAwaiter = new TaskAwaiter<PdfObject>();
                        state = this.State = -1;
                    }
                    while (resumed || this.Pending.Count > 0)
                    {
                        if (!resumed)
                        {
                            this.pendingIndex = 0;
                        }
                        while (resumed || this.pendingIndex < this.Pending.Count)
                        {
                            // Items are taken from the front and removed at the end of the step,
                            // so Pending behaves as a queue. Example: if Pending holds only arr,
                            // and arr holds s1 of type 13 and d of type 4 holding s2 of type 14,
                            // s1 goes to Results and d to Pending, and arr is removed. d then
                            // yields s2, and Results ends as s1, s2.
                            PdfObject item = resumed ? null : this.Pending[0];
                            if (resumed || PdfObject.IsType(item, 1) || PdfObject.IsType(item, 4))
                            {
                                if (!resumed)
                                {
                                    this.dictionary = null;
                                    this.array = null;
                                    if (PdfObject.IsType(item, 4))
                                    {
                                        this.dictionary = (ConfigNode) item;
                                        this.count = this.dictionary.ChildCount();
                                    }
                                    else
                                    {
                                        this.array = (PdfArray) item;
                                        this.count = this.array.ItemCount();
                                    }
                                    this.index = 0;
                                }
                                while (resumed || this.index < this.count)
                                {
                                    if (resumed)
                                    {
                                        item = childAwaiter.GetResult();
                                        resumed = false;
                                    }
                                    else if (this.dictionary != null)
                                    {
                                        childAwaiter = this.dictionary.GetChildAsync(this.index).GetAwaiter();
                                        if (!childAwaiter.IsCompleted)
                                        {
                                            state = this.State = 0;
                                            this.itemAwaiter = childAwaiter;
                                            this.Builder.AwaitUnsafeOnCompleted(ref childAwaiter, ref this);
                                            return;
                                        }
                                        item = childAwaiter.GetResult();
                                    }
                                    else
                                    {
                                        item = this.array.GetItem(this.index);
                                    }
                                    // Leaves are collected, child containers are queued for a
                                    // later step, and anything else is skipped.
                                    if (PdfObject.IsType(item, 13) || PdfObject.IsType(item, 14))
                                    {
                                        this.Results.Add(item);
                                    }
                                    else if (PdfObject.IsType(item, 4) || PdfObject.IsType(item, 1))
                                    {
                                        this.Pending.Add(item);
                                    }
                                    this.index++;
                                }
                                this.dictionary = null;
                                this.array = null;
                            }
                            else if (PdfObject.IsType(item, 14) || PdfObject.IsType(item, 13))
                            {
                                this.Results.Add(item);
                            }
                            // Removing the front item shrinks Pending while appended children grow
                            // it, and pendingIndex rises as well. One sweep can therefore end
                            // before Pending is empty, and the outer loop then starts another.
                            this.Pending.RemoveAt(0);
                            this.pendingIndex++;
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Like EmptyTaskStateMachine, it finishes its Task at once without doing any work.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EmptyVoidStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Completes its Task&lt;bool&gt; with false on the first MoveNext.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct FalseTaskStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<bool> Builder;

            void IAsyncStateMachine.MoveNext()
            {
                bool result;
                try
                {
                    result = false;
                }
                catch (Exception exception)
                {
                    this.State = -2;
                    this.Builder.SetException(exception);
                    return;
                }
                this.State = -2;
                this.Builder.SetResult(result);
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.Builder.SetStateMachine(stateMachine);
            }
        }
    }
}
