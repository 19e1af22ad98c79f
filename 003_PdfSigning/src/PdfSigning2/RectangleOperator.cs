/*
 * Represents a re operator with x, y, width and height, and asks the owning page for the text
 * inside that area.
 */
using System;
namespace PdfSigning2 {
internal class RectangleOperator : NamedOperator{
	internal RectangleOperator(string[] operands) : base("re", operands) {
	}
	internal RectangleOperator(double x, double y, double w, double h) : base("re", new double[] { x, y, w, h }) {
	}
	internal bool IsSameAs(RectangleOperator other) {
		// Compares the operand arrays element by element, so separate rectangles with equal values
		// match.
		return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(numericOperands, other.numericOperands);
	}
	internal double GetCoordinate(int index) {
		// Indexes outside 0..3 read as 0, and SetCoordinate ignores them.
		if (index >= 0 && index < 4) {
			return numericOperands[index];
		}
		return 0;
	}
	internal void SetCoordinate(int index, double value) {
		if (index >= 0 && index < 4) {
			numericOperands[index] = value;
		}
	}
	internal string FormatRectangle() {
		return GetOwnerBlock().GetTextInRegion(GetX(), GetY(), GetWidth(), GetHeight());
    }
	internal double GetX() {
		return GetCoordinate(0);
	}
	internal double GetY() {
		return GetCoordinate(1);
	}
	internal double GetWidth() {
		return GetCoordinate(2);
	}
	internal double GetHeight() {
		return GetCoordinate(3);
	}
}
}
