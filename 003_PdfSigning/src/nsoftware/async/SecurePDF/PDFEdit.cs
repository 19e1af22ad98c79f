/*
 * Exposes a PDF editing component whose properties and async methods all forward to a single
 * DocumentProcessor held in obj, turning each PdfException into a SecurePDFException. The
 * constructor first gives obj its defaults and then validates the license, either through a
 * runtime key or through LicenseManager. Every async method follows the same order: RTKCheck, wait
 * on that method's own one-slot SemaphoreSlim, put the caller's CancellationToken on obj, await
 * the matching obj call, then reset the token and release the guard. The Fire methods build event
 * arguments, run handlers either directly or through the InvokeThrough context, and record handler
 * failures on obj. Dispose releases the license and obj, then disposes the guards once.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Net.Sockets;
using PdfSigning;
using App.Core;
namespace nsoftware.async.SecurePDF {
// <summary>The class that serves as a container for basic pdf processing operations.</summary>
[System.ComponentModel.DefaultEvent("OnReplaceText")]
[System.ComponentModel.LicenseProvider(typeof(PDFEditExtraValues))]
public class PDFEdit : System.ComponentModel.Component, IReplaceEvents {

  /// <summary>
  /// The processor that every property and method delegates to. It is built with this instance and
  /// syncObj. If its constructor throws a PdfException, that exception is swallowed and obj stays
  /// null.
  /// </summary>
  private DocumentProcessor obj;
  /// <summary>
  /// A lock object shared with obj. InvokeEvent holds it while it waits for a marshaled handler, so
  /// marshaled event calls run one at a time.
  /// </summary>
  private Object syncObj;
  /// <summary>
  /// Set once inside Dispose. After that, the async methods skip WaitAsync and Release on their
  /// guards, because those semaphores have been disposed.
  /// </summary>
  private bool disposed;
  /// <summary>
  /// The runtime license key. It comes from the constructor or the RuntimeLicense setter, or
  /// LicenseHelper fills it lazily in the RuntimeLicense getter. Null means no key is held.
  /// </summary>
  private String rtk;
  /// <summary>
  /// Becomes true after RTKCheck has run once, or right away on the Mono runtime. From then on
  /// RTKCheck does nothing.
  /// </summary>
  private bool rtk_pass;
  /// <summary>
  /// The License returned by LicenseManager.Validate on the non-HTTP constructor path. MyDispose
  /// disposes it and sets it to null.
  /// </summary>
  private System.ComponentModel.License lob;
  /// <summary>
  /// The context set through InvokeThrough. When it is non-null and differs from the current
  /// context, the Fire methods route handlers through InvokeEvent instead of calling them directly.
  /// </summary>
  private SynchronizationContext invoker;

  #region Object model
  /// <summary>
  /// Returns httpCtx if set, otherwise GetHttpContextBase(). Any exception yields null. With
  /// httpCtx null and GetHttpContextBase returning null, the result is null, so the constructor
  /// takes the plain LicenseManager.Validate branch.
  /// </summary>
  private static object GetHttpContext() {
    try {
      return httpCtx ?? GetHttpContextBase();
    } catch {
      return null;
    }
  }

  /// <summary>
  /// Always returns null.
  /// </summary>
  private static object GetHttpContextBase() {
    return null;
  }

  /// <summary>
  /// The key passed to LicenseManager.LockContext and UnlockContext. While locked, only a caller
  /// holding this same object can unlock, so the temporary RuntimeLicenseContext stays in place
  /// during Validate.
  /// </summary>
  private static readonly object licenseManagerLock = new object();
  /// <summary>
  /// Holds an HTTP context object if one has been stored. GetHttpContext checks it before the
  /// fallback.
  /// </summary>
  private static object httpCtx = null;
  #endregion

  /// <summary>
  /// Walks the InnerException chain. If any link is a TaskCanceledException, it throws that link
  /// itself, so a canceled operation surfaces as cancellation rather than as a SecurePDFException.
  /// For a PdfException wrapping a TaskCanceledException, the second loop pass throws the inner
  /// one. If no link matches, it returns normally and the caller wraps the original.
  /// </summary>
  private void CheckCancelException(Exception e) {
    while (e != null) {
      if (e is TaskCanceledException) {
        throw e;
      }
      e = e.InnerException;
    }
  }

// <summary>Creates a new PDF editing instance.</summary>
//
// <remarks>The PDFEdit component allows the generation and manipulation of
// PDF documents.</remarks>
  public PDFEdit() : this(null, null) {}

// <summary>Creates a new PDF editing instance.</summary>
//
// <remarks>The PDFEdit component allows the generation and manipulation of
// PDF documents.</remarks>
//
// <param name="rtk">Runtime license key.</param>
  public PDFEdit(String rtk) : this(null, rtk) {}

// <summary>Creates a new PDF editing instance.</summary>
//
// <remarks>The PDFEdit component allows the generation and manipulation of
// PDF documents.</remarks>
//
// <param name="container">The System.ComponentModel.IContainer that contains this
// instance.</param>
  public PDFEdit(IContainer container) : this(container, null) {}

  /// <summary>
  /// One SemaphoreSlim(1,1) per async method. Concurrent calls to the same method queue one at a
  /// time. Calls to different methods do not wait on each other, because each uses its own guard.
  /// Dispose disposes all of them.
  /// </summary>
  private System.Threading.SemaphoreSlim AddAttachmentGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim AddBitmapGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim AddDrawingGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim AddTextBlockGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim AppendPageGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim CloseGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim ConfigGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim ConvertGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim CreateNewGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim EncryptedGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim GetDocumentPropertyGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim GetDocumentTextGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim GetPagePropertyGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim GetPageTextGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim InsertPageGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim OpenGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim RemoveAttachmentGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim RemovePageGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim RemovePagesGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim ReplaceDocumentTextGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim ReplacePageTextGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim ResetGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SaveAttachmentGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SaveMediaGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SelectPageGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetAlignmentGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetDocumentPropertyGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetFontGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetInputStreamGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetOutputStreamGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetPositionGuard = new System.Threading.SemaphoreSlim(1,1);
  private System.Threading.SemaphoreSlim SetTransformGuard = new System.Threading.SemaphoreSlim(1,1);
  
// <summary>Creates a new PDF editing instance.</summary>
//
// <remarks>The PDFEdit component allows the generation and manipulation of
// PDF documents.</remarks>
//
// <param name="container">The System.ComponentModel.IContainer that contains this
// instance.</param>
// <param name="rtk">Runtime license key.</param>
  public PDFEdit(IContainer container, String rtk) {
    
    // Adding the component to the container makes the container's Dispose also dispose this
    // instance.
    if (container != null) {
      container.Add(this);
    }
    
    // Any PdfException raised while setting these processor defaults is swallowed, so construction
    // continues to the license step.
    try {
      syncObj = new Object();
      obj = new DocumentProcessor(this, syncObj);
      obj.SetCharsetName("SecurePDF");
      obj.SetEncodingName("9350");
      // Empty input and output paths, no overwrite and an empty password match the DefaultValue
      // attributes declared on the InputFile, OutputFile, Overwrite and Password properties.
      obj.SetInputFile("");
      obj.SetOutputFile("");
      obj.SetOverwrite(false);
      obj.SetPassword("");
    } catch (PdfException __ex) {
      // Nothing to do.
    }
    // On the Mono runtime the constructor marks the key check as done and returns before any
    // LicenseManager call. As a result, lob stays null and rtk is not stored even when one was
    // passed.
    if (SecurityProviderBase.IsMonoRuntime()) {
      rtk_pass = true;
      return;
    }
    // An explicit key is stored and checked immediately. Later calls to RTKCheck then return at
    // once.
    if (rtk != null) {
      this.rtk = rtk;
      RTKCheck();
    }
    else {
      // When an HTTP context object exists and usage mode is Runtime, validation runs under a
      // temporary RuntimeLicenseContext. The License it produces is not kept, and any exception
      // from it is swallowed.
      if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
        // Locking on typeof(LicenseManager) serializes this swap of the process-wide
        // CurrentContext between concurrently constructed instances.
        lock (typeof(LicenseManager)) {
          // The previous context is saved so the finally block can put it back.
          LicenseContext tlc = LicenseManager.CurrentContext;
          try {
            LicenseManager.CurrentContext = new RuntimeLicenseContext();
            // CurrentContext is assigned before LockContext, because LicenseManager rejects
            // setting CurrentContext while the context is locked.
            LicenseManager.LockContext(licenseManagerLock);
            LicenseManager.Validate(typeof(PDFEdit), this);
          }
          catch (Exception) {
          }
          finally {
            // The context is unlocked before tlc is restored, for the same reason: the
            // CurrentContext setter refuses changes while a lock is held.
            LicenseManager.UnlockContext(licenseManagerLock);
            LicenseManager.CurrentContext = tlc;
          }
        }
      }
      else {
        // Outside the HTTP branch, LicenseManager.Validate throws a LicenseException when no valid
        // license is granted, so construction fails there. A granted License is kept in lob until
        // MyDispose.
        lob = LicenseManager.Validate(typeof(PDFEdit), this);
      }
    }
  }

// <summary>Information about the component.</summary>
  [ParenthesizePropertyName(true), Description("Information about the component. Click to visit the product web page.")]
  [System.ComponentModel.Editor("nsoftware.async.SecurePDF.AboutPDFEditTypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  [DefaultValue("Secure PDF 2024 - www.nsoftware.example")]
  public String About {
    // The getter returns a fixed string, and the empty setter lets designers assign to About
    // without effect.
    get { return "Secure PDF 2024 [Build 9350]"; }
    set {}
  }

// <summary>Runtime license key (derived automatically from the development license).</summary>
  [Description("Runtime license key (derived automatically from the development license).")]
  [Category("PDFEdit")]
  [DefaultValue("")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  public String RuntimeLicense {
    // Returns the cached rtk when it is non-empty. Otherwise it asks LicenseHelper for a key and
    // caches whatever comes back. Any exception is swallowed, and a null result is returned as "".
    // For example, a first read with rtk null stores the helper's key, and later reads return it
    // without calling the helper again.
    get {
      if (rtk != null && rtk.Length > 0)
        return rtk;
      try {
        Int32 ret_code = 0;
        rtk = LicenseHelper.GetRuntimeLicense(21, typeof(PDFEdit), ref ret_code);
      } catch(Exception __ex) {
        // Nothing to do.
      }
      return rtk ?? "";
    }
    // A null or empty value leaves rtk unchanged. The value "-" is first stored and then replaced
    // by null by the next check, so the next getter read asks LicenseHelper again.
    set {
      if (value != null && value.Length > 0)
        rtk = value;
      if (value == "-")
        rtk = null;
    }
  }

  /// <summary>
  /// Runs the LicenseHelper key check at most once per instance. Every async method except the
  /// early-return branches of Config calls it before touching its guard.
  /// </summary>
  private void RTKCheck() {
    if(!rtk_pass){
      Int32 status_code = LicenseHelper.CheckRuntimeLicense(21, typeof(PDFEdit), rtk);
      rtk_pass = true;
    }
  }

  /// <summary>
  /// lob is set to null after disposal, so a second Dispose skips it. obj is left assigned, so
  /// obj.Dispose runs on every Dispose call.
  /// </summary>
  private void MyDispose(){
    if (lob != null) {
      lob.Dispose();
      lob = null;
    }
    
    if (obj != null){
      obj.Dispose();
    }
  }

  /// <summary>
  /// MyDispose runs on every call, before the disposed check. The double-checked lock on
  /// typeof(PDFEdit) makes sure the guards are disposed only once, even when two threads dispose at
  /// the same time. base.Dispose runs in the finally block even if disposal throws.
  /// </summary>
  protected override void Dispose(Boolean disposing) {
    try {
      MyDispose();
      if (!disposed) {
        lock (typeof(PDFEdit)) {
          if (!disposed) {
            disposed = true;
            AddAttachmentGuard.Dispose();
            AddBitmapGuard.Dispose();
            AddDrawingGuard.Dispose();
            AddTextBlockGuard.Dispose();
            AppendPageGuard.Dispose();
            CloseGuard.Dispose();
            ConfigGuard.Dispose();
            ConvertGuard.Dispose();
            CreateNewGuard.Dispose();
            EncryptedGuard.Dispose();
            GetDocumentPropertyGuard.Dispose();
            GetDocumentTextGuard.Dispose();
            GetPagePropertyGuard.Dispose();
            GetPageTextGuard.Dispose();
            InsertPageGuard.Dispose();
            OpenGuard.Dispose();
            RemoveAttachmentGuard.Dispose();
            RemovePageGuard.Dispose();
            RemovePagesGuard.Dispose();
            ReplaceDocumentTextGuard.Dispose();
            ReplacePageTextGuard.Dispose();
            ResetGuard.Dispose();
            SaveAttachmentGuard.Dispose();
            SaveMediaGuard.Dispose();
            SelectPageGuard.Dispose();
            SetAlignmentGuard.Dispose();
            SetDocumentPropertyGuard.Dispose();
            SetFontGuard.Dispose();
            SetInputStreamGuard.Dispose();
            SetOutputStreamGuard.Dispose();
            SetPositionGuard.Dispose();
            SetTransformGuard.Dispose();
          }
        }
      }
    } finally {
      base.Dispose(disposing);
    }
  }

  /// <summary>Fired when the document has been loaded into memory.</summary>
  [Description("Fired when the document has been loaded into memory.")]
  public event EventHandler<PDFEditDocumentInfoEventArgs> OnDocumentInfo;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnDocumentInfo</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireDocumentInfo(Int32 pageCount) {
    // Event arguments are built only when a handler is attached. Otherwise the call does nothing.
    // Every args object takes its Charset from obj.
    if (OnDocumentInfo != null) {
    PDFEditDocumentInfoEventArgs e = new PDFEditDocumentInfoEventArgs();
    e.Charset = obj.GetCharset();
    e._PageCount = pageCount;
    try {
      // The single & evaluates both comparisons, giving the same result as && here. The handler is
      // marshaled only when a context is set and the caller is not already on it. Otherwise it
      // runs synchronously on the current thread.
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnDocumentInfo, e);
      }
      else {
      OnDocumentInfo(this, e);
      }
    }
    catch (Exception ex) {
      // A handler exception does not propagate to the caller. It is wrapped with code -1, passed
      // to the OnError handler, and recorded on obj through SetError.
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the DocumentInfo event handler: " + ex.Message);
      ReportEventError(cex);
      obj.SetError(cex);
    }
    
    }
  }

  /// <summary>Fired when information is available about errors during data delivery.</summary>
  [Description("Fired when information is available about errors during data delivery.")]
  public event EventHandler<PDFEditErrorEventArgs> OnError;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnError</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireError(Int32 errorCode, String description) {
    // Raises OnError with the processor's error code and description, using the same
    // direct-or-marshaled choice as the other Fire methods.
    if (OnError != null) {
    PDFEditErrorEventArgs e = new PDFEditErrorEventArgs();
    e.Charset = obj.GetCharset();
    e._ErrorCode = errorCode;
    e._Description = description;
    try {
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnError, e);
      }
      else {
      OnError(this, e);
      }
    }
    catch (Exception ex) {
      // Unlike the other Fire methods, this catch block does not call ReportEventError, because
      // that would invoke the same OnError handler that just threw. The failure is only recorded
      // on obj.
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
      obj.SetError(cex);
    }
    
    }
  }

  /// <summary>Fired once for each log message.</summary>
  [Description("Fired once for each log message.")]
  public event EventHandler<PDFEditLogEventArgs> OnLog;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnLog</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireLog(Int32 logLevel, String message, String logType) {
    // Raises OnLog with the level, message and log type, using the same direct-or-marshaled
    // dispatch and the same error routing as FireDocumentInfo.
    if (OnLog != null) {
    PDFEditLogEventArgs e = new PDFEditLogEventArgs();
    e.Charset = obj.GetCharset();
    e._LogLevel = logLevel;
    e._Message = message;
    e._LogType = logType;
    try {
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnLog, e);
      }
      else {
      OnLog(this, e);
      }
    }
    catch (Exception ex) {
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
      ReportEventError(cex);
      obj.SetError(cex);
    }
    
    }
  }

  /// <summary>Fired when the component detects that the document is encrypted with a password.</summary>
  [Description("Fired when the component detects that the document is encrypted with a password.")]
  public event EventHandler<PDFEditPasswordEventArgs> OnPassword;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnPassword</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FirePassword(bool available, bool[] cancel) {
    // cancel is a one-element array that serves as an in/out slot. Its value seeds e.Cancel, and
    // whatever the handler leaves there is copied back. For example, cancel = {false} and a
    // handler that sets Cancel to true yields cancel[0] == true.
    if (OnPassword != null) {
    PDFEditPasswordEventArgs e = new PDFEditPasswordEventArgs();
    e.Charset = obj.GetCharset();
    e._Available = available;
    e._Cancel = cancel[0];
    try {
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnPassword, e);
      }
      else {
      OnPassword(this, e);
      }
    }
    catch (Exception ex) {
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the Password event handler: " + ex.Message);
      ReportEventError(cex);
      obj.SetError(cex);
    }
    
    // The copy-back runs even when the handler threw, so a Cancel value set before the exception
    // is kept.
    cancel[0] = e._Cancel;
    }
  }

  /// <summary>Fired for each recipient certificate of the encrypted document.</summary>
  [Description("Fired for each recipient certificate of the encrypted document.")]
  public event EventHandler<PDFEditRecipientInfoEventArgs> OnRecipientInfo;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnRecipientInfo</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireRecipientInfo(String issuer, String serialNumber, String subjectKeyIdentifier, bool available, bool[] cancel) {
    // Raises OnRecipientInfo with the certificate's issuer, serial number and subject key
    // identifier. cancel works as the same one-element in/out slot as in FirePassword.
    if (OnRecipientInfo != null) {
    PDFEditRecipientInfoEventArgs e = new PDFEditRecipientInfoEventArgs();
    e.Charset = obj.GetCharset();
    e._Issuer = issuer;
    e._SerialNumber = serialNumber;
    e._SubjectKeyIdentifier = subjectKeyIdentifier;
    e._Available = available;
    e._Cancel = cancel[0];
    try {
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnRecipientInfo, e);
      }
      else {
      OnRecipientInfo(this, e);
      }
    }
    catch (Exception ex) {
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the RecipientInfo event handler: " + ex.Message);
      ReportEventError(cex);
      obj.SetError(cex);
    }
    
    cancel[0] = e._Cancel;
    }
  }

  /// <summary>Fired when a substring in the document is due to be replaced.</summary>
  [Description("Fired when a substring in the document is due to be replaced.")]
  public event EventHandler<PDFEditReplaceTextEventArgs> OnReplaceText;
  /// <summary>This method can be used to fire the <code>PDFEdit.OnReplaceText</code> event directly.</summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireReplaceText(Int32 pageIndex, Int32 entryIndex, Int32 offset, String pattern, string[] substitute, bool[] skip) {
    // substitute and skip are one-element in/out slots. The current replacement text and skip flag
    // seed the args, and the handler's choices are written back. For example, a substitute of
    // {"x"} changed by the handler to "y" leaves substitute[0] == "y".
    if (OnReplaceText != null) {
    PDFEditReplaceTextEventArgs e = new PDFEditReplaceTextEventArgs();
    e.Charset = obj.GetCharset();
    e._PageIndex = pageIndex;
    e._EntryIndex = entryIndex;
    e._Offset = offset;
    e._Pattern = pattern;
    e._Substitute = substitute[0];
    e._Skip = skip[0];
    try {
      if (invoker != null & invoker != SynchronizationContext.Current) {
        InvokeEvent(OnReplaceText, e);
      }
      else {
      OnReplaceText(this, e);
      }
    }
    catch (Exception ex) {
      PdfException cex = new PdfException(ex, -1, "An unhandled error occurred in the ReplaceText event handler: " + ex.Message);
      ReportEventError(cex);
      obj.SetError(cex);
    }
    
    // Both slots are copied back after the catch block, so they reflect the handler's last
    // assignments even when it failed partway.
    substitute[0] = e._Substitute;
    skip[0] = e._Skip;
    }
  }

  /// <summary>
  /// Calls the OnError handler directly on the current thread, bypassing invoker, and leaves
  /// Charset unset on the args. If that handler throws, the exception leaves the calling Fire
  /// method's catch block before obj.SetError runs.
  /// </summary>
  private void ReportEventError(PdfException ce) {
    if (OnError != null) {
      PDFEditErrorEventArgs args = new PDFEditErrorEventArgs();
      args._ErrorCode = ce.GetCode();
      args._Description = ce.GetDescription();
      OnError(this, args);
    }
  }

  /// <summary>
  /// A null value, which is the default, means handlers always run on the thread that raises the
  /// event.
  /// </summary>
  [Description("If set to a valid Control, all event calls are synchronized through it.")]
  [DefaultValue(null)]
  [Browsable(true)]
  public SynchronizationContext InvokeThrough {
    get {
      return invoker;
    }
    set {
      invoker = value;
    }
  }

  /// <summary>
  /// Posts the handler call to invoker and then waits, while holding syncObj, until the posted
  /// callback sets done. The finally block sets done even when the handler throws, so the wait ends
  /// either way. That exception is raised inside the posted callback on the context's side, not
  /// returned here.
  /// </summary>
  private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)
  {
    bool done;

    // Lock sync object and make sure the invoked function finishes.
    lock (syncObj)
    {
      done = false;
      // Post is asynchronous, so completion is only known through the captured done flag.
      invoker.Post(delegate(object obj)
      {
          try
          {
            onEventDelegate.DynamicInvoke
              (new object[] { this, onEventArgs });
          }
          finally
          {
            done = true;
          }
      }, null);

      // Polls done and calls CoreUtilities.DelayAsync(syncObj, 10) between checks. The caller's
      // check that invoker is not the current context keeps this wait from running on the context
      // that must execute the callback.
      while (!done)
        CoreUtilities.DelayAsync(syncObj, 10);
    }
  }

  /// <summary>
  /// Reads and writes the sync root stored on obj, which is separate from the private syncObj
  /// passed at construction.
  /// </summary>
  [Description("Gets or sets an object that can be used to synchronize access to this component.")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public Object SyncRoot {
    get { return obj.GetSyncRoot(); }
    set { obj.SetSyncRoot(value); }
  }

  
  /// <summary>A collection of all attached files found in the document.</summary>
  [Description("A collection of all attached files found in the document.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  public PDFAttachmentList /* PDFAttachment */ Attachments {
    // Every read builds a new PDFAttachmentList around obj.GetAttachments(). A PdfException is
    // rethrown as a SecurePDFException tagged "PDFEdit".
    get {
      try {
        return new PDFAttachmentList(/* PDFAttachment */ obj.GetAttachments(), false);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>The decryption certificate.</summary>
  [Description("The decryption certificate.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [System.ComponentModel.Editor("nsoftware.async.SecurePDF.CertificateUITypeEditor, nsoftware.SecurePDF.Design, Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  public Certificate DecryptionCert {
    // Wraps the processor's Certificate2 in a new Certificate on each read, and a null stays null.
    // The setter passes value.Unwrap(), or null to clear the certificate.
    get {
      try {
        Certificate2 cert = obj.GetDecryptionCert();
        return cert != null ? new Certificate(cert) : null;
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetDecryptionCert(value != null ? value.Unwrap() : null);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>
  /// Tells the designer to serialize DecryptionCert only while a certificate is set.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeDecryptionCert() {
    return DecryptionCert != null;
  }
  
  /// <summary>The currently set font.</summary>
  [Description("The currently set font.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [ReadOnly(true)]
  public PDFFont Font {
    // Wraps the DeviceColor returned by obj.GetLayout() in a new PDFFont, returning null when
    // there is none. The property is read-only, so it changes only through SetFont.
    get {
      try {
        DeviceColor font = obj.GetLayout();
        return font != null ? new PDFFont(font) : null;
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>
  /// Font is never written by the designer, since it is read-only state.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeFont() {
    return false;
  }
  
  /// <summary>A byte array containing the PDF document to process.</summary>
  [Description("A byte array containing the PDF document to process.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public byte[] InputData {
    // The getter returns the array from obj.GetInputData() as is. The setter stores a Clone of the
    // caller's array, so later changes to that array do not reach obj. Null passes through as
    // null.
    get {
      try {
        return obj.GetInputData();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetInputData(value != null ? (byte[]) value.Clone() : null);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>The PDF file to process.</summary>
  [Description("The PDF file to process.")]
  [Category("PDFEdit")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue("")]
  public String InputFile {
    // Forwards the input path to obj. The constructor sets it to "" to match DefaultValue.
    get {
      try {
        return obj.GetInputFile();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetInputFile(value);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>A collection of all media objects found in the document.</summary>
  [Description("A collection of all media objects found in the document.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  public PDFMediaList /* PDFMedia */ Media {
    // Every read builds a new PDFMediaList around obj.GetItems().
    get {
      try {
        return new PDFMediaList(/* PDFMedia */ obj.GetItems(), false);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>A placeholder for a page object to be added to the document.</summary>
  [Description("A placeholder for a page object to be added to the document.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public PDFPage NewPage {
    // Reads the box from obj.GetSecondBox() and wraps it in a new PDFPage, or returns null. The
    // setter stores the unwrapped value through SetSecondBox.
    get {
      try {
        PageBoxInfo page = obj.GetSecondBox();
        return page != null ? new PDFPage(page) : null;
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetSecondBox(value != null ? value.Unwrap() : null);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>
  /// NewPage is serialized only while it is non-null.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeNewPage() {
    return NewPage != null;
  }
  
  /// <summary>A byte array containing the PDF document after processing.</summary>
  [Description("A byte array containing the PDF document after processing.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [ReadOnly(true)]
  public byte[] OutputData {
    // Read-only, returning the array from obj.GetOutputData() directly.
    get {
      try {
        return obj.GetOutputData();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>The path to a local file where the output will be written.</summary>
  [Description("The path to a local file where the output will be written.")]
  [Category("PDFEdit")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue("")]
  public String OutputFile {
    // Forwards the output path to obj. It starts as "" from the constructor.
    get {
      try {
        return obj.GetOutputFile();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetOutputFile(value);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>Whether or not the component should overwrite files.</summary>
  [Description("Whether or not the component should overwrite files.")]
  [Category("PDFEdit")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue(false)]
  public bool Overwrite {
    // Forwards to obj. The constructor sets it to false, matching DefaultValue(false).
    get {
      try {
        return obj.GetOverwrite();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetOverwrite(value);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>The password to decrypt the document with.</summary>
  [Description("The password to decrypt the document with.")]
  [Category("PDFEdit")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue("")]
  public String Password {
    // Forwards the password to obj. It starts as "" from the constructor.
    get {
      try {
        return obj.GetPassword();
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
    set {
      try {
        obj.SetPassword(value);
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  /// <summary>The currently set position.</summary>
  [Description("The currently set position.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [ReadOnly(true)]
  public PDFPagePosition Position {
    // Wraps the FieldBounds from obj.GetContext() in a new PDFPagePosition, returning null when
    // there is none. It is read-only and changes through SetPosition.
    get {
      try {
        FieldBounds position = obj.GetContext();
        return position != null ? new PDFPagePosition(position) : null;
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializePosition() {
    return false;
  }
  
  /// <summary>The currently selected page.</summary>
  [Description("The currently selected page.")]
  [Category("PDFEdit")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [ReadOnly(true)]
  public PDFPage SelectedPage {
    // Reads obj.GetFirstBox(), which is distinct from the GetSecondBox value behind NewPage. It is
    // read-only and changes through SelectPage.
    get {
      try {
        PageBoxInfo page = obj.GetFirstBox();
        return page != null ? new PDFPage(page) : null;
      } catch (PdfException __ex) {
        throw new SecurePDFException(__ex, "PDFEdit");
      }
    }
  }
  
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeSelectedPage() {
    return false;
  }
  
  #region Methods

  /// <summary>
  /// Each token-free overload delegates with CancellationToken.None, so the operation cannot be
  /// canceled through a token.
  /// </summary>
  public Task AddAttachment(String fileName, String description) {
    return AddAttachment(fileName, description, CancellationToken.None);
  }

  /// <summary>
  /// The guard is awaited before the try block. If WaitAsync is canceled,
  /// OperationCanceledException escapes without running the finally, so no slot that was never
  /// taken gets released. The token is stored on the shared obj, which all methods use, and reset
  /// to None afterwards. Calls to different methods that run at once set that same slot, since each
  /// guard is per method.
  /// </summary>
  public async Task AddAttachment(String fileName, String description, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await AddAttachmentGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.AddAttachmentAsync(fileName, description);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        AddAttachmentGuard.Release();
    }
  }

  public Task AddBitmap(String format, byte[] bitmapBytes, Int32 width, Int32 height) {
    return AddBitmap(format, bitmapBytes, width, height, CancellationToken.None);
  }

  /// <summary>
  /// Passes format, bitmapBytes, width and height to obj.WriteBytesAsync. Unlike InputData,
  /// bitmapBytes is passed without cloning.
  /// </summary>
  public async Task AddBitmap(String format, byte[] bitmapBytes, Int32 width, Int32 height, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await AddBitmapGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.WriteBytesAsync(format, bitmapBytes, width, height);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        AddBitmapGuard.Release();
    }
  }

  public Task AddDrawing(String format, byte[] drawingBytes) {
    return AddDrawing(format, drawingBytes, CancellationToken.None);
  }

  /// <summary>
  /// Passes format and drawingBytes to obj.SaveBytesAsync under AddDrawingGuard.
  /// </summary>
  public async Task AddDrawing(String format, byte[] drawingBytes, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await AddDrawingGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SaveBytesAsync(format, drawingBytes);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        AddDrawingGuard.Release();
    }
  }

  public Task AddTextBlock(String text) {
    return AddTextBlock(text, CancellationToken.None);
  }

  /// <summary>
  /// Passes text to obj.LoadAsync under AddTextBlockGuard.
  /// </summary>
  public async Task AddTextBlock(String text, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await AddTextBlockGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.LoadAsync(text);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        AddTextBlockGuard.Release();
    }
  }

  public Task AppendPage() {
    return AppendPage(CancellationToken.None);
  }

  /// <summary>
  /// Calls obj.FlushAsync with no arguments.
  /// </summary>
  public async Task AppendPage(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await AppendPageGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.FlushAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        AppendPageGuard.Release();
    }
  }

  public Task Close() {
    return Close(CancellationToken.None);
  }

  /// <summary>
  /// Calls obj.CloseAsync under CloseGuard, with the same token and exception handling as the other
  /// methods.
  /// </summary>
  public async Task Close(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await CloseGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.CloseAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        CloseGuard.Release();
    }
  }

  public Task<string> Config(String configurationString) {
    return Config(configurationString, CancellationToken.None);
  }

  /// <summary>
  /// Four exact, case-sensitive keys are answered locally without RTKCheck, the guard or obj, so
  /// "nodeid" falls through to obj. A trimmed, case-insensitive "UseFIPSCompliantAPI" prefix with
  /// '=' after index 0 applies the FIPS setting and still goes on to obj. For example, "
  /// usefipscompliantapi=true" matches, and its value comes from obj.ProcessConfigNameAsync.
  /// </summary>
  public async Task<string> Config(String configurationString, CancellationToken cancellationToken) {
    if (configurationString == "NodeID") {
      return NodeIdProvider.GetNodeId();
    }
    else if (configurationString == "BuildInfo") {
      return "24.0.9350";
    }
    else if (configurationString == "MajorVersion") {
      return "24";
    }
    else if (configurationString == "LicenseInfo") {
      return LicenseHelper.GetLicenseInfo(21, typeof(PDFEdit), rtk, "");
    }
    else if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
      LicenseHelper.ApplyFipsSetting(rtk);
    }
    
    RTKCheck();
    if (!disposed)
      await ConfigGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.ProcessConfigNameAsync(configurationString);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        ConfigGuard.Release();
    }
  }

  public Task Convert(String format) {
    return Convert(format, CancellationToken.None);
  }

  /// <summary>
  /// Passes format to obj.DeleteAsync under ConvertGuard.
  /// </summary>
  public async Task Convert(String format, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await ConvertGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.DeleteAsync(format);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        ConvertGuard.Release();
    }
  }

  public Task CreateNew() {
    return CreateNew(CancellationToken.None);
  }

  /// <summary>
  /// Calls obj.CreateNewAsync.
  /// </summary>
  public async Task CreateNew(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await CreateNewGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.CreateNewAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        CreateNewGuard.Release();
    }
  }

  public Task<bool> Encrypted() {
    return Encrypted(CancellationToken.None);
  }

  /// <summary>
  /// Returns the bool from obj.IsEncryptedAsync.
  /// </summary>
  public async Task<bool> Encrypted(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await EncryptedGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.IsEncryptedAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        EncryptedGuard.Release();
    }
  }

  public Task<string> GetDocumentProperty(String documentProperty) {
    return GetDocumentProperty(documentProperty, CancellationToken.None);
  }

  /// <summary>
  /// Returns the string from obj.ReadFileAsync(documentProperty).
  /// </summary>
  public async Task<string> GetDocumentProperty(String documentProperty, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await GetDocumentPropertyGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.ReadFileAsync(documentProperty);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        GetDocumentPropertyGuard.Release();
    }
  }

  public Task<string> GetDocumentText() {
    return GetDocumentText(CancellationToken.None);
  }

  /// <summary>
  /// Returns the string from obj.GetTextAsync.
  /// </summary>
  public async Task<string> GetDocumentText(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await GetDocumentTextGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.GetTextAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        GetDocumentTextGuard.Release();
    }
  }

  public Task<string> GetPageProperty(Int32 pageIndex, String pageProperty) {
    return GetPageProperty(pageIndex, pageProperty, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex and pageProperty to obj.GetPagePropertyAsync and returns its string.
  /// </summary>
  public async Task<string> GetPageProperty(Int32 pageIndex, String pageProperty, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await GetPagePropertyGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.GetPagePropertyAsync(pageIndex, pageProperty);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        GetPagePropertyGuard.Release();
    }
  }

  public Task<string> GetPageText(Int32 pageIndex) {
    return GetPageText(pageIndex, CancellationToken.None);
  }

  /// <summary>
  /// Returns obj.GetCellTextAsync(pageIndex).
  /// </summary>
  public async Task<string> GetPageText(Int32 pageIndex, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await GetPageTextGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.GetCellTextAsync(pageIndex);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        GetPageTextGuard.Release();
    }
  }

  public Task InsertPage(Int32 pageIndex) {
    return InsertPage(pageIndex, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex to obj.ClearRowAsync.
  /// </summary>
  public async Task InsertPage(Int32 pageIndex, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await InsertPageGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.ClearRowAsync(pageIndex);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        InsertPageGuard.Release();
    }
  }

  public Task Open() {
    return Open(CancellationToken.None);
  }

  /// <summary>
  /// Calls obj.OpenAsync. Input comes from what was set beforehand through InputFile, InputData or
  /// SetInputStream on obj.
  /// </summary>
  public async Task Open(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await OpenGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.OpenAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        OpenGuard.Release();
    }
  }

  public Task RemoveAttachment(Int32 index) {
    return RemoveAttachment(index, CancellationToken.None);
  }

  /// <summary>
  /// Passes index to obj.RemoveAttachmentAsync.
  /// </summary>
  public async Task RemoveAttachment(Int32 index, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await RemoveAttachmentGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.RemoveAttachmentAsync(index);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        RemoveAttachmentGuard.Release();
    }
  }

  public Task RemovePage(Int32 pageIndex) {
    return RemovePage(pageIndex, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex to obj.LoadRowAsync. RemovePage and RemovePages use separate guards, so one
  /// of each can run at the same time.
  /// </summary>
  public async Task RemovePage(Int32 pageIndex, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await RemovePageGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.LoadRowAsync(pageIndex);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        RemovePageGuard.Release();
    }
  }

  public Task RemovePages(Int32 pageIndex, Int32 count) {
    return RemovePages(pageIndex, count, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex and count to obj.MoveAsync.
  /// </summary>
  public async Task RemovePages(Int32 pageIndex, Int32 count, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await RemovePagesGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.MoveAsync(pageIndex, count);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        RemovePagesGuard.Release();
    }
  }

  public Task<int> ReplaceDocumentText(String pattern, String value) {
    return ReplaceDocumentText(pattern, value, CancellationToken.None);
  }

  /// <summary>
  /// Returns the int from obj.FindIndexAsync(pattern, value) unchanged.
  /// </summary>
  public async Task<int> ReplaceDocumentText(String pattern, String value, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await ReplaceDocumentTextGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.FindIndexAsync(pattern, value);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        ReplaceDocumentTextGuard.Release();
    }
  }

  public Task<int> ReplacePageText(Int32 pageIndex, String pattern, String value) {
    return ReplacePageText(pageIndex, pattern, value, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex, pattern and value to obj.AddRowAsync and returns its int unchanged.
  /// </summary>
  public async Task<int> ReplacePageText(Int32 pageIndex, String pattern, String value, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await ReplacePageTextGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      return await obj.AddRowAsync(pageIndex, pattern, value);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        ReplacePageTextGuard.Release();
    }
  }

  public Task Reset() {
    return Reset(CancellationToken.None);
  }

  /// <summary>
  /// Calls obj.ResetAsync.
  /// </summary>
  public async Task Reset(CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await ResetGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.ResetAsync();
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        ResetGuard.Release();
    }
  }

  public Task SaveAttachment(Int32 index, String fileName) {
    return SaveAttachment(index, fileName, CancellationToken.None);
  }

  /// <summary>
  /// Passes index and fileName to obj.SaveAttachmentAsync.
  /// </summary>
  public async Task SaveAttachment(Int32 index, String fileName, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SaveAttachmentGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SaveAttachmentAsync(index, fileName);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SaveAttachmentGuard.Release();
    }
  }

  public Task SaveMedia(Int32 index, String fileName) {
    return SaveMedia(index, fileName, CancellationToken.None);
  }

  /// <summary>
  /// Passes index and fileName to obj.SetCellAsync.
  /// </summary>
  public async Task SaveMedia(Int32 index, String fileName, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SaveMediaGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SetCellAsync(index, fileName);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SaveMediaGuard.Release();
    }
  }

  public Task SelectPage(Int32 pageIndex) {
    return SelectPage(pageIndex, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex to obj.DeleteRowAsync. The result can be read afterwards through
  /// SelectedPage.
  /// </summary>
  public async Task SelectPage(Int32 pageIndex, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SelectPageGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.DeleteRowAsync(pageIndex);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SelectPageGuard.Release();
    }
  }

  public Task SetAlignment(Int32 horizontalAlignment, Int32 verticalAlignment) {
    return SetAlignment(horizontalAlignment, verticalAlignment, CancellationToken.None);
  }

  /// <summary>
  /// Passes both alignment integers to obj.MoveToAsync in the same order.
  /// </summary>
  public async Task SetAlignment(Int32 horizontalAlignment, Int32 verticalAlignment, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetAlignmentGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.MoveToAsync(horizontalAlignment, verticalAlignment);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetAlignmentGuard.Release();
    }
  }

  public Task SetDocumentProperty(String documentProperty, String value) {
    return SetDocumentProperty(documentProperty, value, CancellationToken.None);
  }

  /// <summary>
  /// Passes documentProperty and value to obj.SetAttributeAsync.
  /// </summary>
  public async Task SetDocumentProperty(String documentProperty, String value, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetDocumentPropertyGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SetAttributeAsync(documentProperty, value);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetDocumentPropertyGuard.Release();
    }
  }

  public Task SetFont(String name, String size, String style, String color) {
    return SetFont(name, size, style, color, CancellationToken.None);
  }

  /// <summary>
  /// Passes name, size, style and color, all as strings, to obj.SetFontAsync. The result can be
  /// read afterwards through the Font property.
  /// </summary>
  public async Task SetFont(String name, String size, String style, String color, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetFontGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SetFontAsync(name, size, style, color);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetFontGuard.Release();
    }
  }

  public Task SetInputStream(System.IO.Stream inputStream) {
    return SetInputStream(inputStream, CancellationToken.None);
  }

  /// <summary>
  /// Wraps the caller's stream with ByteStream.Wrap on each call before handing it to
  /// obj.SetInputStreamAsync.
  /// </summary>
  public async Task SetInputStream(System.IO.Stream inputStream, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetInputStreamGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SetInputStreamAsync(ByteStream.Wrap(inputStream));
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetInputStreamGuard.Release();
    }
  }

  public Task SetOutputStream(System.IO.Stream outputStream) {
    return SetOutputStream(outputStream, CancellationToken.None);
  }

  /// <summary>
  /// Wraps outputStream with ByteStream.Wrap and hands it to obj.SetOutputStreamAsync.
  /// </summary>
  public async Task SetOutputStream(System.IO.Stream outputStream, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetOutputStreamGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.SetOutputStreamAsync(ByteStream.Wrap(outputStream));
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetOutputStreamGuard.Release();
    }
  }

  public Task SetPosition(Int32 pageIndex, String X, String Y) {
    return SetPosition(pageIndex, X, Y, CancellationToken.None);
  }

  /// <summary>
  /// Passes pageIndex and the X and Y strings to obj.WriteCellAsync. The result can be read
  /// afterwards through Position.
  /// </summary>
  public async Task SetPosition(Int32 pageIndex, String X, String Y, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetPositionGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.WriteCellAsync(pageIndex, X, Y);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetPositionGuard.Release();
    }
  }

  public Task SetTransform(String translationX, String translationY, String scaleX, String scaleY, String rotation, String skewA, String skewB) {
    return SetTransform(translationX, translationY, scaleX, scaleY, rotation, skewA, skewB, CancellationToken.None);
  }

  /// <summary>
  /// Passes the seven transform strings to obj.ConfigureAsync in the same order they are received.
  /// </summary>
  public async Task SetTransform(String translationX, String translationY, String scaleX, String scaleY, String rotation, String skewA, String skewB, CancellationToken cancellationToken) {
    RTKCheck();
    if (!disposed)
      await SetTransformGuard.WaitAsync(cancellationToken);
    try {
      obj.SetCancellationToken(cancellationToken);
      await obj.ConfigureAsync(translationX, translationY, scaleX, scaleY, rotation, skewA, skewB);
    } catch (PdfException __ex) {
      CheckCancelException(__ex);
      throw new SecurePDFException(__ex, "PDFEdit");
    } finally {
      obj.SetCancellationToken(CancellationToken.None);
      if (!disposed)
        SetTransformGuard.Release();
    }
  }
  #endregion

}

}
