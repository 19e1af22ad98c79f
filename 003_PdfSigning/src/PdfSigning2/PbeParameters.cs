/*
 * Encodes a SEQUENCE of a key derivation algorithm and an encryption scheme. The derivation
 * parameters are nested as encoded bytes inside KeyDerivationFunc.Parameters.
 */
namespace PdfSigning2
{
internal class PbeParameters
{
public AlgorithmIdentifier KeyDerivationFunc = new AlgorithmIdentifier();
	public Pbkdf2Parameters KdfParameters = new Pbkdf2Parameters();
	public AlgorithmIdentifier EncryptionScheme = new AlgorithmIdentifier();
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		KeyDerivationFunc.ReadFrom(parser);
		// The nested parameters are parsed into KdfParameters only when they are non-empty;
		// otherwise KdfParameters keeps its defaults.
		if (KeyDerivationFunc.Parameters != null && KeyDerivationFunc.Parameters.Length != 0)
		{
			AsnParser kdfParser = new AsnParser(KeyDerivationFunc.Parameters);
			KdfParameters.ReadFrom(kdfParser);
		}
		EncryptionScheme.ReadFrom(parser);
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		AsnBuilder kdfBuilder = new AsnBuilder();
		KdfParameters.WriteTo(kdfBuilder);
		builder.BeginSequence();
		// WriteTo overwrites the identifier's parameters from KdfParameters, so changes made
		// directly to KeyDerivationFunc.Parameters are lost on write.
		KeyDerivationFunc.Parameters = kdfBuilder.ToBytes();
		KeyDerivationFunc.WriteTo(builder);
		EncryptionScheme.WriteTo(builder);
		builder.EndSequence();
	}
}
}
