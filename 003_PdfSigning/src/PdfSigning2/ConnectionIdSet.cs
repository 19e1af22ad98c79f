/*
 * Holds one current local id and one current remote id, each created from 8 random bytes with
 * sequence 0 and added to its own list. AddRemoteId places further remote ids by sequence, and
 * RetireRemoteIds marks the low ones retired. UpdateRemoteId changes the bytes of the current
 * remote entry in place, so the same entry inside remoteIds changes too, and it keeps the replaced
 * bytes for GetPreviousRemoteId.
 */
using App.CertificateStorage;

namespace PdfSigning2 {
    /// <summary>
    /// Tracks the local and remote connection ids. remoteIds is kept sorted by sequence number so
    /// that retiring can stop at the first sequence that is not lower.
    /// </summary>
    internal class ConnectionIdSet {
        private ConnectionId localId;
        private ConnectionId remoteId;
        private long retiredPriorTo = 0L;
        private ObjectList localIds = new ObjectList();
        private ObjectList remoteIds = new ObjectList();
        /// <summary>
        /// Stays empty until UpdateRemoteId first replaces the remote id.
        /// </summary>
        private byte[] previousRemoteId = PdfConstants.EmptyBytes;

        public ConnectionIdSet() {
            localId = CreateRandomId();
            remoteId = CreateRandomId();
            localIds.Add(localId);
            remoteIds.Add(remoteId);
        }

        public byte[] GetLocalId() {
            return localId.Bytes;
        }

        public byte[] GetRemoteId() {
            return remoteId.Bytes;
        }

        public byte[] GetCurrentLocalId() {
            return localId.Bytes;
        }

        public byte[] GetPreviousRemoteId() {
            return previousRemoteId;
        }

        public void UpdateRemoteId(byte[] connIdValue) {
            // Setting the same bytes again does nothing, so the previous id is not overwritten
            // with the current one.
            if (ByteBuffer2.AreEqual(connIdValue, remoteId.Bytes)) {
                return;
            }
            previousRemoteId = remoteId.Bytes;
            remoteId.Bytes = connIdValue;
        }

        /// <summary>
        /// Inserts before the first entry with a higher sequence, so an equal sequence goes after
        /// existing ones; duplicates are not rejected.
        /// </summary>
        public void AddRemoteId(byte[] connIdValue, long seqNum) {
            for (int i = 0; i < remoteIds.Count; i++) {
                if (((ConnectionId)remoteIds[i]).Sequence > seqNum) {
                    remoteIds.InsertAt(new ConnectionId(connIdValue, seqNum), i);
                    return;
                }
            }
            remoteIds.Add((new ConnectionId(connIdValue, seqNum)));
        }

        public void RetireRemoteIds(long retirePriorTo) {
            // A bound lower than one already applied is ignored, and an equal one repeats the
            // pass. Example: sequences 0, 1, 2 with retirePriorTo 2 mark 0 and 1 retired and stop
            // at 2.
            if (retirePriorTo < retiredPriorTo) {
                return;
            }
            retiredPriorTo = retirePriorTo;
            for (int i = 0; i < remoteIds.Count; i++) {
                ConnectionId id = (ConnectionId)remoteIds[i];
                // Relies on the ascending order of remoteIds: every entry below retirePriorTo is
                // retired, up to the first sequence that is not lower.
                if (id.Sequence >= retirePriorTo) {
                    break;
                }
                id.State = ConnectionId.StateRetired;
            }
        }

        /// <summary>
        /// Both lookups scan in list order and return -1 when nothing matches.
        /// </summary>
        private int IndexOfBytes(ObjectList list, byte[] value) {
            for (int i = 0; i < list.Count; i++) {
                if (((ConnectionId)list[i]).MatchesBytes(value)) {
                    return i;
                }
            }
            return -1;
        }

        private int IndexOfSequence(ObjectList list, long sequence) {
            for (int i = 0; i < list.Count; i++) {
                if (sequence == ((ConnectionId)list[i]).Sequence) {
                    return i;
                }
            }
            return -1;
        }

        private ConnectionId CreateRandomId() {
            byte[] bytes = CryptoProvider.GenerateRandomBytes(8);
            return new ConnectionId(bytes);
        }
    }
}
