/*
 * Checks the product license without an instance by calling the license helper, with a flag set
 * when the platform is "nugetcore". On any exception it shows an OK/Cancel message, and on OK
 * opens a license page URL built from the failure code, node id and serial number.
 */
using System;
using System.Diagnostics;

namespace nsoftware.SecurePDF {
  /// <summary>
  /// Check license without an instance of the class.
  /// </summary>
  [System.Runtime.InteropServices.ComVisible(false)]
  [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
  [System.ComponentModel.BrowsableAttribute(false)]
  public class SecurePDF {
    public static void CheckLicense(string plat) {
      int code = 0;
      string sno = null;
      try {
        PdfSigning2.LicenseHelper.IsNuGetCore = plat.Equals("nugetcore");
        PdfSigning2.LicenseHelper.CheckLicense(0, null, ref code, ref sno, false);
      } catch (Exception) {
        // The helper may set code by ref before throwing, and it maps to a letter: 0 gives 'A', 2
        // gives 'C'.
        char label = (char)('A' + code);
        if ((PdfSigning2.DialogAnswer) PdfSigning2.LicenseHelper.ShowMessage(
                string.Format("A valid license must be installed before using this product. Click OK below to visit our site and obtain trial keys. [Code {0}: NodeId: {1}]", label, PdfSigning2.NodeInfo.GetNodeId()),
                "Secure PDF 2024 .NET Edition",
                PdfSigning2.MessageButtons.OKCancel) == PdfSigning2.DialogAnswer.OK) {
          string url = "http://lic.vendor.example/lic/?prod=" + PdfSigning2.LicenseHelper.ProductCode;
          // The platform parameter is added only when it is non-empty.
          if (!string.IsNullOrEmpty(plat)) {
            url += "&a=" + plat;
          }
          // sno holds whatever the helper assigned and stays null otherwise, which concatenates as
          // empty text.
          url += "&code=" + label + "&bld=9350&nodeid=" + PdfSigning2.NodeInfo.GetNodeId() + "&sno=" + sno;
          Process.Start(url);
        }
      }
    }
  }
}
