/*
 * Supplies licenses for the component model. At run time it reuses a key saved in the license
 * context and copies it onto the PDFVerify instance. Otherwise it looks a key up through
 * LicenseHelper, saves any key it finds into the context, and returns a license that carries no
 * key.
 */
namespace nsoftware.@async.SecurePDF {
    using System;
    using System.Text;
    using System.ComponentModel;
    using nsoftware.@async.SecurePDF;
    using PdfSigning;

    internal class PDFVerifyExtraValues : LicenseProvider {

        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {

            EmbeddedLicense lic = null;

            // Without a context there is nowhere to read or save a key, so no license is returned.
            if (context == null) return null;

            if (context.UsageMode == LicenseUsageMode.Runtime) {
                string key = null;
                try {
                    // Any failure while reading the saved key is swallowed and treated as no key.
                    key = context.GetSavedLicenseKey(type, null);
                }
                catch (Exception) {}

                if (key != null) {
                    // The key is passed as bytes in the platform default encoding, followed by a
                    // NUL terminator.
                    lic = new EmbeddedLicense(Encoding.Default.GetBytes(key + "\0"));
                    ((PDFVerify)instance).RuntimeLicense = key;
                }
                if (lic != null) return lic;
            }

            if (lic == null) {
                string licStr = null;
                int validated = 0;
                try {
                    licStr = LicenseHelper.FindLicenseKey(12, type, ref validated);
                }
                catch (Exception) {}

                if (licStr != null) {
                    context.SetSavedLicenseKey(type, licStr);
                }
            }

            return new EmbeddedLicense(null);  
        }
    }
}
