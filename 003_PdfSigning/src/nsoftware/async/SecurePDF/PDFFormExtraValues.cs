/*
 * Supplies component licenses through the .NET LicenseProvider hook. At runtime, a key saved in
 * the context is wrapped, copied onto the PDFForm instance and returned. Otherwise a key fetched
 * from the helper is saved into the context, and a license built from null is returned.
 */
using System;
using System.ComponentModel;
using nsoftware.async.SecurePDF;

namespace nsoftware.@async.SecurePDF {
  internal class PDFFormExtraValues : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, Object instance, Boolean allowExceptions) {
      PdfSigning.EmbeddedLicense local_reader = null;
      if (context == null) {
        return null;
      }

      if (context.UsageMode == LicenseUsageMode.Runtime) {
        String saved_license = null;

        try {
          saved_license = context.GetSavedLicenseKey(type, null);
        } catch (Exception) {}

        if (saved_license != null) {
          // The key gets a trailing NUL before it is encoded with the default code page. The cast
          // throws unless instance is a PDFForm.
          local_reader = new PdfSigning.EmbeddedLicense(System.Text.Encoding.Default.GetBytes(saved_license + "\0"));
          ((PDFForm) instance).RuntimeLicense = saved_license;
        }

        if (local_reader != null) {
          return local_reader;
        }
      }

      if (local_reader == null) {
        String bilic = null;
        Int32 k = 0;

        try {
          bilic = PdfSigning.LicenseHelper.GetLicenseKey(15, type, ref k);
        } catch (Exception) {}

        if (bilic != null) {
          context.SetSavedLicenseKey(type, bilic);
        }
      }

      return new PdfSigning.EmbeddedLicense(null);
    }
  }
}
