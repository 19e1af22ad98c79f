/*
 * Supplies PDFEdit licenses to the .NET LicenseManager. At run time, a key saved in the license
 * context becomes a LicenseBlob and is copied to the instance's RuntimeLicense. Otherwise a key
 * from LicenseHelper is saved into the context, and a blob built from null is returned.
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

class PDFEditExtraValues : LicenseProvider {
	public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
		PdfSigning2.LicenseBlob licenseK = null;

		if (context == null) {
			return null;
		}

		if (context.UsageMode == LicenseUsageMode.Runtime) {
			string tempKey = null;
			// If reading the saved key fails, tempKey stays null and control falls through to the
			// LicenseHelper path below.
			try {
				tempKey = context.GetSavedLicenseKey(type, null);
			}
				catch (Exception) {
		}
			if (tempKey != null) {
				// The key is passed as default-encoded bytes with a trailing NUL character
				// appended.
				licenseK = new PdfSigning2.LicenseBlob(Encoding.Default.GetBytes(tempKey + "\0"));
				((PDFEdit)instance).RuntimeLicense = tempKey;
			}
			
			if (licenseK != null) {
				return licenseK;
			}

		}

		if (licenseK == null) {
			string key = null;
			int warn = 0;
			try {
				key = PdfSigning2.LicenseHelper.GetRuntimeKey(21, type, ref warn);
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
