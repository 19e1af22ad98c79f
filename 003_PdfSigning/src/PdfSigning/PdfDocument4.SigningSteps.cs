/*
 * Entry points of the partial PdfDocument4 class. Most of them call EnsureReady and then choose a
 * path by whether context reports the document as loaded. When it is loaded, work goes straight to
 * in-memory helpers. Otherwise a method either calls a separate async counterpart, or opens the
 * document with OpenAsync and calls SetLtvEnabledAsync(false) in a finally block. The fields
 * context, header, signers, isBound and isExtended are shared with the rest of the class, and
 * InitializeAsync resets the flags and signer list before loading.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace PdfSigning
{
    internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
    {
        public async Task StartAsync()
        {
            await RunAsync();
        }

        public async Task SignItemAsync(int id)
        {
            EnsureReady();
            // When loaded, the synchronous SignEntry handles the id and the method returns without
            // awaiting SignEntryAsync.
            if (context.IsLoaded())
            {
                SignEntry(id);
                return;
            }
            await SignEntryAsync(id);
        }

        public async Task SetSourceKeyAsync(Utilities.HttpRequestData settings)
        {
            sourceKey = settings;
        }

        public async Task InitializeAsync()
        {
            // Flags and the signer list are cleared before EnsureReady and ResetState, so a
            // repeated call starts from the same empty state.
            isBound = false;
            isExtended = false;
            signers.Clear();
            EnsureReady();
            ResetState();
            // Loading uses keySchedule and false, and is skipped when the document is already
            // loaded.
            if (!context.IsLoaded())
            {
                await context.LoadAsync(keySchedule, false);
            }
            // For a protected document the encryption algorithm is loaded before the close and
            // sign steps. isBound is set only after both awaits finish, so an exception in either
            // leaves it false.
            if (context.IsProtected())
            {
                LoadEncryptionAlgorithm();
                await CloseDocumentAsync();
                await SignDocumentAsync(false);
                isBound = true;
            }
            // Runs on both paths, after any protected-document handling.
            await ReadTrustedListAsync();
        }

        public async Task DeleteItemAsync(int key)
        {
            EnsureReady();
            if (context.IsLoaded())
            {
                await DeleteEntryAsync(key);
            }
            else
            {
                await RemoveSignatureAsync(key);
            }
        }

        public async Task FlushAllAsync()
        {
            // BeginFlush on context comes before the watcher is stopped and FlushAsync runs.
            context.BeginFlush();
            await watcher.StopAsync();
            await FlushAsync();
        }

        public async Task<string> WriteEntryAsync(int id, string name)
        {
            EnsureReady();
            if (context.IsLoaded())
            {
                await WritePageEntryAsync(id, name, header);
                return header.GetText();
            }
            // Only this path opens the document, so only it calls SetLtvEnabledAsync(false) in
            // finally, which runs even when writing throws.
            try
            {
                await OpenAsync();
                await WritePageEntryAsync(id, name, header);
                return header.GetText();
            }
            finally
            {
                await SetLtvEnabledAsync(false);
            }
        }

        public async Task StoreFieldAsync(int id, string name)
        {
            EnsureReady();
            // needsRollback records that this call opened the document, so the finally block calls
            // SetLtvEnabledAsync(false) only then and not when the document was loaded before the
            // call.
            bool needsRollback = false;
            try
            {
                if (!context.IsLoaded())
                {
                    needsRollback = true;
                    await OpenAsync();
                }
                await AddFieldAsync(id, name);
            }
            finally
            {
                if (needsRollback)
                {
                    await SetLtvEnabledAsync(false);
                }
            }
        }

        public async Task<string> WriteSignedEntryAsync(int key, string name)
        {
            EnsureReady();
            bool needsRollback = false;
            try
            {
                if (!context.IsLoaded())
                {
                    needsRollback = true;
                    await OpenAsync();
                }
                // EnsureDocumentSigned runs after any open and before the synchronous
                // WritePageEntry whose header text is returned.
                EnsureDocumentSigned();
                WritePageEntry(key, name, header);
                return header.GetText();
            }
            finally
            {
                if (needsRollback)
                {
                    await SetLtvEnabledAsync(false);
                }
            }
        }

        public async Task ExtendAsync()
        {
            EnsureReady();
            // isExtended is set on both paths, but isBound only when loaded; unloaded documents go
            // to ApplyTimestampAsync instead.
            isExtended = true;
            if (context.IsLoaded())
            {
                isBound = true;
                return;
            }
            await ApplyTimestampAsync();
        }

        public async Task<bool> ValidateAsync()
        {
            EnsureReady();
            // Loaded documents have their signature validated, otherwise the result comes from
            // CheckCertificateAsync.
            if (context.IsLoaded())
            {
                return await ValidateSignatureAsync();
            }
            return await CheckCertificateAsync();
        }

    }
}
