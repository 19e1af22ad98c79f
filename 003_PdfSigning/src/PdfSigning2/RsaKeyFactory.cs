/*
 * Turns RSA key specs into key objects that expose their numbers through accessors and have a
 * GetBytes method. GeneratePublic and GeneratePrivate check the spec type and then copy its values
 * into one of three private classes. These are a public key holding modulus and public exponent, a
 * private key holding modulus and private exponent, and a CRT private key holding all eight RSA
 * values. The public and CRT encoders build their output in stages, with a fresh BerCodec per
 * stage, writing each number as an INTEGER and nesting each stage's bytes in the next.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// RSA key factory.
    /// </summary>
    internal class RsaKeyFactory:KeyFactory
    {
        internal RsaKeyFactory() 
            : base(null)
        {
        }

        internal RsaKeyFactory(string provider)
            : base(provider)
        {
        }

        /// <summary>
        /// Public keys need an AsymmetricKeyPair spec, and the key keeps only its modulus and
        /// public exponent. Null or any other type throws.
        /// </summary>
        public override EcParameters GeneratePublic(AsymmetricKeyParameter keySpec)
        {
            if (!(keySpec is AsymmetricKeyPair))
            {
                throw new Exception("KeySpec must be an RSA public key spec.");
            }
            return new RsaPublicKey((AsymmetricKeyPair)keySpec);
        }

        public override IPdfObject GeneratePrivate(AsymmetricKeyParameter keySpec)
        {
            if (!(keySpec is RsaPrivateKeySpec))
            {
                throw new Exception("KeySpec must be an RSA public key spec.");
            }

            // This test comes after the RsaPrivateKeySpec check and before the fallback. A spec
            // that passes both checks yields the CRT key with all eight values. Any other
            // RsaPrivateKeySpec yields the key holding only modulus and private exponent.
            if (keySpec is RsaKeyParameters2)
            {
                return new RsaPrivateCrtKey((RsaKeyParameters2)keySpec);
            }
            return new RsaPrivateKey((RsaPrivateKeySpec)keySpec);
        }

        /// <summary>
        /// Represents an RSA public key.
        /// </summary>
        private class RsaPublicKey : ISignatureParts, EcParameters, IBytesProvider, IPdfResource
        {
            /// <summary>
            /// GetResourceHandle returns the modulus and GetPartsResult returns the public
            /// exponent.
            /// </summary>
            private BigNumber _modulus;
            private BigNumber _publicExponent;

            public BigNumber GetPartsResult()
            {
                return _publicExponent;
            }

            public BigNumber GetResourceHandle()
            {
                return _modulus;
            }

            public byte[] GetBytes()
            {
                // The algorithm identifier is the rsaEncryption OID followed by an ASN.1 NULL for
                // its empty parameters.
                BerCodec encoder = new BerCodec();
                encoder.WriteOid("1.2.840.113549.1.1.1");
                encoder.WriteNull();
                byte[] algorithmID = encoder.EncodeToBytes();
                // public key = BIT STRING(SEQUENCE(Modulus, Exponent)) 
                //				   (with leading bit of '00'B)
                encoder = new BerCodec();
                encoder.WriteBytes(_modulus.ToByteArray(), 2);
                encoder.WriteBytes(_publicExponent.ToByteArray(), 2);
                encoder.SetSequenceTag();
                byte[] seq = encoder.EncodeToBytes();
                // The copy starts at index 1, and index 0 is set to zero. That byte is the BIT
                // STRING's count of unused bits, meaning the key sequence fills whole bytes.
                byte[] publicEncoded = new byte[seq.Length + 1];
                System.Array.Copy(seq, 0, publicEncoded, 1, seq.Length);
                publicEncoded[0] = 0;
                encoder = new BerCodec();
                // The outer layout is the algorithm identifier as a SEQUENCE (tag 48), then the
                // key as a BIT STRING (tag 3), closed by SetSequenceTag.
                encoder.WriteBytes(algorithmID, 48);
                encoder.WriteBytes(publicEncoded, 3);		//tag==BIT STRING(TYPE 3)
                encoder.SetSequenceTag();
                return encoder.EncodeToBytes();
            }

			public override int GetHashCode()
			{
                return base.GetHashCode();
			}

			/// <summary>
			/// Returns true when obj is an ISignatureParts with the same modulus and public
			/// exponent. Null or any other type gives false.
			/// </summary>
			public bool Equals13(Object obj)
			{
				if (!(obj is ISignatureParts)) {
					return false;
				}
				ISignatureParts key = (ISignatureParts) obj;
				return key.GetResourceHandle().Equals(_modulus) && key.GetPartsResult().Equals(_publicExponent);
			}

            internal RsaPublicKey(AsymmetricKeyPair keySpec)
            {
                _modulus = keySpec.GetModulus();
                _publicExponent = keySpec.GetPublicExponent();
            }
        }

        /// <summary>
        /// Represents an RSA private key given by its modulus and private exponent.
        /// </summary>
        private class RsaPrivateKey : IPdfObjectWrapper, IPdfObject, IBytesProvider, IPdfResource
        {
            /// <summary>
            /// GetResourceHandle returns the modulus and GetContainerResult returns the private
            /// exponent.
            /// </summary>
            private BigNumber _modulus;
            private BigNumber _privateExponent;

            public BigNumber GetContainerResult()
            {
                return _privateExponent;
            }

            public BigNumber GetResourceHandle()
            {
                return _modulus;
            }

            public byte[] GetBytes()
            {
                return null;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Compares modulus and private exponent through IPdfObjectWrapper. Null or any other
            /// type gives false.
            /// </summary>
            public bool Equals12(Object obj)
            {
                if (!(obj is IPdfObjectWrapper)) {
                    return false;
                }
                IPdfObjectWrapper key = (IPdfObjectWrapper) obj;
                return key.GetResourceHandle().Equals(_modulus) && key.GetContainerResult().Equals(_privateExponent);
            }


            internal RsaPrivateKey(RsaPrivateKeySpec keySpec)
            {
                _modulus = keySpec.GetModulus();
                _privateExponent = keySpec.GetPrivateExponent();
            }
        }

        /// <summary>
        /// Represents an RSA private key.
        /// </summary>
        private class RsaPrivateCrtKey : IAnnotationList, IPdfObjectWrapper, IPdfObject, IBytesProvider, IPdfResource
        {
            /// <summary>
            /// Holds the eight RSA values kept for the CRT form. GetBytes writes them in the order
            /// modulus, public exponent, private exponent, p, q, the two prime exponents and the
            /// CRT coefficient.
            /// </summary>
            private BigNumber _modulus;
            private BigNumber _privateExponent;
            private BigNumber _publicExponent;
            private BigNumber _primeP;
            private BigNumber _primeQ;
            private BigNumber _primeExponentP;
            private BigNumber _primeExponentQ;
            private BigNumber _crtCoefficient;

            /// <summary>
            /// The accessor names do not describe the values. GetAnnotations returns the public
            /// exponent, GetFields returns p, GetPages returns q, GetBookmarks returns the exponent
            /// for p, GetSignatures returns the exponent for q, and GetAttachments returns the CRT
            /// coefficient.
            /// </summary>
            public BigNumber GetAnnotations()
            { 
                return _publicExponent;
            }

            public BigNumber GetFields()
            {
                return _primeP;
            }

            public BigNumber GetPages()
            {
                return _primeQ;
            }

            public BigNumber GetBookmarks()
            {
                return _primeExponentP;
            }

            public BigNumber GetSignatures()
            {
                return _primeExponentQ;
            }

            public BigNumber GetAttachments()
            {
                return _crtCoefficient;
            }
            
            public BigNumber GetContainerResult()
            {
                return _privateExponent;
            }

            public BigNumber GetResourceHandle()
            {
                return _modulus;
            }

            public byte[] GetBytes()
            {
                BerCodec encoder = new BerCodec();
                encoder.WriteOid("1.2.840.113549.1.1.1");
                encoder.WriteNull();
                byte[] algorithmID = encoder.EncodeToBytes();
                encoder = new BerCodec();
                // The inner sequence starts with version 0 and then holds the eight values as
                // INTEGERs. Their order is fixed because readers take them by position.
                encoder.WriteIntegerValue(0);
                encoder.WriteBytes(_modulus.ToByteArray(), 2);
                encoder.WriteBytes(_publicExponent.ToByteArray(), 2);
                encoder.WriteBytes(_privateExponent.ToByteArray(), 2);
                encoder.WriteBytes(_primeP.ToByteArray(), 2);
                encoder.WriteBytes(_primeQ.ToByteArray(), 2);
                encoder.WriteBytes(_primeExponentP.ToByteArray(), 2);
                encoder.WriteBytes(_primeExponentQ.ToByteArray(), 2);
                encoder.WriteBytes(_crtCoefficient.ToByteArray(), 2);
                encoder.SetSequenceTag();
                byte[] seq = encoder.EncodeToBytes();
                encoder = new BerCodec();
                // The outer layout is version 0, the algorithm identifier as a SEQUENCE (tag 48),
                // and the inner key sequence inside an OCTET STRING (tag 4).
                encoder.WriteIntegerValue(0);
                encoder.WriteBytes(algorithmID, 48);
                encoder.WriteBytes(seq, 4);
                encoder.SetSequenceTag();
                return encoder.EncodeToBytes();
            }

			public override int GetHashCode()
			{
                return base.GetHashCode();
			}

			/// <summary>
			/// Compares all eight values through IAnnotationList's accessors, stopping at the first
			/// mismatch. Null or any other type gives false.
			/// </summary>
			public bool Equals14(Object obj)
			{
				if (!(obj is IAnnotationList)) {
					return false;
				}
				IAnnotationList key = (IAnnotationList) obj;
                return key.GetResourceHandle().Equals(_modulus) && key.GetAnnotations().Equals(_publicExponent) && key.GetContainerResult().Equals(_privateExponent) && key.GetFields().Equals(_primeP) && key.GetPages().Equals(_primeQ) && key.GetBookmarks().Equals(_primeExponentP) && key.GetSignatures().Equals(_primeExponentQ) && key.GetAttachments().Equals(_crtCoefficient);
			}


            /// <summary>
            /// Reads all eight values from the spec once. None is checked for null here.
            /// </summary>
            internal RsaPrivateCrtKey(RsaKeyParameters2 privCRTSpec)
            {
                _modulus = privCRTSpec.GetModulus();
                _privateExponent = privCRTSpec.GetPrivateExponent();

                _publicExponent = privCRTSpec.GetPublicExponent();
                _primeP = privCRTSpec.GetPrimeP();
                _primeQ = privCRTSpec.GetPrimeQ();
                _primeExponentP = privCRTSpec.GetPrimeExponentP();
                _primeExponentQ = privCRTSpec.GetPrimeExponentQ();
                _crtCoefficient = privCRTSpec.GetCrtCoefficient();
            }
        }
    }
}
