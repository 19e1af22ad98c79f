/*
 * Presents a signature's details as read-only typed properties over a SignatureDetails object, and
 * lets callers handle lists of those objects as PDFSignature items. Each getter forwards to one
 * SignatureDetails method and turns any PdfException into a SecurePDFException. PDFSignatureList
 * keeps the raw SignatureDetails in an underlying IList. It unwraps values on the way in and
 * builds a new PDFSignature around the stored object on every read. PDFSignatureEnumerator applies
 * the same wrapping during iteration, one element at a time as Current is read.
 */
using System;
using System.ComponentModel;
using nsoftware.@async.SecurePDF;
using PdfSigning;
using App.Core;
namespace nsoftware.@async.SecurePDF{

	public class PDFSignature: System.ICloneable, System.IDisposable, IDescriptive{
		/// <summary>
		/// The wrapped details object that every property reads through. Dispose sets it to null,
		/// and after that any property read throws NullReferenceException, which the catch blocks
		/// do not convert.
		/// </summary>
		private SignatureDetails obj;
		public PDFSignature() {
			obj = new SignatureDetails();
		}

		/// <summary>
		/// Keeps the given instance without copying it, so a wrapper built by the list and the
		/// list's stored entry are the same SignatureDetails object.
		/// </summary>
		internal PDFSignature(SignatureDetails obj) {
			this.obj = obj;
		}

		/// <summary>
		/// Hands back the held instance itself; PDFSignatureList stores this, not the wrapper, when
		/// a PDFSignature is added.
		/// </summary>
		internal SignatureDetails Unwrap() {
			return obj;
		}


		/// <summary>
		/// DefaultValue attributes are metadata only; the getters never consult them and return
		/// whatever the details object reports.
		/// </summary>
		[DefaultValue("")]
		public string AuthorName {
			get {
				try { return obj.GetDocumentName(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(0)]
		public int ChainValidationDetails {
			get {
				try { return obj.GetExtraSpace(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(ChainValidationResults.cvrUnknown)]
		public ChainValidationResults ChainValidationResult {
			get {
				// The int is cast straight to the enum with no range check, so a value with no
				// named member comes through as an unnamed enum value instead of an error.
				try { return (ChainValidationResults) obj.GetPermissions(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string ClaimedSigningTime {
			get {
				try { return obj.GetDocumentPath(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(0)]
		public int CoverageEndsAt {
			get {
				try { return obj.GetTimestampCount(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("SHA256")]
		public string HashAlgorithm {
			get {
				try { return obj.GetSummary(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(PDFSignatureProfiles.pfNone)]
		public PDFSignatureProfiles Profile {
			get {
				try { return (PDFSignatureProfiles) obj.GetLevel(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string Reason {
			get {
				try { return obj.GetReason(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(PDFSignatureTypes.stLegacy)]
		public PDFSignatureTypes SignatureType {
			get {
				try { return (PDFSignatureTypes) obj.GetStatusValue(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(-1)]
		public int SignerCertIndex {
			get {
				try { return obj.GetValidationIndex(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(-1)]
		public int TimestampCertIndex {
			get {
				try { return obj.GetValidationCount(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(false)]
		public bool Timestamped {
			get {
				try { return obj.GetIsDirty(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string ValidatedSigningTime {
			get {
				try { return obj.GetSignatureName(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(SignatureValidationResults.svrUnknown)]
		public SignatureValidationResults ValidationResult {
			get {
				try { return (SignatureValidationResults) obj.GetExtensionIdentifierMode(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("70")]
		public string WidgetHeight {
			get {
				try { return obj.GetDigestAlgorithm(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("0")]
		public string WidgetOffsetX {
			get {
				try { return obj.GetKeySize(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("0")]
		public string WidgetOffsetY {
			get {
				try { return obj.GetHashAlgorithm(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string WidgetPages {
			get {
				try { return obj.GetSigningTime(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("70")]
		public string WidgetWidth {
			get {
				try { return obj.GetSignatureAlgorithm(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}

		/// <summary>
		/// Disposes obj only when its runtime type implements IDisposable, then drops the
		/// reference; a second call finds null and does nothing.
		/// </summary>
		public void Dispose() {
			if (obj != null && obj is System.IDisposable)
				((System.IDisposable)obj).Dispose();
			obj = null;
		}

		/// <summary>
		/// Wraps whatever obj.Clone() returns, cast to SignatureDetails, so the copy holds its own
		/// details object rather than this one's.
		/// </summary>
		public object Clone() {
			return new PDFSignature((SignatureDetails) obj.Clone());
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps() {
			if (obj is IDescriptive) return ((IDescriptive) obj).GetDescriptiveProps();
			return new string[0];
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize() {
			if (obj is IDescriptive) return ((IDescriptive) obj).GetShouldSerialize();
			return false;
		}

	}


	/// <summary>
	/// Implements both the generic and non-generic list contracts over one IList. Every mutating
	/// member checks readOnly first and throws NotSupportedException without touching the list,
	/// while reads, searches and copies work either way.
	/// </summary>
	public sealed class PDFSignatureList:System.ICloneable, System.Collections.Generic.IList<PDFSignature>, System.Collections.IList{
		/// <summary>
		/// Entries added through this class are stored as SignatureDetails or null, never as
		/// PDFSignature, because each insert passes through UnwrapHelper.
		/// </summary>
		private System.Collections.IList m_List;
		private bool readOnly;

		internal PDFSignatureList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		public void Add(PDFSignature value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}

		/// <summary>
		/// Matching compares unwrapped SignatureDetails using the underlying list's comparison, so
		/// any PDFSignature wrapping the same stored instance is found, whichever wrapper object is
		/// passed.
		/// </summary>
		public bool Contains(PDFSignature value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(PDFSignature value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, PDFSignature value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		public bool Remove(PDFSignature value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			// Contains runs first because the bool result must report whether anything was there;
			// the non-generic Remove overload below returns nothing.
			bool found = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return found;
		}

		public void CopyTo(PDFSignature[] array, int index) {
			// Copies until either the list or the array runs out, so a short array truncates
			// silently instead of throwing. Example: 5 items into an array of length 4 starting at
			// index 2 copies items 0 and 1 into slots 2 and 3. Current is already a PDFSignature,
			// which Wrap passes through unchanged.
			System.Collections.IEnumerator enumerator = GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++); 
		}
		
		public new System.Collections.Generic.IEnumerator<PDFSignature> GetEnumerator() {
			// Wrapping is lazy: each read of Current builds a new PDFSignature around the current
			// stored item.
			return new PDFSignatureEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
		}

		/// <summary>
		/// Idempotent: a PDFSignature passes through unchanged. Anything else must be a
		/// SignatureDetails, or the cast throws InvalidCastException.
		/// </summary>
		private static object Wrap(object o) {
			if (o is PDFSignature) return o;
			return new PDFSignature((SignatureDetails) o);
		}
		private static object Unwrap(object o) {
			if (o is SignatureDetails) return o;
			return ((PDFSignature) o).Unwrap();
		}
		/// <summary>
		/// Null stays null in both directions, so null entries can be stored, and the indexers
		/// return null for them.
		/// </summary>
		private object WrapHelper(object o) {
			if (o != null) return Wrap(o);
			return null;
		}
		private object UnwrapHelper(object o) {
			if (o != null) return Unwrap(o);
			return null;
		}

		// IList
		public int Add(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			return m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		object System.Collections.IList.this[int index] {
			get {
				return WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		public void Remove(object value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Remove(UnwrapHelper(value));
		}


		// ICollection
		public int Count {
			get {
				return m_List.Count;
			}
		}
		
		public bool IsSynchronized {
			get {return m_List.IsSynchronized;}
		}

		public object SyncRoot {
			get {return m_List.SyncRoot;}
		}

		/// <summary>
		/// The same truncating copy as the typed overload, but it reads m_List directly and wraps
		/// each raw item. The target array's element type must accept PDFSignature, or SetValue
		/// throws.
		/// </summary>
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator enumerator = ((System.Collections.IEnumerable) m_List).GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++); 
		}

		// IList<PDFSignature>
		public void AddRange(PDFSignatureList coll) {
			// Adds a clone of each item rather than the item itself, so this list receives cloned
			// SignatureDetails instead of the instances held by coll. On a read-only list the
			// first Add throws.
			foreach (PDFSignature o in coll)
				Add((PDFSignature) o.Clone());
		}

		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		public bool IsReadOnly {
			get {return readOnly;}
		}
		public bool IsFixedSize {
			get {return m_List.IsFixedSize;}
		}

		public new void RemoveAt(int index) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.RemoveAt(index);
		}

		/// <summary>
		/// Each get creates a new wrapper, so list[0] == list[0] compares two distinct PDFSignature
		/// objects by reference, though both wrap the same SignatureDetails.
		/// </summary>
		public new PDFSignature this[int index] {
			get {
				return (PDFSignature) WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		// IEnumerable
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			// The non-generic path uses ConvertingEnumerator with the same Wrap, so untyped
			// foreach also yields PDFSignature items.
			return new ConvertingEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
		}

		/// <summary>
		/// Clones each wrapper, which clones its SignatureDetails, and stores the unwrapped clone
		/// in a new ObjectList. The copy keeps the same readOnly flag.
		/// </summary>
		public object Clone() {
			ObjectList clone = new ObjectList();
			for (int i = 0; i < Count; i++)
				clone.Add(UnwrapHelper(this[i].Clone()));
			return new PDFSignatureList(clone, readOnly);
		}
	}

	/// <summary>
	/// Adapts a non-generic enumerator to IEnumerator&lt;PDFSignature&gt; by passing each Current
	/// through the supplied transform.
	/// </summary>
	public class PDFSignatureEnumerator: System.Collections.Generic.IEnumerator<PDFSignature>{
		private System.Collections.IEnumerator m_Enumerator;
		private ObjectTransform Wrap;

		internal PDFSignatureEnumerator(System.Collections.IEnumerator enumerator, ObjectTransform wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		protected object WrapHelper(object o) {
			// Null elements bypass the transform and come back as null.
			if (o != null) return Wrap.Invoke(o);
			return null;
		}

		// IEnumerator
		public new PDFSignature Current {
			get { 
				return (PDFSignature) WrapHelper(m_Enumerator.Current);
			}
		}

		object System.Collections.IEnumerator.Current {
			get { 
				return WrapHelper(m_Enumerator.Current);
			}
		}

		/// <summary>
		/// MoveNext and Reset forward directly; the transform runs only when Current is read, so
		/// skipped elements are never wrapped.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		public void Reset() {
			m_Enumerator.Reset();
		}

		/// <summary>
		/// Releases the inner enumerator reference; any later MoveNext, Reset or Current call
		/// throws NullReferenceException.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}


}
