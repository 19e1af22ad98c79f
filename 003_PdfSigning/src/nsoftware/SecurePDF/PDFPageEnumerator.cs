namespace nsoftware.SecurePDF {
using System;
using System.Collections.Generic;
using System.Collections;

  ///<summary>
  ///Represents an enumerator over a PDFPageList collection.
  ///</summary>
  public class PDFPageEnumerator : IEnumerator<PDFPage>
  {

    private IEnumerator m_Enumerator;
    private PdfSigning2.ObjectConverter Wrap;

    internal PDFPageEnumerator(IEnumerator enumerator, PdfSigning2.ObjectConverter wrap)
    {
      this.m_Enumerator = enumerator;
      this.Wrap = wrap;
    }

    /// <summary>
    /// Nulls are returned as null and are never passed to the converter.
    /// </summary>
    protected Object WrapHelper(Object o)
    {
      if (o == null)
        return null;
      return this.Wrap(o);
    }
    /// <summary>
    /// <para>Gets the current element from the collection. </para>
    /// <para>Gets the current PDFPage element in the PDFPageList.</para>
    /// </summary>
    public PDFPage Current
    {
      // The cast throws InvalidCastException if the converter yields a non-PDFPage.
      get { return (PDFPage)WrapHelper(this.m_Enumerator.Current); }
    }

    object IEnumerator.Current
    {
      get { return WrapHelper(this.m_Enumerator.Current); }
    }

    /// <summary>
    /// <para>Advances the enumerator to the next element of the collection. </para>
    /// <para>Advances the enumerator to the next element in the PDFPageList.</para>
    /// </summary>
    public bool MoveNext()
    {
      return m_Enumerator.MoveNext();
    }

    /// <summary>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the collection. </para>
    /// <para>Sets the enumerator to its initial position, which is before the first element in the PDFPageList.</para>
    /// </summary>
    public void Reset()
    {
      m_Enumerator.Reset();
    }

    public void Dispose()
    {
      // After Dispose, further calls throw NullReferenceException. The inner enumerator is not
      // disposed.
      m_Enumerator = null;
    }
  }
}
