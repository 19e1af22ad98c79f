namespace App.CertificateStorage
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    /// <summary>Array copying, clock readings and reader creation.</summary>
    internal static class ArrayUtil
    {
        /// <summary>Copies count elements (source and target may overlap).</summary>
        public static void Copy(Array source, int sourceIndex, Array target, int targetIndex, int count) { Array.Copy(source, sourceIndex, target, targetIndex, count); }
        public static void ArrayCopy(Array source, int sourceIndex, Array target, int targetIndex, int count) { Array.Copy(source, sourceIndex, target, targetIndex, count); }
        public static void CopyElements(Array source, int sourceIndex, Array target, int targetIndex, int count) { Array.Copy(source, sourceIndex, target, targetIndex, count); }

        /// <summary>Milliseconds since 1970-01-01 UTC.</summary>
        public static long CurrentTimeMillis() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>Milliseconds since the system started, for measuring intervals.</summary>
        public static long GetTickCount() { return Environment.TickCount64; }

        /// <summary>A high-resolution timestamp that grows with time.</summary>
        public static long GetTimestamp() { return Stopwatch.GetTimestamp(); }

        /// <summary>A reader over the stream in the named charset (UTF-8 when empty or unknown).</summary>
        public static StreamReader CreateStreamReader(Stream stream, string charset)
        {
            Encoding encoding = PdfSigning2.StringHelper.GetEncoding(charset);
            return new StreamReader(stream, encoding);
        }
    }
}
