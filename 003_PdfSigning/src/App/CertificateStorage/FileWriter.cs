namespace App.CertificateStorage
{
    using System;
    using System.IO;

    /// <summary>
    /// A file opened for random access (a java.io.RandomAccessFile): mode "r" reads an existing
    /// file, "rw" (or any mode with a 'w') reads and writes, creating the file when missing.
    /// Reads return -1 at the end of the file.
    /// </summary>
    internal class FileWriter
    {
        private readonly FileStream file;

        public FileWriter(string path, string mode)
        {
            bool write = mode != null && mode.IndexOf('w') >= 0;
            file = write
                ? new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)
                : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public FileWriter(TempFile file, string mode) : this(file.GetPath(), mode) { }

        public long Length { get { return file.Length; } }
        public long GetPosition() { return file.Position; }
        public long GetFilePointer() { return file.Position; }

        /// <summary>Moves to the absolute position.</summary>
        public void Seek(long position) { file.Position = position; }

        public void SetLength(long length) { file.SetLength(length); }
        public void SetSize(int length) { file.SetLength(length); }

        public int ReadByte() { return file.ReadByte(); }

        /// <summary>The next byte; the end of the file is an error.</summary>
        public byte ReadRequiredByte()
        {
            int b = file.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            int n = file.Read(buffer, offset, count);
            return n > 0 ? n : -1;
        }

        /// <summary>Moves forward by up to count bytes, not past the end; returns how far it moved.</summary>
        public int SkipBytes(int count)
        {
            if (count <= 0) return 0;
            long moved = Math.Min(count, Math.Max(0, file.Length - file.Position));
            file.Position += moved;
            return (int)moved;
        }

        public void WriteByte(int value) { file.WriteByte((byte)value); }
        public void Write(byte[] buffer) { file.Write(buffer, 0, buffer.Length); }
        public void Write(byte[] buffer, int offset, int count) { file.Write(buffer, offset, count); }
        public void Flush() { file.Flush(); }
        public void Close() { file.Dispose(); }
    }
}
