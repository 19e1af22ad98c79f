/*
 * Supplies component-model licenses. At runtime, a key saved in the license context is wrapped in
 * a license object and copied onto the PDFSign instance. Otherwise, a key from LicenseHelper is
 * saved into the context and a license with no key is returned.
 */
using System;
using System.ComponentModel;

namespace nsoftware.SecurePDF {
	internal class PDFSignExtraValues : System.ComponentModel.LicenseProvider {
		public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, System.Type type, object instance, bool allowExceptions) {
			#pragma warning disable 219
			PdfSigning2.LicenseBlob licenseImpl = null;
			#pragma warning restore 219
	
			if (context != null) {
				if (context.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
					string LicenseKey = null;

					try {
						// Lookup errors are swallowed, so a failed read acts like a missing key
						// and falls through to the path below.
						LicenseKey = context.GetSavedLicenseKey(type, null);
					} catch (System.Exception) { }

					if (LicenseKey != null) {
						// A NUL terminator is appended before the key is encoded with the platform
						// default encoding.
						licenseImpl = new PdfSigning2.LicenseBlob(System.Text.Encoding.Default.GetBytes(LicenseKey + "\0"));
						((PDFSign)instance).RuntimeLicense = LicenseKey;
					}

					if (licenseImpl != null) {
						return licenseImpl;
					}
				}

				if (licenseImpl == null) {
					string key0 = null;
					#pragma warning disable 219
					int key1 = 0;
					#pragma warning restore 219

					try {
						// Errors here are swallowed as well, so nothing is saved and a license
						// with no key is still returned.
						key0 = PdfSigning2.LicenseHelper.GetRuntimeKey(11, type, ref key1);
					} catch (System.Exception) { }

					if (key0 != null) { 
						context.SetSavedLicenseKey(type, key0);
					}
				}

				return new PdfSigning2.LicenseBlob(null);
			}

			// With no context there is nowhere to read or save a key, so no license is returned.
			return null;
		}
    }
}
