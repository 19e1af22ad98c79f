/*
 * Writes the stream header, then fills the stream's dictionary with PDF form XObject entries:
 * Subtype, Type and FormType, plus Matrix, BBox and Resources values, each built as a child array
 * or dictionary and enabled before being attached.
 */
using System.Threading.Tasks;
namespace PdfSigning
{
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver
	{
		private async Task RenderAsync(PdfStream2 context)
		{
			PdfUtil.WriteStreamHeader(Document, context);
			ConfigNode pageDict = context.GetDictionary();
			await pageDict.SetTextAsync("Subtype", "Form", false);
			PdfArray formStream = PdfArray.Create(Document);
			// Identity matrix [1 0 0 1 0 0], so form space maps to user space with no scaling,
			// rotation or offset.
			await formStream.AddNumberAsync(1.0);
			await formStream.AddNumberAsync(0.0);
			await formStream.AddNumberAsync(0.0);
			await formStream.AddNumberAsync(1.0);
			await formStream.AddNumberAsync(0.0);
			await formStream.AddNumberAsync(0.0);
			await formStream.SetEnabledAsync(true);
			await pageDict.AddEntryAsync("Matrix", formStream);
			await pageDict.SetTextAsync("Type", "XObject", false);
			PdfArray bboxStream = PdfArray.Create(Document);
			// BBox [0 0 100 100] clips the form to a 100 by 100 unit square at the origin.
			await bboxStream.AddNumberAsync(0.0);
			await bboxStream.AddNumberAsync(0.0);
			await bboxStream.AddNumberAsync(100.0);
			await bboxStream.AddNumberAsync(100.0);
			await bboxStream.SetEnabledAsync(true);
			await pageDict.AddEntryAsync("BBox", bboxStream);
			await pageDict.SetIntAsync("FormType", 1, false);
			ConfigNode resourcesDict = ConfigNode.Create(Document);
			PdfArray procSetStream = PdfArray.Create(Document);
			await procSetStream.AddNameAsync("PDF");
			await procSetStream.SetEnabledAsync(true);
			await resourcesDict.AddEntryAsync("ProcSet", procSetStream);
			await resourcesDict.SetEnabledAsync(true);
			await pageDict.AddEntryAsync("Resources", resourcesDict);
		}
	}
}
