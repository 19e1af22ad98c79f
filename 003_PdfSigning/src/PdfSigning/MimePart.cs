using System;
using System.Collections;
using System.Threading.Tasks;
using System.IO;
using App.Core;

namespace PdfSigning {
	/// <summary>
	/// <para>Represents a MIME message part.</para>
	/// <para>A <c>MimePart</c> can represent the entire MIME message or a part of a message with multiple parts.</para>
	/// <para>The <see cref="TransferEncoding"/> field indicates the encoding of the part.</para>
	/// <para>The <c>GetContent</c> method returns the content of the part, loading it from the owning message when needed.</para>
	/// <para>Use the <see cref="GetContentTypeParams"/> method to get the parameters of the <c>Content-Type</c> header field.</para>
	/// </summary>
	internal class MimePart:DocumentBase {
		public const int SevenBit=0;
		public const int QuotedPrintable=1;
		public const int Base64=2;
		public const int EightBit=3;
		public const int Binary=4;
		public const int UUEncode=5;

		private static string[] encodingNames={"7bit","quoted-printable","base64","8bit","binary","uuencode"};
		private static char[] invalidFileNameChars={'\\','/','"',':','?','*','<','>','|'};
		private static Hashtable mimeTypes=new Hashtable();

		protected internal ByteStream ContentStream;
		protected internal ByteStream WriteStream;
		protected internal ObjectList Headers=new ObjectList();
		protected internal ObjectList ExtraHeaders=new ObjectList();

		protected internal string ContentType="";
		protected internal string ContentTypeParams="";
		protected internal string ContentId="";
		protected internal string ContentDispositionType="";
		protected internal string DispositionParams="";
		protected internal string TransferEncodingName="";
		protected internal string FileName="";
		protected internal string ContentName="";
		protected internal string SourceFile="";
		protected internal string Boundary="";
		protected internal string Charset="";
		private MimeMessage message;
		private bool decodeOnRead;

		public byte[] Content=ProtocolConstants.EmptyBytes;
		public int TransferEncoding=-1;
		protected internal bool ContentLoaded=true;
		public long BodyOffset=-1;
		public long ContentLength=-1;
		public long LineOffset=-1;
		public long LineCount=-1;

		#region Constructors
		static MimePart() {
			CoreUtilities.SyncSet(mimeTypes,"avi",new string[]{"video/avi",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"bmp",new string[]{"image/bmp",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"com",new string[]{"application/octet-stream",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"css",new string[]{"text/css",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"doc",new string[]{"application/msword",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"exe",new string[]{"application/octet-stream",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"gif",new string[]{"image/gif",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"gz",new string[]{"application/gzip",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"htm",new string[]{"text/html",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"html",new string[]{"text/html",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"jpg",new string[]{"image/jpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"jpeg",new string[]{"image/jpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mid",new string[]{"audio/midi",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"midi",new string[]{"audio/midi",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mjpg",new string[]{"video/x-motion-jpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mov",new string[]{"video/quicktime",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mp2",new string[]{"audio/mpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mp3",new string[]{"audio/mpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mpeg",new string[]{"video/mpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"mpg",new string[]{"video/mpeg",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"pdf",new string[]{"application/pdf",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"png",new string[]{"image/png",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"ppt",new string[]{"application/mspowerpoint",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"sgm",new string[]{"text/sgml",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"sgml",new string[]{"text/sgml",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"swf",new string[]{"application/x-shockwave-flash",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"tar",new string[]{"application/x-tar",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"tif",new string[]{"image/tiff",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"tiff",new string[]{"image/tiff",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"txt",new string[]{"text/plain",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"wav",new string[]{"audio/wav",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"wma",new string[]{"audio/x-ms-wma",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"wmv",new string[]{"video/x-ms-wmv",encodingNames[2]});
			CoreUtilities.SyncSet(mimeTypes,"xml",new string[]{"text/xml",encodingNames[1]});
			CoreUtilities.SyncSet(mimeTypes,"zip",new string[]{"application/x-compressed",encodingNames[2]});
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object.
		/// </summary>
		public MimePart() : this(true,null) {
		}
		public MimePart(bool contentLoaded,MimeMessage owner) {
			ContentLoaded=contentLoaded;
			message=owner;
			if(owner!=null) {
				SetDecodeOnRead(owner.IsDecodeOnRead());
				Charset=owner.GetCharset();
			}
		}

		/// <overloads>
		/// Creates a new <c>MimePart</c> object.
		/// </overloads>
		/// <summary>
		/// Creates a new <c>MimePart</c> object from the filename.
		/// </summary>
		/// <param name="attachmentFile">The path and filename of the file to add as an attachment.</param>
		public MimePart(string attachmentFile) {
			SetSourceFile(attachmentFile);
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object from a stream.
		/// </summary>
		/// <param name="stream">The stream to be used to create <c>MimePart</c>.</param>
		public MimePart(ByteStream stream) {
			SetStream(stream);
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object from the stream and the name of a transfer encoding.
		/// </summary>
		/// <param name="stream">The stream to be used to create <c>MimePart</c>.</param>
		/// <param name="transferEncoding">The name of the transfer encoding; ignored when empty.</param>
		public MimePart(ByteStream stream,string transferEncoding) {
			if(transferEncoding.Length>0) SetTransferEncodingName(transferEncoding);
			SetStream(stream);
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object from the specified data.
		/// </summary>
		/// <remarks>Warning:  Automatically sets content-type/text/plain.</remarks>
		/// <param name="data">The file content to attach.</param>
		public MimePart(byte[] data) : this("",-1,data) {
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object from the specified header text and data.
		/// </summary>
		/// <param name="headers">The header fields of the part.</param>
		/// <param name="data">The file content to attach.</param>
		public MimePart(string headers,byte[] data) : this(headers,-1,data) {
		}
		/// <summary>
		/// Creates a new <c>MimePart</c> object from the specified header text, transfer encoding and data.
		/// </summary>
		/// <param name="headers">The header fields of the part.</param>
		/// <param name="transferEncoding">An integer value indicating the method used to encode the data of the attachment.</param>
		/// <param name="data">The file content to attach.</param>
		public MimePart(string headers,int transferEncoding,byte[] data) {
			// The text/plain default is set before parsing, so a Content-Type header in the text
			// replaces it and SetContent then skips detection.
			SetContentType("text/plain");
			ParseHeaders(headers);
			// Runs after header parsing, so the integer encoding wins over any
			// Content-Transfer-Encoding header; -1 keeps the parsed one.
			if(transferEncoding>=0) SetTransferEncoding(transferEncoding);
			SetContent(data);
		}
		#endregion Constructors
		public ObjectList GetExtraHeaders() {
			return ExtraHeaders;
		}
		public bool IsDecodeOnRead() {
			return decodeOnRead;
		}
		public void SetDecodeOnRead(bool value) {
			decodeOnRead=value;
		}
		/// <summary>
		/// <para>Returns the boundary string of the content-type header field.</para>
		/// <para>This string separates multiple parts in a MIME part, for example \"--------------060508090901090702080609\".</para>
		/// </summary>
		public string GetBoundary() {
			return Boundary;
		}
		/// <summary>
		/// <para>Sets the boundary string of the part.</para>
		/// </summary>
		public void SetBoundary(string value) {
			Boundary=value!=null?value:"";
		}

		/// <summary>
		/// <para>Sets the content-disposition header field, such as \"attachment; filename=\"New_Products.txt\"\".  Content-disposition is a header that tells if the part is supposed to be displayed or treated as an attachment.</para>
		/// </summary>
		/// <remarks>Sets the value of the content-disposition header field. The content-disposition header field specifies how the part should be presented to the user.</remarks>
		public void SetContentDisposition(string disposition) {
			// A semicolon at index 0 is not treated as a separator, so the whole string becomes
			// the disposition type.
			int index=disposition.IndexOf(";",StringComparison.Ordinal);
			if(index>0) {
				ContentDispositionType=StringUtil.Substring(disposition,0,index);
				ParseDisposition(StringUtil.SubstringFrom(disposition,index+1));
			} else {
				ContentDispositionType=disposition;
			}
		}
		/// <summary>
		/// <para>Returns the type of the content-disposition header field, such as \"inline\" or \"attachment\".</para>
		/// </summary>
		/// <remarks>The content-disposition header field specifies how the part should be presented to the user.</remarks>
		public string GetContentDispositionType() {
			return ContentDispositionType;
		}
		public void ParseDisposition(string parameters) {
			DispositionParams="";
			ObjectList list=NameValuePair2.ParseSemicolonList(parameters);
			for(int i=0;i<list.Count;i++) {
				NameValuePair2 item=(NameValuePair2)list[i];
				if(item.MatchesName("filename")) {
					FileName=MessageHeaders.UnfoldLines(item.GetItemValue());
					FileName=NormalizeFileName(FileName);
				} else if(item.MatchesName("name")) {
					ContentName=MessageHeaders.UnfoldLines(item.GetItemValue());
				} else {
					if(DispositionParams.Length>0) {
						DispositionParams+="; ";
					}
					DispositionParams+=item.ToString();
				}
			}
		}
		private string NormalizeFileName(string fileName) {
			// File names are sanitized only for parts owned by a message that asks for it;
			// detached parts keep the name as parsed.
			if(message==null||message.IsSanitizeFileNames()==false) {
				return fileName;
			}
			return SanitizeFileName(fileName);
		}
		/// <summary>
		/// Replaces control characters and invalid characters (like "\/:*?&lt;&gt;|) in file name with an underscore  
		/// and returns the new file name.
		/// <returns>New value for file name containing the above characters substituted
		/// with underscores.</returns>
		/// </summary>
		/// <param name="fileName">File name containing invalid characters.</param>
		public static string SanitizeFileName(string fileName) {
			TextBuilder builder=new TextBuilder(fileName);
			for(int i=0;i<builder.Length;i++) {
				char ch=builder[i];
				bool invalid=false;
				// Control characters 0 to 31 and path or shell characters each become one
				// underscore, so the length is unchanged: "a/b:c" becomes "a_b_c".
				if(ch>=0&&ch<=31) {
					invalid=true;
				}
				if(invalid==false) {
					for(int j=0;j<invalidFileNameChars.Length;j++) {
						if(invalidFileNameChars[j]==ch) {
							invalid=true;
							break;
						}
					}
				}
				if(invalid==true) {
					builder.SetCharAt(i,'_');
				}
			}
			return builder.GetText();
		}
		/// <summary>
		/// <para>Returns the parameters of the content-disposition header field, such as the name and the file name.</para>
		/// </summary>
		public string GetDispositionParams() {
			return BuildDispositionParams();
		}

		/// <summary>
		/// <para>Sets the Content-Id header.</para>
		/// </summary>
		public void SetContentId(string value) {
			ContentId=value;
		}
		/// <summary>
		/// <para>Returns the Content-Id header.</para>
		/// </summary>
		public string GetContentId() {
			return ContentId;
		}

		/// <overloads>
		/// Sets the value of the content-type header field.
		/// </overloads>
		/// <summary>Sets the media type for the body part; parameters following a semicolon are parsed.</summary>
		/// <param name="mediaType">A string representing the media type to be set for the body part.</param>
		public virtual void SetContentType(string mediaType) {
			// As with disposition, only a semicolon after the first character splits off
			// parameters.
			int index=mediaType.IndexOf(";",StringComparison.Ordinal);
			if(index>0) {
				ContentType=StringUtil.Substring(mediaType,0,index);
				ParseContentType(StringUtil.SubstringFrom(mediaType,index+1));
			} else {
				ContentType=mediaType;
			}
		}
		protected internal virtual string BuildContentTypeParams() {
			TextBuilder builder=new TextBuilder();
			if(Boundary.Length>0) {
				// Quotes around the boundary are left out only when the owning message asks for
				// it.
				if(message!=null&&message.GetDontQuoteBoundary()==true) {
					//don't use quotes for boundary when encoding
					builder.Append("boundary="+Boundary);
				} else {
					builder.Append("boundary=\""+Boundary+"\"");
				}
			}
			if(ContentName.Length>0) {
				if(builder.Length>0) {
					builder.Append("; ");
				}
				builder.Append("name=\""+ContentName+"\"");
			}
			if(ContentTypeParams.Length>0) {
				if(builder.Length>0) {
					builder.Append("; ");
				}
				builder.Append(ContentTypeParams);
			}
			return builder.GetText();
		}
		/// <summary>
		/// <para>The media type represents the type of data.</para>
		/// </summary>
		public string GetContentType() {
			return ContentType;
		}
		/// <summary>
		/// <para>Returns the parameters of the content-type header field, such as the boundary, the name and the charset.</para>
		/// </summary>
		public string GetContentTypeParams() {
			return BuildContentTypeParams();
		}
		/// <summary>
		/// <para>Parses the parameters of the content-type header field into the name, the boundary and the charset of the part.</para>
		/// </summary>
		/// <param name="parameters">The semicolon separated parameters.</param>
		public void ParseContentType(string parameters) {
			// Charset is cleared each time, so it is empty after parsing unless a charset
			// parameter is present; it also stays in ContentTypeParams.
			ContentTypeParams="";
			Charset="";
			ObjectList list=NameValuePair2.ParseSemicolonList(parameters);
			for(int i=0;i<list.Count;i++) {
				NameValuePair2 item=(NameValuePair2)list[i];
				if(item.MatchesName("name")) {
					ContentName=MessageHeaders.UnfoldLines(item.GetItemValue());
				} else if(item.MatchesName("boundary")) {
					Boundary=item.GetItemValue();
					// Folded boundary values have their CRLF removed so the boundary matches the
					// body delimiters.
					if(Boundary.Contains("\r\n")) {
						Boundary=Boundary.Replace("\r\n","");
					}
				} else {
					if(ContentTypeParams.Length>0) {
						ContentTypeParams+="; ";
					}
					ContentTypeParams+=item.ToString();
					if(item.MatchesName("charset")) {
						Charset=item.GetItemValue();
					}
				}
			}
		}
		/// <summary>
		/// <para>Sets the file name of the part.</para>
		/// <para>When no media type is set, the media type and the transfer encoding are derived from the extension of the file name.</para>
		/// </summary>
		public virtual void SetFileName(string fileName) {
			ApplyFileName(fileName);
		}
		/// <summary>
		/// <para>Sets the name of the file attached to the message (if it's an attachment) or an underlying message.</para>
		/// </summary>
		/// <remarks>The attachment filename appears in the Content-Disposition header.
		/// </remarks>
		public void ApplyFileName(string fileName) {
			SetFileNameAndType(fileName);
		}
		/// <summary>
		/// Sets the file name and, when none is set, the media type that matches its extension
		/// </summary>
		/// <param name="fileName">The name of the file to attach.</param>
		private void SetFileNameAndType(string fileName) {
			FileName=fileName;
			int dot=fileName.LastIndexOf('.');
			// A name without a dot leaves the media type unset; an unknown extension gets
			// application/octet-stream. Extensions are lowercased, so "PHOTO.JPG" maps to
			// image/jpeg with base64.
			if(ContentType.Length==0&&dot>-1) {
				try {
					string extension=StringUtil.SubstringFrom(fileName,dot+1).ToLower(System.Globalization.CultureInfo.InvariantCulture);
					string[] entry;
					if((entry=(string[])CoreUtilities.SyncGet(mimeTypes,extension))!=null) {
						SetContentType(entry[0]);
						SetTransferEncodingName(entry[1]);
					} else {
						SetContentType("application/octet-stream");
					}
				} catch(Exception) {
				}
			}
			// Parameters parsed from an earlier Content-Disposition are dropped whenever the file
			// name changes.
			DispositionParams="";
		}

		/// <overloads>
		/// <para>Returns the name of the file attached to the message (if it's an attachment) or an underlying message.</para>
		/// </overloads>
		/// <summary>
		/// <para>This method returns the attachment filename.</para>
		/// </summary>
		/// <returns>The attachment filename (just the name, not the path).</returns>
		public virtual string GetFileName() {
			return GetStoredFileName();
		}
		/// <summary>
		/// <para>This method returns the attachment filename.</para>
		/// </summary>
		/// <returns>The attachment filename (just the name, not the path).</returns>
		public string GetStoredFileName() {
			return FileName;
		}
		/// <overloads>
		/// <para>Sets the name of the file attached to the message (if it's an attachment) or an underlying message.</para>
		/// </overloads>
		/// <summary>
		/// <para>Sets the name to be associated with the part.</para>
		/// <para>Use this method to specify the name of the part that is associated with the message; the part name is different, but often the same, as the filename.</para>
		/// </summary>
		/// <remarks>The name appears in the Content-Type and the Content-Disposition headers.</remarks>
		/// <param name="name">A string representing the name of the Part.</param>
		public virtual void SetContentName(string name) {
			ContentName=name;
		}
		/// <summary>
		/// <para>Returns the name associated with the part.</para>
		/// </summary>
		/// <returns>A string representing the name of the Part.</returns>
		public String GetContentName() {
			return ContentName;
		}
		/// <overloads>
		/// <para>Sets the additional headers in the message part.</para>
		/// </overloads>
		/// <summary>
		/// <para>Copies a collection of addition headers into the message part.</para>
		/// </summary>
		/// <param name="headerCollection">An object representing the headers to be set for the message part.</param>
		public void SetHeaders(ObjectList headerCollection) {
			SetHeadersFiltered(headerCollection,true);
		}
		/// <summary>
		/// <para>Copies a collection of addition headers into the message part and optionally parses the standard header fields.</para>
		/// </summary>
		/// <remarks>
		/// <para>This method calls the <see cref="ApplyHeaders"/> method; the standard header fields (Content-Type, Content-ID, Content-Transfer-Encoding, and so on) can optionally not be processed.</para>
		/// </remarks>
		/// <param name="headers">An object representing the headers to be set for the message part.</param>
		/// <param name="processHeaders">If true, calls the relevant method (MediaType, ContentDisposition, TransferEncoding, and so on) to process the standard headers.</param>
		public void SetHeadersFiltered(ObjectList headers,bool processHeaders) {
			ApplyHeaders(headers,processHeaders,false);
		}

		//helper method to set the part's headers, content type, etc.
		public void ApplyHeaders(ObjectList headers,bool processHeaders,bool includeMimeVersion) {
			// Both lists are cleared first, so the call replaces the previous headers instead of
			// appending.
			ExtraHeaders.Clear();
			Headers.Clear();
			for(int i=0;i<headers.Count;i++) {
				NameWithText header=(NameWithText)headers[i];
				// keep starts true and is never cleared, so every header, including MIME-Version,
				// goes to Headers and ExtraHeaders stays empty.
				bool keep=true;
				if(header.MatchesLabel("Content-Type")) {
					if(processHeaders) {
						SetContentType(header.GetValue());
					}
				} else if(header.MatchesLabel("Content-ID")) {
					if(processHeaders) {
						SetContentId(header.GetValue());
					}
				} else if(header.MatchesLabel("Content-Disposition")) {
					if(processHeaders) {
						SetContentDisposition(header.GetValue());
					}
				} else if(header.MatchesLabel("Content-Transfer-Encoding")) {
					if(processHeaders) {
						SetTransferEncodingName(header.GetValue());
					}
				} else if(header.MatchesLabel("MIME-Version")==false||includeMimeVersion) {
					keep=true;
				}
				if(keep==true) {
					Headers.Add(header);
				} else {
					ExtraHeaders.Add(header);
				}
			}
		}
		public ObjectList GetHeaders() {
			// An empty list is rebuilt from the individual fields, so headers that were never set
			// or parsed are produced on demand.
			if(Headers.Count==0) {
				BuildHeaders();
			}
			return Headers;
		}
		/// <summary>
		/// <para>Sets the headers of the part from a string. See <see cref="GetHeadersText"/> for an explanation of its use.</para>
		/// </summary>
		/// <param name="headers">A string of headers to be set for the MimePart object.</param>
		public void ParseHeaders(string headers) {
			ObjectList list=new ObjectList();
			MessageHeaders.ParseInto(list,headers);
			SetHeaders(list);
		}
		/// <summary>
		/// <para>Returns the header fields of the part as text. See <see cref="ParseHeaders"/> for an explanation of its use.</para>
		/// </summary>
		/// <returns>Returns a string version of the <c>MimePart</c> object's header.</returns>
		public string GetHeadersText() {
			return MessageHeaders.FormatHeaders(GetHeaders());
		}
		/// <summary>
		/// Set attachment filename and mime type of member object based on
		/// file extension.
		/// </summary>
		/// <param name="attach">
		/// The path and file name of the file to attach.
		/// </param>
		public void SetSourceFile(string attach) {
			SetSourceFileCore(attach,false);
		}
		///<summary>
		///Set attachment filename and mime type of member object based on
		///file extension.
		///</summary>
		/// <param name="attach">
		/// Represents the path and file name of the file to attach.
		/// </param>
		/// <param name="overwrite">
		/// If set to true this flag will cause the name, the disposition and the media type to be
		/// overwritten if they're already set. 
		/// </param>
		public void SetSourceFileCore(string attach,bool overwrite) {
			if(attach==null) {
				SourceFile="";
			} else {
				SourceFile=attach;
				//Reset source and all header-driven properties.
				if(Content.Length!=0) {
					Content=ProtocolConstants.EmptyBytes;
					TransferEncodingName="";
					ContentType="";
				}
				// Without overwrite, name, disposition and type are derived only while both
				// encoding and type are still empty.
				if(overwrite||(TransferEncodingName.Length==0&&ContentType.Length==0)) {
					string name=new FileInfoWrapper(attach).GetName();
					SetTransferEncoding(2);
					SetContentName(name);
					SetContentDisposition("attachment");
					// Content-Type is derived from the file extension only when no type is already
					// set, which the reset above usually ensures.
					SetFileNameAndType(name);
				}
			}
		}
		/// <summary>
		/// Returns the path of the source file, loading the content of the part first when needed.
		/// </summary>
		public string GetSourceFile() {
			LoadContent(true);
			return SourceFile;
		}
		/// <summary>
		/// Sets the content of the part from a range of the specified data.
		/// </summary>
		/// <param name="buffer">
		/// The array holding the data.
		/// </param>
		/// <param name="offset">
		/// The first byte of the range.
		/// </param>
		/// <param name="count">
		/// The number of bytes in the range.
		/// </param>
		public void SetContentRange(byte[] buffer,int offset,int count) {
			SetContent(StringUtil.CopyOf(buffer,offset,count));
		}
		/// <summary>
		/// Sets the mime part content from the specified data.
		/// </summary>
		/// <remarks>When neither a transfer encoding nor a media type is set, both are chosen from the data.</remarks>
		/// <param name="data">
		/// Represents the attachment data.
		/// </param>
		public void SetContent(byte[] data) {
			Content=data!=null?data:ProtocolConstants.EmptyBytes;
			// Content set after a source file drops the file-derived name, disposition and type so
			// they are re-derived from the bytes.
			if(SourceFile.Length!=0) {
				SetContentName("");
				SetContentDisposition("");
				ApplyFileName("");
				TransferEncodingName="";
				ContentType="";
				SourceFile="";
			}
			// Detection runs only when neither an encoding nor a media type is set, so values from
			// parsed headers or a file name take precedence.
			if(TransferEncodingName.Length==0&&ContentType.Length==0) {
				bool highChars=false;
				bool binary=false;
				// Scans from the end and stops at the first control byte other than CR, LF or tab;
				// that marks the data binary and clears highChars, so binary data gets base64 (2)
				// while text with bytes above '~' gets quoted-printable (1).
				for(int i=Content.Length-1;i>=0;i--) {
					char ch=(char)Content[i];
					if(ch<' '&&ch!='\r'&&ch!='\n'&&ch!='\t') {
						highChars=false;
						binary=true;
						break;
					}
					if(ch>'~') {
						highChars=true;
					}
				}
				SetTransferEncoding(highChars?1:2);
				ContentType=binary?"application/octet-stream":"text/plain";
			}
			ContentLoaded=true;
		}
		public byte[] PeekContent() {
			return Content;
		}
		/// <summary>
		/// Returns the part's content as a byte array.
		/// </summary>
		/// <remarks>The content is loaded from the owning message first when it has not been loaded yet.</remarks>
		public byte[] GetContent() {
			LoadContent(false);
			return Content;
		}
		public async Task<byte[]> GetContentAsync() {
			await LoadContentAsync(false);
			return Content;
		}
		public byte[] GetContentBytes() {
			return Content;
		}

		private void LoadContent(bool force) {
			// The owner reference is dropped after loading, so the content is loaded at most once
			// and later calls reuse it.
			if(ContentLoaded==false&&message!=null) {
				message.LoadFromInput(this,force);
				ContentLoaded=true;
				if(StringUtil.IsNullOrEmpty(Charset)) {
					Charset=message.GetCharset();
				}
				message=null;
				// Once loaded, the content lives in memory, so the offset into the source is reset
				// and the length taken from the bytes.
				BodyOffset=0;
				ContentLength=Content.Length;
			}
		}
		private async Task LoadContentAsync(bool force) {
			if(ContentLoaded==false&&message!=null) {
				// The async path loads through WritePartAsync, unlike LoadFromInput in the
				// synchronous path; the state updates after it are the same.
				await message.WritePartAsync(this,force);
				ContentLoaded=true;
				if(StringUtil.IsNullOrEmpty(Charset)) {
					Charset=message.GetCharset();
				}
				message=null;
				BodyOffset=0;
				ContentLength=Content.Length;
			}
		}
		/// <summary>
		/// Returns the length of the part's content.
		/// </summary>
		public int GetContentLength() {
			// Before loading, the length recorded from the source is returned, -1 when unknown.
			if(ContentLoaded==false) {
				return (int)ContentLength;
			}
			int length;
			if(ContentStream!=null) {
				try {
					// For a stream the remaining available bytes count as the length; any failure
					// reports 0.
					length=ContentStream.Available();
				} catch(Exception) {
					length=0;
				}
			} else {
				if(SourceFile.Length>0) {
					// A source file is measured on disk, and the long length is narrowed to int.
					return (int)new FileInfoWrapper(SourceFile).Length;
				} else if(Content!=null&&Content.Length>0) {
					return Content.Length;
				} else if(ContentLength>0) {
					return (int)ContentLength;
				} else {
					return 0;
				}
			}
			return length;
		}
		/// <summary>
		/// Use this method to set the stream to a MIME object.
		/// </summary>
		/// <param name="stream">A stream that can be read.</param>
		public void SetContentStream(ByteStream stream) {
			ContentStream=stream;
		}
		/// <overloads>
		/// Use this method to set the stream to a MIME object.
		/// </overloads>
		/// <summary>
		/// <para>Sets up a stream to be used as the source of the message part; the transfer encoding defaults to base64 when none is set.</para>
		/// </summary>
		public void SetStream(ByteStream stream) {
			ContentStream=stream;
			if(TransferEncodingName.Length==0) {
				SetTransferEncoding(2);
			}
		}
		/// <summary>
		/// <para>Asynchronously writes the content of the part to the provided stream.</para>
		/// </summary>
		/// <param name="stream">A stream that can be written to.</param>
		public async Task WriteToStreamAsync(ByteStream stream) {
			WriteStream=stream;
			try {
				stream.Write(await GetContentAsync());
			} catch(IOException e) {
				// I/O failures are rethrown as PdfException code 304 with the original message
				// included.
				throw new PdfException(304,"Cannot write to file: "+PdfException.FormatMessage(e));
			}
		}
		public void WriteToStream(ByteStream stream) {
			WriteStream=stream;
			try {
				stream.Write(GetContent());
			} catch(IOException e) {
				throw new PdfException(304,"Cannot write to file: "+PdfException.FormatMessage(e));
			}
		}

		/// <summary>
		/// <para>Sets the transfer encoding by its name, such as \"base64\"; the names \"x-uuencode\" and \"x-uue\" stand for uuencode.</para>
		/// </summary>
		public void SetTransferEncodingName(string name) {
			// A trailing semicolon is removed, so "base64 ;" is read as "base64".
			name=name.Trim();
			if(name.EndsWith(";",StringComparison.Ordinal)) {
				name=StringUtil.Substring(name,0,name.Length-1).Trim();
			}
			TransferEncodingName=name;
			// An unknown name keeps its text but leaves the numeric encoding at -1.
			TransferEncoding=-1;
			if(StringUtil.EqualsIgnoreCase("x-uuencode",name)||StringUtil.EqualsIgnoreCase("x-uue",name)) {
				TransferEncoding=5;
				return;
			}
			for(int i=0;i<encodingNames.Length;i++) {
				if(StringUtil.EqualsIgnoreCase(encodingNames[i],name)) {
					TransferEncoding=i;
					return;
				}
			}
		}
		/// <summary>
		/// <para>Returns the name of the transfer encoding of the part.</para>
		/// </summary>
		public string GetTransferEncodingName() {
			return TransferEncodingName;
		}
		/// <overloads>
		/// <para>Sets the encoding used when getting or setting attachments or media final values, such as images.</para>
		/// </overloads>
		/// <summary>
		/// <para>Sets the encoding used when getting or setting attachments or media final values, such as images.</para>
		/// </summary>
		public void SetTransferEncoding(int encoding) {
			TransferEncoding=encoding;
			// Out-of-range codes leave the name empty, so no Content-Transfer-Encoding header is
			// built.
			TransferEncodingName=encoding>=0&&encoding<encodingNames.Length?encodingNames[encoding]:"";
		}
		/// <summary>
		/// <para>Gets the value of the encoding used when getting or setting attachments or media final values, such as images.</para>
		/// </summary>
		public int GetTransferEncoding() {
			return TransferEncoding;
		}

		/// <summary>
		/// <para>Returns the charset of the part; when none is set and decoding on read is enabled, it is detected from the content.</para>
		/// </summary>
		public override string GetTextContent() {
			// With no charset set and decoding on read enabled, the value returned is detected
			// from the loaded content and not stored.
			if(StringUtil.IsNullOrEmpty(Charset)&&IsDecodeOnRead()) {
				byte[] data=GetContent();
				if(data!=null&&data.Length>0) {
					return StringUtil.DetectCharset(data);
				}
			} 
			return Charset;
		}
		/// <summary>
		/// <para>Sets the charset of the MimePart.</para>
		/// </summary>
		public void SetCharset(string charset) {
			Charset=charset;
		}
		public static string[] LookupMimeType(string fileName) {
			if(StringUtil.IsNullOrEmpty(fileName)) {
				return null;
			}
			// Unlike the file-name setter, the extension is not lowercased, so "A.PDF" finds no
			// entry; a name without a dot is looked up whole.
			int dot=fileName.LastIndexOf(".",StringComparison.Ordinal);
			string extension=StringUtil.SubstringFrom(fileName,dot+1);
			return (string[])CoreUtilities.SyncGet(mimeTypes,extension);
		}
		protected internal virtual string BuildDispositionParams() {
			string name=ContentName;
			string filename=FileName;
			TextBuilder sb=new TextBuilder();
			if(name.Length>0) {
				sb.Append("name=\""+name+"\"");
			}
			if(filename.Length>0) {
				if(sb.Length>0) {
					sb.Append("; ");
				}
				sb.Append("filename=\""+filename+"\"");
			}
			if(DispositionParams.Length>0) {
				if(sb.Length>0) {
					sb.Append("; ");
				}
				sb.Append(DispositionParams);
			}
			return sb.GetText();
		}
		protected internal virtual void BuildHeaders() {
			Headers.Clear();
			string contentId=GetContentId();
			if(contentId.Length>0) {
				Headers.Add(new NameWithText("Content-Id",contentId));
			}
			string fileName=GetContentDispositionType();
			if(fileName.Length>0) {
				string sub=GetDispositionParams();
				if(sub.Length>0) {
					fileName=fileName+"; "+sub;
				}
				Headers.Add(new NameWithText("Content-Disposition",fileName));
			}
			string contentType=GetContentType();
			if(contentType.Length>0) {
				string sub=GetContentTypeParams();
				if(sub.Length>0) {
					contentType=contentType+"; "+sub;
				}
				Headers.Add(new NameWithText("Content-Type",contentType));
			}
			string encoding=GetTransferEncodingName();
			if(encoding.Length>0) {
				Headers.Add(new NameWithText("Content-Transfer-Encoding",encoding));
			}
			// Extra headers are emitted after the standard fields, in their stored order.
			for(int i=0;i<ExtraHeaders.Count;i++) {
				NameWithText header=(NameWithText)ExtraHeaders[i];
				Headers.Add(header);
			}
		}
		public ByteStream GetContentStream() {
			return ContentStream;
		}
		public ByteStream GetWriteStream() {
			return WriteStream;
		}
		#region Icloneable Members
		/// <summary>
		/// Intented to mimic the ICloneable interface found in .NET.
		/// </summary>
		/// <returns>Returns a copy of the original object.</returns>
		public override object Clone() {
			// A shallow copy: the clone shares the content array, the header lists and the streams
			// with the original.
			return MemberwiseClone();
		}
		#endregion
	}
}
