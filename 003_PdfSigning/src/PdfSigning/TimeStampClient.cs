/*
 * Builds an RFC 3161 time-stamp request, sends it through the transport that subclasses supply in
 * SendRequestAsync, and keeps the parsed reply so GetTimeStampToken can return the token bytes.
 * Callers set the data or a precomputed hash and any options first, then await StampAsync.
 * ProcessBase64Response parses a reply obtained by other means. Reset restores every setting to
 * its default and drops the stored reply.
 */
using System.Threading.Tasks;

namespace PdfSigning
{

	internal abstract class TimeStampClient : DocumentBase
	{
		private static readonly int StatusGranted = 0;
		private static readonly int StatusGrantedWithMods = 1;
		private static readonly int StatusRejection = 2;
		private static readonly int StatusWaiting = 3;
		private static readonly int StatusRevocationWarning = 4;
		private static readonly int StatusRevocationNotification = 5;
		private static readonly string QueryContentType = "application/timestamp-query";
		private static readonly string ReplyContentType = "application/timestamp-reply";
		private string url = "http://time.certum.pl/";
		private string hashAlgorithm = "sha256";
		private byte[] data;
		private byte[] precomputedHash;
		private string policyOid = "";
		private long nonce;
		private bool certificateRequested = true;
		private EncapsulatedInfo response;
		public abstract Task<byte[]> SendRequestAsync(string requestUrl, string contentType, byte[] request);

		protected TimeStampClient() : base()
		{
		}
		public string GetHashAlgorithm()
		{
			return hashAlgorithm;
		}
		public void SetHashAlgorithm(string value)
		{
			hashAlgorithm = value;
		}
		public byte[] GetData()
		{
			return data;
		}
		public void SetData(byte[] value)
		{
			data = value;
		}
		public byte[] GetPrecomputedHash()
		{
			return precomputedHash;
		}
		public void SetPrecomputedHash(byte[] value)
		{
			precomputedHash = value;
		}
		public string GetUrl()
		{
			return url;
		}
		public void SetUrl(string value)
		{
			url = value;
		}
		public string GetPolicyOid()
		{
			return policyOid;
		}
		public void SetPolicyOid(string value)
		{
			policyOid = value;
		}
		public long GetNonce()
		{
			return nonce;
		}
		public void SetNonce(long value)
		{
			nonce = value;
		}
		public bool GetCertificateRequested()
		{
			return certificateRequested;
		}
		public void SetCertificateRequested(bool value)
		{
			certificateRequested = value;
		}
		/// <summary>
		/// Returns empty bytes until a reply with a token has been parsed; StampAsync clears the
		/// reply first, so a failed send also leaves it empty.
		/// </summary>
		public byte[] GetTimeStampToken()
		{
			if (response == null || response.Content == null)
			{
				return SecurityProviderBase.EmptyBytes;
			}
			return response.Content.RawBytes;
		}
		public virtual void Reset()
		{
			url = "http://time.certum.pl/";
			hashAlgorithm = "sha256";
			data = null;
			precomputedHash = null;
			policyOid = "";
			nonce = 0L;
			certificateRequested = true;
			response = null;
		}
		private byte[] BuildRequest()
		{
			TaggedRecord request = new TaggedRecord();
			// The algorithm OID always comes from hashAlgorithm, so a precomputed hash must have
			// been made with that same algorithm.
			request.MessageImprint.Algorithm.AlgorithmOid = AlgorithmNameNormalizer.HashOidFromName(hashAlgorithm);
			// A non-empty precomputed hash takes priority over data. Data is hashed only when no
			// hash is set, and error 202 follows when neither is present.
			if (precomputedHash != null && precomputedHash.Length != 0)
			{
				request.MessageImprint.Digest = precomputedHash;
			}
			else
			{
				if (data == null)
				{
					throw new PdfException(202, "Input data can not be empty.");
				}
				request.MessageImprint.Digest = CryptoEngine.ComputeHash(hashAlgorithm, data);
			}
			// Policy and nonce are optional fields written only when set, and a nonce of 0 means
			// no nonce.
			if (StringUtil.IsNullOrEmptyText(policyOid) == false)
			{
				request.PolicyId = policyOid;
			}
			if (nonce != 0L)
			{
				request.Nonce = nonce;
			}
			request.CertReq = certificateRequested;
			Asn1Writer writer = new Asn1Writer();
			request.WriteTaggedRecord(writer);
			return writer.ToArray();
		}
		private void ParseResponse(byte[] responseBytes)
		{
			response = new EncapsulatedInfo();
			Asn1Reader reader = new Asn1Reader(responseBytes);
			response.ReadEncapsulated(reader);
			int status = response.Header.StatusCode;
			// Only status 2 (rejection) or a missing token fails; any other status that carries a
			// token is accepted, including granted with modifications. Example message:
			// "Time-Stamp token is not available. Status code: 2. Status message: a, b".
			if (status == 2 || response.Content == null)
			{
				string message = "Time-Stamp token is not available. Status code: " + status.ToString() + ".";
				if (response.Header.Strings != null)
				{
					message += " Status message: ";
					for (int count = response.Header.Strings.Count, i = 0; i < count; i++)
					{
						if (i > 0)
						{
							message += ", ";
						}
						message += response.Header.Strings[i];
					}
				}
				throw new PdfException(message);
			}
		}

		public async Task StampAsync()
		{
			response = null;
			byte[] reply = await SendRequestAsync(url, QueryContentType, BuildRequest());
			ParseResponse(reply);
		}

		public void ProcessBase64Response(string encoded)
		{
			ParseResponse(StringUtil.HexDecode(encoded));
		}
	}
}
