using System;
using System.ComponentModel;
using PdfSigning2;
namespace nsoftware.SecurePDF {
///<summary>
/// Specifies information for a font.
///</summary>
/// <remarks>
///<para> The name, size or style can be modified when adding text.This class allows us to model a Font instance.</para>
/// </remarks>
[TypeConverter(typeof(ExpandableObjectConverter))]
public class PDFFont : PdfSigning2.IDescribable, ICloneable, IDisposable {
  /// <summary>
  /// All members read from this engine object; the wrapper exposes only getters, so a font's
  /// settings cannot be changed through it.
  /// </summary>
  private TextStyle obj;

  public PDFFont() {
    this.obj = new TextStyle();
  }

  /// <summary>
  /// Shares the given TextStyle without copying it, so changes made elsewhere to that object show
  /// through this wrapper.
  /// </summary>
  internal PDFFont(TextStyle obj) {
    this.obj = obj;
  }

  internal TextStyle Unwrap() {
    return this.obj;
  }

  ///<summary>
  /// Specifies the color of the font.
  ///</summary>
  ///<remarks>
  /// Font color specified as an RGB hex string, in the form "RRGGBB".
  /// </remarks>
  [DefaultValue("#000000")]
  public string Color {
    get {
      try {
        // Reports the color as formatted by the engine; the declared default carries a leading
        // '#'.
        return this.obj.FormatRgbColor();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the name of the font.
  ///</summary>
  ///<remarks>
  /// Specifies the name of the font.
  /// </remarks>
  [DefaultValue("Arial")]
  public string Name {
    get {
      try {
        return this.obj.GetFontName();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the size of the font.
  ///</summary>
  ///<remarks>
  /// Specifies the size of the font.
  /// </remarks>
  [DefaultValue("12")]
  public string Size {
    get {
      try {
        // The size is returned as the engine's formatted text, not as a number.
        return this.obj.FormatFontSize();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the style of the font (this one refers to its font weight).
  ///</summary>
  ///<remarks>
  /// Specifies the style of the font (i.e. the font weight).
  /// </remarks>
  [DefaultValue("")]
  public string Style {
    get {
      try {
        // Style comes from the engine's label, so its text is whatever the engine assigns.
        return this.obj.GetLabel();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Disposes of the current component.
  ///</summary>
  ///<remarks>
  /// Call it whenever this instance of the PDFFont is no longer needed, to free up resources. After calling Dispose the font can no longer be used.
  /// </remarks>
  public void Dispose() {
    // Nulling the reference makes a second Dispose harmless, but any other member called
    // afterwards throws NullReferenceException.
    if (this.obj != null && this.obj is IDisposable) ((IDisposable)this.obj).Dispose();
    this.obj = null;
  }

  ///<summary>
  /// Clones the current component.
  ///</summary>
  ///<remarks>
  /// This function is useful for making a deep copy of this PDFFont.Cloning the element to copy.The new element has the exact same properties as the one Cloned and can be modified by the programmer for its own use.  
  ///</remarks>
  public object Clone() {
    // The new wrapper owns the clone returned by TextStyle.Clone and shares no engine object with
    // this font.
    return new PDFFont((TextStyle) this.obj.Clone());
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
