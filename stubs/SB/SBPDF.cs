// Stand-in for the SBPDF namespace that 001 imports: the PDF document (open, decrypt, encrypt,
// sign, save back into the same stream), its security handler registry and its signatures. It
// reads and rewrites files with PDFsharp; signatures are appended as an incremental update that
// the stand-in writes itself.
using System.Reflection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using SBPAdES;
using SBPDFCore;
using SBPDFSecurity;

namespace SBPDF;

public static class __Global
{
    private static readonly HashSet<Type> Registered = new();

    public static void Initialize()
    {
    }

    /// <summary>Registers a security handler class; registering one twice fails.</summary>
    public static void RegisterSecurityHandler(TElPDFSecurityHandlerClass HandlerClass)
    {
        lock (Registered)
        {
            if (!Registered.Add(HandlerClass.HandlerType))
                throw new InvalidOperationException($"{HandlerClass.HandlerType.Name} is registered already.");
        }
    }

    public static void UnregisterSecurityHandler(TElPDFSecurityHandlerClass HandlerClass)
    {
        lock (Registered)
            Registered.Remove(HandlerClass.HandlerType);
    }

    internal static void EnsureRegistered(TElPDFSecurityHandlerClass handlerClass)
    {
        lock (Registered)
            Registered.Add(handlerClass.HandlerType);
    }

    /// <summary>Fails unless the handler's class is registered.</summary>
    internal static void CheckRegistered(TElPDFSecurityHandler handler)
    {
        lock (Registered)
        {
            if (!Registered.Contains(handler.GetType()))
                throw new InvalidOperationException($"The security handler {handler.GetType().Name} is not registered.");
        }
    }
}

/// <summary>Names a security handler class for registration.</summary>
public abstract class TElPDFSecurityHandlerClass
{
    protected TElPDFSecurityHandlerClass(Type handlerType)
    {
        HandlerType = handlerType;
    }

    internal Type HandlerType { get; }
}

public abstract partial class TElPDFSecurityHandler : IDisposable
{
    /// <summary>The caller's object, carried along.</summary>
    public object Tag { get; set; }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}

public partial class TElPDFSignature
{
    internal TElPDFSignature()
    {
    }

    public TElPDFSignatureWidgetProps WidgetProps { get; } = new();

    /// <summary>No visible rectangle on any page.</summary>
    public bool Invisible { get; set; }

    public DateTime SigningTime { get; set; } = DateTime.UtcNow;

    public string AuthorName { get; set; }

    public TElPDFSecurityHandler Handler { get; set; }
}

/// <summary>An embedded file: its file specification and its stream.</summary>
public partial class TElPDFFileAttachment
{
    protected TElPDFDictionary FAttObj;
    protected TElPDFStream FStreamObj;

    public TElPDFFileAttachment()
    {
        var file = new TElPDFFile();
        FStreamObj = new TElPDFStream(file);
        FStreamObj.Dict.SetItemByName("Type", new TElPDFName(file) { Name = "EmbeddedFile" });
        FAttObj = new TElPDFDictionary(file);
        FAttObj.SetItemByName("Type", new TElPDFName(file) { Name = "Filespec" });
        var embedded = new TElPDFDictionary(file);
        embedded.SetItemByName("F", FStreamObj);
        FAttObj.SetItemByName("EF", embedded);
    }
}

public partial class TElPDFDocument : IDisposable
{
    private const short DecryptionModeUseHandler = 2;

    private Stream stream;
    private byte[] original;
    private PdfDocument document;
    private PdfStandardEncryption encryption;
    private string decryptedWith;
    private bool encryptRequested;
    private TElPDFFile file;
    private TElPDFDictionary catalog;
    private readonly List<TElPDFSignature> signatures = new();

    /// <summary>2: on opening an encrypted file, decrypt it with the passwords of the handler held from before.</summary>
    public short DecryptionMode { get; set; }

    /// <summary>Compresses the streams written.</summary>
    public bool Compress { get; set; }

    /// <summary>The opened file is encrypted (it stays so when saved, unless Encrypt changes its handler).</summary>
    public bool Encrypted { get; private set; }

    public TElPDFSecurityHandler EncryptionHandler { get; set; }

    public TElPDFDictionary DocumentCatalog => catalog ??= ReadCatalog();

    /// <summary>Reads the whole stream from its start.</summary>
    public void Open(Stream Stream)
    {
        Reset();
        stream = Stream;
        using (var buffer = new MemoryStream())
        {
            Stream.Position = 0;
            Stream.CopyTo(buffer);
            original = buffer.ToArray();
        }

        file = new TElPDFFile();
        encryption = PdfStandardEncryption.FromFile(original);
        Encrypted = encryption != null;
        if (!Encrypted)
        {
            document = PdfReader.Open(new MemoryStream(original), PdfDocumentOpenMode.Modify);
            return;
        }

        var previous = EncryptionHandler as TElPDFPasswordSecurityHandler;
        int algorithm = encryption.Aes
            ? encryption.KeyBits > 128 ? TElPDFPasswordSecurityHandler.AlgorithmAes256 : TElPDFPasswordSecurityHandler.AlgorithmAes128
            : 0;
        var handler = new TElPDFPasswordSecurityHandler
        {
            StreamEncryptionAlgorithm = algorithm,
            StringEncryptionAlgorithm = algorithm,
            StreamEncryptionKeyBits = encryption.KeyBits,
            StringEncryptionKeyBits = encryption.KeyBits
        };
        handler.Permissions.FromP(encryption.P);
        if (DecryptionMode == DecryptionModeUseHandler && previous != null)
        {
            handler.OwnerPassword = previous.OwnerPassword;
            handler.UserPassword = previous.UserPassword;
            EncryptionHandler = handler;
            TryDecrypt(handler);
        }
        else
        {
            EncryptionHandler = handler;
        }
    }

    /// <summary>Opens the encrypted file with the password of EncryptionHandler (owner, else user).</summary>
    public void Decrypt()
    {
        if (!Encrypted)
            return;
        if (EncryptionHandler is not TElPDFPasswordSecurityHandler handler)
            throw new InvalidOperationException("Decrypting needs a password security handler.");
        if (!TryDecrypt(handler))
            throw new InvalidOperationException("The password does not open the document.");
    }

    private bool TryDecrypt(TElPDFPasswordSecurityHandler handler)
    {
        foreach (string password in new[] { handler.OwnerPassword, handler.UserPassword, "" }.Where(p => p != null).Distinct())
        {
            if (document != null && decryptedWith == password)
                return true;
            if (!encryption.TrySetPassword(password))
                continue;
            try
            {
                document = PdfReader.Open(new MemoryStream(original), password, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException)
            {
                // The user password gives reading rights only.
                document = PdfReader.Open(new MemoryStream(original), password, PdfDocumentOpenMode.Import);
            }

            decryptedWith = password;
            catalog = null;
            return true;
        }

        return false;
    }

    /// <summary>Applies EncryptionHandler (a password handler) when the document is saved.</summary>
    public void Encrypt()
    {
        if (document == null)
            throw new InvalidOperationException("An encrypted document must be decrypted before it is encrypted again.");
        if (EncryptionHandler is not TElPDFPasswordSecurityHandler)
            throw new NotSupportedException("Only a password security handler can encrypt the document.");
        encryptRequested = true;
    }

    public int AddSignature()
    {
        if (document == null)
            throw new InvalidOperationException("An encrypted document must be decrypted before it is signed.");
        signatures.Add(new TElPDFSignature());
        return signatures.Count - 1;
    }

    public TElPDFSignature GetSignatureEntry(int Index) => signatures[Index];

    public void Close(bool Save)
    {
        CloseAsync(Save).GetAwaiter().GetResult();
    }

    /// <summary>With Save, writes the document back into the opened stream, which then holds exactly the new file.</summary>
    public async Task CloseAsync(bool Save)
    {
        try
        {
            if (Save && stream != null)
            {
                byte[] result = original;
                PdfDocument model = document;
                PdfStandardEncryption keys = encryption;
                if (encryptRequested)
                {
                    bool hadMetadata = document.Internals.Catalog.Elements.ContainsKey("/Metadata");
                    result = SaveEncrypted((TElPDFPasswordSecurityHandler)EncryptionHandler);
                    var handler = (TElPDFPasswordSecurityHandler)EncryptionHandler;
                    keys = PdfStandardEncryption.FromFile(result);
                    string password = keys.TrySetPassword(handler.OwnerPassword) ? handler.OwnerPassword : handler.UserPassword;
                    if (!keys.TrySetPassword(password))
                        throw new InvalidOperationException("The new passwords do not open the saved document.");
                    model = PdfReader.Open(new MemoryStream(result), password, PdfDocumentOpenMode.Import);
                    // PDFsharp writes XMP metadata into every file it saves; a file that had none
                    // gets its catalog back without it.
                    if (!hadMetadata)
                    {
                        result = new PdfSignatureWriter(result, model, keys, Compress).RemoveCatalogEntry("Metadata");
                        model = PdfReader.Open(new MemoryStream(result), password, PdfDocumentOpenMode.Import);
                    }
                }

                if (signatures.Count > 0)
                    result = await new PdfSignatureWriter(result, model, keys, Compress).AppendAsync(signatures);

                stream.Position = 0;
                stream.SetLength(0);
                await stream.WriteAsync(result);
                stream.Position = 0;
            }
        }
        finally
        {
            Reset();
        }
    }

    /// <summary>Saves the whole document with PDFsharp, encrypted by the password handler.</summary>
    private byte[] SaveEncrypted(TElPDFPasswordSecurityHandler handler)
    {
        int bits = TElPDFPasswordSecurityHandler.KeyBitsOf(handler.StreamEncryptionAlgorithm);
        if (handler.StringEncryptionAlgorithm != handler.StreamEncryptionAlgorithm)
            throw new NotSupportedException("Strings and streams must use the same encryption algorithm.");
        foreach (int keyBits in new[] { handler.StreamEncryptionKeyBits, handler.StringEncryptionKeyBits })
        {
            if (keyBits != 0 && keyBits != bits)
                throw new NotSupportedException($"The algorithm takes {bits}-bit keys, not {keyBits}.");
        }

        PdfSecuritySettings settings = document.SecuritySettings;
        settings.UserPassword = handler.UserPassword ?? string.Empty;
        settings.OwnerPassword = string.IsNullOrEmpty(handler.OwnerPassword) ? handler.UserPassword ?? string.Empty : handler.OwnerPassword;
        // PDF's standard handler has AES with 128-bit keys (AESV2) and 256-bit keys (AESV3) only, so a
        // 192-bit request is written with the 256-bit form.
        if (bits == 128)
            document.SecurityHandler.SetEncryptionToV4UsingAES(true);
        else
            document.SecurityHandler.SetEncryptionToV5(true);

        TElPDFPermissions p = handler.Permissions;
        settings.PermitPrint = p.LowQualityPrint;
        settings.PermitFullQualityPrint = p.HighQualityPrint;
        settings.PermitModifyDocument = p.Modify;
        settings.PermitExtractContent = p.Extract;
        settings.PermitAnnotations = p.Annotations;
        settings.PermitFormsFill = p.FillInForms;
        settings.PermitAssembleDocument = p.Assemble;
        document.Options.CompressContentStreams = Compress;
        document.Options.NoCompression = !Compress;

        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }

    private TElPDFDictionary ReadCatalog()
    {
        if (original == null)
            throw new InvalidOperationException("No document is open.");
        if (document != null)
            return PdfModel.ToSsb(document.Internals.Catalog, file);

        // Encrypted and not decrypted: the catalog's entries are read from the file itself (their
        // strings stay encrypted).
        var reader = new PdfSyntaxReader(original);
        object root = reader.LastTrailer().GetValueOrDefault("Root");
        if (reader.Resolve(root) is not Dictionary<string, object> dict)
            throw new InvalidOperationException("The catalog of the encrypted document cannot be read before it is decrypted.");
        return PdfModel.ToSsb(dict, reader, file);
    }

    private void Reset()
    {
        stream = null;
        original = null;
        document = null;
        encryption = null;
        decryptedWith = null;
        encryptRequested = false;
        catalog = null;
        signatures.Clear();
    }

    public void Dispose()
    {
        Reset();
    }
}
