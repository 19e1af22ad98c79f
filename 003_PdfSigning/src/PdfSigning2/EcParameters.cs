namespace PdfSigning2
{
    /// <summary>
    /// A public key object (RSA, DSA, EC or EdDSA) as a KeyFactory or a certificate gives it;
    /// its encoded form is the SubjectPublicKeyInfo its GetBytes builds.
    /// </summary>
    internal interface EcParameters : IBytesProvider
    {
        byte[] GetEncoded() => GetBytes();
    }
}
