/*
 * Supplies licenses for CertMgr through the ComponentModel licensing system. At runtime it reuses
 * a license key already saved in the context and copies that key onto the instance. Otherwise it
 * asks LicenseHelper for a key, saves any key it gets in the context, and returns an empty
 * embedded license.
 */
using System;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace nsoftware.@async.SecurePDF{
	using PdfSigning;
	using App.Core;
	
using System.ComponentModel;
using System.Runtime.CompilerServices;
internal class CertMgrExtraValues : LicenseProvider 
      {
         	public override License GetLicense( LicenseContext context, Type type, object instance, bool allowExceptions ) {
				EmbeddedLicense license = null;
				if (context == null)
					return null;

				if (context.UsageMode == LicenseUsageMode.Runtime) {
					//usage mode is runtime
					//check for the license key in LicenseContext
					string licenseKey = null;
					try{
						licenseKey = context.GetSavedLicenseKey(type, null);
						}
					catch (Exception) {}
					if (licenseKey != null) {
						// The key gets a trailing NUL and is encoded with the platform default
						// encoding. The same key is copied into the instance's RuntimeLicense, so
						// the instance must be a CertMgr or the cast throws.
						license = new EmbeddedLicense(System.Text.Encoding.Default.GetBytes(licenseKey + '\0'));
						((CertMgr)instance).RuntimeLicense = licenseKey;
						return license;
					}
				}	
				if (license == null) {
					//Save the license key, if any
					string licenseKey = null;
					int rtkDate = 0;
					try {
						licenseKey = LicenseHelper._lHb(57, type, out rtkDate);}
					catch (Exception) {
					}
					if (licenseKey != null) {
						context.SetSavedLicenseKey(type, licenseKey);
					}
				}
				// Reached whenever no saved runtime key was found, whether or not the
				// LicenseHelper lookup succeeded, because failures in either lookup are swallowed.
				return new EmbeddedLicense(null);
			}
			}
}
