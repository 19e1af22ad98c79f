namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;

  ///<summary>
  ///Represents an enumerator over a PDFMediaList collection.
  ///</summary>
  public class PDFMediaEnumerator : IEnumerator<PDFMedia>
  {

    private IEnumerator m_Enumerator;
    private PdfSigning2.ObjectConverter Wrap;

    internal PDFMediaEnumerator(IEnumerator enumerator, PdfSigning2.ObjectConverter wrap)
    {
      this.m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    /// <summary>
    /// Null elements are returned as null and are never passed to the converter.
    /// </summary>
    protected Object WrapHelper(Object o)
    {
      if (o == null)
        return null;
      return this.Wrap(o);
    }
    /// <summary>
    /// <para>Gets the current element from the collection. </para>
    /// <para>Gets the current PDFMedia element in the PDFMediaList.</para>
    /// </summary>
    public PDFMedia Current
    {
      // The cast throws InvalidCastException if the converter returns something other than
      // PDFMedia.
      get { return (PDFMedia)WrapHelper(this.m_Enumerator.Current); }
    }

    object IEnumerator.Current
    {
      get { return WrapHelper(this.m_Enumerator.Current); }
    }

    /// <summary>
    /// <para>Advances the enumerator to the next element of the collection. </para>
    /// <para>Advances the enumerator to the next element in the PDFMediaList.</para>
    /// </summary>
    public bool MoveNext()
    {
      return m_Enumerator.MoveNext();
    }

    /// <summary>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the collection. </para>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the PDFMediaList.</para>
    /// </summary>
    public void Reset()
    {
      m_Enumerator.Reset();
    }

    public void Dispose()
    {
      // After Dispose, any further MoveNext, Current or Reset call throws NullReferenceException.
      // The underlying enumerator itself is not disposed.
      m_Enumerator = null;
    }
  }
}
