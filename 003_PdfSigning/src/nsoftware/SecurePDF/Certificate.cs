namespace nsoftware.SecurePDF {
using PdfSigning2;
using App.CertificateStorage;
using System;
using System.ComponentModel;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Security;
internal class PDFVerifyExtraValues : LicenseProvider {
  
  /// <summary>
  /// Returns null only when there is no licence context; in every other case a licence object is
  /// returned, so a missing key never makes this method fail.
  /// </summary>
  public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
    if ((context == null)) {
      return null;
    }
    // At run time the key saved in the context is used first; if none is found, the code falls
    // through to the same lookup used at design time.
    if ((context.UsageMode == LicenseUsageMode.Runtime)) {
      string licenseKey;
      LicenseBlob license;
      try {
        // Any failure while reading the saved key is treated the same as having no key, so the
        // fall-through lookup below still runs.
        licenseKey = context.GetSavedLicenseKey(type, null);
      }
      catch (Exception) {
        licenseKey = null;
      }
      if ((licenseKey != null)) {
        // The key is stored with a trailing NUL character added, so the blob holds a
        // zero-terminated byte string. It is converted with the system default encoding, so the
        // bytes depend on the machine's code page.
        license = new LicenseBlob(Encoding.Default.GetBytes((licenseKey + "\0")));
        ((PDFVerify) (instance)).RuntimeLicense = licenseKey;
      }
      else {
        license = null;
      }
      if ((license != null)) {
        return license;
      }
    }
    {
      string licenseKey;
      int keyFlags = 0;
      try {
        // The short argument and the flags passed by reference are handed to LicenseHelper
        // unchanged; a lookup that throws counts as having no key.
        licenseKey = LicenseHelper.GetRuntimeKey(12, type, ref keyFlags);
      }
      catch (Exception) {
        licenseKey = null;
      }
      if ((licenseKey != null)) {
        // The key found is saved into the context so that a later run-time request can read it
        // back with GetSavedLicenseKey.
        context.SetSavedLicenseKey(type, licenseKey);
      }
    }
    // Reached when no run-time key was found, and always at design time. It returns a licence with
    // no key bytes rather than null.
    return new LicenseBlob(((byte[]) (null)));
  }
}
[TypeConverter(typeof(ExpandableObjectConverter))]
public class CertExtension : ICloneable, IDisposable, IDescribable {
  
  private PayloadRecord obj;

  /// <summary>
  ///class constructor
  /// </summary>
  public CertExtension(string OID, byte[] value, bool critical) {
    // The value array is cloned so that later changes by the caller to their own array do not
    // reach the stored extension; a null value stays null.
    this.obj = new PayloadRecord(OID, (value != null) ? ((byte[]) (value.Clone())) : ((byte[]) (null)), critical);
  }

  /// <summary>
  ///wrapper object constructor
  /// </summary>
  internal CertExtension(PayloadRecord obj) {
    // The record is stored without copying. Lists and enumerators use this to wrap records they
    // already hold, so the wrapper and the list share one record.
    this.obj = obj;
  }

  //access wrapped object (used internaly)
  internal PayloadRecord Unwrap() {
    return obj;
  }

  /// <summary>
  ///Determines if the extension is critical.
  /// </summary>
  [DefaultValue(false)]
  public bool Critical {
    get {
      try {
        return this.obj.GetIsActive();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The OID for the extension.
  /// </summary>
  [DefaultValue("")]
  public string OID {
    get {
      try {
        return this.obj.GetLabel();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The ASN.1-encoded contents of the extension.
  /// </summary>
  public byte[] ValueB {
    get {
      try {
        return this.obj.GetPayload();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The ASN.1-encoded contents of the extension.
  /// </summary>
  public string Value {
    get {
      try {
        // The text is decoded from the same payload bytes that ValueB returns, using the record's
        // own description to choose the decoding.
        return TextCodec.Decode(this.obj.GetPayload(), this.obj.GetDescription());
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Releases resources held by the wrapped object.
  /// </summary>
  public void Dispose() {
    // After Dispose the wrapped object is null, so every later property access or Clone call
    // throws NullReferenceException rather than SecurePDFException.
    if ((this.obj != null) && (this.obj is IDisposable)) {
      ((IDisposable)(this.obj)).Dispose();
    }
    this.obj = null;
  }
  /// <summary>
  ///Copies an object and its properties, returning a new object with all the properties of the original.
  /// </summary>
  public Object Clone() {
    // Clones the underlying record, so the copy and the original can be changed or disposed
    // separately.
    return new CertExtension(((PayloadRecord) (obj.Clone())));
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    if ((this.obj is IDescribable)) {
      return ((IDescribable)(this.obj)).GetDescriptiveProps();
    }
    return new string[0];
  }
  [EditorBrowsable(EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    if ((this.obj is IDescribable)) {
      return ((IDescribable)(this.obj)).GetShouldSerialize();
    }
    return false;
  }
}
/// <summary>
/// Typed view over an untyped list of PayloadRecord objects. Items are stored unwrapped and are
/// wrapped again on every read. Each read therefore returns a new CertExtension over the same
/// record, so wrapper identity is not kept between reads.
/// </summary>
public sealed class CertExtensionList : ICloneable, IList<CertExtension>, ICollection<CertExtension>, IEnumerable<CertExtension>, IEnumerable, IList, ICollection {
  
  private IList m_List;

  /// <summary>
  /// The list is used as given and not copied, so whoever created it still sees every change. The
  /// read-only flag guards only calls made through this wrapper.
  /// </summary>
  internal CertExtensionList(IList list, bool readOnly) {
    this.m_List = list;
    this.readOnly = readOnly;
  }

  //IList<CertExtension>

  public void Add(CertExtension value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(CertExtension value) {
    // Contains and IndexOf compare the unwrapped records, not the wrappers. This is why a wrapper
    // obtained from an earlier read still matches its item.
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(CertExtension value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, CertExtension value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }

  public bool Remove(CertExtension value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    // The underlying IList.Remove returns nothing, so membership is checked first to produce the
    // bool result. Removing an item that is not present returns false and leaves the list
    // unchanged.
    bool contained = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return contained;
  }

  public void CopyTo(CertExtension[] array, int index) {
    IEnumerator enumerator = this.GetEnumerator();
    // Copying stops quietly when the array is full, so extra items are dropped without an
    // exception. A negative index throws when the first item is written.
    while ((enumerator.MoveNext() && (index < array.Length))) {
      // The enumerator already yields wrappers; WrapHelper passes an existing CertExtension
      // through unchanged, so it is not wrapped twice.
      array.SetValue(WrapHelper(enumerator.Current), index++);
    }
  }

  public IEnumerator<CertExtension> GetEnumerator() {
    return new CertExtensionEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  //IList

  public int Add(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    return m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(object value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(object value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }

  object IList.this[int index] {
    get {
      return WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }

  public void Remove(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Remove(UnwrapHelper(value));
  }

  public void CopyTo(Array array, int index) {
    IEnumerator enumerator = m_List.GetEnumerator();
    while ((enumerator.MoveNext() && (index < array.Length))) {
      array.SetValue(WrapHelper(enumerator.Current), index++);
    }
  }

  // Static wrappers for stronger typing

  private static object Wrap(object o) {
    // Accepts both wrappers and raw records, so the helpers work whether an item arrives already
    // wrapped or straight from the underlying list.
    if ((o is CertExtension)) {
      return o;
    }
    return new CertExtension((PayloadRecord) o);
  }

  private static object Unwrap(object o) {
    if ((o is PayloadRecord)) {
      return o;
    }
    // Any object that is neither a PayloadRecord nor a CertExtension makes this cast throw
    // InvalidCastException.
    return ((CertExtension)(o)).Unwrap();
  }

  // Strongly typed object wrapping helper methods

  private object WrapHelper(object o) {
    if ((o != null)) {
      return Wrap(o);
    }
    return null;
  }

  /// <summary>
  /// Null passes through both ways, so null entries can be stored and read back as null.
  /// </summary>
  private object UnwrapHelper(object o) {
    if ((o != null)) {
      return Unwrap(o);
    }
    return null;
  }

  public int Count {
    get {
      return m_List.Count;
    }
  }

  int ICollection<CertExtension>.Count {
    get {
      return Count;
    }
  }

  int ICollection.Count {
    get {
      return Count;
    }
  }

  public bool IsSynchronized {
    get {
      return m_List.IsSynchronized;
    }
  }

  public object SyncRoot {
    get {
      return m_List.SyncRoot;
    }
  }

  /// <summary>
  /// Each item is cloned before it is added, so the two lists never share a record. Add still
  /// checks this list's read-only flag, so a read-only target throws on its first item.
  /// </summary>
  public void AddRange(CertExtensionList coll) {
    foreach (CertExtension item in coll) {
      this.Add(((CertExtension) (item.Clone())));
    }
  }

  public void Clear() {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Clear();
  }

  void ICollection<CertExtension>.Clear() {
    Clear();
  }

  void IList.Clear() {
    Clear();
  }

  public bool IsFixedSize {
    get {
      return m_List.IsFixedSize;
    }
  }

  public bool IsReadOnly {
    get {
      return readOnly;
    }
  }

  bool ICollection<CertExtension>.IsReadOnly {
    get {
      return IsReadOnly;
    }
  }

  bool IList.IsReadOnly {
    get {
      return IsReadOnly;
    }
  }

  public void RemoveAt(int index) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.RemoveAt(index);
  }

  void IList.RemoveAt(int index) {
    RemoveAt(index);
  }

  void IList<CertExtension>.RemoveAt(int index) {
    RemoveAt(index);
  }

  public CertExtension this[int index] {
    get {
      return (CertExtension)WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }

  IEnumerator IEnumerable.GetEnumerator() {
    return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  public object Clone() {
    // Deep copy: every item is cloned into a new list that keeps the read-only flag. A null entry
    // makes this[index].Clone() throw.
    ObjectList copy = new ObjectList();
    for (int index = 0; (index < Count); index++) {
      copy.Add(UnwrapHelper(this[index].Clone()));
    }
    return new CertExtensionList(((IList) (copy)), this.readOnly);
  }

  #region Readonly implementation

  /// <summary>
  /// Set only in the constructor. Every mutating member checks it before changing m_List.
  /// </summary>
  bool readOnly;
  #endregion
}
/// <summary>
///Enumerates certificate extensions.
/// </summary>
public class CertExtensionEnumerator : IEnumerator<CertExtension>, IEnumerator, IDisposable {
  
  private IEnumerator m_Enumerator;

  private ObjectConverter Wrap;

  /// <summary>
  /// The converter is applied each time Current is read, so reading Current twice returns two
  /// different wrappers over the same item.
  /// </summary>
  internal CertExtensionEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }

  // Wrap objects as we enumerate.
  protected object WrapHelper(object o) {
    if ((o != null)) {
      return Wrap.Invoke(o);
    }
    return null;
  }

  // Typesafe enumerator

  public CertExtension Current {
    get {
      return ((CertExtension)(WrapHelper(m_Enumerator.Current)));
    }
  }

  object IEnumerator.Current {
    get {
      return WrapHelper(m_Enumerator.Current);
    }
  }

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  /// <summary>
  /// Only the reference is dropped; the inner enumerator is not disposed. After this, MoveNext,
  /// Reset and Current throw NullReferenceException.
  /// </summary>
  public void Dispose() {
    m_Enumerator = null;
  }
}
[global::System.ComponentModel.TypeConverterAttribute("nsoftware.SecurePDF.ObjectInstanceConverter, nsoftware.SecurePDF.Design, " +
    "Version=24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf")]
[global::System.ComponentModel.Design.Serialization.DesignerSerializerAttribute("nsoftware.SecurePDF.ObjectInstanceSerializer, nsoftware.SecurePDF.Design, Version=" +
    "24.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.ComponentModel.Design.Serialization.CodeDomSerializer, System.Design, Version=" +
    "2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
public class Certificate : ICloneable, IDisposable, IDescribable {
  
  private Certificate2 obj;

  /// <summary>
  ///Certificate Class Constructor. Use to create a new blank certificate.
  /// </summary>
  public Certificate() {
    this.obj = new Certificate2();
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate file.
  /// </summary>
  /// param name="certificateFile">Path of a certificate file of a supported format.
  public Certificate(string certificateFile) {
    try {
      this.obj = new Certificate2(certificateFile);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to create a certificate from a DER or PEM encoded X.509 certificate in binary.
  /// </summary>
  /// param name="encoded">A DER or PEM encoded X.509 certificate.
  public Certificate(byte[] encoded) {
    try {
      // Byte arrays passed to the constructors are cloned, so later changes to the caller's array
      // do not affect the certificate; null stays null.
      this.obj = new Certificate2((encoded != null) ? ((byte[]) (encoded.Clone())) : ((byte[]) (null)));
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of certificate store to load the certificate from.
  /// param name="store">Name of the certificate store to load the certificate from.
  /// param name="storePassword">Password for the certificate store.
  /// param name="subject">Subject (common name) for the certificate.
  public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject) {
    try {
      this.obj = new Certificate2(((int) (storeType)), store, storePassword, subject);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of the certificate store.
  /// param name="store">Name of the certificate store.
  /// param name="storePassword">Password for the certificate store.
  /// param name="subject">Subject (common name) for the certificate.
  /// param name="configurationString">Used to pass special configuration data to the underlying security library.
  public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject, string configurationString) {
    try {
      this.obj = new Certificate2(((int) (storeType)), store, storePassword, subject, configurationString);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of the certificate store.
  /// param name="store">Name of the certificate store.
  /// param name="storePassword">Password for the certificate store.
  /// param name="encoded">A DER or PEM encoded X.509 certificate.
  public Certificate(CertStoreTypes storeType, string store, string storePassword, byte[] encoded) {
    try {
      this.obj = new Certificate2(((int) (storeType)), store, storePassword, (encoded != null) ? ((byte[]) (encoded.Clone())) : ((byte[]) (null)));
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of the certificate store.
  /// param name="store">Certificate store as a byte array.
  /// param name="storePassword">Password for the certificate store.
  /// param name="subject">Subject (common name) for the certificate.
  public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject) {
    try {
      this.obj = new Certificate2(((int) (storeType)), (store != null) ? ((byte[]) (store.Clone())) : ((byte[]) (null)), storePassword, subject);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of the certificate store.
  /// param name="store">Certificate store as a byte array.
  /// param name="storePassword">Password for the certificate store.
  /// param name="subject">Subject (common name) for the certificate.
  /// param name="configurationString">Used to pass special configuration data to the underlying security library.
  public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject, string configurationString) {
    try {
      this.obj = new Certificate2(((int) (storeType)), (store != null) ? ((byte[]) (store.Clone())) : ((byte[]) (null)), storePassword, subject, configurationString);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Certificate Class Constructor. Use to load a certificate from a certificate store.
  /// </summary>
  /// param name="storeType">Type of the certificate store.
  /// param name="store">Certificate store as a byte array.
  /// param name="storePassword">Password for the certificate store.
  /// param name="encoded">A DER or PEM encoded X.509 certificate.
  public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, byte[] encoded) {
    try {
      this.obj = new Certificate2(((int) (storeType)), (store != null) ? ((byte[]) (store.Clone())) : ((byte[]) (null)), storePassword, (encoded != null) ? ((byte[]) (encoded.Clone())) : ((byte[]) (null)));
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///wrapper object constructor
  /// </summary>
  internal Certificate(Certificate2 obj) {
    // Stores the given object without copying. Lists use this to wrap objects they already hold.
    this.obj = obj;
  }

  //access wrapped object (used internaly)
  internal Certificate2 Unwrap() {
    return obj;
  }

  /// <summary>
  ///The starting date from which the certificate is effective.
  /// </summary>
  [DefaultValue("")]
  public string EffectiveDate {
    get {
      try {
        return this.obj.GetValidFrom();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The ending date until which the certificate is effective.
  /// </summary>
  [DefaultValue("")]
  public string ExpirationDate {
    get {
      try {
        return this.obj.GetValidTo();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns a list of key purpose identifiers, which indicates the purpose of the public key in the certificate.
  /// </summary>
  [DefaultValue("")]
  public string ExtendedKeyUsage {
    get {
      try {
        return this.obj.GetExtendedKeyUsage();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the fingerprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string Fingerprint {
    get {
      try {
        return this.obj.GetMd5Fingerprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the SHA-1 fingerprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string FingerprintSHA1 {
    get {
      try {
        return this.obj.GetSha1Fingerprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the SHA-256 fingerprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string FingerprintSHA256 {
    get {
      try {
        return this.obj.GetSha256Fingerprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The fully qualified name of the certificate issuer.
  /// </summary>
  [DefaultValue("")]
  public string Issuer {
    get {
      try {
        return this.obj.GetIssuerDn();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The PEM encoded private key for the certificate. This property is readonly.
  /// </summary>
  [DefaultValue("")]
  public string PrivateKey {
    get {
      try {
        return this.obj.GetCertificateBase64();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Determines whether the certificate has a private key.
  /// </summary>
  [DefaultValue(false)]
  public bool PrivateKeyAvailable {
    get {
      try {
        return this.obj.HasStoredKey();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///For smart card based certificates, the name of the private key container.
  /// </summary>
  [DefaultValue("")]
  public string PrivateKeyContainer {
    get {
      try {
        return this.obj.GetStoreAlias();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The PEM encoded public key for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string PublicKey {
    get {
      try {
        return this.obj.GetCertificateXmlData();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The public key cryptographic algorithm for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string PublicKeyAlgorithm {
    get {
      try {
        return this.obj.GetKeyAlgorithmName();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The length of the public key for the certificate.
  /// </summary>
  [DefaultValue(0)]
  public int PublicKeyLength {
    get {
      try {
        return this.obj.GetKeySizeInBits();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The certificate serial number.
  /// </summary>
  [DefaultValue("")]
  public string SerialNumber {
    get {
      try {
        return this.obj.GetSerialNumber();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The signature algorithm for the certificate
  /// </summary>
  [DefaultValue("")]
  public string SignatureAlgorithm {
    get {
      try {
        return this.obj.GetSigningAlgorithm();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///As a byte array, the entire certificate store when Type is set to cstAuto.
  /// </summary>
  public byte[] StoreB {
    get {
      try {
        return this.obj.GetStoreNameBytes();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        // The setter clones the value, while the getter returns whatever the wrapped object
        // returns.
        this.obj.SetStoreNameBytes((value != null) ? ((byte[]) (value.Clone())) : ((byte[]) (null)));
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///As a string, the entire certificate store when Type is set to cstAuto.
  /// </summary>
  public string Store {
    get {
      try {
        // Store and StoreB read the same bytes; this property only decodes them to text, using the
        // wrapped object's description to choose the decoding.
        return TextCodec.Decode(this.obj.GetStoreNameBytes(), this.obj.GetDescription());
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetStoreNameBytes(TextCodec.Encode(value, this.obj.GetDescription()));
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Sets the certificate store (PFX or PEM) from a byte array, which is passed to the method.
  /// </summary>
  /// <param name="store">The byte array (data buffer) with the certificate store to be passed.</param>
  /// <param name="offset">The number of bytes to skip.</param>
  /// <param name="length">The number of bytes to read.</param>
  public void SetStore(byte[] store, int offset, int length) {
    try {
      // The buffer is passed along without a defensive copy, unlike the StoreB setter.
      this.obj.SetStoreNameSegment(store, offset, length);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///The password for the certificate store.
  /// </summary>
  [DefaultValue("")]
  public string StorePassword {
    get {
      try {
        return this.obj.GetStorePassword();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetStorePassword(value);
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The type of certificate store for the certificate.
  /// </summary>
  [DefaultValue(CertStoreTypes.cstUser)]
  public CertStoreTypes StoreType {
    get {
      try {
        return (CertStoreTypes)(this.obj.GetStoreType());
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetStoreType(((int) (value)));
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Details of any subject alternative names included in the certificate.
  /// </summary>
  [DefaultValue("")]
  public string SubjectAltNames {
    get {
      try {
        return this.obj.GetSubjectAlternativeNames();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the MD5 thumbprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string ThumbprintMD5 {
    get {
      try {
        return this.obj.GetMd5Thumbprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the SHA-1 thumbprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string ThumbprintSHA1 {
    get {
      try {
        return this.obj.GetSha1Thumbprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the SHA-256 thumbprint for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string ThumbprintSHA256 {
    get {
      try {
        return this.obj.GetSha256Thumbprint();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Returns the usages for which the public key of the certificate may be used.
  /// </summary>
  [DefaultValue("")]
  public string Usage {
    get {
      try {
        return this.obj.GetKeyUsageText();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The certificate usage flags.
  /// </summary>
  [DefaultValue(0)]
  public int UsageFlags {
    get {
      try {
        return this.obj.GetKeyUsageFlags();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The X.509 Version for the certificate.
  /// </summary>
  [DefaultValue("")]
  public string Version {
    get {
      try {
        return this.obj.GetVersionText();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///The subject of the certificate.
  /// </summary>
  [DefaultValue("")]
  public string Subject {
    get {
      try {
        return this.obj.GetSubjectDn();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetSubject(value);
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///A DER or PEM encoded X.509 certificate as a byte array.
  /// </summary>
  public byte[] EncodedB {
    get {
      try {
        return this.obj.GetEncodedCertificate();
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        // EncodedB and Encoded write through the same setter, so the byte form and the string form
        // replace each other's value.
        this.obj.SetPrivateKeyBytes((value != null) ? ((byte[]) (value.Clone())) : ((byte[]) (null)));
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///A DER or PEM encoded X.509 certificate as a string.</summary>
  public string Encoded {
    get {
      try {
        return TextCodec.Decode(this.obj.GetEncodedCertificate(), this.obj.GetDescription());
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetPrivateKeyBytes(TextCodec.Encode(value, this.obj.GetDescription()));
      }
      catch (EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  /// <summary>
  ///Sets the certificate encoded in DER or PEM format from a byte array, which is passed to the method.
  /// </summary>
  /// <param name="encoded">The byte array (data buffer) with the certificate data to be passed.</param>
  /// <param name="offset">The number of bytes to skip.</param>
  /// <param name="length">The number of bytes to read.</param>
  public void SetEncoded(byte[] encoded, int offset, int length) {
    try {
      // The buffer is passed along without a defensive copy, unlike the EncodedB setter.
      this.obj.SetPrivateKeySegment(encoded, offset, length);
    }
    catch (EngineException ex) {
      throw new SecurePDFException(ex);
    }
  }

  /// <summary>
  ///Releases resources held by the wrapped object.
  /// </summary>
  public void Dispose() {
    if (((this.obj != null) && (this.obj != null))) {
      ((IDisposable)(this.obj)).Dispose();
    }
    this.obj = null;
  }
  /// <summary>
  ///Copies an object and its properties, returning a new object with all the properties of the original.
  /// </summary>
  public Object Clone() {
    // Clones the wrapped Certificate2, so the copy can be disposed separately. Calling it after
    // Dispose throws NullReferenceException.
    return new Certificate(((Certificate2) (obj.Clone())));
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    if ((this.obj is IDescribable)) {
      return ((IDescribable)(this.obj)).GetDescriptiveProps();
    }
    return new string[0];
  }
  [EditorBrowsable(EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    if ((this.obj is IDescribable)) {
      return ((IDescribable)(this.obj)).GetShouldSerialize();
    }
    return false;
  }
}
/// <summary>
/// Typed view over an untyped list of Certificate2 objects. It follows the same rules as
/// CertExtensionList: items are stored unwrapped, a new wrapper is made on each read, items are
/// matched by the underlying object, and the read-only flag applies only through this wrapper.
/// </summary>
public sealed class CertificateList : ICloneable, IList<Certificate>, ICollection<Certificate>, IEnumerable<Certificate>, IEnumerable, IList, ICollection {
  
  private IList m_List;

  internal CertificateList(IList list, bool readOnly) {
    this.m_List = list;
    this.readOnly = readOnly;
  }

  //IList<Certificate>

  public void Add(Certificate value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(Certificate value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(Certificate value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, Certificate value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }

  public bool Remove(Certificate value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    // The membership check gives the bool result that the underlying IList.Remove does not
    // provide.
    bool contained = m_List.Contains(UnwrapHelper(value));
    m_List.Remove(UnwrapHelper(value));
    return contained;
  }

  public void CopyTo(Certificate[] array, int index) {
    IEnumerator enumerator = this.GetEnumerator();
    // Copying stops when the array is full, and items already wrapped pass through WrapHelper
    // unchanged.
    while ((enumerator.MoveNext() && (index < array.Length))) {
      array.SetValue(WrapHelper(enumerator.Current), index++);
    }
  }

  public IEnumerator<Certificate> GetEnumerator() {
    return new CertificateEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  //IList

  public int Add(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    return m_List.Add(UnwrapHelper(value));
  }

  public bool Contains(object value) {
    return m_List.Contains(UnwrapHelper(value));
  }

  public int IndexOf(object value) {
    return m_List.IndexOf(UnwrapHelper(value));
  }

  public void Insert(int index, object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Insert(index, UnwrapHelper(value));
  }

  object IList.this[int index] {
    get {
      return WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }

  public void Remove(object value) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Remove(UnwrapHelper(value));
  }

  public void CopyTo(Array array, int index) {
    IEnumerator enumerator = m_List.GetEnumerator();
    while ((enumerator.MoveNext() && (index < array.Length))) {
      array.SetValue(WrapHelper(enumerator.Current), index++);
    }
  }

  // Static wrappers for stronger typing

  private static object Wrap(object o) {
    if ((o is Certificate)) {
      return o;
    }
    return new Certificate((Certificate2) o);
  }

  private static object Unwrap(object o) {
    if ((o is Certificate2)) {
      return o;
    }
    // Any object that is neither a Certificate2 nor a Certificate makes this cast throw
    // InvalidCastException.
    return ((Certificate)(o)).Unwrap();
  }

  // Strongly typed object wrapping helper methods

  private object WrapHelper(object o) {
    if ((o != null)) {
      return Wrap(o);
    }
    return null;
  }

  private object UnwrapHelper(object o) {
    if ((o != null)) {
      return Unwrap(o);
    }
    return null;
  }

  public int Count {
    get {
      return m_List.Count;
    }
  }

  int ICollection.Count {
    get {
      return Count;
    }
  }

  int ICollection<Certificate>.Count {
    get {
      return Count;
    }
  }

  public bool IsSynchronized {
    get {
      return m_List.IsSynchronized;
    }
  }

  public object SyncRoot {
    get {
      return m_List.SyncRoot;
    }
  }

  public void AddRange(CertificateList coll) {
    // Each item is cloned before it is added, so the two lists never share a Certificate2.
    foreach (Certificate item in coll) {
      this.Add(((Certificate) (item.Clone())));
    }
  }

  public void Clear() {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.Clear();
  }

  void ICollection<Certificate>.Clear() {
    Clear();
  }

  void IList.Clear() {
    Clear();
  }

  public bool IsFixedSize {
    get {
      return m_List.IsFixedSize;
    }
  }

  public bool IsReadOnly {
    get {
      return readOnly;
    }
  }

  bool ICollection<Certificate>.IsReadOnly {
    get {
      return IsReadOnly;
    }
  }

  bool IList.IsReadOnly {
    get {
      return IsReadOnly;
    }
  }

  public void RemoveAt(int index) {
    if (readOnly) {
      throw new NotSupportedException("Operation prohibited: list is read-only.");
    }
    m_List.RemoveAt(index);
  }

  void IList<Certificate>.RemoveAt(int index) {
    RemoveAt(index);
  }

  void IList.RemoveAt(int index) {
    RemoveAt(index);
  }

  public Certificate this[int index] {
    get {
      return (Certificate)WrapHelper(m_List[index]);
    }
    set {
      if (readOnly) {
        throw new NotSupportedException("Operation prohibited: list is read-only.");
      }
      m_List[index] = UnwrapHelper(value);
    }
  }

  IEnumerator IEnumerable.GetEnumerator() {
    return new WrappingEnumerator(m_List.GetEnumerator(), new ObjectConverter(Wrap));
  }

  public object Clone() {
    // Deep copy that keeps the read-only flag; a null entry makes the clone step throw.
    ObjectList copy = new ObjectList();
    for (int index = 0; (index < Count); index++) {
      copy.Add(UnwrapHelper(this[index].Clone()));
    }
    return new CertificateList(((IList) (copy)), this.readOnly);
  }

  #region Readonly implementation

  bool readOnly;
  #endregion
}
/// <summary>
///Enumerates certificates.
/// </summary>
public class CertificateEnumerator : IEnumerator<Certificate>, IEnumerator, IDisposable {
  
  private IEnumerator m_Enumerator;

  private ObjectConverter Wrap;

  internal CertificateEnumerator(IEnumerator enumerator, ObjectConverter wrap) {
    this.m_Enumerator = enumerator;
    this.Wrap = wrap;
  }

  // Wrap objects as we enumerate.
  protected object WrapHelper(object o) {
    if ((o != null)) {
      return Wrap.Invoke(o);
    }
    return null;
  }

  // Typesafe enumerator

  public Certificate Current {
    get {
      return ((Certificate)(WrapHelper(m_Enumerator.Current)));
    }
  }

  object IEnumerator.Current {
    get {
      return WrapHelper(m_Enumerator.Current);
    }
  }

  public bool MoveNext() {
    return m_Enumerator.MoveNext();
  }

  public void Reset() {
    m_Enumerator.Reset();
  }

  /// <summary>
  /// Only the reference is dropped. Any use of the enumerator after this throws
  /// NullReferenceException.
  /// </summary>
  public void Dispose() {
    m_Enumerator = null;
  }
}
}
