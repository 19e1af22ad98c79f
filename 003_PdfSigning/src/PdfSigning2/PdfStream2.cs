/*
 * Holds stream content whose source is a stream adapter, a file path or an in-memory byte array,
 * together with title, author and similar strings and related dictionaries. SaveContent copies
 * whichever source is set into a buffer, records its length and MD5 hash, and marks the object
 * dirty. WriteContent instead writes the decoded data of an existing PdfStream. Reset clears the
 * strings, dictionaries and any open source stream.
 */
namespace PdfSigning2 {
	using System;
	using System.Threading;
	using System.Linq;
	using System.Text;
	using App.CertificateStorage;
#pragma warning disable 649
#pragma warning disable 1591

	internal class PdfStream2 : CloneableBase {
	public string GetFilePath() { return _filePath; }
	/// <summary>
	/// Each setter marks the object dirty; SaveContent uses the source stream first, then the file
	/// path, then the byte array.
	/// </summary>
	public void SetFilePath(string a) { _filePath = a; IsDirty = true;  }
	public void SetSourceStream(App.CertificateStorage.StreamAdapter a) { _sourceStream = a; IsDirty = true;  }
	public void SetData(byte[] a) { _data = a; IsDirty = true;  }
	/// <summary>
	/// DecodedData receives the MD5 hash, not decoded content, and is left empty if hashing throws;
	/// Length is the byte count of a.
	/// </summary>
	private void UpdateChecksum(byte[] a) { try { DecodedData = PdfHelper.ComputeMd5(a); }catch (Exception ) { DecodedData = PdfConstants.EmptyBytes; } Length = a.Length; IsDirty = true;  }
	/// <summary>
	/// Accepts only a Filter that is absent, an empty array, FlateDecode, or a one-element array
	/// naming FlateDecode; anything else throws 807. With no Source, nothing is written.
	/// </summary>
	public void WriteContent(ByteStreamAdapter a) {
		if (Source != null) {
			PdfDictionary j = Source.GetDictionary();
			PdfObject k = j.ResolveValue("Filter", true);
			string l = "";
			if (PdfObject.IsType(k, PdfObject.TypeName)) {
				l = ((PdfName)k).GetName();
			} else if (PdfObject.IsType(k, PdfObject.TypeArray)) {
				int m = ((PdfArray)k).GetCount();
				if (m == 1) {
					PdfObject n = ((PdfArray)k).Get(0);
					if (PdfObject.IsType(n, PdfObject.TypeName)) {
						l = ((PdfName)n).GetName();
					} else {
						throw new EngineException(807, "Unsupported Encoding filter.");
					}
				} else if (m > 1) {
					throw new EngineException(807, "Unsupported Encoding filter.");
				}
			} else if (k != null) {
				throw new EngineException(807, "Unsupported Encoding filter.");
			}
			byte[] i;
			if (l.Equals("FlateDecode")) {
				i = PdfHelper.DecodeFlateStream(Source.ExtractData(), j);
			} else {
				if (l.Length > 0) {
					throw new EngineException(807, "Unsupported Encoding filter.");
				}
				i = Source.ExtractData();
			}
			a.Write(i, 0, i.Length);
		}
	}
	public void SaveContent(ByteBuffer a) {
		a.Reset();
		if (_sourceStream != null) {
			// The adapter is read once: its bytes are kept in _data, and the field is cleared even
			// on failure, so later saves fall back to the file path or _data.
			ByteStreamReader b = ByteStreamReader.FromStream(_sourceStream);
			try {
				PdfHelper.CopyStreamTo(b, a);
				_data = a.ToArray();
				UpdateChecksum(_data);
			} finally {
				b.Flush();
				_sourceStream = null;
			}
		} else if (_filePath.Length > 0) {
			ByteStreamReader c = ByteStreamReader.FromFile(_filePath, "r");
			try {
				PdfHelper.CopyStreamTo(c, a);
				// The file is read again on each save, and _data is left unchanged.
				UpdateChecksum(a.ToArray());
			} finally {
				c.Flush();
			}
		} else {
			UpdateChecksum(_data);
			a.AppendBytes(_data);
		}
	}
	/// <summary>
	/// The file path and byte array are kept; the source stream is closed with any errors ignored.
	/// </summary>
	public void Reset() {
		Title = "";
		Author = "";
		Subject = "";
		Keywords = "";
		Creator = "";
		Producer = "";
		DecodedData = PdfConstants.EmptyBytes;
		Length = 0;
		IsDirty = false;
		if (StreamDictionary != null) {
			StreamDictionary.ClearEntries();
			StreamDictionary = null;
		}
		if (Filters != null) {
			Filters.Clear();
			Filters = null;
		}
		if (Resources != null) {
			Resources.ClearEntries();
			Resources = null;
		}
		Source = null;
		if (_sourceStream != null) {
			try {
				_sourceStream.Close();
			} catch (Exception ) {
			}
			_sourceStream = null;
		}
		Clock = null;
		Timeout = null;
	}
	public PdfStream2() {
}
	public PdfDictionary StreamDictionary = default(PdfDictionary);
	public PdfStream Source = default(PdfStream);
	public PdfArray Filters = default(PdfArray);
	public DateTimeValue Clock = default(DateTimeValue);
	public DateTimeValue Timeout = default(DateTimeValue);
	public PdfDictionary Resources = default(PdfDictionary);
	public string Title = "";
	public string Author = "";
	public string Subject = "";
	public string Keywords = "";
	public string Creator = "";
	public string Producer = "";
	public byte[] DecodedData = PdfConstants.EmptyBytes;
	public int Length = 0;
	public bool IsDirty = false;
	private string _filePath = "";
	private byte[] _data = PdfConstants.EmptyBytes;
	private StreamAdapter _sourceStream = null;
}
}
