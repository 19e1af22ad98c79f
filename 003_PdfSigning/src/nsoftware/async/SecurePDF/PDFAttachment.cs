using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using PdfSigning;
using App.Core;
using System.IO;
using System.Security;
using System.Runtime.CompilerServices;
using nsoftware.async.SecurePDF;

/// <summary>
///  The PDFAttachment type.
/// </summary>
namespace nsoftware.async.SecurePDF {
  #region PDFAttachment

  /// <summary>
  /// Wraps a SignatureOptions object that describes one embedded file. Every accessor turns a
  /// PdfSigning.PdfException into a SecurePDFException.
  /// </summary>
  public class PDFAttachment  : System.ICloneable, System.IDisposable, PdfSigning.IDescriptive {
    private PdfSigning.SignatureOptions obj;

    public PDFAttachment() {
      this.obj = new PdfSigning.SignatureOptions();
    }
    public PDFAttachment(string fileName) {
      this.obj = new PdfSigning.SignatureOptions(fileName);
    }
    public PDFAttachment(string fileName, string description) {
      this.obj = new PdfSigning.SignatureOptions(fileName, description);
    }
    public PDFAttachment(byte[] data, string name, string description) {
      // The caller's array is cloned, so later edits to it do not change the attachment. A null
      // array is passed on as null.
      this.obj = new PdfSigning.SignatureOptions(data != null ? (byte[]) data.Clone() : null, name, description);
    }
    public PDFAttachment(System.IO.Stream inputStream, string name, string description) {
      // The stream goes through ByteStream.FromStream; this constructor makes no copy of its own.
      this.obj = new PdfSigning.SignatureOptions(App.Core.ByteStream.FromStream(inputStream), name, description);
    }
    /// <summary>
    /// Adopts the given options object without copying it.
    /// </summary>
    internal PDFAttachment(PdfSigning.SignatureOptions obj) {
      this.obj = obj;
    }
    internal PdfSigning.SignatureOptions Unwrap() {
      return this.obj;
    }
    #region Properties

    
    
    
    
    /// <summary>
    /// Filter for the PDF attachment.
    /// </summary>
    /// <remarks>
    /// Filter is normally used to specify how the <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.OutputData">OutputData</a> is decoded or encoded.
    /// 
    /// When reading a PDF file, the value of this property shows which filter (or none) was used to encode the attachment data.
    /// 
    /// When creating a new attachment, you should set this property to the name of the filter your application uses to encode the file before passing it to the control. The following are valid values:
    /// 
    /// <blockquote><b>Note:</b> If your application provides <a href="secpdf_ctl_pdfattachment.html#InputData">InputData</a>, always set <b>ModificationDate</b> and <b>CreationDate</b> so that they correspond to the encoded data.</blockquote> 
    /// 
    /// <table>
    /// <tr><th align="left">Value</th><th align="left">Meaning</th></tr>
    /// <tr><td valign="top">"FlateDecode"</td><td>The file was encoded with the zip algorith.</td></tr>
    /// <tr><td valign="top">"ASCIIHexDecode"</td><td>The file was encoded to plain (7-bit) ASCII, with a two-character hexidecimal code for each 8-bit byte in the file. This filter is sometimes used instead of the "ASCII85Decode" filter on platforms that don't support a large enough character set.</td></tr>
    /// <tr><td valign="top">"ASCII85Decode"</td><td>The file was encoded to plain (7-bit) ASCII, with every four bytes of binary data in the original file encoded into five bytes of ASCII printing characters. This encoding method is more efficient than that of their "ASCIIHexDecode", only expanding the file by about 25% instead of 100%.</td></tr>
    /// <tr><td valign="top">"LZWDecode"</td><td>The file was encoded with the LZW algorithm.</td></tr>
    /// <tr><td valign="top">"RunLengthDecode"</td><td>The file content format uses a simple byte-oriented encoding scheme that provides a compact representation of strings containing repeated characters.</td></tr>
    /// <tr><td valign="top">"CCITTFaxDecode"</td><td>The file content is in CCITT group 3 or 4 compressed format.</td></tr>
    /// </table>
    /// 
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string ContentType  {
      get {
	try {
					return obj.GetContactInfo();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetContactInfo(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// Creation date for the file attached to the PDF file.
    /// </summary>
    /// <remarks>
    /// This property is used to assign a creation date to the attached file.
    /// 
    /// If you provide your own attachment data, be sure to set this property to a date that correponds to the custom data you create.
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string CreationDate  {
      get {
	try {
					return obj.GetSubjectName();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetSubjectName(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// Attachment data in byte array format.
    /// </summary>
    /// <remarks>
    /// This property can be used to read the attachment data contained in a PDF file.
    /// 
    /// This property can also be used to create PDFAttachment objects from custom attchment data. Set this property with the data you wish to be added to the PDF file. Be sure to set <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.Name">Name</a>, <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.Description">Description</a>, and <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.ContentType">ContentType</a>. You should also set <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.ModificationDate">ModificationDate</a> and <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.CreationDate">CreationDate</a> to match the data.
    /// </remarks>
    public byte[] DataB {
      get {
	try {
					return obj.GetContentBytes();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					// The setter clones the array, so the caller keeps ownership of its buffer.
					// The getter returns whatever GetContentBytes yields, with no clone made here.
					obj.SetContentBytes(value != null ? (byte[]) value.Clone() : null);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    public string Data {
      get {
	try {
					// Converts using the page charset in both directions. Text that the charset
					// cannot represent will not round-trip, and changing the charset between a
					// write and a read changes the string returned.
					return App.Core.CertificateDecoder.BytesToString(obj.GetContentBytes(), obj.GetPageCharset());
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetContentBytes(App.Core.CertificateDecoder.StringToBytes(value, obj.GetPageCharset()));
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }
    /// <summary>
    /// The array is handed over without a clone in this code. Offset and length are checked only by
    /// SetContentRange.
    /// </summary>
    public void SetData(byte[] data, int offset, int length) {
      try {
	    obj.SetContentRange(data, offset, length);
	  }
	  catch(PdfSigning.PdfException e) {
        throw new SecurePDFException(e);
	  }
    }

    
    
    
    
    /// <summary>
    /// Description for the PDF attachment.
    /// </summary>
    /// <remarks>
    /// Description is normally used to give a PDF viewer a more descriptive identifier to show for the attached file.
    /// 
    /// When reading a PDF file, the value of this property shows an arbitrary string that is meant to display a description of the attached file.
    /// 
    /// When creating a new attachment, you should set this property to the any string you want to display as a descriptive identifier for the attachment, before passing it to the control.
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string Description  {
      get {
	try {
					return obj.GetOwnerPassword();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetOwnerPassword(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// Name for the file attachment.
    /// </summary>
    /// <remarks>
    /// This property is used to specify the name for the file when it is extracted from the attachment using <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.ReadFile">ReadFile</a>, and sent to <a href="secpdf_ctl_pdffile.html#PDFFile.OutputData">OutputData</a>.
    /// 
    /// When reading a PDF file, the value of this property shows the file name of the file. This can be used in conjunction with <b>ReadFile</b> to write the file to disk.
    /// 
    /// When creating a new attachment, you should set this property to the name of the file to embed in the PDF file, and setting <a href="secpdf_ctl_pdfattachment.html#PDFAttachment.InputData">InputData</a>.
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string FileName  {
      get {
	try {
					return obj.GetFilePath();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetFilePath(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    /// <summary>
    /// Hidden from the designer and its serialization, since a live stream cannot be persisted as a
    /// property value.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public System.IO.Stream InputStream {
      get {
	try {
					// Each read returns a stream built from the stored content by
					// ByteStream.ToStream.
					return App.Core.ByteStream.ToStream(obj.GetSigningCertificate());
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetSigningCertificate(App.Core.ByteStream.FromStream(value));
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// Modification date for the file attached to the PDF file.
    /// </summary>
    /// <remarks>
    /// This property is used to assign a modification date to the attached file.
    /// 
    /// If you provide your own attachment data, be sure to set this property to a date that correponds to the custom data you create.
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string ModificationDate  {
      get {
	try {
					return obj.GetIssuerName();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetIssuerName(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// This property is a key used to look up the list of files of the PDF file.
    /// </summary>
    /// <remarks>
    /// This property is used by the PDF file to look up the list of files associated with the document.
    /// Default Value: ""
    /// </remarks>
    [DefaultValue("")]
    public string Name  {
      get {
	try {
					return obj.GetDisplayName();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetDisplayName(value);
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    /// <summary>
    /// Same handling as InputStream: hidden from the designer and converted through ByteStream on
    /// each access.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public System.IO.Stream OutputStream {
      get {
	try {
					return App.Core.ByteStream.ToStream(obj.GetVerifyingCertificate());
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
      set {
	try {
					obj.SetVerifyingCertificate(App.Core.ByteStream.FromStream(value));
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }

    
    
    
    
    /// <summary>
    /// Size of attached file after expansion.
    /// </summary>
    /// <remarks>
    /// This property is a summary of the attached file's size.
    /// Default Value: 0
    /// </remarks>
    [DefaultValue(0)]
    public long Size  {
      // Read-only: there is no setter, so the size only comes from the inner object.
      get {
	try {
					return obj.GetModifiedTicks();
	}
	catch(PdfSigning.PdfException e) {
          throw new SecurePDFException(e);
        }
      }
    }


    #endregion

    #region Methods





    /// <summary>
    /// After Dispose, obj is null and later accessors fail with NullReferenceException.
    /// </summary>
    public void Dispose() {
      if ((this.obj != null) && (this.obj is System.IDisposable)) {
        ((System.IDisposable) this.obj).Dispose();
      }
      this.obj = null;
    }
    
    
    






    /// <summary>
    /// Clones the inner options, so the copy and the original change independently.
    /// </summary>
    public Object Clone() {
      return new PDFAttachment((PdfSigning.SignatureOptions) this.obj.Clone());
    }


    #region IDescriptive Implementation

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      // If the inner object is not IDescriptive, this returns an empty array rather than null.
      if (obj is PdfSigning.IDescriptive)
    	    return ((PdfSigning.IDescriptive)obj).GetDescriptiveProps();
      else
        return new string[0];
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public Boolean GetShouldSerialize() {
      if (obj is PdfSigning.IDescriptive)
        return ((PdfSigning.IDescriptive)obj).GetShouldSerialize();
      else
        return false;
    }

    #endregion

    #endregion
  }
  #endregion
  #region PDFAttachmentList

  /// <summary>
  /// Typed view over raw SignatureOptions items. It follows the same wrap, unwrap and readOnly
  /// rules as FirewallList.
  /// </summary>
  public sealed class PDFAttachmentList : System.ICloneable, IList<PDFAttachment>, IList {
    private IList m_List;
	  private bool readOnly;

    /// <summary>
    /// The list is kept by reference, so edits are shared with the owner.
    /// </summary>
    internal PDFAttachmentList (IList list, bool readOnly) {
      m_List = list;
	    this.readOnly = readOnly;
    }
    public void Add (PDFAttachment value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }
    public bool Contains (PDFAttachment value) {
      return m_List.Contains(UnwrapHelper(value));
    }
    public int IndexOf (PDFAttachment value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }
    public void Insert (int index, PDFAttachment value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }
    public bool Remove (PDFAttachment value) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      // Contains is checked before Remove, because IList.Remove gives no result. An absent item
      // returns false.
      bool exists = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return exists;
    }
    /// <summary>
    /// Copying stops silently when the target array is full.
    /// </summary>
    public void CopyTo (PDFAttachment[] array, int index) {
      System.Collections.IEnumerator e = GetEnumerator();
      while (e.MoveNext() && (index<array.Length)) array.SetValue(WrapHelper(e.Current), index++);
    } 
    public IEnumerator<PDFAttachment> GetEnumerator() {
	    return new PDFAttachmentEnumerator(m_List.GetEnumerator(), new PdfSigning.ObjectTransform(Wrap));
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
    
    public void CopyTo (System.Array array, int index) {
      System.Collections.IEnumerator e = m_List.GetEnumerator();
      while (e.MoveNext() && (index<array.Length)) array.SetValue(WrapHelper(e.Current), index++);
    } 
    static object Wrap (object o) {
      // Wrapped items pass through unchanged. Any type other than PDFAttachment or
      // SignatureOptions throws InvalidCastException.
      return (o is PDFAttachment) ? o : new PDFAttachment((PdfSigning.SignatureOptions) o);
    }
    static object Unwrap (object o) {
      return (o is PdfSigning.SignatureOptions) ? o : ((PDFAttachment) o).Unwrap();
    }
    object WrapHelper (Object o) {
	    // Null entries stay null in both directions.
	    if (o != null) return PDFAttachmentList.Wrap(o);
	    return null;
    }
    object UnwrapHelper (Object o) {
	    if (o != null) return PDFAttachmentList.Unwrap(o);
	    return null;
    }

    public int Count {get {return (m_List.Count);}}

    int ICollection<PDFAttachment>.Count {get {return (this.Count);}}
    int System.Collections.ICollection.Count {get {return (this.Count);}}

    public bool IsSynchronized {get {return (m_List.IsSynchronized);}}
    public object SyncRoot {get {return (m_List.SyncRoot);}}

    /// <summary>
    /// Adds clones, so no options object is shared between the two lists. A read-only target throws
    /// on the first item.
    /// </summary>
    public void AddRange (PDFAttachmentList coll) {
      foreach (PDFAttachment item in coll) {
	    this.Add( (PDFAttachment) item.Clone());
	  }
    }
    public void Clear() {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.Clear();
    }
    void ICollection<PDFAttachment>.Clear() {this.Clear();}
    void IList.Clear() {this.Clear();}

    public bool IsFixedSize {get {return (m_List.IsFixedSize);}}
    public bool IsReadOnly {get {return (this.readOnly);}}

    bool IList.IsReadOnly {get {return (this.IsReadOnly);}}
    bool ICollection<PDFAttachment>.IsReadOnly {get {return (this.IsReadOnly);}}

    public void RemoveAt (int index) {
	    if (this.readOnly) throw new System.NotSupportedException ("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }
    void IList<PDFAttachment>.RemoveAt (int index) {this.RemoveAt(index);}
    void IList.RemoveAt (int index){this.RemoveAt(index);}

    public PDFAttachment this[int index] {
      // Each read creates a fresh wrapper over the same options object, so reference equality
      // between reads does not hold.
      get {return (PDFAttachment)WrapHelper(m_List[index]);}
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

    /// <summary>
    /// Deep copy that keeps the readOnly flag.
    /// </summary>
    public Object Clone() {
      App.Core.ObjectList innerList = new App.Core.ObjectList();
      for (int i = 0; i < Count; i++) {
	      innerList.Add(UnwrapHelper(this[i].Clone()));
      }
      return new PDFAttachmentList((IList) innerList, readOnly);
    }

    #endregion
  }
  #endregion
  #region PDFAttachmentEnumerator

  public class PDFAttachmentEnumerator : IEnumerator<PDFAttachment> {
    private IEnumerator m_Enumerator;
    private PdfSigning.ObjectTransform Wrap;

    internal PDFAttachmentEnumerator(IEnumerator enumerator, PdfSigning.ObjectTransform wrap) {
	    m_Enumerator = enumerator;
	    Wrap = wrap;
    }
    protected object WrapHelper(Object o) {
	    if (o != null) return Wrap(o);
	    return null;
    }

    public PDFAttachment Current {get {return (PDFAttachment)WrapHelper(m_Enumerator.Current);}}

    object IEnumerator.Current {get {return WrapHelper(m_Enumerator.Current);}}

    public bool MoveNext() {return m_Enumerator.MoveNext();}
    public void Reset() {m_Enumerator.Reset();}
    /// <summary>
    /// Only releases the inner enumerator. The enumerator cannot be used after this.
    /// </summary>
    public void Dispose() {m_Enumerator = null;}
  }
  #endregion
}
