/*
 * Holds a timestamp policy as three public fields, set once by the constructor and writable
 * afterwards.
 */
namespace PdfSigning {
    internal class TimestampPolicy {
        public bool Enabled;
        public double Tolerance;
        public int MaxRetries;
        public TimestampPolicy(bool enabled, double tolerance, int maxRetries) {
            this.Enabled = enabled;
            this.Tolerance = tolerance;
            this.MaxRetries = maxRetries;
        }
    }
}
