namespace PdfSigning2
{
    using System;
    using System.Numerics;
    using System.Security.Cryptography;

    /// <summary>
    /// A TLS key exchange. This class is the finite-field Diffie-Hellman one (ephemeral groups
    /// from the peer, or the RFC 7919 FFDHE groups 256 to 260); EccKeyState overrides the key
    /// hooks for elliptic curves. NamedGroup is the TLS group id, KeyBits the key size.
    /// </summary>
    internal class KeyExchangeBase
    {
        /// <summary>
        /// X of RFC 7919 appendix A for ffdhe2048, 3072, 4096, 6144 and 8192.
        /// </summary>
        private static readonly int[] FfdheBits = { 2048, 3072, 4096, 6144, 8192 };
        private static readonly int[] FfdheOffsets = { 560316, 2625351, 5736041, 15705020, 10965728 };
        private static readonly BigInteger[] FfdhePrimes = new BigInteger[5];

        public int NamedGroup;
        public int KeyBits;
        private BigInteger prime;
        private BigInteger generator;
        private BigInteger privateValue;
        private BigInteger publicValue;
        private BigInteger peerValue;

        public static KeyExchangeBase CreateEcc()
        {
            return new EccKeyState();
        }

        /// <summary>
        /// For the group that the peer sends (prime and generator set later).
        /// </summary>
        public static KeyExchangeBase CreateDh()
        {
            return new KeyExchangeBase();
        }

        /// <summary>
        /// For the RFC 7919 groups (see Initialize).
        /// </summary>
        public static KeyExchangeBase CreateFfdhe()
        {
            return new KeyExchangeBase();
        }

        /// <summary>
        /// Chooses the group and makes a key pair. With namedGroup set, value is a TLS group id
        /// (256 to 260). Otherwise value is the wanted key size in bits: the smallest RFC 7919
        /// group at least that large, or, for an export cipher, a fresh 512-bit safe prime.
        /// </summary>
        public void Initialize(bool export, int value, bool namedGroup)
        {
            int index;
            if (namedGroup)
            {
                index = value - 256;
                if (index < 0 || index >= FfdheBits.Length)
                    throw new CryptographicException("Unsupported Diffie-Hellman group: " + value);
                NamedGroup = value;
                prime = FfdhePrime(index);
            }
            else if (export)
                prime = GenerateSafePrime(512);
            else
            {
                index = 0;
                while (index < FfdheBits.Length - 1 && FfdheBits[index] < value)
                    index++;
                NamedGroup = 256 + index;
                prime = FfdhePrime(index);
            }
            generator = 2;
            KeyBits = (int)prime.GetBitLength();
            GenerateKeyPair();
        }

        public int GetGroupId()
        {
            return NamedGroup;
        }

        public int GetKeySize()
        {
            return KeyBits;
        }

        public byte[] GetPrime()
        {
            return ToBytes(prime, 0);
        }

        public void SetPrime(byte[] value)
        {
            prime = new BigInteger(value, true, true);
            KeyBits = (int)prime.GetBitLength();
        }

        public byte[] GetGenerator()
        {
            return ToBytes(generator, 0);
        }

        public void SetGenerator(byte[] value)
        {
            generator = new BigInteger(value, true, true);
        }

        /// <summary>
        /// Makes the local key pair for the chosen group or curve.
        /// </summary>
        public void GenerateKeyPair()
        {
            OnCurveSelected(NamedGroup);
        }

        /// <summary>
        /// The group is known: a private value in [2, p - 2] and its public value g^x mod p.
        /// </summary>
        public virtual void OnCurveSelected(int groupId)
        {
            if (prime.IsZero)
                throw new CryptographicException("Diffie-Hellman group not set.");
            int length = ((int)prime.GetBitLength() + 7) / 8;
            do
            {
                privateValue = new BigInteger(CryptoHelpers.GenerateRandomBytes(length), true, true) % prime;
            } while (privateValue < 2 || privateValue > prime - 2);
            publicValue = BigInteger.ModPow(generator, privateValue, prime);
        }

        /// <summary>
        /// The local public value, as long as the prime.
        /// </summary>
        public virtual byte[] GetEncodedPoint()
        {
            if (publicValue.IsZero)
                GenerateKeyPair();
            return ToBytes(publicValue, PrimeLength());
        }

        public virtual byte[] GetClientPublicValue()
        {
            return GetEncodedPoint();
        }

        /// <summary>
        /// Takes the peer's public value and checks that it lies in [2, p - 2].
        /// </summary>
        public virtual void SetPeerPublicValue(byte[] value)
        {
            BigInteger peer = new BigInteger(value, true, true);
            if (!prime.IsZero && (peer < 2 || peer > prime - 2))
                throw new CryptographicException("Invalid Diffie-Hellman public value.");
            peerValue = peer;
        }

        /// <summary>
        /// A fixed Diffie-Hellman public value taken from the client's certificate.
        /// </summary>
        public virtual void ProcessClientCertificate(BigNumber certificate)
        {
            SetPeerPublicValue(certificate.ToByteArrayUnsigned());
        }

        /// <summary>
        /// A fixed Diffie-Hellman public value taken from the server's certificate.
        /// </summary>
        public virtual void ProcessServerCertificate(BigNumber certificate)
        {
            SetPeerPublicValue(certificate.ToByteArrayUnsigned());
        }

        /// <summary>
        /// Where no key exchange message carries the key (TLS 1.3 key shares), makes sure the
        /// local key pair exists.
        /// </summary>
        public virtual void SkipKeyExchange()
        {
            if (publicValue.IsZero)
                GenerateKeyPair();
        }

        /// <summary>
        /// peer^x mod p, as long as the prime (leading zeros kept, as TLS 1.3 needs).
        /// </summary>
        public virtual byte[] GenerateSharedSecret()
        {
            if (peerValue.IsZero || privateValue.IsZero)
                throw new CryptographicException("Diffie-Hellman key exchange not complete.");
            return ToBytes(BigInteger.ModPow(peerValue, privateValue, prime), PrimeLength());
        }

        public virtual byte[] ComputePremasterSecret()
        {
            return GenerateSharedSecret();
        }

        private int PrimeLength() => ((int)prime.GetBitLength() + 7) / 8;

        private static byte[] ToBytes(BigInteger value, int length)
        {
            byte[] bytes = value.ToByteArray(true, true);
            if (bytes.Length >= length)
                return bytes;
            byte[] padded = new byte[length];
            Array.Copy(bytes, 0, padded, length - bytes.Length, bytes.Length);
            return padded;
        }

        /// <summary>
        /// p = 2^b - 2^(b-64) + (floor(2^(b-130) e) + X) * 2^64 - 1 (RFC 7919).
        /// </summary>
        private static BigInteger FfdhePrime(int index)
        {
            lock (FfdhePrimes)
            {
                if (FfdhePrimes[index].IsZero)
                {
                    int b = FfdheBits[index];
                    BigInteger scaledE = ScaledE(b - 130);
                    FfdhePrimes[index] = (BigInteger.One << b) - (BigInteger.One << (b - 64)) + ((scaledE + FfdheOffsets[index]) << 64) - 1;
                }
                return FfdhePrimes[index];
            }
        }

        /// <summary>
        /// floor(2^bits * e) from the series e = sum 1/k!, kept with 64 guard bits.
        /// </summary>
        private static BigInteger ScaledE(int bits)
        {
            BigInteger one = BigInteger.One << (bits + 64);
            BigInteger term = one, sum = 0;
            for (int k = 1; !term.IsZero; k++)
            {
                sum += term;
                term /= k;
            }
            return sum >> 64;
        }

        /// <summary>
        /// A random safe prime p = 2q + 1 of the given size.
        /// </summary>
        private static BigInteger GenerateSafePrime(int bits)
        {
            RandomSource random = new RandomSource();
            while (true)
            {
                BigNumber q = new BigNumber(bits - 1, 20, random);
                BigNumber p = q.ShiftLeft(1).Add(BigNumber.One);
                if (p.IsProbablePrime(20))
                    return new BigInteger(p.ToByteArrayUnsigned(), true, true);
            }
        }
    }
}
