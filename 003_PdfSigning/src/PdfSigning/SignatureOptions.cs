/*
 * Collects signing options from one of three sources (a file path, in-memory bytes or a
 * certificate object), together with a name, password, contact, two date strings and a time
 * server. LoadFromProfile binds a PdfStream and copies its values in. From then on most setters
 * also write into that stream and set IsDirty only when the value actually differs. ApplyToProfile
 * writes everything into a given stream without binding it. IsProfileDirty reports true while
 * nothing is bound, so an unbound instance always counts as needing to be written.
 */
namespace PdfSigning {
    using System;

    internal class SignatureOptions : DocumentBase
    {
        /// <summary>
        /// Filled only from the bound stream's DecodedLength; nothing here writes it back.
        /// </summary>
        private long modifiedTicks;
        private Utilities.HttpRequestData signingCertificate;
        private Utilities.HttpRequestData verifyingCertificate;
        private byte[] contentBytes = SecurityProviderBase.EmptyBytes;
        private string ownerPassword = "";
        private string filePath = "";
        private string displayName = "";
        private string issuerName = "";
        private string subjectName = "";
        private string contactInfo = "";
        private string timeServer = "";
        /// <summary>
        /// Null until LoadFromProfile; while it is null, every setter only updates its own field.
        /// </summary>
        private PdfStream profile;
        public SignatureOptions()
        {
            this.modifiedTicks = 0;
            this.profile = null;
        }

        public SignatureOptions(string path)
        {
            this.filePath = path;
            this.modifiedTicks = 0;
            this.profile = null;
        }

        public SignatureOptions(string path, string password)
        {
            this.filePath = path;
            this.ownerPassword = password;
            this.modifiedTicks = 0;
            this.profile = null;
        }

        public SignatureOptions(byte[] content, string name, string password)
        {
            this.contentBytes = StringUtil.CloneBytes(content);
            this.displayName = name;
            this.ownerPassword = password;
            this.modifiedTicks = 0;
            this.profile = null;
        }

        public SignatureOptions(Utilities.HttpRequestData certificate, string name, string password)
        {
            this.signingCertificate = certificate;
            this.displayName = name;
            this.ownerPassword = password;
            this.modifiedTicks = 0;
            this.profile = null;
        }

        public byte[] GetContentBytes() => this.contentBytes;
        public void SetContentBytes(byte[] bytes)
        {
            // A null array fails here on Length before any copy is made.
            this.SetContentRange(bytes, 0, bytes.Length);
        }

        public void SetContentRange(byte[] content, int offset, int length)
        {
            this.contentBytes = StringUtil.CopyBytes(content, offset, length);
            // When a stream is bound, the new bytes are pushed every time, with no comparison and
            // without setting IsDirty.
            if (this.profile != null)
            {
                this.profile.SetRawBytes(this.contentBytes);
            }
        }

        public string GetOwnerPassword() => this.ownerPassword;
        public void SetOwnerPassword(string value)
        {
            if (this.profile != null && !this.profile.Source.Equals(value))
            {
                this.profile.Source = value;
                this.profile.IsDirty = true;
            }

            this.ownerPassword = value;
        }

        public string GetFilePath() => this.filePath;
        public void SetFilePath(string value)
        {
            this.filePath = value;
        }

        public string GetDisplayName() => this.displayName;
        public void SetDisplayName(string value)
        {
            // The name is compared with Notes only, but a change writes both Notes and Comments
            // and clears Caption.
            if (this.profile != null && !this.profile.Notes.Equals(value))
            {
                this.profile.Notes = value;
                this.profile.Comments = value;
                this.profile.Caption = "";
                this.profile.IsDirty = true;
            }

            this.displayName = value;
        }

        public string GetIssuerName() => this.issuerName;
        public void SetIssuerName(string value)
        {
            if (this.profile != null)
            {
                // The issuer string is parsed as a PDF date into ParentRef; the raw string is
                // stored below whether or not the date differs.
                Asn1Time date = PdfUtil.ParsePdfDate(value);
                if (PdfUtil.CompareDates(date, this.profile.ParentRef) != 0)
                {
                    this.profile.ParentRef = date;
                    this.profile.IsDirty = true;
                }
            }

            this.issuerName = value;
        }

        public string GetSubjectName() => this.subjectName;
        public void SetSubjectName(string value)
        {
            if (this.profile != null)
            {
                // Same pattern as SetIssuerName, with the subject string mapped to ResourceRef.
                Asn1Time date = PdfUtil.ParsePdfDate(value);
                if (PdfUtil.CompareDates(date, this.profile.ResourceRef) != 0)
                {
                    this.profile.ResourceRef = date;
                    this.profile.IsDirty = true;
                }
            }

            this.subjectName = value;
        }

        public string GetContactInfo() => this.contactInfo;
        public void SetContactInfo(string value)
        {
            if (this.profile != null && !this.profile.Target.Equals(value))
            {
                this.profile.Target = value;
                this.profile.IsDirty = true;
            }

            this.contactInfo = value;
        }

        public long GetModifiedTicks() => this.modifiedTicks;
        public void SetModifiedTicks(long value)
        {
            this.modifiedTicks = value;
        }

        public string GetTimeServer() => this.timeServer;
        public void SetTimeServer(string value)
        {
            if (this.profile != null && !this.profile.Alias.Equals(value))
            {
                this.profile.Alias = value;
                this.profile.IsDirty = true;
            }

            this.timeServer = value;
        }

        public Utilities.HttpRequestData GetSigningCertificate() => this.signingCertificate;
        public void SetSigningCertificate(Utilities.HttpRequestData certificate)
        {
            this.signingCertificate = certificate;
            if (this.profile != null)
            {
                // Pushed on every call, even with a null certificate, and without marking the
                // stream dirty.
                this.profile.SetCipher(this.signingCertificate);
            }
        }

        public Utilities.HttpRequestData GetVerifyingCertificate() => this.verifyingCertificate;
        public void SetVerifyingCertificate(Utilities.HttpRequestData certificate)
        {
            // Unlike the signing certificate, this one is never written to the bound stream.
            this.verifyingCertificate = certificate;
        }

        public void LoadFromProfile(PdfStream stream)
        {
            this.profile = stream;
            // Comments wins when it is non-empty; otherwise Notes supplies the display name.
            if (stream.Comments.Length > 0)
            {
                this.displayName = stream.Comments;
            }
            else
            {
                this.displayName = stream.Notes;
            }

            this.ownerPassword = stream.Source;
            this.contactInfo = stream.Target;
            this.subjectName = PdfUtil.FormatDate(stream.ResourceRef);
            this.issuerName = PdfUtil.FormatDate(stream.ParentRef);
            this.modifiedTicks = stream.DecodedLength;
            this.timeServer = stream.Alias;
        }

        public void ApplyToProfile(PdfStream stream)
        {
            // Content source priority is the certificate first, then a non-empty file path, then
            // non-empty bytes; with none of these, the stream's content is left as it was.
            if (this.signingCertificate != null)
            {
                stream.SetCipher(this.signingCertificate);
            }
            else if (this.filePath.Length > 0)
            {
                stream.SetFilePath(this.filePath);
                if (this.displayName.Length == 0)
                {
                    // This also changes this object's own display name, so later reads see the
                    // name derived from the path.
                    this.displayName = PdfUtil.StripPathText(this.filePath);
                }
            }
            else if (this.contentBytes.Length != 0)
            {
                stream.SetRawBytes(this.contentBytes);
            }

            var name = this.GetDisplayName();
            // Dirty is set unconditionally here, unlike in the setters, and Notes and Comments
            // both receive the same name.
            stream.IsDirty = true;
            stream.Notes = name;
            stream.Comments = name;
            stream.Target = this.GetContactInfo();
            stream.Source = this.GetOwnerPassword();
            // The date strings are parsed back into dates, the reverse of the formatting done in
            // LoadFromProfile.
            stream.ParentRef = PdfUtil.ParsePdfDate(this.GetIssuerName());
            stream.ResourceRef = PdfUtil.ParsePdfDate(this.GetSubjectName());
            stream.Alias = this.timeServer;
        }

        public PdfStream GetProfile() => this.profile;
        public bool IsProfileDirty() => this.profile == null || this.profile.IsDirty;
    }
}
