/*
 * Holds record-layer state: a cipher suite, a key level, an enabled flag and a sequence counter.
 * The secret and random calls forward to cipher, which starts null. SetCipherSuite or SetCipher
 * must therefore run before Process, Initialize, Update or Finish.
 */
using App.CertificateStorage;
using System.Security.Cryptography;

namespace PdfSigning2
{
    /// <summary>
    /// Maintains state for the SSL/TLS connection.
    /// </summary>
    internal class RecordState
    {
        public CipherSuite cipher;
        private int keyLevel;
        private bool enabled;
        private long sequenceNumber = 0L;

        public void SetCipherSuite(int suite)
        {
            cipher = CipherSuite.FindSuite(suite);
        }
        public void SetCipher(CipherSuite suite)
        {
            // Stores a clone instead of the caller's instance.
            cipher = suite.Clone();
        }
        public int GetKeyLevel()
        {
            return keyLevel;
        }
        public void SetKeyLevel(int level)
        {
            keyLevel = level;
        }
        public void Activate()
        {
            enabled = true;
            // Activating resets the counter, so the first NextSequenceNumber call afterwards
            // returns 0, then 1, 2 and so on.
            sequenceNumber = 0;
        }
        public bool IsEnabled()
        {
            return enabled;
        }
        public long NextSequenceNumber()
        {
            return sequenceNumber++;
        }
        public void Process(byte[] macSecret)
        {
            cipher.SetMacSecret(macSecret);
        }
        public void Initialize(byte[] clientRandom, byte[] serverRandom)
        {
            cipher.SetRandoms(clientRandom, serverRandom);
        }
        public void Update(byte[] secret)
        {
            cipher.SetMasterSecret(secret);
        }
        public byte[] Finish()
        {
            return cipher.GetMasterSecret();
        }

    }
}
