/*
 * Bundles an enabled flag, a threshold and a priority into one object with public, writable
 * fields.
 */
namespace PdfSigning2
{
    internal class SensorReading
    {
        public bool IsEnabled;
        public double Threshold;
        public int Priority;

        /// <summary>
        /// Stores each argument as given, with no range or sign checks.
        /// </summary>
        public SensorReading(bool isEnabled, double threshold, int priority)
        {
            this.IsEnabled = isEnabled;
            this.Threshold = threshold;
            this.Priority = priority;
        }
    }
}
