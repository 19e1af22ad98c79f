using System;
using System.IO;
using App.CertificateStorage;

namespace PdfSigning2
{
	/// <summary>
	/// Writes one MIME part's body: decodes a base64 (or, when asked, quoted-printable)
	/// Content-Transfer-Encoding on the fly and sends the result to the given output stream, to a
	/// file in the output directory named after the part (Content-Disposition / Content-Type
	/// name), or to memory. An optional copy stream receives the raw (or decoded) bytes too.
	/// </summary>
	internal class OutputWriter : StreamAdapter
	{
		private readonly StreamAdapter copyStream;
		private readonly StreamAdapter contentStream;
		private readonly MemoryStream memory;
		private readonly byte[] buffer = new byte[65536];
		private int bufferCount;
		private readonly Base64Decoder base64Decoder;
		private readonly QuotedPrintableDecoder quotedPrintableDecoder;
		private bool keepLineEndings;
		private readonly string contentType = "";
		private readonly string fileName = "";
		private readonly string savedPath = "";
		private byte[] contentBytes = new byte[0];

		/// <summary>
		/// nameSource picks where a missing file name is looked for: 2 the Content-Type name of
		/// the part, 1 the parent's headers, -1 both, 0 neither.
		/// </summary>
		internal OutputWriter(string outputDirectory, string headerText, bool decodeQuotedPrintable, StreamAdapter copy, StreamAdapter output, IDocumentLogger logger, string parentHeaderText, int nameSource)
		{
			copyStream = copy;
			outputDirectory = outputDirectory ?? "";
			ObjectList headers = new ObjectList();
			HeaderList.ParseInto(headers, headerText);
			string encoding = SmimeProcessor2.FormatHeaderString(headers, "Content-Transfer-Encoding").ToLowerInvariant();
			if (encoding.Equals("base64"))
			{
				base64Decoder = new Base64Decoder();
			}
			else if (decodeQuotedPrintable && encoding.Equals("quoted-printable"))
			{
				quotedPrintableDecoder = new QuotedPrintableDecoder();
			}
			contentType = SmimeProcessor2.FormatHeaderString(headers, "Content-Type");
			string name = GetHeaderParameter(SmimeProcessor2.FormatHeaderString(headers, "Content-Disposition"), "filename");
			if (string.IsNullOrEmpty(name) && (nameSource == 2 || nameSource == -1))
			{
				string type = SmimeProcessor2.FormatHeaderString(headers, "Content-Type");
				name = GetHeaderParameter(type, "filename");
				if (string.IsNullOrEmpty(name))
				{
					name = GetHeaderParameter(type, "name");
				}
			}
			if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(parentHeaderText) && (nameSource == 1 || nameSource == -1))
			{
				ObjectList parentHeaders = new ObjectList();
				HeaderList.ParseInto(parentHeaders, parentHeaderText);
				name = GetHeaderParameter(SmimeProcessor2.FormatHeaderString(parentHeaders, "Content-Disposition"), "filename");
				if (string.IsNullOrEmpty(name))
				{
					name = GetHeaderParameter(SmimeProcessor2.FormatHeaderString(parentHeaders, "Content-Type"), "name");
				}
			}
			bool noName = string.IsNullOrEmpty(name);
			string originalName = name ?? "";
			name = SanitizeFileName(originalName);
			bool nameChanged = !noName && !originalName.Equals(name);
			bool pathChanged = false;
			if (outputDirectory.Length > 0)
			{
				Directory.CreateDirectory(outputDirectory);
			}
			// Without a name the extension comes from the content type; a name keeps its own
			// extension (from its first dot after the first character), or none.
			string lowerType = contentType.ToLowerInvariant();
			string extension = lowerType.Contains("x12") ? ".x12" : lowerType.Contains("edifact") ? ".edifact" : lowerType.Contains("xml") ? ".xml" : ".edi";
			string basePath;
			if (name.Length > 0)
			{
				int dot = name.IndexOf('.');
				basePath = Path.Combine(outputDirectory, dot > 0 ? name.Substring(0, dot) : name);
				extension = dot > 0 ? name.Substring(dot) : "";
			}
			else
			{
				basePath = Path.Combine(outputDirectory, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-ffffff"));
			}
			fileName = name;
			// Certificate-exchange content is kept in memory only and not announced.
			if (lowerType.Contains("application/ediint-cert-exchange+xml"))
			{
				fileName = "";
				outputDirectory = "";
				logger = null;
				output = null;
			}
			if (output != null)
			{
				contentStream = output;
			}
			else if (outputDirectory.Length > 0)
			{
				try
				{
					savedPath = GetUnusedPath(basePath, extension);
					contentStream = StreamAdapter.FromStream(new FileStream(savedPath, FileMode.CreateNew, FileAccess.Write));
					pathChanged = !savedPath.Equals(basePath + extension);
				}
				catch (Exception ex)
				{
					throw new EngineException(PdfConstants.WriteFileErrorCode, ex.Message);
				}
			}
			else
			{
				memory = new MemoryStream();
				contentStream = StreamAdapter.FromStream(memory);
			}
			IFormLogger formLogger = logger as IFormLogger;
			if (formLogger != null)
			{
				try
				{
					formLogger.LogFormEvent(fileName, contentType, noName, nameChanged, pathChanged);
				}
				catch (EngineException)
				{
					// A rejected part: close and remove the file created for it, then rethrow.
					try
					{
						contentStream.Close();
					}
					catch (IOException)
					{
					}
					try
					{
						if (savedPath.Length > 0 && File.Exists(savedPath))
						{
							File.Delete(savedPath);
						}
					}
					catch (Exception)
					{
					}
					throw;
				}
			}
		}

		/// <summary>When set, the copy stream gets the decoded bytes instead of the raw ones.</summary>
		internal void SetKeepLineEndings(bool value)
		{
			keepLineEndings = value;
		}

		/// <summary>The decoded body when it was kept in memory, after Close.</summary>
		internal byte[] GetContentBytes()
		{
			return contentBytes;
		}

		internal string GetContentName()
		{
			return fileName;
		}

		internal string GetContentType()
		{
			return contentType;
		}

		/// <summary>The path of the file the body was saved to ("" when not saved to a file).</summary>
		internal string GetContentExtension()
		{
			return savedPath;
		}

		public override void WriteByte(int value)
		{
			if (bufferCount >= buffer.Length)
			{
				FlushBuffer();
			}
			buffer[bufferCount++] = (byte)value;
		}

		public override void Write(byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				if (bufferCount >= buffer.Length)
				{
					FlushBuffer();
				}
				int chunk = Math.Min(buffer.Length - bufferCount, count);
				Array.Copy(data, offset, buffer, bufferCount, chunk);
				bufferCount += chunk;
				offset += chunk;
				count -= chunk;
			}
		}

		private void FlushBuffer()
		{
			byte[] decoded;
			int length;
			if (base64Decoder != null)
			{
				decoded = base64Decoder.Decode(buffer, 0, bufferCount);
				length = decoded.Length;
			}
			else if (quotedPrintableDecoder != null)
			{
				decoded = quotedPrintableDecoder.Decode(buffer, 0, bufferCount);
				length = decoded.Length;
			}
			else
			{
				decoded = buffer;
				length = bufferCount;
			}
			if (copyStream != null)
			{
				if (keepLineEndings)
				{
					copyStream.Write(decoded, 0, length);
				}
				else
				{
					copyStream.Write(buffer, 0, bufferCount);
				}
			}
			contentStream.Write(decoded, 0, length);
			bufferCount = 0;
		}

		public override void Flush()
		{
			FlushBuffer();
			if (copyStream != null)
			{
				copyStream.Flush();
			}
			contentStream.Flush();
		}

		public override void Close()
		{
			try
			{
				Flush();
			}
			catch (Exception)
			{
			}
			if (memory != null)
			{
				contentBytes = memory.ToArray();
			}
			if (copyStream != null)
			{
				copyStream.Close();
			}
			contentStream.Close();
		}

		private static string GetHeaderParameter(string header, string name)
		{
			int separator = header.IndexOf(';');
			if (separator > 0)
			{
				header = header.Substring(separator + 1);
			}
			return NameValuePair.GetValueByName(NameValuePair.Parse(header), name) ?? "";
		}

		// basePath + extension, or basePath-duplicate-N + extension for the first N not in use.
		private static string GetUnusedPath(string basePath, string extension)
		{
			string path = basePath + extension;
			for (int index = 1; File.Exists(path) && index < int.MaxValue; index++)
			{
				path = basePath + "-duplicate-" + index + extension;
			}
			return path;
		}

		// Keeps only the last path segment and drops characters not allowed in file names.
		private static string SanitizeFileName(string name)
		{
			int last = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
			if (last >= 0)
			{
				name = name.Substring(last + 1);
			}
			foreach (string bad in new[] { "?", "<", ">", ":", "*", "|", "\"" })
			{
				name = name.Replace(bad, "");
			}
			return name;
		}
	}
}
