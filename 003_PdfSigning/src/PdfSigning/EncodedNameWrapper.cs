/*
 * Wraps a name structure (a SEQUENCE of SETs of type/value pairs) and keeps the exact bytes it was
 * decoded from. Encode writes those bytes back unchanged and re-encodes from Names only when no
 * raw bytes exist. Editing Names after a decode therefore has no effect on output.
 */
namespace PdfSigning
{
    class EncodedNameWrapper : Asn1Element2
    {
        internal RdnSequenceCollection Names = new RdnSequenceCollection();
        internal byte[] RawValue;

        public override void Encode(DerStream output)
        {
            if (RawValue != null)
            {
                output.WriteRawBytes(RawValue);
            }
            else
            {
                Names.Encode(output);
            }
        }

        /// <summary>
        /// Returns at once once complete. The first call captures the consumed span, and a later
        /// call made before completion appends the newly consumed span; for example, 10 bytes and
        /// then 6 bytes leave a 16-byte RawValue.
        /// </summary>
        public override int DecodeFrom(byte[] data, int offset)
        {
            if (IsComplete)
            {
                return offset;
            }
            int start = offset;
            offset = Names.DecodeFrom(data, offset);
            if (RawValue == null)
            {
                RawValue = StringUtil.CopyRange(data, start, offset - start);
            }
            else
            {
                byte[] array = new byte[RawValue.Length + (offset - start)];
                CoreUtilities.CopyBytes(RawValue, 0, array, 0, RawValue.Length);
                CoreUtilities.CopyBytes(data, start, array, RawValue.Length, offset - start);
                RawValue = array;
            }
            IsComplete = Names.IsComplete;
            return offset;
        }
    }
}
