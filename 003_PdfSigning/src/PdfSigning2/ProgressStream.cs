/*
 * Wraps a stream and reports read or written bytes as progress to MultipartBody.OnProgress, scaled
 * into the startPercent..endPercent range. Reports go out under the shared lock.
 */
namespace PdfSigning2 {
	using App.CertificateStorage;
	
	internal class ProgressStream : StreamAdapter {
		private StreamAdapter inner;
		private long total;
		private int startPercent;
		private int endPercent;
		private long bytesRead = 0;
		private long lastReported = 0;
		private long reportInterval;
		private object syncRoot;
		private MultipartBody owner;
		internal ProgressStream(StreamAdapter source, long length, int fromPercent, int toPercent, MultipartBody body, object lockObject) {
			inner = source;
			total = length;
			startPercent = fromPercent;
			endPercent = toPercent;
			owner = body;
			syncRoot = lockObject;
			// Reports roughly once per percent step. Example: 1000 bytes over 0..100 gives an
			// interval of 10.
			reportInterval = ((toPercent > fromPercent))?total/(toPercent - fromPercent):1000000;
		}
		private void Advance(int count) {
			bytesRead += count;
			if(bytesRead - lastReported > reportInterval) {
				lock(syncRoot) {
					if(total != 0) {
						// Example: 500 of 1000 bytes over 0..100 reports 50; a total of 0 reports
						// nothing.
						owner.OnProgress(startPercent + (int)((bytesRead*(endPercent - startPercent))/total));
					}
					lastReported = bytesRead;
				}
			}
		}
		public override int ReadByte() {
			int value = inner.ReadByte();
			Advance(1);
			return value;
		}
		public override int Read(byte[] buffer) {
			int count = inner.Read(buffer);
			Advance(count);
			return count;
		}
		public override void Write(byte[] buffer, int offset, int length) {
			inner.Write(buffer,offset,length);
			Advance(length);
		}
		public override long Seek(long offset) {
			long result = inner.Seek(offset);
			// A seek moves the byte count by its offset, so seeking back lowers the progress base.
			bytesRead += offset;
			return result;
		}
		public override void Close() {
			inner.Close();
		}
	}
}
