using App.Core;
using System;
using System.Threading.Tasks;

namespace PdfSigning {
    class PdfStream : DocumentBase {
        #region Functions
        public ConfigNode Dictionary;
        public PdfStream2 RawStream;
        public PdfArray Elements;
        public Asn1Time ResourceRef;
        public Asn1Time ParentRef;
        public ConfigNode Resources;
        public int DecodedLength;
        public bool IsDirty;
        public string Caption = "", Notes = "", Comments = "", Source = "", Target = "", Alias = "";
        public byte[] DecodedBytes = SecurityProviderBase.EmptyBytes;

        public string GetFilePath() {
            return _filePath; 
        }
        public void SetFilePath(string path) {
            _filePath = path;
            IsDirty = true;
        }
        public void SetCipher(Utilities.HttpRequestData cipher) {
            _cipher = cipher;
            IsDirty = true;
        }
        public void SetRawBytes(byte[] bytes) {
            _rawBytes = bytes;
            IsDirty = true;
        }
        /// <summary>
        /// If hashing throws, the digest falls back to the empty array, but DecodedLength still
        /// records the real content length, e.g. 0 bytes gives length 0.
        /// </summary>
        void ComputeDigest(byte[] content) {
            try{
                DecodedBytes = PdfUtil.ComputeMd5(content); 
            }catch(Exception){
                DecodedBytes = SecurityProviderBase.EmptyBytes; 
            }
            DecodedLength = content.Length;
            IsDirty = true;
        }
        /// <summary>
        /// Writes nothing when RawStream is null. Only no filter or a single FlateDecode filter is
        /// accepted; any other filter raises error 807.
        /// </summary>
        async public Task DecodeAsync(StreamAdapter output) {
            ConfigNode dictionary;
            if(RawStream != null){
                dictionary = RawStream.GetDictionary();	
                PdfObject filterObject = await dictionary.ResolveValueAsync("Filter", true);
                string filterName = "";
                // The filter may be a single name or an array; an array counts only when it holds
                // exactly one name.
                if(PdfObject.IsType(filterObject, 9))
                    filterName = ((RoutePath)filterObject).Path();
                else if(PdfObject.IsType(filterObject, 1)){
                    // An empty filter array leaves filterName empty, so the raw content is copied
                    // unchanged.
                    int count = ((PdfArray)filterObject).Count2();
                    if(count == 1){
                        PdfObject firstFilter = ((PdfArray)filterObject).GetItem(0);
                        if(PdfObject.IsType(firstFilter, 9))
                            filterName = ((RoutePath)firstFilter).Path();
                        else
                            throw new PdfException(807, "Unsupported Encoding filter.");
                    }
                    else if(count > 1)
                        throw new PdfException(807, "Unsupported Encoding filter.");
                }
                else if(filterObject != null)
                    throw new PdfException(807, "Unsupported Encoding filter.");

                byte[] content;
                if(filterName.Equals("FlateDecode"))
                    content = PdfUtil.DecodeFlateStream(await RawStream.ExtractStreamContentAsync(), dictionary);
                else {
                    // A named filter other than FlateDecode would otherwise be copied out still
                    // encoded, so it is rejected.
                    if(filterName.Length > 0)
                        throw new PdfException(807, "Unsupported Encoding filter.");
                    content = await RawStream.ExtractStreamContentAsync();
                }
                output.Write(content, 0, content.Length);
                dictionary = null;
            } 
        }
        /// <summary>
        /// Content source precedence: a set cipher stream wins, then a non-empty file path, then
        /// the raw bytes. The cipher is read once and dropped in the finally block, so a second
        /// call falls through to the path or bytes.
        /// </summary>
        async public Task LoadAsync(ByteBuffer2 buffer) {
            LineReader reader = null;
            // The buffer is prepared before any source is read, and each branch leaves the loaded
            // content in it for the caller.
            buffer.ResetLength();
            if(_cipher != null) {
                reader = LineReader.FromStream(_cipher);
                try{
                    await PdfUtil.CopyStreamAsync(reader, buffer);
                    // Bytes read from the cipher are also kept in _rawBytes, so they stay
                    // available after _cipher is cleared.
                    _rawBytes = buffer.ToByteArray();
                    ComputeDigest(_rawBytes);
                }finally{
                    reader.Flush();
                    _cipher = null;
                }
                reader = null;
            }
            else {
                if (_filePath.Length > 0) {
                    reader = LineReader.FromFile(_filePath, "r");
                    try{
                        await PdfUtil.CopyStreamAsync(reader, buffer);
                        ComputeDigest(buffer.ToByteArray());
                    }finally{
                        reader.Flush();
                    }
                    reader = null;
                } else {
                    ComputeDigest(_rawBytes);
                    buffer.Assign(_rawBytes); 
                }
            }
        }
        /// <summary>
        /// Restores the state of a new instance. The file path and raw bytes are kept, so a later
        /// load still reads the same source.
        /// </summary>
        public void Reset() {
            Caption = "";
            Notes = "";
            Comments = "";
            Source = "";
            Target = "";
            Alias = "";
            DecodedBytes = SecurityProviderBase.EmptyBytes;
            DecodedLength = 0;
            IsDirty = false;

            if(Dictionary != null){
                Dictionary.Clear2();		
                Dictionary = null;
            }
            if(Elements != null){
                Elements.Clear();
                Elements = null;
            }
            if(Resources != null){
                Resources.Clear2();
                Resources = null;
            }
            RawStream = null;
            if(_cipher != null) {
                try{
                    // Releasing the cipher stream is best effort; a failure here must not stop the
                    // remaining fields from being cleared.
                    _cipher.Close(); 
                }catch(Exception){}
                _cipher = null;
            }
            ResourceRef = null;
            ParentRef = null;
        }
        /// <summary>
        /// Same as Reset, but the containers are cleared asynchronously and one after another, in
        /// the same order.
        /// </summary>
        async public Task ResetAsync() {
            Caption = "";
            Notes = "";
            Comments = "";
            Source = "";
            Target = "";
            Alias = "";
            DecodedBytes = SecurityProviderBase.EmptyBytes;
            DecodedLength = 0;
            IsDirty = false;

            if(Dictionary != null){
                await Dictionary.ClearAsync();		
                Dictionary = null;
            }
            if(Elements != null){
                await Elements.ClearAsync();
                Elements = null;
            }
            if(Resources != null){
                await Resources.ClearAsync();
                Resources = null;
            }
            RawStream = null;
            if(_cipher != null) {
                try{
                    _cipher.Close(); 
                }catch(Exception){}
                _cipher = null;
            }
            ResourceRef = null;
            ParentRef = null;
        }
        #endregion

        #region Environment
        Utilities.HttpRequestData _cipher;
        string _filePath = "";
        byte[] _rawBytes = SecurityProviderBase.EmptyBytes;
        #endregion
    }
}
