/*
 * Works out page width, height and rotation from a page dictionary, looking up MediaBox and Rotate
 * as inherited attributes. It returns the sizes as PDF number text. LoadGeometry must be called
 * before the getters, which otherwise report zeros.
 */
using System;
using PdfSigning2;

namespace PdfSigning2{
    internal class PageGeometry : CloneableBase{
        private double width;
        private double height;
        private int rotation;
        public PdfDictionary PageDictionary;
        public String PageLabel = "";

        public PageGeometry(PdfDictionary page, String label){
            PageDictionary = page;
            PageLabel = label;
        }

        public PageGeometry(){
            PageDictionary = null;
            PageLabel = "";
        }

        public void LoadGeometry(){
            // If the box is missing or malformed, width and height keep their previous values.
            PdfArray mediaBox = GetMediaBox();
            if (mediaBox != null){
                PdfReal left = (PdfReal)mediaBox.Get(0);
                PdfReal right = (PdfReal)mediaBox.Get(2);
                PdfReal bottom = (PdfReal)mediaBox.Get(1);
                PdfReal top = (PdfReal)mediaBox.Get(3);
                // Width and height are taken from opposite corners; for example, [0 0 612 792]
                // gives 612 by 792. A box with reversed corners gives negative sizes.
                width = right.GetDouble() - left.GetDouble();
                height = top.GetDouble() - bottom.GetDouble();
            }
            PdfObject rotate = PdfHelper.FindInheritedAttribute(PageDictionary, "Rotate", true);
            // A Rotate entry that is absent or not a PdfReal sets rotation back to 0.
            if (rotate is PdfReal){
                rotation = ((PdfReal)rotate).GetInt();
            } else{
                rotation = 0;
            }
        }

        public String GetWidthText(){
            return PdfHelper.FormatNumber(width);
        }

        public String GetHeightText(){
            return PdfHelper.FormatNumber(height);
        }

        public int GetRotation(){
            return rotation;
        }

        private PdfArray GetMediaBox(){
            PdfObject entry = PdfHelper.FindInheritedAttribute(PageDictionary, "MediaBox", true);
            if (entry != null && (object)entry is PdfArray){
                PdfArray box = (PdfArray)entry;
                // Only an array of exactly four PdfReal entries is accepted, so the casts in
                // LoadGeometry cannot fail.
                if (box.GetCount() == 4 && (object)box.Get(0) is PdfReal && (object)box.Get(1) is PdfReal && (object)box.Get(2) is PdfReal && (object)box.Get(3) is PdfReal){
                    return box;
                }
            }
            return null;
        }
    }
}
