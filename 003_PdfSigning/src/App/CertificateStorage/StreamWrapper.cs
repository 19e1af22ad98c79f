namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>Buffers reads from the stream underneath (a buffered input stream).</summary>
    internal class StreamWrapper : BufferingStream
    {
        public StreamWrapper(Stream source) : base(source) { }
    }
}
