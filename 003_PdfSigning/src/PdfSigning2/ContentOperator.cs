/*
 * Represents one general content-stream operator whose operands stay as text, optionally with a
 * TextOperand for text-showing operators, and writes it back as operands, then text, then the
 * operator name.
 */
using System;
using System.Text;
namespace PdfSigning2 {
internal class ContentOperator : ContentNode{
	protected internal string operatorName;	
	protected internal string[] operands;

	/// <summary>
	/// Set through SetMarked; PageContentProcessor collects marked operators for font substitution
	/// even when they fail its Tj/TJ test.
	/// </summary>
	protected internal bool isMarked;
	protected internal TextOperand textOperand;
	
	internal ContentOperator(string tokenType, string[] values, TextOperand stringOperand) {
		operatorName = tokenType;
		operands = values;
		textOperand = stringOperand;
		isMarked = false;
	}

	public override string Serialize() {
	    StringBuilder token = new StringBuilder();
	    // Example: operands "1", "0", "0", "1", "72", "700" with name "Tm" give "1 0 0 1 72 700
	    // Tm" and CRLF.
	    if (operands != null) {
	        for (int i = 0; i < operands.Length; i++) {
	            token.Append(operands[i]).Append(" ");
	        }
	    }
	    if (textOperand != null) {
	        // TJ takes an array, so the brackets are added here and the operand's text goes
	        // between them; a Tj string is written bare.
	        if (operatorName.Equals("TJ")) {
	            token.Append('[').Append(textOperand.Serialize()).Append("] ");
	        } else {
	            token.Append(textOperand.Serialize()).Append(" ");
	        }
	    }
	    // Tf ends with a space instead of CRLF, so whatever is written next continues on the same
	    // line.
	    if (StringHelper.EqualsOrdinal(operatorName, "Tf")) {
	    	token.Append(operatorName).Append(" ");
	    } else {
	    	token.Append(operatorName).Append("\r\n");
	    }
	    return token.ToString();
	}

	internal TextOperand GetTextOperand() {
		return textOperand;
	}

	internal void SetTextOperand(TextOperand operand) {
		textOperand = operand;
	}

	internal string GetOperatorName() {
		return operatorName;
	}

	internal string[] GetOperands() {
		return operands;
	}

	internal void SetOperand(int index, string value) {
		// Out-of-range indexes are ignored rather than thrown.
		if (index >= 0 && index < operands.Length) {
			operands[index] = value;
		}
	}

	internal bool IsMarked() {
		return isMarked;
	}

	internal void SetMarked(bool marked) {
		isMarked = marked;
	}
}
}
