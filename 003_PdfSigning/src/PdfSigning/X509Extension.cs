/*
 * Holds one certificate extension as an object identifier, a byte value and a critical flag,
 * defaulting to an empty identifier, an empty array and non-critical; the constructor stores the
 * array it is given, while SetValue stores the result of StringUtil._ecb.
 */
namespace PdfSigning
{
    internal class X509Extension : DocumentBase
    {

        bool _critical = false;
        string _oid = "";
        byte[] _value = new byte[0];

        public X509Extension()
        {
        }


        public X509Extension(string algorithmOID, byte[] parameters, bool read_) : this()
        {
            _oid = algorithmOID;
            _value = parameters;
            _critical = read_;
        }


        public string GetOid()
        {
            return _oid;
        }

        public byte[] GetValue()
        {
            return _value;
        }

        public bool IsCritical()
        {
            return _critical;
        }


        public void SetValue(byte[] p)
        {
            _value = StringUtil._ecb(p);
        }

        public void SetCritical(bool r)
        {
            _critical = r;
        }

        public void SetOid(string decryptionAlgorithm)
        {
            _oid = decryptionAlgorithm;
        }


        /// <summary>
        /// MemberwiseClone is shallow, so a clone shares the same value array.
        /// </summary>
        public override object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
