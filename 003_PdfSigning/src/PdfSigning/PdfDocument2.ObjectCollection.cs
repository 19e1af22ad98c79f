/*
 * Gathers PDF objects for saving, gives pages that share an annotation array their own copy of it,
 * and flattens field hierarchies. CollectObjectsAsync merges resolved references from the document
 * root array, the caller's list and, optionally, the root objects into one de-duplicated list. It
 * passes that list, with a second, empty list, to SyncFieldListsAsync, and every later step reads
 * only the second list. ProcessObjectsAsync prunes from that second list whatever is nested inside
 * object-stream entries, and the rest is written or processed. Progress is reported through
 * CanWrite, and cancelling it raises PdfException 301.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal partial class PdfDocument2 : DocumentBase, IPdfSaver
  {
    private async Task CollectObjectsAsync(
      int startIndex,
      IList<PdfObject> objects,
      bool includeNames,
      bool includeTemplates,
      bool includeStreams,
      bool includeDictionaries)
    {
      List<PdfObject> collected = new List<PdfObject>();
      List<PdfObject> found = new List<PdfObject>();
      PdfArray currentArray = GetDocumentRoot();
      int count = currentArray.GetCount();
      PdfObject item;
      for (int index = startIndex; index < count; index++)
      {
        item = currentArray.GetItem(index);
        // Only reference objects (type 12) are followed here, and references with no terminal are
        // dropped; unlike the later loops, this one does no duplicate check.
        if (PdfObject.IsType(item, 12))
        {
          item = await ((Tile)item).ResolveTerminalAsync(true);
          if (item != null)
            collected.Add(item);
        }
        // Progress runs 0 to 45 here. With startIndex 0 and 10 entries, index 5 reports 5*45/10 =
        // 22. The body never runs when count equals startIndex, so the division cannot be by zero.
        if (!CanWrite(index * 45 / (count - startIndex)))
          throw new PdfException(301, "Operation was interrupted by user.");
      }
      if (objects != null)
      {
        count = objects.Count;
        for (int index = 0; index < count; index++)
        {
          item = objects[index];
          // A reference is replaced by its terminal before the Contains check, so a reference and
          // the object it points to are collected only once.
          if (PdfObject.IsType(item, 12))
            item = await ((Tile)item).GetTerminalAsync();
          if (!collected.Contains(item))
            collected.Add(item);
        }
      }
      if (includeNames)
      {
        RootObjectList annotArray = Document.RootObjects;
        count = annotArray.GetCount();
        for (int index = 0; index < count; index++)
        {
          item = annotArray.GetItem(index);
          if (!PdfObject.IsType(item, 12))
            continue;
          PdfStream4 stream = await ((Tile)item).ResolveLinkAsync();
          // Only links whose stream is in use contribute, and the value added is the stream's
          // GetLength result, not the stream itself.
          if (stream != null && stream.IsInUse())
          {
            item = stream.GetLength();
            if (!collected.Contains(item))
              collected.Add(item);
          }
        }
      }
      // The collected list must be complete before this call; everything below works on the found
      // list.
      await SyncFieldListsAsync(collected, found, includeTemplates, includeStreams);
      if (includeDictionaries)
      {
        count = currentArray.GetCount();
        for (int index = 0; index < count; index++)
        {
          item = currentArray.GetItem(index);
          if (!PdfObject.IsType(item, 12))
            continue;
          Tile contentStream = (Tile)item;
          PdfStream4 stream = await contentStream.ResolveLinkAsync();
          if (stream == null)
            continue;
          XrefEntry entry = Document.GetXrefEntry(contentStream.GetRow(), contentStream.GetColumn());
          // The xref entry is looked up by the reference's row and column. Only objects stored
          // inside an object stream have their contents pruned from found.
          if (entry != null && entry.IsInObjectStream())
            await ProcessObjectsAsync(found, stream.GetLength());
        }
        Document.SetCurrentObject(null);
      }
      count = found.Count;
      for (int index = 0; index < count; index++)
      {
        item = found[index];
        // Only types 13 and 14 are acted on; anything else left in found is skipped silently.
        if (!PdfObject.IsType(item, 13) && !PdfObject.IsType(item, 14))
          continue;
        if (includeDictionaries)
          await SaveToAsync(item);
        else
          await ProcessObjectAsync(item);
        // The last stage reports 84 to 100. With 4 objects, index 2 reports 84 + 32/4 = 92.
        if (!CanWrite(84 + 16 * index / count))
          throw new PdfException(301, "Operation was interrupted by user.");
      }
    }

    /// <summary>
    /// Quietly returns unless the page's value is a dictionary whose Annots entry is a reference to
    /// an array.
    /// </summary>
    private async Task RemoveAnnotsAsync(PdfStream4 pageObject)
    {
      if (pageObject == null)
        return;
      PdfObject value = pageObject.GetLength();
      if (!PdfObject.IsType(value, 4))
        return;
      PdfObject currentObject = await ((ConfigNode)value).ResolveValueAsync("Annots", false);
      if (!PdfObject.IsType(currentObject, 12))
        return;
      PdfStream4 annotsStream = await ((Tile)currentObject).ResolveLinkAsync();
      if (annotsStream == null || !PdfObject.IsType(annotsStream.GetLength(), 1))
        return;
      PdfArray pageArray = (PdfArray)annotsStream.GetLength();
      int entryCount = Annotations.Count;
      for (int pageIndex = 0; pageIndex < entryCount; pageIndex++)
      {
        Annotation annotation = Annotations[pageIndex];
        PdfObject annotRef = annotation.Widget.parent;
        // The owning page itself is skipped; only other pages are considered.
        if (ReferenceEquals(annotRef, pageObject))
          continue;
        if (!PdfObject.IsType(annotRef, 8))
          continue;
        PdfObject dictValue = ((PdfStream4)annotRef).GetLength();
        if (!PdfObject.IsType(dictValue, 4))
          continue;
        ConfigNode annotDict = (ConfigNode)dictValue;
        PdfObject annots = await annotDict.FindValueAsync("Annots");
        if (!PdfObject.IsType(annots, 12))
          continue;
        // A page is rewritten only when its Annots resolves to the very same stream object as the
        // given page's.
        if (!ReferenceEquals(await ((Tile)annots).ResolveLinkAsync(), annotsStream))
          continue;
        // The array is rebuilt with a fresh reference for each reference entry, carrying the same
        // row and column pair. Entries that are not references are left out of the copy.
        PdfArray fieldSet = PdfArray.Create(Document);
        for (int annotIndex = 0; annotIndex < pageArray.GetCount(); annotIndex++)
        {
          PdfObject entry = pageArray.GetItem(annotIndex);
          if (!PdfObject.IsType(entry, 12))
            continue;
          Tile source = (Tile)entry;
          Tile annotReference = Tile.CreateTile(Document);
          await PdfUtil.WriteNumberPairAsync(this, source.GetRow(), source.GetColumn(), annotReference);
          await fieldSet.AddAsync(annotReference);
        }
        await fieldSet.FinalizeAsync(true);
        await PdfUtil.WriteNamedObjectAsync(annotDict, this, fieldSet, "Annots");
        ((PdfStream4)annotRef).MarkInUse();
      }
    }

    /// <summary>
    /// Removes the first occurrence of item from targetList, then recurses into the children of
    /// streams, dictionaries and arrays. References are not resolved, so the walk stops at indirect
    /// objects and covers only direct nesting.
    /// </summary>
    private async Task ProcessObjectsAsync(IList<PdfObject> targetList, PdfObject item)
    {
      ConfigNode dictionary = null;
      int position = targetList.IndexOf(item);
      if (position >= 0)
        targetList.RemoveAt(position);
      if (PdfObject.IsType(item, 13))
      {
        dictionary = ((PdfStream2)item).GetDictionary();
        for (int index = 0; index < dictionary.ChildCount(); index++)
          await ProcessObjectsAsync(targetList, await dictionary.GetChildAsync(index));
      }
      else if (PdfObject.IsType(item, 4))
      {
        dictionary = (ConfigNode)item;
        for (int index = 0; index < dictionary.ChildCount(); index++)
          await ProcessObjectsAsync(targetList, await dictionary.GetChildAsync(index));
      }
      else if (PdfObject.IsType(item, 1))
      {
        PdfArray array = (PdfArray)item;
        for (int index = 0; index < array.GetCount(); index++)
          await ProcessObjectsAsync(targetList, array.GetItem(index));
      }
    }

    /// <summary>
    /// Rewrites kidsList in place as a depth-first, parent-first listing of the given nodes and all
    /// dictionary descendants under their Kids arrays.
    /// </summary>
    private static async Task FlattenKidsAsync(IList<ConfigNode> kidsList)
    {
      List<ConfigNode> queue = new List<ConfigNode>();
      for (int index = 0; index < kidsList.Count; index++)
        queue.Add(kidsList[index]);
      kidsList.Clear();
      for (int queueIndex = 0; queue.Count > queueIndex; queueIndex++)
      {
        ConfigNode node = queue[queueIndex];
        PdfObject kids = await node.ResolveValueAsync("Kids", true);
        if (PdfObject.IsType(kids, 1))
        {
          PdfArray kidsArray = (PdfArray)kids;
          for (int index = 0; index < kidsArray.GetCount(); index++)
          {
            PdfObject kid = await kidsArray.GetItemAsync(index, true);
            if (PdfObject.IsType(kid, 4) && !kidsList.Contains((ConfigNode)kid))
            {
              // A node's kids are inserted right after it, so they are visited before its later
              // siblings. With queue [A] and kids B and C, the queue becomes [A,B,C]. If skipped
              // non-dictionary kids push the insert position past the end, the kid is appended
              // instead.
              if (index + 1 > queue.Count - queueIndex)
                queue.Add((ConfigNode)kid);
              else
                queue.Insert(index + 1 + queueIndex, (ConfigNode)kid);
            }
          }
        }
        // A node is listed before its kids are visited, so a kid that points back to an ancestor
        // is skipped by the Contains check.
        if (!kidsList.Contains(node))
          kidsList.Add(node);
      }
    }
  }
}
