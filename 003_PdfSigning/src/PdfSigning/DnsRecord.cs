/*
 * Holds one DNS resource record and renders its fields as bytes or text, one selected field at a
 * time. The constructor that ran decides the source: a wire-format buffer with the offset and
 * length of the record data, a space-delimited text line, or a list of field values for a new
 * record. A non-null _buffer makes the getters use the wire values, and a non-empty _fieldList
 * takes precedence in GetFieldBytes. The static table gives each type code a label and ordered
 * field names, which bound the field indexes. A decoded field stays in _fieldBuffer until the
 * selected index changes.
 */
namespace PdfSigning {
    internal class DnsRecord : DocumentBase {
        // Predefined values found in RFC 1034, 1035, 2535, 2672
        public const int TypeA = 1;     // A: IPv4 address
        public const int TypeNS = 2;     // NS: authoritative domain name server
        public const int TypeMD = 3;     // MD: mail destination
        public const int TypeMF = 4;     // MF: mail forwarder
        public const int TypeCNAME = 5;     // CNAME: canonical name
        public const int TypeSOA = 6;     // SOA: start of authority
        public const int TypeMB = 7;     // MB: mailbox domain name
        public const int TypeMG = 8;     // MG: mail group
        public const int TypeMR = 9;     // MR: new name
        public const int TypeNULL = 10;    // NULL: null record
        public const int TypeWKS = 11;    // WKS: well-known service description
        public const int TypePTR = 12;    // PTR: reverse domain name pointer
        public const int TypeHINFO = 13;    // HINFO: host information
        public const int TypeMINFO = 14;    // MINFO: mailbox or mail list information
        public const int TypeMX = 15;    // MX: mail exchange
        public const int TypeTXT = 16;    // TXT: character string
        public const int TypeRP = 17;    // RP: Responsible person
        public const int TypeAFSDB = 18;    // AFSDB: AFS data base location
        public const int TypeX25 = 19;    // X25: X.25 address
        public const int TypeISDN = 20;    // ISDN: ISDN address
        public const int TypeRT = 21;    // RT: router
        public const int TypeAAAA = 28;    // AAAA: IPv6 address
        public const int TypeSRV = 33;    // SRV: service location
        public const int TypeNAPTR = 35;    // NAPTR: regexp translations
        public const int TypeCERT = 37;    // CERT
        public const int TypeA6 = 38;    // A6
        public const int TypeDNAME = 39;    // DNAME

        public const int LowerHexD = 100;
        public const int HighSixBitMask = 252;    // AXFR: transfer entire zone
        public const int RecordTypeCount = 256;   // maximum amount in array below

        /// <summary>
        /// Indexed directly by type code. A code with no entry stays null, which IsKnownType treats
        /// as unknown, so such a record reports zero fields and an empty type name.
        /// </summary>
        private static ServerGroup[] _recordTypes;
        /// <summary>
        /// Runs once before the class is first used and fills the table. Each entry pairs the
        /// type's label with its field names in wire order, and a field index is a position in that
        /// name list, e.g. MX field 1 is EXCHANGE.
        /// </summary>
        static DnsRecord() {
            _recordTypes = new ServerGroup[RecordTypeCount];
            for (int i = 0; i < RecordTypeCount; ++i) {
                _recordTypes[i] = null;
            }
            _recordTypes[TypeA] = new ServerGroup("A", new string[] { "ADDRESS" });
            _recordTypes[TypeNS] = new ServerGroup("NS", new string[] { "DNAME" });
            _recordTypes[TypeMD] = new ServerGroup("MD", new string[] { "MADNAME" });
            _recordTypes[TypeMF] = new ServerGroup("MF", new string[] { "MADNAME" });
            _recordTypes[TypeCNAME] = new ServerGroup("CNAME", new string[] { "CNAME" });
            _recordTypes[TypeSOA] = new ServerGroup("SOA", new string[] { "MNAME", "RNAME", "SERIAL", "REFRESH", "RETRY", "EXPIRE", "MINIMUM" });
            _recordTypes[TypeMB] = new ServerGroup("MB", new string[] { "MADNAME" });
            _recordTypes[TypeMG] = new ServerGroup("MG", new string[] { "MGMNAME" });
            _recordTypes[TypeMR] = new ServerGroup("MR", new string[] { "NEWNAME" });
            // NULL has an empty name list, so no field index is valid for it and SetFieldIndex
            // always throws.
            _recordTypes[TypeNULL] = new ServerGroup("NULL", new string[] { });
            _recordTypes[TypeWKS] = new ServerGroup("WKS", new string[] { "ADDRESS", "PROTOCOL", "SERVICEMAP" });
            _recordTypes[TypePTR] = new ServerGroup("PTR", new string[] { "PTRDNAME" });
            _recordTypes[TypeHINFO] = new ServerGroup("HINFO", new string[] { "CPU", "OS" });
            _recordTypes[TypeMINFO] = new ServerGroup("MINFO", new string[] { "RMAILBX", "EMAILBX" });
            _recordTypes[TypeMX] = new ServerGroup("MX", new string[] { "PREFERENCE", "EXCHANGE" });
            _recordTypes[TypeTXT] = new ServerGroup("TXT", new string[] { "TXT" });
            _recordTypes[TypeRP] = new ServerGroup("RP", new string[] { "MBOXDNAME", "TXTDNAME" });
            _recordTypes[TypeAFSDB] = new ServerGroup("AFSDB", new string[] { "SUBTYPE", "HOSTNAME" });
            _recordTypes[TypeX25] = new ServerGroup("X25", new string[] { "PSDNADDRESS" });
            _recordTypes[TypeISDN] = new ServerGroup("ISDN", new string[] { "ISDNADDRESS" });
            _recordTypes[TypeRT] = new ServerGroup("RT", new string[] { "PREFERENCE", "INTERMEDIATE" });
            _recordTypes[TypeAAAA] = new ServerGroup("AAAA", new string[] { "ADDRESS" });
            _recordTypes[TypeSRV] = new ServerGroup("SRV", new string[] { "PRIORITY", "WEIGHT", "PORT", "TARGET" });
            _recordTypes[TypeNAPTR] = new ServerGroup("NAPTR", new string[] { "ORDER", "PRIORITY", "FLAGS", "SERVICES", "REGEXP", "REPLACEMENT" });
            _recordTypes[TypeCERT] = new ServerGroup("CERT", new string[] { "TYPE", "KEYTAG", "ALGORITHM", "CERTIFICATE" });
            _recordTypes[TypeA6] = new ServerGroup("A6", new string[] { "PREFIX_LEN", "ADDRESS_SUFFIX", "PREFIX_NAME" });
            _recordTypes[TypeDNAME] = new ServerGroup("DNAME", new string[] { "DNAME" });
        }

        /// <summary>
        /// Stays -1 until SetFieldIndex succeeds. GetCurrentField and GetFieldText pass it straight
        /// to GetFieldBytes, where in text form -1 selects the last token.
        /// </summary>
        private int _fieldIndex = -1;

        // In-depth record
        private byte[] _buffer;
        /// <summary>
        /// Start of this record's data inside _buffer. Together with _dataLength it bounds the WKS
        /// bitmap and sizes the CERT certificate.
        /// </summary>
        private int _offset;
        private int _ttl;
        private int _type;
        private int _dataLength;
        // Not in-depth
        private string _key;
        private int _textType;
        private int _textTtl;
        private string _textData;   // space-delimited fields of record

        // internal lists used only for creating new records
        private string _domainName = "";
        private System.Collections.ArrayList _fieldList = new System.Collections.ArrayList(); // could contain Strings, ints or bytes

        // buffer used for returning record as byte array
        private ByteBuffer _fieldBuffer = new ByteBuffer();

        public DnsRecord() { }

        // In-depth constructor
        public DnsRecord(byte[] buffer, int offset, int rLen, string dname, int ttl, int type) {
            _buffer = buffer;
            _offset = offset;
            _domainName = dname;
            _ttl = ttl;
            _type = type;
            _dataLength = rLen;
        }

        // Not in-depth constructor
        public DnsRecord(string key, int type, int ttl, string data) {
            _key = key;
            _textType = type;
            _textTtl = ttl;
            _textData = data;
        }

        // Creation constructor
        public DnsRecord(System.Collections.ArrayList fieldList, int rdLength, string dname, int ttl, int type) {
            _fieldList = fieldList;
            _domainName = dname;
            _ttl = ttl;
            _type = type;
            _dataLength = rdLength;
            _key = dname;
            _textType = type;
            _textTtl = ttl;
        }

        /// <summary>
        /// In wire form this returns the entire message buffer the record was parsed from, not only
        /// the bytes from _offset. Otherwise it returns the text line as bytes.
        /// </summary>
        public byte[] GetDataBytes() {
            if (_buffer != null)
                return _buffer;       // if in-depth
            else
                return StringUtil.ToBytes(_textData);    // if not in-depth
        }

        public string GetName() {
            if (_buffer != null)  //in-depth
                return _domainName;   // DNS domain name
            else
                return _key;   // not in-depth
        }

        bool IsKnownType() {
            // Bounds the code to 1..255 before indexing, so a zero, negative or oversized type is
            // reported unknown instead of indexing outside the table.
            return (GetRecordType() > 0 && GetRecordType() < RecordTypeCount && _recordTypes[GetRecordType()] != null);
        }

        public int GetFieldCount() {  // Return number of fields comprising record
            return (IsKnownType() ? _recordTypes[GetRecordType()].Count : 0);
        }

        public int GetFieldIndex() { // return current field index
            return _fieldIndex;
        }

        public void SetFieldIndex(int fieldNum) { // set current field index
            // For a type with no table entry GetFieldCount is 0, so every index is rejected with
            // error 221.
            if (fieldNum < 0 || fieldNum >= GetFieldCount())
                throw new PdfException(221, "Field index out of range.");

            // Setting the same index again keeps the cached bytes, while a different index empties
            // the cache so the next GetFieldBytes decodes afresh. Call this before GetFieldBytes,
            // GetCurrentField or GetFieldText, since a non-empty cache is returned as it is for
            // any index asked for.
            if (_fieldIndex != fieldNum) {
                _fieldIndex = fieldNum;
                _fieldBuffer.ResetLength();       // dump contents of buffer
            }
        }

        public string GetFieldName() { // Get field name at current index
            // Indexes the name list with _fieldIndex, so a field must have been selected first.
            return (IsKnownType() ? _recordTypes[GetRecordType()].Items[_fieldIndex] : "");
        }

        public int GetClass() {
            return (_buffer != null ? _ttl : _textTtl);    // in/not-depth source
        }

        public int GetRecordType() { // Return RR type
            return (_buffer != null ? _type : _textType);    // in/not-depth source
        }

        public string GetTypeName() { // Get name for RR type
            return (IsKnownType() ? _recordTypes[GetRecordType()].Label : "");
        }

        public byte[] GetCurrentField() {
            return GetFieldBytes(_fieldIndex);
        }

        public byte[] GetFieldByName(string fieldName) {
            // Reads the name list of the current type and compares each name with fieldName
            // through StringUtil._H5A. The first match is selected through SetFieldIndex, which
            // also empties a cache holding another field, and is then decoded. If nothing matches,
            // error 221 is thrown.
            string[] fieldNames = _recordTypes[GetRecordType()].Items;
            for (int i = 0; i < fieldNames.Length; ++i) {
                if (StringUtil._H5A(fieldName, fieldNames[i])) {
                    SetFieldIndex(i);
                    return GetFieldBytes(i);
                }
            }
            throw new PdfException(221, "No such field exists for this record type.");
        }

        public byte[] GetValueFromList(int fieldNum) {
            // Creation form only. The WKS and SRV branches build a fresh local buffer and return
            // it without filling _fieldBuffer, so they are rebuilt on every call. Other types
            // write the value's ToString text into the cache.
            if (_fieldBuffer.Size() == 0) {
                ByteBuffer strb = new ByteBuffer();
                switch (_type) {
                    case TypeWKS:
                        // Field 0 must be a string and every later WKS field a boxed byte.
                        // Unboxing requires the exact type, so a boxed int here throws
                        // InvalidCastException.
                        if (fieldNum == 0)
                            strb.WriteString((string)_fieldList[fieldNum]);
                        else
                            strb.AppendByte((byte)_fieldList[fieldNum]);

                        return strb.ToByteArray();
                    case TypeSRV:
                        // For the same reason, SRV fields after 0 must be boxed ints.
                        if (fieldNum == 0)
                            strb.WriteString((string)_fieldList[fieldNum]);
                        else
                            strb.WriteInt((int)_fieldList[fieldNum]);

                        return strb.ToByteArray();
                    default:
                        _fieldBuffer.WriteString(_fieldList[fieldNum].ToString());
                        break;
                }
            }
            return _fieldBuffer.ToByteArray();
        }

        /// <summary>
        /// Writes one 16-bit group, taken from buffer[offset] and buffer[offset + 1], as lowercase
        /// hex digits with leading zero nibbles dropped. The last nibble is always written, so 00
        /// 00 gives 0. Example: bytes 01 00 give 100 and 00 0a give a.
        /// </summary>
        void AppendHexWord(ByteBuffer b, byte[] buffer, int offset) {
            byte[] digits = new byte[] {
                (byte)'0',(byte)'1',(byte)'2',(byte)'3',(byte)'4',(byte)'5',(byte)'6',(byte)'7',(byte)'8',(byte)'9',(byte)'a',(byte)'b',(byte)'c',(byte)'d',(byte)'e',(byte)'f'
          };

            // Each check below lets a nibble through once it or any higher nibble is non-zero,
            // which drops only the leading zeros.
            if ((buffer[offset] & 0xF0) != 0)
                b.WriteInt(digits[(buffer[offset] >> 4) & 0xF]);

            if ((buffer[offset] & 0xF0) != 0 || (buffer[offset] & 0xF) != 0)
                b.WriteInt(digits[(buffer[offset]) & 0xF]);

            if ((buffer[offset] & 0xFF) != 0 || (buffer[offset + 1] & 0xF0) != 0)
                b.WriteInt(digits[(buffer[offset + 1] >> 4) & 0xF]);

            b.WriteInt(digits[(buffer[offset + 1]) & 0xF]);
        }

        public byte[] GetFieldBytes(int fieldNum) {
            // The creation form is checked first because such a record also has a null _buffer and
            // would otherwise be handled as text.
            if (_fieldList.Count > 0)
                return GetValueFromList(fieldNum);

            if (_buffer == null) {
                if (_fieldBuffer.Size() == 0) {
                    // Text form: the field is the token at fieldNum, or the last token when
                    // fieldNum is negative, with trailing dots removed. For example, data 10
                    // mail.example.org. with field 1 gives mail.example.org.
                    string[] tokenArray = StringUtil.Split(_textData, " ");

                    string dname =
                      fieldNum >= 0 ? tokenArray[fieldNum] : tokenArray[tokenArray.Length - 1];

                    _fieldBuffer.AppendString(StringUtil.TrimEnd(dname, new char[] { '.' }));
                }
                return _fieldBuffer.ToByteArray();
            }

            // Wire form: decoding starts at the record data every time. For types with several
            // fields, the fields are read in wire order and each later one clears the buffer
            // before it is written. Reading stops at fieldNum, so the cache ends up holding just
            // the requested field.
            if (_fieldBuffer.Size() == 0) {
                int offset = _offset;

                switch (_type) {
                    case TypeA:
                        // Four address bytes as dotted decimal, e.g. C0 A8 00 01 gives
                        // 192.168.0.1.
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString()));
                        break;
                    case TypeNS:
                    case TypeMD:
                    case TypeMF:
                    case TypeCNAME:
                    case TypeMB:
                    case TypeMG:
                    case TypeMR:
                    case TypePTR:
                    case TypeX25:
                    case TypeISDN:
                    case TypeDNAME:
                        // Each of these types holds one domain name, which ReadName expands into
                        // the cache, following compression pointers.
                        offset = ReadName(_buffer, offset, _fieldBuffer);
                        break;
                    case TypeAAAA:
                        byte[] colon = StringUtil.ToBytes(":");
                        byte[] doubleColon = StringUtil.ToBytes("::");
                        // AAAA: the 16 data bytes are eight 16-bit groups, written in the
                        // compressed text form where the longest run of all-zero groups becomes
                        // ::.
                        int recordStart = offset;

                        // scan for zero fields
                        int best = -1;
                        int bestlen = 0;
                        int current = -1;
                        int currentlen = 0;
                        // Tracks the longest run of zero groups. The strict > keeps the earlier
                        // run on a tie, e.g. groups 1:0:0:2:0:0:3:4 print as 1::2:0:0:3:4.
                        for (int i = 0; i < 8; i++) {
                            if (_buffer[recordStart + i * 2] == 0 && _buffer[recordStart + i * 2 + 1] == 0) {
                                if (current == -1) {
                                    current = i;
                                    currentlen = 1;
                                } else {
                                    currentlen++;
                                }
                            } else if (current != -1) {
                                if (best == -1 || currentlen > bestlen) {
                                    best = current;
                                    bestlen = currentlen;
                                }

                                current = -1;
                            }
                        }

                        // A run that reaches the last group has no non-zero group after it to
                        // close it, so it is compared here.
                        if (current != -1) {
                            if (best == -1 || currentlen > bestlen) {
                                best = current;
                                bestlen = currentlen;
                            }
                        }

                        // A single zero group is not compressed and prints as 0.
                        if (best != -1 && bestlen < 2)
                            best = -1;

                        if (best == 0) {
                            // check for compatibility format
                            if (bestlen == 6 ||
                              (bestlen == 5 && _buffer[recordStart + TypeNULL] == 0xFF && _buffer[recordStart + TypeNULL + 1] == 0xFF)
                            ) {
                                _fieldBuffer.AppendBytes(doubleColon);
                                if (bestlen == 5)
                                    _fieldBuffer.AppendBytes(StringUtil.ToBytes("ffff:"));

                                _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[recordStart + TypePTR] & 0xFF).ToString()));
                                _fieldBuffer.AppendByte((byte)('.'));
                                _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[recordStart + TypePTR + 1] & 0xFF).ToString()));
                                _fieldBuffer.AppendByte((byte)('.'));
                                _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[recordStart + TypePTR + 2] & 0xFF).ToString()));
                                _fieldBuffer.AppendByte((byte)('.'));
                                _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[recordStart + TypePTR + 3] & 0xFF).ToString()));
                                break;
                            }

                        }

                        // write out the address
                        for (int i = 0; i < 8; i++) {
                            // put in up to two colons
                            if (i == best) {
                                // Writes the first colon, skips the run, and then adds the second
                                // colon here if the run reaches the end, or through the separator
                                // below. Example: 2001:0db8:0:0:0:0:0:1 has a run of five at group
                                // 2 and prints 2001:db8::1, and an all-zero address prints ::.
                                _fieldBuffer.AppendAll(colon);
                                i += bestlen;
                                if (i == 8) {
                                    _fieldBuffer.AppendAll(colon);
                                    break;
                                }
                            }

                            if (i != 0)
                                _fieldBuffer.AppendAll(colon);

                            AppendHexWord(_fieldBuffer, _buffer, recordStart + i * 2);
                        }

                        break;
                    case TypeSOA:
                        // SOA: MNAME and RNAME are names, followed by five 4-byte numbers in the
                        // order SERIAL, REFRESH, RETRY, EXPIRE, MINIMUM. Each nested step
                        // overwrites the previous field, so fieldNum 3 leaves REFRESH in the
                        // cache.
                        offset = ReadName(_buffer, offset, _fieldBuffer);

                        if (fieldNum != 0) {
                            offset = ReadName(_buffer, offset, _fieldBuffer);

                            if (fieldNum != 1) {
                                _fieldBuffer.ResetLength();
                                _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 4).ToString()));
                                offset += 4;

                                if (fieldNum != 2) {
                                    _fieldBuffer.ResetLength();
                                    _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 4).ToString()));
                                    offset += 4;

                                    if (fieldNum != 3) {
                                        _fieldBuffer.ResetLength();
                                        _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 4).ToString()));
                                        offset += 4;

                                        if (fieldNum != 4) {
                                            _fieldBuffer.ResetLength();
                                            _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 4).ToString()));
                                            offset += 4;

                                            if (fieldNum != 5) {
                                                _fieldBuffer.ResetLength();
                                                _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 4).ToString()));
                                                offset += 4;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case TypeTXT:
                        _fieldBuffer.ResetLength();
                        // Only the first character string is taken: a length byte followed by that
                        // many bytes.
                        _fieldBuffer.AppendAll(StringUtil.CopyRange(_buffer, offset + 1, _buffer[offset] & 0xFF));
                        offset += _buffer[offset] + 1;
                        break;
                    case TypeHINFO:
                        _fieldBuffer.ResetLength();
                        // CPU and OS are consecutive length-prefixed strings, and field 1 replaces
                        // CPU with OS.
                        _fieldBuffer.AppendAll(StringUtil.CopyRange(_buffer, offset + 1, _buffer[offset] & 0xFF));
                        offset += (_buffer[offset] & 0xFF) + 1;

                        if (fieldNum != 0) {
                            _fieldBuffer.ResetLength();
                            _fieldBuffer.AppendAll(StringUtil.CopyRange(_buffer, offset + 1, _buffer[offset] & 0xFF));
                            offset += (_buffer[offset] & 0xFF) + 1;
                        }
                        break;
                    case TypeMINFO:
                    case TypeRP:
                        // Two names. ReadName empties the buffer, so field 1 holds only the second
                        // name.
                        offset = ReadName(_buffer, offset, _fieldBuffer);

                        if (fieldNum != 0)
                            offset = ReadName(_buffer, offset, _fieldBuffer);
                        break;
                    case TypeMX:
                    case TypeAFSDB:
                    case TypeRT:
                        // A 2-byte number; for field 1 it is followed by a name that replaces it.
                        _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                        offset += 2;

                        if (fieldNum != 0)
                            offset = ReadName(_buffer, offset, _fieldBuffer);
                        break;
                    case TypeWKS:
                        // Field 0 is the dotted IPv4 address, field 1 the protocol byte and field
                        // 2 the service bitmap.
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString())).AppendByte((byte)'.');
                        _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString()));

                        if (fieldNum != 0) {
                            _fieldBuffer.ResetLength();
                            _fieldBuffer.AppendAll(StringUtil.ToBytes((_buffer[offset++] & 0xFF).ToString()));

                            if (fieldNum != 1) {
                                _fieldBuffer.ResetLength();
                                byte bit = 0x80;

                                // The WKS service map runs to the end of the record's data. Each
                                // set bit is written as its bit
                                // position, most significant bit first, e.g. first byte 0x60 gives
                                // "1 2".
                                for (int bitcount = 0; offset < _buffer.Length && offset < _offset + _dataLength; offset++)
                                    for (int i = 0; i < 8; i++, bitcount++)
                                        if ((_buffer[offset] & (bit >> i)) != 0) {
                                            if (_fieldBuffer.Size() > 0)
                                                _fieldBuffer.AppendByte((byte)' ');

                                            _fieldBuffer.AppendAll(StringUtil.ToBytes(bitcount.ToString()));
                                        }
                            }
                        }
                        break;
                    case TypeSRV:
                        // PRIORITY, WEIGHT and PORT are 2-byte numbers, and field 3 is the TARGET
                        // name.
                        _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                        offset += 2;

                        if (fieldNum != 0) {
                            _fieldBuffer.ResetLength();
                            _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                            offset += 2;

                            if (fieldNum != 1) {
                                _fieldBuffer.ResetLength();
                                _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                                offset += 2;

                                if (fieldNum != 2)
                                    offset = ReadName(_buffer, offset, _fieldBuffer);
                            }
                        }
                        break;
                    // NAPTR holds two 2-byte numbers followed by three character strings and a
                    // name.
                    case TypeNAPTR:
                        _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                        offset += 2;

                        if (fieldNum != 0) {
                            _fieldBuffer.ResetLength();
                            _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                            offset += 2;

                            if (fieldNum != 1) {
                                // FLAGS, SERVICES and REGEXP are length-prefixed strings read with
                                // ReadCharString, each replacing the previous field. Field 5 is
                                // the REPLACEMENT name.
                                offset = ReadCharString(_buffer, offset, _fieldBuffer);

                                if (fieldNum != 2) {
                                    offset = ReadCharString(_buffer, offset, _fieldBuffer);

                                    if (fieldNum != 3) {
                                        offset = ReadCharString(_buffer, offset, _fieldBuffer);

                                        if (fieldNum != 4)
                                            offset = ReadName(_buffer, offset, _fieldBuffer);
                                    }
                                }
                            }
                        }
                        break;
                    case TypeCERT:
                        // TYPE and KEYTAG are 2-byte numbers and ALGORITHM is one byte, five
                        // header bytes in all.
                        _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                        offset += 2;

                        if (fieldNum != 0) {
                            _fieldBuffer.ResetLength();
                            _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 2).ToString()));
                            offset += 2;

                            if (fieldNum != 1) {
                                _fieldBuffer.ResetLength();
                                _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.ReadNumber(_buffer, offset, 1).ToString()));
                                offset += 1;

                                if (fieldNum != 2) {
                                    _fieldBuffer.ResetLength();
                                    // The certificate is the rest of the record data, _dataLength
                                    // - 5 bytes from here; a data length of 100 yields 95 bytes.
                                    _fieldBuffer.AppendRange(_buffer, offset, offset + _dataLength - 5);
                                }
                            }
                        }
                        break;
                    // A6 starts with a 1-byte prefix length; the suffix holds the remaining 128
                    // minus prefix bits, padded to whole bytes.
                    case TypeA6:
                        int prefix = (int)StringUtil.ReadNumber(_buffer, offset, 1);

                        _fieldBuffer.ResetLength();
                        _fieldBuffer.AppendAll(StringUtil.ToBytes(prefix.ToString()));

                        if (fieldNum != 0) {
                            offset++;
                            // Example: prefix 64 gives (128 - 64 + 7) / 8 = 8 suffix bytes, prefix
                            // 0 gives 16, and prefix 128 gives 0, in which case the prefix name
                            // starts right after the prefix byte.
                            int suffixLen = (128 - prefix + 7) / 8;
                            _fieldBuffer.ResetLength();
                            // A null from FormatBytes becomes an empty field.
                            _fieldBuffer.AppendAll(StringUtil.ToBytes(StringUtil.FormatBytes(_buffer, offset, suffixLen) ?? ""));

                            if (fieldNum != 1)
                                ReadName(_buffer, offset + suffixLen, _fieldBuffer);
                        }
                        break;
                    default: {
                        // Reached by NULL, which has a table entry but no decoder, and by any type
                        // outside the table.
                        string tResponse = "Unknown record type (can't parse fields).";
                        throw new PdfException(223, tResponse);
                    }

                }// switch type

            }

            return _fieldBuffer.ToByteArray();

        }// GetFieldBytes

        public string GetFieldText() { // returns the current field as a string
            // Takes the currently selected field. Only CERT field 3, the certificate, passes
            // through StringUtil.Encode(8, ...) before conversion; every other field goes to
            // ToLatin1Text directly.
            byte[] rawField = GetFieldBytes(_fieldIndex);

            if (_type != TypeCERT)
                return StringUtil.ToLatin1Text(rawField);

            // 
            // For a CERT record with field index 3, the beginning 8 bytes are skipped
            // 
            if (_fieldIndex == 3)
                return StringUtil.ToLatin1Text(StringUtil.Encode(8, rawField));

            return StringUtil.ToLatin1Text(rawField);
        }

        static void ThrowInvalidFieldIndex() {
            string tResponse = "Invalid field index for record type.";
            throw new PdfException(221, tResponse);
        }

        private static int ReadName(byte[] buffer, int offset, ByteBuffer d) {
            // Empties d so the name replaces any earlier field, then returns the offset just after
            // the name as it is stored at offset.
            d.ResetLength();
            return ReadLabels(buffer, offset, d, true);
        }

        private static int ReadCharString(byte[] buffer, int offset, ByteBuffer d) {
            d.ResetLength();
            // Copies a length-prefixed character string and returns the offset after it, e.g. 03 a
            // b c at 10 returns 14.
            d.AppendAll(StringUtil.CopyRange(buffer, offset + 1, buffer[offset] & 0xFF));
            return offset + (buffer[offset] & 0xFF) + 1;
        }

        private static int ReadNameWithOption(byte[] buffer, int offset, ByteBuffer d, bool followPointers) {
            // Same as ReadName, except that the caller can stop after one label.
            d.ResetLength();
            return ReadLabels(buffer, offset, d, followPointers);
        }

        private static int AppendName(byte[] buffer, int offset, ByteBuffer d) {
            // Adds the name to what d already holds, joined by a dot, without emptying it.
            return ReadLabels(buffer, offset, d, true);
        }

        private static int ReadLabels(byte[] buffer, int offset, ByteBuffer d, bool followPointers) {
            int result = -1;      // offset after the name at its original position, once a pointer was met
            int limit = offset;   // compression pointers must refer to data before this position

            while (true) {
                // A position outside the buffer ends the name instead of throwing, returning the
                // end of the buffer if no pointer was met.
                if (offset >= buffer.Length || offset < 0)
                    return (result >= 0 ? result : buffer.Length);

                if (buffer[offset] == 0)
                    return (result >= 0 ? result : offset + 1);

                if ((buffer[offset] & 0xC0) != 0) {
                    if (offset + 1 >= buffer.Length)
                        return (result >= 0 ? result : buffer.Length);

                    // The low 6 bits of the first byte and the whole second byte form a 14-bit
                    // position, e.g. C0 0C points at 12.
                    int position = 256 * (buffer[offset] & 0x3F) + buffer[offset + 1];
                    if (result < 0)
                        result = offset + 2;

                    if (position >= limit)
                        return result;

                    limit = position;
                    offset = position;
                    continue;
                }

                // A dot is added whenever d already has content, which is how AppendName joins
                // onto an existing value.
                if (d.Size() > 0)
                    d.AppendByte((byte)('.'));

                d.AppendRange(buffer, offset + 1, offset + 1 + buffer[offset]);
                int next = offset + 1 + buffer[offset];
                // With followPointers false only one label is copied, although a pointer met
                // before that label is still followed.
                if (!followPointers)
                    return (result >= 0 ? result : next);

                offset = next;
            }
        }

        public override object Clone() {
            // MemberwiseClone copies field references, so the clone shares _buffer, _fieldList and
            // the _fieldBuffer cache with this record. Selecting a different field on one empties
            // the cache of both.
            return MemberwiseClone();
        }
    }
}
