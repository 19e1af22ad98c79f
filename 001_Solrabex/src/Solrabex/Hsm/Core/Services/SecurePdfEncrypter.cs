/*
 * Encrypts PDF bytes with the PDFEncrypt component, using the algorithm and permission set fixed
 * at construction. The public Encrypt overloads copy bytes, a stream or a file into a MemoryStream
 * and all end in the protected overload. That overload maps the permissions onto the component's
 * flags, sets the user and owner passwords and returns the encrypted output.
 */
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Pdf;
using nsoftware.SecurePDF;
using System;
using System.IO;

namespace Solrabex.Hsm.Core.Services
{
    internal class SecurePdfEncrypter : ISecurePdfEncrypter
    {
        public readonly PdfPermission Permissions;
        public readonly EncryptAlgorithm Algorithm;

        /// <summary>
        /// Permissions default to EnableAll when none are given.
        /// </summary>
        public SecurePdfEncrypter(EncryptAlgorithm algorithm, PdfPermission permissions = PdfPermission.EnableAll)
        {
            Algorithm = algorithm;
            Permissions = permissions;
        }

        /// <summary>
        /// Any value other than the three AES sizes falls back to AES256.
        /// </summary>
        private static string GetNSoftwareAlgorithmName(EncryptAlgorithm algorithm)
        {
            return algorithm switch
            {
                EncryptAlgorithm.ALGORITHM_AES128 => "AES128",
                EncryptAlgorithm.ALGORITHM_AES192 => "AES192",
                EncryptAlgorithm.ALGORITHM_AES256 => "AES256",
                _ => "AES256"
            };
        }

        /// <summary>
        /// ToArray copies the whole buffer regardless of the stream position, so callers can pass
        /// the stream straight after writing to it.
        /// </summary>
        protected byte[] Encrypt(MemoryStream io, string password, string ownerPassword = null)
        {
            PDFEncrypt encrypter = new PDFEncrypt
            {
                InputData = io.ToArray(),
                Password = password,
                EncryptionAlgorithm = GetNSoftwareAlgorithmName(Algorithm),
                RuntimeLicense = "RUNTIME_LICENSE_PLACEHOLDER"
            };

            SecurePdfPermission permission = SecurePdfPermission.None;

            // HasFlag is true only when every bit of EnableAll is present in Permissions, and in
            // that case it overrides the individual mapping below.
            if (this.Permissions.HasFlag(PdfPermission.EnableAll))
            {
                permission = SecurePdfPermission.EnableAll;
            }
            else
            {
                if (this.Permissions.HasFlag(PdfPermission.AllowModify)) permission |= SecurePdfPermission.AllowModify;
                if (this.Permissions.HasFlag(PdfPermission.AllowExtract)) permission |= SecurePdfPermission.AllowExtract;
                if (this.Permissions.HasFlag(PdfPermission.AllowAnnotations)) permission |= SecurePdfPermission.AllowAnnotations;
                if (this.Permissions.HasFlag(PdfPermission.AllowFillInForms)) permission |= SecurePdfPermission.AllowFillInForms;
                if (this.Permissions.HasFlag(PdfPermission.AllowExtractAcc)) permission |= SecurePdfPermission.AllowExtractAcc;
                if (this.Permissions.HasFlag(PdfPermission.AllowAssemble)) permission |= SecurePdfPermission.AllowAssemble;
                // Print alone turns on both high- and low-quality printing, and each quality flag
                // can also be granted on its own.
                if (this.Permissions.HasFlag(PdfPermission.Print) || this.Permissions.HasFlag(PdfPermission.AllowHighQualityPrint)) permission |= SecurePdfPermission.AllowHighQualityPrint;
                if (this.Permissions.HasFlag(PdfPermission.Print) || this.Permissions.HasFlag(PdfPermission.AllowLowQualityPrint)) permission |= SecurePdfPermission.AllowLowQualityPrint;
            }

            encrypter.Permissions = (int)permission;
            // The owner password is passed through a config entry, not a property; the encrypted
            // bytes are read from OutputData after Close.
            encrypter.Config("OwnerPassword=" + ownerPassword);
            encrypter.Encrypt();
            encrypter.Close();
            return encrypter.OutputData;
        }

        /// <summary>
        /// Wraps the array in a stream only to reach the shared overload.
        /// </summary>
        public byte[] Encrypt(byte[] bytes, string password, string ownerPassword = null)
        {
            using (var io = new MemoryStream())
            {
                io.Write(bytes, 0, bytes.Length);
                return Encrypt(io, password, ownerPassword);
            }
        }

        /// <summary>
        /// Copies from the current position of the stream to its end; the caller's stream is not
        /// disposed.
        /// </summary>
        public byte[] Encrypt(Stream input, string password, string ownerPassword = null)
        {
            using (var io = new MemoryStream())
            {
                input.CopyTo(io);
                return Encrypt(io, password, ownerPassword);
            }
        }

        public byte[] Encrypt(string inputFile, string password, string ownerPassword = null)
        {
            using (var io = new MemoryStream())
            {
                // Opened read-only with FileShare.Read, so other readers can keep the file open
                // during the copy.
                using (FileStream fs = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.CopyTo(io);
                }

                return Encrypt(io, password, ownerPassword);
            }
        }
    }
}
