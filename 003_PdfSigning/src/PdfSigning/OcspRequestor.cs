/*
 * Builds OCSP requests for a list of certificates and checks the responses that come back. Callers
 * set the responder certificate, add the certificates to check, and can add a nonce and a signing
 * certificate before calling BuildRequest. ParseResponse later decodes the reply, compares its
 * nonce with the request's, picks and vets the certificate that signed the response, and verifies
 * that signature. It then compares every returned CertId with one rebuilt from the same inputs by
 * CreateCertId. Request and response state share one instance: Reset clears both, while
 * ParseResponse clears only the response side.
 */
using System;
using App.Core;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
internal class OcspRequestor
{
  /// <summary>
  /// Passed as the issuer argument of CreateCertId for every request entry and every response
  /// check. ProcessBasicResponse also uses it as the reference for vetting, or as a fallback for,
  /// the certificate that signed the response.
  /// </summary>
  private byte[] responderCertificate = SecurityProviderBase.EmptyBytes;
  /// <summary>
  /// Order matters: ParseResponse pairs the i-th single response with the i-th entry here.
  /// </summary>
  private Utilities.ByteArrayList requestedCertificates = new Utilities.ByteArrayList();
  private Utilities.ByteArrayList additionalCertificates = new Utilities.ByteArrayList();
  private System.Collections.Generic.List<Extension2> requestExtensions = new System.Collections.Generic.List<Extension2>();
// OCSP RFC 6960    
  private string hashAlgorithmName = "sha1";
  private string requestorName = "";

        
// OCSP response
  private string responderId = "";
  private string producedAt = "";
  private System.Collections.Generic.List<SingleResponse> singleResponses = new System.Collections.Generic.List<SingleResponse>();
  private System.Collections.Generic.List<Extension2> responseExtensions = new System.Collections.Generic.List<Extension2>();
        
  /// <summary>
  /// Identifier of the nonce extension; the same value is searched for in both the request and the
  /// response extensions.
  /// </summary>
  public const string NonceOid = "1.3.6.1.5.5.7.48.1.2";
  
  private Certificate2 signingCertificate;
  
  public void SetSigningCertificate( Certificate2 cs ) 
  {
    // Rejects a certificate whose HasPrivateKey is true but whose exported PEM is empty; a
    // certificate without a private key passes this check.
    if ( cs.HasPrivateKey() && cs.GetExportedPem().Length <= 0 )
      throw new PdfException( 223, "Signing Certificate must have a private key " );
    
    signingCertificate = cs;
  }
  
  public Certificate2 GetSigningCertificate()
  {
    return signingCertificate;
  }
  
  
  public void SetHashAlgorithmName( string s ) 
  {
    hashAlgorithmName = s;
  }
  
  public string GetHashAlgorithmName()
  {
    return hashAlgorithmName;
  }
  
  public System.Collections.Generic.List<SingleResponse> GetSingleResponses()
  {
    return singleResponses;
  }


  public void Reset()
  {
        responderCertificate = SecurityProviderBase.EmptyBytes;
    requestedCertificates.Clear();
    additionalCertificates.Clear();
    // A new list rather than Clear, so a list handed out earlier keeps its contents; this also
    // drops any nonce added with AddNonce.
    requestExtensions = new System.Collections.Generic.List<Extension2>();
    
    hashAlgorithmName = "sha1";
    requestorName = "";
        
    signingCertificate = null;
    
        
    ResetResponse();
  }

  private void ResetResponse()
  {
    responderId = "";
    producedAt = "";
    singleResponses = new System.Collections.Generic.List<SingleResponse>();
    responseExtensions = new System.Collections.Generic.List<Extension2>();
  }

  public void SetResponderCertificate( byte[] cert ) 
  {
    responderCertificate = StringUtil.CopyBytes( cert );
  }
  
  

  public void AddRequestedCertificate( byte[] cert ) 
  {
    requestedCertificates.Add( cert );
  }

  
  /// <summary>
  /// Wraps the id in a DER OCTET STRING (tag 4) and stores it as the nonce extension value. Calling
  /// this again replaces the earlier nonce through SetExtension instead of adding a second one.
  /// </summary>
  public void AddNonce( byte[] id )
  {
    Extension2 ext = new Extension2();
    ext.Oid = NonceOid;
    
    
    
    DerStream asn1 = new DerStream();
    asn1.WriteTaggedBytes( id, 4 );

    ext.Value = asn1.GetEncodedBytes();
    
    SetExtension( requestExtensions, ext );
    
  }
  
  


  /// <summary>
  /// Encodes the request in two passes. The inner DerStream holds the optional requestor name, one
  /// entry per requested certificate and the optional extensions. Its bytes (rt) are then copied
  /// into an outer sequence, and the same bytes are what WriteSignature signs.
  /// </summary>
  public byte[] BuildRequest()
  {
    DerStream asn1 = new DerStream();
    
    // IMPLICIT OCSPRequest ::= SEQUENCE  {
    asn1.BeginSequence();
    
    // requestorName	    [1] IMPLICIT GeneralName
    if ( !StringUtil.IsEmpty(requestorName) )
    {
      asn1.BeginExplicit( 0xa1 ); // [1]
      WriteRequestorName( asn1, requestorName );
      asn1.EndExplicit();
    }

    
    // requestList	    SEQUENCE OF Request
    asn1.BeginSequence();
    // Each entry is a sequence holding one CertId; with no requested certificates the list is
    // encoded as an empty sequence.
    for ( int i = 0; i < requestedCertificates.Count; i++ )
    {
      asn1.BeginSequence();
      
      CertId certID = CreateCertId( hashAlgorithmName, responderCertificate, (byte[])requestedCertificates[i] );
      Asn1Writer req = new Asn1Writer();
      certID.WriteTo( req );
      asn1.WriteRawBytes( req.ToArray() );
      asn1.EndSequence();
    } // i
    asn1.EndSequence();
    

    // requestExtensions  [2] EXPLICIT Extensions
    if ( requestExtensions.Count > 0 )
    {
      asn1.BeginExplicit( 0xa2 ); // [2]
      WriteExtensions( asn1, requestExtensions );
      asn1.EndExplicit();
    }
    

    asn1.EndSequence();


    DerStream asn1a = new DerStream();
    
    // TBSRequest ::= SEQUENCE 
    asn1a.BeginSequence();

    // rt is used twice: it is written into the outer sequence and passed to WriteSignature as the
    // data to sign.
    byte[] rt = asn1.GetEncodedBytes();
    asn1a.WriteRawBytes( rt );

    
    // optionalSignature  [0] EXPLICIT Signature OPTIONAL 
    if ( signingCertificate != null )
    {
      // signatureAlgorithm   AlgorithmIdentifier,
      // signature		        BIT STRING, 
      // certs		        [0] EXPLICIT SEQUENCE OF Certificate OPTIONAL }
        
    
      asn1a.BeginExplicit( 0xa0 ); // [0]
      WriteSignature( asn1a, rt, signingCertificate );
      asn1a.EndExplicit();
    }

    asn1a.EndSequence();
    
    return asn1a.GetEncodedBytes();
    
  }
  

  
  
        
  /// <summary>
  /// Rebuilds a CertId for each single response, using that response's own hash algorithm, cert's
  /// encoded data as the issuer and signer's as the checked certificate. On the first match it
  /// appends ThisUpdate to x509Status and NextUpdate to reason and returns true. Without a match,
  /// both builders are left untouched and it returns false.
  /// </summary>
  public static bool TryMatchSingleResponse( OcspResponse ocspResponse, Certificate2 signer, Certificate2 cert,
  TextBuilder x509Status, TextBuilder reason )
  {
    int cnt = ocspResponse.ResponseBytes.Response.ResponseData.SingleResponses.Count;
    for ( int i = 0; i < cnt; i++ )
    {
      SingleResponse r = ocspResponse.ResponseBytes.Response.ResponseData.SingleResponses[i];

      CertId igh = CreateCertId( AlgorithmNameNormalizer.GetAlgorithmName( r.CertId.HashAlgorithm.Id ), cert.GetEncodedData(), signer.GetEncodedData() );
      
      if ( CertIdsEqual( igh, r.CertId ) )
      {
        x509Status.Append( r.ThisUpdate );
        reason.Append( r.NextUpdate );
        return true;
      }
    }
    
    return false;
      
  }
  

  
   
  

  /// <summary>
  /// Expects "prefix:value", where the lowercased prefix picks the GeneralName choice and the
  /// context tag becomes 128 | choice. For example, "uri:..." gives choice 6 and tag 0x86. Prefixes
  /// are matched with StartsWith, so "emailAddress" also selects Rfc822Name. A missing colon,
  /// "dirname" or any other prefix throws code 202.
  /// </summary>
  private static void WriteRequestorName( DerStream asn1, string requestorName )
  {
    if ( StringUtil.IsEmpty(requestorName) )
      return;
    const int OtherName = 0;
    const int Rfc822Name = 1;
    const int DnsName = 2;
    const int X400Address = 3;
    const int DirectoryName = 4;
    const int EdiPartyName = 5;
    const int UriName = 6;
    const int IpAddress = 7;
    const int RegisteredId = 8;
    
    // p is the first colon, so any further colons, as in a URI value, stay in v.
    int p = requestorName.IndexOf(':');
    if ( p<0 )
      throw new PdfException( 202, "Bad format in RequestorName");
      
    string n = StringUtil.Substring( requestorName ,0,p ).ToLower(System.Globalization.CultureInfo.InvariantCulture);

    string v = StringUtil.SubstringFrom( requestorName, p+1 ); 

    int t = 0;
    GeneralName2 name = new GeneralName2();
    name.Value = v;
    if ( n.StartsWith( "email", StringComparison.Ordinal ) )
    {
      t = Rfc822Name;
    }
    else if ( n.StartsWith( "uri", StringComparison.Ordinal ) )
    {
      t = UriName; 
    }
    else if ( n.StartsWith( "dns", StringComparison.Ordinal ) )
    {
      t = DnsName; 
    }
    else if ( n.StartsWith( "rid", StringComparison.Ordinal ) )
    {
      t = RegisteredId; 
    }
    else if ( n.StartsWith( "ip", StringComparison.Ordinal ) )
    {
      t = IpAddress; 
    }
    else if ( n.StartsWith( "dirname", StringComparison.Ordinal ) )
    {
      t = DirectoryName; 
      throw new PdfException( 202, n+" not supported." );
    }
    else
    {
      throw new PdfException( 202, n+" not supported." );
    }
    name.SetTag( 128 | t );
    
    asn1.WriteRawBytes( name.GetEncodedBytes()  );

  }
  
    
  private static void WriteSignature(DerStream asn1, byte[] tbsReq, Certificate2 cert)
  {

     try {
     
        // signatureAlgorithm   AlgorithmIdentifier {{SignatureAlgorithms}},
        SignerAlgorithm sa = new SignerAlgorithm();
        // The algorithm identifier and the digest below are fixed to SHA-1, whatever
        // hashAlgorithmName holds; that field only affects the CertId hashes.
        sa.algorithmId.Value = "1.3.14.3.2.26"; // SHA1
        
        byte[] hash = SignatureHelper.SignDataWithOptions( cert, tbsReq, "SHA1", false, true, 1 );
        

        asn1.BeginSequence();  // sequence
        asn1.WriteRawBytes( sa.GetEncodedBytes()  );


        // signature  BIT STRING, 
        asn1.WriteUnsignedIntegerBytes( hash, 3 );
        

        // certs  [0] EXPLICIT SEQUENCE OF Certificate OPTIONAL }
        asn1.BeginExplicit( 0xa0 );
          asn1.BeginSequence(); // sequence
        
          asn1.WriteRawBytes( cert.GetEncodedData() );
        
          asn1.EndSequence();
        asn1.EndExplicit();
        asn1.EndSequence();
        

     }  
     catch(PdfException e) { 
     // A PdfException is rethrown as is; any other exception is wrapped, so callers only ever see
     // PdfException.
     throw e;
     } 
     catch(Exception e) { 
       throw new PdfException(e);
     }

  }
  
  
  private static void WriteExtensions(DerStream asn1, System.Collections.Generic.List<Extension2> extensions)
  {
    // BuildRequest already skips empty lists; this guard keeps other callers from writing an empty
    // extension set.
    if ( extensions.Count == 0 )
      return;
        
    ExtensionSet exts = new ExtensionSet();

    for ( int i = 0; i < extensions.Count; i++ )
    {

      Extension2 e = extensions[i];
      string oid = e.Oid;
      Extension4 ext = new Extension4();
      ext.ExtensionId.Value = oid;
      ext.ExtensionValue.Content = e.Value;
      ext.Critical.IsEncoded = false;
      
      exts.AddChild( ext );
    }
    
    asn1.WriteRawBytes(exts.GetEncodedBytes());
  }
  

  /// <summary>
  /// The name hash is computed over issuer.unsignedAttrs.Encoded. The key hash is computed over the
  /// content of the issuer's public-key bit string, without its DER header. The serial number is
  /// copied from checkedCertificate.digestAlgorithms.Content. hashAlgOID is the name handed to
  /// ComputeHash and is converted to an id for HashAlgorithm.Id. Hash failures come out as
  /// PdfException.
  /// </summary>
  private static CertId CreateCertId( string hashAlgOID, byte[] issuerCert, byte[] checkedCert )
  {
    CertificateParser ic = new CertificateParser( issuerCert );
    CertificateParser cc = new CertificateParser( checkedCert );
        
    CertificateCollection issuer = ic.Certificate.SignedData.Certificates;
    CertificateCollection checkedCertificate = cc.Certificate.SignedData.Certificates;
    
    byte[] nh;
    byte[] subject;

    try {
    
      nh = CryptoEngine.ComputeHash( hashAlgOID, issuer.unsignedAttrs.Encoded  );
      DerStream asn1 = new DerStream( issuer.publicKeyInfo.Key.GetEncodedBytes() );
      subject = CryptoEngine.ComputeHash( hashAlgOID, asn1.ReadBitString()  );
      
    }  
      catch(PdfException e) { 
      throw e;
      } 
      catch(Exception e) { 
        throw new PdfException(e);
      }

      
    byte[] sn = checkedCertificate.digestAlgorithms.Content;
      
    CertId res = new CertId();
    res.HashAlgorithm.Id = AlgorithmNameNormalizer.GetAlgorithmId( hashAlgOID );
    res.IssuerKeyHash = subject;
    res.IssuerNameHash = nh;
    res.SerialNumber = sn;

    return res;
    
  }
  
  
  
  /// <summary>
  /// Accepts only status 0 with the basic OCSP response type (code 280 otherwise).
  /// ProcessBasicResponse then checks the nonce and the signature. The response must hold exactly
  /// one single response per requested certificate, in the same order. Each CertId must equal one
  /// rebuilt from responderCertificate and the matching requested certificate under that response's
  /// hash algorithm; any difference throws code 280.
  /// </summary>
  public void ParseResponse( byte[] ocspResponse )
  {
    
    // Clears fields from an earlier response so they are not mixed with this one.
    ResetResponse();
    OcspResponse res = new OcspResponse();
        
    res.ReadFrom( new Asn1Reader( ocspResponse ) );
    
    if ( res.Status != 0 )
        throw new PdfException( 280, res.GetStatusText() );
      
    if ( res.ResponseBytes == null )
        throw new PdfException( 280, "ResponseTypes field is missed" );
        
    if ( !res.ResponseBytes.ResponseType.Equals("1.3.6.1.5.5.7.48.1.1") )
        throw new PdfException( 280, "Unknown ResponseType: "+res.ResponseBytes.ResponseType );
      
    ProcessBasicResponse( res.ResponseBytes.Response );
    
    if ( singleResponses.Count != requestedCertificates.Count )
        throw new PdfException( 280, "Invalid response" );

    for ( int i = 0; i < singleResponses.Count; i++ )
    {
      SingleResponse res1 = singleResponses[i];
      
      CertId igh = CreateCertId( AlgorithmNameNormalizer.GetAlgorithmName(res1.CertId.HashAlgorithm.Id), responderCertificate, (byte[])requestedCertificates[i] );
        
      if ( !CertIdsEqual( res1.CertId, igh ) )
        throw new PdfException( 280, "Invalid response" );
    } // i

  }
  
  

  
  private void ProcessBasicResponse( BasicOcspResponse basicResponse )
  {
    // A responder named by key hash is stored in hex. A 20-byte SHA-1 key hash gives 40
    // characters, and the certificate search below uses that length to tell the two forms apart.
    if ( basicResponse.ResponseData.ResponderName != null )
      responderId = basicResponse.ResponseData.ResponderName.ToString();
    else
      responderId = StringUtil.ToHex( basicResponse.ResponseData.ResponderKeyHash );

    producedAt = basicResponse.ResponseData.ProducedAt;

    singleResponses = basicResponse.ResponseData.SingleResponses;
    responseExtensions = basicResponse.ResponseData.Extensions;

    // RFC 2560:
    // 4.4.1 Nonce
    // if request included nonce, response MUST include same value
    // if requestor detects absence of nonce, it SHOULD process the response, but MUST indicate to the user that response freshness cannot be guaranteed
    Extension2 nonce = FindExtension( requestExtensions, NonceOid );
    // Enforced only when the request carried a nonce. The response must then contain identical
    // nonce bytes, otherwise code 280.
    if ( nonce != null )
    {
        Extension2 responseNonce = FindExtension( responseExtensions, NonceOid );
        if ( responseNonce == null || !StringUtil.BytesEqual( nonce.Value, responseNonce.Value ) )
          throw new PdfException( 280, "Invalid response Nonce" );
    }


    byte[] cert = null;

      
    // Takes the first embedded certificate that matches the responder id. With a 40-character id,
    // the match is the hex SHA-1 of the certificate's subject public key; otherwise its subject DN
    // must contain the id. Certificates that throw while being checked or re-encoded are skipped.
    for ( int i = 0; basicResponse.Responses != null && i < basicResponse.Responses.Count; i++ )
    {
      try {
          SignedCertificate c = basicResponse.Responses[i];
          
          if ( responderId.Length == 40 )
          {
            if ( !StringUtil.ToHex( CryptoEngine.ComputeHash("SHA1",c.TbsCertificate.SubjectPublicKeyInfo.KeyData)).Equals( responderId ) )
              continue;
          }
          else 
            if ( !CertificateBuilder.DnContains( basicResponse.Responses[i].TbsCertificate.Subject.ToString(), responderId ) )
              continue;

          Asn1Writer x = new Asn1Writer();
        
          c.Write( x );
          cert = x.ToArray();
        
        }

      catch (Exception) { 
        continue; 
      }
      
      break;
    }

    
      // An embedded certificate must pass VerifyResponderCertificate against responderCertificate.
      // Without one, responderCertificate itself is used to check the signature.
      if ( cert != null )
        VerifyResponderCertificate( cert, responderCertificate );
      else
        cert = responderCertificate;
      
      if ( cert == null )
        throw new PdfException( 280, "No certificate founded to verify the signature of the response" );


      Certificate2 se = new Certificate2( cert );
      
    try {
      // A false result reports "Invalid signature"; an exception other than PdfException reports
      // "Invalid signature value".
      if ( !CertificateBuilder.VerifySignatureWithKey( se, basicResponse.Signature, basicResponse.RawResponseData, basicResponse.SignatureAlgorithm ) )
        throw new PdfException( 280, "Invalid signature" );
        
     }
    catch (PdfException e)  { 
      throw e;
      
    } catch (Exception) { 

      throw new PdfException( 280, "Invalid signature value" );
    }
        

  }
        

  /// <summary>
  /// Accepts sc directly when it is the expected certificate: its subject DN contains expected's
  /// subject and both have the same public key. Otherwise sc must carry the OCSP-signing extended
  /// key usage, name expected's subject as its issuer, and chain to expected. PdfException is an
  /// Exception, so every failure here, including those thrown inside the try, ends up as "Failed to
  /// verify the signing certificate".
  /// </summary>
  private static void VerifyResponderCertificate( byte[] sc, byte[] expected )
  { // {{{
  
    try {
    
      Certificate2 signCert = new Certificate2( sc );
      Certificate2 calc = new Certificate2( expected );

      if ( CertificateBuilder.DnContains(signCert.GetSubjectIdentifier(), calc.GetSubjectIdentifier()) && HasSameKey( sc, expected ) )
          return;

        if ( !signCert.GetExtendedKeyUsage().Contains( "1.3.6.1.5.5.7.3.9" ) )
        {
            throw new PdfException( 280, "Untrusted certificate is used to sign the response" );
        }
        
        if ( !CertificateBuilder.DnContains(signCert.GetIssuerIdentifier(), calc.GetSubjectIdentifier()) )
            throw new PdfException( 280, "Untrusted certificate is used to sign the response" );

        if ( !IsIssuedBy( sc, expected ) )
            throw new PdfException( 280, "Untrusted certificate is used to sign the response" );
        
    }
    catch (Exception)
    {
      throw new PdfException( 280, "Failed to verify the signing certificate" );
    }
  
  } // }}}

  /// <summary>
  /// Compares the raw public key bytes of the two certificates.
  /// </summary>
  private static bool HasSameKey( byte[] a, byte[] b )
  {
    using ( X509Certificate2 ca = new X509Certificate2( a ) )
    using ( X509Certificate2 cb = new X509Certificate2( b ) )
    {
      return StringUtil.BytesEqual( ca.GetPublicKey(), cb.GetPublicKey() );
    }
  }

  /// <summary>
  /// Builds a chain for sc with issuer in the extra store, without revocation checks and ignoring
  /// unknown roots and validity periods. It succeeds only if the second chain element equals issuer
  /// byte for byte and the leaf carries no NotSignatureValid status.
  /// </summary>
  private static bool IsIssuedBy( byte[] sc, byte[] issuer )
  {
    using ( X509Certificate2 leaf = new X509Certificate2( sc ) )
    using ( X509Certificate2 ca = new X509Certificate2( issuer ) )
    using ( X509Chain chain = new X509Chain() )
    {
      chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
      chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority | X509VerificationFlags.IgnoreNotTimeValid;
      chain.ChainPolicy.ExtraStore.Add( ca );
      chain.Build( leaf );

      if ( chain.ChainElements.Count < 2 )
        return false;
      if ( !StringUtil.BytesEqual( chain.ChainElements[1].Certificate.RawData, ca.RawData ) )
        return false;
      foreach ( X509ChainStatus s in chain.ChainElements[0].ChainElementStatus )
      {
        if ( s.Status == X509ChainStatusFlags.NotSignatureValid )
          return false;
      }
      return true;
    }
  }

  
  private static string ExpandTime(byte[] data )
  { // {{{
    Asn1Time2 b64 = new Asn1Time2();
    b64.DecodeComplete( data );
    return b64.GetExpandedTime();
    
  } // }}}
  

  /// <summary>
  /// Returns the first extension with the given OID, or null.
  /// </summary>
  private Extension2 FindExtension( System.Collections.Generic.List<Extension2> exs, string oid )
  {
    for ( int i = 0; i < exs.Count; i++ )
    {
      if ( exs[i].Oid.Equals( oid ) )
        return exs[i];
    }
    return null;
  }
  
  /// <summary>
  /// Replaces an extension with the same OID in place, keeping its position, or appends the new
  /// one. A list filled only through here therefore holds at most one extension per OID.
  /// </summary>
  private static void SetExtension( System.Collections.Generic.List<Extension2> exs, Extension2 ext )
  {
    for ( int i = 0; i < exs.Count; i++ )
    {
      if ( exs[i].Oid.Equals( ext.Oid ) )
      {
        exs[i] = ext;
        return;
      }
    }
    exs.Add( ext );
  }

  
  /// <summary>
  /// CertIds match only when the algorithm id and all three byte fields are equal.
  /// </summary>
  private static bool CertIdsEqual(CertId a, CertId b)
  {
      return a.HashAlgorithm.Id.Equals(b.HashAlgorithm.Id) && 
          StringUtil.BytesEqual( a.IssuerNameHash, b.IssuerNameHash)  &&
          StringUtil.BytesEqual( a.IssuerKeyHash, b.IssuerKeyHash)  &&
          StringUtil.BytesEqual( a.SerialNumber, b.SerialNumber);
  }
  

}
}
