/*
 * Represents one DNS resource record in one of three forms (bytes of a received packet with an
 * offset and length, a configured name, type and class with a space-separated value string, or a
 * prepared list of values) and turns a chosen field into bytes. A static table indexed by type
 * number supplies each type's mnemonic and ordered field names. A field index, set through
 * SetFieldIndex or GetFieldByName, selects which field FormatField produces. FormatField decodes
 * packet data per type by walking past earlier fields to reach the requested one, and caches the
 * result in _outBuffer until the selected field changes. Domain names are read through
 * ParseDomainName, which follows compression pointers only backwards.
 */
using System;
using System.Collections;
using System.Text;

namespace PdfSigning2
{
	internal class DnsRecord : CloneableBase {

		public const int TypeA = 1;//TYPE_A = 1;
		public const int TypeNs = 2;//TYPE_NS = 2;
		public const int TypeMd = 3;//TYPE_MD = 3;
		public const int TypeMf = 4;//TYPE_MF = 4;
		public const int TypeCname = 5;//TYPE_CNAME = 5;
		public const int TypeSoa = 6;//TYPE_SOA = 6;
		public const int TypeMb = 7;//TYPE_MB = 7;
		public const int TypeMg = 8;//TYPE_MG = 8;
		public const int TypeMr = 9;//TYPE_MR = 9;
		public const int TypeNull = 10;//TYPE_NULL = 10;
		public const int TypeWks = 11;//TYPE_WKS = 11;
		public const int TypePtr = 12;//TYPE_PTR = 12;
		public const int TypeHinfo = 13;//TYPE_HINFO = 13;
		public const int TypeMinfo = 14;//TYPE_MINFO = 14;
		public const int TypeMx = 15;//TYPE_MX = 15;
		public const int TypeTxt = 16;//TYPE_TXT = 16;
		public const int TypeRp = 17;//TYPE_RP = 17;
		public const int TypeAfsdb = 18;//TYPE_AFSDB = 18;
		public const int TypeX25 = 19;//TYPE_X25 = 19;
		public const int TypeIsdn = 20;//TYPE_ISDN = 20;
		public const int TypeRt = 21;//TYPE_RT = 21;

		public const int TypeAaaa = 28;//TYPE_AAAA = 28;
		public const int TypeSrv = 33;//TYPE_SRV = 33;
		public const int TypeNaptr = 35;//TYPE_NAPTR = 35;
		public const int TypeCert = 37;//TYPE_CERT = 37;
		public const int TypeA6 = 38;//TYPE_A6 = 38;
		public const int TypeDname = 39;//TYPE_DNAME = 39;

		public const int LowerHexD = 100;

		public const int ReservedLimit = 252;//TYPE_WILDCARD = 252;
		/// <summary>
		/// Size of _typeTable, so valid table indices are 0 to 255; ParseDomainName also uses it as
		/// the multiplier for the high byte of a compression pointer.
		/// </summary>
		public const int RecordTypeCount = 256;

		//real database of types
		private static RecordTypeInfo[] _typeTable;

		/// <summary>
		/// Holds the whole packet, not just this record, so _offset marks where the record data
		/// starts; a non-null _buffer is what makes every getter use the packet fields rather than
		/// the config fields.
		/// </summary>
		private byte[] _buffer;

		private int _offset;

		private int _recordClass;
		private int _recordType;

		/// <summary>
		/// Number of bytes of record data after _offset; the WKS bitmap loop and the CERT
		/// certificate length are bounded by it.
		/// </summary>
		private int _dataLength;

		/// <summary>
		/// Filled by the string-value constructor and by the list constructor, and read by the
		/// getters whenever _buffer is null.
		/// </summary>
		private string _configName;
		private int _configType;
		private int _configClass;
		private string _configValue;

		//static initializer
		static DnsRecord(){

			//build database of standard record types
			_typeTable = new RecordTypeInfo[RecordTypeCount];

			//start clean
			for (int i = 0 ; i < RecordTypeCount ; i++)
			{
				_typeTable[i] = null;
			}

			//connect in some defaults
			_typeTable[1] = new RecordTypeInfo ("A",new string[] {"ADDRESS"});
			// The order of each entry's FieldNames sets the field index FormatField expects, so
			// for SOA index 0 is MNAME and index 6 is MINIMUM; reordering names here changes which
			// bytes a given index decodes.
			_typeTable[2] = new RecordTypeInfo ("NS",new string[] {"DNAME"});
			_typeTable[3] = new RecordTypeInfo ("MD",new string[] {"MADNAME"});
			_typeTable[4] = new RecordTypeInfo ("MF",new string[] {"MADNAME"});
			_typeTable[5] = new RecordTypeInfo ("CNAME",new string[] {"CNAME"});
			_typeTable[6] = new RecordTypeInfo ("SOA",new string[] {"MNAME","RNAME","SERIAL","REFRESH","RETRY","EXPIRE","MINIMUM"});
			_typeTable[7] = new RecordTypeInfo ("MB",new string[] {"MADNAME"});
			_typeTable[8] = new RecordTypeInfo ("MG",new string[] {"MGMNAME"});
			_typeTable[9] = new RecordTypeInfo ("MR",new string[] {"NEWNAME"});
			_typeTable[TypeNull] = new RecordTypeInfo ("NULL",new string[0]);
			_typeTable[TypeWks] = new RecordTypeInfo ("WKS",new string[] {"ADDRESS","PROTOCOL","SERVICEMAP"});
			_typeTable[TypePtr] = new RecordTypeInfo ("PTR",new string[] {"PTRDNAME"});
			_typeTable[TypeHinfo] = new RecordTypeInfo ("HINFO",new string[] {"CPU","OS"});
			_typeTable[TypeMinfo] = new RecordTypeInfo ("MINFO",new string[] {"RMAILBX","EMAILBX"});
			_typeTable[TypeMx] = new RecordTypeInfo ("MX",new string[] {"PREFERENCE","EXCHANGE"});
			_typeTable[TypeTxt] = new RecordTypeInfo ("TXT",new string[] {"TXT"});
			_typeTable[TypeRp] = new RecordTypeInfo ("RP",new string[] {"MBOXDNAME","TXTDNAME"});
			_typeTable[TypeAfsdb] = new RecordTypeInfo ("AFSDB",new string[] {"SUBTYPE","HOSTNAME"});
			_typeTable[TypeX25] = new RecordTypeInfo ("X25",new string[] {"PSDNADDRESS"});
			_typeTable[TypeIsdn] = new RecordTypeInfo ("ISDN",new string[] {"ISDNADDRESS"});
			_typeTable[TypeRt] = new RecordTypeInfo ("RT",new string[] {"PREFERENCE","INTERMEDIATE"});
			_typeTable[TypeAaaa] = new RecordTypeInfo ("AAAA",new string[] {"ADDRESS"});
			_typeTable[TypeSrv] = new RecordTypeInfo ("SRV",new string[] {"PRIORITY","WEIGHT","PORT","TARGET"});
			_typeTable[TypeNaptr] = new RecordTypeInfo ("NAPTR",new string[] {"ORDER","PRIORITY","FLAGS","SERVICES","REGEXP","REPLACEMENT"});
			_typeTable[TypeCert] = new RecordTypeInfo ("CERT",new string[] {"TYPE","KEYTAG","ALGORITHM","CERTIFICATE"});
			_typeTable[TypeA6] = new RecordTypeInfo ("A6",new string[] {"PREFIX_LEN","ADDRESS_SUFFIX","PREFIX_NAME"});
			_typeTable[TypeDname] = new RecordTypeInfo ("DNAME",new string[] {"DNAME"});
		} //end static constructor

		/// <summary>
		/// -1 means no field is selected; GetCurrentField then passes -1 to FormatField, which in
		/// the config path takes the last space-separated part.
		/// </summary>
		private int _currentField = -1;
		private string _packetName = "";
		private ArrayList _values = new ArrayList();
		/// <summary>
		/// Caches the bytes of the currently selected field; FormatField and GetListField return it
		/// unchanged while it is non-empty, and SetFieldIndex empties it when the index changes.
		/// </summary>
		private ByteBuffer2 _outBuffer = new ByteBuffer2();

		public DnsRecord() {

		} //end constructor

		/// <summary>
		/// Packet form: buffer is the full message and offset the start of this record's data;
		/// recordClass is what GetTtl returns in this form.
		/// </summary>
		public DnsRecord(byte[] buffer, int offset, int dataLength, string name, int recordClass, int recordType) {
			_buffer = buffer;
			_offset = offset;
			_packetName = name;
			_recordClass = recordClass;
			_recordType = recordType;
			_dataLength = dataLength;
		} //end constructor

		/// <summary>
		/// Config form: value holds the fields separated by spaces, and GetTtl returns recordClass.
		/// </summary>
		public DnsRecord(string name, int type, int recordClass, string value) {
			_configName = name;
			_configType = type;
			_configClass = recordClass;
			_configValue = value;
		} //end constructor

		/// <summary>
		/// List form: _buffer stays null, so the getters read the config fields set here, and
		/// FormatField routes every index to GetListField because values is non-empty; valueBegin
		/// is stored in _dataLength.
		/// </summary>
		public DnsRecord(ArrayList values, int valueBegin, string name, int recordClass, int recordType) {
			_values = values;
			_packetName = name;
			_recordClass = recordClass;
			_recordType = recordType;
			_dataLength = valueBegin;
			_configName = name;
			_configType = recordType;
			_configClass = recordClass;
		} //end constructor

		public byte[] GetData() {
			if (_buffer != null) {
				return _buffer;
			}
			// In packet form the whole packet buffer is returned above, not only this record's
			// data.
			return StringHelper.GetBytes (_configValue);//String encoded into ASCII
		} //end method

		public string GetName() {
			if (_buffer != null) {
				return _packetName;
			}
			return _configName;
		} //end method

		/// <summary>
		/// True only for type numbers 1 to 255 that have a table entry, such as 28 for AAAA; type
		/// 40 or 300 gives false.
		/// </summary>
		private bool HasDefinition() {
			return GetRecordType () > 0 && GetRecordType () < RecordTypeCount && _typeTable[GetRecordType ()] != null;
		} //end method HasDefinition

		/// <summary>
		/// Returns 0 for unknown types, which makes SetFieldIndex reject every index for them.
		/// </summary>
		public int GetFieldCount() {
			if (! HasDefinition ()) {
				return 0;
			}
			return _typeTable[GetRecordType ()].FieldCount;
		} //end method GetFieldCount

		public int GetFieldIndex() {
			return _currentField;
		} //end method GetFieldIndex

		public void SetFieldIndex(int index) {
			// The upper bound comes from the type table, so for MX, which has two fields, only 0
			// and 1 pass.
			if ((index < 0 || index >= GetFieldCount ())) {
				throw new EngineException (221, "Field index out of range.");
			}
			// Clearing only on change keeps the cached bytes when the same index is set again, and
			// forces FormatField to decode afresh for a new index.
			if (_currentField != index) {
				_currentField = index;
				_outBuffer.Clear ();
			}
		} //end method SetFieldIndex

		public string GetFieldName() {
			if (! HasDefinition ()) {
				return "";
			}
			return _typeTable[GetRecordType ()].FieldNames[_currentField];
		} //end method GetFieldName

		public int GetTtl() {
			if (_buffer != null) {
				return _recordClass;
			}
			return _configClass;
		} //end method

		public int GetRecordType() {
			if (_buffer != null) {
				return _recordType;
			}
			return _configType;
		} //end method

		public string GetTypeName() {
			if (! HasDefinition ()) {
				return "";
			}
			return _typeTable[GetRecordType ()].Name;
		} //end method

		public byte[] GetCurrentField() {
			return FormatField (_currentField);
		} //end method GetCurrentField

		/// <summary>
		/// Matches the name case-insensitively against the type's field names, so "exchange"
		/// selects MX field 1; going through SetFieldIndex first empties a cache left by another
		/// field before FormatField decodes this one.
		/// </summary>
		public byte[] GetFieldByName(string fieldName) {

			string[] names = _typeTable[GetRecordType ()].FieldNames;
			for (int i = 0 ; i < names.Length ; i++)
			{
				if (StringHelper.EqualsIgnoreCase (fieldName , names[i]))
				{
					SetFieldIndex (i);
					return FormatField (i);
				}
			}
			throw new EngineException (221, "No such field exists for this record type.");
		}//end method GetFieldByName

		/// <summary>
		/// Used when the record was built from a value list. WKS and SRV results are built in a
		/// fresh buffer and returned without touching _outBuffer, so they are recomputed on every
		/// call; index 0 must hold a string, later WKS entries a byte and later SRV entries an int,
		/// or the casts throw. Other types cache the value's ToString text.
		/// </summary>
		public byte[] GetListField(int index) {
			if (_outBuffer.GetLength () == 0)
			{
				ByteBuffer2 result = new ByteBuffer2();
				switch (_recordType) {
				case TypeWks: //WKS
					if (index == 0) {
						result.WriteString ((string)_values[index]);
					} else {
						result.WriteByte ((byte)_values[index]);
					}
					return result.ToArray ();
				case TypeSrv: //SRV
					if (index == 0) {
						result.WriteString ((string)_values[index]);
					} else {
						result.WriteInt ((int)_values[index]);
					}
					return result.ToArray ();
				}
				_outBuffer.WriteString (_values[index].ToString());
			}
			return _outBuffer.ToArray ();
		} //end method

		/// <summary>
		/// Writes one 16-bit AAAA block from data[offset] and data[offset+1] as up to four digits
		/// with leading zeros dropped, looking each 4-bit value up in the digits table; TypeMx,
		/// equal to 15, serves as the low-nibble mask.
		/// </summary>
		private void WriteHexBlock(ByteBuffer2 output, byte[] data, int offset) {
			byte[] digits = new byte[] {
				48,
				49,
				50,
				51,
				52,
				53,
				54,
				55,
				56,
				57,
				97,
				98,
				99,
				LowerHexD,
				101,
				102
			};

			// Each digit is written only if it or some higher digit is non-zero, and the last
			// digit always, so bytes 0x01,0x00 give three digits 1,0,0 and bytes 0x00,0x00 give
			// the single digit 0.
			if ((data[offset] & 240) != 0)
			{
				output.WriteInt (digits[data[offset] >> 4 & TypeMx]);
			}
			if ((data[offset] & 240) != 0 || (data[offset] & TypeMx) != 0)
			{
				output.WriteInt (digits[data[offset] & TypeMx]);
			}
			if ((data[offset] & 255) != 0 || (data[offset + 1] & 240) != 0)
			{
				output.WriteInt (digits[data[offset + 1] >> 4 & TypeMx]);
			}
			output.WriteInt (digits[data[offset + 1]& TypeMx]);
		}

		/// <summary>
		/// Produces the bytes of field index, decoding on the first call and caching in _outBuffer.
		/// The cache is not keyed by index, so a caller passing a new index directly must first
		/// empty it, which SetFieldIndex does.
		/// </summary>
		public byte[] FormatField(int index) {
			// A value list takes priority over both the packet and the config string.
			if (_values.Count > 0) {
				return GetListField (index);
			}
			if (_buffer == null) {
				if (_outBuffer.GetLength () == 0)
				{
					// For example, value "10 mail.example.com." with index 1 gives
					// "mail.example.com" after the trailing dots are trimmed.
					string[] parts = StringHelper.Split (_configValue, " ");
					//Split the string into space separated values
					string value = index >= 0 ?parts[index] : parts[parts.Length - 1]; //last one
					_outBuffer.AppendString (StringHelper.TrimEnd (value, new char[] {
						'.'
					}));
				} else
				//return the bytes
				{
					return _outBuffer.ToArray ();
				} // end if
			} else
			{
				//Reading from an incoming packet
				if (_outBuffer.GetLength () == 0)
				{
					// Fields are variable-length, so each case starts at the first field and reads
					// forward through the earlier ones, each read overwriting _outBuffer, until it
					// reaches index.
					int pos = _offset;
					//Read starting from the start of the data in the packet
					//according to 1035 section 3.2.3, types A, NS, MD, MF
					//CNAME, SOA, MB, MG, MR, NULL, WKS, PTR, HINFO, MINFO, MX
					//TXT
					switch (_recordType) {
					// Four bytes written as decimal numbers joined by byte 46.
					case TypeA: //A
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? ""));
						break;
					// Types whose single field is one domain name.
					case TypeNs: //NS
					case TypeMd: //MD
					case TypeMf: //MF
					case TypeCname: //CNAME
					case TypeMb: //MB
					case TypeMg: //MG
					case TypeMr: //MR
					case TypePtr: //PTR
					case TypeX25: //X25
					case TypeIsdn: //ISDN
					case TypeDname: //DNAME
						pos = ReadDomainName (_buffer, pos, _outBuffer);
						break;
					case TypeAaaa: //AAAA //RFC 1886
						byte[] colon = StringHelper.GetBytes (":");
						byte[] doubleColon = StringHelper.GetBytes ("::");
						int start = pos;

						int block;
						//we'll just search through and walk through the blocks for runs of 0
						//important cases are:
						//ipv4-as-ipv6 represent as ::ffff:X:X
						//"::" 0 in all blocks - represent as ::
						//"0:0:" 0 at beginning - represent as ::

						int bestStart = -1;
						// Finds the longest run of all-zero 16-bit blocks; a strictly greater
						// length is needed to replace the best, so the first of equal runs wins.
						int bestLength = 0;
						int runStart = -1;
						int runLength = 0;
						block = 0;
						//search for runs of 0
						for ( ; block < 8 ; block++) {
							if (_buffer [start + block * 2] == 0 && _buffer [start + block * 2 + 1] == 0) {
								//zero block
								//if run started
								if (runStart == -1)
								//start it
								{
									//start new run
									runStart = block;
									runLength = 1;
								} else //has started
								{
									//extend it
									runLength++;
								} // end if
							} else if (runStart != -1) {
								//no zero block and we have a run
								//if we don't have a run or is longer than existing longest run
								if (bestStart == -1 || runLength > bestLength)
								//note the run
								{
									bestStart = runStart;
									bestLength = runLength;
								} // end if
								//close the run
								runStart = -1;
							}
						} //end for iterating over blocks
						//close any open runs
						if (runStart != -1) {
							if (bestStart == -1 || runLength > bestLength) {
								//note the run
								bestStart = runStart;
								bestLength = runLength;
							} // end if
						} // end if
						//a length 1 run should not be recorded
						//per http://en.wikipedia.org/wiki/IPv6#Representation_of_addresses
						//can not be reliably determined whether 0:0:0:0:FDD0:B1F1:B9EF:EBAC or 0:0:0:0:FDD0:B1F1:B9EF:EBA
						//we only want to note runs of sine size
						if (bestStart != -1 && bestLength < 2) {
							// A single zero block is then written as a plain 0 rather than
							// collapsed.
							bestStart = -1;
						} // end if
						//special cases: v6 address is v4 mapped
						if (bestStart == 0) {
							// A run from block 0 of length 6, or of length 5 with block 5 (bytes
							// 10 and 11) both 255, writes the last four bytes, starting at offset
							// 12 (TypePtr), in decimal after a :: or ::ffff: prefix. && binds
							// tighter than ||, so the 255 test applies only to length 5, and the
							// break leaves the switch.
							if (bestLength == 6 || bestLength == 5 && _buffer [start + TypeNull] == 255 && _buffer [start + TypeNull + 1] == 255) {
								//write prefix based on count of run for v4 to v6 notation
								_outBuffer.WriteBytes (doubleColon);
								if (bestLength == 5)
								{
									_outBuffer.WriteBytes (StringHelper.GetBytes ("ffff:"));
								} // end if

								//add as v4 address with 3 dots
								_outBuffer.Append (StringHelper.GetBytes ((_buffer [start + TypePtr] & 255).ToString () ?? ""));
								_outBuffer.WriteByte (46);
								_outBuffer.Append (StringHelper.GetBytes ((_buffer [start + TypePtr + 1] & 255).ToString () ?? ""));
								_outBuffer.WriteByte (46);
								_outBuffer.Append (StringHelper.GetBytes ((_buffer [start + TypePtr + 2] & 255).ToString () ?? ""));
								_outBuffer.WriteByte (46);
								_outBuffer.Append (StringHelper.GetBytes ((_buffer [start + TypePtr + 3] & 255).ToString () ?? ""));

								break;
							} // end if
						} // end if
						//iterate over blocks
						block = 0;
						// Trace for 2001:db8:0:0:0:0:0:1: the best run is blocks 2 to 6; block 0
						// writes 2001, block 1 writes :db8, block 2 writes a colon and jumps to
						// block 7, which writes :1, giving 2001:db8::1. An all-zero address writes
						// two colons and stops at block 8.
						for ( ; block < 8 ; block++)
						{
							//if this is the start of a run
							if (block == bestStart)
							{
								//write prefix based on count of run
								_outBuffer.Append (colon);
								//skip the run
								block += bestLength;
								//add last prefix when the run reaches the last block
								if (block == 8)
								{
									_outBuffer.Append (colon);
									break;
								} // end if
							} // end if
							if (block != 0)
							{
								//write prefix for subsequent blocks
								_outBuffer.Append (colon);
							} // end if
							//write block
							WriteHexBlock (_outBuffer , _buffer , (start + block * 2));
						} //end for iterating over blocks
						break;
					// Two names, then five 4-byte numbers; index 2 gives SERIAL and index 6
					// MINIMUM, each number clearing the previous output.
					case TypeSoa: //SOA
						pos = ReadDomainName (_buffer, pos, _outBuffer);
						if (index != 0)
						{
							pos = ReadDomainName (_buffer, pos, _outBuffer);
							if (index != 1)
							{
								_outBuffer.Clear ();
								_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 4).ToString () ?? ""));
								pos += 4;
								if (index != 2)
								{
									_outBuffer.Clear ();
									_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 4).ToString () ?? ""));
									pos += 4;
									if (index != 3)
									{
										_outBuffer.Clear ();
										_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 4).ToString () ?? ""));
										pos += 4;
										if (index != 4)
										{
											_outBuffer.Clear ();
											_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 4).ToString () ?? ""));
											pos += 4;
											if (index != 5)
											{
												_outBuffer.Clear ();
												_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 4).ToString () ?? ""));
												pos += 4;
											}
										}
									}
								}
							}
						}
						break;
					case TypeTxt: //TXT
						//Should be a single CharacterString
						//4035bis-03 section 3.3.14 - takes all of it
						//we know it's a single DNS string since this is single record read
						_outBuffer.Clear();
						// The first byte is the string length, so a length of 5 takes the five
						// bytes after it.
						_outBuffer.Append(StringHelper.SubArray(_buffer, pos + 1, _buffer[pos] & 255));
						pos += _buffer[pos] + 1;
						break;
					// CPU and OS are consecutive length-prefixed strings; index 1 skips past the
					// first.
					case TypeHinfo: //HINFO
						_outBuffer.Clear();
						_outBuffer.Append (StringHelper.SubArray(_buffer, pos + 1, _buffer[pos] & 255));
						pos += (_buffer[pos] & 255) + 1;
						if (index != 0)
						{
							_outBuffer.Clear ();
							_outBuffer.Append (StringHelper.SubArray (_buffer, pos + 1, _buffer[pos] & 255));
							pos += (_buffer[pos] & 255) + 1;
						}
						break;
					case TypeMinfo: //MINFO
					case TypeRp: //RP
						pos = ReadDomainName (_buffer, pos, _outBuffer);
						if (index != 0)
						{
							pos = ReadDomainName (_buffer, pos, _outBuffer);
						}
						break;
					// A 2-byte number shown in decimal, followed by a domain name that
					// ReadDomainName writes over it for index 1.
					case TypeMx: //MX
					case TypeAfsdb: //AFSDB
					case TypeRt: //RT
						//Preference value only stored if preferencing is on
						_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
						pos += 2;
						if (index != 0)
						{
							pos = ReadDomainName (_buffer, pos, _outBuffer);
						}
						break;
					// Index 0 is the four address bytes, index 1 the protocol byte, index 2 the
					// service bitmap; each later index clears the earlier output.
					case TypeWks: //WKS
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? "")).WriteByte (46);
						_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? ""));
						byte mask;
						if (index != 0)
						{
							//protocol
							_outBuffer.Clear ();
							_outBuffer.Append (StringHelper.GetBytes ((_buffer [pos++] & 255).ToString () ?? ""));
							if (index != 1)
							{
								//service bitmap as space separated port numbers
								_outBuffer.Clear ();
								mask = 128;
								int port = 0;
								// Each set bit, most significant first, names a port equal to its
								// bit position counted from the bitmap start, so a first byte of
								// 0x60 yields "1 2". The loop stops at the record end or the
								// packet end.
								for ( ; pos < _buffer.Length && pos < _offset + _dataLength ; pos++) {
									for (int bit = 0 ; bit < 8 ; bit++) {
										if ((_buffer [pos] & mask >> bit) != 0) {
											if (_outBuffer.GetLength () > 0) {
												_outBuffer.WriteByte (32);
											}
											_outBuffer.Append (StringHelper.GetBytes (port.ToString () ?? ""));
										}
										port++;
									}
								}
							}
						}
						break;
					// Priority, weight and port are 2-byte numbers, and the target name follows
					// them.
					case TypeSrv: //SRV
						_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
						pos += 2;
						if (index != 0)
						{
							_outBuffer.Clear ();
							_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
							pos += 2;
							if (index != 1)
							{
								_outBuffer.Clear ();
								_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
								pos += 2;
								if (index != 2)
								{
									pos = ReadDomainName (_buffer, pos, _outBuffer);
								}
							}
						}
						break;
					// Two 2-byte numbers, three character strings, then the replacement name.
					case TypeNaptr: //NAPTR
						_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
						pos += 2;
						if (index != 0)
						{
							_outBuffer.Clear ();
							_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
							pos += 2;
							if (index != 1)
							{
								pos = ReadCharacterString (_buffer, pos, _outBuffer);
								if (index != 2)
								{
									pos = ReadCharacterString (_buffer, pos, _outBuffer);
									if (index != 3)
									{
										pos = ReadCharacterString (_buffer, pos, _outBuffer);
										if (index != 4)
										{
											pos = ReadDomainName (_buffer, pos, _outBuffer);
										}
									}
								}
							}
						}
						break;
					case TypeCert: //CERT
						//could process the type here
						_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
						pos += 2;
						if (index != 0)
						{
							_outBuffer.Clear ();
							//should do keytag lookup here
							_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 2).ToString () ?? ""));
							pos += 2;
							if (index != 1)
							{
								//should process algorithm results here
								_outBuffer.Clear ();
								_outBuffer.Append (StringHelper.GetBytes (StringHelper.ReadNumber (_buffer, pos, 1).ToString () ?? ""));
								pos++;
								if (index != 2)
								{
									_outBuffer.Clear ();
									// The certificate runs to the record end; the 5 subtracted
									// covers the 2+2+1 bytes of the three numeric fields before
									// it.
									_outBuffer.AppendRange (_buffer , pos , (pos + (_dataLength - 5)));
								}
							}
						}
						break;
					case TypeA6: //A6
						int prefixLength = StringHelper.ReadNumber (_buffer, pos, 1);
						_outBuffer.Clear ();
						_outBuffer.Append (StringHelper.GetBytes (prefixLength.ToString () ?? ""));
						if (index != 0)
						{
							pos++;
							// Suffix length in bytes is the unprefixed bit count rounded up:
							// prefix 64 gives (64+7)/8 = 8, prefix 0 gives 16, prefix 128 gives 0.
							int suffixLength = (128 - prefixLength + 7) / 8;
							_outBuffer.Clear ();
							_outBuffer.Append (StringHelper.GetBytes (StringHelper.FormatBytes (_buffer, pos, suffixLength) ?? ""));
							if (index != 1)
							{
								// The prefix name starts right after the suffix bytes.
								ReadDomainName (_buffer , pos + suffixLength , _outBuffer);
							}
						}
						break;
					default:
						{
							string message = "Unknown record type (can't parse fields).";
							throw new EngineException (223, message);
						}
					} //end switch
				} //end if
			} //end if
			return _outBuffer.ToArray ();
		} //end method

		public string GetFieldText() {
			byte[] data = FormatField (_currentField);
			if (_recordType == TypeCert && _currentField == 3)
				/* cert field */
				/* Need to convert bytes to base64 */ {
				return StringHelper.GetString (StringHelper.EncodeInFormat(8, data));
			}
			return StringHelper.GetString(data);
		} //end method GetFieldText

		/// <summary>
		/// Clears output first, so each name field replaces whatever earlier field was cached.
		/// </summary>
		private static int ReadDomainName(byte[] data , int pos , ByteBuffer2 output) {
			output.Clear ();
			return ParseDomainName (data , pos , output , true);
		}

		/// <summary>
		/// Copies one length-prefixed string and returns the position just after it.
		/// </summary>
		private static int ReadCharacterString(byte[] data , int pos , ByteBuffer2 output) {
			output.Clear ();
			output.Append (StringHelper.SubArray (data, pos + 1, data[pos] & 255));
			return pos + (data[pos] & 255) + 1;
		}

		/// <summary>
		/// Appends labels to output, separated by dots, and returns where the name ends in place:
		/// after the terminating zero byte, or after the first compression pointer if one was
		/// followed. Truncated or out-of-range input ends the walk and returns data.Length or the
		/// saved position rather than throwing.
		/// </summary>
		private static int ParseDomainName(byte[] data , int pos , ByteBuffer2 output , bool decompress) {
			//position after the first pointer, returned once a pointer has been followed
			int next = -1;
			//each pointer has to lead to an earlier position than the previous one
			int limit = data.Length;
			while (true)
			{
				if (pos >= data.Length || pos < 0)
				{
					return next != -1 ? next : data.Length;
				}
				if (data[pos] == 0)
				//end label
				{
					return next != -1 ? next : pos + 1;
				}
				// A byte with either of its top two bits set starts a two-byte pointer whose other
				// 14 bits give the target offset.
				if ((data[pos] & 192) != 0)
				//pointer
				{
					if (pos + 1 >= data.Length)
					{
						return next != -1 ? next : data.Length;
					}
					// For example, bytes 0xC0,0x0C give 256*0 + 12 = 12.
					int target = RecordTypeCount * (data[pos] & 63) + data[pos + 1];
					if (next == -1)
					{
						next = pos + 2;
					}
					// Each jump must go strictly below both the current position and the previous
					// target, so positions only decrease and a pointer loop cannot repeat forever.
					if (target >= pos || target >= limit)
					{
						return next;
					}
					limit = target;
					//follow the pointer, appending to any domain already there
					pos = target;
					continue;
				}
				int labelEnd = pos + 1 + data[pos];
				// A label whose length byte would run past the packet end stops the walk before
				// any partial label is copied.
				if (labelEnd > data.Length)
				{
					return next != -1 ? next : data.Length;
				}
				if (output.GetLength () > 0)
					//label to follow - add the dot
					{
					output.WriteByte (46);
				}
				output.AppendRange(data, pos + 1, labelEnd);
				// With decompress false only the first label is copied.
				if (! decompress)
				//if we're not decompressing
				{
					return next != -1 ? next : labelEnd;
				}
				pos = labelEnd;
			}
		} //end method ParseDomainName

		/// <summary>
		/// MemberwiseClone is shallow: the clone shares _buffer, _values and _outBuffer with the
		/// original, so formatting a field through either one changes the cache both see.
		/// </summary>
		public override object Clone() {
			return base.MemberwiseClone ();
		}

	}//end class
}//end namespace
