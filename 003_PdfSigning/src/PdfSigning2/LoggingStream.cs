/*
 * Passes reads through to an inner stream and copies every byte read into a logger under a fixed
 * label, after first writing the given headers. Logging happens only while the logger is set and
 * reports IsComplete(). Read results are returned unchanged.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;
using System.Net.Sockets;
namespace PdfSigning2
{
	internal class LoggingStream : App.CertificateStorage.StreamAdapter
	{
		private IDataStream logger;
		private App.CertificateStorage.StreamAdapter inner;
		private string label = "";
		public LoggingStream(App.CertificateStorage.StreamAdapter source, IDataStream target, string name, string headers)
		{
			this.inner = source;
			this.logger = target;
			if(name == null)
			{
				name = "";
			}
			//
			this.label = (name);
			//Must deal with headers first
			this.LogHeaders(headers);
		}

        public override int Available()
        {
            return inner.Available();
        }

        public override int ReadByte()
        {
            int value = inner.ReadByte();
            // End of stream (-1) is not logged; any other value is logged as one byte.
            if (value != -1)
            {
                byte[] single = new byte[] { (byte)(value & 0xFF) };
                this.LogBytes(single, 0, 0x1);
            }
            return value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = inner.Read(buffer, offset, count);
            // Only the bytes actually read are logged, starting at the caller's offset.
            if (0 < count)
            {
                this.LogBytes(buffer, offset, count);
            }
            return count;
        }

        public override void Flush()
        {
            inner.Flush();
        }
		//
		private void LogHeaders(string headers)
		{
			//
			if (logger != null)
			{
				if (logger.IsComplete())
				{
					//
					if ((headers == null) || (headers.Length == 0))
					{
						return;
					}
					string text = headers;
					// Headers are made to end in a blank line: text ending in one CRLF gets one
					// more, and text with none gets two.
					if(!text.EndsWith("\r\n\r\n", StringComparison.Ordinal))
					{
						if (!(text.EndsWith("\r\n", StringComparison.Ordinal)))
						{
							text += "\r\n\r\n";
						}
						else
						{
							text += "\r\n";
						}
					}
					//
					byte[] bytes = StringHelper.GetBytes(text);
					this.logger.WriteBlock(this.label, bytes, 0, bytes.Length);
				}
			}
			//
		}
		//
		private void LogBytes(byte[] buffer, int offset, int count)
		{
			if(logger != null)
			{
				if(logger.IsComplete())
				{
					//
					this.logger.WriteBlock(this.label, buffer, offset, count);
				}
			}
		}
	}
}
