/*
 * Password-encrypts PDF documents with an algorithm and permission set fixed at construction. Each
 * public overload copies its input (bytes, a stream or a file) into a MemoryStream and calls the
 * protected Encrypt. That method opens the document, attaches a password handler, encrypts and
 * saves back into the same stream, whose contents are then returned.
 */
using System;
using System.IO;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using SBPDF;
using SBPDFSecurity;

namespace Solrabex.Hsm.Core.Services;

internal class PdfEncrypter : IPdfEncrypter
{
    /// <summary>
    /// Fixed in the constructor; the default EnableAll grants every right, and any other value is
    /// mapped flag by flag in Encrypt.
    /// </summary>
    public readonly PdfPermission Permissions;
    public readonly EncryptAlgorithm Algorithm;

    public PdfEncrypter(EncryptAlgorithm algorithm, PdfPermission permissions = PdfPermission.EnableAll)
    {
        SBPDFSecurity.__Global.Initialize();
        Algorithm = algorithm;
        Permissions = permissions;
    }

    protected void Encrypt(MemoryStream io, string password, string ownerPassword = null)
    {
        using (var pdf = new TElPDFDocument())
        {
            pdf.Open(io);
            using (var encHandler = new TElPDFPasswordSecurityHandler())
            {
                pdf.EncryptionHandler = encHandler;
                // When no owner password is given, the user password serves as both.
                encHandler.OwnerPassword = ownerPassword ?? password;
                encHandler.UserPassword = password;
                encHandler.StreamEncryptionAlgorithm = (short)Algorithm;
                encHandler.StringEncryptionAlgorithm = (short)Algorithm;
                encHandler.StreamEncryptionKeyBits = 0;
                encHandler.StringEncryptionKeyBits = 0;
                
                // EnableAll wins over all other flags. Otherwise rights start disabled, and Print
                // enables both high and low quality printing.
                if (Permissions.HasFlag(PdfPermission.EnableAll))
                {
                    encHandler.Permissions.EnableAll();
                }
                else
                {
                    encHandler.Permissions.DisableAll();
                    encHandler.Permissions.Modify = Permissions.HasFlag(PdfPermission.AllowModify);
                    encHandler.Permissions.Extract = Permissions.HasFlag(PdfPermission.AllowExtract);
                    encHandler.Permissions.Annotations = Permissions.HasFlag(PdfPermission.AllowAnnotations);
                    encHandler.Permissions.FillInForms = Permissions.HasFlag(PdfPermission.AllowFillInForms);
                    encHandler.Permissions.ExtractAcc = Permissions.HasFlag(PdfPermission.AllowExtractAcc);
                    encHandler.Permissions.Assemble = Permissions.HasFlag(PdfPermission.AllowAssemble);
                    encHandler.Permissions.HighQualityPrint = Permissions.HasFlag(PdfPermission.Print) || Permissions.HasFlag(PdfPermission.AllowHighQualityPrint);
                    encHandler.Permissions.LowQualityPrint = Permissions.HasFlag(PdfPermission.Print) || Permissions.HasFlag(PdfPermission.AllowLowQualityPrint);
                }

                pdf.Encrypt();
                // Saving writes the encrypted document back into io, which the public overloads
                // then read with ToArray.
                pdf.Close(true);
            }
        }
    }

    public byte[] Encrypt(byte[] bytes, string password, string ownerPassword = null)
    {
        using var io = new MemoryStream();
        io.Write(bytes, 0, bytes.Length);
        Encrypt(io, password, ownerPassword);
        return io.ToArray();
    }

    public byte[] Encrypt(Stream input, string password, string ownerPassword = null)
    {
        using var io = new MemoryStream();
        // A seekable input is rewound so the whole document is copied; a non-seekable one is
        // copied from its current position.
        if (input.CanSeek)
            input.Position = 0;

        input.CopyTo(io);
        Encrypt(io, password, ownerPassword);
        return io.ToArray();
    }

    public byte[] Encrypt(string inputFile, string password, string ownerPassword = null)
    {
        using var io = new MemoryStream();
        // Opened read-only with FileShare.Read, so other readers of the file are not blocked
        // during the copy.
        using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            fs.CopyTo(io);
        }

        Encrypt(io, password, ownerPassword);
        return io.ToArray();
    }
}
