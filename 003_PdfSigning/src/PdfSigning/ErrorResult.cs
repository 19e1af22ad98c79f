/*
 * Bundles a success flag, a detail text and an error code, all set once by the constructor.
 */
namespace PdfSigning {
    internal class ErrorResult {
        public bool Succeeded;
        public string Detail;
        public int ErrorCode;

        public ErrorResult(bool cl, string s, int pos) {
            this.Succeeded = cl;
            this.Detail = s;
            this.ErrorCode = pos;
        }
    }
}
