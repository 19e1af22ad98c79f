/*
 * Parses and builds MIME multipart bodies. A load call (file, bytes or seekable stream) sets an
 * action code, and RunAction hands it to ParseStream. ParseStream reads the main headers, then
 * walks the boundary-delimited parts. It records only each part's offsets and lengths in a
 * MimePart; it decodes nothing. ReadPart later reopens the source named by lastAction and decodes
 * one part's byte range. Writing goes through WriteMultipartTo, which builds headers and encodes
 * each part with WritePartData. mainPart.contentBytes serves several roles: the file name for file
 * actions, the input for byte loads and the result of TargetBytes.
 */
using System;
using App.CertificateStorage;

namespace PdfSigning2
{
	internal class MultipartBody : RecordingSession
	{
		/// <summary>
		/// Action codes passed to RunAction and kept in busyAction and lastAction; 0 means no
		/// action is running.
		/// </summary>
		protected internal const int SourceNone=0;
		protected internal const int SourceFile=1;
		protected internal const int SourceBytes=2;
		protected internal const int TargetFile=3;
		protected internal const int TargetBytes=4;
		protected internal const int SourceReset=5;
		protected internal const int SourceStream=6;
		protected internal const int TargetStream=7;

		/// <summary>
		/// These public codes have the same values as TargetFile, TargetBytes, SourceReset and
		/// SourceStream.
		/// </summary>
		public const int ActionWriteFile=3;
    
		public const int ActionWriteBytes=4;
    
		public const int ActionReset=5;
    
		public const int ActionLoadSeekable=6;
    
		public const int EncodingNone=0;
	
		public const int EncodingBase64=1;

		public const int EncodingQuotedPrintable=2;

		public const int EncodingUuencode=3;

		public const int EncodingBinary=4;

		public const int EncodingSevenBit=5;
	
		/// <summary>An invalid Part Index was provided (&lt; 0 or &gt; Part Count).</summary>
		public const int ErrorInvalidPartIndex=280;
    
		/// <summary>Unknown MIME Version.</summary>
		public const int ErrorUnknownMimeVersion=281;
    
		/// <summary>No MIME-boundary found.</summary>
		public const int ErrorNoBoundary=282;
    
		public const int ErrorBoundaryRead=283;
    
		/// <summary>Busy performing current action.</summary>
		public const int ErrorBusy=284;
    
		public const int ErrorWrite=286;
    
		public const int ErrorRead=287;
    
		public const int ErrorPartIndex=289;
    
		/// <summary>Cannot seek input stream.</summary>
		public const int ErrorSeekDisabled=290;

		/// <summary>
		/// Each action code is stored in busyAction and lastAction. RunAction and ReadPart switch
		/// on the Source and Target values.
		/// </summary>
		private const int MessageHeader=76;
		private const int CmsContentType=1;
		private const int CmsEncapsulatedContentType=2;
		private const int CmsDataPlainTotalLength=1;
		private const int CmsDataEncryptedTotalLength=2;

		/// <summary>
		/// Holds the Input, Output and format for one copy at a time; ReadPart and WritePartData
		/// fill it and set both streams back to null when done.
		/// </summary>
		private CopyContext copyContext;
		/// <summary>
		/// Action now running, or 0 when idle; RunAction sets it under SyncRoot and clears it in
		/// its finally block.
		/// </summary>
		private int busyAction;
		/// <summary>
		/// Last action run; ReadPart and GetBodyBytes use it to decide which source the stored part
		/// offsets refer to.
		/// </summary>
		private int lastAction;
		/// <summary>
		/// Put in front of the random text when BuildHeaders has to make up a boundary.
		/// </summary>
		private string boundaryPrefix="boundary";
		/// <summary>
		/// Cap on parts ParseStream collects; -1 removes the cap.
		/// </summary>
		private int maxParts=100;
		private bool dontQuoteBoundary;
		private bool includeHeaders;
		private bool allowBlankLine;
		/// <summary>
		/// Raw header bytes that ParseHeaders decodes; RunAction fills it for the main part and
		/// ParseStream refills it for each part.
		/// </summary>
		private byte[] headerBytes=PdfConstants.EmptyBytes;
		/// <summary>
		/// Copy of mainPart.contentBytes taken at load time (a file name or the data itself), so
		/// ReadPart can reopen the source after ClearParts has replaced mainPart.
		/// </summary>
		private byte[] sourceBytes=PdfConstants.EmptyBytes;
		private bool writeLeadingCrlf=true;
		private long totalLength;
		private int progressDone;
		/// <summary>
		/// Holds the top-level headers, the boundary and contentBytes; ClearParts and Initialize
		/// replace it.
		/// </summary>
		private MimePart mainPart;
		private string tempFilePath="";
		private ObjectList parts=new ObjectList();
		private StreamAdapter inputStream;
		private StreamAdapter outputStream;
		private bool dontFoldHeaders;
		private IAttachmentSink sink;
		private bool ignoreInvalidQp;
		private string alternateCharsetNames="";
		private bool requireVersionHeader;
		private bool autoJapaneseCharset;
		private bool allowMissingBoundary;
		private bool sanitizeFilename;

		public MultipartBody(object listener, object owner) : base(owner) 
		{
			// A listener that is not an IAttachmentSink is ignored, so header and progress events
			// go nowhere.
			if(listener is IAttachmentSink)
			{
				sink=((IAttachmentSink) listener);
			}
			Initialize();
		}

		/// <summary>
		/// Returns every option to its default and makes a fresh main part; alternateCharsetNames
		/// and sink keep their values.
		/// </summary>
		private void Initialize()
		{
			copyContext=new CopyContext(null, new object());
			busyAction=0;
			lastAction=0;
			boundaryPrefix="boundary";
			maxParts=100;
			dontQuoteBoundary=false;
			includeHeaders=false;
			allowBlankLine=false;
			headerBytes=PdfConstants.EmptyBytes;
			sourceBytes=PdfConstants.EmptyBytes;
			totalLength=0;
			progressDone=0;
			dontFoldHeaders=false;
			ignoreInvalidQp=false;
			writeLeadingCrlf=true;
			tempFilePath="";
			parts=new ObjectList();
			inputStream=null;
			outputStream=null;
			requireVersionHeader=false;
			autoJapaneseCharset=false;
			allowMissingBoundary=false;
			sanitizeFilename=false;
			mainPart=CreatePart();
		}

		/// <summary>Resets the component.</summary>
		public void Reset() {
			Initialize();
		}

		public void SetDontFoldHeaders(bool value) {
			dontFoldHeaders=value;
		}

		public bool GetDontFoldHeaders() {
			return dontFoldHeaders;
		}

		public bool GetAutoJapaneseCharset() {
			return autoJapaneseCharset;
		}

		public void SetAutoJapaneseCharset(bool value) {
			autoJapaneseCharset=value;
		}

		/// <summary>Allow missing boundary.</summary>
		/// <returns>Whether this property is set to true or false.</returns>
		public bool GetAllowMissingBoundary() {
			return allowMissingBoundary;
		}
		
		/// <summary>Allow missing boundary.</summary>
		public void SetAllowMissingBoundary(bool value) {
			allowMissingBoundary=value;
		}

		/// <summary>Sanitize file name.</summary>
		/// <returns>Whether this property is set to true or false.</returns>
		public bool GetSanitizeFilename() {
			return sanitizeFilename;
		}
		
		/// <summary>Sanitize file name.</summary>
		public void SetSanitizeFilename(bool value) {
			sanitizeFilename=value;
		}

		public void ClearParts() {
			parts.Clear();
			// Replacing mainPart also drops the main headers, boundary and contentBytes, so
			// callers must save anything they need first.
			mainPart=CreatePart();
		}

		public ObjectList GetHeaders() {
			return mainPart.GetHeaders();
		}

		public byte[] GetPartBytes(int index) {
			return GetPart(index).GetDecodedBytes();
		}

		public string GetPartFileName(int index) {
			return GetPartFileNameValue(index);
		}

		public void WritePartTo(int index, StreamAdapter output) {
			GetPart(index).WriteTo(output);
		}

		public string GetMainHeadersText() {
			return mainPart.GetHeadersText();
		}

		public void SetMainHeadersText(string value) {
			mainPart.SetHeadersFromText(value);
		}

		public bool GetDontQuoteBoundary() {
			return dontQuoteBoundary;
		}

		public void SetDontQuoteBoundary(bool value) {
			dontQuoteBoundary=value;
		}

		public bool GetAllowBlankLine() {
			return allowBlankLine;
		}

		public void SetAllowBlankLine(bool value) {
			allowBlankLine=value;
		}

		/// <summary>
		/// Returns the header block for a part, one CRLF-terminated line per header, without the
		/// blank separator line. For the main part it first makes sure a boundary, a content type
		/// (multipart/mixed) and a MIME-Version: 1.0 header exist. These are stored on the part,
		/// not just written.
		/// </summary>
		private string BuildHeaders(MimePart part)
		{
			if(part==mainPart && GetBoundary().Length==0)
			{
				// The boundary is boundaryPrefix followed by a text form of a random 32-bit
				// number.
				SetBoundary(boundaryPrefix+StringHelper.BytesAsText(StringHelper.EncodeAs(1,StringHelper.Int32ToBytes(CryptoProvider.NextRandomInt()))));
			}
			if(part==mainPart && (part.GetContentType().Equals("")))
			{
				part.SetContentType("multipart/mixed");
			}

			TextBuilder builder=new TextBuilder();

			ObjectList headers=part.GetHeaders();

			if(part==mainPart)
			{
				ObjectList mainHeaders=part.GetHeaders();
				if(!HeaderList.ContainsName(mainHeaders,"MIME-Version")) {
					// Inserted at position 0, so MIME-Version is written first; the header list
					// itself is changed.
					mainHeaders.InsertItemAt(new TextPair("MIME-Version","1.0"),0);
				}
			}

			for(int i=0;i<headers.Count;i++)
			{
				TextPair header=(TextPair) headers[i];

				string prefix=header.GetName()+": ";
				if(!dontFoldHeaders)
				{
					// Folds at 70 columns; with folding off, Int32.MaxValue keeps each header on
					// one line.
					builder.AppendStr(Encodings.FoldHeader(prefix,header.GetValue(),70));
				}
				else
				{
					builder.AppendStr(Encodings.FoldHeader(prefix,header.GetValue(),Int32.MaxValue));
				}
				builder.AppendStr(CrLfText);
			}

			return builder.GetText();
		}

		/// <summary>
		/// Parses headerBytes into the given part. The main part is reported to listeners with
		/// index -1. Any other part is reported with the index it takes when it is added right
		/// after this call.
		/// </summary>
		private void ParseHeaders(MimePart part)
		{
			// Header values are decoded before listeners see them, so OnHeaderParsed gets decoded
			// text.
			string headerText=Encodings.DecodeHeader(headerBytes);
			ObjectList headers=new ObjectList();
			HeaderList.ParseInto(headers,headerText);
			for(int i=0;i<headers.Count;i++)
			{
				TextPair header=(TextPair) headers[i];
				header.SetValue(Encodings.DecodeHeaderValue(header.GetValue()));
			}
			int partIndex;
			if(part==mainPart)
			{
				partIndex=-1;
			}
			else
			{
				partIndex=parts.Count;
			}
			for(int i=0;i<headers.Count;i++)
			{
				TextPair header=(TextPair) headers[i];
				OnHeaderParsed(partIndex,header.GetName(),StringHelper.GetBytes(header.GetValue()));
			}
			// ApplyHeaders runs only after every header has been reported.
			part.ApplyHeaders(headers,true,(part==mainPart));
			string description=part.GetDescription();
			// alternateCharsetNames holds ';'-separated "description:charset" entries matched
			// without regard to case. Example: "foo:utf-8;bar:iso-8859-1" with description "Bar"
			// matches the second entry. The charset passed on is RestFrom at description.Length+1,
			// just past the colon. If several entries match, the last one wins.
			if(alternateCharsetNames.Length>0 && description.Length>0 && alternateCharsetNames.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains(description.ToLower(System.Globalization.CultureInfo.InvariantCulture)+":"))
			{
				string[] names=StringHelper.SplitKeepEmpty(alternateCharsetNames,";",true);
				for(int i=0;i<names.Length;i++)
				{
					if(names[i].ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith(description.ToLower(System.Globalization.CultureInfo.InvariantCulture)+":",StringComparison.Ordinal))
					{
						part.SetCharset(StringHelper.RestFrom(names[i],description.Length+1));
					}
				}
			}
		}

		/// <remarks>A collection of body parts, each of which has headers and data.</remarks>
    	public ObjectList GetPartList() {
      		return parts;
    	} 

		public MimePart GetPart(int index) {
			// Valid indexes run from 0 to Count-1; anything else throws with code 202.
			if(index<0 || index>=parts.Count) {
				throw new EngineException(202,"MIMEPart index was outside the bounds of the array.");
			}
			return (MimePart) parts[index];
		}

		public string GetPartContentId(int index) {
			return GetPart(index).GetContentId();
		}
    
		public void SetPartContentId(int index, string value) {
			GetPart(index).SetContentId(value);
		}
    
		public string GetPartContentTypeValue(int index) {
			return GetPart(index).GetContentType();
		}
    
		public void SetPartContentTypeValue(int index, string value) {
			GetPart(index).SetContentType(value);
		}
    
		public string GetPartContentTypeParams(int index) {
			return GetPart(index).FormatContentTypeParameters();
		}

		public void SetPartContentTypeParams(int index, string value) {
			GetPart(index).SetContentTypeParameters(value);
		}
		
		public string GetPartContentDisposition(int index) {
			return GetPart(index).GetContentDisposition();
		}

		public void SetPartContentDisposition(int index, string value) {
			GetPart(index).SetContentDisposition(value);
		}

		public string GetPartDispositionParams(int index) {
			return GetPart(index).FormatDispositionParameters();
		}

		public void SetPartDispositionParams(int index, string value) {
			GetPart(index).SetDispositionParameters(value);
		}

		public int GetPartTransferEncoding(int index) {
			return GetPart(index).GetTransferEncodingIndex();
		}

		public void SetPartTransferEncoding(int index, int value) {
			GetPart(index).SetTransferEncodingIndex(value);
		}

		/// <summary>
		/// Decodes one part from the source of the last load action, using the range
		/// part.contentOffset..+encodedLength. A file load reopens the file named by sourceBytes,
		/// and a byte load rewraps sourceBytes. A stream load reuses inputStream and leaves it
		/// open. The decoded data goes to a new temp file, whose path is then set on the part, or
		/// into part.contentBytes.
		/// </summary>
		public void ReadPart(MimePart part, bool toTempFile)
		{
			StreamAdapter source=null;
			int startPosition=0;

			try
			{
				bool closeSource=true;

				// Any other lastAction leaves source null.
				switch(lastAction)
				{
					case SourceFile:
						try
						{
							string fileName;
							if(Encodings.GetCharset().Length>0)
							{
								fileName=StringHelper.DecodeString(sourceBytes,Encodings.GetCharset());
							}
							else
							{
								fileName=StringHelper.ToLatin1Text(sourceBytes);
							}
							source=StreamAdapter.FromStream(new StreamWrapper(StreamAdapter.ToSystemStream(new FileSource(fileName))));
						}
						catch(System.IO.IOException)
						{
							throw new EngineException(ErrorCannotOpenFile, "Could not open file \""+StringHelper.ToLatin1Text(mainPart.contentBytes)+"\".");
						}
						break;
					case SourceBytes:
						source=new ByteArrayStream(sourceBytes);
						break;
					case SourceStream:
						source=inputStream;
						try
						{
							// Available() before reading is kept so the finally block can put the
							// caller's stream back where it was.
							startPosition=inputStream.Available();
						}
						catch(System.IO.IOException) {}
						closeSource=false;
						break;
				}

				copyContext.Input=new LimitedStream(source,part.contentOffset,part.encodedLength,closeSource);

				TempFile tempFile=null;
				if(toTempFile)
				{
					try
					{
						tempFile=TempFile.CreateInDirectory(tempFilePath);
						copyContext.Output=StreamAdapter.FromStream(new FileWriteStream(StreamAdapter.ToSystemStream(new FileHandleStream(tempFile))));
					}
					catch(System.IO.IOException)
					{
						throw new EngineException(ErrorCannotOpenFile, "Could not create temporary file.");
					}
				}
				else
				{
					copyContext.Output=new MemoryBuffer();
				}

				try
				{
					switch(part.GetTransferEncodingIndex())
					{
						case MimePart.QuotedPrintable:
							copyContext.SetFormat(CopyContext.FormatQuotedPrintable);
							copyContext.SetIgnoreInvalidQuotedPrintable(ignoreInvalidQp);
							copyContext.DecodeStream();
							break;
						case MimePart.Base64:
							copyContext.SetFormat(CopyContext.FormatBase64);
							copyContext.DecodeStream();
							break;
						case MimePart.UUEncode:
							// An empty UUEncoded part is skipped, so its output stays empty.
							if(part.encodedLength>0)
							{
								copyContext.SetFormat(CopyContext.FormatUUEncode);
								copyContext.DecodeStream();
							}
							break;
						// Other encodings (7bit, 8bit, binary) are copied unchanged in 64 KB
						// chunks.
						default: 
							int count;
							byte[] buffer=new byte[65536];
							while((count=copyContext.Input.Read(buffer))>0) 
							{
								copyContext.Output.Write(buffer,0,count);
							}
							break;
					}
				}
				catch(System.IO.IOException)
				{
					throw new EngineException(WriteErrorCode, "Could not write to file.");
				}

				if(toTempFile)
				{
					part.SetSourceFilePath(tempFile.GetAbsolutePath());
				}
				else
				{
					part.contentBytes=((MemoryBuffer) copyContext.Output).ToArray();
				}
			}
			finally
			{
				// The caller's input stream is not closed; every other source is closed through
				// the limited stream wrapping it.
				if(copyContext.Input!=null && SourceStream!=lastAction)
				{
					try
					{
						copyContext.Input.Close();
					}
					catch(System.IO.IOException) {}
				}
				if(copyContext.Output!=null)
				{
					try
					{
						copyContext.Output.Close();
					}
					catch(System.IO.IOException) {}
				}
				if(SourceStream==lastAction && inputStream!=null)
				{
					try
					{
						// Seeks by the change in Available(); after n bytes were read this is -n,
						// which moves the stream back to its start point.
						inputStream.Seek(inputStream.Available()-startPosition);
					}
					catch(System.IO.IOException) {}
				}

				copyContext.Input=null;
				copyContext.Output=null;
			}
		}

		public string GetPartFileNameValue(int index) {
			return GetPart(index).GetSourceFilePath();
		}

		public void SetPartFileName(int index, string value) {
			GetPart(index).SetSourceFilePath(value);
		}

		/// <summary>
		/// Returns the part's still-encoded bytes, sliced from mainPart.contentBytes at the stored
		/// offset and length.
		/// </summary>
		public byte[] GetPartBodyBytes(int index) {
			MimePart part=GetPart(index);
			return StringHelper.SliceBytes(mainPart.contentBytes,(int) part.contentOffset,(int) part.encodedLength);
		}

		public byte[] GetPartRawBytes(int index) {
			return GetPart(index).GetBytes();
		}

		public void SetPartRawBytes(int index, byte[] value) {
			GetPart(index).SetContentBytes(value);
		}

		public string GetPartOriginalFileName(int index) {
			return GetPart(index).GetFileName();
		}

		public void SetPartOriginalFileName(int index, string value) {
			GetPart(index).SetFileName(value);
		}

		public string GetPartName(int index) {
			return GetPart(index).GetName();
		}

		public void SetPartName(int index, string value) {
			GetPart(index).SetName(value);
		}

		public string GetPartHeadersText(int index) {
			return GetPart(index).GetHeadersText();
		}

		public void SetPartHeadersText(int index, string value) {
			GetPart(index).SetHeadersFromText(value);
		}

		public int GetPartSize(int index) {
			return GetPart(index).GetContentLength();
		}

		/// <remarks>Returns the number of parts in the Parts collection.</remarks>
		public int GetPartCount() {
			return parts.Count;
		}

		public void RemovePart(int index) {
			if((index<0) && (index>=maxParts)) {
				throw new EngineException(ErrorInvalidPartIndex,"Invalid PartIdx index.");
			}
			parts.SetSize(index);
		}

		/// <summary>
		/// Splits the data into parts by recording offsets. A BoundaryStream first stops at the
		/// header terminator. When headerBytes is empty, the main headers come from the stream.
		/// Otherwise the caller's header text is used, and the body starts at position 0.
		/// </summary>
		internal void ParseStream(StreamAdapter input, long length)
		{
			// Progress for parsing covers 0 to 100 percent.
			BoundaryStream reader=new BoundaryStream(new ProgressStream(input,length,0,100,this,SyncRoot),PdfConstants.HeaderTerminator);

			if(headerBytes.Length==0)
			{
				ByteBuffer2 buffer=new ByteBuffer2();
				buffer.AppendBytes(reader.ReadAllBytes());
				// A CRLF is appended so the last header line ends like the others.
				buffer.AppendAll(PdfConstants.CrLf);
				headerBytes=buffer.ToArray();
			}

			ParseHeaders(mainPart);

			if(requireVersionHeader) {
				ObjectList headers=mainPart.GetHeaders();
				string version="";
				for(int i=0;i<headers.Count;i++) {
					TextPair header=(TextPair) headers[i];
					if(header.MatchesName("MIME-Version")) {
						version=header.GetValue();
						// Parenthesised comments are removed before the check, so "1.0 (note)"
						// passes as "1.0".
						version=RegexPattern.ReplacePattern(version,@"(\([^\)]*\))","").Trim();
						break;
					}
				}

				if(!version.Equals("1.0")) {
					throw new EngineException(ErrorUnknownMimeVersion, "Unknown MIME Version.");
				}
			}

			mainPart.contentOffset=reader.GetPosition();
			mainPart.partOffset=reader.GetPosition();

			// Without a boundary, the rest of the data is one part: mainPart itself is added to
			// parts.
			if(GetBoundary().Length==0)
			{
				mainPart.encodedLength=length-mainPart.contentOffset;
				mainPart.partLength=length-mainPart.partOffset;
				parts.Add(mainPart);
			}
			else
			{
				reader.SetStrictBoundary(true);
				
				reader.ChangeBoundary(StringHelper.GetBytes("--"+GetBoundary()));
				// Reads the preamble up to the first "--boundary".
				reader.ReadString(Encodings);

				// Preamble length is the position after the delimiter minus its start and the
				// delimiter length. Example: boundary "abc", preamble "xyz" at 0, so position 8
				// gives 8-0-5=3.
				mainPart.encodedLength=reader.GetPosition()-mainPart.contentOffset-(GetBoundary().Length+2);

				string delimiter="--"+GetBoundary();
				// The extra 2 bytes are the CRLF before each delimiter, which belongs to the
				// delimiter and not to the part data.
				int delimiterLength=(delimiter.Length+2);
				
				// When maxParts is reached, the loop stops without looking for the closing
				// delimiter.
				while((maxParts==-1) || (parts.Count<maxParts))
				{
					reader.SetStrictBoundary(false);
					reader.ChangeBoundary(PdfConstants.HeaderTerminator);

					long partStart=reader.GetPosition();
					// Reads what follows a delimiter up to the blank line: either "--" for the
					// closing delimiter or a CRLF and the part headers.
					byte[] partHeader=reader.ReadAllBytes();

					// With AllowBlankLine, an empty header block means a blank line came first.
					// The next block is read, and a CRLF is added in front when needed so the
					// checks below treat it as headers.
					if(partHeader.Length==0 && GetAllowBlankLine()) 
					{
						partHeader=reader.ReadAllBytes();
						if(partHeader.Length != 0 && !ByteBuffer2.StartsWith(partHeader,StringHelper.GetBytes("--")) && !ByteBuffer2.StartsWith(partHeader,PdfConstants.CrLf)) {
							ByteBuffer2 prefixed=new ByteBuffer2(PdfConstants.CrLf);
							prefixed.AppendAll(partHeader);
							partHeader=prefixed.ToArray();
						}
					}

					if(ByteBuffer2.StartsWith(partHeader,StringHelper.GetBytes("--")))
					{
						break;
					}

					MimePart part=CreateNewPart();
					// The CRLF that ends the delimiter line is removed, and partStart moves past
					// it, so partOffset points at the headers. A block without that CRLF is
					// treated as having no headers.
					if(ByteBuffer2.StartsWith(partHeader,PdfConstants.CrLf))
					{
						ByteBuffer2 trimmed=new ByteBuffer2();
						trimmed.Append(partHeader,2,partHeader.Length-2);
						trimmed.AppendAll(PdfConstants.CrLf);

						partStart+=2;

						headerBytes=trimmed.ToArray();
					}
					else
					{
						headerBytes=PdfConstants.EmptyBytes;
					}

					ParseHeaders(part);
					
					part.partOffset=partStart;
					part.contentOffset=reader.GetPosition();
					
					reader.SetStrictBoundary(true);
					reader.ChangeBoundary(StringHelper.GetBytes(delimiter));
					
					// If no further delimiter is found, the part can run to the end of the data
					// only when AllowMissingBoundary is set; otherwise error 282 is thrown.
					if(!reader.ReadToBoundary())
					{
						if(GetAllowMissingBoundary()) {
							part.encodedLength=reader.GetPosition()-part.contentOffset;
							part.partLength=reader.GetPosition()-part.partOffset;
							AddPart(part);
							break;
						}
						else {
							throw new EngineException(ErrorNoBoundary,"No MIME-boundary found.");
						}
					}

					// Example: delimiter "--abc" gives delimiterLength 7, so CRLF plus "--abc" is
					// left out of both lengths.
					part.encodedLength=reader.GetPosition()-part.contentOffset-delimiterLength;
					part.partLength=reader.GetPosition()-part.partOffset-delimiterLength;

					AddPart(part);
				}
			}

			// For stream loads the input is seeked back by everything read, so the caller's stream
			// position does not change.
			if(busyAction==SourceStream)
			{
				try
				{
					input.Seek(-(reader.GetTotalRead()));
				}
				catch(System.IO.IOException ex)
				{
					throw new EngineException(ex);
				}
			}
		}

		/// <summary>Checks whether the component is busy.</summary>
		/// <returns>True if no action is in progress, false otherwise.</returns>
		public bool IsIdle() {
			return (busyAction==0);
		}

		public void StartAction(int action) {
			RunAction(action);
		}

		/// <summary>
		/// Runs one action at a time. A second call while busyAction is set throws ErrorBusy (284).
		/// Load actions rebuild the part list; target actions write the multipart body. Source and
		/// output streams are closed at the end, except a caller's input stream. lastAction is
		/// recorded even when the action fails.
		/// </summary>
		private void RunAction(int action)
		{
			lock(SyncRoot)
			{
				if(busyAction!=0)
				{
					throw new EngineException(ErrorBusy, "Busy performing current action.");
				}
				busyAction=action;
			}

			StreamAdapter source=null;
			StreamAdapter output=null;

			try
			{
				switch(action)
				{
					case SourceFile:
						// contentBytes is saved before ClearParts replaces mainPart, then copied
						// into the new main part. Main header text set before loading becomes
						// headerBytes; if it is empty, ParseStream reads the headers from the
						// file.
						sourceBytes=mainPart.contentBytes;

						string fileName;
						if(Encodings.GetCharset().Length>0)
						{
							headerBytes=StringHelper.EncodeString(GetMainHeadersText(),Encodings.GetCharset());
							fileName=StringHelper.DecodeString(sourceBytes, Encodings.GetCharset());
						}
						else
						{
							headerBytes=StringHelper.GetBytes(GetMainHeadersText());
							fileName=StringHelper.ToLatin1Text(sourceBytes);
						}
						source=StreamAdapter.FromStream(new StreamWrapper(StreamAdapter.ToSystemStream(new FileSource(fileName))));
						
						ClearParts();

						mainPart.contentBytes=sourceBytes;
						// The parse length is the file size.
						ParseStream(source, new TempFile(fileName).FileSize);
						
						break;
					case SourceBytes:

						sourceBytes=mainPart.contentBytes;
						if(Encodings.GetCharset().Length>0)
						{
							headerBytes=StringHelper.EncodeString(GetMainHeadersText(),Encodings.GetCharset());
						}
						else
						{
							headerBytes=StringHelper.GetBytes(GetMainHeadersText());
						}
						source=new ByteArrayStream(mainPart.contentBytes);
						
						ClearParts();

						mainPart.contentBytes=sourceBytes;
						ParseStream(source,sourceBytes.Length);

						break;
					case SourceStream:
						sourceBytes=mainPart.contentBytes;
						if(Encodings.GetCharset().Length>0)
						{
							headerBytes=StringHelper.EncodeString(GetMainHeadersText(),Encodings.GetCharset());
						}
						else
						{
							headerBytes=StringHelper.GetBytes(GetMainHeadersText());
						}
						source=inputStream; 

						ClearParts();
						
						mainPart.contentBytes=sourceBytes;
						// The parse length is the stream's Available() count at the start.
						ParseStream(source,source.Available());

						break;
					case TargetFile:
						// The target file name is the Latin-1 text of mainPart.contentBytes.
						output=StreamAdapter.FromStream(new FileWriteStream(StreamAdapter.ToSystemStream(new FileHandleStream(StringHelper.ToLatin1Text(mainPart.contentBytes)))));
						WriteMultipartTo(output);

						break;
					case TargetBytes:
						output=new MemoryBuffer();
						WriteMultipartTo(output);

						// The built body replaces mainPart.contentBytes, where the caller reads it
						// back.
						mainPart.contentBytes=((MemoryBuffer) output).ToArray();

						break;
					case TargetStream:
						// The finally block also closes this caller-supplied stream once writing
						// ends.
						output=outputStream;
						WriteMultipartTo(output);

						break;
					case SourceReset:
						ClearParts();

						break;
				}
			}
			catch(System.IO.IOException)
			{
				throw new EngineException(ErrorCannotOpenFile, "Could not open file.");
			}
			finally
			{
				if(source!=null && SourceStream!=action)
				{
					try
					{
						source.Close();
					}
					catch(System.IO.IOException) {}
				}
				if(output!=null)
				{
					try
					{
						output.Close();
					}
					catch(System.IO.IOException) {}
				}

				source=null;
				output=null;
				lastAction=action;
				busyAction=0;
			}
		}

		private void WritePart(StreamAdapter output, int index)
		{
			WritePartData(output,GetPart(index));
		}

		/// <summary>
		/// Encodes one part onto output. The data comes from the part's content stream if set,
		/// otherwise its file path, otherwise contentBytes. The input is closed afterwards, but
		/// output is not.
		/// </summary>
		private void WritePartData(StreamAdapter output, MimePart part)
		{
			try
			{
				StreamAdapter source;
				if(part.GetContentStream()!=null) 
				{
					source=part.GetContentStream();
				}
				else 
				{
					if(!StringHelper.IsNullOrEmptyText(part.GetSourceFilePath()))
					{
						try
						{
							source=StreamAdapter.FromStream(new StreamWrapper(StreamAdapter.ToSystemStream(new FileSource(part.GetSourceFilePath()))));
						}
						catch(System.IO.IOException)
						{
							throw new EngineException(4,"Could not open file \""+part.GetSourceFilePath()+"\" for read.");
						}
					}
					else
					{
						source=new ByteArrayStream(part.contentBytes);
					}
				}

				int length=part.GetContentLength();
				// This part's share of the progress scale is length*100/totalLength. Example:
				// sizes 300 and 700 give totalLength 1001, so the shares are 29 and 69.
				int share=(int) (((long) length*100)/totalLength);
				copyContext.Input=new ProgressStream(source,length,progressDone,progressDone+share,this,SyncRoot);
				copyContext.Output=output;
				progressDone+=share;
				
				try
				{
					switch(part.GetTransferEncodingIndex())
					{
						case MimePart.QuotedPrintable:
							copyContext.SetFormat(CopyContext.FormatQuotedPrintable);
							copyContext.EncodeStream();
							break;
						// Base64 output is wrapped at 76-character lines.
						case MimePart.Base64:
							copyContext.SetFormat(CopyContext.FormatBase64);
							copyContext.SetLineLength(76);
							copyContext.EncodeStream();
							break;
						// UUEncode and all other encodings are copied as is in 20000-byte chunks.
						default: 
							int count;
							byte[] buffer=new byte[20000];
							while((count=copyContext.Input.Read(buffer))>0) 
							{
								copyContext.Output.Write(buffer,0,count);
							}
							break;
					}
				}
				catch(System.IO.IOException)
				{
					throw new EngineException(WriteErrorCode, "Could not write to file.");
				}
			}
			finally
			{
				if(copyContext.Input!=null)
				{
					try
					{
						copyContext.Input.Close();
					}
					catch(System.IO.IOException) {}
				}
	
				copyContext.Input=null;
				copyContext.Output=null;
			}
		}

		internal void SetWriteLeadingCrlf(bool value)
		{
			writeLeadingCrlf=value;
		}

		private static void WriteBytes(StreamAdapter output, byte[] data)
		{
			WriteBytesRange(output,data,0,data.Length);
		}

		private static void WriteBytesRange(StreamAdapter output, byte[] data, int offset, int length)
		{
			try
			{
				output.Write(data,offset,length);
			}
			catch(Exception ex)
			{
				throw new EngineException(ex, WriteErrorCode, "Could not write to file.");
			}
		}

		/// <summary>
		/// Writes, in order: main headers if includeHeaders is set, a CRLF if writeLeadingCrlf is
		/// set, then "--boundary". Each part follows as CRLF, headers, CRLF, data, CRLF,
		/// "--boundary", and the body ends with "--\r\n". With no parts, only the optional headers
		/// are written.
		/// </summary>
		private void WriteMultipartTo(StreamAdapter output)
		{
			// Called even when headers are not written, because it creates the boundary that
			// GetBoundary reads below.
			string mainHeaders=BuildHeaders(mainPart);

			if(includeHeaders)
			{
				WriteBytes(output,StringHelper.GetBytes(mainHeaders));
			}

			if(parts.Count>0)
			{
				if(writeLeadingCrlf)
				{
					WriteBytes(output,PdfConstants.CrLf); 
				}
				byte[] delimiter=StringHelper.GetBytes("--"+GetBoundary());
				WriteBytes(output,delimiter);

				progressDone=0;
				// Starts at 1 so the share division in WritePartData never divides by zero.
				totalLength=1;
				for(int i=0;i<parts.Count;i++)
				{
					totalLength+=GetPartSize(i);
				}

				for(int i=0;i<parts.Count;i++)
				{
					MimePart part=GetPart(i);

					WriteBytes(output,PdfConstants.CrLf); 
					WriteBytes(output,StringHelper.GetBytes(BuildHeaders(part)));
					WriteBytes(output,PdfConstants.CrLf); 
					WritePart(output,i);
					WriteBytes(output,PdfConstants.CrLf); 
					WriteBytes(output,delimiter); 
				}

				WriteBytes(output,StringHelper.GetBytes("--\r\n"));
			}
		}

		protected internal virtual MimePart CreatePart() {
			return new MimePart(false, this);
		}

		/// <summary>
		/// Index -1 means the main part; otherwise the index the part is about to get.
		/// </summary>
		public virtual void OnHeaderParsed(int index, string name, byte[] value)
		{
			if(sink!=null)
			{
				sink.SetAttachmentData(index,name,value);
			}
		}

		/// <remarks>Reports the progress of an operation.</remarks>
		public virtual void OnProgress(int percent) {
			if(sink!=null)
			{
				sink.SetAttachmentIndex(percent);
			}
		}

		/// <summary>
		/// Handles named settings either as reads, which return the current value as text, or as
		/// writes, which return "". BodyOffset, PartsOffset and PartsLength can only be read.
		/// FoldHeaders is the inverse of DontFoldHeaders. Names not handled here go to the base
		/// class.
		/// </summary>
		protected internal override string ProcessOption(SettingsReader setting)
		{
			if(setting.IsSetting("TempFilePath"))
			{
				if(setting.IsReadRequest()) {
					return GetTempFilePath();
				}
				else
				{
					SetTempFilePath(setting.GetValueText());
					return "";
				}
			}
			else if(setting.IsSetting("MaxParts"))
			{
				if(setting.IsReadRequest()) {
					return GetMaxParts().ToString();
				}
				else {
					SetMaxParts(setting.GetInteger());
					return "";
				}
			}
			else if(setting.IsSetting("IncludeHeaders"))
			{
				if(setting.IsReadRequest()) {
					return includeHeaders.ToString();
				}
				else {
					includeHeaders=setting.GetBoolean();
					return "";
				}
			}
			else if(setting.IsSetting("RequireVersionHeader"))
			{
				if(setting.IsReadRequest()) {
					return requireVersionHeader.ToString();
				}
				else {
					requireVersionHeader=setting.GetBoolean();
					return "";
				}
			}
			else if(setting.IsSetting("DontFoldHeaders"))
			{
				if(setting.IsReadRequest()) {
					return GetDontFoldHeaders().ToString();
				}
				else {
					SetDontFoldHeaders(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("FoldHeaders"))
			{
				if(setting.IsReadRequest()) {
					return (!GetDontFoldHeaders()).ToString();
				}
				else {
					SetDontFoldHeaders(!setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("DontQuoteBoundary"))
			{
				if(setting.IsReadRequest()) {
					return GetDontQuoteBoundary().ToString();
				}
				else {
					SetDontQuoteBoundary(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("AllowBlankLineBeforeHeaders"))
			{
				if(setting.IsReadRequest()) {
					return GetAllowBlankLine().ToString();
				}
				else {
					SetAllowBlankLine(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("IgnoreInvalidQPEncoding"))
			{
				if(setting.IsReadRequest()) {
					return ignoreInvalidQp.ToString();
				}
				else {
					ignoreInvalidQp=setting.GetBoolean();
					return "";
				}
			}
			else if(setting.IsSetting("AutoJapaneseCharset"))
			{
				if(setting.IsReadRequest()) {
					return GetAutoJapaneseCharset().ToString();
				}
				else {
					SetAutoJapaneseCharset(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("AllowMissingBoundary"))
			{
				if(setting.IsReadRequest()) {
					return GetAllowMissingBoundary().ToString();
				}
				else {
					SetAllowMissingBoundary(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("SanitizeFilename"))
			{
				if(setting.IsReadRequest()) {
					return GetSanitizeFilename().ToString();
				}
				else {
					SetSanitizeFilename(setting.GetBoolean());
					return "";
				}
			}
			else if(setting.IsSetting("AlternateCharsetNames"))
			{
				if(setting.IsReadRequest()) {
					return alternateCharsetNames;
				}
				else
				{
					alternateCharsetNames=setting.GetSettingValue();
					return "";
				}
			}
			else if(setting.IsSetting("BodyOffset") && setting.IsReadRequest())
			{
				if(mainPart==null) {
					return "";
				}
				
				return mainPart.contentOffset.ToString();
			}
			else if(setting.IsSetting("PartsOffset") && setting.IsReadRequest())
			{
				// The subscript picks the part, and GetPart throws for an index out of range.
				MimePart part=GetPart(setting.GetSubscriptIndex());
				if(part==null) {
					return "";
				}
				
				return part.partOffset.ToString();
			}
			else if(setting.IsSetting("PartsLength") && setting.IsReadRequest())
			{
				MimePart part=GetPart(setting.GetSubscriptIndex());
				if(part==null) {
					return "";
				}
				
				return part.partLength.ToString();
			}
			else
			{
				return base.ProcessOption(setting);
			}
		}

		/// <remarks>
		/// Adds a complete body part to the Parts collection.
		/// </remarks>
		public virtual void AddPart(MimePart part)
		{
			 parts.Add(part);
		}

		/// <summary>Maximum number of parts.</summary>
		public void SetMaxParts(int value) {
			maxParts=value;

			// Lowering the limit below the current count calls parts.SetSize with the new limit. A
			// value of -1 lifts the limit and leaves the list as it is.
			if(parts.Count>value && value!=-1) {
				parts.SetSize(value);
			}
		}

		/// <summary>Maximum number of parts.</summary>
		public int GetMaxParts() {
			return maxParts;
		}

		/// <summary>The path used for temporary files.</summary>
		public void SetTempFilePath(string path) {
			// The path is trimmed; ReadPart creates temp files in this directory.
			tempFilePath=StringHelper.TrimOrEmpty(path);
		}

		/// <summary>The path used for temporary files.</summary>
		public string GetTempFilePath() {
			return tempFilePath;
		}

		internal void SetBoundaryPrefix(string prefix) {
			boundaryPrefix=prefix;
		}

		public int GetBusyAction() {
			return busyAction;
		}

		public void LoadFromFile()
		{
			StartAction(SourceFile);
		}

		public void LoadFromBytes()
		{
			StartAction(SourceBytes);
		}

		/// <summary>
		/// The stream must be seekable because ParseStream and ReadPart seek back after reading.
		/// </summary>
		public void LoadSeekable(StreamAdapter input)
		{
			try 
			{
				if(!input.IsSeekable())
				{
					throw new EngineException(ErrorSeekDisabled,"InputStream must have seeking enabled.");
				}
			}
			catch(System.IO.IOException ex)
			{
				throw new EngineException(ex,ErrorSeekDisabled,"InputStream must have seeking enabled.");
			}
			inputStream=input;
			StartAction(SourceStream);
		}

		public void WriteMultipartToFile()
		{
			StartAction(TargetFile);
		}

		public void WriteMultipartToBytes()
		{
			StartAction(TargetBytes);
		}

		/// <summary>
		/// The stream is closed once the write finishes.
		/// </summary>
		public void WriteMultipartToStream(StreamAdapter output)
		{
			outputStream=output;
    
			StartAction(TargetStream);
		}

		public void ResetBody()
		{
			StartAction(SourceReset);
		}

		public string GetBoundary() {
			return mainPart.GetBoundary();
		}

		public void SetBoundary(string value) {
			mainPart.SetBoundary(value); 
		}

		/// <summary>The content type of the main part.</summary>
		public string GetContentType() {
			return mainPart.GetContentType();
		}

		/// <summary>The content type of the main part.</summary>
		public void SetContentType(string value) {
			// Setting the same value again changes nothing.
			if(value.Equals(mainPart.GetContentType()))
			{
				return;
			}
			mainPart.SetContentType(value);
		}

		public string GetContentTypeParams() {
			return mainPart.FormatContentTypeParameters();
		}

		public void SetContentTypeParams(string value) {
			if(value.Equals(mainPart.FormatContentTypeParameters()))
			{
				return;
			}
			mainPart.SetContentTypeParameters(value); 
		}

		/// <summary>
		/// After a file or byte load, this decodes the main part's stored range: the preamble when
		/// there is a boundary, the whole body when there is none. A decode error yields an empty
		/// array. After any other action, contentBytes is returned as it is.
		/// </summary>
		public byte[] GetBodyBytes() {
			if(lastAction!=SourceFile && lastAction!=SourceBytes) {
				return mainPart.contentBytes;
			}
			
			try 
			{				
				ReadPart(mainPart,false);
				return mainPart.contentBytes;
			}
			catch(EngineException)
			{
				return PdfConstants.EmptyBytes;
			}
		}

		public void SetBodyBytesRange(byte[] data, int offset, int length) {
		    	SetBodyBytes(StringHelper.SliceBytes(data,offset,length));
		}

		public void SetBodyBytes(byte[] data) {
			mainPart.contentBytes=((data!=null)?data:PdfConstants.EmptyBytes); 
		}

		public void SetPartBytesRange(int index, byte[] data, int offset, int length) {
			SetPartRawBytes(index,StringHelper.SliceBytes(data,offset,length));
		}

		public void SetPartBytesAll(int index, byte[] data) {
			// SliceBytes over the whole array passes a copy made by that call, not the caller's
			// array.
			SetPartRawBytes(index,StringHelper.SliceBytes(data,0,data.Length));
		}

		public void SetHeaders(ObjectList headers) {
			mainPart.SetHeaders(headers); 
		}

		protected internal virtual MimePart CreateNewPart() {
			return new MimePart(false, this);
		}
	}
}
