/*
 * Holds one mutable text style (font name and size, label, RGB color, padding) and converts its
 * color to and from CMYK. Reset fills every field from the static defaults, and Clone builds a
 * fresh instance and copies values through the setters. The color getters hand out internal
 * arrays, so callers share that state.
 */
using PdfSigning2;
using System;

namespace PdfSigning2 {
   class TextStyle : CloneableBase {
      private string fontName;
      private double fontSize;
      private string label;
      private double[] rgbColor = new double[3];   // Red, Green, and Blue color values
      private double paddingX;
      private double paddingY;
      private double[] cmykColor = new double[4];   // Cyan, Magenta, Yellow, and Black color values
      /// <summary>
      /// Static and read on each Reset, so changing these affects styles created or reset
      /// afterwards.
      /// </summary>
      public static string DefaultFontName = "Arial";
      public static double DefaultFontSize = 12;

      public TextStyle() {
         Reset();
      }

      public void Reset() {
         fontName = DefaultFontName;
         fontSize = DefaultFontSize;
         label = "";
         rgbColor[0] = 0;
         rgbColor[1] = 0;
         rgbColor[2] = 0;
         paddingX = 0;
         paddingY = 0;
      }        

      /// <summary>
      /// Copies values, not arrays: the clone gets its own RGB array holding the same three
      /// numbers.
      /// </summary>
      public override Object Clone() {
         TextStyle n = new TextStyle();
         n.SetFontName(fontName);
         n.SetFontSize(fontSize);
         n.SetLabel(label);
         n.SetRgbColor(rgbColor[0], rgbColor[1], rgbColor[2]);
         n.SetPadding(paddingX, paddingY);
         return n;
      }

      public String GetFontName() {
         return (fontName); 
      }

      public void SetFontName(string newName) {
         fontName = newName;
      }
      
      public String FormatFontSize() {
         return(PdfHelper.FormatNumber(fontSize));
      }

      public double GetFontSize() {
         return (fontSize);
      }

      public void SetFontSize(double newSize) {
         fontSize = newSize;
      }
      
      public String GetLabel() {
         return (label);
      }

      public void SetLabel(string newLabel) {
         label = newLabel;
      }

      public String FormatRgbColor() {
         return(PdfHelper.FormatHexColor(rgbColor));
      }

      /// <summary>
      /// Returns the live array, so writing into it changes this style.
      /// </summary>
      public double[] GetRgbColor() {
         return (rgbColor); 
      }

      public void SetRgbColor(double redValue, double greenValue, double blueValue) {
         rgbColor[0] = redValue;
         rgbColor[1] = greenValue;
         rgbColor[2] = blueValue;
      }

      /// <summary>
      /// Fills and returns the same cmykColor array each time, so a later call overwrites a result
      /// a caller kept.
      /// </summary>
      public double[] ToCmykColor() {  // Convert RGB to CMYK

         double red = rgbColor[0];
         double green = rgbColor[1];
         double blue = rgbColor[2];
         
         // Pure black is set directly to C=M=Y=0, K=1.
         if (red == 0 && green == 0 && blue == 0) { // black
            cmykColor[0] = 0; // C
            cmykColor[1] = 0; // M
            cmykColor[2] = 0; // Y
            cmykColor[3] = 1; // K
         }
         else {
            // Each remaining ink is scaled by 1 - K, so components are expected on a 0 to 1 scale.
            cmykColor[3] = 1 - PdfHelper.ClampDouble(red, green, blue);
            cmykColor[0] = (1 - red - cmykColor[3]) / (1 - cmykColor[3]);
            cmykColor[1] = (1 - green - cmykColor[3]) / (1 - cmykColor[3]);
            cmykColor[2] = (1 - blue - cmykColor[3]) / (1 - cmykColor[3]);
         }

         return (cmykColor);
      }

      /// <summary>
      /// Example: cyan 0.2 with black 0.5 gives red = 0.8 × 0.5 = 0.4.
      /// </summary>
      public void SetCmykColor(double cyan, double magenta, double yellow, double blackLevel) {  // convert CMYK to RGB
         rgbColor[0] = (1 - cyan) * (1 - blackLevel);
         rgbColor[1] = (1 - magenta) * (1 - blackLevel);
         rgbColor[2] = (1 - yellow) * (1 - blackLevel);
      }

      public double GetPaddingX() {
         return (paddingX);
      }

      public double GetPaddingY() {
         return (paddingY);
      }

      public void SetPadding(double horizontal, double vertical) {
         paddingX = horizontal;
         paddingY = vertical;
      }
   }
}
