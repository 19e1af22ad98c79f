using System;
using App.Core;
namespace PdfSigning

{
	/// <summary>
	/// Turns strings into packed Huffman bytes and back, using one tree built once from the static
	/// tables.
	/// </summary>
	internal class Huffman
	{
		private static HuffmanTree tree;
		/// <summary>
		/// The tables must be loaded before the tree is built, because the tree reads them when it
		/// is constructed.
		/// </summary>
		static Huffman ()
		{
			HuffmanTree.InitializeTables(); // load code tables
			tree = new HuffmanTree();
		}
		public static byte[] Encode(string text)
		{
			ByteBuffer buffer = new ByteBuffer();	
			int bitIndex = 0;
			byte current = 0;			
			/* traverse the input character string */
			for (int e = 0; e < text.Length; e++) 
			{		
				// Characters outside the symbol table are dropped from the output, not reported.
				int o = HuffmanTree.Symbols.IndexOf(text[e]);
				// index of encoded character >= 0, else ignore
				// fail silently
				if (o >= 0)
				{
					// loop through index element
					foreach(byte bit in (byte[]) HuffmanTree.Codes[o]) 
					{	
						// 1 set bit otherwise do nothing 0 bits are automatically initialized as 0
						if (bit == (byte)1) 
						{
							// Fills bits from the most significant end. Example: a 6-bit code
							// 010100 sets bits 6 and 4, giving 0x50 once the byte fills.
							current |= (byte)(1 << (7 - bitIndex));
						}
						// increment index of bit array [0-7]
						bitIndex++;
						// flush a full byte
						if (bitIndex == 8) 
						{
							buffer.AppendByte(current);
							current = 0;
							bitIndex = 0;
						}
					}
				}
			}			
			// pad the remaining bits of the last byte with ones
			// per Huffman
			if (bitIndex != 0)
			{
				// Fills the unused low bits with 1s. Example: with 3 bits used, 5 padding ones are
				// ORed in, 0x1F.
				for (int i = bitIndex; i < 8; ++i)
				{
					current |= (byte)(1 << (7-i));				
				}
				// append byte
				buffer.AppendByte(current);

			}
			return buffer.ToByteArray();			 		
		}		
		/// <summary>
		/// Reads each byte from the most significant bit down and rebuilds the bit sequence after
		/// every bit. Trailing bits that never complete a code, such as the 1-padding, are left out
		/// of the result.
		/// </summary>
		public static string Decode(byte[] data) 
		{	
	        var result = new TextBuilder();
	        var bits = new ByteBuffer();
	        for(int d=0; d < data.Length; d++) 
			{
	            for(int e=0; e < 8; e++) 
				{
	              if( (data[d] & (1 << 7-e)) > 0) 
				  {
	                    bits.WriteInt((byte)1);
	                } 
				  else 
				  {
	                    bits.WriteInt((byte)0);
	                }
	
	                // see if we have a valid character yet
	                if(tree.TryDecode(bits.ToByteArray(), result)){
	                  // Starts a new bit sequence after each decoded symbol; sequences that lead
	                  // nowhere are kept and grow longer.
	                  bits = new ByteBuffer();
	                }
	            }
	        }	
	        return result.GetText();		   
		}
	}
}
