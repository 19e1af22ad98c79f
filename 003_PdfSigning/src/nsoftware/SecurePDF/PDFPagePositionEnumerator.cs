namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;

  ///<summary>
  ///Represents an enumerator over a PDFPagePositionList collection.
  ///</summary>
  public class PDFPagePositionEnumerator : IEnumerator<PDFPagePosition>
  {

    private IEnumerator m_Enumerator;
    private PdfSigning2.ObjectConverter Wrap;

    internal PDFPagePositionEnumerator(IEnumerator enumerator, PdfSigning2.ObjectConverter wrap)
    {
      this.m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    /// <summary>
    /// Null elements are returned as null and never reach the converter.
    /// </summary>
    protected Object WrapHelper(Object o)
    {
      if (o == null)
        return null;
      return this.Wrap(o);
    }
    /// <summary>
    /// <para>Gets the current element from the collection. </para>
    /// <para>Gets the current PDFPagePosition element in the PDFPagePositionList.</para>
    /// </summary>
    public PDFPagePosition Current
    {
      // The cast throws InvalidCastException if the converter returns anything other than
      // PDFPagePosition.
      get { return (PDFPagePosition)WrapHelper(this.m_Enumerator.Current); }
    }

    object IEnumerator.Current
    {
      get { return WrapHelper(this.m_Enumerator.Current); }
    }

    /// <summary>
    /// <para>Advances the enumerator to the next element of the collection. </para>
    /// <para>Advances the enumerator to the next element in the PDFPagePositionList.</para>
    /// </summary>
    public bool MoveNext()
    {
      return m_Enumerator.MoveNext();
    }

    /// <summary>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the collection. </para>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the PDFPagePositionList.</para>
    /// </summary>
    public void Reset()
    {
      m_Enumerator.Reset();
    }

    public void Dispose()
    {
      // After Dispose, further calls throw NullReferenceException. The inner enumerator is left
      // undisposed.
      m_Enumerator = null;
    }
  }
}
