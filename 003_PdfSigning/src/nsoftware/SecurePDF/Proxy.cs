/*
 * Holds proxy settings in a wrapper around a ProxyCredentials object, and gives typed list and
 * enumerator views over an untyped list of them. Proxy sends each property get and set to one
 * accessor on the engine object and rethrows EngineException as SecurePDFException. ProxyList
 * stores only unwrapped ProxyCredentials: it wraps again on every read and unwraps on every write,
 * so wrappers read from it share the stored object. A readOnly flag set at construction makes each
 * member that changes the list throw NotSupportedException.
 */
using System;
using System.ComponentModel;
using PdfSigning2;
using App.CertificateStorage;
using System.Collections;
using System.Collections.Generic;

namespace nsoftware.SecurePDF {
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Proxy : ICloneable, IDisposable, IDescribable {
		/// <summary>
		/// The engine object that every property reads and writes. Dispose sets it to null, after
		/// which the properties and Clone dereference null.
		/// </summary>
		private ProxyCredentials obj;

		public Proxy()
		{
			this.obj = new ProxyCredentials();
		}

		/// <summary>
		/// Passes server and port to the matching ProxyCredentials constructor; the four-argument
		/// form below adds the credentials.
		/// </summary>
		public Proxy(string server, int port)
		{
			this.obj = new ProxyCredentials(server, port);
		}

		public Proxy(string server, int port, string user, string password)
		{
			this.obj = new ProxyCredentials(server, port, user, password);
		}

		/// <summary>
		/// Shares the given object, so setters on a wrapper read from a ProxyList change the stored
		/// entry.
		/// </summary>
		internal Proxy(ProxyCredentials obj)
		{
			this.obj = obj;
		}

		internal ProxyCredentials Unwrap()
		{
			return this.obj;
		}

		[DefaultValue(ProxyAuthSchemes.authBasic)]
		public ProxyAuthSchemes AuthScheme 
		{
			get
			{
				try
				{
					// Enum values go to and from int by plain casts, so the enum's numbering must
					// match the engine's codes; an unmatched code comes back as an undefined enum
					// value.
					return (ProxyAuthSchemes)obj.GetAuthType();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					obj.SetAuthType((int) value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(false)]
		public bool AutoDetect 
		{
			get
			{
				try
				{
					// AutoDetect is stored through the engine's PreAuthenticate accessors, so
					// reading or writing one reads or writes the other.
					return obj.GetPreAuthenticate();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					obj.SetPreAuthenticate(value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Password 
		{
			get
			{
				try
				{
					return obj.GetPassword();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					// Setters wrap errors the same way as getters. How the engine handles null or
					// out-of-range input, such as a negative port, is decided inside
					// ProxyCredentials.
					obj.SetPassword(value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>
		/// The DefaultValue attributes are designer and serializer metadata; the constructors do
		/// not apply them.
		/// </summary>
		[DefaultValue(80)]
		public int Port 
		{
			get
			{
				try
				{
					return obj.GetPort();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					obj.SetPort(value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string Server 
		{
			get
			{
				try
				{
					return obj.GetHost();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					obj.SetHost(value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue(ProxySSLTypes.psAutomatic)]
		public ProxySSLTypes SSL 
		{
			get
			{
				try
				{
					return (ProxySSLTypes)obj.GetProxyKind();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					// SSL maps onto the engine's proxy kind value and is cast the same way as
					// AuthScheme.
					obj.SetProxyKind((int) value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		[DefaultValue("")]
		public string User 
		{
			get
			{
				try
				{
					return obj.GetUserName();
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
			set
			{
				try
				{
					obj.SetUserName(value);
				}
				catch (EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>
		/// Disposes obj only when it implements IDisposable, then drops it, so a repeated call does
		/// nothing.
		/// </summary>
		public void Dispose()
		{
			if (obj != null && obj is IDisposable)
				((IDisposable) obj).Dispose();
			obj = null;
		}

		public object Clone()
		{
			// The clone wraps what ProxyCredentials.Clone returns, so setting its properties
			// leaves this wrapper's object untouched.
			return new Proxy((ProxyCredentials) obj.Clone());
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps()
		{
			// Returns an empty array when obj lacks IDescribable, including after Dispose.
			if (obj is IDescribable)
				return ((IDescribable)obj).GetDescriptiveProps();
			return new string[]{};
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize()
		{
			return obj is IDescribable && ((IDescribable)obj).GetShouldSerialize();
		}
	}

	/// <summary>
	/// Holds the backing IList by reference. When readOnly is true, adds, inserts, removals, clears
	/// and index writes throw, while reads still work.
	/// </summary>
	public sealed class ProxyList : ICloneable, IList<Proxy>, ICollection<Proxy>, IEnumerable<Proxy>, IList, ICollection, IEnumerable
		
	{
		private IList m_List;
		private bool readOnly;

		internal ProxyList(IList list, bool readOnly)
		{
			this.m_List = list;
			this.readOnly = readOnly;
		}

		public void Add(Proxy value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Add(UnwrapHelper(value));
		}

		public bool Contains(Proxy value)
		{
			return this.m_List.Contains(UnwrapHelper(value));
		}

		public int IndexOf(Proxy value)
		{
			return this.m_List.IndexOf(UnwrapHelper(value));
		}

		public void Insert(int index, Proxy value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Insert(index, UnwrapHelper(value));
		}

		public bool Remove(Proxy value)
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			// Contains runs first so the method can report whether a match existed; IList.Remove
			// itself gives no result.
			bool found = this.m_List.Contains(UnwrapHelper(value));
			this.m_List.Remove(UnwrapHelper(value));
			return found;
		}

		public void CopyTo(Proxy[] array, int index)
		{
			IEnumerator e = this.GetEnumerator();
			// Stops silently once the array is full. With 3 entries, a length-3 array and index 1,
			// entries 0 and 1 go to positions 1 and 2, and entry 2 is dropped.
			while (e.MoveNext() && index < array.Length)
				array.SetValue((Proxy) WrapHelper(e.Current), index++);
		}

		public IEnumerator<Proxy> GetEnumerator()
		{
			return new ProxyEnumerator(this.m_List.GetEnumerator(), new ObjectConverter(Wrap));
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
			IEnumerator e = this.m_List.GetEnumerator();
			while (e.MoveNext() && index < array.Length)
				array.SetValue(WrapHelper(e.Current), index++);
		}

		/// <summary>
		/// Leaves an existing Proxy as it is; any non-null value of a type other than
		/// ProxyCredentials fails the cast.
		/// </summary>
		private static object Wrap(object o)
		{
			if (o is Proxy)
				return o;
			return new Proxy((ProxyCredentials) o);
		}

		/// <summary>
		/// Mirror of Wrap: ProxyCredentials passes through and Proxy is unwrapped.
		/// </summary>
		private static object Unwrap(object o)
		{
			if (o is ProxyCredentials)
				return o;
			return ((Proxy)o).Unwrap();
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

		int ICollection.Count {
			get
			{
				return this.Count;
			}
		}

		int ICollection<Proxy>.Count {
			get
			{
				return this.Count;
			}
		}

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

		public void AddRange(ProxyList coll)
		{
			// Clones each item, so setting a property on an added entry does not change the
			// matching entry in coll. A read-only target throws on the first item, but only if
			// coll is not empty.
			foreach (Proxy item in coll)
				this.Add((Proxy)item.Clone());
		}

		public void Clear()
		{
			if (this.readOnly)
				throw new NotSupportedException("Operation prohibited: list is read-only.");
			this.m_List.Clear();
		}

		void ICollection<Proxy>.Clear()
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

		bool ICollection<Proxy>.IsReadOnly {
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

		void IList<Proxy>.RemoveAt(int index)
		{
			this.RemoveAt(index);
		}

		void IList.RemoveAt(int index)
		{
			this.RemoveAt(index);
		}

		public Proxy this[int index]
		{
			get
			{
				// Builds a new Proxy on each read when the backing list holds ProxyCredentials,
				// yet every such wrapper writes through to the same stored object.
				return (Proxy)this.WrapHelper(this.m_List[index]);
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
		    // Copies cloned ProxyCredentials into a fresh ObjectList, so the new list keeps the
		    // readOnly flag but shares neither the backing list nor its entries.
		    ObjectList tmp = new ObjectList();
			for (int i = 0; i < this.Count; i++)
				tmp.Add(((Proxy)this[i].Clone()).Unwrap());
			return new ProxyList(tmp, this.readOnly);
		}
	}

	public class ProxyEnumerator : IEnumerator<Proxy>
	{
		private IEnumerator m_Enumerator;
		private ObjectConverter Wrap;

		internal ProxyEnumerator(IEnumerator enumerator, ObjectConverter wrap)
		{
			
			this.m_Enumerator = enumerator;
			this.Wrap = wrap;
		}

		protected object WrapHelper(object o)
		{
			return o != null ? Wrap(o) : null;
		}

		/// <summary>
		/// Converts lazily, wrapping the inner element each time Current is read.
		/// </summary>
		public Proxy Current {
			get
			{
				return (Proxy) WrapHelper(this.m_Enumerator.Current);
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
			// Drops the inner enumerator only; nothing is called on it.
			this.m_Enumerator = null;
		}
	}
}
