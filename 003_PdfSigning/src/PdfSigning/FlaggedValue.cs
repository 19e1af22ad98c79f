/*
 * Pairs an integer sequence number, fixed at construction, with a mark flag that starts false and
 * can be set or cleared.
 */
namespace PdfSigning
{
    class FlaggedValue
    {

        internal int Sequence;
        internal bool Marked = false;

        internal FlaggedValue(int v)
        {
            Sequence = v;
        }


        public int GetSequence()
        {
            return Sequence;
        }


        public bool IsMarked()
        {
            return Marked;
        }


        public void SetMarked(bool upd)
        {
            Marked = upd;
        }

    }
}
