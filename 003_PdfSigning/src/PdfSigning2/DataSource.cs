using System;
using System.IO;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Read-only stream that hands out a MIME header block followed by the wrapped stream, and
	/// hashes exactly the bytes it hands out. Hash types: 1 sha1, 2 md5, 3 sha-224, 4 sha-256,
	/// 5 sha-384, 6 sha-512; any other value hashes nothing and the digest stays null.
	/// </summary>
	internal class DataSource : StreamAdapter
	{
		private readonly int hashType;
		private int bufferPosition;
		private int bufferLength;
		// Set once the end of the wrapped stream was seen, so the digest is taken only once.
		private bool finished;
		private byte[] digest;
		private readonly StreamAdapter inner;
		private readonly byte[] buffer = new byte[65536];
		private CryptoProvider hash;

		private string verificationPath = "";
		private string mdnOptions = "";
		private string fileName = "";
		private string customData = "";

		/// <summary>
		/// A non-empty header block is completed to end in a blank line (CRLF CRLF), so the hashed
		/// bytes are the MIME entity; it is hashed once here and served before the stream data.
		/// </summary>
		internal DataSource(StreamAdapter stream, string headers, int hashType)
		{
			inner = stream;
			this.hashType = hashType;
			InitHash();
			if (headers.Length > 0 && !headers.EndsWith("\r\n\r\n", StringComparison.Ordinal))
			{
				headers += headers.EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : "\r\n\r\n";
			}
			byte[] prefix = StringHelper.GetBytes(headers);
			UpdateHash(prefix, 0, prefix.Length);
			Array.Copy(prefix, 0, buffer, 0, prefix.Length);
			bufferLength = prefix.Length;
		}

		/// <summary>
		/// Asks for an AS2 asynchronous-MDN verification record (the content MIC and the MDN
		/// options) to be written to verificationPath/fileName when the end of the data is read.
		/// Must be called before the stream reaches its end.
		/// </summary>
		internal void AddHeader(string verificationPath, string mdnOptions, string fileName, string customData)
		{
			this.verificationPath = verificationPath ?? "";
			this.mdnOptions = mdnOptions ?? "";
			this.fileName = fileName ?? "";
			this.customData = customData ?? "";
		}

		/// <summary>Null until the stream has been read to its end.</summary>
		internal byte[] GetDigest()
		{
			return digest;
		}

		/// <summary>The digest in Base64, or null while there is none.</summary>
		internal byte[] GetBytes()
		{
			return digest == null ? null : StringHelper.GetBytes(Convert.ToBase64String(digest));
		}

		public override int ReadByte()
		{
			if (bufferPosition >= bufferLength)
			{
				FillBuffer();
			}
			if (bufferLength <= 0)
			{
				return -1;
			}
			return buffer[bufferPosition++] & 0xFF;
		}

		public override int Read(byte[] target)
		{
			return Read(target, 0, target.Length);
		}

		/// <summary>Returns -1 at the end of the data.</summary>
		public override int Read(byte[] target, int offset, int count)
		{
			int first = ReadByte();
			if (first == -1)
			{
				return -1;
			}
			target[offset] = (byte)first;
			int returned = 1;
			while (returned < count)
			{
				if (bufferPosition >= bufferLength)
				{
					FillBuffer();
				}
				if (bufferLength <= 0)
				{
					break;
				}
				int copy = Math.Min(count - returned, bufferLength - bufferPosition);
				Array.Copy(buffer, bufferPosition, target, offset + returned, copy);
				returned += copy;
				bufferPosition += copy;
			}
			return returned;
		}

		/// <summary>The wrapped stream's count; bytes already buffered here are not included.</summary>
		public override int Available()
		{
			return inner.Available();
		}

		public override void Close()
		{
			inner.Close();
		}

		private void FillBuffer()
		{
			bufferLength = inner.Read(buffer, 0, buffer.Length);
			bufferPosition = 0;
			if (bufferLength <= 0)
			{
				FinishHash();
				return;
			}
			UpdateHash(buffer, 0, bufferLength);
		}

		private void InitHash()
		{
			string name = null;
			switch (hashType)
			{
				case 1: name = "sha1"; break;
				// md5 is left out when FIPS-compliant APIs are required.
				case 2: name = PdfConstants.UseFipsCompliantApi ? null : "md5"; break;
				case 3: name = "sha-224"; break;
				case 4: name = "sha-256"; break;
				case 5: name = "sha-384"; break;
				case 6: name = "sha-512"; break;
			}
			if (name == null)
			{
				return;
			}
			try
			{
				hash = new CryptoProvider();
				hash.InitializeHash(name);
			}
			catch (Exception e)
			{
				throw new EngineException(10220, "Unknown crypto error: " + e.Message);
			}
		}

		private void UpdateHash(byte[] data, int offset, int count)
		{
			if (hash == null || hash.IsUninitialized())
			{
				return;
			}
			try
			{
				hash.AppendHashDataRange(data, offset, count, false);
			}
			catch (System.Security.Cryptography.CryptographicException e)
			{
				throw new EngineException(e);
			}
		}

		private void FinishHash()
		{
			if (finished)
			{
				return;
			}
			finished = true;
			if (hash != null && !hash.IsUninitialized())
			{
				try
				{
					hash.AppendHashData(new byte[0], true);
					digest = hash.FinishHash();
				}
				catch (System.Security.Cryptography.CryptographicException e)
				{
					throw new EngineException(e);
				}
			}
			if (verificationPath.Length > 0)
			{
				string record = "<AsyncMDNVerificationData>\n"
					+ "<OriginalContentMIC>" + GetContentMic() + "</OriginalContentMIC>\n"
					+ "<OriginalMDNOptions>" + mdnOptions + "</OriginalMDNOptions>\n"
					+ (customData.Length > 0 ? "<CustomData>" + customData + "</CustomData>\n" : "")
					+ "</AsyncMDNVerificationData>\n";
				try
				{
					File.WriteAllBytes(fileName.Length > 0 ? Path.Combine(verificationPath, fileName) : verificationPath, StringHelper.GetBytes(record));
				}
				catch (IOException e)
				{
					throw new EngineException(10614, e.Message);
				}
			}
		}

		/// <summary>"base64-digest, algorithm\r\n", or "" while there is no digest.</summary>
		private string GetContentMic()
		{
			if (digest == null)
			{
				return "";
			}
			string[] names = { "", "sha1", "md5", "sha-224", "sha-256", "sha-384", "sha-512" };
			string name = (hashType >= 1 && hashType <= 6) ? names[hashType] : "";
			return Convert.ToBase64String(digest) + (name.Length > 0 ? ", " + name + "\r\n" : "");
		}
	}
}
