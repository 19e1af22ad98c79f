/*
 * Plain holder for one certificate entry's metadata: a version number, a boolean flag, a byte
 * payload, a ByteArrayList container and fifteen string fields, each reached through a Get/Set
 * pair. No method reads another field or validates input, so each value is whatever a caller last
 * stored.
 */
namespace PdfSigning
{
    class CertificateAttributes
    {
        /// <summary>
        /// Left at the default 0 by the constructor; SetVersion enforces no range.
        /// </summary>
        private int _version;
        /// <summary>
        /// Defaults to false; the constructor does not set it.
        /// </summary>
        private bool _flag;
        private byte[] _payload;
        private string _label;
        private string _alias;
        private string _subject;
        private string _issuer;
        private string _comment;
        private string _description;
        private string _owner;
        private string _category;
        private string _location;
        private string _signature;
        private string _source;
        private string _target;
        private string _reference;
        private string _title;
        private string _note;
        private Utilities.ByteArrayList _container;
        /// <summary>
        /// Starts every string as empty rather than null and the payload as
        /// SecurityProviderBase.EmptyBytes, so getters return non-null values until a caller stores
        /// null. Each instance gets its own new container list.
        /// </summary>
        internal CertificateAttributes()
        {
            _payload = SecurityProviderBase.EmptyBytes;
            _label = "";
            _alias = "";
            _subject = "";
            _issuer = "";
            _comment = "";
            _description = "";
            _owner = "";
            _category = "";
            _location = "";
            _signature = "";
            _source = "";
            _target = "";
            _reference = "";
            _title = "";
            _note = "";
            _container = new Utilities.ByteArrayList();
        }
        public string GetTitle()
        {
            return _title;
        }
        /// <summary>
        /// The string setters store the reference as given. Passing null replaces the empty
        /// default, and the matching getter then returns null.
        /// </summary>
        public void SetTitle(string value)
        {
            _title = value;
        }
        public string GetNote()
        {
            return _note;
        }
        public void SetNote(string value)
        {
            _note = value;
        }
        public byte[] GetPayload()
        {
            return _payload;
        }
        /// <summary>
        /// Unlike the other setters, the payload goes through StringUtil.CloneBytes before it is
        /// kept. GetPayload returns the kept array itself, so writes into that returned array reach
        /// this object.
        /// </summary>
        public void SetPayload(byte[] value)
        {
            _payload = StringUtil.CloneBytes(value);
        }
        public string GetLabel()
        {
            return _label;
        }
        public void SetLabel(string value)
        {
            _label = value;
        }
        public string GetAlias()
        {
            return _alias;
        }
        public void SetAlias(string value)
        {
            _alias = value;
        }
        public Utilities.ByteArrayList GetContainer()
        {
            return _container;
        }
        /// <summary>
        /// Keeps the caller's list reference, so later changes to that list show through
        /// GetContainer. A null value is accepted and stored.
        /// </summary>
        public void SetContainer(Utilities.ByteArrayList value)
        {
            _container = value;
        }
        public string GetSubject()
        {
            return _subject;
        }
        public void SetSubject(string value)
        {
            _subject = value;
        }
        public string GetIssuer()
        {
            return _issuer;
        }
        public void SetIssuer(string value)
        {
            _issuer = value;
        }
        public string GetComment()
        {
            return _comment;
        }
        public void SetComment(string value)
        {
            _comment = value;
        }
        public int GetVersion()
        {
            return _version;
        }
        public void SetVersion(int value)
        {
            _version = value;
        }
        public string GetDescription()
        {
            return _description;
        }
        public void SetDescription(string value)
        {
            _description = value;
        }
        public string GetOwner()
        {
            return _owner;
        }
        public void SetOwner(string value)
        {
            _owner = value;
        }
        public string GetCategory()
        {
            return _category;
        }
        public void SetCategory(string value)
        {
            _category = value;
        }
        public string GetLocation()
        {
            return _location;
        }
        public void SetLocation(string value)
        {
            _location = value;
        }
        public string GetSignature()
        {
            return _signature;
        }
        public void SetSignature(string value)
        {
            _signature = value;
        }
        public string GetSource()
        {
            return _source;
        }
        public void SetSource(string value)
        {
            _source = value;
        }
        public string GetReference()
        {
            return _reference;
        }
        public void SetReference(string value)
        {
            _reference = value;
        }
        public string GetTarget()
        {
            return _target;
        }
        public void SetTarget(string value)
        {
            _target = value;
        }
        public bool GetFlag()
        {
            return _flag;
        }
        public void SetFlag(bool value)
        {
            _flag = value;
        }
    }
}
