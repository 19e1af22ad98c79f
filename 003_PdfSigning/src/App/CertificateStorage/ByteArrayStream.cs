namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>Reads the bytes of an array (a byte-array input stream); the array is not copied.</summary>
    internal class ByteArrayStream : StreamAdapter
    {
        public ByteArrayStream(byte[] data) : base(new MemoryStream(data ?? new byte[0], false)) { }
    }
}
