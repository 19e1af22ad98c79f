/*
 * Wraps a ByteStream and, as bytes are read, writes each '.' that begins a line twice; a line
 * begins at the stream start and after each '\n'. Read and ReadAsync share a buffer of read-ahead
 * bytes, a read position, an unread count and a line-start flag, so state carries across calls.
 * Close closes the inner stream.
 */
namespace PdfSigning {
    using System;
    using System.Threading.Tasks;
    using System.Threading;
    using App.Core;

    /// <summary>
	/// Passes on the bytes returned by the underlying stream, returning a '.' that 
	/// starts a line twice.  A lone \n will always be returned as \n, and a 
	/// lone \r will always be returned as \r.
	/// </summary>
    internal class DotUnstuffedStream : ByteStream {
		const byte Dot = 0x2e;   //'.'
		const byte LineFeed = 0x0a;   //'\n'

		int position = 0;
		int available = 0;
        internal ByteStream InnerStream;
        /// <summary>
        /// Bytes taken from the inner stream; the unread ones start at position and number
        /// available.
        /// </summary>
        byte[] pending = new byte[0];
        bool atLineStart = true;			//Whether or not we're at the beginning of a new line.
		
		//Constructor
	    internal DotUnstuffedStream(ByteStream inner) {
		    InnerStream = inner;
	    }

		//Methods derived from the base class
        public override int ReadByte() {
		    byte[] single = new byte[1];
		    if (Read(single, 0, 1) != -1)
			    return single[0] & 0xff;
		    else
			    return -1;
        }

        public override int Read(byte[] buffer, int offset, int count) {
		    // The unread tail moves to the front of a new buffer of size count, and the inner
		    // stream fills the rest.
		    if (count > available) {
                byte[] previous = pending;
                pending = new byte[count];
                Array.Copy(previous, position, pending, 0, available);

                int read = InnerStream.Read(pending, available, count-available);
                // End of input gives -1 only when nothing is buffered; buffered bytes are still
                // returned first.
                if (read == -1) {
                    if (available == 0) {
                        return -1;
                    }
                } else {
				    available += read;
			    }
			    position = 0;
		    }
		
		    int written = 0;
		    int end = position+available;
		    while (written < count && position < end)
			    if (pending[position] == Dot && atLineStart) {
				    buffer[offset + written++] = Dot;
				    atLineStart = false;
                } else {
				    atLineStart = pending[position] == LineFeed;
				    buffer[offset + written++] = pending[position++];
			    }
		    // Saves the unread count for the next call.
		    available = end-position;
		    return written;
	    }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Same steps as Read, awaiting the inner stream instead.
            if (count > available)
            {
                byte[] previous = pending;
                pending = new byte[count];
                Array.Copy(previous, position, pending, 0, available);

                int read = await InnerStream.ReadAsync(pending, available, count - available, cancellationToken);
                if (read == -1)
                {
                    if (available == 0)
                    {
                        return -1;
                    }
                }
                else
                    available += read;
                position = 0;
            }

            int written = 0;
            int end = position + available;
            while (written < count && position < end)
                if (pending[position] == Dot && atLineStart)
                {
                    buffer[offset + written++] = Dot;
                    atLineStart = false;
                }
                else
                {
                    atLineStart = pending[position] == LineFeed;
                    buffer[offset + written++] = pending[position++];
                }
            available = end - position;
            return written;
        }        

        public override void Close() {
            InnerStream.Close();
        }
	}
}
