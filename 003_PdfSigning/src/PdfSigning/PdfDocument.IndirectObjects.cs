/*
 * Reads indirect objects from a PDF source: the xref entry for an object number and generation
 * either gives a file offset, where the header numbers and body are parsed and checked, or sends
 * the lookup to ResolveObjectInStreamAsync for objects held in a compressed object stream.
 * LoadObjectStreamEntryAsync decodes such a stream, builds a PdfStream4 entry for each object in
 * it, and returns the entry for the requested number. Both methods use the document's shared Xref,
 * ObjectStore, DecryptionKey, IsRecovering and XrefRebuilt state.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal partial class PdfDocument : DocumentBase
  {
    internal async Task<PdfStream4> ReadIndirectObjectAsync(LineReader source, int objectNumber, int generation)
    {
      try
      {
        // A missing xref entry is not an error; the caller gets null.
        int index = Xref.FindIndex(objectNumber, generation);
        if (index < 0)
        {
          return null;
        }
        XrefEntry entry = Xref.GetEntry(index);
        if (entry.IsInObjectStream())
        {
          // While recovering, objects inside object streams are not resolved and null is returned.
          if (IsRecovering)
          {
            return null;
          }
          return await ResolveObjectInStreamAsync(objectNumber, entry.GetLink(), entry.GetTag());
        }
        long offset = entry.GetOffset();
        // An offset of zero or less, or one at or past the end of the source, cannot hold an
        // object. For example, with a length of 1000, offset 1000 returns null.
        if (offset <= 0L || offset >= source.GetLength())
        {
          return null;
        }
        // The caller's read position is saved so it can be restored after parsing the object at
        // its offset.
        long savedOffset = source.GetPosition();
        source.SetPosition(offset);
        PdfObject value = await ParseObjectAsync(source);
        if (!PdfObject.IsType(value, 11) || !((NumericField)value).IsValidNumber())
        {
          throw new PdfException(1005, "Indirect object expected.");
        }
        int depth = ((NumericField)value).AsInt();
        value = await ParseObjectAsync(source);
        if (!PdfObject.IsType(value, 11) || !((NumericField)value).IsValidNumber())
        {
          throw new PdfException(1005, "Indirect object expected.");
        }
        int foundGeneration = ((NumericField)value).AsInt();
        // The two numbers parsed at the offset must equal the requested object number and
        // generation, otherwise the xref points at the wrong object.
        if (depth != objectNumber || foundGeneration != generation)
        {
          TextBuilder message = new TextBuilder();
          message.Append("Possible error in Xref table: indirect expected ");
          message.AppendInt(objectNumber);
          message.AppendChar(':');
          message.AppendInt(generation);
          message.AppendString(", got ");
          message.AppendInt(depth);
          message.AppendChar(':');
          message.AppendInt(foundGeneration);
          throw new PdfException(1012, message.ToText());
        }
        value = await ParseObjectAsync(source);
        if (!PdfObject.IsType(value, 8))
        {
          throw new PdfException(1005, "Indirect object expected.");
        }
        PdfStream4 result = (PdfStream4)value;
        result.SetIdentity(objectNumber, generation);
        result.GetLength().parent = null;
        source.SetPosition(savedOffset);
        return result;
      }
      catch (PdfException ex)
      {
        int code = ex.GetCode();
        // A rebuild is tried only when XrefRebuilt is false and the error code is in the extended
        // range or is a special code. Otherwise the exception is rethrown.
        if (XrefRebuilt || !PdfUtil.IsInExtendedRange(code) && !PdfUtil.IsSpecialCode(code))
        {
          throw;
        }
        // After the xref is rebuilt from the source, the same lookup runs again against the new
        // table.
        await RebuildXrefAllAsync(source);
        return await ReadIndirectObjectAsync(source, objectNumber, generation);
      }
    }

    private async Task<PdfStream4> LoadObjectStreamEntryAsync(int streamObjectNumber, int targetObjectNumber)
    {
      Tile tile = ObjectStore.Find(streamObjectNumber, 0);
      PdfStream2 objectStream = null;
      PdfObject value = null;
      if (tile != null)
      {
        PdfObject streamObject = await tile.GetTerminalAsync();
        if (PdfObject.IsType(streamObject, 13))
        {
          objectStream = (PdfStream2)streamObject;
        }
      }
      if (objectStream == null)
      {
        return null;
      }
      // The stream is parsed and its entries added only when its decoded length is zero; otherwise
      // the entries already present are searched below.
      if (objectStream.GetDecodedLength() == 0)
      {
        ConfigNode dictionary = objectStream.GetDictionary();
        if (dictionary == null)
        {
          throw new PdfException(819, "Invalid object stream.");
        }
        if (!(await dictionary.GetTextOrAsync("Type", "", true)).Equals("ObjStm"))
        {
          throw new PdfException(819, "Invalid object stream.");
        }
        int count = await dictionary.GetIntAsync("N", 0, true);
        int first = await dictionary.GetIntAsync("First", 0, true);
        // If Filter is not plain text, its value is read instead, taking the first item when it is
        // a non-empty array. Only FlateDecode is inflated; other filters leave the bytes as
        // extracted.
        string filter = await dictionary.GetTextOrAsync("Filter", "", false);
        if (filter.Length == 0)
        {
          value = await dictionary.FindValueAsync("Filter");
          if (PdfObject.IsType(value, 1) && ((PdfArray)value).GetCount() > 0)
          {
            value = ((PdfArray)value).GetItem(0);
          }
          if (PdfObject.IsType(value, 9))
          {
            filter = ((RoutePath)value).Path();
          }
        }
        byte[] bytes = await objectStream.ExtractStreamContentAsync();
        if (filter.Equals("FlateDecode"))
        {
          bytes = PdfUtil.InflateBytes(bytes);
        }
        objectStream.SetDecodedCache(bytes);
        // N must lie between zero and the decoded byte count, so N of 5 over 3 decoded bytes
        // throws.
        if (count < 0 || count > bytes.Length)
        {
          throw new PdfException(819, "Invalid object stream.");
        }
        LineReader decodedSource = LineReader.FromBytes(bytes, 0, bytes.Length);
        int[] objectNumbers = new int[count];
        int[] offsets = new int[count];
        // The stream header holds N pairs, each an object number followed by that object's offset
        // relative to First.
        for (int index = 0; index < count; index++)
        {
          value = await ParseObjectAsync(decodedSource);
          if (PdfObject.IsType(value, 11) && ((NumericField)value).IsValidNumber())
          {
            objectNumbers[index] = ((NumericField)value).AsInt();
          }
          else
          {
            throw new PdfException(819, "Invalid object stream.");
          }
          value = await ParseObjectAsync(decodedSource);
          if (PdfObject.IsType(value, 11) && ((NumericField)value).IsValidNumber())
          {
            offsets[index] = ((NumericField)value).AsInt();
          }
          else
          {
            throw new PdfException(819, "Invalid object stream.");
          }
        }
        for (int index = 0; index < count; index++)
        {
          // The sum is done in long so a large First plus offset cannot overflow int; First 40 and
          // offset 12 give position 52.
          decodedSource.SetPosition((long)first + (long)offsets[index]);
          do
          {
            value = await ParseObjectAsync(decodedSource);
          }
          while (PdfObject.IsType(value, 3));
          if (value != null)
          {
            byte[] encoded = value.GetEncodedData();
            // The entry's encoded data becomes DecryptionKey when empty, or has DecryptionKey
            // appended when IndexOfBytes finds no match between them.
            if (value.GetEncodedLength() == 0)
            {
              value.SetEncodedData(DecryptionKey);
            }
            else if (PdfUtil.IndexOfBytes(DecryptionKey, encoded) < 0)
            {
              TextBuilder builder = new TextBuilder();
              builder.AppendBytes(value.GetEncodedData(), value.GetEncodedLength());
              builder.AppendAll(DecryptionKey);
              value.SetEncodedData(builder.ToBytes());
            }
            PdfStream4 entry = PdfStream4.CreateStream(this);
            entry.SetIdentity(objectNumbers[index], 0);
            entry.Length = value;
            entry.IsWritten = true;
            // Flags keeps the containing stream's object number and Offset the entry's index
            // within that stream.
            entry.Flags = streamObjectNumber;
            entry.Offset = index;
            value.SetParent(entry);
            objectStream.AddEntry(entry);
          }
        }
      }
      int entryCount = objectStream.GetEntryCount();
      // A linear search returns the first entry whose object number matches, or null if none does.
      for (int index = 0; index < entryCount; index++)
      {
        if (objectStream.GetEntryObjectNumber(index) == targetObjectNumber)
        {
          return objectStream.GetEntry(index);
        }
      }
      return null;
    }
  }
}
