/*
 * Carries a partition number, certificate label, original data, signed hash and mechanism code for
 * a request to verify a signature.
 */
namespace Solrabex.Hsm.Core.Contacts.HsmApi
{
    class VerifyHashRequest
    {
        public int PartitionNo { get; set; }
        public string CertLabel { get; set; }
        public byte[] Data { get; set; }
        public byte[] SignedHash { get; set; }
        public int Mechanism { get; set; }
    }
}
