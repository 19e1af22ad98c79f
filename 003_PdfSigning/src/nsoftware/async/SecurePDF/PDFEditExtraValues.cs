/*
 * Supplies the license for PDFEdit through the .NET LicenseManager. At runtime it turns a key
 * saved in the license context into an EmbeddedLicense and copies that key into the instance's
 * RuntimeLicense. Otherwise it asks LicenseHelper._lHb for a key, records any result in the
 * context, and returns an EmbeddedLicense built from null.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.async.SecurePDF
{
    internal class PDFEditExtraValues : LicenseProvider
    {
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
			PdfSigning.EmbeddedLicense licenseObj = null;
			if (context == null)
				return null;

            if (context.UsageMode == LicenseUsageMode.Runtime)
            {
                string contextkey = null;
				try
				{
					contextkey = context.GetSavedLicenseKey(type, null);
				}
				catch (Exception) {}

				if (contextkey != null)
				{
					// The key is encoded with the system default code page and given a trailing
					// NUL. The cast requires instance to be a PDFEdit.
					licenseObj = new PdfSigning.EmbeddedLicense(Encoding.Default.GetBytes(contextkey + "\0"));
					((PDFEdit)instance).RuntimeLicense = contextkey;
				}
				if (licenseObj != null)
                	return licenseObj;
            }

			if (licenseObj == null)
			{
				string rtk = null;
				int tmo = 0;
				try
				{
					rtk = PdfSigning.LicenseHelper._lHb(21, type, ref tmo);
				}
				catch (Exception) {}
				if (rtk != null)
					context.SetSavedLicenseKey(type, rtk);
			}

			return new PdfSigning.EmbeddedLicense(null);
        }
    }
}
