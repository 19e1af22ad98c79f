/*
 * Holds a certificate's start and end times as strings and reads or writes them as a SEQUENCE of
 * two values through the general time methods of the reader and writer, where DateRange uses
 * GeneralizedTime only.
 */
namespace PdfSigning
{
    internal class Validity
    {

        public string NotBefore = "";
        public string NotAfter = "";

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            NotBefore = reader.ReadTimeString();
            NotAfter = reader.ReadTimeString();
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteTime(NotBefore);
            writer.WriteTime(NotAfter);
            writer.EndSequence();
        }
    }
}
