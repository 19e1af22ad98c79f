using System;
using System.ComponentModel;
using System.IO;

using PdfSigning2;
using App.CertificateStorage;




namespace nsoftware.SecurePDF {
	/// <summary>
	/// Wraps a SignatureFieldInfo whose accessors carry other names than these properties; for
	/// example, Description is stored as Reason and Size is read from Flags. Check the backing
	/// accessor before changing a property. Every accessor turns an EngineException into a
	/// SecurePDFException, and other exceptions pass through unchanged.
	/// </summary>
	[TypeConverter (typeof(ExpandableObjectConverter))]
	public class PDFAttachment :
	System.ICloneable,
	System.IDisposable,
	PdfSigning2.IDescribable
	{
		private PdfSigning2.SignatureFieldInfo obj;

		///<summary>Creates a new PDFAttachment object with default settings.</summary>
		public PDFAttachment()
		{
			this.obj = new PdfSigning2.SignatureFieldInfo();
		}

		///<summary>Creates a new PDFAttachment object with the specified input file.</summary>
		///<remarks><para>An attachment can be specified when embedding a new attachment into a PDF document file.</para><para>This constructor defines an attachment with the specified filename, inheriting the filename for the attachment name.</para></remarks>
		public PDFAttachment(string fileName)
		{
			// The file name is handed to the inner object only; per the remarks, the attachment
			// name is taken from it.
			this.obj = new PdfSigning2.SignatureFieldInfo(fileName);
		}

		///<summary>Creates a new PDFAttachment object with the specified input file and description.</summary>
		///<remarks><para>An attachment can be specified when embedding a new attachment into a PDF document file. </para><para>This constructor defines an attachment with the specified filename and description, inheriting the filename for the attachment name.</para></remarks>
		public PDFAttachment(string fileName, string description)
		{
			this.obj = new PdfSigning2.SignatureFieldInfo(fileName, description);
		}

		///<summary>Creates a new PDFAttachment object with the given data, name, and description.</summary>
		///<remarks><para>An attachment can be specified when embedding a new attachment into a PDF document file.</para><para>This constructor defines an existing attachment to embed with the specified name and description.</para></remarks>
		public PDFAttachment(byte[] data, string name, string description)
		{
			// The array is copied, so later writes by the caller do not alter the attachment; a
			// null array stays null.
			this.obj = new PdfSigning2.SignatureFieldInfo((data == null ? null : (byte[]) data.Clone()), name, description);
		}

		///<summary>Creates a new PDFAttachment object with the given data, name, and description.</summary>
		///<remarks><para>An attachment can be specified when embedding a new attachment into a PDF document file.</para><para>This constructor defines an existing attachment to embed with the specified name and description. </para></remarks>
		public PDFAttachment(Stream inputStream, string name, string description)
		{
			// The stream is adapted through StreamAdapter and is neither read nor copied in this
			// constructor.
			this.obj = new PdfSigning2.SignatureFieldInfo(StreamAdapter.FromStream(inputStream), name, description);
		}

		internal PdfSigning2.SignatureFieldInfo Unwrap()
		{
			return this.obj;
		}

		/// <summary>
		/// Shares the given object instead of copying it, so list entries read through this wrapper
		/// change the stored item.
		/// </summary>
		internal PDFAttachment(PdfSigning2.SignatureFieldInfo obj)
		{
			this.obj = obj;
		}

		/// <summary>The content type of the embedded attachment.</summary>
		///<remarks><para>This property returns the Content-type of the embedded attachment, as specified by the creator of the PDF document.</para><para>When embedding an attachment, set the ContentType property to specify that attachment's type. As part of the embedding process, the ContentType field is specified in the corresponding EmbeddedFile dictionary of the PDF document file.</para></remarks>
		[DefaultValue("")]
		public string ContentType
		{
			get
			{
				try
				{
					// ContentType is stored through the Location accessors of the inner object.
					return obj.GetLocation();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetLocation(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The creation date of the embedded attachment.</summary>
		///<remarks><para>This property returns the creation date of the embedded attachment.</para><para>When embedding an attachment, the creator can optionally set this property. </para><para>The Creation Date of the attachment is specified in the corresponding EmbeddedFile dictionary of the PDF document file.</para><para>The DER-Encoded date is of the following general form: D:YYYYMMDDHHmmSSOHH'mm'</para><para>Where:</para><para>YYYY is the year</para><para>MM, DD, HH, mm, and SS are the month (01-12), day (01-31), hour (00-23), minute (00-59), and second (00-59), respectively.</para><para>O is the relationship of local time between GMT (+, -, or Z), where Z indicates the local time is GMT. If local time is later than GMT, a plus (+) sign is used; otherwise a minus sign is used. (Dates stored prior to PDF version 1.5 always used the Z value, because it was not possible to store offset information.)</para><para>HH' is the absolute value of the offset from GMT in hours</para><para>mm' is the offset from GMT in minutes.</para></remarks>
		[DefaultValue("")]
		public string CreationDate
		{
			get
			{
				try
				{
					// The date string is passed through as given; this code makes no check of the
					// D: form.
					return obj.GetTimestamp();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetTimestamp(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The full data of the embedded attachment, as bytes.</summary>
		///<remarks><para>This property returns the full data of the embedded attachment, as bytes.</para><para>As with Attachment.Data, changes to attachments are made by removing them and adding them back with the new settings.</para></remarks>
		public byte[] DataB
		{
			get
			{
				try
				{
					// The getter returns the inner object's array as it is, while the setter below
					// copies the caller's array.
					return obj.GetData();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					// The copy keeps the caller's later writes to value from reaching the stored
					// data; null stays null.
					obj.SetData((value == null ? null : (byte[]) value.Clone()));
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>The full data of the embedded attachment.</summary>
		///<remarks><para>This property returns the full data of the embedded attachment.</para><para>When embedding an attachment, set the Data property to specify the contents of that attachment.</para><para>The data to be embedded can be specified by one of the following methods:</para><para>1. Use the PDFAttachment constructors or the Filename property to embed a file from disk.</para><para>2. Use Data to pass the attachment data in a string / byte array.</para><para>3. Use SetData to pass an attachment chunk as a byte array.</para><para>4. Use the Stream property to pass an attachment stream. When an attachment is embedded as a stream, the EmbeddedFile dictionary of the PDF file passes the stream as a reference to stream field. The user of the PDF file may then access the attachment as a stream.</para><para>The corresponding EmbeddedFile must contain a valid stream reference for each embedded attachment. Specifying the attachment using a stream (method 4) will also set this internal stream reference to the embedded attachment. However, if using any other method (1-3 above) for embedding the attachment, use the Stream property to specify the attachment stream as well.</para><para>Also, to embed the attachment as a stream, the Data property should be left as an empty string / byte array.</para><para>The embedded encoding of the attachment, if string data, will automatically a match the encoding of the embedding PDF document, which is UTF-16.</para><para>The byte order of multibyte character strings, such as UTF-16 or non-ASCII portions of UTF-8, is defined by Endianness / BinaryEncoding.</para></remarks>
		public string Data
		{
			get
			{
				try
				{
					// Data and DataB read and write the same store. Text is decoded and encoded
					// with the inner object's current encoding, so a string reads back the same
					// only while that encoding stays unchanged.
					return TextCodec.Decode(obj.GetData(), obj.GetEncoding());
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					// The encoding is read at the moment of setting; a later change of encoding
					// does not re-encode bytes already stored.
					obj.SetData(TextCodec.Encode(value, obj.GetEncoding()));
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>Sets the attachment data from a byte[].</summary>
		///<remarks><para>This method sets the attachment data starting from the offset parameter and continuing for length bytes from the given data.</para><para>This method can be used to provide other input options when embedding an attachment.</para></remarks>
		public void SetData(byte[] data, int offset, int length)
		{
			try
			{
				// Unlike the DataB setter, the array is handed on here without a copy. Per the
				// remarks, offset 4 and length 10 select data[4] through data[13].
				obj.SetData(data, offset, length);
			}
			catch (PdfSigning2.EngineException ex)
			{
				throw new SecurePDFException(ex);
			}
		}

		/// <summary>A text description of the embedded attachment.</summary>
		///<remarks><para>This property specifies a description of an embedded attachment.</para><para>When embedding an attachment, the creator can optionally set this property. If set, this property specifies a text string containing the description of the attachment.</para></remarks>
		[DefaultValue("")]
		public string Description
		{
			get
			{
				try
				{
					// Description is stored through the Reason accessors of the inner object.
					return obj.GetReason();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetReason(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The name of the file that should be embedded.</summary>
		///<remarks><para>This property specifies the name of the file that should be embedded.</para><para>If this property is set, the contents of the specified file will be embedded as an attachment.</para></remarks>
		[DefaultValue("")]
		public string FileName
		{
			get
			{
				try
				{
					// Per the remarks, a set file name makes that file's contents the embedded
					// data.
					return obj.GetFileName();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetFileName(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		///<summary>The input stream for an embedded attachment.</summary>
		///<remarks><para>This property specifies the embedded attachment, as a stream.</para><para>The data to be embedded can be specified by one of the following methods:</para><para>1. Use the PDFAttachment constructors or the Filename property to embed a file from disk.</para><para>2. Use Data to pass the attachment data in a string / byte array.</para><para>3. Use SetData to pass an attachment chunk as a byte array.</para><para>4. Use the Stream property to pass an attachment stream. When an attachment is embedded as a stream, the EmbeddedFile dictionary of the PDF file passes the stream as a reference to stream field. The user of the PDF file may then access the attachment as a stream.</para><para>The corresponding EmbeddedFile must contain a valid stream reference for each embedded attachment. Specifying the attachment using a stream (method 4) will also set this internal stream reference to the embedded attachment. However, if using any other method (1-3 above) for embedding the attachment, use the Stream property to specify the attachment stream as well.</para><para>Also, to embed the attachment as a stream, the Data property should be left as an empty string / byte array.</para></remarks>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Stream InputStream
		{
			// Kept out of designer serialization and the property grid, so designers neither write
			// this stream out nor show it. It is stored through the Certificate accessors and
			// adapted by StreamAdapter in both directions.
			get
			{
				try
				{
					return StreamAdapter.ToStream(obj.GetCertificate());
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetCertificate(StreamAdapter.FromStream(value));
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The modification date of the embedded attachment.</summary>
		///<remarks><para>This property returns the modification date of the embedded attachment.</para><para>When embedding an attachment, the creator can optionally set this property. The Modification Date of the attachment is specified in the corresponding EmbeddedFile dictionary of the PDF document file.</para><para>The DER-Encoded date is of the following general form: D:YYYYMMDDHHmmSSOHH'mm'</para><para>Where:</para><para>YYYY is the year</para><para>MM, DD, HH, mm, and SS are the month (01-12), day (01-31), hour (00-23), minute (00-59), and second (00-59), respectively.</para><para>O is the relationship of local time between GMT (+, -, or Z), where Z indicates the local time is GMT. If local time is later than GMT, a plus (+) sign is used; otherwise a minus sign is used. (Dates stored prior to PDF version 1.5 always used the Z value, because it was not possible to store offset information.)</para><para>HH' is the absolute value of the offset from GMT in hours</para><para>mm' is the offset from GMT in minutes.</para></remarks>
		[DefaultValue("")]
		public string ModificationDate
		{
			get
			{
				try
				{
					// ModificationDate is stored through the SigningTime accessors and, like
					// CreationDate, is passed through unchecked.
					return obj.GetSigningTime();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetSigningTime(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The name of the embedded attachment.</summary>
		///<remarks><para>This property specifies the name of the embedded attachment.</para><para>When embedding an attachment, the name of the attachment is specified in the corresponding EmbeddedFile dictionary of the PDF document file.</para><para>If this property is left empty, the attachment filename will be used as a name of the attachment, stripping out any extraneous information of the file's path.</para></remarks>
		[DefaultValue("")]
		public string Name
		{
			get
			{
				try
				{
					// Name is stored through the SignerName accessors. Per the remarks, an empty
					// name falls back to the file name without its path.
					return obj.GetSignerName();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetSignerName(value);
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The output stream for a retrieved attachment.</summary>
		///<remarks><para>This property is set in retrieving an attachment to specify an output stream where to store the attachment.</para><para>Retrieving attachments depends on the type of attachment embedded:</para><para>Type A Attachment: A simple embedded file is stored within the PDF document. The client may use this interface to save the file to disk. Use Filename to specify the destination file.</para><para>Type B Attachment: A stream is presented as an internal reference to an file on the disk. Retrieve this file by accessing the attachment's stream. Use InputStream to specify an input stream to save from.</para><para>If Alternate Presentations are in use with a PDF document, and an option of presentations was chosen for initial document display, for example, using the AlternatePresentations class, the alternate presenation's file may also be retrieved using File Attachments. </para><para>To verify which attachment represents the chosen presentation, check the Presentation property of the Attachment. If it is equal to true, the attachment is the chosen presentation.</para></remarks>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Stream OutputStream
		{
			// Hidden from designers like InputStream. It is stored through the IssuerCertificate
			// accessors and adapted by StreamAdapter in both directions.
			get
			{
				try
				{
					return StreamAdapter.ToStream(obj.GetIssuerCertificate());
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}

			set
			{
				try
				{
					obj.SetIssuerCertificate(StreamAdapter.FromStream(value));
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}

		/// <summary>The size of the embedded attachment.</summary>
		///<remarks><para>This property returns the size of the embedded attachment. </para><para>The Size of the attachment is specified in the corresponding EmbeddedFile dictionary of the PDF document file.</para></remarks>
		[DefaultValue(0)]
		public long Size
		{
			// There is no setter, so Size can only be read; its value comes from the Flags
			// accessor.
			get
			{
				try
				{
					return obj.GetFlags();
				}
				catch (PdfSigning2.EngineException ex)
				{
					throw new SecurePDFException(ex);
				}
			}
		}





		public void Dispose()
		{
			// Once obj is null, any later property access or Clone throws NullReferenceException
			// rather than SecurePDFException.
			if (this.obj != null && this.obj is System.IDisposable)
				((System.IDisposable) this.obj).Dispose();
			this.obj = null;
		}

		public object Clone()
		{
			// Clones the inner object, so the copy and this attachment change independently.
			return new PDFAttachment((PdfSigning2.SignatureFieldInfo) obj.Clone());
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public string[] GetDescriptiveProps()
		{
			// Returns an empty array when the inner object does not describe itself.
			if (this.obj is PdfSigning2.IDescribable)
				return ((PdfSigning2.IDescribable)this.obj).GetDescriptiveProps();
			else
				return new string[0];
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool GetShouldSerialize()
		{
			// Reports false when the inner object does not describe itself, so nothing is
			// serialized for it.
			return this.obj is PdfSigning2.IDescribable && ((PdfSigning2.IDescribable)this.obj).GetShouldSerialize();
		}
	}
}
