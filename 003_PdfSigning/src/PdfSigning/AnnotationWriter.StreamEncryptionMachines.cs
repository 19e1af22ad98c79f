/*
 * Encrypts the objects of a PDF document asynchronously, using hand-written async state machines
 * nested in AnnotationWriter. StreamCryptStateMachine encrypts a PdfString's decoded bytes.
 * ProcessStreamStateMachine re-reads and encrypts a stream's data, or for unencrypted metadata
 * adds a Crypt entry to its Filter array. CollectKidsStateMachine walks nodes through their Kids
 * arrays in pre-order, and EncryptObjectStateMachine sends an object to the stream or string
 * routine by its type. Each MoveNext loops over a local step, so an await that has already
 * finished continues at once; only an unfinished await stores State and returns. The cipher is
 * picked from owner.encryptionAlgorithm together with stringFilterMethod or cryptFilterMethod.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PdfSigning;

internal partial class AnnotationWriter : DocumentBase
{
    private partial struct CompletionStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Hands the boxed copy of the state machine to the builder, so later resumptions run
        /// against the same instance and its fields.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct CountPagesStateMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder<int> Builder;
        public ConfigNode Document;
        /// <summary>
        /// Kept as a field, not a local, so the pending string result survives a suspension of the
        /// machine.
        /// </summary>
        private TaskAwaiter<string> awaiter;
    }

    /// <summary>
    /// Encrypts one PdfString in place, unless IsCrossReferenceObjectAsync reports it as a
    /// cross-reference object. The string's decoded bytes are taken, and on each cipher path they
    /// are written back encrypted through WriteEncodedAsync.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct StreamCryptStateMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder Builder;
        public AnnotationWriter Owner;
        public PdfString Stream;
        /// <summary>
        /// Decoded bytes of the string, held across awaits until they are encrypted, and set to
        /// null when the machine ends either way.
        /// </summary>
        private byte[] plainData;
        private int dataLength;
        /// <summary>
        /// Holds the cross-reference check while it is pending; it is read back in case 0.
        /// </summary>
        private TaskAwaiter<bool> flagAwaiter;
        private TaskAwaiter awaiter;
        /// <summary>
        /// The AES initialization vector, which lives from its creation in case 0 until case 3
        /// writes it in front of the ciphertext; case 4 then sets it to null.
        /// </summary>
        private byte[] cryptIv;

        /// <summary>
        /// Stores the awaiter before testing it, so a resumed MoveNext can read it from the field.
        /// Returns false when the task has already finished, and the caller then moves on to
        /// resumeState itself. Returns true after the continuation is scheduled, and MoveNext must
        /// then return at once. State is set before AwaitUnsafeOnCompleted because the continuation
        /// may run right away on another thread.
        /// </summary>
        private bool AwaitPending(TaskAwaiter pending, int resumeState)
        {
            awaiter = pending;
            if (pending.IsCompleted)
            {
                return false;
            }
            State = resumeState;
            Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
            return true;
        }

        /// <summary>
        /// Clears the stored awaiter and sets State back to -1, which marks the machine as running.
        /// GetResult then rethrows any fault of the awaited task into MoveNext's catch block.
        /// </summary>
        private void CompletePending()
        {
            TaskAwaiter completed = awaiter;
            awaiter = default(TaskAwaiter);
            State = -1;
            completed.GetResult();
        }

        /// <summary>
        /// A new machine reaches the default case, because State only holds 0 to 5 once it is
        /// suspended. Every path ends at case 2, 4 or 5, or exits early when the string is a
        /// cross-reference object.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            AnnotationWriter owner = Owner;
            try
            {
                int step = State;
                bool finished = false;
                while (!finished)
                {
                    switch (step)
                    {
                        case 0:
                        {
                            // Resumes after the cross-reference check. A true result finishes the
                            // machine and leaves the string untouched.
                            TaskAwaiter<bool> check = flagAwaiter;
                            flagAwaiter = default(TaskAwaiter<bool>);
                            State = -1;
                            if (check.GetResult())
                            {
                                finished = true;
                                break;
                            }
                            // The decoded bytes and their length are taken once and then reused by
                            // whichever cipher branch runs.
                            plainData = Stream.DecodeValue();
                            dataLength = plainData.Length;
                            Stream.SetEncodedBytes(plainData, dataLength);
                            // The RC4 path: algorithms 1 and 2, or 4 when the string filter method
                            // is 1. The AES branch after it also tests stringFilterMethod.
                            if (owner.encryptionAlgorithm == 1 || owner.encryptionAlgorithm == 2 || (owner.encryptionAlgorithm == 4 && owner.stringFilterMethod == 1))
                            {
                                if (AwaitPending(owner.InitCipherAsync(Stream, true).GetAwaiter(), 1))
                                {
                                    return;
                                }
                                step = 1;
                            }
                            else if ((owner.encryptionAlgorithm == 4 && owner.stringFilterMethod == 2) || (owner.encryptionAlgorithm == 5 && owner.stringFilterMethod == 3))
                            {
                                // A fresh random 16-byte IV is made for each string. The same
                                // array goes to EncryptObjectWithKeyAsync and later becomes the
                                // first 16 bytes of the output.
                                cryptIv = new byte[16];
                                CryptoEngine.FillRandom(cryptIv, 0, cryptIv.Length);
                                if (AwaitPending(owner.EncryptObjectWithKeyAsync(Stream, cryptIv, true).GetAwaiter(), 3))
                                {
                                    return;
                                }
                                step = 3;
                            }
                            else if (owner.encryptionAlgorithm == 4)
                            {
                                // Algorithm 4 with a string filter method other than 1 or 2 takes
                                // this path. The plain bytes are run through TryDecryptBuffer and
                                // TryFinalizeBuffer into a buffer, and the buffer's bytes are
                                // written.
                                ByteBuffer2 buffer = new ByteBuffer2();
                                owner.ThrowUnsupportedObject(Stream);
                                owner.TryDecryptBuffer(plainData, 0, dataLength, buffer);
                                owner.TryFinalizeBuffer(buffer);
                                if (AwaitPending(Stream.WriteEncodedAsync(buffer.ToByteArray()).GetAwaiter(), 5))
                                {
                                    return;
                                }
                                step = 5;
                            }
                            else
                            {
                                // Any other combination, for example algorithm 3, or algorithm 5
                                // with a method other than 3, fails with code 852.
                                throw new PdfException(852, "Unsupported encryption algorithm: " + owner.encryptionAlgorithm.ToString());
                            }
                            break;
                        }
                        case 1:
                        {
                            CompletePending();
                            // Runs once InitCipherAsync has finished preparing rc4Cipher for this
                            // string, and encrypts plainData from 0 to dataLength.
                            byte[] encrypted = owner.EncryptBlock(owner.rc4Cipher, plainData, 0, dataLength, true);
                            if (AwaitPending(Stream.WriteEncodedAsync(encrypted).GetAwaiter(), 2))
                            {
                                return;
                            }
                            step = 2;
                            break;
                        }
                        case 2:
                            CompletePending();
                            finished = true;
                            break;
                        case 3:
                        {
                            CompletePending();
                            byte[] encrypted = owner.ProcessAesBlock(plainData, 0, dataLength, true);
                            ByteBuffer2 buffer = new ByteBuffer2();
                            // The output is the IV followed by the ciphertext. If ProcessAesBlock
                            // returns 32 bytes, 16 + 32 = 48 bytes are written.
                            buffer.AssignFirstBytes(cryptIv, 16);
                            buffer.WriteBytes(encrypted);
                            if (AwaitPending(Stream.WriteEncodedAsync(buffer.ToByteArray()).GetAwaiter(), 4))
                            {
                                return;
                            }
                            step = 4;
                            break;
                        }
                        case 4:
                            CompletePending();
                            cryptIv = null;
                            finished = true;
                            break;
                        case 5:
                            CompletePending();
                            finished = true;
                            break;
                        default:
                        {
                            // Start: the cross-reference test is the first await. Its awaiter
                            // lives in flagAwaiter, apart from the non-generic awaiter field,
                            // because its result type is bool.
                            TaskAwaiter<bool> check = owner.IsCrossReferenceObjectAsync(Stream).GetAwaiter();
                            flagAwaiter = check;
                            if (!check.IsCompleted)
                            {
                                State = 0;
                                Builder.AwaitUnsafeOnCompleted(ref check, ref this);
                                return;
                            }
                            step = 0;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // State -2 marks the machine as finished. The decoded bytes are released before
                // the task is faulted.
                State = -2;
                plainData = null;
                Builder.SetException(ex);
                return;
            }
            // Normal completion follows the same cleanup as the fault path, then completes the
            // task.
            State = -2;
            plainData = null;
            Builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Encrypts the data of one stream object. Streams whose Type is XRef are left alone. Otherwise
    /// the content is extracted and the encoded bytes are cleared. The metadata stream, when
    /// metadata is not encrypted, only gets a Crypt entry in its Filter array and is not encrypted.
    /// In incremental mode the stream is flate-filtered and read again. Encryption then follows the
    /// same three cipher paths as for strings, but chosen by cryptFilterMethod.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ProcessStreamStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// These step numbers are used only inside the loop and are never stored in State. They sit
        /// above the resume points 0 to 15, so the two sets cannot collide.
        /// </summary>
        private const int MarkCryptStep = 16;
        private const int PrepareCipherStep = 17;

        public int State;
        public AsyncTaskMethodBuilder Builder;
        public PdfStream2 Document;
        public AnnotationWriter Owner;
        /// <summary>
        /// The stream's dictionary, read at the start and used for the Type check and for any
        /// Filter changes.
        /// </summary>
        private ConfigNode rootNode;
        private byte[] streamData;
        private TaskAwaiter<string> typeAwaiter;
        private TaskAwaiter<byte[]> dataAwaiter;
        /// <summary>
        /// The Filter array that the Crypt name is appended to, whether it already existed, was
        /// created empty, or was built around a single existing value.
        /// </summary>
        private PdfArray filterDict;
        private TaskAwaiter sharedAwaiter;
        private TaskAwaiter<PdfObject> filterAwaiter;
        private byte[] cryptIv;

        /// <summary>
        /// Same pattern as in StreamCryptStateMachine. A single non-generic awaiter field serves
        /// every plain Task await, because only one await is outstanding at a time.
        /// </summary>
        private bool AwaitShared(TaskAwaiter pending, int resumeState)
        {
            sharedAwaiter = pending;
            if (pending.IsCompleted)
            {
                return false;
            }
            State = resumeState;
            Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
            return true;
        }

        private void TakeShared()
        {
            TaskAwaiter completed = sharedAwaiter;
            sharedAwaiter = default(TaskAwaiter);
            State = -1;
            completed.GetResult();
        }

        /// <summary>
        /// Variant for the byte[] content reads. It is used after the Type check and again after
        /// the flate filter is applied.
        /// </summary>
        private bool AwaitData(TaskAwaiter<byte[]> pending, int resumeState)
        {
            dataAwaiter = pending;
            if (pending.IsCompleted)
            {
                return false;
            }
            State = resumeState;
            Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
            return true;
        }

        private byte[] TakeData()
        {
            TaskAwaiter<byte[]> completed = dataAwaiter;
            dataAwaiter = default(TaskAwaiter<byte[]>);
            State = -1;
            return completed.GetResult();
        }

        void IAsyncStateMachine.MoveNext()
        {
            AnnotationWriter owner = Owner;
            try
            {
                int step = State;
                bool finished = false;
                while (!finished)
                {
                    switch (step)
                    {
                        case 0:
                        {
                            TaskAwaiter<string> typeResult = typeAwaiter;
                            typeAwaiter = default(TaskAwaiter<string>);
                            State = -1;
                            // GetTextOrAsync defaults to an empty string, so a dictionary without
                            // Type is processed normally; only an exact "XRef" skips the stream.
                            if (typeResult.GetResult() == "XRef")
                            {
                                finished = true;
                                break;
                            }
                            if (AwaitData(Document.ExtractStreamContentAsync().GetAwaiter(), 1))
                            {
                                return;
                            }
                            step = 1;
                            break;
                        }
                        case 1:
                            streamData = TakeData();
                            // The extracted bytes are kept in streamData, and the stream's encoded
                            // bytes are replaced with an empty array before any branch runs.
                            Document.StoreEncodedBytes(SecurityProviderBase.EmptyBytes);
                            // The identity check with ReferenceEquals matches only the owner's own
                            // metadataStream object. When encryptMetadata is false, this path ends
                            // at case 8 without encrypting streamData.
                            if (ReferenceEquals(Document, owner.metadataStream) && !owner.encryptMetadata)
                            {
                                if (AwaitShared(rootNode.SetEnabledAsync(true).GetAwaiter(), 2))
                                {
                                    return;
                                }
                                step = 2;
                            }
                            else if (owner.Context.IsIncremental)
                            {
                                if (AwaitShared(PdfUtil.ApplyFlateFilterAsync(Document, false).GetAwaiter(), 9))
                                {
                                    return;
                                }
                                step = 9;
                            }
                            else
                            {
                                step = PrepareCipherStep;
                            }
                            break;
                        case 2:
                        {
                            TakeShared();
                            // Looks up the current Filter value so that Crypt can be added to it.
                            TaskAwaiter<PdfObject> lookup = rootNode.FindValueAsync("Filter").GetAwaiter();
                            filterAwaiter = lookup;
                            if (!lookup.IsCompleted)
                            {
                                State = 3;
                                Builder.AwaitUnsafeOnCompleted(ref lookup, ref this);
                                return;
                            }
                            step = 3;
                            break;
                        }
                        case 3:
                        {
                            TaskAwaiter<PdfObject> lookup = filterAwaiter;
                            filterAwaiter = default(TaskAwaiter<PdfObject>);
                            State = -1;
                            PdfObject filter = lookup.GetResult();
                            filterDict = null;
                            // Missing Filter: a new empty array is added under Filter. Type 9: the
                            // value is wrapped in a new array. Type 1: the existing array is
                            // reused. Any other value fails with code 820.
                            if (filter == null)
                            {
                                filterDict = PdfArray.Create(owner.Context.Document);
                                if (AwaitShared(rootNode.AddEntryAsync("Filter", filterDict).GetAwaiter(), 4))
                                {
                                    return;
                                }
                                step = 4;
                            }
                            else if (PdfObject.IsType(filter, 9))
                            {
                                filterDict = PdfArray.Create(owner.Context.Document);
                                // The single value is removed from the dictionary, placed into the
                                // new array, and case 5 adds the array back under Filter. The
                                // entry ends up holding an array of that one value.
                                rootNode.RemoveValue(filter);
                                if (AwaitShared(filterDict.AddAsync(filter).GetAwaiter(), 5))
                                {
                                    return;
                                }
                                step = 5;
                            }
                            else if (PdfObject.IsType(filter, 1))
                            {
                                filterDict = (PdfArray)filter;
                                step = MarkCryptStep;
                            }
                            else
                            {
                                throw new PdfException(820, "Invalid stream dictionary.");
                            }
                            break;
                        }
                        case 4:
                            TakeShared();
                            step = MarkCryptStep;
                            break;
                        case 5:
                            TakeShared();
                            if (AwaitShared(rootNode.AddEntryAsync("Filter", filterDict).GetAwaiter(), 6))
                            {
                                return;
                            }
                            step = 6;
                            break;
                        case 6:
                            TakeShared();
                            step = MarkCryptStep;
                            break;
                        case MarkCryptStep:
                            // Every Filter form reaches this point before Crypt is added: the
                            // array is flushed first, then case 7 appends the name.
                            if (AwaitShared(filterDict.FlushAsync(true).GetAwaiter(), 7))
                            {
                                return;
                            }
                            step = 7;
                            break;
                        case 7:
                        {
                            TakeShared();
                            // Crypt is appended last. A Filter that held one value ends up as a
                            // two-entry array, with Crypt second.
                            RoutePath cryptName = RoutePath.Create(owner.Context.Document);
                            cryptName.SetPath("Crypt");
                            if (AwaitShared(filterDict.AddAsync(cryptName).GetAwaiter(), 8))
                            {
                                return;
                            }
                            step = 8;
                            break;
                        }
                        case 8:
                            TakeShared();
                            finished = true;
                            break;
                        case 9:
                            TakeShared();
                            if (AwaitData(Document.ExtractStreamContentAsync().GetAwaiter(), 10))
                            {
                                return;
                            }
                            step = 10;
                            break;
                        case 10:
                            streamData = TakeData();
                            step = PrepareCipherStep;
                            break;
                        case PrepareCipherStep:
                            // The CRLF prefix is set before the exclusion check, so excluded
                            // streams get it too.
                            Document.SetPrefixBytes(SecurityProviderBase.CrLfBytes);
                            // A stream already listed in excludedObjects is not encrypted a
                            // second time.
                            if (owner.excludedObjects.IndexOf(Document) >= 0)
                            {
                                finished = true;
                                break;
                            }
                            // Same cipher choice as for strings, but tested against
                            // cryptFilterMethod instead of stringFilterMethod.
                            if (owner.encryptionAlgorithm == 1 || owner.encryptionAlgorithm == 2 || (owner.encryptionAlgorithm == 4 && owner.cryptFilterMethod == 1))
                            {
                                if (AwaitShared(owner.InitCipherAsync(Document, true).GetAwaiter(), 11))
                                {
                                    return;
                                }
                                step = 11;
                            }
                            else if ((owner.encryptionAlgorithm == 4 && owner.cryptFilterMethod == 2) || (owner.encryptionAlgorithm == 5 && owner.cryptFilterMethod == 3))
                            {
                                cryptIv = new byte[16];
                                CryptoEngine.FillRandom(cryptIv, 0, cryptIv.Length);
                                if (AwaitShared(owner.EncryptObjectWithKeyAsync(Document, cryptIv, true).GetAwaiter(), 13))
                                {
                                    return;
                                }
                                step = 13;
                            }
                            else if (owner.encryptionAlgorithm == 4)
                            {
                                ByteBuffer2 buffer = new ByteBuffer2();
                                owner.ThrowUnsupportedObject(Document);
                                // As in the string path, algorithm 4 with another method sends the
                                // bytes through TryDecryptBuffer and TryFinalizeBuffer, and stores
                                // the buffer as the stream's data.
                                owner.TryDecryptBuffer(streamData, 0, streamData.Length, buffer);
                                owner.TryFinalizeBuffer(buffer);
                                if (AwaitShared(Document.SetStreamDataAsync(buffer.ToByteArray()).GetAwaiter(), 15))
                                {
                                    return;
                                }
                                step = 15;
                            }
                            else
                            {
                                throw new PdfException(852, "Unsupported encryption algorithm: " + owner.encryptionAlgorithm.ToString());
                            }
                            break;
                        case 11:
                        {
                            TakeShared();
                            byte[] encrypted = owner.EncryptBlock(owner.rc4Cipher, streamData, 0, streamData.Length, true);
                            // The result is cut back to the input length. If EncryptBlock returns
                            // 105 bytes for 100 bytes of input, only the first 100 are stored.
                            if (encrypted.Length > streamData.Length)
                            {
                                encrypted = StringUtil.CopyRange(encrypted, 0, streamData.Length);
                            }
                            if (AwaitShared(Document.SetStreamDataAsync(encrypted).GetAwaiter(), 12))
                            {
                                return;
                            }
                            step = 12;
                            break;
                        }
                        case 12:
                            TakeShared();
                            finished = true;
                            break;
                        case 13:
                        {
                            TakeShared();
                            byte[] encrypted = owner.ProcessAesBlock(streamData, 0, streamData.Length, true);
                            ByteBuffer2 buffer = new ByteBuffer2();
                            // Output layout is the 16-byte IV and then the ciphertext, the same as
                            // for strings.
                            buffer.AssignFirstBytes(cryptIv, 16);
                            buffer.WriteBytes(encrypted);
                            if (AwaitShared(Document.SetStreamDataAsync(buffer.ToByteArray()).GetAwaiter(), 14))
                            {
                                return;
                            }
                            step = 14;
                            break;
                        }
                        case 14:
                            TakeShared();
                            cryptIv = null;
                            finished = true;
                            break;
                        case 15:
                            TakeShared();
                            finished = true;
                            break;
                        default:
                        {
                            // Start: the dictionary is fetched once and kept in rootNode, because
                            // the metadata path edits it later.
                            rootNode = Document.GetDictionary();
                            TaskAwaiter<string> typeCheck = rootNode.GetTextOrAsync("Type", "", false).GetAwaiter();
                            typeAwaiter = typeCheck;
                            if (!typeCheck.IsCompleted)
                            {
                                State = 0;
                                Builder.AwaitUnsafeOnCompleted(ref typeCheck, ref this);
                                return;
                            }
                            step = 0;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Releases the dictionary and the data before the task is faulted; the success
                // path below does the same before SetResult.
                State = -2;
                rootNode = null;
                streamData = null;
                Builder.SetException(ex);
                return;
            }
            State = -2;
            rootNode = null;
            streamData = null;
            Builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Fills Output with Root and every node reachable through Kids arrays, in pre-order. Entries
    /// of type 4 are queued as nodes. Any other entry is skipped, and a node whose Kids value is
    /// not an array is treated as a leaf. Output is cleared first, so its earlier contents are
    /// lost.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct CollectKidsStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Loop-only steps that are never stored in State. The only resume points are 0 and 1,
        /// which is why any other State starts from StartStep.
        /// </summary>
        private const int StartStep = 10;
        private const int NextNodeStep = 11;
        private const int NextKidStep = 12;
        private const int NodeDoneStep = 13;

        public int State;
        public AsyncTaskMethodBuilder Builder;
        public ConfigNode Root;
        public IList<ConfigNode> Output;

        /// <summary>
        /// Work list. Index 0 always holds the node being expanded, and its kids are inserted
        /// directly behind it.
        /// </summary>
        private IList<ConfigNode> pending;
        private ConfigNode current;
        private TaskAwaiter<PdfObject> awaiter;
        private PdfArray kids;
        /// <summary>
        /// index walks the current Kids array. insertAt is the pending slot for the next kid; it
        /// starts at 1, just after the current node.
        /// </summary>
        private int index;
        private int insertAt;

        private bool AwaitLookup(TaskAwaiter<PdfObject> lookup, int resumeState)
        {
            awaiter = lookup;
            if (lookup.IsCompleted)
            {
                return false;
            }
            State = resumeState;
            Builder.AwaitUnsafeOnCompleted(ref lookup, ref this);
            return true;
        }

        private PdfObject TakeLookup()
        {
            TaskAwaiter<PdfObject> completed = awaiter;
            awaiter = default(TaskAwaiter<PdfObject>);
            State = -1;
            return completed.GetResult();
        }

        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // A fresh machine has State -1, which maps to StartStep; only a resumed machine
                // continues at 0 or 1.
                int step = State == 0 || State == 1 ? State : StartStep;
                bool finished = false;
                while (!finished)
                {
                    switch (step)
                    {
                        case StartStep:
                            pending = new List<ConfigNode>();
                            pending.Add(Root);
                            Output.Clear();
                            step = NextNodeStep;
                            break;
                        case NextNodeStep:
                            if (pending.Count > 0)
                            {
                                current = pending[0];
                                // The current node stays at pending[0] while its Kids are resolved
                                // and its kids are queued.
                                if (AwaitLookup(current.ResolveValueAsync("Kids", true).GetAwaiter(), 0))
                                {
                                    return;
                                }
                                step = 0;
                            }
                            else
                            {
                                finished = true;
                            }
                            break;
                        case 0:
                        {
                            PdfObject kidsValue = TakeLookup();
                            if (PdfObject.IsType(kidsValue, 1))
                            {
                                kids = (PdfArray)kidsValue;
                                index = 0;
                                insertAt = 1;
                                step = NextKidStep;
                            }
                            else
                            {
                                step = NodeDoneStep;
                            }
                            break;
                        }
                        case NextKidStep:
                            // Count2 is read on every pass, and the loop ends once index reaches
                            // it. An empty array queues nothing.
                            if (index < kids.Count2())
                            {
                                if (AwaitLookup(kids.GetItemAsync(index, true).GetAwaiter(), 1))
                                {
                                    return;
                                }
                                step = 1;
                            }
                            else
                            {
                                kids = null;
                                step = NodeDoneStep;
                            }
                            break;
                        case 1:
                        {
                            PdfObject kid = TakeLookup();
                            if (PdfObject.IsType(kid, 4))
                            {
                                // Each kid is inserted right behind the current node and the kids
                                // queued before it, ahead of its later siblings. This keeps the
                                // kids in their array order and gives pre-order. For example, if R
                                // has kids A and B, pending becomes [R, A, B]. Once R is removed,
                                // A's kids are inserted before B.
                                pending.Insert(insertAt++, (ConfigNode)kid);
                            }
                            // The index advances for every entry, including skipped ones, so it
                            // always follows the position in the array. A skipped entry takes no
                            // slot in pending.
                            index++;
                            step = NextKidStep;
                            break;
                        }
                        case NodeDoneStep:
                            // A node goes into Output only after all its kids are queued. Removing
                            // index 0 then brings the first kid to the front. Trace: R has kids A
                            // and B, and A has kid C. pending goes [R] → [R,A,B] → [A,B] → [A,C,B]
                            // → [C,B] → [B] → [], and Output becomes R, A, C, B.
                            Output.Add(current);
                            pending.RemoveAt(0);
                            current = null;
                            step = NextNodeStep;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The work list is released on failure and on success. Output keeps whatever nodes
                // were added before the exception.
                State = -2;
                pending = null;
                Builder.SetException(ex);
                return;
            }
            State = -2;
            pending = null;
            Builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }

    /// <summary>
    /// Routes an object to DecryptStreamAsync when its type is 13 and to DecryptStringAsync when
    /// its type is 14. Any other type fails with code 868. A CryptographicException from either
    /// call is rethrown as PdfException 868 that names the object.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct EncryptObjectStateMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder Builder;
        public PdfObject Target;
        public AnnotationWriter Owner;
        private TaskAwaiter encryptAwaiter;

        void IAsyncStateMachine.MoveNext()
        {
            AnnotationWriter owner = Owner;
            try
            {
                try
                {
                    TaskAwaiter pending;
                    // Both resume states only need the stored awaiter back, because this machine
                    // has a single await. The two numbers only record which branch suspended.
                    if (State == 0 || State == 1)
                    {
                        pending = encryptAwaiter;
                        encryptAwaiter = default(TaskAwaiter);
                        State = -1;
                    }
                    else
                    {
                        int resumeState;
                        if (PdfObject.IsType(Target, 13))
                        {
                            pending = owner.DecryptStreamAsync((PdfStream2)Target).GetAwaiter();
                            resumeState = 0;
                        }
                        else if (PdfObject.IsType(Target, 14))
                        {
                            pending = owner.DecryptStringAsync((PdfString)Target).GetAwaiter();
                            resumeState = 1;
                        }
                        else
                        {
                            // Thrown inside the inner try, but it is not a CryptographicException,
                            // so it reaches the outer catch unchanged.
                            throw new PdfException(868, "Cannot encrypt object " + Target.ToString());
                        }
                        if (!pending.IsCompleted)
                        {
                            State = resumeState;
                            encryptAwaiter = pending;
                            Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                            return;
                        }
                    }
                    // Called both on the synchronous path and after a resume, so a
                    // CryptographicException is converted in either case.
                    pending.GetResult();
                }
                catch (CryptographicException)
                {
                    throw new PdfException(868, "Failed to encrypt object " + Target.ToString());
                }
            }
            catch (Exception ex)
            {
                // Faults the task with whatever reached here: the converted PdfException or any
                // other exception unchanged.
                State = -2;
                Builder.SetException(ex);
                return;
            }
            // Finished without error: State -2 marks the machine as done, and the task completes.
            State = -2;
            Builder.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }
}
