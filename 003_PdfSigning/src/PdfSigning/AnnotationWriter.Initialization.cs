/*
 * Reads security handler settings (version, filter name, key length) from a configuration node and
 * adds the objects gathered from it to excludedObjects. It then fills an encryption dictionary
 * with Filter and, for versions 4 and 5, StmF, StrF and CF entries, and builds a per-object
 * AES-CBC cipher. InitializeAsync must run first, since the other methods read the
 * encryptionAlgorithm and FilterName it stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace PdfSigning
{
	 internal partial class AnnotationWriter: DocumentBase 
	{
		 public async Task InitializeAsync(ConfigNode Source) 
		{
			try
			{
				   int version = await Source.GetIntAsync("V", 0, false);
   encryptionAlgorithm = version;
   string filter= await Source.GetTextOrAsync("Filter", "", false);
   FilterName = filter;
   // Key length defaults to 40 bits when Length is absent.
   keyBits = await Source.GetIntAsync("Length", 40, false);
   List<PdfObject> roots = new List<PdfObject>();
   List<PdfObject> collected= new List<PdfObject>();
  roots.Add(Source);
   await MergeObjectListsAsync(roots, collected);
   for (int h = 0; h < collected.Count; h++)
  {
 excludedObjects.Add(collected[h]);
  }
   collected = null;

			}
			catch (PdfException)
			{
				// Any PdfException raised while reading is replaced by code 869, and the inner
				// exception is dropped.
				throw new PdfException(869, "Invalid security handler information.");
			}
		}

		 public async Task PrepareFiltersAsync(ConfigNode Dictionary)
		{
				 PdfObject filterEntry= await Dictionary.FindValueAsync ("Filter");
  // An existing Filter entry is kept; only a missing one is filled, using GetStreamFilterName when
  // no filter name was read.
  if (filterEntry == null)
  {
 RoutePath filterName = RoutePath.Create(Context.Document);
  if (FilterName.Length == 0)
  {
   filterName.SetPath(GetStreamFilterName());
  }
  else
  {
   filterName.SetPath(FilterName);
  }
 await Dictionary.AddEntryAsync("Filter", filterName);
  }

  // Only versions 4 and 5 get crypt-filter dictionaries; other versions stop after the Filter
  // entry.
  if((encryptionAlgorithm == 4 || encryptionAlgorithm == 5))
  {
 ConfigNode primaryStreamDict= ConfigNode.Create(Context.Document);
   await primaryStreamDict.SetEnabledAsync(true);
 ConfigNode secondaryStreamDict= ConfigNode.Create(Context.Document);
   await secondaryStreamDict.SetEnabledAsync(true);
 ByteBuffer2 stmBuffer = new ByteBuffer2();
 ByteBuffer2 strBuffer = new ByteBuffer2();
   await WriteBlockAsync(primaryStreamDict, 2, stmBuffer);
   await WriteBlockAsync(secondaryStreamDict, 1, strBuffer);
  // An empty name from WriteBlockAsync falls back to "StdCF", so StmF, StrF and the CF keys are
  // never empty.
  if (stmBuffer.GetLength()== 0)
  {
   stmBuffer.Append("StdCF");
  }
  if (strBuffer.GetLength()== 0)
  {
   strBuffer.Append("StdCF");
  }
  PdfObject streamFilter = (await Dictionary.FindValueAsync ("StmF"));
  if (streamFilter == null)
  {
 streamFilter= RoutePath.Create(Context.Document);
   await Dictionary.AddEntryAsync("StmF", streamFilter);
  }
 ((RoutePath)streamFilter).SetPath(strBuffer.GetString());
  PdfObject stringFilter = (await Dictionary.FindValueAsync ("StrF"));
  if (stringFilter == null)
  {
 stringFilter= RoutePath.Create(Context.Document);
   await Dictionary.AddEntryAsync("StrF", stringFilter);
  }
 ((RoutePath)stringFilter).SetPath(stmBuffer.GetString());
  ConfigNode cfDict = (await Dictionary.GetNodeAsync ("CF",false));
  if (cfDict == null)
  {
 cfDict= ConfigNode.Create(Context.Document);
   await cfDict.SetEnabledAsync(true);
   await Dictionary.AddEntryAsync("CF", cfDict);
  }
  await ReadStreamKeyAsync(secondaryStreamDict, cryptFilterMethod);
  await ReadStreamKeyAsync(primaryStreamDict, stringFilterMethod);
   await cfDict.AddEntryAsync(strBuffer.GetString(), secondaryStreamDict);
  // When both names match, one CF entry already holds them, so no second entry is added under the
  // same key.
  if (!stmBuffer.EqualsString(strBuffer.GetString()))
  {
   await cfDict.AddEntryAsync(stmBuffer.GetString(), primaryStreamDict);
  }
  }
		}

		 private async Task ApplyFilterAsync(ConfigNode Dictionary)
		 {
			// Unlike PrepareFiltersAsync, this overwrites any existing Filter value.
			if (FilterName.Length == 0)
			{
 await Dictionary.SetTextAsync("Filter", GetStreamFilterName(), true);
			}
			else
			{
 await Dictionary.SetTextAsync("Filter", FilterName, true);
			}
		 }

		 private async Task InitializeStreamCipherAsync(PdfObject Object, bool Decrypt, byte[] KeyBytes)
		 {
				  int keyVariant;
  // Type 13 uses the stream key variant and type 14 the string key variant; any other type throws
  // 873.
  if (PdfObject.IsType(Object, 13))
  {
 keyVariant = streamKeyVariant;
  }
  else if (PdfObject.IsType(Object, 14))
  {
 keyVariant = stringKeyVariant;
  }
  else
  {
   throw new PdfException(873, "Object is not encrypted.");
  }
   ByteBuffer2 keyBuffer = new ByteBuffer2();
   await BuildObjectKeyAsync(Object, keyVariant, keyBuffer);
  byte[] iv = new byte[16];
   // KeyBytes must hold at least 16 bytes, or Array.Copy throws.
   Array.Copy(KeyBytes, 0, iv, 0, 16);
 aesCipher = new CryptoEngine();
 // The inverse of Decrypt is passed, and a new CryptoEngine replaces aesCipher on every call.
 aesCipher.InitializeSymmetric("aes", keyBuffer.ToArray(), iv, !Decrypt, CipherMode.CBC, PaddingMode.PKCS7);
		 }
	}
}
