/*
 * Reads and writes a SEQUENCE holding either a salt OCTET STRING (tag 4) or a salt-source
 * SEQUENCE, then an iteration count, an optional key length and an optional PRF.
 */
namespace PdfSigning2
{
internal class Pbkdf2Parameters
{
public byte[] Salt;
	public AlgorithmIdentifier SaltSource = new AlgorithmIdentifier();
	public int IterationCount;
	/// <summary>
	/// -1 marks an absent key length; WriteTo emits it only when it is non-negative.
	/// </summary>
	public int KeyLength = -1;
	public AlgorithmIdentifier Prf = new AlgorithmIdentifier();
	public void ReadFrom(AsnParser parser)
	{
		parser.BeginSequence();
		int tag = parser.PeekTag();
		if (tag == 4)
		{
			Salt = parser.ReadContentBytes();
		}
		else
		{
			if (tag != 48)
			{
				throw new EngineException(446, "CAsnPBKDF2Params: parse failed");
			}
			SaltSource.ReadFrom(parser);
		}
		IterationCount = parser.ReadInt32();
		if (parser.PeekTag() == 2)
		{
			KeyLength = parser.ReadInt32();
		}
		if (parser.PeekTag() == 48)
		{
			Prf.ReadFrom(parser);
		}
		else
		{
			// An absent PRF is filled with this fixed OID, and WriteTo omits the PRF when it
			// equals that OID, so the default comes back out as an absent element.
			Prf.Algorithm = "1.2.840.113549.2.7";
			Prf.Parameters = null;
		}
		parser.EndSequence();
	}
	public void WriteTo(AsnBuilder builder)
	{
		builder.BeginSequence();
		if (Salt != null)
		{
			builder.WriteOctetString(Salt);
		}
		else
		{
			// With no salt, a salt source whose algorithm is empty cannot be encoded and aborts
			// with error 446.
			if (SaltSource.Algorithm.Length <= 0)
			{
				throw new EngineException(446, "CAsnPBKDF2Params: build failed");
			}
			SaltSource.WriteTo(builder);
		}
		builder.WriteInt32(IterationCount);
		if (KeyLength >= 0)
		{
			builder.WriteInt32(KeyLength);
		}
		if (Prf.Algorithm.Length != 0 && !Prf.Algorithm.Equals("1.2.840.113549.2.7"))
		{
			Prf.WriteTo(builder);
		}
		builder.EndSequence();
	}
}
}
