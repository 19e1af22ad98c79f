/*
 * Reads annotation and form-field data from PDF dictionaries through IAsyncStateMachine structs,
 * each holding the resumable body of one async lookup on a CommentScanner or a ConfigNode. The
 * MoveNext bodies here keep state -1 while running, a non-negative state naming the await they are
 * suspended at, and -2 once finished. When an awaiter is incomplete, MoveNext stores the state and
 * the awaiter, registers through AwaitUnsafeOnCompleted and returns; on resume it reloads that
 * awaiter and clears the field. Results and exceptions leave only through the builder. The lookups
 * cover a four-item rectangle, a subtype test, appearance font and colour, an entry rendered as
 * text, a field string, and an inherited value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfSigning
{
    internal partial class CommentScanner : DocumentBase
    {
        /// <summary>
        /// Resolves the owner's dictionary and reads its "Rect" entry. It completes with that
        /// PdfArray only when the array holds exactly four items that each pass type check 11.
        /// Every other outcome completes with null, including an owner whose node is null.
        /// </summary>
        private struct GetKidsMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Resume point: -1 while running, 0 while awaiting the dictionary, 1 while awaiting
            /// the Rect value, and -2 once the builder holds the result.
            /// </summary>
            public int state;

            /// <summary>
            /// Produces the task the caller awaits. SetStateMachine forwards to it so the builder
            /// can resume a boxed copy of this struct.
            /// </summary>
            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder<PdfArray> builder;

            /// <summary>
            /// Scanner whose dictionary is read. Its node field gates the whole lookup on a fresh
            /// start.
            /// </summary>
            public CommentScanner owner;

            /// <summary>
            /// Holds the pending dictionary awaiter while suspended in state 0.
            /// </summary>
            private global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> nodeAwaiter;

            /// <summary>
            /// Holds the pending Rect awaiter while suspended in state 1.
            /// </summary>
            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> objectAwaiter;

            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                // The state is copied once so the branches below can tell a fresh start (-1) from
                // a resumption (0 or 1).
                int num = this.state;
                CommentScanner commentScanner = this.owner;
                // Null is the default result. It is kept when the owner has no node, when Rect
                // fails check 1, or when Rect fails the shape check.
                PdfArray result = null;
                try
                {
                    // On a fresh start, a null node skips straight to SetResult(null). Resumptions
                    // in state 0 or 1 bypass the test because they already passed it.
                    if (num == 0 || num == 1 || commentScanner.node != null)
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> awaiter2;
                        if (num != 1)
                        {
                            global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> awaiter;
                            if (num != 0)
                            {
                                awaiter = commentScanner.GetDictionaryAsync().GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    // Suspend: record state 0 and the awaiter, then return. The
                                    // builder calls MoveNext again when the dictionary task
                                    // completes.
                                    int num2 = 0;
                                    this.state = num2;
                                    this.nodeAwaiter = awaiter;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.GetKidsMachine>(ref awaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                // Resuming from state 0: take back the stored awaiter and reset
                                // the field to default so no stale awaiter stays in the struct,
                                // then mark the machine running again.
                                awaiter = this.nodeAwaiter;
                                this.nodeAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                int num3 = -1;
                                this.state = num3;
                            }
                            // Reads Rect from the resolved dictionary. If that lookup finishes
                            // synchronously, control falls through without suspending.
                            awaiter2 = awaiter.GetResult().ResolveValueAsync("Rect", true).GetAwaiter();
                            if (!awaiter2.IsCompleted)
                            {
                                int num4 = 1;
                                this.state = num4;
                                this.objectAwaiter = awaiter2;
                                this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>, CommentScanner.GetKidsMachine>(ref awaiter2, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter2 = this.objectAwaiter;
                            this.objectAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                            int num5 = -1;
                            this.state = num5;
                        }
                        PdfObject result2 = awaiter2.GetResult();
                        // Only a value passing type check 1 is cast to PdfArray. Any other value,
                        // or null, leaves the result null.
                        if (PdfObject.IsType(result2, 1))
                        {
                            PdfArray pdfArray = (PdfArray)result2;
                            // Shape rule: four items that all pass check 11 are returned as they
                            // are. Three items, five items, or four items with any one failing
                            // check 11 yield null.
                            if (pdfArray.GetCount() != 4 || !PdfObject.IsType(pdfArray.GetItem(0), 11) || !PdfObject.IsType(pdfArray.GetItem(1), 11) || !PdfObject.IsType(pdfArray.GetItem(2), 11) || !PdfObject.IsType(pdfArray.GetItem(3), 11))
                            {
                                result = null;
                            }
                            else
                            {
                                result = pdfArray;
                            }
                        }
                    }
                }
                catch (global::System.Exception exception)
                {
                    // Mark the machine finished and hand the exception to the task instead of
                    // letting it escape MoveNext.
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }
                // Normal completion: state -2, and the array or null goes to the task.
                this.state = -2;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                // Lets the builder attach the boxed copy of this struct that it creates on the
                // first real suspension.
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Completes true when node passes type check 4 and its resolved "Subtype" is either absent
        /// or passes check 9 with a Path() of "Widget". Any other node or subtype gives false.
        /// </summary>
        private struct IsPagesNodeMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while awaiting Subtype, -2 when done.
            /// </summary>
            public int state;

            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> builder;

            /// <summary>
            /// Object under test. It is cast to ConfigNode only after passing check 4.
            /// </summary>
            public PdfObject node;

            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> objectAwaiter;

            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                bool result;
                try
                {
                    // A resumption in state 0 goes straight back to the awaited Subtype; only a
                    // fresh start needs the type check first.
                    if (num == 0 || PdfObject.IsType(this.node, 4))
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> awaiter;
                        if (num != 0)
                        {
                            awaiter = ((ConfigNode)this.node).ResolveValueAsync("Subtype", true).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num2 = 0;
                                this.state = num2;
                                this.objectAwaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>, CommentScanner.IsPagesNodeMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.objectAwaiter;
                            this.objectAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                            int num3 = -1;
                            this.state = num3;
                        }
                        PdfObject result2 = awaiter.GetResult();
                        // A missing Subtype counts as a match, so a dictionary with no Subtype at
                        // all yields true.
                        if (result2 == null)
                        {
                            result = true;
                        }
                        else if (PdfObject.IsType(result2, 9))
                        {
                            // For example, a Subtype whose Path() is "Widget" gives true, and any
                            // other path gives false.
                            result = StringUtil.AreEqual(((RoutePath)result2).Path(), "Widget");
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    else
                    {
                        // A node failing check 4 never reaches ResolveValueAsync.
                        result = false;
                    }
                }
                catch (global::System.Exception exception)
                {
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        private partial struct FormFieldDataStateMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Resume point, following the same -1 / await index / -2 scheme as the other machines
            /// in this class.
            /// </summary>
            public int state;

            /// <summary>
            /// Untyped builder: its task carries no value, only completion or an exception.
            /// </summary>
            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder builder;

            /// <summary>
            /// Scanner whose form-field data this machine handles.
            /// </summary>
            public CommentScanner owner;

            /// <summary>
            /// The fields from here down are private to the machine and are kept on the struct
            /// between resumptions, unlike ordinary locals.
            /// </summary>
            private PdfObject fieldObject;

            private string fieldName;

            private int index;

            private PdfDocument flags;

            /// <summary>
            /// There is one awaiter field for each awaited result type: ConfigNode, PdfObject, int,
            /// string, PdfArray, and the untyped awaiter below.
            /// </summary>
            private global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> nodeAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> objectAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<int> countAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<string> stringAwaiter;

            private string text;

            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfArray> rectAwaiter;

            private int count;

            private PdfArray rect;

            private string label;

            private global::System.Runtime.CompilerServices.TaskAwaiter untypedAwaiter;
        }

        private partial struct AppearanceStateMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Derives a DeviceColor in two stages. First it decodes the normal appearance stream
            /// (AP, then N). Only if that yields nothing does it parse the DA string. It completes
            /// with the DeviceColor or with null. States 0 to 3 belong to the stream stage, and
            /// states 4 and 5 to the DA stage.
            /// </summary>
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                CommentScanner commentScanner = this.owner;
                DeviceColor result;
                try
                {
                    // Resuming in state 4 or 5 skips the whole appearance-stream stage.
                    if (num != 4 && num != 5)
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter<byte[]> awaiter3 = default(global::System.Runtime.CompilerServices.TaskAwaiter<byte[]>);
                        // hasContent is true on a resume from state 3. Otherwise it becomes true
                        // only when N is a stream whose bytes were read without suspending.
                        bool hasContent = num == 3;
                        if (num != 3)
                        {
                            global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> awaiter2 = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                            ConfigNode result3 = null;
                            if (num != 2)
                            {
                                global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> awaiter;
                                if (num != 1)
                                {
                                    if (num != 0)
                                    {
                                        // Start with no value so that the DA stage below runs
                                        // whenever the stream stage finds nothing.
                                        this.appearance = null;
                                        awaiter = commentScanner.GetDictionaryAsync().GetAwaiter();
                                        if (!awaiter.IsCompleted)
                                        {
                                            int num2 = 0;
                                            this.state = num2;
                                            this.dictAwaiter = awaiter;
                                            this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.AppearanceStateMachine>(ref awaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter = this.dictAwaiter;
                                        this.dictAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                        this.state = -1;
                                    }
                                    ConfigNode result2 = awaiter.GetResult();
                                    // A null result here means no "AP" dictionary, which leads
                                    // directly to the DA stage.
                                    awaiter = result2.GetNodeAsync("AP", false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        int num3 = 1;
                                        this.state = num3;
                                        this.dictAwaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.AppearanceStateMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.dictAwaiter;
                                    this.dictAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                    this.state = -1;
                                }
                                result3 = awaiter.GetResult();
                                // With no AP, N and the stream are skipped and hasContent stays
                                // false.
                                if (result3 != null)
                                {
                                    awaiter2 = result3.ResolveValueAsync("N", true).GetAwaiter();
                                    if (!awaiter2.IsCompleted)
                                    {
                                        int num4 = 2;
                                        this.state = num4;
                                        this.objectAwaiter = awaiter2;
                                        this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>, CommentScanner.AppearanceStateMachine>(ref awaiter2, ref this);
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                awaiter2 = this.objectAwaiter;
                                this.objectAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                                this.state = -1;
                            }
                            // Reached on a resume from state 2 or when AP existed. Without AP,
                            // awaiter2 still holds its default and is not read.
                            if (num == 2 || result3 != null)
                            {
                                PdfObject result5 = awaiter2.GetResult();
                                // Only an N value passing check 13 is decoded as a stream. Any
                                // other N, including null, leaves hasContent false.
                                if (PdfObject.IsType(result5, 13))
                                {
                                    PdfStream2 pdfStream = (PdfStream2)result5;
                                    awaiter3 = pdfStream.GetDecodedBytesAsync().GetAwaiter();
                                    if (!awaiter3.IsCompleted)
                                    {
                                        int num7 = 3;
                                        this.state = num7;
                                        this.bytesAwaiter = awaiter3;
                                        this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<byte[]>, CommentScanner.AppearanceStateMachine>(ref awaiter3, ref this);
                                        return;
                                    }
                                    hasContent = true;
                                }
                            }
                        }
                        else
                        {
                            awaiter3 = this.bytesAwaiter;
                            this.bytesAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<byte[]>);
                            this.state = -1;
                        }
                        if (hasContent)
                        {
                            ContentContainer contentContainer = new ContentContainer();
                            // Parses the decoded bytes as text into contentContainer, using the
                            // page that GetPageIndex() selects from context.Pages2.
                            ContentStreamParser.ParseContentStream(StringUtil.BytesToString(awaiter3.GetResult()), null, contentContainer, this.context.Pages2[commentScanner.GetPageIndex()], this.context);
                            List<FontOperator> list = new List<FontOperator>();
                            contentContainer.CollectImages(list);
                            // First preference: the first entry collected by CollectImages
                            // supplies both the font name and the size.
                            if (list.Count > 0)
                            {
                                this.appearance = new DeviceColor();
                                this.appearance.SetFontName(list[0].GetFontName());
                                this.appearance.SetFontSize(list[0].GetFontSize());
                            }
                            else
                            {
                                // Fallback: the first "Tf" operator. Its last operand is read as
                                // the size, so operands ["/F1", "9"] give 9.
                                List<Operation> list2 = new List<Operation>();
                                contentContainer.CollectOperators("Tf", list2);
                                if (list2.Count > 0 && list2[0].GetOperands().Length != 0)
                                {
                                    try
                                    {
                                        // A non-numeric operand throws before appearance is
                                        // created. The exception is swallowed, appearance stays
                                        // null, and the DA stage runs.
                                        double fontSize = double.Parse(list2[0].GetOperands()[list2[0].GetOperands().Length - 1], CultureInfo.InvariantCulture);
                                        this.appearance = new DeviceColor();
                                        this.appearance.SetFontSize(fontSize);
                                    }
                                    catch (global::System.Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    // The DA stage runs on a resume from state 4 or 5, or whenever the stream
                    // stage left appearance null.
                    if (num == 4 || num == 5 || this.appearance == null)
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter<string> awaiter5;
                        if (num != 5)
                        {
                            global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> awaiter4;
                            if (num != 4)
                            {
                                awaiter4 = commentScanner.GetDictionaryAsync().GetAwaiter();
                                if (!awaiter4.IsCompleted)
                                {
                                    int num6 = 4;
                                    this.state = num6;
                                    this.dictAwaiter = awaiter4;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.AppearanceStateMachine>(ref awaiter4, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter4 = this.dictAwaiter;
                                this.dictAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                this.state = -1;
                            }
                            ConfigNode result6 = awaiter4.GetResult();
                            // Reads the DA entry of the owner's dictionary through the owner's
                            // ReadEntryAsync.
                            awaiter5 = commentScanner.ReadEntryAsync(result6, "DA").GetAwaiter();
                            if (!awaiter5.IsCompleted)
                            {
                                int num8 = 5;
                                this.state = num8;
                                this.stringAwaiter = awaiter5;
                                this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<string>, CommentScanner.AppearanceStateMachine>(ref awaiter5, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter5 = this.stringAwaiter;
                            this.stringAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<string>);
                            this.state = -1;
                        }
                        string result7 = awaiter5.GetResult();
                        // An empty DA string leaves appearance as the stream stage left it, which
                        // is null here, so the task completes with null.
                        if (result7.Length > 0)
                        {
                            // Splits on single spaces and scans for operator tokens, reading each
                            // operator's operands from the tokens just before it. A later operator
                            // overwrites values set by an earlier one.
                            string[] array = StringUtil.Split(result7, " ");
                            for (int num5 = 0; num5 < array.Length; num5++)
                            {
                                // Example: "/Helv 12 Tf" splits into ["/Helv", "12", "Tf"]. At
                                // index 2, the name comes from StringUtil.Substring("/Helv", 1)
                                // and the size parses "12" as 12. The index guard ensures two
                                // tokens precede "Tf".
                                if (StringUtil.AreEqual(array[num5], "Tf") && num5 > 1)
                                {
                                    if (this.appearance == null)
                                    {
                                        this.appearance = new DeviceColor();
                                    }
                                    try
                                    {
                                        this.appearance.SetFontName(StringUtil.Substring(array[num5 - 2], 1));
                                        this.appearance.SetFontSize(double.Parse(array[num5 - 1], CultureInfo.InvariantCulture));
                                    }
                                    catch (global::System.Exception)
                                    {
                                        // A parse failure discards the whole DeviceColor,
                                        // including anything set by earlier operators in the same
                                        // string.
                                        this.appearance = null;
                                    }
                                }
                                else if (StringUtil.AreEqual(array[num5], "rg") && num5 > 2)
                                {
                                    // For "rg", the three preceding tokens become the ink values,
                                    // so "1 0 0 rg" gives (1, 0, 0). At least three tokens must
                                    // precede, hence the index > 2 guard.
                                    if (this.appearance == null)
                                    {
                                        this.appearance = new DeviceColor();
                                    }
                                    try
                                    {
                                        this.appearance.SetInkValues(double.Parse(array[num5 - 3], CultureInfo.InvariantCulture), double.Parse(array[num5 - 2], CultureInfo.InvariantCulture), double.Parse(array[num5 - 1], CultureInfo.InvariantCulture));
                                    }
                                    catch (global::System.Exception)
                                    {
                                        this.appearance = null;
                                    }
                                }
                                else if (StringUtil.AreEqual(array[num5], "k") && num5 > 3)
                                {
                                    // For "k", the four preceding tokens go to SetCmyk, so "0 0 0
                                    // 1 k" gives (0, 0, 0, 1). The index > 3 guard ensures all
                                    // four exist.
                                    if (this.appearance == null)
                                    {
                                        this.appearance = new DeviceColor();
                                    }
                                    try
                                    {
                                        this.appearance.SetCmyk(double.Parse(array[num5 - 4], CultureInfo.InvariantCulture), double.Parse(array[num5 - 3], CultureInfo.InvariantCulture), double.Parse(array[num5 - 2], CultureInfo.InvariantCulture), double.Parse(array[num5 - 1], CultureInfo.InvariantCulture));
                                    }
                                    catch (global::System.Exception)
                                    {
                                        this.appearance = null;
                                    }
                                }
                            }
                        }
                    }
                    // The result is null when neither stage produced a DeviceColor.
                    result = this.appearance;
                }
                catch (global::System.Exception exception)
                {
                    this.state = -2;
                    // appearance is cleared on both exit paths, so the finished machine keeps no
                    // reference to the result object.
                    this.appearance = null;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.appearance = null;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Writes the entry called name from node into a fresh ByteBuffer2 through WriteToAsync. It
        /// then completes with the buffer's bytes decoded by PdfUtil.DecodeTextString.
        /// </summary>
        private struct ContentStreamStateMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;

            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> builder;

            public ConfigNode node;

            public string name;

            /// <summary>
            /// Buffer filled by WriteToAsync. It lives in a field because it must outlast the
            /// suspension in state 0.
            /// </summary>
            private ByteBuffer2 options;

            /// <summary>
            /// Holds the pending WriteToAsync awaiter; that call produces no value, only
            /// completion.
            /// </summary>
            private global::System.Runtime.CompilerServices.TaskAwaiter untypedAwaiter;

            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                string result;
                try
                {
                    global::System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // A new buffer is created on each fresh start, so bytes from another
                        // lookup are never mixed in.
                        this.options = new ByteBuffer2();
                        awaiter = this.node.WriteToAsync(this.name, false, this.options).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            int num2 = 0;
                            this.state = num2;
                            this.untypedAwaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter, CommentScanner.ContentStreamStateMachine>(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.untypedAwaiter;
                        this.untypedAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter);
                        int num3 = -1;
                        this.state = num3;
                    }
                    // GetResult rethrows any failure of WriteToAsync, which then reaches the catch
                    // and faults the task.
                    awaiter.GetResult();
                    // Decoding runs only after writing has fully completed.
                    result = PdfUtil.DecodeTextString(this.options.ToArray());
                }
                catch (global::System.Exception exception)
                {
                    this.state = -2;
                    // The buffer is dropped on both exit paths, so the finished machine does not
                    // keep its bytes alive.
                    this.options = null;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.options = null;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Completes with a string for the given field node. For any kind other than RadioButton,
        /// it returns the "T" entry read through the owner's ReadEntryAsync. For RadioButton, it
        /// returns the first child name of AP/N that is not "Off", or "" when AP, N or such a name
        /// is missing.
        /// </summary>
        private struct FieldValueStateMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;

            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> builder;

            /// <summary>
            /// Field kind that chooses between the two branches on a fresh start.
            /// </summary>
            public FormFieldType kind;

            public CommentScanner owner;

            public ConfigNode node;

            private global::System.Runtime.CompilerServices.TaskAwaiter<string> stringAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> nodeAwaiter;

            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                CommentScanner commentScanner = this.owner;
                string result;
                try
                {
                    // On a fresh start (state -1), the kind alone decides the branch. On a resume,
                    // state 0 belongs to the "T" branch and states 1 and 2 belong to the
                    // RadioButton branch.
                    if (num == 0 || (num != 1 && num != 2 && this.kind != FormFieldType.RadioButton))
                    {
                        global::System.Runtime.CompilerServices.TaskAwaiter<string> awaiter;
                        if (num != 0)
                        {
                            awaiter = commentScanner.ReadEntryAsync(this.node, "T").GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                int num2 = 0;
                                this.state = num2;
                                this.stringAwaiter = awaiter;
                                this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<string>, CommentScanner.FieldValueStateMachine>(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = this.stringAwaiter;
                            this.stringAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<string>);
                            int num3 = -1;
                            this.state = num3;
                        }
                        result = awaiter.GetResult();
                    }
                    else
                    {
                        // Default for the RadioButton branch, kept whenever a step below finds
                        // nothing.
                        result = "";
                        global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> awaiter2;
                        ConfigNode result2 = null;
                        if (num != 2)
                        {
                            if (num != 1)
                            {
                                awaiter2 = this.node.GetNodeAsync("AP", false).GetAwaiter();
                                if (!awaiter2.IsCompleted)
                                {
                                    int num4 = 1;
                                    this.state = num4;
                                    this.nodeAwaiter = awaiter2;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.FieldValueStateMachine>(ref awaiter2, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter2 = this.nodeAwaiter;
                                this.nodeAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                this.state = -1;
                            }
                            // A null AP ends the branch with "".
                            result2 = awaiter2.GetResult();
                            if (result2 != null)
                            {
                                awaiter2 = result2.GetNodeAsync("N", false).GetAwaiter();
                                if (!awaiter2.IsCompleted)
                                {
                                    int num5 = 2;
                                    this.state = num5;
                                    this.nodeAwaiter = awaiter2;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.FieldValueStateMachine>(ref awaiter2, ref this);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            awaiter2 = this.nodeAwaiter;
                            this.nodeAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                            this.state = -1;
                        }
                        // Reached on a resume from state 2, or when AP existed and the N lookup
                        // finished without suspending.
                        if (num == 2 || result2 != null)
                        {
                            ConfigNode result3 = awaiter2.GetResult();
                            if (result3 != null)
                            {
                                // Example: N children named "Off" and "Yes", in that order, give
                                // "Yes". If only "Off" is present, the result stays "".
                                for (int i = 0; i < result3.ChildCount(); i++)
                                {
                                    if (!StringUtil.AreEqual(result3.GetNameAt(i), "Off"))
                                    {
                                        result = result3.GetNameAt(i);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (global::System.Exception exception)
                {
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Looks up the entry called name on node. When it is absent, repeats the lookup on the
        /// node's "Parent" through CommentScanner.GetObjectAsync, so the value comes from the
        /// nearest ancestor that has it. The climb stops with null at a null node or at a node
        /// whose "Fields" entry is non-null; that stopping node's own entry is not read.
        /// </summary>
        private struct GetObjectMachine : global::System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int state;

            public global::System.Runtime.CompilerServices.AsyncTaskMethodBuilder<PdfObject> builder;

            public ConfigNode node;

            public string name;

            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfArray> fieldsAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> objectAwaiter;

            private global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> nodeAwaiter;

            void global::System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int num = this.state;
                PdfObject result = null;
                try
                {
                    // The do/while(false) only gives the early exits a break target. Each break
                    // goes straight to SetResult with the chosen result.
                    do
                    {
                        // States 2 and 3 resume in the Parent stage and skip the local lookup
                        // entirely.
                        if (num != 2 && num != 3)
                        {
                            global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> awaiter2;
                            if (num != 1)
                            {
                                global::System.Runtime.CompilerServices.TaskAwaiter<PdfArray> awaiter;
                                if (num != 0)
                                {
                                    // A null node ends the climb; this is how the recursive call
                                    // on a missing Parent yields null.
                                    if (this.node == null)
                                    {
                                        result = null;
                                        break;
                                    }
                                    awaiter = this.node.GetQuadAsync("Fields", false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        int num2 = 0;
                                        this.state = num2;
                                        this.fieldsAwaiter = awaiter;
                                        this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfArray>, CommentScanner.GetObjectMachine>(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = this.fieldsAwaiter;
                                    this.fieldsAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfArray>);
                                    int num3 = -1;
                                    this.state = num3;
                                }
                                // A non-null "Fields" result ends the search with null before name
                                // is looked up on this node.
                                if (awaiter.GetResult() != null)
                                {
                                    result = null;
                                    break;
                                }
                                awaiter2 = this.node.ResolveValueAsync(this.name, true).GetAwaiter();
                                if (!awaiter2.IsCompleted)
                                {
                                    int num4 = 1;
                                    this.state = num4;
                                    this.objectAwaiter = awaiter2;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>, CommentScanner.GetObjectMachine>(ref awaiter2, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter2 = this.objectAwaiter;
                                this.objectAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                                this.state = -1;
                            }
                            PdfObject result2 = awaiter2.GetResult();
                            // Found on this node: return it without touching Parent.
                            if (result2 != null)
                            {
                                result = result2;
                                break;
                            }
                        }
                        global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject> awaiter4;
                        if (num != 3)
                        {
                            global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode> awaiter3;
                            if (num != 2)
                            {
                                // Not found here: fetch "Parent", which may be null.
                                awaiter3 = this.node.GetNodeAsync("Parent", false).GetAwaiter();
                                if (!awaiter3.IsCompleted)
                                {
                                    int num5 = 2;
                                    this.state = num5;
                                    this.nodeAwaiter = awaiter3;
                                    this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>, CommentScanner.GetObjectMachine>(ref awaiter3, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter3 = this.nodeAwaiter;
                                this.nodeAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<ConfigNode>);
                                this.state = -1;
                            }
                            ConfigNode result3 = awaiter3.GetResult();
                            // The recursive call runs a new machine for the parent, and its
                            // result, including null, becomes this result. For example, a name
                            // missing on a node but present on its parent returns the parent's
                            // value. If the name is missing on both and the grandparent is null,
                            // the result is null.
                            awaiter4 = CommentScanner.GetObjectAsync(result3, this.name).GetAwaiter();
                            if (!awaiter4.IsCompleted)
                            {
                                int num6 = 3;
                                this.state = num6;
                                this.objectAwaiter = awaiter4;
                                this.builder.AwaitUnsafeOnCompleted<global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>, CommentScanner.GetObjectMachine>(ref awaiter4, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter4 = this.objectAwaiter;
                            this.objectAwaiter = default(global::System.Runtime.CompilerServices.TaskAwaiter<PdfObject>);
                            this.state = -1;
                        }
                        result = awaiter4.GetResult();
                    }
                    while (false);
                }
                catch (global::System.Exception exception)
                {
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }
                this.state = -2;
                this.builder.SetResult(result);
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(global::System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }
}
