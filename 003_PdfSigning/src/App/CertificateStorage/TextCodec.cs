namespace App.CertificateStorage
{
    /// <summary>Converts between text and bytes in a named charset (UTF-8 when the name is empty or unknown).</summary>
    internal static class TextCodec
    {
        public static string Decode(byte[] data, string charsetName) { return data == null ? "" : PdfSigning2.StringHelper.GetEncoding(charsetName).GetString(data); }
        public static string BytesToString(byte[] data, string charsetName) { return Decode(data, charsetName); }
        public static string DecodeText(byte[] data, string charsetName) { return Decode(data, charsetName); }
        public static byte[] Encode(string text, string charsetName) { return PdfSigning2.StringHelper.GetEncoding(charsetName).GetBytes(text ?? ""); }
    }
}
