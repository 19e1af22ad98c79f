/*
 * Holds one certificate record: owning customer, partition, label, binary identifier and optional
 * signing settings.
 */
namespace Solrabex.Hsm.Domain.Models
{
    public class Certificate
    {
        public int Id { get; set; }
        public string CustomerCode { get; set; }
        public int PartitionNo { get; set; }
        public string CertificateLabel { get; set; }
        public byte[] CertificateId { get; set; }
        /// <summary>
        /// Nullable, so a certificate can be stored without a default appearance.
        /// </summary>
        public int? DefaultSignatureAppearanceId { get; set; }
        public string TimestampServiceUrl { get; set; }
    }
}
