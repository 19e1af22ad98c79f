/*
 * A text object: serialization wraps the children's output in BT and ET lines. Its query methods
 * walk the direct children and hand nested ContentContainer2 nodes their own search, gathering
 * decoded text or operators of one kind into the caller's list, and RemoveRectangle deletes one re
 * operator anywhere in that structure.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace PdfSigning2 {
internal class TextObject : ContentContainer{
	internal TextObject() {
	}
	public override string Serialize() {
		return "BT\r\n" + base.Serialize() + "ET\r\n";
	}

	/// <summary>
	/// Only Tj and TJ text is joined, with no separator; containers other than ContentContainer2
	/// are not entered.
	/// </summary>
	internal string GetText() {
		StringBuilder r = new StringBuilder();
		foreach (ContentNode node in children) {
			if (node is ContentOperator) {
				if (((ContentOperator)node).GetOperatorName().Equals("TJ") || ((ContentOperator)node).GetOperatorName().Equals("Tj")) {
					r.Append(((ContentOperator)node).GetTextOperand().GetDecodedText());
				}
			} else if (node is ContentContainer2) {
				r.Append(((ContentContainer2)node).GetText());
			}
		}
		return r.ToString();
	}

	/// <summary>
	/// Matches the exact operator name, e.g. "Tj"; nested ContentContainer2 nodes search with their
	/// own method.
	/// </summary>
	internal void CollectOperators(string name, List<ContentOperator> result) {
		foreach (ContentNode node in children) {
			if (node is ContentOperator && ((ContentOperator)node).GetOperatorName().Equals(name)) {
				result.Add((ContentOperator)node);
	    	} else if (node is ContentContainer2) {
	    	    ((ContentContainer2)node).CollectTextShowOperators(name, result);
	    	}
		}
	}
    internal void CollectRectangles(List<RectangleOperator> result)
    {
        foreach (ContentNode node in children)
        {
            if (node is RectangleOperator)
            {
                result.Add((RectangleOperator)node);
            }
            else if (node is ContentContainer2)
            {
                ((ContentContainer2)node).CollectPositionedItems(result);
            }
        }
    }
    internal void CollectFontSelectors(List<SetFontOperator> result)
    {
        foreach (ContentNode node in children)
        {
            if (node is SetFontOperator)
            {
                result.Add((SetFontOperator)node);
            }
            else if (node is ContentContainer2)
            {
                ((ContentContainer2)node).CollectOperators(result);
            }
        }
    }
	/// <summary>
	/// rg and k are the nonstroking RGB and CMYK color operators; the ordinal test doesn't match
	/// their stroking forms RG and K.
	/// </summary>
	internal void CollectColorOperators(List<NamedOperator> result) {
		foreach (ContentNode node in children) {
			if (node is NamedOperator) {
				if (StringHelper.EqualsOrdinal(((NamedOperator)node).GetOperatorName(), "rg") || StringHelper.EqualsOrdinal(((NamedOperator)node).GetOperatorName(), "k")) {
					result.Add((NamedOperator)node);
				}
			} else if (node is ContentContainer2) {
	    	    ((ContentContainer2)node).CollectColorOperators(result);
	    	}
		}
	}
    internal bool RemoveRectangle(RectangleOperator rectangle)
    {
        foreach (ContentNode node in children)
        {
            // Matched by reference. Returning right after the removal keeps the foreach from
            // continuing over the changed list.
            if (node is RectangleOperator && node == rectangle)
            {
                children.Remove(node);
                return true;
            }
            else if (node is ContentContainer2 && ((ContentContainer2)node).RemovePositionedItem(rectangle))
            {
                return true;
            }
        }
        return false;
    }
}
}
