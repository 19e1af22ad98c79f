/*
 * Holds one CMS envelope that carries a 20-byte file key, used either by the owner to encrypt the
 * key with permission flags or by a recipient to find and decrypt its entry. Both initializers
 * create a fresh CmsSignedMessage and register this object as its event sink, so SetStatus,
 * SetDetail and SetBinary receive its callbacks. On the recipient side, Prepare or PrepareAsync
 * parses the envelope bytes once; details reported before that point become RecipientRules that
 * MatchesRule checks, and TryDecrypt then stores the recovered key in SessionKey and its flags in
 * KeyRing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    class EnvelopeSession : DocumentBase, ITextEvents
    {
        #region Private Fields

        private CmsSignedMessage _signedMessage;
        private List<RecipientRule> _recipientRules = new List<RecipientRule>();
        /// <summary>
        /// Permission flags: supplied by the owner, or set by ApplyDecryptedKey after a successful
        /// decryption.
        /// </summary>
        public FlagSet KeyRing;
        private EncryptionHandler _handler;
        private string _encryptionSpec;

        /// <summary>
        /// Set once the envelope is parsed; it stops MatchesRule from parsing again and makes
        /// SetDetail ignore later details.
        /// </summary>
        private bool _prepared;

        /// <summary>
        /// Key recovered by decryption: the first 20 bytes of the decrypted data.
        /// </summary>
        public byte[] SessionKey = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Result of EncryptKeyAsync: the re-serialized ContentInfo.
        /// </summary>
        public byte[] EncryptedKey = SecurityProviderBase.EmptyBytes;
        private byte[] _envelopeData = SecurityProviderBase.EmptyBytes;

        #endregion

        #region Encryption from owner

        public void Initialize(FlagSet flags, string encryptionSpec, EncryptionHandler handler)
        {
            KeyRing = flags;
            _handler = handler;
            _encryptionSpec = encryptionSpec;
            _signedMessage = new CmsSignedMessage();
            _signedMessage.SetEventSink(this);
        }

        #endregion

        #region Decryption from recipient

        public void InitializeFromBytes(byte[] data, EncryptionHandler handler)
        {
            _handler = handler;
            KeyRing = new FlagSet();
            _signedMessage = new CmsSignedMessage();
            _signedMessage.SetEventSink(this);
            // Kept as given: Prepare parses it and TryDecrypt passes it again to the decryption
            // call.
            _envelopeData = data;
        }

        #endregion

        #region Common (user key encryption and decryption)

        public async Task PrepareAsync()
        {
            await _signedMessage.ProcessStreamAsync(_envelopeData);
            _prepared = true;
        }

        /// <summary>
        /// Adds to the message's extra certificates, whose count GetStatus reports.
        /// </summary>
        public void Submit(Certificate2 certificate)
        {
            _signedMessage.AddExtraCertificate(certificate);
        }

        public int GetStatus()
        {
            return _signedMessage.GetExtraCertificateCount();
        }

        public void Prepare()
        {
            _signedMessage.ProcessStream(_envelopeData);
            _prepared = true;
        }

        public bool MatchesRule(Certificate2 certificate)
        {
            if (certificate == null || !certificate.HasPrivateKey())
            {
                return false;
            }
            else
            {
                // Parses on first use; if no rules were recorded, the loop below returns false.
                if (!_prepared)
                {
                    Prepare();
                }
                // True at the first rule whose issuer and algorithm fit the certificate; an empty
                // list gives false.
                int count = _recipientRules.Count;
                for (int i = 0; i < count; i++)
                {
                    if (_recipientRules[i].Matches(certificate))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public async Task<bool> MatchesRuleAsync(Certificate2 certificate)
        {
            if (certificate == null || !certificate.HasPrivateKey())
            {
                return false;
            }
            else
            {
                if (!_prepared)
                {
                    await this.PrepareAsync();
                }
                int count = _recipientRules.Count;
                for (int i = 0; i < count; i++)
                {
                    if (_recipientRules[i].Matches(certificate))
                    {
                        return true;
                    }
                }
                return false;
            }

        }

        public bool TryDecrypt(Certificate2 certificate)
        {
            try
            {
                byte[] decrypted = _signedMessage.DecryptContent(certificate, _envelopeData, false, false);
                return this.ApplyDecryptedKey(decrypted);
            }
            catch (PdfException)
            {
                return false;
            }
        }

        public async Task<bool> TryDecryptAsync(Certificate2 certificate)
        {
            try
            {
                byte[] decrypted = await _signedMessage.DecryptContentAsync(certificate, _envelopeData, false, false);
                return this.ApplyDecryptedKey(decrypted);
            }
            catch (PdfException)
            {
                return false;
            }
        }

        public async Task EncryptKeyAsync(byte[] keyBytes, int mode, bool flag, string sender, string recipient, string label)
        {
            bool isRevision5 = mode == 5;
            // Layout: bytes 0-19 hold the key and bytes 20-23 the flags from KeyRing.GetFlags(3,
            // true); keyBytes shorter than 20 makes Array.Copy throw, and bytes past 20 are
            // dropped.
            byte[] arr = new byte[24];
            Array.Copy(keyBytes, 0, arr, 0, 20);
            PdfUtil.WriteInt32Ordered(KeyRing.GetFlags(3, true), false, arr, 20);
            byte[] encrypted;
            try
            {
                encrypted = await _signedMessage.EncryptFileAsync(arr, _encryptionSpec, flag, recipient, sender, label);
            }
            catch (PdfException ex)
            {
                // Rethrows under code 841, keeping only the cause's message text.
                throw new PdfException(841, "Failed to encrypt recipient key: " + ex.GetMessage());
            }
            // The encrypted output is parsed, its signed-data info marked IsRevision5 only when
            // mode is 5 (mode 4 leaves it false), and written back out.
            ContentInfo info = new ContentInfo();
            Asn1Reader reader = new Asn1Reader(encrypted);
            info.ReadContentInfo(reader);
            Asn1Writer writer = new Asn1Writer();
            info.SignedDataValue.Info.IsRevision5 = isRevision5;
            info.WriteContentInfo(writer);
            EncryptedKey = writer.ToArray();
        }

        private bool ApplyDecryptedKey(byte[] data)
        {
            int flags;
            int revision;
            // A 24-byte payload carries flags at offset 20; a bare 20-byte key gets flags -1; any
            // other length, such as 16 or 32, returns false without touching KeyRing or
            // SessionKey.
            if (data.Length == 24)
            {
                flags = StringUtil.ReadInt32(data, 20, 4, false);
            }
            else
            {
                if (data.Length == 20)
                {
                    flags = -1;
                }
                else
                {
                    return false;
                }
            }
            // Revision 3 for subfilter codes 4 and 5, otherwise 2; it goes to KeyRing together
            // with the flags.
            revision = 2;
            if (_handler.GetSubFilterCode() == 4 || _handler.GetSubFilterCode() == 5)
            {
                revision = 3;
            }
            KeyRing.SetFlags(flags, revision, true);
            SessionKey = StringUtil.CopyBytes(data, 0, 20);
            return true;
        }

        public void SetStatus(int code, string text)
        {
            _handler.NotifyCode(code, text);
        }

        public void SetDetail(string issuer, string algorithm, string reference, string detail)
        {
            // Before preparation ends, each call adds a new rule, so repeated details give
            // duplicate rules; later calls neither add a rule nor notify the handler.
            if (!_prepared)
            {
                RecipientRule rule = new RecipientRule();
                _recipientRules.Add(rule);
                _recipientRules[_recipientRules.Count - 1].Configure(issuer, algorithm, reference);
                _handler.NotifyDetails(issuer, algorithm, reference, detail);
            }
        }

        public void SetBinary(string issuer, string algorithm, string reference, byte[] data)
        {
            _handler.NotifyBinary(issuer, algorithm, reference, data);
        }

        #endregion
    }
}
