/*
 * Abstract base for key parameter objects. It holds algorithm parameters, a second parameter
 * object and a key size for subclasses to fill, and offers helpers that create an
 * AsymmetricKeyFactory and reverse byte arrays.
 */
namespace PdfSigning
{
    internal abstract class KeyParameterBase
    {
        public abstract int GetBlockSize();

        protected internal AsymmetricKey AlgorithmParameters;

        protected internal IPublicKeyInfo PrivateParameters;

        protected internal int KeySize;

        public AsymmetricKey GetAlgorithmParameters()
        {
            return this.AlgorithmParameters;
        }

        public IPublicKeyInfo GetPrivateParameters()
        {
            return PrivateParameters;
        }

        public int GetKeySize()
        {
            return KeySize;
        }

        protected internal static AsymmetricKeyFactory CreateKeyParameter(string algorithm, string provider)
        {
            // A null or empty provider name falls back to the default factory.
            if (provider != null && provider.Length > 0)
            {
                return AsymmetricKeyFactory.CreateWithProvider(algorithm, provider);
            }

            return AsymmetricKeyFactory.Create(algorithm);
        }

        protected static byte[] ReverseBytes(byte[] data)
        {
            // Reverses in place, so the caller's array is changed and that same array is returned.
            System.Array.Reverse(data, 0, data.Length);
            return data;
        }
    }
}
