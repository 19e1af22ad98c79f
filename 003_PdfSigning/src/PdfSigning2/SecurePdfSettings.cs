/*
 * Sets up a PdfSigner for signing: it turns named configuration options into calls to the signer's
 * getters and setters, and passes engine callbacks on to a listener. The constructor attaches an
 * AcroFormSigner and keeps the listener only if it implements ISignatureVerifyEvents. It then
 * applies the defaults, which fix the signature filter name. ProcessOption answers a query with
 * the current value as text, applies a set from the request, and hands unknown names to the base
 * class. Each callback override does nothing when there is no listener.
 */
using System;
using PdfSigning2;

namespace PdfSigning2{
    internal class SecurePdfSettings : PdfSigner{
        private ISignatureVerifyEvents events;
        /// <summary>
        /// The form signer is created along with the object and attached in the constructor before
        /// the defaults are applied.
        /// </summary>
        private AcroFormSigner formSigner = new AcroFormSigner();

        public SecurePdfSettings(object listener, object owner): base(owner) {
            AttachDocument(formSigner);
            // A listener of any other type is ignored, so events stays null and every callback
            // below is dropped.
            if (listener is ISignatureVerifyEvents){
                events = (ISignatureVerifyEvents)listener;
            }
            ResetDefaults();
        }

        /// <summary>
        /// The base defaults are applied first, so the fixed filter name set next replaces whatever
        /// the base chose.
        /// </summary>
        protected internal override void ResetDefaults(){
            base.ResetDefaults();
            SetSignatureFilterName("nsoftware.SecurePDF");
        }

        /// <summary>
        /// Every branch follows one pattern. A query returns the current value, converted with
        /// ToString or already a string. Otherwise the value is read from the request in the type
        /// the setter expects (GetInt, GetBool, GetValue or GetText) and an empty string is
        /// returned. Names not matched here go to the base class, whose result is returned as it
        /// is.
        /// </summary>
        protected internal override String ProcessOption(SettingsReader request){
            // Permissions is read-only: a set request matches this branch, changes nothing and
            // returns an empty string.
            if (request.Is("Permissions")){
                if (request.IsQuery()){
                    return GetPermissionsValue().ToString();
                }
            } else if (request.Is("ExtraSpace")){
                if (request.IsQuery()){
                    return GetSignatureRotation().ToString();
                }
                SetSignatureRotation(request.GetInt());
            } else if (request.Is("ExtensionIdentifierMode")){
                if (request.IsQuery()){
                    return GetSignaturePageIndex().ToString();
                }
                SetSignaturePageIndex(request.GetInt());
            } else if (request.Is("CompressDSS")){
                if (request.IsQuery()){
                    return GetFlagNoRotate().ToString();
                }
                SetFlagNoRotate(request.GetBool());
            } else if (request.Is("PreferEmbeddedRevocationInfo")){
                if (request.IsQuery()){
                    return GetAllowAnnotations().ToString();
                }
                SetAllowAnnotations(request.GetBool());
            } else if (request.Is("UsePSS")){
                if (request.IsQuery()){
                    return GetAllowAssembly().ToString();
                }
                SetAllowAssembly(request.GetBool());
            } else if (request.Is("CacheRevocationInfo")){
                if (request.IsQuery()){
                    return GetUseCache().ToString();
                }
                SetUseCache(request.GetBool());
            } else if (request.Is("DetachedPDFSignature")){
                if (request.IsQuery()){
                    return IsAllowModify().ToString();
                }
                SetAllowModify(request.GetBool());
            } else if (request.Is("IgnoreTimestampFailure")){
                if (request.IsQuery()){
                    return GetAllowSelfSigned().ToString();
                }
                SetAllowSelfSigned(request.GetBool());
            } else if (request.Is("AutoRotateSignature")){
                if (request.IsQuery()){
                    return GetAllowPrint().ToString();
                }
                SetAllowPrint(request.GetBool());
            } else if (request.Is("IncludeSigningChain")){
                if (request.IsQuery()){
                    return GetSignatureTimeout().ToString();
                }
                SetSignatureTimeout(request.GetInt());
            } else if (request.Is("IncludeKnownRevocationInfo")){
                if (request.IsQuery()){
                    return GetIncludeCertChain().ToString();
                }
                SetIncludeCertChain(request.GetBool());
            } else if (request.Is("IncludeRevocationInfo")){
                if (request.IsQuery()){
                    return GetSignatureFlags().ToString();
                }
                SetSignatureFlags(request.GetInt());
            } else if (request.Is("FilterName")){
                if (request.IsQuery()){
                    return GetFilterNameAt(request.GetIndex());
                }
                SetSignatureFilterName(request.GetValue());
            } else if (request.Is("ContactInfo")){
                if (request.IsQuery()){
                    return GetContactInfoAt(request.GetIndex());
                }
                SetContactInfoAt(request.GetIndex(), request.GetText());
            } else if (request.Is("FullSignatureName")){
                if (request.IsQuery()){
                    return GetFullFieldNameAt(request.GetIndex());
                }
                SetFullFieldNameAt(request.GetIndex(), request.GetText());
            } else if (request.Is("CustomProfile")){
                if (request.IsQuery()){
                    return GetProfileName();
                }
                SetProfileName(request.GetValue());
            } else if (request.Is("FontDir")){
                if (request.IsQuery()){
                    return GetFontFilePath();
                }
                SetFontFilePath(request.GetValue());
            } else if (request.Is("TimestampHashAlgorithm")){
                if (request.IsQuery()){
                    return GetFontName();
                }
                SetFontName(request.GetValue());
            } else if (request.Is("PolicyId")){
                if (request.IsQuery()){
                    return GetSignatureDescription();
                }
                SetSignatureDescription(request.GetValue());
            } else if (request.Is("PolicyHash")){
                if (request.IsQuery()){
                    return GetSignatureContent();
                }
                SetSignatureContent(request.GetValue());
            } else if (request.Is("PolicyHashAlgorithm")){
                if (request.IsQuery()){
                    return GetSignatureHash();
                }
                SetSignatureHash(request.GetValue());
            } else if (request.Is("OCSPHashAlgorithm")){
                if (request.IsQuery()){
                    return GetDigestAlgorithm();
                }
                SetDigestAlgorithm(request.GetValue());
            } else if (request.Is("TSATLSClientCertStorePassword")){
                if (request.IsQuery()){
                    return GetImageData();
                }
                SetImageData(request.GetText());
            } else if (request.Is("TSATLSClientCertStore")){
                if (request.IsQuery()){
                    return GetImageFileName();
                }
                SetImageFileName(request.GetText());
            } else if (request.Is("TSATLSClientCertStoreType")){
                if (request.IsQuery()){
                    return GetPageIndex().ToString();
                }
                SetPageIndex(request.GetInt());
            } else if (request.Is("TSATLSClientCertSubject")){
                if (request.IsQuery()){
                    return GetImageDescription();
                }
                SetImageDescription(request.GetText());
            } else if (request.Is("HTTPRetryCount")){
                if (request.IsQuery()){
                    return GetSignatureHeight().ToString();
                }
                SetSignatureHeight(request.GetInt());
            } else if (request.Is("HTTPRetryInterval")){
                if (request.IsQuery()){
                    return GetSignatureCounter().ToString();
                }
                SetSignatureCounter(request.GetInt());
            } else if (request.Is("GracePeriod")){
                if (request.IsQuery()){
                    return GetSignatureCacheSize().ToString();
                }
                SetSignatureCacheSize(request.GetInt());
            } else if (request.Is("AssemblyOptions")){
                if (request.IsQuery()){
                    return GetSignatureCounterValue().ToString();
                }
                SetSignatureCounterValue(request.GetInt());
            } else if (request.Is("AddOutputIntents")){
                if (request.IsQuery()){
                    return GetPdfFlags().ToString();
                }
                SetPdfFlags(request.GetInt());
            } else if (request.Is("UpdateKind")){
                if (request.IsQuery()){
                    return GetUpdateMode().ToString();
                }
                SetUpdateMode(request.GetInt());
            } else if (request.Is("UpdateIndex")){
                if (request.IsQuery()){
                    return GetTimestampWait().ToString();
                }
                SetTimestampWait(request.GetInt());
            } else if (request.Is("UseUndefBEREncoding")){
                if (request.IsQuery()){
                    return GetFlagNoView().ToString();
                }
                SetFlagNoView(request.GetBool());
            } else if (request.Is("SignatureOptions")){
                if (request.IsQuery()){
                    return GetSignatureWidth().ToString();
                }
                SetSignatureWidth(request.GetInt());
            } else if (request.Is("TextObjEncoding")){
                if (request.IsQuery()){
                    return GetSignatureAppearance().ToString();
                }
                SetSignatureAppearance(request.GetInt());
            } else if (request.Is("ReassembleMode")){
                if (request.IsQuery()){
                    return GetSaveChangesMode().ToString();
                }
                SetSaveChangesMode(request.GetInt());
            } else if (request.Is("TrustedListDataCache")){
                if (request.IsQuery()){
                    return GetTrustedListData();
                }
                LoadTrustedList(request.GetValue());
            } else if (request.Is("SystemFontNames")){
                if (request.IsQuery()){
                    return GetFontList();
                }
            } else if (request.Is("SignatureData")){
                // The request index picks which signature GetSignatureXml reports on.
                if (request.IsQuery()){
                    return GetSignatureXml(request.GetIndex());
                }
            } else if (request.Is("RemoteSignatureMethod")){
                if (request.IsQuery()){
                    return GetSignatureFormat();
                }
                SetSignatureFormat(request.GetValue());
            } else if (request.Is("RemoteSignatureDigest")){
                if (request.IsQuery()){
                    return GetCertificateThumbprint();
                }
            } else if (request.Is("RemoteSignatureData")){
                if (request.IsQuery()){
                    return GetRemoteSignature();
                }
                SetRemoteSignature(request.GetValue());
            } else{
                // The base result is returned directly here, instead of the empty string below.
                return base.ProcessOption(request);
            }
            // Reached after every set, and after a set request on a query-only option.
            return "";
        }

        /// <summary>
        /// Each callback override forwards its arguments unchanged to a listener event with a
        /// different name; here OnValidation raises FireChainCert. Arrays are passed by reference,
        /// so anything the listener writes into them is visible to the caller.
        /// </summary>
        public override void OnValidation(Byte[] certificate, String subject, String issuer, String serial, int[] first, int[] second){
            if (events != null){
                events.FireChainCert(certificate, subject, issuer, serial, first, second);
            }
        }

        /// <summary>
        /// OnWarning raises FireError with the code and message.
        /// </summary>
        public override void OnWarning(int code, String message){
            if (events != null){
                events.FireError(code, message);
            }
        }

        /// <summary>
        /// OnSignatureCount raises FireDocumentInfo with both integers.
        /// </summary>
        public override void OnSignatureCount(int first, int second){
            if (events != null){
                events.FireDocumentInfo(first, second);
            }
        }

        /// <summary>
        /// OnProcessSignature raises FireRecipientInfo, and the listener can write into result for
        /// the caller to read.
        /// </summary>
        public override void OnProcessSignature(String first, String second, String third, bool flag, bool[] result){
            if (events != null){
                events.FireRecipientInfo(first, second, third, flag, result);
            }
        }

        /// <summary>
        /// OnError raises FireLog with the level, message and type.
        /// </summary>
        public override void OnError(int level, String message, String type){
            if (events != null){
                events.FireLog(level, message, type);
            }
        }

        /// <summary>
        /// OnResolveSignature raises FirePassword with the flag and result array.
        /// </summary>
        public override void OnResolveSignature(bool flag, bool[] result){
            if (events != null){
                events.FirePassword(flag, result);
            }
        }

        /// <summary>
        /// OnCheckStatus raises FireSignatureInfo with the index and both arrays.
        /// </summary>
        public override void OnCheckStatus(int index, bool[] first, bool[] second){
            if (events != null){
                events.FireSignatureInfo(index, first, second);
            }
        }

        /// <summary>
        /// OnSignatureResult raises FireSignatureProcessed with its four integers.
        /// </summary>
        public override void OnSignatureResult(int first, int second, int third, int fourth){
            if (events != null){
                events.FireSignatureProcessed(first, second, third, fourth);
            }
        }

        /// <summary>
        /// OnMessage raises FireSSLStatus.
        /// </summary>
        public override void OnMessage(String message){
            if (events != null){
                events.FireSSLStatus(message);
            }
        }

        /// <summary>
        /// OnSignatureData raises FireSSLServerAuthentication; whatever the listener writes into
        /// accept reaches the caller.
        /// </summary>
        public override void OnSignatureData(Byte[] certificate, String subject, String issuer, String status, bool[] accept){
            if (events != null){
                events.FireSSLServerAuthentication(certificate, subject, issuer, status, accept);
            }
        }
    }
}
