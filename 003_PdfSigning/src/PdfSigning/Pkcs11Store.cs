/*
 * Keeps a description of a key on a PKCS#11 token as a text blob. The first line is a library
 * path, and the rest is a PEM block labeled SECURITY KEY that wraps a DER sequence of slot, token
 * and key fields. ParseStore splits and decodes that text into the Attributes table and builds Key
 * from the stored certificate or public key PEM. Serialize writes the same table back out. Fields
 * are matched by position only, so the element order in both methods must stay identical.
 */
namespace PdfSigning
{
    internal class Pkcs11Store
    {
        public const string DllPathKey = "PKCS11_DLL_PATH";

        public const string SlotIdKey = "PKCS11_SLOT_ID";

        public const string SlotDescriptionKey = "PKCS11_SLOT_DESC";

        public const string ManufacturerIdKey = "PKCS11_MANUFACTURER_ID";

        public const string HardwareVersionKey = "PKCS11_HARDWARE_VERSION";

        public const string FirmwareVersionKey = "PKCS11_FIRMWARE_VERSION";

        public const string TokenLabelKey = "PKCS11_TOKEN_LABEL";

        public const string TokenManufacturerIdKey = "PKCS11_TOKEN_MANUFACTURER_ID";

        public const string TokenModelKey = "PKCS11_TOKEN_MODEL";

        public const string SerialNumberKey = "PKCS11_SERIAL_NUMBER";

        public const string PublicKeyPemKey = "PKCS11_PUBLIC_KEY_PEM";

        public const string KeyIdKey = "PKCS11_KEY_ID";

        public const string CertSubjectKey = "PKCS11_CERT_SUBJECT";

        public const string CertNameKey = "PKCS11_CERT_NAME";

        public const string PrivateKeyHandleKey = "PKCS11_PRIVATE_KEY_HANDLE";

        public const string PublicKeyHandleKey = "PKCS11_PUBLIC_KEY_HANDLE";

        public CertificateParser Certificate;

        public KeyStoreEntry Key;

        /// <summary>
        /// Values are keyed by the constants above and differ in type by key: an int slot ID, byte
        /// arrays for most token fields, strings for the path, PEM text and name, and ulong
        /// handles.
        /// </summary>
        public System.Collections.Hashtable Attributes = new System.Collections.Hashtable();

        public void ParseStore(string storeText, string password)
        {
            try
            {
                // Converting CRLF and lone CR to LF lets a single IndexOf find the first line
                // break.
                storeText = storeText.Replace("\r\n", "\n").Replace("\r", "\n");
                int lineEnd = storeText.IndexOf("\n", System.StringComparison.Ordinal);
                // Without a line break there is no library path line, so the text is rejected.
                if (lineEnd < 0)
                {
                    throw new PdfException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");
                }

                string dllPath = StringUtil.Substring(storeText, 0, lineEnd);
                DerStream keyData = new DerStream(CertificateBuilder.GetPemPayload(StringUtil.Substring(storeText, lineEnd + 1, storeText.Length), "SECURITY KEY"));
                keyData.ParseAll();
                // Fourteen elements are required (indices 0 to 13); a fifteenth, the certificate
                // subject, is optional.
                if (keyData.GetChildCount() < 14)
                {
                    throw new PdfException(202, "Invalid PKCS#11 certificate store");
                }

                CoreUtilities.SyncSet(this.Attributes, DllPathKey, dllPath);
                CoreUtilities.SyncSet(this.Attributes, SlotIdKey, keyData.GetChild(0).ReadInteger());
                CoreUtilities.SyncSet(this.Attributes, SlotDescriptionKey, keyData.GetChild(1).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, ManufacturerIdKey, keyData.GetChild(2).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, HardwareVersionKey, keyData.GetChild(3).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, FirmwareVersionKey, keyData.GetChild(4).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, TokenLabelKey, keyData.GetChild(5).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, TokenManufacturerIdKey, keyData.GetChild(6).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, TokenModelKey, keyData.GetChild(7).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, SerialNumberKey, keyData.GetChild(8).ReadBytes());
                string publicKeyPem = StringUtil.GetString(keyData.GetChild(9).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, PublicKeyPemKey, publicKeyPem);
                CoreUtilities.SyncSet(this.Attributes, KeyIdKey, keyData.GetChild(10).ReadBytes());
                CoreUtilities.SyncSet(this.Attributes, CertNameKey, StringUtil.GetUtf8String(keyData.GetChild(11).ReadBytes()));
                // Handles are stored as decimal text inside octet strings and parsed back into
                // ulong; Serialize writes them with ToString.
                CoreUtilities.SyncSet(this.Attributes, PrivateKeyHandleKey, (ulong)StringUtil.ParseNumber(StringUtil.GetString(keyData.GetChild(12).ReadBytes())));
                CoreUtilities.SyncSet(this.Attributes, PublicKeyHandleKey, (ulong)StringUtil.ParseNumber(StringUtil.GetString(keyData.GetChild(13).ReadBytes())));
                if (keyData.GetChildCount() > 14)
                {
                    CoreUtilities.SyncSet(this.Attributes, CertSubjectKey, keyData.GetChild(14).ReadBytes());
                }

                // Element 9 is either certificate PEM, in which case Key is the certificate's
                // subject entry, or public key PEM that is loaded directly.
                if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", System.StringComparison.Ordinal))
                {
                    this.Certificate = new CertificateParser(StringUtil.FromPem(StringUtil.GetBytes(publicKeyPem), "CERTIFICATE"));
                    this.Key = this.Certificate.Subject;
                }
                else
                {
                    this.Key = new KeyStoreEntry();
                    CertificateBuilder.LoadPemKey(this.Key, publicKeyPem);
                }

                this.Key.Properties = this.Attributes;
            }
            catch (System.Exception ex)
            {
                // Every failure, including the 202 errors thrown inside this try, is wrapped again
                // with code 202 and a prefixed message.
                throw new PdfException(202, "Failed to parse PKCS11 certificate: " + PdfException.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// Writes the elements in ParseStore's order, including the subject at index 14, then
        /// rebuilds the text as the path line plus a PEM block of base64 DER with LF line breaks.
        /// The slot ID must be stored as an int, as ParseStore stores it.
        /// </summary>
        public string Serialize(string password)
        {
            string dllPath = (string)CoreUtilities.SyncGet(this.Attributes, DllPathKey);
            DerStream output = new DerStream();
            output.BeginSequence();
            output.WriteInteger((int)CoreUtilities.SyncGet(this.Attributes, SlotIdKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, SlotDescriptionKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, ManufacturerIdKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, HardwareVersionKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, FirmwareVersionKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, TokenLabelKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, TokenManufacturerIdKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, TokenModelKey));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, SerialNumberKey));
            output.WriteOctetString(StringUtil.GetUtf8Bytes((string)CoreUtilities.SyncGet(this.Attributes, PublicKeyPemKey)));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, KeyIdKey));
            output.WriteOctetString(StringUtil.GetUtf8Bytes((string)CoreUtilities.SyncGet(this.Attributes, CertNameKey)));
            output.WriteOctetString(StringUtil.GetUtf8Bytes(((ulong)CoreUtilities.SyncGet(this.Attributes, PrivateKeyHandleKey)).ToString()));
            output.WriteOctetString(StringUtil.GetUtf8Bytes(((ulong)CoreUtilities.SyncGet(this.Attributes, PublicKeyHandleKey)).ToString()));
            output.WriteOctetString((byte[])CoreUtilities.SyncGet(this.Attributes, CertSubjectKey));
            output.EndSequence();
            return dllPath + "\n-----BEGIN SECURITY KEY-----\n" + StringUtil.ToBase64(output.GetEncodedBytes()) + "\n-----END SECURITY KEY-----";
        }
    }
}
