/*
 * Turns RSA key specifications into key objects, choosing among three private classes by the
 * spec's runtime type. The public key class holds the modulus and public exponent, and the plain
 * private key holds the modulus and private exponent. The CRT private key holds all eight values
 * of a full RSA private key. The public and CRT keys encode themselves in GetBytes by writing DER
 * parts into separate streams and nesting each finished byte array in the next; the plain private
 * key has no encoding. Each key's EqualsN method compares its values against another key seen
 * through the matching interface.
 */
using System;

namespace PdfSigning {

	/// <summary>
	/// Creates RSA public and private key objects from RSA key specifications.
	/// </summary>
	internal class RsaKeyFactory : AsymmetricKeyFactory {

        /// <summary>
        /// Passes a null name to the base factory.
        /// </summary>
        internal RsaKeyFactory()
            : base((string)null) {
        }

        internal RsaKeyFactory(string name)
            : base(name) {
        }

        /// <summary>
        /// Any spec that is not an RsaKeyParameters throws, null included; otherwise only its
        /// modulus and public exponent are kept.
        /// </summary>
        override public IPublicKeyInfo GeneratePublic(KeyParameters keySpec) {
            if (!(keySpec is RsaKeyParameters)) {
                throw new System.Exception("KeySpec must be an RSA public key spec.");
            }
            return new RsaPublicKeyImpl((RsaKeyParameters)keySpec);
        }



        /// <summary>
        /// The spec must be an RsaKeyPairParams before anything else is tested, so a CRT spec
        /// reaches the branch below only if it is also of that type.
        /// </summary>
        override public AsymmetricKey GeneratePrivate(KeyParameters keySpec) {
            if (!(keySpec is RsaKeyPairParams)) {
                throw new System.Exception("KeySpec must be an RSA public key spec.");
            }

            // The CRT test must come before the general fallback. Otherwise a CRT spec would
            // become a plain private key, keep only the modulus and private exponent, and have no
            // encoding.
            if (keySpec is RsaPrivateCrtKeySpec) {
                return new RsaPrivateCrtKeyImpl((RsaPrivateCrtKeySpec)keySpec);
            }
            return new RsaPrivateKeyImpl((RsaKeyPairParams)keySpec);
        }

        /// <summary>
        /// GetRoot returns the modulus and GetSignatureNode returns the public exponent; Equals8
        /// reads the other key through these two.
        /// </summary>
        private class RsaPublicKeyImpl : ISignatureNode, IPublicKeyInfo, IDataSource, IObjectProvider {

            /// <summary>
            /// Modulus.
            /// </summary>
            private BigNumber modulus;
            /// <summary>
            /// Public exponent.
            /// </summary>
            private BigNumber publicExponent;

            /// <summary>
            /// Creates a new RSA public key from the given key specification.
            /// </summary>
            internal RsaPublicKeyImpl(RsaKeyParameters keySpec) {
                modulus = keySpec.GetModulus();
                publicExponent = keySpec.GetPublicExponent();
            }

            public BigNumber GetSignatureNode() {
                return publicExponent;
            }

            public BigNumber GetRoot() {
                return modulus;
            }

            /// <summary>
            /// Builds a DER public key structure: a SEQUENCE of the algorithm identifier and a BIT
            /// STRING holding the RSA key. The second argument of WriteBytesCore is the DER tag: 2
            /// for INTEGER, 48 for SEQUENCE and 3 for BIT STRING.
            /// </summary>
            public byte[] GetBytes() {
                DerStream rsaPublicKeyASN = new DerStream();
                // The RSA encryption OID is followed by a NULL, which is the parameter value this
                // algorithm identifier carries.
                rsaPublicKeyASN.WriteOid("1.2.840.113549.1.1.1");
                rsaPublicKeyASN.WriteNull();
                byte[] x = rsaPublicKeyASN.GetEncodedBytes();

                // The modulus must be written before the exponent, because the inner key SEQUENCE
                // is read by position.
                DerStream keyStream = new DerStream();
                keyStream.WriteBytesCore(modulus.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(publicExponent.ToByteArrayUnsigned(), 2);
                keyStream.SetSequenceTag();
                byte[] y = keyStream.GetEncodedBytes();
                // One extra byte is allocated in front of the encoded key for the BIT STRING's
                // unused-bits count, which is set to zero.
                byte[] t = new byte[y.Length + 1];
                Array.Copy(y, 0, t, 1, y.Length);
                t[0] = 0;

                DerStream pki = new DerStream();
                pki.WriteBytesCore(x, 48);
                pki.WriteBytesCore(t, 3);

                pki.SetSequenceTag();

                return pki.GetEncodedBytes();
            }

            override public int GetHashCode() {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns false for null or for any object that is not an ISignatureNode; otherwise
            /// the modulus and the public exponent must both be equal.
            /// </summary>
            public bool Equals8(object obj) {
                if (!(obj is ISignatureNode)) {
                    return false;
                }
                ISignatureNode pK = (ISignatureNode)obj;
                return pK.GetRoot().Equals(modulus) && pK.GetSignatureNode().Equals(publicExponent);
            }
        }

        /// <summary>
        /// RSA private key pair consisting of modulo and exponent pair.
        /// </summary>
        private class RsaPrivateKeyImpl : IDocumentNode, AsymmetricKey, IDataSource, IObjectProvider {
            /// <summary>
            /// Modulus.
            /// </summary>
            private BigNumber modulus;
            /// <summary>
            /// Exponent.
            /// </summary>
            private BigNumber privateExponent;

            /// <summary>
            /// Creates a RSA private key from the specified key specification.
            /// </summary>
            internal RsaPrivateKeyImpl(RsaKeyPairParams keySpec) {
                // Only the modulus and private exponent are kept, which is all this key can return
                // or compare.
                modulus = keySpec.GetModulus();
                privateExponent = keySpec.GetPrivateExponent();
            }

            /// <summary>
            /// Returns the private exponent.
            /// </summary>
            /// <returns>Returns the private exponent.</returns>
            public BigNumber GetNode() {
                return privateExponent;
            }

            /// <summary>
            /// Returns the modulus.
            /// </summary>
            /// <returns>Returns the modulus.</returns>
            public BigNumber GetRoot() {
                return modulus;
            }

            /// <returns>Returns <code>null</code></returns>
            public byte[] GetBytes() {
                // Because this key type has no encoding, callers of GetBytes receive null and must
                // not treat the result as bytes.
                return null;
            }

            override public int GetHashCode() {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns false for null or for any object that is not an IDocumentNode; otherwise the
            /// modulus and private exponent must both be equal, so a CRT key with the same two
            /// values also matches.
            /// </summary>
            public bool Equals6(object obj) {
                if (!(obj is IDocumentNode)) {
                    return false;
                }
                IDocumentNode pKCS8_PRIVK = (IDocumentNode)obj;
                return pKCS8_PRIVK.GetRoot().Equals(modulus) && pKCS8_PRIVK.GetNode().Equals(privateExponent);
            }
        }

        /// <summary>
        /// GetRoot gives the modulus and GetNode the private exponent. GetFirstNode gives the
        /// public exponent, GetSecondNode and GetThirdNode the primes p and q, GetFourthNode and
        /// GetFifthNode their exponents, and GetSixthNode the CRT coefficient.
        /// </summary>
        private class RsaPrivateCrtKeyImpl : ICipherNodes, IDocumentNode, AsymmetricKey, IDataSource, IObjectProvider {

            private BigNumber modulus;
            private BigNumber privateExponent;
            private BigNumber publicExponent;
            private BigNumber primeP;
            private BigNumber primeQ;
            private BigNumber primeExponentP;
            private BigNumber primeExponentQ;
            private BigNumber crtCoefficient;

            /// <summary>
            /// Creates a new RSA private key from the specified key specification.
            /// </summary>
            internal RsaPrivateCrtKeyImpl(RsaPrivateCrtKeySpec keySpec) {
                modulus = keySpec.GetModulus();
                privateExponent = keySpec.GetPrivateExponent();
                publicExponent = keySpec.GetPublicExponent();
                primeP = keySpec.GetPrimeP();
                primeQ = keySpec.GetPrimeQ();
                primeExponentP = keySpec.GetPrimeExponentP();
                primeExponentQ = keySpec.GetPrimeExponentQ();
                crtCoefficient = keySpec.GetCrtCoefficient();
            }

            public BigNumber GetFirstNode() {
                return publicExponent;
            }

            public BigNumber GetSecondNode() {
                return primeP;
            }

            public BigNumber GetThirdNode() {
                return primeQ;
            }

            public BigNumber GetFourthNode() {
                return primeExponentP;
            }

            public BigNumber GetFifthNode() {
                return primeExponentQ;
            }

            public BigNumber GetSixthNode() {
                return crtCoefficient;
            }

            public BigNumber GetNode() {
                return privateExponent;
            }

            /// <summary>
            /// Returns the modulus.
            /// </summary>
            /// <returns>Returns the modulus.</returns>
            public BigNumber GetRoot() {
                return modulus;
            }

            /// <summary>
            /// Builds a PKCS#8-style structure: INTEGER 0 as the version, the algorithm identifier
            /// with its OID and NULL, and an OCTET STRING (tag 4) holding the RSA private key
            /// SEQUENCE.
            /// </summary>
            public byte[] GetBytes() {
                DerStream rsaPrivateKeyASN = new DerStream();
                rsaPrivateKeyASN.WriteOid("1.2.840.113549.1.1.1");
                rsaPrivateKeyASN.WriteNull();
                byte[] x = rsaPrivateKeyASN.GetEncodedBytes();

                DerStream keyStream = new DerStream();
                // The inner key SEQUENCE is read by position, so the writes must keep this order:
                // version, n, e, d, p, q, dP, dQ, coefficient.
                keyStream.WriteInteger(0); //version
                keyStream.WriteBytesCore(modulus.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(publicExponent.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(privateExponent.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(primeP.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(primeQ.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(primeExponentP.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(primeExponentQ.ToByteArrayUnsigned(), 2);
                keyStream.WriteBytesCore(crtCoefficient.ToByteArrayUnsigned(), 2);
                keyStream.SetSequenceTag();
                byte[] y = keyStream.GetEncodedBytes();

                DerStream pki = new DerStream();
                // The outer structure has its own version 0, written before the algorithm
                // identifier.
                pki.WriteInteger(0); //version
                pki.WriteBytesCore(x, 48);
                pki.WriteBytesCore(y, 4);
                pki.SetSequenceTag();

                return pki.GetEncodedBytes();
            }

            override public int GetHashCode() {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns false for null or for any object that is not an ICipherNodes; otherwise all
            /// eight values must be equal, and the first mismatch ends the check.
            /// </summary>
            public bool Equals7(object obj) {
                if (!(obj is ICipherNodes)) {
                    return false;
                }
                ICipherNodes pKCS8 = (ICipherNodes)obj;
                return pKCS8.GetRoot().Equals(modulus) &&
                    pKCS8.GetFirstNode().Equals(publicExponent) &&
                    pKCS8.GetNode().Equals(privateExponent) &&
                    pKCS8.GetSecondNode().Equals(primeP) &&
                    pKCS8.GetThirdNode().Equals(primeQ) &&
                    pKCS8.GetFourthNode().Equals(primeExponentP) &&
                    pKCS8.GetFifthNode().Equals(primeExponentQ) &&
                    pKCS8.GetSixthNode().Equals(crtCoefficient);
            }
        }
    }
}
