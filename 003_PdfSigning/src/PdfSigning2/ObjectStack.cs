/*
 * Keeps the top of the stack at the end of an ObjectList, so Push and Pop work on the last index.
 * Pop and Peek throw EngineException with code 3501 when the stack is empty.
 */
using App.CertificateStorage;
using System.Collections;

namespace PdfSigning2
{
    /// <summary>
    /// A simple last-in, first-out stack of objects.
    /// </summary>
    internal class ObjectStack
    {

        public const int EmptyStackErrorCode = 3501;

        private ObjectList items = new ObjectList();
        public void Push(object item)
        {
            items.Add(item);
        }
        public object Pop()
        {
            if (IsEmpty()) throw new EngineException(EmptyStackErrorCode, "Stack is empty.");
            object o = items[GetSize() - 1];
            items.RemoveAt(GetSize() - 1);
            return o;
        }
        public object Peek()
        {
            if (IsEmpty()) throw new EngineException(EmptyStackErrorCode, "Stack is empty.");
            return items[GetSize() - 1];
        }
        public int GetSize()
        {
            return items.Count;
        }
        public bool IsEmpty()
        {
            return (GetSize() == 0);
        }
        public void Clear()
        {
            items.Clear();
        }
        public object PeekAt(int depth)
        {
            // Depth 0 is the top and depth 1 the item just below it. There is no empty or range
            // check here; the index goes straight to the list.
            return items[GetSize() - depth - 1];
        }
    }
}
