/*
 * Verifies CMS/PKCS #7 signed data that arrives as a stream, either as a multipart message whose
 * boundary comes from the supplied Content-Type headers or as a single encapsulated blob that may
 * be PEM armored or Base64 encoded. Callers pass chunks to ProcessInput or ProcessInputAsync
 * repeatedly. In multipart mode a small state machine splits the input into signed content, which
 * is hashed and copied to the output, and a signature part that is kept for later; other input
 * goes through a ContentInfoDecoder, which hands encapsulated content back through WriteAsync.
 * Finish or FinishAsync must come last: it flushes buffered bytes, decodes the signature, hashes
 * any detached source, finalizes the digests and checks the SignerInfos, then stores the results
 * that the getters return. Verify and VerifyAsync check a complete signature against given content
 * or a precomputed hash without the streaming path.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PdfSigning
{
  /// <summary>
  /// Implements IAsyncWriter so that the ContentInfoDecoder created in the constructor can pass
  /// encapsulated content back into WriteAsync. All parse state, buffers and running digests live
  /// in fields, so one instance carries one message from the first ProcessInput call through
  /// Finish.
  /// </summary>
  internal class SignedDataVerifier : 
    IAsyncWriter
  {
    /// <summary>
    /// Receives the signed content bytes in the order they are hashed. The last argument of Append
    /// is true for the piece that ends the content.
    /// </summary>
    private IAsyncStreamOps _output;

    /// <summary>
    /// Parses non-multipart input incrementally. In multipart mode it is fed the whole decoded
    /// signature part at once in Finish.
    /// </summary>
    private ContentInfoDecoder _decoder;

    private Certificate2 _signerCertificate;

    /// <summary>
    /// Caller-supplied certificates, searched first when matching a signer. An entry whose stored
    /// subject is "*" can load a certificate from a store in FindCertificate. The list must be
    /// non-null when verification runs, because its Count is read without a null check before the
    /// search.
    /// </summary>
    private App.Core.ObjectList _signerCerts;

    /// <summary>
    /// Certificates carried inside the SignedData. They are filled by VerifySignedData and serve as
    /// the fallback search list and as the source of _verifiedCerts.
    /// </summary>
    private App.Core.ObjectList _messageCerts;

    /// <summary>
    /// Running digests of the signed content, one per algorithm. A field stays null when the micalg
    /// header selects another algorithm or when creating it failed; UpdateDigests then skips it and
    /// FinalizeDigest returns null for it.
    /// </summary>
    private HashAlgorithm _md5;

    private HashAlgorithm _sha1;

    private HashAlgorithm _sha256;

    private HashAlgorithm _sha384;

    private HashAlgorithm _sha512;

    private HashAlgorithm _sha224;

    /// <summary>
    /// Names for the _state values that ProcessInput's numbered switch cases walk through in order:
    /// before the first boundary, the signed part's MIME headers, its body, the signature part's
    /// headers, the signature body, and done. No case handles 5, so input after the signature's
    /// closing boundary is ignored.
    /// </summary>
    private const int StateStart = 0;

    private const int StateHeaders = 1;

    private const int StateContent = 2;

    private const int StateSignatureHeaders = 3;

    private const int StateSignature = 4;

    private const int StateDone = 5;

    /// <summary>
    /// Current multipart parse position. It carries over between ProcessInput calls so that a
    /// boundary or a blank line split across chunks is still found.
    /// </summary>
    private int _state;

    /// <summary>
    /// Becomes non-null once the single-blob input is known to be Base64, either from a PEM body or
    /// from sniffing the first chunk. After that, every later chunk is decoded with it.
    /// </summary>
    private Base64Decoder _base64Decoder;

    /// <summary>
    /// Number of encapsulated content bytes held in _contentBuffer that have not yet been hashed or
    /// written. WriteAsync resets it to zero on each flush.
    /// </summary>
    private int _pendingCount;

    /// <summary>
    /// When true, multipart body chunks are converted to CRLF line endings before they are hashed
    /// and written.
    /// </summary>
    private bool _normalizeLineEndings;

    /// <summary>
    /// When true, VerifySignerInfo rejects any signer whose signature algorithm is not the PSS one.
    /// </summary>
    private bool _requirePss;

    /// <summary>
    /// When true and events are set, verification only reports signer certificate data through
    /// events and skips checking the signature.
    /// </summary>
    private bool _certsOnly;

    /// <summary>
    /// When true, VerifySignerInfo runs CertificateBuilder.ValidateChain on the signer certificate
    /// and fails with code 280 if that reports an error.
    /// </summary>
    private bool _validateChain;

    private ITextEvents _events;

    /// <summary>
    /// Optional stream holding the signed content when it travels apart from the signature. Finish
    /// reads it to the end and hashes it in place of any encapsulated content.
    /// </summary>
    private App.Core.ByteStream _detachedSource;

    private IFileWriter _logger;

    /// <summary>
    /// Same as the main constructor with ignoreMicAlg false, so a micalg parameter in the headers
    /// limits hashing to that one algorithm.
    /// </summary>
    internal SignedDataVerifier(ITextEvents events, IAsyncStreamOps output, App.Core.ObjectList signerCerts, string headers): 
      this(events, output, signerCerts, headers, false)
    {
    }

    /// <summary>
    /// Decoded bytes the ContentInfoDecoder has not consumed yet. They are prepended to the next
    /// chunk so that an ASN.1 element split across calls is decoded whole.
    /// </summary>
    private byte[] _pending = new byte[0];

    /// <summary>
    /// Digest of the signed content for the signer's algorithm, set by Finish. It stays an empty
    /// array until then.
    /// </summary>
    private byte[] _contentHash = new byte[0];

    /// <summary>
    /// Raw signature part collected by the multipart state machine. Finish replaces it with the
    /// decoded bytes.
    /// </summary>
    private byte[] _signatureData = new byte[0];

    /// <summary>
    /// The multipart delimiter "--" plus the boundary parameter. When it is empty, ProcessInput
    /// takes the single-blob decoder path instead of the state machine.
    /// </summary>
    private byte[] _boundary = new byte[0];

    /// <summary>
    /// Accumulates multipart input between calls so the state machine can search across chunk
    /// edges. Consumed bytes are removed from its front.
    /// </summary>
    private ByteBuffer _buffer = new ByteBuffer();

    /// <summary>
    /// Certificates from the message that follow the matched signer certificate in _messageCerts;
    /// they are used as the chain for validation. Entries only accumulate: nothing here clears the
    /// list, so attempts on several signers all add to it.
    /// </summary>
    private App.Core.ObjectList _verifiedCerts = new App.Core.ObjectList();

    /// <summary>
    /// True until the first chunk reaches the sniffing step, so only that chunk decides whether the
    /// input is Base64.
    /// </summary>
    private bool _detectEncoding = true;

    private PemStreamFilter _pemFilter = new PemStreamFilter();

    /// <summary>
    /// 64 KB staging area that WriteAsync fills before hashing and writing in larger pieces.
    /// </summary>
    private byte[] _contentBuffer = new byte[65536];

    /// <summary>
    /// Result strings copied from the winning SigningOptions in Finish. Each stays empty until
    /// then.
    /// </summary>
    private string _hashAlgorithm = "";

    private string _capabilities = "";

    private string _signingTime = "";

    private string _signatureAlgorithm = "";

    /// <summary>
    /// Reads micalg and boundary from the Content-Type header text, sets up multipart mode when a
    /// boundary is present, and creates only the hash the micalg names, or all of them when it is
    /// absent, unknown or ignored. A CryptographicException raised while creating a hash is
    /// rethrown as PdfException 10220.
    /// </summary>
    internal SignedDataVerifier(ITextEvents events, IAsyncStreamOps output, App.Core.ObjectList signerCerts, string headers, bool ignoreMicAlg)
    {
      this._events = events;
      this._output = output;
      this._signerCerts = signerCerts;
      this._decoder = new ContentInfoDecoder(this);
      try
      {
        // One-element arrays act as out parameters that ParseContentType fills in.
        string[] micAlg = new string[1]
        {
          ""
        };
        string[] boundary = new string[1]
        {
          ""
        };
        this.ParseContentType(headers, micAlg, boundary);
        // A non-empty boundary switches ProcessInput to the multipart state machine. For example,
        // boundary abc gives the delimiter bytes "--abc".
        if (boundary[0] != null && boundary[0].Length > 0)
        {
          this._boundary = StringUtil.ToBytes("--" + boundary[0]);
          SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Input message boundary: " + boundary[0]);
        }
        // Clearing micalg sends control to the final else branch, so all digests are computed and
        // the SignerInfo's own digest algorithm decides which one is used.
        if (ignoreMicAlg)
        {
          micAlg[0] = "";
        }
        // Each branch accepts both the hyphenated and the plain spelling through StringUtil._H5A
        // and creates just that one digest, so the other hash fields stay null.
        if (StringUtil._H5A(micAlg[0], "sha1") || StringUtil._H5A(micAlg[0], "sha-1"))
        {
          this._sha1 = CryptoHelper2.CreateHashAlgorithm("sha1");
        }
        else if (StringUtil._H5A(micAlg[0], "md5"))
        {
          this._md5 = CryptoHelper2.CreateHashAlgorithm("md5");
        }
        else if (StringUtil._H5A(micAlg[0], "sha-256") || StringUtil._H5A(micAlg[0], "sha256"))
        {
          this._sha256 = CryptoHelper2.CreateHashAlgorithm("sha-256");
        }
        else if (StringUtil._H5A(micAlg[0], "sha-384") || StringUtil._H5A(micAlg[0], "sha384"))
        {
          this._sha384 = CryptoHelper2.CreateHashAlgorithm("sha-384");
        }
        else if (StringUtil._H5A(micAlg[0], "sha-512") || StringUtil._H5A(micAlg[0], "sha512"))
        {
          this._sha512 = CryptoHelper2.CreateHashAlgorithm("sha-512");
        }
        else if (StringUtil._H5A(micAlg[0], "sha-224") || StringUtil._H5A(micAlg[0], "sha224"))
        {
          this._sha224 = CryptoHelper2.CreateHashAlgorithm("sha-224");
        }
        else
        {
          // With no usable micalg, every digest is computed over the same content, so whichever
          // algorithm the SignerInfo names can be matched in VerifySignerInfo.
          this._sha1 = CryptoHelper2.CreateHashAlgorithm("sha1");
          // Failing to create md5 or sha-224 is ignored and leaves that field null. sha1, sha-256,
          // sha-384 and sha-512 are required, and a CryptographicException from them goes to the
          // outer catch.
          try
          {
            this._md5 = CryptoHelper2.CreateHashAlgorithm("md5");
          }
          catch (Exception)
          {
          }
          this._sha256 = CryptoHelper2.CreateHashAlgorithm("sha-256");
          this._sha384 = CryptoHelper2.CreateHashAlgorithm("sha-384");
          this._sha512 = CryptoHelper2.CreateHashAlgorithm("sha-512");
          try
          {
            this._sha224 = CryptoHelper2.CreateHashAlgorithm("sha-224");
          }
          catch (Exception)
          {
          }
        }
      }
      catch (CryptographicException x)
      {
        // Only CryptographicException is translated here. Other exceptions from header parsing or
        // hash creation propagate unchanged.
        throw new PdfException(10220, x.Message);
      }
    }

    public byte[] GetContentHash()
    {
      return this._contentHash;
    }

    /// <summary>
    /// Returns the certificate that verified the signature, or null before Finish succeeds.
    /// </summary>
    public Certificate2 GetSignerCertificate()
    {
      return this._signerCertificate;
    }

    /// <summary>
    /// Replaces the list searched first for the signer certificate. It is read during verification,
    /// so set it before Finish or Verify.
    /// </summary>
    public void SetSignerCerts(App.Core.ObjectList certificates)
    {
      this._signerCerts = certificates;
    }

    /// <summary>
    /// Returns null until VerifySignedData has run, and afterwards the certificates embedded in the
    /// message, even if a later check failed.
    /// </summary>
    public App.Core.ObjectList GetMessageCerts()
    {
      return this._messageCerts;
    }

    /// <summary>
    /// Returns the certificates collected after the matched signer certificate. It is empty unless
    /// a signer got past certificate lookup.
    /// </summary>
    public App.Core.ObjectList GetVerifiedCerts()
    {
      return this._verifiedCerts;
    }

    public string GetHashAlgorithm()
    {
      return this._hashAlgorithm;
    }

    public string GetSignatureAlgorithm()
    {
      return this._signatureAlgorithm;
    }

    public string GetCapabilities()
    {
      return this._capabilities;
    }

    public string GetSigningTime()
    {
      return this._signingTime;
    }

    public bool GetNormalizeLineEndings()
    {
      return this._normalizeLineEndings;
    }

    /// <summary>
    /// Affects only multipart body chunks. They are converted before hashing, so the digest covers
    /// the CRLF form and the output receives the converted bytes.
    /// </summary>
    public void SetNormalizeLineEndings(bool value)
    {
      this._normalizeLineEndings = value;
    }

    public void SetRequirePss(bool value)
    {
      this._requirePss = value;
    }

    /// <summary>
    /// Set this before Finish. When present, the buffered encapsulated content is neither hashed
    /// nor written, and this stream's bytes are hashed and written in its place.
    /// </summary>
    public void SetDetachedSource(App.Core.ByteStream source)
    {
      this._detachedSource = source;
    }

    public void SetLogger(IFileWriter logger)
    {
      this._logger = logger;
    }

    /// <summary>
    /// Takes effect only when events were supplied; without events, verification runs in full.
    /// </summary>
    public void SetCertsOnly(bool value)
    {
      this._certsOnly = value;
    }

    public void SetValidateChain(bool value)
    {
      this._validateChain = value;
    }

    /// <summary>
    /// Feeds one chunk of the message. In multipart mode it returns 0 after moving data through the
    /// state machine. Otherwise it returns how many bytes the decoder consumed from the held-back
    /// bytes plus this chunk, which can exceed count when earlier bytes were held back. Exceptions
    /// are mapped to SmimeCryptoException codes in the catch block.
    /// </summary>
    public int ProcessInput(byte[] data, int offset, int count)
    {
      int index = 0;
      byte[] chunk;
      int result;
      try
      {
        if (this._boundary.Length != 0)
        {
          index = 0;
          // AppendRange takes a start and an end position. Each case sets offset to end after
          // appending, so when control falls through to a later case with goto, that case appends
          // nothing more from this chunk.
          int end = offset + count;
          switch (this._state)
          {
            case 0:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              // Everything before the first delimiter, the multipart preamble, is discarded and
              // never hashed.
              index = this._buffer.IndexOfBytes(this._boundary);
              if (index < 0)
              {
                break;
              }
              // The + 2 also drops the two bytes of the line break that ends the delimiter line,
              // so the buffer starts at the part's first header line.
              this._buffer.Remove(0, index + this._boundary.Length + 2);
              this._state = 1;
              goto case 1;
            case 1:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              // A blank line (CRLF CRLF) marks the end of the signed part's MIME headers.
              index = this._buffer.IndexOfBytes(SecurityProviderBase.DoubleCrLfBytes);
              if (index < 0)
              {
                // With no blank line yet, the method waits for more data while the buffer still
                // looks like an unfinished header block. Otherwise the part has no headers, and
                // the buffered bytes are treated as body from the next call on.
                if (SecureMimeProcessor.IsValidHeaderBlock(this._buffer.ToByteArray(), false))
                {
                  break;
                }
                this._state = 2;
                break;
              }
              // Headers count as signed content only if they form a valid block and no delimiter
              // appears before the blank line. In that case they are hashed and written including
              // the blank line. If the check fails, nothing is removed, and the same bytes are
              // treated as body in case 2.
              if (SecureMimeProcessor.IsValidHeaderBlock(this._buffer.ToByteArray(), true) && ByteBuffer.IndexOf(this._buffer.ToByteArray(), this._boundary) >= index)
              {
                chunk = this._buffer.GetRange(0, index + SecurityProviderBase.DoubleCrLfBytes.Length);
                this._buffer.Remove(0, index + SecurityProviderBase.DoubleCrLfBytes.Length);
                this.UpdateDigests(chunk);
                this._output.Append(chunk, 0, chunk.Length, false);
              }
              this._state = 2;
              goto case 2;
            case 2:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(this._boundary);
              // When no delimiter is found yet, part of the buffer can be released as content.
              if (index < 0)
              {
                // The last boundary length + 2 bytes are held back, so a delimiter split across
                // chunks, together with the CRLF before it, is never hashed as content. Example: a
                // 4-byte delimiter and 10 buffered bytes release 10 − 6 = 4 bytes.
                if (this._buffer.Size() <= this._boundary.Length + 2)
                {
                  break;
                }
                chunk = this._buffer.GetRange(0, this._buffer.Size() - (this._boundary.Length + 2));
                // The length before normalization is kept, because normalization can lengthen the
                // chunk, while the buffer must be trimmed by the number of original bytes.
                int length = chunk.Length;
                if (this._normalizeLineEndings)
                {
                  chunk = SignedDataVerifier.NormalizeLineEndings(chunk);
                }
                this.UpdateDigests(chunk);
                this._buffer.Remove(0, length);
                this._output.Append(chunk, 0, chunk.Length, false);
                break;
              }
              // The chunk stops 2 bytes before the delimiter, because MIME treats the CRLF before
              // a boundary as part of the boundary, not of the signed body. This last piece is
              // written with the final flag true.
              if (index > 1)
              {
                chunk = this._buffer.GetRange(0, index - 2);
                if (this._normalizeLineEndings)
                {
                  chunk = SignedDataVerifier.NormalizeLineEndings(chunk);
                }
                this.UpdateDigests(chunk);
                // Removes the body, the CRLF, the delimiter and the 2-byte line break after it,
                // leaving the signature part's headers at the front of the buffer.
                this._buffer.Remove(0, index + this._boundary.Length + 2);
                this._output.Append(chunk, 0, chunk.Length, true);
              }
              this._state = 3;
              goto case 3;
            case 3:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              // The signature part's headers are skipped up to the blank line and never hashed or
              // written.
              index = this._buffer.IndexOfBytes(SecurityProviderBase.DoubleCrLfBytes);
              if (index < 0)
              {
                break;
              }
              // 4 is the length of the CRLF CRLF sequence found just before.
              this._buffer.Remove(0, index + 4);
              this._state = 4;
              goto case 4;
            case 4:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              // The signature body runs up to the next delimiter. It is only stored here and is
              // decoded in Finish, so trailing line breaks before the delimiter remain in
              // _signatureData.
              index = this._buffer.IndexOfBytes(this._boundary);
              if (index >= 0)
              {
                this._signatureData = this._buffer.GetRange(0, index);
                this._state = 5;
              }
              break;
          }
          result = 0;
        }
        else
        {
          // Single-blob path. The PEM filter may replace the chunk with the bytes inside the
          // armor, or with nothing when only armor lines have arrived so far.
          if (this._pemFilter.ProcessChunk(data, offset, count))
          {
            data = this._pemFilter.GetOutputBuffer();
            offset = this._pemFilter.GetOutputOffset();
            count = this._pemFilter.GetOutputCount();
            if (count == 0)
            {
              result = 0;
              return result;
            }
            if (this._pemFilter.IsInPemBody())
            {
              SignedDataVerifier.Log(this._logger, 1, "INFO", "Input message PEM encoded");
            }
            // A PEM body is always Base64, so sniffing is turned off and a decoder is created only
            // once, on the first chunk seen inside the body.
            if (this._base64Decoder == null && this._pemFilter.IsInPemBody())
            {
              this._detectEncoding = false;
              this._base64Decoder = new Base64Decoder();
            }
          }
          // Sniffing runs once: if the first chunk reaching this point looks like ASCII text, the
          // whole stream is treated as Base64; otherwise as binary DER.
          if (this._detectEncoding)
          {
            if (SecureMimeProcessor.IsAsciiHeaderText(data, offset, count))
            {
              SignedDataVerifier.Log(this._logger, 1, "INFO", "Input message Base64 encoded");
              this._base64Decoder = new Base64Decoder();
            }
            this._detectEncoding = false;
          }
          if (this._base64Decoder != null)
          {
            // From here on, data, offset and count describe the decoded binary bytes rather than
            // the input chunk.
            data = this._base64Decoder.Decode(data, offset, count);
            offset = 0;
            count = data.Length;
          }
          // Held-back bytes come first, so the decoder sees one continuous byte sequence across
          // calls.
          byte[] combined = new byte[this._pending.Length + count];
          Array.Copy(this._pending, 0, combined, 0, this._pending.Length);
          Array.Copy(data, offset, combined, this._pending.Length, count);
          // DecodeFrom returns how many bytes it took, and the rest is kept in _pending. Example:
          // 3 pending bytes plus a 100-byte chunk give 103; if 90 are consumed, the next call
          // starts with 13 pending bytes.
          int consumed = this._decoder.DecodeFrom(combined, 0);
          this._pending = new byte[combined.Length - consumed];
          Array.Copy(combined, consumed, this._pending, 0, combined.Length - consumed);
          result = consumed;
        }
      }
      catch (Exception ex)
      {
        // SmimeStoreException and MimeParseException pass through unchanged. PdfException codes
        // 447 and 304 keep their codes, and every other failure becomes code 10196.
        if (ex is SmimeStoreException)
        {
          throw (SmimeStoreException)ex;
        }
        if (ex is MimeParseException)
        {
          throw (MimeParseException)ex;
        }
        if (ex is PdfException && ((PdfException)ex).GetCode() == 447)
        {
          throw new SmimeCryptoException(ex, 447, "Missing data.");
        }
        if (ex is PdfException && ((PdfException)ex).GetCode() == 304)
        {
          throw new SmimeCryptoException(ex, 304, PdfException.GetMessage(ex));
        }
        throw new SmimeCryptoException(ex, 10196, "Signature is not a correct PKCS7 signature.");
      }
      return result;
    }

    /// <summary>
    /// Same state machine and decoder path as ProcessInput, except that writes to the output are
    /// awaited through AppendAsync. The decoder call itself stays synchronous.
    /// </summary>
    public async Task<int> ProcessInputAsync(byte[] data, int offset, int count)
    {
      int index = 0;
      byte[] chunk;
      int result;
      try
      {
        if (this._boundary.Length != 0)
        {
          index = 0;
          int end = offset + count;
          switch (this._state)
          {
            case 0:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(this._boundary);
              if (index < 0)
              {
                break;
              }
              this._buffer.Remove(0, index + this._boundary.Length + 2);
              this._state = 1;
              goto case 1;
            case 1:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(SecurityProviderBase.DoubleCrLfBytes);
              if (index < 0)
              {
                if (SecureMimeProcessor.IsValidHeaderBlock(this._buffer.ToByteArray(), false))
                {
                  break;
                }
                this._state = 2;
                break;
              }
              if (SecureMimeProcessor.IsValidHeaderBlock(this._buffer.ToByteArray(), true) && ByteBuffer.IndexOf(this._buffer.ToByteArray(), this._boundary) >= index)
              {
                chunk = this._buffer.GetRange(0, index + SecurityProviderBase.DoubleCrLfBytes.Length);
                this._buffer.Remove(0, index + SecurityProviderBase.DoubleCrLfBytes.Length);
                this.UpdateDigests(chunk);
                await this._output.AppendAsync(chunk, 0, chunk.Length, false);
              }
              this._state = 2;
              goto case 2;
            case 2:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(this._boundary);
              if (index < 0)
              {
                if (this._buffer.Size() <= this._boundary.Length + 2)
                {
                  break;
                }
                chunk = this._buffer.GetRange(0, this._buffer.Size() - (this._boundary.Length + 2));
                int length = chunk.Length;
                if (this._normalizeLineEndings)
                {
                  chunk = SignedDataVerifier.NormalizeLineEndings(chunk);
                }
                this.UpdateDigests(chunk);
                this._buffer.Remove(0, length);
                await this._output.AppendAsync(chunk, 0, chunk.Length, false);
                break;
              }
              if (index > 1)
              {
                chunk = this._buffer.GetRange(0, index - 2);
                if (this._normalizeLineEndings)
                {
                  chunk = SignedDataVerifier.NormalizeLineEndings(chunk);
                }
                this.UpdateDigests(chunk);
                this._buffer.Remove(0, index + this._boundary.Length + 2);
                await this._output.AppendAsync(chunk, 0, chunk.Length, true);
              }
              this._state = 3;
              goto case 3;
            case 3:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(SecurityProviderBase.DoubleCrLfBytes);
              if (index < 0)
              {
                break;
              }
              this._buffer.Remove(0, index + 4);
              this._state = 4;
              goto case 4;
            case 4:
              this._buffer.AppendRange(data, offset, end);
              offset = end;
              index = this._buffer.IndexOfBytes(this._boundary);
              if (index >= 0)
              {
                this._signatureData = this._buffer.GetRange(0, index);
                this._state = 5;
              }
              break;
          }
          result = 0;
        }
        else
        {
          if (this._pemFilter.ProcessChunk(data, offset, count))
          {
            data = this._pemFilter.GetOutputBuffer();
            offset = this._pemFilter.GetOutputOffset();
            count = this._pemFilter.GetOutputCount();
            if (count == 0)
            {
              result = 0;
              return result;
            }
            if (this._pemFilter.IsInPemBody())
            {
              SignedDataVerifier.Log(this._logger, 1, "INFO", "Input message PEM encoded");
            }
            if (this._base64Decoder == null && this._pemFilter.IsInPemBody())
            {
              this._detectEncoding = false;
              this._base64Decoder = new Base64Decoder();
            }
          }
          if (this._detectEncoding)
          {
            if (SecureMimeProcessor.IsAsciiHeaderText(data, offset, count))
            {
              SignedDataVerifier.Log(this._logger, 1, "INFO", "Input message Base64 encoded");
              this._base64Decoder = new Base64Decoder();
            }
            this._detectEncoding = false;
          }
          if (this._base64Decoder != null)
          {
            data = this._base64Decoder.Decode(data, offset, count);
            offset = 0;
            count = data.Length;
          }
          byte[] combined = new byte[this._pending.Length + count];
          Array.Copy(this._pending, 0, combined, 0, this._pending.Length);
          Array.Copy(data, offset, combined, this._pending.Length, count);
          int consumed = this._decoder.DecodeFrom(combined, 0);
          this._pending = new byte[combined.Length - consumed];
          Array.Copy(combined, consumed, this._pending, 0, combined.Length - consumed);
          result = consumed;
        }
      }
      catch (Exception ex)
      {
        if (ex is SmimeStoreException)
        {
          throw (SmimeStoreException)ex;
        }
        if (ex is MimeParseException)
        {
          throw (MimeParseException)ex;
        }
        if (ex is PdfException && ((PdfException)ex).GetCode() == 447)
        {
          throw new SmimeCryptoException(ex, 447, "Missing data.");
        }
        if (ex is PdfException && ((PdfException)ex).GetCode() == 304)
        {
          throw new SmimeCryptoException(ex, 304, PdfException.GetMessage(ex));
        }
        throw new SmimeCryptoException(ex, 10196, "Signature is not a correct PKCS7 signature.");
      }
      return result;
    }

    /// <summary>
    /// Ends the stream and verifies. The order matters: pending input is flushed first, then the
    /// signature is decoded, then the detached content is hashed, and only then are the digests
    /// finalized, since no digest may be updated after FinalizeDigest has run. On success the
    /// getters return the winning signer's results; every failure is rethrown as
    /// SmimeCryptoException.
    /// </summary>
    public void Finish()
    {
      try
      {
        // A PEM block that was only completed at the end of the input is pushed through
        // ProcessInput before anything else.
        byte[] block = this._pemFilter.TakeCompletedBlock();
        if (block != null)
        {
          this.ProcessInput(block, 0, block.Length);
        }
        // Encapsulated content still held by WriteAsync is hashed and written as the final piece.
        // This is skipped with a detached source, whose bytes are the signed content instead.
        if (this._pendingCount > 0 && this._detachedSource == null)
        {
          this.UpdateDigests(this._contentBuffer, 0, this._pendingCount);
          this._output.Append(this._contentBuffer, 0, this._pendingCount, true);
        }
        // In multipart mode the collected signature part is logged as hex at level 3, decoded from
        // Base64 or kept as binary by DecodeSignature, and parsed in one call.
        if (this._boundary.Length != 0)
        {
          SignedDataVerifier.Log(this._logger, 3, "VERIFY", "Detach message signature:  (" + this._signatureData.Length.ToString() + ") " + StringUtil.BytesToHex(this._signatureData));
          this._signatureData = SignedDataVerifier.DecodeSignature(this._signatureData);
          this._decoder.DecodeComplete(this._signatureData);
        }
        // The detached source is read in 64 KB blocks until Read returns 0, and each block is
        // hashed and written.
        if (this._detachedSource != null)
        {
          int read = 0;
          byte[] buffer = new byte[65536];
          while ((read = this._detachedSource.Read(buffer)) > 0)
          {
            this.UpdateDigests(buffer, 0, read);
            this._output.Append(buffer, 0, read, false);
          }
        }
        // Each digest is finalized exactly once here. Those not computed come through as null, and
        // VerifySignedData uses only the one matching the signer's digest algorithm.
        SigningOptions options = this.VerifySignedData(this._decoder, this._events, this.FinalizeDigest(this._md5), this.FinalizeDigest(this._sha1), this.FinalizeDigest(this._sha256), this.FinalizeDigest(this._sha384), this.FinalizeDigest(this._sha512), this.FinalizeDigest(this._sha224));
        // The SigningOptions fields hold this class's results: subject is the hash name, data the
        // content digest, issuer the capabilities list, reason the signature algorithm name, and
        // location the signing time.
        this._hashAlgorithm = options.subject;
        this._contentHash = options.data;
        this._signerCertificate = options.Certificate;
        this._capabilities = options.issuer;
        this._signatureAlgorithm = options.reason;
        this._signingTime = options.location;
      }
      catch (Exception ex)
      {
        // A PdfException keeps its code and message. Anything else becomes code 10196.
        if (ex is PdfException)
        {
          PdfException x = (PdfException)ex;
          throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
        }
        throw new SmimeCryptoException(ex, 10196, PdfException.GetMessage(ex));
      }
    }

    /// <summary>
    /// Follows the same steps in the same order as Finish, but awaits the PEM flush, the output
    /// writes, the detached-source reads and the signer verification.
    /// </summary>
    public async Task FinishAsync()
    {
      try
      {
        byte[] block = this._pemFilter.TakeCompletedBlock();
        if (block != null)
        {
          await this.ProcessInputAsync(block, 0, block.Length);
        }
        if (this._pendingCount > 0 && this._detachedSource == null)
        {
          this.UpdateDigests(this._contentBuffer, 0, this._pendingCount);
          await this._output.AppendAsync(this._contentBuffer, 0, this._pendingCount, true);
        }
        if (this._boundary.Length != 0)
        {
          SignedDataVerifier.Log(this._logger, 3, "VERIFY", "Detach message signature:  (" + this._signatureData.Length.ToString() + ") " + StringUtil.BytesToHex(this._signatureData));
          this._signatureData = SignedDataVerifier.DecodeSignature(this._signatureData);
          this._decoder.DecodeComplete(this._signatureData);
        }
        if (this._detachedSource != null)
        {
          int read = 0;
          byte[] buffer = new byte[65536];
          while ((read = await this._detachedSource.ReadAsync(buffer)) > 0)
          {
            this.UpdateDigests(buffer, 0, read);
            await this._output.AppendAsync(buffer, 0, read, false);
          }
        }
          SigningOptions options = await this.VerifySignedDataAsync(this._decoder, this._events, this.FinalizeDigest(this._md5), this.FinalizeDigest(this._sha1), this.FinalizeDigest(this._sha256), this.FinalizeDigest(this._sha384), this.FinalizeDigest(this._sha512), this.FinalizeDigest(this._sha224));
          this._hashAlgorithm = options.subject;
          this._contentHash = options.data;
          this._signerCertificate = options.Certificate;
          this._capabilities = options.issuer;
          this._signatureAlgorithm = options.reason;
          this._signingTime = options.location;
      }
      catch (Exception ex)
      {
        if (ex is PdfException)
        {
          PdfException x = (PdfException)ex;
          throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
        }
        throw new SmimeCryptoException(ex, 10196, PdfException.GetMessage(ex));
      }
    }
    /// <summary>
    /// Checks a complete signature in one call, without the streaming state. With isHash false,
    /// content is hashed with all six algorithms. With isHash true, content must already be the
    /// digest for the signer's algorithm. When content is null, the content embedded in the
    /// signature is used if there is any.
    /// </summary>
    public SigningOptions Verify(byte[] content, byte[] signature, bool isHash)
    {
      try
      {
        // A decoder without a writer parses the whole signature at once, leaving _decoder and the
        // running digests of this instance untouched.
        ContentInfoDecoder decoder = new ContentInfoDecoder((IAsyncWriter)null);
        decoder.DecodeComplete(signature);
        // Covers signatures that carry their own content. If none is embedded, content stays null.
        if (content == null && decoder.content is SignedDataContent2)
        {
          SignedDataContent2 signedData = (SignedDataContent2)decoder.content;
          if (signedData.ContentInfo.content is EncodedBlob)
          {
            content = ((EncodedBlob)signedData.ContentInfo.content).GetContent();
          }
        }
        if (isHash)
        {
          // The same bytes fill every digest slot, because VerifySignerInfo picks just the slot
          // for the signer's digest algorithm and compares it as the computed hash.
          return VerifySignedData(decoder, this._events, content, content, content, content, content, content);
        }
        return VerifySignedData(decoder, this._events, CryptoEngine.ComputeHash("md5", content), CryptoEngine.ComputeHash("sha1", content), CryptoEngine.ComputeHash("sha-256", content), CryptoEngine.ComputeHash("sha-384", content), CryptoEngine.ComputeHash("sha-512", content), CryptoEngine.ComputeHash("sha-224", content));
      }
      catch (Exception ex)
      {
        if (ex is PdfException)
        {
          PdfException x = (PdfException)ex;
          throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
        }
        throw new SmimeCryptoException(ex, 10196, PdfException.GetMessage(ex));
      }
    }

    /// <summary>
    /// Async form of Verify with the same content and hash handling. Only the signer verification,
    /// whose chain check can run asynchronously, is awaited.
    /// </summary>
    public async Task<SigningOptions> VerifyAsync(byte[] content, byte[] signature, bool isHash)
    {
      SigningOptions result;
      try
      {
        ContentInfoDecoder decoder = new ContentInfoDecoder((IAsyncWriter)null);
        decoder.DecodeComplete(signature);
        if (content == null && decoder.content is SignedDataContent2)
        {
          SignedDataContent2 signedData = (SignedDataContent2)decoder.content;
          if (signedData.ContentInfo.content is EncodedBlob)
          {
            content = ((EncodedBlob)signedData.ContentInfo.content).GetContent();
          }
        }
        if (isHash)
        {
          result = await VerifySignedDataAsync(decoder, this._events, content, content, content, content, content, content);
        }
        else
        {
          result = await VerifySignedDataAsync(decoder, this._events, CryptoEngine.ComputeHash("md5", content), CryptoEngine.ComputeHash("sha1", content), CryptoEngine.ComputeHash("sha-256", content), CryptoEngine.ComputeHash("sha-384", content), CryptoEngine.ComputeHash("sha-512", content), CryptoEngine.ComputeHash("sha-224", content));
        }
      }
      catch (Exception ex)
      {
        if (ex is PdfException)
        {
          PdfException x = (PdfException)ex;
          throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
        }
        throw new SmimeCryptoException(ex, 10196, PdfException.GetMessage(ex));
      }
      return result;
    }

    /// <summary>
    /// Checks the overall SignedData structure, records the embedded certificates, and then
    /// verifies signers. A single signer is verified directly. With several, the first one that
    /// verifies wins, and if none does, the error from signer 0 is thrown. Example: three signers
    /// where signer 0 fails and signer 1 passes return signer 1's result.
    /// </summary>
    private SigningOptions VerifySignedData(ContentInfoDecoder decoder, ITextEvents events, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, byte[] sha384Hash, byte[] sha512Hash, byte[] sha224Hash)
    {
      // A decoder that has not seen the whole structure means input ended early, reported as code
      // 447.
      if (!decoder.IsComplete)
      {
        throw new SmimeCryptoException(447, "No more data.");
      }
      if (!(decoder.contentTag.Inner is SignedDataContent2))
      {
        throw new SmimeCryptoException(10196, "Signature is not a correct PKCS7 signature.");
      }
      SignedDataContent2 signedData = (SignedDataContent2)decoder.contentTag.Inner;
      // The certificates are extracted before the signer checks, so GetMessageCerts has them even
      // when a later check throws.
      this._messageCerts = this.ExtractCertificates(signedData);
      // At least one SignerInfo must be present.
      if (signedData.SignerInfos.ChildCount() <= 0)
      {
        throw new SmimeCryptoException(10196, "Message was signed by multiple signers, or none.");
      }
      // Exactly one digest algorithm is required, because VerifySignerInfo compares each signer
      // against child 0 of this set.
      if (signedData.DigestAlgorithms.ChildCount() != 1)
      {
        throw new SmimeCryptoException(10196, "Signed message contained multiple message digests, or else none.");
      }
      // In certificates-only mode, each signer's identifiers and certificate are reported and an
      // empty SigningOptions is returned, so Finish then stores null fields in place of results.
      if (this._certsOnly && events != null)
      {
        this.ReportSignerCertificates(signedData);
        return new SigningOptions();
      }
      // Diagnostic logging can fail on unusual structures, and that must not stop verification, so
      // its exceptions are discarded.
      try
      {
        SignedDataVerifier.LogCertificates(this._logger, "VERIFY", signedData);
        SignedDataVerifier.LogSignerInfos(this._logger, "VERIFY", signedData);
      }
      catch (Exception)
      {
      }
      if (signedData.SignerInfos.ChildCount() == 1)
      {
        return this.VerifySignerInfo(decoder, 0, events, md5Hash, sha1Hash, sha256Hash, sha384Hash, sha512Hash, sha224Hash);
      }
      // Only the first signer's exception is kept. Failures of later signers are dropped unless
      // one of them succeeds.
      SmimeCryptoException firstError = null;
      for (int index = 0; index < signedData.SignerInfos.ChildCount(); index++)
      {
        try
        {
          return this.VerifySignerInfo(decoder, index, events, md5Hash, sha1Hash, sha256Hash, sha384Hash, sha512Hash, sha224Hash);
        }
        catch (SmimeCryptoException ex)
        {
          if (index == 0)
          {
            firstError = ex;
          }
        }
      }
      throw firstError;
    }

    /// <summary>
    /// Same checks and signer loop as VerifySignedData, but awaits VerifySignerInfoAsync so that
    /// chain validation can run asynchronously.
    /// </summary>
    private async Task<SigningOptions> VerifySignedDataAsync(ContentInfoDecoder decoder, ITextEvents events, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, byte[] sha384Hash, byte[] sha512Hash, byte[] sha224Hash)
    {
      if (!decoder.IsComplete)
      {
        throw new SmimeCryptoException(447, "No more data.");
      }
      if (!(decoder.contentTag.Inner is SignedDataContent2))
      {
        throw new SmimeCryptoException(10196, "Signature is not a correct PKCS7 signature.");
      }
      SignedDataContent2 signedData = (SignedDataContent2)decoder.contentTag.Inner;
      this._messageCerts = this.ExtractCertificates(signedData);
      if (signedData.SignerInfos.ChildCount() <= 0)
      {
        throw new SmimeCryptoException(10196, "Message was signed by multiple signers, or none.");
      }
      if (signedData.DigestAlgorithms.ChildCount() != 1)
      {
        throw new SmimeCryptoException(10196, "Signed message contained multiple message digests, or else none.");
      }
      if (this._certsOnly && events != null)
      {
        this.ReportSignerCertificates(signedData);
        return new SigningOptions();
      }
      try
      {
        SignedDataVerifier.LogCertificates(this._logger, "VERIFY", signedData);
        SignedDataVerifier.LogSignerInfos(this._logger, "VERIFY", signedData);
      }
      catch (Exception)
      {
      }
      if (signedData.SignerInfos.ChildCount() == 1)
      {
        return await this.VerifySignerInfoAsync(decoder, 0, events, md5Hash, sha1Hash, sha256Hash, sha384Hash, sha512Hash, sha224Hash);
      }
      SmimeCryptoException firstError = null;
      for (int index = 0; index < signedData.SignerInfos.ChildCount(); index++)
      {
        try
        {
          return await this.VerifySignerInfoAsync(decoder, index, events, md5Hash, sha1Hash, sha256Hash, sha384Hash, sha512Hash, sha224Hash);
        }
        catch (SmimeCryptoException ex)
        {
          if (index == 0)
          {
            firstError = ex;
          }
        }
      }
      throw firstError;
    }

    /// <summary>
    /// For each SignerInfo, passes issuer, serial, subject key id and the DER bytes of the matching
    /// embedded certificate to events.SetBinary. The lookup does not use the store, and a lookup
    /// error is thrown at once. rawData starts as the empty byte array and changes only when a
    /// certificate is found.
    /// </summary>
    private void ReportSignerCertificates(SignedDataContent2 signedData)
    {
      byte[] rawData = SecurityProviderBase.EmptyBytes;
      for (int i = 0; i < signedData.SignerInfos.ChildCount(); i++)
      {
        SignerInfo2 signerInfo = (SignerInfo2)signedData.SignerInfos.GetChild(i);
        string issuer = CertificateBuilder.EncodeBuffer(signerInfo.IssuerAndSerial.IssuerName.NameEntries);
        string serialNumber = StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content);
        byte[] subjectKeyId = signerInfo.SubjectKeyIdentifier.Content;
        PdfException[] error = new PdfException[1];
        Certificate2 certificate = FindCertificate(issuer, serialNumber, subjectKeyId, this._messageCerts, false, this._logger, error);
        if (error[0] != null)
        {
          throw error[0];
        }
        if (certificate != null)
        {
          rawData = certificate.GetRawData();
        }
        if (this._events != null)
        {
          this._events.SetBinary(issuer, serialNumber, StringUtil.BytesToHex(subjectKeyId), rawData);
        }
      }
    }

    /// <summary>
    /// Writes each embedded certificate at level 2, between BEGIN and END markers. It returns at
    /// once unless the logger is set, its GetPosition value is at least 2, and IsComplete is true.
    /// </summary>
    public static void LogCertificates(IFileWriter logger, string category, SignedDataContent2 signedData)
    {
      if (logger == null || logger.GetPosition() < 2 || !logger.IsComplete())
      {
        return;
      }
      SignedDataVerifier.Log(logger, 2, category, "Certificate count: " + signedData.CertificateSetTag.ChildCount().ToString());
      for (int i = 0; i < signedData.CertificateSetTag.ChildCount(); i++)
      {
        CertificateChoice3 choice = (CertificateChoice3)signedData.CertificateSetTag.GetChild(i);
        SignedDataVerifier.Log(logger, 2, category, "-----BEGIN Certificate " + i.ToString() + "-----");
        // Each certificate choice is logged in one of two forms. The extended form adds its
        // version, attributes, signature algorithm and signature value around the inner
        // certificate.
        if (choice.SequenceOption != null)
        {
          SignedDataVerifier.Log(logger, 2, category, "CertInfoType Certificate");
          SignedDataVerifier.LogCertificate(logger, category, choice.SequenceOption);
        }
        else if (choice.CertificateInfoOption != null)
        {
          SignedDataVerifier.Log(logger, 2, category, "CertInfoType ExtendedCertificate");
          CertificateInfo extended = choice.CertificateInfoOption;
          SignedDataVerifier.Log(logger, 2, category, "CMSVersion      : " + extended.Version.CmsVersion.Value.ToString());
          SignedDataVerifier.LogCertificate(logger, category, extended.Version.InnerCertificate);
          SignedDataVerifier.Log(logger, 2, category, "UnauthAttributes: " + StringUtil.BytesToHex(extended.Version.Attributes.Content));
          SignedDataVerifier.Log(logger, 2, category, "SignatureAlg    : " + extended.Serial.algorithmId.ObjectId + " (" + CertificateBuilder.GetSignatureAlgorithmName(extended.Serial.algorithmId.ObjectId) + ")");
          SignedDataVerifier.Log(logger, 2, category, "SignatureVal    : (" + extended.Name.Content.Length.ToString() + " bytes) " + StringUtil.BytesToHex(extended.Name.Content));
        }
        SignedDataVerifier.Log(logger, 2, category, "-----END Certificate " + i.ToString() + "-----");
      }
    }

    /// <summary>
    /// Logs one certificate's fields under the labels shown, reading them from the decoded
    /// structure's fields as named. The three optional fields are logged only when GetEncoded
    /// reports them present.
    /// </summary>
    private static void LogCertificate(IFileWriter logger, string category, EncryptedContentInfo certificate)
    {
      if (logger == null || logger.GetPosition() < 2 || !logger.IsComplete())
      {
        return;
      }
      CertificateCollection info = certificate.signedBundle;
      SignedDataVerifier.Log(logger, 2, category, "Version          : " + ((VersionInteger)info.certificateSet.Inner).Value.ToString());
      SignedDataVerifier.Log(logger, 2, category, "Issuer           : " + CertificateBuilder.NormalizeDistinguishedName(CertificateBuilder.EncodeBuffer(info.signedAttrs.NameEntries)));
      SignedDataVerifier.Log(logger, 2, category, "SerialNumber     : " + StringUtil.BytesToHex(info.digestAlgorithms.Content));
      SignedDataVerifier.Log(logger, 2, category, "Subject          : " + CertificateBuilder.EncodeBuffer(info.unsignedAttrs.NameEntries));
      SignedDataVerifier.Log(logger, 2, category, "ValidityFrom     : " + info.Validity.NotBefore.GetExpandedTime());
      SignedDataVerifier.Log(logger, 2, category, "ValidityTo       : " + info.Validity.NotAfter.GetExpandedTime());
      SignedDataVerifier.Log(logger, 2, category, "PublicKeyAlg     : " + info.publicKeyInfo.keyAlgorithm.algorithmId.ObjectId + CertificateBuilder.GetOidName(info.publicKeyInfo.keyAlgorithm.algorithmId.ObjectId));
      if (info.optionalCrls.GetEncoded())
      {
        SignedDataVerifier.Log(logger, 2, category, "IssuerUniqueID   : " + StringUtil.BytesToHex(info.optionalCrls.Content));
      }
      if (info.optionalOcsp.GetEncoded())
      {
        SignedDataVerifier.Log(logger, 2, category, "SubjectUniqueID  : " + StringUtil.BytesToHex(info.optionalOcsp.Content));
      }
      if (info.optionalExtras.GetEncoded())
      {
        SignedDataVerifier.Log(logger, 2, category, "Extensions       : " + StringUtil.BytesToHex(info.optionalExtras.Content));
      }
      SignedDataVerifier.Log(logger, 2, category, "SignatureAlg     : " + certificate.signerAlgorithm.algorithmId.ObjectId + " (" + CertificateBuilder.GetSignatureAlgorithmName(certificate.signerAlgorithm.algorithmId.ObjectId) + ")");
      SignedDataVerifier.Log(logger, 2, category, "SignatureVal     : (" + certificate.publicKey.Content.Length.ToString() + " bytes) " + StringUtil.BytesToHex(certificate.publicKey.Content));
    }

    /// <summary>
    /// Logs each SignerInfo at level 2, including every signed attribute, the PSS parameters when
    /// present, the signature value, and any unsigned attributes as raw hex.
    /// </summary>
    public static void LogSignerInfos(IFileWriter logger, string category, SignedDataContent2 signedData)
    {
      if (logger == null || logger.GetPosition() < 2 || !logger.IsComplete())
      {
        return;
      }
      SignedDataVerifier.Log(logger, 2, category, "SignerInfo count : " + signedData.SignerInfos.ChildCount().ToString());
      for (int i = 0; i < signedData.SignerInfos.ChildCount(); i++)
      {
        SignerInfo2 signerInfo = (SignerInfo2)signedData.SignerInfos.GetChild(i);
        SignedDataVerifier.Log(logger, 2, category, "-----BEGIN SignerInfo " + i.ToString() + "-----");
        SignedDataVerifier.Log(logger, 2, category, "CMSVersion   : " + signerInfo.Version.Value.ToString());
        // A non-empty subject key identifier is logged in place of issuer and serial number, since
        // a signer is named in one of those two ways.
        if (signerInfo.SubjectKeyIdentifier.Content.Length != 0)
        {
          SignedDataVerifier.Log(logger, 2, category, "SubjectKeyIdentifier : " + StringUtil.BytesToHex(signerInfo.SubjectKeyIdentifier.Content));
        }
        else
        {
          SignedDataVerifier.Log(logger, 2, category, "Issuer       : " + CertificateBuilder.EncodeBuffer(signerInfo.IssuerAndSerial.IssuerName.NameEntries));
          SignedDataVerifier.Log(logger, 2, category, "SerialNumber : " + StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content));
        }
        SignedDataVerifier.Log(logger, 2, category, "DigestAlg    : " + signerInfo.DigestAlgorithm.algorithmId.ObjectId + " (" + AlgorithmNameNormalizer.HashNameFromOid(signerInfo.DigestAlgorithm.algorithmId.ObjectId) + ")");
        if (signerInfo.SignedAttributesTag.GetEncoded())
        {
          for (int j = 0; j < signerInfo.SignedAttributesTag.ChildCount(); j++)
          {
            PrivateKeyAttribute attribute = (PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(j);
            Asn1Element2 value = attribute.Values.GetChild(0);
            // The value of this attribute is itself a DER octet string, so it is decoded first to
            // log the bare digest bytes that VerifySignerInfo compares.
            if (attribute.Type.ObjectId.Equals("1.2.840.113549.1.9.4"))
            {
              Asn1OctetString digest = new Asn1OctetString();
              digest.DecodeComplete(value.GetEncodedBytes());
              SignedDataVerifier.Log(logger, 2, category, "Signed digest: " + StringUtil.BytesToHex(digest.Content));
            }
            else
            {
              SignedDataVerifier.Log(logger, 2, category, "SignedAttr " + j.ToString() + " : (" + attribute.Type.ObjectId + ") " + StringUtil.BytesToHex(value.GetEncodedBytes()));
            }
          }
        }
        SignedDataVerifier.Log(logger, 2, category, "SignatureAlg : " + signerInfo.SignatureAlgorithm.algorithmId.ObjectId + " (" + CertificateBuilder.GetSignatureAlgorithmName(signerInfo.SignatureAlgorithm.algorithmId.ObjectId) + ") ");
        // For the PSS algorithm the parameters hold the hash, mask generation hash and salt
        // length, which are logged separately.
        if (signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.10"))
        {
          PssParameters pss = (PssParameters)signerInfo.SignatureAlgorithm.parameters;
          SignedDataVerifier.Log(logger, 2, category, "PSS sigAlgorithm:     " + pss.hashAlgorithm.algorithmId.ObjectId);
          SignedDataVerifier.Log(logger, 2, category, "PSS maskGenAlgorithm: " + pss.maskGenAlgorithm.maskHashAlgorithm.algorithmId.ObjectId);
          SignedDataVerifier.Log(logger, 2, category, "PSS saltLength:       " + pss.saltLength.Value.ToString());
        }
        SignedDataVerifier.Log(logger, 2, category, "SignatureVal : (" + signerInfo.Signature.Content.Length.ToString() + " bytes) " + StringUtil.BytesToHex(signerInfo.Signature.Content));
        if (signerInfo.UnsignedAttributesTag.GetEncoded())
        {
          SignedDataVerifier.Log(logger, 2, category, "UnsignedAttrs:  (" + signerInfo.UnsignedAttributesTag.Content.Length.ToString() + " bytes) " + StringUtil.BytesToHex(signerInfo.UnsignedAttributesTag.Content));
        }
        SignedDataVerifier.Log(logger, 2, category, "-----END SignerInfo " + i.ToString() + "-----");
      }
    }

    /// <summary>
    /// Verifies one SignerInfo. In order, it checks the algorithms, finds the signer certificate,
    /// optionally validates the chain, picks the precomputed digest, checks the signed attributes,
    /// and verifies the signature value. It returns SigningOptions carrying the results. Any
    /// failure is rethrown as SmimeCryptoException, keeping the code of a PdfException.
    /// </summary>
    private SigningOptions VerifySignerInfo(ContentInfoDecoder decoder, int signerIndex, ITextEvents events, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, byte[] sha384Hash, byte[] sha512Hash, byte[] sha224Hash)
    {
      try
      {
        SigningOptions options = new SigningOptions();
        SignedDataContent2 signedData = (SignedDataContent2)decoder.contentTag.Inner;
        DigestAlgorithmEntry digestAlgorithm = (DigestAlgorithmEntry)signedData.DigestAlgorithms.GetChild(0);
        SignerInfo2 signerInfo = (SignerInfo2)signedData.SignerInfos.GetChild(signerIndex);
        // The signer's digest algorithm must be the same as the single algorithm declared at the
        // SignedData level.
        if (!signerInfo.DigestAlgorithm.algorithmId.ObjectId.Equals(digestAlgorithm.algorithmId.ObjectId))
        {
          throw new SmimeCryptoException(10220, "Mismatch in message digest algorithm information.");
        }
        options.reason = AlgorithmNameNormalizer.SignaturePaddingName(signerInfo.SignatureAlgorithm.algorithmId.ObjectId);
        // Only the PSS algorithm carries a salt length. -1 stands for no PSS and is passed on to
        // the signature check.
        bool isPss = signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.10");
        int saltLength = -1;
        if (isPss)
        {
          saltLength = ((PssParameters)signerInfo.SignatureAlgorithm.parameters).saltLength.Value;
        }
        else if (this._requirePss)
        {
          throw new PdfException(10192, "S/MIME message was not signed with RSASSA-PSS.");
        }
        // The signature algorithm must be one of this fixed list of RSA and ECDSA identifiers, or
        // PSS. Anything else is rejected before any certificate lookup.
        if (!signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.4") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.5") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.11") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.12") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.13") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.14") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.2.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.2") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.3") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.4") && !isPss)
        {
          throw new SmimeCryptoException(10220, "Message digest was encrypted with unknown algorithm: " + signerInfo.SignatureAlgorithm.algorithmId.ObjectId);
        }
        // The serial number is uppercase hex. That is the form reported through events and used in
        // error messages.
        string serialNumber = StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        byte[] signature = signerInfo.Signature.Content;
        string issuer = CertificateBuilder.EncodeBuffer(signerInfo.IssuerAndSerial.IssuerName.NameEntries);
        byte[] subjectKeyId = signerInfo.SubjectKeyIdentifier.Content;
        PdfException[] error = new PdfException[1];
        SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Attempting to find a matching certificate in SignerCerts. SignerCerts count: " + this._signerCerts.Count.ToString());
        // Lookup order: first SignerCerts, which may load from a store. The embedded certificates
        // are tried only when SignerCerts is empty, so a non-empty SignerCerts without a match
        // never falls back to the message's own certificates.
        Certificate2 certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._signerCerts, true, this._logger, error);
        if (certificate == null && this._signerCerts.Count == 0)
        {
          SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Attempting to find a matching certificate in signature (" + CertificateBuilder.NormalizeDistinguishedName(issuer) + ")");
          certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._messageCerts, false, this._logger, error);
        }
        // The signer's identifiers and the found certificate's encoded data, or empty bytes if
        // none was found, are reported before any lookup failure is thrown.
        if (events != null)
        {
          byte[] encoded = StringUtil._fo((certificate != null) ? certificate.GetEncodedData() : SecurityProviderBase.EmptyBytes);
          events.SetBinary(issuer, serialNumber, StringUtil.BytesToHex(subjectKeyId).ToUpper(System.Globalization.CultureInfo.InvariantCulture), encoded);
        }
        if (certificate == null)
        {
          SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Could not find certificate in signature, check SignerCerts again");
          certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._signerCerts, true, this._logger, error);
        }
        // Error precedence: a store loading error first, then a mismatch with supplied
        // certificates (10201), then no certificate available at all (10198), and otherwise no
        // embedded certificate matched (10201).
        if (certificate == null)
        {
          if (error[0] != null)
          {
            throw error[0];
          }
          if (this._signerCerts != null && this._signerCerts.Count > 0)
          {
            throw new SmimeCryptoException(10201, "The certificate specified does not match the signature. The expected certificate's serial number is: " + serialNumber + ".");
          }
          if (this._messageCerts == null || this._messageCerts.Count == 0)
          {
            throw new SmimeCryptoException(10198, "A certificate was not provided, and was not included in the signed message. The expected certificate's serial number is: " + serialNumber + ".");
          }
          throw new SmimeCryptoException(10201, "Could not find a certificate matching the signature. The expected certificate's serial number is: " + serialNumber + ".");
        }
        SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Matched Issuer      : " + CertificateBuilder.NormalizeDistinguishedName(issuer));
        SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Matched SerialNumber: " + StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content));
        // The message certificates are walked in order. Every certificate after the first one
        // whose GetSignatureAlgorithmName value, the same value FindCertificate compares as a
        // serial number, equals the signer's is added to _verifiedCerts. Example: with [A, B, C]
        // and the signer matching B, only C is added.
        bool collect = false;
        for (int k = 0; k < this._messageCerts.Count; k++)
        {
          Certificate2 messageCert = (Certificate2)this._messageCerts[k];
          if (collect)
          {
            this._verifiedCerts.Add(messageCert);
          }
          if (messageCert.GetSignatureAlgorithmName().Equals(certificate.GetSignatureAlgorithmName()))
          {
            collect = true;
          }
        }
        // The collected certificates are joined as PEM text separated by CRLF and passed as the
        // chain. Warnings are reported through events with code 280, and a non-success status
        // fails with errors[0].
        if (this._validateChain)
        {
          string[] warnings = new string[1];
          string[] errors = new string[1];
          string chain = "";
          for (int l = 0; l < this._verifiedCerts.Count; l++)
          {
            chain = chain + StringUtil.BytesAsText(((Certificate2)this._verifiedCerts[l]).GetPemData()) + "\r\n";
          }
          uint status = CertificateBuilder.ValidateChain(certificate, chain, "", "", 0, warnings, errors);
          if (events != null && !StringUtil.IsNullOrEmptyText(warnings[0]))
          {
            events.SetStatus(280, warnings[0]);
          }
          if (status != TlsConstants.ErrorCodeNone)
          {
            throw new PdfException(280, errors[0]);
          }
        }
        // The digest algorithm identifier selects which precomputed digest to use, and subject
        // records its name in the hyphenated form. A digest slot left null because micalg chose
        // another algorithm is carried into options.data as null.
        string hashName = AlgorithmNameNormalizer.HashNameFromOidSafe(digestAlgorithm.algorithmId.ObjectId);
        if (hashName.Equals("md5"))
        {
          options.subject = "md5";
          options.data = md5Hash;
        }
        else if (hashName.Equals("sha1"))
        {
          options.subject = "sha1";
          options.data = sha1Hash;
        }
        else if (hashName.Equals("sha256"))
        {
          options.subject = "sha-256";
          options.data = sha256Hash;
        }
        else if (hashName.Equals("sha384"))
        {
          options.subject = "sha-384";
          options.data = sha384Hash;
        }
        else if (hashName.Equals("sha512"))
        {
          options.subject = "sha-512";
          options.data = sha512Hash;
        }
        else
        {
          if (!hashName.Equals("sha224"))
          {
            throw new SmimeCryptoException(10196, "Unsupported hash algorithm: " + digestAlgorithm.algorithmId.ObjectId);
          }
          options.subject = "sha-224";
          options.data = sha224Hash;
        }
        // computedHash is derived from the selected digest by StringUtil._ecb. It is what gets
        // compared and signed.
        byte[] computedHash = StringUtil._ecb(options.data);
        SignedDataVerifier.Log(this._logger, 2, "VERIFY", "Computed hash: " + StringUtil.BytesToHex(computedHash));
        byte[] signedHash = null;
        // Without signed attributes, the signature is checked directly over the content digest.
        if (!signerInfo.SignedAttributesTag.IsEncoded)
        {
          signedHash = computedHash;
        }
        else
        {
          byte[] attributes = signerInfo.SignedAttributesTag.GetEncodedBytes();
          // CMS signs the signed attributes encoded as a SET OF, not with their implicit context
          // tag. So the first byte is replaced with 49 (0x31, the DER SET OF tag) before hashing
          // with the signer's digest algorithm.
          attributes[0] = 49;
          signedHash = SignedDataVerifier.HashAttributes(attributes, digestAlgorithm.algorithmId.ObjectId);
          bool digestFound = false;
          // One attribute must hold exactly one value equal to the computed content digest;
          // otherwise verification fails. Capabilities and signing time are read along the way,
          // and other attributes are ignored.
          for (int m = 0; m < signerInfo.SignedAttributesTag.ChildCount(); m++)
          {
            if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.4"))
            {
              AttributeSet digestValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
              // Zero values or more than one value are both rejected, so the comparison target is
              // never ambiguous.
              if (digestValues.ChildCount() != 1)
              {
                throw new SmimeCryptoException(10196, "Could not find Message Digest in authenticatedAttributes.");
              }
              Asn1Element2 digestValue = digestValues.GetChild(0);
              Asn1OctetString digest = new Asn1OctetString();
              digest.DecodeComplete(digestValue.GetEncodedBytes());
              if (!SignedDataVerifier.ByteArrayEquals(digest.Content, computedHash))
              {
                throw new SmimeCryptoException(10196, "Message digest mismatch in signature.");
              }
              digestFound = true;
            }
            else if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.15"))
            {
              // The capability list is parsed into a comma-separated string of names and returned
              // through options.issuer.
              AttributeSet capabilityValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
              if (capabilityValues.ChildCount() >= 1)
              {
                Asn1Element2 capabilityValue = capabilityValues.GetChild(0);
                options.issuer = SignedDataVerifier.ParseCapabilities(capabilityValue.Content);
              }
            }
            else if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.5"))
            {
              // A signing time that cannot be expanded is not fatal. It is reported through events
              // as status 10192, logged, and location stays unset.
              AttributeSet timeValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
              if (timeValues.ChildCount() >= 1)
              {
                Asn1Element2 timeValue = timeValues.GetChild(0);
                Asn1Time2 time = new Asn1Time2();
                time.DecodeComplete(timeValue.GetEncodedBytes());
                try
                {
                  options.location = time.GetExpandedTime();
                }
                catch (PdfException ex)
                {
                  if (events != null)
                  {
                    events.SetStatus(10192, ex.GetErrorMessage());
                  }
                  SignedDataVerifier.Log(this._logger, 1, "VERIFY", ex.GetErrorMessage());
                }
              }
            }
          }
          // Signed attributes without the content digest attribute cannot bind the signature to
          // the content, so this is a failure.
          if (!digestFound)
          {
            throw new SmimeCryptoException(10196, "Unable to find message digest in signature.");
          }
        }
        certificate.GetSubjectIdentifier();
        certificate.GetIssuerIdentifier();
        // The signature is checked first with the final argument true and, if that fails, again
        // with false. Success in either call is accepted.
        bool valid = SignatureHelper.VerifyHashWithOptions(certificate, signature, signedHash, hashName, isPss, saltLength, true);
        if (!valid)
        {
          valid = SignatureHelper.VerifyHashWithOptions(certificate, signature, signedHash, hashName, isPss, saltLength, false);
        }
        if (!valid)
        {
          throw new SmimeCryptoException(10196, "Signature is not valid.");
        }
        // The certificate is attached only after the signature checks out, so Finish leaves the
        // signer certificate unset on every failure path.
        options.Certificate = certificate;
        SignedDataVerifier.Log(this._logger, 2, "VERIFY", "Matched SignerInfo index: " + signerIndex.ToString());
        return options;
      }
      catch (Exception ex2)
      {
        if (ex2 is PdfException)
        {
          PdfException x = (PdfException)ex2;
          throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
        }
        throw new SmimeCryptoException(ex2, 10196, PdfException.GetMessage(ex2));
      }
    }

    /// <summary>
    /// Same steps as VerifySignerInfo, with the only difference that chain validation awaits
    /// CertificateBuilder.ValidateChainAsync.
    /// </summary>
    private async Task<SigningOptions> VerifySignerInfoAsync(ContentInfoDecoder decoder, int signerIndex, ITextEvents events, byte[] md5Hash, byte[] sha1Hash, byte[] sha256Hash, byte[] sha384Hash, byte[] sha512Hash, byte[] sha224Hash)
    {
        try
        {
            SigningOptions options = new SigningOptions();
            SignedDataContent2 signedData = (SignedDataContent2)decoder.contentTag.Inner;
            DigestAlgorithmEntry digestAlgorithm = (DigestAlgorithmEntry)signedData.DigestAlgorithms.GetChild(0);
            SignerInfo2 signerInfo = (SignerInfo2)signedData.SignerInfos.GetChild(signerIndex);
            if (!signerInfo.DigestAlgorithm.algorithmId.ObjectId.Equals(digestAlgorithm.algorithmId.ObjectId))
            {
                throw new SmimeCryptoException(10220, "Mismatch in message digest algorithm information.");
            }
            options.reason = AlgorithmNameNormalizer.SignaturePaddingName(signerInfo.SignatureAlgorithm.algorithmId.ObjectId);
            bool isPss = signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.10");
            int saltLength = -1;
            if (isPss)
            {
                saltLength = ((PssParameters)signerInfo.SignatureAlgorithm.parameters).saltLength.Value;
            }
            else if (this._requirePss)
            {
                throw new PdfException(10192, "S/MIME message was not signed with RSASSA-PSS.");
            }
            if (!signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.4") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.5") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.11") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.12") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.13") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.113549.1.1.14") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.2.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.1") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.2") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.3") && !signerInfo.SignatureAlgorithm.algorithmId.ObjectId.Equals("1.2.840.10045.4.3.4") && !isPss)
            {
                throw new SmimeCryptoException(10220, "Message digest was encrypted with unknown algorithm: " + signerInfo.SignatureAlgorithm.algorithmId.ObjectId);
            }
            string serialNumber = StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            byte[] signature = signerInfo.Signature.Content;
            string issuer = CertificateBuilder.EncodeBuffer(signerInfo.IssuerAndSerial.IssuerName.NameEntries);
            byte[] subjectKeyId = signerInfo.SubjectKeyIdentifier.Content;
            PdfException[] error = new PdfException[1];
            SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Attempting to find a matching certificate in SignerCerts. SignerCerts count: " + this._signerCerts.Count.ToString());
            Certificate2 certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._signerCerts, true, this._logger, error);
            if (certificate == null && this._signerCerts.Count == 0)
            {
                SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Attempting to find a matching certificate in signature (" + CertificateBuilder.NormalizeDistinguishedName(issuer) + ")");
                certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._messageCerts, false, this._logger, error);
            }
            if (events != null)
            {
                byte[] encoded = StringUtil._fo((certificate != null) ? certificate.GetEncodedData() : SecurityProviderBase.EmptyBytes);
                events.SetBinary(issuer, serialNumber, StringUtil.BytesToHex(subjectKeyId).ToUpper(System.Globalization.CultureInfo.InvariantCulture), encoded);
            }
            if (certificate == null)
            {
                SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Could not find certificate in signature, check SignerCerts again");
                certificate = this.FindCertificate(issuer, serialNumber, subjectKeyId, this._signerCerts, true, this._logger, error);
            }
            if (certificate == null)
            {
                if (error[0] != null)
                {
                    throw error[0];
                }
                if (this._signerCerts != null && this._signerCerts.Count > 0)
                {
                    throw new SmimeCryptoException(10201, "The certificate specified does not match the signature. The expected certificate's serial number is: " + serialNumber + ".");
                }
                if (this._messageCerts == null || this._messageCerts.Count == 0)
                {
                    throw new SmimeCryptoException(10198, "A certificate was not provided, and was not included in the signed message. The expected certificate's serial number is: " + serialNumber + ".");
                }
                throw new SmimeCryptoException(10201, "Could not find a certificate matching the signature. The expected certificate's serial number is: " + serialNumber + ".");
            }
            SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Matched Issuer      : " + CertificateBuilder.NormalizeDistinguishedName(issuer));
            SignedDataVerifier.Log(this._logger, 1, "VERIFY", "Matched SerialNumber: " + StringUtil.BytesToHex(signerInfo.IssuerAndSerial.CertificateSerial.Content));
            bool collect = false;
            for (int k = 0; k < this._messageCerts.Count; k++)
            {
                Certificate2 messageCert = (Certificate2)this._messageCerts[k];
                if (collect)
                {
                    this._verifiedCerts.Add(messageCert);
                }
                if (messageCert.GetSignatureAlgorithmName().Equals(certificate.GetSignatureAlgorithmName()))
                {
                    collect = true;
                }
            }
            if (this._validateChain)
            {
                string[] warnings = new string[1];
                string[] errors = new string[1];
                string chain = "";
                for (int l = 0; l < this._verifiedCerts.Count; l++)
                {
                    chain = chain + StringUtil.BytesAsText(((Certificate2)this._verifiedCerts[l]).GetPemData()) + "\r\n";
                }
                // Same inputs and handling of the result as ValidateChain in the synchronous
                // version; warnings and errors come back through the one-element arrays.
                uint status = await CertificateBuilder.ValidateChainAsync(certificate, chain, "", "", 0, warnings, errors);
                if (events != null && !StringUtil.IsNullOrEmptyText(warnings[0]))
                {
                    events.SetStatus(280, warnings[0]);
                }
                if (status != TlsConstants.ErrorCodeNone)
                {
                    throw new PdfException(280, errors[0]);
                }
            }
            string hashName = AlgorithmNameNormalizer.HashNameFromOidSafe(digestAlgorithm.algorithmId.ObjectId);
            if (hashName.Equals("md5"))
            {
                options.subject = "md5";
                options.data = md5Hash;
            }
            else if (hashName.Equals("sha1"))
            {
                options.subject = "sha1";
                options.data = sha1Hash;
            }
            else if (hashName.Equals("sha256"))
            {
                options.subject = "sha-256";
                options.data = sha256Hash;
            }
            else if (hashName.Equals("sha384"))
            {
                options.subject = "sha-384";
                options.data = sha384Hash;
            }
            else if (hashName.Equals("sha512"))
            {
                options.subject = "sha-512";
                options.data = sha512Hash;
            }
            else
            {
                if (!hashName.Equals("sha224"))
                {
                    throw new SmimeCryptoException(10196, "Unsupported hash algorithm: " + digestAlgorithm.algorithmId.ObjectId);
                }
                options.subject = "sha-224";
                options.data = sha224Hash;
            }
            byte[] computedHash = StringUtil._ecb(options.data);
            SignedDataVerifier.Log(this._logger, 2, "VERIFY", "Computed hash: " + StringUtil.BytesToHex(computedHash));
            byte[] signedHash = null;
            if (!signerInfo.SignedAttributesTag.IsEncoded)
            {
                signedHash = computedHash;
            }
            else
            {
                byte[] attributes = signerInfo.SignedAttributesTag.GetEncodedBytes();
                attributes[0] = 49;
                signedHash = SignedDataVerifier.HashAttributes(attributes, digestAlgorithm.algorithmId.ObjectId);
                bool digestFound = false;
                for (int m = 0; m < signerInfo.SignedAttributesTag.ChildCount(); m++)
                {
                    if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.4"))
                    {
                        AttributeSet digestValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
                        if (digestValues.ChildCount() != 1)
                        {
                            throw new SmimeCryptoException(10196, "Could not find Message Digest in authenticatedAttributes.");
                        }
                        Asn1Element2 digestValue = digestValues.GetChild(0);
                        Asn1OctetString digest = new Asn1OctetString();
                        digest.DecodeComplete(digestValue.GetEncodedBytes());
                        if (!SignedDataVerifier.ByteArrayEquals(digest.Content, computedHash))
                        {
                            throw new SmimeCryptoException(10196, "Message digest mismatch in signature.");
                        }
                        digestFound = true;
                    }
                    else if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.15"))
                    {
                        AttributeSet capabilityValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
                        if (capabilityValues.ChildCount() >= 1)
                        {
                            Asn1Element2 capabilityValue = capabilityValues.GetChild(0);
                            options.issuer = SignedDataVerifier.ParseCapabilities(capabilityValue.Content);
                        }
                    }
                    else if (((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Type.ObjectId.Equals("1.2.840.113549.1.9.5"))
                    {
                        AttributeSet timeValues = ((PrivateKeyAttribute)signerInfo.SignedAttributesTag.GetChild(m)).Values;
                        if (timeValues.ChildCount() >= 1)
                        {
                            Asn1Element2 timeValue = timeValues.GetChild(0);
                            Asn1Time2 time = new Asn1Time2();
                            time.DecodeComplete(timeValue.GetEncodedBytes());
                            try
                            {
                                options.location = time.GetExpandedTime();
                            }
                            catch (PdfException ex)
                            {
                                if (events != null)
                                {
                                    events.SetStatus(10192, ex.GetErrorMessage());
                                }
                                SignedDataVerifier.Log(this._logger, 1, "VERIFY", ex.GetErrorMessage());
                            }
                        }
                    }
                }
                if (!digestFound)
                {
                    throw new SmimeCryptoException(10196, "Unable to find message digest in signature.");
                }
            }
            certificate.GetSubjectIdentifier();
            certificate.GetIssuerIdentifier();
            bool valid = SignatureHelper.VerifyHashWithOptions(certificate, signature, signedHash, hashName, isPss, saltLength, true);
            if (!valid)
            {
                valid = SignatureHelper.VerifyHashWithOptions(certificate, signature, signedHash, hashName, isPss, saltLength, false);
            }
            if (!valid)
            {
                throw new SmimeCryptoException(10196, "Signature is not valid.");
            }
            options.Certificate = certificate;
            SignedDataVerifier.Log(this._logger, 2, "VERIFY", "Matched SignerInfo index: " + signerIndex.ToString());
            return options;
        }
        catch (Exception ex2)
        {
            if (ex2 is PdfException)
            {
                PdfException x = (PdfException)ex2;
                throw new SmimeCryptoException(x, x.GetCode(), x.GetErrorMessage());
            }
            throw new SmimeCryptoException(ex2, 10196, PdfException.GetMessage(ex2));
        }
    }

    /// <summary>
    /// Builds Certificate2 objects from the SignedData certificate set, in order, using either the
    /// plain certificate encoding or the certificate inside the extended form.
    /// </summary>
    private App.Core.ObjectList ExtractCertificates(SignedDataContent2 signedData)
    {
      App.Core.ObjectList certificates = new App.Core.ObjectList();
      for (int i = 0; i < signedData.CertificateSetTag.ChildCount(); i++)
      {
        CertificateChoice3 choice = (CertificateChoice3)signedData.CertificateSetTag.GetChild(i);
        if (choice.SequenceOption != null)
        {
          certificates.Add(new Certificate2(choice.SequenceOption.GetEncodedBytes()));
        }
        else if (choice.CertificateInfoOption != null)
        {
          certificates.Add(new Certificate2(choice.CertificateInfoOption.Version.InnerCertificate.GetEncodedBytes()));
        }
        else if (this._events != null)
        {
          // A choice that holds neither form is skipped. It is reported through events as status
          // 10196 without failing.
          this._events.SetStatus(10196, "Signed content contained an empty certificate.");
        }
      }
      return certificates;
    }

    /// <summary>
    /// Returns the first certificate whose normalized issuer and integer serial number match, or
    /// whose non-empty subject key identifier matches. If none matches and allowStore is true, the
    /// first "*" entry loads a certificate from its store. A store failure returns null and leaves
    /// a 10201 error in error[0] for the caller to throw.
    /// </summary>
    private Certificate2 FindCertificate(string issuer, string serialNumber, byte[] subjectKeyId, App.Core.ObjectList certificates, bool allowStore, IFileWriter logger, PdfException[] error)
    {
      if (certificates == null || certificates.Count == 0)
      {
        return null;
      }
      Certificate2 result = null;
      // Both issuer names go through the same normalization, so differences in distinguished name
      // formatting do not prevent a match.
      issuer = CertificateBuilder.NormalizeDistinguishedName(issuer);
      for (int index = 0; index < certificates.Count; index++)
      {
        Certificate2 certificate = (Certificate2)certificates[index];
        // Each candidate's issuer and serial are logged next to the signer's at level 2 when the
        // logger allows it.
        if (logger != null && logger.GetPosition() >= 2 && logger.IsComplete())
        {
          TextBuilder builder = new TextBuilder();
          builder.AppendFormat("SignerCert issuer: %s, serialNumber: %s\r\n", new object[] { CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuerIdentifier()), certificate.GetSignatureAlgorithmName() });
          builder.AppendFormat("SignerInfo issuer: %s, serialNumber: %s", new object[] { CertificateBuilder.NormalizeDistinguishedName(issuer), serialNumber });
          SignedDataVerifier.Log(logger, 2, "VERIFY", builder.GetText());
        }
        string certSerial = certificate.GetSignatureAlgorithmName();
        // Hex decoding needs an even number of digits, so an odd-length serial gets a leading
        // zero. Example: "ABC" becomes "0ABC", which decodes to the bytes 0A BC.
        certSerial = ((certSerial.Length % 2 == 1) ? ("0" + certSerial) : certSerial);
        // Issuer and serial must both match. The subject key identifier is an independent
        // alternative, used only when the signer supplied a non-empty one.
        if (certificate != null && ((CertificateBuilder.NormalizeDistinguishedName(certificate.GetIssuerIdentifier()).Equals(issuer) && CertificateBuilder.BytesEqualAsIntegers(StringUtil.HexDecode(serialNumber), StringUtil.HexDecode(certSerial))) || (subjectKeyId != null && subjectKeyId.Length != 0 && SignedDataVerifier.ByteArrayEquals(certificate.GetSubjectKeyIdentifier(), subjectKeyId))))
        {
          result = certificate;
          break;
        }
      }
      // The store fallback runs only when no list entry matched directly. It takes the first entry
      // marked with the "*" subject, which is asked to load by issuer and serial.
      if (allowStore && result == null)
      {
        for (int i = 0; i < certificates.Count; i++)
        {
          Certificate2 storeCertificate = (Certificate2)certificates[i];
          if (storeCertificate != null && storeCertificate.GetStoredSubject().Equals("*"))
          {
            try
            {
              storeCertificate.LoadFromStore(issuer, serialNumber);
            }
            catch (Exception)
            {
              error[0] = new SmimeCryptoException(10201, "The certificate was not found in the specified store. The expected certificate's serial number is: " + serialNumber + ".");
              return null;
            }
            result = storeCertificate;
            break;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Reads concatenated DER elements from the capability attribute value, takes the first OID
    /// inside each, maps it to a name, drops repeats, and joins the names with commas. Example:
    /// elements whose OIDs map to X, Y and X give "X,Y".
    /// </summary>
    private static string ParseCapabilities(byte[] data)
    {
      App.Core.ObjectList names = new App.Core.ObjectList();
      while (data.Length != 0)
      {
        DerStream stream = new DerStream(data);
        stream.ReadHeader();
        // Parsing stops at the first element whose tag lacks bit 16 or whose declared length runs
        // past the remaining bytes, and the names gathered so far are kept.
        if ((stream.GetTag() & 16) != 16 || stream.GetPosition() + stream.GetContentLength() > data.Length)
        {
          break;
        }
        // The element is header plus content. It is split off the front, and the remainder becomes
        // the data for the next round.
        byte[] element = new byte[stream.GetPosition() + stream.GetContentLength()];
        byte[] rest = new byte[data.Length - element.Length];
        Array.Copy(data, 0, element, 0, element.Length);
        Array.Copy(data, element.Length, rest, 0, rest.Length);
        data = rest;
        stream = new DerStream(element);
        stream.ExtractCurrent();
        string value = CertificateBuilder.GetOidName(stream.ReadOidString());
        bool found = false;
        // Repeats are dropped, while the order of first appearance is kept.
        for (int i = 0; i < names.Count; i++)
        {
          if (names[i].Equals(value))
          {
            found = true;
            break;
          }
        }
        if (!found)
        {
          names.Add(value);
        }
      }
      string text = "";
      for (int j = 0; j < names.Count; j++)
      {
        if (j == 0)
        {
          text += names[j];
        }
        else
        {
          text = text + "," + names[j];
        }
      }
      return text;
    }

    /// <summary>
    /// Receives encapsulated content from the decoder. Bytes are staged in the 64 KB buffer. When
    /// the staged bytes plus the new ones would reach its size, everything is hashed, optionally
    /// logged, and written as one non-final piece. Bytes still staged at the end are flushed by
    /// Finish.
    /// </summary>
    public async Task WriteAsync(byte[] data, int offset, int count)
    {
        // The comparison is strict, so the buffer is flushed when it would become exactly full.
        // Example: 65000 staged plus 536 new equals 65536, so all 65536 bytes are combined and
        // flushed.
        if (this._pendingCount + count < this._contentBuffer.Length)
        {
            Array.Copy(data, offset, this._contentBuffer, this._pendingCount, count);
            this._pendingCount += count;
        }
        else
        {
            byte[] combined = new byte[this._pendingCount + count];
            Array.Copy(this._contentBuffer, 0, combined, 0, this._pendingCount);
            Array.Copy(data, offset, combined, this._pendingCount, count);
            this.UpdateDigests(combined, 0, combined.Length);
            // The full content is dumped as hex only at log level 3 or above.
            if (this._logger != null && this._logger.GetPosition() >= 3)
            {
                SignedDataVerifier.Log(this._logger, 3, "VERIFY", "Encapsulated content : " + StringUtil.BytesToHex(combined));
            }
            await this._output.AppendAsync(combined, 0, combined.Length, false);
            this._pendingCount = 0;
        }
    }

    /// <summary>
    /// Scans the header fields for Content-Type and takes the micalg and boundary parameters from
    /// the text after its first semicolon. The first non-empty value of each wins, and the scan
    /// stops once both are known.
    /// </summary>
    private void ParseContentType(string headers, string[] micAlg, string[] boundary)
    {
      // Both results start empty, so the caller sees empty strings when the header or its
      // parameters are absent.
      micAlg[0] = (boundary[0] = "");
      App.Core.ObjectList fields = new App.Core.ObjectList();
      MessageHeaders.ParseInto(fields, headers);
      for (int i = 0; i < fields.Count; i++)
      {
        NameWithText field = (NameWithText)fields[i];
        if (field.MatchesLabel("Content-Type") && (micAlg[0].Length <= 0 || boundary[0].Length <= 0))
        {
          string text = field.GetValue();
          // A value with no semicolon, or one that starts with it, has no parameters to read.
          int separator = text.IndexOf(';');
          if (separator > 0)
          {
            App.Core.ObjectList parameters = NameValuePair2.ParseSemicolonList(StringUtil.SubstringFrom(text, separator + 1).Trim());
            if (micAlg[0].Length <= 0)
            {
              micAlg[0] = NameValuePair2.FindValue(parameters, "micalg");
            }
            if (boundary[0].Length <= 0)
            {
              boundary[0] = NameValuePair2.FindValue(parameters, "boundary");
            }
          }
          if (micAlg[0].Length > 0 && boundary[0].Length > 0)
          {
            break;
          }
        }
      }
    }

    private static bool IsWhitespace(char c)
    {
      return c == ' ' || c == '\t';
    }

    /// <summary>
    /// Compares arrays byte by byte. Two nulls count as equal, and one null against an array counts
    /// as unequal.
    /// </summary>
    public static bool ByteArrayEquals(byte[] first, byte[] second)
    {
      if (first == null && second == null)
      {
        return true;
      }
      if (first == null || second == null)
      {
        return false;
      }
      if (first.Length != second.Length)
      {
        return false;
      }
      for (int i = 0; i < first.Length; i++)
      {
        if (first[i] != second[i])
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Hashes the re-tagged signed attributes with the algorithm named by the signer's digest
    /// algorithm identifier.
    /// </summary>
    private static byte[] HashAttributes(byte[] data, string algorithmOid)
    {
      return CryptoEngine.ComputeHash(AlgorithmNameNormalizer.HashNameFromOid(algorithmOid), data);
    }

    /// <summary>
    /// Decides from at most the first 5000 bytes whether the signature part is Base64 text or
    /// binary DER. A byte below 43 that is not space, tab, CR or LF, or any byte above 122, marks
    /// the data as binary. Otherwise the data is Base64-decoded.
    /// </summary>
    private static byte[] DecodeSignature(byte[] data)
    {
      int limit = 5000;
      if (data.Length < 5000)
      {
        limit = data.Length;
      }
      for (int i = 0; i < limit; i++)
      {
        if (((data[i] < 43 && data[i] != 32 && data[i] != 13 && data[i] != 10 && data[i] != 9) || data[i] > 122))
        {
          // The first byte outside the range ends the scan, and the data goes through
          // StringUtil._ecb in place of Base64 decoding.
          return StringUtil._ecb(data);
        }
      }
      return StringUtil.Base64Decode(data);
    }

    private void UpdateDigests(byte[] data)
    {
      this.UpdateDigests(data, 0, data.Length);
    }

    /// <summary>
    /// Feeds the same byte range to every digest that exists, so all active digests cover identical
    /// content. Any failure becomes PdfException 10220.
    /// </summary>
    private void UpdateDigests(byte[] data, int offset, int count)
    {
      try
      {
        if (this._md5 != null)
        {
          this._md5.TransformBlock(data, offset, count, data, 0);
        }
        if (this._sha1 != null)
        {
          this._sha1.TransformBlock(data, offset, count, data, 0);
        }
        if (this._sha256 != null)
        {
          this._sha256.TransformBlock(data, offset, count, data, 0);
        }
        if (this._sha384 != null)
        {
          this._sha384.TransformBlock(data, offset, count, data, 0);
        }
        if (this._sha512 != null)
        {
          this._sha512.TransformBlock(data, offset, count, data, 0);
        }
        if (this._sha224 != null)
        {
          this._sha224.TransformBlock(data, offset, count, data, 0);
        }
      }
      catch (Exception)
      {
        throw new PdfException(10220, "Unable to calculate message digest.");
      }
    }

    /// <summary>
    /// Completes one digest and returns its value, or null for an algorithm that is not computed.
    /// It must run after all content has been passed to UpdateDigests.
    /// </summary>
    private byte[] FinalizeDigest(HashAlgorithm hash)
    {
      if (hash == null)
      {
        return null;
      }
      try
      {
        byte[] empty = new byte[0];
        hash.TransformFinalBlock(empty, 0, 0);
      }
      catch (Exception)
      {
        throw new PdfException(10220, "Unable to calculate message digest.");
      }
      return CryptoHelper2.GetHashValue(hash);
    }

    /// <summary>
    /// Converts every LF to CRLF, then turns the resulting CR CR LF back into CRLF, so existing
    /// CRLF pairs are not doubled. Example: "a\r\nb\n" becomes "a\r\r\nb\r\n", then "a\r\nb\r\n".
    /// </summary>
    private static byte[] NormalizeLineEndings(byte[] data)
    {
      if (data == null || data.Length == 0)
      {
        return data;
      }
      ByteBuffer buffer = new ByteBuffer();
      buffer.AppendBytes(data);
      buffer.Replace(SecurityProviderBase.LineFeedBytes, SecurityProviderBase.CrLfBytes);
      buffer.Replace(new byte[] { 13, 13, 10 }, SecurityProviderBase.CrLfBytes);
      return buffer.ToByteArray();
    }

    /// <summary>
    /// Writes a message only when a logger is set, its GetPosition value is at least the message
    /// level, and IsComplete is true. Level 1 is the least detailed output and level 3 the most.
    /// </summary>
    private static void Log(IFileWriter logger, int level, string category, string message)
    {
      if (logger != null && logger.GetPosition() >= level && logger.IsComplete())
      {
        logger.SetNamedValue(level, message, category);
      }
    }
    }
}
