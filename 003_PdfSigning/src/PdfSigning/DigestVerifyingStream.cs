/*
 * Wraps a ByteStream so that everything a reader receives is also hashed, beginning with a header
 * prefix that is forced to end in a blank line (CRLF CRLF). Reads are served from a 64 KiB buffer.
 * Each refill from the inner stream feeds the same bytes into the hash engine. When the inner
 * stream reports end of data, the digest is finalized once. If SetMdnData gave a non-empty
 * verification path before that point, an XML record holding the content MIC and MDN options is
 * also written to a file. GetDigest, GetEncodedDigest and GetContentMic return null or empty until
 * the stream has been read to its end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using App.Core;

namespace PdfSigning
{
    // This class represents a read-only hashed stream
    internal class DigestVerifyingStream : ByteStream
    {
        /// <summary>
        /// Hash selector: 1 sha1, 2 md5, 3 sha-224, 4 sha-256, 5 sha-384, 6 sha-512; any other
        /// value leaves the engine uninitialized, so nothing is hashed and no digest is produced.
        /// </summary>
        private int _hashType;
        /// <summary>
        /// Index of the next byte to hand out from _buffer; when it reaches _bufferLength the
        /// buffer is refilled.
        /// </summary>
        private int _bufferPosition;
        /// <summary>
        /// Count of valid bytes in _buffer; zero or negative after a refill means the inner stream
        /// has ended.
        /// </summary>
        private int _bufferLength;
        /// <summary>
        /// Reads past the end keep calling FillBuffer, so this flag keeps the digest and the
        /// verification file from being produced more than once.
        /// </summary>
        private bool _finished;
        private byte[] _digest;
        private ByteStream _innerStream;
        /// <summary>
        /// The prefix is copied in here too, so its encoded form must fit in these 65536 bytes or
        /// Array.Copy throws.
        /// </summary>
        private byte[] _buffer = new byte[65536];

        /// <summary>
        /// An empty verification path means no verification file is written when hashing finishes.
        /// </summary>
        private string _verificationPath = "";
        private string _mdnOptions = "";
        private string _fileName = "";
        private string _customData = "";
        private CryptoEngine _hashEngine = new CryptoEngine();

        // Create a new hashed stream by wrapping an existing stream
        // 
        // Throws a PdfException if a crypto error occurs
        public DigestVerifyingStream(ByteStream stream, string prefix, int hashType)
        {
            _innerStream = stream;
            _hashType = hashType;

            InitHash();

            // Normalizes the prefix so it ends with a blank line: "A: b" gains CRLF CRLF, "A:
            // b\r\n" gains one CRLF, and an empty prefix stays empty.
            if (prefix.Length > 0 && !prefix.EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (prefix.EndsWith("\r\n", StringComparison.Ordinal))
                {
                    prefix += "\r\n";
                }
                else {
                    prefix += "\r\n\r\n";
                }
            }

            byte[] correctedPrefix = StringUtil.GetBytes(prefix);
            // The prefix is hashed and also placed in the read buffer, so the bytes a reader gets
            // always equal the bytes that were hashed.
            BeginHash(correctedPrefix);
            Array.Copy(correctedPrefix, 0, _buffer, 0, correctedPrefix.Length);
            // _bufferPosition is still 0, so the first reads return the prefix; with an empty
            // prefix _bufferLength is 0 and the first read refills from the inner stream.
            _bufferLength = correctedPrefix.Length;
        }

        /// <summary>
        /// Must be called before the stream reaches its end, because the values are read only once,
        /// during the single finish step.
        /// </summary>
        public void SetMdnData(string verificationPath, string mdnOptions, string fileName, string customData)
        {
            _verificationPath = verificationPath;
            _mdnOptions = mdnOptions;
            _fileName = fileName;
            _customData = customData;
        }

        public byte[] GetDigest()
        {
            return _digest;
        }

        public byte[] GetEncodedDigest()
        {
            // Returns null while no digest exists, either because reading has not reached the end
            // or because the hash type left the engine uninitialized.
            byte[] pdfBytes = null;
            if (_digest != null)
            {
                pdfBytes = StringUtil.EncodeBase64(_digest, false);
                return pdfBytes;
            }
            return pdfBytes;
        }

        // Returns a single byte value from the stream.
        public override int ReadByte()
        {
            // Refill only once every buffered byte has been handed out.
            if (_bufferPosition >= _bufferLength) {
                FillBuffer();
            }
            // Returns -1 at end of data; the mask keeps returned bytes in the range 0 to 255.
            if (_bufferLength <= 0) return -1;
            return _buffer[_bufferPosition++] & 0xFF;
        }

        public override int Read(byte[] buffer)
        {
            return Read(buffer, 0, buffer.Length);
        }

        public override async Task<int> ReadAsync(byte[] buffer)
        {
            return await ReadAsync(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Signals end of data with -1 rather than 0. The first byte always goes through ReadByte,
        /// so even a count of 0 consumes and stores one byte.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // If the initial read fails, return it
            int result = this.ReadByte();
            if (result == -1)
            {
                return -1;
            }
            buffer[offset] = (byte)result;

            // Example with count 100000 and a freshly filled 65536-byte buffer: ReadByte gives 1
            // byte, the loop copies 65535, then refills and copies up to 34464 more.
            int returned = 1;
            while (returned < count)
            {
                if (_bufferPosition >= _bufferLength)
                {
                    FillBuffer();
                }
                // If the inner stream ends partway through, the bytes gathered so far are returned
                // instead of -1.
                if (_bufferLength <= 0)
                {
                    break;
                }

                int copyable = Math.Min(count - returned, _bufferLength - _bufferPosition);
                CoreUtilities.CopyBytes(_buffer, _bufferPosition, buffer, offset + returned, copyable);
                returned += copyable;
                _bufferPosition += copyable;
            }
            return returned;
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancToken)
        {
            // The first byte comes from the synchronous ReadByte, which may refill through the
            // blocking FillBuffer; only later refills in the loop are awaited.
            int result = this.ReadByte();
            if (result == -1)
            {
                return -1;
            }
            buffer[offset] = (byte)result;

            int returned = 1;
            while (returned < count)
            {
                if (_bufferPosition >= _bufferLength)
                {
                    await FillBufferAsync();
                }
                if (_bufferLength <= 0)
                {
                    break;
                }

                int copyable = Math.Min(count - returned, _bufferLength - _bufferPosition);
                CoreUtilities.CopyBytes(_buffer, _bufferPosition, buffer, offset + returned, copyable);
                returned += copyable;
                _bufferPosition += copyable;
            }
            return returned;
        }

        /// <summary>
        /// Reports the inner stream's count and ignores bytes still waiting in this stream's
        /// buffer.
        /// </summary>
        public override int Available()
        {
            return _innerStream.Available();
        }

        // Frees the object resources.
        public override void Close()
        {
            // Closing does not finish the hash; a digest exists only after reading has reached the
            // end of data.
            _innerStream.Close();
        }

        // Fills the read buffer.
        private void FillBuffer()
        {
            // The buffer is overwritten from the start, so the previous contents must already have
            // been handed out.
            _bufferLength = _innerStream.Read(_buffer, 0, _buffer.Length);
            _bufferPosition = 0;
            if (_bufferLength <= 0)
            {
                // End of the inner stream is the only trigger for finalizing the digest and
                // writing the verification file.
                FinishHash();
                return;
            }
            UpdateHash(_buffer, 0, _bufferLength);
        }

        private async Task FillBufferAsync()
        {
            _bufferLength = await _innerStream.ReadAsync(_buffer, 0, _buffer.Length);
            _bufferPosition = 0;
            if (_bufferLength <= 0)
            {
                await FinishHashAsync();
                return;
            }
            UpdateHash(_buffer, 0, _bufferLength);
        }

        // Initializes the hash object.
        // 
        // Throws a PdfException if a crypto error occurs
        private void InitHash()
        {
            try
            {
                _hashEngine = new CryptoEngine();
                // md5 is used only when the FIPS-compliant API is off. Otherwise the engine stays
                // uninitialized and GetContentMic returns an empty string.
                if (_hashType == 2 && !SecurityProviderBase.UseFipsCompliantApi)
                {
                    _hashEngine.InitializeHash("md5");
                }
                if (_hashType == 1)
                {
                    _hashEngine.InitializeHash("sha1");
                }
                if (_hashType == 4)
                {
                    _hashEngine.InitializeHash("sha-256");
                }
                if (_hashType == 5)
                {
                    _hashEngine.InitializeHash("sha-384");
                }
                if (_hashType == 6)
                {
                    _hashEngine.InitializeHash("sha-512");
                }
                if (_hashType == 3)
                {
                    _hashEngine.InitializeHash("sha-224");
                }
            }
            catch (Exception e)
            {
                // Any failure while choosing the algorithm is wrapped as PdfException code 10220.
                throw new PdfException(10220, "Unknown crypto error: " + PdfException.GetMessage(e));
            }
        }

        // Begins the hash operation.
        // 
        // Throws a PdfException if a crypto error occurs
        // 
        private void BeginHash(byte[] buffer)
        {
            // With an uninitialized engine, hashing is skipped without error.
            if (!_hashEngine.IsUninitialized())
            {
                try
                {
                    _hashEngine.UpdateHash(buffer, false);
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    throw new PdfException(e);
                }
            }
        }

        // Continues the hash operation.
        // 
        // Throws a PdfException if a crypto error occurs
        // 
        private void UpdateHash(byte[] buffer, int offset, int count)
        {
            if (!_hashEngine.IsUninitialized())
            {
                try
                {
                    _hashEngine.UpdateHashRange(buffer, offset, count, false);
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    throw new PdfException(e);
                }
            }
        }

        // Ends the hash operation.
        private void FinishHash()
        {
            if (!_finished)
            {
                _finished = true;
                if (!_hashEngine.IsUninitialized())
                {
                    try
                    {
                        // The closing update passes an empty block with the final flag set before
                        // the digest is collected.
                        _hashEngine.UpdateHash(new byte[0], true);
                        _digest = _hashEngine.FinishHash();
                    }
                    catch (System.Security.Cryptography.CryptographicException e)
                    {
                        throw new PdfException(e);
                    }
                }

                // The record is written even when no digest exists; OriginalContentMIC is then
                // empty. Otherwise its text ends with the CRLF that GetContentMic appends.
                if (!_verificationPath.Equals(""))
                {
                    TextBuilder sb = new TextBuilder();
                    sb.Append("<AsyncMDNVerificationData>\n");
                    sb.Append("<OriginalContentMIC>" + GetContentMic() + "</OriginalContentMIC>\n");
                    sb.Append("<OriginalMDNOptions>" + _mdnOptions + "</OriginalMDNOptions>\n");
                    // The CustomData element appears only when custom data is non-empty.
                    if (!StringUtil.IsNullOrEmpty(_customData))
                    {
                        sb.Append("<CustomData>" + _customData + "</CustomData>\n");
                    }
                    sb.Append("</AsyncMDNVerificationData>\n");

                    FileInfoWrapper connect = new FileInfoWrapper(_verificationPath, _fileName);
                    byte[] verification = StringUtil.GetBytes(sb.GetText());
                    CertFileWriter httpout = null;
                    try
                    {
                        httpout = new CertFileWriter(connect);
                        httpout.Write(verification, 0, verification.Length);
                    }
                    catch (IOException e)
                    {
                        // Write failures become PdfException code 10614. Errors from the close in
                        // finally are swallowed, so they cannot replace the result of the write.
                        throw new PdfException(e, 10614, PdfException.GetMessage(e));
                    }
                    finally
                    {
                        try
                        {
                            if (httpout != null) httpout.Close();
                        }
                        catch (IOException e) { }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors FinishHash step for step; only the file write is awaited.
        /// </summary>
        private async Task FinishHashAsync()
        {
            if (!_finished)
            {
                _finished = true;
                if (!_hashEngine.IsUninitialized())
                {
                    try
                    {
                        _hashEngine.UpdateHash(new byte[0], true);
                        _digest = _hashEngine.FinishHash();
                    }
                    catch (System.Security.Cryptography.CryptographicException e)
                    {
                        throw new PdfException(e);
                    }
                }

                if (!_verificationPath.Equals(""))
                {
                    TextBuilder sb = new TextBuilder();
                    sb.Append("<AsyncMDNVerificationData>\n");
                    sb.Append("<OriginalContentMIC>" + GetContentMic() + "</OriginalContentMIC>\n");
                    sb.Append("<OriginalMDNOptions>" + _mdnOptions + "</OriginalMDNOptions>\n");
                    if (!StringUtil.IsNullOrEmpty(_customData))
                    {
                        sb.Append("<CustomData>" + _customData + "</CustomData>\n");
                    }
                    sb.Append("</AsyncMDNVerificationData>\n");

                    FileInfoWrapper connect = new FileInfoWrapper(_verificationPath, _fileName);
                    byte[] verification = StringUtil.GetBytes(sb.GetText());
                    CertFileWriter httpout = null;
                    try
                    {
                        httpout = new CertFileWriter(connect);
                        await httpout.WriteAsync(verification, 0, verification.Length);
                    }
                    catch (IOException e)
                    {
                        throw new PdfException(e, 10614, PdfException.GetMessage(e));
                    }
                    finally
                    {
                        try
                        {
                            if (httpout != null) httpout.Close();
                        }
                        catch (IOException e) { }
                    }
                }
            }
        }

        /// <summary>
        /// Example: for hash type 4 this gives "&lt;base64 digest&gt;, sha-256\r\n"; an empty
        /// string means no digest exists yet.
        /// </summary>
        public string GetContentMic()
        {
            string ret = "";
            if (_digest != null)
            {
                ret += StringUtil.GetString(GetEncodedDigest());
                if (_hashType == 2)
                    {
                    ret += ", md5\r\n";
                }
                else if (_hashType == 1)
                {
                    ret += ", sha1\r\n";
                }
                else if (_hashType == 4)
                {
                    ret += ", sha-256\r\n";
                }
                else if (_hashType == 5)
                {
                    ret += ", sha-384\r\n";
                }
                else if (_hashType == 6)
                {
                    ret += ", sha-512\r\n";
                }
                else if (_hashType == 3)
                {
                    ret += ", sha-224\r\n";
                }
            }
            return ret;
        }
    }
}
