/*
 * Holds the CA flag and the optional path length of a basic-constraints value and converts them to
 * and from a DER SEQUENCE; a PathLength of -1 stands for an absent length.
 */
namespace PdfSigning
{
    internal class BasicConstraints
    {
        public bool IsCa;
        public int PathLength = -1;

        public bool IsDefault()
        {
            return !IsCa && PathLength == -1;
        }

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            // Children are taken by position: the first child present is read as the boolean and
            // the second as the INTEGER.
            if (reader.HasMoreChildren())
            {
                IsCa = reader.ReadBoolean();
            }
            if (reader.HasMoreChildren())
            {
                PathLength = reader.DecodeInt32();
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            // An all-default value writes an empty SEQUENCE. Any path length forces the boolean to
            // be written too; for example, IsCa false with PathLength 0 writes FALSE then 0.
            if (IsCa || PathLength != -1)
            {
                writer.WriteBoolean(IsCa);
                if (PathLength != -1)
                {
                    writer.WriteInteger(PathLength);
                }
            }
            writer.EndSequence();
        }
    }
}
