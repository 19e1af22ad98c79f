/*
 * Presents proxy settings as typed read/write properties over a ProxyCredential object, and lets
 * callers handle lists of those objects as Proxy items. Every getter and setter forwards to one
 * ProxyCredential method and converts PdfException into SecurePDFException. Enum properties cross
 * that boundary as plain int casts. ProxyList stores raw ProxyCredential objects, unwrapping them
 * on insert and creating a fresh Proxy on each read, and ProxyEnumerator wraps items during
 * iteration.
 */
using System;
using System.ComponentModel;
using nsoftware.@async.SecurePDF;
using PdfSigning;
using App.Core;
namespace nsoftware.@async.SecurePDF{

	public class Proxy: System.ICloneable, System.IDisposable, IDescriptive{
		/// <summary>
		/// The credential object that every property reads from and writes to; Dispose nulls it,
		/// after which property access throws NullReferenceException.
		/// </summary>
		private ProxyCredential obj;
		public Proxy() {
			obj = new ProxyCredential();
		}
		/// <summary>
		/// Arguments go straight to ProxyCredential, and constructors have no try/catch, so any
		/// PdfException from there propagates unconverted.
		/// </summary>
		public Proxy(string server, int port) {
			obj = new ProxyCredential(server, port);
		}
		public Proxy(string server, int port, string user, string password) {
			obj = new ProxyCredential(server, port, user, password);
		}

		/// <summary>
		/// Keeps the given instance without copying, so setting a property on a wrapper read from
		/// ProxyList changes the credential stored in that list.
		/// </summary>
		internal Proxy(ProxyCredential obj) {
			this.obj = obj;
		}

		internal ProxyCredential Unwrap() {
			return obj;
		}


		[DefaultValue(ProxyAuthSchemes.authBasic)]
		public ProxyAuthSchemes AuthScheme {
			get {
				try { return (ProxyAuthSchemes) obj.GetCurrentScheme(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			// The enum is cast to int with no range check, so any ProxyAuthSchemes value, named or
			// not, reaches SetCurrentScheme; the getter casts back the same way.
			set {
				try { obj.SetCurrentScheme((int) value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(false)]
		public bool AutoDetect {
			get {
				try { return obj.GetIsProxy(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			set {
				try { obj.SetIsProxy(value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string Password {
			get {
				try { return obj.GetPassword(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			set {
				try { obj.SetPassword(value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		/// <summary>
		/// Passed to SetPort unchanged; any range checking happens inside ProxyCredential.
		/// </summary>
		[DefaultValue(80)]
		public int Port {
			get {
				try { return obj.GetPort(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			set {
				try { obj.SetPort(value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string Server {
			get {
				try { return obj.GetHost(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			set {
				try { obj.SetHost(value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue(ProxySSLTypes.psAutomatic)]
		public ProxySSLTypes SSL {
			get {
				try { return (ProxySSLTypes) obj.GetDefaultScheme(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			// Same unchecked int cast as AuthScheme, stored through SetDefaultScheme and read back
			// by GetDefaultScheme.
			set {
				try { obj.SetDefaultScheme((int) value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}
		[DefaultValue("")]
		public string User {
			get {
				try { return obj.GetUserName(); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
			set {
				try { obj.SetUserName(value); } catch (PdfException ex) { throw new SecurePDFException(ex); }
			}
		}

		/// <summary>
		/// Disposes obj only when it implements IDisposable, then drops it; repeated calls are
		/// no-ops.
		/// </summary>
		public void Dispose() {
			if (obj != null && obj is System.IDisposable)
				((System.IDisposable)obj).Dispose();
			obj = null;
		}

		/// <summary>
		/// The new Proxy holds the cloned ProxyCredential, so changing its properties leaves this
		/// instance's credential alone.
		/// </summary>
		public object Clone() {
			return new Proxy((ProxyCredential) obj.Clone());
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
	/// List of Proxy over an IList of raw ProxyCredential objects. Each mutating member throws
	/// NotSupportedException when readOnly is set, before anything changes.
	/// </summary>
	public sealed class ProxyList:System.ICloneable, System.Collections.Generic.IList<Proxy>, System.Collections.IList{
		private System.Collections.IList m_List;
		private bool readOnly;

		internal ProxyList(System.Collections.IList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}
		public void Add(Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(Proxy value) {
			return m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(Proxy value) {
			return m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Insert(index, UnwrapHelper(value));
		}

		/// <summary>
		/// Contains is checked before Remove to produce the bool result, because the removal call
		/// itself gives none.
		/// </summary>
		public bool Remove(Proxy value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			bool found = m_List.Contains(UnwrapHelper(value));
			m_List.Remove(UnwrapHelper(value));
			return found;
		}

		public void CopyTo(Proxy[] array, int index) {
			// Stops when the list or the array runs out, whichever comes first; for example, 3
			// items copied at index 1 into a length-2 array fill only slot 1.
			System.Collections.IEnumerator enumerator = GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++); 
		}
		
		public new System.Collections.Generic.IEnumerator<Proxy> GetEnumerator() {
			return new ProxyEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
		}

		/// <summary>
		/// A Proxy passes through unchanged; anything else is cast to ProxyCredential and wrapped,
		/// or throws InvalidCastException.
		/// </summary>
		private static object Wrap(object o) {
			if (o is Proxy) return o;
			return new Proxy((ProxyCredential) o);
		}
		private static object Unwrap(object o) {
			if (o is ProxyCredential) return o;
			return ((Proxy) o).Unwrap();
		}
		private object WrapHelper(object o) {
			if (o != null) return Wrap(o);
			return null;
		}
		/// <summary>
		/// Maps null to null so null entries can be inserted and searched for without a cast.
		/// </summary>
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

		/// <summary>
		/// The untyped indexer wraps and unwraps exactly like the typed one below, so both views
		/// hold the same stored objects.
		/// </summary>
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
		/// Wraps each raw entry from m_List. The target array must accept Proxy elements, or
		/// SetValue throws.
		/// </summary>
		public void CopyTo(System.Array array, int index) {
			System.Collections.IEnumerator enumerator = ((System.Collections.IEnumerable) m_List).GetEnumerator();
			while (enumerator.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(enumerator.Current), index++); 
		}

		// IList<Proxy>
		public void AddRange(ProxyList coll) {
			// Each item is cloned before adding, so this list gets new credentials rather than the
			// ones held by coll.
			foreach (Proxy o in coll)
				Add((Proxy) o.Clone());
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
		/// The getter returns a new Proxy each time, but it shares the stored credential, so
		/// list[i].Port = 8080 updates the entry in place.
		/// </summary>
		public new Proxy this[int index] {
			get {
				return (Proxy) WrapHelper(m_List[index]);
			}
			set {
				if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
				m_List[index] = UnwrapHelper(value);
			}
		}

		// IEnumerable
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return new ConvertingEnumerator(m_List.GetEnumerator(), new ObjectTransform(Wrap));
		}

		/// <summary>
		/// Clones each element's credential into a new ObjectList and carries over the readOnly
		/// flag.
		/// </summary>
		public object Clone() {
			ObjectList clone = new ObjectList();
			for (int i = 0; i < Count; i++)
				clone.Add(UnwrapHelper(this[i].Clone()));
			return new ProxyList(clone, readOnly);
		}
	}

	/// <summary>
	/// Wraps each element lazily as Current is read, using the transform that ProxyList supplies.
	/// </summary>
	public class ProxyEnumerator: System.Collections.Generic.IEnumerator<Proxy>{
		private System.Collections.IEnumerator m_Enumerator;
		private ObjectTransform Wrap;

		internal ProxyEnumerator(System.Collections.IEnumerator enumerator, ObjectTransform wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		protected object WrapHelper(object o) {
			if (o != null) return Wrap.Invoke(o);
			return null;
		}

		// IEnumerator
		public new Proxy Current {
			get { 
				return (Proxy) WrapHelper(m_Enumerator.Current);
			}
		}

		object System.Collections.IEnumerator.Current {
			get { 
				return WrapHelper(m_Enumerator.Current);
			}
		}

		/// <summary>
		/// Advancing never wraps; only reading Current creates a Proxy.
		/// </summary>
		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		public void Reset() {
			m_Enumerator.Reset();
		}

		/// <summary>
		/// Releases the inner enumerator reference; later calls on this enumerator throw
		/// NullReferenceException.
		/// </summary>
		public void Dispose() {
			m_Enumerator = null;
		}
	}


}
