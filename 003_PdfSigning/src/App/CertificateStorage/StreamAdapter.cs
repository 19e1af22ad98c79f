namespace App.CertificateStorage
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The engine's byte stream, read and written in the style of java.io streams: Read returns
    /// -1 at the end, Skip/Seek move relative to the current position and return how far they
    /// moved, Available tells how many bytes can still be read. An instance either passes
    /// everything to the .NET stream in baseStream, or is a subclass that overrides the reading or
    /// writing members. The static members convert between this type and System.IO.Stream under
    /// the names their callers use.
    /// </summary>
    internal class StreamAdapter
    {
        /// <summary>The .NET stream underneath, when there is one.</summary>
        protected internal Stream baseStream;

        protected internal StreamAdapter() { }

        protected internal StreamAdapter(Stream stream) { baseStream = stream; }

        public Stream BaseStream { get { return baseStream; } }

        // ------------------------------------------------------------ conversions

        /// <summary>A .NET stream over the adapter: the underlying stream itself when the adapter only passes through.</summary>
        public static Stream ToStream(StreamAdapter adapter)
        {
            if (adapter == null) return null;
            if (adapter.baseStream != null && !Overrides(adapter.GetType())) return adapter.baseStream;
            return new AdapterStream(adapter);
        }
        public static Stream GetStream(StreamAdapter adapter) { return ToStream(adapter); }
        public static Stream AsStream(StreamAdapter adapter) { return ToStream(adapter); }
        public static Stream Open(StreamAdapter adapter) { return ToStream(adapter); }
        public static Stream FromSource(StreamAdapter adapter) { return ToStream(adapter); }
        public static Stream ToSystemStream(StreamAdapter adapter) { return ToStream(adapter); }

        /// <summary>An adapter over a .NET stream; a stream made by ToStream gives its adapter back.</summary>
        public static StreamAdapter FromStream(Stream stream)
        {
            if (stream == null) return null;
            AdapterStream view = stream as AdapterStream;
            return view != null ? view.Adapter : new StreamAdapter(stream);
        }
        public static StreamAdapter Wrap(Stream stream) { return FromStream(stream); }

        private static readonly ConcurrentDictionary<Type, bool> overriding = new ConcurrentDictionary<Type, bool>();

        /// <summary>True when the type replaces any of the reading or writing members.</summary>
        private static bool Overrides(Type type)
        {
            return overriding.GetOrAdd(type, t =>
                Declares(t, "ReadByte", Type.EmptyTypes) ||
                Declares(t, "Read", new[] { typeof(byte[]), typeof(int), typeof(int) }) ||
                Declares(t, "Write", new[] { typeof(byte[]), typeof(int), typeof(int) }) ||
                Declares(t, "WriteByte", new[] { typeof(int) }));
        }

        private static bool Declares(Type type, string name, Type[] parameters)
        {
            return type.GetMethod(name, parameters).DeclaringType != typeof(StreamAdapter);
        }

        // ------------------------------------------------------------ reading

        /// <summary>The next byte, or -1 at the end.</summary>
        public virtual int ReadByte()
        {
            if (baseStream != null) return baseStream.ReadByte();
            if (!Declares(GetType(), "Read", new[] { typeof(byte[]), typeof(int), typeof(int) })) throw new IOException("The stream does not support reading.");
            byte[] one = new byte[1];
            return Read(one, 0, 1) == 1 ? one[0] : -1;
        }

        public virtual int Read(byte[] buffer) { return Read(buffer, 0, buffer.Length); }

        /// <summary>Reads up to count bytes; returns how many, or -1 at the end (0 only when count is 0).</summary>
        public virtual int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0) return 0;
            if (baseStream != null) {
                int n = baseStream.Read(buffer, offset, count);
                return n > 0 ? n : -1;
            }
            int c = ReadByte();
            if (c == -1) return -1;
            buffer[offset] = (byte)c;
            int read = 1;
            while (read < count && (c = ReadByte()) != -1) buffer[offset + read++] = (byte)c;
            return read;
        }
        public int ReadBuffer(byte[] buffer) { return Read(buffer); }

        /// <summary>Bytes that can still be read without blocking, as far as known.</summary>
        public virtual int Available()
        {
            if (baseStream != null && baseStream.CanSeek) return (int)Math.Min(int.MaxValue, Math.Max(0, baseStream.Length - baseStream.Position));
            return 0;
        }
        public long AvailableBytes() { return Available(); }

        /// <summary>
        /// Moves by offset bytes from the current position (backwards when negative, which needs
        /// a seekable stream) and returns how far it moved.
        /// </summary>
        public virtual long Seek(long offset)
        {
            if (baseStream != null && baseStream.CanSeek) {
                long from = baseStream.Position;
                long to = Math.Max(0, Math.Min(baseStream.Length, from + offset));
                baseStream.Position = to;
                return to - from;
            }
            if (offset < 0) throw new IOException("The stream does not support seeking.");
            byte[] scratch = new byte[(int)Math.Min(offset, 8192)];
            long skipped = 0;
            while (skipped < offset) {
                int n = Read(scratch, 0, (int)Math.Min(scratch.Length, offset - skipped));
                if (n <= 0) break;
                skipped += n;
            }
            return skipped;
        }
        public long Skip(long offset) { return Seek(offset); }

        public bool IsSeekable() { return baseStream != null && baseStream.CanSeek; }

        public long GetLength() { return RequireSeekable().Length; }
        public long GetPosition() { return RequireSeekable().Position; }
        public void SetPosition(long position) { RequireSeekable().Position = position; }
        public void SetLength(long value) { RequireSeekable().SetLength(value); }

        private Stream RequireSeekable()
        {
            if (baseStream == null || !baseStream.CanSeek) throw new IOException("The stream does not support seeking.");
            return baseStream;
        }

        // ------------------------------------------------------------ writing

        public virtual void WriteByte(int value)
        {
            if (baseStream != null) {
                baseStream.WriteByte((byte)value);
                return;
            }
            if (!Declares(GetType(), "Write", new[] { typeof(byte[]), typeof(int), typeof(int) })) throw new IOException("The stream does not support writing.");
            Write(new byte[] { (byte)value }, 0, 1);
        }

        public virtual void Write(byte[] buffer) { Write(buffer, 0, buffer.Length); }

        public virtual void Write(byte[] buffer, int offset, int count)
        {
            if (baseStream != null) {
                baseStream.Write(buffer, offset, count);
                return;
            }
            for (int i = 0; i < count; i++) WriteByte(buffer[offset + i]);
        }
        public void WriteAll(byte[] buffer) { Write(buffer, 0, buffer.Length); }
        public void WriteBuffer(byte[] buffer) { Write(buffer, 0, buffer.Length); }
        public void WriteRange(byte[] buffer, int offset, int count) { Write(buffer, offset, count); }
        public void WriteString(string text) { Write(Encoding.Latin1.GetBytes(text ?? "")); }

        public virtual void Flush()
        {
            if (baseStream != null) baseStream.Flush();
        }

        public virtual void Close()
        {
            if (baseStream != null) {
                baseStream.Dispose();
                baseStream = null;
            }
        }
        public void CloseStream() { Close(); }

        /// <summary>A System.IO.Stream that reads and writes through an adapter.</summary>
        private sealed class AdapterStream : Stream
        {
            internal readonly StreamAdapter Adapter;

            internal AdapterStream(StreamAdapter adapter) { Adapter = adapter; }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return Adapter.IsSeekable(); } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return Adapter.GetLength(); } }
            public override long Position { get { return Adapter.GetPosition(); } set { Adapter.SetPosition(value); } }
            public override void Flush() { Adapter.Flush(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = Adapter.Read(buffer, offset, count);
                return n < 0 ? 0 : n;
            }

            public override int ReadByte() { return Adapter.ReadByte(); }
            public override void Write(byte[] buffer, int offset, int count) { Adapter.Write(buffer, offset, count); }
            public override void WriteByte(byte value) { Adapter.WriteByte(value); }

            public override long Seek(long offset, SeekOrigin origin)
            {
                long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? Position + offset : Length + offset;
                Adapter.SetPosition(target);
                return target;
            }

            public override void SetLength(long value) { Adapter.SetLength(value); }

            protected override void Dispose(bool disposing)
            {
                if (disposing) Adapter.Close();
                base.Dispose(disposing);
            }
        }
    }
}
