/*
 * Wraps a PdfSigning2.TimestampSettings engine in a designer-friendly Component that opens,
 * inspects and verifies signatures in PDF documents. Most properties and methods forward to the
 * shared engine field obj and rethrow PdfSigning2.EngineException as SecurePDFException tagged
 * "PDFVerify". The document methods first pass RTKCheck, which validates the runtime key once per
 * instance. The engine calls back into the Fire methods, which fill event-args objects, run
 * handlers directly or through the InvokeThrough context, and copy handler decisions back into
 * one-element arrays the engine reads. Dispose releases the LicenseManager license and then the
 * engine.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Threading;
using nsoftware.SecurePDF;

namespace nsoftware.SecurePDF {

    #region PDFVerify
    /// <summary>
    /// The constructor's LicenseManager.Validate calls consult the provider named here, and
    /// OnSSLStatus is the event a designer wires up when the component is double-clicked.
    /// </summary>
    [LicenseProviderAttribute(typeof(PDFVerifyExtraValues))]
    [DefaultEvent("OnSSLStatus")]
    public class PDFVerify : Component, PdfSigning2.ISignatureEvents, PdfSigning2.ISslEvents {
        /// <summary>
        /// Static, so one object serves every instance; LicenseManager.UnlockContext must receive
        /// the same object that was given to LockContext, which this shared field guarantees.
        /// </summary>
        private static readonly Object licenseManagerLock = new Object();

        #region Constructors
        /// <summary>
        /// The parameterless and one-argument constructors all delegate to the two-argument form,
        /// passing null for whichever of container or key was not supplied.
        /// </summary>
        public PDFVerify() 
          : this(null, null) { }
        public PDFVerify(String rtk) 
          : this(null, rtk) { }
        public PDFVerify(IContainer container)
           : this(container, null) { }
        /// <summary>
        /// Order matters: the component joins the container, then the engine is built with its
        /// defaults, then licensing runs. A non-null rtk takes the runtime-key path and returns
        /// before LicenseManager.Validate, so lob stays null in that case.
        /// </summary>
        public PDFVerify(IContainer container, String rtk) { 
            if (container != null) container.Add(this);
            // If any setup call throws an EngineException it is swallowed here, so every default
            // after the failing call is left unset while construction still continues to
            // licensing.
            try{
                // syncObj has to exist before obj because the engine is handed it, and InvokeEvent
                // later locks and waits on this same object.
                syncObj = new Object();
                // The engine receives this component as its callback target, which is how the Fire
                // methods further down are reached.
                obj = new PdfSigning2.TimestampSettings(this, syncObj);
                obj.SetProductName("SecurePDF");
                obj.SetBuildNumber("9350");
                // These calls give the starting values the property getters report until changed;
                // for example ValidationFlags reads 0 from SetCertificationLevel(0), and
                // TrustedLists reads "%EUTL%".
                obj.SetInputFile("");
                obj.SetIsEncrypted(false);
                obj.SetOutputFile("");
                obj.SetOverwrite(false);
                obj.SetUserPassword("");
                obj.SetEncryptionKeyLength(6);
                obj.SetTrustedListName("%EUTL%");
                obj.SetPdfVersionLevel(3);
                obj.SetCertificationLevel(0);
                obj.SetCertificationLevelValue(1);
                obj.SetSignatureFilter("");
            }catch (PdfSigning2.EngineException) { 
            }
            

            // An explicit key is stored and checked at once; if CheckRuntimeKey throws, the
            // exception leaves the constructor and rtk_pass stays false.
            if (rtk != null) {
                this.rtk = rtk;
                RTKCheck();
                return;
            }

            if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime){
                lock(typeof(LicenseManager)){
                    LicenseContext old = LicenseManager.CurrentContext;
                    try {
                      LicenseManager.CurrentContext = new PdfSigning2.RuntimeLicenseContext();
                      LicenseManager.LockContext(licenseManagerLock);
                      LicenseManager.Validate(typeof(PDFVerify), this);
                      return;
                    }catch(Exception){
                      return;
                    }finally{
                        LicenseManager.UnlockContext(licenseManagerLock);
                      LicenseManager.CurrentContext = old;
                    }
                }
            }
            // LicenseManager.Validate either returns a license, kept in lob and released in
            // MyDispose, or throws, in which case construction fails.
            lob = LicenseManager.Validate(typeof(PDFVerify), this);

        }

        /// <summary>
        /// Returns the cached httpCtx when it is set, otherwise whatever GetHttpContextBase gives,
        /// and turns any exception into null so a failed lookup counts the same as having no
        /// context.
        /// </summary>
        static object GetHttpContext() {
            try {
                if( httpCtx != null ) return httpCtx;
                return GetHttpContextBase();
            } catch(Exception){
                return null;
            }
        }


        static object httpCtx = null;

        static object GetHttpContextBase() {

            return null;
        }

        #endregion

        #region Properties

        #region Design Time Properties

        #region ABOUT PROPERTY

        /**
        * Information about the component.
        */
        [ParenthesizePropertyName(true)]
        [Editor("nsoftware.SecurePDF.AboutPDFVerifyTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [Description("Information about the component. Click to visit the product web page.")]
        [DefaultValue("Secure PDF 2024 - www.nsoftware.example")]
        public string About {
            // The getter returns fixed text and the setter discards its value, so
            // designer-serialized assignments to About have no effect.
            get { return ("Secure PDF 2024 [Build 9350]");}
            set {}
        }
        #endregion // ABOUT PROPERTY

        #region RUNTIMELICENSE 
        /**
        * Runtime license key (derived automatically from the development license).
        */
        [DefaultValue("")]
        [CategoryAttribute("PDFVerify")]
        [DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
        [BrowsableAttribute(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public string RuntimeLicense {
            // A stored non-empty key is returned as is. Otherwise LicenseHelper is asked to derive
            // one, which is cached in rtk; if derivation throws or yields null, "" is returned.
            // k_index is passed by reference but not read afterwards here.
            get {
                if (rtk != null && rtk.Length > 0) return rtk;
                try{
                  int k_index = 0;
                  rtk = PdfSigning2.LicenseHelper.GetRuntimeKey(12,typeof(PDFVerify), ref k_index);
                } catch(Exception) { }          
                return rtk ?? "";
            }
            // Null and empty values are ignored. The value "-" is first stored and then cleared to
            // null, so assigning "-" removes an explicit key and the getter falls back to deriving
            // one.
            set { if (value != null && value.Length > 0) rtk = value; if (value == "-") rtk = null; }
        }
        #endregion // RUNTIMELICENSE

        #endregion // Design Time Properties

		#region Runtime Properties

        #region Inherited Properties
        #endregion

        #region PDFVerify Properties

        #region Attachments
        /**
		 * A collection of all attached files found in the document.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A collection of all attached files found in the document.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[BrowsableAttribute(false)]
		public PDFAttachmentList Attachments {
			// Each read builds a new PDFAttachmentList around the result of obj.GetSignatureList.
			// The boolean passed as the second argument differs between collections: false here
			// and for the certificate lists, true for DocumentCerts and Signatures.
			get {
				try {
					return new PDFAttachmentList(obj.GetSignatureList(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region BlockedCerts
		/**
		 * The certificates that must be rejected as trust anchors.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The certificates that must be rejected as trust anchors.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[BrowsableAttribute(false)]
		public CertificateList BlockedCerts {
			// A fresh CertificateList is created on every read, so two reads are different objects
			// even when their contents match.
			get {
				try {
					return new CertificateList(obj.GetRevocationCertList(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region DecryptionCert
		/**
		 * The decryption certificate.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The decryption certificate.")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		[BrowsableAttribute(false)]
        [EditorAttribute("nsoftware.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate DecryptionCert {
			// A null engine certificate maps to a null Certificate rather than an empty wrapper.
			// The setter passes null straight through, so null round-trips in both directions.
			get {
				try {
					PdfSigning2.Certificate2 r = obj.GetDecryptionCertificate();
					return r == null ? null : new Certificate(r);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetDecryptionCertificate(value == null ? null : value.Unwrap());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

        /// <summary>
        /// Designer serialization hook: the property is written only when the getter returns
        /// non-null. Because it reads through the getter, an engine failure surfaces here as
        /// SecurePDFException.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeDecryptionCert() {
            return this.DecryptionCert != null;
        }

		#endregion

		#region DocumentCerts
		/**
		 * A collection of certificates read from the document during processing.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A collection of certificates read from the document during processing.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		[BrowsableAttribute(false)]
		public CertificateList DocumentCerts {
			get {
				try {
					// Unlike BlockedCerts, KnownCerts and TrustedCerts, this list is built with
					// true as its second argument, and its attributes make it visible to designer
					// serialization.
					return new CertificateList(obj.GetCertificateList(), true);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region Firewall
		/**
		 * A set of properties related to firewall access.
		 */
		[CategoryAttribute("PDFVerify")]
        [DescriptionAttribute("A set of properties related to firewall access.")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
        [BrowsableAttribute(true)]
		public Firewall Firewall {
			get {
				try {
					// Wraps the engine's settings object; a null from obj becomes a null Firewall,
					// and assigning null passes null to the engine.
					PdfSigning2.FirewallSettings r = obj.GetPageSettings();
					return r == null ? null : new Firewall(r);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetPageSettings(value == null ? null : value.Unwrap());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

        /// <summary>
        /// Same serialization rule as DecryptionCert: written only when non-null, and read through
        /// the wrapping getter.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeFirewall() {
            return this.Firewall != null;
        }

		#endregion

		#region InputData
		/**
		 * A byte array containing the PDF document to process.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A byte array containing the PDF document to process.")]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public byte[] InputData {
			get {
				try {
					// Hands back the engine's array directly; no copy is made here.
					return obj.GetInputBytes();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					// The setter stores a clone, so changing the caller's array after assignment
					// does not alter the input held by obj. Null is passed through without
					// cloning.
					obj.SetInputBytes((value == null) ? null : (byte[])value.Clone());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region InputFile
		/**
		 * The PDF file to process.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The PDF file to process.")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(true)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public string InputFile {
			// The path is forwarded as given, with no existence or format check here; it starts as
			// "" from the constructor.
			get {
				try {
					return obj.GetInputFile();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetInputFile(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region KnownCerts
		/**
		 * A collection of additional certificates for chain validation.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A collection of additional certificates for chain validation.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[BrowsableAttribute(false)]
		public CertificateList KnownCerts {
			get {
				try {
					// Each read wraps obj.GetExtraCertList in a new CertificateList, built with
					// false like BlockedCerts and TrustedCerts.
					return new CertificateList(obj.GetExtraCertList(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region OfflineMode
		/**
		 * Whether the component is operating in offline mode.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("Whether the component is operating in offline mode.")]
		[DefaultValueAttribute(false)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public bool OfflineMode {
			// Starts false through the constructor's SetIsEncrypted(false), which matches the
			// DefaultValue, so the designer does not serialize it until it is changed.
			get {
				try {
					return obj.GetIsEncrypted();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetIsEncrypted(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region OutputData
		/**
		 * A byte array containing the PDF document after processing.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A byte array containing the PDF document after processing.")]
		[ReadOnlyAttribute(true)]
		[BrowsableAttribute(false)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public byte[] OutputData {
			get {
				try {
					// There is no setter; the array comes only from obj, and it is returned
					// without copying.
					return obj.GetOutputBytes();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region OutputFile
		/**
		 * The path to a local file where the output will be written.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The path to a local file where the output will be written.")]
		[DefaultValueAttribute("")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public string OutputFile {
			get {
				try {
					// Forwarded unchanged and starting as ""; the DefaultValue of "" keeps an
					// untouched value out of designer serialization.
					return obj.GetOutputFile();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetOutputFile(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region Overwrite
		/**
		 * Whether or not the component should overwrite files.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("Whether or not the component should overwrite files.")]
		[DefaultValueAttribute(false)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public bool Overwrite {
			get {
				try {
					// Starts false from the constructor's SetOverwrite(false), the same as its
					// DefaultValue.
					return obj.IsOverwrite();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetOverwrite(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region Password
		/**
		 * The password to decrypt the document with.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The password to decrypt the document with.")]
		[DefaultValueAttribute("")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public string Password {
			get {
				try {
					// Starts as "" from the constructor, matching the DefaultValue, so the
					// designer writes it only after it has been changed.
					return obj.GetUserPassword();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetUserPassword(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region Proxy
		/**
		 * A set of properties related to proxy access.
		 */
		[CategoryAttribute("PDFVerify")]
        [DescriptionAttribute("A set of properties related to proxy access.")]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
        [BrowsableAttribute(true)]
		public Proxy Proxy {
			get {
				try {
					// Same null mapping as Firewall: a null engine object gives a null Proxy, and
					// a null assignment is passed to obj as null.
					PdfSigning2.ProxyCredentials r = obj.GetContentSettings();
					return r == null ? null : new Proxy(r);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetContentSettings(value == null ? null : value.Unwrap());
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

        /// <summary>
        /// Serialized only when the getter returns a non-null Proxy.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeProxy() {
            return this.Proxy != null;
        }
		#endregion

		#region RevocationCheck
		/**
		 * The kind(s) of revocation check to perform for all chain certificates.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The kind(s) of revocation check to perform for all chain certificates.")]
		[DefaultValueAttribute(PDFVerifyRevocationChecks.rcAnyOCSPOrCRL)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public PDFVerifyRevocationChecks RevocationCheck {
			// Stored in the engine as an int. The getter casts it to PDFVerifyRevocationChecks and
			// the setter casts back, so even a value with no named enum member round-trips
			// unchanged.
			get {
				try {
					return (PDFVerifyRevocationChecks) obj.GetEncryptionKeyLength();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetEncryptionKeyLength((int) value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region Signatures
		/**
		 * A collection of all the signatures and empty fields found in the document.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A collection of all the signatures and empty fields found in the document.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		[BrowsableAttribute(false)]
		public PDFSignatureList Signatures {
			get {
				try {
					// A new PDFSignatureList is built on every read, with true as its second
					// argument like DocumentCerts.
					return new PDFSignatureList(obj.GetSignatureInfoList(), true);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region TrustedCerts
		/**
		 * A collection of trusted certificates for chain validation.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A collection of trusted certificates for chain validation.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[BrowsableAttribute(false)]
		public CertificateList TrustedCerts {
			get {
				try {
					// Fresh CertificateList per read, built with false.
					return new CertificateList(obj.GetTimestampCertList(), false);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region TrustedLists
		/**
		 * A list of known Trusted Lists for chain validation.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("A list of known Trusted Lists for chain validation.")]
		[DefaultValueAttribute("%EUTL%")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public string TrustedLists {
			get {
				try {
					// Starts as "%EUTL%" from the constructor, the same string as its
					// DefaultValue, so it is not serialized unless changed.
					return obj.GetTrustedListName();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetTrustedListName(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region TrustSources
		/**
		 * The trust sources to use during chain validation.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The trust sources to use during chain validation.")]
		[DefaultValueAttribute(PDFVerifyTrustSources.tsLocalAndTrustedLists)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public PDFVerifyTrustSources TrustSources {
			get {
				try {
					// Int-backed like RevocationCheck and converted by enum casts both ways; the
					// constructor stores 3 as the starting value.
					return (PDFVerifyTrustSources) obj.GetPdfVersionLevel();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetPdfVersionLevel((int) value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region ValidationFlags
		/**
		 * Additional chain validation settings.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("Additional chain validation settings.")]
		[DefaultValueAttribute(0)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public int ValidationFlags {
			get {
				try {
					// A plain int with no range check here; any value is passed on unchanged, and
					// a rejection by the engine arrives as SecurePDFException.
					return obj.GetCertificationLevel();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetCertificationLevel(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region ValidationPolicy
		/**
		 * The level at which to perform chain validation.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The level at which to perform chain validation.")]
		[DefaultValueAttribute(PDFVerifyValidationPolicies.vpFull)]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public PDFVerifyValidationPolicies ValidationPolicy {
			get {
				try {
					// Int-backed enum converted by casts both ways; the constructor stores 1 as
					// the starting value.
					return (PDFVerifyValidationPolicies) obj.GetCertificationLevelValue();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetCertificationLevelValue((int) value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

		#endregion

		#region ValidationTime
		/**
		 * The time point at which the signature should be validated.
		 */
		[CategoryAttribute("PDFVerify")]
		[DescriptionAttribute("The time point at which the signature should be validated.")]
		[DefaultValueAttribute("")]
        [BrowsableAttribute(true)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible)]
		public string ValidationTime {
			get {
				try {
					// Kept as a string with no parsing here; "" from the constructor is the
					// starting value and matches the DefaultValue.
					return obj.GetSignatureFilter();
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
			set {
				try {
					obj.SetSignatureFilter(value);
				} catch (PdfSigning2.EngineException e) {
					throw new SecurePDFException(e, "PDFVerify");
				}
			}
		}

        #endregion

        #endregion // PDFVerify Properties

        #region Base Events

        #endregion // Base Events
        #endregion // Runtime Properties
        #endregion // Properties
        #region Methods

		/**
		 * Closes the document.
		 */
		public void Close() { 
			// Like the other document methods, RTKCheck runs before the engine call, so the first
			// call on an instance whose key check fails throws before obj is touched.
			RTKCheck();
			try {
				obj.SaveDocument();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}
		/**
		* Calls a component method internally directly and provides a return value for specific internal component statistics.
		*/
		public string Config(string configurationString) {
			// The four fixed keys and the SetEditionAndPlat= prefix are answered before RTKCheck,
			// so they work even before any key check has passed. The comparisons are exact and
			// case-sensitive; for example "buildinfo" falls through to obj.Config.
			if (configurationString == "NodeID")
				return PdfSigning2.NodeInfo.GetNodeId();
			if (configurationString == "BuildInfo")
				return "24.0.9350";
            if (configurationString == "MajorVersion")
                return "24";
            if (configurationString == "LicenseInfo")
                return PdfSigning2.LicenseHelper.GetLicenseInfo(12, typeof(PDFVerify), rtk, "");
            // Everything after the prefix goes to LicenseHelper; for example "SetEditionAndPlat=X"
            // passes "X", and "" is returned without reaching obj.
            if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
                PdfSigning2.LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
                return "";
            }
            // A UseFIPSCompliantAPI setting, matched after trimming and ignoring case, and only
            // when the string has '=' after its first character, enables FIPS mode with the
            // current key. It then still falls through to obj.Config, so the engine receives the
            // same string.
            if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
                PdfSigning2.LicenseHelper.EnableFipsMode(rtk);
            }
			RTKCheck();
			try {
				// All other strings reach the engine only after RTKCheck, and the engine's reply
				// is returned as is.
				return obj.Config(configurationString);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Returns true encrypted.
		 */
		public bool Encrypted() { 
			RTKCheck();
			try {
				return obj.IsDocumentSigned();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
 		 * Returns a string value if a page property is defined, i.e. 'DictValue(AP)'.
		 */
		public string GetPageProperty(int pageIndex, string pageProperty) { 
			// Both arguments go to obj unchanged; an index outside the document's range is left to
			// the engine to reject.
			RTKCheck();
			try {
				return obj.GetSignatureInfoText(pageIndex, pageProperty);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Get document revision from the document as a result of signing it.
		 */
		public void GetSignedVersion(int signatureIndex) {
			RTKCheck();
			try {
				obj.DeleteSignature(signatureIndex);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Interrupts the current action.
		 */
		public void Interrupt() { 
			// Gated by RTKCheck like the rest, so it runs only after the key check has passed at
			// least once.
			RTKCheck();
			try {
				obj.Interrupt();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Opens an input PDF file. It is possible to get document revisions with this method.
		 */
		public void Open() { 
			RTKCheck();
			try {
				// Reads from whichever input the engine holds at this point; a failure to open
				// comes back as SecurePDFException.
				obj.OpenDocument();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Resets the properties of the component.
		 */
		public void Reset() { 
			RTKCheck();
			try {
				// Only the engine's state is reset. InvokeThrough, the runtime key and rtk_pass
				// are fields of this class and are not touched.
				obj.ResetState4();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Saves the attachment to a file.
		 */
		public void SaveAttachment(int index, string fileName) { 
			RTKCheck();
			try {
				obj.SetSignatureAt(index, fileName);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Sets the input stream to read from.
		 */
		public void SetInputStream(Stream inputStream) { 
			RTKCheck();
			try {
				// The .NET Stream is adapted through App.CertificateStorage.StreamAdapter before
				// it reaches obj; the stream is not opened, read or closed in this method.
				obj.SetInputStream(App.CertificateStorage.StreamAdapter.FromStream(inputStream));
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Sets the stream to write to.
		 */
		public void SetOutputStream(Stream outputStream) { 
			RTKCheck();
			try {
				// Adapted the same way as the input stream; nothing is written or flushed here.
				obj.SetOutputStream(App.CertificateStorage.StreamAdapter.FromStream(outputStream));
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Returns true signed.
		 */
		public bool Signed() { 
			RTKCheck();
			try {
				return obj.IsDocumentEncrypted();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Removes a signature from the document.
		 */
		public void Unsign(int signatureIndex, int unsignKind) { 
			RTKCheck();
			try {
				obj.SetPageRange(signatureIndex, unsignKind);
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

		/**
		 * Verifies the signature of the document.
		 */
		public void Verify() { 
			RTKCheck();
			try {
				// Nothing is returned; any engine failure during validation arrives as
				// SecurePDFException.
				obj.ValidateSignatures();
			} catch (PdfSigning2.EngineException e) {
				throw new SecurePDFException(e, "PDFVerify");
			}
		}

        #endregion
	
        #region Events

        #region ChainCert

        /**
		 * This event is fired when the component encounters a chain certificate.
		 */
		[Description("Fired when the component encounters a chain certificate.")]
        public event OnChainCertHandler OnChainCert;
        /// <summary>
        /// Called by the engine. Only the first element of each array is used: it seeds the args,
        /// the handler may change it, and it is written back afterwards even if the handler threw.
        /// For example, if validationResult[0] is 1 and the handler sets ValidationResult to 0, the
        /// engine then reads 0.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireChainCert(byte[] certEncoded, string certSubject, string certIssuer, string validationTime, 
                    int[] validationResult, int[] validationDetails) {
            // With no handler attached nothing is built, and both arrays keep the engine's own
            // values.
            if (OnChainCert != null) {
                PDFVerifyChainCertEventArgs e = new PDFVerifyChainCertEventArgs();
                // The engine's charset is copied onto the args before any fields are set, as in
                // every Fire method.
                e.Charset = obj.GetCharset();
                e._CertEncodedB = certEncoded;
                e._CertSubject = certSubject;
                e._CertIssuer = certIssuer;
                e._ValidationTime = validationTime;
                e._ValidationResult = validationResult[0];
                e._ValidationDetails = validationDetails[0];
                try {
                    // Handlers run on the calling thread unless InvokeThrough holds a context
                    // other than the current one, in which case InvokeEvent posts the call and
                    // waits for it.
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnChainCert, e);
                    } else {
                        OnChainCert(this, e);
                    }
                } catch(Exception ex) {
                    // Handler exceptions do not propagate: each becomes an EngineException with
                    // code -1 carrying the handler's message, goes to OnError through
                    // ReportEventError, and is registered with obj.
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the ChainCert event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
                validationResult[0] = e._ValidationResult;
                validationDetails[0] = e._ValidationDetails;
            }
        }
        #endregion

        #region DocumentInfo

        /**
		 * This event is fired when the document has been loaded into memory. This includes reading all revisions,
         * as well as the signatures, if they should be validated automatically.
         *
         * The numbers of pages and signatures tell how many page objects and signatures were found.
         * The user does not need to use these indexes explicitly, it is more of a informational parameter.
         *
         * Indexes of page objects and signatures are zero based. 
         *
         * To enumerate all pages, the user can start from zero and increment the page number in a loop 
         * until PageCount - 1.
		 */
		[Description("Fired when the document has been loaded into memory.")]
        public event OnDocumentInfoHandler OnDocumentInfo;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDocumentInfo(int pageCount, int signatureCount) {
            // A pure notification: the counts are passed to handlers and nothing is copied back to
            // the engine.
            if (OnDocumentInfo != null) {
                PDFVerifyDocumentInfoEventArgs e = new PDFVerifyDocumentInfoEventArgs();
                e.Charset = obj.GetCharset();
                e._PageCount = pageCount;
                e._SignatureCount = signatureCount;
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnDocumentInfo, e);
                    } else {
                        OnDocumentInfo(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
            }
        }
        #endregion

        #region Error

        /**
		 * This event is fired when information is available about errors during data delivery.
		 */
		[Description("Fired when information is available about errors during data delivery.")]
        public event OnErrorHandler OnError;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireError(int errorCode, string description) {
            // Error events carry the engine's code and description unchanged.
            if (OnError != null) {
                PDFVerifyErrorEventArgs e = new PDFVerifyErrorEventArgs();
                e.Charset = obj.GetCharset();
                e._ErrorCode = errorCode;
                e._Description = description;
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnError, e);
                    } else {
                        OnError(this, e);
                    }
                } catch(Exception ex) {
                    // Unlike the other Fire methods, a failure inside the Error handler is only
                    // registered with obj and not passed to ReportEventError, which would call the
                    // same handler again.
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
                    obj.RegisterException(ipwe);
                }
            }
        }
        #endregion

        #region Log

        /**
		 * This event is fired once for each log message.
		 */
		[Description("Fired once for each log message.")]
        public event OnLogHandler OnLog;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireLog(int logLevel, string message, string logType) {
            // Notification only; level, message and type are passed through without filtering by
            // level here.
            if (OnLog != null) {
                PDFVerifyLogEventArgs e = new PDFVerifyLogEventArgs();
                e.Charset = obj.GetCharset();
                e._LogLevel = logLevel;
                e._Message = message;
                e._LogType = logType;
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnLog, e);
                    } else {
                        OnLog(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
            }
        }
        #endregion

        #region Password

        /**
		 * This event is fired when the component detects that the document is encrypted with a password.
		 */
		[Description("Fired when the component detects that the document is encrypted with a password.")]
        public event OnPasswordHandler OnPassword;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FirePassword(bool available, bool[] cancel) {
            // cancel is an in/out flag: its first element seeds Cancel, and the handler's final
            // value is written back for the engine.
            if (OnPassword != null) {
                PDFVerifyPasswordEventArgs e = new PDFVerifyPasswordEventArgs();
                e.Charset = obj.GetCharset();
                e._Available = available;
                e._Cancel = cancel[0];
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnPassword, e);
                    } else {
                        OnPassword(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
                // Written back even when the handler threw, so a Cancel set before the exception
                // still reaches the engine.
                cancel[0] = e._Cancel;
            }
        }
        #endregion

        #region RecipientInfo

        /**
		 * This event is fired for each recipient certificate of the encrypted document.
		 */
		[Description("Fired for each recipient certificate of the encrypted document.")]
        public event OnRecipientInfoHandler OnRecipientInfo;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, 
                    bool available, bool[] cancel) {
            // Same in/out pattern as FirePassword: cancel[0] is copied in and the handler's choice
            // is copied back.
            if (OnRecipientInfo != null) {
                PDFVerifyRecipientInfoEventArgs e = new PDFVerifyRecipientInfoEventArgs();
                e.Charset = obj.GetCharset();
                e._Issuer = issuer;
                e._SerialNumber = serialNumber;
                e._SubjectKeyIdentifier = subjectKeyIdentifier;
                e._Available = available;
                e._Cancel = cancel[0];
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnRecipientInfo, e);
                    } else {
                        OnRecipientInfo(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
                cancel[0] = e._Cancel;
            }
        }
        #endregion

        #region SignatureInfo

        /**
		 * This event is fired when the component finds a signature in the document.
		 */
		[Description("Fired when the component finds a signature in the document.")]
        public event OnSignatureInfoHandler OnSignatureInfo;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSignatureInfo(int signatureIndex, bool[] validateSignature, bool[] validateChain) {
            if (OnSignatureInfo != null) {
                PDFVerifySignatureInfoEventArgs e = new PDFVerifySignatureInfoEventArgs();
                e.Charset = obj.GetCharset();
                e._SignatureIndex = signatureIndex;
                e._ValidateSignature = validateSignature[0];
                e._ValidateChain = validateChain[0];
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnSignatureInfo, e);
                    } else {
                        OnSignatureInfo(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the SignatureInfo event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
                validateSignature[0] = e._ValidateSignature;
                validateChain[0] = e._ValidateChain;
            }
        }
        #endregion

        #region SignatureProcessed

        /**
		 * This event is fired after a signature has been processed.
		 */
		[Description("Fired after a signature has been processed.")]
        public event OnSignatureProcessedHandler OnSignatureProcessed;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSignatureProcessed(int signatureIndex, int signatureValidationResult, int chainValidationResult, 
                    int chainValidationDetails) {
            // The results arrive as ints and are only handed to handlers; nothing is written back.
            if (OnSignatureProcessed != null) {
                PDFVerifySignatureProcessedEventArgs e = new PDFVerifySignatureProcessedEventArgs();
                e.Charset = obj.GetCharset();
                e._SignatureIndex = signatureIndex;
                e._SignatureValidationResult = signatureValidationResult;
                e._ChainValidationResult = chainValidationResult;
                e._ChainValidationDetails = chainValidationDetails;
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnSignatureProcessed, e);
                    } else {
                        OnSignatureProcessed(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the SignatureProcessed event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
            }
        }
        #endregion

        #region SSLServerAuthentication

        /**
		 * This event is fired after the server presents its certificate to the client.
		 */
		[Description("Fired after the server presents its certificate to the client.")]
        public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, 
                    string status, bool[] accept) {
            // accept[0] seeds Accept and is overwritten with the handler's value, so a handler
            // that does not touch Accept leaves the engine's choice as it was.
            if (OnSSLServerAuthentication != null) {
                PDFVerifySSLServerAuthenticationEventArgs e = new PDFVerifySSLServerAuthenticationEventArgs();
                e.Charset = obj.GetCharset();
                e._CertEncodedB = certEncoded;
                e._CertSubject = certSubject;
                e._CertIssuer = certIssuer;
                e._Status = status;
                e._Accept = accept[0];
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnSSLServerAuthentication, e);
                    } else {
                        OnSSLServerAuthentication(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the SSLServerAuthentication event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
                accept[0] = e._Accept;
            }
        }
        #endregion

        #region SSLStatus

        /**
		 * This event is fired when secure connection progress messages are available.
		 */
		[Description("Fired when secure connection progress messages are available.")]
        public event OnSSLStatusHandler OnSSLStatus;
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSLStatus(string message) {
            // Notification only; the message is passed through unchanged.
            if (OnSSLStatus != null) {
                PDFVerifySSLStatusEventArgs e = new PDFVerifySSLStatusEventArgs();
                e.Charset = obj.GetCharset();
                e._Message = message;
                try {
                    if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
                        InvokeEvent(OnSSLStatus, e);
                    } else {
                        OnSSLStatus(this, e);
                    }
                } catch(Exception ex) {
                    PdfSigning2.EngineException ipwe = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the SSLStatus event handler: " + ex.Message);
                    ReportEventError(ipwe);
                    obj.RegisterException(ipwe);
                }
            }
        }
        #endregion

        /// <summary>
        /// Calls OnError directly on the current thread rather than through InvokeThrough, using
        /// the code and message of the wrapped handler exception.
        /// </summary>
        private void ReportEventError(PdfSigning2.EngineException ex) {
            if (OnError != null) {
                PDFVerifyErrorEventArgs e = new PDFVerifyErrorEventArgs();
                e._ErrorCode = ex.GetCode();
                e._Description = ex.GetMessage();
                OnError(this, e);
            }
        }

		/**
         * Gets/sets an object that can be used to synchronize access. If this
         * object is a Control or another component, all event calls are
         * synced through it using its thread-safe methods.
         */
        [DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
        [DefaultValueAttribute(null)]
        [BrowsableAttribute(true)]
        public System.Threading.SynchronizationContext InvokeThrough {
            // Null by default, which means handlers run on whichever thread the engine raises
            // events from.
            get {
                return invoker;
            }
            set {
                invoker = value;
            }
        }
        /// <summary>
        /// Posts the handler to invoker and blocks until it has run. finished is set in a finally
        /// block, so the wait also ends when the handler throws, and the loop re-checks it after
        /// each WaitOnMonitorWithTimeout call on syncObj with 10.
        /// </summary>
        private void InvokeEvent(Delegate onEventDelegate, Object onEventArgs) {
            lock(syncObj) {
                bool finished = false;
                invoker.Post(delegate(object obj) {
                    try {
                        onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
                    } finally {
                        finished = true;
                    }
                }, null);
                while(!finished) {
                    PdfSigning2.SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10);
                }
            }
        }
    #endregion

    #region Dispose

    /// <summary>
    /// The engine holding all settings and document state; assigned once in the constructor and
    /// disposed in MyDispose.
    /// </summary>
    private PdfSigning2.TimestampSettings obj;
    /// <summary>
    /// Shared lock object passed to the engine and used by InvokeEvent while it waits for a posted
    /// handler.
    /// </summary>
    private Object syncObj;
    /// <summary>
    /// Backing field for InvokeThrough; read on every event to decide between direct and posted
    /// invocation.
    /// </summary>
    private System.Threading.SynchronizationContext invoker;

    /// <summary>
    /// The license from LicenseManager.Validate on the default constructor path; null when a key
    /// was supplied.
    /// </summary>
    System.ComponentModel.License lob;
    /// <summary>
    /// Explicit or derived runtime key; null until it is set by the constructor, the RuntimeLicense
    /// setter or the getter's derivation.
    /// </summary>
    private string rtk;
    /// <summary>
    /// Set after the first successful check so later calls skip it. Nothing resets it, so changing
    /// RuntimeLicense afterwards does not trigger a new check.
    /// </summary>
    private bool rtk_pass = false;

    /// <summary>
    /// If CheckRuntimeKey throws, rtk_pass stays false and the next method call checks again.
    /// </summary>
    private void RTKCheck() {
            if (!rtk_pass) {
                PdfSigning2.LicenseHelper.CheckRuntimeKey(12, typeof(PDFVerify), rtk);
                rtk_pass = true;
            }
        }

    /// <summary>
    /// Releases the license before the engine. Each step is skipped when its field is null, so a
    /// component built with a key, where lob is null, still disposes obj.
    /// </summary>
    private void MyDispose() {
            if (lob != null) {
                lob.Dispose();
                lob = null;
            }
            if (obj != null) {
                obj.Dispose();
            }
        }

        /// <summary>
        /// base.Dispose runs in finally, so the Component is detached from its container even when
        /// releasing the license or the engine throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                MyDispose();
            } finally {
                base.Dispose(disposing);
            }
        }
    #endregion
     
    [Description("Gets or sets an object that can be used to synchronize access to this component.")]
    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Object SyncRoot {
      // Forwarded straight to obj, without the EngineException wrapping the other properties use.
      get { return obj.GetSyncRoot(); }
      set { obj.SetSyncRoot(value); }
    }

        /// <summary>
        /// Handler signatures for the events above; each receives the component as sender and the
        /// args object filled in the matching Fire method.
        /// </summary>
        public delegate void OnChainCertHandler(object sender, PDFVerifyChainCertEventArgs e);
        public delegate void OnDocumentInfoHandler(object sender, PDFVerifyDocumentInfoEventArgs e);
        public delegate void OnPasswordHandler(object sender, PDFVerifyPasswordEventArgs e);
        public delegate void OnRecipientInfoHandler(object sender, PDFVerifyRecipientInfoEventArgs e);
        public delegate void OnSignatureInfoHandler(object sender, PDFVerifySignatureInfoEventArgs e);
        public delegate void OnSignatureProcessedHandler(object sender, PDFVerifySignatureProcessedEventArgs e);
        public delegate void OnLogHandler(object sender, PDFVerifyLogEventArgs e);
        public delegate void OnErrorHandler(object sender, PDFVerifyErrorEventArgs e);

        public delegate void OnSSLStatusHandler(object sender, PDFVerifySSLStatusEventArgs e);
        public delegate void OnSSLServerAuthenticationHandler(object sender, PDFVerifySSLServerAuthenticationEventArgs e);
 
}

    #endregion

}
