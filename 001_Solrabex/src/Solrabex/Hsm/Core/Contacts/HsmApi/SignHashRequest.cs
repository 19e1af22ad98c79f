/*
 * Carries a partition number, certificate label, hash bytes and mechanism code for a request to
 * sign a hash.
 */
namespace Solrabex.Hsm.Core.Contacts.HsmApi
{
    class SignHashRequest
    { 
        public int PartitionNo { get; set; }
        public string CertLabel { get; set; }
        public byte[] Hash { get; set; }
        public int Mechanism { get; set; }
    }
}
