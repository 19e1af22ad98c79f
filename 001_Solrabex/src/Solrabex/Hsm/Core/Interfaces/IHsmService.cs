using Solrabex.Hsm.Domain.Models;
using System.Security.Cryptography.X509Certificates;

namespace Solrabex.Hsm.Core.Interfaces
{
    public interface IHsmService
    {
        /// <summary>
        /// get certificate from HSM server
        /// </summary>
        Task<X509Certificate2> GetCertificateAsync(int partitionNo, string certLabel);

        /// <summary>
        /// get certificate data from HSM server
        /// </summary>
        Task<byte[]> GetCertificateDataAsync(int partitionNo, string certLabel);

        /// <summary>
        /// sign hash on HSM server
        /// </summary>
        Task<byte[]> SignHash(byte[] hash, int partitionNo, string certLabel, int mechanism = 0x00000001);

        /// <summary>
        /// Find certificate info from customer code
        /// </summary>
        Task<Certificate> FindCertificateInfoByCustomerCode(string customerCode);

        /// <summary>
        /// get Signature Appearance view
        /// </summary>
        Task<SignatureAppearance> GetSignatureAppearanceAsync(int id);
    }
}
