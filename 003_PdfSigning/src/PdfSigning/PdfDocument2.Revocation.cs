/*
 * Reads revocation data from the root's DSS dictionary into a RevocationInfo, and either processes
 * an encrypt node or computes a hash. The Certs, OCSPs and CRLs arrays are read in that order,
 * with each stream decoded and passed to a matching reader method.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
		public virtual async Task FetchRevocationInfoAsync(RevocationInfo reader)
		{
			// Clearing first means a document without DSS leaves the reader empty.
			reader.Clear();
			ConfigNode node = await (await GetRootFieldAsync()).GetNodeAsync("DSS", false);
			if (node == null)
			{
				return;
			}
			byte[] array;
			PdfArray entries = await node.GetQuadAsync("Certs", false);
			if (entries != null)
			{
				for (int counter = 0; counter < entries.GetCount(); counter++)
				{
					PdfObject entry = await entries.GetItemAsync(counter, true);
					// Only entries of type 13 are cast to PdfStream2; others are skipped.
					if (!PdfObject.IsType(entry, 13))
					{
						continue;
					}
					array = await ((PdfStream2)entry).GetDecodedBytesAsync();
					try
					{
						// A PdfException is swallowed so one bad Certs entry doesn't stop the
						// loop; the OCSP and CRL parses have no such catch.
						reader.AddRawCrl(array);
					}
					catch (PdfException)
					{
					}
				}
			}
			entries = await node.GetQuadAsync("OCSPs", false);
			if (entries != null)
			{
				for (int counter = 0; counter < entries.GetCount(); counter++)
				{
					PdfObject entry = await entries.GetItemAsync(counter, true);
					if (!PdfObject.IsType(entry, 13))
					{
						continue;
					}
					array = await ((PdfStream2)entry).GetDecodedBytesAsync();
					array = PdfUtil.TrimDecodedBytes(array);
					reader.ParseOcspResponse(array);
				}
			}
			entries = await node.GetQuadAsync("CRLs", false);
			if (entries != null)
			{
				for (int counter = 0; counter < entries.GetCount(); counter++)
				{
					PdfObject entry = await entries.GetItemAsync(counter, true);
					if (!PdfObject.IsType(entry, 13))
					{
						continue;
					}
					array = await ((PdfStream2)entry).GetDecodedBytesAsync();
					array = PdfUtil.TrimDecodedBytes(array);
					reader.ParseCrl(array);
				}
			}
		}

		public virtual async Task ValidateChainAsync(bool resetFirst)
		{
			if (resetFirst)
			{
				PlaceholderStep();
			}
			ConfigNode result = await Document.GetEncryptNodeAsync();
			// With an encrypt node the document is marked Encrypted and the node processed;
			// otherwise the hash is computed.
			if (result != null)
			{
				Encrypted = true;
				await ProcessFormNodeAsync(result);
			}
			else
			{
				await ComputeHashAsync();
			}
		}
	}
}
