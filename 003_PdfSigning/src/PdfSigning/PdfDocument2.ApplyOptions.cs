/*
 * Adds a signature field to a PDF's interactive form and links it to a new signature dictionary.
 * ApplyOptionsAsync first rejects an MDP signer (SignatureMode 1) placed too late in
 * signatureFields. It then resolves the catalog from the trailer's Root and makes sure the catalog
 * has an AcroForm with DA, Fields and SigFlags. For the first signer in signatureFields not marked
 * IsDirty, it creates or reuses a field dictionary, names it, and may attach a SigFieldLock. It
 * then turns the field into a widget on the chosen page, with a computed Rect and appearance.
 * Finally it creates the signature object and points each collected field's V at it; an MDP signer
 * also gets a DocMDP entry under Perms, and unnamed non-signature annotations get an NM.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PdfSigning;

namespace PdfSigning
{

    internal partial class PdfDocument2 : DocumentBase, IPdfSaver
    {
        /// <summary>
        /// Builds or updates the AcroForm entries for the pending signature. The signer loop
        /// handles one signer that is not dirty and then exits through a break. completed and index
        /// are only passed on to RenderAppearanceAsync.
        /// </summary>
        private async Task ApplyOptionsAsync(bool completed, int index)
        {
            // indices and offset are used only as arguments to RenderAppearanceAsync when the
            // widget appearance is drawn.
            int[] indices = new int[128];
            int offset = 32;
            // Collects the field dictionaries made or reused for the current signer; each of them
            // receives the V reference once the signature object exists.
            List<ConfigNode> items = new List<ConfigNode>();
            // Default appearance bytes, written into the AcroForm when it has no suitable DA and
            // into every newly created widget.
            ByteBuffer2 chunk = new ByteBuffer2();
            chunk.SetText("/Helv 0 Tf 0 g ");
            // Set before any object is written so that all output made here uses the same line
            // ending.
            this.Document.LineEnding = SecurityProviderBase.CrLfBytes;

            int written = 0;
            // start is the number of signers and bounds every loop over signatureFields; total is
            // shared by those loops.
            int start = this.signatureFields.Count;
            int total;

            // Counts the signers whose SignatureMode is neither 0 nor 1, giving the position after
            // which an MDP signer is rejected.
            for (total = 0; total < start; total++)
            {
                PdfSigner signer = this.signatureFields[total];
                if (signer.SignatureMode != 1 && signer.SignatureMode != 0)
                {
                    written++;
                }
            }

            // Example: with modes [2, 1, 0], written is 1, the check starts at index 2 and finds
            // mode 0, so nothing is thrown. With modes [1, 1], written is 0, index 1 holds a
            // non-dirty mode-1 signer, and error 825 is thrown. Dirty MDP signers are allowed
            // anywhere.
            for (total = written + 1; total < start; total++)
            {
                PdfSigner signer = this.signatureFields[total];
                if (signer.SignatureMode == 1 && !signer.IsDirty)
                {
                    throw new PdfException(825, "Only one MDP signature is allowed (it should be the first signature over the document).");
                }
            }

            // The catalog is reached through the trailer's Root entry. A value of type 12 is a
            // Tile and is released to get the object it stands for; anything but a dictionary
            // (type 4) after that is error 822.
            PdfObject root = await this.Document.Trailer.ResolveValueAsync("Root", false);
            if (PdfObject.IsType(root, 12))
            {
                root = await ((Tile)root).ReleaseAsync();
            }
            if (!PdfObject.IsType(root, 4))
            {
                throw new PdfException(822, "Invalid Root entry.");
            }

            // length is the page count used to clamp the signer's revision and to bound the page
            // loops below.
            int length = this.Annotations.Count;
            ConfigNode item = (ConfigNode)root;
            await item.SetEnabledAsync(true);

            // An AcroForm entry that is a Tile whose link resolves to null is removed and then
            // treated as absent, so a new form dictionary is created in its place.
            PdfObject result = await item.ResolveValueAsync("AcroForm", false);
            if (PdfObject.IsType(result, 12) && await ((Tile)result).ResolveLinkAsync() == null)
            {
                await item.RemoveAsync("AcroForm");
                result = null;
            }

            if (result == null)
            {
                // A missing AcroForm is created and written into the catalog as a named object.
                result = ConfigNode.Create(this.Document);
                await PdfUtil.WriteNamedObjectAsync(item, this, result, "AcroForm");
                await item.SetEnabledAsync(true);
            }
            else if (PdfObject.IsType(result, 12))
            {
                // For a Tile that does resolve, the dictionary held by the stream object (its
                // GetLength value) is used instead, and the stream is marked as in use so that it
                // is written out.
                PdfStream4 stream = await ((Tile)result).ResolveLinkAsync();
                if (stream != null && PdfObject.IsType(stream.GetLength(), 4))
                {
                    stream.MarkInUse();
                    result = stream.GetLength();
                }
            }

            // Whatever path was taken, only a dictionary can serve as the AcroForm; anything else
            // is error 821.
            if (!PdfObject.IsType(result, 4))
            {
                throw new PdfException(821, "Invalid AcroForm entry.");
            }

            ConfigNode current = (ConfigNode)result;
            await current.SetEnabledAsync(true);

            // DA is rewritten only when the existing value is not of type 14, so a suitable
            // default appearance already in the form is kept.
            if (!PdfObject.IsType(await current.FindValueAsync("DA"), 14))
            {
                await current.SetFromWriterAsync("DA", chunk, true);
            }

            // Fields must end up as an array (type 1): it is created when absent, released when it
            // is a Tile, and any other type is error 821.
            PdfObject previous = await current.FindValueAsync("Fields");
            if (previous == null)
            {
                previous = PdfArray.Create(this.Document);
                await PdfUtil.WriteNamedObjectAsync(current, this, previous, "Fields");
            }
            else if (PdfObject.IsType(previous, 12))
            {
                previous = await ((Tile)previous).ReleaseAsync();
            }

            if (!PdfObject.IsType(previous, 1))
            {
                throw new PdfException(821, "Invalid AcroForm entry.");
            }

            PdfArray header = (PdfArray)previous;
            header.SetPrefixChar(' ');
            // Fields is marked modified because the signer loop may append new field references to
            // it.
            await header.MarkModifiedAsync(true);

            // SigFlags is set to 3, which in the PDF standard combines SignaturesExist (1) and
            // AppendOnly (2). It is created when absent and overwritten when it is a number (type
            // 11); any other type is error 821.
            PdfObject value = await current.ResolveValueAsync("SigFlags", false);
            if (value == null)
            {
                NumericField table = NumericField.Create(this.Document);
                await table.SetIntAsync(3);
                await current.AddEntryAsync("SigFlags", table);
            }
            else if (PdfObject.IsType(value, 11))
            {
                await ((NumericField)value).SetIntAsync(3);
            }
            else
            {
                throw new PdfException(821, "Invalid AcroForm entry.");
            }

            // Only when bit 1 of Version is set does the form dictionary go through PrepareAsync.
            if ((this.Version & 1) != 0)
            {
                await this.PrepareAsync(current);
            }

            // Reusable byte buffer for encoding the field name T and, later, generated NM values.
            ByteBuffer2 pending = new ByteBuffer2();

            for (total = 0; total < start; total++)
            {
                PdfSigner reader = this.signatureFields[total];

                // Dirty signers are skipped, so the first signer that is not dirty is the one
                // processed.
                if (reader.IsDirty)
                {
                    continue;
                }

                // Signers that are not form-filled must have a security handler; it is attached to
                // the document before any field is built, and a missing handler is error 891.
                if (!reader.IsFormFilled)
                {
                    if (reader.GetHandler() == null)
                    {
                        throw new PdfException(891, "Security handler is not assigned.");
                    }
                    reader.GetHandler().Attach(this.Document);
                }

                // context will hold a second reference to a newly created field, which is later
                // passed to ProcessPagesAsync; it stays null when an existing field dictionary is
                // reused.
                List<PdfObject> records = new List<PdfObject>();
                Tile context = null;
                bool isValid = false;

                do
                {
                    // When fields were already collected, the signer's dictionary and name are
                    // reset so that a fresh field is built instead of reusing the earlier one.
                    if (items.Count > 0)
                    {
                        reader.Dictionary = null;
                        reader.SignerName = "";
                    }

                    isValid = true;

                    // An MDP signer may own only one field; reaching it again with fields already
                    // collected throws error 825.
                    if (items.Count > 0 && reader.SignatureMode == 1)
                    {
                        throw new PdfException(825, "Only one MDP signature is allowed (it should be the first signature over the document).");
                    }

                    ConfigNode candidate = null;

                    // With no field dictionary yet, a new one is created, made indirect through
                    // scope, and appended to the AcroForm Fields array. context receives the same
                    // row and column as scope, and the new dictionary becomes the signer's
                    // Dictionary.
                    if (reader.Dictionary == null)
                    {
                        candidate = ConfigNode.Create(this.Document);
                        await candidate.SetEnabledAsync(true);

                        Tile scope = Tile.CreateTile(this.Document);
                        await PdfUtil.ResolveObjectAsync(this, candidate, scope);
                        await header.AddAsync(scope);

                        context = Tile.CreateTile(this.Document);
                        await PdfUtil.WriteNumberPairAsync(this, scope.GetRow(), scope.GetColumn(), context);
                        records.Add(context);

                        reader.Dictionary = candidate;
                    }
                    else
                    {
                        // An existing field is reused. If it lives in a stream object (type 8) and
                        // TryApplyAsync returns false, a reference built from that object's number
                        // and generation is appended to Fields. In either case the object is
                        // marked in use so it is rewritten.
                        candidate = reader.Dictionary;
                        context = null;

                        if (PdfObject.IsType(candidate.parent, 8) && !await this.TryApplyAsync(header, candidate))
                        {
                            PdfStream4 stream = (PdfStream4)candidate.parent;
                            Tile scope = Tile.CreateTile(this.Document);
                            await PdfUtil.WriteNumberPairAsync(this, stream.ObjectNumber, stream.GenerationNumber, scope);
                            await header.AddAsync(scope);
                        }

                        if (PdfObject.IsType(candidate.parent, 8))
                        {
                            ((PdfStream4)candidate.parent).MarkInUse();
                        }
                    }

                    await candidate.SetEnabledAsync(true);

                    // label starts as the signer's requested name; the branches below decide the
                    // final T value and keep SignerName in step with it.
                    string label = reader.SignerName;

                    // For a signer without HasTimestamp the dictionary is cleared and rebuilt as a
                    // signature field (FT Sig). An empty name is replaced by one from
                    // CreateSignatureName and stored back on the signer.
                    if (!reader.HasTimestamp)
                    {
                        await candidate.ClearAsync();
                        await candidate.SetTextAsync("FT", "Sig", false);

                        if (label.Length == 0)
                        {
                            label = this.CreateSignatureName();
                            reader.SignerName = label;
                        }

                        PdfUtil.WriteTextString(label, pending);
                        await candidate.SetFromWriterAsync("T", pending, false);
                    }
                    else
                    {
                        // Otherwise the field's current T is read and decoded, then compared with
                        // the requested name.
                        await candidate.WriteToAsync("T", false, pending);
                        string existingName = PdfUtil.DecodeTextString(pending.ToArray());

                        // Equal names leave T untouched, except when both are empty: then a
                        // generated name is written. A different, non-empty requested name
                        // overwrites T. An empty requested name adopts the existing one, so an
                        // existing field keeps its own name.
                        if (label.Equals(existingName))
                        {
                            if (label.Length == 0)
                            {
                                label = this.CreateSignatureName();
                                reader.SignerName = label;
                                PdfUtil.WriteTextString(label, pending);
                                await candidate.SetBytesAsync("T", pending.ToArray(), 0, true);
                            }
                        }
                        else if (label.Length > 0)
                        {
                            PdfUtil.WriteTextString(label, pending);
                            await candidate.SetBytesAsync("T", pending.ToArray(), 0, true);
                        }
                        else
                        {
                            label = existingName;
                        }
                    }

                    // Only the first empty entry in ChainNames is replaced with the final field
                    // name; later empty entries are left alone.
                    for (int i = 0; i < reader.ChainNames.Count; i++)
                    {
                        if (reader.ChainNames[i].Length == 0)
                        {
                            reader.ChainNames.RemoveAt(i);
                            reader.ChainNames.Insert(i, label);
                            break;
                        }
                    }

                    ConfigNode entry = null;

                    // An MDP signer always gets a lock dictionary. With IsAnnotated it locks with
                    // fmaAll and P 1. With an unknown Format it locks only the signer's own field
                    // name. Otherwise it uses Format with the names in ChainNames.
                    if (reader.SignatureMode == 1)
                    {
                        entry = ConfigNode.Create(this.Document);

                        if (reader.IsAnnotated)
                        {
                            await this.RunSignatureAsync(entry, FieldMatchAction.fmaAll);
                            await entry.SetIntAsync("P", 1, false);
                        }
                        else if (reader.Format == FieldMatchAction.fmaUnknown)
                        {
                            await this.RunSignatureAsync(entry, FieldMatchAction.fmaInclude);
                            await this.WriteTextAsync(this, entry, reader.SignerName);
                        }
                        else
                        {
                            await this.RunSignatureAsync(entry, reader.Format);
                            await this.WriteLinesAsync(this, entry, reader.ChainNames);
                        }
                    }
                    else if (reader.SignatureMode == 0 && reader.Format != FieldMatchAction.fmaUnknown)
                    {
                        entry = ConfigNode.Create(this.Document);
                        await this.RunSignatureAsync(entry, reader.Format);
                        await this.WriteLinesAsync(this, entry, reader.ChainNames);
                        await entry.SetIntAsync("P", GetSubFilterFromFlags(reader.SizeMultiplier), false);
                    }

                    // The lock is typed SigFieldLock, and any Lock value already in the field is
                    // removed before the new one is written as a named object.
                    if (entry != null)
                    {
                        await entry.SetTextAsync("Type", "SigFieldLock", false);
                        await entry.SetEnabledAsync(true);

                        value = await candidate.FindValueAsync("Lock");
                        if (value != null)
                        {
                            candidate.RemoveValue(value);
                        }

                        await PdfUtil.WriteNamedObjectAsync(candidate, this, entry, "Lock");
                    }

                    // For a HasTimestamp signer the revision is taken from the Flags of the field
                    // info whose Placement is this field's dictionary; without a match it is left
                    // unchanged.
                    if (reader.HasTimestamp)
                    {
                        for (int i = 0; i < this.signatureFieldInfos.Count; i++)
                        {
                            SignatureFieldInfo fieldInfo = this.signatureFieldInfos[i];
                            if (fieldInfo.Placement == reader.Dictionary)
                            {
                                reader.SetRevision(fieldInfo.Flags);
                                break;
                            }
                        }
                    }

                    // The revision, used as a page index, is clamped to 0 .. length - 1. Example:
                    // with 5 pages, 7 becomes 4 and -2 becomes 0. With no pages it ends at -1, so
                    // info and summary stay null.
                    if (reader.GetRevision() < 0)
                    {
                        reader.SetRevision(0);
                    }

                    if (reader.GetRevision() >= length)
                    {
                        reader.SetRevision(length - 1);
                    }

                    Annotation info = null;
                    PdfStream4 summary = null;

                    if (reader.GetRevision() >= 0 && reader.GetRevision() < length)
                    {
                        info = this.Annotations[reader.GetRevision()];
                        // summary is the stream object holding the chosen page's dictionary; it
                        // stays null when the page node's parent is not of type 8.
                        if (PdfObject.IsType(info.PageNode.parent, 8))
                        {
                            summary = (PdfStream4)info.PageNode.parent;
                        }
                    }

                    // ProcessAsync runs for the signature page when the tracker has no extra
                    // pages, and always for an MDP signer; summary may be null at this point.
                    if (!reader.Tracker.HasExtraPages() || reader.SignatureMode == 1)
                    {
                        await this.ProcessAsync(summary);
                    }

                    // A widget is set up only when the page object is known and either the field
                    // is new to this signer or the tracker asks to update the appearance.
                    if (summary != null && (!reader.HasTimestamp || reader.Tracker.UpdateAppearance))
                    {
                        ConfigNode node = candidate;

                        // An existing field that is not itself an annotation is searched for its
                        // first dictionary kid typed Annot. That kid becomes the widget, and its
                        // stream is marked in use; without such a kid the field dictionary itself
                        // is used.
                        if (reader.HasTimestamp && !(await node.GetTextOrAsync("Type", "", false)).Equals("Annot"))
                        {
                            value = await node.GetQuadAsync("Kids", false);
                            if (value != null)
                            {
                                PdfArray decodedHeader = (PdfArray)value;
                                int rowCount = decodedHeader.GetCount();

                                for (int columnCount = 0; columnCount < rowCount; columnCount++)
                                {
                                    PdfObject kid = await decodedHeader.GetItemAsync(columnCount, true);
                                    if (!PdfObject.IsType(kid, 4))
                                    {
                                        continue;
                                    }

                                    ConfigNode last = (ConfigNode)kid;
                                    if ((await last.GetTextOrAsync("Type", "", false)).Equals("Annot"))
                                    {
                                        node = last;
                                        if (PdfObject.IsType(last.parent, 8))
                                        {
                                            ((PdfStream4)last.parent).MarkInUse();
                                        }
                                        break;
                                    }
                                }
                            }
                        }

                        // Both entries are overwritten so that the chosen dictionary is always a
                        // widget annotation.
                        await node.SetTextAsync("Type", "Annot", true);
                        await node.SetTextAsync("Subtype", "Widget", true);

                        PdfSigner first = this.signatureFields[0];

                        // When this is not the first signer and the first signer is MDP, only
                        // fields without HasTimestamp get flags. In Locked mode that requires
                        // IsVerified, or error 867 is thrown, and F is set to 128 (the Locked
                        // annotation flag in the PDF standard). Otherwise F comes from
                        // GetFontFlags.
                        if (total > 0 && first.SignatureMode == 1)
                        {
                            if (!reader.HasTimestamp)
                            {
                                if (this.Locked)
                                {
                                    if (!reader.IsVerified)
                                    {
                                        throw new PdfException(867, "Current signature settings will make existent MDP signature invalid in Adobe Acrobat 8 and lower. Please either disable compatibility mode (Adobe8Compatibility) or make signature invisible.");
                                    }
                                    await node.SetIntAsync("F", 128, true);
                                }
                                else
                                {
                                    await node.SetIntAsync("F", this.GetFontFlags(reader.Tracker), true);
                                }
                            }
                        }
                        else if (total == 0 || !reader.HasTimestamp)
                        {
                            await node.SetIntAsync("F", this.GetFontFlags(reader.Tracker), true);
                        }

                        // P is set to an indirect reference to the page object, built from its
                        // object and generation numbers.
                        Tile scope = Tile.CreateTile(this.Document);
                        await PdfUtil.WriteNumberPairAsync(this, summary.ObjectNumber, summary.GenerationNumber, scope);
                        await node.SetLinkAsync("P", scope, true);

                        // leftBound, rightBound, topBound and bottomBound become the four Rect
                        // numbers in that order. All stay 0 when IsVerified skips the geometry.
                        double leftBound = 0;
                        double rightBound = 0;
                        double topBound = 0;
                        double bottomBound = 0;
                        double width = 0;
                        double height = 0;
                        double pageWidth = 0;
                        double pageHeight = 0;
                        double offsetX = 0;
                        double offsetY = 0;

                        if (!reader.IsVerified)
                        {
                            // Example: with UseFixedFont and font sizes title 12, header 10 and
                            // text 8, height is 2*12 + 2*10 + 6*8 + 8 = 100. Without it, height is
                            // ceil(4 + 92 * 66 / 59) = ceil(106.9) = 107. Width is set equal to
                            // height. UseDefaultSize gives a fixed 70 by 70.
                            if (reader.Tracker.AutoSize)
                            {
                                if (reader.Tracker.UseDefaultSize)
                                {
                                    width = 70;
                                    height = 70;
                                }
                                else
                                {
                                    if (reader.Tracker.UseFixedFont)
                                    {
                                        height = (int)(2.0 * PdfUtil.CeilingDouble(reader.Tracker.TitleFontSize) + 2.0 * PdfUtil.CeilingDouble(reader.Tracker.HeaderFontSize) + 6.0 * PdfUtil.CeilingDouble(reader.Tracker.TextFontSize)) + 8;
                                    }
                                    else
                                    {
                                        height = (int)PdfUtil.CeilingDouble(4.0 + (2.0 * reader.Tracker.TitleFontSize +
                                            2.0 * reader.Tracker.HeaderFontSize + 6.0 * reader.Tracker.TextFontSize) * 66.0 / 59.0);
                                    }
                                    width = height;
                                }
                            }
                            else
                            {
                                width = reader.Tracker.Width;
                                height = reader.Tracker.Height;
                            }

                            // With FollowPageRotation the tracker rotation is taken relative to
                            // the page. Example: a page rotated by 90 with tracker rotation 0
                            // gives (360 - 90 + 0) % 360 = 270.
                            int rotation = reader.Tracker.Rotation;
                            if (reader.Tracker.FollowPageRotation)
                            {
                                rotation = (360 - info.Rotation + rotation) % 360;
                            }

                            // A quarter-turn result, 90 or 270, swaps width and height so the box
                            // matches the rotated content.
                            if (rotation % 180 == 90)
                            {
                                double swap = width;
                                width = height;
                                height = swap;
                            }

                            PageAnchor anchor;

                            // For an existing field with AutoSize and UseFieldSize, width and
                            // height come from the matching field info's Top and Left. This
                            // happens after the rotation swap, so these values are not swapped.
                            if (reader.HasTimestamp && reader.Tracker.AutoSize && reader.Tracker.UseFieldSize)
                            {
                                for (int i = 0; i < this.signatureFieldInfos.Count; i++)
                                {
                                    SignatureFieldInfo fieldInfo = this.signatureFieldInfos[i];
                                    if (fieldInfo.Placement == reader.Dictionary)
                                    {
                                        width = fieldInfo.Top;
                                        height = fieldInfo.Left;
                                        break;
                                    }
                                }
                            }

                            // The crop box size is used when the page is cropped, otherwise the
                            // media box size; it bounds the anchored positions below.
                            if (info.IsCropped())
                            {
                                pageWidth = info.CropWidth;
                                pageHeight = info.CropHeight;
                            }
                            else
                            {
                                pageWidth = info.MediaWidth;
                                pageHeight = info.MediaHeight;
                            }

                            // Without FollowPageRotation, auto position places the box 55 from the
                            // right and 45 from the top, clamped at 0. Example: a 612 by 792 page
                            // with a 70 by 70 box gives offsets 487 and 677. With
                            // FollowPageRotation the same margins are expressed from the top-right
                            // anchor.
                            if (reader.Tracker.AutoPosition)
                            {
                                if (!reader.Tracker.FollowPageRotation)
                                {
                                    anchor = PageAnchor.ppaDefault;
                                    if (info.IsCropped())
                                    {
                                        offsetX = PdfUtil.MaxDouble(0, info.CropWidth - width - 55);
                                        offsetY = PdfUtil.MaxDouble(0, info.CropHeight - height - 45);
                                    }
                                    else
                                    {
                                        offsetX = PdfUtil.MaxDouble(0, info.MediaWidth - width - 55);
                                        offsetY = PdfUtil.MaxDouble(0, info.MediaHeight - height - 45);
                                    }
                                }
                                else
                                {
                                    anchor = PageAnchor.ppaTopRight;
                                    offsetX = 55;
                                    offsetY = 45;
                                }
                            }
                            else
                            {
                                anchor = reader.Tracker.Anchor;
                                offsetX = reader.Tracker.OffsetX;
                                offsetY = reader.Tracker.OffsetY;
                            }

                            // The requested corner is remapped to the corner it lands on once the
                            // page rotation is applied. Example: on a page rotated by 90,
                            // bottom-left becomes bottom-right and top-right becomes top-left.
                            // Rotations other than 90, 180 or 270 keep the anchor.
                            if (anchor == PageAnchor.ppaBottomLeft)
                            {
                                if (info.Rotation == 90)
                                {
                                    anchor = PageAnchor.ppaBottomRight;
                                }
                                else if (info.Rotation == 180)
                                {
                                    anchor = PageAnchor.ppaTopRight;
                                }
                                else if (info.Rotation == 270)
                                {
                                    anchor = PageAnchor.ppaTopLeft;
                                }
                            }
                            else if (anchor == PageAnchor.ppaBottomRight)
                            {
                                if (info.Rotation == 90)
                                {
                                    anchor = PageAnchor.ppaTopRight;
                                }
                                else if (info.Rotation == 180)
                                {
                                    anchor = PageAnchor.ppaTopLeft;
                                }
                                else if (info.Rotation == 270)
                                {
                                    anchor = PageAnchor.ppaBottomLeft;
                                }
                            }
                            else if (anchor == PageAnchor.ppaTopLeft)
                            {
                                if (info.Rotation == 90)
                                {
                                    anchor = PageAnchor.ppaBottomLeft;
                                }
                                else if (info.Rotation == 180)
                                {
                                    anchor = PageAnchor.ppaBottomRight;
                                }
                                else if (info.Rotation == 270)
                                {
                                    anchor = PageAnchor.ppaTopRight;
                                }
                            }
                            else if (anchor == PageAnchor.ppaTopRight)
                            {
                                if (info.Rotation == 90)
                                {
                                    anchor = PageAnchor.ppaTopLeft;
                                }
                                else if (info.Rotation == 180)
                                {
                                    anchor = PageAnchor.ppaBottomLeft;
                                }
                                else if (info.Rotation == 270)
                                {
                                    anchor = PageAnchor.ppaBottomRight;
                                }
                            }
                            else if (anchor == PageAnchor.ppaCenter)
                            {
                                if (info.Rotation == 90)
                                {
                                    offsetY = -offsetY;
                                }
                                else if (info.Rotation == 180)
                                {
                                    offsetX = -offsetX;
                                    offsetY = -offsetY;
                                }
                                else if (info.Rotation == 270)
                                {
                                    offsetX = -offsetX;
                                }
                            }

                            // On quarter-turned pages the two offsets are swapped for every anchor
                            // except ppaDefault; leftBound is only a temporary here.
                            if (anchor != PageAnchor.ppaDefault && info.Rotation % 180 == 90)
                            {
                                leftBound = offsetX;
                                offsetX = offsetY;
                                offsetY = leftBound;
                            }

                            // Each anchor turns the offsets into a lower-left corner, clamped at
                            // 0. Example: top-right on a 612 by 792 page, with a 70 by 70 box and
                            // offsets 55 and 45, gives 612 - 70 - 55 = 487 and 792 - 70 - 45 =
                            // 677. The default anchor uses the offsets directly.
                            if (anchor == PageAnchor.ppaBottomLeft)
                            {
                                leftBound = offsetX;
                                rightBound = offsetY;
                            }
                            else if (anchor == PageAnchor.ppaBottomRight)
                            {
                                leftBound = PdfUtil.MaxDouble(0, pageWidth - width - offsetX);
                                rightBound = offsetY;
                            }
                            else if (anchor == PageAnchor.ppaTopLeft)
                            {
                                leftBound = offsetX;
                                rightBound = PdfUtil.MaxDouble(0, pageHeight - height - offsetY);
                            }
                            else if (anchor == PageAnchor.ppaTopRight)
                            {
                                leftBound = PdfUtil.MaxDouble(0, pageWidth - width - offsetX);
                                rightBound = PdfUtil.MaxDouble(0, pageHeight - height - offsetY);
                            }
                            else if (anchor == PageAnchor.ppaCenter)
                            {
                                leftBound = PdfUtil.MaxDouble(0, (pageWidth - width) / 2 +
                                    offsetX);
                                rightBound = PdfUtil.MaxDouble(0, (pageHeight - height) / 2 +
                                    offsetY);
                            }
                            else
                            {
                                leftBound = offsetX;
                                rightBound = offsetY;
                            }

                            // The upper-right corner is the lower-left corner plus the box size;
                            // in the example above that is 557 and 747.
                            topBound = leftBound + width;
                            bottomBound = rightBound + height;

                            // The appearance is drawn with the final size and rotation, after the
                            // anchor math but before DA and MK are written.
                            await this.RenderAppearanceAsync(reader, node, width, height, rotation, indices, offset, completed, index);

                            if (!reader.HasTimestamp)
                            {
                                await node.SetFromWriterAsync("DA", chunk, true);
                            }

                            // An empty MK dictionary is added only when the widget has none, so
                            // existing appearance characteristics are kept.
                            if (await node.FindValueAsync("MK") == null)
                            {
                                ConfigNode last = ConfigNode.Create(this.Document);
                                await last.SetEnabledAsync(true);
                                await node.AddEntryAsync("MK", last);
                            }
                        }
                        else
                        {
                            // Verified signers skip the geometry and appearance steps; the widget
                            // goes through SaveDocumentAsync instead.
                            await this.SaveDocumentAsync(node);
                        }

                        // The widget is attached to its page when the signer is not verified or
                        // bit 2 of ErrorCode is set. A new field (context set) goes through
                        // ProcessPagesAsync. A reused one is handled by ResolveAsync only when the
                        // page's Annots is a reference that resolves.
                        if (!reader.IsVerified || (reader.ErrorCode & 2) != 0)
                        {
                            PdfObject pageObject = summary.GetLength();

                            if (context != null && PdfObject.IsType(pageObject, 4))
                            {
                                await this.ProcessPagesAsync((ConfigNode)pageObject, context, false, null);
                            }
                            else if (PdfObject.IsType(pageObject, 4))
                            {
                                ConfigNode last = (ConfigNode)pageObject;
                                value = await last.FindValueAsync("Annots");
                                if (PdfObject.IsType(value, 12) && await ((Tile)value).ResolveLinkAsync() != null)
                                {
                                    await this.ResolveAsync(last, (Tile)value);
                                }
                            }
                        }

                        // Rect is replaced unless an existing field uses AutoPosition. Removing
                        // the old entry first means the new one is written in place of it. A
                        // verified signer that reaches this point gets a Rect of four zeros.
                        if (!reader.HasTimestamp || !reader.Tracker.AutoPosition)
                        {
                            if (await node.FindValueAsync("Rect") != null)
                            {
                                await node.RemoveAsync("Rect");
                            }

                            await node.SetDoubleQuadAsync("Rect", leftBound, rightBound, topBound, bottomBound, true);
                        }

                        // The page object is marked in use so that its changed widget and
                        // annotation list are written.
                        summary.MarkInUse();
                    }

                    // For trackers covering extra pages, the signature page's resolved Annots
                    // target is gathered first into pendingRecords. Each other included page then
                    // gets the new field through ProcessPagesAsync, with pendingRecords passed
                    // along, and is marked in use. Reused fields only mark those pages.
                    if (reader.Tracker.HasExtraPages())
                    {
                        List<PdfObject> pendingRecords = new List<PdfObject>();

                        value = await ((ConfigNode)summary.GetLength()).FindValueAsync("Annots");
                        if (PdfObject.IsType(value, 12) && await ((Tile)value).ResolveLinkAsync() != null)
                        {
                            pendingRecords.Add(await ((Tile)value).GetTerminalAsync());
                        }

                        for (int rowCount = 0; rowCount < length; rowCount++)
                        {
                            if (!reader.Tracker.IncludesPage(rowCount))
                            {
                                continue;
                            }

                            Annotation page = this.Annotations[rowCount];
                            PdfObject lastRecord = page.PageNode.parent;

                            if (lastRecord == summary)
                            {
                                continue;
                            }

                            if (PdfObject.IsType(lastRecord, 8))
                            {
                                if (context != null)
                                {
                                    ConfigNode pageNode = (ConfigNode)((PdfStream4)lastRecord).GetLength();
                                    await this.ProcessPagesAsync(pageNode, context, true, pendingRecords);
                                }

                                ((PdfStream4)lastRecord).MarkInUse();
                            }
                        }
                    }

                    // The signer's field dictionary is recorded so that it receives the V
                    // reference below.
                    items.Add(reader.Dictionary);
                }
                while (reader.SignatureMode != 1 && !isValid);

                // Form-filled signers end the method here, without a signature dictionary, V, or
                // Perms changes.
                if (reader.IsFormFilled)
                {
                    break;
                }

                // SignFieldAsync fills the new signature dictionary before CreateSignatureAsync
                // stores it. The object and generation numbers of the returned stream are what
                // every reference below points to.
                ConfigNode signatureDictionary = ConfigNode.Create(this.Document);
                await signatureDictionary.SetEnabledAsync(true);
                await this.SignFieldAsync(reader, signatureDictionary);

                int objectNumber = 0;
                int generation = 0;
                PdfStream4 signature = await this.CreateSignatureAsync(signatureDictionary, objectNumber, generation);
                objectNumber = signature.ObjectNumber;
                generation = signature.GenerationNumber;

                // Each collected field dictionary gets its own new Tile pointing at the signature
                // object as its V value.
                for (int retries = 0; retries < items.Count; retries++)
                {
                    Tile reference = Tile.CreateTile(this.Document);
                    await PdfUtil.WriteNumberPairAsync(this, objectNumber, generation, reference);
                    await items[retries].AddEntryAsync("V", reference);
                }

                // A mode-0 signer only has its byte ranges cleared. An MDP signer registers the
                // signature as DocMDP under the catalog's Perms, creating Perms when the catalog
                // has none.
                if (reader.SignatureMode == 0)
                {
                    reader.ClearByteRanges();
                }
                else if (reader.SignatureMode == 1)
                {
                    ConfigNode perms = await item.GetNodeAsync("Perms", false);

                    Tile reference = Tile.CreateTile(this.Document);
                    await PdfUtil.WriteNumberPairAsync(this, objectNumber, generation, reference);

                    if (perms != null)
                    {
                        await perms.AddEntryAsync("DocMDP", reference);
                        await perms.SetEnabledAsync(true);
                    }
                    else
                    {
                        perms = ConfigNode.Create(this.Document);
                        await perms.AddEntryAsync("DocMDP", reference);
                        await perms.SetEnabledAsync(true);
                        await item.AddEntryAsync("Perms", perms);
                    }

                    // Annotations that are not signature fields and have no NM are given a
                    // generated unique NM. This loop reads the page at the loop index on every
                    // pass.
                    for (int retries = 0; retries < length; retries++)
                    {
                        Annotation page = this.Annotations[retries];
                        if (page.PageNode == null)
                        {
                            continue;
                        }

                        // Pages without a node or without an Annots array are skipped. Within an
                        // array, only dictionary items are considered.
                        value = await page.PageNode.ResolveValueAsync("Annots", true);
                        if (!PdfObject.IsType(value, 1))
                        {
                            continue;
                        }

                        PdfArray decodedHeader = (PdfArray)value;
                        int depth = decodedHeader.GetCount();

                        for (int annotIndex = 0; annotIndex < depth; annotIndex++)
                        {
                            PdfObject annot = await decodedHeader.GetItemAsync(annotIndex, true);
                            if (!PdfObject.IsType(annot, 4))
                            {
                                continue;
                            }

                            ConfigNode node = (ConfigNode)annot;

                            // Signature fields (FT Sig) and annotations that already have a
                            // non-empty NM keep their current state.
                            if ((await node.GetTextOrAsync("FT", "", false)).Equals("Sig"))
                            {
                                continue;
                            }

                            if ((await node.GetTextOrAsync("NM", "", false)).Length != 0)
                            {
                                continue;
                            }

                            // The pending buffer is reused for each generated name, and the
                            // annotation's stream is marked in use so the new NM is written.
                            pending.SetText(PdfUtil.GenerateTempName());
                            await node.SetFromWriterAsync("NM", pending, false);

                            if (PdfObject.IsType(node.parent, 8))
                            {
                                ((PdfStream4)node.parent).MarkInUse();
                            }

                            // The new NM value is additionally passed to ProcessObjectAsync only
                            // when hasChanges or Opened is set.
                            if (this.hasChanges || this.Opened)
                            {
                                await this.ProcessObjectAsync(await node.FindValueAsync("NM"));
                            }
                        }
                    }
                }

                // The signer loop stops after the first signer that was not skipped as dirty, so
                // later entries in signatureFields are not handled by this call.
                break;
            }
        }
    }
}
