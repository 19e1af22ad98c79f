/*
 * Holds an x/y position and a layer number, all zero after construction or Reset. It gives the
 * coordinates back as PDF number text through PdfHelper.FormatNumber.
 */
using System;
using PdfSigning2;

namespace PdfSigning2{
    internal class Coordinates : CloneableBase{
        private double x;
        private double y;
        private int layer;

        public Coordinates(){
            Reset();
        }

        /// <summary>
        /// The constructor calls this same method, so a new instance and a reset one hold the same
        /// state.
        /// </summary>
        public void Reset(){
            x = 0.0;
            y = 0.0;
            layer = 0;
        }

        public String GetXText(){
            return PdfHelper.FormatNumber(x);
        }

        public double GetX(){
            return x;
        }

        public void SetX(double value){
            x = value;
        }

        public String GetYText(){
            return PdfHelper.FormatNumber(y);
        }

        public double GetY(){
            return y;
        }

        public void SetY(double value){
            y = value;
        }

        public int GetLayer(){
            return layer;
        }

        public void SetLayer(int value){
            layer = value;
        }
    }
}
