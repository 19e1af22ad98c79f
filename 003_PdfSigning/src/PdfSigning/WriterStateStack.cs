/*
 * Tracks nested writing contexts as a stack of frames, each holding a kind, a count and a state
 * number, with the top frame cached in _current. GetState and SetState act on the top frame when
 * one exists and on a root state otherwise. Emptying the stack through Pop moves the root state to
 * 4, so only Reset makes IsEmpty true again.
 */
namespace PdfSigning
{
    internal class WriterStateFrame
    {
        public int Kind = 0;
        public int Count = 0;
        public int State = 1;

        public WriterStateFrame(int kind)
        {
            Kind = kind;

            // Kind 1 frames start in state 3; other frames keep the default state 1.
            if (kind == 1)
            {
                State = 3;
            }
        }
    }

    internal class WriterStateStack
    {
        private Utilities.ByteArrayList _frames = new Utilities.ByteArrayList();
        private WriterStateFrame _current = null;
        private int _rootState = 0;

        public void Push(int kind)
        {
            // Only kinds 0 and 1 open a frame; any other kind leaves the stack and _current
            // unchanged.
            if (kind == 0 || kind == 1)
            {
                _frames.Add(new WriterStateFrame(kind));
                _current = (WriterStateFrame)_frames[_frames.Count - 1];
            }
        }

        public void Pop()
        {
            if (_frames.Count > 0)
            {
                _frames.RemoveAt(_frames.Count - 1);
                // After the top frame is removed, the one below becomes current.
                _current = _frames.Count > 0 ? (WriterStateFrame)_frames[_frames.Count - 1] : null;

                if (_current == null)
                {
                    _rootState = 4;
                }
            }
        }

        public void IncrementCount()
        {
            // Requires a current frame: with an empty stack _current is null and this throws.
            _current.Count++;
        }

        public int GetCount()
        {
            return _current.Count;
        }

        public int GetDepth()
        {
            return _frames.Count;
        }

        public bool HasCurrent()
        {
            return _current != null;
        }

        public bool IsEmpty()
        {
            return _current == null && _frames.Count == 0 && _rootState == 0;
        }

        public void Reset()
        {
            _frames.Clear();
            _current = null;
            _rootState = 0;
        }

        public int GetState()
        {
            // Callers use one pair of methods at every depth, and the root state answers whenever
            // no frame is open.
            return _current == null ? _rootState : _current.State;
        }

        public void SetState(int state)
        {
            if (_current != null)
            {
                _current.State = state;
            }
            else
            {
                _rootState = state;
            }
        }
    }
}
