/*
 * Turns DSA key specifications into key objects that can encode themselves as DER. GeneratePublic
 * and GeneratePrivate check the spec's runtime type and copy y or x, plus p, q and g, into a
 * private key class. Both key classes keep p, q and g in a shared nested parameter holder and read
 * them back through its GetAscent, GetDescent and GetWidth methods. GetBytes on each key builds
 * its encoding from the inner parts outward, and the EqualsN methods compare these same four
 * values.
 */
using System;
namespace PdfSigning {

	/// <summary>
	/// Creates DSA public and private key objects from DSA key specifications.
	/// </summary>
	internal class DsaKeyFactory : AsymmetricKeyFactory {
        /// <summary>
        /// Passes a null name to the base factory; the overload below passes the caller's name
        /// through.
        /// </summary>
        internal DsaKeyFactory()
            : base((string)null) {
        }

        internal DsaKeyFactory(string name)
            : base(name) {
        }

        /// <summary>
        /// The is test is false for null as well as for other spec types, so a null spec throws the
        /// same exception as a non-DSA one. On success the spec's y, p, q and g are copied into a
        /// new public key.
        /// </summary>
        override public IPublicKeyInfo GeneratePublic(KeyParameters keySpec) {
            // parameter transformation
            if (!(keySpec is DsaPublicKeySpec)) {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            return new DsaPublicKeyImpl((DsaPublicKeySpec)keySpec);
        }



        /// <summary>
        /// Uses the same type gate as GeneratePublic, but for DsaPrivateKeySpec; the new key keeps
        /// x together with p, q and g.
        /// </summary>
        override public AsymmetricKey GeneratePrivate(KeyParameters keySpec) {
            // parameter transformation
            if (!(keySpec is DsaPrivateKeySpec)) {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            return new DsaPrivateKeyImpl((DsaPrivateKeySpec)keySpec);
        }

        /// <summary>
        /// DSA parameters which are the prime, sub-prime, and base.
        /// </summary>
        private class DsaDomainParameters : IFontMetrics {

            /// <summary>
            /// The prime.
            /// </summary>
            private BigNumber prime;
            /// <summary>
            /// The sub-prime.
            /// </summary>
            private BigNumber subPrime;
            /// <summary>
            /// The base.
            /// </summary>
            private BigNumber baseValue;

            /// <summary>
            /// Stores the three values as given, with no null or range check; GetAscent returns p,
            /// GetDescent returns q and GetWidth returns g.
            /// </summary>
            internal DsaDomainParameters(BigNumber p, BigNumber q, BigNumber g) {
                prime = p;
                subPrime = q;
                baseValue = g;
            }

            /// <summary>
            /// Returns the prime.
            /// </summary>
            public BigNumber GetAscent() {
                return prime;
            }

            /// <summary>
            /// Returns the sub-prime.
            /// </summary>
            public BigNumber GetDescent() {
                return subPrime;
            }

            /// <summary>
            /// Returns the base.
            /// </summary>
            public BigNumber GetWidth() {
                return baseValue;
            }
        }

        /// <summary>
        /// Holds the public value y and the domain parameters; GetElement returns y and
        /// GetFontProvider returns the parameter holder, which Equals5 reads back from the other
        /// key.
        /// </summary>
        private class DsaPublicKeyImpl : IElementProvider, IFontProvider, IPublicKeyInfo, IDataSource {
            /// <summary>
            /// Creates a new DSA public key from the specified key specification.
            /// </summary>
            internal DsaPublicKeyImpl(DsaPublicKeySpec keySpec) {
                publicValue = keySpec.GetY();
                parameters = new DsaDomainParameters(keySpec.GetP(),
                    keySpec.GetQ(),
                    keySpec.GetG());
            }

            /// <summary>
            /// The public key.
            /// </summary>
            private BigNumber publicValue;

            /// <summary>
            /// The DSA parameters.
            /// </summary>
            private IFontMetrics parameters;

            public BigNumber GetElement() {
                return publicValue;
            }

            public IFontMetrics GetFontProvider() {
                return parameters;
            }

            /// <summary>
            /// Builds a DER public key structure: a SEQUENCE of an algorithm identifier and a BIT
            /// STRING. The second argument of WriteBytesCore is the DER tag: 2 for INTEGER, 48 for
            /// SEQUENCE and 3 for BIT STRING. The parameters are written as p, q, g, the order the
            /// DSA parameter sequence defines.
            /// </summary>
            public byte[] GetBytes() {
                DerStream paramStream = new DerStream();
                paramStream.WriteBytesCore(parameters.GetAscent().ToByteArrayUnsigned(), 2);
                //p
                paramStream.WriteBytesCore(parameters.GetDescent().ToByteArrayUnsigned(), 2);
                //q
                paramStream.WriteBytesCore(parameters.GetWidth().ToByteArrayUnsigned(), 2);
                //g
                byte[] x = paramStream.GetEncodedBytes();

                DerStream b = new DerStream();
                // The DSA algorithm OID and the parameter SEQUENCE together form the algorithm
                // identifier, which pki later wraps with tag 48.
                b.WriteOid("1.2.840.10040.4.1");
                b.WriteBytesCore(x, 48);

                byte[] a1 = b.GetEncodedBytes();

                // y is encoded as an INTEGER on its own, and that encoding becomes the contents of
                // the BIT STRING.
                DerStream y = new DerStream();
                y.WriteBytesCore(publicValue.ToByteArrayUnsigned(), 2);
                byte[] a2 = y.GetEncodedBytes();

                // Copying from offset 1 leaves a2r[0] at the zero that every new byte array starts
                // with; that first byte is the BIT STRING's count of unused bits.
                byte[] a2r = new byte[a2.Length + 1];

                Array.Copy(a2, 0, a2r, 1, a2.Length);

                a2[0] = 0;

                DerStream pki = new DerStream();

                pki.WriteBytesCore(a1, 48);
                pki.WriteBytesCore(a2r, 3);

                // This is set after both parts are written, so the outer tag covers the algorithm
                // identifier and the key bits.
                pki.SetSequenceTag();

                return pki.GetEncodedBytes();
            }

            override public int GetHashCode() {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns false for any object that is not an IElementProvider, including null;
            /// otherwise p, q, g and y must all be equal.
            /// </summary>
            public bool Equals5(object obj) {
                if (!(obj is IElementProvider)) {
                    return false;
                }
                IElementProvider pK = (IElementProvider)obj;
                IFontMetrics dsaParams = pK.GetFontProvider();

                return (
                    dsaParams.GetAscent().Equals(parameters.GetAscent()) &&
                    dsaParams.GetDescent().Equals(parameters.GetDescent()) &&
                    dsaParams.GetWidth().Equals(parameters.GetWidth()) &&
                    pK.GetElement().Equals(publicValue));
            }
        }

        /// <summary>
        /// This is the private counterpart of the public key class: it holds x instead of y and
        /// exposes it through GetResource.
        /// </summary>
        private class DsaPrivateKeyImpl : IResourceProvider, IFontProvider, AsymmetricKey, IDataSource {
            /// <summary>
            /// The private key.
            /// </summary>
            private BigNumber privateValue;

            /// <summary>
            /// The DSA parameters.
            /// </summary>
            private IFontMetrics parameters;

            /// <summary>
            /// Creates a new DSA private key from the specified key specification.
            /// </summary>
            internal DsaPrivateKeyImpl(DsaPrivateKeySpec keySpec) {
                privateValue = keySpec.GetX();
                parameters = new DsaDomainParameters(keySpec.GetP(),
                    keySpec.GetQ(),
                    keySpec.GetG());
            }

            public BigNumber GetResource() {
                return privateValue;
            }

            public IFontMetrics GetFontProvider() {
                return parameters;
            }

            /// <summary>
            /// Builds a PKCS#8-style private key structure: INTEGER 0 as the version, the same
            /// algorithm identifier as the public key, then tag 4 (OCTET STRING) around x encoded
            /// as an INTEGER. Unlike the public key there is no unused-bits byte, since an OCTET
            /// STRING has none.
            /// </summary>
            public byte[] GetBytes() {
                DerStream paramStream = new DerStream();
                paramStream.WriteBytesCore(parameters.GetAscent().ToByteArrayUnsigned(), 2);
                //p
                paramStream.WriteBytesCore(parameters.GetDescent().ToByteArrayUnsigned(), 2);
                //q
                paramStream.WriteBytesCore(parameters.GetWidth().ToByteArrayUnsigned(), 2);
                //g
                byte[] x = paramStream.GetEncodedBytes();

                DerStream b = new DerStream();
                b.WriteOid("1.2.840.10040.4.1");
                b.WriteBytesCore(x, 48);
                byte[] a1 = b.GetEncodedBytes();

                DerStream y = new DerStream();
                y.WriteBytesCore(privateValue.ToByteArrayUnsigned(), 2);
                //x
                byte[] a2 = y.GetEncodedBytes();

                DerStream pki = new DerStream();

                // The version must come before the algorithm identifier, because writes appear in
                // the output in the order they are made.
                pki.WriteInteger(0);

                pki.WriteBytesCore(a1, 48);
                pki.WriteBytesCore(a2, 4);

                pki.SetSequenceTag();

                return pki.GetEncodedBytes();
            }

            override public int GetHashCode() {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns false for null or for any object that is not an IResourceProvider; otherwise
            /// it compares p, q, g and x.
            /// </summary>
            public bool Equals4(object obj) {
                if (!(obj is IResourceProvider)) {
                    return false;
                }
                IResourceProvider pKCS8_PRIVK = (IResourceProvider)obj;
                IFontMetrics dsaParams = pKCS8_PRIVK.GetFontProvider();
                return (
                    dsaParams.GetAscent().Equals(parameters.GetAscent()) &&
                    dsaParams.GetDescent().Equals(parameters.GetDescent()) &&
                    dsaParams.GetWidth().Equals(parameters.GetWidth()) &&
                    pKCS8_PRIVK.GetResource().Equals(privateValue));
            }
        }
    }
}
