using System;
using App.CertificateStorage;

namespace nsoftware.SecurePDF {

	/// <summary>
	/// One certificate of the chain being built, from the leaf upward, with its trust status.
	/// </summary>
	public class CertMgrCertChainEventArgs : EventArgs {
		internal string Charset;

		internal byte[] _CertEncodedB;
		public byte[] CertEncodedB { get { return _CertEncodedB; } }

		/// <summary>
		/// Decoded from CertEncodedB with the event's Charset on every read.
		/// </summary>
		public string CertEncoded { get { return TextCodec.Decode(CertEncodedB, Charset); } }

		internal string _CertSubject;
		public string CertSubject { get { return _CertSubject; } }

		internal string _CertIssuer;
		public string CertIssuer { get { return _CertIssuer; } }

		internal string _CertSerialNumber;
		public string CertSerialNumber { get { return _CertSerialNumber; } }

		internal int _TrustStatus;
		public int TrustStatus { get { return _TrustStatus; } }

		internal int _TrustInfo;
		public int TrustInfo { get { return _TrustInfo; } }
	}

	/// <summary>
	/// One certificate listed from a store.
	/// </summary>
	public class CertMgrCertListEventArgs : EventArgs {
		internal string Charset;

		internal byte[] _CertEncodedB;
		public byte[] CertEncodedB { get { return _CertEncodedB; } }

		public string CertEncoded { get { return TextCodec.Decode(CertEncodedB, Charset); } }

		internal string _CertSubject;
		public string CertSubject { get { return _CertSubject; } }

		internal string _CertIssuer;
		public string CertIssuer { get { return _CertIssuer; } }

		internal string _CertSerialNumber;
		public string CertSerialNumber { get { return _CertSerialNumber; } }

		internal bool _HasPrivateKey;
		public bool HasPrivateKey { get { return _HasPrivateKey; } }
	}

	public class CertMgrErrorEventArgs : EventArgs {
		internal string Charset;

		internal int _ErrorCode;
		public int ErrorCode { get { return _ErrorCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }
	}

	/// <summary>
	/// One key container listed from a provider: its key type, hash algorithm and key length in bits.
	/// </summary>
	public class CertMgrKeyListEventArgs : EventArgs {
		internal string Charset;

		internal string _KeyContainer;
		public string KeyContainer { get { return _KeyContainer; } }

		internal int _KeyType;
		public int KeyType { get { return _KeyType; } }

		internal string _AlgId;
		public string AlgId { get { return _AlgId; } }

		internal int _KeyLen;
		public int KeyLen { get { return _KeyLen; } }
	}

	public class CertMgrLogEventArgs : EventArgs {
		internal string Charset;

		internal int _LogLevel;
		public int LogLevel { get { return _LogLevel; } }

		internal string _Message;
		public string Message { get { return _Message; } }

		internal string _LogType;
		public string LogType { get { return _LogType; } }
	}

	/// <summary>
	/// One certificate store name listed.
	/// </summary>
	public class CertMgrStoreListEventArgs : EventArgs {
		internal string Charset;

		internal string _CertStore;
		public string CertStore { get { return _CertStore; } }
	}
}
