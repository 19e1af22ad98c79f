using System;
using App.Core;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
/*
CertID ::= SEQUENCE {
hashAlgorithm   AlgorithmIdentifier,   -- from SECTION 4.1.1
issuerNameHash  OCTET STRING,          -- Hash of Issuer's DN
issuerKeyHash   OCTET STRING,          -- Hash of Issuers public key
serialNumber    CertificateSerialNumber }
*/
  
internal class CertIdData
{
  
  public int Algorithm; // hashAlgorithm
  public byte[] IssuerNameHash;  // issuerNameHash
  public int Flags;
  public byte[] IssuerKeyHash;  // issuerKeyHash
  public byte[] SerialNumber;  // serialNumber

  /// <summary>
  /// Fields are written in declaration order. Each byte array is preceded by its length, and null
  /// counts as length 0. Example: a 20-byte name hash is written as 20 followed by its 20 bytes.
  /// </summary>
  public byte[] Encode()
  {
    ByteWriter asn1 = new ByteWriter();
    asn1.WriteInteger( Algorithm );
    int len = (IssuerNameHash == null) ? 0 : IssuerNameHash.Length;
    asn1.WriteInteger( len );
    if ( len > 0 )
      asn1.WriteBytes( IssuerNameHash );
    // Flags sits between the two hashes, so any reader must take it in this position.
    asn1.WriteInteger( Flags );
    len = (IssuerKeyHash == null) ? 0 : IssuerKeyHash.Length;
    asn1.WriteInteger( len );
    if ( len > 0 )
      asn1.WriteBytes( IssuerKeyHash );
    len = (SerialNumber == null) ? 0 : SerialNumber.Length;
    asn1.WriteInteger( len );
    if ( len > 0 )
      asn1.WriteBytes( SerialNumber );
    
    return asn1.ToArray();
  }
}



}
