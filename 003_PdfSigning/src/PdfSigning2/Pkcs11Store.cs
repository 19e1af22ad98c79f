/*
 * Reads and writes a text description of a key held on a PKCS#11 token. The first line is the
 * Cryptoki library path, followed by a PEM block labelled SECURITY KEY that holds an encoded
 * sequence of slot, token and key fields. ParseCertificateStore stores each field in Attributes
 * under the key constants and builds LoadedCertificate from the embedded PEM, which is either a
 * certificate or a public key. ExportAsPem writes Attributes back in the same field order, so it
 * relies on the value types the parser stored.
 */
using System;
using System.Collections;

namespace PdfSigning2 {
	internal class Pkcs11Store 
	{
		/// <summary>
		/// Keys into Attributes; the same table is later handed to LoadedCertificate.
		/// </summary>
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
		/// <summary>
		/// Holds an int for the slot id, ulong for the two handles, strings for the library path,
		/// PEM and certificate name, and byte arrays for the remaining fields.
		/// </summary>
		public System.Collections.Hashtable Attributes = new System.Collections.Hashtable();
		public PdfSigning2.TrustedCertificateEntry TrustedCertificate;
		public PdfSigning2.KeyStore LoadedCertificate;
		public void ParseCertificateStore(string store, string password) {
			try
			{
				// Line endings are normalised first so that the first newline marks the end of the
				// library path.
				store = store.Replace("\r\n", "\n").Replace("\r", "\n");
				int lineEnd = store.IndexOf("\n", StringComparison.Ordinal);
				if (lineEnd < 0) {
					throw new PdfSigning2.EngineException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");
				}
				string dllPath = StringHelper.Substring(store, 0, lineEnd);
				BerCodec fields = new BerCodec(CertificateHelper.GetPemContent(StringHelper.Substring(store, lineEnd + 1, store.Length), "SECURITY KEY"));
				fields.ParseRecursively();
				// Fields 0 to 13 are required; field 14, the certificate subject, is optional.
				if (fields.GetChildCount() < 14) {
					throw new PdfSigning2.EngineException(202, "Invalid PKCS#11 certificate store");
				}
				SystemUtilities.SetSynchronized(Attributes, DllPathKey, dllPath);
				SystemUtilities.SetSynchronized(Attributes, SlotIdKey, fields.GetChild(0).ReadInteger());
				SystemUtilities.SetSynchronized(Attributes, SlotDescriptionKey, fields.GetChild(1).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, ManufacturerIdKey, fields.GetChild(2).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, HardwareVersionKey, fields.GetChild(3).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, FirmwareVersionKey, fields.GetChild(4).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, TokenLabelKey, fields.GetChild(5).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, TokenManufacturerIdKey, fields.GetChild(6).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, TokenModelKey, fields.GetChild(7).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, SerialNumberKey, fields.GetChild(8).ReadContent());
				string publicKeyPem = StringHelper.BytesToString(fields.GetChild(9).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, PublicKeyPemKey, publicKeyPem);
				SystemUtilities.SetSynchronized(Attributes, KeyIdKey, fields.GetChild(10).ReadContent());
				SystemUtilities.SetSynchronized(Attributes, CertNameKey, StringHelper.DecodeUtf8(fields.GetChild(11).ReadContent()));
				// Handles are stored as decimal text, parsed to a long and cast to ulong, so the
				// bytes of "42" become 42.
				SystemUtilities.SetSynchronized(Attributes, PrivateKeyHandleKey, (ulong)StringHelper.ParseLong(StringHelper.BytesToString(fields.GetChild(12).ReadContent())));
				SystemUtilities.SetSynchronized(Attributes, PublicKeyHandleKey, (ulong)StringHelper.ParseLong(StringHelper.BytesToString(fields.GetChild(13).ReadContent())));
				if (fields.GetChildCount() > 14) {
					SystemUtilities.SetSynchronized(Attributes, CertSubjectKey, fields.GetChild(14).ReadContent());
				}
				// A PEM holding a certificate becomes TrustedCertificate and supplies its key
				// store; anything else is parsed as a key, leaving TrustedCertificate as it was.
				if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)) {
					TrustedCertificate = new TrustedCertificateEntry(StringHelper.FromPem(StringHelper.ToBytes(publicKeyPem), "CERTIFICATE"));
					LoadedCertificate = TrustedCertificate.X509Certificate;
				}
				else {
					LoadedCertificate = new KeyStore();
					CertificateHelper.ParsePemKey(LoadedCertificate, publicKeyPem);
				}
				// LoadedCertificate receives a reference to this same Attributes table, so later
				// changes to either one show in both.
				LoadedCertificate.Attributes = Attributes;
			}
			catch(System.Exception ex) {
				throw new PdfSigning2.EngineException(202, "Failed to parse PKCS11 certificate: " + PdfSigning2.EngineException.GetErrorMessage(ex));
			}
		}

		/// <summary>
		/// Writes the fields in parse order, with the library path line placed before the PEM
		/// block; each cast expects the type ParseCertificateStore stored for that key.
		/// </summary>
		public string ExportAsPem(string password) {
			string dllPath = (string)SystemUtilities.GetSynchronized(Attributes, DllPathKey);
			BerCodec writer = new BerCodec();
			writer.BeginSequence();
			writer.WriteIntegerValue((int)SystemUtilities.GetSynchronized(Attributes, SlotIdKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, SlotDescriptionKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, ManufacturerIdKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, HardwareVersionKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, FirmwareVersionKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, TokenLabelKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, TokenManufacturerIdKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, TokenModelKey));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, SerialNumberKey));
			writer.WriteOctets(StringHelper.ToUtf8Bytes((string)SystemUtilities.GetSynchronized(Attributes, PublicKeyPemKey)));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, KeyIdKey));
			writer.WriteOctets(StringHelper.ToUtf8Bytes((string)SystemUtilities.GetSynchronized(Attributes, CertNameKey)));
			writer.WriteOctets(StringHelper.ToUtf8Bytes(((ulong)SystemUtilities.GetSynchronized(Attributes, PrivateKeyHandleKey)).ToString()));
			writer.WriteOctets(StringHelper.ToUtf8Bytes(((ulong)SystemUtilities.GetSynchronized(Attributes, PublicKeyHandleKey)).ToString()));
			writer.WriteOctets((byte[])SystemUtilities.GetSynchronized(Attributes, CertSubjectKey));
			writer.EndSequence();
			// The body is base64 between BEGIN and END markers carrying the SECURITY KEY label
			// that the parser looks for.
			return dllPath + "\n-----BEGIN SECURITY KEY-----\n" + StringHelper.ToBase64(writer.EncodeToBytes()) + "\n-----END SECURITY KEY-----";
		}
	}
}
