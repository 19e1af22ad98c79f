/*
 * Copies the cross-reference section, trailer and startxref tail of a PDF from a LineReader into a
 * byte buffer and checks their layout. It then hands that buffer, together with the parsed trailer
 * object, to an output object. ParseDocumentStateMachine does this as a resumable async state
 * machine: each step starts an async copy into `buffer` (the accumulated output) or `scanner` (the
 * current token). If the copy is still running, the step saves its state number and awaiter,
 * registers a continuation and returns, and MoveNext later re-enters at the matching case.
 * BoolResultStateMachine awaits RebuildXrefTableAsync over the whole stream and returns its bool,
 * and LoadDocumentStateMachine only declares the fields its machine keeps across suspensions.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PdfSigning
{
  internal partial class PdfDocument : DocumentBase
  {
    private partial struct ParseDocumentStateMachine : IAsyncStateMachine
    {
      void IAsyncStateMachine.MoveNext()
      {
        // Named steps are 20 and up so they never collide with the resume states 0–19, which
        // double as case labels. Start is -1 to match the State value of a machine that is not
        // suspended.
        const int Start = -1;
        const int NextRow = 20;
        const int NextEntry = 21;
        const int CheckTrailer = 22;
        const int ReadTrailer = 23;
        const int SkipToStartXref = 24;
        const int WriteOutput = 25;
        const int Done = 26;

        // State is read once on entry; after this, `step` alone drives the loop until the next
        // suspension.
        int num = this.State;
        PdfDocument owner = this.Parser;
        try
        {
          TaskAwaiter awaiter = new TaskAwaiter();
          TaskAwaiter<PdfObject> catalogResult = new TaskAwaiter<PdfObject>();
          int step = Start;
          // State 8 is the only suspension that awaits a PdfObject, so it restores from
          // catalogAwaiter, while every other non-negative state restores pendingAwaiter. Clearing
          // the saved field and setting State to -1 marks the machine as running before GetResult
          // can throw.
          if (num == 8)
          {
            catalogResult = this.catalogAwaiter;
            this.catalogAwaiter = new TaskAwaiter<PdfObject>();
            this.State = -1;
            step = 8;
          }
          else if (num >= 0)
          {
            awaiter = this.pendingAwaiter;
            this.pendingAwaiter = new TaskAwaiter();
            this.State = -1;
            step = num;
          }
          // Each pass runs one case, and a case that finishes synchronously sets `step` to the
          // next case instead of returning, so a fully synchronous stream runs the whole parse in
          // one call.
          while (step != Done)
          {
            switch (step)
            {
              case Start:
                this.buffer = new ByteBuffer2();
                this.scanner = new ByteBuffer2();
                // When IsClassicXref is false the row loop is skipped entirely: the buffer starts
                // with the trailer keyword and parsing goes straight to the trailer object.
                if (!this.IsClassicXref)
                {
                  this.buffer.AppendText("trailer");
                  step = ReadTrailer;
                  break;
                }
                this.buffer.AppendText("xref");
                // Every awaited copy follows one pattern: if it has not finished, store State as
                // the case that will call GetResult, keep the awaiter, register the continuation
                // and return. Otherwise fall into that case directly.
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 0;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 0;
                break;
              case 0:
                awaiter.GetResult();
                step = NextRow;
                break;
              // Reads the next token of a subsection header into a cleared scanner. A token that
              // ReadIntOrDefault cannot read as an integer yields -1 and ends the row loop, and
              // that token must then be the trailer keyword.
              case NextRow:
                this.scanner.Clear();
                awaiter = owner.CopyRegularRunAsync(this.Stream, true, false, this.scanner).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 1;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 1;
                break;
              case 1:
                awaiter.GetResult();
                if (PdfUtil.ReadIntOrDefault(this.scanner, -1) == -1)
                {
                  step = CheckTrailer;
                  break;
                }
                // The first header number is copied into the output together with the delimiters
                // that follow it.
                this.buffer.AppendBytes(this.scanner.ToArray());
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 2;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 2;
                break;
              case 2:
                awaiter.GetResult();
                // Reads the second header number, which case 4 turns into the entry count. For a
                // header "0 6", entryCount becomes 6, six entries are copied, and control returns
                // to NextRow.
                this.scanner.Clear();
                awaiter = owner.CopyRegularRunAsync(this.Stream, true, false, this.scanner).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 3;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 3;
                break;
              case 3:
                awaiter.GetResult();
                this.buffer.AppendBytes(this.scanner.ToArray());
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 4;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 4;
                break;
              case 4:
                awaiter.GetResult();
                // A second token that is not an integer also gives -1 here, so it fails the same
                // way as an explicit negative count.
                this.entryCount = PdfUtil.ReadIntOrDefault(this.scanner, -1);
                if (this.entryCount < 0)
                  throw new PdfException(1008, "Invalid reference table.");
                step = NextEntry;
                break;
              case NextEntry:
                // A count of zero goes straight back to NextRow, so an empty subsection such as "5
                // 0" copies only its header.
                if (this.entryCount <= 0)
                {
                  step = NextRow;
                  break;
                }
                // Each entry costs one regular-character copy and one delimited-run copy, both
                // straight into buffer. The scanner is not touched, so entry bytes are never
                // inspected.
                awaiter = owner.CopyRegularCharactersAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 5;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 5;
                break;
              case 5:
                awaiter.GetResult();
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 6;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 6;
                break;
              case 6:
                awaiter.GetResult();
                // The count is decremented only after both copies of an entry have completed, so a
                // resume in state 5 or 6 never double-counts.
                int remaining = this.entryCount;
                this.entryCount = remaining - 1;
                step = NextEntry;
                break;
              case CheckTrailer:
                // The token that ended the row loop must read as "trailer", otherwise the table is
                // rejected with error 1008. On success the keyword is appended so the output keeps
                // it.
                PdfUtil.FinishBuffer(this.scanner);
                if (!this.scanner.TextEquals("trailer"))
                  throw new PdfException(1008, "Invalid reference table.");
                this.buffer.AppendBytes(this.scanner.ToArray());
                step = ReadTrailer;
                break;
              case ReadTrailer:
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 7;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 7;
                break;
              case 7:
                awaiter.GetResult();
                // Steps back one byte so ParseObjectAsync starts on the last byte the preceding
                // delimited-run copy consumed.
                this.Stream.SetPosition(this.Stream.GetPosition() - 1L);
                catalogResult = this.Document.ParseObjectAsync(this.Stream).GetAwaiter();
                if (!catalogResult.IsCompleted)
                {
                  this.State = 8;
                  this.catalogAwaiter = catalogResult;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<PdfObject>, PdfDocument.ParseDocumentStateMachine>(ref catalogResult, ref this);
                  return;
                }
                step = 8;
                break;
              case 8:
                this.catalog = catalogResult.GetResult();
                // The parsed object must have type code 4. Anything else is rejected with the same
                // table error.
                if (!PdfObject.IsType(this.catalog, 4))
                  throw new PdfException(1008, "Invalid reference table.");
                // The trailer reaches buffer through the parsed object's own writers rather than
                // as raw stream bytes, because ParseObjectAsync consumed those bytes without
                // copying them. AdvanceAsync runs first, before either writer.
                awaiter = this.Stream.AdvanceAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 9;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 9;
                break;
              case 9:
                awaiter.GetResult();
                awaiter = this.catalog.WriteContentAsync(this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 10;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 10;
                break;
              case 10:
                awaiter.GetResult();
                this.catalog.WriteEncodedTo(this.buffer);
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 11;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 11;
                break;
              case 11:
                awaiter.GetResult();
                step = SkipToStartXref;
                break;
              case SkipToStartXref:
                // Discards the rest of the current line into scanner, then case 12 reads the next
                // run. Lines keep being skipped until a run equals "startxref" or the stream ends.
                awaiter = owner.CopyLineRemainderAsync(this.Stream, false, false, this.scanner).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 12;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 12;
                break;
              case 12:
                awaiter.GetResult();
                this.scanner.Clear();
                awaiter = owner.CopyRegularRunAsync(this.Stream, true, false, this.scanner).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 13;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 13;
                break;
              case 13:
                awaiter.GetResult();
                PdfUtil.FinishBuffer(this.scanner);
                if (!this.Stream.IsEndOfFile() && !this.scanner.TextEquals("startxref"))
                {
                  step = SkipToStartXref;
                  break;
                }
                // Writes the startxref keyword, its delimiters, the offset token and the
                // delimiters after it, in that order.
                this.buffer.AppendBytes(this.scanner.ToArray());
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 14;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 14;
                break;
              case 14:
                awaiter.GetResult();
                awaiter = owner.CopyRegularCharactersAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 15;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 15;
                break;
              case 15:
                awaiter.GetResult();
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 16;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 16;
                break;
              case 16:
                awaiter.GetResult();
                // lastPosition is taken before the token after the offset is read, so the %%EOF
                // branch below can reposition relative to it.
                this.lastPosition = this.Stream.GetPosition();
                this.scanner.Clear();
                awaiter = owner.CopyRegularCharactersAsync(this.Stream, true, false, this.scanner).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 17;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 17;
                break;
              case 17:
                awaiter.GetResult();
                // When EndsWithEofMarker accepts the token, a plain "%%EOF" plus CRLF is written
                // in place of the scanned bytes.
                if (PdfDocument.EndsWithEofMarker(this.scanner))
                {
                  this.buffer.AppendText("%%EOF");
                  this.buffer.AppendBytes(SecurityProviderBase.CrLfBytes);
                  step = WriteOutput;
                  break;
                }
                // A longer token that starts with %%EOF, such as the 8-byte "%%EOFabc", sets the
                // stream to lastPosition + 5, the length of the marker. Only "%%EOF" and CRLF are
                // written.
                if (this.scanner.GetLength() > 5L && this.scanner.StartsWithText("%%EOF"))
                {
                  this.Stream.SetPosition(this.lastPosition + 5L);
                  this.buffer.AppendText("%%EOF");
                  this.buffer.AppendBytes(SecurityProviderBase.CrLfBytes);
                  step = WriteOutput;
                  break;
                }
                // Any other token is copied as-is with its trailing delimiters, and no end marker
                // is added.
                this.buffer.AppendBytes(this.scanner.ToArray());
                awaiter = owner.CopyDelimitedRunAsync(this.Stream, true, false, this.buffer).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 18;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 18;
                break;
              case 18:
                awaiter.GetResult();
                step = WriteOutput;
                break;
              case WriteOutput:
                // The holder is set before the data, and the data is a snapshot taken from buffer
                // after all copies and writes have finished.
                this.Output.SetHolder((ConfigNode) this.catalog);
                awaiter = this.Output.SetDataAsync(this.buffer.ToArray()).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  this.State = 19;
                  this.pendingAwaiter = awaiter;
                  this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter, PdfDocument.ParseDocumentStateMachine>(ref awaiter, ref this);
                  return;
                }
                step = 19;
                break;
              case 19:
                awaiter.GetResult();
                step = Done;
                break;
            }
          }
        }
        catch (Exception ex)
        {
          // On failure the machine is marked finished (-2) and its buffers and parsed object are
          // dropped so a boxed copy does not keep them alive. The exception is then passed to the
          // returned task.
          this.State = -2;
          this.buffer = (ByteBuffer2) null;
          this.scanner = (ByteBuffer2) null;
          this.catalog = (PdfObject) null;
          this.Builder.SetException(ex);
          return;
        }
        // The success path releases the same fields before completing the task, so neither path
        // leaves the buffers reachable through the machine.
        this.State = -2;
        this.buffer = (ByteBuffer2) null;
        this.scanner = (ByteBuffer2) null;
        this.catalog = (PdfObject) null;
        this.Builder.SetResult();
      }

      /// <summary>
      /// Forwards to the builder, which records the boxed copy of this struct once the machine is
      /// moved to the heap on its first suspension.
      /// </summary>
      [DebuggerHidden]
      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        this.Builder.SetStateMachine(stateMachine);
      }
    }

    /// <summary>
    /// Runs RebuildXrefTableAsync over the stream's full length and passes its bool result through
    /// unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BoolResultStateMachine : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<bool> Builder;
      public PdfDocument Parser;
      public LineReader Stream;
      /// <summary>
      /// Holds the pending rebuild awaiter while the machine is suspended in state 0.
      /// </summary>
      TaskAwaiter<bool> boolAwaiter;

      void IAsyncStateMachine.MoveNext()
      {
        int num = this.State;
        PdfDocument owner = this.Parser;
        bool result;
        try
        {
          TaskAwaiter<bool> awaiter;
          if (num != 0)
          {
            // Any state other than 0 means a first entry, so the rebuild is started with the
            // stream's current total length.
            awaiter = owner.RebuildXrefTableAsync(this.Stream, this.Stream.GetLength()).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              int num1 = 0;
              this.State = num1;
              this.boolAwaiter = awaiter;
              TaskAwaiter<bool> taskAwaiter = awaiter;
              this.Builder.AwaitUnsafeOnCompleted<TaskAwaiter<bool>, PdfDocument.BoolResultStateMachine>(ref taskAwaiter, ref this);
              return;
            }
          }
          else
          {
            // Resuming from state 0 takes back the saved awaiter and clears the field before
            // GetResult, so a rebuild failure still reaches the catch block with the machine
            // marked running.
            awaiter = this.boolAwaiter;
            this.boolAwaiter = new TaskAwaiter<bool>();
            num = -1;
            this.State = -1;
          }
          // Reached both on the synchronous path and after resumption. Exceptions from GetResult
          // go to SetException instead of escaping MoveNext.
          result = awaiter.GetResult();
        }
        catch (Exception ex)
        {
          this.State = -2;
          this.Builder.SetException(ex);
          return;
        }
        this.State = -2;
        this.Builder.SetResult(result);
      }

      [DebuggerHidden]
      void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
      {
        this.Builder.SetStateMachine(stateMachine);
      }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct LoadDocumentStateMachine : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder<bool> Builder;
      public PdfDocument Parser;
      public LineReader Stream;
      public long Position;
      bool hasStartXref;
      int index;
      long fileLength;
      long offset;
      long length;
      long olderOffset;
      long oldestOffset;
      PdfObject currentToken;
      PdfObject previousToken;
      PdfObject olderToken;
      bool isRepaired;
      /// <summary>
      /// One awaiter field per result type (long, PdfObject, untyped, bool, string, Marker) lets a
      /// suspended state keep whichever kind of awaiter is pending.
      /// </summary>
      TaskAwaiter<long> offsetAwaiter;
      object caughtException;
      int retryCount;
      TaskAwaiter<PdfObject> objectAwaiter;
      PdfException lastError;
      byte[] buffer;
      TaskAwaiter voidAwaiter;
      TaskAwaiter<bool> boolAwaiter;
      TaskAwaiter<string> stringAwaiter;
      TaskAwaiter<Marker> outputAwaiter;
    }
  }
}
