/*
 * Implements the asynchronous steps that PdfDocument uses to load and tokenise a PDF, each as a
 * struct implementing IAsyncStateMachine: an encryption check, the full parse sequence, reading a
 * parenthesised literal string with a recovery pass, and a group of byte-run copiers. Each
 * MoveNext keeps an integer state. A value of 0 or more names the await it will resume after, -1
 * marks running code after a resume, and -2 marks completion. When an awaiter has not completed,
 * the machine stores it in a field, records the state and registers itself with its builder, and
 * the next MoveNext jumps back to that point. Three wrapper copiers forward to
 * CopyCharacterRunAsync with fixed flags, while the scanning machines read bytes from a LineReader
 * while a PdfUtil predicate holds and append kept bytes to a ByteBuffer2.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PdfSigning
{
    internal partial class PdfDocument : DocumentBase
    {
        /// <summary>
        /// Awaits GetEncryptDictionaryAsync and completes with true when it returns a non-null
        /// ConfigNode and false when it returns null; an exception from the call faults the task
        /// instead of being thrown to the caller.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CheckEncryptionState : IAsyncStateMachine
        {
            /// <summary>
            /// 0 means a suspension on the encrypt-dictionary await is pending; any other value
            /// makes MoveNext start the call.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder<bool> builder;

            public PdfDocument owner;

            /// <summary>
            /// Holds the pending awaiter between calls, since the locals of MoveNext are gone once
            /// it returns.
            /// </summary>
            private TaskAwaiter<ConfigNode> awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                PdfDocument document = owner;
                bool result;
                try
                {
                    TaskAwaiter<ConfigNode> encryptAwaiter;
                    if (currentState != 0)
                    {
                        encryptAwaiter = document.GetEncryptDictionaryAsync().GetAwaiter();
                        if (!encryptAwaiter.IsCompleted)
                        {
                            // State and awaiter are stored before AwaitUnsafeOnCompleted because
                            // the continuation can call MoveNext again as soon as the task
                            // completes.
                            state = 0;
                            awaiter = encryptAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref encryptAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        encryptAwaiter = awaiter;
                        // Clearing the field drops the reference to the finished task so the state
                        // machine does not keep it alive.
                        awaiter = default(TaskAwaiter<ConfigNode>);
                        state = -1;
                    }

                    // GetResult rethrows a failure of the awaited task, and the catch below hands
                    // it to the builder.
                    result = encryptAwaiter.GetResult() != null;
                }
                catch (Exception exception)
                {
                    // The machine is marked finished before the task is faulted.
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Runs the load sequence in a fixed order: reset, ParseXrefAsync, ReadIndirectAsync, an
        /// xref rebuild when no trailer exists, LoadAllAsync on a non-empty object store,
        /// RepairDocumentAsync, then ReadEndOfFileAsync.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ParseAllState : IAsyncStateMachine
        {
            /// <summary>
            /// A negative value starts from the beginning; 0 to 5 name the step whose await is
            /// pending, in the order listed on the struct.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder builder;

            public PdfDocument owner;

            /// <summary>
            /// One awaiter field is shared by the five non-generic steps, which works because only
            /// one await is pending at a time; the rebuild step returns a bool and uses
            /// boolAwaiter.
            /// </summary>
            private TaskAwaiter taskAwaiter;

            private TaskAwaiter<bool> boolAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // Each step is guarded by "resumeAt <= n" to run it and by "resumeAt == n" to
                // collect its pending await. On a resume at step k, the earlier steps are skipped,
                // step k collects its result and every later step runs normally. For example,
                // resuming with 3 skips steps 0 to 2, calls ResumeStep for LoadAllAsync, and then
                // runs the repair and end-of-file steps.
                var resumeAt = state;
                PdfDocument document = owner;
                try
                {
                    TaskAwaiter stepAwaiter;
                    TaskAwaiter<bool> rebuildAwaiter;

                    if (resumeAt < 0)
                    {
                        // The source is rewound and Modified, StartXrefFound, IsValidated and
                        // IsRecovering are all cleared before any reading, so every parse starts
                        // with these flags false.
                        document.Source.SetPosition(0L);
                        document.Modified = false;
                        document.StartXrefFound = false;
                        document.IsValidated = false;
                        document.IsRecovering = false;
                        stepAwaiter = document.ParseXrefAsync(document.Source).GetAwaiter();
                        if (!stepAwaiter.IsCompleted)
                        {
                            SuspendOn(ref stepAwaiter, 0);
                            return;
                        }

                        // A synchronously completed step still goes through GetResult so that its
                        // exception is observed before the next step starts.
                        stepAwaiter.GetResult();
                    }
                    else if (resumeAt == 0)
                    {
                        ResumeStep().GetResult();
                    }

                    if (resumeAt <= 0)
                    {
                        stepAwaiter = document.ReadIndirectAsync(document.Source).GetAwaiter();
                        if (!stepAwaiter.IsCompleted)
                        {
                            SuspendOn(ref stepAwaiter, 1);
                            return;
                        }

                        stepAwaiter.GetResult();
                    }
                    else if (resumeAt == 1)
                    {
                        ResumeStep().GetResult();
                    }

                    if (resumeAt <= 1)
                    {
                        // When the two reads above left no Trailer, the cross-reference data is
                        // rebuilt from the source; the bool the rebuild returns is fetched only so
                        // that its exceptions surface.
                        if (document.Trailer == null)
                        {
                            rebuildAwaiter = document.RebuildXrefAllAsync(document.Source).GetAwaiter();
                            if (!rebuildAwaiter.IsCompleted)
                            {
                                // The rebuild yields a bool, so it cannot go through SuspendOn and
                                // is stored in boolAwaiter directly.
                                state = 2;
                                boolAwaiter = rebuildAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref rebuildAwaiter, ref this);
                                return;
                            }

                            rebuildAwaiter.GetResult();
                        }
                    }
                    else if (resumeAt == 2)
                    {
                        rebuildAwaiter = boolAwaiter;
                        boolAwaiter = default(TaskAwaiter<bool>);
                        state = -1;
                        rebuildAwaiter.GetResult();
                    }

                    if (resumeAt <= 2)
                    {
                        // The source is rewound again so the object load starts from offset 0,
                        // wherever the earlier reads stopped.
                        document.Source.SetPosition(0L);
                        // LoadAllAsync is skipped for an empty object store, so a resume at 3 can
                        // only follow a run in which it was called.
                        if (document.ObjectStore.GetCount() > 0)
                        {
                            stepAwaiter = document.ObjectStore.LoadAllAsync().GetAwaiter();
                            if (!stepAwaiter.IsCompleted)
                            {
                                SuspendOn(ref stepAwaiter, 3);
                                return;
                            }

                            stepAwaiter.GetResult();
                        }
                    }
                    else if (resumeAt == 3)
                    {
                        ResumeStep().GetResult();
                    }

                    if (resumeAt <= 3)
                    {
                        stepAwaiter = document.RepairDocumentAsync(document.Source).GetAwaiter();
                        if (!stepAwaiter.IsCompleted)
                        {
                            SuspendOn(ref stepAwaiter, 4);
                            return;
                        }

                        stepAwaiter.GetResult();
                    }
                    else if (resumeAt == 4)
                    {
                        ResumeStep().GetResult();
                    }

                    if (resumeAt <= 4)
                    {
                        stepAwaiter = document.ReadEndOfFileAsync().GetAwaiter();
                        if (!stepAwaiter.IsCompleted)
                        {
                            SuspendOn(ref stepAwaiter, 5);
                            return;
                        }

                        stepAwaiter.GetResult();
                    }
                    else if (resumeAt == 5)
                    {
                        ResumeStep().GetResult();
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            /// <summary>
            /// Records the step to resume at and the awaiter before registering the continuation;
            /// the builder calls MoveNext again once the awaited task completes.
            /// </summary>
            private void SuspendOn(ref TaskAwaiter pending, int step)
            {
                state = step;
                taskAwaiter = pending;
                builder.AwaitUnsafeOnCompleted(ref pending, ref this);
            }

            /// <summary>
            /// Takes the stored awaiter, clears the field and returns the state to -1. Callers must
            /// call GetResult on the returned awaiter so that a failure of the step surfaces.
            /// </summary>
            private TaskAwaiter ResumeStep()
            {
                var resumed = taskAwaiter;
                taskAwaiter = default(TaskAwaiter);
                state = -1;
                return resumed;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct ReadIndirectObjectState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<PdfStream4> Builder;

            public PdfDocument Owner;

            public int ObjectNumber;

            public int Generation;

            public LineReader Source;

            private long savedOffset;

            /// <summary>
            /// Separate awaiter fields exist for each awaited result type: PdfStream4, PdfObject
            /// and bool.
            /// </summary>
            private TaskAwaiter<PdfStream4> objectAwaiter;

            private int depth;

            private TaskAwaiter<PdfObject> tokenAwaiter;

            private TaskAwaiter<bool> boolAwaiter;
        }

        private partial struct ReadLiteralStringState : IAsyncStateMachine
        {
            /// <summary>
            /// Reads a literal string by tracking parenthesis depth and backslash escapes byte by
            /// byte, collecting the bytes in LineBuffer and appending them to Buffer on success. A
            /// first pass scans to the matching close. It rescans from the start if that pass
            /// reaches end of file with parentheses still open, or if the collected text contains
            /// "&gt;&gt;" followed later by "endobj". In the second pass, at every line break it
            /// tries to parse an object from the following bytes, and the first successful parse
            /// ends the string there and closes the remaining levels.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // Resume points are 0 after the delimited-run copy, 1 after ParseObjectAsync, 2
                // after the rewind that follows a parse attempt, 3 after the per-byte advance, and
                // 4 after the rewind between passes. Each resume branch sets resumeAt to -1 so the
                // rest of the body takes the normal path.
                var resumeAt = State;
                PdfDocument document = Owner;
                try
                {
                    TaskAwaiter advanceAwaiter;
                    if (resumeAt < 0)
                    {
                        // SectionCount is the open-parenthesis depth, StreamStart the position to
                        // rewind to, and HasEndObj marks the second pass; both buffers are created
                        // fresh for each read.
                        SectionCount = 0;
                        StreamStart = Reader.GetPosition();
                        IsXRefTable = false;
                        HasEndObj = false;
                        TrailerBuffer = new ByteBuffer2();
                        LineBuffer = new ByteBuffer2();
                    }

                    while (true)
                    {
                        if (resumeAt < 0)
                        {
                            // For each pass, IsFirstSection is true while the next byte is not
                            // escaped, and HasStartXRef becomes true once the string is taken as
                            // closed.
                            IsFirstSection = true;
                            HasStartXRef = false;
                        }

                        if (resumeAt != 4)
                        {
                            // A pending resume must go back into the loop body, where its await
                            // sits, regardless of the condition; otherwise the scan stops at end
                            // of file or once the string is closed.
                            while (resumeAt >= 0 || !Reader.IsEndOfFile() && !HasStartXRef)
                            {
                                if (resumeAt < 0)
                                {
                                    if (IsFirstSection)
                                    {
                                        // Example with the reader on the first byte of (a(b)c):
                                        // the depth goes to 1, then 2, then back to 1 at the inner
                                        // ")". The final ")" finds depth 1, drops it to 0 and
                                        // closes the string. A backslash makes only the next byte
                                        // skip these checks, so an escaped ")" neither closes nor
                                        // unwinds.
                                        if (Reader.CurrentByte == 92) IsFirstSection = false;
                                        else if (Reader.CurrentByte == 40) ++SectionCount;
                                        else if (Reader.CurrentByte == 41)
                                        {
                                            // A depth above 1 means a nested ")", which unwinds
                                            // one level without closing the string.
                                            if (SectionCount > 1) --SectionCount;
                                            else
                                            {
                                                --SectionCount;
                                                HasStartXRef = true;
                                            }
                                        }
                                    }
                                    else IsFirstSection = true;
                                }

                                // The recovery check runs only in the second pass and only when
                                // the current byte is a line feed or carriage return, or when one
                                // of its three awaits is being resumed.
                                if (resumeAt >= 0 && resumeAt <= 2 ||
                                    resumeAt < 0 && HasEndObj && (Reader.CurrentByte == 10 || Reader.CurrentByte == 13))
                                {
                                    if (resumeAt < 0)
                                    {
                                        // Remembers the line-break position so the reader can be
                                        // put back there after the trial parse.
                                        StreamStart = Reader.GetPosition();

                                        // Lets CopyDelimitedRunAsync move the reader past its run,
                                        // with TrailerBuffer as its output, before the trial
                                        // parse.
                                        advanceAwaiter = document.CopyDelimitedRunAsync(Reader, false, false, TrailerBuffer).GetAwaiter();
                                        if (!advanceAwaiter.IsCompleted)
                                        {
                                            SuspendOn(ref advanceAwaiter, 0);
                                            return;
                                        }

                                        advanceAwaiter.GetResult();
                                    }
                                    else if (resumeAt == 0)
                                    {
                                        resumeAt = -1;
                                        ResumeStep().GetResult();
                                    }

                                    if (resumeAt < 0)
                                    {
                                        // Here IsXRefTable means the trial parse found no object.
                                        // It starts false and stays false at end of file, so a
                                        // line break just before the end is accepted as a place to
                                        // close the string.
                                        IsXRefTable = false;
                                    }

                                    if (resumeAt == 1 || resumeAt < 0 && !Reader.IsEndOfFile())
                                    {
                                        if (resumeAt < 0) Reader.SetPosition(Reader.GetPosition() - 1L);
                                        try
                                        {
                                            TaskAwaiter<PdfObject> parseAwaiter;
                                            if (resumeAt != 1)
                                            {
                                                parseAwaiter = Source.ParseObjectAsync(Reader).GetAwaiter();
                                                if (!parseAwaiter.IsCompleted)
                                                {
                                                    State = 1;
                                                    ReferenceAwaiter = parseAwaiter;
                                                    Builder.AwaitUnsafeOnCompleted(ref parseAwaiter, ref this);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                parseAwaiter = ReferenceAwaiter;
                                                ReferenceAwaiter = default(TaskAwaiter<PdfObject>);
                                                State = -1;
                                                resumeAt = -1;
                                            }

                                            // A null object and a PdfException both count as no
                                            // object after the line break; other exception types
                                            // reach the outer catch and fault the read.
                                            if (parseAwaiter.GetResult() == null) IsXRefTable = true;
                                        }
                                        catch (PdfException)
                                        {
                                            IsXRefTable = true;
                                        }
                                    }

                                    if (resumeAt < 0)
                                    {
                                        // Whatever the trial parse consumed is undone by returning
                                        // to the saved line-break position (set one before it,
                                        // then advance once), so the scan continues from the line
                                        // break.
                                        Reader.SetPosition(StreamStart - 1L);
                                        advanceAwaiter = Reader.AdvanceAsync().GetAwaiter();
                                        if (!advanceAwaiter.IsCompleted)
                                        {
                                            SuspendOn(ref advanceAwaiter, 2);
                                            return;
                                        }

                                        advanceAwaiter.GetResult();
                                    }
                                    else
                                    {
                                        resumeAt = -1;
                                        ResumeStep().GetResult();
                                    }

                                    // A successful parse means an object starts after this line
                                    // break, so the string ends here. Each still-open level gets a
                                    // ")" appended, leaving the depth at 0 for the final check;
                                    // for example, depth 2 at the break appends two ")". The
                                    // line-break byte itself is not appended, because the loop
                                    // breaks before the append below.
                                    if (!IsXRefTable)
                                    {
                                        HasStartXRef = true;
                                        while (SectionCount > 0)
                                        {
                                            LineBuffer.AppendChar(')');
                                            --SectionCount;
                                        }

                                        break;
                                    }
                                }

                                if (resumeAt < 0)
                                {
                                    // Only the low 8 bits of the current byte are kept. Because
                                    // the byte is appended before advancing, the closing ")" ends
                                    // up in LineBuffer.
                                    LineBuffer.AppendChar((char)(Reader.CurrentByte & 255));
                                    advanceAwaiter = Reader.AdvanceAsync().GetAwaiter();
                                    if (!advanceAwaiter.IsCompleted)
                                    {
                                        SuspendOn(ref advanceAwaiter, 3);
                                        return;
                                    }

                                    advanceAwaiter.GetResult();
                                }
                                else
                                {
                                    resumeAt = -1;
                                    ResumeStep().GetResult();
                                }
                            }
                        }

                        if (resumeAt < 0)
                        {
                            // After the second pass there is no further retry; the final check
                            // below decides the outcome.
                            if (HasEndObj) break;

                            // A balanced first pass is accepted unless its text holds ">>" with
                            // "endobj" somewhere after it; a pass that ended with the depth above
                            // 0 always falls through to the second pass.
                            if (SectionCount == 0)
                            {
                                var closeIndex = LineBuffer.IndexOf(">>");
                                if (closeIndex < 0 || LineBuffer.IndexOf("endobj", closeIndex) < 0) break;
                            }

                            // Rewinds to the start of the string for the second pass.
                            Reader.SetPosition(StreamStart - 1L);
                            advanceAwaiter = Reader.AdvanceAsync().GetAwaiter();
                            if (!advanceAwaiter.IsCompleted)
                            {
                                SuspendOn(ref advanceAwaiter, 4);
                                return;
                            }

                            advanceAwaiter.GetResult();
                        }
                        else
                        {
                            resumeAt = -1;
                            ResumeStep().GetResult();
                        }

                        // The second pass starts with an empty buffer and zero depth, and
                        // HasEndObj turns on the line-break recovery check.
                        LineBuffer.Clear();
                        SectionCount = 0;
                        HasEndObj = true;
                    }

                    // Fails with code 1004 when no close was found, when the input ended right
                    // after a backslash, or when parentheses are still open.
                    if (!HasStartXRef || !IsFirstSection || SectionCount > 0) throw new PdfException(1004, "Illegal string.");

                    // Buffer is written only here, so a failed read leaves it unchanged.
                    Buffer.AppendBytes(LineBuffer.ToArray());
                }
                catch (Exception exception)
                {
                    State = -2;
                    // Both scratch buffers are released on every exit path so the finished state
                    // machine does not hold them.
                    TrailerBuffer = null;
                    LineBuffer = null;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                TrailerBuffer = null;
                LineBuffer = null;
                Builder.SetResult();
            }

            /// <summary>
            /// Same suspend helper as in ParseAllState, working on this machine's Awaiter field;
            /// the ParseObjectAsync await uses ReferenceAwaiter instead because it yields a
            /// PdfObject.
            /// </summary>
            private void SuspendOn(ref TaskAwaiter pending, int step)
            {
                State = step;
                Awaiter = pending;
                Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
            }

            /// <summary>
            /// ResumeStep updates only State, so each caller also sets its local resumeAt to -1.
            /// </summary>
            private TaskAwaiter ResumeStep()
            {
                var resumed = Awaiter;
                Awaiter = default(TaskAwaiter);
                State = -1;
                return resumed;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Awaits CopyCharacterRunAsync with the third and fourth arguments both false, passing
        /// reader, skipLeading, keepChars and outputBuffer through, and completes when that call
        /// does.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyRegularRunState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public PdfDocument owner;

            public LineReader reader;

            public bool skipLeading;

            public bool keepChars;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                PdfDocument document = owner;
                try
                {
                    TaskAwaiter runAwaiter;
                    // State 0 means the forwarded call is pending; any other value starts it.
                    if (currentState != 0)
                    {
                        runAwaiter = document.CopyCharacterRunAsync(reader, skipLeading, false, false, keepChars, outputBuffer).GetAwaiter();
                        if (!runAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = runAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref runAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        runAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                    }

                    // GetResult surfaces a failure of the forwarded call to the catch, which
                    // faults this task instead of throwing.
                    runAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same forwarding machine as CopyRegularRunState except that the third argument to
        /// CopyCharacterRunAsync is true.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyDelimitedRunState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public PdfDocument owner;

            public LineReader reader;

            public bool skipLeading;

            public bool keepChars;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                PdfDocument document = owner;
                try
                {
                    TaskAwaiter runAwaiter;
                    if (currentState != 0)
                    {
                        runAwaiter = document.CopyCharacterRunAsync(reader, skipLeading, true, false, keepChars, outputBuffer).GetAwaiter();
                        if (!runAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = runAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref runAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        runAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                    }

                    runAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same forwarding machine with the third and fourth arguments to CopyCharacterRunAsync
        /// both true.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyLineRemainderState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public PdfDocument owner;

            public LineReader reader;

            public bool skipLeading;

            public bool keepChars;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                PdfDocument document = owner;
                try
                {
                    TaskAwaiter runAwaiter;
                    if (currentState != 0)
                    {
                        runAwaiter = document.CopyCharacterRunAsync(reader, skipLeading, true, true, keepChars, outputBuffer).GetAwaiter();
                        if (!runAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = runAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref runAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        runAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                    }

                    runAwaiter.GetResult();
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Scans forward while PdfUtil.IsNotClosingAngle accepts the current byte, stopping at end
        /// of file or at the first rejected byte, which is left as the reader's current byte.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyWhitespaceRunState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public LineReader reader;

            public bool keepChars;

            public bool checkExtra;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                try
                {
                    TaskAwaiter advanceAwaiter;
                    // On resume the finished advance is collected and the loop condition is tested
                    // again on the new current byte. Nothing is appended twice, because the append
                    // comes before the advance.
                    if (currentState == 0)
                    {
                        advanceAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                        advanceAwaiter.GetResult();
                    }

                    while (!reader.IsEndOfFile())
                    {
                        bool matches = PdfUtil.IsNotClosingAngle(reader.CurrentByte);
                        if (!matches) break;

                        // With keepChars false nothing is written. With checkExtra true only bytes
                        // that PdfUtil.IsRegularChar accepts are written, yet every byte the loop
                        // accepts is still stepped over.
                        if (keepChars && (!checkExtra || PdfUtil.IsRegularChar(reader.CurrentByte)))
                            outputBuffer.AppendByte((byte)(reader.CurrentByte & 255));

                        // Each byte costs one AdvanceAsync; when it completes synchronously the
                        // loop continues without suspending.
                        advanceAwaiter = reader.AdvanceAsync().GetAwaiter();
                        if (!advanceAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = advanceAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref advanceAwaiter, ref this);
                            return;
                        }

                        advanceAwaiter.GetResult();
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same scanning loop as CopyWhitespaceRunState, except that the run continues while
        /// PdfUtil.IsNotEscapeChar accepts the byte.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyRegularCharactersState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public LineReader reader;

            public bool keepChars;

            public bool checkExtra;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                try
                {
                    TaskAwaiter advanceAwaiter;
                    if (currentState == 0)
                    {
                        advanceAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                        advanceAwaiter.GetResult();
                    }

                    while (!reader.IsEndOfFile())
                    {
                        bool matches = PdfUtil.IsNotEscapeChar(reader.CurrentByte);
                        if (!matches) break;

                        // The same keep rule applies: keepChars gates writing, and checkExtra
                        // narrows it to bytes that IsRegularChar accepts.
                        if (keepChars && (!checkExtra || PdfUtil.IsRegularChar(reader.CurrentByte)))
                            outputBuffer.AppendByte((byte)(reader.CurrentByte & 255));

                        advanceAwaiter = reader.AdvanceAsync().GetAwaiter();
                        if (!advanceAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = advanceAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref advanceAwaiter, ref this);
                            return;
                        }

                        advanceAwaiter.GetResult();
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// General byte-run scanner in which the two filter flags select the predicate; the run
        /// ends at end of file or at the first byte the predicate rejects.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CopyCharacterRunState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public bool useFilterA;

            public bool useFilterB;

            public LineReader reader;

            public bool keepChars;

            public bool checkExtra;

            public ByteBuffer2 outputBuffer;

            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                var currentState = state;
                try
                {
                    TaskAwaiter advanceAwaiter;
                    // State 0 means an advance is pending; its result is collected before the loop
                    // tests the byte now under the reader.
                    if (currentState == 0)
                    {
                        advanceAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        state = -1;
                        advanceAwaiter.GetResult();
                    }

                    while (!reader.IsEndOfFile())
                    {
                        bool matches;
                        // Both flags select IsSeparatorChar, only useFilterB selects IsSpaceChar,
                        // and neither selects IsNonDelimiterChar. With only useFilterA set no
                        // predicate applies, so the loop exits on the first byte and nothing is
                        // consumed or copied.
                        if (useFilterA & useFilterB) matches = PdfUtil.IsSeparatorChar(reader.CurrentByte);
                        else if (useFilterB) matches = PdfUtil.IsSpaceChar(reader.CurrentByte);
                        else if (!useFilterA && !useFilterB) matches = PdfUtil.IsNonDelimiterChar(reader.CurrentByte);
                        else matches = false;

                        if (!matches) break;

                        if (keepChars && (!checkExtra || PdfUtil.IsRegularChar(reader.CurrentByte)))
                        {
                            // Masking with 255 keeps only the low byte before the narrowing cast.
                            outputBuffer.AppendByte((byte)(reader.CurrentByte & 255));
                        }

                        advanceAwaiter = reader.AdvanceAsync().GetAwaiter();
                        if (!advanceAwaiter.IsCompleted)
                        {
                            state = 0;
                            awaiter = advanceAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref advanceAwaiter, ref this);
                            return;
                        }

                        advanceAwaiter.GetResult();
                    }
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }

                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }
}
