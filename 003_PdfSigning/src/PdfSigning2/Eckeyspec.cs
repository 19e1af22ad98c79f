/*
 * Bundles the values that describe an elliptic curve key. EcDomainParameters ties a curve to its
 * base point, order and cofactor, and the public and private specs each pair one key value with
 * those parameters. Every constructor rejects null arguments before storing anything, and the
 * domain parameters also require a positive order and cofactor. The classes only store and return
 * references and do no curve arithmetic, so nothing here tests whether a point lies on the curve.
 */
using System;

namespace PdfSigning2
{
    /// <summary>
    /// The domain parameters specify an elliptic curve which is an elliptic curve over a prime field or a binary field.
    /// This specification is based on X9.62.
    /// </summary>
    internal class EcDomainParameters
    {

        public EcCurve GetCurve()
        {
            return _curve;
        }

        public EcPoint GetBasePoint()
        {
            return _basePoint;
        }

        public BigNumber GetOrder()
        {
            return _order;
        }

        public int GetCofactor()
        {
            return _cofactor;
        }


        public EcDomainParameters(EcCurve curve, EcPoint g, BigNumber n, int h)
        {
            if (curve == null)
            {
                throw new NullReferenceException("Curve is null");
            }
            if (g == null)
            {
                throw new NullReferenceException("G is null");
            }
            if (n == null)
            {
                throw new NullReferenceException("N is null");
            }
            // Signum must be exactly 1, so an order of zero or any negative order is rejected.
            if (n.Signum() != 1)
            {
                throw new ArgumentException("N is not positive");
            }
            // The cofactor is a plain int. For example, h = 1 is accepted, while h = 0 or -4
            // throws.
            if (h <= 0)
            {
                throw new ArgumentException("H is not positive");
            }
            _curve = curve;
            _basePoint = g;
            _order = n;
            _cofactor = h;
        }

        private EcCurve _curve;
        private EcPoint _basePoint;
        private BigNumber _order;
        private int _cofactor;
    }

    /// <summary>
    /// A public key on a specified elliptic curve.
    /// </summary>
    internal class EcPublicKeySpec : AsymmetricKeyParameter
    {
        public EcPoint GetPublicPoint()
        {
            return _point;
        }

        public EcDomainParameters GetParameters()
        {
            return _parameters;
        }

        public EcPublicKeySpec(EcPoint w, EcDomainParameters parameters)
        {
            if (w == null)
            {
                throw new NullReferenceException("W is null");
            }
            if (parameters == null)
            {
                throw new NullReferenceException("Params is null");
            }
            // The point at infinity cannot serve as a public key. The test goes through
            // EcPoint.Equals, which matches the shared PointInfinity instance by reference.
            if (w.Equals(EcPoint.PointInfinity))
            {
                throw new ArgumentException("W is ECPoint.POINT_INFINITY");
            }
            _point = w;
            _parameters = parameters;
        }

        private EcPoint _point;
        private EcDomainParameters _parameters;
    }

    /// <summary>
    /// A private key on a specified elliptic curve.
    /// </summary>
    internal class EcPrivateKeySpec : AsymmetricKeyParameter
    {
        public BigNumber GetPrivateValue()
        {
            return _privateValue;
        }

        public EcDomainParameters GetParameters()
        {
            return _parameters;
        }

        /// <summary>
        /// Only null is rejected. The size of s is not compared with the order here.
        /// </summary>
        public EcPrivateKeySpec(BigNumber s, EcDomainParameters parameters)
        {
            if (s == null)
            {
                throw new NullReferenceException("S is null");
            }
            if (parameters == null)
            {
                throw new NullReferenceException("Params is null");
            }
            _privateValue = s;
            _parameters = parameters;
        }

        private BigNumber _privateValue;
        private EcDomainParameters _parameters;
    }
}
