using System;
using System.IO;
using System.ComponentModel;
using PdfSigning2;
using App.CertificateStorage;
namespace nsoftware.SecurePDF {
///<summary>
/// Specify the data or image to embedded in the PDF.
///</summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public class PDFMedia : PdfSigning2.IDescribable, ICloneable, IDisposable {
  /// <summary>
  /// Holds the media content together with its stream settings; all members delegate to this
  /// object.
  /// </summary>
  private EmbeddedImage obj;

  public PDFMedia() {
    this.obj = new EmbeddedImage();
  }

  public PDFMedia(byte[] data) {
    // Copies the array so later changes by the caller to their buffer do not alter the stored
    // media; null is passed through.
    this.obj = new EmbeddedImage(data == null ? null : (byte[])data.Clone());
  }

  public PDFMedia(Stream inputStream) {
    // The stream is adapted but not copied, so the caller's stream must stay open and positioned
    // until the data is read.
    this.obj = new EmbeddedImage(StreamAdapter.FromStream(inputStream));
  }

  internal PDFMedia(EmbeddedImage obj) {
    this.obj = obj;
  }

  internal EmbeddedImage Unwrap() {
    return this.obj;
  }

  ///<summary>
  /// The content type of the media.
  ///</summary>
  ///<remarks>
  /// When passing raw media into the component, the MIME type may be specified here.If no MIME type is given, the component will derive the MIME type from the filename of the media.
  /// </remarks>
  [DefaultValue("")]
  public string ContentType {
    get {
      try {
        return this.obj.GetImageKind();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Allows the caller to manage the data represented by this PDFMedia instance as a byte array.
  ///</summary>
  ///<remarks>
  /// Uses byte data for managing the data in the form of bytes in this PDFMedia.
  /// </remarks>
  public byte[] DataB {
    get {
      try {
        // Returns whatever ReadData gives; unlike the setter, it does not copy, so the caller may
        // receive the engine's own buffer.
        return this.obj.ReadData();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        // Copies the incoming array so the caller can reuse their buffer afterwards.
        this.obj.WriteBytes(value == null ? null : (byte[])value.Clone());
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Allows the caller to manage the data represented by this PDFMedia instance.
  ///</summary>
  ///<remarks>
  /// Uses text string for managing the data in this PDFMedia.
  /// </remarks>
  public string Data {
    get {
      try {
        // The text is decoded and encoded with the engine's description value as the codec
        // parameter, so the same bytes can read back as different text if that value changes.
        return TextCodec.Decode(this.obj.ReadData(), this.obj.GetDescription());
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.WriteBytes(TextCodec.Encode(value,this.obj.GetDescription()));
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Allows the caller to manage the data represented by this PDFMedia instance.
  ///</summary>
  ///<remarks>
  /// Uses the specified byte array, offset and data length for Data.
  /// </remarks>
  public void SetData(byte[] data, int offset, int length) {
  	try {
  	  // The slice is passed on without copying or range checks here; any checking is left to the
  	  // engine.
  	  this.obj.WriteData(data, offset, length);
  	} catch(EngineException ex) {
  	  throw new SecurePDFException(ex);
  	}
  }

  ///<summary>
  /// The height of the media in the PDFMedia instance.
  ///</summary>
  ///<remarks>
  /// The height(in pixels) of this media.This property is valid only for pictures in JPEG format, while it is not valid for other kinds of media.
  /// </remarks>
  [DefaultValue(0)]
  public int Height {
    get {
      try {
        return this.obj.GetHeight();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Use Stream to obtain the data from the PDFMedia object.To specify the input source, Stream.
  ///</summary>
  ///<remarks>
  /// You can specify an input source(like source file for the class that supports file ,memory stream for the class that does not support file) to read the data from.
  /// </remarks>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Browsable(false)]
  public Stream InputStream {
    get {
      try {
        // InputStream maps to the engine's filter slot and OutputStream to its decode slot; both
        // are adapted, not copied.
        return StreamAdapter.ToStream(this.obj.GetFilter());
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetFilter(StreamAdapter.FromStream(value));
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Use Stream to obtain the output from the PDFMedia object.To specify the output source, Stream.
  ///</summary>
  ///<remarks>
  /// You can specify an output source(like file output stream for the class that supports file, memory stream for the class that does not support file) to output the data.
  /// </remarks>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Browsable(false)]
  public Stream OutputStream {
    get {
      try {
        return StreamAdapter.ToStream(this.obj.GetDecode());
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetDecode(StreamAdapter.FromStream(value));
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// The byte size of the media in the PDFMedia instance.
  ///</summary>
  ///<remarks>
  /// Specifies the binary length(in bytes) of the asset media loaded.
  /// </remarks>
  [DefaultValue(0)]
  public long Size {
    get {
      try {
        // Length is reported as long, so media larger than int.MaxValue bytes is still counted
        // correctly.
        return this.obj.GetLength();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// The width of the media in the form of pixels.
  ///</summary>
  ///<remarks>
  /// The width(in pixels) of this media.This property is valid only for the picture with format JPEG, while invalid for other formats of media.
  /// </remarks>
  [DefaultValue(0)]
  public int Width {
    get {
      try {
        return this.obj.GetWidth();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Disposes of the current component.
  ///</summary>
  ///<remarks>
  /// Call it whenever this instance of the PDFMedia is no longer needed, to free up resources. After calling Dispose the media can no longer be used.
  /// </remarks>
  public void Dispose() {
    // A second Dispose does nothing; any other member afterwards throws NullReferenceException.
    if (this.obj != null && this.obj is IDisposable) ((IDisposable)this.obj).Dispose();
    this.obj = null;
  }

  ///<summary>
  /// Clones the current component.
  ///</summary>
  ///<remarks>
  /// This function is useful for making a deep copy of this PDFMedia. Cloning the element to copy. The new element has the exact same properties as the one Cloned and can be modified by the programmer for its own use.
  /// </remarks>
  public object Clone() {
    // The clone owns its own engine object; whether attached streams are shared depends on
    // EmbeddedImage.Clone.
    return new PDFMedia((EmbeddedImage) this.obj.Clone());
  }

  /// <summary>
  /// Provides a list of descriptive properties.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    if (this.obj is IDescribable) return ((IDescribable) this.obj).GetDescriptiveProps();
    return new string[0];
  }

  /// <summary>
  /// Indicates whether an instance of the child class should be serialized. This method is called during serialization
  /// to setup the list of object properties that will be serialized.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    if (!(this.obj is IDescribable)) return false;
    return ((IDescribable) this.obj).GetShouldSerialize();
  }

}

}
