using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using App.Core;

namespace PdfSigning
{
	/// <summary>
	/// Buffers incoming part bytes, decodes them per buffer, and sends the result to a file, memory
	/// or caller stream.
	/// </summary>
	internal class AttachmentWriter : ByteStream
	{
		// The output stream for the decoded data.
		private ByteStream _rawStream = null;

		// The output stream that will receive the data after decoding and all processing.
		private ByteStream _contentStream = null;

		// Current number of bytes in decoding buffer, always fill from start.
		private int _bufferCount = 0;

		// Decoding processor, only set for base64.
		private Base64Decoder _base64Decoder = null; // base64

		// Decoding processor, only set for quoted-printable.
		private QuotedPrintableDecoder _quotedPrintableDecoder = null; // mbqp

		private bool _keepEncoded = false;

		// Base constructor.
		public AttachmentWriter(string saveDirectory, string headerText, bool decodeQuotedPrintable, ByteStream rawStream, ByteStream outputStream, ITextEvents events) : this(saveDirectory, headerText, decodeQuotedPrintable, rawStream, outputStream, events, null)
		{
		}
		public AttachmentWriter(string saveDirectory, string headerText, bool decodeQuotedPrintable, ByteStream rawStream, ByteStream outputStream, ITextEvents events, string parentHeaderText) : this(saveDirectory, headerText, decodeQuotedPrintable, rawStream, outputStream, events, parentHeaderText, 0)
		{
		}

		// Buffer to read bytes in.
		private byte[] _buffer = new byte[65536];

		private string _contentType = "";
		private string _savedPath = "";
		private string _fileName = "";
		private byte[] _decodedBytes = new byte[0];

		public AttachmentWriter(string saveDirectory, string headerText, bool decodeQuotedPrintable, ByteStream rawStream, ByteStream outputStream, ITextEvents events, string parentHeaderText, int nameSource)
		{
			_rawStream = rawStream;
			ObjectList headers = new ObjectList();
			MessageHeaders.ParseInto(headers, headerText);
			// here data is decoded on the fly and filenames are checked for applicability, if any
			string encoding = SmimeMessage.HeadersToText(headers, "Content-Transfer-Encoding").ToLower(System.Globalization.CultureInfo.InvariantCulture);
			// Only the exact value "base64" after lower-casing selects decoding; other values are
			// passed through unchanged.
			if (encoding.Equals("base64"))
			{
				_base64Decoder = new Base64Decoder();
			}
			else
			{
				// Quoted-printable is decoded only when the caller asks for it.
				if (decodeQuotedPrintable && encoding.Equals("quoted-printable"))
				{
					_quotedPrintableDecoder = new QuotedPrintableDecoder();
				}
			}
			// save the content-type of that part
			_contentType = SmimeMessage.HeadersToText(headers, "Content-Type");
			// get the filename from the header.
			bool noName = false;
			bool nameChanged = false;
			bool pathChanged = false;
			string fileName = GetFilenameParameter(SmimeMessage.HeadersToText(headers, "Content-Disposition"));
			// check for special filenames
			noName = StringUtil.IsNullOrEmpty(fileName);
			if (noName)
			{
				// no disposition means no name, so we check the Content-Type header
				if (nameSource == 2 || nameSource == -1)
				{
					try
					{
						fileName = GetFilenameParameter(SmimeMessage.HeadersToText(headers, "Content-Type"));
						if (StringUtil.IsNullOrEmpty(fileName))
						{
							fileName = GetHeaderParameter(SmimeMessage.HeadersToText(headers, "Content-Type"), "name");
						}
						noName = StringUtil.IsNullOrEmpty(fileName);
					}
					catch (Exception)
					{
					}
				}
			}
			// when we still don't have a name, we try to get one from the parent's headers
			if (noName && !StringUtil.IsNullOrEmpty(parentHeaderText))
			{
				if (nameSource == 1 || nameSource == -1)
				{
					try
					{
						ObjectList parentHeaders = new ObjectList();
						MessageHeaders.ParseInto(parentHeaders, parentHeaderText);
						fileName = GetFilenameParameter(SmimeMessage.HeadersToText(parentHeaders, "Content-Disposition"));
						if (StringUtil.IsNullOrEmpty(fileName))
						{
							fileName = GetHeaderParameter(SmimeMessage.HeadersToText(parentHeaders, "Content-Type"), "name");
						}
						noName = StringUtil.IsNullOrEmpty(fileName);
					}
					catch (System.Exception)
					{
					}
				}
			}
			string originalName = fileName;
			fileName = SanitizeFileName(fileName);
			if (!noName)
			{
				// Only compared when a name was found, so an absent name never counts as changed.
				nameChanged = !originalName.Equals(fileName);
			}
			// if save directory is specified, check if the directory exists.
			if (saveDirectory.Length > 0)
			{
				FileInfoWrapper directory = new FileInfoWrapper(saveDirectory);
				directory.CreateDirectories();
			}
			// generate unique filename if needed
			string extension;
			extension = "";
			string basePath;
			basePath = "";
			// The checks run in this order, so a type naming both x12 and xml gets ".x12";
			// anything unmatched gets ".edi".
			if (_contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("x12", StringComparison.OrdinalIgnoreCase) > -1)
			{
				extension = ".x12";
			}
			else
			{
				if (_contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("edifact", StringComparison.OrdinalIgnoreCase) > -1)
				{
					extension = ".edifact";
				}
				else
				{
					if (_contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("xml", StringComparison.OrdinalIgnoreCase) > -1)
					{
						extension = ".xml";
					}
					else
					{
						extension = ".edi";
					}
				}
			}
			if (fileName != null && !fileName.Equals(""))
			{
				// Try to extract extension
				int dotIndex = 0;
				// The split is at the first dot, so "report.tar.gz" gives base "report" and
				// extension ".tar.gz".
				dotIndex = fileName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
				if (dotIndex > 0)
				{
					basePath = Path.Combine(saveDirectory, StringUtil.Substring(fileName, 0, dotIndex));

					extension = StringUtil.SubstringFrom(fileName, dotIndex);
				}
				else
				{
					basePath = Path.Combine(saveDirectory, fileName);
					// A name without a dot after its first character gets no extension, overriding
					// the one derived from the content type.
					extension = "";
				}
			}
			else
			{
				// With no usable name the base is a timestamp, and the content-type extension
				// above is kept.
				basePath = Path.Combine(saveDirectory, Asn1Time.FormatWith("yyyy-MM-dd-HH-mm-ss-ffffff"));
			}
			_fileName = fileName;
			// Certificate-exchange content is never saved or announced: the name, directory,
			// events and caller stream are all dropped, so the data ends in memory.
			if (_contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("application/ediint-cert-exchange+xml", StringComparison.OrdinalIgnoreCase) > -1)
			{
				_fileName = "";
				saveDirectory = "";
				events = null;
				outputStream = null;
			}
			// create the stream to store data in.
			if (outputStream != null)
			{
				_contentStream = outputStream;
			}
			else
			{
				// check for empty save directory, dump to empty stream, otherwise write file to storage.
				if (!saveDirectory.Equals(""))
				{
					try
					{
						_savedPath = GetWritablePath(basePath, extension);
						_contentStream = new CertFileWriter(_savedPath);
						// True when a "-duplicate-N" suffix had to be added because the plain name
						// was taken or not writable.
						pathChanged = !_savedPath.Equals(basePath + extension);
					}
					catch (Exception ex)
					{
						// Any failure opening the target file is reported as error code 304.
						throw new PdfException(304, PdfException.MessageOf(ex));
					}
				}
				else
				{
					_contentStream = new ByteBuffer2();
				}
			}
			try
			{
				// Listeners learn the final name and whether it was missing, sanitized or moved
				// before any data is written.
				if (events != null && events is IOptionsEvents)
				{
					((IOptionsEvents)(events)).SetOptions(_fileName, _contentType, noName, nameChanged, pathChanged);
				}
			}
			catch (PdfException error)
			{
				// test for file object, and try to close and remove the file.
				try
				{
					// If the listener rejects the part, the opened stream is closed and a file
					// created for it is removed before the error is rethrown.
					_contentStream.Close();
				}
				catch (IOException)
				{
					// whoops, this shouldn't happen, but if it does, we'll continue anyway.
				}
				// remove possibly created file.
				try
				{
					if (!StringUtil.IsNullOrEmpty(_savedPath))
					{
						FileInfoWrapper file = new FileInfoWrapper(_savedPath);
						if (file.Exists())
						{
							file.Delete();
						}
					}
				}
				catch (Exception)
				{
				}
				throw error;
			}
		}

		public void SetKeepEncoded(bool keepEncoded)
		{
			_keepEncoded = keepEncoded;
		}

		// Writes a single byte, fills up a buffer.
		public override void WriteByte(int value)
		{
			// The buffer is flushed only when full and another byte arrives, so at most 64 KiB are
			// held.
			if (_bufferCount >= _buffer.Length)
			{
				FlushBuffer();
			}
			_buffer[_bufferCount++] = (byte)value;
		}

		public override void WriteArray(byte[] data)
		{
			Write(data, 0, data.Length);
		}

		// Writes a byte array, fills up the buffer.
		public override void Write(byte[] data, int offset, int count)
		{
			int written = 0;
			while (written < count)
			{
				if (_bufferCount >= _buffer.Length)
				{
					FlushBuffer();
				}
				// Copies as much as fits, so a large array is processed in full-buffer chunks.
				int chunk = System.Math.Min(_buffer.Length - _bufferCount, count - written);
				Array.Copy(data, offset, _buffer, _bufferCount, chunk);
				_bufferCount += chunk;
				offset += chunk;
				written += chunk;
			}
		}

		public async override Task WriteAsync(byte[] data, int offset, int count, CancellationToken cancellationToken)
		{
			int written = 0;
			while (written < count)
			{
				if (_bufferCount >= _buffer.Length)
				{
					await FlushBufferAsync();
				}
				int chunk = System.Math.Min(_buffer.Length - _bufferCount, count - written);
				Array.Copy(data, offset, _buffer, _bufferCount, chunk);
				_bufferCount += chunk;
				offset += chunk;
				written += chunk;
			}
		}

		// Processes the bytes in a buffer, writes to the streams.
		private void FlushBuffer()
		{
			byte[] decoded = null;
			int length = 0;
			if (_base64Decoder != null)
			{
				// decode base64 and write the data to the plain data stream.
				decoded = _base64Decoder.Decode(_buffer, 0, _bufferCount);
				length = decoded.Length;
			}
			else
			{
				if (_quotedPrintableDecoder != null)
				{
					// decode quoted-printable and write the data to the plain data stream.
					decoded = _quotedPrintableDecoder.Decode(_buffer, 0, _bufferCount);
					length = decoded.Length;
				}
				else
				{
					// no decoder.
					decoded = _buffer;
					length = _bufferCount;
				}
			}
			// if there's a raw output stream, write to it.
			if (_rawStream != null)
			{
				if (_keepEncoded)
				{
					// With _keepEncoded set, the raw stream gets the same decoded bytes as the
					// content stream instead of the original input.
					_rawStream.Write(decoded, 0, length);
				}
				else
				{
					// The raw stream receives the bytes exactly as they were written, before any
					// decoding, so it mirrors the encoded part body.
					_rawStream.Write(_buffer, 0, _bufferCount);
				}
			}
			// and write the decoded bytes to the 'content' stream.
			_contentStream.Write(decoded, 0, length);
			// reset buffer
			_bufferCount = 0;
		}

		private async Task FlushBufferAsync()
		{
			byte[] decoded = null;
			int length = 0;
			if (_base64Decoder != null)
			{
				// decode base64 and write the data to the plain data stream.
				decoded = _base64Decoder.Decode(_buffer, 0, _bufferCount);
				length = decoded.Length;
			}
			else
			{
				if (_quotedPrintableDecoder != null)
				{
					// decode quoted-printable and write the data to the plain data stream.
					decoded = _quotedPrintableDecoder.Decode(_buffer, 0, _bufferCount);
					length = decoded.Length;
				}
				else
				{
					// no decoder.
					decoded = _buffer;
					length = _bufferCount;
				}
			}
			// if there's a raw output stream, write to it.
			if (_rawStream != null)
			{
				if (_keepEncoded)
				{
					await _rawStream.WriteBytesAsync(decoded, 0, length);
				}
				else
				{
					await _rawStream.WriteBytesAsync(_buffer, 0, _bufferCount);
				}
			}
			// and write the decoded bytes to the 'content' stream.
			await _contentStream.WriteBytesAsync(decoded, 0, length);
			// reset buffer
			_bufferCount = 0;
		}

		// Finalizes all transfers, should be called in the end.
		public override void Flush()
		{
			// Pushes out whatever is still buffered; with an empty buffer the decoder or stream is
			// given a zero-length range.
			FlushBuffer();
			if (_rawStream != null)
			{
				_rawStream.Flush();
			}
			_contentStream.Flush();
		}

		public async override Task FlushAsync(CancellationToken cancellationToken)
		{
			await FlushBufferAsync();
			if (_rawStream != null)
			{
				await _rawStream.FlushAsync(cancellationToken);
			}
			await _contentStream.FlushAsync(cancellationToken);
		}

		// Closes all streams without error checking.
		public override void Close()
		{
			try
			{
				// Flush errors are swallowed so the streams below are still closed.
				Flush();
			}
			catch (Exception)
			{
			}
			if (_contentStream is ByteBuffer2)
			{
				// The in-memory copy is taken before Close, so GetDecodedBytes stays empty
				// whenever content went to a file or a caller-supplied stream.
				_decodedBytes = ((ByteBuffer2)_contentStream).ToArray();
			}
			if (_rawStream != null)
			{
				_rawStream.Close();
			}
			_contentStream.Close();
		}

		public byte[] GetDecodedBytes()
		{
			return _decodedBytes;
		}

		public string GetContentType()
		{
			return _contentType;
		}

		public string GetFileName()
		{
			return _fileName;
		}

		public string GetSavedPath()
		{
			return _savedPath;
		}

		// Retrieves "filename" parameter from content-type or content-disposition header.
		private string GetFilenameParameter(string header)
		{
			return GetHeaderParameter(header, "filename");
		}

		private string GetHeaderParameter(string header, string name)
		{
			// find start of optional parameters
			int separator = header.IndexOf(";", StringComparison.OrdinalIgnoreCase);
			// Parameters start after the first semicolon; a header with none is parsed whole, and
			// one starting with a semicolon keeps it.
			if (separator > 0)
			{
				header = StringUtil.SubstringFrom(header, separator + 1);
			}
			return NameValuePair2.FindValue(NameValuePair2.ParseSemicolonList(header), name);
		}

		private string GetUniquePath(string basePath, string extension)
		{
			string path = basePath + extension;
			FileInfoWrapper file = new FileInfoWrapper(path);
			// Adds "-duplicate-1", "-duplicate-2" and so on until no file exists, e.g. "a.edi"
			// then "a-duplicate-1.edi".
			for (int index = 1; file.Exists() && index <= Int32.MaxValue; index++)
			{
				path = basePath + "-duplicate-" + index.ToString() + extension;
				file = new FileInfoWrapper(path);
			}
			return path;
		}

		private string GetWritablePath(string basePath, string extension)
		{
			string path = basePath + extension;
			FileInfoWrapper file = new FileInfoWrapper(path);
			// Only return the path if the file does not exist and if it is writable
			if (!file.Exists() && file.CanWrite())
			{
				return path;
			}
			// The first free writable path wins; if none is found, the last candidate tried is
			// returned anyway.
			for (int index = 1; index < Int32.MaxValue; index++) 
			{
				path = basePath + "-duplicate-" + index.ToString() + extension;
				file = new FileInfoWrapper(path);

				// Only return the path if the file does not exist and if it is writable
				if (!file.Exists() && file.CanWrite())
				{
					break;
				}
			}
			return path;
		}

		// Removes invalid characters from filename of attachment.
		private string SanitizeFileName(string name)
		{
			// High-level policy: remove _andAll_ path components, return just the file name.
			TextBuilder builder = new TextBuilder();
			builder.Append(name);
			// Find last path delimiter.
			int backslash = builder.LastIndexOf('\\');
			int slash = builder.LastIndexOf('/');
			int last = backslash > slash ? backslash : slash;
			// Chop off path, if found.
			if (last >= 0)
			{
				// Only the text after the last slash or backslash is kept, e.g. "..\\dir/a.txt"
				// becomes "a.txt".
				builder.RemoveStart(last + 1);
			}
			// Applications shouldn't be bothered with these characters.
			builder.Replace("?", "");
			builder.Replace("<", "");
			builder.Replace(">", "");
			builder.Replace(":", "");
			builder.Replace("*", "");
			builder.Replace("|", "");
			builder.Replace("\"", "");
			return builder.GetText();
		}

	}

	internal class MimeParseException : PdfException
	{
		// Sets error number and message.
		internal MimeParseException(int code, string message) : base(code, message)
		{
		}

		// Sets error number and message based on provided exception.
		internal MimeParseException(Exception inner, int code, string message) : base(inner, code, message)
		{
		}
	}
}
