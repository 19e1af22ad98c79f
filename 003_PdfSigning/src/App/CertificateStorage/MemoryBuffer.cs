namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>Collects written bytes in memory (a byte-array output stream).</summary>
    internal class MemoryBuffer : StreamAdapter
    {
        private readonly MemoryStream memory;

        public MemoryBuffer() : this(new MemoryStream()) { }

        private MemoryBuffer(MemoryStream stream) : base(stream) { memory = stream; }

        /// <summary>The bytes written so far; still available after the stream was closed.</summary>
        public byte[] ToArray() { return memory.ToArray(); }
        public byte[] ToByteArray() { return memory.ToArray(); }

        public int Size() { return (int)memory.Length; }

        /// <summary>Drops what was written, keeping the buffer for reuse.</summary>
        public void Reset() { memory.SetLength(0); }

        /// <summary>Writes the low byte of the value.</summary>
        public void WriteByteValue(uint value) { WriteByte((int)(value & 0xFF)); }
    }
}
