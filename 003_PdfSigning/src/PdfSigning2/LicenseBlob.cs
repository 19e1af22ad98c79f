using System;
using System.ComponentModel;
using System.Text;

namespace PdfSigning2
{
    /// <summary>
    /// The License the components' licence providers hand to LicenseManager: the bytes of a saved
    /// run-time key (text ending in a NUL, in the default encoding), or none when no key was saved.
    /// It grants nothing by itself; the components check their key with LicenseHelper.
    /// </summary>
    internal class LicenseBlob : License
    {
        private byte[] data;

        public LicenseBlob(byte[] data)
        {
            this.data = data == null ? null : (byte[])data.Clone();
        }

        /// <summary>The key text up to its NUL, or null when the blob holds no key.</summary>
        public override string LicenseKey
        {
            get
            {
                if (data == null)
                {
                    return null;
                }
                string text = Encoding.Default.GetString(data);
                int end = text.IndexOf('\0');
                return end >= 0 ? text.Substring(0, end) : text;
            }
        }

        /// <summary>Clears the key bytes.</summary>
        public override void Dispose()
        {
            if (data != null)
            {
                Array.Clear(data, 0, data.Length);
                data = null;
            }
        }
    }
}
