namespace nsoftware.@async.SecurePDF {
    using System;
    using System.ComponentModel;
    using System.Collections;
    using nsoftware.@async.SecurePDF;
    using PdfSigning;
    using App.Core;

    /// <summary> Holds X.509 certificate information.
    /// <para>The Certificate component is used by other components to hold X.509 certificate information. The component may be used by itself to load and hold certificate information in order to examine its properties.</para>
    /// The certificate properties such as <see cref="Subject"/>, <see cref="SerialNumber"/>, <see cref="Encoded"/>, etc. are used to hold the certificate. The encoding can also be assigned from part of a byte array with <c>SetEncoded</c>.
    /// <para>To access another certificate store, for example the Windows certificate store, use the <see cref="StoreType"/> or related properties.</para>
    /// <para>After a certificate object is constructed by one of the constructors of the component, the certificate properties are set, and can be accessed to get information about the certificate.</para></summary>
    public class Certificate : System.ICloneable, System.IDisposable, IDescriptive {
        /// <summary>
        /// The wrapped certificate. It is shared when built from a Certificate2, so CertificateList
        /// elements are live views of the objects in the list.
        /// </summary>
        private Certificate2 obj;

        /// <summary> Creates a new empty instance of Certificate.
        /// <para>This is the default constructor.</para> **/
        public Certificate() {
            obj = new Certificate2();
        }

        /// <summary> Creates a new certificate by loading it from a file.
        /// <para>Creates a certificate by loading it from the specified file on disk.</para> **/
        public Certificate(string certificateFile) {
            // Each constructor turns a PdfException from loading into a SecurePDFException.
            try {
                obj = new Certificate2(certificateFile);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Creates a new certificate with the specified encoded value.
        /// <para>Constructs a certificate with the specified certificate encoding, expressed as an array of bytes.</para> **/
        public Certificate(byte[] encoded) {
            try {
                // The encoding is cloned, so later changes to the caller's array do not affect the
                // loaded certificate.
                obj = new Certificate2(encoded != null ? (byte[]) encoded.Clone() : null);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Creates a new certificate from a certificate store.
        /// <para>Creates a new certificate that refers to the specified certificate store. The certificate is identified by its subject, which is a standard Distinguished Name (DN) used to represent certificates.</para></summary>
        public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject) {
            try {
                // The enum is passed on as its integer value, so the order of CertStoreTypes must
                // match the values the inner object expects.
                obj = new Certificate2((int) storeType, store, storePassword, subject);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject, string configurationString) {
            try {
                obj = new Certificate2((int) storeType, store, storePassword, subject, configurationString);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Creates a new certificate from a certificate store.
        /// <para>Creates a new certificate that refers to the specified certificate store. The certificate is identified by its encoding.</para></summary>
        public Certificate(CertStoreTypes storeType, string store, string storePassword, byte[] encoded) {
            try {
                obj = new Certificate2((int) storeType, store, storePassword, encoded != null ? (byte[]) encoded.Clone() : null);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Creates a new certificate from a certificate store.
        /// <para>Creates a new certificate that refers to the specified certificate store. The certificate is identified by its subject, which is a standard Distinguished Name (DN) used to represent certificates.</para></summary>
        public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject) {
            try {
                // The store bytes are cloned here as well. Only the byte-array arguments are
                // copied; strings are immutable anyway.
                obj = new Certificate2((int) storeType, store != null ? (byte[]) store.Clone() : null, storePassword, subject);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject, string configurationString) {
            try {
                obj = new Certificate2((int) storeType, store != null ? (byte[]) store.Clone() : null, storePassword, subject, configurationString);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Creates a new certificate from a certificate store.
        /// <para>Creates a new certificate that refers to the specified certificate store. The certificate is identified by its encoding.</para></summary>
        public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, byte[] encoded) {
            try {
                obj = new Certificate2((int) storeType, store != null ? (byte[]) store.Clone() : null, storePassword, encoded != null ? (byte[]) encoded.Clone() : null);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary>
        /// Wraps without copying. Used by CertificateList and by Clone.
        /// </summary>
        internal Certificate(Certificate2 obj) {
            this.obj = obj;
        }

        internal Certificate2 Unwrap() {
            return obj;
        }

        // Handles property Certificate.EffectiveDate.
        [DefaultValue("")]
        /// <summary> The date on which the certificate validity period begins.
        /// <para>Holds the time and date on which the validity period for the certificate begins.</para></summary>
        public string EffectiveDate {
            get {
                try {
                    return (string) obj.GetValidFrom();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.ExpirationDate.
        [DefaultValue("")]
        /// <summary> The date on which the certificate expires.
        /// <para>Holds the time and date on which the validity period for the certificate ends.</para></summary>
        public string ExpirationDate {
            get {
                try {
                    return (string) obj.GetValidTo();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.ExtendedKeyUsage.
        [DefaultValue("")]
        /// <summary> Holds extended key usage information, if present.
        /// <para>Holds extended key usage information from the certificate. If the certificate contains no extended key usage information this property will be empty.</para></summary>
        public string ExtendedKeyUsage {
            get {
                try {
                    return (string) obj.GetExtendedKeyUsage();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Fingerprint.
        [DefaultValue("")]
        /// <summary> The fingerprint (thumbprint) of the certificate.</summary>
        public string Fingerprint {
            get {
                try {
                    return (string) obj.GetMd5Fingerprint();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.FingerprintSHA1.
        [DefaultValue("")]
        /// <summary> The SHA-1 fingerprint (thumbprint) of the certificate.
        /// <para>This is the thumbprint of the certificate. It is a SHA-1 hash of the certificate, expressed in hexadecimal format.</para></summary>
        public string FingerprintSHA1 {
            get {
                try {
                    return (string) obj.GetSha1Fingerprint();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.FingerprintSHA256.
        [DefaultValue("")]
        /// <summary> The SHA-256 fingerprint (thumbprint) of the certificate.
        /// <para>This is the thumbprint of the certificate. It is a SHA-256 hash of the certificate, expressed in hexadecimal format.</para></summary>
        public string FingerprintSHA256 {
            get {
                try {
                    return (string) obj.GetSha256Fingerprint();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Issuer.
        [DefaultValue("")]
        /// <summary> The issuer of the certificate.
        /// <para>This is the entity that issued the certificate, expressed as a Distinguished Name (DN).</para></summary>
        public string Issuer {
            get {
                try {
                    return (string) obj.GetIssuerIdentifier();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PrivateKey.
        [DefaultValue("")]
        /// <summary> The private key of the certificate.
        /// <para>This property holds the private key for the certificate (if any). The <see cref="PrivateKeyAvailable"/> property indicates whether the certificate has a private key.</para></summary>
        public string PrivateKey {
            get {
                try {
                    return (string) obj.GetExportText();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PrivateKeyAvailable.
        [DefaultValue(false)]
        /// <summary> Indicates whether a private key is available.
        /// <para>If this property is true then a private key is available for this certificate. The <see cref="PrivateKey"/> property can be accessed to retrieve the key.</para>Return value type: boolean.</summary>
        public bool PrivateKeyAvailable {
            get {
                try {
                    return (bool) obj.HasPrivateKey();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PrivateKeyContainer.
        [DefaultValue("")]
        /// <summary> The name of the certificate's private key container.
        /// <para>(Windows only) This property contains the name of the key container for the certificate's private key (if any). The private key container is a standard Windows feature used to store cryptographic keys.</para></summary>
        public string PrivateKeyContainer {
            get {
                try {
                    return (string) obj.GetPrivateKeyContainer();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PublicKey.
        [DefaultValue("")]
        /// <summary> The certificate's public key.
        /// <para>This is the public key associated with the certificate.</para></summary>
        public string PublicKey {
            get {
                try {
                    return (string) obj.GetBlobText();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PublicKeyAlgorithm.
        [DefaultValue("")]
        /// <summary> The algorithm used by the public key.
        /// <para>This is the OID (Object ID) for the public key algorithm used by the certificate.</para></summary>
        public string PublicKeyAlgorithm {
            get {
                try {
                    return (string) obj.GetKeyAlgorithmName();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.PublicKeyLength.
        [DefaultValue(0)]
        /// <summary> The size of the public key, in bits.
        /// <para>This property returns the length in bits of the certificate's public key, e.g. 1024.</para>Return value type: int.</summary>
        public int PublicKeyLength {
            get {
                try {
                    return (int) obj.GetVersion();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.SerialNumber.
        [DefaultValue("")]
        /// <summary> The certificate's serial number.
        /// <para>Certificate serial numbers are unique across all certificates issued by a certificate authority.</para></summary>
        public string SerialNumber {
            get {
                try {
                    return (string) obj.GetSignatureAlgorithmName();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.SignatureAlgorithm.
        [DefaultValue("")]
        /// <summary> The algorithm used to generate the certificate signature.
        /// <para>This is the OID (Object ID) for the algorithm that was used to generate the certificate signature.</para></summary>
        public string SignatureAlgorithm {
            get {
                try {
                    return (string) obj.GetPublicKeyHash();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.StoreB.
        /// <summary> The certificate store with which to open store.
        /// <para>This is a byte version of the <see cref="Store"/> property, which identifies the name of the certificate store that will be opened.</para>Setter type: byte[].</summary>
        public byte[] StoreB {
            get {
                try {
                    return (byte[]) obj.GetStoreNameBytes();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    // Cloned on set so the caller can reuse the array. The getter returns whatever
                    // the inner object hands back.
                    obj.SetStoreNameBytes(value != null ? (byte[]) value.Clone() : null);
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Store.
        /// <summary> The certificate store with which to open.
        /// <para>Specifies the name of the certificate store that will be opened. The store type can be specified with <see cref="StoreType"/>.</para></summary>
        public string Store {
            get {
                try {
                    // Store is the string view of the same bytes as StoreB, decoded with the
                    // certificate's charset. Setting either one replaces the other.
                    return (string) CertificateDecoder.BytesToString((byte[]) obj.GetStoreNameBytes(), (string) obj.GetCharset());
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetStoreNameBytes(CertificateDecoder.StringToBytes(value, (string) obj.GetCharset()));
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        /// <summary>
        /// Sets the store name from a slice of the array: offset is the first byte and length is
        /// the count. For example, offset 2 and length 4 uses bytes 2 to 5. The array is not cloned
        /// here.
        /// </summary>
        public void SetStore(byte[] store, int offset, int length) {
            try {
                obj.SetStoreNameRange(store, offset, length);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        // Handles property Certificate.StorePassword.
        [DefaultValue("")]
        /// <summary> The password used to open the certificate store (if password-protected).</summary>
        public string StorePassword {
            get {
                try {
                    return (string) obj.GetStorePassword();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetStorePassword(value);
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.StoreType.
        [DefaultValue(CertStoreTypes.cstUser)]
        /// <summary> The type of certificate store identified by the Store property.
        /// <para>Specifies the type of certificate store identified by the <see cref="Store"/> property.</para></summary>
        public CertStoreTypes StoreType {
            get {
                try {
                    return (CertStoreTypes) obj.GetStoreType();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetStoreType((int) value);
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.SubjectAltNames.
        [DefaultValue("")]
        /// <summary> The Alternative Names of the certificate Subject.
        /// <para>This property holds alternative names for the subject of the certificate, such as DNS names, email addresses, and IP addresses.</para></summary>
        public string SubjectAltNames {
            get {
                try {
                    return (string) obj.GetSubjectAltNames();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.ThumbprintMD5.
        [DefaultValue("")]
        /// <summary> The MD5 fingerprint (thumbprint) of the certificate.
        /// <para><b>MD5</b> is a weak hashing algorithm and is included only for legacy purposes. Please use the <see cref="ThumbprintSHA1"/> or <see cref="ThumbprintSHA256"/> properties instead.</para></summary>
        public string ThumbprintMD5 {
            get {
                try {
                    return (string) obj.GetSerialNumber();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.ThumbprintSHA1.
        [DefaultValue("")]
        /// <summary> The SHA-1 thumbprint (fingerprint) of the certificate.</summary>
        public string ThumbprintSHA1 {
            get {
                try {
                    return (string) obj.GetSubjectInfo();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.ThumbprintSHA256.
        [DefaultValue("")]
        /// <summary> The SHA-256 thumbprint (fingerprint) of the certificate.</summary>
        public string ThumbprintSHA256 {
            get {
                try {
                    return (string) obj.GetThumbprintSha256();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Usage.
        [DefaultValue("")]
        /// <summary> The allowed purposes of the certificate's public key.
        /// <para>This property is a comma-separated list of the purposes that valid public keys can fulfill, according to the key usage flags in the key's extension.</para></summary>
        public string Usage {
            get {
                try {
                    return (string) obj.GetKeyUsageText();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.UsageFlags.
        [DefaultValue(0)]
        /// <summary> The allowed purposes of the certificate's public key.
        /// <para>This property indicates the purposes that the public key can fulfill, according to the key usage flags in the key's extension.</para>Return value type: int.</summary>
        public int UsageFlags {
            get {
                try {
                    return (int) obj.GetKeyUsageBits();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Version.
        [DefaultValue("")]
        /// <summary> The X.509 version that this certificate complies with.</summary>
        public string Version {
            get {
                try {
                    return (string) obj.GetFriendlyName();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Subject.
        [DefaultValue("")]
        /// <summary> The subject of the certificate, or the certificate subject to select.
        /// <para>The certificate subject, expressed as a Distinguished Name (DN). When a certificate is loaded then this property holds the subject of the certificate. The Subject property can also be used to identify the certificate in a certificate store, when used in conjunction with the Store property.</para>
        /// <para>A distinguished name is a set of name/value pairs separated by commas, such as "CN" (common name), "O" (organization), "OU" (organizational unit), "L" (locality), "S" (state), "C" (country), and "E" (email).</para></summary>
        public string Subject {
            get {
                try {
                    return (string) obj.GetSubjectIdentifier();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetSubject(value);
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.EncodedB.
        /// <summary> The certificate encoding.
        /// <para>This property holds the certificate encoding (i.e. the certificate itself) as a byte array.</para>Setter type: byte[].</summary>
        public byte[] EncodedB {
            get {
                try {
                    return (byte[]) obj.GetRawData();
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetPrivateKeyBytes(value != null ? (byte[]) value.Clone() : null);
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        // Handles property Certificate.Encoded.
        /// <summary> The certificate encoding.
        /// <para>This property holds the certificate encoding (i.e. the certificate itself) as a string.</para></summary>
        public string Encoded {
            get {
                try {
                    // Encoded is the charset-decoded string form of the same data that EncodedB
                    // returns.
                    return (string) CertificateDecoder.BytesToString((byte[]) obj.GetRawData(), (string) obj.GetCharset());
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
            set {
                try {
                    obj.SetPrivateKeyBytes(CertificateDecoder.StringToBytes(value, (string) obj.GetCharset()));
                }
                catch (PdfException exc) {
                    throw new SecurePDFException(exc);
                }
            }
        }

        /// <summary>
        /// Loads the encoding from a slice of the array, like SetStore. The bytes are used
        /// directly, without a defensive copy.
        /// </summary>
        public void SetEncoded(byte[] encoded, int offset, int length) {
            try {
                obj.SetPrivateKeyRange(encoded, offset, length);
            }
            catch (PdfException exc) {
                throw new SecurePDFException(exc);
            }
        }

        /// <summary> Disposes of the current object.
        /// <para>Call this function to destroy the current object. It releases all resources allocated for the object.</para> **/
        public void Dispose() {
            // Releases the inner certificate and clears obj, so any later property access throws a
            // null reference.
            if (obj != null && (object) obj != null) ((IDisposable)(object) obj).Dispose();
            obj = null;
        }

        /// <summary> Clones this Certificate object and its properties.
        /// <para>Use this function to create a new copy of the current Certificate object and its properties.</para> **/
        public object Clone() {
            // A deep copy through the inner object's Clone, so the copy shares no state with the
            // original.
            return new Certificate((Certificate2) obj.Clone());
        }


        /// <summary> Returns the descriptive property names of the wrapped object.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string[] GetDescriptiveProps() {
            // A wrapped object that does not implement IDescriptive reports an empty list rather
            // than null.
            return (obj is IDescriptive) ? ((IDescriptive)obj).GetDescriptiveProps() : new string[0];
        }

        /// <summary> Returns whether the wrapped object should be serialized.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool GetShouldSerialize() {
            return obj is IDescriptive && ((IDescriptive)obj).GetShouldSerialize();
        }
    }


    /// <summary>
    /// A typed list view over an untyped IList of raw Certificate2 objects. It wraps elements on
    /// read and unwraps them on write. When readOnly is set, every mutator throws
    /// NotSupportedException.
    /// </summary>
    public sealed class CertificateList : ICloneable, System.Collections.Generic.IList<Certificate>, System.Collections.Generic.ICollection<Certificate>, System.Collections.Generic.IEnumerable<Certificate>, System.Collections.IEnumerable, IList, ICollection {
        private IList m_List;
        private bool readOnly;

        internal CertificateList(IList list, bool readOnly) {
            m_List = list;
            this.readOnly = readOnly;
        }


        public void Add(Certificate value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            // Only the unwrapped certificate is stored, so a later read returns a new wrapper, not
            // the same Certificate that was passed in.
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
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper(value));
        }

        public bool Remove(Certificate value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            // Membership is checked first because IList.Remove returns nothing, so the result
            // reports whether anything was removed.
            bool result = m_List.Contains(UnwrapHelper(value));
            m_List.Remove(UnwrapHelper(value));
            return result;
        }

        public void CopyTo(Certificate[] array, int index) {
            IEnumerator e = GetEnumerator();
            // Copying stops when the array runs out of room instead of throwing, so the remaining
            // elements are dropped.
            while (e.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper(e.Current), index++);
            }
        }

        public System.Collections.Generic.IEnumerator<Certificate> GetEnumerator() {
            return new CertificateEnumerator(m_List.GetEnumerator(), Wrap);
        }

        public int Add(object value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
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
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Insert(index, UnwrapHelper(value));
        }

        // System.Collections.IList.this[Int32].
        object System.Collections.IList.this[int index] {
            get {
                return WrapHelper(m_List[index]);
            }
            set {
                if (readOnly) {
                    throw new System.NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        public void Remove(object value) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Remove(UnwrapHelper(value));
        }

        public void CopyTo(System.Array array, int index) {
            IEnumerator e = m_List.GetEnumerator();
            while (e.MoveNext() && index < array.Length) {
                array.SetValue(WrapHelper(e.Current), index++);
            }
        }


        /// <summary>
        /// Accepts either a wrapped or a raw certificate. Any other type throws an
        /// InvalidCastException.
        /// </summary>
        private static System.Object Wrap(System.Object o) {
            if (o is Certificate) {
                return o;
            }
            return new Certificate((Certificate2) o);
        }

        private static System.Object Unwrap(System.Object o) {
            if (o is Certificate2) {
                return o;
            }
            return ((Certificate) o).Unwrap();
        }

        private object WrapHelper(System.Object o) {
            if (o != null) {
                return Wrap(o);
            }
            return null;
        }

        private object UnwrapHelper(System.Object o) {
            // Null passes through unchanged, so null entries survive both wrapping and unwrapping.
            if (o != null) {
                return Unwrap(o);
            }
            return null;
        }


        // System.Collections.ICollection.Count.
        /// <summary> Returns the number of elements in the collection.
        /// <para>This property can be used to determine the size of the collection.</para>Return value type: int.</summary>
        public int Count {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.Count;
            }
        }
        int System.Collections.Generic.ICollection<Certificate>.Count {
            get {
                return Count;
            }
        }

        int ICollection.Count {
            get {
                return Count;
            }
        }

        // System.Collections.ICollection.IsSynchronized.
        /// <summary> Whether the list can be safely modified or enumerated with multiple threads.
        /// <para>Returns true if the list can be safely modified or enumerated with multiple threads at the same time, false otherwise.</para>Return value type: boolean.</summary>
        public bool IsSynchronized {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.IsSynchronized;
            }
        }

        // System.Collections.ICollection.SyncRoot.
        /// <summary> Returns an object that can be used to synchronize access.
        /// <para>This is an internal property, and returns the internal sync root object.</para>Return value type: object.</summary>
        public object SyncRoot {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.SyncRoot;
            }
        }


        /// <summary> Combines the given CertificateList with this one.
        /// <para>This function can be used to combine two lists of Certificate elements.</para> **/
        public void AddRange(CertificateList coll) {
            // Each element is cloned before it is added, so the two lists stay independent. This
            // throws if this list is read-only.
            foreach (Certificate elem in coll) {
                Add((Certificate) elem.Clone());
            }
        }

        /// <summary> Resets the list.
        /// <para>Use this function to reset the list.</para>It will delete all elements, causing the count to drop to zero.
        /// System.Collections.ICollection.Clear.</summary>
        public void Clear() {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.Clear();
        }
        void System.Collections.Generic.ICollection<Certificate>.Clear() {
            Clear();
        }

        void System.Collections.IList.Clear() {
            Clear();
        }

        // System.Collections.IList.IsFixedSize.
        /// <summary> Returns true if the list cannot be resized.
        /// <para>Returns true if the list cannot be resized, false otherwise.</para>Return value type: boolean.</summary>
        public bool IsFixedSize {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return m_List.IsFixedSize;
            }
        }

        // System.Collections.ICollection.IsReadOnly.
        /// <summary> Returns true if the list is in read only mode.
        /// <para>This property returns true if the list was created as read only.</para>Return value type: boolean.</summary>
        public bool IsReadOnly {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return readOnly;
            }
        }
        bool System.Collections.Generic.ICollection<Certificate>.IsReadOnly {
            get {
                return IsReadOnly;
            }
        }

        bool System.Collections.IList.IsReadOnly {
            get {
                return IsReadOnly;
            }
        }

        public void RemoveAt(int index) {
            if (readOnly) {
                throw new System.NotSupportedException("Operation prohibited: list is read-only.");
            }
            m_List.RemoveAt(index);
        }
        void System.Collections.Generic.IList<Certificate>.RemoveAt(int index) {
            RemoveAt(index);
        }

        void System.Collections.IList.RemoveAt(int index) {
            RemoveAt(index);
        }

        // System.Collections.IList.this[Int32 index].
        /// <summary> Gets the element at index.
        /// <para>Returns the element at the specified index.</para></summary>
        public Certificate this[int index] {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return (Certificate) WrapHelper(m_List[index]);
            }
            [System.Runtime.CompilerServices.SpecialName]
            set {
                if (readOnly) {
                    throw new System.NotSupportedException("Operation prohibited: list is read-only.");
                }
                m_List[index] = UnwrapHelper(value);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new ConvertingEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
        }

        /// <summary> Returns a clone of the current object.
        /// <para>Use this function to create a copy of the current object.</para> **/
        public object Clone() {
            // A deep copy that keeps the same read-only flag. The copy's certificates are clones,
            // not shared objects.
            ObjectList newList = new ObjectList();
            for (int i = 0; i < Count; i++) {
                newList.Add(((Certificate) this[i].Clone()).Unwrap());
            }
            return new CertificateList(newList, readOnly);
        }
    }


    /// <summary>
    /// Adapts a raw enumerator to typed Certificate elements, using the wrap delegate supplied by
    /// the list.
    /// </summary>
    public class CertificateEnumerator : System.Collections.Generic.IEnumerator<Certificate>, System.Collections.IEnumerator, System.IDisposable {
        private System.Collections.IEnumerator m_Enumerator;
        private ObjectTransform Wrap;
        
        internal CertificateEnumerator(System.Collections.IEnumerator enumerator, ObjectTransform wrap) {
            m_Enumerator = enumerator;
            Wrap = wrap;
        }

        protected object WrapHelper(System.Object o) {
            if (o != null) {
                return Wrap(o);
            }
            return null;
        }

        /// <summary> Returns the current element of the enumeration.
        /// <para>Call this function to find out the current element of the enumeration.</para> **/
        public Certificate Current {
            [System.Runtime.CompilerServices.SpecialName]
            get {
                return (Certificate) WrapHelper(m_Enumerator.Current);
            }
        }
        object System.Collections.IEnumerator.Current {
            get {
                return WrapHelper(m_Enumerator.Current);
            }
        }

        /// <summary> Moves to the next element from the collection.
        /// <para>Call this function to move to the next element from the collection.</para> **/
        public bool MoveNext() {
            return m_Enumerator.MoveNext();
        }

        /// <summary> Resets the iterator.
        /// <para>Call this function to reset the iterator.</para> **/
        public void Reset() {
            m_Enumerator.Reset();
        }

        /// <summary> Disposes of the current object.
        /// <para>Call this function to release the underlying enumerator.</para> **/
        public void Dispose() {
            // Only drops the reference and does not dispose the inner enumerator. Any use after
            // Dispose throws a NullReferenceException.
            m_Enumerator = null;
        }
    }
}
