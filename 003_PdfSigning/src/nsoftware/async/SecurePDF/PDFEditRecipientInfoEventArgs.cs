using System;

namespace nsoftware.@async.SecurePDF {

/// <summary>
///   The event arguments for the RecipientInfo event.
/// </summary>
public class PDFEditRecipientInfoEventArgs : EventArgs {
  internal string Charset;
  /// <summary>
  /// Issuer and SerialNumber are read-only here; a handler can inspect the identifying details but
  /// not supply them.
  /// </summary>
  internal string _Issuer;
  /// <summary>
  ///   Issuer that will be used to identify the certificate.
  /// </summary>
  /// <remarks>
  ///   Issuer is a certificate field that is set by the certificate's authority and PDFEditor uses that information to indentify the certificate to use.
  /// </remarks>
  public string Issuer {
    get { return _Issuer; }
  }
  internal string _SerialNumber;
  /// <summary>
  ///   Serial Number that will be used to identify the certificate.
  /// </summary>
  /// <remarks>
  ///   SerialNumber is a certificate field that is set by the certificate's authority and PDFEditor uses that information to indentify the certificate to use.
  /// </remarks>
  public string SerialNumber {
    get { return _SerialNumber; }
  }
  /// <summary>
  /// Stays null unless the raiser assigns it; handlers should allow for a null value.
  /// </summary>
  internal string _SubjectKeyIdentifier;
  /// <summary>
  ///   SubjectKeyIdentifier that will be used to identify the certificate.
  /// </summary>
  /// <remarks>
  ///    SubjectKeyIdentifier is a certificate field that is set by the certificate's authority and PDFEditor uses that information to indentify the certificate to use.
  /// </remarks>
  public string SubjectKeyIdentifier {
    get { return _SubjectKeyIdentifier; }
  }
  /// <summary>
  /// Read-only to handlers, unlike Cancel; a handler cannot mark the details as enough.
  /// </summary>
  internal bool _Available;
  /// <summary>
  ///   Tells whether the information provided is enough to identify the certificate.
  /// </summary>
  /// <remarks>
  ///   If neither SubjectKeyIdentifier nor both IssuerDN and SerialNumber are provided then a UX window will requet the missing parameters.<br />
  ///   If this value is set to false in the event, decription will begin and then a PDFEditorUserCertificateNeeded exception will be thrown.
  /// </remarks>
  public bool Available {
    get { return _Available; }
  }
  /// <summary>
  /// Starts false; the raiser sees a handler's true only if it reads this field after invoking the
  /// handlers.
  /// </summary>
  internal bool _Cancel;
  /// <summary>
  ///   Set this to true to cancel the operation.
  /// </summary>
  /// <remarks>
  ///   Setting this to true will cancel the current encryption operation.<br />
  ///   Thiswill also cancel the UX window if any that is waiting for user response.
  /// </remarks>
  public bool Cancel {
    get { return _Cancel; }
    // A later handler can set this back to false, so the last write before the raiser reads it
    // wins.
    set { _Cancel = value; }
  }
}

}
