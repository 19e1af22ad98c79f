/*
 * Stores an operator name with numeric operands and writes them back as formatted numbers, each
 * followed by a space, then the name and CRLF; RectangleOperator builds on it for re.
 */
using System.Globalization;
using System.Text;
namespace PdfSigning2 {
internal class NamedOperator : ContentNode{
	protected internal string operatorName;	
	protected internal double[] numericOperands;

	internal NamedOperator(string tokenType, string[] operands) {
		operatorName = tokenType;
		if (operands != null) {
			numericOperands = new double[operands.Length];
			for (int i = 0; i < operands.Length; i++) {
				// Invariant culture keeps decimal points stable across locales; a non-numeric
				// operand throws FormatException.
				numericOperands[i] = double.Parse(operands[i], CultureInfo.InvariantCulture);
			}
		}
	}

	internal NamedOperator(string tokenType, double[] operands) {
		operatorName = tokenType;
		// Copies the array so later changes made by the caller don't alter this operator.
		numericOperands = (double[])operands.Clone();
    }

	public string GetOperatorName() {
		return operatorName;
	}

	public override string Serialize() {
	    StringBuilder token = new StringBuilder();
	    if (numericOperands != null) {
	        for (int i = 0; i < numericOperands.Length; i++) {
	            token.Append(PdfHelper.FormatNumber(numericOperands[i])).Append(" ");
	        }
	    }
	    token.Append(operatorName).Append("\r\n");
	    return token.ToString();
	}
}
}
