/*
 * Resolves font names to loaded or newly initialised layout sessions, and wires this signer to its
 * document, HTTP requester and certificate validator. It also reloads fields, collects
 * per-signature details into chainLinks and reports font-map output. FindFontAsync checks the
 * loaded-font cache after each rewrite of the name, so it builds a new session only when no
 * rewritten form is already loaded. The open-and-work wrappers always finish by calling
 * SetLtvEnabledAsync, passing true only when the whole body completed.
 */
using System;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace PdfSigning {
  internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps {
    private async Task<LayoutSession> FindFontAsync(string fontName) {
      if (GetLength(fontName) == 0) throw new PdfException(815, "Font not found: " + fontName);
      TextBuilder path = new TextBuilder();
      path.Set(fontName);
      path.ToLower();
      // The prefix test runs on a lowercased copy, so "TTF:" also matches. The original text is
      // then restored so the font name keeps its case, and 4 characters are removed; for example,
      // "ttf:Arial" becomes "Arial".
      if (path.StartsWith("ttf:")) {
        path.Set(fontName);
        path.RemoveStart(4);
      } else
        path.Set(fontName);
      int index = FindLoadedFont(path.GetText());
      if (index >= 0) return GetLoadedFont(index);
      TextBuilder candidate = new TextBuilder();
      if (!PdfUtil.IsValidPathText(path.GetText())) {
        PdfUtil.AppendFileExtension(path.GetText(), candidate);
        // A bare name gets no extension from AppendFileExtension. It is looked up in the font map,
        // where the names in warnings line up by index with the values in notes. If there is no
        // entry, ".ttf" is added, so "Arial" becomes "Arial.ttf".
        if (candidate.Length() == 0) {
          await EnsureFontMapAsync();
          int mapped = warnings.IndexOf(path.GetText());
          if (mapped >= 0) candidate.Set(notes[mapped]);
          if (candidate.Length() > 0)
            path.Assign(candidate);
          else
            path.Append(".ttf");
          index = FindLoadedFont(path.GetText());
          if (index >= 0) return GetLoadedFont(index);
        }
        if (!PdfUtil.IsValidPathText(path.GetText())) {
          bool found = false;
          // An empty directory list is filled with the system font paths before the first search.
          if (context.FontDirectories.Count == 0) await PdfDocument2.AddSystemFontPathsAsync(context.FontDirectories);
          char separator = PdfUtil.GetPathSeparator();
          for (int i = 0; i < context.FontDirectories.Count; i++) {
            candidate.Set(context.FontDirectories[i]);
            if (candidate.Length() != 0) {
              // A separator is added only when the directory lacks one, so "dir" becomes "dir" +
              // separator + "Arial.ttf". The first directory that gives a valid path wins.
              if (candidate.CharAt(candidate.Length() - 1) != separator)
                candidate.AppendChar(separator);
              candidate.Append(path.GetText());
              if (PdfUtil.IsValidPathText(candidate.GetText())) {
                path.Assign(candidate);
                found = true;
                break;
              }
            }
          }
          if (!found) {
            candidate.Set("Font not found: ");
            candidate.Append(fontName);
            throw new PdfException(815, candidate.GetText());
          }
          index = FindLoadedFont(path.GetText());
          if (index >= 0) return GetLoadedFont(index);
        }
      }
      LayoutSession session = CreateFontSession(path.GetText());
      await session.InitializeAsync(path.GetText());
      return session;
    }

    private async Task AttachAsync(PdfDocument2 document) {
      context = document;
      context.SetSigner(this);
      watcher = new HttpRequester();
      watcher.Initialize(this);
      tracker = new CertificateValidator();
      // The requester must be initialised first, because the validator receives it.
      tracker.Initialize(this, watcher);
      await RunAsync();
    }

    private async Task ReloadAsync() {
      ResetFields();
      RebuildFieldList();
      await CommitAsync();
      RefreshSignatureCount();
    }

    private async Task ReportMissingFontsAsync() {
      // The map is loaded only while warnings is still empty. Any text the loader writes into
      // buffer is logged as a level-2 "Font" entry.
      if (warnings.Count == 0) {
        TextBuilder buffer = new TextBuilder();
        await PdfDocument4.LoadFontMapAsync(notes, warnings, buffer);
        if (buffer.Length() > 0)
          WriteEntry(2, buffer.GetText(), "Font");
      }
    }

    private async Task LoadSignaturesAsync() {
      int count = context.GetSignatureFieldCount();
      // Every loop pass adds exactly one entry, so chainLinks[i - 1] always exists. The signature
      // fields fill indices 0 to count - 1, and settings-only entries for the field infos follow
      // them.
      chainLinks.Clear();
      recipients.Clear();
      for (int i = 0; i < count; i++) {
        PdfSigner signer = context.GetSignatureField(i);
        EncryptionHandler handler = (EncryptionHandler) signer.GetHandler();
        SignatureDetails details = new SignatureDetails();
        await details.LoadSignatureAsync(signer);
        EmbedCertificateChain(details, handler, i);
        chainLinks.Add(details);
        // When a later signature has status 2, a level of 3 on the signature just before it is
        // raised to 4.
        if (i > 0 && details.GetStatusValue() == 2) {
          SignatureDetails previous = chainLinks[i - 1];
          if (previous.GetLevel() == 3)
            previous.SetLevel(4);
        }
      }
      int infoCount = context.GetSignatureFieldInfoCount();
      for (int i = 0; i < infoCount; i++) {
        SignatureFieldInfo info = context.GetSignatureFieldInfo(i);
        SignatureDetails details = new SignatureDetails();
        details.ApplySettings(info);
        chainLinks.Add(details);
      }
    }

    private async Task ApplyFontAsync(string family, string style) {
      bool succeeded = false;
      try {
        await OpenAsync();
        ApplyFont(family, style);
        succeeded = true;
      }
      finally {
        // This runs on success and on failure alike, and any exception still propagates after it.
        await SetLtvEnabledAsync(succeeded);
      }
    }

    private async Task ProcessAsync() {
      bool succeeded = false;
      try {
        await OpenAsync();
        await ProcessDocumentAsync();
        succeeded = true;
      }
      finally {
        await SetLtvEnabledAsync(succeeded);
      }
    }

    private async Task<bool> CheckAvailableAsync() {
      try {
        PrepareValidation();
        if (!context.IsValidated()) {
          try {
            await context.SignAsync(keySchedule, true);
          } catch (PdfException ex) {
            // Codes 849 and 840 count as available, and the finally block still runs. Other
            // PdfException codes are swallowed, and control falls through to
            // ValidateSignatureAsync.
            if (ex.GetCode() == 849 || ex.GetCode() == 840)
              return true;
          }
        }
        return await ValidateSignatureAsync();
      }
      finally {
        await SetLtvEnabledAsync(false);
      }
    }

    private async Task<bool> IsReadyAsync() {
      try {
        await OpenAsync();
        // Returns whether the opened document has signature fields; the LTV setting is then
        // cleared whatever the outcome.
        return context.HasSignatureFields();
      }
      finally {
        await SetLtvEnabledAsync(false);
      }
    }
  }
}
