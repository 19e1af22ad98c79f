using System;
using App.CertificateStorage;
using PdfSigning2;
namespace PdfSigning2
{
	/// <summary>
	/// Builds an RFC 3161 time-stamp query, sends it through the subclass PostRequest and keeps the
	/// parsed reply.
	/// </summary>
	internal abstract class TimestampClientBase:CloneableBase
	{
        /// <returns>the hash algorithm name
        /// </returns>
        public System.String GetHashAlgorithm()
		{
			return hashAlgorithm;
		}

        public void SetHashAlgorithm(System.String algorithm)
		{
			this.hashAlgorithm = algorithm;
		}
		
		
		/// <returns>     The data
		/// </returns>
		public byte[] GetInputData()
		{
			return inputData;
		}
		
		/// <param name="data">The input data
		/// </param>
		public void  SetInputData(byte[] data)
		{
			this.inputData = data;
		}
		
		
		private byte[] inputData;
		/// <returns> The digest
		/// </returns>
		public byte[] GetPrecomputedHash()
		{
			return precomputedHash;
		}
		
		/// <param name="digest">The digest to set.
		/// </param>
		public void  SetPrecomputedHash(byte[] digest)
		{
			this.precomputedHash = digest;
		}
		
		
		private byte[] precomputedHash;
        /// <returns>the time-stamp server URL</returns>
        public System.String GetTsaUrl()
		{
			return tsaUrl;
		}

        public void SetTsaUrl(System.String url)
		{
			this.tsaUrl = url;
		}

		/// <returns>the string representation of the policy id.
		/// </returns>
		public System.String GetRequestPolicy()
		{
			return requestPolicy;
		}
		
		/// <param name="policyId">The policy id.
		/// </param>
		public void  SetRequestPolicy(System.String policyId)
		{
			this.requestPolicy = policyId;
		}
		
		
		/// <returns>     The nonce
		/// </returns>
		public long GetNonce()
		{
			return nonce;
		}
		
		/// <param name="nonce">The nonce.
		/// </param>
		public void  SetNonce(long nonce)
		{
			this.nonce = nonce;
		}
		
		private long nonce;
		private ContentWrapper response;
		
		
		/// <returns>      Flag value. 
		/// </returns>
		public bool GetRequestCertificates()
		{
			return requestCertificates;
		}
		
		/// <param name="flag">The new flag value.
		/// </param>
		public void  SetRequestCertificates(bool flag)
		{
			this.requestCertificates = flag;
		}
		
		
		/// <returns> The time stamp token on the response or an empty array if the response failed.
		/// </returns>
		public byte[] GetTimestampToken()
		{
			// Returns an empty array rather than null when no response is held or the response
			// carries no token.
			if (response == null || response.Content == null)
			{
				return PdfConstants.EmptyBytes;
			}
			return response.Content.RawBytes;
		}
		
		/// <summary>
		/// Restores the same defaults as the field initializers and drops any previous response.
		/// </summary>
		public virtual void  Reset()
		{
			tsaUrl = "http://time.certum.pl/";
			hashAlgorithm = "sha256";
			
			inputData = null;
			precomputedHash = null;
			requestPolicy = "";
			nonce = 0L;
            requestCertificates = true;
			response = null;
		}
		
		private byte[] BuildRequest()
		{
			ChannelInfo request = new ChannelInfo();
			request.UnknownFields.DigestAlgorithm.Algorithm = ObjectIdentifiers.HashOidFromName(hashAlgorithm);
			// A non-empty precomputed hash takes priority. The input data is hashed only when no
			// precomputed hash is given, and at least one of the two is required.
			if (precomputedHash != null && precomputedHash.Length != 0)
			{
				request.UnknownFields.Digest = precomputedHash;
			}
			else
			{
				if (inputData == null)
				{
					throw new EngineException(202, "Input data can not be empty.");
				}
				request.UnknownFields.Digest = CryptoProvider.ComputeHash(hashAlgorithm, inputData);
			}
			if (!StringHelper.IsNullOrEmpty(requestPolicy))
			{
				request.Label = requestPolicy;
			}
			// A nonce of 0 means no nonce, so 0 can never be sent as a nonce value.
			if (nonce != 0)
			{
				request.Timestamp = nonce;
			}
			request.IsActive = requestCertificates;
			
			AsnBuilder builder = new AsnBuilder();
			request.WriteTo(builder);
			return builder.ToBytes();
		}
		
		/// <summary>
		/// Raises an error when the status is rejection (2) or no token is present. Any other
		/// status that still has a token is accepted. The response is kept even when this throws.
		/// </summary>
		private void  ParseResponse(byte[] data)
		{
			response = new ContentWrapper();
			AsnParser parser = new AsnParser(data);
			response.ReadContentWrapper(parser);
			int status = response.Header.Version;
			if (status == 2 || response.Content == null)
			{
				System.String message = "Time-Stamp token is not available. Status code: " + status + ".";
				if (response.Header.Oids != null)
				{
					message += " Status message: ";
					for (int count = response.Header.Oids.Count, i = 0; i < count; i++)
					{
						if (i > 0)
						{
							message += ", ";
						}
						message += response.Header.Oids[i];
					}
				}
				throw new EngineException(message);
			}
		}
		
		/// <summary> Creates a time-stamp query and requests the time-stamp server, parses the response.
		/// 
		/// </summary>
		/// <throws>  EngineException On exception. </throws>
		public void  RequestTimestamp()
		{
			// The previous response is cleared first, so if the request fails GetTimestampToken
			// returns empty rather than the old token.
			response = null;
			byte[] reply = PostRequest(tsaUrl, QueryContentType, BuildRequest());
			ParseResponse(reply);
		}
		
		/// <summary> Parses the time-stamp response, saved earlier to an encoded string.
		/// 
		/// </summary>
		/// <param name="encodedResponse">Encoded response.
		/// </param>
		/// <throws>  EngineException On parsing exception. </throws>
		public void  ParseResponseBase64(System.String encodedResponse)
		{
			ParseResponse(StringHelper.Decode(encodedResponse));
		}
		
		public abstract byte[] PostRequest(System.String url, System.String contentType, byte[] request);
		private System.String tsaUrl = "http://time.certum.pl/";
		private System.String hashAlgorithm = "sha256";
		private System.String requestPolicy = "";
		private bool requestCertificates = true;

		protected TimestampClientBase():base()
		{
		}
		private static readonly int StatusGranted = 0;
		private static readonly int StatusGrantedWithMods = 1;
		private static readonly int StatusRejection = 2;
		private static readonly int StatusWaiting = 3;
		private static readonly int StatusRevocationWarning = 4;
		private static readonly int StatusRevocationNotification = 5;
		private static readonly System.String QueryContentType = "application/timestamp-query";
		private static readonly System.String ReplyContentType = "application/timestamp-reply";
	}
}
