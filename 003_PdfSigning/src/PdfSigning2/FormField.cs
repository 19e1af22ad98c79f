/*
 * Mirrors one PDF form field and its widget annotation as plain .NET values so callers can read
 * and edit them without touching the PDF object tree. ReadFromDictionary fills the private fields
 * from the widget dictionary, looking up /FT, /Ff, /V, /DV, /MaxLen and /Opt through the /Parent
 * chain, and then clears every dirty flag. Each setter changes one cached value and raises its own
 * dirty flag. ApplyChanges writes back only the flagged parts, or all of them when force is true,
 * and can patch or build a normal appearance stream for text, choice and push-button fields
 * through the page content processor. CreateWidget gives a field built in memory a new widget
 * dictionary and then runs a forced ApplyChanges; radio buttons read and write part of their state
 * through ParentField.
 */
namespace PdfSigning2 {
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Values read from the widget dictionary live in private fields. The setters compare against
    /// these fields and raise the matching dirty flag, and ApplyChanges later writes only what is
    /// flagged. Edits made to the dictionary by other code stay invisible to this cache until
    /// ReadFromDictionary runs again.
    /// </summary>
    class FormField : CloneableBase {
        /// <summary>
        /// The field is static and writable. FallbackName copies it in each instance's field
        /// initializer, so changing it later affects only fields constructed afterwards.
        /// </summary>
        public static string DefaultFieldName = "Untitled";
        /// <summary>
        /// Stays null for a field made with the kind-code constructor until CreateWidget or Attach
        /// sets it. While it is null, GetWidgetDictionary returns null, and ReadFromDictionary and
        /// ApplyChanges do nothing.
        /// </summary>
        private PdfReference widgetRef;
        /// <summary>
        /// Each dirty flag marks one cached property that must be written back. The matching setter
        /// raises it, ClearDirtyFlags resets all twelve, and ApplyChanges tests them one by one.
        /// HasChanges reports whether any of them is set.
        /// </summary>
        public bool StateDirty;
        public bool TooltipDirty;
        public bool RectDirty;
        public bool FlagsDirty;
        public bool VisibilityDirty;
        public bool RotationDirty;
        public bool ValueDirty;
        public bool DefaultValueDirty;
        public bool MaxLengthDirty;
        public bool OptionsDirty;
        public bool CaptionDirty;
        public bool ActionDirty;
        /// <summary>
        /// CreateWidget stores a clone of the caller's style here. ApplyChanges uses it for new
        /// appearance streams and falls back to a fresh TextStyle when it is null.
        /// </summary>
        public TextStyle AppearanceTemplate;
        /// <summary>
        /// When true, SetJavaScriptAction refuses a non-empty script and ApplyChanges removes /A.
        /// EnsureFont then lays out and embeds fonts through a text shaper instead of adding a
        /// plain Type1 font, and new appearance streams get line-feed end padding.
        /// </summary>
        public bool EnforcePdfA;
        /// <summary>
        /// Only compared with 2, when an existing appearance stream is patched, to decide whether
        /// that stream gets line-feed end padding.
        /// </summary>
        public int PdfALevel;
        private FormFieldKind kind;
        /// <summary>
        /// Holds FormFieldFlags bits, not raw /Ff bits. ReadFromDictionary translates /Ff into this
        /// set and the flag pass in ApplyChanges translates it back, one bit at a time.
        /// </summary>
        private int fieldFlags;
        /// <summary>
        /// SetRotation keeps this at a multiple of 90 from 0 through 270. A value read from /MK /R
        /// is stored without that check.
        /// </summary>
        private int rotation;
        /// <summary>
        /// left and bottom are the rectangle's lower-left corner, and width and height come from
        /// differences of the /Rect entries. For example, /Rect [10 20 110 40] gives left 10,
        /// bottom 20, width 100 and height 20.
        /// </summary>
        private double left;
        private double bottom;
        private double width;
        private double height;
        /// <summary>
        /// Zero means no limit, and ApplyChanges then removes /MaxLen. Only text fields read or
        /// write it.
        /// </summary>
        private int maxLength;
        /// <summary>
        /// Set only by EnsureFont's embedding branch. Appearance building sets it to null just
        /// before each EnsureFont call, so a non-null value afterwards means the text must be
        /// written as glyph codes rather than decoded text.
        /// </summary>
        private TextShaper textShaper;
        /// <summary>
        /// Joins the two halves of a paired option in GetOptionsForExport under NamesAndValues, and
        /// is the separator SetOptions splits on. The pair is kept in the options string joined by
        /// "=", so the two stay interchangeable only through these two methods.
        /// </summary>
        public string ExportSeparator = "|";
        public string FallbackName = FormField.DefaultFieldName;
        /// <summary>
        /// Picks which half of each option line GetOptionsForExport returns. ApplyChanges switches
        /// it to NamesOnly for a moment while laying out a list box and then restores it.
        /// </summary>
        public ExportMode ExportMode;
        /// <summary>
        /// FindPageIndex appends to this list when the widget has no /P and more than one page
        /// lists the widget in /Annots. The first such page becomes pageIndex and every later one
        /// is added here.
        /// </summary>
        public List<int> DuplicatePageIndices = new List<int>();
        /// <summary>
        /// For a radio button this is the radio group. ReadFromDictionary reads the group's kind
        /// and current value, and ApplyChanges writes /Ff and the renamed selection into it, so the
        /// parent must be loaded before its buttons.
        /// </summary>
        public FormField ParentField;
        /// <summary>
        /// Passed unchanged to the text shaper's Layout call in EnsureFont.
        /// </summary>
        public int FontIndex = 1;
        /// <summary>
        /// Reports the result of the last UpdateLeafStatus call, or true for a field that has never
        /// been read.
        /// </summary>
        public bool IsLeaf() {
            return isLeaf;
        }
        /// <summary>
        /// A field counts as visible when its page is known, at least one of width or height is
        /// positive, and the Invisible annotation bit is clear. A 0 by 0 widget on page 2 is
        /// therefore not visible even with the bit clear, and a 0 by 30 one can be.
        /// </summary>
        public bool IsVisible() {
            if (pageIndex >= 0 && (height > 0.0 || width > 0.0)) {
                return (annotationFlags & PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible)) != PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible);
            }
            return false;
        }
        /// <summary>
        /// Showing a field gives it a fixed default size for its kind and clears the Invisible bit.
        /// Hiding it only sets width and height to 0 and leaves the annotation flags alone.
        /// RadioGroup and Undefined get no size, so if both sizes were 0, IsVisible still reports
        /// false for them afterwards. The call does nothing when IsVisible already matches the
        /// request.
        /// </summary>
        public void SetVisible(bool visible) {
            if (visible != IsVisible()) {
                if (visible) {
                    // These literal sizes are separate from GetDefaultWidth and GetDefaultHeight.
                    // For example, a push button becomes 70 by 25 here but 70 by 20 there.
                    if (kind == FormFieldKind.PushButton) {
                        SetWidth("70");
                        SetHeight("25");
                    } else if (kind == FormFieldKind.CheckBox) {
                        SetWidth("15");
                        SetHeight("15");
                    } else if (kind == FormFieldKind.RadioButton) {
                        SetWidth("15");
                        SetHeight("15");
                    } else if (kind == FormFieldKind.Text) {
                        SetWidth("100");
                        SetHeight("20");
                    } else if (kind == FormFieldKind.ComboBox) {
                        SetWidth("100");
                        SetHeight("20");
                    } else if (kind == FormFieldKind.ListBox) {
                        SetWidth("100");
                        SetHeight("40");
                    } else if (kind == FormFieldKind.Signature) {
                        SetWidth("100");
                        SetHeight("50");
                    }
                    // The SetWidth and SetHeight calls above already raised RectDirty.
                    // VisibilityDirty additionally makes ApplyChanges write the changed /F value.
                    annotationFlags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible);
                    VisibilityDirty = true;
                } else {
                    // Visibility is removed only through the geometry, so only RectDirty is
                    // raised. The Invisible and Hidden bits stay as they were.
                    SetWidth("0");
                    SetHeight("0");
                }
            }
        }
        /// <summary>
        /// Tests only the Hidden bit and is independent of IsVisible, which looks at the Invisible
        /// bit, the page and the size.
        /// </summary>
        public bool IsHidden() {
            return (annotationFlags & PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden)) == PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden);
        }
        /// <summary>
        /// Toggles just the Hidden bit. VisibilityDirty is raised only when the state actually
        /// changes, so repeated calls with the same value leave the field clean.
        /// </summary>
        public void SetHidden(bool hidden) {
            if (hidden != IsHidden()) {
                if (hidden) {
                    annotationFlags |= PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden);
                } else {
                    annotationFlags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden);
                }

                VisibilityDirty = true;
            }
        }
        /// <summary>
        /// Name prefix used by GetParentName when ParentField is null. It is never written to the
        /// PDF.
        /// </summary>
        private string parentName = "";
        private bool isLeaf = true;
        /// <summary>
        /// For most kinds this holds the field's partial name from /T. For a radio button it holds
        /// the name of the first non-Off state in /AP /N; see ReadFieldName.
        /// </summary>
        private string onValue = "";
        private string tooltip = "";
        /// <summary>
        /// Check boxes and radio buttons hold "true" or "false", a radio group holds the selected
        /// state name, and text and choice fields hold the decoded /V string.
        /// </summary>
        private string currentValue = "";
        private string defaultValue = "";
        /// <summary>
        /// ReadFromDictionary replaces this initial value with /F, or with 0 when /F is absent.
        /// </summary>
        private int annotationFlags = 4;
        /// <summary>
        /// -1 means the page is unknown. That makes IsVisible false, stops ApplyChanges from
        /// linking the widget into a page, and skips any appearance rebuild.
        /// </summary>
        private int pageIndex = -1;
        /// <summary>
        /// Lines are separated by CRLF. Each line is either one plain item or the pair's second
        /// element, "=", and then the pair's first element, which is the order ReadFromDictionary
        /// builds and the options pass in ApplyChanges undoes.
        /// </summary>
        private string options = "";
        private string buttonCaption = "";
        private string javaScriptAction = "";
        /// <summary>
        /// Leaves the kind at the enum's default, with no widget and no page. CreateWidget needs a
        /// kind to choose /FT, and ApplyChanges needs a widget before it does anything.
        /// </summary>
        public FormField() {
        }

        /// <summary>
        /// Only links the existing widget and its parent and clears the flags. The cached values
        /// stay at their defaults until ReadFromDictionary is called.
        /// </summary>
        public FormField(PdfReference widget, FormField parent) {
            ParentField = parent;
            widgetRef = widget;
            ClearDirtyFlags();
        }

        /// <summary>
        /// Builds a field that has no PDF object yet. SetOnValue raises StateDirty, but
        /// ClearDirtyFlags resets it at once, so the name reaches /T only through the forced
        /// ApplyChanges that CreateWidget runs. A null name throws, because SetOnValue calls Equals
        /// on it.
        /// </summary>
        public FormField(int kindCode, string name, string parentPath, int page) {
            ParentField = null;
            widgetRef = null;
            parentName = parentPath;
            pageIndex = page;
            // This code-to-kind table is the same one SetControlKind uses. Codes outside 1 through
            // 8 give Undefined.
            switch (kindCode) {
                case 1:
                    kind = FormFieldKind.PushButton;
                    break;
                case 2:
                    kind = FormFieldKind.CheckBox;
                    break;
                case 3:
                    kind = FormFieldKind.RadioGroup;
                    break;
                case 4:
                    kind = FormFieldKind.RadioButton;
                    break;
                case 5:
                    kind = FormFieldKind.Text;
                    break;
                case 6:
                    kind = FormFieldKind.ListBox;
                    break;
                case 7:
                    kind = FormFieldKind.ComboBox;
                    break;
                case 8:
                    kind = FormFieldKind.Signature;
                    break;
                default:
                    kind = FormFieldKind.Undefined;
                    break;
            }
            SetOnValue(name);
            ClearDirtyFlags();
        }

        public PdfReference GetWidget() {
            if (widgetRef != null) {
                return widgetRef;
            }

            return null;
        }

        /// <summary>
        /// Resolves the reference again on every call and casts the result, so a reference to
        /// anything other than a dictionary throws InvalidCastException. Several callers, such as
        /// UpdateLeafStatus and ApplyChanges' helpers, assume a widget exists and dereference the
        /// result directly.
        /// </summary>
        public PdfDictionary GetWidgetDictionary() {
            if (widgetRef != null) {
                return (PdfDictionary)widgetRef.GetResolvedValue();
            }

            return null;
        }

        private void ClearDirtyFlags() {
            StateDirty = false;
            TooltipDirty = false;
            RectDirty = false;
            FlagsDirty = false;
            VisibilityDirty = false;
            RotationDirty = false;
            ValueDirty = false;
            DefaultValueDirty = false;
            MaxLengthDirty = false;
            OptionsDirty = false;
            CaptionDirty = false;
            ActionDirty = false;
        }

        /// <summary>
        /// True when any of the twelve dirty flags is set. ApplyChanges uses it to decide whether
        /// the widget dictionary itself must be rebuilt.
        /// </summary>
        public bool HasChanges() {
            if (!StateDirty && !TooltipDirty && !RectDirty && !FlagsDirty && !RotationDirty && !VisibilityDirty && !ValueDirty && !DefaultValueDirty && !MaxLengthDirty && !OptionsDirty && !CaptionDirty) {
                return ActionDirty;
            }

            return true;
        }

        /// <summary>
        /// Changes only the cached kind and raises no dirty flag. ApplyChanges never writes /FT, so
        /// an existing widget's type in the PDF stays as it was.
        /// </summary>
        protected internal void SetControlKind(int kindCode) {
            switch (kindCode) {
                case 1:
                    kind = FormFieldKind.PushButton;
                    break;
                case 2:
                    kind = FormFieldKind.CheckBox;
                    break;
                case 3:
                    kind = FormFieldKind.RadioGroup;
                    break;
                case 4:
                    kind = FormFieldKind.RadioButton;
                    break;
                case 5:
                    kind = FormFieldKind.Text;
                    break;
                case 6:
                    kind = FormFieldKind.ListBox;
                    break;
                case 7:
                    kind = FormFieldKind.ComboBox;
                    break;
                case 8:
                    kind = FormFieldKind.Signature;
                    break;
                default:
                    kind = FormFieldKind.Undefined;
                    break;
            }
        }

        /// <summary>
        /// Sets onValue, the field name, not the current value. It therefore raises StateDirty, and
        /// ApplyChanges then rewrites /T or renames a radio button's appearance state.
        /// </summary>
        protected internal void SetValue(string value) {
            SetOnValue(value);
        }

        /// <summary>
        /// Sets only the prefix used when there is no ParentField. It raises no flag and is not
        /// written to the PDF.
        /// </summary>
        protected internal void SetPartialName(string name) {
            parentName = name;
        }

        /// <summary>
        /// Needs a widget, because the dictionary is dereferenced directly. A node with /Kids still
        /// counts as a leaf when every kid is a plain widget, meaning a kid with neither /Kids nor
        /// a non-empty /FT. For example, a check box with two widget kids is a leaf, while a node
        /// with a kid carrying /FT /Tx is not.
        /// </summary>
        public void UpdateLeafStatus() {
            PdfArray kids = GetWidgetDictionary().GetArray("Kids", false);
            isLeaf = kids == null || kids.GetCount() == 0;
            if (!isLeaf) {
                bool hasFieldKids = false;
                for (int i = 0; i < kids.GetCount(); i++) {
                    PdfObject kid = kids.GetResolved(i, true);
                    // Kids that fail the type check before the dictionary cast are skipped and
                    // cannot make the node a non-leaf. The first kid that qualifies ends the scan.
                    if (PdfObject.IsType(kid, 4) && (((PdfDictionary)kid).GetArray("Kids", false) != null || ((PdfDictionary)kid).GetStringValue("FT", "", false).Length > 0)) {
                        hasFieldKids = true;
                        break;
                    }
                }

                isLeaf = !hasFieldKids;
            }
        }

        /// <summary>
        /// Does nothing without a widget. A radio button must be read after its ParentField,
        /// because its kind and its "true" or "false" value are decided from the parent's kind and
        /// current value.
        /// </summary>
        public void ReadFromDictionary() {
            if (widgetRef != null) {
                // /P is used when present, and otherwise the pages' /Annots arrays are scanned. A
                // widget found on no page keeps pageIndex -1.
                pageIndex = FindPageIndex(GetWidgetDictionary().GetDocument(), GetWidgetDictionary().ResolveValue("P", false), DuplicatePageIndices);
                kind = FormFieldKind.Undefined;
                PdfObject valueObj;
                string fieldType = "";
                // /FT and /Ff are looked up through /Parent, so a widget kid without its own /FT
                // takes its field's type.
                PdfObject entry = FormField.FindInheritedAttribute(GetWidgetDictionary(), "FT");
                if (entry != null && PdfObject.IsType(entry, 9)) {
                    fieldType = ((PdfName)entry).GetName();
                }

                int flags = 0;
                entry = FormField.FindInheritedAttribute(GetWidgetDictionary(), "Ff");
                if (entry != null && PdfObject.IsType(entry, 11)) {
                    flags = ((PdfReal)entry).GetInt();
                }

                // /FT /Btn is split by flags. The push-button bit wins, then the radio bit, and
                // anything else is a check box. A radio-flagged node is a RadioButton only when
                // ParentField was already read as a RadioGroup, and otherwise it is the group
                // itself.
                if (StringHelper.EqualsOrdinal(fieldType, "Btn")) {
                    if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PUSHBUTTON)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PUSHBUTTON)) {
                        kind = FormFieldKind.PushButton;
                    } else if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIO)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIO)) {
                        if (ParentField != null && ParentField.kind == FormFieldKind.RadioGroup) {
                            kind = FormFieldKind.RadioButton;
                        } else {
                            kind = FormFieldKind.RadioGroup;
                        }
                    } else {
                        kind = FormFieldKind.CheckBox;
                    }
                } else if (StringHelper.EqualsOrdinal(fieldType, "Tx")) {
                    kind = FormFieldKind.Text;
                } else if (StringHelper.EqualsOrdinal(fieldType, "Ch")) {
                    if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_COMBO)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_COMBO)) {
                        kind = FormFieldKind.ComboBox;
                    } else {
                        kind = FormFieldKind.ListBox;
                    }
                } else if (StringHelper.EqualsOrdinal(fieldType, "Sig")) {
                    kind = FormFieldKind.Signature;
                } else if (ParentField != null && ParentField.kind == FormFieldKind.RadioGroup) {
                    kind = FormFieldKind.RadioButton;
                } else {
                    kind = FormFieldKind.Undefined;
                }

                // Rebuilt from scratch, so FormFieldFlags bits not present in /Ff end up cleared.
                // /Ff bits without a FormFieldFlags counterpart, such as push button, radio or
                // combo, are not kept here; the flag pass in ApplyChanges keeps them by starting
                // from the stored /Ff.
                fieldFlags = 0;
                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_READONLY)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_READONLY)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_REQUIRED)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_REQUIRED)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Required);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_EXPORT)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_EXPORT)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PASSWORD)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PASSWORD)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Password);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTILINE)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTILINE)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTISELECT)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTISELECT)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect);
                }

                // This single /Ff bit maps to UnisonSelect for every field kind, not only for
                // radio groups.
                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_EDIT)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_EDIT)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_SORT)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_SORT)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Sort);
                }

                if ((flags & PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF)) == PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF)) {
                    fieldFlags |= PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff);
                }

                // /F is read from the widget itself, not inherited. An absent /F yields 0.
                annotationFlags = GetWidgetDictionary().GetInteger("F", 0, false);
                // Rotation changes only when /MK exists, so a missing /MK leaves the previous
                // value, which is 0 for a new object.
                PdfDictionary mk = GetWidgetDictionary().GetDictionary("MK", false);
                if (mk != null) {
                    rotation = mk.GetInteger("R", 0, false);
                }

                onValue = ReadFieldName(GetWidgetDictionary(), kind);
                tooltip = ReadTextEntry(GetWidgetDictionary(), "TU");
                currentValue = "";
                PdfArray rect;
                // The check box state comes from /AS first and from the inherited /V name second.
                // Anything other than exactly "Off", including no state at all, reads as "true",
                // so a check box with neither key counts as checked.
                if (kind == FormFieldKind.CheckBox) {
                    string state = GetWidgetDictionary().GetStringValue("AS", "", false);
                    if (state.Length == 0) {
                        valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "V");
                        if (valueObj != null && PdfObject.IsType(valueObj, 9)) {
                            state = ((PdfName)valueObj).GetName();
                        }
                    }

                    if (StringHelper.EqualsOrdinal(state, "Off")) {
                        currentValue = "false";
                    } else {
                        currentValue = "true";
                    }
                } else if (kind == FormFieldKind.RadioGroup) {
                    // The group's value is the selected state's name. A missing /V or one that is
                    // not a name leaves it empty.
                    valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "V");
                    if (valueObj != null && PdfObject.IsType(valueObj, 9)) {
                        currentValue = ((PdfName)valueObj).GetName();
                    }
                } else if (kind == FormFieldKind.RadioButton) {
                    // Without /AS, the button is "true" only when the parent's already-read value
                    // equals this button's on-state name, for example parent "Choice2" and onValue
                    // "Choice2". With /AS, any state other than "Off" gives "true".
                    currentValue = "false";
                    string state = GetWidgetDictionary().GetStringValue("AS", "", false);
                    if (state.Length == 0) {
                        if (ParentField != null && StringHelper.EqualsOrdinal(ParentField.GetCurrentValue(), GetOnValue())) {
                            currentValue = "true";
                        }
                    } else if (!StringHelper.EqualsOrdinal(state, "Off")) {
                        currentValue = "true";
                    }
                } else {
                    // Signature, push-button and Undefined fields keep an empty current value.
                    if (kind != FormFieldKind.Text && kind != FormFieldKind.ComboBox && kind != FormFieldKind.ListBox) {
                        if (kind == FormFieldKind.Signature || kind == FormFieldKind.PushButton) {
                            currentValue = "";
                        }
                    } else {
                        // /V must pass the string type check. A name or array /V on a text or
                        // choice field leaves the value empty.
                        valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "V");
                        if (valueObj != null && PdfObject.IsType(valueObj, 14)) {
                            currentValue = DecodeString((PdfString)valueObj);
                        }
                    }
                }

                defaultValue = "";
                // The default is "true" only when /DV is the exact name "Yes". A check box whose
                // on state has another name therefore reads its default as "false".
                if (kind == FormFieldKind.CheckBox) {
                    defaultValue = "false";
                    valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "DV");
                    if (valueObj != null && PdfObject.IsType(valueObj, 9) && StringHelper.EqualsOrdinal(((PdfName)valueObj).GetName(), "Yes")) {
                        defaultValue = "true";
                    }
                } else if (kind == FormFieldKind.RadioGroup) {
                    valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "DV");
                    if (valueObj != null && PdfObject.IsType(valueObj, 9)) {
                        defaultValue = ((PdfName)valueObj).GetName();
                    }
                } else if (kind == FormFieldKind.Text || kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox) {
                    valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "DV");
                    if (valueObj != null && PdfObject.IsType(valueObj, 14)) {
                        defaultValue = DecodeString((PdfString)valueObj);
                    }
                } else {
                    if (kind == FormFieldKind.RadioButton || kind == FormFieldKind.Signature || kind == FormFieldKind.PushButton) {
                        defaultValue = "";
                    }
                }

                // A missing or malformed /Rect, meaning anything other than four numbers, zeroes
                // all four values, which also makes the field invisible by IsVisible.
                rect = GetRectArray();
                if (rect != null) {
                    left = ((PdfReal)rect.Get(0)).GetDouble();
                    bottom = ((PdfReal)rect.Get(1)).GetDouble();
                    width = ((PdfReal)rect.Get(2)).GetDouble() - ((PdfReal)rect.Get(0)).GetDouble();
                    height = ((PdfReal)rect.Get(3)).GetDouble() - ((PdfReal)rect.Get(1)).GetDouble();
                } else {
                    left = 0.0;
                    bottom = 0.0;
                    width = 0.0;
                    height = 0.0;
                }

                // /MaxLen is looked up through /Parent and is kept only for text fields.
                maxLength = 0;
                if (kind == FormFieldKind.Text) {
                    PdfObject maxLenObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "MaxLen");
                    if (maxLenObj != null && PdfObject.IsType(maxLenObj, 11)) {
                        maxLength = ((PdfReal)maxLenObj).GetInt();
                    }
                }

                // /Opt is read for check boxes and radio fields too, although SetOptions and the
                // options pass in ApplyChanges only handle list and combo boxes.
                options = "";
                if (kind == FormFieldKind.CheckBox || kind == FormFieldKind.RadioGroup || kind == FormFieldKind.RadioButton || kind == FormFieldKind.ListBox || kind == FormFieldKind.ComboBox) {
                    valueObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "Opt");
                    // A pair with exactly two strings [a b] becomes "b=a", and a plain string
                    // becomes itself. Any other entry adds an empty line, but still gets its CRLF,
                    // so line i always matches /Opt index i. For example, /Opt [(x) [(e) (Shown)]
                    // 5] gives "x", "Shown=e" and an empty line.
                    if (valueObj != null && PdfObject.IsType(valueObj, 1) && ((PdfArray)valueObj).GetCount() > 0) {
                        for (int i = 0; i < ((PdfArray)valueObj).GetCount(); i++) {
                            if (PdfObject.IsType(((PdfArray)valueObj).GetResolved(i, true), 1)) {
                                PdfArray pair = (PdfArray)((PdfArray)valueObj).GetResolved(i, true);
                                if (pair.GetCount() == 2 && PdfObject.IsType(pair.GetResolved(0, true), 14) && PdfObject.IsType(pair.GetResolved(1, true), 14)) {
                                    options = options + DecodeString((PdfString)pair.GetResolved(1, true)) + "=" + DecodeString((PdfString)pair.GetResolved(0, true));
                                }
                            } else if (PdfObject.IsType(((PdfArray)valueObj).GetResolved(i, true), 14)) {
                                options += DecodeString((PdfString)((PdfArray)valueObj).GetResolved(i, true));
                            }

                            if (i < ((PdfArray)valueObj).GetCount() - 1) {
                                options += "\r\n";
                            }
                        }
                    }
                }

                // The caption comes from /MK /CA and the script from /A /JS, both only for push
                // buttons. Other kinds end with empty strings.
                buttonCaption = "";
                javaScriptAction = "";
                if (kind == FormFieldKind.PushButton) {
                    PdfDictionary dict = GetWidgetDictionary().GetDictionary("MK", false);
                    if (dict != null) {
                        buttonCaption = ReadTextEntry(dict, "CA");
                    }

                    dict = GetWidgetDictionary().GetDictionary("A", false);
                    if (dict != null) {
                        javaScriptAction = ReadTextEntry(dict, "JS");
                    }
                }

                // The leaf status comes from the current /Kids. Clearing the flags last makes the
                // freshly read state count as unchanged, so a following ApplyChanges without force
                // writes nothing.
                UpdateLeafStatus();
                ClearDirtyFlags();
            }
        }

        /// <summary>
        /// With force false, only the parts whose dirty flags are set are written. With force true,
        /// every part is written, and the widget is also linked into its page. Text, combo and list
        /// values, captions and some empty values set rebuildAppearance, and the normal appearance
        /// is then patched or built at the end. The processor must supply content streams indexed
        /// by page for that step.
        /// </summary>
        public void ApplyChanges(PageContentProcessor processor, bool force) {
            if (widgetRef != null) {
                TextStyle style = AppearanceTemplate;
                if (style == null) {
                    style = new TextStyle();
                }

                bool rebuildAppearance = false;
                // An empty name writes nothing, so the old /T or state name stays. Radio buttons
                // keep their name as an appearance state key, not in /T.
                if (force || StateDirty) {
                    if (onValue.Length > 0) {
                        if (kind != FormFieldKind.RadioButton) {
                            ByteBuffer buffer = new ByteBuffer();
                            buffer.PutString(onValue);
                            GetWidgetDictionary().SetBuffer("T", buffer, true);
                        } else {
                            // Renames the first non-Off key in /AP /N, and separately the first
                            // non-Off key in /AP /D, to the new name. oldName is taken from /N
                            // only, so a button without /N appearances skips the /AS and parent
                            // updates below.
                            string oldName = "";
                            PdfDictionary appearance = GetWidgetDictionary().GetDictionary("AP", false);
                            if (appearance != null) {
                                PdfDictionary normal = appearance.GetDictionary("N", false);
                                PdfDictionary down;
                                if (normal != null) {
                                    for (int i = 0; i < normal.GetCount(); i++) {
                                        if (!StringHelper.EqualsOrdinal(normal.GetKeyAt(i), "Off")) {
                                            oldName = normal.GetEntryAt(i).Key;
                                            normal.GetEntryAt(i).Key = onValue;
                                            break;
                                        }
                                    }
                                }

                                down = appearance.GetDictionary("D", false);
                                if (down != null) {
                                    for (int i = 0; i < down.GetCount(); i++) {
                                        if (!StringHelper.EqualsOrdinal(down.GetKeyAt(i), "Off")) {
                                            down.GetEntryAt(i).Key = onValue;
                                            break;
                                        }
                                    }
                                }
                            }

                            // /AS moves to the new name only if it showed the old one. The
                            // parent's value is updated through SetCurrentValue, which raises the
                            // parent's ValueDirty, so the parent's own ApplyChanges must run
                            // afterwards for its /V to follow.
                            if (oldName.Length > 0) {
                                if (StringHelper.EqualsOrdinal(GetWidgetDictionary().GetStringValue("AS", "", false), oldName)) {
                                    GetWidgetDictionary().SetName("AS", onValue, true);
                                }

                                if (ParentField != null && StringHelper.EqualsOrdinal(ParentField.GetCurrentValue(), oldName)) {
                                    ParentField.SetCurrentValue(onValue);
                                }
                            }
                        }
                    }
                }

                // An empty tooltip removes /TU rather than writing an empty string.
                if (force || TooltipDirty) {
                    if (tooltip.Length > 0) {
                        ByteBuffer buffer = new ByteBuffer();
                        buffer.PutString(tooltip);
                        GetWidgetDictionary().SetBuffer("TU", buffer, true);
                    } else {
                        GetWidgetDictionary().RemoveKey("TU");
                    }
                }

                // Only the forced pass, as run from CreateWidget, links the widget into its page.
                // It sets /P and appends the widget to the page's /Annots, creating the array when
                // the page has none. GetPage throws when pageIndex is past the last page.
                if (force && pageIndex >= 0) {
                    PdfReference pageRef = GetPage(GetWidgetDictionary().GetDocument(), pageIndex, true);
                    GetWidgetDictionary().SetReference("P", pageRef, true);
                    PdfDictionary page = (PdfDictionary)pageRef.GetResolvedValue();
                    PdfArray annots = page.GetArray("Annots", false);
                    if (annots == null) {
                        annots = PdfArray.Create(GetWidgetDictionary().GetDocument());
                        page.AddEntry("Annots", annots);
                    }

                    annots.Add(widgetRef);
                    annots.SetFormatted(true);
                    // In this method, each in-place edit of an object held by an indirect object
                    // is followed by IncrementRefCount on that holder; the same step appears for
                    // radio kids, patched streams and new streams.
                    PdfObject annotsParent = annots.Parent;
                    if (PdfObject.IsType(annotsParent, 8)) {
                        ((PdfIndirectObject)annotsParent).IncrementRefCount();
                    }
                }

                // A missing or malformed /Rect is first replaced with four zeros, so the four
                // entries below can be updated in place. The second corner is the first plus the
                // size; for example, left 10 and width 100 give x2 110.
                if (force || RectDirty) {
                    PdfArray rect = GetRectArray();
                    if (rect == null) {
                        GetWidgetDictionary().SetRectangle("Rect", 0.0, 0.0, 0.0, 0.0, true);
                        rect = GetRectArray();
                    }

                    PdfReal x1 = (PdfReal)rect.Get(0);
                    x1.SetDouble(left);
                    x1.NotifyChanged();
                    PdfReal y1 = (PdfReal)rect.Get(1);
                    y1.SetDouble(bottom);
                    y1.NotifyChanged();
                    PdfReal x2 = (PdfReal)rect.Get(2);
                    x2.SetDouble(left + width);
                    x2.NotifyChanged();
                    PdfReal y2 = (PdfReal)rect.Get(3);
                    y2.SetDouble(bottom + height);
                    y2.NotifyChanged();
                }

                // Starts from the stored, possibly inherited, /Ff so that bits this class does not
                // model, such as push button, radio and combo, keep their value. Each modeled bit
                // is then set or cleared from fieldFlags.
                if (force || FlagsDirty) {
                    int flags = 0;
                    PdfObject ffObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "Ff");
                    if (ffObj != null && PdfObject.IsType(ffObj, 11)) {
                        flags = ((PdfReal)ffObj).GetInt();
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly)) == PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_READONLY);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_READONLY);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.Required)) == PdfHelper.EnumToFlagBit(FormFieldFlags.Required)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_REQUIRED);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_REQUIRED);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport)) == PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_EXPORT);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_EXPORT);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.Password)) == PdfHelper.EnumToFlagBit(FormFieldFlags.Password)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PASSWORD);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PASSWORD);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine)) == PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTILINE);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTILINE);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect)) == PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTISELECT);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_MULTISELECT);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect)) == PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit)) == PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_EDIT);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_EDIT);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.Sort)) == PdfHelper.EnumToFlagBit(FormFieldFlags.Sort)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_SORT);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_SORT);
                    }

                    if ((fieldFlags & PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff)) == PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff)) {
                        flags |= PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF);
                    } else {
                        flags &= ~PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF);
                    }

                    // A radio button with a parent writes the flags to the parent and drops its
                    // own /Ff, but only when FlagsDirty is set. A forced pass alone writes nothing
                    // for it, and a button without a parent keeps the flags itself.
                    if (kind != FormFieldKind.RadioButton) {
                        GetWidgetDictionary().SetInteger("Ff", flags, true);
                    } else if (ParentField != null) {
                        if (FlagsDirty) {
                            ParentField.GetWidgetDictionary().SetInteger("Ff", flags, true);
                            GetWidgetDictionary().RemoveKey("Ff");
                        }
                    } else {
                        GetWidgetDictionary().SetInteger("Ff", flags, true);
                    }
                }

                // Zero or negative flags remove /F instead of writing it.
                if (force || VisibilityDirty) {
                    if (annotationFlags > 0) {
                        GetWidgetDictionary().SetInteger("F", annotationFlags, true);
                    } else {
                        GetWidgetDictionary().RemoveKey("F");
                    }
                }

                // Creates /MK when needed and writes /R even when it is 0.
                if (force || RotationDirty) {
                    PdfDictionary mk = GetWidgetDictionary().GetDictionary("MK", false);
                    if (mk == null) {
                        mk = PdfDictionary.Create(GetWidgetDictionary().GetDocument());
                        GetWidgetDictionary().AddEntry("MK", mk);
                    }

                    mk.SetInteger("R", rotation, true);
                    mk.SetAutoRebuild(true);
                }

                // A non-empty value is written in a form that depends on the kind. Text and choice
                // values also ask for an appearance rebuild; button states are shown by switching
                // /AS.
                if (force || ValueDirty) {
                    if (currentValue.Length > 0) {
                        ByteBuffer buffer = new ByteBuffer();
                        if (kind == FormFieldKind.CheckBox) {
                            // "Yes", "true", "On" and "1" count as checked and write the on-state
                            // name from GetOnStateName, falling back to "Yes", to both /AS and /V.
                            // Any other non-empty value writes "Off" to both.
                            if (StringHelper.EqualsOrdinal(currentValue, "Yes") || StringHelper.EqualsOrdinal(currentValue, "true") || StringHelper.EqualsOrdinal(currentValue, "On") || StringHelper.EqualsOrdinal(currentValue, "1")) {
                                string onState = GetOnStateName(GetWidgetDictionary());
                                GetWidgetDictionary().SetName("AS", onState, true);
                                GetWidgetDictionary().SetName("V", onState, true);
                            } else {
                                GetWidgetDictionary().SetName("AS", "Off", true);
                                GetWidgetDictionary().SetName("V", "Off", true);
                            }
                        } else if (kind == FormFieldKind.RadioGroup) {
                            // Each dictionary kid whose on-state name equals the new value gets
                            // that state in /AS, and all other kids get "Off". For example, the
                            // value "B" with kids named "A" and "B" gives "Off" and "B". A group
                            // without kids is its own widget, and its /AS follows only if it
                            // showed the old value.
                            string oldValue = GetWidgetDictionary().GetStringValue("V", "", false);
                            GetWidgetDictionary().SetName("V", currentValue, true);
                            PdfArray kids = GetWidgetDictionary().GetArray("Kids", false);
                            if (kids != null) {
                                for (int i = 0; i < kids.GetCount(); i++) {
                                    PdfObject kid = kids.GetResolved(i, true);
                                    if (PdfObject.IsType(kid, 4)) {
                                        if (ReadFieldName((PdfDictionary)kid, FormFieldKind.RadioButton).Equals(currentValue)) {
                                            ((PdfDictionary)kid).SetName("AS", currentValue, true);
                                        } else {
                                            ((PdfDictionary)kid).SetName("AS", "Off", true);
                                        }

                                        PdfObject kidParent = kid.Parent;
                                        if (PdfObject.IsType(kidParent, 8)) {
                                            ((PdfIndirectObject)kidParent).IncrementRefCount();
                                        }
                                    }
                                }
                            } else if (oldValue.Length > 0 && StringHelper.EqualsOrdinal(GetWidgetDictionary().GetStringValue("AS", "", false), oldValue)) {
                                GetWidgetDictionary().SetName("AS", currentValue, true);
                            }
                        } else if (kind == FormFieldKind.RadioButton) {
                            // A button's /AS follows the parent's in-memory value, not the PDF, so
                            // the parent's SetCurrentValue must happen before this pass runs.
                            if (ParentField != null) {
                                if (StringHelper.EqualsOrdinal(ParentField.GetCurrentValue(), GetOnValue())) {
                                    GetWidgetDictionary().SetName("AS", GetOnValue(), true);
                                } else {
                                    GetWidgetDictionary().SetName("AS", "Off", true);
                                }
                            }
                        } else if (kind == FormFieldKind.Text) {
                            PdfHelper.WriteTextString(currentValue, buffer);
                            GetWidgetDictionary().SetBuffer("V", buffer, true);
                            rebuildAppearance = true;
                        } else if (kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox) {
                            PdfHelper.WriteTextString(currentValue, buffer);
                            GetWidgetDictionary().SetBuffer("V", buffer, true);
                            rebuildAppearance = true;
                        }
                    } else if (kind == FormFieldKind.RadioButton) {
                        if (ParentField != null) {
                            if (StringHelper.EqualsOrdinal(ParentField.GetCurrentValue(), GetOnValue())) {
                                GetWidgetDictionary().SetName("AS", GetOnValue(), true);
                            } else {
                                GetWidgetDictionary().SetName("AS", "Off", true);
                            }
                        }
                    } else {
                        // An empty value clears both /V and /AS. Text, combo and list boxes then get
                        // a rebuilt, empty appearance.
                        GetWidgetDictionary().RemoveKey("V");
                        GetWidgetDictionary().RemoveKey("AS");
                        if (kind == FormFieldKind.Text || kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox) {
                            rebuildAppearance = true;
                        }
                    }
                }

                // An empty default removes /DV for every kind. RadioButton, Signature and
                // PushButton fields write nothing for a non-empty default.
                if (force || DefaultValueDirty) {
                    if (defaultValue.Length > 0) {
                        // Accepts "Yes", "true" and "1" and always writes the name /Yes. Unlike
                        // the value pass above, "On" is not in this list and writes /Off.
                        if (kind == FormFieldKind.CheckBox) {
                            if (StringHelper.EqualsOrdinal(defaultValue, "Yes") || StringHelper.EqualsOrdinal(defaultValue, "true") || StringHelper.EqualsOrdinal(defaultValue, "1")) {
                                GetWidgetDictionary().SetName("DV", "Yes", true);
                            } else {
                                GetWidgetDictionary().SetName("DV", "Off", true);
                            }
                        } else if (kind == FormFieldKind.RadioGroup) {
                            GetWidgetDictionary().SetName("DV", defaultValue, true);
                        } else if (kind == FormFieldKind.Text || kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox) {
                            ByteBuffer buffer = new ByteBuffer();
                            PdfHelper.WriteTextString(defaultValue, buffer);
                            GetWidgetDictionary().SetBuffer("DV", buffer, true);
                        }
                    } else {
                        GetWidgetDictionary().RemoveKey("DV");
                    }
                }

                // Applies only to text fields. A value of 0 or less removes /MaxLen.
                if (kind == FormFieldKind.Text) {
                    if (force || MaxLengthDirty) {
                        if (maxLength > 0) {
                            GetWidgetDictionary().SetInteger("MaxLen", maxLength, true);
                        } else {
                            GetWidgetDictionary().RemoveKey("MaxLen");
                        }
                    }
                }

                // Reuses the /Opt array that FindInheritedAttribute finds, which may belong to an
                // ancestor, and otherwise creates one on the widget. The array is cleared and
                // refilled from the cached options string.
                if (kind == FormFieldKind.ComboBox || kind == FormFieldKind.ListBox) {
                    if (force || OptionsDirty) {
                        PdfArray optArray = null;
                        PdfObject optObj = FormField.FindInheritedAttribute(GetWidgetDictionary(), "Opt");
                        if (optObj != null && PdfObject.IsType(optObj, 1)) {
                            optArray = (PdfArray)optObj;
                        }

                        if (optArray == null) {
                            optArray = PdfArray.Create(GetWidgetDictionary().GetDocument());
                            GetWidgetDictionary().AddEntry("Opt", optArray);
                        }

                        optArray.Clear();
                        foreach (string line in StringHelper.SplitUntrimmed(options, "\r\n")) {
                            string[] parts = StringHelper.SplitUntrimmed(line, "=");
                            // A line with exactly one "=" becomes a two-string pair with the right
                            // part first. For example, "Red=r" is written as [(r) (Red)], the
                            // reverse of how ReadFromDictionary joined it. A line with no "=" or
                            // with several is written whole as one string.
                            if (parts.Length == 2) {
                                PdfArray pair = PdfArray.Create(GetWidgetDictionary().GetDocument());
                                optArray.Add(pair);
                                ByteBuffer pairBuffer = new ByteBuffer();
                                PdfHelper.WriteTextString(parts[1], pairBuffer);
                                pair.AddRaw(pairBuffer.ToByteArray(), 0);
                                pairBuffer = new ByteBuffer();
                                PdfHelper.WriteTextString(parts[0], pairBuffer);
                                pair.AddRaw(pairBuffer.ToByteArray(), 0);
                                pair.SetFormatted(true);
                            } else {
                                ByteBuffer itemBuffer = new ByteBuffer();
                                PdfHelper.WriteTextString(line, itemBuffer);
                                optArray.AddRaw(itemBuffer.ToByteArray(), 0);
                            }
                        }

                        optArray.SetFormatted(true);
                    }
                }

                // Caption and action apply only to push buttons. Changing the caption on any other
                // kind is refused by its setter.
                if (kind == FormFieldKind.PushButton) {
                    if (force || CaptionDirty) {
                        PdfDictionary mk = GetWidgetDictionary().GetDictionary("MK", false);
                        // A new /MK gets a one-entry /BG array. An existing /MK keeps its own
                        // background.
                        if (mk == null) {
                            mk = PdfDictionary.Create(GetWidgetDictionary().GetDocument());
                            GetWidgetDictionary().AddEntry("MK", mk);
                            PdfArray background = PdfArray.Create(GetWidgetDictionary().GetDocument());
                            background.AddDoubleValue(0.75293, true);
                            background.SetFormatted(true);
                            mk.AddEntry("BG", background);
                        }

                        ByteBuffer captionBuffer = new ByteBuffer();
                        PdfHelper.WriteTextString(buttonCaption, captionBuffer);
                        mk.SetBuffer("CA", captionBuffer, true);
                        mk.SetAutoRebuild(true);
                        rebuildAppearance = true;
                    }

                    if (force || ActionDirty) {
                        // With EnforcePdfA set or an empty script, the whole /A entry is removed,
                        // including actions that are not scripts. A new /A gets /S /JavaScript,
                        // while an existing /A keeps its /S and only has /JS replaced.
                        if (!EnforcePdfA && javaScriptAction.Length > 0) {
                            PdfDictionary action = GetWidgetDictionary().GetDictionary("A", false);
                            if (action == null) {
                                action = PdfDictionary.Create(GetWidgetDictionary().GetDocument());
                                action.SetName("S", "JavaScript", true);
                                GetWidgetDictionary().AddEntry("A", action);
                            }

                            ByteBuffer jsBuffer = new ByteBuffer();
                            jsBuffer.PutString(javaScriptAction);
                            action.SetBuffer("JS", jsBuffer, true);
                            action.SetAutoRebuild(true);
                        } else {
                            GetWidgetDictionary().RemoveKey("A");
                        }
                    }
                }

                // Rebuilds the widget dictionary when anything was flagged or forced. HasChanges
                // is still valid here because the flags are cleared only by the callers, not by
                // this method.
                if (force || HasChanges()) {
                    GetWidgetDictionary().SetAutoRebuild(true);
                    widgetRef.ResolveTarget().IncrementRefCount();
                }

                // The rebuild reads the fonts of the widget's page, so a widget whose page is
                // unknown (index -1) keeps its old appearance.
                if (rebuildAppearance && pageIndex >= 0) {
                    ContentContainer2 content = null;
                    PdfStream stream = null;
                    // Looks for an existing normal appearance first. A state dictionary with
                    // exactly one entry is unwrapped to that entry, and one with several entries
                    // is not patched.
                    PdfDictionary apDict = GetWidgetDictionary().GetDictionary("AP", false);
                    if (apDict != null) {
                        PdfObject normalObj = apDict.ResolveValue("N", true);
                        if (PdfObject.IsType(normalObj, 4) && ((PdfDictionary)normalObj).GetCount() == 1) {
                            normalObj = ((PdfDictionary)normalObj).GetObjectAt(0);
                        }

                        // Only a stream can be patched. Otherwise stream stays null, and a new
                        // appearance is built below to replace /N.
                        if (PdfObject.IsType(normalObj, 13)) {
                            stream = (PdfStream)normalObj;
                            if (EnforcePdfA && PdfALevel == 2) {
                                stream.SetEndPadding(PdfConstants.LineFeed);
                            }

                            // The stream is decoded and parsed into a content tree so that text,
                            // rectangles and positioning can be edited and written back.
                            string source = StringHelper.BytesAsText(stream.GetDecodedData());
                            content = new ContentContainer2();
                            // processor.contentStreams is indexed by pageIndex, which is known
                            // here.
                            ContentStreamUtil.ParseContentStream(source, null, content, processor.contentStreams[pageIndex], processor);
                            bool changed = false;
                            string text = content.GetText();
                            // The whole existing text is swapped for the new value, and the stream
                            // is rewritten only when the two differ. List boxes are handled
                            // separately below.
                            if (kind == FormFieldKind.Text || kind == FormFieldKind.ComboBox) {
                                if (!text.Equals(currentValue)) {
                                    content.ReplaceText(text, currentValue);
                                    changed = true;
                                }
                            } else if (kind == FormFieldKind.PushButton) {
                                // The box is resized in place, but only when its third and fourth
                                // entries are reals. The caption then replaces the existing text.
                                PdfArray bbox = stream.GetDictionary().GetArray("BBox", false);
                                if (bbox != null && bbox.GetCount() == 4 && bbox.Get(2) is PdfReal && bbox.Get(3) is PdfReal) {
                                    ((PdfReal)bbox.Get(2)).SetDouble(width);
                                    ((PdfReal)bbox.Get(3)).SetDouble(height);
                                }

                                content.ReplaceText(text, buttonCaption);
                                List<ContentOperator> tdOps = new List<ContentOperator>();
                                content.CollectTextShowOperators("Td", tdOps);
                                // The caption is centred only when exactly one Td operator exists
                                // and a font can be found next to it.
                                if (tdOps.Count == 1) {
                                    TextStyle fontStyle = null;
                                    ContentContainer parent = tdOps[0].GetParent();
                                    // Searches the Td's siblings in order. A SetFontOperator wins.
                                    // Otherwise the code accepts a generic Tf operator with one
                                    // numeric operand whose preceding raw item starts with "/",
                                    // such as "/F1" then "12 Tf", which gives font "F1" at size
                                    // 12. An operand that fails to parse moves on to the next
                                    // child.
                                    for (int j = 0; j < parent.GetChildren().Count; j++) {
                                        if (parent.GetChildren()[j] is SetFontOperator) {
                                            fontStyle = new TextStyle();
                                            fontStyle.SetFontName(((SetFontOperator)parent.GetChildren()[j]).GetFontName());
                                            fontStyle.SetFontSize(((SetFontOperator)parent.GetChildren()[j]).GetFontSize());
                                            break;
                                        }

                                        if (j > 0 && parent.GetChildren()[j] is ContentOperator && StringHelper.EqualsOrdinal(((ContentOperator)parent.GetChildren()[j]).GetOperatorName(), "Tf") && parent.GetChildren()[j - 1] is RawContent && parent.GetChildren()[j - 1].Serialize().StartsWith("/", StringComparison.Ordinal)) {
                                            string fontName = StringHelper.RestFrom(parent.GetChildren()[j - 1].Serialize(), 1).Trim();
                                            ContentOperator op = (ContentOperator)parent.GetChildren()[j];
                                            if (op.GetOperands().Length == 1) {
                                                try {
                                                    double size = double.Parse(op.GetOperands()[0], CultureInfo.InvariantCulture);
                                                    fontStyle = new TextStyle();
                                                    fontStyle.SetFontName(fontName);
                                                    fontStyle.SetFontSize(size);
                                                    break;
                                                } catch (Exception) {
                                                    continue;
                                                }
                                            }
                                        }
                                    }

                                    // The found font only decides whether to recentre. The offsets
                                    // use the style template. Caption "OK" at size 12 in a 70 by
                                    // 25 box measures 2 * 6 = 12, so x = (70 - 12) / 2 = 29 and y
                                    // = (25 - 12) / 2 = 6.5. Negative offsets are raised to 0, and
                                    // a measuring failure keeps x 2 and y 0.
                                    if (fontStyle != null) {
                                        double x = 2.0;
                                        double y = 0.0;
                                        try {
                                            x = (width - FormField.MeasureTextWidth(buttonCaption, style)) / 2.0;
                                            y = (height - FormField.GetFontSize(buttonCaption, style)) / 2.0;
                                        } catch (Exception) {
                                        }

                                        if (x < 0.0) {
                                            x = 0.0;
                                        }

                                        if (y < 0.0) {
                                            y = 0.0;
                                        }

                                        tdOps[0].SetOperand(0, PdfHelper.FormatNumber(x));
                                        tdOps[0].SetOperand(1, PdfHelper.FormatNumber(y));
                                    }
                                }

                                // A single rectangle is stretched to the new size by setting its
                                // third and fourth coordinates, the width and height positions of
                                // the RectangleOperator constructor used below.
                                List<RectangleOperator> rects = new List<RectangleOperator>();
                                content.CollectPositionedItems(rects);
                                if (rects.Count == 1) {
                                    rects[0].SetCoordinate(2, width);
                                    rects[0].SetCoordinate(3, height);
                                }

                                // A push button's appearance always counts as changed, so it is
                                // rewritten even when the caption and size were already right.
                                changed = true;
                            } else if (kind == FormFieldKind.ListBox) {
                                List<RectangleOperator> rects = new List<RectangleOperator>();
                                content.CollectPositionedItems(rects);
                                if (rects.Count == 1) {
                                    TextStyle fontStyle = null;
                                    List<SetFontOperator> fontOps = new List<SetFontOperator>();
                                    content.CollectOperators(fontOps);
                                    if (fontOps.Count > 0) {
                                        fontStyle = new TextStyle();
                                        fontStyle.SetFontName(fontOps[0].GetFontName());
                                        fontStyle.SetFontSize(fontOps[0].GetFontSize());
                                    } else {
                                        List<ContentOperator> tfOps = new List<ContentOperator>();
                                        content.CollectTextShowOperators("Tf", tfOps);
                                        if (tfOps.Count > 0 && tfOps[0].GetOperands().Length >= 1) {
                                            try {
                                                double size = double.Parse(tfOps[0].GetOperands()[tfOps[0].GetOperands().Length - 1], CultureInfo.InvariantCulture);
                                                fontStyle = new TextStyle();
                                                fontStyle.SetFontSize(size);
                                            } catch (Exception) {
                                            }
                                        }
                                    }

                                    if (fontStyle != null) {
                                        // Option names are fetched under NamesOnly, so lines match
                                        // the visible item text, and the previous mode is restored
                                        // at once. The value is then looked up among those names
                                        // by ordinal comparison.
                                        ExportMode previousMode = ExportMode;
                                        ExportMode = ExportMode.NamesOnly;
                                        string names = GetOptionsForExport();
                                        ExportMode = previousMode;
                                        int selected = -1;
                                        string value = currentValue;
                                        string[] items = StringHelper.SplitUntrimmed(names, "\r\n");
                                        for (int i = 0; i < items.Length; i++) {
                                            if (StringHelper.EqualsOrdinal(items[i], value)) {
                                                selected = i;
                                                break;
                                            }
                                        }

                                        try {
                                            double lineHeight = FormField.GetFontSize(value, fontStyle);
                                            // The highlight's bottom is height - (size + 1) *
                                            // (selected + 1) - 2. With height 60, size 12 and the
                                            // second item selected, that is 60 - 26 - 2 = 32, with
                                            // a line height of 13. A value not in the list gives
                                            // selected -1 and a bottom of height - 2.
                                            rects[0].SetCoordinate(1, height - (lineHeight + 1.0) * ((double)selected + 1.0) - 2.0);
                                            rects[0].SetCoordinate(3, lineHeight + 1.0);
                                            changed = true;
                                        } catch (Exception) {
                                        }
                                    }
                                }
                            }

                            // The edited tree is serialized as Latin-1 bytes. /Filter is removed
                            // because the new data is plain, and in incremental mode the stream is
                            // Flate-compressed again.
                            if (changed) {
                                TextBuilder builder = new TextBuilder();
                                builder.AssignText(content.Serialize().Trim());
                                stream.SetData(builder.ToLatin1Bytes());
                                if (stream.GetDictionary().GetValue("Filter") != null) {
                                    stream.GetDictionary().RemoveKey("Filter");
                                    if (processor.IsIncremental) {
                                        PdfHelper.ApplyFlateFilter(stream, false);
                                    }
                                }

                                if (PdfObject.IsType(normalObj.Parent, 8)) {
                                    ((PdfIndirectObject)normalObj.Parent).IncrementRefCount();
                                }
                            }
                        }
                    }

                    // Builds a new normal appearance when no stream could be patched. Only text,
                    // combo, push-button and list-box fields get one, and for other kinds nothing
                    // is attached.
                    if (stream == null) {
                        stream = PdfStream.Create(processor.Document);
                        // Padding is added here for any PDF/A level, while the patch path above
                        // adds it only for level 2.
                        if (EnforcePdfA) {
                            stream.SetEndPadding(PdfConstants.LineFeed);
                        }

                        PdfDictionary streamDict = PdfDictionary.Create(processor.Document);
                        stream.SetDictionary(streamDict);
                        bool build = true;
                        // Text and combo boxes get a Tx marked-content section holding a rectangle
                        // inset 2 by 1, the text at x 2 and a vertically centred y. With height 20
                        // and font size 12, y = (20 - 12) / 2 = 4. Td and TJ are added to the text
                        // object after it is placed, so they follow Tf inside it.
                        if (kind == FormFieldKind.Text || kind == FormFieldKind.ComboBox) {
                            PdfDictionary resources = PdfDictionary.Create(processor.Document);
                            resources.SetAutoRebuild(true);
                            streamDict.AddEntry("Resources", resources);
                            PdfArray bbox = PdfArray.Create(processor.Document);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(width, true);
                            bbox.AddDoubleValue(height, true);
                            bbox.SetFormatted(true);
                            streamDict.AddEntry("BBox", bbox);
                            content = new MarkedContentSection("BMC", "Tx");
                            content.AddChild(new NamedOperator("q", new string[0]));
                            content.AddChild(new RectangleOperator(2.0, 1.0, width - 4.0, height - 2.0));
                            TextObject textObject = new TextObject();
                            content.AddChild(textObject);
                            // textShaper is reset so that a non-null value after EnsureFont means
                            // the font was embedded. The value is then written as shaped glyph
                            // codes; otherwise it is written as decoded text.
                            textShaper = null;
                            SetFontOperator fontOp = new SetFontOperator(EnsureFont(style.GetFontName(), resources, currentValue, processor), style.GetFontSize(), "Tf");
                            textObject.AddChild(fontOp);
                            TextOperand operand = new TextOperand(processor.contentStreams[pageIndex], "", fontOp);
                            if (textShaper != null) {
                                TextBuilder glyphs = new TextBuilder();
                                textShaper.WriteGlyphString(currentValue, glyphs);
                                operand.SetRawText(glyphs.AsString());
                            } else {
                                operand.SetDecodedText(currentValue);
                            }

                            content.AddChild(new NamedOperator("g", new string[]
                            {
                                "1"
                            }));
                            double x = 2.0;
                            double y = 0.0;
                            try {
                                y = (height - GetFontSize(currentValue, style)) / 2.0;
                            } catch (Exception) {
                            }

                            textObject.AddChild(new ContentOperator("Td", new string[]
                            {
                                PdfHelper.FormatNumber(x),
                                PdfHelper.FormatNumber(y)
                            }, null));
                            textObject.AddChild(new ContentOperator("TJ", null, operand));
                            content.AddChild(new NamedOperator("Q", new string[0]));
                        } else if (kind == FormFieldKind.PushButton) {
                            PdfDictionary resources = PdfDictionary.Create(processor.Document);
                            resources.SetAutoRebuild(true);
                            streamDict.AddEntry("Resources", resources);
                            PdfArray bbox = PdfArray.Create(processor.Document);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(width, true);
                            bbox.AddDoubleValue(height, true);
                            bbox.SetFormatted(true);
                            streamDict.AddEntry("BBox", bbox);
                            content = new ContentContainer2();
                            content.AddChild(new NamedOperator("q", new string[0]));
                            content.AddChild(new NamedOperator("g", new string[]
                            {
                                "0.75293"
                            }));
                            content.AddChild(new RectangleOperator(0.0, 0.0, width, height));
                            content.AddChild(new NamedOperator("f", new string[0]));
                            content.AddChild(new NamedOperator("G", new string[]
                            {
                                "0"
                            }));
                            content.AddChild(new RectangleOperator(0.5, 0.5, width - 1.0, height - 1.0));
                            content.AddChild(new NamedOperator("s", new string[0]));
                            content.AddChild(new NamedOperator("Q", new string[0]));
                            TextObject textObject = new TextObject();
                            content.AddChild(textObject);
                            textShaper = null;
                            SetFontOperator fontOp = new SetFontOperator(EnsureFont(style.GetFontName(), resources, buttonCaption, processor), style.GetFontSize(), "Tf");
                            textObject.AddChild(fontOp);
                            TextOperand operand = new TextOperand(processor.contentStreams[pageIndex], "", fontOp);
                            if (textShaper != null) {
                                TextBuilder glyphs = new TextBuilder();
                                textShaper.WriteGlyphString(buttonCaption, glyphs);
                                operand.SetRawText(glyphs.AsString());
                            } else {
                                operand.SetDecodedText(buttonCaption);
                            }

                            double x = 2.0;
                            double y = 0.0;
                            try {
                                x = (width - MeasureTextWidth(buttonCaption, style)) / 2.0;
                                y = (height - GetFontSize(buttonCaption, style)) / 2.0;
                            } catch (Exception) {
                            }

                            if (x < 0.0) {
                                x = 0.0;
                            }

                            if (y < 0.0) {
                                y = 0.0;
                            }

                            textObject.AddChild(new ContentOperator("Td", new string[]
                            {
                                PdfHelper.FormatNumber(x),
                                PdfHelper.FormatNumber(y)
                            }, null));
                            textObject.AddChild(new ContentOperator("TJ", null, operand));
                        } else if (kind == FormFieldKind.ListBox) {
                            PdfDictionary resources = PdfDictionary.Create(processor.Document);
                            resources.SetAutoRebuild(true);
                            streamDict.AddEntry("Resources", resources);
                            PdfArray bbox = PdfArray.Create(processor.Document);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(0.0, true);
                            bbox.AddDoubleValue(width, true);
                            bbox.AddDoubleValue(height, true);
                            bbox.SetFormatted(true);
                            streamDict.AddEntry("BBox", bbox);
                            MarkedContentSection marked = new MarkedContentSection("BMC", "Tx");
                            if (content != null) {
                                content.AddChild(marked);
                            }

                            content = marked;
                            ExportMode previousMode = ExportMode;
                            ExportMode = ExportMode.NamesOnly;
                            string names = GetOptionsForExport();
                            ExportMode = previousMode;
                            int i;
                            int selected = -1;
                            string value = currentValue;
                            string[] items = StringHelper.SplitUntrimmed(names, "\r\n");
                            i = 0;
                            for (; i < items.Length; i++) {
                                if (StringHelper.EqualsOrdinal(items[i], value)) {
                                    selected = i;
                                    break;
                                }
                            }

                            // The highlight colour is written as CMYK only under PDF/A when the
                            // page's content stream reports a CMYK colour space. Otherwise it is
                            // written as RGB.
                            bool cmyk = false;
                            if (EnforcePdfA && pageIndex >= 0 && pageIndex < processor.contentStreams.Count) {
                                cmyk = processor.contentStreams[pageIndex].HasCmykColorSpace();
                            }

                            if (!cmyk) {
                                content.AddChild(new NamedOperator("rg", new string[]
                                {
                                    "0.600006",
                                    "0.756866",
                                    "0.854904"
                                }));
                            } else {
                                content.AddChild(new NamedOperator("k", new string[]
                                {
                                    "0.29816",
                                    "0.114677",
                                    "0",
                                    "0.145096"
                                }));
                            }

                            // The highlight uses the same formula as the patch path and spans
                            // width - 2 starting at x 1. A value missing from the list places it
                            // at height - 2.
                            double fontHeight = FormField.GetFontSize(value, style);
                            double lineHeight = fontHeight;
                            double rectX = 1.0;
                            double rectY = height - (lineHeight + 1.0) * ((double)selected + 1.0) - 2.0;
                            content.AddChild(new RectangleOperator(rectX, rectY, width - 2.0, lineHeight + 1.0));
                            content.AddChild(new NamedOperator("f", new string[0]));
                            SetFontOperator fontOp = null;
                            i = 0;
                            // Every item gets its own text object with a Td at x 2 and y = height
                            // - (size + 1) * (i + 1). For height 60 and size 12, that puts items
                            // at 47, 34 and 21.
                            for (; i < items.Length; i++) {
                                TextObject textObject = new TextObject();
                                content.AddChild(textObject);
                                // Only the first item's text object carries Tf and the fill
                                // colour. The font is ensured for all items joined by spaces, so
                                // an embedded font covers every item's glyphs, and later items
                                // reuse fontOp.
                                if (i == 0) {
                                    string joined = items[0];
                                    for (int k = 1; k < items.Length; k++) {
                                        joined = joined + " " + items[k];
                                    }

                                    textShaper = null;
                                    fontOp = new SetFontOperator(EnsureFont(style.GetFontName(), resources, joined, processor), style.GetFontSize(), "Tf");
                                    textObject.AddChild(fontOp);
                                    textObject.AddChild(new NamedOperator("g", new string[]
                                    {
                                        "0"
                                    }));
                                }

                                textObject.AddChild(new ContentOperator("Td", new string[]
                                {
                                    "2",
                                    PdfHelper.FormatNumber(height - (lineHeight + 1.0) * ((double)i + 1.0))
                                }, null));
                                TextOperand operand = new TextOperand(processor.contentStreams[pageIndex], "", fontOp);
                                if (textShaper != null) {
                                    TextBuilder glyphs = new TextBuilder();
                                    textShaper.WriteGlyphString(items[i], glyphs);
                                    operand.SetRawText(glyphs.AsString());
                                } else {
                                    operand.SetDecodedText(items[i]);
                                }

                                textObject.AddChild(new ContentOperator("TJ", null, operand));
                            }
                        } else {
                            // Kinds without a builder leave the field with no new appearance.
                            build = false;
                        }

                        // The new stream is compressed in incremental mode and written as a new
                        // indirect object. /AP is created when the widget lacks one.
                        if (build) {
                            TextBuilder builder = new TextBuilder();
                            builder.AssignText(content.Serialize().Trim());
                            stream.SetData(builder.ToLatin1Bytes());
                            if (processor.IsIncremental) {
                                PdfHelper.ApplyFlateFilter(stream, false);
                            }

                            PdfReference streamRef = PdfReference.Create(processor.Document);
                            PdfHelper.WriteElementReference(processor, stream, streamRef);
                            if (apDict == null) {
                                apDict = PdfDictionary.Create(processor.Document);
                                GetWidgetDictionary().AddEntry("AP", apDict);
                            }

                            // Under PDF/A, a push button's /N becomes a state dictionary with the
                            // single state "OFF", and /AS is set to "OFF". Every other case points
                            // /N straight at the stream.
                            if (EnforcePdfA && kind == FormFieldKind.PushButton) {
                                PdfDictionary normalDict = PdfDictionary.Create(processor.Document);
                                normalDict.SetReference("OFF", streamRef, true);
                                normalDict.SetAutoRebuild(true);
                                apDict.AddEntry("N", normalDict);
                                GetWidgetDictionary().SetName("AS", "OFF", false);
                            } else {
                                apDict.SetReference("N", streamRef, true);
                            }

                            apDict.SetAutoRebuild(true);
                            if (PdfObject.IsType(stream.Parent, 8)) {
                                ((PdfIndirectObject)stream.Parent).IncrementRefCount();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when a widget already exists. Otherwise it creates a widget dictionary for
        /// this field's kind, registers it as a new indirect object, and then writes every cached
        /// property through a forced ApplyChanges. That forced pass also links the widget into its
        /// page and builds its appearance. The dirty flags are cleared at the end.
        /// </summary>
        public void CreateWidget(PageContentProcessor processor, TextStyle style) {
            if (widgetRef == null) {
                AppearanceTemplate = (TextStyle)style.Clone();
                PdfDictionary dict = PdfDictionary.Create(processor.Document);
                dict.SetName("Type", "Annot", true);
                dict.SetName("Subtype", "Widget", true);
                // /Ff is written here before the forced pass, because the flag pass starts from
                // the stored /Ff. This keeps the push-button, radio and combo bits that fieldFlags
                // cannot express.
                if (kind == FormFieldKind.PushButton) {
                    dict.SetName("FT", "Btn", true);
                    dict.SetInteger("Ff", PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_PUSHBUTTON), true);
                } else if (kind == FormFieldKind.CheckBox) {
                    dict.SetName("FT", "Btn", true);
                } else if (kind == FormFieldKind.RadioGroup) {
                    dict.SetName("FT", "Btn", true);
                    dict.SetInteger("Ff", PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_RADIO), true);
                    // A new radio group starts with only NoToggleToOff set, so the forced flag
                    // pass writes that bit.
                    fieldFlags = PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff);
                } else if (kind == FormFieldKind.Text) {
                    dict.SetName("FT", "Tx", true);
                } else if (kind == FormFieldKind.ComboBox) {
                    dict.SetName("FT", "Ch", true);
                    dict.SetInteger("Ff", PdfHelper.EnumToFlagBit(FieldFlagBits.FIELD_COMBO), true);
                } else if (kind == FormFieldKind.ListBox) {
                    dict.SetName("FT", "Ch", true);
                } else if (kind == FormFieldKind.Signature) {
                    dict.SetName("FT", "Sig", true);
                } else if (kind == FormFieldKind.RadioButton && ParentField != null) {
                    dict.SetReference("Parent", ParentField.GetWidget(), false);
                    fieldFlags = ParentField.GetFieldFlags();
                }

                widgetRef = PdfReference.Create(processor.Document);
                PdfHelper.WriteElementReference(processor, dict, widgetRef);
                ApplyChanges(processor, true);
                ClearDirtyFlags();
            }
        }

        /// <summary>
        /// Replaces the widget reference and reloads every cached value from it, discarding unsaved
        /// edits.
        /// </summary>
        public void Attach(PdfReference widget) {
            widgetRef = widget;
            ReadFromDictionary();
        }

        /// <summary>
        /// Installs an /AP /N state dictionary with two states, one keyed by the current onValue
        /// and one keyed by "Off". Missing /MK /BG and /BC entries are filled with [1 1 1] and [0 0
        /// 0], while existing ones are kept. /AS and /V are not touched, so the value pass of
        /// ApplyChanges must select a state.
        /// </summary>
        public void SetValueAppearance(PdfReference onAppearance, PdfReference offAppearance, PdfDocument document) {
            PdfDictionary states = PdfDictionary.Create(document);
            states.SetReference(onValue, onAppearance, true);
            states.SetReference("Off", offAppearance, true);
            states.SetAutoRebuild(true);
            PdfDictionary appearance = PdfDictionary.Create(document);
            appearance.AddEntry("N", states);
            appearance.SetAutoRebuild(true);
            GetWidgetDictionary().AddEntry("AP", appearance);
            PdfDictionary mk = GetWidgetDictionary().GetDictionary("MK", false);
            if (mk == null) {
                mk = PdfDictionary.Create(document);
                GetWidgetDictionary().AddEntry("MK", mk);
            }

            PdfArray background = mk.GetArray("BG", false);
            if (background == null) {
                background = PdfArray.Create(document);
                background.AddInt(1);
                background.AddInt(1);
                background.AddInt(1);
                background.SetFormatted(true);
                mk.AddEntry("BG", background);
            }

            PdfArray border = mk.GetArray("BC", false);
            if (border == null) {
                border = PdfArray.Create(document);
                border.AddInt(0);
                border.AddInt(0);
                border.AddInt(0);
                border.SetFormatted(true);
                mk.AddEntry("BC", border);
            }

            mk.SetAutoRebuild(true);
            GetWidgetDictionary().SetAutoRebuild(true);
        }

        /// <summary>
        /// Works the same as SetValueAppearance but keys the on state as "Yes". That matches
        /// GetOnStateName's fallback and the /DV name written for checked check boxes.
        /// </summary>
        public void SetYesOffAppearance(PdfReference onAppearance, PdfReference offAppearance, PdfDocument document) {
            PdfDictionary states = PdfDictionary.Create(document);
            states.SetReference("Yes", onAppearance, true);
            states.SetReference("Off", offAppearance, true);
            states.SetAutoRebuild(true);
            PdfDictionary appearance = PdfDictionary.Create(document);
            appearance.AddEntry("N", states);
            appearance.SetAutoRebuild(true);
            GetWidgetDictionary().AddEntry("AP", appearance);
            PdfDictionary mk = GetWidgetDictionary().GetDictionary("MK", false);
            if (mk == null) {
                mk = PdfDictionary.Create(document);
                GetWidgetDictionary().AddEntry("MK", mk);
            }

            PdfArray background = mk.GetArray("BG", false);
            if (background == null) {
                background = PdfArray.Create(document);
                background.AddInt(1);
                background.AddInt(1);
                background.AddInt(1);
                background.SetFormatted(true);
                mk.AddEntry("BG", background);
            }

            PdfArray border = mk.GetArray("BC", false);
            if (border == null) {
                border = PdfArray.Create(document);
                border.AddInt(0);
                border.AddInt(0);
                border.AddInt(0);
                border.SetFormatted(true);
                mk.AddEntry("BC", border);
            }

            mk.SetAutoRebuild(true);
            GetWidgetDictionary().SetAutoRebuild(true);
        }

        /// <summary>
        /// Falls back to FallbackName when the name is empty. For a radio button this is its
        /// on-state name rather than /T.
        /// </summary>
        public string GetShortName() {
            string name = GetOnValue();
            if (name.Length == 0) {
                return FallbackName;
            }

            return name;
        }

        /// <summary>
        /// Recurses through ParentField, so the parent's whole path is used. Only a field without
        /// ParentField uses the stored prefix.
        /// </summary>
        public string GetParentName() {
            if (ParentField != null) {
                return ParentField.GetFullName();
            }

            return parentName;
        }

        /// <summary>
        /// Joins the prefix and short name with a dot. For example, a parent "form" and name
        /// "email" give "form.email", and an empty prefix gives just "email".
        /// </summary>
        public string GetFullName() {
            if (GetParentName().Length == 0) {
                return GetShortName();
            }

            return GetParentName() + "." + GetShortName();
        }

        public int GetKindCode() {
            return PdfHelper.EnumToInt(kind);
        }

        public int GetFieldFlags() {
            return fieldFlags;
        }

        /// <summary>
        /// Raises FlagsDirty only on a real change.
        /// </summary>
        public void SetFieldFlags(int flags) {
            if (fieldFlags != flags) {
                fieldFlags = flags;
                FlagsDirty = true;
            }
        }

        public int GetAnnotationFlags() {
            return annotationFlags;
        }

        /// <summary>
        /// Raises VisibilityDirty, so ApplyChanges writes /F.
        /// </summary>
        public void SetAnnotationFlags(int flags) {
            if (annotationFlags != flags) {
                annotationFlags = flags;
                VisibilityDirty = true;
            }
        }

        public int GetRotation() {
            return rotation;
        }

        /// <summary>
        /// Negative values and values that are not multiples of 90 are ignored without error.
        /// Values of 360 and above wrap, so 450 becomes 90. A value equal to the current rotation
        /// is a no-op.
        /// </summary>
        public void SetRotation(int degrees) {
            if (degrees != rotation) {
                if (degrees < 0 || degrees % 90 != 0) {
                    return;
                }

                rotation = degrees % 360;
                RotationDirty = true;
            }
        }

        /// <summary>
        /// Geometry getters return formatted numbers and setters take strings. Each setter parses
        /// its argument, throws on text that is not a number, and raises RectDirty even when the
        /// value is unchanged.
        /// </summary>
        public string GetLeft() {
            return PdfHelper.FormatNumber(left);
        }

        public void SetLeft(string value) {
            left = double.Parse(value);
            RectDirty = true;
        }

        public string GetBottom() {
            return PdfHelper.FormatNumber(bottom);
        }

        public void SetBottom(string value) {
            bottom = double.Parse(value);
            RectDirty = true;
        }

        public string GetWidth() {
            return PdfHelper.FormatNumber(width);
        }

        public void SetWidth(string value) {
            width = double.Parse(value);
            RectDirty = true;
        }

        public string GetHeight() {
            return PdfHelper.FormatNumber(height);
        }

        public void SetHeight(string value) {
            height = double.Parse(value);
            RectDirty = true;
        }

        public int GetPageIndex() {
            return pageIndex;
        }

        public string GetOnValue() {
            return onValue;
        }

        /// <summary>
        /// The string setters compare with Equals before raising their flag, so a null argument
        /// throws NullReferenceException and an unchanged value leaves the field clean.
        /// </summary>
        public void SetOnValue(string value) {
            if (!value.Equals(onValue)) {
                onValue = value;
                StateDirty = true;
            }
        }

        public string GetTooltip() {
            return tooltip;
        }

        public void SetTooltip(string value) {
            if (!value.Equals(tooltip)) {
                tooltip = value;
                TooltipDirty = true;
            }
        }

        public string GetCurrentValue() {
            return currentValue;
        }

        /// <summary>
        /// Setting a radio group's value here and then calling ApplyChanges on the group and on
        /// each button is the order the value pass needs: the group switches its kids' /AS, and
        /// each button reads the group's value.
        /// </summary>
        public void SetCurrentValue(string value) {
            if (!value.Equals(currentValue)) {
                currentValue = value;
                ValueDirty = true;
            }
        }

        public string GetDefaultValue() {
            return defaultValue;
        }

        public void SetDefaultValue(string value) {
            if (!value.Equals(defaultValue)) {
                defaultValue = value;
                DefaultValueDirty = true;
            }
        }

        public int GetMaxLength() {
            return maxLength;
        }

        /// <summary>
        /// Ignored for every kind except Text. A value of 0 or less later removes /MaxLen.
        /// </summary>
        public void SetMaxLength(int value) {
            if (kind == FormFieldKind.Text) {
                maxLength = value;
                MaxLengthDirty = true;
            }
        }

        /// <summary>
        /// With NamesAndValues, a pair "a=b" becomes a, ExportSeparator, b. ValuesOnly keeps only
        /// b, and any other mode keeps only a. Plain lines stay whole, except under ValuesOnly,
        /// where they become empty lines. With options "Red=r" and "Blue" and separator "|", the
        /// results are "Red|r" plus "Blue", "r" plus an empty line, and "Red" plus "Blue".
        /// </summary>
        public string GetOptionsForExport() {
            if (options.Length > 0) {
                string result = "";
                string[] lines = StringHelper.SplitUntrimmed(options, "\r\n");
                for (int i = 0; i < lines.Length; i++) {
                    string[] parts = StringHelper.SplitUntrimmed(lines[i], "=");
                    if (ExportMode == ExportMode.NamesAndValues) {
                        if (parts.Length == 2) {
                            result = result + parts[0] + ExportSeparator + parts[1];
                        } else {
                            result += lines[i];
                        }
                    } else if (ExportMode == ExportMode.ValuesOnly) {
                        if (parts.Length == 2) {
                            result += parts[1];
                        }
                    } else if (parts.Length == 2) {
                        result += parts[0];
                    } else {
                        result += lines[i];
                    }

                    if (i < lines.Length - 1) {
                        result += "\r\n";
                    }
                }

                return result;
            }

            return options;
        }

        /// <summary>
        /// Ignored unless the field is a list or combo box; otherwise OptionsDirty is always
        /// raised. A line split by ExportSeparator into exactly two parts is stored as the pair
        /// "a=b", so "Red|r" becomes "Red=r". Any other line is stored as is, and a plain line that
        /// already holds one "=" will later be written as a pair.
        /// </summary>
        public void SetOptions(string value) {
            if (kind == FormFieldKind.ListBox || kind == FormFieldKind.ComboBox) {
                options = "";
                string[] lines = StringHelper.SplitUntrimmed(value, "\r\n");
                for (int i = 0; i < lines.Length; i++) {
                    string[] parts = StringHelper.SplitUntrimmed(lines[i], ExportSeparator);
                    if (parts.Length == 2) {
                        options = options + parts[0] + "=" + parts[1];
                    } else {
                        options += lines[i];
                    }

                    if (i < lines.Length - 1) {
                        options += "\r\n";
                    }
                }

                OptionsDirty = true;
            }
        }

        public string GetButtonCaption() {
            return buttonCaption;
        }

        /// <summary>
        /// Ignored for kinds other than PushButton.
        /// </summary>
        public void SetButtonCaption(string value) {
            if (kind == FormFieldKind.PushButton && !value.Equals(buttonCaption)) {
                buttonCaption = value;
                CaptionDirty = true;
            }
        }

        public string GetJavaScriptAction() {
            return javaScriptAction;
        }

        /// <summary>
        /// Ignored for kinds other than PushButton. Under EnforcePdfA, a non-empty script throws
        /// EngineException, while clearing the script still works.
        /// </summary>
        public void SetJavaScriptAction(string value) {
            if (kind == FormFieldKind.PushButton && !value.Equals(javaScriptAction)) {
                if (EnforcePdfA && value.Length > 0) {
                    throw new EngineException(894, "Interactive features (Action) are not supported by PDF/A. Set EnforcePDFA to false or clear the Action property of the field.");
                }

                javaScriptAction = value;
                ActionDirty = true;
            }
        }

        /// <summary>
        /// A non-radio field's name is its /T text. A radio button is named by the first key in /AP
        /// /N that is not "Off", and the result is empty when there is no such key or no
        /// appearance.
        /// </summary>
        private string ReadFieldName(PdfDictionary dict, FormFieldKind fieldKind) {
            if (fieldKind != FormFieldKind.RadioButton) {
                return ReadTextEntry(dict, "T");
            }

            PdfDictionary appearance = dict.GetDictionary("AP", false);
            if (appearance != null) {
                PdfDictionary normal = appearance.GetDictionary("N", false);
                if (normal != null) {
                    for (int i = 0; i < normal.GetCount(); i++) {
                        if (!StringHelper.EqualsOrdinal(normal.GetKeyAt(i), "Off")) {
                            return normal.GetKeyAt(i);
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Copies the entry's bytes and decodes them as a PDF text string.
        /// </summary>
        private string ReadTextEntry(PdfDictionary dict, string key) {
            ByteBuffer buffer = new ByteBuffer();
            dict.GetBytesInto(key, false, buffer);
            return PdfHelper.ReadTextString(buffer.ToByteArray());
        }

        private string DecodeString(PdfString str) {
            ByteBuffer buffer = new ByteBuffer();
            str.WriteString(buffer);
            return PdfHelper.ReadTextString(buffer.ToByteArray());
        }

        /// <summary>
        /// Returns the /Rect array only when it has exactly four entries and each passes the
        /// numeric type check. Otherwise the result is null, and callers treat it as no rectangle.
        /// </summary>
        private PdfArray GetRectArray() {
            if (widgetRef != null) {
                PdfObject rectObj = GetWidgetDictionary().ResolveValue("Rect", true);
                if (PdfObject.IsType(rectObj, 1)) {
                    PdfArray rect = (PdfArray)rectObj;
                    if (rect.GetCount() != 4 || !PdfObject.IsType(rect.Get(0), 11) || !PdfObject.IsType(rect.Get(1), 11) || !PdfObject.IsType(rect.Get(2), 11) || !PdfObject.IsType(rect.Get(3), 11)) {
                        return null;
                    }

                    return rect;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the on state only from an /N or /D dictionary with exactly two entries, taking the
        /// first key that is not "Off". For example, /N with "Off" and "Choice" gives "Choice". Any
        /// other layout falls back to "Yes".
        /// </summary>
        private string GetOnStateName(PdfDictionary dict) {
            PdfDictionary appearance = dict.GetDictionary("AP", false);
            if (appearance != null) {
                PdfDictionary normal = appearance.GetDictionary("N", false);
                PdfDictionary down;
                if (normal != null && normal.GetCount() == 2) {
                    for (int i = 0; i < normal.GetCount(); i++) {
                        if (!StringHelper.EqualsOrdinal(normal.GetKeyAt(i), "Off")) {
                            return normal.GetKeyAt(i);
                        }
                    }
                }

                down = appearance.GetDictionary("D", false);
                if (down != null && down.GetCount() == 2) {
                    for (int i = 0; i < down.GetCount(); i++) {
                        if (!StringHelper.EqualsOrdinal(down.GetKeyAt(i), "Off")) {
                            return down.GetKeyAt(i);
                        }
                    }
                }
            }

            return "Yes";
        }

        /// <summary>
        /// Walks the page tree depth first in /Kids order, so list position equals page index. Only
        /// kids stored as references are followed. A node whose /Type is missing or "Pages" is
        /// descended into, and anything else is taken as a page.
        /// </summary>
        private void CollectPages(PdfDictionary node, List<PdfReference> pages) {
            PdfArray kids = node.GetArray("Kids", false);
            if (kids != null) {
                for (int i = 0; i < kids.GetCount(); i++) {
                    PdfObject kid = kids.GetResolved(i, false);
                    if (PdfObject.IsType(kid, 12)) {
                        PdfObject target = ((PdfReference)kid).GetResolvedValue();
                        if (PdfObject.IsType(target, 4)) {
                            if (StringHelper.EqualsOrdinal(((PdfDictionary)target).GetStringValue("Type", "Pages", false), "Pages")) {
                                CollectPages((PdfDictionary)target, pages);
                            } else {
                                pages.Add((PdfReference)kid);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole page list on every call. A document without /Root or /Pages gives an
        /// empty list.
        /// </summary>
        private List<PdfReference> GetPages(PdfDocument document) {
            List<PdfReference> pages = new List<PdfReference>();
            PdfDictionary root = document.Trailer.GetDictionary("Root", false);
            if (root != null) {
                PdfDictionary pagesNode = root.GetDictionary("Pages", false);
                if (pagesNode != null) {
                    CollectPages(pagesNode, pages);
                }
            }

            return pages;
        }

        /// <summary>
        /// An index outside the list throws EngineException 1203 when throwIfMissing is set, and
        /// otherwise returns null.
        /// </summary>
        public PdfReference GetPage(PdfDocument document, int index, bool throwIfMissing) {
            List<PdfReference> pages = GetPages(document);
            if (pages != null && index >= 0 && index < pages.Count) {
                return pages[index];
            }

            if (throwIfMissing) {
                throw new EngineException(1203, "Page index is out of bounds.");
            }

            return null;
        }

        /// <summary>
        /// Matches by object identity after resolving each /Annots entry, so the page must hold the
        /// very dictionary object returned by GetWidgetDictionary.
        /// </summary>
        private bool PageHasAnnotation(PdfDictionary annotation, PdfReference pageRef) {
            PdfObject page = pageRef.GetResolvedValue();
            if (PdfObject.IsType(page, 4)) {
                PdfArray annots = ((PdfDictionary)page).GetArray("Annots", false);
                if (annots != null) {
                    for (int i = 0; i < annots.GetCount(); i++) {
                        if ((object)annots.GetResolved(i, true) == (object)annotation) {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With /P present, the first page matching it is returned: a reference matches by object
        /// number and generation, and anything else by identity of the resolved page. No match
        /// gives -1 without scanning /Annots. Without /P, the first page listing the widget becomes
        /// the result and each later one is added to duplicates.
        /// </summary>
        private int FindPageIndex(PdfDocument document, PdfObject pageObj, List<int> duplicates) {
            int found = -1;
            List<PdfReference> pages = GetPages(document);
            if (pages != null) {
                for (int i = 0; i < pages.Count; i++) {
                    if (pageObj != null) {
                        if (PdfObject.IsType(pageObj, 12)) {
                            if (pages[i].GetObjectNumber() == ((PdfReference)pageObj).GetObjectNumber() && pages[i].GetGeneration() == ((PdfReference)pageObj).GetGeneration()) {
                                return i;
                            }
                        } else if ((object)pages[i].GetResolvedValue() == (object)pageObj) {
                            return i;
                        }
                    } else if (PageHasAnnotation(GetWidgetDictionary(), pages[i])) {
                        if (found == -1) {
                            found = i;
                        } else {
                            duplicates.Add(i);
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// The catalog must have /AcroForm, because its result is dereferenced; /DR and its /Font
        /// dictionary are created when missing. The method returns the resource name the
        /// appearance's Tf operator must use. textShaper is set only by the embedding branch.
        /// </summary>
        private string EnsureFont(string baseFont, PdfDictionary resources, string text, PageContentProcessor processor) {
            PdfDictionary acroForm = processor.GetCatalog().GetDictionary("AcroForm", false);
            PdfDictionary defaultResources = acroForm.GetDictionary("DR", false);
            if (defaultResources == null) {
                defaultResources = PdfDictionary.Create(processor.Document);
                acroForm.AddEntry("DR", defaultResources);
                acroForm.SetAutoRebuild(true);
            }

            PdfDictionary fonts = defaultResources.GetDictionary("Font", false);
            if (fonts == null) {
                fonts = PdfDictionary.Create(processor.Document);
                defaultResources.AddEntry("Font", fonts);
                defaultResources.SetAutoRebuild(true);
            }

            // Reuses a /DR font whose /BaseFont equals the requested name, but only if the /DR
            // entry is a reference. It makes sure the page resources have it and adds it to the
            // appearance's own resources. Direct font dictionaries are not reused.
            for (int i = 0; i < fonts.GetCount(); i++) {
                PdfObject fontObj = fonts.ResolveObjectAt(i, true);
                if (PdfObject.IsType(fontObj, 4)) {
                    PdfDictionary fontDict = (PdfDictionary)fontObj;
                    if (StringHelper.EqualsOrdinal(baseFont, fontDict.GetStringValue("BaseFont", "", false)) && PdfObject.IsType(fonts.ResolveObjectAt(i, false), 12)) {
                        PdfObject fontRef = fonts.ResolveObjectAt(i, false);
                        if (PdfObject.IsType(fontRef, 12)) {
                            AddFontIfMissing(fonts.GetKeyAt(i), ((PdfReference)fontRef).GetObjectNumber(), ((PdfReference)fontRef).GetGeneration(), processor);
                        }

                        if (resources != null) {
                            PdfDictionary resourceFonts = resources.GetDictionary("Font", false);
                            if (resourceFonts == null) {
                                resourceFonts = PdfDictionary.Create(processor.Document);
                                resources.AddEntry("Font", resourceFonts);
                                resources.SetAutoRebuild(true);
                            }

                            PdfHelper.AddReferenceEntry(resourceFonts, processor, ((PdfReference)fontRef).GetObjectNumber(), ((PdfReference)fontRef).GetGeneration(), fonts.GetKeyAt(i));
                            resourceFonts.SetAutoRebuild(true);
                        }

                        return fonts.GetKeyAt(i);
                    }
                }
            }

            // Under PDF/A, the font is loaded through the processor and laid out for exactly the
            // text given. Objects and font dictionaries whose object number is still 0 are
            // written. Each font with an alias is then registered in /DR, in the page's font
            // resources when the page index is valid, and in the local resources.
            if (EnforcePdfA) {
                textShaper = processor.GetOrLoadFont(baseFont);
                textShaper.Reset();
                textShaper.AppendText(text);
                textShaper.Prepare();
                textShaper.Features = "F" + PdfHelper.GenerateRandomId();
                List<FontDictionary> fontDicts = new List<FontDictionary>();
                List<ObjectWriterBase> writers = new List<ObjectWriterBase>();
                textShaper.Layout(fontDicts, writers, 0, EnforcePdfA, FontIndex);
                foreach (ObjectWriterBase writer in writers) {
                    if (writer.ObjectNumber == 0) {
                        writer.WriteObject(processor);
                    }
                }

                foreach (FontDictionary font in fontDicts) {
                    if (font.ObjectNumber == 0) {
                        font.WriteObject(processor);
                    }
                }

                foreach (FontDictionary font in fontDicts) {
                    if (font.Alias.Length > 0) {
                        PdfHelper.AddReferenceEntry(fonts, processor, font.ObjectNumber, font.Generation, font.Alias);
                        fonts.SetAutoRebuild(true);
                        if (pageIndex > -1 && pageIndex < processor.contentStreams.Count) {
                            PdfHelper.AddReferenceEntry(processor.contentStreams[pageIndex].GetFontResources(), processor, font.ObjectNumber, font.Generation, font.Alias);
                            processor.contentStreams[pageIndex].GetFontResources().SetAutoRebuild(true);
                        }

                        if (resources != null) {
                            PdfDictionary localFonts = resources.GetDictionary("Font", false);
                            if (localFonts == null) {
                                localFonts = PdfDictionary.Create(processor.Document);
                                resources.AddEntry("Font", localFonts);
                                resources.SetAutoRebuild(true);
                            }

                            PdfHelper.AddReferenceEntry(localFonts, processor, font.ObjectNumber, font.Generation, font.Alias);
                            localFonts.SetAutoRebuild(true);
                        }
                    }
                }

                // Embedding also raises the document's version through UpgradeVersion. The
                // returned name is the Features value set above, the same random "F" name used for
                // the shaper.
                processor.Document.UpgradeVersion(130, "1.3");
                return textShaper.Features;
            }

            // Without PDF/A, a new Type1 font with a random "F" alias is written and registered in
            // /DR, in the page resources when the page index is valid, and in the local resources.
            // Each call creates a new font object.
            FontDictionary newFont = new Type1Font {
                BaseFontName = baseFont
            };
            newFont.Alias = "F" + PdfHelper.GenerateRandomId();
            newFont.WriteObject(processor);
            PdfHelper.AddReferenceEntry(fonts, processor, newFont.ObjectNumber, newFont.Generation, newFont.Alias);
            fonts.SetAutoRebuild(true);
            if (pageIndex > -1 && pageIndex < processor.contentStreams.Count) {
                PdfHelper.AddReferenceEntry(processor.contentStreams[pageIndex].GetFontResources(), processor, newFont.ObjectNumber, newFont.Generation, newFont.Alias);
                processor.contentStreams[pageIndex].GetFontResources().SetAutoRebuild(true);
            }

            if (resources != null) {
                PdfDictionary pageFonts = resources.GetDictionary("Font", false);
                if (pageFonts == null) {
                    pageFonts = PdfDictionary.Create(processor.Document);
                    resources.AddEntry("Font", pageFonts);
                    resources.SetAutoRebuild(true);
                }

                PdfHelper.AddReferenceEntry(pageFonts, processor, newFont.ObjectNumber, newFont.Generation, newFont.Alias);
                pageFonts.SetAutoRebuild(true);
            }

            return newFont.Alias;
        }

        /// <summary>
        /// Adds a reference to the page's font resources only when the page index is valid and the
        /// alias is not already there. An existing entry is never overwritten.
        /// </summary>
        public void AddFontIfMissing(string alias, int objectNumber, int generation, PageContentProcessor processor) {
            if (pageIndex > -1 && pageIndex < processor.contentStreams.Count) {
                PdfDictionary existing = processor.contentStreams[pageIndex].GetFontResources().GetDictionary(alias, false);
                if (existing == null) {
                    PdfHelper.AddReferenceEntry(processor.contentStreams[pageIndex].GetFontResources(), processor, objectNumber, generation, alias);
                    processor.contentStreams[pageIndex].GetFontResources().SetAutoRebuild(true);
                }
            }
        }

        /// <summary>
        /// Reads the font from the first font operator of a normal appearance stream, falling back
        /// to the last operand of the first Tf for the size alone. If that gives nothing, it parses
        /// /DA. It needs a known page, because the page's content stream is indexed directly. A
        /// normal appearance held in a state dictionary is not parsed and goes straight to /DA.
        /// </summary>
        public TextStyle ReadDefaultAppearance(PageContentProcessor processor) {
            TextStyle style = null;
            PdfDictionary appearance = GetWidgetDictionary().GetDictionary("AP", false);
            if (appearance != null) {
                PdfObject normal = appearance.ResolveValue("N", true);
                if (PdfObject.IsType(normal, 13)) {
                    string source = StringHelper.BytesAsText(((PdfStream)normal).GetDecodedData());
                    ContentContainer2 content = new ContentContainer2();
                    ContentStreamUtil.ParseContentStream(source, null, content, processor.contentStreams[GetPageIndex()], processor);
                    List<SetFontOperator> fontOps = new List<SetFontOperator>();
                    content.CollectOperators(fontOps);
                    if (fontOps.Count > 0) {
                        style = new TextStyle();
                        style.SetFontName(fontOps[0].GetFontName());
                        style.SetFontSize(fontOps[0].GetFontSize());
                    } else {
                        List<ContentOperator> tfOps = new List<ContentOperator>();
                        content.CollectTextShowOperators("Tf", tfOps);
                        if (tfOps.Count > 0 && tfOps[0].GetOperands().Length >= 1) {
                            try {
                                double size = double.Parse(tfOps[0].GetOperands()[tfOps[0].GetOperands().Length - 1], CultureInfo.InvariantCulture);
                                style = new TextStyle();
                                style.SetFontSize(size);
                            } catch (Exception) {
                            }
                        }
                    }
                }
            }

            if (style == null) {
                string da = ReadTextEntry(GetWidgetDictionary(), "DA");
                if (da.Length > 0) {
                    // Tokens are split on single spaces and read backwards from each operator.
                    // "/F1 12 Tf 0 0 1 rg" gives font "F1", size 12 and RGB 0 0 1. "k" takes the
                    // four tokens before it as CMYK.
                    string[] tokens = StringHelper.SplitUntrimmed(da, " ");
                    for (int i = 0; i < tokens.Length; i++) {
                        if (StringHelper.EqualsOrdinal(tokens[i], "Tf") && i > 1) {
                            if (style == null) {
                                style = new TextStyle();
                            }

                            try {
                                style.SetFontName(StringHelper.RestFrom(tokens[i - 2], 1));
                                style.SetFontSize(double.Parse(tokens[i - 1], CultureInfo.InvariantCulture));
                            } catch (Exception) {
                                // A parse failure drops the whole style collected so far. A later
                                // operator can then start a new style that keeps only its own
                                // part.
                                style = null;
                            }
                        } else if (StringHelper.EqualsOrdinal(tokens[i], "rg") && i > 2) {
                            if (style == null) {
                                style = new TextStyle();
                            }

                            try {
                                style.SetRgbColor(double.Parse(tokens[i - 3], CultureInfo.InvariantCulture), double.Parse(tokens[i - 2], CultureInfo.InvariantCulture), double.Parse(tokens[i - 1], CultureInfo.InvariantCulture));
                            } catch (Exception) {
                                style = null;
                            }
                        } else if (StringHelper.EqualsOrdinal(tokens[i], "k") && i > 3) {
                            if (style == null) {
                                style = new TextStyle();
                            }

                            try {
                                style.SetCmykColor(double.Parse(tokens[i - 4], CultureInfo.InvariantCulture), double.Parse(tokens[i - 3], CultureInfo.InvariantCulture), double.Parse(tokens[i - 2], CultureInfo.InvariantCulture), double.Parse(tokens[i - 1], CultureInfo.InvariantCulture));
                            } catch (Exception) {
                                style = null;
                            }
                        }
                    }
                }
            }

            return style;
        }

        /// <summary>
        /// Climbs /Parent until the key is found. Reaching a dictionary that has a /Fields array
        /// stops the search with null, even if that dictionary holds the key.
        /// </summary>
        public static PdfObject FindInheritedAttribute(PdfDictionary dict, string key) {
            if (dict != null) {
                if (dict.GetArray("Fields", false) != null) {
                    return null;
                }

                PdfObject value = dict.ResolveValue(key, true);
                if (value != null) {
                    return value;
                }

                return FindInheritedAttribute(dict.GetDictionary("Parent", false), key);
            }

            return null;
        }

        /// <summary>
        /// A dictionary with no /Subtype counts as a widget. A /Subtype name counts only when it is
        /// exactly "Widget", and a non-dictionary or a /Subtype of another type gives false.
        /// </summary>
        public static bool IsWidgetAnnotation(PdfObject obj) {
            if (PdfObject.IsType(obj, 4)) {
                PdfObject subtype = ((PdfDictionary)obj).ResolveValue("Subtype", true);
                if (subtype == null) {
                    return true;
                }

                if (PdfObject.IsType(subtype, 9)) {
                    return StringHelper.EqualsOrdinal(((PdfName)subtype).GetName(), "Widget");
                }
            }

            return false;
        }

        /// <summary>
        /// An estimate rather than a glyph metric, giving characters times half the font size. For
        /// example, "OK" at size 12 measures 12 and "Submit" measures 36.
        /// </summary>
        public static double MeasureTextWidth(string text, TextStyle style) {
            return (double)text.Length * (style.GetFontSize() / 2.0);
        }

        /// <summary>
        /// Returns the style's size and ignores the text.
        /// </summary>
        public static double GetFontSize(string text, TextStyle style) {
            return style.GetFontSize();
        }

        /// <summary>
        /// The style argument is not consulted. Signature, RadioGroup and Undefined give 0.
        /// SetVisible uses its own literal sizes and does not call this method.
        /// </summary>
        public static double GetDefaultWidth(FormFieldKind fieldKind, TextStyle style) {
            if (fieldKind == FormFieldKind.PushButton) {
                return 70.0;
            }

            if (fieldKind == FormFieldKind.Text) {
                return 100.0;
            }

            if (fieldKind == FormFieldKind.ComboBox) {
                return 100.0;
            }

            if (fieldKind == FormFieldKind.ListBox) {
                return 100.0;
            }

            if (fieldKind == FormFieldKind.CheckBox) {
                return 20.0;
            }

            if (fieldKind == FormFieldKind.RadioButton) {
                return 20.0;
            }

            return 0.0;
        }

        /// <summary>
        /// The style argument is not consulted. ListBox gets 60, every other listed kind gets 20,
        /// and all remaining kinds get 0.
        /// </summary>
        public static double GetDefaultHeight(FormFieldKind fieldKind, TextStyle style) {
            if (fieldKind == FormFieldKind.PushButton) {
                return 20.0;
            }

            if (fieldKind == FormFieldKind.Text) {
                return 20.0;
            }

            if (fieldKind == FormFieldKind.ComboBox) {
                return 20.0;
            }

            if (fieldKind == FormFieldKind.ListBox) {
                return 60.0;
            }

            if (fieldKind == FormFieldKind.CheckBox) {
                return 20.0;
            }

            if (fieldKind == FormFieldKind.RadioButton) {
                return 20.0;
            }

            return 0.0;
        }
    }
}
