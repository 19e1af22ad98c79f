using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
namespace PdfSigning2 {
/// <summary>
/// Reply with nonce, header, key info and algorithm list.
/// </summary>
internal class KdcReply {
  public byte[] Nonce;
  public PrincipalInfo Header=new PrincipalInfo();
  public SubjectPublicKeyInfo Options=new SubjectPublicKeyInfo();
  public List<AlgorithmIdentifier> PaData=new List<AlgorithmIdentifier>();
}
}
