using System;
using System.ComponentModel;

namespace nsoftware.SecurePDF {
  #region Event Args

  public class PDFDecryptErrorEventArgs : EventArgs {
    internal string Charset;

    internal int _ErrorCode;
    /// <summary>
    /// The error code.
    /// </summary>
    public int ErrorCode { get { return _ErrorCode; } }

    internal string _Description;
    /// <summary>
    /// A description of the last error.
    /// </summary>
    public string Description { get { return _Description; } }
  }

  public class PDFDecryptLogEventArgs : EventArgs {
    internal string Charset;

    internal int _LogLevel;
    /// <summary>
    /// The log level of the message. Ranges from 1-3.
    /// </summary>
    public int LogLevel { get { return _LogLevel; } }

    internal string _Message;
    /// <summary>
    /// A log message.
    /// </summary>
    public string Message { get { return _Message; } }

    internal string _LogType;
    /// <summary>
    /// The type of log message.  Possible Values are
    /// <para><code>"caller"   </code></para> 
    /// <para><code>"trace"    </code></para> 
    /// <para><code>"info"     </code></para> 
    /// <para><code>"error"    </code></para> 
    ///            
    /// </summary>
    public string LogType { get { return _LogType; } }
  }

  public class PDFDecryptPasswordEventArgs : EventArgs {
    internal string Charset;

    internal bool _Available;
    /// <summary>
    /// Whether or not a password is available.
    /// </summary>
    public bool Available { get { return _Available; } }

    internal bool _Cancel;
    /// <summary>
    /// Set to True to cancel the input of passwords.
    /// </summary>
    public bool Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }

  public class PDFDecryptRecipientInfoEventArgs : EventArgs {
    internal string Charset;

    internal string _Issuer;
    /// <summary>
    /// The issuer distinguished name of the certificate.
    /// </summary>
    public string Issuer { get { return _Issuer; } }

    internal string _SerialNumber;
    /// <summary>
    /// The serial number of the certificate.
    /// </summary>
    public string SerialNumber { get { return _SerialNumber; } }

    internal string _SubjectKeyIdentifier;
    /// <summary>
    /// The subject key identifier of the certificate.
    /// </summary>
    public string SubjectKeyIdentifier { get { return _SubjectKeyIdentifier; } }

    internal bool _Available;
    /// <summary>
    /// Whether or not a matching recipient is available.
    /// </summary>
    public bool Available { get { return _Available; } }

    internal bool _Cancel;
    /// <summary>
    /// Set to True to cancel the input of matching recipients.
    /// </summary>
    public bool Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  }

  #endregion

  [DefaultEvent("OnRecipientInfo")]
  [LicenseProvider(typeof(PDFDecryptExtraValues))]
  public class PDFDecrypt : System.ComponentModel.Component, PdfSigning2.ILicensedComponent {
    private static readonly object licenseManagerLock = new object();
    private PdfSigning2.PdfConfigHandler obj;
    private object syncObj;
    private string rtk;
    private bool rtk_pass;
    private static object httpCtx = null;

    #region Delegates

    /// <summary> Represents the method that handles the OnError event. </summary>
    public delegate void OnErrorHandler(object sender, PDFDecryptErrorEventArgs e);
    /// <summary> Represents the method that handles the OnLog event. </summary>
    public delegate void OnLogHandler(object sender, PDFDecryptLogEventArgs e);
    /// <summary> Represents the method that handles the OnPassword event. </summary>
    public delegate void OnPasswordHandler(object sender, PDFDecryptPasswordEventArgs e);
    /// <summary> Represents the method that handles the OnRecipientInfo event. </summary>
    public delegate void OnRecipientInfoHandler(object sender, PDFDecryptRecipientInfoEventArgs e);

    #endregion

    private static object GetHttpContext() {
      try {
        return httpCtx ?? GetHttpContextBase();
      } catch {
        return null;
      }
    }

    private static object GetHttpContextBase() {
      return null;
    }

    /// <summary> The default constructor. </summary>
    public PDFDecrypt() : this(null, null) { }
    /// <summary> Constructs an instance of PDFDecrypt by taking in a runtime key parameter. </summary>
    public PDFDecrypt(string rtk) : this(null, rtk) { }
    /// <summary> Constructs an instance of PDFDecrypt by taking in a container parameter. </summary>
    public PDFDecrypt(System.ComponentModel.IContainer container) : this(container, null) { }
    /// <summary> Constructs an instance of PDFDecrypt by taking in a container and runtime key parameters. </summary>
    public PDFDecrypt(System.ComponentModel.IContainer container, string rtk) {
      if (container != null)
        container.Add(this);

      // Engine failures while seeding defaults are swallowed so that construction still reaches
      // the licence checks below.
      try {
        this.syncObj = new object();
        this.obj = new PdfSigning2.PdfConfigHandler(this, this.syncObj);

        this.obj.SetProductName("SecurePDF");
        this.obj.SetBuildNumber("9350");
        this.obj.SetInputFile("");
        this.obj.SetOutputFile("");
        this.obj.SetOverwrite(false);
        this.obj.SetUserPassword("");
      }
      catch (PdfSigning2.EngineException) { }

      // An explicit runtime key is validated at once and replaces the LicenseManager path
      // entirely.
      if (rtk != null) {
        this.rtk = rtk;
        this.RTKCheck();
        return;
      }
      // When a host context exists at runtime, validation runs under a temporary licence context,
      // and any failure is ignored.
      if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
        // Locking on the LicenseManager type serialises the swap of the process-wide
        // CurrentContext between instances built at the same time.
        lock (typeof(LicenseManager)) {
          System.ComponentModel.LicenseContext currentContext = System.ComponentModel.LicenseManager.CurrentContext;
          try {
            System.ComponentModel.LicenseManager.CurrentContext = new PdfSigning2.RuntimeLicenseContext();
            System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.Validate(typeof(PDFDecrypt), this);
          }
          catch (Exception) {
          }
          finally {
            System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.CurrentContext = currentContext;
          }
        }
        return;
      }
      // Only this path keeps the returned License, which MyDispose later releases; Validate throws
      // if no licence is granted.
      this.lob = System.ComponentModel.LicenseManager.Validate(typeof(PDFDecrypt), this);

    }

    #region Properties
    [ParenthesizePropertyName(true)]
    [EditorAttribute("nsoftware.SecurePDF.AboutPDFDecryptTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [Description("Information about the component. Click to visit the product web page.")]
    [DefaultValue("Secure PDF 2024 - www.vendor.example")]
    public string About { get { return "Secure PDF 2024 [Build 9350]";} set{} }

    /// <summary> Runtime license key (derived automatically from the development license). </summary>
    [DefaultValue("")]
    [Category("PDFDecrypt")]
    [Description("Runtime license key (derived automatically from the development license).")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public string RuntimeLicense {
      // Returns a cached key when present; otherwise it asks the helper for a key and caches it,
      // and returns "" instead of null on failure.
      get {
        if (rtk != null && rtk.Length > 0)
          return rtk;
        try {
          int flag = 0;
          rtk = (string)PdfSigning2.LicenseHelper.GetRuntimeKey(14, typeof(PDFDecrypt), ref flag);
        }
        catch (Exception) { }
        return rtk != null ? rtk : "";
      }
      // Null or empty values are ignored, so the key cannot be cleared that way; "-" is the one
      // value that clears it.
      set {
        if (value != null && value.Length > 0)
          rtk = value;
        if (value == "-")
          rtk = null;
      }
    }
    #endregion

    /// <summary>
    /// Validates the runtime key once per instance; rtk_pass is set only after validation returns
    /// without throwing, so a failed check is retried on the next call.
    /// </summary>
    private void RTKCheck() {
      if (rtk_pass == false) {
        PdfSigning2.LicenseHelper.CheckRuntimeKey(14, typeof(PDFDecrypt), rtk);
        rtk_pass = true;
      }
    }

    private System.ComponentModel.License lob;

    /// <summary>
    /// Releases the held License before the engine object; lob is nulled so a second call does not
    /// dispose it twice.
    /// </summary>
    private void MyDispose() {
      if (lob != null) {
        lob.Dispose();
        lob = null;
      }

      if (this.obj != null) 
        this.obj.Dispose();
    }

    /// <summary>
    /// base.Dispose runs even if MyDispose throws.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        MyDispose();
      } finally {
        base.Dispose(disposing);
      }
    }

    #region Events

    private System.Threading.SynchronizationContext invoker;

    /// <summary> Fired when information is available about errors during data delivery. </summary>
    [Description("Fired when information is available about errors during data delivery.")]
    public event OnErrorHandler OnError;
    /// <summary>
    /// Handler exceptions are reported to the engine and never escape to the caller. Unlike the
    /// other events, this one does not re-raise OnError for a handler failure, which avoids
    /// recursing into the failing Error handler.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireError(int errorCode, string description) {
      if (OnError != null) {
        PDFDecryptErrorEventArgs e = new PDFDecryptErrorEventArgs();
        e.Charset = this.obj.GetCharset();

        e._ErrorCode = errorCode;
        e._Description = description;

        try {
          // Marshals through InvokeThrough only when it is set and is not the current context;
          // otherwise the handler runs on the calling thread.
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
            InvokeEvent(OnError, e);
          else
            OnError(this, e);
        } catch (Exception ex) {
          PdfSigning2.EngineException ctlEx = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
          this.obj.ReportError(ctlEx);
        }
      }
    }

    /// <summary> Fired once for each log message. </summary>
    [Description("Fired once for each log message.")]
    public event OnLogHandler OnLog;
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireLog(int logLevel, string message, string logType) {
      if (OnLog != null) {
        PDFDecryptLogEventArgs e = new PDFDecryptLogEventArgs();
        e.Charset = this.obj.GetCharset();

        e._LogLevel = logLevel;
        e._Message = message;
        e._LogType = logType;

        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
            InvokeEvent(OnLog, e);
          else
            OnLog(this, e);
        } catch (Exception ex) {
          PdfSigning2.EngineException ctlEx = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
          ReportEventError(ctlEx);
          this.obj.ReportError(ctlEx);
        }
      }
    }

    /// <summary> Fired when the component detects that the document is encrypted with a password. </summary>
    [Description("Fired when the component detects that the document is encrypted with a password.")]
    public event OnPasswordHandler OnPassword;
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FirePassword(bool available, bool[] cancel) {
      if (OnPassword != null) {
        PDFDecryptPasswordEventArgs e = new PDFDecryptPasswordEventArgs();
        e.Charset = this.obj.GetCharset();

        e._Available = available;
        e._Cancel = cancel[0];

        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
            InvokeEvent(OnPassword, e);
          else
            OnPassword(this, e);
        } catch (Exception ex) {
          PdfSigning2.EngineException ctlEx = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
          ReportEventError(ctlEx);
          this.obj.ReportError(ctlEx);
        }

        cancel[0] = e._Cancel;
      }
    }

    /// <summary> Fired for each recipient certificate of the encrypted document. </summary>
    [Description("Fired for each recipient certificate of the encrypted document.")]
    public event OnRecipientInfoHandler OnRecipientInfo;
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) {
      if (OnRecipientInfo != null) {
        PDFDecryptRecipientInfoEventArgs e = new PDFDecryptRecipientInfoEventArgs();
        e.Charset = this.obj.GetCharset();

        e._Issuer = issuer;
        e._SerialNumber = serialNumber;
        e._SubjectKeyIdentifier = subjectKeyIdentifier;
        e._Available = available;
        e._Cancel = cancel[0];

        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current)
            InvokeEvent(OnRecipientInfo, e);
          else
            OnRecipientInfo(this, e);
        } catch (Exception ex) {
          PdfSigning2.EngineException ctlEx = new PdfSigning2.EngineException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
          ReportEventError(ctlEx);
          this.obj.ReportError(ctlEx);
        }

        cancel[0] = e._Cancel;
      }
    }

    /// <summary>
    /// Raises OnError directly, without marshalling and without a charset, so it can report a
    /// failure in another handler.
    /// </summary>
    private void ReportEventError(PdfSigning2.EngineException ce) {
      if (OnError != null) {
        PDFDecryptErrorEventArgs e = new PDFDecryptErrorEventArgs();
        e._ErrorCode = ce.GetCode();
        e._Description = ce.GetDescription();
        OnError(this, e);
      }
    }

    /// <summary> If set to a valid Control, all event calls are synchronized through it. </summary>
    [Browsable(true)]
    [Description("If set to a valid Control, all event calls are synchronized through it.")]
    [DefaultValue(null)]
    public System.Threading.SynchronizationContext InvokeThrough {
      get { return invoker; }
      set { invoker = value; }
    }

    /// <summary>
    /// Posts the handler and blocks until it finishes, which makes the asynchronous Post behave
    /// like a synchronous call. The wait helper is called in 10 ms steps, which lets the posted
    /// callback take the turn while this thread is waiting.
    /// </summary>
    private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
      lock (syncObj) {
        bool finished = false;
        invoker.Post((obj) => {
          try {
            onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
          } finally {
            finished = true;
          }
        }, null);
        while (!finished) {
          PdfSigning2.SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10);
        }
      }
    }
    #endregion

    #region Methods
    /// <summary> Gets or sets an object that can be used to synchronize access to this component. </summary>
    [Browsable(false)]
    [Description("Gets or sets an object that can be used to synchronize access to this component.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object SyncRoot { get { return this.obj.GetSyncRoot(); } set { this.obj.SetSyncRoot(value); } }
    #endregion

    #region Config Settings (durable)

    /// <summary> The decryption certificate. </summary>
    [Category("PDFDecrypt")]
    [Description("The decryption certificate.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    [EditorAttribute("nsoftware.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public Certificate DecryptionCert {
      get {
        try {
          PdfSigning2.Certificate2 wCert = this.obj.GetDecryptionCertificate();return wCert == null ? null : new Certificate(wCert);
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set {
        try {
          this.obj.SetDecryptionCertificate(value == null ? null : value.Unwrap());
      } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    bool ShouldSerializeDecryptionCert() {
      return DecryptionCert != null;
    }
    /// <summary> A byte array containing the PDF document to process. </summary>
    [Category("PDFDecrypt")]
    [Description("A byte array containing the PDF document to process.")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public byte[] InputData {
      get
      {
        try {
          return this.obj.GetInputBytes();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set
      {
        try {
          // The array is cloned, so later changes by the caller do not alter the input held by the
          // engine.
          this.obj.SetInputBytes(value == null ? (byte[])null : (byte[])value.Clone());
      } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    /// <summary> The PDF file to process. </summary>
    [Category("PDFDecrypt")]
    [Description("The PDF file to process.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string InputFile {
      get
      {
        try {
          return this.obj.GetInputFile();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set
      {
        try {
          this.obj.SetInputFile(value);
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    /// <summary> A byte array containing the PDF document after processing. </summary>
    [Category("PDFDecrypt")]
    [Description("A byte array containing the PDF document after processing.")]
    [ReadOnly(true)]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public byte[] OutputData {
      get {
        try {
          return this.obj.GetOutputBytes();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    /// <summary> The path to a local file where the output will be written. </summary>
    [Category("PDFDecrypt")]
    [Description("The path to a local file where the output will be written.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string OutputFile {
      get
      {
        try {
          return this.obj.GetOutputFile();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set
      {
        try {
          this.obj.SetOutputFile(value);
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    /// <summary> Whether or not the component should overwrite files. </summary>
    [Category("PDFDecrypt")]
    [Description("Whether or not the component should overwrite files.")]
    [DefaultValue(false)]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool Overwrite {
      get
      {
        try {
          return this.obj.IsOverwrite();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set
      {
        try {
          this.obj.SetOverwrite(value);
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    /// <summary> The password to decrypt the document with. </summary>
    [Category("PDFDecrypt")]
    [Description("The password to decrypt the document with.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string Password {
      get
      {
        try {
          return this.obj.GetUserPassword();
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
      set
      {
        try {
          this.obj.SetUserPassword(value);
        } catch (PdfSigning2.EngineException ex) {
          throw new SecurePDFException(ex, "PDFDecrypt");
        }
      }
    }
    #endregion
    #region Methods
    /// <summary> Close the document.
    ///
    /// This method is required when using <see cref="nsoftware.SecurePDF.PDFDecrypt.InputData">InputData</see> as input, in which case <see cref="nsoftware.SecurePDF.PDFDecrypt.OutputData">OutputData</see> contains 
    /// the result. <see cref="nsoftware.SecurePDF.PDFDecrypt.InputFile">InputFile</see> or <see cref="nsoftware.SecurePDF.PDFDecrypt.OutputFile">OutputFile</see> can be omitted in this case.
    ///
    /// When using <see cref="nsoftware.SecurePDF.PDFDecrypt.InputFile">InputFile</see> as input, either the resulting <see cref="nsoftware.SecurePDF.PDFDecrypt.OutputData">OutputData</see> can be manipulated, 
    /// or an output filename can be specified in <see cref="nsoftware.SecurePDF.PDFDecrypt.OutputFile">OutputFile</see>. If saving to a file, this method can also take in a new filename as a parameter.
    /// </summary>
    public void Close() {
      // Every public operation revalidates the runtime key first, a no-op after the first success.
      RTKCheck();
      try {
        this.obj.SaveDocument();
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    public string Config(string configurationString) {
      // These keys are answered before the licence check, so node id, build, version and licence
      // info stay readable without a valid runtime key. A null string throws in StartsWith before
      // reaching the null test further on. The FIPS setting is enabled here and is then still
      // passed on to the engine.
      if (configurationString == "NodeID") {return PdfSigning2.NodeInfo.GetNodeId();} if (configurationString == "BuildInfo") {return "24.0.9350";} if (configurationString == "MajorVersion") {return "24";} if (configurationString == "LicenseInfo") {return PdfSigning2.LicenseHelper.GetLicenseInfo(14, typeof(PDFDecrypt), rtk, "");} if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) { PdfSigning2.LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length)); return ""; } if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) PdfSigning2.LicenseHelper.EnableFipsMode(rtk);
      RTKCheck();
      try {
        return this.obj.Config(configurationString);
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Decrypt a document. </summary>
    public void Decrypt() {
      RTKCheck();
      try {
        this.obj.EncryptDocument();
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Whether the document is encrypted. </summary>
    public bool Encrypted() {
      RTKCheck();
      try {
        return this.obj.IsDocumentSigned();
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Open a document. </summary>
    public void Open() {
      RTKCheck();
      try {
        this.obj.OpenDocument();
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Reset the component, setting all properties to their default values. </summary>
    public void Reset() {
      RTKCheck();
      try {
        this.obj.ResetState4();
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Sets a custom input stream to read from </summary>
    /// <param name="inputStream"> The custom input stream. </param>
    public void SetInputStream(System.IO.Stream inputStream) {
      RTKCheck();
      try {
        this.obj.SetInputStream(App.CertificateStorage.StreamAdapter.Wrap(inputStream));
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    /// <summary> Sets a custom output stream to write to </summary>
    /// <param name="outputStream"> The custom output stream. </param>
    public void SetOutputStream(System.IO.Stream outputStream) {
      RTKCheck();
      try {
        this.obj.SetOutputStream(App.CertificateStorage.StreamAdapter.Wrap(outputStream));
      } catch (PdfSigning2.EngineException ex) {
        throw new SecurePDFException(ex, "PDFDecrypt");
      }
    }
    #endregion
  }

  internal class PDFDecryptExtraValues : LicenseProvider {
    /// <summary>
    /// At runtime, a saved key from the context becomes both the returned licence and the
    /// instance's RuntimeLicense. Otherwise a generated key is saved into the context, and an empty
    /// blob is returned so that validation still succeeds.
    /// </summary>
    public override System.ComponentModel.License GetLicense(System.ComponentModel.LicenseContext context, Type type, object instance, bool allowExceptions) {
      PdfSigning2.LicenseBlob extra = null;

      if (context == null)
        return null;

      if (context.UsageMode == LicenseUsageMode.Runtime) {
        string resourceLic = null;
        try {
          resourceLic = context.GetSavedLicenseKey(type, null);
        }
        catch (Exception) { }
        if (resourceLic != null) {
          // The key is stored NUL-terminated, in the platform default encoding.
          extra = new PdfSigning2.LicenseBlob(System.Text.Encoding.Default.GetBytes(resourceLic + '\0'));
          ((PDFDecrypt)instance).RuntimeLicense = resourceLic;
        }
        if (extra != null)
          return extra;
      }

      if (extra == null) {
        string runtimeKey = null;
        int code = 0;
        try {
          runtimeKey = (string)PdfSigning2.LicenseHelper.GetRuntimeKey(14, type, ref code);
        }
        catch (Exception) { }
        if (runtimeKey != null)
          context.SetSavedLicenseKey(type, runtimeKey);
      }
      return new PdfSigning2.LicenseBlob(null);
    }
  }
}
