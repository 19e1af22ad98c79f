/*
 * Turns widget text into one font-and-position entry on a signature appearance, picks the
 * cross-reference stream mode, checks decryption credentials and finalizes the document.
 * ParseWidgetTextAsync splits the text into name=value lines and hands each line to
 * ApplyWidgetTextPropertyAsync, which fills one shared TextFontInfo. FinalizeDocumentAsync acts
 * only on a validated context. When there are changes, it opens output, prepares and saves, then
 * reopens, signs or validates depending on isBound and the context state, and writes. Input and
 * output are closed in every case, including when an exception is thrown.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace PdfSigning {
  internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps {
    /// <summary>
    /// Lines end in CRLF and every '=' is dropped, not stored. For example, "X=10\r\nText=Hi" gives
    /// the name X with the value 10, then the tail gives Text with the value Hi. All lines write
    /// into the same item, which is added to the sink once, at the end.
    /// </summary>
    private async Task ParseWidgetTextAsync(string text, SignatureAppearance sink)
    {
      int textLength = text.Length;
      TextFontInfo currentItem = new TextFontInfo();
      TextBuilder nameBuffer = new TextBuilder();
      TextBuilder valueBuffer = new TextBuilder();
      bool inValue = false;
      char previousChar = '\0';
      for (int index = 0; index < textLength; index++)
      {
        char currentChar = text[index];
        if (text[index] == '=')
        {
          inValue = true;
        }
        else if (previousChar == '\r' && text[index] == '\n')
        {
          // A CRLF-terminated line that has no '=' is rejected.
          if (!inValue)
          {
            throw new PdfException(815, "Invalid WidgetText.");
          }
          // Drops the '\r' that went into the value just before this '\n'.
          if (valueBuffer.TextLength() > 0)
          {
            valueBuffer.SetLength(valueBuffer.TextLength() - 1);
          }
          nameBuffer.Trim();
          // A line whose name is empty after Trim is skipped without error.
          if (nameBuffer.TextLength() > 0)
          {
            await ApplyWidgetTextPropertyAsync(currentItem, nameBuffer, valueBuffer);
          }
          nameBuffer.ClearText();
          valueBuffer.ClearText();
          inValue = false;
        }
        else if (inValue)
        {
          // A lone '\n' with no preceding '\r' is kept as an ordinary character.
          valueBuffer.AppendChar(currentChar);
        }
        else
        {
          nameBuffer.AppendChar(currentChar);
        }
        previousChar = currentChar;
      }
      // Handles a last segment that has no CRLF. If it has no '=', the whole segment is the name
      // and the value is empty.
      nameBuffer.Trim();
      if (nameBuffer.TextLength() > 0)
      {
        await ApplyWidgetTextPropertyAsync(currentItem, nameBuffer, valueBuffer);
      }
      sink.ContentStreams.Add(currentItem);
    }

    public async Task ProcessPendingSignaturesAsync()
    {
      // Signing runs only if the context reports at least one signature field or signature field
      // info.
      if (context.GetSignatureFieldCount() > 0 || context.GetSignatureFieldInfoCount() > 0)
      {
        await ProcessSigningAsync();
      }
    }

    public async Task ApplyRankSettingAsync()
    {
      // Rank 1 forces cross-reference streams and rank 2 forces them off. Any other rank asks the
      // document and can only switch the mode on, never off.
      if (rank == 1)
      {
        context.Document.UsesXRefStreams = true;
      }
      else if (rank == 2)
      {
        context.Document.UsesXRefStreams = false;
      }
      else
      {
        bool enabled = await context.Document.IsXRefStreamModeAsync();
        if (enabled)
        {
          context.Document.UsesXRefStreams = true;
        }
      }
    }

    private async Task NoOpAsync()
    {
    }

    private async Task CommitIfNeededAsync()
    {
      // The commit is skipped if the context isn't opened, has signature fields, or has decryption
      // mode 1.
      if (context.IsOpened() && !context.HasSignatureFields() && context.GetDecryptionMode() != 1)
      {
        await context.CommitAsync();
      }
    }

    public async Task AuthorizeDecryptionAsync()
    {
      AnnotationWriter current = context.GetCurrentSignature();
      // Object number 1 takes the password path, trying path as the user password and then source
      // as the owner password. Object number 2 validates recipients. Any other value does nothing.
      if (AnnotationWriter.HasObjectNumber(current, 1))
      {
        StandardSecurityHandler validator = (StandardSecurityHandler)(object)current;
        bool passwordValid = false;
        if (await validator.ValidateUserPasswordAsync(path))
        {
          passwordValid = true;
        }
        if (!passwordValid && await validator.ValidateOwnerPasswordAsync(source))
        {
          passwordValid = true;
        }
        // A one-element array lets ApplyFlags write a flag back to this method.
        bool[] results = new bool[1];
        if (passwordValid)
        {
          results[0] = false;
          ApplyFlags(passwordValid, results);
        }
        else
        {
          // Each pass calls ApplyFlags with results[0] set to true; if results[0] is still true and
          // neither password validates, error 849 is thrown, so the loop repeats only while ApplyFlags
          // clears that flag.
          do
          {
            results[0] = true;
            ApplyFlags(passwordValid, results);
            if (await validator.ValidateUserPasswordAsync(path))
            {
              passwordValid = true;
            }
            if (!passwordValid && await validator.ValidateOwnerPasswordAsync(source))
            {
              passwordValid = true;
            }
            if (results[0] && !passwordValid)
            {
              throw new PdfException(849, "Invalid password.");
            }
          } while (!passwordValid);
        }
      }
      else if (AnnotationWriter.HasObjectNumber(current, 2))
      {
        await ((EncryptionHandler)(object)current).ValidateRecipientsAsync();
      }
    }

    public async Task FinalizeDocumentAsync(bool hasChanges)
    {
      try
      {
        // If the context isn't validated, nothing runs here, but the finally block still closes
        // the streams.
        if (context.IsValidated())
        {
          if (hasChanges)
          {
            OpenOutput();
            await PrepareAsync();
            await SaveDocumentAsync();
            // If the context is opened and has signature fields, or is unopened and encrypted, no
            // reopen, signing or validation happens here.
            if (isBound)
            {
              if (context.IsOpened())
              {
                if (!context.HasSignatureFields())
                {
                  ConfigureSigner(context.GetCurrentSignature());
                  // Reopens with the signer configured from the current signature.
                  await context.OpenAsync(path, source);
                }
              }
              else if (!context.IsEncrypted())
              {
                if (context.HasSignatureFields())
                {
                  // The new signer must be set as current before the file is saved.
                  AnnotationWriter signer = CreateSigner();
                  context.SetCurrentSignature(signer);
                  await context.SaveToFileAsync(path, source);
                }
                else
                {
                  await ValidateDocumentAsync();
                }
              }
            }
            // Runs whether or not isBound is set, after any of the branches above.
            await context.WriteAsync(cipherMode, isEnforced, sequenceNumber);
            OnAfterSave();
          }
          // These steps also run when hasChanges is false.
          FinishSignatures();
          await context.RefreshAsync();
          ClearItems();
        }
      }
      finally
      {
        CloseInput();
        await CloseOutputAsync();
      }
    }

    /// <summary>
    /// Keys must match exactly, and any other key raises error 815. Numeric values that fail to
    /// parse become 0. X and Y are stored in Ascent and Descent.
    /// </summary>
    private async Task ApplyWidgetTextPropertyAsync(TextFontInfo item, TextBuilder keyBuffer, TextBuilder valueReader)
    {
      if (keyBuffer.EqualsText("Text"))
      {
        item.Name = valueReader.GetText();
      }
      else if (keyBuffer.EqualsText("X"))
      {
        item.Ascent = PdfUtil.ParseDoubleOrDefault(valueReader.GetText(), 0d);
      }
      else if (keyBuffer.EqualsText("Y"))
      {
        item.Descent = PdfUtil.ParseDoubleOrDefault(valueReader.GetText(), 0d);
      }
      else if (keyBuffer.EqualsText("FontSize"))
      {
        valueReader.Trim();
        // "12 14" sets Width to 12 and Height to 14, and "12" sets both to 12. Any value with a
        // count of parts other than two, such as "1 2 3", is rejected. The Trim beforehand means a
        // space can never be at index 0.
        if (valueReader.IndexOf(' ') > 0)
        {
          string[] parts = StringUtil.Split(valueReader.GetText(), " ", true, false);
          if (parts.Length == 2)
          {
            item.Width = PdfUtil.ParseDoubleOrDefault(parts[0], 0d);
            item.Height = PdfUtil.ParseDoubleOrDefault(parts[1], 0d);
          }
          else
          {
            throw new PdfException(815, "Invalid WidgetText.");
          }
        }
        else
        {
          item.Width = PdfUtil.ParseDoubleOrDefault(valueReader.GetText(), 0d);
          item.Height = item.Width;
        }
      }
      else if (keyBuffer.EqualsText("FontSizeX"))
      {
        item.Width = PdfUtil.ParseDoubleOrDefault(valueReader.GetText(), 0d);
      }
      else if (keyBuffer.EqualsText("FontSizeY"))
      {
        item.Height = PdfUtil.ParseDoubleOrDefault(valueReader.GetText(), 0d);
      }
      else if (keyBuffer.EqualsText("FontName"))
      {
        valueReader.Trim();
        item.FontFormat = PdfDocument2.ParseFontName(valueReader.GetText());
        // A font name that isn't recognised is passed to _NH, and the result is stored in
        // item.Document.
        if (item.FontFormat == FontEncoding.ezUnknownFont)
        {
          item.Document = await _NH(valueReader.GetText());
        }
      }
      else
      {
        throw new PdfException(815, "Unsupported WidgetText.");
      }
    }

    private async Task ReleaseCipherAsync()
    {
      // Does nothing unless the operation was aborted and a cipher exists. Setting cipherMode to
      // null afterwards makes a repeat call a no-op.
      if (isAborted && cipherMode != null)
      {
        // nonceBytes is taken from the cipher only when there is no iv and no targetKey, and
        // before FlushAsync releases the cipher.
        if (iv.Length == 0 && targetKey == null)
        {
          nonceBytes = cipherMode.ToArray();
        }
        await cipherMode.FlushAsync();
        cipherMode = null;
      }
    }
  }
}
