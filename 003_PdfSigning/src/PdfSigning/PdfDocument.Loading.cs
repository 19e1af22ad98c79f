/*
 * Rebuilds the cross-reference table by parsing the file token by token from its start, instead of
 * trusting stored offsets. Each time two numeric tokens are followed by a type 8 token, an entry
 * is inserted for that object number and generation at the first number's offset. Parse errors are
 * handled by restarting once from the header, by treating a "startxref" keyword as the table's
 * end, or by handing off to RebuildXrefTableAsync. Cross-reference streams found among the newly
 * parsed objects are then read, and the document is flagged as modified and rebuilt.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning {
  internal partial class PdfDocument : DocumentBase {
    private async Task<bool> LoadDocumentAsync(LineReader stream, long position) {
      bool hasStartXref = false;
      long fileLength = await FindStartXrefOffsetAsync(stream, position);
      // Nothing is rebuilt and the table is left as it was when the found offset lies beyond
      // position.
      if (position < fileLength) {
        return hasStartXref;
      }
      if (Xref.GetCount() > 0) {
        ResetXref();
      }
      // Objects already held before the scan are skipped by the final pass over IndirectObjects.
      int index = IndirectObjects.Count;
      stream.SetPosition(0);
      // During the scan, offset is the start of the token being parsed, and length, olderOffset
      // and oldestOffset hold the starts of the one, two and three tokens before it.
      long offset = 0L, length = 0L, olderOffset = 0L, oldestOffset = 0L;
      PdfObject currentToken = null, previousToken = null, olderToken = null;
      bool isRepaired = false;
      while (offset < fileLength) {
        try {
          currentToken = await ParseObjectAsync(stream);
        } catch (PdfException ex) {
          // A failure inside the first 1024 bytes restarts the scan once from the located header;
          // isRepaired stops a second restart.
          if (offset < 1024 && !isRepaired) {
            isRepaired = true;
            if (Xref.GetCount() > 0) {
              ResetXref();
            }
            offset = await FindPdfHeaderAsync(stream, position);
            if (offset < 0) {
              throw ex;
            }
            stream.SetPosition(offset);
            continue;
          }
          // The minus one drops the byte after the failing text: offset 100 with the stream at 110
          // gives 9 bytes, the length of "startxref".
          int count = (int)(stream.GetPosition() - offset - 1);
          byte[] buffer = new byte[count];
          stream.SetPosition(offset);
          await PdfUtil.ReadExactlyAsync(stream, count, buffer);
          if (StringUtil.ToLatin1Text(buffer).Equals("startxref") && (PdfObject.IsType(previousToken, 8) || PdfObject.IsType(previousToken, 3))) {
            // The last entry is dropped before the stream at oldestOffset is read as the final
            // object.
            Xref.RemoveEntry(Xref.GetCount() - 1);
            StartXrefFound = true;
            currentToken = await ReadIndirectStreamAtAsync(stream, (int)oldestOffset);
            LastObject = currentToken;
            if (Trailer == null && PdfObject.IsType(currentToken, 15)) {
              Trailer = ((Marker)currentToken).GetHolder();
            }
          } else {
            if (!(await RebuildXrefTableAsync(stream, offset))) {
              throw ex;
            }
            return true;
          }
        }
        if (PdfObject.IsType(olderToken, 11) && PdfObject.IsType(previousToken, 11) && PdfObject.IsType(currentToken, 8)) {
          Xref.InsertSorted(((NumericField)olderToken).AsInt(), ((NumericField)previousToken).AsInt(), olderOffset, false, true);
        }
        olderToken = previousToken;
        previousToken = currentToken;
        oldestOffset = olderOffset;
        olderOffset = length;
        length = offset;
        offset = stream.GetPosition();
      }
      if (Trailer == null && PdfObject.IsType(previousToken, 15)) {
        Trailer = ((Marker)previousToken).GetHolder();
      }
      // Scanning past fileLength continues to the end of the stream and stops at the first parse
      // error without failing the load.
      while (offset < stream.GetLength()) {
        try {
          currentToken = await ParseObjectAsync(stream);
          if (PdfObject.IsType(olderToken, 11) && PdfObject.IsType(previousToken, 11) && PdfObject.IsType(currentToken, 8)) {
            Xref.InsertSorted(((NumericField)olderToken).AsInt(), ((NumericField)previousToken).AsInt(), olderOffset, false, true);
          }
        } catch (PdfException) {
          break;
        }
        olderToken = previousToken;
        previousToken = currentToken;
        olderOffset = length;
        length = offset;
        offset = stream.GetPosition();
      }
      int i = IndirectObjects.Count - 1;
      // Cross-reference streams are walked from the newest parsed object back to index.
      while (i >= index) {
        currentToken = IndirectObjects[i];
        if (PdfObject.IsType(currentToken, 13)) {
          ConfigNode dictionary = ((PdfStream2)currentToken).GetDictionary();
          if (dictionary != null && (await dictionary.GetTextOrAsync("Type", "", false)).Equals("XRef")) {
            await ParseXrefStreamAsync((PdfStream2)currentToken);
          }
        }
        --i;
      }
      Modified = true;
      XrefRebuilt = true;
      if (ObjectStore.Count2() > 0) {
        await ObjectStore.ClearAsync();
        await RepairDocumentAsync(stream);
      }
      return true;
    }
  }
}
