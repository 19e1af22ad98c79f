/*
 * Supplies the license for PDFEncrypt through the .NET LicenseManager. At runtime a key saved in
 * the context becomes an EmbeddedLicense and is copied into the instance's RuntimeLicense.
 * Otherwise a key is taken from LicenseHelper._lHb with 13, the same argument PDFEncrypt's
 * RuntimeLicense getter uses, and any result is recorded in the context.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.async.SecurePDF
{
    internal class PDFEncryptExtraValues : LicenseProvider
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
					// The key is encoded with the system default code page plus a trailing NUL.
					// The cast requires instance to be a PDFEncrypt.
					licenseObj = new PdfSigning.EmbeddedLicense(Encoding.Default.GetBytes(contextkey + "\0"));
					((PDFEncrypt)instance).RuntimeLicense = contextkey;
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
					rtk = PdfSigning.LicenseHelper._lHb(13, type, ref tmo);
				}
				catch (Exception) {}
				if (rtk != null)
					context.SetSavedLicenseKey(type, rtk);
			}

			return new PdfSigning.EmbeddedLicense(null);
        }
    }
}
