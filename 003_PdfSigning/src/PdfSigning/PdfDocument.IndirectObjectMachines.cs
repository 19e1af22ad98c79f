/*
 * Runs the resumable bodies of several asynchronous PDF parsing steps as IAsyncStateMachine
 * structs. One parses an indirect object's body into a PdfArray and flushes it. One checks that a
 * short fixed byte sequence follows a given first byte. One parses three objects from a given
 * position and, when their types fit, passes the stream's length object on to
 * ParseXrefStreamAsync. Each MoveNext stores its step in state and the pending awaiter in a field,
 * registers with its builder through AwaitUnsafeOnCompleted, and returns; on resumption it
 * restores the awaiter and continues the same loop. The shared LineReader carries the position
 * from each awaited call to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PdfSigning
{
   internal partial class PdfDocument : DocumentBase
   {
      private partial struct EntryReadState : IAsyncStateMachine
      {
         [DebuggerHidden]
         void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
         {
            // The builder calls this with the boxed copy of the struct made at the first
            // suspension; forwarding it lets the builder resume that copy.
            Builder.SetStateMachine(stateMachine);
         }
      }

      /// <summary>
      /// Resumable body of the indirect-object parse: sets the stream data, parses the objects,
      /// advances the scanner, copies any trailing delimited run as encoded data, then finishes via
      /// FlushAsync(true). The step value doubles as the resume point stored in state.
      /// </summary>
      [StructLayout(LayoutKind.Auto)]
      private struct ParseIndirectBodyState : IAsyncStateMachine
      {
         /// <summary>
         /// Holds 0 to 3 while suspended at that step, -1 while running and -2 once finished; any
         /// other value makes MoveNext start from the beginning.
         /// </summary>
         public int state;

         public AsyncTaskMethodBuilder methodBuilder;

         public PdfArray writer;

         public byte[] buffer;

         /// <summary>
         /// Runs ParseObjectsAsync, while reader runs CopyDelimitedRunAsync; both are PdfDocument
         /// references and may differ.
         /// </summary>
         public PdfDocument owner;

         public LineReader scanner;

         public PdfDocument reader;

         /// <summary>
         /// Keeps the pending awaiter across a suspension, because locals are lost when MoveNext
         /// returns.
         /// </summary>
         private TaskAwaiter awaiter;

         /// <summary>
         /// Set only for step 2 and cleared once its bytes are handed to writer, so the finished
         /// machine does not keep them alive.
         /// </summary>
         private ByteBuffer2 accumulator;

         void IAsyncStateMachine.MoveNext()
         {
            int num = state;
            PdfDocument document = reader;
            try
            {
               int step;
               TaskAwaiter taskAwaiter;
               // A value from 0 to 3 means resuming after that step; state is reset to -1 so a
               // later suspension or completion can set it again.
               if (num >= 0 && num <= 3)
               {
                  step = num;
                  taskAwaiter = awaiter;
                  awaiter = default(TaskAwaiter);
                  num = (state = -1);
               }
               else
               {
                  // Fresh start: the stream data is set before ParseObjectsAsync fills the writer.
                  step = 0;
                  writer.SetStreamData(buffer);
                  taskAwaiter = owner.ParseObjectsAsync(scanner, false, writer).GetAwaiter();
               }

               while (true)
               {
                  // A pending task saves step as state and returns; when it completes, the builder
                  // calls MoveNext again and re-enters this loop with the stored awaiter.
                  if (!taskAwaiter.IsCompleted)
                  {
                     num = (state = step);
                     awaiter = taskAwaiter;
                     methodBuilder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                     return;
                  }

                  // GetResult rethrows any failure of the awaited step, which sends it to the
                  // catch below.
                  taskAwaiter.GetResult();
                  if (step == 3)
                  {
                     break;
                  }

                  if (step == 0)
                  {
                     step = 1;
                     taskAwaiter = scanner.AdvanceAsync().GetAwaiter();
                     continue;
                  }

                  // If the advance reaches end of file, step 1 skips the copy and goes straight to
                  // the flush, so no encoded data is set.
                  if (step == 1 && !scanner.IsEndOfFile())
                  {
                     accumulator = new ByteBuffer2();
                     step = 2;
                     taskAwaiter = document.CopyDelimitedRunAsync(scanner, true, false, accumulator).GetAwaiter();
                     continue;
                  }

                  if (step == 2)
                  {
                     writer.SetEncodedData(accumulator.ToByteArray());
                     accumulator = null;
                  }

                  // Every path ends with FlushAsync(true) as step 3; after it completes, the loop
                  // breaks at the step 3 check.
                  step = 3;
                  taskAwaiter = writer.FlushAsync(true).GetAwaiter();
               }
            }
            catch (Exception exception)
            {
               // Both exits set -2 so a finished machine is never taken for one suspended at a
               // step.
               state = -2;
               methodBuilder.SetException(exception);
               return;
            }

            state = -2;
            methodBuilder.SetResult();
         }

         [DebuggerHidden]
         void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
         {
            methodBuilder.SetStateMachine(stateMachine);
         }
      }

      [StructLayout(LayoutKind.Auto)]
      private struct ExpectStateMachine : IAsyncStateMachine
      {
         public int state;

         public AsyncTaskMethodBuilder builder;

         /// <summary>
         /// Picks the byte sequence to expect; only 239, 254 and 255 are accepted, and any other
         /// value throws PdfException 1010 before the scanner moves.
         /// </summary>
         public int expectedCode;

         public LineReader scanner;

         private TaskAwaiter awaiter;

         void IAsyncStateMachine.MoveNext()
         {
            int num = state;
            try
            {
               int step;
               TaskAwaiter taskAwaiter;
               if (num >= 0 && num <= 3)
               {
                  step = num;
                  taskAwaiter = awaiter;
                  awaiter = default(TaskAwaiter);
                  num = (state = -1);
               }
               else
               {
                  // The first byte is taken as given by expectedCode, so each case only chooses
                  // which following bytes to check after advancing; for example 254 leads to step
                  // 2, where the next byte must be 255.
                  switch (expectedCode)
                  {
                     case 239:
                        step = 0;
                        break;
                     case 254:
                        step = 2;
                        break;
                     case 255:
                        step = 3;
                        break;
                     default:
                        throw new PdfException(1010, "Unexpected character.");
                  }

                  taskAwaiter = scanner.AdvanceAsync().GetAwaiter();
               }

               while (true)
               {
                  if (!taskAwaiter.IsCompleted)
                  {
                     num = (state = step);
                     awaiter = taskAwaiter;
                     builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                     return;
                  }

                  taskAwaiter.GetResult();
                  // Only step 0 has a middle byte; steps 1 to 3 leave the loop and make their
                  // final check after the advance.
                  if (step != 0)
                  {
                     break;
                  }

                  // For 239 the next byte must be 187; a further advance then leads to step 1,
                  // which requires 191. End of file counts as a mismatch.
                  if (scanner.IsEndOfFile() || scanner.GetCurrentByte() != 187)
                  {
                     throw new PdfException(1010, "Unexpected character.");
                  }

                  step = 1;
                  taskAwaiter = scanner.AdvanceAsync().GetAwaiter();
               }

               bool matched;
               if (step == 1)
               {
                  matched = !scanner.IsEndOfFile() && scanner.GetCurrentByte() == 191;
               }
               else if (step == 2)
               {
                  matched = !scanner.IsEndOfFile() && scanner.CurrentByte == 255;
               }
               else
               {
                  matched = !scanner.IsEndOfFile() && scanner.CurrentByte == 254;
               }

               // For example 239, 187, 191 succeeds and 239, 187, 190 throws; on success the
               // scanner stays on the last matched byte.
               if (!matched)
               {
                  throw new PdfException(1010, "Unexpected character.");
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

      [StructLayout(LayoutKind.Auto)]
      private struct CompareStateMachine : IAsyncStateMachine
      {
         public int state;

         public AsyncTaskMethodBuilder<PdfObject> builder;

         public LineReader scanner;

         /// <summary>
         /// Passed to scanner.SetPosition as the position where parsing begins.
         /// </summary>
         public int depth;

         public PdfDocument reader;

         /// <summary>
         /// Position before the scanner was moved; it is restored when the parse loop finishes or
         /// fails, so the caller sees its own position again.
         /// </summary>
         private long savedPosition;

         private PdfObject leftValue;

         private PdfObject rightValue;

         private TaskAwaiter<PdfObject> leftAwaiter;

         /// <summary>
         /// A separate field is needed because the final await yields a Marker rather than a
         /// PdfObject.
         /// </summary>
         private TaskAwaiter<Marker> resultAwaiter;

         void IAsyncStateMachine.MoveNext()
         {
            int num = state;
            PdfDocument document = reader;
            PdfObject result;
            try
            {
               TaskAwaiter<Marker> markerAwaiter;
               // State 3 means resuming after ParseXrefStreamAsync; all three objects are already
               // parsed, so its result becomes the machine's result.
               if (num == 3)
               {
                  markerAwaiter = resultAwaiter;
                  resultAwaiter = default(TaskAwaiter<Marker>);
                  num = (state = -1);
                  result = markerAwaiter.GetResult();
               }
               else
               {
                  PdfObject third = null;
                  // As unsigned, -1 becomes large, so this runs only on a fresh start (state 3 is
                  // handled above), saving the position and clearing earlier values.
                  if ((uint)num > 2u)
                  {
                     savedPosition = scanner.GetPosition();
                     leftValue = null;
                     rightValue = null;
                  }

                  try
                  {
                     int index;
                     TaskAwaiter<PdfObject> objectAwaiter;
                     // On resumption, index takes the saved state (0 to 2) to show which of the
                     // three objects the restored awaiter yields.
                     if (num < 0)
                     {
                        scanner.SetPosition(depth);
                        index = 0;
                        objectAwaiter = document.ParseObjectAsync(scanner).GetAwaiter();
                     }
                     else
                     {
                        index = num;
                        objectAwaiter = leftAwaiter;
                        leftAwaiter = default(TaskAwaiter<PdfObject>);
                        num = (state = -1);
                     }

                     while (true)
                     {
                        if (!objectAwaiter.IsCompleted)
                        {
                           num = (state = index);
                           leftAwaiter = objectAwaiter;
                           builder.AwaitUnsafeOnCompleted(ref objectAwaiter, ref this);
                           return;
                        }

                        PdfObject value = objectAwaiter.GetResult();
                        // The first two values go into fields because more awaits follow them; the
                        // third stays local, since it is used before the next suspension.
                        if (index == 0)
                        {
                           leftValue = value;
                        }
                        else if (index == 1)
                        {
                           rightValue = value;
                        }
                        else
                        {
                           third = value;
                           break;
                        }

                        index++;
                        objectAwaiter = document.ParseObjectAsync(scanner).GetAwaiter();
                     }
                  }
                  finally
                  {
                     // When suspending, num holds the saved index, which is 0 or more, so the
                     // position is kept; only finishing or throwing restores savedPosition.
                     if (num < 0)
                     {
                        scanner.SetPosition(savedPosition);
                     }
                  }

                  // Requires type codes 11, 11 and 8 in that order; a mismatch yields null instead
                  // of an exception.
                  if (!PdfObject.IsType(leftValue, 11) || !PdfObject.IsType(rightValue, 11) || !PdfObject.IsType(third, 8))
                  {
                     result = null;
                  }
                  else
                  {
                     PdfStream4 stream = (PdfStream4)third;
                     if (!PdfObject.IsType(stream.GetLength(), 13))
                     {
                        result = null;
                     }
                     else
                     {
                        // For example, values 12 and 0 set the stream identity to (12, 0) before
                        // its length object is passed on.
                        stream.SetIdentity(((NumericField)leftValue).AsInt(), ((NumericField)rightValue).AsInt());
                        markerAwaiter = document.ParseXrefStreamAsync((PdfStream2)stream.GetLength()).GetAwaiter();
                        if (!markerAwaiter.IsCompleted)
                        {
                           num = (state = 3);
                           resultAwaiter = markerAwaiter;
                           builder.AwaitUnsafeOnCompleted(ref markerAwaiter, ref this);
                           return;
                        }

                        result = markerAwaiter.GetResult();
                     }
                  }
               }
            }
            catch (Exception exception)
            {
               state = -2;
               // Cleared on both exits so the finished machine holds no parsed objects.
               leftValue = null;
               rightValue = null;
               builder.SetException(exception);
               return;
            }

            state = -2;
            leftValue = null;
            rightValue = null;
            builder.SetResult(result);
         }

         [DebuggerHidden]
         void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
         {
            builder.SetStateMachine(stateMachine);
         }
      }

      [StructLayout(LayoutKind.Auto)]
      private partial struct ReadIndirectState : IAsyncStateMachine
      {
         public int state;

         public AsyncTaskMethodBuilder builder;

         public LineReader scanner;

         public PdfDocument parser;

         private bool needsRepair;

         private bool aborted;

         private ByteBuffer2 lineBuffer;

         private int bufferLength;

         private long offset;

         private byte[] buffer;

         private int matchIndex;

         private int[] lengthHolder;

         private TaskAwaiter readAwaiter;

         private IList<int> xrefOffsets;

         private int xrefCount;

         private PdfObject currentObject;

         private ByteBuffer2 trailerBuffer;

         private int prevOffset;

         private TaskAwaiter<PdfObject> objectAwaiter;

         private int lastReadPosition;

         private ByteBuffer2 entryBuffer;

         private int spaceIndex;

         private int entryOffset;

         private int xrefStart;

         /// <summary>
         /// Each result type awaited needs its own awaiter field, since TaskAwaiter&lt;T&gt; is a
         /// distinct type for each T; here that means long, int and bool.
         /// </summary>
         private TaskAwaiter<long> offsetAwaiter;

         private bool offsetMismatch;

         private TaskAwaiter<int> countAwaiter;

         private TaskAwaiter<bool> boolAwaiter;
      }
   }
}
