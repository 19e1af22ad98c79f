namespace PdfSigning {
    /// <summary>
    /// Class representing Do (Invoke named XObject) operator.
    /// </summary>
    internal class XObjectOperator : ContentElement {
        private string name;

        private ImageXObject xObject;
        public XObjectOperator(string name) {
            this.name = name;
        }
        /// <summary>
        /// Gets name of this Do
        /// </summary>
        /// <returns>name</returns>
        public string GetXObjectName() => name;

        public void SetXObjectName(string value) {
            name = value;
        }

        public override string Render() {
            return "/" + name + " Do ";
        }
        /// <summary>
        /// Gets XObject of this Do. Might be null.
        /// </summary>
        /// <returns>XObject</returns>
        public ImageXObject GetXObject() {
            // Looked up once from the page and cached. A null lookup result is tried again on the
            // next call.
            if (xObject == null && !StringUtil.IsNullOrEmpty(name)) {
                xObject = GetPage().FindXObject(name);
            }
            return xObject;
        }
        public void SetXObject(ImageXObject value) {
            xObject = value;
        }
    }
}
