/*
 * Wraps Pbkdf2Params inside an algorithm identifier's parameter bytes, followed by a second
 * algorithm identifier.
 */
namespace PdfSigning
{
    class Pbkdf2AlgorithmIdentifier
    {
        public AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();
        public Pbkdf2Params Parameters = new Pbkdf2Params();
        public AlgorithmIdentifier Trailer = new AlgorithmIdentifier();

        public void Decode(Asn1Reader reader)
        {
            reader.BeginSequence();
            Algorithm.ReadFrom(reader);
            // Parameters is parsed with a separate reader over the raw parameter bytes; when those
            // bytes are null or empty, it keeps its defaults.
            if (Algorithm.Parameters != null && Algorithm.Parameters.Length != 0) {
                Asn1Reader paramsReader = new Asn1Reader(Algorithm.Parameters);
                Parameters.Decode(paramsReader);
            }
            Trailer.ReadFrom(reader);
            reader.EndSequence();
        }

        public void Encode(Asn1Writer writer)
        {
            // Encode rebuilds the parameter bytes from Parameters and overwrites
            // Algorithm.Parameters, so bytes set there directly are replaced. Pbkdf2Params throws
            // if it has neither a salt nor a salt algorithm.
            Asn1Writer paramsWriter = new Asn1Writer();
            Parameters.Encode(paramsWriter);
            writer.BeginSequence();
            Algorithm.Parameters = paramsWriter.ToArray();
            Algorithm.WriteTo(writer);
            Trailer.WriteTo(writer);
            writer.EndSequence();
        }
    }
}
