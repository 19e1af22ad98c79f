/*
 * Models an issuer CHOICE. It is either a V2IssuerForm under tag 160 or, for any other tag, a bare
 * GeneralName list. On write the name list wins when both are set, and EngineException 445 is
 * thrown when neither is.
 */
using System.Collections.Generic;
namespace PdfSigning2
{
internal class AttCertIssuer
{
public List<GeneralName2> IssuerNames;
	public V2IssuerForm IssuerV2Form;
	public void ReadFrom(AsnParser parser)
	{
		if (parser.PeekTag() == 160)
		{
			IssuerV2Form = new V2IssuerForm();
			IssuerV2Form.ReadTagged(parser, 160);
			return;
		}
		IssuerNames = new List<GeneralName2>();
		GeneralName2.ReadList(parser, IssuerNames);
	}
	public void WriteTo(AsnBuilder builder)
	{
		if (IssuerNames != null)
		{
			GeneralName2.WriteList(IssuerNames, builder);
			return;
		}
		if (IssuerV2Form != null)
		{
			IssuerV2Form.WriteTagged(builder, 160);
			return;
		}
		throw new EngineException(445, "AttCertIssuer must be specified.");
	}
}
}
