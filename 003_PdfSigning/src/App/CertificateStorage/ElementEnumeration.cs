namespace App.CertificateStorage
{
    /// <summary>Hands out a sequence of elements one at a time (an enumeration).</summary>
    internal abstract class ElementEnumeration
    {
        public abstract bool HasMoreElements();

        public abstract object NextElement();
    }
}
