/*
 * Holds one PDF form field's editable state in memory (field type, title, value, geometry,
 * annotation flags, rotation, choice options, caption and action) and records which properties
 * have changed since construction. Each setter writes its backing field and raises the matching
 * changed flag, and HasChanges reports whether any of those flags is set. Fully qualified names
 * are built by walking the Parent chain, with the stored parent path used only when there is no
 * Parent. CollectWidgetsAsync walks a node's Kids array recursively through nested Pages objects.
 * Choice options are stored internally as "name=value" lines and converted to or from
 * PairSeparator form at the public boundary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class CommentScanner : DocumentBase
    {

        // Constructor.
        public CommentScanner() { }

        // Constructor.
        public CommentScanner(Tile node, CommentScanner parent)
        {
            Parent = parent;
            _node = node;
            ResetChanges();
        }
        
        /// <summary>
        /// Builds a detached field with no node or Parent. Codes 1 to 8 map to field types, so 5
        /// gives Text, and any other code gives Undefined. SetTitle runs before ResetChanges, so a
        /// freshly built field reports no changes.
        /// </summary>
        public CommentScanner(int fieldType, string title, string parentPath, int pageIndex)
        {
            Parent = null;
            _node = null;

            _parentPath = parentPath;
            _pageIndex = pageIndex;

            switch (fieldType)
            {
                case 1:
                    _fieldType = FormFieldType.PushButton;
                    break;
                case 2:
                    _fieldType = FormFieldType.CheckBox;
                    break;
                case 3:
                    _fieldType = FormFieldType.RadioGroup;
                    break;
                case 4:
                    _fieldType = FormFieldType.RadioButton;
                    break;
                case 5:
                    _fieldType = FormFieldType.Text;
                    break;
                case 6:
                    _fieldType = FormFieldType.ListBox;
                    break;
                case 7:
                    _fieldType = FormFieldType.ComboBox;
                    break;
                case 8:
                    _fieldType = FormFieldType.Signature;
                    break;
                default:
                    _fieldType = FormFieldType.Undefined;
                    break;
            }

            SetTitle(title);
            ResetChanges();
        }

        /// <summary>
        /// Hands back the wrapped node, which is null for fields built by the detached constructor
        /// or the parameterless one.
        /// </summary>
        public Tile GetNode()
        {
            if (_node != null)
            {
                return _node;
            }
            return null;
        }

        /// <summary>
        /// Clears all twelve changed flags, the same twelve that HasChanges ORs together, so after
        /// this call HasChanges returns false.
        /// </summary>
        void ResetChanges()
        {
            TitleChanged = (false);
            ValueChanged = (false);
            GeometryChanged = (false);
            AlignmentChanged = (false);
            FlagsChanged = (false);
            RotationChanged = (false);
            AlternateNameChanged = (false);
            HintChanged = (false);
            MaxLengthChanged = (false);
            OptionsChanged = (false);
            CaptionChanged = (false);
            ActionChanged = (false);
        }

        public bool HasChanges()
        {
            return TitleChanged || ValueChanged || GeometryChanged || AlignmentChanged || RotationChanged || FlagsChanged || AlternateNameChanged || HintChanged || MaxLengthChanged || OptionsChanged || CaptionChanged || ActionChanged; 
        }

        /// <summary>
        /// Uses the same code mapping as the detached constructor, but raises no changed flag, so a
        /// type change alone is not reported by HasChanges.
        /// </summary>
        protected internal void SetFieldType(int fieldType)
        {
            switch (fieldType)
            {
                case 1:
                    _fieldType = FormFieldType.PushButton;
                    break;
                case 2:
                    _fieldType = FormFieldType.CheckBox;
                    break;
                case 3:
                    _fieldType = FormFieldType.RadioGroup;
                    break;
                case 4:
                    _fieldType = FormFieldType.RadioButton;
                    break;
                case 5:
                    _fieldType = FormFieldType.Text;
                    break;
                case 6:
                    _fieldType = FormFieldType.ListBox;
                    break;
                case 7:
                    _fieldType = FormFieldType.ComboBox;
                    break;
                case 8:
                    _fieldType = FormFieldType.Signature;
                    break;
                default:
                    _fieldType = FormFieldType.Undefined;
                    break;
            }
        }

        /// <summary>
        /// Goes through SetTitle, so it raises TitleChanged only when the name actually differs.
        /// </summary>
        protected internal void SetName(string name)
        {
            SetTitle(name);
        }

        /// <summary>
        /// The stored path is read only while Parent is null, and setting it raises no changed
        /// flag.
        /// </summary>
        protected internal void SetPartialName(string parentPath)
        {
            _parentPath = parentPath;
        }

        /// <summary>
        /// Appends to pages the references found in root's Kids array. Items that fail either type
        /// check are skipped. When the resolved object's Type text passes the comparison with
        /// "Pages", it recurses into that object instead of adding it. The list receives the
        /// original reference (oRef), not the resolved object. If there is no Kids array, the
        /// method returns and leaves pages unchanged.
        /// </summary>
        async Task CollectWidgetsAsync(ConfigNode root, List<Tile> pages)
        {
            PdfArray oKids = await root.GetQuadAsync("Kids", false);
            if (oKids == null)
            {
                return;
            }

            for (int i = 0; i < oKids.Count2(); i++)
            {
                PdfObject oRef = await oKids.GetItemAsync(i, false);
                if (PdfObject.IsType(oRef, 12))
                {
                    PdfObject oWidget = await ((Tile)(object)oRef).GetTerminalAsync();
                    if (PdfObject.IsType(oWidget, 4))
                    {
                        if (StringUtil._H5A(await ((ConfigNode)(object)oWidget).GetTextOrAsync("Type", "Pages", false), "Pages"))
                        {
                            // The Kids value of the form field is itself a Pages object.
                            await this.CollectWidgetsAsync((ConfigNode)(object)oWidget, pages);
                        }
                        else
                        {
                            pages.Add((Tile)(object)oRef);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty title falls back to FallbackTitle, which starts as "Untitled". FallbackTitle is
        /// copied from DefaultTitle when the instance is created, so later changes to DefaultTitle
        /// do not reach existing fields.
        /// </summary>
        public string GetDisplayTitle()
        {
            string val = GetTitle();
            return (val.Length == 0) ? (FallbackTitle) : (val);
        }

        /// <summary>
        /// A Parent takes precedence over _parentPath, and its full name is computed recursively up
        /// the chain.
        /// </summary>
        public string GetParentPath()
        {
            if (Parent != null)
            {
                return Parent.GetFullName();
            }
            return _parentPath;
        }

        /// <summary>
        /// Joins the parent path and the display title with a dot. For example, a Parent titled
        /// "address" with no parent of its own and a child titled "street" gives "address.street".
        /// A child with an empty title under the same parent gives "address.Untitled".
        /// </summary>
        public string GetFullName()
        {
            if (GetParentPath().Length == 0)
            {
                return GetDisplayTitle();
            }
            return GetParentPath() + "." + GetDisplayTitle();
        }

        public int GetFieldTypeCode()
        {
            return PdfUtil.EnumToInt(_fieldType);
        }

        public bool IsPrintable()
        {
            return _printable;
        }

        /// <summary>
        /// Requires a page index of at least 0, a positive width or height, and a cleared Invisible
        /// bit. A field built with the parameterless constructor keeps page index -1 and is never
        /// visible, whatever its size or flags.
        /// </summary>
        public bool IsVisible()
        {
            if ((_pageIndex >= 0) && ((_height > 0) || (_width > 0)))
            {
                return (_flags & PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible)) != PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible);
            }
            return false;
        }

        /// <summary>
        /// Making a field visible applies a fixed size for its type and then clears the Invisible
        /// bit. RadioGroup and Undefined receive no size, so a zero-sized field of those types
        /// stays invisible. The same holds for any field with page index -1. These sizes differ
        /// from GetDefaultWidth and GetDefaultHeight for some types: a check box gets 15 by 15 here
        /// but 20 by 20 there. Hiding only zeroes the width and height and leaves the flags
        /// untouched.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (visible == IsVisible())
            {
                return;
            }

            if (visible)
            {
                if (_fieldType == FormFieldType.PushButton)
                {
                    SetWidth("70");
                    SetHeight("25");
                }
                else if (_fieldType == FormFieldType.CheckBox)
                {
                    SetWidth("15");
                    SetHeight("15");
                }
                else if (_fieldType == FormFieldType.RadioButton)
                {
                    SetWidth("15");
                    SetHeight("15");
                }
                else if (_fieldType == FormFieldType.Text)
                {
                    SetWidth("100");
                    SetHeight("20");
                }
                else if (_fieldType == FormFieldType.ComboBox)
                {
                    SetWidth("100");
                    SetHeight("20");
                }
                else if (_fieldType == FormFieldType.ListBox)
                {
                    SetWidth("100");
                    SetHeight("40");
                }
                else if (_fieldType == FormFieldType.Signature)
                {
                    SetWidth("100");
                    SetHeight("50");
                }

                // FlagsChanged is raised here even when the Invisible bit was already clear.
                _flags &= ~PdfUtil.EnumToFlagMask(AnnotationFlags.Invisible);
                FlagsChanged = true;
            }
            else
            {
                SetWidth("0");
                SetHeight("0");
            }
        }

        /// <summary>
        /// Tests the Hidden bit, which is separate from the Invisible bit and from the size-based
        /// test in IsVisible.
        /// </summary>
        public bool IsHidden()
        {
            return (_flags & PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden)) == PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden);
        }

        /// <summary>
        /// Toggles only the Hidden bit and raises FlagsChanged only when the hidden state actually
        /// changes.
        /// </summary>
        public void SetHidden(bool hidden)
        {
            if (hidden == IsHidden())
            {
                return;
            }
            if (hidden)
            {
                _flags |= PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden);
            }
            else
            {
                _flags &= ~PdfUtil.EnumToFlagMask(AnnotationFlags.Hidden);
            }
            FlagsChanged = true;
        }

        public int GetRotation()
        {
            return _rotation;
        }

        /// <summary>
        /// Negative values and values that are not multiples of 90 are silently ignored. Accepted
        /// values are reduced modulo 360, so 450 is stored as 90. The inequality test runs before
        /// that reduction, so setting 360 while the rotation is 0 stores 0 but still raises
        /// RotationChanged.
        /// </summary>
        public void SetRotation(int rotation)
        {
            if (rotation != _rotation)
            {
                if ((rotation < 0) || ((rotation % 90) != 0))
                {
                    return;
                }
                _rotation = rotation % 360;
                RotationChanged = true;
            }
        }

        public int GetPageIndex()
        {
            return _pageIndex;
        }

        public string GetTitle()
        {
            return _title;
        }

        /// <summary>
        /// The comparison is ordinal string equality, and the flag is raised only when the title
        /// actually differs. The same pattern applies to value, alternate name and hint.
        /// </summary>
        public void SetTitle(string title)
        {
            if (!title.Equals(_title))
            {
                _title = title;
                TitleChanged = true;
            }
        }

        public string GetValue()
        {
            return _value;
        }

        public void SetValue(string value)
        {
            if (!value.Equals(_value))
            {
                _value = value;
                ValueChanged = true;
            }
        }

        public string GetAlternateName()
        {
            return _alternateName;
        }

        public void SetAlternateName(string alternateName)
        {
            if (!alternateName.Equals(_alternateName))
            {
                _alternateName = alternateName;
                AlternateNameChanged = true;
            }
        }

        public string GetHint()
        {
            return _hint;
        }

        public void SetHint(string hint)
        {
            if (!hint.Equals(_hint))
            {
                _hint = hint;
                HintChanged = true;
            }
        }

        public int GetAlignment()
        {
            return _alignment;
        }

        public void SetAlignment(int alignment)
        {
            if (_alignment != alignment)
            {
                _alignment = alignment;
                AlignmentChanged = true;
            }
        }

        public int GetFlags()
        {
            return _flags;
        }

        /// <summary>
        /// Replaces the whole flag mask, including the Hidden and Invisible bits read by IsHidden
        /// and IsVisible.
        /// </summary>
        public void SetFlags(int flags)
        {
            if (_flags != flags)
            {
                _flags = flags;
                FlagsChanged = true;
            }
        }

        public string GetLeft()
        {
            return PdfUtil.DoubleToText(_left);
        }

        /// <summary>
        /// double.Parse uses the current culture and throws on text it cannot parse.
        /// GeometryChanged is raised even when the parsed value equals the old one, and the same
        /// applies to SetTop, SetWidth and SetHeight.
        /// </summary>
        public void SetLeft(string left)
        {
            _left = double.Parse(left);
            GeometryChanged = true;
        }

        public string GetTop()
        {
            return PdfUtil.DoubleToText(_top);
        }

        public void SetTop(string top)
        {
            _top = double.Parse(top);
            GeometryChanged = true;
        }

        public string GetWidth()
        {
            return PdfUtil.DoubleToText(_width);
        }

        public void SetWidth(string width)
        {
            _width = double.Parse(width);
            GeometryChanged = true;
        }

        public string GetHeight()
        {
            return PdfUtil.DoubleToText(_height);
        }

        public void SetHeight(string height)
        {
            _height = double.Parse(height);
            GeometryChanged = true;
        }

        public int GetMaxLength()
        {
            return _maxLength;
        }

        /// <summary>
        /// Applies only to Text fields. For any other type the call is silently ignored and no flag
        /// is raised.
        /// </summary>
        public void SetMaxLength(int maxLength)
        {
            if (_fieldType == FormFieldType.Text)
            {
                _maxLength = maxLength;
                MaxLengthChanged = true;
            }
        }

        /// <summary>
        /// Converts the stored "name=value" lines according to ExportMode. With _options "A=1\r\nB"
        /// and PairSeparator "|", NamesAndValues gives "A|1\r\nB", ValuesOnly gives "1\r\n" and any
        /// other mode gives "A\r\nB". Any line that does not split into exactly two parts is copied
        /// whole, except under ValuesOnly, where it contributes only its line break.
        /// </summary>
        public string GetOptions()
        {
            string srcStrBuilder = "";
            if (_options.Length > 0)
            {
                string[] oLines = StringUtil.Split(_options, "\r\n");
                for (int i = 0; i < oLines.Length; i++)
                {
                    string[] oSplitLines = StringUtil.Split(oLines[i], "=");
                    if (ExportMode == ChoiceExportMode.NamesAndValues)
                    {
                        if (oSplitLines.Length == 2)
                        {
                            srcStrBuilder = srcStrBuilder + oSplitLines[0] + PairSeparator + oSplitLines[1];
                        }
                        else
                        {
                            srcStrBuilder += oLines[i];
                        }
                    }
                    else if (ExportMode == ChoiceExportMode.ValuesOnly)
                    {
                        if (oSplitLines.Length == 2)
                        {
                            srcStrBuilder += oSplitLines[1];
                        }
                    }
                    else
                    {
                        if (oSplitLines.Length == 2)
                        {
                            srcStrBuilder += oSplitLines[0];
                        }
                        else
                        {
                            srcStrBuilder += oLines[i];
                        }
                    }

                    if (i < (oLines.Length - 1))
                    {
                        srcStrBuilder += "\r\n";
                    }
                }
                return srcStrBuilder;
            }
            return _options;
        }

        /// <summary>
        /// Accepts input only for ListBox and ComboBox fields and ignores it for every other type.
        /// Each line's PairSeparator is rewritten as "=", so "A|1\r\nB" is stored as "A=1\r\nB".
        /// OptionsChanged is raised even if the result matches the old value.
        /// </summary>
        public void SetOptions(string options)
        {
            if ((_fieldType != FormFieldType.ListBox) && (_fieldType != FormFieldType.ComboBox))
            {
                return;
            }

            _options = "";
            string[] oLines = StringUtil.Split(options, "\r\n");
            for (int i = 0; i < oLines.Length; i++)
            {
                string[] oSplitLines = StringUtil.Split(oLines[i], PairSeparator);
                if (oSplitLines.Length == 2)
                {
                    _options = _options + oSplitLines[0] + "=" + oSplitLines[1];
                }
                else
                {
                    _options += oLines[i];
                }

                if (i < (oLines.Length - 1))
                {
                    _options += "\r\n";
                }
            }
            OptionsChanged = true;
        }

        public string GetCaption()
        {
            return _caption;
        }

        /// <summary>
        /// Applies only to PushButton fields, and only a different caption raises CaptionChanged.
        /// </summary>
        public void SetCaption(string caption)
        {
            if (_fieldType == FormFieldType.PushButton)
            {
                if (!caption.Equals(_caption))
                {
                    _caption = caption;
                    CaptionChanged = true;
                }
            }
        }

        public string GetAction()
        {
            return _action;
        }

        /// <summary>
        /// Applies only to PushButton fields. When EnforceCompliance is set, a non-empty action
        /// throws PdfException 894 before anything is stored, so _action and ActionChanged stay
        /// unchanged. Clearing the action to an empty string is always accepted.
        /// </summary>
        public void SetAction(string action)
        {
            if (_fieldType == FormFieldType.PushButton)
            {
                if (!action.Equals(_action))
                {
                    if ((EnforceCompliance) && (action.Length > 0))
                    {
                        PdfException oPdfEx = new PdfException(894, "Interactive features (Action) are not supported by PDF/A. Set EnforcePDFA to false or clear the Action property of the field.");
                        throw oPdfEx;
                    }
                    _action = action;
                    ActionChanged = true;
                }
            }
        }

        /// <summary>
        /// Appends the string's decoded bytes to a buffer, then turns those bytes into text with
        /// PdfUtil.DecodeTextString.
        /// </summary>
        private string DecodeString(PdfString source)
        {
            ByteBuffer2 oResult = new ByteBuffer2();
            source.AppendDecodedTo(oResult);
            return PdfUtil.DecodeTextString(oResult.ToByteArray());
        }

        /// <summary>
        /// Estimates each character at half the font size, so 10 characters at size 12 measure 60.
        /// </summary>
        public static double MeasureTextWidth(string text, DeviceColor font)
        {
            return (text.Length * (font.GetFontSize() / 2d));
        }

        /// <summary>
        /// Returns the font size whatever the text, so an empty string measures the same as a long
        /// one.
        /// </summary>
        public static double MeasureTextHeight(string text, DeviceColor font)
        {
            return font.GetFontSize();
        }

        /// <summary>
        /// Signature, RadioGroup and Undefined all fall through to 0.
        /// </summary>
        public static double GetDefaultWidth(FormFieldType fieldType, DeviceColor font)
        {
            if (fieldType == FormFieldType.PushButton)
            {
                return 70;
            }
            else if (fieldType == FormFieldType.Text)
            {
                return 100;
            }
            else if (fieldType == FormFieldType.ComboBox)
            {
                return 100;
            }
            else if (fieldType == FormFieldType.ListBox)
            {
                return 100;
            }
            else if (fieldType == FormFieldType.CheckBox)
            {
                return 20;
            }
            else if (fieldType == FormFieldType.RadioButton)
            {
                return 20;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// ListBox is the only type taller than 20, at 60; any other type not listed here gives 0.
        /// </summary>
        public static double GetDefaultHeight(FormFieldType fieldType, DeviceColor font)
        {
            if (fieldType == FormFieldType.PushButton)
            {
                return 20;
            }
            else if (fieldType == FormFieldType.Text)
            {
                return 20;
            }
            else if (fieldType == FormFieldType.ComboBox)
            {
                return 20;
            }
            else if (fieldType == FormFieldType.ListBox)
            {
                return 60;
            }
            else if (fieldType == FormFieldType.CheckBox)
            {
                return 20;
            }
            else if (fieldType == FormFieldType.RadioButton)
            {
                return 20;
            }
            else
            {
                return 0;
            }
        }

        public static string DefaultTitle = "Untitled";

        private Tile _node;
        public ChoiceExportMode ExportMode;
        /// <summary>
        /// GetOptions and SetOptions both read this separator at call time, so changing it between
        /// a set and a get changes the output format.
        /// </summary>
        public string PairSeparator = "|";
        public CommentScanner Parent;
        public bool TitleChanged;
        public bool ValueChanged;
        public bool GeometryChanged;
        public bool AlignmentChanged;
        public bool FlagsChanged;
        public bool RotationChanged;
        public bool AlternateNameChanged;
        public bool HintChanged;
        public bool MaxLengthChanged;
        public bool OptionsChanged;
        public bool CaptionChanged;
        public bool ActionChanged;
        public DeviceColor Font;
        public bool EnforceCompliance;
        public string FallbackTitle = DefaultTitle;
        public int Index;
        public List<int> Indices = new List<int>();
        public int Order = 1;
        private string _parentPath = "";
        private bool _printable = true;
        private string _title = "";
        private string _value = "";
        private string _alternateName = "";
        private string _hint = "";
        /// <summary>
        /// Default annotation flag mask; IsVisible, IsHidden, SetVisible and SetHidden operate on
        /// individual bits of it.
        /// </summary>
        private int _flags = 4;
        /// <summary>
        /// A value of -1 makes IsVisible return false until a page index of 0 or more is supplied
        /// through the detached constructor.
        /// </summary>
        private int _pageIndex = -1;
        /// <summary>
        /// Held in internal "name=value" form, one option per line, separated by "\r\n".
        /// </summary>
        private string _options = "";
        private string _caption = "";
        private string _action = "";
        private FormFieldType _fieldType;
        private int _alignment;
        private int _rotation;
        private double _left;
        private double _top;
        private double _width;
        private double _height;
        private int _maxLength;
        private TextMeasurer _textMeasurer;
    }
}
