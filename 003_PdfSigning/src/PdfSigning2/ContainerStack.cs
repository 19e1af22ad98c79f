/*
 * Keeps a stack of ScopeFrame entries for nested containers, where each push accepts only kind 0
 * or 1. Each frame carries its own counter and state value. Reads and writes of the value go to
 * the top frame, or to a root state when no frame is open.
 */
using Storage = App.CertificateStorage;
namespace PdfSigning2
{

	internal class ContainerStack
	{
		private ScopeFrame currentFrame;
		private Storage.ObjectList frames = new Storage.ObjectList();
		private int rootState;
		public void PushContainer(int kind)
		{
			if (kind != 0 && kind != 1)
			{
				return;
			}
			frames.Add(new ScopeFrame(kind));
			currentFrame = (ScopeFrame)frames[frames.Count - 1];
		}
		public void PopContainer()
		{
			// Popping from an empty stack is ignored.
			if (frames.Count <= 0)
			{
				return;
			}
			frames.RemoveAt(frames.Count - 1);
			currentFrame = (frames.Count > 0 ? (ScopeFrame)frames[frames.Count - 1] : null);
			// When the last frame closes, the root state becomes 4, so IsEmpty stays false until
			// Reset.
			if (currentFrame == null)
			{
				rootState = 4;
			}
		}
		/// <summary>
		/// Needs an open frame, because currentFrame is null when the stack is empty.
		/// </summary>
		public void IncrementCurrentCount()
		{
			currentFrame.index++;
		}
		public int GetCurrentCount()
		{
			return currentFrame.index;
		}
		public int Depth()
		{
			return frames.Count;
		}
		public bool HasContainer()
		{
			return currentFrame != null;
		}
		public bool IsEmpty()
		{
			return currentFrame == null && frames.Count == 0 && rootState == 0;
		}
		public void Reset()
		{
			frames.Clear();
			currentFrame = null;
			rootState = 0;
		}
		public int GetCurrentValue()
		{
			if (currentFrame == null)
			{
				return rootState;
			}
			return currentFrame.state;
		}
		public void SetCurrentValue(int value)
		{
			if (currentFrame != null)
			{
				currentFrame.state = value;
			}
			else
			{
				rootState = value;
			}
		}
		public ContainerStack()
		{
		}
	}
}
