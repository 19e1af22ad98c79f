/*
 * Collects embedded file attachments from the document's name tree and appends them to Pages.
 * AttachmentLoader finds "EmbeddedFiles" under the resolved root, unwraps it and passes the node
 * to ProcessNodeAsync, which flattens the tree into a list of nodes. Each listed node's "Names"
 * array is then read as name/value pairs. Each value whose Type is "Filespec" or "F" and that has
 * an "EF" node becomes a PdfStream, filled from the spec, its stream's dictionary and an optional
 * "Params" node. One ByteBuffer2 is shared by every text read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal partial class PdfDocument2 : DocumentBase, IPdfSaver
  {
    /// <summary>
    /// Flattens the tree under root into nodes in depth-first pre-order. The list is cleared,
    /// seeded with root and then grown while it is walked, so the loop bound re-reads Count on each
    /// pass. The Contains check adds each node at most once, so a node that is reachable twice, or
    /// a Kids entry that points back up the tree, is visited only once.
    /// </summary>
    private async Task ProcessNodeAsync(ConfigNode root, IList<ConfigNode> nodes)
    {
      nodes.Clear();
      nodes.Add(root);
      for (int nodeIndex = 0; nodeIndex < nodes.Count; nodeIndex++)
      {
        PdfObject current = await nodes[nodeIndex].ResolveValueAsync("Kids", true);
        // Kids is treated as a PdfArray only when it passes check 1; otherwise the node adds no
        // children.
        if (PdfObject.IsType(current, 1))
        {
          PdfArray kidArray = (PdfArray)current;
          int insertAt = nodeIndex + 1;
          for (int kidIndex = 0; kidIndex < kidArray.Count2(); kidIndex++)
          {
            PdfObject kid = await kidArray.GetItemAsync(kidIndex, true);
            if (PdfObject.IsType(kid, 4) && !nodes.Contains((ConfigNode)kid))
            {
              // Kids go one after another right after the current node to keep their order. A
              // skipped kid takes no slot, so later ones still follow the current node.
              nodes.Insert(insertAt++, (ConfigNode)kid);
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds nothing when the root resolves to null, when EmbeddedFiles is absent, or when the
    /// unwrapped value fails the node check.
    /// </summary>
    private async Task AttachmentLoader()
    {
      ConfigNode root = await ResolveRootAsync();
      if (root != null)
      {
        PdfObject current = await root.FindValueAsync("EmbeddedFiles");
        if (current != null)
        {
          // Tile values are followed through GetTerminalAsync until the result is no longer type
          // 12, so the checks below see the final value rather than a wrapper. Entries and
          // plainFile are unwrapped the same way.
          while (PdfObject.IsType(current, 12))
          {
            current = await ((Tile)current).GetTerminalAsync();
          }
          if (PdfObject.IsType(current, 4))
          {
            List<ConfigNode> kids = new List<ConfigNode>();
            await ProcessNodeAsync((ConfigNode)current, kids);
            ByteBuffer2 nameList = new ByteBuffer2();
            for (int kidIndex = 0; kidIndex < kids.Count; kidIndex++)
            {
              PdfArray nameArray = await kids[kidIndex].GetQuadAsync("Names", false);
              if (nameArray != null)
              {
                // Names holds alternating name and value items, and the count is halved by a
                // shift. With 5 items, nameIndex runs from 0 to 1 and reads items 0/1 and 2/3; the
                // trailing item 4 is ignored.
                for (int nameIndex = 0; nameIndex < (nameArray.Count2() >> 1); nameIndex++)
                {
                  PdfObject name = nameArray.GetItem((nameIndex << 1));
                  PdfObject entry = nameArray.GetItem((nameIndex << 1) + 1);
                  while (PdfObject.IsType(entry, 12))
                  {
                    entry = await ((Tile)entry).GetTerminalAsync();
                  }
                  if (PdfObject.IsType(entry, 4))
                  {
                    ConfigNode entrySpec = (ConfigNode)entry;
                    string type = await entrySpec.GetTextOrAsync("Type", "", false);
                    if (type == "Filespec" || type == "F")
                    {
                      ConfigNode fileSpec = await entrySpec.GetNodeAsync("EF", false);
                      if (fileSpec != null)
                      {
                        // The UF text read here decides which key is looked up in the EF node, and
                        // it is also stored as Comments.
                        await entrySpec.WriteToAsync("UF", false, nameList);
                        string content = PdfUtil.DecodeTextString(nameList.ToByteArray());
                        PdfObject plainFile = null;
                        // If the UF text is nonempty, EF's "UF" entry is tried first. If the text
                        // is empty, or EF has no "UF", EF's "F" entry is used instead. For
                        // example, UF text "" leads straight to the F lookup.
                        if (content.Length > 0)
                          plainFile = await fileSpec.FindValueAsync("UF");
                        if (plainFile == null)
                          plainFile = await fileSpec.FindValueAsync("F");
                        if (plainFile != null)
                        {
                          while (PdfObject.IsType(plainFile, 12))
                          {
                            plainFile = await ((Tile)plainFile).GetTerminalAsync();
                          }
                          if (PdfObject.IsType(plainFile, 13))
                          {
                            PdfStream attachment = new PdfStream();
                            // Caption is set only when the name item passes check 14 and is cast
                            // to PdfString; otherwise it keeps its default.
                            if (PdfObject.IsType(name, 14))
                            {
                              byte[] nameBytes = ((PdfString)name).DecodeValue();
                              attachment.Caption = PdfUtil.DecodeTextString(nameBytes);
                            }
                            // nameList is reused for every field, so each decode must happen right
                            // after its own WriteToAsync and before the next write to the buffer.
                            await entrySpec.WriteToAsync("F", false, nameList);
                            attachment.Notes = PdfUtil.DecodeTextString(nameList.ToByteArray());
                            attachment.Comments = content;
                            await entrySpec.WriteToAsync("Desc", false, nameList);
                            attachment.Source = PdfUtil.DecodeTextString(nameList.ToByteArray());
                            attachment.RawStream = (PdfStream2)plainFile;
                            attachment.Dictionary = entrySpec;
                            string relationship = await entrySpec.GetTextOrAsync("AFRelationship", "", false);
                            attachment.Alias = relationship;
                            attachment.Elements = nameArray;
                            ConfigNode streamDict = ((PdfStream2)plainFile).GetDictionary();
                            string subtype = await streamDict.GetTextOrAsync("Subtype", "", false);
                            attachment.Target = subtype;
                            ConfigNode paramsSpec = await streamDict.GetNodeAsync("Params", false);
                            if (paramsSpec != null)
                            {
                              // Size falls back to -1 when it is absent, the same value set when
                              // there is no Params node. Either way, -1 means the length is
                              // unknown.
                              attachment.DecodedLength = await paramsSpec.GetIntAsync("Size", -1, false);
                              await paramsSpec.WriteToAsync("CreationDate", false, nameList);
                              string date = PdfUtil.DecodeTextString(nameList.ToByteArray());
                              attachment.ResourceRef = PdfUtil.ParsePdfDate(date);
                              await paramsSpec.WriteToAsync("ModDate", false, nameList);
                              date = PdfUtil.DecodeTextString(nameList.ToByteArray());
                              attachment.ParentRef = PdfUtil.ParsePdfDate(date);
                              await paramsSpec.WriteToAsync("CheckSum", false, nameList);
                              attachment.DecodedBytes = StringUtil._ecb(nameList.ToByteArray());
                            }
                            else
                            {
                              attachment.DecodedLength = -1;
                            }
                            Pages.Add(attachment);
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }
  }
}
