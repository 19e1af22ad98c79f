/*
 * Holds one certificate from a store, with its subject name, friendly name and a flag for a
 * generated certificate. It computes the MD5, SHA-1 and SHA-256 thumbprints as hex only when first
 * asked, then caches them.
 */
namespace PdfSigning{
using System;

internal class CertificateEntry{
internal CertificateChoice3 Certificate;
internal String SubjectName="";
internal bool IsGenerated;
internal String FriendlyName="";
internal String md5Thumbprint="";
internal String sha1Thumbprint="";
internal String sha256Thumbprint="";

public String GetMd5Thumbprint()
 {
// An empty cached string means the hash has not been computed yet. With no certificate, the getter
// keeps returning the empty string.
if(md5Thumbprint.Length==0 && Certificate!=null)
 {
md5Thumbprint=CertificateBuilder.ComputeHexHash("MD5",Certificate.GetBytes());
}

return md5Thumbprint;
}

public String GetSha1Thumbprint()
 {
if(sha1Thumbprint.Length==0 && Certificate!=null)
 {
sha1Thumbprint=CertificateBuilder.ComputeHexHash("SHA1",Certificate.GetBytes());
}

return sha1Thumbprint;
}

public String GetSha256Thumbprint()
 {
if(sha256Thumbprint.Length==0 && Certificate!=null)
 {
sha256Thumbprint=CertificateBuilder.ComputeHexHash("SHA256",Certificate.GetBytes());
}

return sha256Thumbprint;
}

}
}
