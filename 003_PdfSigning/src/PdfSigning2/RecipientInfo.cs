/*
 * Represents one recipient entry of a public-key encrypted PDF, which carries the file seed inside
 * a CMS envelope. When writing, Initialize, AddCertificate and EncryptKeyFor build EncryptedKey.
 * When reading, InitializeFromBytes stores the raw envelope, PrepareCipher hands it to the CMS
 * handler, and TryDecryptKey fills DecryptedKey and Identifier. As the CMS handler's logger, it
 * turns reported recipient details into RecipientMatcher entries for MatchesCertificate, and
 * forwards every event to the owning PublicKeySecurityHandler.
 */
namespace PdfSigning2
{
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Security.Cryptography;
    internal class RecipientInfo : CloneableBase, IDocumentLogger
    {
        public byte[] DecryptedKey = PdfConstants.EmptyBytes;
        public byte[] EncryptedKey = PdfConstants.EmptyBytes;
        private byte[] _rawData = PdfConstants.EmptyBytes;
        private CmsMessageHandler _cms;
        public PermissionBits Identifier;
        private PublicKeySecurityHandler _handler;
        private string _algorithm;
        private bool _prepared;
        private List<RecipientMatcher> _matchers = new List<RecipientMatcher>();

        public void Initialize(PermissionBits a, string b, PublicKeySecurityHandler c)
        {
            this.Identifier = a;
            this._handler = c;
            this._algorithm = b;
            this._cms = new CmsMessageHandler();
            this._cms.SetEventSink(this);
        }

        public void InitializeFromBytes(byte[] a, PublicKeySecurityHandler b)
        {
            this._handler = b;
            this.Identifier = new PermissionBits();
            this._cms = new CmsMessageHandler();
            this._cms.SetEventSink(this);
            this._rawData = a;
        }

        public void AddCertificate(Certificate2 a)
        {
            this._cms.AddExtraCertificate(a);
        }

        public int GetCipherCount()
        {
            return this._cms.GetExtraCertificateCount();
        }

        /// <summary>
        /// MatchesCertificate calls this on first use, so that _matchers is filled before the
        /// matching loop runs.
        /// </summary>
        public void PrepareCipher()
        {
            this._cms.WriteContent(this._rawData);
            this._prepared = true;
        }

        /// <summary>
        /// Only certificates with a stored private key can match, because a match is followed by
        /// TryDecryptKey.
        /// </summary>
        public bool MatchesCertificate(Certificate2 a)
        {
            if (a == null || !a.HasStoredKey())
            {
                return false;
            }
            if (!this._prepared)
            {
                this.PrepareCipher();
            }
            int num = this._matchers.Count;
            for (int i = 0; i < num; i++)
            {
                RecipientMatcher matcher = this._matchers[i];
                if (matcher.Matches(a))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// CMS errors become false, so DecryptRecipients can move on to the next recipient.
        /// </summary>
        public bool TryDecryptKey(Certificate2 a)
        {
            bool result;
            try
            {
                byte[] enc_data = this._cms.Decrypt(a, this._rawData, false, false);
                result = this.ApplyDecryptedKey(enc_data);
            }
            catch (EngineException)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Encrypts 24 bytes: the 20-byte seed a followed by the permission value at offset 20. For
        /// revision 5 (b), the certificate path is re-encoded in tagged form before EncryptedKey is
        /// stored.
        /// </summary>
        public void EncryptKeyFor(byte[] a, int b, bool c, string d, string e, string o)
        {
            bool flag = b == 5;
            byte[] array = new byte[24];
            Array.Copy(a, 0, array, 0, 20);
            PdfHelper.WriteInt32WithEndian(this.Identifier.ToValue(3, true), false, array, 20);
            byte[] inBytes;
            try
            {
                inBytes = this._cms.Encrypt(array, this._algorithm, c, e, d, o);
            }
            catch (EngineException ex)
            {
                throw new EngineException(0x349, "Failed to encrypt recipient key: " + ex.GetMessage());
            }
            ContentInfo info = new ContentInfo();
            AsnParser parser = new AsnParser(inBytes);
            info.ReadContentInfo(parser);
            AsnBuilder builder = new AsnBuilder();
            info.EnvelopedDataValue.CertificatePathValue.UseTaggedForm = flag;
            info.WriteContentInfo(builder);
            this.EncryptedKey = builder.ToBytes();
        }

        /// <summary>
        /// Accepts a 24-byte payload, taking permissions from bytes 20 to 23, or a bare 20-byte
        /// seed, which loads -1 as the permission value; any other length fails. The first 20 bytes
        /// become DecryptedKey.
        /// </summary>
        private bool ApplyDecryptedKey(byte[] a)
        {
            int num;
            if (a.Length == 24)
            {
                num = StringHelper.ReadInt32(a, 20, 4, false);
            }
            else
            {
                if (a.Length != 20)
                {
                    return false;
                }
                num = -1;
            }
            // Revisions 4 and 5 load permissions with 3, matching the ToValue(3, true) call in
            // EncryptKeyFor; other revisions use 2.
            int num2 = 2;
            if (this._handler.GetRevision() == 4 || this._handler.GetRevision() == 5)
            {
                num2 = 3;
            }
            this.Identifier.LoadFromValue(num, num2, true);
            this.DecryptedKey = StringHelper.SubArray(a, 0, 20);
            return true;
        }

        public void LogEntry(int a, string b)
        {
            this._handler.ReportEvent(a, b);
        }

        /// <summary>
        /// Adds a matcher and forwards the event only until PrepareCipher has completed once, so
        /// repeating PrepareCipher does not duplicate matchers.
        /// </summary>
        public void LogDetails(string a, string b, string c, string d)
        {
            if (this._prepared)
            {
                return;
            }
            this._matchers.Add(new RecipientMatcher());
            this._matchers[this._matchers.Count - 1].SetCriteria(a, b, c);
            this._handler.ReportRecipient(a, b, c, d);
        }

        public void LogBinaryDetails(string a, string b, string c, byte[] d)
        {
            this._handler.ReportBinary(a, b, c, d);
        }
    }
}
