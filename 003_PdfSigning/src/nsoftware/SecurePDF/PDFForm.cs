namespace nsoftware.SecurePDF {
using System;
using System.Text;
using System.IO;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.InteropServices;

using PdfSigning2;
using App.CertificateStorage;


// Summary:
//     Processes Forms in PDF documents.
[DefaultEvent("OnRecipientInfo")]
[System.ComponentModel.LicenseProvider(typeof(PDFFormExtraValues))]
public class PDFForm : System.ComponentModel.Component, IDocumentInfoEvents {
    private static object httpCtx = null;
    private AcroFormManager obj;
    private Object syncObj;
    private string rtk = null;
    private Boolean rtk_pass = false;
    static private readonly Object licenseManagerLock = new Object();
    private System.ComponentModel.License lob = null;
    private SynchronizationContext invoker;
  


  /// <summary>
  /// Any failure while looking up the context yields null, which sends the constructor to the plain
  /// Validate path.
  /// </summary>
  private static object GetHttpContext() {
    try {
      return PDFForm.httpCtx ?? GetHttpContextBase();
    }
    catch {
      return null;
    }
  }

  private static object GetHttpContextBase() {
    return null;
  }


  // Summary: 
  //     Creates a new instance of the PDFForm class.
  public PDFForm() : this ((System.ComponentModel.IContainer)null, (string)null) { }

  // Summary: 
  //     Creates a new instance of the PDFForm class.
  public PDFForm(string rtk) : this ((System.ComponentModel.IContainer)null, rtk) { }

  // Summary: 
  //     Creates a new instance of the PDFForm class.
  public PDFForm(System.ComponentModel.IContainer container) : this (container, (string)null) { }
  public PDFForm(System.ComponentModel.IContainer container, string rtk) {
    if (container != null) {
       container.Add(this);
    }

    // Engine errors while applying default settings are swallowed so construction still proceeds
    // to the license check.
    try {
        syncObj = new Object();
        obj = new AcroFormManager(this, syncObj);
    obj.SetProductName("SecurePDF");
    obj.SetBuildNumber("9350");
        obj.SetInputFile("");
        obj.SetOutputFile("");
        obj.SetOverwrite(false);

        obj.SetUserPassword("");
    } catch(EngineException) {}

    // An explicit key is checked immediately, so a bad key fails construction instead of the first
    // operation.
    if (rtk != null) {
  this.rtk = rtk;
  RTKCheck();
    }
    else if ((PDFForm.GetHttpContext() != null) && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
      // LicenseManager.CurrentContext is process-wide. It is swapped under a lock on the
      // LicenseManager type and restored in finally so other threads validating at the same time
      // see a consistent context. Failures in this branch are swallowed and lob stays null.
      lock (typeof(LicenseManager)) {
  LicenseContext oldContext = LicenseManager.CurrentContext;
        try {
    LicenseManager.CurrentContext = new RuntimeLicenseContext();
    // LockContext stops other code from replacing the context between the swap and Validate;
    // UnlockContext in finally must use the same lock object.
    LicenseManager.LockContext(licenseManagerLock);
    LicenseManager.Validate(typeof(PDFForm), this);
  }
        catch (Exception ) { }
        finally {
    LicenseManager.UnlockContext(licenseManagerLock);
    LicenseManager.CurrentContext = oldContext;
        }
      }
    }
    else {
      // LicenseManager.Validate throws a LicenseException when no license is granted, so
      // construction fails on this path. The returned license is kept for disposal.
      lob = LicenseManager.Validate(typeof(PDFForm), this);
    }
  }


    // Summary: 
    //    Information about the component. Click to visit the product web page.
  [ParenthesizePropertyName(true), 
  Description("Information about the component. Click to visit the product web page."),
  DefaultValue("Secure PDF 2024 - www.vendor.example"),
   Editor("nsoftware.SecurePDF.AboutPDFFormTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]  
  public string About {
     get {
         return "Secure PDF 2024 [Build 9350]";
      }
      // Assignments are ignored so the designer can round-trip the attribute default without
      // error.
      set { }
   }


  // Summary: 
  //     Runtime license key (derived automatically from the development license).
     [Category("PDFForm")]
   [Description("Runtime license key (derived automatically from the development license).")]
  [DefaultValue("")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
   public string RuntimeLicense {
      get { 
    // A non-empty key is returned as is. Otherwise one is derived and cached in rtk. Derivation
    // errors are swallowed, so the getter returns "" rather than null.
    if (rtk != null && rtk.Length > 0) { return rtk; }
    try {
        int keyCheck = 0;
        rtk = LicenseHelper.GetRuntimeKey(15, typeof(PDFForm), ref keyCheck);
        
    }
    catch(Exception ){}
    return (rtk != null ? rtk : ""); 
    }
      set { 
    // Null and empty values are ignored so designer serialization of an empty value cannot clear a
    // key. The value "-" is the only way to clear it.
    if ((value != null && value.Length > 0)) { this.rtk = value; }
    if (value == "-") { this.rtk = null; }
      }
   }

  /// <summary>
  /// The check passes at most once per instance. The flag is set only after CheckRuntimeKey returns
  /// without throwing, so a failing key is rechecked on every public call.
  /// </summary>
  private void RTKCheck() {
    if (this.rtk_pass) {return;}
        LicenseHelper.CheckRuntimeKey(15, typeof(PDFForm), rtk);
    this.rtk_pass = true;
  }

  /// <summary>
  /// lob is nulled after disposal so a second Dispose does not dispose it again. obj is not nulled
  /// and is disposed each time.
  /// </summary>
  private void MyDispose() {
    if (lob != null) {
      lob.Dispose();
      lob = null;
    }
    if (obj != null) { obj.Dispose(); }
  }

  /// <summary>
  /// base.Dispose runs even if releasing the license or engine throws.
  /// </summary>
  protected override void Dispose(bool disposing){
    try { MyDispose(); }
    finally { base.Dispose(disposing); }
  }



  // Summary: 
  //     Fired when the document has been loaded into memory.
  [Description("Fired when the document has been loaded into memory.")]
  public event OnDocumentInfoHandler OnDocumentInfo;
  public delegate void OnDocumentInfoHandler(object sender, PDFFormDocumentInfoEventArgs e);

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireDocumentInfo(int pageCount, int signatureCount) {
    if (OnDocumentInfo != null) {
      PDFFormDocumentInfoEventArgs e = new PDFFormDocumentInfoEventArgs();
      e.Charset = obj.GetCharset();
      e._PageCount = pageCount;
      e._SignatureCount = signatureCount;
      try {
        // The handler is called directly when no context is set, or when the caller is already on
        // that context. Posting to the current context and then waiting would stall until that
        // same thread became free to run the post.
        if (invoker != null && invoker != SynchronizationContext.Current) {
          InvokeEvent(OnDocumentInfo, e);
        } else { OnDocumentInfo(this, e); }
      }
      catch (System.Exception _ex1) {
        // Exceptions from a handler are not rethrown to the engine. They go to OnError first and
        // are then passed to the engine as error code -1.
        EngineException ex = new EngineException(_ex1, -1, "An unhandled error occurred in the DocumentInfo event handler: " + _ex1.Message);
        ReportEventError(ex);
        obj.ReportError(ex);
      }
    }
  }

  // Summary: 
  //     Fired when information is available about errors during data delivery.
  [Description("Fired when information is available about errors during data delivery.")]
  public event OnErrorHandler OnError;
  public delegate void OnErrorHandler(object sender, PDFFormErrorEventArgs e);

  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  public void FireError(int errorCode, string description) {
    if (OnError != null) {
      PDFFormErrorEventArgs e = new PDFFormErrorEventArgs();
      e.Charset = obj.GetCharset();
      e._ErrorCode = errorCode;
      e._Description = description;
      try {
        if (invoker != null && invoker != SynchronizationContext.Current) {
          InvokeEvent(OnError, e);
        } else { OnError(this, e); }
      }
      catch (System.Exception _ex1) {
        // This does not call ReportEventError, unlike the other Fire methods. Doing so would
        // re-enter the same OnError handler that just threw.
        EngineException ex = new EngineException(_ex1, -1, "An unhandled error occurred in the Error event handler: " + _ex1.Message);
        obj.ReportError(ex);
      }
    }
  }

  // Summary: 
  //     Fired once for each log message.
  [Description("Fired once for each log message.")]
  public event OnLogHandler OnLog;
  public delegate void OnLogHandler(object sender, PDFFormLogEventArgs e);

  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  public void FireLog(int logLevel, string message, string logType) {
    if (OnLog != null) {
      PDFFormLogEventArgs e = new PDFFormLogEventArgs();
      e.Charset = obj.GetCharset();
      e._LogLevel = logLevel;
      e._Message = message;
      e._LogType = logType;
      try {
        if (invoker != null && invoker != SynchronizationContext.Current) {
          InvokeEvent(OnLog, e);
        } else { OnLog(this, e); }
      }
      catch (System.Exception _ex1) {
        EngineException ex = new EngineException(_ex1, -1, "An unhandled error occurred in the Log event handler: " + _ex1.Message);
        ReportEventError(ex);
        obj.ReportError(ex);
      }
    }
  }

  // Summary: 
  //     Fired when the component detects that the document is encrypted with a password.
  [Description("Fired when the component detects that the document is encrypted with a password.")]
  public event OnPasswordHandler OnPassword;
  public delegate void OnPasswordHandler(object sender, PDFFormPasswordEventArgs e);

  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  public void FirePassword(bool available, bool[] cancel) {
    if (OnPassword != null) {
      PDFFormPasswordEventArgs e = new PDFFormPasswordEventArgs();
      e.Charset = obj.GetCharset();
      e._Available = available;
      // Cancel arrives as a one-element array so the engine can read the handler's choice back.
      // The incoming value is the default the handler sees.
      e._Cancel = cancel[0];
      try {
        if (invoker != null && invoker != SynchronizationContext.Current) {
          InvokeEvent(OnPassword, e);
        } else { OnPassword(this, e); }
      }
      catch (System.Exception _ex1) {
        EngineException ex = new EngineException(_ex1, -1, "An unhandled error occurred in the Password event handler: " + _ex1.Message);
        ReportEventError(ex);
        obj.ReportError(ex);
      }
      // The handler's choice is copied back even when the handler threw, so a handler that sets
      // Cancel and then fails still cancels.
      cancel[0] = e._Cancel;
    }
  }

  // Summary: 
  //     Fired for each recipient certificate of the encrypted document.
  [Description("Fired for each recipient certificate of the encrypted document.")]
  public event OnRecipientInfoHandler OnRecipientInfo;
  public delegate void OnRecipientInfoHandler(object sender, PDFFormRecipientInfoEventArgs e);

  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  public void FireRecipientInfo(string issuer, string serialNumber, string subjectKeyIdentifier, bool available, bool[] cancel) {
    if (OnRecipientInfo != null) {
      PDFFormRecipientInfoEventArgs e = new PDFFormRecipientInfoEventArgs();
      e.Charset = obj.GetCharset();
      e._Issuer = issuer;
      e._SerialNumber = serialNumber;
      e._SubjectKeyIdentifier = subjectKeyIdentifier;
      e._Available = available;
      e._Cancel = cancel[0];
      try {
        if (invoker != null && invoker != SynchronizationContext.Current) {
          InvokeEvent(OnRecipientInfo, e);
        } else { OnRecipientInfo(this, e); }
      }
      catch (System.Exception _ex1) {
        EngineException ex = new EngineException(_ex1, -1, "An unhandled error occurred in the RecipientInfo event handler: " + _ex1.Message);
        ReportEventError(ex);
        obj.ReportError(ex);
      }
      // Same write-back as in FirePassword: the engine reads cancel[0] after this returns.
      cancel[0] = e._Cancel;
    }
  }

  /// <summary>
  /// Raises OnError directly on the current thread, never through InvokeThrough, and leaves Charset
  /// unset. An exception thrown here is not caught and propagates out of the Fire method that
  /// called it.
  /// </summary>
  private void ReportEventError(EngineException ce) {
    if (OnError != null) {
      PDFFormErrorEventArgs e = new PDFFormErrorEventArgs();
      e._ErrorCode = ce.GetCode();
      e._Description = ce.GetDescription();
      OnError(this, e);
    }
  }

  // Summary: 
  //     If set to a valid Control, all event calls are synchronized through it.
  [Description("If set to a valid Control, all event calls are synchronized through it.")]
  [DefaultValue(null)]
  [Browsable(true)]
    public SynchronizationContext InvokeThrough {
      get { return invoker; }
      set { invoker = value; }
    }

  /// <summary>
  /// Runs an event handler on the thread owned by the InvokeThrough context and blocks the calling
  /// thread until it has finished. The call is posted rather than sent, so the handler runs later
  /// on the context's thread, and the caller waits for that to happen. Handler results written into
  /// the args object are therefore visible once this returns.
  /// </summary>
  private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
    lock (syncObj) {
      bool finished = false;
      // An exception thrown by the handler is raised on the context's thread, not here. The Fire
      // methods' catch blocks therefore never see handler failures that take this path.
      invoker.Post((obj) => {
        try {
          onEventDelegate.DynamicInvoke(
            new object[] {
              this,
              onEventArgs
            }
          );
        } finally {
          // The flag is set in finally so the wait loop below ends even when the handler throws.
          finished = true;
        }
      }, null);
      // Waits in short timed slices of 10 and rechecks the flag after each one. This holds syncObj
      // for the whole time, so two events raised through a context are delivered one at a time.
      while (!finished) { SystemUtilities.WaitOnMonitorWithTimeout(syncObj, 10); }
    }
  }


  [Description("Gets or sets an object that can be used to synchronize access to this component.")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Object SyncRoot {
    get { return obj.GetSyncRoot(); }
    set { obj.SetSyncRoot(value); }
  }
        


  // Summary: 
  //     The decryption certificate.
  [Category("PDFForm")]
  [Description("The decryption certificate.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Browsable(false)]
  [Editor("nsoftware.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]  
  public Certificate DecryptionCert {
      get {
    try {
                  Certificate2 v = obj.GetDecryptionCertificate();
                  // Each read wraps the engine certificate in a new Certificate object, so two
                  // reads are not reference-equal.
                  return (v != null ? new Certificate(v) : null);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }
    set {
    try {
            // Null clears the decryption certificate; otherwise the underlying certificate is
            // handed to the engine.
            obj.SetDecryptionCertificate(value != null ? value.Unwrap() : null);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
      }
  }
  /// <summary>
  /// The designer writes DecryptionCert only when one is set.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  private bool ShouldSerializeDecryptionCert() {
    return (DecryptionCert != null);
  }


  // Summary: 
  //     The entire collection of form fields contained in the document.
  [Category("PDFForm")]
  [Description("The entire collection of form fields contained in the document.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(false)]
  public PDFFieldList Fields {
    get {
      try {
          // Each read builds a new PDFFieldList over the engine's fields.
          return new PDFFieldList(obj.GetFields(), true);
      }
      catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     The currently set font.
  [Category("PDFForm")]
  [Description("The currently set font.")]
  [ReadOnly(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Browsable(false)]
  public PDFFont Font {
      get {
    try {
                  TextStyle v = obj.GetDefaultFont();
                  return (v != null ? new PDFFont(v) : null);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
      }
  }
  /// <summary>
  /// Font and Position are read-only views of engine state and are never written by the designer.
  /// </summary>
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  private bool ShouldSerializeFont() {
    return false;
  }


  // Summary: 
  //     A byte array containing the PDF document to process.
  [Category("PDFForm")]
  [Description("A byte array containing the PDF document to process.")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public byte[] InputData {
    get {
    try {
          return obj.GetInputBytes();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
    set {
    try {
        // The array is cloned so later changes by the caller to their array do not alter the
        // document to be processed.
        obj.SetInputBytes(value != null ? (byte[])value.Clone() : null);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     The PDF file to process.
  [Category("PDFForm")]
  [Description("The PDF file to process.")]
  [DefaultValue("")]
    [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string InputFile {
    get {
    try {
          return obj.GetInputFile();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
    set {
    try {
        obj.SetInputFile(value);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     A byte array containing the PDF document after processing.
  [Category("PDFForm")]
  [Description("A byte array containing the PDF document after processing.")]
  [ReadOnly(true)]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public byte[] OutputData {
    get {
    try {
          return obj.GetOutputBytes();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     The path to a local file where the output will be written.
  [Category("PDFForm")]
  [Description("The path to a local file where the output will be written.")]
  [DefaultValue("")]
    [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string OutputFile {
    get {
    try {
          return obj.GetOutputFile();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
    set {
    try {
        obj.SetOutputFile(value);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     Whether or not the component should overwrite files.
  [Category("PDFForm")]
  [Description("Whether or not the component should overwrite files.")]
  [DefaultValue(false)]
    [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public bool Overwrite {
    get {
    try {
          return obj.IsOverwrite();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
    set {
    try {
        obj.SetOverwrite(value);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     The password to decrypt the document with.
  [Category("PDFForm")]
  [Description("The password to decrypt the document with.")]
  [DefaultValue("")]
    [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string Password {
    get {
    try {
          return obj.GetUserPassword();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
    set {
    try {
        obj.SetUserPassword(value);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
    }
  }


  // Summary: 
  //     The currently set position.
  [Category("PDFForm")]
  [Description("The currently set position.")]
  [ReadOnly(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Browsable(false)]
  public PDFPagePosition Position {
      get {
    try {
                  Coordinates v = obj.GetCursor();
                  return (v != null ? new PDFPagePosition(v) : null);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
      }
  }
  [EditorBrowsableAttribute(EditorBrowsableState.Never)]
  private bool ShouldSerializePosition() {
    return false;
  }


  // Summary: 
  //     Adds a bitmap to the current PDF page.
  // Parameters:
  //   format:
  //     The format in which the bitmap image is stored.
  //
  //   bitmapBytes:
  //     The actual bitmap image bytes.
  //
  //   bitmapWidth:
  //     The width of the bitmap image.
  //
  //   bitmapHeight:
  //     The height of the bitmap image.
  //
  //   scaleX:
  //     A value relative to the actual width by which to horizontally scale the component in percent.
  //
  //   scaleY:
  //     A value relative to the actual height by which to vertically scale the component.

  public void AddBitmap(string format, byte[] bitmapBytes, int bitmapWidth, int bitmapHeight, string scaleX, string scaleY) {
    RTKCheck();
    try {
      obj.AddImage(format, bitmapBytes, bitmapWidth, bitmapHeight, scaleX, scaleY);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a button to the current PDF page with the specified caption and name.
  // Parameters:
  //   name:
  //     The name of the new field.
  //
  //   caption:
  //     The caption of the new button.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddButton(string name, string caption) {
    RTKCheck();
    try {
      return obj.AddPushButton(name, caption);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a caption to the current PDF page.
  // Parameters:
  //   caption:
  //     The caption of the label.

  public void AddCaption(string caption) {
    RTKCheck();
    try {
      obj.WriteText(caption);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a checkbox to the current PDF page.
  // Parameters:
  //   name:
  //     The name of the new field.
  //
  //   defaultValue:
  //     True if checked or false otherwise.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddCheckBox(string name, bool defaultValue) {
    RTKCheck();
    try {
      return obj.AddCheckBox(name, defaultValue);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a combobox to the current PDF page.
  // Parameters:
  //   name:
  //     The name of the new field.
  //
  //   options:
  //     The options of the combobox.
  //
  //   defaultValue:
  //     The default value of the combobox.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddComboBox(string name, string options, string defaultValue) {
    RTKCheck();
    try {
      return obj.AddComboBox(name, options, defaultValue);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a drawing to the current PDF page.
  // Parameters:
  //   format:
  //     The format in which the drawing is stored.
  //
  //   drawingBytes:
  //     The actual strokes of the drawing.
  //
  //   scaleX:
  //     A value relative to the actual width by which to horizontally scale the cropping rectangle.
  //
  //   scaleY:
  //     A value relative to the actual height by which to vertically scale the cropping rectangle.

  public void AddDrawing(string format, byte[] drawingBytes, string scaleX, string scaleY) {
    RTKCheck();
    try {
      obj.AddRawContent(format, drawingBytes, scaleX, scaleY);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a listbox to the current PDF page.
  // Parameters:
  //   name:
  //     The name of the new field.
  //
  //   options:
  //     The options of the listbox.
  //
  //   defaultValue:
  //     The default value of the listbox.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddListBox(string name, string options, string defaultValue) {
    RTKCheck();
    try {
      return obj.AddListBox(name, options, defaultValue);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a new page to the specified position.
  // Parameters:
  //   pageIndex:
  //     The index of the page.

  public void AddNewPage(int pageIndex) {
    RTKCheck();
    try {
      obj.InsertBlankPage(pageIndex);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a radiobutton to the current PDF page.
  // Parameters:
  //   radioGroup:
  //     The name of the radio group to which the new radiobutton belongs.
  //
  //   name:
  //     The name of the new field.
  //
  //   isDefaultButton:
  //     True if this is the default radiobutton or false otherwise.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddRadioButton(string radioGroup, string name, bool isDefaultButton) {
    RTKCheck();
    try {
      return obj.AddRadioButton(radioGroup, name, isDefaultButton);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Adds a textbox to the current PDF page.
  // Parameters:
  //   name:
  //     The name of the new field.
  //
  //   defaultValue:
  //     The default value of the textbox.
  //
  //   password:
  //     True if this textbox should be of type "password" or false otherwise.
  //
  // Returns:
  //     In the current version this method will always return 0.

  public int AddTextBox(string name, string defaultValue, bool password) {
    RTKCheck();
    try {
      return obj.AddTextField(name, defaultValue, password);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Closes the current PDF document.

  public void Close() {
    RTKCheck();
    try {
      obj.SaveDocument();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Access the custom component configuration mechanism.
  // Parameters:
  //   configurationString:
  //     The configuration to perform.

  public string Config(string configurationString) {
    // These keys are answered before RTKCheck, so they work even when the runtime key has not
    // passed the check.
    if (configurationString == "NodeID") {
      return NodeInfo.GetNodeId();
    }
    if (configurationString == "BuildInfo") {
      return "24.0.9350";
    }
    if (configurationString == "MajorVersion") {
      return "24";
    }
    if (configurationString == "LicenseInfo") {
      return LicenseHelper.GetLicenseInfo(15, typeof(PDFForm), rtk, "");
    }
    // The part after "SetEditionAndPlat=" is passed through unparsed, and "" is returned without
    // reaching the engine.
    if (configurationString.StartsWith("SetEditionAndPlat=", System.StringComparison.InvariantCulture)) {
      LicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
      return "";
    }
    // A "UseFIPSCompliantAPI" setting with an '=' after the name also records the FIPS request
    // before the setting is forwarded. Names are matched case-insensitively after trimming.
    if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", System.StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) { LicenseHelper.EnableFipsMode(rtk); }
    RTKCheck();
    try {
      return obj.Config(configurationString);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Creates a new PDF document.

  public void CreateNew() {
    RTKCheck();
    try {
      obj.Sign();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Indicates whether or not the currently opened, in-memory document is encrypted.
  // Returns:
  //     A boolean value true/false.

  public bool Encrypted() {
    RTKCheck();
    try {
      return obj.IsDocumentSigned();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Returns the index of the field in the collection of fields.
  // Parameters:
  //   name:
  //     The name of the requested field.
  //
  // Returns:
  //     The zero-based index of the field in the collection of fields.

  public int FindField(string name) {
    RTKCheck();
    try {
      return obj.IndexOfField(name);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Removes form fields from the PDF document and converts the document back into a static one.

  public void Flatten() {
    RTKCheck();
    try {
      obj.FlattenFields();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Retrieves the field property value.
  // Parameters:
  //   fieldIndex:
  //     The index of the requested field.
  //
  //   fieldProperty:
  //     The name of the requested field property.
  //
  // Returns:
  //     The value of the requested field property.

  public string GetFieldProperty(int fieldIndex, string fieldProperty) {
    RTKCheck();
    try {
      return obj.GetFieldFlag(fieldIndex, fieldProperty);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Retrieves the page property value.
  // Parameters:
  //   pageIndex:
  //     The index of the requested page.
  //
  //   pageProperty:
  //     The name of the requested page property.
  //
  // Returns:
  //     The value of the requested page property.

  public string GetPageProperty(int pageIndex, string pageProperty) {
    RTKCheck();
    try {
      return obj.GetSignatureInfoText(pageIndex, pageProperty);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Opens and loads the current PDF document into memory.

  public void Open() {
    RTKCheck();
    try {
      obj.OpenDocument();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Removes the field of the specified index from the document.
  // Parameters:
  //   index:
  //     The index of the field.

  public void RemoveField(int index) {
    RTKCheck();
    try {
      obj.RemoveField(index);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Removes the field of the specified name from the document.
  // Parameters:
  //   name:
  //     The name of the field.

  public void RemoveFieldByName(string name) {
    RTKCheck();
    try {
      obj.RemoveFieldsNamed(name);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Reset this instance to its default values.

  public void Reset() {
    RTKCheck();
    try {
      obj.ResetState4();
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Sets the property value of a specified field.
  // Parameters:
  //   fieldIndex:
  //     The index of the field.
  //
  //   fieldProperty:
  //     The name of the field property.
  //
  //   value:
  //     The new value of the field property.

  public void SetFieldProperty(int fieldIndex, string fieldProperty, string value) {
    RTKCheck();
    try {
      obj.SetFieldProperty(fieldIndex, fieldProperty, value);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Sets the font for subsequent input operations.
  // Parameters:
  //   name:
  //     The name of the font.
  //
  //   size:
  //     The size of the font.
  //
  //   style:
  //     The style of the font (e.g. "bib").
  //
  //   color:
  //     The color of the font in RGB values (comma-separated).

  public void SetFont(string name, string size, string style, string color) {
    RTKCheck();
    try {
      obj.SetContentText(name, size, style, color);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Sets the input stream containing the PDF data to be processed.
  // Parameters:
  //   inputStream:
  //     Stream containing the PDF data.

  public void SetInputStream(Stream inputStream) {
    RTKCheck();
    try {
      // The caller's stream is wrapped, not copied, so it must stay open until the engine has
      // finished reading it.
      obj.SetInputStream(StreamAdapter.Wrap(inputStream));
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Sets the output stream to which the output PDF will be written.
  // Parameters:
  //   outputStream:
  //     Stream where the output will be written.

  public void SetOutputStream(Stream outputStream) {
    RTKCheck();
    try {
      // As with the input stream, the wrapped output stream must stay open until the document has
      // been written.
      obj.SetOutputStream(StreamAdapter.Wrap(outputStream));
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Positions the pen at a specific page index for adding an element (bitmap or drawing).
  // Parameters:
  //   pageIndex:
  //     The index of the page to position at.

  public void SetPage(int pageIndex) {
    RTKCheck();
    try {
      obj.GoToPage(pageIndex);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }


  // Summary: 
  //     Sets the position of the pen.
  // Parameters:
  //   X:
  //     The X-position relative to the upper left corner of the page.
  //
  //   Y:
  //     The Y-position relative to the upper left corner of the page.

  public void SetPosition(string X, string Y) {
    RTKCheck();
    try {
      obj.SetCursorPosition(X, Y);
    }
    catch(EngineException ex) { throw new SecurePDFException(ex, "PDFForm"); }
  }

}

/// <summary>
/// License provider named by the LicenseProvider attribute on PDFForm. At runtime it prefers a key
/// saved in the license context. Otherwise it derives a key and saves it into the context so it can
/// be reused later. It always returns a license object and never throws a license failure itself.
/// </summary>
internal class PDFFormExtraValues : System.ComponentModel.LicenseProvider {
  public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
    LicenseBlob lic = null;
    if (context == null)
      return null;
    if (context.UsageMode == LicenseUsageMode.Runtime) {
      string savedKey = null;
      try {
        // Errors reading the saved key are treated the same as having no saved key.
        savedKey = context.GetSavedLicenseKey(type, null);
      }
      catch (Exception ) {}
      if (savedKey != null) {
        // The saved key is stored as bytes in the system default encoding with a trailing zero
        // terminator. The same key is also pushed into the instance's RuntimeLicense, which
        // assumes the instance is a PDFForm.
        lic = new LicenseBlob(Encoding.Default.GetBytes(savedKey + "\0"));
        ((PDFForm)instance).RuntimeLicense = savedKey;
      }
      if (lic != null)
        return lic;
    }
    if (lic == null) {
      string key = null;
      int keyCheck = 0;
      try {
        key = LicenseHelper.GetRuntimeKey(15, type, ref keyCheck);
      }
      catch (Exception ) {}
      if (key != null) {
        // Only a non-null derived key is saved; a failed derivation leaves the context unchanged.
        context.SetSavedLicenseKey(type, key);
      }
    }
    // On every path except a saved runtime key, an empty license blob is returned.
    return new LicenseBlob(null);
  }
}

public class PDFSignChainCertEventArgs : System.EventArgs {
  internal string Charset;
  internal byte[] _CertEncodedB;
  public byte[] CertEncodedB {
    get { return this._CertEncodedB; }
  }
  public string CertEncoded {
    // Decodes the raw bytes using the charset set when the event was raised. It returns text only
    // as good as that charset.
    get { return TextCodec.Decode(this.CertEncodedB, this.Charset); }
  }
  internal string _CertSubject;
  public string CertSubject {
    get { return this._CertSubject; }
  }
  internal string _CertIssuer;
  public string CertIssuer {
    get { return this._CertIssuer; }
  }
  internal string _ValidationTime;
  public string ValidationTime {
    get { return this._ValidationTime; }
  }
  internal int _ValidationResult;
  public int ValidationResult {
    // Settable so a handler can write its own validation result back to the raiser.
    get { return this._ValidationResult; }
    set { _ValidationResult = value; }
  }
  internal int _ValidationDetails;
  public int ValidationDetails {
    get { return this._ValidationDetails; }
    set { _ValidationDetails = value; }
  }
}

// Additional Events
public class PDFSignDocumentInfoEventArgs : System.EventArgs {
  internal string Charset;
  internal int _PageCount;
  public int PageCount {
    get { return this._PageCount; }
  }
  internal int _SignatureCount;
  public int SignatureCount {
    get { return this._SignatureCount; }
  }
}
public class PDFSignErrorEventArgs : System.EventArgs {
  internal string Charset;
  internal int _ErrorCode;
  public int ErrorCode {
    get { return this._ErrorCode; }
  }
  internal string _Description;
  public string Description {
    get { return this._Description; }
  }
}
public class PDFSignLogEventArgs : System.EventArgs {
  internal string Charset;
  internal int _LogLevel;
  public int LogLevel {
    get { return this._LogLevel; }
  }
  internal string _Message;
  public string Message {
    get { return this._Message; }
  }
  internal string _LogType;
  public string LogType {
    get { return this._LogType; }
  }
}
public class PDFSignPasswordEventArgs : System.EventArgs {
  internal string Charset;
  internal bool _Available;
  public bool Available {
    get { return this._Available; }
  }
  internal bool _Cancel;
  /// <summary>
  /// Settable so the handler can stop the operation; the raiser reads the value after the handler
  /// returns.
  /// </summary>
  public bool Cancel {
    get { return this._Cancel; }
    set { _Cancel = value; }
  }
}
}
