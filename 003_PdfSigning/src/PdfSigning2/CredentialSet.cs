using System.Collections.Generic;
namespace PdfSigning2 {
/// <summary>
/// One principal with the credentials stored for it.
/// </summary>
internal class CredentialSet {
  public PrincipalName Principal=new PrincipalName();
  public List<Credential> Credentials=new List<Credential>();
}
}
