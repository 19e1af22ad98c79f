/*
 * Pairs a start time and an end time, both read and written as GeneralizedTime strings inside a
 * SEQUENCE; the attribute certificate infos use it for validity.
 */
namespace PdfSigning
{
    internal class DateRange
    {
        public string NotBefore = "";
        public string NotAfter = "";

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            NotBefore = reader.ReadGeneralizedTimeString();
            NotAfter = reader.ReadGeneralizedTimeString();
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteGeneralizedTime(NotBefore);
            writer.WriteGeneralizedTime(NotAfter);
            writer.EndSequence();
        }
    }
}
