using System;
using System.ComponentModel;
using PdfSigning2;
namespace nsoftware.SecurePDF {
///<summary>
/// Represents an interactive field placed on any page in the PDF document.
///</summary>
///<remarks>
/// The SecurePDF component supports six different field types:   text, combo, list, check, radio and button.
/// </remarks>
[TypeConverter(typeof(ExpandableObjectConverter))]
public class PDFField : PdfSigning2.IDescribable, ICloneable, IDisposable {
  /// <summary>
  /// Every public member delegates to this wrapped engine object; Dispose sets it to null, so any
  /// later property access or Clone throws NullReferenceException rather than SecurePDFException.
  /// </summary>
  private FormField obj;

  public PDFField() {
    this.obj = new FormField();
  }

  /// <summary>
  /// Wraps an existing engine object without copying it, so changes made through this wrapper are
  /// seen by every other holder of the same FormField.
  /// </summary>
  internal PDFField(FormField obj) {
    this.obj = obj;
  }

  /// <summary>
  /// Returns the live engine object rather than a copy; the typed lists store this object, so a
  /// wrapper and its list entry share state.
  /// </summary>
  internal FormField Unwrap() {
    return this.obj;
  }

  ///<summary>
  /// Specifies a URL in a pushbutton or submit field.
  ///</summary>
  ///<remarks>
  /// Specifies a URL to be requested in a pushbutton or submit field.This property does not apply to other field types.
  /// </remarks>
  [DefaultValue("")]
  public string Action {
    get {
      // Each accessor catches only EngineException and rethrows it as SecurePDFException, so
      // callers see one exception type; any other exception passes through unchanged.
      try {
        return this.obj.GetJavaScriptAction();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetJavaScriptAction(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies an alternate name for the form field (in the form fields/flat option or an acroform tooltip).
  ///</summary>
  ///<remarks>
  /// When flattening or in an acroform, the alternative name attribute and the fieldname attribute are specified together.    When a Tooltip reader is used, the alternative name attribute is what will be identified in the tooltip. The alternative name can also be used in the /fieldname encoding option, replacing the programmatic name of the field by the alternative name.
  /// </remarks>
  [DefaultValue("")]
  public string AltName {
    get {
      try {
        return this.obj.GetTooltip();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetTooltip(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies an overlay caption used for text displayed on the pushbutton field.
  ///</summary>
  ///<remarks>
  /// Specifies an overlay caption used for text displayed on the face of a pushbutton field.This property does not apply to other field types.
  /// </remarks>
  [DefaultValue("")]
  public string Caption {
    get {
      try {
        return this.obj.GetButtonCaption();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetButtonCaption(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the text value the form field will take on if not otherwise altered (i.e. cleared).
  ///</summary>
  ///<remarks>
  /// Specifies the text value the text form field will take on if not otherwise altered.A text form might be used for name entry, mail address entry, etc.
  /// </remarks>
  [DefaultValue("")]
  public string DefaultValue {
    get {
      try {
        return this.obj.GetDefaultValue();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetDefaultValue(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the text name given to the add form field action.
  ///</summary>
  ///<remarks>
  /// Specifies the text name given to the form field. This is the name which should be used after adding the form field (i.e. when updating its value).
  /// </remarks>
  [DefaultValue("")]
  public string FieldName {
    get {
      try {
        // FieldName reads and writes the engine's on-value, not its full name, so it can differ
        // from FullName.
        return this.obj.GetOnValue();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetOnValue(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the PDF field type.
  ///</summary>
  ///<remarks>
  /// Specifies what field type the form field should be.        The six types are:
  ///<ul>
  ///    <li>fftText</li>
  ///    <li>fftCheckBox</li>
  ///    <li>fftRadioButton</li>
  ///    <li>fftCombo</li>
  ///    <li>fftList</li>
  ///    <li>fftButton</li>
  ///</ul>
  /// 
  /// </remarks>
  [DefaultValue(0)]
  public int FieldType {
    get {
      try {
        // Read-only here; the kind code is decided by the engine object and cannot be changed
        // through this wrapper.
        return this.obj.GetKindCode();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the full name of the field being added.
  ///</summary>
  ///<remarks>
  /// The fully qualified name for the added field.
  /// </remarks>
  [DefaultValue("")]
  public string FullName {
    get {
      try {
        return this.obj.GetFullName();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the height of the form field.
  ///</summary>
  ///<remarks>
  /// Specifies the height of the field being added.If set to 0, the height is determined automatically.
  /// </remarks>
  [DefaultValue("0")]
  public string Height {
    get {
      try {
        // Geometry is exchanged as strings, so the text passed in reaches the engine as is and any
        // parsing or range check happens there.
        return this.obj.GetHeight();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetHeight(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the maximum number of characters allowed in the text form field.
  ///</summary>
  ///<remarks>
  /// Specifies the maximum number of characters permitted in a text form field.This property does not apply to other field types.
  /// </remarks>
  [DefaultValue(0)]
  public int MaxLen {
    get {
      try {
        return this.obj.GetMaxLength();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetMaxLength(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the form field x-offset.
  ///</summary>
  ///<remarks>
  /// Specifies the some amount by which the form field position will be offset from the x(left) value.
  /// </remarks>
  [DefaultValue("0")]
  public string OffsetX {
    get {
      try {
        // OffsetX maps to the engine's left coordinate and OffsetY to its bottom coordinate, not
        // to the top.
        return this.obj.GetLeft();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetLeft(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the form field y-offset.
  ///</summary>
  ///<remarks>
  /// Specifies the some amount by which the form field position will be offset from the y(top) value.
  /// </remarks>
  [DefaultValue("0")]
  public string OffsetY {
    get {
      try {
        return this.obj.GetBottom();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetBottom(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the entry options for this form field.
  ///</summary>
  ///<remarks>
  /// The multiple options should be delimited by a pipe ('|')   when more than one option is given.
  /// </remarks>
  [DefaultValue("")]
  public string Options {
    get {
      try {
        // The getter returns the export form of the options while the setter takes the raw string,
        // so a value set here may not read back identically.
        return this.obj.GetOptionsForExport();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetOptions(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the page index of the form field.
  ///</summary>
  ///<remarks>
  /// Specifies the page index of the form field.A field may only appear on one page.
  /// </remarks>
  [DefaultValue(-1)]
  public int PageIndex {
    get {
      try {
        // Read-only; the declared default of -1 stands for a field not yet placed on a page.
        return this.obj.GetPageIndex();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies whether the form field is a terminal field (whether or not it can have child fields).
  ///</summary>
  ///<remarks>
  /// Upon addition of the form field, this property will be set to true if this form field doesn't support child form fields, or false if it does.This property does not apply to other field types.
  /// </remarks>
  [DefaultValue(true)]
  public bool Terminal {
    get {
      try {
        // Read-only; the engine decides whether the field is a leaf.
        return this.obj.IsLeaf();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the value of this field.
  ///</summary>
  ///<remarks>
  /// Specifies the value used to set the form field.
  /// </remarks>
  [DefaultValue("")]
  public string Value {
    get {
      try {
        return this.obj.GetCurrentValue();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetCurrentValue(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies whether the form field is visible.
  ///</summary>
  ///<remarks>
  /// Specifies whether the form field is visible.
  /// </remarks>
  [DefaultValue(false)]
  public bool Visible {
    get {
      try {
        return this.obj.IsVisible();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetVisible(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Specifies the width of the form field.
  ///</summary>
  ///<remarks>
  /// Specifies the width this field being added.If set to 0, this width will be determined automatically.
  /// </remarks>
  [DefaultValue("0")]
  public string Width {
    get {
      try {
        return this.obj.GetWidth();
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
    set {
      try {
        this.obj.SetWidth(value);
      } catch(EngineException ex) {
        throw new SecurePDFException(ex);
      }
    }
  }

  ///<summary>
  /// Disposes of the current component.
  ///</summary>
  ///<remarks>
  /// Call it whenever this instance of the PDFField is no longer needed, to free up resources. After calling Dispose the field can no longer be used.
  /// </remarks>
  public void Dispose() {
    // The is-check lets the same code work whether or not the engine type is disposable; nulling
    // the reference afterwards makes a second Dispose a no-op.
    if (this.obj != null && this.obj is IDisposable) ((IDisposable)this.obj).Dispose();
    this.obj = null;
  }

  ///<summary>
  /// Clones the current component.
  ///</summary>
  ///<remarks>
  /// This function is useful for making a deep copy of this PDFField.Cloning the element to copy.The new element has the exact same properties as the one Cloned and can be modified by the programmer for its own use.
  /// </remarks>
  public object Clone() {
    // The copy is only as deep as FormField.Clone; the new wrapper owns the cloned engine object
    // and shares nothing with this one through the wrapper.
    return new PDFField((FormField) this.obj.Clone());
  }

  /// <summary>
  /// Provides a list of descriptive properties.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public string[] GetDescriptiveProps() {
    // Falls back to an empty array, never null, when the engine object is not describable.
    if (this.obj is IDescribable) return ((IDescribable) this.obj).GetDescriptiveProps();
    return new string[0];
  }

  /// <summary>
  /// Indicates whether an instance of the child class should be serialized. This method is called during serialization
  /// to setup the list of object properties that will be serialized.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  public bool GetShouldSerialize() {
    // A non-describable engine object is reported as not needing serialization.
    if (!(this.obj is IDescribable)) return false;
    return ((IDescribable) this.obj).GetShouldSerialize();
  }

}

}
