/*
 * Implements CCM over AES on a buffer in place, combining counter-mode encryption from a
 * nonce-based first counter block with a CBC-MAC over a header block, the encoded associated data
 * and the plaintext. ProcessCcm checks the nonce and tag, builds the counter block and calls
 * ComputeCbcMac. Encryption computes the MAC before encrypting; decryption decrypts first and then
 * recomputes the MAC over the recovered plaintext. One CcmState carries key, nonce, associated
 * data, tag and tag size into both methods.
 */
using System;
using System.Security.Cryptography;

namespace PdfSigning
{
    internal class AesCcmCipher : CcmMode
    {
        private const CipherMode CounterMode = (CipherMode)6;

        public AesCcmCipher() { }

        internal static void ProcessCcm(CcmMode.CcmState state, byte[] data, int offset, int length, bool encrypt)
        {
            // The nonce must be 7 to 13 bytes, and the tag array must be exactly TagSize bytes
            // even for encryption, since the tag is written into it.
            if ((state.Nonce == null) || (state.Nonce.Length < 7) || (state.Nonce.Length > 13))
            { throw new CryptographicException("Invalid nonce."); }
            if ((state.Tag == null) || (state.Tag.Length != state.TagSize))
            { throw new CryptographicException("Invalid parameter: tag."); }

            //calculate value of q
            int lengthSize = 15 - state.Nonce.Length;
            // lengthSize is what the block leaves for the message length after the flags and
            // nonce. A 13-byte nonce leaves 2, so length must be below 65536; from 4 bytes on, any
            // int length fits, so there is no check.
            if ((lengthSize < 4) && (length >= (1 << (8 * lengthSize))))
            { throw new CryptographicException("The data is too large."); }

            //calculate flags byte of the first counter block (A_0)
            byte[] counter = new byte[16];
            // The flags byte holds lengthSize - 1, the nonce follows, and the trailing counter
            // bytes stay zero, making this the first counter block, the one used for the tag.
            counter[0] = (byte)((lengthSize - 1) & 0x7);
            //calculate rest
            Array.Copy(state.Nonce, 0, counter, 1, state.Nonce.Length);

            //prepare counter mode cipher and CBC-MAC
            AesCipher cipher = new AesCipher();
            cipher.SetKey(state.Key); cipher.SetIV(counter);
            cipher.Mode = CounterMode;
            cipher.Padding = PaddingMode.None;
            // CipherMac uses a separate AesCipher with the same key; Initialize must run before
            // ComputeCbcMac feeds it.
            CipherMac mac = new CipherMac(new AesCipher(), state.Key);
            mac.Initialize();

            int position = offset;
            int blockSize = cipher.GetBlockSize() / 8;

            if (encrypt) //CCM for encryption
            {
                ICryptoTransform encryptor = cipher.CreateEncryptor();
                // Encrypting the MAC block with the first counter block's output gives the tag;
                // only the first TagSize bytes are kept.
                byte[] macBlock = ComputeCbcMac(state, mac, data, offset, length);
                try
                { encryptor.TransformBlock(macBlock, 0, macBlock.Length, macBlock, 0); }
                catch (Exception ex) { throw new CryptographicException(ex.ToString()); }

                Array.Copy(macBlock, 0, state.Tag, 0, state.TagSize);

                // Runs while more than one block remains, so the last block, full or partial,
                // always goes through TransformFinalBlock. Length 40 processes offsets 0 and 16
                // and leaves 8 bytes at 32; length 32 leaves a full block at 16.
                for (; position < (offset + length - blockSize); position += blockSize)
                {
                    try { encryptor.TransformBlock(data, position, macBlock.Length, data, position); }
                    catch (Exception ex) { throw new CryptographicException(ex.ToString()); }
                }
                byte[] lastBlock;
                if ((length + offset - position) > 0)
                {
                    // A short tail is zero-padded to a block, and only length + offset - position
                    // bytes are copied back.
                    lastBlock = new byte[blockSize];
                    Array.Copy(data, position, lastBlock, 0, length + offset - position);
                }
                else { lastBlock = new byte[0]; }
                try { lastBlock = encryptor.TransformFinalBlock(lastBlock, 0, lastBlock.Length); }
                catch (Exception ex) { throw new CryptographicException(ex.ToString()); }
                Array.Copy(lastBlock, 0, data, position, length + offset - position);
                return;
            }
            //CCM for decryption
            ICryptoTransform decryptor = cipher.CreateDecryptor();
            byte[] tagBlock = new byte[blockSize];
            try
            {
                // The received tag is zero-padded to a block and decrypted with the first counter
                // block, recovering the MAC block to compare against.
                Array.Copy(state.Tag, 0, tagBlock, 0, state.TagSize);

                decryptor.TransformBlock(tagBlock, 0, tagBlock.Length, tagBlock, 0);
                // Advances by the byte count the decryptor reports; the remaining bytes are padded
                // and finished through TransformFinalBlock.
                position += decryptor.TransformBlock(data, offset, length, data, offset);
                int remaining = length - position + offset;
                byte[] lastBlock = new byte[blockSize];
                Array.Copy(data, position, lastBlock, 0, remaining);
                Array.Copy(decryptor.TransformFinalBlock(lastBlock, 0, blockSize), 0, data, position, remaining);
            }
            catch (Exception ex) { throw new CryptographicException(ex.ToString()); }
            //get calculated MAC
            byte[] computedMac = ComputeCbcMac(state, mac, data, offset, length);
            //compare it with the received tag
            bool valid = true;
            // Compares only the first TagSize bytes and visits every one instead of stopping at
            // the first difference.
            for (int f = 0; f < state.TagSize; f++)
            {
                if (computedMac[f] != tagBlock[f])
                { valid = false; }
            }
            if (valid == false)
            { throw new CryptographicException("Failed to decrypt. Invalid Mac."); }
        }

        internal static byte[] ComputeCbcMac(CcmMode.CcmState state, CipherMac mac, byte[] data, int offset, int length)
        {
            // The B_0 flags are 0x40 when associated data is present, (TagSize - 2) / 2 in bits
            // 3–5, and lengthSize - 1 in bits 0–2. For example, TagSize 16 with a 13-byte nonce
            // gives 0x39, or 0x79 with associated data.
            byte[] block = new byte[16]; //B_0
            bool hasAad = ((state.AssociatedData != null) && (state.AssociatedData.Length != 0));

            if (hasAad) block[0] |= 0x40;
            block[0] |= (byte)((((state.TagSize - 2) / 2) & 0x7) << 3);
            block[0] |= (byte)((15 - state.Nonce.Length - 1) & 0x7);
            Array.Copy(state.Nonce, 0, block, 1, state.Nonce.Length);

            // Writes the message length big-endian from the last byte backwards: 300 puts 0x2C in
            // byte 15 and 0x01 in byte 14, and a zero length writes nothing.
            int remaining = length; int index = 1;
            while (remaining > 0)
            {
                block[block.Length - index] = (byte)(remaining & 0xFF);
                remaining >>= 8; index++;
            }
            mac.TransformBlock(block, 0, block.Length, null, 0);

            if (hasAad)
            {
                int aadHeaderLength = 0;
                // Lengths below 65280 take a 2-byte big-endian prefix; longer ones take 0xFF 0xFE
                // followed by a 4-byte length.
                if (state.AssociatedData.Length < 65280)
                {
                    aadHeaderLength = 2;
                    mac.HashByte((byte)(state.AssociatedData.Length >> 8));
                    mac.HashByte((byte)(state.AssociatedData.Length));
                }
                else
                {
                    aadHeaderLength = 6;
                    mac.HashByte(0xFF); mac.HashByte(0xFE);
                    mac.HashByte((byte)(state.AssociatedData.Length >> 24));
                    mac.HashByte((byte)(state.AssociatedData.Length >> 16));
                    mac.HashByte((byte)(state.AssociatedData.Length >> 8));
                    mac.HashByte((byte)(state.AssociatedData.Length));
                }
                mac.TransformBlock(state.AssociatedData, 0, state.AssociatedData.Length, null, 0);
                // The associated data plus its prefix is zero-padded to a 16-byte boundary: 20
                // bytes plus 2 make 22, so 10 zeros follow.
                aadHeaderLength = (aadHeaderLength + state.AssociatedData.Length) % 16;
                if (aadHeaderLength != 0) { for (int f = aadHeaderLength; f != 16; f++) mac.HashByte(0); }
            }

            // The plaintext is fed last, and the returned Hash is the MAC block, of which callers
            // keep TagSize bytes.
            mac.TransformFinalBlock(data, offset, length);
            return mac.Hash;
        }
    }
}
