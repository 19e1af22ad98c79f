using Solrabex.Hsm.Core.Models;
using Solrabex.Hsm.Domain.Models;
using SBX509;

namespace Solrabex.Hsm.Core.Interfaces
{
    public interface IPdfDocumentSigner : IDocumentSigner
    {
        /// <summary>
        /// When set, encryption is applied even to a document that declares PDF/A conformance.
        /// </summary>
        bool IgnorePdfAEncryptionStandard { get; set; }

        /// <summary>
        /// Adds rights to the current set, unlike SetPdfPermission, which replaces it.
        /// </summary>
        void AddPdfPermission(Pdf.PdfPermission pdfPermission);

        /// <summary>
        /// Lets signing go through the given signer's OnRemoteSignAsync instead of the built-in HSM
        /// call.
        /// </summary>
        void SetExternalSigner(IPdfExternalSigner signer);

        /// <summary>
        /// Set PDF file's owner password
        /// </summary>
        void SetOwnerPassword(string password);

        /// <summary>
        /// Set PDF file's permission
        /// </summary>
        void SetPdfPermission(Pdf.PdfPermission pdfPermission);

        /// <summary>
        /// Set timestamp server url
        /// </summary>
        void SetTimestampServer(string url);

        /// <summary>
        /// Looks up the signature appearance by this id before stamping.
        /// </summary>
        Task<byte[]> SignAsync(byte[] bytes, Certificate cert,string password, int signatureAppearanceId);
        Task<byte[]> SignAsync(byte[] bytes, Certificate cert, string password, SignatureAppearance sap);
        /// <summary>
        /// Signed PDF file with certificate will be map from customerCode
        /// </summary>
        Task<byte[]> SignAsync(byte[] bytes, string customerCode, string password, int signatureAppearanceId);

        /// <summary>
        /// Signs the bytes with the HSM key named by partition and label and returns the signed
        /// document.
        /// </summary>
        Task<byte[]> SignAsync(int partitionNo, string certLabel, byte[] inputBinary);

        /// <summary>
        /// Signed PDF file
        /// </summary>
        Task<bool> SignAsync(
            int partitionNo,
            string certLabel,
            string inputPath,
            string outputPath);

        Task<bool> SignAsync(
            int partitionNo,
            string certLabel,
            string inputPath,
            string outputPath,
            string password);

        /// <summary>
        /// Writes the signed result back into the stream passed in, so it must be both readable and
        /// writable.
        /// </summary>
        Task SignAsync(Stream io, Certificate cert, TElX509Certificate signingCertificate, string password, SignatureAppearance sap);

        /// <summary>
        /// Signed PDF file
        /// </summary>
        Task<bool> SignAsync(
            string customerCode,
            string inputPath,
            string outputPath,
            string password);
    }

    public interface IPdfEncrypter
    {
        /// <summary>
        /// Encrypt.
        /// </summary>
        byte[] Encrypt(byte[] bytes, string password, string ownerPassword = null);

        /// <summary>
        /// Encrypt.
        /// </summary>
        byte[] Encrypt(Stream input, string password, string ownerPassword = null);

        /// <summary>
        /// The user password opens the file; when no owner password is given, the optional owner
        /// password parameter stays null.
        /// </summary>
        byte[] Encrypt(string inputFile, string password, string ownerPassword = null);
    }


    public interface IPdfExternalSigner
    {
        /// <summary>
        /// Receives the computed document hash and has to return the raw signature value for it.
        /// </summary>
        Task<byte[]> OnRemoteSignAsync(object sender, byte[] hash);
    }

    public interface ISecurePdfDocumentSigner : IDocumentSigner
    {
        bool IgnorePdfAEncryptionStandard { get; set; }

        void AddPdfPermission(Pdf.PdfPermission pdfPermission);

        /// <summary>
        /// Set PDF file's owner password
        /// </summary>
        void SetOwnerPassword(string password);

        /// <summary>
        /// Set PDF file's permission
        /// </summary>
        void SetPdfPermission(Pdf.PdfPermission pdfPermission);

        /// <summary>
        /// Set timestamp server url
        /// </summary>
        void SetTimestampServer(string url);

        /// <summary>
        /// Same as the byte-array overload in IPdfDocumentSigner, but for the secure signer.
        /// </summary>
        Task<byte[]> SignAsync(byte[] pdfBytes, Certificate cert, string password, int signatureAppearanceId);

        Task<byte[]> SignAsync(byte[] bytes, Certificate cert, string password, SignatureAppearance sap);

        /// <summary>
        /// Signed PDF file with certificate will be map from customerCode
        /// </summary>
        Task<byte[]> SignAsync(byte[] bytes, string customerCode, string password, int signatureAppearanceId);

        /// <summary>
        /// Signed PDF file
        /// </summary>
        Task<bool> SignAsync(
            int partitionNo,
            string certLabel,
            string inputPath,
            string outputPath);

        /// <summary>
        /// Signs the binary with the key named by partition and label and returns the signed
        /// result.
        /// </summary>
        Task<byte[]> SignAsync(int partitionNo, string certLabel, byte[] inputBinary);

        Task<bool> SignAsync(
            int partitionNo,
            string certLabel,
            string inputPath,
            string outputPath,
            string password);


        /// <summary>
        /// Signed PDF file
        /// </summary>
        Task<bool> SignAsync(
            string customerCode,
            string inputPath,
            string outputPath,
            string password);


    }

    /// <summary>
    /// Same shape as IPdfEncrypter, kept as a separate contract for the secure PDF implementation.
    /// </summary>
    public interface ISecurePdfEncrypter
    {
        /// <summary>
        /// Encrypt.
        /// </summary>
        byte[] Encrypt(byte[] bytes, string password, string ownerPassword = null);

        /// <summary>
        /// Encrypt.
        /// </summary>
        byte[] Encrypt(Stream input, string password, string ownerPassword = null);

        byte[] Encrypt(string inputFile, string password, string ownerPassword = null);
    }
}
