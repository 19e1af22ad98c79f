/*
 * Runs PdfDocument4's asynchronous operations as state machine structs that the
 * AsyncTaskMethodBuilder resumes after each await. Every MoveNext shown first awaits
 * owner.OpenAsync, then runs one operation: locking fields, binding, processing an item, signing
 * an entry, importing certificates, moving, deleting or committing. Any exception from those
 * phases is caught and held while owner.SetLtvEnabledAsync is awaited, so that call works like a
 * finally block. Only after it finishes is the held exception rethrown with its original stack
 * trace. State is -1 while running, 0 to 2 while suspended at a numbered await, and -2 once the
 * builder's task is completed.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PdfSigning
{
  internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
  {
    private partial struct CertificateFlowState : IAsyncStateMachine
    {
      /// <summary>
      /// Awaits OpenAsync (state 0), then LockFieldsAsync (state 1), then SetLtvEnabledAsync with
      /// the success flag (state 2). Succeeded becomes true only when both earlier awaits finish
      /// without throwing, so a failed open or lock passes false.
      /// </summary>
      void IAsyncStateMachine.MoveNext()
      {
        // State is copied to a local so the branches below test the value seen on entry. State
        // itself is rewritten before each suspension and set to -1 on resume.
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          // State 2 means the machine is resuming after SetLtvEnabledAsync, so the open and lock
          // phases and their try/catch are skipped entirely.
          if (state != 2)
          {
            // Any state other than 0, 1 or 2 counts as a fresh start and clears the flags.
            // Resuming at 0 or 1 must keep Succeeded and CapturedError, which are fields because
            // locals do not survive a suspension.
            if (state != 0 && state != 1)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            // This inner try collects any exception from the open and lock phases instead of
            // letting it escape, so SetLtvEnabledAsync below still runs; the error is rethrown
            // only after that call.
            try
            {
              if (state != 1)
              {
                if (state != 0)
                {
                  // If the task has already finished, execution falls straight through to
                  // GetResult without suspending or touching State.
                  awaiter = owner.OpenAsync().GetAwaiter();
                  if (!awaiter.IsCompleted)
                  {
                    // The resume point and awaiter are saved before the continuation is
                    // registered, because the continuation re-enters MoveNext and reads both
                    // fields.
                    State = 0;
                    PendingAwaiter = awaiter;
                    // Passing the struct by ref lets the builder box it on the first suspension
                    // and resume that same copy. This call returns, and the builder calls MoveNext
                    // again when the task finishes.
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                  }
                }
                else
                {
                  // Resuming at state 0 restores the saved awaiter and clears the field, so the
                  // struct no longer references the finished task. The machine is then marked
                  // running again.
                  awaiter = PendingAwaiter;
                  PendingAwaiter = default(TaskAwaiter);
                  State = -1;
                }
                // GetResult rethrows a fault or cancellation from OpenAsync. The catch below
                // records it, and LockFieldsAsync is then never started.
                awaiter.GetResult();
                awaiter = owner.LockFieldsAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 1;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                // Resuming at state 1 skips the open phase entirely; only the lock's result is
                // left to observe.
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // This is reached only when both OpenAsync and LockFieldsAsync completed without
              // throwing.
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // This runs on success and failure alike; the flag tells SetLtvEnabledAsync whether
            // the preceding phases finished.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 2;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            // Resuming at state 2 keeps Succeeded and CapturedError as they were stored before the
            // suspension.
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          // If SetLtvEnabledAsync itself faults, this throws into the outer catch, and any
          // CapturedError from the earlier phases is not reported.
          awaiter.GetResult();
          // CapturedError is typed object, so it is pattern-tested before rethrowing.
          // ExceptionDispatchInfo keeps its original stack trace when it reaches the outer catch.
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          // -2 marks the machine finished. The exception is stored on the builder's task for the
          // awaiting caller instead of escaping MoveNext.
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      /// <summary>
      /// Forwards the boxed copy of the struct to the builder, which uses it for later resumptions.
      /// </summary>
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync (state 0), sets owner.isBound, then awaits SetLtvEnabledAsync with the
    /// success flag (state 1). LayoutKind.Auto lets the runtime choose the field order.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct ConditionalAwaitStateMachine : IAsyncStateMachine
    {
      /// <summary>
      /// -1 while running, 0 or 1 while suspended at that await, -2 once finished.
      /// </summary>
      public int State;
      /// <summary>
      /// Creates the Task handed to the caller and completes it with SetResult or SetException.
      /// </summary>
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      /// <summary>
      /// True only after OpenAsync completed and isBound was set.
      /// </summary>
      private bool Succeeded;
      /// <summary>
      /// Holds the exception from the open phase until SetLtvEnabledAsync has finished.
      /// </summary>
      private object CapturedError;
      private int PendingIndex;
      /// <summary>
      /// Keeps the awaiter across a suspension; it is cleared as soon as the machine resumes.
      /// </summary>
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          // State 1 resumes after SetLtvEnabledAsync, skipping the open phase and its catch.
          if (state != 1)
          {
            // Only a fresh start clears the flags; resuming at state 0 must keep them.
            if (state != 0)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 0)
              {
                awaiter = owner.OpenAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 0;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // isBound is set only when OpenAsync finished without throwing, and before
              // Succeeded. A failed open leaves isBound as it was.
              owner.isBound = true;
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // This call is reached whether the open succeeded or not; a false flag reports the
            // failure.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 1;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          // The held open error is rethrown only after the LTV call completed without faulting.
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, then ProcessItemAsync(ItemId), then SetLtvEnabledAsync(false). There is no
    /// success flag, so the LTV call receives false whatever the outcome.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct KeyedAwaitStateMachine : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      /// <summary>
      /// Item identifier passed to ProcessItemAsync once the open completes.
      /// </summary>
      public int ItemId;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          if (state != 2)
          {
            // A fresh start clears the held error; states 0 and 1 resume inside the try and keep
            // it.
            if (state != 0 && state != 1)
            {
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 1)
              {
                if (state != 0)
                {
                  awaiter = owner.OpenAsync().GetAwaiter();
                  if (!awaiter.IsCompleted)
                  {
                    State = 0;
                    PendingAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                  }
                }
                else
                {
                  awaiter = PendingAwaiter;
                  PendingAwaiter = default(TaskAwaiter);
                  State = -1;
                }
                awaiter.GetResult();
                // This is started only after OpenAsync completes without throwing; a failed open
                // skips it.
                awaiter = owner.ProcessItemAsync(ItemId).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 1;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // The argument is always false here, unlike the flows that pass Succeeded.
            awaiter = owner.SetLtvEnabledAsync(false).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 2;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          // An error from the open or from ProcessItemAsync resurfaces here, after the LTV call.
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, calls SignEntry(Value) synchronously, then awaits SetLtvEnabledAsync with
    /// the success flag. With only two awaits, it uses states 0 and 1.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct SignEntryFlowState : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      /// <summary>
      /// Argument handed to SignEntry after the open completes.
      /// </summary>
      public int Value;
      private bool Succeeded;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          // State 1 resumes after the LTV call, so SignEntry is not repeated.
          if (state != 1)
          {
            if (state != 0)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 0)
              {
                awaiter = owner.OpenAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 0;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // SignEntry runs without an await. If it throws, Succeeded stays false and the
              // exception waits in CapturedError.
              owner.SignEntry(Value);
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // The flag is true only if both the open and SignEntry finished.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 1;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, then ImportCertificatesAsync, then SetLtvEnabledAsync with the success
    /// flag; states 0, 1 and 2 match those three awaits.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct LoadFlowState : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      private bool Succeeded;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          if (state != 2)
          {
            if (state != 0 && state != 1)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 1)
              {
                if (state != 0)
                {
                  awaiter = owner.OpenAsync().GetAwaiter();
                  if (!awaiter.IsCompleted)
                  {
                    State = 0;
                    PendingAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                  }
                }
                else
                {
                  awaiter = PendingAwaiter;
                  PendingAwaiter = default(TaskAwaiter);
                  State = -1;
                }
                awaiter.GetResult();
                // The import starts only after OpenAsync succeeded; an open failure goes straight
                // to the catch.
                awaiter = owner.ImportCertificatesAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 1;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // This is reached only when both the open and the import completed without throwing.
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // A false flag here covers a failure in either the open or the import.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 2;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, calls MoveItem(FirstValue, SecondValue) synchronously, then awaits
    /// SetLtvEnabledAsync with the success flag.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct MoveFlowState : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      /// <summary>
      /// FirstValue and SecondValue are passed to MoveItem in that order.
      /// </summary>
      public int FirstValue;
      public int SecondValue;
      private bool Succeeded;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          if (state != 1)
          {
            if (state != 0)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 0)
              {
                awaiter = owner.OpenAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 0;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // This runs without an await. A throw here leaves Succeeded false and is rethrown
              // after the LTV call.
              owner.MoveItem(FirstValue, SecondValue);
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // Reached after any outcome of the open or the move.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 1;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, then DeleteItemAsync(ItemId), then SetLtvEnabledAsync with the success
    /// flag; states 0, 1 and 2 match those awaits.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct DeleteFlowState : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      /// <summary>
      /// Item identifier passed to DeleteItemAsync.
      /// </summary>
      public int ItemId;
      private bool Succeeded;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          if (state != 2)
          {
            if (state != 0 && state != 1)
            {
              Succeeded = false;
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 1)
              {
                if (state != 0)
                {
                  awaiter = owner.OpenAsync().GetAwaiter();
                  if (!awaiter.IsCompleted)
                  {
                    State = 0;
                    PendingAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                  }
                }
                else
                {
                  awaiter = PendingAwaiter;
                  PendingAwaiter = default(TaskAwaiter);
                  State = -1;
                }
                awaiter.GetResult();
                // The delete starts only once the open completed without throwing.
                awaiter = owner.DeleteItemAsync(ItemId).GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 1;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              awaiter.GetResult();
              // This is reached only when both the open and the delete succeeded.
              Succeeded = true;
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // The LTV call still runs when the delete failed, and then receives false.
            awaiter = owner.SetLtvEnabledAsync(Succeeded).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 2;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    /// <summary>
    /// Awaits OpenAsync, checks EnsureDocumentSigned, awaits CommitChangesAsync, then awaits
    /// SetLtvEnabledAsync(false) whatever happened.
    /// </summary>
    [StructLayout( LayoutKind.Auto )]
    private struct CommitFlowState : IAsyncStateMachine
    {
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public PdfDocument4 Owner;
      private object CapturedError;
      private int PendingIndex;
      private TaskAwaiter PendingAwaiter;
      void IAsyncStateMachine.MoveNext()
      {
        int state = State;
        PdfDocument4 owner = Owner;
        try
        {
          TaskAwaiter awaiter;
          if (state != 2)
          {
            if (state != 0 && state != 1)
            {
              CapturedError = null;
              PendingIndex = 0;
            }
            try
            {
              if (state != 1)
              {
                if (state != 0)
                {
                  awaiter = owner.OpenAsync().GetAwaiter();
                  if (!awaiter.IsCompleted)
                  {
                    State = 0;
                    PendingAwaiter = awaiter;
                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                    return;
                  }
                }
                else
                {
                  awaiter = PendingAwaiter;
                  PendingAwaiter = default(TaskAwaiter);
                  State = -1;
                }
                awaiter.GetResult();
                // This runs synchronously between the two awaits. If it throws, CommitChangesAsync
                // is never started and the error is rethrown after SetLtvEnabledAsync.
                owner.EnsureDocumentSigned();
                awaiter = owner.CommitChangesAsync().GetAwaiter();
                if (!awaiter.IsCompleted)
                {
                  State = 1;
                  PendingAwaiter = awaiter;
                  Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                  return;
                }
              }
              else
              {
                awaiter = PendingAwaiter;
                PendingAwaiter = default(TaskAwaiter);
                State = -1;
              }
              // Observes the commit's result; a fault goes to CapturedError rather than out of
              // MoveNext.
              awaiter.GetResult();
            }
            catch (Exception error)
            {
              CapturedError = error;
            }
            // The argument is always false here, so success and failure of the commit look the
            // same to this call.
            awaiter = owner.SetLtvEnabledAsync(false).GetAwaiter();
            if (!awaiter.IsCompleted)
            {
              State = 2;
              PendingAwaiter = awaiter;
              Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
              return;
            }
          }
          else
          {
            awaiter = PendingAwaiter;
            PendingAwaiter = default(TaskAwaiter);
            State = -1;
          }
          awaiter.GetResult();
          // A failed open, signing check or commit surfaces here, after the LTV call has finished.
          if (CapturedError is Exception captured) ExceptionDispatchInfo.Capture(captured).Throw();
          CapturedError = null;
        }
        catch (Exception error)
        {
          State = -2;
          Builder.SetException(error);
          return;
        }
        State = -2;
        Builder.SetResult();
      }
      [DebuggerHiddenAttribute]
      void IAsyncStateMachine.SetStateMachine( IAsyncStateMachine stateMachine)
      {
        Builder.SetStateMachine(stateMachine);
      }
    }
    [StructLayout( LayoutKind.Auto )]
    private partial struct ContentWriterStateMachine : IAsyncStateMachine
    {
      /// <summary>
      /// This struct declares only fields. State, Builder, Source, ContentName and Target are
      /// public so whoever starts it can set them; the rest are private to its members.
      /// </summary>
      public int State;
      public AsyncTaskMethodBuilder Builder;
      public CidFontWriter2 Source;
      public string ContentName;
      public CidFontWriter Target;
      private byte[] Content;
      private TextBuilder PrimaryChunk;
      private TextBuilder SecondaryChunk;
      private LineReader Checksum;
      /// <summary>
      /// Typed awaiter for a Task&lt;bool&gt;, unlike the plain TaskAwaiter the other machines
      /// keep.
      /// </summary>
      private TaskAwaiter<bool> PendingResult;
    }
  }
}
