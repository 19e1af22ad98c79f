/*
 * Request data for signing an already computed hash with a labelled certificate in a partition.
 */
namespace Solrabex.Hsm.Domain.Models
{
    public class HttpSignHashRequest
    {
        public int PartitionNo { get; set; }

        public string CertLabel { get; set; }

        /// <summary>
        /// Set to 1 unless the caller assigns another value.
        /// </summary>
        public uint Mechanism { get; set; } = 0x00000001U;

        public byte[] Hash { get; set; }

    }
}
