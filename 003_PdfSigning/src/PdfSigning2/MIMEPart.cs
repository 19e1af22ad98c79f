namespace PdfSigning2
{
  /// <summary>
  /// This class represents a MIMEPart for SMTP and POP3 transations which use ASCII 
  /// encoding.Each part can contain 0 or more sub-parts.  Sub-parts contain additional 
  /// headers that allow for exact file identification.
  /// </summary>
  internal class MimePart : CloneableBase
  {
    /// <summary>
    /// Constants for the encoding types 
    /// </summary>
    public const int SevenBit = 0;               // 7 bit encoding
    /// <summary>
    /// These codes are indexes into encodingNames, so both lists must keep the same order.
    /// </summary>
    public const int QuotedPrintable = 1;      // quoted printable encoding
    public const int Base64 = 2;              // base64 encoding
    public const int EightBit = 3;              // 8 bit encoding 
    public const int Binary = 4;             // binary encoding
    public const int UUEncode = 5;        // uuencoding
    /// <summary>
    /// The different encodings
    /// </summary>
    private static string[] encodingNames = new string[] {
      "7bit",
      "quoted-printable",
      "base64",
      "8bit",
      "binary",
      "uuencode"
    };

    /// <summary>
    /// Invalid filename characters that are used to replace with underscore
    /// </summary>
    private static char[] invalidFileNameChars = { '\\', '/', '"', ':', '?', '*', '<', '>', '|' };

    /// <summary>
    /// The hash of the various file types to save MIME types
    /// </summary>
    private static System.Collections.Hashtable mimeTypes = new System.Collections.Hashtable();

    /// <summary>
    /// Maps a lowercase file extension to a pair: content type, then transfer encoding name.
    /// ApplyFileName and GetMimeTypeForFileName read it by extension.
    /// </summary>
    static MimePart()
    {
      SystemUtilities.SetSynchronized(mimeTypes, "avi", new string[] { "video/avi", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "bmp", new string[] { "image/bmp", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "com", new string[] { "application/octet-stream", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "css", new string[] { "text/css", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "doc", new string[] { "application/msword", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "exe", new string[] { "application/octet-stream", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "gif", new string[] { "image/gif", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "gz", new string[] { "application/gzip", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "htm", new string[] { "text/html", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "html", new string[] { "text/html", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "jpg", new string[] { "image/jpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "jpeg", new string[] { "image/jpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mid", new string[] { "audio/midi", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "midi", new string[] { "audio/midi", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mjpg", new string[] { "video/x-motion-jpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mov", new string[] { "video/quicktime", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mp2", new string[] { "audio/mpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mp3", new string[] { "audio/mpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mpeg", new string[] { "video/mpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "mpg", new string[] { "video/mpeg", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "pdf", new string[] { "application/pdf", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "png", new string[] { "image/png", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "ppt", new string[] { "application/mspowerpoint", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "sgm", new string[] { "text/sgml", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "sgml", new string[] { "text/sgml", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "swf", new string[] { "application/x-shockwave-flash", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "tar", new string[] { "application/x-tar", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "tif", new string[] { "image/tiff", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "tiff", new string[] { "image/tiff", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "txt", new string[] { "text/plain", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "wav", new string[] { "audio/wav", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "wma", new string[] { "audio/x-ms-wma", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "wmv", new string[] { "video/x-ms-wmv", encodingNames[Base64] });
      SystemUtilities.SetSynchronized(mimeTypes, "xml", new string[] { "text/xml", encodingNames[QuotedPrintable] });
      SystemUtilities.SetSynchronized(mimeTypes, "zip", new string[] { "application/x-compressed", encodingNames[Base64] });
    }

    //
    // ******************************************************************************
    // Private and Static members
    // ******************************************************************************
    //

    /// <summary>
    /// The source stream of the content, if any
    /// </summary>
    protected internal App.CertificateStorage.StreamAdapter contentStream;
    /// <summary>
    /// The stream the content was last written to, if any
    /// </summary>
    protected internal App.CertificateStorage.StreamAdapter outputStream;
    /// <summary>
    /// The body that creates this part and supplies its content on demand
    /// </summary>
    private MultipartBody parentBody;
    /// <summary>
    /// Indicates if the content is kept raw
    /// </summary>
    private bool contentRaw;

    /// <summary>
    /// The headers for the MIMEPart
    /// </summary>
    protected internal App.CertificateStorage.ObjectList Headers = new App.CertificateStorage.ObjectList();
    /// <summary>
    /// The non-MIME headers for the MIMEPart
    /// </summary>
    protected internal App.CertificateStorage.ObjectList ExtraHeaders = new App.CertificateStorage.ObjectList();
    /// <summary>
    /// The content type of the MIMEPart. For example, text/plain
    /// </summary>
    protected internal string contentType = "";
    /// <summary>
    /// The ContentType header parameters if any
    /// </summary>
    protected internal string contentTypeParameters = "";
    /// <summary>
    /// The content Id header for the MIMEPart
    /// </summary>
    protected internal string contentId = "";
    /// <summary>
    /// The content disposition for the MIMEPart
    /// </summary>
    protected internal string contentDisposition = "";
    /// <summary>
    /// The Content Disposition header parameters if any
    /// </summary>
    protected internal string dispositionParameters = "";
    /// <summary>
    /// This is the string value for the encoding mechanism,
    /// </summary>
    protected internal string transferEncodingName = "";
    /// <summary>
    /// The name of the file or object for this MIMEPart
    /// </summary>
    protected internal string fileName = "";
    /// <summary>
    /// The name of the variable for this MIMEPart (implicit) 
    /// </summary>
    protected internal string name = "";
    /// <summary>
    /// The path of the file that holds the MIMEPart's content. This is used for (implicit) MIMEParts
    /// </summary>
    protected internal string sourceFilePath = "";
    /// <summary>
    /// A String that represents the MIME boundary for the MIMEPart
    /// </summary>
    protected internal string boundary = "";
    /// <summary>
    /// The charset identifier if defined -- could be 'default'
    /// </summary>
    protected internal string charset = "";
    /// <summary>
    /// An array that represents the MIMEPart. This is used for (explicit) MIMEParts
    /// </summary>
    public byte[] contentBytes = PlatformInfo.EmptyBytes;
    /// <summary>
    /// The integer value of the encoding mechanism
    /// </summary>
    public int transferEncodingCode = -1;
    /// <summary>
    /// Indicates when the each body part is available or not for fragmented
    /// reading (such as SMTP)
    /// </summary>
    protected internal bool IsContentReady = true;
    /// <summary>
    /// The offset where the content, after the headers, starts in the source the part was
    /// parsed from.  -1 indicates that this is not set.
    /// </summary>
    public long contentOffset = -1;
    /// <summary>
    /// The length of the content, as encoded, in the source the part was parsed from
    /// </summary>
    public long encodedLength = -1;
    /// <summary>
    /// The offset where the part, headers included, starts in the file or input stream it
    /// was parsed from.  -1 indicates that this is not set.
    /// </summary>
    public long partOffset = -1;
    /// <summary>
    /// The length of the part, headers included, in the file or input stream it was
    /// parsed from.  -1 indicates that this is not set.
    /// </summary>
    public long partLength = -1;
    //
    // ******************************************************************************
    // Constructors
    // ******************************************************************************
    //

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with a source file path.
    /// </summary>
    /// <param name="text">The path of the file that holds the part's content
    /// </param>
    public MimePart(string text)
    {
      SetSourceFilePath(text);
    }

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with a stream.  The stream parameter 
    /// specifies the stream that is to be associated with the MIMEPart.
    /// </summary>
    /// <param name="input">The input stream
    /// </param>
    public MimePart(App.CertificateStorage.StreamAdapter input)
    {
      SetDataSource(input);
    }

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with a input stream and a transfer encoding.  
    /// </summary>
    /// <param name="input">The input stream
    /// </param>
    /// <param name="encoding">The transfer encoding name
    /// </param>
    public MimePart(App.CertificateStorage.StreamAdapter input, string encoding)
    {
      if (encoding.Length > 0)
      {
        SetTransferEncoding(encoding);
      }
      SetDataSource(input);
    }

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with a byte array.  The bytes parameter 
    /// specifies the byte array that is to be associated with the MIMEPart.
    /// </summary>
    /// <param name="bytes">The data as an array of bytes
    /// </param>
    public MimePart(byte[] bytes)
      : this("", -1, bytes)
    {
    }

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with header text and a byte array.
    /// </summary>
    /// <param name="headers">The header text of the part
    /// </param>
    /// <param name="bytes">The data as an array of bytes
    /// </param>
    public MimePart(string headers, byte[] bytes)
      : this(headers, -1, bytes)
    {
    }

    /// <summary>
    /// Instantiates a new <b>MIMEPart</b> object with header text, an encoding 
    /// mechanism and a byte array. By default the ContentType is text/plain.
    /// </summary>
    /// <param name="headers">The header text of the part
    /// </param>
    /// <param name="encoding">An integer encoding specification (see the encoding constants)
    /// </param>
    /// <param name="bytes">The data as an array of bytes
    /// </param>
    public MimePart(string headers, int encoding, byte[] bytes)
    {
      SetContentType("text/plain");
      SetHeadersFromText(headers);
      if (encoding >= 0)
        SetTransferEncodingIndex(encoding);
      SetContentBytes(bytes);
    }

    /// <summary>
    /// This is a constructor meant for subclassing: it creates a basic part but with no
    /// content-type and no headers.
    /// </summary>
    public MimePart()
      : this(true, (MultipartBody)null)
    {
    }

    /// <summary>
    /// This is a lightweight constructor, intentionally meant for subclassing: it creates a
    /// basic part but with no content-type and no headers. 
    /// </summary>
    public MimePart(bool ready, MultipartBody body)
    {
      IsContentReady = ready;
      parentBody = body;
      if (body != null)
      {
        // Parts created by a body take the raw-content flag and default charset from that body.
        SetContentRaw(body.GetAutoJapaneseCharset());
        charset = body.GetCharset();
      }
    }

    public App.CertificateStorage.ObjectList GetOtherHeaders()
    {
      return ExtraHeaders;
    }

    public bool IsContentRaw()
    {
      return contentRaw;
    }

    public void SetContentRaw(bool raw)
    {
      contentRaw = raw;
    }

    public string GetBoundary()
    {
      return boundary;
    }

    public void SetBoundary(string value)
    {
      boundary = (value != null) ? value : "";
    }

    /// <summary>
    /// Sets the content disposition for the MIMEPart. The input format string takes the form
    /// "disposition; parameter1=yyy; parameter2=zzz" where each parameter represents an
    /// additional header parameter.
    /// </summary>
    /// <param name="disposition">The content disposition for the MIMEPart 
    /// </param>
    public void SetContentDisposition(string disposition)
    {
      int i = disposition.IndexOf(";", System.StringComparison.Ordinal);
      // The check is i > 0, not i >= 0, so a value that starts with ';' is kept whole as the
      // disposition.
      if (i > 0)
      {

        contentDisposition = StringHelper.Substring(disposition, 0, i);

        SetDispositionParameters(StringHelper.Substring(disposition, i + 1));

      }
      else
        contentDisposition = disposition;

    }

    /// <summary>
    /// Returns the content disposition for the MIMEPart. It does not return any additional 
    /// header paramaters.
    /// </summary>
    /// <returns>A <b>String</b> that represents the content disposition for the MIMEPart
    /// </returns>
    public string GetContentDisposition()
    {
      return contentDisposition;

    }

    /// <summary>
    /// Sets the content disposition parameters for the MIMEPart. The input format takes the 
    /// form "parameter1=xxx; parameter2=yyy; parameter3=zzz" where each parameter represents
    /// an additional header parameter. These parameters are parsed and extracted. If there is 
    /// a filename parameter it is taken as the name of the associated file. 
    /// </summary>
    /// <param name="cont">The string form of the Content-Disposition header additional parameters
    /// </param>
    public void SetDispositionParameters(string cont)
    {
      dispositionParameters = "";
      App.CertificateStorage.ObjectList tempDisposition = NameValuePair.Parse(cont);
      for (int i = 0; i < tempDisposition.Count; i++)
      {
        NameValuePair nvp = (NameValuePair)tempDisposition[i];
        // filename and name are kept in their own fields and removed from the parameter string, so
        // BuildDispositionParameters does not write them twice.
        if (nvp.MatchesName("filename"))
        {
          fileName = HeaderList.Unfold(nvp.GetValue());
          fileName = ConvertFileName(fileName);
        }
        else if (nvp.MatchesName("name"))
        {
          name = HeaderList.Unfold(nvp.GetValue());
        }
        else
        {
          if (dispositionParameters.Length > 0)
          {
            dispositionParameters += "; ";
          }
          dispositionParameters += nvp.ToString();
        }
      }
    }

    /// <summary>
    /// Method used to determine if filenames should be converted
    /// when they are being extracted.  It only does so when 
    /// conversions are turned on through the body
    /// that created the MIMEPart.
    /// </summary>
    private string ConvertFileName(string value)
    {
      // Names are changed only when the creating body asks for it. A part with no body keeps the
      // name as given.
      if (parentBody == null || !parentBody.GetSanitizeFilename())
        return value;
      return RemoveInvalidFileNameChars(value);
    }

    /// <summary>
    /// Converts characters that are unable to be used in a filename on
    /// common OS to an underscore.
    /// </summary>
    public static string RemoveInvalidFileNameChars(string value)
    {
      App.CertificateStorage.TextBuilder f = new App.CertificateStorage.TextBuilder(value);
      for (int i = 0; i < f.Length(); i++)
      {
        char c = f[i];
        bool ok = false;
        // Control characters 0 to 31 are also replaced. For example "a:b\t.txt" becomes
        // "a_b_.txt".
        if (c >= 0 && c <= 31)
        {
          ok = true; // control characters
        }
        if (false == ok)
        {
          for (int j = 0; j < invalidFileNameChars.Length; j++)
          {
            if (invalidFileNameChars[j] == c)
            {
              ok = true;
              break;
            }
          }
        }
        if (ok)
        {
          f.SetCharAt(i, '_');
        }
      }
      return f.GetText();
    }

    /// <summary>
    /// Returns the content disposition parameters for the MIMEPart. The format returned takes the 
    /// form "parameter1=xxx; parameter2=yyy; parameter3=zzz" where each parameter represents
    /// an additional header parameters. 
    /// </summary>
    /// <returns>The string form of the Content-Disposition header additional parameters
    /// </returns>
    public string FormatDispositionParameters()
    {
      return BuildDispositionParameters();

    }

    /// <summary> Sets the content ID for the MIMEPart.
    /// </summary>
    /// <param name="content">The content id for the MIMEPart
    /// </param>
    public void SetContentId(string content)
    {
      contentId = content;
    }

    /// <summary> Returns the content ID for the MIMEPart.
    /// </summary>
    /// <returns>A <b>String</b> that represents the content ID for the MIMEPart
    /// </returns>
    public string GetContentId()
    {
      return contentId;
    }

    /// <summary>
    /// Sets the content type for the MIMEPart.The input format string takes the form 
    /// "type; name=xxx; parameter1=xxx; parameter2=yyy; parameter3=zzz" where each parameter 
    /// represents an additional header parameter.
    /// </summary>
    /// <param name="content">The string form of the content type
    /// </param>
    public virtual void SetContentType(string content)
    {

      int i = content.IndexOf(";", System.StringComparison.Ordinal);
      // As with the disposition, a ';' at index 0 leaves the whole string as the content type.
      if (i > 0)
      {

        contentType = StringHelper.Substring(content, 0, i);

        SetContentTypeParameters(StringHelper.Substring(content, i + 1));

      }
      else
        contentType = content;

    }

    /// <summary>
    /// Returns the content type for the MIMEPart.
    /// </summary>
    /// <returns>A <b>String</b> that represents the content type for the MIMEPart
    /// </returns>
    public string GetContentType()
    {
      return contentType;
    }

    /// <summary>
    /// Returns the content type parameters for the MIMEPart.
    /// </summary>
    /// <returns>The string form of the Content-type header additional parameters
    /// </returns>
    public string FormatContentTypeParameters()
    {
      return BuildContentTypeParameters();

    }

    /// <summary>
    /// Sets the content type parameters for the MIMEPart.The input format string takes the form 
    /// "name=xxx; parameter1=xxx; parameter2=yyy; parameter3=zzz" where each parameter 
    /// represents an additional header parameter.
    /// </summary>
    /// <param name="content">The string form of the content type parameters
    /// </param>
    public void SetContentTypeParameters(string content)
    {

      // charset is cleared as well, so it is empty unless the new parameters name it again.
      contentTypeParameters = "";
      charset = "";

      App.CertificateStorage.ObjectList tempParams = NameValuePair.Parse(content);
      for (int i = 0; i < tempParams.Count; i++)
      {
        NameValuePair nvp = (NameValuePair)tempParams[i];
        if (nvp.MatchesName("name"))
        {
          name = HeaderList.Unfold(nvp.GetValue());
        }
        else if (nvp.MatchesName("boundary"))
        {
          boundary = nvp.GetValue();
          // A folded boundary value would hold CRLF, which the body never contains, so the line
          // breaks are removed.
          if (boundary.Contains("\r\n"))
            boundary = boundary.Replace("\r\n", "");
        }
        else
        {
          if (contentTypeParameters.Length > 0)
          {
            contentTypeParameters += "; ";
          }
          contentTypeParameters += nvp.ToString();
          // charset is also kept in the parameter string, so it is written back when the headers
          // are rebuilt.
          if (nvp.MatchesName("charset"))
          {
            charset = nvp.GetValue();
          }
        }

      }

    }

    /// <summary>
    /// Converts an integer encoding value to its corresponding string value.
    /// </summary>
    public void SetTransferEncodingIndex(int encoding)
    {
      transferEncodingCode = encoding;
      // An out-of-range code keeps its number but gets an empty name, so no
      // Content-Transfer-Encoding header is written for it.
      transferEncodingName = (encoding >= 0 && encoding < encodingNames.Length) ? encodingNames[encoding] : "";
    }

    /// <summary>
    /// Gets the integer value of the encoding mechanism that the MIMEPart is set to.
    /// </summary>
    /// <returns>The integer value of the encoding mechanism
    /// </returns>
    public int GetTransferEncodingIndex()
    {
      return transferEncodingCode;
    }

    /// <summary>
    /// Converts a string encoding value to its corresponding integer value.
    /// </summary>
    public void SetTransferEncoding(string encoding)
    {
      encoding = encoding.Trim();
      // A trailing ';' from a header value is dropped before matching. For example "base64; "
      // matches Base64.
      if (encoding.EndsWith(";", System.StringComparison.Ordinal))
      {
        encoding = StringHelper.Substring(encoding, 0, encoding.Length - 1).Trim();
      }
      transferEncodingName = encoding;
      transferEncodingCode = -1;
      // The x- forms of uuencode map to UUEncode, but the original spelling stays in
      // transferEncodingName.
      if (StringHelper.EqualsIgnoreCase("x-uuencode", encoding) || StringHelper.EqualsIgnoreCase("x-uue", encoding))
      {
        transferEncodingCode = UUEncode;
      }
      else
      {
        for (int i = 0; i < encodingNames.Length; i++)
        {
          {
            if (StringHelper.EqualsIgnoreCase(encodingNames[i], encoding))
            {
              transferEncodingCode = i;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the string value of the encoding mechanism that the MIMEPart is set to.
    /// </summary>
    /// <returns>The string value of the encoding mechanism
    /// </returns>
    public string GetTransferEncoding()
    {
      return transferEncodingName;
    }

    /// <summary>
    /// Sets the original name of the object associated with the MIMEPart.
    /// </summary>
    public virtual void SetFileName(string value)
    {
      SetFileNameRaw(value);
    }

    /// <summary>
    /// Sets the original name of the object associated with the MIMEPart.
    /// </summary>
    public void SetFileNameRaw(string value)
    {
      ApplyFileName(value);
    }

    private void ApplyFileName(string value)
    {
      fileName = value;

      int i = value.LastIndexOf('.');
      // The type is guessed from the extension only when no content type is set yet. An unknown
      // extension gives application/octet-stream and leaves the encoding unchanged.
      if (contentType.Length == 0 && i > -1)
      {
        try
        {
          string s = StringHelper.Substring(value, i + 1).ToLower(System.Globalization.CultureInfo.InvariantCulture);

          string[] arr;
          if ((arr = (string[])SystemUtilities.GetSynchronized(mimeTypes, s)) != null)
          {
            SetContentType(arr[0]);
            SetTransferEncoding(arr[1]);
          }
          else
          {
            SetContentType("application/octet-stream");
          }
        }
        catch (System.Exception)
        {
          // ignore exceptions quietly
        }
      }
      // Disposition parameters are cleared on every filename change, even when no type is guessed.
      dispositionParameters = "";

    }

    /// <summary>
    /// Returns the original filename of the object associated with the MIMEPart.
    /// </summary>
    /// <returns>The original filename
    /// </returns>
    public virtual string GetFileName()
    {
      return FileNameValue();
    }

    /// <summary>
    /// Returns the original filename of the object associated with the MIMEPart.
    /// </summary>
    /// <returns>The original filename
    /// </returns>
    public string FileNameValue()
    {
      return fileName;
    }

    /// <summary>
    /// Sets the name of the object associated with the MIMEPart.
    /// </summary>
    public virtual void SetName(string value)
    {
      name = value;
    }

    /// <summary>
    /// Gets the name of the object associated with the MIMEPart.
    /// </summary>
    public string GetName()
    {
      return name;
    }


    /// <summary>
    /// Sets the headers of the MIMEPart to the specified headers.
    /// </summary>
    /// <param name="headers">A vector with the specified headers
    /// </param>
    public void SetHeaders(App.CertificateStorage.ObjectList headers)
    {
      SetHeaders(headers, true);
    }

    /// <summary>
    /// Sets the headers of the MIMEPart to the specified headers.
    /// </summary>
    /// <param name="headers">A vector with the specified headers
    /// </param>
    /// <param name="savenv">Whether or not to load known MIME headers into the part's properties
    /// </param>
    public void SetHeaders(App.CertificateStorage.ObjectList headers, bool savenv)
    {
      ApplyHeaders(headers, savenv, false);
    }

    /// <summary>
    /// Sets the headers of the MIMEPart to the specified headers.
    /// </summary>
    /// <param name="headers">A vector with the specified headers
    /// </param>
    /// <param name="savenv">Whether or not to load known MIME headers into the part's properties
    /// </param>
    /// <param name="keepVersion">Whether the MIME-Version header is kept as well
    /// </param>
    public void ApplyHeaders(App.CertificateStorage.ObjectList headers, bool savenv, bool keepVersion)
    {
      ExtraHeaders.Clear();
      Headers.Clear();
      for (int i = 0; i < headers.Count; i++)
      {
        TextPair hdr = (TextPair)headers[i];
        // bottom is never set to false, so every header, MIME-Version too, goes to Headers and
        // ExtraHeaders stays empty.
        bool bottom = true;

        // extract those headers that are definitive of the MIME structure
        if (hdr.MatchesName("Content-Type"))
        {
          if (savenv)
          {
            SetContentType(hdr.GetValue());
          }
        }
        else if (hdr.MatchesName("Content-ID"))
        {
          if (savenv)
          {
            SetContentId(hdr.GetValue());
          }
        }
        else if (hdr.MatchesName("Content-Disposition"))
        {
          if (savenv)
          {
            SetContentDisposition(hdr.GetValue());
          }
        }
        else if (hdr.MatchesName("Content-Transfer-Encoding"))
        {
          if (savenv)
            SetTransferEncoding(hdr.GetValue());
        }
        else if (false == hdr.MatchesName("MIME-Version") || keepVersion)
        {
          bottom = true;
        }

        if (bottom)
        {
          Headers.Add(hdr);
        }
        else
        {
          ExtraHeaders.Add(hdr);
        }
      }
    }

    /// <summary>
    /// Gets the headers of the mime part as a vector of TextPair objects.  Useful for iterating through a collection of standard headers.
    /// </summary>
    /// <returns>A Vector collection of TextPair objects</returns>
    public App.CertificateStorage.ObjectList GetHeaders()
    {
      // An empty list is rebuilt from the part's fields, so a part built from fields alone still
      // yields headers.
      if (Headers.Count == 0) // make sure attachment header set
      {
        BuildHeaders();
      }
      return Headers;
    }
    /// <summary>
    /// Sets the MIME headers from a string.  Useful for setting headers from raw MIME.
    /// </summary>
    /// <param name="hdrs">String representing the new MIME headers</param>
    public void SetHeadersFromText(string hdrs)
    {
      App.CertificateStorage.ObjectList v = new App.CertificateStorage.ObjectList();
      HeaderList.ParseInto(v, hdrs);
      SetHeaders(v);
    }



    /// <summary>
    /// Gets raw MIME header data as a string
    /// </summary>
    /// <returns>MIME headers as string</returns>
    public string GetHeadersText()
    {
      return HeaderList.Serialize(GetHeaders());
    }


    /// <summary>
    /// Sets the path of the file that holds the MIMEPart's content. Anything set using this method is considered
    /// an explicit part of the MIMEPart.
    /// </summary>
    /// <param name="body">The path of the source file 
    /// </param>
    public void SetSourceFilePath(string body)
    {
      ApplySourceFilePath(body, false);
    }

    /// <summary>
    /// Sets the path of the file that holds the MIMEPart's content.
    /// </summary>
    public void ApplySourceFilePath(string body, bool force)
    {
      // null only clears the path. It leaves the bytes, type and encoding unchanged.
      if (body == null)
      {
        sourceFilePath = "";
        return;
      }
      sourceFilePath = body;
      // A source file and bytes exclude each other. Setting the path drops bytes and the type and encoding that
      // were guessed from them.
      if (contentBytes.Length != 0)
      {
        contentBytes = PlatformInfo.EmptyBytes;
        transferEncodingName = "";
        contentType = "";
      }
      // With no type or encoding (or with force) the file is handled as a Base64 attachment. Its
      // name and type come from the TempFile name.
      if (force || transferEncodingName.Length == 0 && contentType.Length == 0)
      {
        App.CertificateStorage.TempFile f = new App.CertificateStorage.TempFile(body);
        string s = f.GetName();
        SetTransferEncodingIndex(Base64);
        SetName(s);
        SetContentDisposition("attachment");
        ApplyFileName(s);
      }
    }

    /// <summary>
    /// Gets the path of the file that holds the MIMEPart's content.
    /// </summary>
    /// <returns>The path of the source file
    /// </returns>
    public string GetSourceFilePath()
    {
      EnsureContentLoaded(true);
      return sourceFilePath;
    }

    /// <summary>
    /// Sets the MIMEPart to the specified byte array with an offset and a length.
    /// </summary>
    /// <param name="bytes">The bytes to be set for the MIMEPart
    /// </param>
    /// <param name="offset">The offset into the byte array to start from
    /// </param>
    /// <param name="length">The length of the byte array to be set
    /// </param>
    public void SetContentRange(byte[] bytes,
            int offset,
            int length)
    {
      SetContentBytes(StringHelper.CopyRange(bytes, offset, length));
    }
    /// <summary>
    /// Sets the MIMEPart to the specified byte array. Anything set using this method is 
    /// considered an explicit part of the MIMEPart. The Content type will be auto
    /// set to text/plain if there aren't any control chars, else
    /// it is set to application/octet-stream.
    /// </summary>
    /// <param name="bytes">The bytes to be set for the MIMEPart
    /// </param>

    public void SetContentBytes(byte[] bytes)
    {
      contentBytes = (bytes != null) ? bytes : PlatformInfo.EmptyBytes;

      // The reverse of ApplySourceFilePath: setting bytes drops the metadata set for a source file.
      if (sourceFilePath.Length != 0)
      {
        SetName("");
        SetContentDisposition("");
        SetFileNameRaw("");
        transferEncodingName = "";
        contentType = "";
        sourceFilePath = "";
      }
      if (transferEncodingName.Length == 0 && contentType.Length == 0)
      {
        bool hasBinary = false;
        bool hasCrap = false;
        // The scan stops at the first control byte other than CR, LF or tab and marks the content
        // as application/octet-stream. It scans from the end, so a high byte after that point may
        // already have been seen.
        for (int i = contentBytes.Length - 1; i >= 0; i--)
        {
          char c = (char)contentBytes[i];
          if (c < ' ' && false == ('\r' == c || '\n' == c || '\t' == c))
          {
            // contains capture characters - must be binary
            hasBinary = false;
            hasCrap = true;
            break;
          }
          if (c > '~')
          {
            hasBinary = true;
          }
        }
        // Bytes above '~' give quoted-printable; otherwise Base64 is used. For example "héllo" in
        // UTF-8 gives quoted-printable and text/plain.
        SetTransferEncodingIndex(hasBinary ? QuotedPrintable : Base64);
        contentType = hasCrap ? "application/octet-stream" : "text/plain";
      }
      IsContentReady = true; // data is set and available for reading
    }

    /// <summary>
    /// Returns the byte value of the MIMEPart.
    /// </summary>
    /// <returns>An array of bytes with the MIMEPart contents
    /// </returns>
    public byte[] GetBytes()
    {
      return GetDecodedBytes();
    }

    public byte[] GetDecodedBytes()
    {
      EnsureContentLoaded(false);
      return contentBytes;
    }
    public byte[] GetRawBytes()
    {
      return contentBytes;
    }

    private void EnsureContentLoaded(bool asText)
    {
      // Deferred content is loaded once from the body. The body link is then dropped, so later
      // calls never load again, and offset and length now describe the bytes in memory.
      if (IsContentReady == false && parentBody != null)
      {
        parentBody.ReadPart(this, asText);
        IsContentReady = true;
        if (StringHelper.IsNullOrEmpty(charset))
        {
          charset = parentBody.GetCharset();
        }

        parentBody = null;

        contentOffset = 0L;
        encodedLength = contentBytes.Length;

      }

    }

    /// <summary>
    /// Returns the length that has been set for the MIMEPart. The method returns the length
    /// that the MIMEPart would be, if it was set without updating anything. It is used to 
    /// explicitly predict the length of a MIMEPart.
    /// </summary>
    /// <returns>The length that the part would be if set
    /// </returns>
    public int GetContentLength()
    {
      // Until the content is loaded, the length known from the body is used as it stands.
      if (IsContentReady == false)
      {
        return (int)encodedLength;
      }
      int len;

      // A stream whose length cannot be read counts as 0 rather than failing.
      if (contentStream != null)
      {
        try
        {
          len = (int)contentStream.GetLength();
        }
        catch (System.Exception)
        {
          len = 0;
        }
      }
      else
      {
        if (sourceFilePath.Length > 0)
          return (int)new App.CertificateStorage.TempFile(sourceFilePath).Length;

        if (contentBytes != null && contentBytes.Length != 0)
          return (contentBytes.Length);

        if (encodedLength > 0L)
          return (int)encodedLength;

        return 0;
      }

      return len;

    }

    /// <summary>
    /// Sets the source stream of the MIMEPart data. 
    /// </summary>
    /// <param name="stream">The stream containing the MIMEPart data
    /// </param>
    public void SetContentStream(App.CertificateStorage.StreamAdapter stream)
    {
      contentStream = stream;
    }

    /// <summary>
    /// Sets the source stream of the MIMEPart data and a default transfer encoding. 
    /// </summary>
    /// <param name="stream">The stream containing the MIMEPart data
    /// </param>
    public void SetDataSource(App.CertificateStorage.StreamAdapter stream)
    {
      contentStream = stream;
      if (transferEncodingName.Length == 0)
      {
        SetTransferEncodingIndex(Base64);
      }
    }

    /// <summary>
    /// Writes the content of the MIMEPart to the given stream. 
    /// </summary>
    /// <param name="stream">The stream to write the MIMEPart data to
    /// </param>
    /// <exception cref="EngineException">If a problem writing the stream occurs
    /// </exception>
    public void WriteTo(App.CertificateStorage.StreamAdapter stream)
    {
      outputStream = stream;
      try
      {
        stream.Write(GetDecodedBytes());
      }
      catch (System.IO.IOException e)
      {
        throw new EngineException(PdfConstants.WriteErrorCode, "Cannot write to file: " + EngineException.GetMessage(e));
      }
    }

    /// <summary>
    /// Returns the Content-Type parameters string for this MIMEPart.
    /// </summary>
    /// <returns>A string that contains the Content-Type parameters
    /// </returns>
    protected internal virtual string BuildContentTypeParameters()
    {
      App.CertificateStorage.TextBuilder sbOut = new App.CertificateStorage.TextBuilder();
      if (boundary.Length > 0)
      {
        // The boundary is quoted unless the body turns quoting off, since some characters allowed
        // in boundaries need quotes.
        if (parentBody != null && parentBody.GetDontQuoteBoundary())
        {
          sbOut.Append("boundary=" + boundary);
        }
        else
        {
          // append quotes
          sbOut.Append("boundary=\"" + boundary + "\"");
        }
      }

      if (name.Length > 0)
      {
        if (sbOut.Length() > 0)
        {
          sbOut.Append("; ");
        }
        sbOut.Append("name=\"" + name + "\"");
      }

      if (contentTypeParameters.Length > 0)
      {
        if (sbOut.Length() > 0)
        {
          sbOut.Append("; ");
        }
        sbOut.Append(contentTypeParameters);
      }

      return sbOut.GetText();
    }

    /// <summary>
    /// Returns the Content-Disposition parameters string for this MIMEPart.
    /// </summary>
    /// <returns>A string that contains the Content-Disposition parameters
    /// </returns>
    protected internal virtual string BuildDispositionParameters()
    {
      string nm = name;
      string f = fileName;

      App.CertificateStorage.TextBuilder strhdr = new App.CertificateStorage.TextBuilder();
      if (nm.Length > 0)
        strhdr.Append("name=\"" + nm + "\"");
      if (f.Length > 0)
      {
        if (strhdr.Length() > 0)
          strhdr.Append("; ");
        strhdr.Append("filename=\"" + f + "\"");
      }
      if (dispositionParameters.Length > 0)
      {
        if (strhdr.Length() > 0)
          strhdr.Append("; ");
        strhdr.Append(dispositionParameters);
      }

      return strhdr.GetText();
    }

    /// <summary>
    /// Rebuilds the header list of the MIMEPart from its properties and extra headers.
    /// </summary>
    protected internal virtual void BuildHeaders()
    {
      // if there is a content-id, use it
      Headers.Clear();
      // Headers are rebuilt in a fixed order: Content-Id, Content-Disposition, Content-Type,
      // Content-Transfer-Encoding, then extra headers. Empty fields are left out.
      string msgID = GetContentId();
      if (msgID.Length > 0)
      {
        Headers.Add(new TextPair("Content-Id", msgID));
      }

      string disposition = GetContentDisposition();
      if (disposition.Length > 0)
      {
        string dispHdr = FormatDispositionParameters();
        if (dispHdr.Length > 0)
        {
          disposition = disposition + "; " + dispHdr;
        }
        Headers.Add(new TextPair("Content-Disposition", disposition));
      }

      string type = GetContentType();
      if (type.Length > 0)
      {
        string typeHdr = FormatContentTypeParameters();
        if (typeHdr.Length > 0)
        {
          type = type + "; " + typeHdr;
        }
        Headers.Add(new TextPair("Content-Type", type));
      }

      string transfer = GetTransferEncoding();
      if (transfer.Length > 0)
      {
        Headers.Add(new TextPair("Content-Transfer-Encoding", transfer));
      }

      int end = ExtraHeaders.Count;
      for (int i = 0; i < end; i++)
      {
        TextPair header = (TextPair)ExtraHeaders[i];
        Headers.Add(header);
      }
    }

    /// <summary>
    /// Gets the source of the content of this MIMEPart.
    /// </summary>
    /// <returns>The source input stream if it exists, otherwise null
    /// </returns>
    public App.CertificateStorage.StreamAdapter GetContentStream()
    {
      return contentStream;
    }

    /// <summary>
    /// Gets the stream the content of this MIMEPart was last written to.
    /// </summary>
    /// <returns>
    /// The output stream if it is available, otherwise return null
    /// </returns>
    public App.CertificateStorage.StreamAdapter GetOutputStream()
    {
      return outputStream;
    }

    public override object Clone()
    {
      // A memberwise copy shares the header lists, byte array and streams with the original.
      return base.MemberwiseClone();
    }

    /// <summary>
    /// Returns the charset of the part, guessing it from the content when it is
    /// not set and the content is raw.
    /// </summary>
    public override string GetDescription()
    {
      // Only raw content with no charset is guessed. Reading the bytes may trigger a deferred load
      // from the body.
      if (StringHelper.IsNullOrEmpty(charset) && IsContentRaw())
      {
        byte[] arr = GetDecodedBytes();
        if (arr != null && arr.Length != 0)
        {
          return StringHelper.GuessCharset(arr);
        }
      }
      return charset;
    }

    public void SetCharset(string csetName)
    {
      charset = csetName;
    }

    /// <summary>
    /// Returns the content type and transfer encoding for the extension of a filename
    /// </summary>
    /// <param name="filename"></param>
    /// <returns>The content type and transfer encoding, or null if unknown</returns>
    public static string[] GetMimeTypeForFileName(string filename)
    {
      if (StringHelper.IsNullOrEmpty(filename))
      {
        return null;
      }
      // With no '.', i is -1 and the whole name is looked up as the extension. The lookup is not
      // lowercased, unlike in ApplyFileName.
      int i = filename.LastIndexOf(".", System.StringComparison.Ordinal);
      string s = StringHelper.Substring(filename, i + 1);
      return (string[])SystemUtilities.GetSynchronized(mimeTypes, s);
    }
  }
}
