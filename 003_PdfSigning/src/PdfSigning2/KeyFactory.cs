namespace PdfSigning2
{
    using System;

    /// <summary>
    /// Builds key objects from key specifications: public keys as EcParameters, private keys as
    /// IPdfObject. GetInstance knows "RSA" and "DSA"; the provider name is only kept.
    /// </summary>
    internal abstract class KeyFactory
    {
        private readonly string provider;

        protected KeyFactory(string provider)
        {
            this.provider = provider;
        }

        public string GetProvider()
        {
            return provider;
        }

        public static KeyFactory GetInstance(string algorithm)
        {
            return GetInstance(algorithm, null);
        }

        public static KeyFactory GetInstance(string algorithm, string provider)
        {
            string name = algorithm == null ? "" : algorithm.ToUpperInvariant();
            if (name == "RSA")
                return provider == null ? new RsaKeyFactory() : new RsaKeyFactory(provider);
            if (name == "DSA")
                return provider == null ? new DsaKeyFactory() : new DsaKeyFactory(provider);
            throw new Exception("Unsupported key factory algorithm: " + algorithm);
        }

        public static KeyFactory ForAlgorithm(string algorithm) => GetInstance(algorithm);                     // GetInstance

        public abstract EcParameters GeneratePublic(AsymmetricKeyParameter keySpec);

        public abstract IPdfObject GeneratePrivate(AsymmetricKeyParameter keySpec);

        public EcParameters CreatePublicKey(AsymmetricKeyParameter keySpec) => GeneratePublic(keySpec);
        public IPdfObject CreateKey(AsymmetricKeyParameter keySpec) => GeneratePrivate(keySpec);
        public EcParameters BuildPublicKey(AsymmetricKeyParameter keySpec) => GeneratePublic(keySpec);          // public key
        public IPdfObject BuildPrivateKey(AsymmetricKeyParameter keySpec) => GeneratePrivate(keySpec);           // private key
    }
}
