/*
 * Request data for checking a signed hash against data, using a labelled certificate in a
 * partition.
 */
namespace Solrabex.Hsm.Domain.Models
{
    public class HttpVerifyHashRequest
    {
        public int PartitionNo { get; set; }

        public string CertLabel { get; set; }

        /// <summary>
        /// Set to 1 unless the caller assigns another value.
        /// </summary>
        public uint Mechanism { get; set; } = 0x00000001U;

        public byte[] SignedHash { get; set; }

        public byte[] Data { get; set; }
    }
}
