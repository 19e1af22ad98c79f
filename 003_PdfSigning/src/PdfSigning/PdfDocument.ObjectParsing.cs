/*
 * Reads a stream of PDF objects into a container, and rebuilds the object store from the
 * cross-reference table. ParseObjectsAsync takes objects from a LineReader one at a time. It holds
 * up to two valid numbers as pending until the next object shows whether they are an object
 * identity or plain values, and FlushPendingAsync and StoreObjectAsync write pending numbers and
 * finished objects to the context. In incremental mode the context is used as a ConfigNode of
 * name/value pairs, otherwise as a PdfArray. RepairDocumentAsync checks the trailer, then loads
 * cross-reference entries in two passes with FixDuplicateObjectsAsync between them, reporting
 * progress.
 */
using System.Threading.Tasks;

namespace PdfSigning {
	#region Classes
	internal partial class PdfDocument: DocumentBase {
		private async Task ParseObjectsAsync(
		    PdfStream3 Context,
		    LineReader Objects,
		    bool Incremental)
		{
		    PdfObject current = null;
		    // Count of pending valid numbers (0 to 2), held in firstRef and lastReference.
		    int index = 0;
		    NumericField firstRef = null;
		    NumericField lastReference = null;
		    string name = "";
		    byte[] content = SecurityProviderBase.EmptyBytes;
		    // A one-element array so StoreObjectAsync can clear it; true means a name has been
		    // read and its value is still awaited.
		    bool[] flags = new bool[1];
		    flags[0] = false;
		
		    while (!Objects.IsEndOfFile())
		    {
		        current = await ParseObjectAsync(Objects);
		
		        if (current == null)
		            break;
		
		        if (PdfObject.IsType(current, 3))
		            continue;
		
		        // Type 5 ends a non-incremental parse and type 6 ends an incremental one; each one
		        // throws 1001 in the other mode.
		        if (PdfObject.IsType(current, 5))
		        {
		            if (!Incremental)
		                break;
		            
		            throw new PdfException(1001, "Bad object.");
		        }
		
		        if (PdfObject.IsType(current, 6))
		        {
		            if (Incremental)
		                break;
		
		            throw new PdfException(1001, "Bad object.");
		        }
		
		        // Pending numbers are flushed once an object arrives that cannot extend them:
		        // anything but another valid number, or a type 8 or 12 object that takes the two
		        // numbers as its identity.
		        if (index > 0 &&
		            !(PdfObject.IsType(current, 11) && ((NumericField) current).IsValidNumber()) &&
		            !PdfObject.IsType(current, 8) && !PdfObject.IsType(current, 12))
		        {
		            // finish the previous object
		            await FlushPendingAsync(index, Context, name, firstRef, lastReference, content, flags, Incremental);
		            index = 0;
		        }
		
		        // In incremental mode every value must follow a type 9 object, whose path becomes
		        // the entry name and whose encoded data becomes the prefix of the next stored
		        // value.
		        if (Incremental && !flags[0])
		        {
		            if (PdfObject.IsType(current, 9))
		            {
		                if (index > 0)
		                {
		                    await FlushPendingAsync(index, Context, name, firstRef, lastReference, 
		                        content, flags, Incremental);
		                    index = 0;
		                }
		
		                name = ((RoutePath) current).Path();
		                content = current.GetEncodedData();
		
		                flags[0] = true;
		                continue;
		            }
		            else
		            {
		                throw new PdfException(1001, "Bad object.");
		            }
		        }
		        else if (PdfObject.IsType(current, 11) && ((NumericField) current).IsValidNumber())
		        {
		            // Numbers move through a two-slot window: for inputs 1, 2, 3, the 3 stores 1
		            // on its own and the window becomes 2, 3.
		            if (index == 0)
		            {
		                firstRef = (NumericField) current;
		                index++;
		            }
		            else
		            if (index == 1)
		            {
		                lastReference = (NumericField) current;
		                index++;
		            }
		            else
		            if (index == 2)
		            {
		                await StoreObjectAsync(Context, name, firstRef, content, flags, Incremental);
		
		                firstRef = lastReference;
		                lastReference = (NumericField) current;
		            }
		
		            continue;
		        }
		        else if (PdfObject.IsType(current, 8))
		        {
		            // Type 8 needs exactly two pending numbers, which are passed to SetIdentity;
		            // the object itself is then stored below.
		            if (index != 2)
		                throw new PdfException(1007, "Invalid reference.");
		
		            if (firstRef != null && lastReference != null)
		                ((PdfStream4) current).SetIdentity(firstRef.AsInt(), lastReference.AsInt());
		
		            index = 0;
		        }
		        else if (PdfObject.IsType(current, 12))
		        {
		            // Type 12 also needs two pending numbers, used to initialize the Tile before
		            // it is stored.
		            if (index != 2)
		                throw new PdfException(1007, "Invalid reference.");
		
		            if (firstRef != null && lastReference != null)
		                await ((Tile) current).InitializeAsync(firstRef.AsInt(), lastReference.AsInt());
		
		            index = 0;
		        }
		        else
		        {
		            if (index > 0)
		            {
		                await FlushPendingAsync(index, Context, name, firstRef, lastReference, content, flags, Incremental);
		                index = 0;
		            }
		        }
		
		        await StoreObjectAsync(Context, name, current, content, flags, Incremental);
		    }
		
		    // Numbers left pending at the end of input are written out.
		    if (index > 0)
		        await FlushPendingAsync(index, Context, name, firstRef, lastReference, content, flags, Incremental);
		}
		
		internal async Task RepairDocumentAsync(LineReader Source)
		{
		    if (Trailer == null)
		        throw new PdfException(1002, "Bad document trailer.");
		
		    PdfObject root = await Trailer.FindValueAsync("Root");
		
		    // The trailer must hold a Root entry of type 12, otherwise the document is rejected.
		    if (root == null || !PdfObject.IsType(root, 12))
		        throw new PdfException(1002, "Bad document trailer.");
		
		    int count;
		    int index;
		
		    // ReportProgress returning false cancels the repair with error 301.
		    if (!ReportProgress(0))
		        throw new PdfException(301, "Operation was interrupted by user.");
		
		    // first part of the progress indicator
		
		    count = Xref.GetCount();
		
		    // The first pass fills progress 0 to below 50 with integer index*50/count, e.g. count
		    // 4 gives 0, 12, 25, 37; a count of 0 skips both loops, so no division by zero occurs.
		    for (index = 0; index < count; index++)
		    {
		        XrefEntry entry = Xref.GetEntry(index);
		
		        // The first pass loads only entries outside object streams that have a positive
		        // offset.
		        if (!entry.IsInObjectStream())
		        {
		            if (entry.GetOffset() <= 0L)
		                continue;
		
		            Tile streamWriter = Tile.CreateTile(this);
		
		            await streamWriter.InitializeAsync(entry.GetObjectNumber(), entry.GetGeneration());
		            await streamWriter.PrepareAsync();
		            await ObjectStore.AddAsync(streamWriter);
		        }
		
		        // change progress status
		        if (!ReportProgress(index * 50 / Xref.GetCount()))
		            throw new PdfException(301, "Operation was interrupted by user.");
		    }
		
		    // second part of the progress indicator
		    await FixDuplicateObjectsAsync(Source);
		
		    // The second pass loads entries stored in object streams, after duplicates are fixed,
		    // with progress running from 50 upward.
		    for (index = 0; index < count; index++)
		    {
		        XrefEntry entry = Xref.GetEntry(index);
		
		        if (entry.IsInObjectStream())
		        {
		            Tile streamWriter = Tile.CreateTile(this);
		
		            await streamWriter.InitializeAsync(entry.GetObjectNumber(), entry.GetGeneration());
		            await streamWriter.PrepareAsync();
		            await ObjectStore.AddAsync(streamWriter);
		        }
		
		        // change progress status
		        if (!ReportProgress(50 + index * 50 / Xref.GetCount()))
		            throw new PdfException(301, "Operation was interrupted by user.");
		    }
		
		    // The result is ignored, so cancelling at this point no longer stops the repair.
		    ReportProgress(100);
		}
		
		/// <summary>
		/// Null objects are ignored. When the flag passed as Encrypted is set (callers pass
		/// Incremental), the object gets Header as its prefix, is added under Title, and Flags[0]
		/// is cleared so the next value needs a new name; otherwise it is appended to the array.
		/// </summary>
		private async Task StoreObjectAsync(
		    PdfStream3 Context,
		    string Title,
		    PdfObject Object,
		    byte[] Header,
		    bool[] Flags,
		    bool Encrypted)
		{
		    if (Object != null)
		    {
		        if (Encrypted)
		        {
		            ConfigNode node = (ConfigNode) Context;
		
		            Object.SetPrefix(Header);
		            await node.AddEntryAsync(Title, Object);
		            Flags[0] = false;
		        }
		        else
		        {
		            await ((PdfArray) Context).AddAsync(Object);
		        }
		    }
		}
		
		private async Task FlushPendingAsync(
		    int Stage,
		    PdfStream3 Context,
		    string Name,
		    NumericField FirstRef,
		    NumericField SecondRef,
		    byte[] Payload,
		    bool[] Flags,
		    bool Incremental)
		{
		    // Stage 0 writes nothing, and stage 1 stores the single number as a value. Stage 2
		    // appends both numbers as plain values, which is rejected in incremental mode.
		    if (Stage == 2)
		    {
		        if (Incremental)
		            throw new PdfException(1001, "Bad object.");
		
		        PdfArray writer = (PdfArray) Context;
		
		        await writer.AddAsync(FirstRef);
		        await writer.AddAsync(SecondRef);
		    }
		    else if (Stage == 1)
		    {
		        await StoreObjectAsync(Context, Name, FirstRef, Payload, Flags, Incremental);
		    }
		}
	}
	#endregion
}
