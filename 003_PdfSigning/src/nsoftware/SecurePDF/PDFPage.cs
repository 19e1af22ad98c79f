namespace nsoftware.SecurePDF {
using System;
using System.ComponentModel;

  using PdfSigning2;

  /// <summary>
  /// The page for the embedded media.
  ///
  /// <para>The page of PDFPage will be only considered if the target object is Media type.</para>
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  	public class PDFPage : System.ICloneable, System.IDisposable, IDescribable
	{
		private PageGeometry obj;

	  /// <summary>
	  /// Creates a new PDFPage instance.
	  /// </summary>
	  public PDFPage()
	  {
		obj = new PageGeometry();
	  }

	  internal PDFPage(PageGeometry obj)
	  {
		this.obj = obj;
	  }

	  internal PageGeometry Unwrap() 
	  {
		return obj;
	  }

		/// <summary>
			/// The height of the rendered media.
			///
			///	<para> If it is Media type, its Page.Height will be returned in points ( 1/72 inch or 25.4/72 millimeters ).</para>
		/// </summary>
		[DefaultValue("0")]
		public string Height
		{
			
				get 
				{
					try 
					{
						// Engine errors are rethrown as SecurePDFException, so callers see one
						// exception type. Height is text, in points: 72 means one inch.
						return obj.GetHeightText();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		/// <summary>
			/// The rotation of the rendered media clockwise in degrees (0, 90, 180, 270).
			///
			///	<para> If it is Media type, its Page.Rotation will be returned in degrees.</para>
		/// </summary>
		[DefaultValue(0)]
		public int Rotate
		{
			
				get 
				{
					try 
					{
						// Engine errors are rethrown as SecurePDFException. The value is in
						// clockwise degrees.
						return obj.GetRotation();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		/// <summary>
			/// The width of the rendered media.
			///
			///	<para> If it is Media type, its Page.Width will be returned in points ( 1/72 inch or 25.4/72 millimeters ).</para>
		/// </summary>
		[DefaultValue("0")]
		public string Width
		{
			
				get 
				{
					try 
					{
						return obj.GetWidthText();
					} 
					catch (EngineException ex) 
					{
						throw new SecurePDFException(ex);
					}
				}
		}

		#region Disposable Impementation

		/// <summary>
		/// After Dispose, obj is null, so every property and Clone throws NullReferenceException.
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
		  // This is a deep copy of the geometry, so changing the clone never alters this page.
		  return new PDFPage((PageGeometry)obj.Clone());
		}

		#endregion

		#region IDescribable Implementation

		[EditorBrowsable(EditorBrowsableState.Never)]
		public String[] GetDescriptiveProps()
		{
		  // If the inner object does not describe itself, an empty list is returned rather than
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
