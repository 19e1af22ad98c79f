/*
 * Sets up a PdfSigner for timestamp work: it turns a smaller set of named options into calls to
 * the signer's getters and setters, and passes engine callbacks on to a listener. The constructor
 * attaches an AcroFormSigner and keeps the listener only if it implements ISignatureEvents; it
 * does not call ResetDefaults. ProcessOption answers queries as text, applies sets, rejects three
 * names with an error, and passes all other names to the base class.
 */
using System;
using PdfSigning2;

namespace PdfSigning2{
    internal class TimestampSettings : PdfSigner{
        private ISignatureEvents events;
        private AcroFormSigner formSigner = new AcroFormSigner();

        /// <summary>
        /// A listener of any other type leaves events null, so each callback override below does
        /// nothing.
        /// </summary>
        public TimestampSettings(object listener, object owner): base(owner) {
            AttachDocument(formSigner);
            if (listener is ISignatureEvents){
                events = (ISignatureEvents)listener;
            }
        }

        /// <summary>
        /// A query returns the current value as text, and a set reads the value in the setter's
        /// type and returns an empty string. The names map to getters and setters with other names;
        /// for example, HTTPRetryCount maps to the signature height and GracePeriod to the cache
        /// size.
        /// </summary>
        protected internal override String ProcessOption(SettingsReader request){
            // Permissions is read-only: a set changes nothing and returns an empty string.
            if (request.Is("Permissions")){
                if (request.IsQuery()){
                    return GetPermissionsValue().ToString();
                }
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
            } else if (request.Is("FilterName")){
                if (request.IsQuery()){
                    return GetFilterNameAt(request.GetIndex());
                }
            } else if (request.Is("PreferEmbeddedRevocationInfo")){
                if (request.IsQuery()){
                    return GetAllowAnnotations().ToString();
                }
                SetAllowAnnotations(request.GetBool());
            } else if (request.Is("CacheRevocationInfo")){
                if (request.IsQuery()){
                    return GetUseCache().ToString();
                }
                SetUseCache(request.GetBool());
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
            } else if (request.Is("OCSPHashAlgorithm")){
                if (request.IsQuery()){
                    return GetDigestAlgorithm();
                }
                SetDigestAlgorithm(request.GetValue());
            } else if (request.Is("TrustedListDataCache")){
                if (request.IsQuery()){
                    return GetTrustedListData();
                }
                LoadTrustedList(request.GetValue());
            } else if (request.Is("TimestampData")){
                if (request.IsQuery()){
                    return GetTimestampXml(request.GetIndex());
                }
            } else if (request.Is("SerialNumber")){
                if (request.IsQuery()){
                    return GetTimestampInfo(request.GetIndex());
                }
            } else if (request.Is("SignatureData")){
                if (request.IsQuery()){
                    return GetSignatureXml(request.GetIndex());
                }
            } else if (request.Is("AFRelationship")){
                throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
            } else if (request.Is("FontPaths")){
                throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
            } else if (request.Is("FallbackFont")){
                throw new EngineException(202, "Unknown config property name \"" + request.GetName() + "\".");
            } else{
                // The base result is returned directly, instead of the empty string below.
                return base.ProcessOption(request);
            }
            // Reached after every set, and after a set request on a query-only option.
            return "";
        }

        /// <summary>
        /// Each callback forwards its arguments unchanged to a listener event with another name;
        /// here OnValidation raises FireChainCert. Arrays are passed by reference, so anything the
        /// listener writes into them is visible to the caller.
        /// </summary>
        public override void OnValidation(Byte[] certificate, String subject, String issuer, String serial, int[] first, int[] second){
            if (events != null){
                events.FireChainCert(certificate, subject, issuer, serial, first, second);
            }
        }

        /// <summary>
        /// OnWarning raises FireError, and OnError further down raises FireLog.
        /// </summary>
        public override void OnWarning(int code, String message){
            if (events != null){
                events.FireError(code, message);
            }
        }

        public override void OnSignatureCount(int first, int second){
            if (events != null){
                events.FireDocumentInfo(first, second);
            }
        }

        /// <summary>
        /// OnProcessSignature raises FireRecipientInfo with its three strings, flag and result
        /// array.
        /// </summary>
        public override void OnProcessSignature(String first, String second, String third, bool flag, bool[] result){
            if (events != null){
                events.FireRecipientInfo(first, second, third, flag, result);
            }
        }

        public override void OnError(int level, String message, String type){
            if (events != null){
                events.FireLog(level, message, type);
            }
        }

        /// <summary>
        /// OnResolveSignature raises FirePassword, and OnCheckStatus next raises FireSignatureInfo.
        /// </summary>
        public override void OnResolveSignature(bool flag, bool[] result){
            if (events != null){
                events.FirePassword(flag, result);
            }
        }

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
        /// OnMessage raises FireSSLStatus, and OnSignatureData after it raises
        /// FireSSLServerAuthentication.
        /// </summary>
        public override void OnMessage(String message){
            if (events != null){
                events.FireSSLStatus(message);
            }
        }

        public override void OnSignatureData(Byte[] certificate, String subject, String issuer, String status, bool[] accept){
            if (events != null){
                events.FireSSLServerAuthentication(certificate, subject, issuer, status, accept);
            }
        }
    }
}
