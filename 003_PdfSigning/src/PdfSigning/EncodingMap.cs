/*
 * Builds a PDF font encoding dictionary from an optional base encoding name and a 256-slot table
 * of glyph names set by code. ValidateAsync writes a node with Type Encoding and, when any slot
 * holds a name, a Differences array. In that array, consecutive named codes are packed into runs,
 * and each run starts with its first code number.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class EncodingMap : TransformBase
	{
		private string[] symbols;

		private string baseEncoding = "";

		internal EncodingMap()
		{
			this.symbols = new string[256];
		}

		public void SetBaseEncoding(string name)
		{
			this.baseEncoding = name;
		}

		public bool IsEmpty()
		{
			// A base encoding name alone is enough to make the map non-empty.
			if (this.baseEncoding.Length > 0)
			{
				return false;
			}
			for (int i = 0; i < this.symbols.Length; i++)
			{
				string text = this.symbols[i];
				if (text != null && text.Length > 0)
				{
					return false;
				}
			}
			return true;
		}

		protected internal override async Task<ConfigNode> ValidateAsync(PdfDocument2 document)
		{
			PdfArray differences = null;
			ConfigNode node = ConfigNode.Create(document.Document);
			await node.SetEnabledAsync(true);
			await node.SetTextAsync("Type", "Encoding", false);
			if (this.baseEncoding.Length > 0)
			{
				await node.SetTextAsync("BaseEncoding", this.baseEncoding, false);
			}
			// A first pass only checks whether any slot is named, so that no empty Differences
			// array gets added.
			bool inRun = false;
			int count = this.symbols.Length;
			for (int i = 0; i < count; i++)
			{
				string text = this.symbols[i];
				if (text != null && text.Length > 0)
				{
					inRun = true;
					break;
				}
			}
			if (inRun)
			{
				differences = PdfArray.Create(document.Document);
				await differences.InitializeAsync(true);
				await node.AddEntryAsync("Differences", differences);
				inRun = false;
				for (int code = 0; code < count; code++)
				{
					string symbol = this.symbols[code];
					if (symbol != null && symbol.Length > 0)
					{
						// Example: names at 65, 66 and 70 give [65 A B 70 C], because the gap at
						// 67 clears inRun and the next named code opens a new run.
						if (!inRun)
						{
							await PdfUtil.WriteIntegerObjectAsync(differences, code);
							inRun = true;
						}
						await PdfUtil.WriteStringObjectAsync(differences, symbol);
					}
					else
					{
						inRun = false;
					}
				}
			}
			return node;
		}

		public string GetSymbol(int code)
		{
			// A code outside 0 to 255 throws IndexOutOfRangeException.
			return this.symbols[code];
		}

		public void SetSymbol(int code, string name)
		{
			this.symbols[code] = name;
		}
	}
}
