/*
 * A license provider resolves a license for the signing component, and a set of EventArgs classes
 * carries verifier data to event handlers. At runtime GetLicense first reads a key saved in the
 * license context. If one is found, it wraps the key in an EmbeddedLicense and also stores it on
 * the PDFSign instance. Otherwise it asks LicenseHelper to locate a key and saves any result back
 * into the context, where a later runtime call can read it. Each EventArgs class exposes internal
 * backing fields through read-only properties, with setters only on values a handler may change.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace nsoftware.async.SecurePDF {
    internal class PDFSignExtraValues: LicenseProvider {
    
        /// <summary>
        /// Returns null only when context is null. Every other path returns a license object, built
        /// either from the saved key or from null.
        /// </summary>
        public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            PdfSigning.EmbeddedLicense valid_license = null;
            if (context == null) return null;
            // Only runtime usage reads a saved key. In design-time mode the method goes straight
            // to searching for a key.
            if (context.UsageMode == LicenseUsageMode.Runtime) {
                string keytocheck = null;
                // A failure while reading the saved key is swallowed, which leaves keytocheck null
                // so the search below runs instead.
                try {
                    keytocheck = context.GetSavedLicenseKey(type, null);
                } catch (Exception) {
                }
                if (keytocheck != null) {
                    // The key is encoded with the system default code page, with a trailing NUL
                    // appended. For the key "AB" the array holds three bytes, the last being zero.
                    byte[] lstr = Encoding.Default.GetBytes(keytocheck + "\0");
                    valid_license = new PdfSigning.EmbeddedLicense(lstr); // static licensing
                    ((PDFSign) instance).RuntimeLicense = keytocheck;
                }
                if (valid_license != null) {
                    return valid_license;
                }
            }
            // This is reached in design mode or when no saved key existed. valid_license is always
            // null here, because a non-null one has already been returned above.
            if (valid_license == null) {
                string foundkey = null;     // stores found key before saving in GetLicense()
                int foundlocation = 0;      // tells us where we found the key
                // Exceptions from the search are swallowed, so a failed lookup still ends at the
                // return below rather than raising an error.
                try {
                    foundkey = PdfSigning.LicenseHelper.FindLicenseKey(11, type, ref foundlocation); 
                } catch (Exception) {
                }
                if (foundkey != null) {
                    // The found key is only saved, not used by this call. This call still returns
                    // the license built from null below.
                    context.SetSavedLicenseKey(type, foundkey);
                }
            }
            return new PdfSigning.EmbeddedLicense(null);  // Return invalid license object
        }
    }
    //end nsoftware.Async.SecurePDF namespace
}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Describes one certificate met during chain validation. ValidationResult and
    /// ValidationDetails have setters so a handler can overwrite them, while subject, issuer and
    /// time stay read-only.
    /// </summary>
    public class PDFVerifyChainCertEventArgs : EventArgs {

        /// <summary>
        /// CertEncoded reads this field to turn the raw certificate bytes into text.
        /// </summary>
        internal string Charset;

        internal byte[] _CertEncodedB;
        public byte[] CertEncodedB { get { return _CertEncodedB; } }

        /// <summary>
        /// The decoded value is not cached, so each read calls the decoder again with the current
        /// bytes and Charset.
        /// </summary>
        public string CertEncoded { get { return App.Core.CertificateDecoder.DecodeBytes(CertEncodedB, Charset); } }

        internal string _CertSubject;
        public string CertSubject { get { return _CertSubject; } }

        internal string _CertIssuer;
        public string CertIssuer { get { return _CertIssuer; } }

        internal string _ValidationTime;
        public string ValidationTime { get { return _ValidationTime; } }

        internal int _ValidationResult;
        public int ValidationResult { get { return _ValidationResult; } set { _ValidationResult = value; } }

        internal int _ValidationDetails;
        public int ValidationDetails { get { return _ValidationDetails; } set { _ValidationDetails = value; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Reports page and signature counts as read-only values.
    /// </summary>
    public class PDFVerifyDocumentInfoEventArgs : EventArgs {

        internal string Charset;

        internal int _PageCount;
        public int PageCount { get { return _PageCount; } }

        internal int _SignatureCount;
        public int SignatureCount { get { return _SignatureCount; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Passes an error code and its description to a handler. Neither can be changed.
    /// </summary>
    public class PDFVerifyErrorEventArgs : EventArgs {

        internal string Charset;

        internal int _ErrorCode;
        public int ErrorCode { get { return _ErrorCode; } }

        internal string _Description;
        public string Description { get { return _Description; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Carries one log entry: its level, message text and type.
    /// </summary>
    public class PDFVerifyLogEventArgs : EventArgs {

        internal string Charset;

        internal int _LogLevel;
        public int LogLevel { get { return _LogLevel; } }

        internal string _Message;
        public string Message { get { return _Message; } }

        internal string _LogType;
        public string LogType { get { return _LogType; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Cancel is the only writable member, so a handler's answer travels back through this object.
    /// </summary>
    public class PDFVerifyPasswordEventArgs : EventArgs {

        internal string Charset;

        internal bool _Available;
        public bool Available { get { return _Available; } }

        internal bool _Cancel;
        public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Identifies a recipient by issuer, serial number and subject key identifier. Only Cancel can
    /// be set by the handler.
    /// </summary>
    public class PDFVerifyRecipientInfoEventArgs : EventArgs {

        internal string Charset;

        internal string _Issuer;
        public string Issuer { get { return _Issuer; } }

        internal string _SerialNumber;
        public string SerialNumber { get { return _SerialNumber; } }

        internal string _SubjectKeyIdentifier;
        public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }

        internal bool _Available;
        public bool Available { get { return _Available; } }

        internal bool _Cancel;
        public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// ValidateSignature and ValidateChain are writable, so a handler can choose the checks for the
    /// signature at SignatureIndex.
    /// </summary>
    public class PDFVerifySignatureInfoEventArgs : EventArgs {

        internal string Charset;

        internal int _SignatureIndex;
        public int SignatureIndex { get { return _SignatureIndex; } }

        internal bool _ValidateSignature;
        public bool ValidateSignature { get { return _ValidateSignature; } set { _ValidateSignature = value; } }

        internal bool _ValidateChain;
        public bool ValidateChain { get { return _ValidateChain; } set { _ValidateChain = value; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Holds the outcome for one signature as read-only integer results for the signature and its
    /// chain.
    /// </summary>
    public class PDFVerifySignatureProcessedEventArgs : EventArgs {

        internal string Charset;

        internal int _SignatureIndex;
        public int SignatureIndex { get { return _SignatureIndex; } }

        internal int _SignatureValidationResult;
        public int SignatureValidationResult { get { return _SignatureValidationResult; } }

        internal int _ChainValidationResult;
        public int ChainValidationResult { get { return _ChainValidationResult; } }

        internal int _ChainValidationDetails;
        public int ChainValidationDetails { get { return _ChainValidationDetails; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    public class PDFVerifySSLServerAuthenticationEventArgs : EventArgs {

        internal string Charset;

        internal byte[] _CertEncodedB;
        public byte[] CertEncodedB { get { return _CertEncodedB; } }

        /// <summary>
        /// Like the chain event's CertEncoded, this is recomputed from CertEncodedB and Charset on
        /// every read.
        /// </summary>
        public string CertEncoded { get { return App.Core.CertificateDecoder.DecodeBytes(CertEncodedB, Charset); } }

        internal string _CertSubject;
        public string CertSubject { get { return _CertSubject; } }

        internal string _CertIssuer;
        public string CertIssuer { get { return _CertIssuer; } }

        internal string _Status;
        public string Status { get { return _Status; } }

        internal bool _Accept;
        /// <summary>
        /// Accept is the only setter in this class, so the handler's decision on the server
        /// certificate is returned through it.
        /// </summary>
        public bool Accept { get { return _Accept; } set { _Accept = value; } }

    }

}
 
namespace nsoftware.async.SecurePDF {
    /// <summary>
    /// Holds a single read-only status message.
    /// </summary>
    public class PDFVerifySSLStatusEventArgs : EventArgs {

        internal string Charset;

        internal string _Message;
        public string Message { get { return _Message; } }

    }

}
