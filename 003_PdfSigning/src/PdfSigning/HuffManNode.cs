/*
 * Binary tree node: Zero and One are the children reached by bits 0 and 1, and Parent points back
 * up.
 */
namespace PdfSigning
{
	/// <summary>
	/// Huffman Node class
	/// </summary>
	internal class HuffmanNode
	{
		public HuffmanNode Zero;
		public HuffmanNode One;
		public HuffmanNode Parent; // parent
		public char Symbol; 
		internal HuffmanNode (HuffmanNode parent, HuffmanNode zero, HuffmanNode one) 
		{
			this.Zero = zero;
			this.One = one;
			this.Parent = parent;
		}
	}
}
