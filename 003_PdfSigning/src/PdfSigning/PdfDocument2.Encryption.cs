/*
 * Strips the trailer's Encrypt entry and frees the stream it links to, prunes repeated references
 * from a nested array/dictionary graph, and resets a document object to its defaults.
 * TryUpdateAsync recurses over the graph, sharing an `attachments` list of objects already visited
 * and a `seenAttachments` list of Tiles to match against. A change found below a Tile is committed
 * on the changed container and then released on that Tile, so its caller sees false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
  internal partial class PdfDocument2 : DocumentBase, IPdfSaver
  {
    private async Task EncryptDocumentAsync()
    {
      // The entry is fetched before removal so the object it points to can still be reached
      // afterwards.
      PdfObject encryptor = await Document.Trailer.FindValueAsync("Encrypt");
      if (encryptor != null)
      {
        await Document.Trailer.RemoveAsync("Encrypt");
      }
      if (PdfObject.IsType(encryptor, 12))
      {
        // A Tile value is followed to its stream, which is marked free so it leaves the document
        // together with the trailer entry.
        PdfStream4 stream = await ((Tile)encryptor).ResolveLinkAsync();
        if (stream != null)
        {
          stream.MarkFree();
        }
      }
    }

    /// <summary>
    /// Returns true when this object or a descendant was altered and no Tile boundary between them
    /// reset the flag.
    /// </summary>
    private async Task<bool> TryUpdateAsync(PdfObject attachment, IList<PdfObject> attachments, IList<Tile> seenAttachments)
    {
      bool changed = false;
      PdfObject resolved = attachment;
      if (PdfObject.IsType(attachment, 12))
      {
        resolved = await ((Tile)attachment).ResolveTerminalAsync(true);
      }
      // The resolved object is recorded before descending, so a cycle back to it fails the IndexOf
      // checks below instead of recursing again.
      attachments.Add(resolved);
      if (PdfObject.IsType(resolved, 1) || PdfObject.IsType(resolved, 4))
      {
        PdfArray array = null;
        ConfigNode dictionary = null;
        int count;
        if (PdfObject.IsType(resolved, 4))
        {
          dictionary = (ConfigNode)resolved;
          count = dictionary.ChildCount();
        }
        else
        {
          array = (PdfArray)resolved;
          count = array.Count2();
        }
        // Walking backwards keeps removals safe: with count 3, removing index 2 leaves indices 1
        // and 0 in place for the next steps.
        for (int index = count - 1; index >= 0; index--)
        {
          PdfObject child;
          if (dictionary != null)
          {
            child = await dictionary.GetChildAsync(index);
          }
          else
          {
            child = array.GetItem(index);
          }
          bool alreadySeen = false;
          if (PdfObject.IsType(child, 12))
          {
            Tile tile = (Tile)child;
            for (int i = 0; i < seenAttachments.Count; i++)
            {
              Tile other = seenAttachments[i];
              // Tiles count as the same when their row and column match, not when they are the
              // same instance.
              if (tile.GetRow() == other.GetRow() && tile.GetColumn() == other.GetColumn())
              {
                alreadySeen = true;
                break;
              }
            }
          }
          if (alreadySeen)
          {
            if (dictionary != null)
            {
              string type = await dictionary.GetTextOrAsync("Type", "", false);
              // A matching OBJR dictionary is emptied and detached from its parent, and the walk
              // of this container stops at once.
              if (type.Equals("OBJR"))
              {
                await dictionary.ClearAsync();
                PdfObject parent = dictionary.GetParent();
                if (PdfObject.IsType(parent, 4))
                {
                  ((ConfigNode)parent).RemoveValue(dictionary);
                }
                else if (PdfObject.IsType(parent, 1))
                {
                  await ((PdfArray)parent).RemoveAsync(dictionary);
                }
                else if (PdfObject.IsType(attachment, 12))
                {
                  // With no array or dictionary parent to detach from, the attachment Tile itself
                  // is recorded for later matching.
                  seenAttachments.Add((Tile)attachment);
                }
                changed = true;
                break;
              }
              dictionary.RemoveAt(index);
            }
            else
            {
              await array.RemoveAsync(child);
            }
            changed = true;
            continue;
          }
          // A child that throws PdfException is skipped and the walk moves on; the !changed guards
          // stop further recursion once any change has happened.
          try
          {
            if (PdfObject.IsType(child, 12))
            {
              PdfObject target = await ((Tile)child).ResolveTerminalAsync(true);
              if (target != null && attachments.IndexOf(target) < 0 && !changed)
              {
                changed = await TryUpdateAsync(child, attachments, seenAttachments);
              }
            }
            else if (attachments.IndexOf(child) < 0 && !changed)
            {
              changed = await TryUpdateAsync(child, attachments, seenAttachments);
            }
          }
          catch (PdfException)
          {
          }
        }
        // The container is committed once, after all its removals.
        if (changed)
        {
          if (dictionary != null)
          {
            await dictionary.SetEnabledAsync(true);
          }
          else
          {
            await array.FlushAsync(true);
          }
        }
      }
      else if (PdfObject.IsType(resolved, 13))
      {
        PdfStream2 stream = (PdfStream2)resolved;
        // A stream is handled through its dictionary.
        changed = await TryUpdateAsync(stream.GetDictionary(), attachments, seenAttachments);
      }
      if (changed && PdfObject.IsType(attachment, 12))
      {
        // The Tile is released and the flag cleared, so the change is not reported to the caller.
        await ((Tile)attachment).ReleaseAsync();
        changed = false;
      }
      return changed;
    }

    private async Task ResetDocumentAsync()
    {
      ProviderClass = "nsoftware.IPWorksPDF.AttachedData";
      Password = "";
      Attachments.Clear();
      Annotations.Clear();
      pageRefs.Clear();
      Pages.Clear();
      removedPages.Clear();
      signatureFields.Clear();
      removedSignatures.Clear();
      signatureFieldInfos.Clear();
      errors.Clear();
      Linearized = false;
      hasChanges = false;
      Encrypted = false;
      Opened = false;
      signingInProgress = false;
      validated = false;
      isClosed = false;
      Signed = false;
      Modified = false;
      Locked = false;
      AutoUpdate = true;
      AutoFlatten = true;
      permissions = 0;
      DecryptionMode = 1;
      revision = 0;
      Version = 0;
      Options._TBg();
      cache._Kp();
      Document.Reset(true);
      if (currentSignature != null)
      {
        currentSignature.ClearDecryptedCache();
        currentSignature = null;
      }
      encodedData = null;
      signatureData = null;
      bufferWriter.ClearText();
      FontDirectories.Clear();
      fontCache.Clear();
      DefaultFont = "Arial";
      // The refresh runs only after every field and cache above has been cleared.
      await RefreshAsync();
    }
  }
}
