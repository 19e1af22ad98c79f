/*
 * Holds the state of one PDF signature field and checks or prepares its signed data: the byte
 * ranges and the Contents string mark which parts of the source file are digested, and a
 * SecurityHandler set through SetSecurityHandler does the hashing and key checks. Verify streams
 * each byte range through the handler and compares the digest, while ComputeSignedLength and
 * IsByteRangeValid check that two ranges sit exactly around the Contents data. The update methods
 * first pass CheckCanUpdate, and a successful ComputeSignatureValue blocks any later update.
 * TrustedListLoader walks a semicolon-separated list of trusted-list sources and fetches them
 * through an IStringSink, which must be set with SetDownloader first. Downloads are kept in
 * TrustedListCache, a static URL-to-content store that every loader shares under one lock.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning2
{
  internal class PdfSignature : CloneableBase
  {
    /// <summary>
    /// Permission levels run from 0 to 4. PermitNoChanges and PermitFormFill reuse the values of
    /// levels 1 and 2.
    /// </summary>
    public const int PermitNone = 0;
    public const int PermitNoChangesLevel = 1;
    public const int PermitFormFillLevel = 2;
    public const int PermitAnnotateLevel = 3;
    public const int PermitAllLevel = 4;

    public const int PermitNoChanges = 1;
    public const int PermitFormFill = 2;

    public AcroFormSigner Document;

    public bool IsSealed;
    public bool IsWidgetInvisible;
    public bool HasLongTermData;
    public bool IsDocumentOpen;
    public bool HasCertificate;
    public bool HasRevocationData;
    public bool IsEncrypted;
    public bool IsSigned;

    public int SignatureKind;
    public int ChangeCount;
    public int ValidationStep;
    public PdfDictionary SignatureDictionary;
    public int SignatureFlags;
    public PdfArray Appearance;
    public PdfString Contents;
    public PdfObject Profile;

    private SecurityHandler _securityHandler;

    public DateTimeValue SigningTime;

    public string SignerName = "";
    public string ContactInfo = "";
    public string Location = "";
    public string Reason = "";
    public string TimeStampUrl = "";
    public string FullFieldName = "";

    /// <summary>
    /// The default 24 is the digest code that Verify pairs with a 16-byte reference digest.
    /// ResetState sets it back to 24.
    /// </summary>
    public int HashAlgorithmId = 24;
    public FieldMatchMode Format = FieldMatchMode.fmaUnknown;
    public int ValidationLevel = 3;
    public int SignatureVersion = 1;

    public System.Collections.Generic.IList<string> Warnings = new System.Collections.Generic.List<string>();

    public SignatureReferenceSet ValidationState = new SignatureReferenceSet();
    public SignatureAppearance PageState = new SignatureAppearance();

    public byte[] SignatureValue = PdfConstants.EmptyBytes;
    public byte[] DocumentDigest = PdfConstants.EmptyBytes;

    /// <summary>
    /// These are parallel lists, so entry i of each describes one range. AddByteRange and
    /// ClearByteRanges change both together, which keeps the lists the same length.
    /// </summary>
    private System.Collections.Generic.IList<int> _rangeOffsets = new System.Collections.Generic.List<int>();
    private System.Collections.Generic.IList<int> _rangeLengths = new System.Collections.Generic.List<int>();

    private System.Collections.Generic.IList<SignatureDictionaryReference> _references = new System.Collections.Generic.List<SignatureDictionaryReference>();

    /// <summary>
    /// PageState gets its owner before ResetState runs, because the reset calls into PageState.
    /// </summary>
    public PdfSignature()
    {
      PageState.SetDocument(this);
      ResetState();
    }

    public void ResetState()
    {
      IsSealed = false;
      IsWidgetInvisible = false;
      HasLongTermData = false;
      IsDocumentOpen = false;
      HashAlgorithmId = 24;
      HasCertificate = false;
      HasRevocationData = false;
      SignatureFlags = 0;
      IsEncrypted = false;
      IsSigned = false;
      ChangeCount = 0;
      ValidationLevel = 3;
      ValidationStep = 0;
      Format = FieldMatchMode.fmaUnknown;
      SignatureVersion = 1;
      SignatureKind = 0;
      SignatureDictionary = null;
      _securityHandler = null;
      Appearance = null;
      Contents = null;
      Profile = null;
      PageState.ResetToDefaults();
      // This leaves at least one page index after the reset, so GetPageIndex returns this 0 rather
      // than -1.
      PageState.PageIndexes.Add(0);
      ValidationState.ResetAll();
      SignerName = "";
      ContactInfo = "";
      Location = "";
      Reason = "";
      TimeStampUrl = "";
      FullFieldName = "";
      Warnings.Clear();
      SignatureValue = PdfConstants.EmptyBytes;
      DocumentDigest = PdfConstants.EmptyBytes;
      _rangeOffsets.Clear();
      _rangeLengths.Clear();
      SigningTime = null;
      _references.Clear();
    }

    /// <summary>
    /// Only kinds 0, 1 and 2 are digested; for any other kind this returns false without reading
    /// the file. skipReferenceDigests matters only for kind 1 and skips the per-reference digest
    /// comparison.
    /// </summary>
    public bool Verify(bool skipReferenceDigests)
    {
      if (_securityHandler == null)
      {
        throw new EngineException(891, "No security handler available.");
      }

      bool valid = false;
      ByteBuffer digest = new ByteBuffer();
      if (SignatureKind == 0 || SignatureKind == 1 || SignatureKind == 2)
      {
        if (_securityHandler.Document == null || _securityHandler.Document.Document.GetSource() == null)
        {
          throw new EngineException(891, "Document not found.");
        }

        ByteStreamReader reader = _securityHandler.Document.Document.GetSource();
        // The reader position is saved here and restored in finally, so the caller's stream
        // position survives the digest pass and any exception.
        long savedOffset = reader.GetStreamOffset();
        try
        {
          // The handler is ended and then reset so the digest starts empty. The ranges are then
          // fed in list order, and OnKeyDerived writes the result into digest.
          _securityHandler.OnSignatureEnd(Document.Document);
          _securityHandler.ResetState();

          for (int count = GetByteRangeCount(), i = 0; i < count; i++)
          {
            DigestRange(reader, _rangeOffsets[i], _rangeLengths[i]);
          }

          _securityHandler.OnKeyDerived(digest);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
          // Only cryptographic exceptions are rewrapped, with code 838; all other exceptions
          // propagate unchanged.
          throw new EngineException(838, EngineException.GetErrorMessage(ex));
        }
        finally
        {
          reader.Rewind(savedOffset);
        }

        valid = _securityHandler.IsValidUserKey(digest.ToArray());
        if (SignatureKind == 1 & valid)
        {
          if (_references.Count == 0)
          {
            throw new EngineException(854, "Invalid signature reference.");
          }

          if (!_securityHandler.Document.SupportsReferences())
          {
            throw new EngineException(883, "Invalid signature reference.");
          }

          if (!skipReferenceDigests)
          {
            // Each reference recomputes its digest into the shared buffer. Code 24 expects 16
            // bytes, code 23 expects 20, and any other code throws. Once valid turns false it
            // stays false, but the loop still runs, so a later reference with a bad code or length
            // still throws.
            int expectedLength = 0;
            for (int i = 0; i < _references.Count; i++)
            {
              SignatureDictionaryReference reference = _references[i];
              _securityHandler.ApplySignatureTransform(reference, digest);
              if (reference.DigestCode == 24)
              {
                expectedLength = 16;
              }
              else if (reference.DigestCode == 23)
              {
                expectedLength = 20;
              }
              else
              {
                throw new EngineException(851, "Unsupported hash algorithm.");
              }

              if (reference.DigestValueBuffer.GetLength() != expectedLength)
              {
                throw new EngineException(853, "Invalid digest.");
              }

              valid = valid && digest.ContentEquals(reference.DigestValueBuffer.ToArray());
            }
          }
        }
      }

      return valid;
    }

    /// <summary>
    /// The copy starts at the first range's offset and runs over both ranges plus the Contents data
    /// in between. For example, ranges (0,100) and (150,50) with 50 bytes of Contents data give a
    /// 200-byte copy from offset 0.
    /// </summary>
    public void SignWith(ByteStreamAdapter output)
    {
      long length = ComputeSignedLength();
      PdfHelper.CopyRange(Document.Document.GetSource(), _rangeOffsets[0], length, output, true);
    }

    /// <summary>
    /// This makes the same checks as ComputeSignedLength but returns false instead of throwing. For
    /// kinds other than 0 and 1 it only requires the first range to end before the second begins.
    /// </summary>
    public bool IsByteRangeValid()
    {
      if (Document == null || _securityHandler == null)
      {
        throw new EngineException(891, "Document not found.");
      }

      if (Contents == null || _rangeOffsets.Count != 2)
      {
        return false;
      }

      if (_rangeOffsets[0] != 0)
      {
        return false;
      }

      long position;
      if (SignatureKind == 0 || SignatureKind == 1)
      {
        // For kinds 0 and 1 the first range must end exactly at Contents.GetEndOffset, and the
        // second must start right after the Contents data. With a first range (0,100) and 50 bytes
        // of data, the second range must start at 150.
        position = Contents.GetEndOffset();
        if (_rangeOffsets[0] + _rangeLengths[0] != position)
        {
          return false;
        }

        if (_rangeOffsets[1] != position + Contents.GetDataLength())
        {
          return false;
        }
      }
      else if (_rangeOffsets[0] + _rangeLengths[0] >= _rangeOffsets[1])
      {
        return false;
      }

      ByteStreamReader reader = Document.Document.GetSource();
      // If bytes remain after the second range, the last startxref found when searching up to that
      // range's end must lie inside the second range. If the range reaches the reader position,
      // this check is skipped.
      if (_rangeOffsets[1] + _rangeLengths[1] < reader.GetPosition())
      {
        long savedOffset = reader.GetStreamOffset();
        try
        {
          position = _securityHandler.Document.Document.FindLastStartXRef(reader, _rangeOffsets[1] + _rangeLengths[1]);
        }
        finally
        {
          reader.Rewind(savedOffset);
        }

        if (position < _rangeOffsets[1] || position > _rangeOffsets[1] + _rangeLengths[1])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// After the guard, the handler writes its result into a one-element array, and that value
    /// becomes Document.IsModified.
    /// </summary>
    public void CheckModificationAllowed()
    {
      CheckCanUpdate();

      bool[] modified = new bool[1];
      _securityHandler.ApplyCryptFlags(modified);
      Document.IsModified = modified[0];
    }

    public void ComputeSignatureValue()
    {
      CheckCanUpdate();

      ByteBuffer buffer = new ByteBuffer();
      _securityHandler.FinalizeKeyBuffer(buffer);
      // The decoded Contents gives the reserved space. For example, a 300-byte finalized value
      // against 256 bytes of space throws 866 and leaves SignatureValue unchanged.
      byte[] space = Contents.DecodeString();
      if (buffer.GetLength() > space.Length)
      {
        throw new EngineException(866, "Not enough space for signature.");
      }

      SignatureValue = buffer.ToArray();
      // Once this flag is set, CheckCanUpdate throws 864, so a second ComputeSignatureValue or
      // CheckModificationAllowed call fails.
      Document.IsSignatureUpdated = true;
    }

    /// <summary>
    /// The handler takes the Document value current at this call. Assigning Document afterwards
    /// does not reach the handler.
    /// </summary>
    public void SetSecurityHandler(SecurityHandler handler)
    {
      _securityHandler = handler;
      if (handler != null)
      {
        handler.Document = Document;
      }
    }

    public SecurityHandler GetSecurityHandler()
    {
      return _securityHandler;
    }

    public string GetFilterName()
    {
      if (SignatureDictionary != null)
      {
        return SignatureDictionary.GetStringValue("Filter", "", false);
      }

      return "";
    }

    /// <summary>
    /// The checks run in this order, so the first failing one decides the error code. The range
    /// check only counts the ranges; their positions are checked in ComputeSignedLength.
    /// </summary>
    private void CheckCanUpdate()
    {
      if (Document == null)
      {
        throw new EngineException(891, "Document not found.");
      }

      if (Contents == null)
      {
        throw new EngineException(855, "Invalid signature contents.");
      }

      if (_rangeOffsets.Count != 2)
      {
        throw new EngineException(856, "Invalid signature byte range.");
      }

      if (_securityHandler == null)
      {
        throw new EngineException(891, "No security handler available.");
      }

      // A document that is encrypted and already carries signatures is refused here. Either
      // condition alone passes.
      if (Document.IsEncryptedDocument() && Document.HasSignatures())
      {
        throw new EngineException(863, "Cannot update encrypted document.");
      }

      if (Document.IsSignatureUpdated)
      {
        throw new EngineException(864, "Cannot modify document after signature update.");
      }
    }

    public int GetPageIndex()
    {
      if (PageState.PageIndexes.Count > 0)
      {
        return PageState.PageIndexes[0];
      }

      return -1;
    }

    /// <summary>
    /// The whole list is replaced by a single entry, but only when the index differs from the first
    /// entry. If it matches, any further entries stay.
    /// </summary>
    public void SetPageIndex(int pageIndex)
    {
      int current = GetPageIndex();
      if (pageIndex != current)
      {
        PageState.PageIndexes.Clear();
        PageState.PageIndexes.Add(pageIndex);
      }
    }

    public long ComputeSignedLength()
    {
      if (Document == null || _securityHandler == null)
      {
        throw new EngineException(891, "Document not found.");
      }

      if (Contents == null)
      {
        throw new EngineException(855, "Invalid signature contents.");
      }

      if (_rangeOffsets.Count != 2)
      {
        throw new EngineException(856, "Invalid signature byte range.");
      }

      long position = Contents.GetEndOffset();
      if (_rangeOffsets[0] != 0 || _rangeOffsets[0] + _rangeLengths[0] != position)
      {
        throw new EngineException(857, "Byte range does not cover the entire document.");
      }

      if (_rangeOffsets[1] != position + Contents.GetDataLength())
      {
        throw new EngineException(857, "Byte range does not cover the entire document.");
      }

      ByteStreamReader reader = Document.Document.GetSource();
      if (_rangeOffsets[1] + _rangeLengths[1] < reader.GetPosition())
      {
        long savedOffset = reader.GetStreamOffset();
        try
        {
          position = _securityHandler.Document.Document.FindLastStartXRef(reader, _rangeOffsets[1] + _rangeLengths[1]);
        }
        finally
        {
          reader.Rewind(savedOffset);
        }

        if (position < _rangeOffsets[1] || position > _rangeOffsets[1] + _rangeLengths[1])
        {
          throw new EngineException(857, "Byte range does not cover the entire document.");
        }
      }

      return _rangeLengths[0] + Contents.GetDataLength() + _rangeLengths[1];
    }

    /// <summary>
    /// The caller fills in the new reference, which is the same instance now stored in the list.
    /// </summary>
    public SignatureDictionaryReference AddReference()
    {
      int index = _references.Count;
      SignatureDictionaryReference reference = new SignatureDictionaryReference();
      _references.Add(reference);
      return _references[index];
    }

    public void ClearReferences()
    {
      _references.Clear();
    }

    public SignatureDictionaryReference GetReference(int index)
    {
      if (index >= 0 && index < _references.Count)
      {
        return _references[index];
      }

      // Any index outside 0 to Count-1, negatives included, throws 815 instead of the list's own
      // exception.
      throw new EngineException(815, "Index out of bounds.");
    }

    public int GetReferenceCount()
    {
      return _references.Count;
    }

    public int GetByteRangeCount()
    {
      return _rangeOffsets.Count;
    }

    public void AddByteRange(int offset, int length)
    {
      _rangeOffsets.Add(offset);
      _rangeLengths.Add(length);
    }

    public void ClearByteRanges()
    {
      _rangeOffsets.Clear();
      _rangeLengths.Clear();
    }

    /// <summary>
    /// The range is read in chunks of at most 8192 bytes from the given offset. For example, a
    /// length of 20000 reads 8192, 8192 and then 3616 bytes. A negative read count stops the loop,
    /// and the rest of the range is not digested.
    /// </summary>
    private void DigestRange(ByteStreamReader reader, int offset, int length)
    {
      byte[] buffer = new byte[8192];
      reader.Rewind(offset);
      while (length > 0)
      {
        int toRead = buffer.Length;
        if (toRead > length)
        {
          toRead = length;
        }

        int read = reader.ReadBytes(buffer, 0, toRead);
        if (read < 0)
        {
          break;
        }

        _securityHandler.CanPassThroughBytes(buffer, 0, read);
        length -= read;
      }
    }
  }

  internal class TrustedListLoader : TrustedListManager
  {
    private IStringSink _downloader;
    private string _content = "";

    public void SetDownloader(IStringSink downloader)
    {
      _downloader = downloader;
    }

    public void SetContent(string content)
    {
      _content = content;
    }

    public string GetContent()
    {
      return _content;
    }

    /// <summary>
    /// Null or empty content returns "" without setting the allowed countries. Each source is
    /// trimmed and handled on its own: an exception is reported through ReportError with code 833,
    /// and the loop moves on. The result comes from GetCaCertificates after all sources have been
    /// processed.
    /// </summary>
    public string ProcessLists(string[] allowedCountries)
    {
      if (_content != null && _content.Length > 0)
      {
        SetAllowedCountries(allowedCountries);

        LineReader tokens = new LineReader();
        tokens.SetSkipEmptyTokens(true);
        tokens.SetTextAndDelimiters(_content, ";");

        while (tokens.HasMoreTokens())
        {
          string location = tokens.NextToken();
          location = location.Trim();

          try
          {
            // The placeholder %EUTL% maps to a fixed built-in URL. The http and https prefixes are
            // matched case-insensitively, valid file names are read from disk, and anything else
            // throws 833, which the catch below reports.
            if (location.Equals("%EUTL%"))
            {
              ProcessLocation("https://ec.europa.eu/tools/lotl/eu-lotl.xml");
            }
            else if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
              ProcessLocation(location);
            }
            else if (PdfHelper.IsValidFileName(location))
            {
              byte[] data = CertificateHelper.ReadFileBytes(location);
              ParseTslContent(StringHelper.BytesToString(data));
            }
            else
            {
              throw new EngineException(833, "Unsupported Trusted List format.");
            }
          }
          catch (System.Exception ex)
          {
            string message = "Cannot process Trusted List \"" + location + "\" due to error " + EngineException.GetErrorCode(ex).ToString() + ". " + EngineException.GetErrorMessage(ex);
            ReportError(833, message);
          }
        }

        return GetCaCertificates();
      }

      return "";
    }

    /// <summary>
    /// On a parse failure with a non-empty url, the failure is logged and the list is downloaded
    /// again, bypassing the cache, then parsed once more. A second failure propagates. With an
    /// empty url the original exception is rethrown.
    /// </summary>
    protected internal override void AddOrUpdateList(string url, string content)
    {
      try
      {
        base.AddOrUpdateList(url, content);
      }
      catch (EngineException ex)
      {
        if (url.Length > 0)
        {
          string message = "Failed to parse TSL for " + url + " with error \"" + EngineException.GetErrorMessage(ex) + "\". Try downloading it again.";
          SetXmpEntry(2, message);

          string downloaded = FetchTsl(url, false);
          base.AddOrUpdateList(url, downloaded);
        }
        else
        {
          throw ex;
        }
      }
    }

    /// <summary>
    /// This is used for an expired list: it logs the expiry and downloads again, bypassing the
    /// cache.
    /// </summary>
    protected internal override string RetryFetch(string url)
    {
      SetXmpEntry(1, "Downloaded TSL (" + url + ") is expired.");
      return FetchTsl(url, false);
    }

    /// <summary>
    /// A cached entry with empty content counts as a miss, since Retrieve also returns "" when
    /// nothing is stored. Each download is stored in the cache and replaces any earlier entry for
    /// the same URL. Only DownloadTsl passes useCache as true.
    /// </summary>
    private string FetchTsl(string url, bool useCache)
    {
      string content;

      if (useCache)
      {
        string cached = TrustedListCache.Retrieve(url);
        if (cached.Length > 0)
        {
          SetXmpEntry(2, "Found cached data for " + url);
          return cached;
        }
      }

      SetXmpEntry(1, "Downloading TSL from " + url);
      content = _downloader.GetStringValue(url);
      SetXmpEntry(2, "Downloaded TSL size: " + content.Length.ToString());
      TrustedListCache.Store(url, content);

      return content;
    }

    ///<exclude/>
    public override string DownloadTsl(string url)
    {
      return FetchTsl(url, true);
    }

    ///<exclude/>
    public override void RemoveXmpEntry(string name)
    {
    }

    ///<exclude/>
    public override void SetXmpEntry(int level, string message)
    {
      // All log messages go to the downloader together with their level, so SetDownloader must
      // come before any logging call.
      _downloader.SetStringAt(level, message);
    }

    ///<exclude/>
    public override void SetXmpNamespace(string value)
    {
      // The namespace value is forwarded to the downloader under entry code 839.
      _downloader.SetStringEntry(839, value);
    }

    private void ReportError(int code, string message)
    {
      _downloader.SetStringEntry(code, message);
    }
  }

  internal class TrustedListCache
  {
    /// <summary>
    /// Entry i of these two lists forms one pair. Both are static, so every loader in the process
    /// shares them.
    /// </summary>
    private static System.Collections.Generic.IList<string> _urls = new System.Collections.Generic.List<string>();
    private static System.Collections.Generic.IList<string> _contents = new System.Collections.Generic.List<string>();
    private static object _lock = new object();

    private TrustedListCache() { }

    /// <summary>
    /// The earlier entry is removed first, so each URL appears at most once and the newest entry is
    /// last. Remove takes the same lock again, which works because a C# lock is reentrant on the
    /// same thread.
    /// </summary>
    public static void Store(string url, string content)
    {
      lock (_lock)
      {
        Remove(url);

        _urls.Add(url);
        _contents.Add(content);
      }
    }

    public static void Remove(string url)
    {
      lock (_lock)
      {
        int index = IndexOf(url);
        if (index >= 0)
        {
          _urls.RemoveAt(index);
          _contents.RemoveAt(index);
        }
      }
    }

    /// <summary>
    /// A miss returns "", so callers cannot tell a missing entry from stored empty content.
    /// </summary>
    public static string Retrieve(string url)
    {
      lock (_lock)
      {
        int index = IndexOf(url);
        if (index >= 0)
        {
          return _contents[index];
        }
      }

      return "";
    }

    /// <summary>
    /// Each entry is written as a URL line followed by a line of its content in base64, so content
    /// spanning several lines stays on one. Like the other members, this one reads the lists while
    /// holding the lock.
    /// </summary>
    public static string Export()
    {
      TextBuilder builder = new TextBuilder();

      lock (_lock)
      {
        int count = _urls.Count;
        for (int i = 0; i < count; i++)
        {
          builder.Append(_urls[i]);
          builder.AppendChar('\n');
          string content = _contents[i];
          builder.Append(StringHelper.ToBase64(StringHelper.GetBytes(content)));
          builder.AppendChar('\n');
        }
      }

      return builder.Build();
    }

    /// <summary>
    /// The whole cache is replaced. Lines are read as pairs of a URL line and a base64 content
    /// line, and a line that does not start with "http" is skipped on its own. Store is called
    /// while the lock is already held, which the reentrant lock allows.
    /// </summary>
    public static void Import(string data)
    {
      LineReader lines = new LineReader();
      lines.SetTextAndDelimiters(data, "\n");
      lines.SetSkipEmptyTokens(true);

      lock (_lock)
      {
        _urls.Clear();
        _contents.Clear();

        while (lines.HasMoreTokens())
        {
          string url = lines.NextToken();
          url = url.Trim();
          if (url.Length != 0 && url.ToLower(System.Globalization.CultureInfo.InvariantCulture).StartsWith("http", StringComparison.OrdinalIgnoreCase))
          {
            string content = StringHelper.BytesToString(StringHelper.DecodeBase64(lines.NextToken()));
            Store(url, content);
          }
        }
      }
    }

    /// <summary>
    /// Matching uses exact, case-sensitive Equals. Every caller already holds the lock.
    /// </summary>
    private static int IndexOf(string url)
    {
      int count = _urls.Count;
      for (int i = 0; i < count; i++)
      {
        if (_urls[i].Equals(url))
        {
          return i;
        }
      }

      return -1;
    }
  }
}
