/*
 * Exposes firewall connection settings (auto-detect flag, firewall type, host, port, user and
 * password) as a public wrapper around a PdfSigning.FirewallSettings object, along with a typed
 * list and enumerator for collections of them. Every Firewall property forwards to a getter or
 * setter on the wrapped object and rethrows PdfSigning.PdfException as SecurePDFException.
 * FirewallList keeps unwrapped FirewallSettings objects in an inner IList: values are unwrapped on
 * the way in and wrapped in new Firewall instances on the way out. FirewallEnumerator applies the
 * same wrapping while iterating. A read-only flag, fixed at construction, makes every mutating
 * list call throw NotSupportedException.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using PdfSigning;
using App.Core;
using System.Security;
using System.Runtime.CompilerServices;
using nsoftware.async.SecurePDF;

/// <summary>
///  The Firewall type.
/// </summary>
namespace nsoftware.async.SecurePDF {
  #region Firewall

  /// <summary>
  /// Nothing is cached here, so each read returns the wrapped settings object's current state.
  /// </summary>
  public class Firewall  : System.ICloneable, System.IDisposable, PdfSigning.IDescriptive {
    private PdfSigning.FirewallSettings obj;

    public Firewall() {
      this.obj = new PdfSigning.FirewallSettings();
    }
    /// <summary>
    /// The given object is stored, not copied, so a Firewall handed out by FirewallList edits the
    /// very object held in that list.
    /// </summary>
    internal Firewall(PdfSigning.FirewallSettings obj) {
      this.obj = obj;
    }
    /// <summary>
    /// Returns the same reference, which FirewallList stores and compares in place of the wrapper.
    /// </summary>
    internal PdfSigning.FirewallSettings Unwrap() {
      return this.obj;
    }
    #region Properties

    
    
    
    
    [DefaultValue(false)]
    public bool AutoDetect  {
      get {
	try {
					return obj.GetAutoDetect();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetAutoDetect(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    [DefaultValue(FirewallTypes.fwNone)]
    public FirewallTypes FirewallType  {
      get {
	try {
					// The cast does no range check, so an integer without a named FirewallTypes
					// member comes back as an unnamed enum value.
					return (FirewallTypes)obj.GetFirewallType();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFirewallType((int)value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    [DefaultValue("")]
    public string Host  {
      get {
	try {
					return obj.GetFirewallHost();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFirewallHost(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    [DefaultValue("")]
    public string Password  {
      get {
	try {
					return obj.GetFirewallPassword();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFirewallPassword(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// This property contains the port of the firewall to connect to.
    /// </summary>
    /// <remarks>
    /// Default Value: 0
    /// </remarks>
    [DefaultValue(0)]
    public int Port  {
      get {
	try {
					return obj.GetFirewallPort();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFirewallPort(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    [DefaultValue("")]
    public string User  {
      get {
	try {
					return obj.GetFirewallUser();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFirewallUser(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }


    #endregion

    #region Methods






      /// <summary>
      /// The inner object is disposed only if it implements IDisposable. obj is nulled either way,
      /// so a second Dispose call does nothing.
      /// </summary>
      public void Dispose() {
        if ((this.obj != null) && (this.obj is System.IDisposable)) {
          ((System.IDisposable) this.obj).Dispose();
        }
        this.obj = null;
      }
      /// <summary>
      /// The copy wraps whatever FirewallSettings.Clone returns, so how independent the copy is
      /// depends on that method.
      /// </summary>
      public Object Clone() {
        return new Firewall((PdfSigning.FirewallSettings) this.obj.Clone());
      }


      #region IDescriptive Implementation

      [EditorBrowsable(EditorBrowsableState.Never)]
      public string[] GetDescriptiveProps() {
        // Returns an empty array when the inner object does not implement IDescriptive.
        if (obj is PdfSigning.IDescriptive)
    	      return ((PdfSigning.IDescriptive)obj).GetDescriptiveProps();
        else
          return new string[0];
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      public Boolean GetShouldSerialize() {
        // Reports false when the inner object cannot describe itself.
        if (obj is PdfSigning.IDescriptive)
          return ((PdfSigning.IDescriptive)obj).GetShouldSerialize();
        else
          return false;
      }

      #endregion

      #endregion
  }
  #endregion
  #region FirewallList

  public sealed class FirewallList : System.ICloneable, IList<Firewall>, IList {
    /// <summary>
    /// Holds unwrapped FirewallSettings objects, or nulls, never Firewall wrappers.
    /// </summary>
    private IList m_List;
	  private bool readOnly;

    /// <summary>
    /// The list is kept by reference, so changes made here appear in the caller's list and the
    /// other way round.
    /// </summary>
    internal FirewallList (IList list, bool readOnly) {
      m_List = list;
	    this.readOnly = readOnly;
    }
    public void Add (Firewall value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }
    public bool Contains (Firewall value) {
      // The comparison uses the unwrapped object, so a Firewall read from this list's indexer is
      // still found, even though the indexer builds a new wrapper on every read.
      return m_List.Contains(UnwrapHelper(value));
    }
    public int IndexOf (Firewall value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
    public void Insert (int index, Firewall value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }
    public bool Remove (Firewall value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      // Presence is checked first because IList.Remove returns nothing. Removing an absent item
      // leaves the list unchanged and returns false.
      bool exists = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return exists;
    }
    public void CopyTo (Firewall[] array, int index) {
      // Copying stops once index reaches array.Length. For example, with 5 items, an array of
      // length 4 and index 2, only items 0 and 1 are copied, into slots 2 and 3.
      System.Collections.IEnumerator e = GetEnumerator();
      while (e.MoveNext() && (index<array.Length)) array.SetValue(WrapHelper(e.Current), index++);
    } 
    public IEnumerator<Firewall> GetEnumerator() {
	    // Wrap is passed as a delegate, so each item is turned into a Firewall only when Current
	    // is read.
	    return new FirewallEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }
    #region "IList Implementation"
    public int Add (Object value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
    }
    public bool Contains (Object value) {
      return m_List.Contains(UnwrapHelper(value));
    }
    public int IndexOf (Object value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
    public void Insert (int index, Object value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }
    object System.Collections.IList.this[int index] {
      get {return WrapHelper(m_List[index]);}
      set {
	      if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }
    public void Remove (Object value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Remove (UnwrapHelper (value));
    }
    
    /// <summary>
    /// Iterates the raw inner list and wraps each entry itself, with the same length cut-off as the
    /// typed CopyTo.
    /// </summary>
    public void CopyTo (System.Array array, int index) {
      System.Collections.IEnumerator e = m_List.GetEnumerator();
      while (e.MoveNext() && (index<array.Length)) array.SetValue(WrapHelper(e.Current), index++);
    } 
    static object Wrap (object o) {
      // A Firewall passes through unchanged. Any other non-null object is cast to
      // FirewallSettings, so an object of another type throws InvalidCastException.
      return (o is Firewall) ? o : new Firewall((PdfSigning.FirewallSettings) o);
    }
    static object Unwrap (object o) {
      // The mirror of Wrap: FirewallSettings passes through, and a Firewall gives up its inner
      // object.
      return (o is PdfSigning.FirewallSettings) ? o : ((Firewall) o).Unwrap();
    }
    object WrapHelper (Object o) {
	    // Null is checked first so that null entries come back as null instead of failing in the
	    // cast.
	    if (o != null) return FirewallList.Wrap(o);
	    return null;
    }
    object UnwrapHelper (Object o) {
	    if (o != null) return FirewallList.Unwrap(o);
	    return null;
    }

    public int Count {get {return (m_List.Count);}}

    int ICollection<Firewall>.Count {get {return (this.Count);}}
    int System.Collections.ICollection.Count {get {return (this.Count);}}

    public bool IsSynchronized {get {return (m_List.IsSynchronized);}}
    public object SyncRoot {get {return (m_List.SyncRoot);}}

    /// <summary>
    /// Each item is cloned before it is added, so this list does not share settings objects with
    /// coll. On a read-only list, the first Add throws.
    /// </summary>
    public void AddRange (FirewallList coll) {
      foreach (Firewall item in coll) {
	    this.Add( (Firewall) item.Clone());
	  }
    }
    public void Clear() {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Clear();
    }
    void ICollection<Firewall>.Clear() {this.Clear();}
    void IList.Clear() {this.Clear();}

    public bool IsFixedSize {get {return (m_List.IsFixedSize);}}
    /// <summary>
    /// Reports only the flag given at construction, not the inner list's own read-only state.
    /// </summary>
    public bool IsReadOnly {get {return (this.readOnly);}}

    bool ICollection<Firewall>.IsReadOnly {get {return (this.IsReadOnly);}}
    bool IList.IsReadOnly {get {return (this.IsReadOnly);}}

    public void RemoveAt (int index) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }
    void IList<Firewall>.RemoveAt (int index) {this.RemoveAt(index);}
    void IList.RemoveAt (int index){this.RemoveAt(index);}

    public Firewall this[int index] {
      // Every read builds a new wrapper, so two reads of the same index are different Firewall
      // objects that share one FirewallSettings.
      get {return (Firewall)WrapHelper(m_List[index]);}
      set {
	      if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
	    return new PdfSigning.ConvertingEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
    }
 
    #endregion
    #region "ICloneable Implementation"

    public Object Clone() {
      // Builds a fresh ObjectList of cloned settings and keeps the read-only flag, so the copy can
      // be changed without touching this list's inner IList.
      App.Core.ObjectList innerList = new App.Core.ObjectList();
      for (int i = 0; i < Count; i++) {
	      innerList.Add(UnwrapHelper(this[i].Clone()));
      }
      return new FirewallList((IList) innerList, readOnly);
    }

    #endregion
  }
  #endregion
  #region FirewallEnumerator

  /// <summary>
  /// Wraps a raw enumerator over FirewallSettings and converts each element through the supplied
  /// transform when it is read.
  /// </summary>
  public class FirewallEnumerator : IEnumerator<Firewall> {
    private IEnumerator m_Enumerator;
    private PdfSigning.ObjectTransform Wrap;

    internal FirewallEnumerator(IEnumerator enumerator, PdfSigning.ObjectTransform wrap) {
	    m_Enumerator = enumerator;
	    Wrap = wrap;
    }
    protected object WrapHelper(Object o) {
	    // Null elements are returned as null without calling the transform.
	    if (o != null) return Wrap(o);
	    return null;
    }

    public Firewall Current {get {return (Firewall)WrapHelper(m_Enumerator.Current);}}

    object IEnumerator.Current {get {return WrapHelper(m_Enumerator.Current);}}

    public bool MoveNext() {return m_Enumerator.MoveNext();}
    public void Reset() {m_Enumerator.Reset();}
    /// <summary>
    /// Only drops the reference to the inner enumerator and does not dispose it.
    /// </summary>
    public void Dispose() {m_Enumerator = null;}
  }
  #endregion
}
