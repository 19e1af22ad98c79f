/*
 * Converts a SEQUENCE of an OCTET STRING salt and an INTEGER iteration count; Salt starts as an
 * empty array, so an untouched instance encodes an empty salt.
 */
namespace PdfSigning
{
    class SaltAndIterations
    {
        public byte[] Salt = new byte[0];
        public int IterationCount;

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Salt = reader.ReadRawContent();
            IterationCount = reader.DecodeInt32();
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteOctetString(Salt);
            writer.WriteInteger(IterationCount);
            writer.EndSequence();
        }
    }
}
