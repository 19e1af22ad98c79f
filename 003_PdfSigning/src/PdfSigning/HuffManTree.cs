using System;
using App.Core;


namespace PdfSigning
{
	/// <summary>
	/// Class used to build a HuffMan Tree for encoding and decoding utility							   
	/// </summary>
	internal class HuffmanTree
	{
		/// <summary>
		/// Node with no parent that every encode path and decode walk starts from.
		/// </summary>
		private HuffmanNode root;
		/// <summary>
		/// Each entry is one code written as an array of bits, one 0 or 1 per byte. Entry i pairs
		/// with Symbols[i], so both lists must stay the same length and in the same order.
		/// </summary>
		public static ObjectList Codes;
		public static ObjectList Symbols;
		/// <summary>
		/// Must run before any HuffmanTree is built, because the constructor and CodeCount read
		/// these static lists. Calling it again replaces both lists.
		/// </summary>
		internal static bool InitializeTables()
		{
			/* Code table from Appendix B of draft-ietf-httpbis-header-compression-06*/
			Codes = new ObjectList();
			Codes.Add(new byte[]{0, 1, 0, 1, 0, 0    });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 0, 0, 0     });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 0, 0, 1     });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0   });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 1});
			Codes.Add(new byte[]{0, 1, 0, 1, 0, 1    });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 0, 0, 0   });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0 });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 0, 1, 0   });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 0, 1, 1    });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 0, 0, 1   });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1   });
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 0, 1, 0	});
			Codes.Add(new byte[]{0, 1, 0, 1, 1, 0	});
			Codes.Add(new byte[]{0, 1, 0, 1, 1, 1	});
			Codes.Add(new byte[]{0, 1, 1, 0, 0, 0	});
			Codes.Add(new byte[]{ 0, 0, 0, 0, 0		});
			Codes.Add(new byte[]{0, 0, 0, 0, 1		});
			Codes.Add(new byte[]{0, 0, 0, 1, 0		});
			Codes.Add(new byte[]{0, 1, 1, 0, 0, 1	});
			Codes.Add(new byte[]{0, 1, 1, 0, 1, 0	});
			Codes.Add(new byte[]{0, 1, 1, 0, 1, 1	});
			Codes.Add(new byte[]{0, 1, 1, 1, 0, 0	});
			Codes.Add(new byte[]{0, 1, 1, 1, 0, 1	});
			Codes.Add(new byte[]{0, 1, 1, 1, 1, 0	});
			Codes.Add(new byte[]{0, 1, 1, 1, 1, 1	});
			Codes.Add(new byte[]{1, 0, 1, 1, 1, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0});
			Codes.Add(new byte[]{1, 0, 0, 0, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 0, 0});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 0});
			Codes.Add(new byte[]{1, 0, 0, 0, 0, 1	});
			Codes.Add(new byte[]{1, 0, 1, 1, 1, 0, 1	});
			Codes.Add(new byte[]{1, 0, 1, 1, 1, 1, 0	});
			Codes.Add(new byte[]{1, 0, 1, 1, 1, 1, 1	});
			Codes.Add(new byte[]{1, 1, 0, 0, 0, 0, 0	});
			Codes.Add(new byte[]{1, 1, 0, 0, 0, 0, 1	});
			Codes.Add(new byte[]{1, 1, 0, 0, 0, 1, 0	});
			Codes.Add(new byte[]{1, 1, 0, 0, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 0, 0, 1, 0, 0	});
			Codes.Add(new byte[]{1, 1, 0, 0, 1, 0, 1	});
			Codes.Add(new byte[]{1, 1, 0, 0, 1, 1, 0	});
			Codes.Add(new byte[]{1, 1, 0, 0, 1, 1, 1	});
			Codes.Add(new byte[]{1, 1, 0, 1, 0, 0, 0	});
			Codes.Add(new byte[]{1, 1, 0, 1, 0, 0, 1	});
			Codes.Add(new byte[]{1, 1, 0, 1, 0, 1, 0	});
			Codes.Add(new byte[]{1, 1, 0, 1, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 0, 1, 1, 0, 0	});
			Codes.Add(new byte[]{1, 1, 0, 1, 1, 0, 1	});
			Codes.Add(new byte[]{1, 1, 0, 1, 1, 1, 0	});
			Codes.Add(new byte[]{1, 1, 0, 1, 1, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 0, 0, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 0, 0, 0, 1	});
			Codes.Add(new byte[]{1, 1, 1, 0, 0, 1, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 0, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 0, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1, 1});

			// The code lengths here run from 5 to 19 bits; every code must stay prefix-free, or
			// AddCode would turn an inner node into a leaf.
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0	});
			Codes.Add(new byte[]{1, 0, 0, 0, 1, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1	});
			Codes.Add(new byte[]{0, 0, 0, 1, 1	});
			Codes.Add(new byte[]{1, 0, 0, 0, 1, 1	});
			Codes.Add(new byte[]{0, 0, 1, 0, 0	});
			Codes.Add(new byte[]{1, 0, 0, 1, 0, 0	});
			Codes.Add(new byte[]{0, 0, 1, 0, 1	});
			Codes.Add(new byte[]{1, 0, 0, 1, 0, 1	});
			Codes.Add(new byte[]{1, 0, 0, 1, 1, 0	});
			Codes.Add(new byte[]{1, 0, 0, 1, 1, 1	});
			Codes.Add(new byte[]{0, 0, 1, 1, 0	});
			Codes.Add(new byte[]{1, 1, 1, 0, 1, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 0, 1, 0, 1	});
			Codes.Add(new byte[]{1, 0, 1, 0, 0, 0	});
			Codes.Add(new byte[]{1, 0, 1, 0, 0, 1	});
			Codes.Add(new byte[]{1, 0, 1, 0, 1, 0	});
			Codes.Add(new byte[]{0, 0, 1, 1, 1	});
			Codes.Add(new byte[]{1, 0, 1, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 0, 1, 1, 0	});
			Codes.Add(new byte[]{1, 0, 1, 1, 0, 0	});
			Codes.Add(new byte[]{0, 1, 0, 0, 0	});
			Codes.Add(new byte[]{0, 1, 0, 0, 1	});
			Codes.Add(new byte[]{1, 0, 1, 1, 0, 1	});
			Codes.Add(new byte[]{1, 1, 1, 0, 1, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 0, 0, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 0, 0, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 0, 1, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 0, 1, 1	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0	});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1});
			Codes.Add(new byte[]{1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 1});
			// construct the map of ASCII values to Huffman codes representing them
			Symbols = new ObjectList();
			/* Code table from Appendix A of draft-ietf-httpbis-header-compression-06*/
			Symbols.Add(' ');
			Symbols.Add('!');
			Symbols.Add('\x22');
			Symbols.Add('#');
			Symbols.Add('$');
			Symbols.Add('%');
			Symbols.Add('&');
			Symbols.Add('\'');
			Symbols.Add('(');
			Symbols.Add(')');
			Symbols.Add('*');
			Symbols.Add('+');
			Symbols.Add(',');
			Symbols.Add('-');
			Symbols.Add('.');
			Symbols.Add('/');
			Symbols.Add('0');
			Symbols.Add('1');
			Symbols.Add('2');
			Symbols.Add('3');
			Symbols.Add('4');
			Symbols.Add('5');
			Symbols.Add('6');
			Symbols.Add('7');
			Symbols.Add('8');
			Symbols.Add('9');
			Symbols.Add(':');
			Symbols.Add(';');
			Symbols.Add('<');
			Symbols.Add('=');
			Symbols.Add('>');
			Symbols.Add('?');
			Symbols.Add('@');
			Symbols.Add('A');
			Symbols.Add('B');
			Symbols.Add('C');
			Symbols.Add('D');
			Symbols.Add('E');
			Symbols.Add('F');
			Symbols.Add('G');
			Symbols.Add('H');
			Symbols.Add('I');
			Symbols.Add('J');
			Symbols.Add('K');
			Symbols.Add('L');
			Symbols.Add('M');
			Symbols.Add('N');
			Symbols.Add('O');
			Symbols.Add('P');
			Symbols.Add('Q');
			Symbols.Add('R');
			Symbols.Add('S');
			Symbols.Add('T');
			Symbols.Add('U');
			Symbols.Add('V');
			Symbols.Add('W');
			Symbols.Add('X');
			Symbols.Add('Y');
			Symbols.Add('Z');
			Symbols.Add('[');
			Symbols.Add('\\');
			Symbols.Add(']');
			Symbols.Add('^');
			Symbols.Add('_');
			Symbols.Add('`');
			Symbols.Add('a');
			Symbols.Add('b');
			Symbols.Add('c');
			Symbols.Add('d');
			Symbols.Add('e');
			Symbols.Add('f');
			Symbols.Add('g');
			Symbols.Add('h');
			Symbols.Add('i');
			Symbols.Add('j');
			Symbols.Add('k');
			Symbols.Add('l');
			Symbols.Add('m');
			Symbols.Add('n');
			Symbols.Add('o');
			Symbols.Add('p');
			Symbols.Add('q');
			Symbols.Add('r');
			Symbols.Add('s');
			Symbols.Add('t');
			Symbols.Add('u');
			Symbols.Add('v');
			Symbols.Add('w');
			Symbols.Add('x');
			Symbols.Add('y');
			Symbols.Add('z');
			Symbols.Add('{');
			Symbols.Add('|');
			Symbols.Add('}');
			Symbols.Add('~');
			return true;		
		}
		internal HuffmanTree ()
		{
			// root is an empty node
			root = new HuffmanNode(null, null, null);
			// Builds the tree from the static tables, so InitializeTables must already have run.
			BuildTree();
		}
		/// <summary>
		/// Initializes the encoding/decoding dictionary.
		/// </summary>
		private void BuildTree() 
		{
			// initialize the encoding/decoding dictionary
			for (int i = 0; i < CodeCount(); ++i) 
			{
				// Codes and Symbols are read at the same index, so an extra code without a
				// matching symbol would make GetSymbol fail.
				AddCode(GetCode(i), GetSymbol(i));
			}
		}
		/// <summary>
		/// Returns number of Huffman encoded characters
		/// </summary>
		public static int CodeCount() 		
		{
			// Counts Codes, not Symbols; the two lists have to agree in length.
			return Codes.Count; // no tail EOS
		}

		/// <summary>
		/// Returns encoded byte array at specified index
		/// </summary>
		/// <param name="index">Index of byte array to return</param>
		/// <returns>encoded byte array at specified index</returns>
		public static byte[] GetCode(int index) 	
		{
			return (byte[])Codes[index];
		}
		/// <summary>
		/// Returns encoded char at specified index
		/// </summary>
		/// <param name="index">Index of char to return</param>
		/// <returns>char at specified index</returns>
		public static char GetSymbol(int index) 
		{
			return (char)Symbols[index];
		}
		/// <summary>
		/// Adds one code path to the HuffManTree
		/// </summary>
		private void AddCode(byte[] code, char symbol) 
		{
			// start at root
			HuffmanNode node = this.root;
			/*
			     Traverse/create head to encoded bit value
			     each right child is encoded as 1
			     each left child is encoded as 0
				*/
			for (int i = 0; i < code.Length; ++i) 
			{
				// Any byte other than 1 is treated as a 0 bit.
				if (code[i] != (byte)1) 
				{
					if (node.Zero == null) 					
					{
						// left is 0
						node.Zero = new HuffmanNode (node, null, null);										
					}
					node = node.Zero;
				} 
				else 
				{
					if (node.One == null) 
					{
						// right is 1
						node.One = new HuffmanNode (node, null, null);				
					}
					node = node.One;
				}
			}
			// store character in leaf		
			node.Symbol = symbol;			
		}
		/// <summary>
		/// Tries to decode a sequence of bit values
		/// </summary>
		/// <param name="bits">bit values, one per byte</param>
		/// <param name="result">buffer to hold decoded characters</param>
		/// <returns>true if the bits lead to a leaf</returns>
		public bool TryDecode(byte[] bits, TextBuilder result) 
		{
			// start at root
			HuffmanNode node = this.root;
			/* traverse the HuffMan tree along the given bits */
			for (int i = 0; i < bits.Length; ++i) 
			{
				// traverse left/right based on bit value
				node = (bits[i] == (byte)1 ) ? node.One : node.Zero;
				// A missing child means no code starts with these bits, so the caller should keep
				// collecting bits or give up on them.
				if (node == null)
				{
					// the bits do not follow any code path
					return false;
				}
			}
			/*Determine if we reach a leaf */
			if (node.Zero == null && node.One == null)
			{
				// Only a node with no children counts as a finished code. A path that stops on an
				// inner node returns false, so the caller keeps appending bits.
				result._TCC( node.Symbol );
				return true;
			}
			return false;
		}
	}
}
