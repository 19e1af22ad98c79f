/*
 * Holds a cm operator's operands as doubles and writes them back as content-stream text: each
 * value formatted by PdfHelper.FormatNumber and followed by a space, then "cm" and CRLF.
 */
using System.Globalization;
using System.Text;
namespace PdfSigning2 {
internal class ConcatMatrix : ContentNode{
	protected internal double[] values;
	internal ConcatMatrix(string[] operands) {
		if (operands != null) {
			values = new double[operands.Length];
			for (int i = 0; i < operands.Length; i++) {
				// Invariant culture makes "0.5" parse the same on every locale.
				values[i] = double.Parse(operands[i], CultureInfo.InvariantCulture);
			}
		}
	}
	internal ConcatMatrix(double[] operands) {
		// Keeps the caller's array itself, so later changes to it show up in Serialize.
		values = operands;
    }

	public override string Serialize() {
	    StringBuilder token = new StringBuilder();
		if (values != null) {
			for (int i = 0; i < values.Length; i++) {
				token.Append(PdfHelper.FormatNumber(values[i])).Append(" ");
			}
		}
		token.Append("cm").Append("\r\n");
	    return token.ToString();
	}
}
}
