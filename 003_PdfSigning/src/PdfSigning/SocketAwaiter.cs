/*
 * Makes a reused SocketAsyncEventArgs awaitable. An extension method resets the awaiter and starts
 * the socket call, marking it done when the socket finished synchronously; await then either
 * continues at once or registers a continuation. Completion and registration can race, so both
 * sides meet in the Continuation field through a sentinel delegate and compare-exchange. One
 * awaiter carries one operation at a time, since Reset clears the previous continuation.
 */
namespace PdfSigning {
	using System;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Threading.Tasks;

	internal sealed class SocketAwaiter : INotifyCompletion {
		private static readonly Action Sentinel = () => { };
		internal Action Continuation;
		internal SocketAsyncEventArgs SocketArgs;
		internal bool Done = true;
		public SocketAwaiter(SocketAsyncEventArgs eventArgs) {
			if (eventArgs == null) {
				throw new ArgumentNullException("eventArgs");
			}
			SocketArgs = eventArgs;
			eventArgs.Completed += OnSocketCompleted;
		}
		internal void Reset() {
			Done = false;
			Continuation = null;
		}
		public SocketAwaiter GetAwaiter() {
			return this;
		}
		public bool IsCompleted {
			get {
				return Done;
			}
		}
		public void OnCompleted(Action continuation) {
			// If completion already stored Sentinel, the operation finished before registration,
			// so the continuation is queued with Task.Run rather than lost.
			if (Continuation == Sentinel || Interlocked.CompareExchange(ref Continuation, continuation, null) == Sentinel) {
				Task.Run(continuation);
			}
		}
		public void GetResult() {
			if (SocketArgs.SocketError != SocketError.Success) {
				throw new SocketException((int)SocketArgs.SocketError);
			}
		}
		private void OnSocketCompleted(object sender, SocketAsyncEventArgs e) {
			// With no continuation yet, Sentinel is stored to tell a later OnCompleted that the
			// operation is finished. If the compare-exchange finds a continuation that arrived
			// meanwhile, that continuation runs inline.
			Action continuation = Continuation ?? Interlocked.CompareExchange(ref Continuation, Sentinel, null);
			if (continuation != null) {
				continuation();
			}
		}
	}

	internal static class SocketAwaitableExtensions {
		public static SocketAwaiter ConnectAwaitable(this Socket socket, SocketAwaiter awaiter) {
			awaiter.Reset();
			// The Async call returns false when it finished synchronously and Completed is then
			// not raised, so Done is set for await to continue directly.
			if (!socket.ConnectAsync(awaiter.SocketArgs)) {
				awaiter.Done = true;
			}
			return awaiter;
		}
		public static SocketAwaiter ReceiveAwaitable(this Socket socket, SocketAwaiter awaiter) {
			awaiter.Reset();
			if (!socket.ReceiveAsync(awaiter.SocketArgs)) {
				awaiter.Done = true;
			}
			return awaiter;
		}
		public static SocketAwaiter SendAwaitable(this Socket socket, SocketAwaiter awaiter) {
			awaiter.Reset();
			if (!socket.SendAsync(awaiter.SocketArgs)) {
				awaiter.Done = true;
			}
			return awaiter;
		}
		public static SocketAwaiter SendToAwaitable(this Socket socket, SocketAwaiter awaiter) {
			awaiter.Reset();
			if (!socket.SendToAsync(awaiter.SocketArgs)) {
				awaiter.Done = true;
			}
			return awaiter;
		}
		public static SocketAwaiter AcceptAwaitable(this Socket socket, SocketAwaiter awaiter) {
			awaiter.Reset();
			if (!socket.AcceptAsync(awaiter.SocketArgs)) {
				awaiter.Done = true;
			}
			return awaiter;
		}
	}
}
