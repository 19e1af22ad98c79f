namespace PdfSigning2
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// ChaCha20-Poly1305 (RFC 8439) for the AeadCipher transforms. The one-time Poly1305 key is
    /// the first key-stream block at the initial counter; the data uses the blocks after it. In
    /// legacy mode the padding and length blocks are left out of the MAC input.
    /// </summary>
    internal class AeadEngine
    {
        private const int StateInitial = 0;
        private const int StateData = 2;

        private WideBlockCore chacha = new WideBlockCore();
        private Poly1305Mac poly = new Poly1305Mac();
        private int phase = StateInitial;
        private byte[] key;
        private byte[] nonce;
        private byte[] associatedData = new byte[0];
        private byte[] tag;
        private int tagBits = 128;
        private long initialCounter;
        private bool encrypting = true;
        private bool legacy;
        private long dataLength;

        /// <summary>
        /// Sets up a message: key, nonce, associated data, expected tag (decrypting), tag size in
        /// bits, the initial block counter and the direction.
        /// </summary>
        public void Initialize(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, int tagBits, long counter, bool encrypting)
        {
            this.key = key;
            this.nonce = nonce;
            this.associatedData = associatedData ?? new byte[0];
            this.tag = tag;
            this.tagBits = tagBits;
            initialCounter = counter;
            this.encrypting = encrypting;
            phase = StateInitial;
            dataLength = 0;
        }

        /// <summary>
        /// Legacy mode: no zero padding after the associated data or the text and no length block.
        /// </summary>
        public void SetLegacy(bool value)
        {
            legacy = value;
        }

        /// <summary>
        /// Starts the next message under the same key with a new nonce, associated data, tag and
        /// tag size.
        /// </summary>
        public void Reinitialize(byte[] nonce, byte[] associatedData, byte[] tag, int tagBits)
        {
            this.nonce = nonce;
            this.associatedData = associatedData ?? new byte[0];
            this.tag = tag;
            this.tagBits = tagBits;
            chacha.Reset();
            poly.ResetState();
            dataLength = 0;
            phase = StateInitial;
        }

        public byte[] EncryptChunk(byte[] data) => Process(data, true);
        public byte[] DecryptChunk(byte[] data) => Process(data, false);

        /// <summary>
        /// Processes the last count bytes of data from offset, then makes the tag (encrypting) or
        /// checks it against the expected one (decrypting).
        /// </summary>
        public byte[] ProcessFinal(byte[] data, int offset, int count)
        {
            if (offset + count > data.Length)
                throw new Exception("Offset and length combination goes beyond bounds of array.");
            byte[] chunk = new byte[count];
            Array.Copy(data, offset, chunk, 0, count);
            byte[] result = Process(chunk, encrypting);
            if (!legacy)
            {
                Pad(dataLength);
                byte[] lengths = new byte[16];
                WriteLength(lengths, 0, (ulong)associatedData.Length);
                WriteLength(lengths, 8, (ulong)dataLength);
                poly.Update(lengths, 0, 16);
            }
            poly.Finish();
            byte[] computed = poly.GetTag();
            if (encrypting)
            {
                tag = new byte[tagBits / 8];
                Array.Copy(computed, tag, tag.Length);
            }
            else
            {
                if (tag == null || tag.Length == 0)
                    throw new CryptographicException("Tag must be specified.");
                byte[] expected = new byte[tag.Length];
                Array.Copy(computed, expected, Math.Min(computed.Length, tag.Length));
                if (!CryptographicOperations.FixedTimeEquals(expected, tag))
                    throw new EngineException(2001, "Failed to decrypt: invalid cipher/tag.");
            }
            phase = StateInitial;
            return result;
        }

        public byte[] GetAuthTag() => tag;
        public void SetAuthTag(byte[] value) { tag = value; }      // sets the expected tag

        private byte[] Process(byte[] data, bool encrypt)
        {
            if (phase != StateData)
            {
                // The Poly1305 key is the first 32 bytes of the block at the initial counter.
                chacha.Reset();
                chacha.Initialize(key, nonce, initialCounter);
                byte[] polyKey = new byte[64];
                chacha.XorKeyStream(polyKey);
                poly.ResetState();
                poly.SetKey(polyKey);
                poly.Update(associatedData, 0, associatedData.Length);
                if (!legacy)
                    Pad(associatedData.Length);
                dataLength = 0;
                phase = StateData;
            }
            if (data == null)
                data = new byte[0];
            if (encrypt)
            {
                chacha.XorKeyStream(data);
                poly.Update(data, 0, data.Length);
            }
            else
            {
                poly.Update(data, 0, data.Length);
                chacha.Decrypt(data);
            }
            dataLength += data.Length;
            return data;
        }

        private void Pad(long length)
        {
            int rest = (int)(length % 16);
            if (rest != 0)
                poly.Update(new byte[16 - rest], 0, 16 - rest);
        }

        private static void WriteLength(byte[] buffer, int offset, ulong value)
        {
            for (int i = 0; i < 8; i++)
                buffer[offset + i] = (byte)(value >> (8 * i));
        }
    }
}
