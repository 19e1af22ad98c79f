/*
 * Checks that a document can switch to encryption, and walks a graph of PDF objects breadth-first
 * to gather chosen kinds while reporting progress to the owning document. EncryptAsync rejects the
 * call if any signature field is dirty, if more than one field exists, or if the document is
 * already signed. Only after those checks does it mark changes and await OpenAsync. CollectAsync
 * appends children to the caller's items list as it goes, so that one list is both the work queue
 * and the record of visited objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using PdfSigning;

namespace PdfSigning {
    #pragma warning disable 1591

    internal partial class PdfDocument2 : DocumentBase, IPdfSaver {

		public async Task EncryptAsync(string label, string recipient)
		{
            int count = signatureFields.Count;
            if (count > 0) {
                int index;
                for (index = 0; index < count; index++) {
                    if (signatureFields[index].IsDirty) {
                        throw new PdfException(861, "Cannot encrypt signed document.");
                    }
                }
                // This is reached only when no field was dirty, so index equals count here and the
                // check fails for two or more fields.
                if (index > 1) {
                    throw new PdfException(858, "Cannot sign and encrypt document with more than one signature.");
                }
            }
            if (Signed) {
                throw new PdfException(864, "Cannot modify document after signature update.");
            }
            // Set only after every check passes, so a rejected call leaves hasChanges as it was.
            hasChanges = true;
			await OpenAsync(label, recipient);
		}

		public static async Task CollectAsync(System.Collections.Generic.IList<PdfObject> items, bool collectLeaves, System.Collections.Generic.IList<PdfObject> collected, bool collectGroups, PdfDocument2 owner)
		{
            int progress = 0;
            int current;
            PdfObject item;
            int childIndex;
            // items.Count is re-read on each pass, so children appended below are visited later in
            // this same loop.
            for (int index=0; index<items.Count; index++) {
                item=items[index];
                // Contains keeps each object in collected at most once, at the cost of a linear
                // scan per check.
                if (collectLeaves && PdfObject.IsType(item, 14) && (!collected.Contains(item))) {
                    collected.Add(item);
                }
                else if (PdfObject.IsType(item, 13)) {
                    if (collectGroups && (!collected.Contains(item))) {
                        collected.Add(item);
                    }
                    ConfigNode node = ((PdfStream2)item).GetDictionary();
                    for (childIndex=0; childIndex<(node.ChildCount()); childIndex++) {
                        item=await node.GetChildAsync(childIndex);
                        items.Add(item);
                    }
                }
                else if (PdfObject.IsType(item, 4)) {
                    ConfigNode node = (ConfigNode)item;
                    for (childIndex=0; childIndex<(node.ChildCount()); childIndex++) {
                        item=await node.GetChildAsync(childIndex);
                        items.Add(item);
                    }
                }
                else {
                    if (PdfObject.IsType(item, 1)) {
                        for (int arrayIndex=0; arrayIndex<(((PdfArray) item).GetCount()); arrayIndex++) {
                            items.Add((((PdfArray) item).GetItem(arrayIndex)));
                        }
                    }
                }
                // Appending children can lower this percentage, so it is clamped to never fall
                // below the previous value.
                current=((index+1)*100/items.Count);
                if (current<(progress)) {
                    current=progress;
                }
                progress=current;
                // Maps 0–100 onto 45–84: at index 0 of 4 items, current is 25, and 45 + 975/100
                // gives 54 with integer division.
                if (!(owner.CanWrite(45 + ((current*39)/100)))) {
                    throw new PdfException(301, "Operation was interrupted by user.");
                }
            }
        }

		/// <summary>
		/// Implementations receive a value, its key and a builder to write into.
		/// </summary>
		public interface IEntryFormatter {

            void Format(object value, string key, System.Text.StringBuilder builder);
		}

    }

    #pragma warning restore 1591
}
