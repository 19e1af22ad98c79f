/*
 * Turns DSA key specs into key objects that can write themselves out as tagged byte structures.
 * GeneratePublic and GeneratePrivate check the spec's runtime type and then copy its values into a
 * private key class. Each key class packs p, q and g into a DsaParameters object, which the
 * accessors and GetBytes read back. GetBytes builds its encoding from the inside out: first the
 * INTEGER elements, then the algorithm identifier around them, then the outer structure, using a
 * fresh BerCodec for each stage and feeding its bytes into the next.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// DSA key factory.
    /// </summary>
    internal class DsaKeyFactory : KeyFactory
    {
        internal DsaKeyFactory() 
            : base(null)
        {
        }

        internal DsaKeyFactory(string provider)
            : base(provider)
        {
        }

        /// <summary>
        /// Accepts only a DsaPublicKeySpec. Any other spec, including null (which fails the is
        /// test), raises an exception before any key is built.
        /// </summary>
        public override EcParameters GeneratePublic(AsymmetricKeyParameter keySpec)
        {
            if (!(keySpec is DsaPublicKeySpec))
            {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            return new DsaPublicKey((DsaPublicKeySpec) keySpec);
        }

        /// <summary>
        /// Accepts only a DsaPrivateKeySpec, and null is rejected the same way. The result carries
        /// the private value and the domain parameters p, q and g.
        /// </summary>
        public override IPdfObject GeneratePrivate(AsymmetricKeyParameter keySpec)
        {
            if (!(keySpec is DsaPrivateKeySpec))
            {
                throw new Exception("KeySpec must be a DSA public key spec.");
            }
            return new DsaPrivateKey((DsaPrivateKeySpec) keySpec);
        }

        /// <summary>
        /// The domain parameters for a DSA key.
        /// </summary>
        private class DsaParameters : IColorProfileSource
        {
            /// <summary>
            /// Holds p, q and g as given to the constructor. GetPrimaryProfile, GetSecondaryProfile
            /// and GetDeviceProfile return them in that order, and both encoders write them in the
            /// same p, q, g order.
            /// </summary>
            private BigNumber _prime;
            private BigNumber _subprime;
            private BigNumber _generator;

            public BigNumber GetPrimaryProfile()
            {
                return _prime;
            }

            public BigNumber GetSecondaryProfile()
            {
                return _subprime;
            }

            public BigNumber GetDeviceProfile()
            {
                return _generator;
            }

            internal DsaParameters(BigNumber p, BigNumber q, BigNumber g)
            {
                _prime = p;
                _subprime = q;
                _generator = g;
            }
        }

        /// <summary>
        /// Represents an ASN1 encoded DSA public key.
        /// </summary>
        private class DsaPublicKey : IPdfDocumentPart, IColorSpaceProvider, EcParameters, IBytesProvider
        {
            /// <summary>
            /// Holds the public value y and the p, q, g parameters. GetPartResult returns y and
            /// GetColorSpace returns the parameters.
            /// </summary>
            private BigNumber _publicValue;
            private IColorProfileSource _parameters;

            public BigNumber GetPartResult()
            {
                return _publicValue;
            }

            public IColorProfileSource GetColorSpace()
            {
                return _parameters;
            }

            public byte[] GetBytes()
            {
                // algorithmID = SEQUENCE(OID(DSA), SEQUENCE(P, Q, G))

                BerCodec encoder = new BerCodec();
                // Tag 2 writes each value as an INTEGER. The p, q, g order is fixed because
                // readers of the parameter sequence take the values by position.
                encoder.WriteBytes(_parameters.GetPrimaryProfile().ToByteArray(), 2);
                encoder.WriteBytes(_parameters.GetSecondaryProfile().ToByteArray(), 2);
                encoder.WriteBytes(_parameters.GetDeviceProfile().ToByteArray(), 2);

                // This holds only the three INTEGER elements. The tag 48 write below wraps them in
                // a SEQUENCE that follows the DSA OID.
                byte[] paramEncoded = encoder.EncodeToBytes();

                encoder = new BerCodec();
                encoder.WriteOid("1.2.840.10040.4.1");
                encoder.WriteBytes(paramEncoded, 48);
                byte[] algorithmID = encoder.EncodeToBytes();

                // public key = BIT STRING(INTEGER(Y))	(with leading bit of '00')

                encoder = new BerCodec();
                encoder.WriteBytes(_publicValue.ToByteArray(), 2);
                byte[] key = encoder.EncodeToBytes();
                // The new array is one byte longer than the key. The copy starts at index 1, so
                // index 0 keeps the zero that every new C# array starts with, and the BIT STRING
                // reads that byte as its count of unused bits.
                byte[] publicEncoded = new byte[key.Length + 1];
                System.Array.Copy((Array)key, 0, (Array)publicEncoded, 1, key.Length);
                key[0] = 0;
                encoder = new BerCodec();
                // SetSequenceTag is called after both writes, so the outer structure holds the
                // algorithm identifier (tag 48) followed by the key bits (tag 3).
                encoder.WriteBytes(algorithmID, 48);
                encoder.WriteBytes(publicEncoded, 3);		//tag == BIT STRING(TYPE 3)
                encoder.SetSequenceTag();
                return encoder.EncodeToBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Returns true when obj exposes the same p, q and g and the same public value. If obj
            /// is null or not an IPdfDocumentPart, the result is false.
            /// </summary>
            public bool Equals11(Object obj)
            {
                if (!(obj is IPdfDocumentPart))
                {
                    return false;
                }
                IPdfDocumentPart key = (IPdfDocumentPart)obj;
                IColorProfileSource parms = key.GetColorSpace();
                return parms.GetPrimaryProfile().Equals(_parameters.GetPrimaryProfile()) && parms.GetSecondaryProfile().Equals(_parameters.GetSecondaryProfile()) && parms.GetDeviceProfile().Equals(_parameters.GetDeviceProfile()) && key.GetPartResult().Equals(_publicValue);
            }


            /// <summary>
            /// Reads y, p, q and g from the spec once and keeps those references, not the spec
            /// itself.
            /// </summary>
            internal DsaPublicKey(DsaPublicKeySpec dsaSpec)
            {
                _publicValue = dsaSpec.GetPublicValue();
                _parameters = new DsaParameters(dsaSpec.GetPrime(), dsaSpec.GetSubprime(), dsaSpec.GetGenerator());
            }
        }

        /// <summary>
        /// Represents an ASN1 encoded DSA private key.
        /// For the exact specification see ASN.1 - Private-Key Information Syntax Specification Version 1.2.
        /// </summary>
        private class DsaPrivateKey : IPdfComposite, IColorSpaceProvider, IPdfObject, IBytesProvider
        {
            /// <summary>
            /// Holds the private value, returned by GetResultHandle, and the p, q, g parameters.
            /// </summary>
            private BigNumber _privateValue;
            private IColorProfileSource _parameters;

            public BigNumber GetResultHandle()
            {
                return _privateValue;
            }

            public IColorProfileSource GetColorSpace()
            {
                return _parameters;
            }

            public byte[] GetBytes()
            {
                // Here algorithmID holds just the three INTEGERs, and paramEncoded, built next, is
                // the DSA OID followed by them as a SEQUENCE. The two variable names are the
                // reverse of their use in the public key's GetBytes.
                BerCodec encoder = new BerCodec();
                encoder.WriteBytes(_parameters.GetPrimaryProfile().ToByteArray(), 2);
                encoder.WriteBytes(_parameters.GetSecondaryProfile().ToByteArray(), 2);
                encoder.WriteBytes(_parameters.GetDeviceProfile().ToByteArray(), 2);
                byte[] algorithmID = encoder.EncodeToBytes();
                encoder = new BerCodec();
                encoder.WriteOid("1.2.840.10040.4.1");
                encoder.WriteBytes(algorithmID, 48);
                byte[] paramEncoded = encoder.EncodeToBytes();

                encoder = new BerCodec();
                // The private value is encoded as an INTEGER on its own so that it can be placed
                // inside the OCTET STRING below.
                encoder.WriteBytes(_privateValue.ToByteArray(), 2);
                byte[] keyEncoded = encoder.EncodeToBytes();

                // The outer structure holds, in order, version INTEGER 0, the algorithm identifier
                // as a SEQUENCE (tag 48) and the encoded private value as an OCTET STRING (tag 4).
                // SetSequenceTag then closes it.
                encoder = new BerCodec();
                encoder.WriteIntegerValue(0);
                encoder.WriteBytes(paramEncoded, 48);
                encoder.WriteBytes(keyEncoded, 4);
                encoder.SetSequenceTag();
                return encoder.EncodeToBytes();
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Uses the same test as the public key's equality, but against IPdfComposite and the
            /// value returned by GetResultHandle.
            /// </summary>
            public bool Equals10(Object obj)
            {
                if (!(obj is IPdfComposite))
                {
                    return false;
                }
                IPdfComposite key = (IPdfComposite)obj;
                IColorProfileSource parms = key.GetColorSpace();
                return parms.GetPrimaryProfile().Equals(_parameters.GetPrimaryProfile()) && parms.GetSecondaryProfile().Equals(_parameters.GetSecondaryProfile()) && parms.GetDeviceProfile().Equals(_parameters.GetDeviceProfile()) && key.GetResultHandle().Equals(_privateValue);
            }


            /// <summary>
            /// Reads the private value, p, q and g from the spec once.
            /// </summary>
            internal DsaPrivateKey(DsaPrivateKeySpec keySpec)
            {
                _privateValue = keySpec.GetPrivateValue();
                _parameters = new DsaParameters(keySpec.GetPrime(), keySpec.GetSubprime(), keySpec.GetGenerator());
            }
        }
    }
}
