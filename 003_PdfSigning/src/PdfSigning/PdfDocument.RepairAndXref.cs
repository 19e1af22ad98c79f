/*
 * Finds, reads, repairs and writes PDF cross-reference data. SearchBackwardForStartXref scans
 * backward from a position in windows of up to 1024 bytes for an %%EOF line. ReadIndirectStreamAt
 * parses an object at a given offset, and ParseXrefStream unpacks a cross-reference stream's
 * binary rows into Xref. RepairDocument rebuilds ObjectStore from Xref in two passes, and
 * FixDuplicateObjects runs between them to drop entries whose shared offset actually holds a
 * different object. ResolveObjectInStream decodes an object stream once and caches its members;
 * the Write* methods emit the fixed-width text table. Each Async method only starts a state
 * machine whose fields come from its parameters and returns that machine's task.
 */
namespace PdfSigning
{
	internal partial class PdfDocument:DocumentBase
	{
		/// <summary>
		/// Parses an object number, a generation and a body at offset, then puts the reader back
		/// where it was. The body goes to ParseXrefStream only when all three have the expected
		/// types and the body's GetLength is of type 13; otherwise the result is null.
		/// </summary>
		private PdfObject ReadIndirectStreamAt(LineReader reader,int offset)
		{
			long savedPosition=reader.GetPosition();
			PdfObject objectNumber=null;
			PdfObject generation=null;
			PdfObject body=null;
			try {
				reader.SetPosition(offset);
				objectNumber=ParseObject(reader);
				generation=ParseObject(reader);
				body=ParseObject(reader);
			}
			finally {
				// The finally block restores the caller's position even when ParseObject throws
				// partway through the three reads.
				reader.SetPosition(savedPosition);
			}
			if(PdfObject.IsType(objectNumber,11)&&PdfObject.IsType(generation,11)&&PdfObject.IsType(body,8)){
				PdfStream4 stream=(PdfStream4)body;
				if(PdfObject.IsType(stream.GetLength(),13)){
					// The stream gets its object number and generation before it is decoded, so
					// the Marker built from it carries that identity.
					stream.SetIdentity(((NumericField)objectNumber).AsInt(),((NumericField)generation).AsInt());
					return ParseXrefStream((PdfStream2)stream.GetLength());
				}
			}
			return null;
		}
		private System.Threading.Tasks.Task<PdfObject> ReadIndirectStreamAtAsync(LineReader reader,int offset)
		{
			PdfDocument.CompareStateMachine machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<PdfObject>.Create();
			machine.reader=this;
			machine.scanner=reader;
			machine.depth=offset;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CompareStateMachine>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// The trailer must exist and its Root must be of type 12; otherwise nothing is registered.
		/// Entries outside object streams are registered first, FixDuplicateObjects then prunes
		/// them, and only after that are object-stream entries added. Progress runs from 0 to 50 in
		/// the first pass and from 50 to 100 in the second.
		/// </summary>
		private void RepairDocument(LineReader reader)
		{
			int count;
			if(Trailer==null){
				throw new PdfException(1002,"Bad document trailer.");
			}
			PdfObject root=Trailer.FindValue("Root");
			if(root==null||!PdfObject.IsType(root,12)){
				throw new PdfException(1002,"Bad document trailer.");
			}
			if(!ReportProgress(0)){
				throw new PdfException(301,"Operation was interrupted by user.");
			}
			count=Xref.GetCount();
			for(int i=0;i<count;i++){
				XrefEntry entry=Xref.GetEntry(i);
				if(!entry.IsInObjectStream()){
					// Entries with an offset of zero or less have no location in the file and are
					// skipped in the first pass.
					if(entry.GetOffset()<=0){
						continue;
					}
					Tile tile=Tile.CreateTile(this);
					tile.SetPosition(entry.GetObjectNumber(),entry.GetGeneration());
					tile.PrepareWrite();
					ObjectStore.Add(tile);
				}
				// For example, with 10 entries and i=5 this reports 5*50/10 = 25 percent.
				if(!ReportProgress(i*50/Xref.GetCount())){
					throw new PdfException(301,"Operation was interrupted by user.");
				}
			}
			// This runs after the direct entries are registered and before the object-stream
			// entries are, so it can only remove objects that already exist in the store.
			FixDuplicateObjects(reader);
			for(int j=0;j<count;j++){
				XrefEntry usedEntry=Xref.GetEntry(j);
				if(usedEntry.IsInObjectStream()){
					Tile usedTile=Tile.CreateTile(this);
					usedTile.SetPosition(usedEntry.GetObjectNumber(),usedEntry.GetGeneration());
					usedTile.PrepareWrite();
					ObjectStore.Add(usedTile);
				}
				// The second half is offset by 50. With 10 entries and j=4 this reports 50+4*50/10
				// = 70.
				if(!ReportProgress(50+j*50/Xref.GetCount())){
					throw new PdfException(301,"Operation was interrupted by user.");
				}
			}
			ReportProgress(100);
		}
		private System.Threading.Tasks.Task RepairDocumentAsync(LineReader reader)
		{
			PdfDocument.RepairDocumentState machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner=this;
			machine.Source=reader;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.RepairDocumentState>(ref machine);
			return machine.Builder.Task;
		}
		/// <summary>
		/// Only entries whose offset is shared with another entry are checked. The "number
		/// generation" header at that offset is parsed, and any entry whose numbers differ from
		/// that header has its object removed from ObjectStore.
		/// </summary>
		private void FixDuplicateObjects(LineReader reader)
		{
			System.Collections.Generic.IList<XrefEntry> candidates=new System.Collections.Generic.List<XrefEntry>();
			int count=Xref.GetCount();
			long offset,savedPosition,objectNumber,generation,lastOffset,lastObjectNumber,lastGeneration;
			for(int i=0;i<count;i++){
				XrefEntry entry=Xref.GetEntry(i);
				if(!entry.IsInObjectStream()){
					candidates.Add(entry);
				}
			}
			// After sorting by offset, entries that share an offset sit next to each other, so a
			// neighbour comparison is enough to find them.
			XrefTable.SortByOffset(candidates);
			offset=0;
			savedPosition=0;
			objectNumber=0;
			generation=0;
			// Starting at -1 means the first shared offset is always parsed, because no real
			// offset equals -1.
			lastOffset=-1;
			lastObjectNumber=0;
			lastGeneration=0;
			count=candidates.Count;
			for(int j=0;j<count;j++){
				XrefEntry current=candidates[j];
				offset=current.GetOffset();
				// Offsets of zero or at or beyond the end of the file are skipped without being
				// checked.
				if(offset>0&&offset<reader.GetLength()){
					PdfObject value=null;
					if(j>0&&offset==candidates[j-1].GetOffset()||j<count-1&&offset==candidates[j+1].GetOffset()){
						// Consecutive entries with the same offset reuse the cached header instead
						// of parsing it again. For example, three entries at offset 500 cause only
						// one parse.
						if(offset!=lastOffset){
							savedPosition=reader.GetPosition();
							reader.SetPosition(offset);
							value=ParseObject(reader);
							if(!PdfObject.IsType(value,11)||!((NumericField)value).IsValidNumber()){
								// A header that is not a valid number aborts the whole repair with
								// an exception; it does not skip the entry.
								throw new PdfException(1005,"Indirect object expected.");
							}
							objectNumber=((NumericField)value).AsInt();
							value=ParseObject(reader);
							if(!PdfObject.IsType(value,11)||!((NumericField)value).IsValidNumber()){
								throw new PdfException(1005,"Indirect object expected.");
							}
							generation=((NumericField)value).AsInt();
							// The caller's reader position is restored after the two header tokens
							// are read.
							reader.SetPosition(savedPosition);
							lastOffset=offset;
							lastObjectNumber=objectNumber;
							lastGeneration=generation;
						}
						else {
							objectNumber=lastObjectNumber;
							generation=lastGeneration;
						}
						int entryNumber=current.GetObjectNumber();
						int entryGeneration=current.GetGeneration();
						// If the file at offset 500 holds object 7 gen 0, an entry claiming 9 gen
						// 0 at 500 has object 9 removed, and the entry for 7 is kept.
						if(objectNumber!=entryNumber||generation!=entryGeneration){
							value=GetObject(entryNumber,entryGeneration);
							if(value!=null){
								ObjectStore.Remove(value);
							}
						}
					}
				}
			}
		}
		private System.Threading.Tasks.Task FixDuplicateObjectsAsync(LineReader reader)
		{
			PdfDocument.CrossRefLoadStateMachine machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner=this;
			machine.Source=reader;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.CrossRefLoadStateMachine>(ref machine);
			return machine.Builder.Task;
		}
		public PdfObject GetObject(int objectNumber,int generation)
		{
			return ObjectStore.GetReference(objectNumber,generation);
		}
		/// <summary>
		/// Starts the backward search at position with no lower bound. The result is the offset
		/// just past the last end-of-file marker found, or the reader length if none is found.
		/// </summary>
		public long FindStartXrefOffset(LineReader reader,long position)
		{
			return SearchBackwardForStartXref(reader,position,0);
		}
		public System.Threading.Tasks.Task<long> FindStartXrefOffsetAsync(LineReader reader,long position)
		{
			PdfDocument.FindStartXrefOffsetState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<long>.Create();
			machine.owner=this;
			machine.source=reader;
			machine.position=position;
			machine.state=-1;
			machine.builder.Start<PdfDocument.FindStartXrefOffsetState>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// Reads a window that ends at endPosition, then walks it line by line from the end. When
		/// the scan gets within 64 bytes of the window start, it slides the window backward, and it
		/// never reads below minOffset. The first line whose leading token is %%EOF, or one of the
		/// variants in EndsWithEofMarker, fixes the result.
		/// </summary>
		private long SearchBackwardForStartXref(LineReader reader,long endPosition,long minOffset)
		{
			// The window size comes from the total length of the reader, capped at 1024 bytes. A
			// length of zero is rejected at once.
			int remaining=(int)reader.GetLength();
			if(remaining==0){
				throw new PdfException(824,"The input document is empty.");
			}
			if(remaining>1024){
				remaining=1024;
			}
			// The window is clamped so it does not start before minOffset. For example, with
			// endPosition=300 and minOffset=100, only 200 bytes are read.
			if(endPosition-remaining<minOffset){
				remaining=(int)(endPosition-minOffset);
			}
			reader.SetPosition(endPosition-remaining);
			long blockStart=reader.GetPosition();
			long result=reader.GetLength();
			ByteBuffer2 line=new ByteBuffer2();
			int bufferSize=remaining;
			byte[] buffer=new byte[bufferSize];
			PdfUtil.ReadExactly(reader,bufferSize,buffer);
			// From here on, remaining is the index of the last byte in the buffer rather than a
			// byte count.
			remaining--;
			while(remaining>0){
				int lineEnd=remaining;
				int[] cursor=new int[]{remaining};
				// lineStart is the index just after the nearest line break at or before the
				// cursor, or -1 when none is found.
				int lineStart=FindPreviousEolMarker(buffer,cursor);
				// A line of two bytes or fewer, such as a trailing CRLF, is skipped by looking for
				// one more line break.
				if(lineEnd-lineStart<=2){
					lineStart=FindPreviousEolMarker(buffer,cursor);
				}
				remaining=cursor[0];
				// A line starting in the first 64 bytes may continue in earlier data, so the
				// window is moved back instead of the line being tested.
				if(lineStart<64&&blockStart>minOffset){
					// Near the start of the file, the search gives up and returns the reader
					// length.
					if(blockStart<=64){
						return result;
					}
					if(lineEnd>128){
						if(lineStart>=0){
							lineEnd=lineStart+2;
						}
						else {
							lineEnd=0;
						}
					}
					// The new window overlaps the old one by about lineEnd bytes, so a line cut at
					// the old boundary is read whole. The buffer keeps its original size.
					remaining=1023-lineEnd;
					if(blockStart<=remaining){
						remaining=(int)blockStart;
					}
					if(blockStart-remaining<minOffset){
						remaining=(int)(blockStart-minOffset);
					}
					blockStart-=remaining;
					reader.SetPosition(blockStart);
					PdfUtil.ReadExactly(reader,bufferSize,buffer);
					remaining=1023;
				}
				else {
					// With no line break before it, the line starts at the window's first byte.
					if(lineStart<0){
						lineStart=0;
					}
					// SkipToken moves past leading bytes that fail IsNotEscapeChar. SkipWhitespace
					// then extends over the run that passes it, and that run is the span compared
					// with the markers.
					lineStart=SkipToken(buffer,lineStart);
					int tokenLength=lineStart;
					tokenLength=SkipWhitespace(buffer,tokenLength);
					tokenLength-=lineStart;
					line.SetRange(buffer,lineStart,tokenLength);
					PdfUtil.FinishBuffer(line);
					if(line.EqualsString("%%EOF")||EndsWithEofMarker(line)){
						// The result points just past the matched marker. For example, with
						// blockStart=10000, lineStart=900 and a five-byte token, it is 10905.
						result=blockStart+lineStart+tokenLength;
						break;
					}
				}
			}
			return result;
		}
		private System.Threading.Tasks.Task<long> SearchBackwardForStartXrefAsync(LineReader reader,long endPosition,long minOffset)
		{
			PdfDocument.LongResultStateMachine machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<long>.Create();
			machine.owner=this;
			machine.stream=reader;
			machine.fileLength=endPosition;
			machine.minOffset=minOffset;
			machine.state=-1;
			machine.Builder.Start<PdfDocument.LongResultStateMachine>(ref machine);
			return machine.Builder.Task;
		}
		private int SkipWhitespace(byte[] data,int index)
		{
			for(;index<data.Length&&PdfUtil.IsNotEscapeChar(data[index]);index++){
			}
			return index;
		}
		private int SkipToken(byte[] data,int index)
		{
			for(;index<data.Length&&!PdfUtil.IsNotEscapeChar(data[index]);index++){
			}
			return index;
		}
		/// <summary>
		/// Walks the cursor backward to the nearest CR or LF and returns the index after it, or -1
		/// if none is found. When an LF is preceded by a CR (or, in strict mode, by another LF),
		/// the pair is consumed, and the cursor ends one byte before the break. Example: for
		/// "ab\r\ncd" with the cursor at 5, it returns 4 and leaves the cursor at 1.
		/// </summary>
		private int FindPreviousEolMarker(byte[] data,int[] cursor)
		{
			int result=-1;
			if(cursor[0]<0){
				return result;
			}
			while(cursor[0]>=0){
				if(data[cursor[0]]==13){
					result=cursor[0]+1;
					break;
				}
				if(data[cursor[0]]==10){
					result=cursor[0]+1;
					if(cursor[0]>0&&(data[cursor[0]-1]==13||(PdfUtil.IsStrictMode&&data[cursor[0]-1]==10))){
						cursor[0]--;
					}
					break;
				}
				cursor[0]--;
			}
			cursor[0]--;
			return result;
		}
		private int FindPreviousEol(byte[] data,int[] cursor)
		{
			return FindEolBackward(data,cursor,true,false);
		}
		private int FindPreviousEolOrSpace(byte[] data,int[] cursor)
		{
			return FindEolBackward(data,cursor,true,true);
		}
		/// <summary>
		/// Despite its name, this scans the cursor forward. It returns the index just before the
		/// first LF or CR, or before a space when acceptSpace is set, or -1 if no break is found. A
		/// CR followed by an LF is consumed as one break, and the cursor ends just past the break.
		/// Example: for "ab\r\ncd" from 0, it returns 1 and the cursor ends at 4.
		/// </summary>
		private int FindEolBackward(byte[] data,int[] cursor,bool acceptCarriageReturn,bool acceptSpace)
		{
			int result=-1;
			if(cursor[0]>=data.Length){
				return result;
			}
			while(cursor[0]<data.Length){
				if(data[cursor[0]]==10||(acceptSpace&&data[cursor[0]]==32)){
					result=cursor[0]-1;
					break;
				}
				if(acceptCarriageReturn&&data[cursor[0]]==13){
					result=cursor[0]-1;
					if(cursor[0]+1<data.Length&&data[cursor[0]+1]==10){
						cursor[0]++;
					}
					break;
				}
				cursor[0]++;
			}
			cursor[0]++;
			return result;
		}
		/// <summary>
		/// Finds object objectNumber inside object stream streamNumber (generation 0). The stream
		/// is decoded and parsed only while its decoded length is zero; after that, the cached
		/// entries are searched directly. Returns null when the holder is missing, is not of type
		/// 13, or does not contain the number.
		/// </summary>
		private PdfStream4 ResolveObjectInStream(int objectNumber,int streamNumber,int index)
		{
			Tile holder=ObjectStore.GetReference(streamNumber,0);
			PdfStream2 stream=null;
			PdfObject item=null;
			int i,count;
			if(holder!=null){
				PdfObject target=holder.GetTerminal();
				if(PdfObject.IsType(target,13)){
					stream=(PdfStream2)target;
				}
			}
			if(stream==null){
				return null;
			}
			if(stream.GetDecodedLength()==0){
				ConfigNode dictionary=stream.GetDictionary();
				if(dictionary==null){
					throw new PdfException(819,"Invalid object stream.");
				}
				// A stream whose dictionary has no Type of ObjStm is rejected with an exception.
				if(!dictionary.GetTextOr("Type","",true).Equals("ObjStm")){
					throw new PdfException(819,"Invalid object stream.");
				}
				int objectCount=dictionary.GetInt("N",0,true);
				int first=dictionary.GetInt("First",0,true);
				// Filter may be a name or an array; only the first array element is used to choose
				// between FlateDecode and raw data.
				string filter=dictionary.GetTextOr("Filter","",false);
				if(filter.Length==0){
					item=dictionary.FindValue("Filter");
					if(PdfObject.IsType(item,1)&&((PdfArray)item).Count2()>0){
						item=((PdfArray)item).GetItem(0);
					}
					if(PdfObject.IsType(item,9)){
						filter=((RoutePath)item).Path();
					}
				}
				byte[] data=stream.ExtractStreamContent();
				if(filter.Equals("FlateDecode")){
					data=PdfUtil.InflateBytes(data);
				}
				// Caching the decoded bytes makes the decoded length nonzero, so later calls skip
				// this whole block.
				stream.SetDecodedCache(data);
				// N and First are checked against the decoded length, so a huge N cannot allocate
				// arrays larger than the data.
				if(objectCount<0||objectCount>data.Length||first<0||first>data.Length){
					throw new PdfException(819,"Invalid object stream.");
				}
				LineReader dataReader=LineReader.FromBytes(data,0,data.Length);
				int[] numbers=new int[objectCount];
				int[] offsets=new int[objectCount];
				i=0;
				for(;i<objectCount;i++){
					item=ParseObject(dataReader);
					if(PdfObject.IsType(item,11)&&((NumericField)item).IsValidNumber()){
						numbers[i]=((NumericField)item).AsInt();
					}
					else {
						throw new PdfException(819,"Invalid object stream.");
					}
					item=ParseObject(dataReader);
					if(PdfObject.IsType(item,11)&&((NumericField)item).IsValidNumber()){
						offsets[i]=((NumericField)item).AsInt();
					}
					else {
						throw new PdfException(819,"Invalid object stream.");
					}
					// Member offsets are relative to First. For example, First=20 and offset 15
					// place the object at byte 35. The sum is taken in long so it cannot overflow
					// int.
					if(offsets[i]<0||(long)first+(long)offsets[i]>data.Length){
						throw new PdfException(819,"Invalid object stream.");
					}
				}
				i=0;
				for(;i<objectCount;i++){
					dataReader.SetPosition((long)first+(long)offsets[i]);
					item=ParseObject(dataReader);
					// Items of type 3 are skipped until a different object or null follows.
					while(PdfObject.IsType(item,3)){
						item=ParseObject(dataReader);
					}
					// DecryptionKey is appended to the item's encoded data unless that data
					// already contains it. Empty encoded data is replaced by the key.
					if(item!=null){
						byte[] encoded=item.GetEncodedData();
						if(item.GetEncodedLength()==0){
							item.SetEncodedData(DecryptionKey);
						}
						else if(PdfUtil.IndexOfBytes(DecryptionKey,encoded)<0){
							TextBuilder combined=new TextBuilder();
							combined.AppendBytes(item.GetEncodedData(),item.GetEncodedLength());
							combined.Append(DecryptionKey);
							item.SetEncodedData(combined.ToBytes());
						}
						// Each member becomes an entry whose Flags hold the containing stream
						// number and whose Offset holds its index inside that stream.
						PdfStream4 entry=PdfStream4.CreateStream(this);
						entry.SetIdentity(numbers[i],0);
						entry.Length=item;
						entry.IsWritten=true;
						entry.Flags=streamNumber;
						entry.Offset=i;
						item.SetParent(entry);
						stream.AddEntry(entry);
					}
				}
			}
			count=stream.GetEntryCount();
			i=0;
			for(;i<count;i++){
				if(stream.GetEntryObjectNumber(i)==objectNumber){
					return stream.GetEntry(i);
				}
			}
			return null;
		}
		private System.Threading.Tasks.Task<PdfStream4> ResolveObjectInStreamAsync(int objectNumber,int streamNumber,int index)
		{
			PdfDocument.ObjectStreamLoadState machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<PdfStream4>.Create();
			machine.Owner=this;
			machine.TargetObjectNumber=objectNumber;
			machine.StreamObjectNumber=streamNumber;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.ObjectStreamLoadState>(ref machine);
			return machine.Builder.Task;
		}
		private void ResetXref()
		{
			Xref.ClearEntries();
		}
		/// <summary>
		/// Decodes the stream, then reads rows of three big-endian fields whose byte widths come
		/// from W, for each (first, count) pair in Index. Type 0 rows become free entries, type 1
		/// rows become offset entries, and type 2 rows become object-stream entries. Any failure is
		/// rethrown as a single exception whose message starts with "Invalid cross-reference
		/// stream: ".
		/// </summary>
		private Marker ParseXrefStream(PdfStream2 stream)
		{
			int i;
			ConfigNode dictionary=stream.GetDictionary();
			if(dictionary==null){
				throw new PdfException(817,"Invalid cross-reference stream: Illegal stream dictionary.");
			}
			string filter=dictionary.GetTextOr("Filter","",false);
			byte[] data=SecurityProviderBase.EmptyBytes;
			// FlateDecode data is decoded with the dictionary passed along. Any other non-empty
			// filter is rejected.
			if(filter.Equals("FlateDecode")){
				data=PdfUtil.DecodeFlateStream(stream.ExtractStreamContent(),dictionary);
			}
			else {
				if(filter.Length>0){
					throw new PdfException(807,"Unsupported Encoding filter.");
				}
				data=stream.ExtractStreamContent();
			}
			Marker marker=Marker.Create(this);
			marker.SetHolder(dictionary);
			marker.SetFlagged(true);
			marker.SetSink(stream);
			try {
				int size=dictionary.GetInt("Size",0,true);
				PdfArray index=dictionary.GetQuad("Index",false);
				// A missing Index defaults to [0 Size], meaning one range that starts at object 0.
				// That default is written back into the dictionary.
				if(index==null){
					index=PdfArray.Create(this);
					PdfUtil.WriteIntegerObject(index,0);
					PdfUtil.WriteIntegerObject(index,size);
					dictionary.AddEntry("Index",index);
				}
				else {
					// Index must hold an even number of integers, forming (first, count) pairs.
					if(index.Count2()%2==1){
						throw new PdfException(817,"Invalid index in cross-reference stream.");
					}
					i=0;
					for(;i<index.Count2();i++){
						if(!PdfObject.IsType(index.GetItem(i),11)){
							throw new PdfException(817,"Invalid value in cross-reference stream.");
						}
					}
				}
				PdfArray widths=dictionary.GetQuad("W",true);
				if(widths.Count2()!=3){
					throw new PdfException(817,"Invalid W entry in a cross-reference stream.");
				}
				PdfObject typeField=widths.GetItem(0);
				PdfObject offsetField=widths.GetItem(1);
				PdfObject generationField=widths.GetItem(2);
				if(PdfObject.IsType(typeField,11)&&PdfObject.IsType(offsetField,11)&&PdfObject.IsType(generationField,11)){
					int typeWidth=((NumericField)typeField).AsInt();
					int offsetWidth=((NumericField)offsetField).AsInt();
					int generationWidth=((NumericField)generationField).AsInt();
					int[] cursor=new int[1];
					int rangeCount=index.Count2()>>1;
					i=0;
					for(;i<rangeCount;i++){
						int objectNumber=((NumericField)index.GetItem(i<<1)).AsInt();
						int entryCount=((NumericField)index.GetItem((i<<1)+1)).AsInt();
						for(int j=0;j<entryCount;j++){
							// With a type width of 0, every row defaults to type 1. Example: W=[1
							// 2 1], Index=[5 2] and bytes 01 00 10 00 02 00 07 03 give object 5 at
							// offset 16 gen 0, and object 6 in stream 7 at index 3.
							int type=ReadPackedInt(data,cursor,typeWidth,1);
							long offset=ReadPackedLong(data,cursor,offsetWidth,0);
							int generation=ReadPackedInt(data,cursor,generationWidth,0);
							if(type==0){
								Xref.InsertSorted(objectNumber,0,0,false,false);
							}
							else if(type==1){
								Xref.InsertSorted(objectNumber,generation,offset,false,false);
							}
							else if(type==2){
								// For type 2 rows, the middle field is the object stream number
								// and the last field is the index inside it.
								Xref.AddObjectStreamEntry(objectNumber,0,(int)offset,generation,false,false);
								IsValidated=true;
							}
							// Rows of any other type still use up their bytes and an object
							// number.
							objectNumber++;
						}
					}
				}
				else {
					throw new PdfException(817,"Invalid W entry in a cross-reference stream.");
				}
			}
			catch(System.Exception ex){
				string message="Invalid cross-reference stream: ";
				message+=PdfException.GetMessage(ex);
				throw new PdfException(ex,817,message);
			}
			return marker;
		}
		private System.Threading.Tasks.Task<Marker> ParseXrefStreamAsync(PdfStream2 stream)
		{
			PdfDocument.ObjectStreamDecodeState machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<Marker>.Create();
			machine.Owner=this;
			machine.ObjectStream=stream;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.ObjectStreamDecodeState>(ref machine);
			return machine.Builder.Task;
		}
		/// <summary>
		/// Reads width bytes big-endian and moves the cursor past them. Example: bytes 01 02 03
		/// with width 3 give 0x010203 = 66051. A width of 0 reads nothing and returns defaultValue.
		/// Widths outside 0 to 8, or data that is too short, throw.
		/// </summary>
		private long ReadPackedLong(byte[] data,int[] cursor,int width,long defaultValue)
		{
			if(data.Length-cursor[0]<width){
				throw new PdfException(817,"Invalid cross-reference stream data.");
			}
			if(width>8||width<0){
				throw new PdfException(806,"Unsupported field size.");
			}
			if(width==0){
				return defaultValue;
			}
			long result=0;
			for(;width>0;width--){
				result=(result<<8)|(data[cursor[0]]&0xff);
				cursor[0]++;
			}
			return result;
		}
		/// <summary>
		/// Works like ReadPackedLong but returns an int. Widths of 5 to 8 are read as long and
		/// rejected if the value is above int.MaxValue.
		/// </summary>
		private int ReadPackedInt(byte[] data,int[] cursor,int width,int defaultValue)
		{
			if(data.Length-cursor[0]<width){
				throw new PdfException(817,"Invalid cross-reference stream data.");
			}
			if(width>4&&width<=8){
				long wide=ReadPackedLong(data,cursor,width,defaultValue);
				if(wide>2147483647){
					throw new PdfException(806,"Unsupported field size.");
				}
				return (int)wide;
			}
			else if(width>4||width<0){
				throw new PdfException(806,"Unsupported field size.");
			}
			if(width==0){
				return defaultValue;
			}
			int result=0;
			for(;width>0;width--){
				result=(result<<8)|(data[cursor[0]]&0xff);
				cursor[0]++;
			}
			return result;
		}
		private System.Threading.Tasks.Task<int> SerializeEntriesAsync(ByteBuffer2 buffer,int count,System.Collections.Generic.IList<XrefEntry> entries,bool recovering)
		{
			PdfDocument.SerializeEntriesState machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder<int>.Create();
			machine.Owner=this;
			machine.Buffer=buffer;
			machine.Count=count;
			machine.Entries=entries;
			machine.Recovering=recovering;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.SerializeEntriesState>(ref machine);
			return machine.Builder.Task;
		}
		private System.Threading.Tasks.Task WriteBodyAsync(ByteBuffer2 output,long startOffset,System.Collections.Generic.IList<XrefEntry> entries,bool useXRefStream,bool omitStartXRef)
		{
			PdfDocument.WriteBodyState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.owner=this;
			machine.output=output;
			machine.startOffset=startOffset;
			machine.entries=entries;
			machine.useXRefStream=useXRefStream;
			machine.omitStartXRef=omitStartXRef;
			machine.state=-1;
			machine.builder.Start<PdfDocument.WriteBodyState>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// Writes one subsection that starts at object 0. Object 0 is a free row with generation
		/// 65535, and missing numbers are filled with free rows, so entries must be in ascending
		/// object-number order. Example: entries 1, 2 and 5 give the rows 0f, 1n, 2n, 3f, 4f, 5n
		/// under the header "0 6".
		/// </summary>
		private void WriteClassicXref(ByteBuffer2 output,System.Collections.Generic.IList<XrefEntry> entries)
		{
			int nextNumber=1;
			int i=0;
			int firstNumber=0;
			ByteBuffer2 rows=new ByteBuffer2();
			rows.AppendString("0000000000 65535 f\r\n");
			int rowCount=1;
			PaddingWriter writer=new PaddingWriter();
			for(;i<entries.Count;i++){
				XrefEntry entry=entries[i];
				while(nextNumber<entry.GetObjectNumber()){
					rows.AppendString("0000000000 65535 f\r\n");
					nextNumber++;
					rowCount++;
				}
				// The offset is narrowed to int before it is written.
				WriteXrefEntry(rows,(int)entry.GetOffset(),entry.GetGeneration(),'n',writer);
				nextNumber++;
				rowCount++;
			}
			// The header is written after all the rows so the count can include the filled gaps;
			// the rows are then copied in after it.
			output.AppendInt(firstNumber);
			output.WriteChar(' ');
			output.AppendInt(rowCount);
			output.AppendString("\r\n");
			output.WriteBytes(rows.ToByteArray());
		}
		/// <summary>
		/// Produces a 20-byte row: a 10-digit zero-padded offset, a 5-digit generation, the kind
		/// letter and CRLF. Example: offset 1234, generation 0 and 'n' give "0000001234 00000
		/// n\r\n".
		/// </summary>
		private void WriteXrefEntry(ByteBuffer2 output,int offset,int generation,char kind,PaddingWriter writer)
		{
			writer.ResetLength();
			writer.PadLeftNumber(offset,10,'0');
			output.AppendString(writer.ToText());
			output.WriteChar(' ');
			writer.ResetLength();
			writer.PadLeftNumber(generation,5,'0');
			output.AppendString(writer.ToText());
			output.WriteChar(' ');
			output.WriteChar(kind);
			output.AppendString("\r\n");
		}
		/// <summary>
		/// Writes entries start to end inclusive as one subsection. A range that begins at object 1
		/// is widened to start at 0 with a leading free row. Example: objects 1 to 3 give the
		/// header "0 4".
		/// </summary>
		private void WriteXrefSubsection(ByteBuffer2 output,System.Collections.Generic.IList<XrefEntry> entries,int start,int end)
		{
			XrefEntry entry=entries[start];
			PaddingWriter writer=new PaddingWriter();
			int firstNumber=entry.GetObjectNumber();
			int rowCount=end-start+1;
			if(firstNumber==1){
				firstNumber=0;
				rowCount++;
			}
			output.AppendInt(firstNumber);
			output.WriteChar(' ');
			output.AppendInt(rowCount);
			output.WriteBytes(SecurityProviderBase.CrLfBytes);
			if(firstNumber==0){
				output.AppendString("0000000000 65535 f\r\n");
			}
			for(int i=start;i<=end;i++){
				entry=entries[i];
				// Entries with offset 0 are written as free rows that keep their generation.
				if(entry.GetOffset()==0){
					WriteXrefEntry(output,0,entry.GetGeneration(),'f',writer);
				}
				else {
					WriteXrefEntry(output,(int)entry.GetOffset(),entry.GetGeneration(),'n',writer);
				}
			}
		}
		/// <summary>
		/// Returns true for every percent value, so callers always continue.
		/// </summary>
		private bool ReportProgress(int percent)
		{
			return true;
		}
		/// <summary>
		/// Matches only these three exact spellings, which the %%EOF search accepts as well as
		/// "%%EOF".
		/// </summary>
		public static bool EndsWithEofMarker(ByteBuffer2 line)
		{
			return line.EqualsString("%%EOFEO")||line.EqualsString("%%EO")||line.EqualsString("%%");
		}
		/// <summary>
		/// Advances while IsNotClosingAngle holds and stops at the end of input or on the first
		/// rejected byte, leaving the reader on it. Bytes are copied only when keepChars is set,
		/// and also filtered by IsRegularChar when checkExtra is set; skipped bytes are still
		/// consumed.
		/// </summary>
		private void CopyNumericRun(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			while(!reader.IsEndOfFile()){
				bool accepted=PdfUtil.IsNotClosingAngle(reader.CurrentByte);
				if(!accepted){
					break;
				}
				if(keepChars){
					if(checkExtra){
						accepted=PdfUtil.IsRegularChar(reader.CurrentByte);
					}
					if(accepted){
						output.AppendByte((byte)(reader.CurrentByte&0xff));
					}
				}
				reader.Advance();
			}
		}
		/// <summary>
		/// The machine's outputBuffer field receives the output argument.
		/// </summary>
		private System.Threading.Tasks.Task CopyWhitespaceRunAsync(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyWhitespaceRunState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.reader=reader;
			machine.keepChars=keepChars;
			machine.checkExtra=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyWhitespaceRunState>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// Same loop as CopyNumericRun, but the run continues while IsNotEscapeChar holds.
		/// </summary>
		private void CopyWhitespaceRun(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			while(!reader.IsEndOfFile()){
				bool accepted=PdfUtil.IsNotEscapeChar(reader.CurrentByte);
				if(!accepted){
					break;
				}
				if(keepChars){
					if(checkExtra){
						accepted=PdfUtil.IsRegularChar(reader.CurrentByte);
					}
					if(accepted){
						output.AppendByte((byte)(reader.CurrentByte&0xff));
					}
				}
				reader.Advance();
			}
		}
		private System.Threading.Tasks.Task CopyRegularCharactersAsync(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyRegularCharactersState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.reader=reader;
			machine.keepChars=keepChars;
			machine.checkExtra=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyRegularCharactersState>(ref machine);
			return machine.builder.Task;
		}
		private void CopyRegularCharacters(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			CopyCharacterRun(reader,keepChars,true,true,checkExtra,output);
		}
		private System.Threading.Tasks.Task CopyLineRemainderAsync(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyLineRemainderState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.owner=this;
			machine.reader=reader;
			machine.skipLeading=keepChars;
			machine.keepChars=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyLineRemainderState>(ref machine);
			return machine.builder.Task;
		}
		private void CopyLineRemainder(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			CopyCharacterRun(reader,keepChars,true,false,checkExtra,output);
		}
		private System.Threading.Tasks.Task CopyDelimitedRunAsync(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyDelimitedRunState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.owner=this;
			machine.reader=reader;
			machine.skipLeading=keepChars;
			machine.keepChars=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyDelimitedRunState>(ref machine);
			return machine.builder.Task;
		}
		private void CopyDelimitedRun(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			CopyCharacterRun(reader,keepChars,false,false,checkExtra,output);
		}
		private System.Threading.Tasks.Task CopyRegularRunAsync(LineReader reader,bool keepChars,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyRegularRunState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.owner=this;
			machine.reader=reader;
			machine.skipLeading=keepChars;
			machine.keepChars=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyRegularRunState>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// useFilterA and useFilterB choose the test: both set uses IsSeparatorChar, only B uses
		/// IsSpaceChar, and neither uses IsNonDelimiterChar. With only A set, no byte is accepted
		/// and the method returns without moving. In this file, CopyRegularCharacters,
		/// CopyLineRemainder and CopyDelimitedRun pass the three combinations that do run.
		/// </summary>
		private void CopyCharacterRun(LineReader reader,bool keepChars,bool useFilterB,bool useFilterA,bool checkExtra,ByteBuffer2 output)
		{
			while(!reader.IsEndOfFile()){
				bool accepted=false;
				if(useFilterA&&useFilterB){
					accepted=PdfUtil.IsSeparatorChar(reader.CurrentByte);
				}
				else if(useFilterB){
					accepted=PdfUtil.IsSpaceChar(reader.CurrentByte);
				}
				else if(!useFilterA&&!useFilterB){
					accepted=PdfUtil.IsNonDelimiterChar(reader.CurrentByte);
				}
				if(!accepted){
					break;
				}
				if(keepChars){
					if(checkExtra){
						accepted=PdfUtil.IsRegularChar(reader.CurrentByte);
					}
					if(accepted){
						output.AppendByte((byte)(reader.CurrentByte&0xff));
					}
				}
				reader.Advance();
			}
		}
		private System.Threading.Tasks.Task CopyCharacterRunAsync(LineReader reader,bool keepChars,bool useFilterB,bool useFilterA,bool checkExtra,ByteBuffer2 output)
		{
			PdfDocument.CopyCharacterRunState machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.reader=reader;
			machine.keepChars=keepChars;
			machine.useFilterB=useFilterB;
			machine.useFilterA=useFilterA;
			machine.checkExtra=checkExtra;
			machine.outputBuffer=output;
			machine.state=-1;
			machine.builder.Start<PdfDocument.CopyCharacterRunState>(ref machine);
			return machine.builder.Task;
		}
		/// <summary>
		/// Reads a parenthesised string, tracking nesting depth and backslash escapes, and copies
		/// the raw bytes, parentheses included. If a balanced read swallowed "&gt;&gt;" followed by
		/// "endobj", or the input ran out before the string closed, it rereads from the start. On
		/// that second pass, the string is cut at the first line break where a following object
		/// parses, and any missing ')' bytes are added.
		/// </summary>
		private void ReadLiteralString(LineReader reader,PdfDocument parser,ByteBuffer2 output)
		{
			int depth=0;
			long lineStart=reader.GetPosition();
			bool parseFailed=false;
			bool retrying=false;
			bool notEscaped,closed;
			ByteBuffer2 scratch=new ByteBuffer2();
			ByteBuffer2 text=new ByteBuffer2();
			while(true){
				notEscaped=true;
				closed=false;
				while(!reader.IsEndOfFile()&&!closed){
					if(notEscaped){
						// A backslash escapes the next byte, so an escaped parenthesis does not
						// change the depth.
						if(reader.CurrentByte==92){
							notEscaped=false;
						}
						else if(reader.CurrentByte==40){
							depth++;
						}
						else if(reader.CurrentByte==41){
							if(depth>1){
								depth--;
							}
							else {
								depth--;
								closed=true;
							}
						}
					}
					else {
						notEscaped=true;
					}
					// Only the second pass tests line breaks as possible string ends.
					if(retrying){
						if(reader.CurrentByte==10||reader.CurrentByte==13){
							lineStart=reader.GetPosition();
							CopyLineRemainder(reader,false,false,scratch);
							parseFailed=false;
							if(!reader.IsEndOfFile()){
								reader.SetPosition(reader.GetPosition()-1);
								try {
									// A null result or a PdfException both count as failure, and
									// the scan then continues past the break.
									if(parser.ParseObject(reader)==null){
										parseFailed=true;
									}
								}
								catch(PdfException){
									parseFailed=true;
								}
							}
							// The reader is sent back to the line break whether or not the parse
							// worked, so the trial parse uses up no input.
							reader.SetPosition(lineStart-1);
							reader.Advance();
							if(!parseFailed){
								closed=true;
								// The string is closed by adding one ')' per open level. Example:
								// depth 2 appends "))".
								for(;depth>0;depth--){
									text.WriteChar(')');
								}
								break;
							}
						}
					}
					text.WriteChar((char)(reader.CurrentByte&0xff));
					reader.Advance();
				}
				if(retrying){
					break;
				}
				// Example of a retry: "(a(b)\n/K 1 >>\nendobj ... )" stays at depth 1 after "b)",
				// so it reads on through ">>" and "endobj" to a later ')'. It is then reread and
				// cut at a line break.
				if(depth==0){
					int dictionaryEnd=text.IndexOf(">>");
					if(dictionaryEnd<0||text.IndexOfFrom("endobj",dictionaryEnd)<0){
						break;
					}
				}
				reader.SetPosition(lineStart-1);
				reader.Advance();
				text.ResetLength();
				depth=0;
				retrying=true;
			}
			// A pending escape, an unclosed string or leftover depth all fail. For example, input
			// that ends after "(abc" throws.
			if(!closed||!notEscaped||depth>0){
				throw new PdfException(1004,"Illegal string.");
			}
			output.Assign(text.ToByteArray());
		}
		private System.Threading.Tasks.Task ReadLiteralStringAsync(LineReader reader,PdfDocument parser,ByteBuffer2 output)
		{
			PdfDocument.ReadLiteralStringState machine=default;
			machine.Builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.Owner=this;
			machine.Reader=reader;
			machine.Source=parser;
			machine.Buffer=output;
			machine.State=-1;
			machine.Builder.Start<PdfDocument.ReadLiteralStringState>(ref machine);
			return machine.Builder.Task;
		}
		/// <summary>
		/// Fills target from the reader with ParseObjects using false as its flag. Any bytes left
		/// after that are stored as the target's encoded data, and the target is marked with
		/// SetAutoWrite.
		/// </summary>
		private void ParseIndirectBody(PdfDocument parser,LineReader reader,byte[] data,PdfArray target)
		{
			target.SetStreamData(data);
			parser.ParseObjects(reader,false,target);
			reader.Advance();
			if(!reader.IsEndOfFile()){
				ByteBuffer2 rest=new ByteBuffer2();
				CopyLineRemainder(reader,true,false,rest);
				target.SetEncodedData(rest.ToByteArray());
			}
			target.SetAutoWrite(true);
		}
		private System.Threading.Tasks.Task ParseIndirectBodyAsync(PdfDocument parser,LineReader reader,byte[] data,PdfArray target)
		{
			PdfDocument.ParseIndirectBodyState machine=default;
			machine.methodBuilder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			// The current instance goes into the machine's reader field and parser into its owner
			// field.
			machine.reader=this;
			machine.owner=parser;
			machine.scanner=reader;
			machine.buffer=data;
			machine.writer=target;
			machine.state=-1;
			machine.methodBuilder.Start<PdfDocument.ParseIndirectBodyState>(ref machine);
			return machine.methodBuilder.Task;
		}
		/// <summary>
		/// Same sequence as ParseIndirectBody, but with ParseObjects called with true and
		/// SetEnabled at the end. Existing encoded data is cleared before the leftover bytes
		/// replace it.
		/// </summary>
		private void ParseDictionaryBody(PdfDocument parser,LineReader reader,byte[] data,ConfigNode target)
		{
			target.SetStreamData(data);
			parser.ParseObjects(reader,true,target);
			reader.Advance();
			if(!reader.IsEndOfFile()){
				target.ClearEncodedData();
				ByteBuffer2 rest=new ByteBuffer2();
				CopyLineRemainder(reader,true,false,rest);
				target.SetEncodedData(rest.ToByteArray());
			}
			target.SetEnabled(true);
		}
		private System.Threading.Tasks.Task ParseDictionaryBodyAsync(PdfDocument parser,LineReader reader,byte[] data,ConfigNode target)
		{
			PdfDocument.DocumentSaver machine=default;
			machine.builder=System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
			machine.ownerParser=this;
			machine.documentParser=parser;
			machine.source=reader;
			machine.data=data;
			machine.writer=target;
			machine.state=-1;
			machine.builder.Start<PdfDocument.DocumentSaver>(ref machine);
			return machine.builder.Task;
		}
	}
}
