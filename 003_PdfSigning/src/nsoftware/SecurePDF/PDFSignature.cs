/*
 * Exposes the details of a PDF signature as a read-only wrapper, and gives typed list and
 * enumerator views over an untyped list of these entries. PDFSignature keeps one SignatureInfo and
 * sends each property to one getter on it, rethrowing EngineException as SecurePDFException.
 * PDFSignatureList stores only the unwrapped SignatureInfo objects. It unwraps values going in and
 * wraps values coming out again on each read, so two reads of one index give distinct PDFSignature
 * objects over a shared SignatureInfo. PDFSignatureEnumerator wraps each element in the same way
 * as it is read.
 */
using System;
using System.ComponentModel;
using PdfSigning2;
using App.CertificateStorage;
using System.Collections;
using System.Collections.Generic;

namespace nsoftware.SecurePDF {
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class PDFSignature : ICloneable, IDisposable, IDescribable {
		/// <summary>
		/// The engine object that every property reads from. Dispose sets it to null, and the
		/// properties and Clone dereference it, so they need a wrapper that has not been disposed.
		/// </summary>
		private SignatureInfo obj;

		/// <summary>
		/// Creates its own SignatureInfo. Wrappers built by the list use the internal constructor
		/// instead, so that they share an existing object.
		/// </summary>
		public PDFSignature()
		{
			this.obj = new SignatureInfo();
		}

		/// <summary>
		/// Keeps a reference to the given object rather than a copy, so this wrapper sees changes
		/// made to that object elsewhere.
		/// </summary>
		internal PDFSignature(SignatureInfo obj)
		{
			this.obj = obj;
		}

		/// <summary>
		/// PDFSignatureList uses this to store the engine object itself instead of the wrapper.
		/// </summary>
		internal SignatureInfo Unwrap()
		{
			return this.obj;
		}

	/// <summary>
	/// The DefaultValue attributes in this class are metadata for designers and serializers; no
	/// getter falls back to them.
	/// </summary>
	[DefaultValue("")]
		public string AuthorName 
		{
			get
			{
				try
				{
					// Each getter below follows this pattern: one call on obj, wrapped so that an
					// engine failure reaches callers as SecurePDFException.
					return obj.GetSignerName();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(0)]
		public int ChainValidationDetails 
		{
			get
			{
				try
				{
					return obj.GetChainDetails();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(ChainValidationResults.cvrUnknown)]
		public ChainValidationResults ChainValidationResult 
		{
			get
			{
				try
				{
					// The number from the engine is cast straight to the enum without a check, so
					// a code with no matching member comes back as an undefined
					// ChainValidationResults value.
					return (ChainValidationResults)obj.GetChainResult();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string ClaimedSigningTime 
		{
			get
			{
				try
				{
					return obj.GetSigningTime();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(0)]
		public int CoverageEndsAt 
		{
			get
			{
				try
				{
					return obj.GetSignedLength();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("SHA256")]
		public string HashAlgorithm 
		{
			get
			{
				try
				{
					return obj.GetHashAlgorithmName();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(PDFSignatureProfiles.pfNone)]
		public PDFSignatureProfiles Profile 
		{
			get
			{
				try
				{
					return (PDFSignatureProfiles)obj.GetSignatureProfile();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Reason 
		{
			get
			{
				try
				{
					return obj.GetReason();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(PDFSignatureTypes.stLegacy)]
		public PDFSignatureTypes SignatureType 
		{
			get
			{
				try
				{
					return (PDFSignatureTypes)obj.GetSignatureType();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(-1)]
		public int SignerCertIndex 
		{
			get
			{
				try
				{
					return obj.GetSignerCertIndex();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(-1)]
		public int TimestampCertIndex 
		{
			get
			{
				try
				{
					return obj.GetTimestampCertIndex();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(false)]
		public bool Timestamped 
		{
			get
			{
				try
				{
					return obj.IsTimestamped();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string ValidatedSigningTime 
		{
			get
			{
				try
				{
					return obj.GetValidatedSigningTime();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(SignatureValidationResults.svrUnknown)]
		public SignatureValidationResults ValidationResult 
		{
			get
			{
				try
				{
					return (SignatureValidationResults)obj.GetValidationStatus();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>
		/// The widget size, offsets and pages are passed through as the strings the engine returns;
		/// nothing here parses them.
		/// </summary>
		[DefaultValue("70")]
		public string WidgetHeight 
		{
			get
			{
				try
				{
					return obj.GetWidgetHeight();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("0")]
		public string WidgetOffsetX 
		{
			get
			{
				try
				{
					return obj.GetWidgetOffsetX();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("0")]
		public string WidgetOffsetY 
		{
			get
			{
				try
				{
					return obj.GetWidgetOffsetY();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string WidgetPages 
		{
			get
			{
				try
				{
					return obj.GetWidgetPages();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("70")]
		public string WidgetWidth 
		{
			get
			{
				try
				{
					return obj.GetWidgetWidth();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>
		/// Disposes obj only if it implements IDisposable, then drops the reference; a second call
		/// finds obj null and does nothing more.
		/// </summary>
		public void Dispose()
		{
			if (obj != null && obj is IDisposable)
				((IDisposable) obj).Dispose();
			obj = null;
		}

		public object Clone()
		{
			// The copy wraps whatever SignatureInfo.Clone returns, so it does not share obj with
			// this wrapper; how deep that copy goes is up to SignatureInfo.
			return new PDFSignature((SignatureInfo) obj.Clone());
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps()
		{
			// Returns an empty array when obj does not implement IDescribable. That includes the
			// null left by Dispose, because 'is' is false for null.
			if (obj is IDescribable)
				return ((IDescribable)obj).GetDescriptiveProps();
			return new string[]{};
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize()
		{
			// Also false after Dispose, because the 'is' test fails on null.
			return obj is IDescribable && ((IDescribable)obj).GetShouldSerialize();
		}
	}

	/// <summary>
	/// A typed view over an IList passed in by reference, so changes made through either one are
	/// seen by both. When readOnly is true, every member that changes the list throws, while
	/// lookups and reads still work.
	/// </summary>
	public sealed class PDFSignatureList : ICloneable, IList<PDFSignature>, ICollection<PDFSignature>, IEnumerable<PDFSignature>, IList, ICollection, IEnumerable
		
	{
		private IList m_List;
		private bool readOnly;

		internal PDFSignatureList(IList list, bool readOnly)
		{
			this.m_List = list;
			this.readOnly = readOnly;
		}

		public void Add(PDFSignature value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			// Only the unwrapped SignatureInfo is stored; a null value is stored as null.
			this.m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(PDFSignature value)
		{
			// Compares the unwrapped objects, so a PDFSignature from a separate read of this list
			// still matches its entry.
			return this.m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(PDFSignature value)
		{
			return this.m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, PDFSignature value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Insert(index, UnwrapHelper(value));
		}

		public bool Remove(PDFSignature value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			// Contains runs first because IList.Remove returns nothing; the result says whether a
			// match for the unwrapped value was present before removal.
			bool found = this.m_List.Contains(UnwrapHelper(value));
			this.m_List.Remove(UnwrapHelper(value));
			return found;
		}

		public void CopyTo(PDFSignature[] array, int index)
		{
			IEnumerator e = this.GetEnumerator();
			// Copying stops without error once the array is full. With 5 entries, a length-4 array
			// and index 2, entries 0 and 1 go to positions 2 and 3, and then the loop ends. The
			// enumerator already yields wrappers, and Wrap returns a PDFSignature unchanged, so
			// WrapHelper does not wrap them a second time.
			while (e.MoveNext() && index < array.Length)
				array.SetValue((PDFSignature) WrapHelper(e.Current), index++);
		}

		public IEnumerator<PDFSignature> GetEnumerator()
		{
			// Each read of Current builds its wrapper through Wrap.
			return new PDFSignatureEnumerator(this.m_List.GetEnumerator(), new ObjectConverter(Wrap));
		}

		public int Add(object value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			return this.m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(object value)
		{
			return this.m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(object value)
		{
			return this.m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, object value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Insert(index, UnwrapHelper(value));
		}

		object IList.this[int index]
		{
			get
			{
				return WrapHelper(this.m_List[index]);
			}
			set
			{
				if (this.readOnly)
					throw new NotSupportedException("Operation prohibited: list is read-only.");
				this.m_List[index] = UnwrapHelper(value);
			}
		}

		public void Remove(object value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Remove(UnwrapHelper(value));
		}

		public void CopyTo(Array array, int index)
		{
			// Uses the raw list enumerator and wraps each element here, with the same silent stop
			// at the end of the array.
			IEnumerator e = this.m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(e.Current), index++);
		}

		/// <summary>
		/// Accepts either form, so the list still works if the backing list already holds
		/// PDFSignature objects; any other type fails the cast with InvalidCastException.
		/// </summary>
		private static object Wrap(object o)
		{
			if (o is PDFSignature)
				return o;
			return new PDFSignature((SignatureInfo) o);
		}

		/// <summary>
		/// Mirror of Wrap: SignatureInfo passes through and PDFSignature is unwrapped; any other
		/// type fails the cast.
		/// </summary>
		private static object Unwrap(object o)
		{
			if (o is SignatureInfo)
				return o;
			return ((PDFSignature)o).Unwrap();
		}

		/// <summary>
		/// Null entries stay null instead of reaching the cast.
		/// </summary>
		private object WrapHelper(object o)
		{
			return o != null ? Wrap(o) : null;
		}

		private object UnwrapHelper(object o)
		{
			return o != null ? Unwrap(o) : null;
		}

		public int Count {
			get
			{
				return this.m_List.Count;
			}
		}

		int ICollection<PDFSignature>.Count {
			get
			{
				return this.Count;
			}
		}

		int ICollection.Count {
			get
			{
				return this.Count;
			}
		}

		/// <summary>
		/// The synchronization members report the backing list's own values; this class adds no
		/// locking.
		/// </summary>
		public bool IsSynchronized {
			get
			{
				return this.m_List.IsSynchronized;
			}
		}

		public object SyncRoot {
			get
			{
				return this.m_List.SyncRoot;
			}
		}

		public void AddRange(PDFSignatureList coll)
		{
			// Each item is cloned before it is added, so this list shares no engine objects with
			// coll. On a read-only list the first Add throws before anything is added, and an
			// empty coll adds nothing and does not throw.
			foreach (PDFSignature item in coll)
				this.Add((PDFSignature)item.Clone());
		}

		public void Clear()
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Clear();
		}

		void ICollection<PDFSignature>.Clear()
		{
			this.Clear();
		}

		void IList.Clear()
		{
			this.Clear();
		}

		public bool IsFixedSize {
			get
			{
				return this.m_List.IsFixedSize;
			}
		}

		public bool IsReadOnly {
			get
			{
				return this.readOnly;
			}
		}

		bool ICollection<PDFSignature>.IsReadOnly {
			get
			{
				return this.IsReadOnly;
			}
		}

		bool IList.IsReadOnly {
			get
			{
				return this.IsReadOnly;
			}
		}

		public void RemoveAt(int index)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.RemoveAt(index);
		}

		void IList<PDFSignature>.RemoveAt(int index)
		{
			this.RemoveAt(index);
		}

		void IList.RemoveAt(int index)
		{
			this.RemoveAt(index);
		}

		public PDFSignature this[int index]
		{
			get
			{
				// When the backing list holds SignatureInfo, each read builds a new wrapper, so
				// two reads of one index are different PDFSignature objects over the same stored
				// object.
				return (PDFSignature)this.WrapHelper(this.m_List[index]);
			}
			set
			{
				if (this.readOnly)
					throw new NotSupportedException("Operation prohibited: list is read-only.");
				this.m_List[index] = UnwrapHelper(value);
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new WrappingEnumerator(this.m_List.GetEnumerator(), new ObjectConverter(Wrap));
		}

		public object Clone()
		{
		    // Builds a new ObjectList of cloned engine objects. The copy keeps the readOnly flag
		    // but is detached from the backing list and from the original entries.
		    ObjectList tmp = new ObjectList();
			for (int i = 0; i < this.Count; i++)
				tmp.Add(UnwrapHelper(this[i].Clone()));
			return new PDFSignatureList(tmp, this.readOnly);
		}
	}

	/// <summary>
	/// Wraps lazily: MoveNext and Reset go straight to the inner enumerator, and Current converts
	/// the element each time it is read.
	/// </summary>
	public class PDFSignatureEnumerator : IEnumerator<PDFSignature>
	{
		private IEnumerator m_Enumerator;
		private ObjectConverter Wrap;

		internal PDFSignatureEnumerator(IEnumerator enumerator, ObjectConverter wrap)
		{
			
			this.m_Enumerator = enumerator;
			this.Wrap = wrap;
		}

		protected object WrapHelper(object o)
		{
			return o != null ? Wrap(o) : null;
		}

		public PDFSignature Current {
			get
			{
				return (PDFSignature) WrapHelper(this.m_Enumerator.Current);
			}
		}

		object IEnumerator.Current {
			get
			{
				return WrapHelper(this.m_Enumerator.Current);
			}
		}

		public bool MoveNext()
		{
			return this.m_Enumerator.MoveNext();
		}

		public void Reset()
		{
			this.m_Enumerator.Reset();
		}

		public void Dispose()
		{
			// Only drops the inner enumerator; nothing is called on it.
			this.m_Enumerator = null;
		}
	}
}  
