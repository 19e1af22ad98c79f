namespace nsoftware.SecurePDF {
using System;
using System.ComponentModel;

  using PdfSigning2;

  /// <summary>
  /// Postion and page information of form-field element.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  	public class PDFPagePosition : System.ICloneable, System.IDisposable, IDescribable
	{
		private Coordinates obj;

	  /// <summary>
	  /// Creates a new PDFPagePosition instance.
	  /// </summary>
	  public PDFPagePosition()
	  {
		obj = new Coordinates();
	  }

	  internal PDFPagePosition(Coordinates obj)
	  {
		this.obj = obj;
	  }

	  internal Coordinates Unwrap() 
	  {
		return obj;
	  }

		/// <summary>
			/// The index of the page to add the element.
			///
			///	<para> The first page is page 0. </para>
		/// </summary>
		[DefaultValue(0)]
		public int PageIndex
		{
			
				get 
				{
					try 
					{
						// This is a zero-based page index, so 0 means the first page. Engine
						// errors are rethrown as SecurePDFException.
						return obj.GetLayer();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		/// <summary>
			/// The x-coordinate of the element on the page.
			///
			///	<para> In User Space the Y-coordinate is relative to bottom of the page, not top.</para>
		/// </summary>
		[DefaultValue("0")]
		public string X
		{
			
				get 
				{
					try 
					{
						return obj.GetXText();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		/// <summary>
			/// The y-coordinate of the element on the page.
			///
			///	<para> In User Space the Y-coordinate is relative to bottom of the page, not top.</para>
		/// </summary>
		[DefaultValue("0")]
		public string Y
		{
			
				get 
				{
					try 
					{
						// Y is measured from the bottom of the page, so larger values sit higher
						// on the page.
						return obj.GetYText();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		#region Disposable Impementation

		/// <summary>
		/// After Dispose, obj is null, so properties and Clone throw NullReferenceException.
		/// </summary>
		public void Dispose()
		{
	      // Dispose of managed objects
		  if (obj != null && obj is IDisposable)
		    ((IDisposable)obj).Dispose();

		  // Set member pieces to null
		  obj = null;
		}

		#endregion

		#region ICloneable Implementation

		public object Clone()
		{
		  // This is a deep copy of the coordinates, so the clone is independent of this object.
		  return new PDFPagePosition((Coordinates)obj.Clone());
		}

		#endregion

		#region IDescribable Implementation

		[EditorBrowsable(EditorBrowsableState.Never)]
		public String[] GetDescriptiveProps()
		{
		  // If the inner object does not describe itself, this returns an empty array rather than
		  // null.
		  if (obj is IDescribable)
		    return ((IDescribable)obj).GetDescriptiveProps();
		  return new String[0];
		}

    [EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize()
		{
		  return obj is IDescribable && ((IDescribable)obj).GetShouldSerialize();
		}

		#endregion

	}
}
