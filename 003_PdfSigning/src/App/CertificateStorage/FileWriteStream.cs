namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>Buffers writes to the stream underneath (a buffered output stream).</summary>
    internal class FileWriteStream : BufferingStream
    {
        public FileWriteStream(Stream target) : base(target) { }
    }
}
