namespace PdfSigning2
{
    /// <summary>
    /// A private key object (RSA, DSA, EC or EdDSA) as a KeyFactory or a key store gives it; its
    /// encoded form is the PKCS #8 structure its GetBytes builds.
    /// </summary>
    internal interface IPdfObject : IBytesProvider
    {
        byte[] GetEncoded() => GetBytes();
    }
}
