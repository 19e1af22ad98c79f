/*
 * A Tm operator; numeric values are stored as strings formatted by PdfHelper.FormatNumber, and a
 * null array leaves just "Tm".
 */
namespace PdfSigning2 {
internal class SetTextMatrix : ContentOperator{
	internal SetTextMatrix(string[] values) : base("Tm", values, null) {
	}
	internal SetTextMatrix(double[] values) : base("Tm", null, null) {
		if (values != null) {
			operands = new string[values.Length];
			for (int i = 0; i < values.Length; i++) {
				operands[i] = PdfHelper.FormatNumber(values[i]);
			}
		}
	}
}
}
