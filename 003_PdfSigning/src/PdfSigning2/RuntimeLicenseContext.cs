using System.ComponentModel;

namespace PdfSigning2
{
    /// <summary>
    /// The LicenseContext a component installs around LicenseManager.Validate when it runs in a web
    /// host: it reports design time, so the licence provider skips the saved run-time key and looks
    /// the key up through LicenseHelper instead.
    /// </summary>
    internal class RuntimeLicenseContext : LicenseContext
    {
        public override LicenseUsageMode UsageMode
        {
            get { return LicenseUsageMode.Designtime; }
        }
    }
}
