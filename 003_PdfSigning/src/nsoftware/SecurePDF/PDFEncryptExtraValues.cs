/*
 * Acts as PDFEncrypt's LicenseProvider. At run time, a key saved in the license context is wrapped
 * as a LicenseBlob, stored on the instance's RuntimeLicense, and returned. If no key is saved,
 * LicenseHelper supplies one, which is written into the context, and a blob built from null is
 * returned.
 */
namespace nsoftware.SecurePDF {
	using System;
	using System.ComponentModel;
	using System.Text;
	using System.Security;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;
	using System.Resources;
	using System.Diagnostics.CodeAnalysis;

class PDFEncryptExtraValues : LicenseProvider {
	public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
		PdfSigning2.LicenseBlob licenseK = null;

		if (context == null) {
			return null;
		}

		if (context.UsageMode == LicenseUsageMode.Runtime) {
			string tempKey = null;
			// Exceptions are swallowed here, so a context that cannot give a saved key is treated
			// the same as one that has none.
			try {
				tempKey = context.GetSavedLicenseKey(type, null);
			}
				catch (Exception) {
		}
			if (tempKey != null) {
				licenseK = new PdfSigning2.LicenseBlob(Encoding.Default.GetBytes(tempKey + "\0"));
				((PDFEncrypt)instance).RuntimeLicense = tempKey;
			}
			
			if (licenseK != null) {
				return licenseK;
			}

		}

		// This is always true here, because a non-null licenseK has already been returned above.
		if (licenseK == null) {
			string key = null;
			int warn = 0;
			try {
				key = PdfSigning2.LicenseHelper.GetRuntimeKey(13, type, ref warn);
			}
				catch (Exception) { 
			}

			// if at run time, set context so compiled apps with run-time
			// distribution will work
			if (key != null) {
				context.SetSavedLicenseKey(type, key);
			}
		}

		return new PdfSigning2.LicenseBlob(null);
	}
}
			
}
