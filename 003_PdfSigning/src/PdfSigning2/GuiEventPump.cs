using System.Threading;

namespace PdfSigning2
{
	/// <summary>
	/// Lets a thread that waits inside the engine give way to the events of its GUI. The engine has
	/// no GUI toolkit of its own: a thread with a synchronization context counts as a GUI thread,
	/// and DoEvents yields it so that the context's queued work can run.
	/// </summary>
	internal static class GuiEventPump
	{
		public static bool HasPending
		{
			get { return SynchronizationContext.Current != null; }
		}

		public static void DoEvents()
		{
			Thread.Yield();
		}
	}
}
