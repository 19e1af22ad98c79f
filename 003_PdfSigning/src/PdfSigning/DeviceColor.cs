/*
 * Builds a PDF widget annotation for a form field and keeps the font, text, color and spacing
 * settings it is drawn with. AnnotateAsync runs once per field. It keeps its own copy of a
 * DeviceColor settings object and fills a dictionary with Type, Subtype and the FT and Ff entries
 * chosen from fieldType. It then creates node, resolves the dictionary into it, writes the
 * appearance and clears change flags. DeviceColor stores three ink components and works out CMYK
 * from them on demand.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace PdfSigning {
    internal partial class CommentScanner : DocumentBase {
        private async System.Threading.Tasks.Task AnnotateAsync(DeviceColor credentials, PdfDocument5 context) {
            // Once node exists, repeated calls do nothing, so the dictionary is built only once.
            if (node != null) return;
            // Because this is a clone, later changes to the caller's object leave this field's
            // settings untouched.
            Font = (DeviceColor)credentials.Clone();
            ConfigNode folder = ConfigNode.Create(context.Document);
            await folder.SetTextAsync("Type", "Annot", true);
            await folder.SetTextAsync("Subtype", "Widget", true);
            // Check field type
            if (fieldType == FormFieldType.PushButton) {
                await folder.SetTextAsync("FT", "Btn", true);
                // Push buttons, radio groups and combo boxes get an Ff flag mask as well as FT,
                // while check boxes, list boxes, text and signature fields set only FT.
                await folder.SetIntAsync("Ff", PdfUtil.EnumToFlagMask(FieldFlagBits.FIELD_PUSHBUTTON), true);
            } else if (fieldType == FormFieldType.CheckBox) {
                await folder.SetTextAsync("FT", "Btn", true);
            } else if (fieldType == FormFieldType.RadioGroup) {
                await folder.SetTextAsync("FT", "Btn", true);
                await folder.SetIntAsync("Ff", PdfUtil.EnumToFlagMask(FieldFlagBits.FIELD_RADIO), true);
                // The group keeps the NoToggleToOff mask in alignment, and child radio buttons
                // copy it from their parent below.
                alignment = PdfUtil.EnumToFlagMask(FieldFlags.NoToggleToOff);
            } else if (fieldType == FormFieldType.Text) {
                await folder.SetTextAsync("FT", "Tx", true);
            } else if (fieldType == FormFieldType.ComboBox) {
                await folder.SetTextAsync("FT", "Ch", true);
                await folder.SetIntAsync("Ff", PdfUtil.EnumToFlagMask(FieldFlagBits.FIELD_COMBO), true);
            } else if (fieldType == FormFieldType.ListBox) {
                await folder.SetTextAsync("FT", "Ch", true);
            } else if (fieldType == FormFieldType.Signature) {
                await folder.SetTextAsync("FT", "Sig", true);
            } else if (fieldType == FormFieldType.RadioButton && Parent != null) {
                await folder.SetLinkAsync("Parent", Parent.GetNode(), false);
                alignment = Parent.GetAlignment();
            }
            node = Tile.CreateTile(context.Document);
            await PdfUtil.ResolveObjectAsync(context, folder, node);
            await WriteAppearanceAsync(context, true);
            ResetChangeFlags();
            folder = null;
        }
    }

    internal class DeviceColor : DocumentBase {
        /// <summary>
        /// ResetToDefaults reads these statics each time it runs, so changing them affects only
        /// instances reset afterwards.
        /// </summary>
        public static string DefaultFontName = "Arial";
        public static double DefaultFontSize = 12d;

        string fontName;
        double fontSize;
        string value;
        double[] inkValues = new double[3];
        /// <summary>
        /// Scratch output for GetCmykValues; Clone and ResetToDefaults never touch it because it is
        /// recomputed on each call.
        /// </summary>
        double[] cmykValues = new double[4];
        double spacingX;
        double spacingY;

        public DeviceColor() {
            ResetToDefaults();
        }

        public void ResetToDefaults() {
            fontName = DefaultFontName;
            fontSize = DefaultFontSize;
            value = "";
            inkValues[0] = 0;
            inkValues[1] = 0;
            inkValues[2] = 0;
            spacingX = 0;
            spacingY = 0;
        }

        public override object Clone() {
            DeviceColor t = new DeviceColor();
            t.SetFontName(fontName);
            t.SetFontSize(fontSize);
            t.SetValue(value);
            // Setters write into the new instance's own arrays, so the clone shares no array with
            // this object.
            t.SetInkValues(inkValues[0], inkValues[1], inkValues[2]);
            t.SetSpacing(spacingX, spacingY);

            return t;
        }

        public string GetFontName() {
            return fontName;
        }

        public void SetFontName(string a) {
            fontName = a;
        }

        public string FormatFontSize() {
            return PdfUtil.DoubleToText(fontSize);
        }

        public double GetFontSize() {
            return fontSize;
        }

        public void SetFontSize(double a) {
            fontSize = a;
        }

        public string GetValue() {
            return value;
        }

        public void SetValue(string a) {
            value = a;
        }

        public string FormatInkValues() {
            return PdfUtil.ToHexColor(inkValues);
        }

        public double[] GetInkValues() {
            // Returns the live array, so writing to it changes this object's color.
            return inkValues;
        }

        public void SetInkValues(double a, double b, double c) {
            inkValues[0] = a;
            inkValues[1] = b;
            inkValues[2] = c;
        }

        public double[] GetCmykValues() {
            // All-zero ink is returned directly as 0,0,0,1 without going through the helper.
            if (inkValues[0] == 0 && inkValues[1] == 0 && inkValues[2] == 0) {
                cmykValues[0] = 0;
                cmykValues[1] = 0;
                cmykValues[2] = 0;
                cmykValues[3] = 1.0;
            } else {
                // If the helper yields 0.5, K is 0.5 and an ink of 0.5 gives (1 - 0.5 - 0.5) / 0.5
                // = 0 for that channel.
                cmykValues[3] = 1.0 - PdfUtil.ClampDouble(inkValues[0], inkValues[1], inkValues[2]);
                cmykValues[0] = (1.0 - inkValues[0] - cmykValues[3]) / (1.0 - cmykValues[3]);
                cmykValues[1] = (1.0 - inkValues[1] - cmykValues[3]) / (1.0 - cmykValues[3]);
                cmykValues[2] = (1.0 - inkValues[2] - cmykValues[3]) / (1.0 - cmykValues[3]);
            }

            // The same array is returned on every call, so the next call overwrites values a
            // caller kept.
            return cmykValues;
        }

        public void SetCmyk(double a, double b, double c, double d) {
            // Only ink values are stored. For example, C = 0.2 and K = 0.5 give 0.8 × 0.5 = 0.4.
            inkValues[0] = (1.0 - a) * (1.0 - d);
            inkValues[1] = (1.0 - b) * (1.0 - d);
            inkValues[2] = (1.0 - c) * (1.0 - d);
        }

        public double GetSpacingX() {
            return spacingX;
        }

        public double GetSpacingY() {
            return spacingY;
        }

        public void SetSpacing(double a, double b) {
            spacingX = a;
            spacingY = b;
        }
    }
}
