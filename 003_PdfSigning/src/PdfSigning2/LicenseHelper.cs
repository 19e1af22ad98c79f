using System;
using System.Text;

namespace PdfSigning2
{
    /// <summary>
    /// Licence checks of the components, which pass their component code (11 PDFSign, 12 PDFVerify,
    /// 13 PDFEncrypt, 14 PDFDecrypt, 15 PDFForm, 21 PDFEdit, 57 CertMgr), their type and the
    /// run-time key they hold. No licence is installed with this build and none can be made here:
    /// no key is found, every check refuses with the engine's licence error, whatever key, file,
    /// setting or date is given, and the licence information says that none is installed. The
    /// edition and FIPS settings are kept as given and grant nothing.
    /// </summary>
    internal static class LicenseHelper
    {
        /// <summary>The engine's message for a missing licence, as SecurePDF.CheckLicense shows it.</summary>
        internal const string LicenseRequiredMessage = "A valid license must be installed before using this product.";
        /// <summary>A refused licence is reported as denied access.</summary>
        internal const int LicenseRequiredError = ErrorCodes.ErrorAccessDenied;
        /// <summary>Product sent with a licence request: the name the components give their engines.</summary>
        internal const string ProductCode = "SecurePDF";

        /// <summary>Set by SecurePDF.CheckLicense when it is called from the NuGet core package.</summary>
        internal static bool IsNuGetCore;

        private static readonly object stateLock = new object();
        private static string editionAndPlatform = "";
        private static bool fipsRequested;

        /// <summary>
        /// Finds the run-time key of a component. There is no installed licence to take one from, so
        /// the result is null, and keyInfo (the found key's details) is 0.
        /// </summary>
        internal static string GetRuntimeKey(int componentCode, Type component, ref int keyInfo)
        {
            keyInfo = 0;
            return null;
        }

        /// <summary>
        /// Checks the run-time key a component holds before its first method runs. No key is valid
        /// without an installed licence, so this always refuses.
        /// </summary>
        internal static void CheckRuntimeKey(int componentCode, Type component, string runtimeKey)
        {
            throw new EngineException(LicenseRequiredError, LicenseRequiredMessage);
        }

        /// <summary>
        /// Checks the development licence without a component. code receives the reason (0: no
        /// licence found) and serialNumber the installed licence's number (none here); then it
        /// refuses like CheckRuntimeKey.
        /// </summary>
        internal static void CheckLicense(int componentCode, Type component, ref int code, ref string serialNumber, bool quiet)
        {
            code = 0;
            serialNumber = "";
            throw new EngineException(LicenseRequiredError, LicenseRequiredMessage);
        }

        /// <summary>The answer to Config("LicenseInfo"): no licence is installed, and the settings kept.</summary>
        internal static string GetLicenseInfo(int componentCode, Type component, string runtimeKey, string options)
        {
            StringBuilder info = new StringBuilder("No license is installed for ");
            info.Append(ProductCode);
            if (component != null)
            {
                info.Append(' ').Append(component.Name);
            }
            info.Append(" (code ").Append(componentCode).Append(").");
            if (!string.IsNullOrEmpty(runtimeKey))
            {
                info.Append(" The runtime license given is not accepted.");
            }
            lock (stateLock)
            {
                if (editionAndPlatform.Length > 0)
                {
                    info.Append(" Edition and platform: ").Append(editionAndPlatform).Append('.');
                }
                if (fipsRequested)
                {
                    info.Append(" FIPS-compliant mode was requested.");
                }
            }
            if (IsNuGetCore)
            {
                info.Append(" Package: nugetcore.");
            }
            return info.ToString();
        }

        /// <summary>Keeps the edition and platform given by Config("SetEditionAndPlat=...").</summary>
        internal static void SetEditionAndPlatform(string value)
        {
            lock (stateLock)
            {
                editionAndPlatform = value ?? "";
            }
        }

        /// <summary>
        /// Records that a component was set to the FIPS-compliant API (with the key it holds); the
        /// engine applies the setting itself, and the licence check still follows.
        /// </summary>
        internal static void EnableFipsMode(string runtimeKey)
        {
            lock (stateLock)
            {
                fipsRequested = true;
            }
        }

        /// <summary>
        /// Shows a licence message. This library has no window to show it in, so it is written to
        /// standard error and no button is chosen (None).
        /// </summary>
        internal static DialogAnswer ShowMessage(string text, string caption, MessageButtons buttons)
        {
            Console.Error.WriteLine(caption + ": " + text);
            return DialogAnswer.None;
        }
    }
}
