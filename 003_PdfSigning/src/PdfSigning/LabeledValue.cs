/*
 * Holds one PdfObject with a text prefix and renders them as "prefix: item" for Describe.
 */
namespace PdfSigning {
      class LabeledValue : DocumentBase {
            private PdfObject item;
            public PdfObject GetItem() {
                  return item;
            }

            public void SetItem(PdfObject a) {
                  item = a;
            }

            public override string Describe() {
                  // A null item concatenates as empty text, so the result is then just the prefix
                  // and ": ".
                  return prefix + ": " + item;
            }
            public string prefix = "";
      }
}
