/*
 * Sets the printable flag from the Kids of this object's dictionary: it becomes false once any kid
 * has its own Kids entry or a non-empty FT text, otherwise true.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    #pragma warning disable 1591
    internal partial class CommentScanner : DocumentBase
    {
        #pragma warning restore 1591
        private async Task RefreshPrintableAsync()
        {
            PdfArray kidList = await (await GetDictionaryAsync()).GetQuadAsync("Kids", false);
            // A missing or empty Kids array counts as printable and returns before the loop.
            printable = kidList == null || kidList.GetCount() == 0;
            if (printable)
            {
                return;
            }
            bool matchFound = false;
            for (int kidIndex = 0; kidIndex < kidList.GetCount(); kidIndex++)
            {
                PdfObject currentItem = await kidList.GetItemAsync(kidIndex, true);
                // Kids failing the type check are skipped rather than cast.
                if (!PdfObject.IsType(currentItem, 4))
                {
                    continue;
                }
                ConfigNode node = (ConfigNode)currentItem;
                bool isField = await node.GetQuadAsync("Kids", false) != null;
                if (!isField)
                {
                    // The empty default makes a missing FT count as not a field.
                    isField = (await node.GetTextOrAsync("FT", "", false)).Length > 0;
                }
                if (isField)
                {
                    matchFound = true;
                    break;
                }
            }
            printable = !matchFound;
        }
    }
}
