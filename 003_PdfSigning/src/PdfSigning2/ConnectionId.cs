/*
 * Pairs connection id bytes with a sequence number and one of four lifecycle state values, and
 * compares ids byte by byte.
 */
namespace PdfSigning2 {
    internal class ConnectionId {
        public byte[] Bytes;
        public long Sequence;
        public int State;

        public const int StateUnused = 0;
        public const int StateIssued = 1;
        public const int StateAcknowledged = 2;
        public const int StateRetired = 3;

        public ConnectionId(byte[] connIdData) {
            this.Bytes = connIdData;
        }

        public ConnectionId(byte[] connIdData, long sendNum) {
            this.Bytes = connIdData;
            this.Sequence = sendNum;
        }

        /// <summary>
        /// Returns false if either array is null or the lengths differ, so two null arrays do not
        /// match.
        /// </summary>
        public bool MatchesBytes(byte[] value) {
            if (Bytes == null || value == null || this.Bytes.Length != value.Length) {
                return false;
            }

            for (int i = 0; i < value.Length; i++) {
                if (Bytes[i] != value[i]) {
                    return false;
                }
            }
            return true;
        }
    }
}
