/*
 * Holds one nesting level's kind, index and state; kind 1 starts in state 3, others in 1.
 */
namespace PdfSigning2 {
    class ScopeFrame
    {
        public int kind;
        public int index;
        public int state = 1;

        public ScopeFrame(int kind)
        {
            this.kind = kind;
            if (kind == 1)
                state = 3;
        }
    }
}
