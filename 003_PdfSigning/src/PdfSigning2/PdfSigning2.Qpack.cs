/*
 * Implements QPACK header compression for HTTP/3: QpackCodec turns interlaced name/value lists
 * into an encoded field section plus encoder-stream instructions, and turns received field
 * sections and encoder instructions back into headers and decoder-stream instructions. QpackCodec
 * keeps a static QpackTable and two dynamic QpackTables, one mirroring what it told the peer and
 * one built from the peer's encoder stream. Its decode paths turn wire indexes into list positions
 * by subtracting each table's evicted count. ProcessEncoderInstructions must run on the peer's
 * instructions before DecodeFieldSection can resolve dynamic references that depend on them.
 * Cookie, HeaderField, StaticTable and HuffmanNode2 are small value and table types alongside the
 * codec.
 */
namespace PdfSigning2 {
using System;
using System.Text;
using App.CertificateStorage;

/// <summary>
/// Holds per-connection QPACK state, so one instance belongs to one Http3Connection and its tables
/// persist across calls for that connection's streams.
/// </summary>
internal class QpackCodec {
	/// <summary>
	/// Used only for log output in the code shown.
	/// </summary>
	private Http3Connection connection;

	/// <summary>
	/// Applies to every string literal written by the encoder paths, for both names and values.
	/// </summary>
	private bool useHuffman;
	/// <summary>
	/// Decoder limits come from SetTableLimits(true, ...); the capacity sets MaxEntries (capacity /
	/// 32) used when decoding the Required Insert Count and caps Set Dynamic Table Capacity
	/// instructions.
	/// </summary>
	private long decoderMaxTableCapacity;
	private long decoderBlockedStreams;
	private long encoderMaxTableCapacity;
	private long encoderBlockedStreams;
	/// <summary>
	/// The static table is filled at construction and never evicts; its list position equals its
	/// wire index.
	/// </summary>
	private QpackTable staticTable = new QpackTable(false);
	/// <summary>
	/// Tracks what this side's encoder has inserted, so encoder lookups reflect the peer decoder's
	/// view.
	/// </summary>
	private QpackTable encoderTable = new QpackTable(true);
	/// <summary>
	/// Built solely from the peer's encoder stream in ProcessEncoderInstructions and read by
	/// DecodeFieldSection.
	/// </summary>
	private QpackTable decoderTable = new QpackTable(true);

	/// <summary>
	/// These three codes are carried by EngineException so the connection layer can report the
	/// matching QPACK error.
	/// </summary>
	public const int DecompressionFailedCode = 512;

	public const int EncoderStreamErrorCode = 513;

	public const int DecoderStreamErrorCode = 514;

	public QpackCodec(Http3Connection owner)
	{
		connection = owner;
	}

	/**
	* Encodes header fields into encoded field lines and encoder instructions.
	*
	* @param headers List of interlaced header field names and values
	* @param encoderInstructionsOut Output buffer for encoder instructions
	* @param fieldSectionOut Output buffer for the encoded field section
	*/
	public void EncodeHeaders(ObjectList headers, PacketBuffer encoderInstructionsOut, PacketBuffer fieldSectionOut)
	{
		// Field lines are buffered apart from the prefix because the prefix depends on
		// largestReference, known only after every header has been processed.
		PacketBuffer encoderInstructions = new PacketBuffer();
		PacketBuffer fieldLines = new PacketBuffer();
		PacketBuffer sectionPrefix = new PacketBuffer();

		//The current insert count of the encoder's dynamic table is used as the Base
		long baseIndex = encoderTable.GetInsertCount();
		//largest index in the table that has been referenced
		long largestReference = 0;

		// Expects an even count: each name sits at an even index and its value at the next one.
		for(int i = 0; i < headers.Count; i+=2)
		{
			// Names are lowercased with the invariant culture so table lookups do not depend on
			// the current locale; values are kept as given.
			string name = ((string)headers[i]).ToLower(System.Globalization.CultureInfo.InvariantCulture);
			string value = (string)headers[i+1];

			int staticIndex = -1;
			int staticNameIndex = -1;
			int dynamicIndex = -1;
			int dynamicNameIndex = -1;

			//1. if exact match in static/dynamic table: Indexed Field Line
			staticIndex = staticTable.FindExactEntry(name, value);
			// An exact static match ends the search for this header and adds no dynamic reference,
			// so largestReference is untouched.
			if(staticIndex >= 0)
			{
				WriteIndexedFieldLine(fieldLines, true, staticIndex, -1);
			}
			else
			{
				// Only when no exact dynamic entry exists does the code look up names and consider
				// inserting.
				dynamicIndex = encoderTable.FindExactEntry(name, value);
				//Dynamic indexing
				if(dynamicIndex < 0)
				{
					//field name in static table
					staticNameIndex = staticTable.FindNameEntry(name);

					//if not in static table, check dyn table
					if(staticNameIndex < 0)
					{
						// The dynamic name lookup runs only when the static table lacks the name,
						// so at most one of the two name indexes is non-negative below.
						dynamicNameIndex = encoderTable.FindNameEntry(name);
					}

					// The insert instruction is written before InsertEntry changes encoderTable,
					// so the name index it carries refers to the table as it was before this
					// insertion.
					if(ShouldIndex(name, value) && encoderTable.CanInsertEntry(name, value))
					{
						WriteInsertInstruction(encoderInstructions, staticNameIndex, dynamicNameIndex, name, value, useHuffman);
						dynamicIndex = encoderTable.InsertEntry(name, value);
					}
				}
			
				//2. if field name in static table: Literal Field Line With Name Reference
				//3. if field name is in dynamic table: Literal Field Line With Name Reference
				if(dynamicIndex < 0)
				{
					// A dynamic name reference is chosen over a static one only in the sense that
					// both cannot be set at once; see the lookup above.
					if(dynamicNameIndex >= 0)
					{
						// The value is always sent as a literal here; only the name is taken from
						// the table.
						WriteLiteralWithNameReference(fieldLines, false, dynamicNameIndex, baseIndex, value, useHuffman);
						if(dynamicNameIndex > largestReference)
							largestReference = dynamicNameIndex;
					}
					else if(staticNameIndex >= 0)
					{
						WriteLiteralWithNameReference(fieldLines, true, staticNameIndex, -1, value, useHuffman);
					}
				//4. otherwise: Literal Field Line With Literal Name.
					else
					{
						WriteLiteralWithLiteralName(fieldLines, name, value, useHuffman);
					}
				}
				else
				{
					// largestReference keeps the highest dynamic index used so the section prefix
					// can tell the decoder how many inserts it needs.
					if(dynamicIndex > largestReference)
						largestReference = dynamicIndex;

					// Passing baseIndex lets WriteIndexedFieldLine pick the post-base form for
					// entries at or after Base.
					WriteIndexedFieldLine(fieldLines, false, dynamicIndex, baseIndex);
				}
				
			}
		}
		
		//No dynamic table references: Required Insert Count and Delta Base are 0
		if(largestReference == 0)
		{
			// Two single zero bytes: Required Insert Count 0 with an 8-bit prefix, then Delta Base
			// 0 with sign bit 0 and a 7-bit prefix.
			EncodeInteger(sectionPrefix, 0, 0, 8);
			EncodeInteger(sectionPrefix, 0, 0, 7);
		}
		else
		{			
			long encodedInsertCount = (largestReference/ (2 * (encoderMaxTableCapacity/32) )) + 1;
			// The encoded count uses the whole first byte as its prefix, so no flag bits are ORed
			// in.
			EncodeInteger(sectionPrefix, 0, encodedInsertCount, 8);

			//0xxxxxxx: Delta Base = value, Sign = 0
			if(baseIndex >= largestReference)
			{
				// Example: Base 5 and largestReference 3 give Delta Base 2 with S = 0, one byte
				// 0x02.
				EncodeInteger(sectionPrefix, 0, baseIndex - largestReference, 7);
			}
			//1xxxxxxx: Delta Base = value, Sign = 1
			else
			{
				// Example: Base 3 and largestReference 5 give 0x80 | (5 - 3 - 1) = 0x81, S = 1.
				EncodeInteger(sectionPrefix, 0x80, largestReference - baseIndex - 1, 7);
			}
		}
		// Results are appended to the callers' buffers, so anything already in them is kept; the
		// prefix must precede the field lines in the section.
		encoderInstructionsOut.WriteBytes(encoderInstructions.ToArray());
		fieldSectionOut.WriteBytes(sectionPrefix.ToArray());
		fieldSectionOut.WriteBytes(fieldLines.ToArray());
	}

	/**
	* Decodes an encoded field section into complete headers. The decoder also outputs
	* instructions for the encoder in some situations.
	*/
	public void DecodeFieldSection(byte[] fieldSection, ObjectList destination, long streamId, PacketBuffer decoderInstructions)
	{
		// The buffer's read position advances as each integer and string is consumed, and the loop
		// below runs until nothing remains.
		PacketBuffer input = new PacketBuffer(fieldSection);

		long requiredInsertCount = 0;
		long baseIndex = 0;
		// The section prefix is an 8-bit-prefix integer for the encoded insert count, followed by
		// a sign bit and a 7-bit-prefix Delta Base.
		long encodedInsertCount = DecodeInteger(input, 8);
		// The sign bit is peeked before DecodeInteger consumes that byte, since DecodeInteger
		// masks it away with the 7-bit prefix.
		byte signBit = (byte)((input.GetByte(input.GetPosition()) & (0x80))>>7);
		long deltaBase = DecodeInteger(input, 7);
		// Example: a capacity of 4096 gives maxEntries 128 and fullRange 256; a capacity below 32
		// gives 0 for both.
		long maxEntries = decoderMaxTableCapacity/32;
		long fullRange = 2 * maxEntries;

		if(encodedInsertCount == 0)
		{
			requiredInsertCount = 0;
		}
		else{
			// With fullRange 0 any non-zero encoded count throws here, so the divisions below
			// never see a zero divisor.
			if(encodedInsertCount > fullRange)
			{
				throw new EngineException(DecompressionFailedCode, "Failed to parse RequiredInsertCount");
			}

			long maxValue = decoderTable.GetInsertCount() + maxEntries;
			// Example with fullRange 256: insert count 300 gives maxValue 428; 428 / 256 * 256 =
			// 256, plus encoded 45 minus 1 gives 300, within maxValue.
			requiredInsertCount = (((maxValue) / (fullRange) ) * (fullRange)) + encodedInsertCount - 1;

			if(requiredInsertCount > maxValue)
			{
				// A value above maxValue is wrapped back by one fullRange, but only if that cannot
				// go to zero or below; otherwise the prefix is rejected.
				if(requiredInsertCount <= fullRange) 
					throw new EngineException(DecompressionFailedCode, "Failed to parse RequiredInsertCount");
				requiredInsertCount -= fullRange;
			}
			// A non-zero encoded count that still resolves to zero cannot name any insert, so it
			// is rejected.
			if(requiredInsertCount == 0)
				throw new EngineException(DecompressionFailedCode , "Failed to parse RequiredInsertCount");
		}

		//If the S bit is 0, the Base is the sum of the Required Insert Count and Delta Base
		if(signBit == 0)
			baseIndex = requiredInsertCount + deltaBase;
		//If the S bit is 1, the Base is the Required Insert Count minus Delta Base minus one
		else
			baseIndex = requiredInsertCount - deltaBase - 1;

		// Records whether any field line touched the dynamic table.
		bool dynamicReference = false;

        //Decode Header fields
        while(input.GetRemainingLength() > 0)
        {
		string name = "";
		string value = "";
		// The first byte is peeked without advancing, because the index or string decoder that
		// follows reads the same byte for its prefix bits.
		byte first = input.GetByte(input.GetPosition());

		//Indexed Field Line: 1Txxxxxx - "T" means static index
		if((first & 0x80) == 0x80)
		{
			bool isStatic = (first & 0x40) == 0x40;
			long index = DecodeInteger(input, 6);
			// Converts the relative index to an absolute one and then to a list position. Example:
			// Base 5, relative 0, 2 evicted gives absolute 4 and list position 2.
			if(!isStatic) index = baseIndex - 1 - index - decoderTable.evictedCount;

			// GetTableEntry throws DecompressionFailedCode for a position outside the table,
			// including entries already evicted.
			HeaderField field = GetTableEntry(isStatic ? staticTable : decoderTable, index, DecompressionFailedCode);

			name = field.GetName();
			value = field.GetValue();

			if(!isStatic) dynamicReference = true;
		}

		//Indexed Field Line with Post-Base Index: 0001xxxx
		else if((first & 0xF0) == 0x10)
		{
			// Post-base index 0 is the entry at Base. Example: Base 5, post-base 1, 2 evicted
			// gives list position 4.
			long postBaseIndex = baseIndex + DecodeInteger(input, 4) - decoderTable.evictedCount;

			HeaderField field = GetTableEntry(decoderTable, postBaseIndex, DecompressionFailedCode);

			name = field.GetName();
			value = field.GetValue();

			dynamicReference = true;
		}
		//Literal Field Line with Name Reference: 01NTxxxx
		else if((first & 0xC0) == 0x40)
		{
            		// Here T is bit 0x10; bit 0x20 sits above the 4-bit index prefix and is not
            		// read.
            		bool isStatic = (first & 0x10) == 0x10;
			long nameIndex = DecodeInteger(input, 4);

			name = GetTableEntry(isStatic ? staticTable : decoderTable, nameIndex, DecompressionFailedCode).GetName();
			// The value follows the name reference as a string literal whose Huffman flag is bit
			// 0x80 and whose length uses a 7-bit prefix.
			value = DecodeStringLiteral(input,7);

			if(!isStatic) dynamicReference = true;
		}
		//Literal Field Line with Post-Base Name Reference: 0000Nxxx
		else if((first & 0xF0) == 0x0)
		{
			// A 3-bit prefix leaves bit 0x08 outside the index, so it does not change which entry
			// is read.
			long postBaseIndex = baseIndex + DecodeInteger(input, 3) - decoderTable.evictedCount;

			name = GetTableEntry(decoderTable, postBaseIndex, DecompressionFailedCode).GetName();
			value = DecodeStringLiteral(input,7);
			dynamicReference = true;
		}
		//Literal Field Line With Literal Name: 001NHxxx
		else if((first & 0xE0) == 0x20)
		{
			// With a 3-bit length prefix, the name's Huffman flag is bit 0x08.
			name = DecodeStringLiteral(input,3);
			value = DecodeStringLiteral(input,7);
		}
		else
		{
			throw new EngineException(DecoderStreamErrorCode, "Invalid field line representation: " + first.ToString());
		}

		// Output uses the same interlaced name/value layout that EncodeHeaders takes.
		destination.Add((object)name);
		destination.Add((object)value);
		}

		//Send header acknowledgement
		if(dynamicReference || requiredInsertCount > 0)
		{
			// An acknowledgement is written only when the prefix required inserts; a section that
			// used only static or literal forms sends none.
			if(requiredInsertCount > 0)
			{
				//Section Acknowledgement: 1xxxxxxx with the stream ID of the associated request
				EncodeInteger(decoderInstructions, 0x80, streamId, 7);
				connection.Log(3, "[Decoder Instruction]: Section Acknowledgement", "Info");
			}
		}
	}

	/// <summary>
	/// isDecoder picks which side's limits to store; the two pairs are independent.
	/// </summary>
	public void SetTableLimits(bool isDecoder, long maxTableCapacity, long blockedStreams)
	{
		if(isDecoder)
		{
			decoderMaxTableCapacity = maxTableCapacity;
			decoderBlockedStreams = blockedStreams;
		}
		else
		{
			encoderMaxTableCapacity = maxTableCapacity;
			encoderBlockedStreams = blockedStreams;
		}
	}

	/// <summary>
	/// Applies every instruction in received to decoderTable, then replaces decoderInstructions
	/// with at most one Insert Count Increment covering all inserts made in this call.
	/// </summary>
	public void ProcessEncoderInstructions(VarIntBuffer received, PacketBuffer decoderInstructions)
	{

		//Creates Instructions to the remote encoder based on the
		//received encoder instructions
		long previousInsertCount = decoderTable.GetInsertCount();

		//Process the Instructions
		while(received.GetRemainingLength() > 0)
		{
			// Peeked, not read: the branch's DecodeInteger or DecodeStringLiteral reads this byte
			// for its prefix.
			byte instruction = received.GetByte(received.GetPosition());


			//Set Dynamic Table Capacity: 001xxxxx
			if((instruction & 0xE0) == 0x20)
			{
				long capacity = DecodeInteger(received, 5);

				//A capacity above the decoder's maximum table capacity is an encoder stream error
				if(capacity > decoderMaxTableCapacity && decoderMaxTableCapacity > 0)
					throw new EngineException(EncoderStreamErrorCode, "Dynamic Table Capacity(" + capacity.ToString() + ") exceeds the Max Table Capacity(" + decoderMaxTableCapacity.ToString() + ")");
				connection.Log(3, "[Encoder Instruction]: Set Dynamic Table Capacity: " + decoderTable.GetCapacity() + " -> " + capacity, "Info");
				// Only records the new capacity; entries over it are evicted on the next
				// InsertEntry.
				decoderTable.SetCapacity(capacity);
			}
		
			//Insert With Name Reference
			else if((instruction & 0x80) == 0x80)
			{
				// The 1Txxxxxx check follows the 001 check, and an instruction with the top bit
				// set always lands here.
				bool isStatic = (instruction & 0x40) == 0x40;
				long index = DecodeInteger(received,6);

				string name;
				string value = "";

				if(isStatic)
				{
					// The static index addresses the static table directly; errors in either
					// lookup are reported as encoder stream errors.
					name = GetTableEntry(staticTable, index, EncoderStreamErrorCode).GetName();
					value = DecodeStringLiteral(received, 7);
				}
				else
				{
					name = GetTableEntry(decoderTable, index, EncoderStreamErrorCode).GetName();
					value = DecodeStringLiteral(received, 7);
				}

				// Inserting may evict the oldest entries, which raises decoderTable.evictedCount
				// and shifts later list positions.
				decoderTable.InsertEntry(name, value);
				connection.Log(3, "[Encoder Instruction]: Insert With Name Reference: " + name + ":" + value, "Info");
			}

			//Insert With Literal Name
			else if((instruction & 0xC0) == 0x40)
			{
				// The 5-bit length prefix puts the name's Huffman flag at 0x20, under the 0x40
				// instruction bit.
				string name = DecodeStringLiteral(received, 5);
				string value = DecodeStringLiteral(received, 7);

				decoderTable.InsertEntry(name, value);
				connection.Log(3, "[Encoder Instruction]: Insert With Literal Name: " + name + ":" + value, "Info");
			}
			//Duplicate
			else if((instruction & 0xE0) == 0x0)
			{
				// Duplicate copies an existing entry to the newest position, re-adding its size to
				// the table.
				long index = DecodeInteger(received,5);

				HeaderField field = GetTableEntry(decoderTable, index, EncoderStreamErrorCode);

				decoderTable.InsertEntry(field.GetName(), field.GetValue());
				connection.Log(3, "[Encoder Instruction]: Duplicate: "+field.GetName()+":"+field.GetValue(), "Info");
			}
			else
			{
				throw new EngineException(EncoderStreamErrorCode, "Unknown Encoder instruction: " + instruction);
			}
		}

		// Drops the consumed bytes and rewinds, so the buffer starts at the first unread byte on
		// the next call.
		received.RemoveRange(0, received.GetPosition());
		received.ResetPosition();
		
		//compute insert count increments
		decoderInstructions.Clear();

		// Counting from the snapshot taken at the start means one increment covers every insert,
		// Duplicate included, made in this call.
		if(decoderTable.GetInsertCount() > previousInsertCount)
		{
			// Example: insert count 10 before and 13 after gives increment 3, written as the
			// single byte 0x03.
			long increment = decoderTable.GetInsertCount() - previousInsertCount;
			//Insert Count Increment: 00xxxxxx
			EncodeInteger(decoderInstructions, 0, increment, 6);
			connection.Log(3, "[Decoder Instruction]: Insert Count Increment: "+increment, "Info");
		}

	}

	public void ProcessDecoderStream(VarIntBuffer decoderStream)
	{
	}

	private bool ShouldIndex(string name, string value)
	{
		return false;
	}

	/**
	* Writes an Insert With Name Reference or Insert With Literal Name encoder instruction
	*/
	private void WriteInsertInstruction(PacketBuffer output, int staticNameIndex, int dynamicNameIndex, string name, string value, bool huffman)
	{
		//Insert With Name Reference: 1Txxxxxx, T = 1 for the static table
		if(staticNameIndex >= 0 || dynamicNameIndex >= 0)
		{
			// Insert With Name Reference sets 0x80, plus 0x40 when the name comes from the static
			// table; the index uses a 6-bit prefix.
			byte first = 0x80;

			if(staticNameIndex >= 0)
				first |= 0x40;

			EncodeInteger(output, first, (staticNameIndex >= 0)? staticNameIndex : dynamicNameIndex, 6);

			output.WriteBytes(EncodeStringLiteral(value, 7, huffman));
		}
		//Insert With Literal Name: 01Hxxxxx
		else
		{
			// The name literal uses a 5-bit length prefix, so its Huffman flag lands at 0x20 and
			// this 0x40 can be ORed in without clashing.
			byte literalFlag = 0x40;

			//Flag is included in the first byte of the string literal
			byte[] nameLiteral = EncodeStringLiteral(name, 5, huffman);
			nameLiteral[0] |= literalFlag;

			output.WriteBytes(nameLiteral);
			output.WriteBytes(EncodeStringLiteral(value, 7, huffman));
		}
	}

	/// <summary>
	/// Static calls pass baseIndex -1, so they always take the 1Txxxxxx form with T set.
	/// </summary>
	private void WriteIndexedFieldLine(PacketBuffer output, bool isStatic, int index, long baseIndex)
	{
		//Indexed Field Line: 1Txxxxxx, or with Post-Base Index: 0001xxxx
		byte flags;
		// Dynamic indexes at or beyond Base use the post-base form, 0x10 with index minus Base in
		// a 4-bit prefix. Example: Base 5, index 6 gives 0x11.
		if(!isStatic && index >= baseIndex)
		{
			flags = (0x10);
			EncodeInteger(output, flags, index-baseIndex, 4);
		}
		else
		{
			flags = (0x80);
            		if (isStatic)
                		flags |= 0x40;
			EncodeInteger(output, flags, index, 6);
		}
	}

	private void WriteLiteralWithNameReference(PacketBuffer output, bool isStatic, int index, long baseIndex, string value, bool huffman)
	{
		//Literal Field Line with Name Reference
		if(!isStatic && index >= baseIndex)
		{
			// The post-base form writes 0x08 with a 3-bit prefix; DecodeFieldSection takes any
			// byte whose top nibble is 0000 as this form.
			byte postBaseFlags = (0x08);
			EncodeInteger(output, postBaseFlags, index-baseIndex, 3);
		}
		else
		{
			// 0x40 marks a name reference, 0x10 marks a static one, and the index gets a 4-bit
			// prefix.
			byte flags = (0x40);
            		if (isStatic)
		   		flags |= 0x10;
			EncodeInteger(output, flags, index, 4);
		}
		output.WriteBytes(EncodeStringLiteral(value, 7, huffman));
	}

	private void WriteLiteralWithLiteralName(PacketBuffer output, string name, string value, bool huffman)
	{
		// Literal Field Line with literal name: 001NHxxx
		byte[] data = EncodeStringLiteral(name, 3, huffman);
		// 0x20 marks a literal name; the name's Huffman flag is 0x08 because its length prefix is
		// 3 bits.
		data[0] |= 0x20;

		output.WriteBytes(data);
		output.WriteBytes(EncodeStringLiteral(value, 7, huffman));
	}

	/// <summary>
	/// Returns the length prefix followed by the string bytes; callers OR their instruction bits
	/// into byte 0 afterwards.
	/// </summary>
	private byte[] EncodeStringLiteral(string text, int prefixBits, bool huffman)
	{
		PacketBuffer dest = new PacketBuffer();

		if(huffman)
		{
			byte[] encoded = BitCodec.Encode(text);
			// The Huffman flag is the bit just above the prefix. Example: prefixBits 7 puts it at
			// 0x80, prefixBits 3 at 0x08.
			EncodeInteger(dest, 1<<prefixBits , encoded.Length, prefixBits);
			dest.WriteRange(encoded, 0, encoded.Length);
		}
		else
		{
			// Without Huffman the flag bit stays clear and the length written is text.Length.
			EncodeInteger(dest, 0, text.Length, prefixBits);
			dest.WriteBytes(StringHelper.GetBytes(text));
		}

		return dest.ToArray();
	}

	// The string length is encoded with the start portion of the
	// string literal, after the Huffman flag
	private string DecodeStringLiteral(PacketBuffer source,  int prefixBits)
	{
		// The Huffman bit is peeked from the unread byte because DecodeInteger masks it out of the
		// length.
		bool isHuff = (source.GetByte(source.GetPosition()) & (1<<prefixBits)) != 0;
		long encodedLength = DecodeInteger(source, prefixBits);
		// A length beyond the remaining bytes is rejected before any read, so a truncated literal
		// raises DecompressionFailedCode.
		if(encodedLength < 0 || encodedLength > source.GetRemainingLength())
			throw new EngineException(DecompressionFailedCode, "Invalid string literal length: " + encodedLength.ToString());
		int length = (int)encodedLength;
		byte[] bBuffer = source.ReadBytes(length);
		
		if(!isHuff)
		{
			return StringHelper.GetString(bBuffer);
		}
		return BitCodec.Decode(bBuffer);
	}

	/// <summary>
	/// Bounds-checks the position against the table's current list, so callers choose the error
	/// code that fits the stream being processed.
	/// </summary>
	private static HeaderField GetTableEntry(QpackTable table, long index, int errorCode)
	{
		if(index < 0 || index >= table.GetEntryCount())
			throw new EngineException(errorCode, "Invalid table index: " + index.ToString());
		return table.GetEntry((int)index);
	}

	//encodes the integer
	private static void EncodeInteger(PacketBuffer dest, int flags, long value, int prefixBits)
	{
		// The start position is recorded so the flag bits can be ORed into the first byte once it
		// has been written.
		int start = dest.GetPosition();
		// Example with prefixBits 5: 10 fits as one byte 0x0A; 1337 becomes 31, then 1306 % 128 +
		// 128 = 154, then 1306 / 128 = 10, giving bytes 1F 9A 0A. A value equal to maxPrefix needs
		// a trailing 0x00 byte.
		int maxPrefix = (1 << prefixBits) - 1;

		//Value is small enough to encode right in the first byte
		if(value < maxPrefix)
		{
			dest.AppendByte((byte)(value & 0xFF));
		}
		//Cant fit in first byte
		else
		{
			dest.AppendByte((byte)(maxPrefix & 0xFF));
			value = value - maxPrefix;
			while(value >= 128)
			{
				dest.AppendByte((byte)(value % 128 + 128));
				value = value / 128;
			}
			dest.AppendByte((byte)((value & 0xFF)));

		}
		byte first = dest.GetByte(start);

		// Flags must lie above the prefix bits, otherwise they would change the encoded value.
		dest.SetByte(start, (byte)(first | flags));
	}

	// Continuation bytes carry 7 bits each; the most significant bit
	// marks that another byte follows
	private static long DecodeInteger(PacketBuffer source, int prefixBits)
	{
		// Reverses EncodeInteger: bytes 1F 9A 0A with prefixBits 5 give 31 + 26 + 10 * 128 = 1337.
		int maxPrefix = (1 << prefixBits) - 1;
		// Masking with maxPrefix discards any flag bits above the prefix, which callers have
		// already read by peeking.
		long value = source.ReadByte() & 0xFF & maxPrefix;
		if(value < maxPrefix)
			return value;

		int current;
		int shift = 0;
		do
		{
			current = source.ReadByte()& 0xFF;
			// Continuation bytes are little-endian 7-bit groups: the first adds its low 7 bits as
			// is, the next one times 128, and so on.
			value += (current & 127) * (1<<shift);
			shift += 7;
		}
		while((current & 128)==128);

		return value;
	}

}

/// <summary>
/// One list type serves both tables: a static one is filled at construction, and a dynamic one
/// grows through InsertEntry and drops its oldest entries from the front.
/// </summary>
internal class QpackTable{
	/// <summary>
	/// Only dynamic tables evict in InsertEntry; the static table keeps all entries.
	/// </summary>
	private bool isDynamic;
	/// <summary>
	/// List position 0 is the oldest surviving entry; absolute index = position + evictedCount.
	/// </summary>
	private ObjectList entries = new ObjectList();

	// Absolute indexes in the static and dynamic tables are not transmitted explicitly.
	// https://www.rfc-editor.org/rfc/rfc9204.html#section-3.2.1
	// A dynamic table entry size: name length + value length + 32
	public long capacityHint;
	private long insertCount; // Number of entries inserted into table
	/// <summary>
	/// Starts at 0 and changes only through SetCapacity.
	/// </summary>
	private long capacity;
	public long totalSize; //calculated size of all items with overhead 32
	/// <summary>
	/// Counts entries removed from the front, which callers subtract to turn absolute indexes into
	/// list positions.
	/// </summary>
	public long evictedCount;

	public QpackTable(bool dynamic)
	{
		isDynamic = dynamic;
		if(!isDynamic)
		{
			InitializeStaticEntries();
		}
	}

	public long GetCapacity(){
		return capacity;
	}
	public void SetCapacity(long value){
		capacity = value;
	}
	public long GetInsertCount(){
		return insertCount;
	}

	/// <summary>
	/// Returns the list position of the first entry whose name and value both match, or -1.
	/// </summary>
	public int FindExactEntry(string header, string value)
	{
		for(int i = 0; i < entries.Count; i++)
		{
			HeaderField entry = (HeaderField)entries[i];	
			// Names are compared with StringHelper.AreEqual and values with string Equals.
			if(StringHelper.AreEqual(entry.GetName() , header) && entry.GetValue().Equals(value))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Returns the first list position with this name, or -1; for the static table this is the
	/// lowest static index for the name.
	/// </summary>
	public int FindNameEntry(string header)
	{
		for(int i = 0; i < entries.Count; i++)
			if(StringHelper.AreEqual(((HeaderField)entries[i]).GetName() , header))
				return i;
		return -1;
	}

	public HeaderField GetEntry(int index)
	{
		return (HeaderField)entries[index];
	}

	public int GetEntryCount()
	{
		return entries.Count;
	}

	public bool CanInsertEntry(string name, string value)
	{
		return false;
	}

	/// <summary>
	/// Returns the list position of the new entry, which is its absolute index only while nothing
	/// has been evicted.
	/// </summary>
	public int InsertEntry(string name, string value)
	{
		// Size is the name and value lengths in characters plus 32.
		long entrySize = name.Length + value.Length + 32;
		// Evicts oldest-first until the new entry fits; the entries.Count guard stops the loop
		// once the table is empty.
		while(isDynamic && entries.Count > 0 && totalSize + entrySize > capacity)
		{
			HeaderField oldest = (HeaderField)entries[0];
			totalSize -= oldest.GetName().Length + oldest.GetValue().Length + 32;
			entries.Remove((object)oldest);
			evictedCount++;
		}
		entries.Add((object)new HeaderField(name,value));

		totalSize+= name.Length + value.Length + 32;

		insertCount++;

		return entries.Count-1;
	}

	private void InitializeStaticEntries()
	{
		// Entries are added in wire order, so list position equals static index, from 0 for
		// ":authority" to 98 for the last "x-frame-options" entry.
		entries = new ObjectList();
			entries.Add((object)new HeaderField(":authority", ""));
			entries.Add((object)new HeaderField(":path", "/"));
			entries.Add((object)new HeaderField("age", "0"));
			entries.Add((object)new HeaderField("content-disposition", ""));
			entries.Add((object)new HeaderField("content-length", "0"));
			entries.Add((object)new HeaderField("cookie", ""));
			entries.Add((object)new HeaderField("date", ""));
			entries.Add((object)new HeaderField("etag", ""));
			entries.Add((object)new HeaderField("if-modified-since", ""));
			entries.Add((object)new HeaderField("if-none-match", ""));
			entries.Add((object)new HeaderField("last-modified", ""));
			entries.Add((object)new HeaderField("link", ""));
			entries.Add((object)new HeaderField("location", ""));
			entries.Add((object)new HeaderField("referer", ""));
			entries.Add((object)new HeaderField("set-cookie", ""));
			entries.Add((object)new HeaderField(":method", "CONNECT"));
			entries.Add((object)new HeaderField(":method", "DELETE"));
			entries.Add((object)new HeaderField(":method", "GET"));
			entries.Add((object)new HeaderField(":method", "HEAD"));
			entries.Add((object)new HeaderField(":method", "OPTIONS"));
			entries.Add((object)new HeaderField(":method", "POST"));
			entries.Add((object)new HeaderField(":method", "PUT"));
			entries.Add((object)new HeaderField(":scheme", "http"));
			entries.Add((object)new HeaderField(":scheme", "https"));
			entries.Add((object)new HeaderField(":status", "103"));
			entries.Add((object)new HeaderField(":status", "200"));
			entries.Add((object)new HeaderField(":status", "304"));
			entries.Add((object)new HeaderField(":status", "404"));
			entries.Add((object)new HeaderField(":status", "503"));
			entries.Add((object)new HeaderField("accept", "*/*"));
			entries.Add((object)new HeaderField("accept", "application/dns-message"));
			entries.Add((object)new HeaderField("accept-encoding", "gzip, deflate, br"));
			entries.Add((object)new HeaderField("accept-ranges", "bytes"));
			entries.Add((object)new HeaderField("access-control-allow-headers", "cache-control"));
			entries.Add((object)new HeaderField("access-control-allow-headers", "content-type"));
			entries.Add((object)new HeaderField("access-control-allow-origin", "*"));
			entries.Add((object)new HeaderField("cache-control", "max-age=0"));
			entries.Add((object)new HeaderField("cache-control", "max-age=2592000"));
			entries.Add((object)new HeaderField("cache-control", "max-age=604800"));
			entries.Add((object)new HeaderField("cache-control", "no-cache"));
			entries.Add((object)new HeaderField("cache-control", "no-store"));
			entries.Add((object)new HeaderField("cache-control", "public, max-age=31536000"));
			entries.Add((object)new HeaderField("content-encoding", "br"));
			entries.Add((object)new HeaderField("content-encoding", "gzip"));
			entries.Add((object)new HeaderField("content-type", "application/dns-message"));
			entries.Add((object)new HeaderField("content-type", "application/javascript"));
			entries.Add((object)new HeaderField("content-type", "application/json"));
			entries.Add((object)new HeaderField("content-type", "application/x-www-form-urlencoded"));
			entries.Add((object)new HeaderField("content-type", "image/gif"));
			entries.Add((object)new HeaderField("content-type", "image/jpeg"));
			entries.Add((object)new HeaderField("content-type", "image/png"));
			entries.Add((object)new HeaderField("content-type", "text/css"));
			entries.Add((object)new HeaderField("content-type", "text/html; charset=utf-8"));
			entries.Add((object)new HeaderField("content-type", "text/plain"));
			entries.Add((object)new HeaderField("content-type", "text/plain;charset=utf-8"));
			entries.Add((object)new HeaderField("range", "bytes=0-"));
			entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000"));
			entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains"));
			entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains;preload"));
			entries.Add((object)new HeaderField("vary", "accept-encoding"));
			entries.Add((object)new HeaderField("vary", "origin"));
			entries.Add((object)new HeaderField("x-content-type-options", "nosniff"));
			entries.Add((object)new HeaderField("x-xss-protection", "1; mode=block"));
			entries.Add((object)new HeaderField(":status", "100"));
			entries.Add((object)new HeaderField(":status", "204"));
			entries.Add((object)new HeaderField(":status", "206"));
			entries.Add((object)new HeaderField(":status", "302"));
			entries.Add((object)new HeaderField(":status", "400"));
			entries.Add((object)new HeaderField(":status", "403"));
			entries.Add((object)new HeaderField(":status", "421"));
			entries.Add((object)new HeaderField(":status", "425"));
			entries.Add((object)new HeaderField(":status", "500"));
			entries.Add((object)new HeaderField("accept-language", ""));
			entries.Add((object)new HeaderField("access-control-allow-credentials", "FALSE"));
			entries.Add((object)new HeaderField("access-control-allow-credentials", "TRUE"));
			entries.Add((object)new HeaderField("access-control-allow-headers", "*"));
			entries.Add((object)new HeaderField("access-control-allow-methods", "get"));
			entries.Add((object)new HeaderField("access-control-allow-methods", "get, post, options"));
			entries.Add((object)new HeaderField("access-control-allow-methods", "options"));
			entries.Add((object)new HeaderField("access-control-expose-headers", "content-length"));
			entries.Add((object)new HeaderField("access-control-request-headers", "content-type"));
			entries.Add((object)new HeaderField("access-control-request-method", "get"));
			entries.Add((object)new HeaderField("access-control-request-method", "post"));
			entries.Add((object)new HeaderField("alt-svc", "clear"));
			entries.Add((object)new HeaderField("authorization", ""));
			entries.Add((object)new HeaderField("content-security-policy", "script-src 'none';object-src 'none';base-uri 'none'"));
			entries.Add((object)new HeaderField("early-data", "1"));
			entries.Add((object)new HeaderField("expect-ct", ""));
			entries.Add((object)new HeaderField("forwarded", ""));
			entries.Add((object)new HeaderField("if-range", ""));
			entries.Add((object)new HeaderField("origin", ""));
			entries.Add((object)new HeaderField("purpose", "prefetch"));
			entries.Add((object)new HeaderField("server", ""));
			entries.Add((object)new HeaderField("timing-allow-origin", "*"));
			entries.Add((object)new HeaderField("upgrade-insecure-requests", "1"));
			entries.Add((object)new HeaderField("user-agent", ""));
			entries.Add((object)new HeaderField("x-forwarded-for", ""));
			entries.Add((object)new HeaderField("x-frame-options", "deny"));
			entries.Add((object)new HeaderField("x-frame-options", "sameorigin"));
	}

}

/// <summary>
/// A parsed cookie keeps name, value and the expires, domain, path and secure attributes; unset
/// tells a parsed cookie from one built with the short constructors.
/// </summary>
internal class Cookie : CloneableBase{
    public static Cookie Parse(string cookieHeader)
    {
	// The first pair becomes the cookie's name and value, and attribute lookups search the whole
	// list by name.
	ObjectList cookies = NameValuePair.Parse(cookieHeader);
	if(cookies.Count > 0)
	{
		NameValuePair pair = (NameValuePair)cookies[0];

		string name = pair.GetName();
		string value = pair.GetValue();
		string expires = NameValuePair.GetValueByName(cookies, "expires");
		string domain = NameValuePair.GetValueByName(cookies, "domain");
		string path = NameValuePair.GetValueByName(cookies, "path");
		// secure depends only on the attribute being present, not on a value.
		bool secure = NameValuePair.ContainsName(cookies, "secure");

		// Parsed cookies pass unset = false; an empty list makes Parse return null.
		return new Cookie(name, value, expires, domain, path, secure, false);
	}
	return null;
    }

    private string domain;
    private string expires;
    private string name;
    private string path;
    private bool secure;
    private string value;

    private bool unset;

    /// <summary>
    /// Both short constructors fill the attributes with empty strings and mark the cookie unset.
    /// </summary>
    public Cookie()
    : this("", "", "", "", "", false, true)
    {
    }

    public Cookie(string name, string value)
    : this(name, value, "", "", "", false, true)
    {
    }

    public Cookie(string name, string value, string expires, string domain, string path, bool secure, bool unset)
    {
	this.name = name;
	this.value = value;
	this.expires = expires;
	this.domain = domain;
	this.path = path;
	this.secure = secure;
	this.unset = unset;
    }

    public string GetName()
    {
	return name;
    }

    public string GetValue()
    {
	return value;
    }

    public string GetExpires()
    {
	return expires;
    }

    public string GetDomain()
    {
	return domain;
    }

    public string GetPath()
    {
	return path;
    }

    public bool IsSecure()
    {
	return secure;
    }

    public void SetName(string newName)
    {
	name = newName;
    }

    public void SetValue(string newValue)
    {
	value = newValue;
    }

    public bool IsUnset()
    {
	return unset;
    }

    /// <summary>
    /// A string argument matches on name alone; another Cookie matches when name, domain and path
    /// all agree, regardless of value.
    /// </summary>
    public override bool Equals9(Object obj)
    {
	if (obj is string)
		return ((name).Equals(obj));

        if (obj is Cookie) {
		Cookie other = (Cookie)obj;
		return ((name).Equals(other.name) &&
		      (domain).Equals(other.domain) &&
		      (path).Equals(other.path));
        }

        // Any other type falls back to the base comparison.
        return base.Equals9(obj);
    }

    public override int GetHashCode3()
    {
	return base.GetHashCode3();
    }

    public override string ToString()
    {
	return name + "=" + value;
    }

    public override Object Clone()
    {
        // A shallow copy; the fields are strings and a bool, so the copy's setters do not affect
        // the original.
        return base.MemberwiseClone();
    }
}

/// <summary>
/// A mutable name/value pair stored in both table classes; both fields start as empty strings
/// rather than null.
/// </summary>
internal class HeaderField {

	private string name = "";
	private string value = "";

	public HeaderField(string fieldName, string fieldValue)
	{
		name = fieldName;
		value = fieldValue;
	}

	public string GetName()
	{
		return name;
	}

	public void SetName(string fieldName)
	{
		name = fieldName;
	}

	public string GetValue()
	{
		return value;
	}

	public void SetValue(string fieldValue)
	{
		value = fieldValue;
	}

}

/// <summary>
/// A header table whose list starts with a blank entry at 0 followed by static entries 1 to 61;
/// added entries go in at InsertIndex, so the newest added entry always sits at 62.
/// </summary>
internal class StaticTable {
    /// <summary>
    /// Equals the count of the blank entry plus the 61 static entries, the first free position
    /// after them.
    /// </summary>
    public const int InsertIndex = 62;

    /// <summary>
    /// Counts only added entries, each as name length plus value length plus 32; static entries add
    /// nothing.
    /// </summary>
    private int size; //TableCapacity
    private ObjectList entries = new ObjectList();
    
	internal StaticTable() { 
        	Reset();
    	}

    public int GetSize() {
        return size;
    }

    // Fills the table with the static entries. Called on construction.
    public void Reset() {
        // Index 0 is empty
        size = 0;
        entries.Clear();
        // The blank entry keeps position 0 unused, so the static entries keep positions 1 to 61.
        entries.Add((object)new HeaderField("", ""));
        entries.Add((object)new HeaderField(":authority", ""));
        entries.Add((object)new HeaderField(":method", "GET"));
        entries.Add((object)new HeaderField(":method", "POST"));
        entries.Add((object)new HeaderField(":path", "/"));
        entries.Add((object)new HeaderField(":path", "/index.html"));
        entries.Add((object)new HeaderField(":scheme", "http"));
        entries.Add((object)new HeaderField(":scheme", "https"));
        entries.Add((object)new HeaderField(":status", "200"));
        entries.Add((object)new HeaderField(":status", "204"));
        entries.Add((object)new HeaderField(":status", "206"));
        entries.Add((object)new HeaderField(":status", "304"));
        entries.Add((object)new HeaderField(":status", "400"));
        entries.Add((object)new HeaderField(":status", "404"));
        entries.Add((object)new HeaderField(":status", "500"));
        entries.Add((object)new HeaderField("accept-charset", ""));
        entries.Add((object)new HeaderField("accept-encoding", "gzip, deflate"));
        entries.Add((object)new HeaderField("accept-language", ""));
        entries.Add((object)new HeaderField("accept-ranges", ""));
        entries.Add((object)new HeaderField("accept", ""));
        entries.Add((object)new HeaderField("access-control-allow-origin", ""));
        entries.Add((object)new HeaderField("age", ""));
        entries.Add((object)new HeaderField("allow", ""));
        entries.Add((object)new HeaderField("authorization", ""));
        entries.Add((object)new HeaderField("cache-control", ""));
        entries.Add((object)new HeaderField("content-disposition", ""));
        entries.Add((object)new HeaderField("content-encoding", ""));
        entries.Add((object)new HeaderField("content-language", ""));
        entries.Add((object)new HeaderField("content-length", ""));
        entries.Add((object)new HeaderField("content-location", ""));
        entries.Add((object)new HeaderField("content-range", ""));
        entries.Add((object)new HeaderField("content-type", ""));
        entries.Add((object)new HeaderField("cookie", ""));
        entries.Add((object)new HeaderField("date", ""));
        entries.Add((object)new HeaderField("etag", ""));
        entries.Add((object)new HeaderField("expect", ""));
        entries.Add((object)new HeaderField("expires", ""));
        entries.Add((object)new HeaderField("from", ""));
        entries.Add((object)new HeaderField("host", ""));
        entries.Add((object)new HeaderField("if-match", ""));
        entries.Add((object)new HeaderField("if-modified-since", ""));
        entries.Add((object)new HeaderField("if-none-match", ""));
        entries.Add((object)new HeaderField("if-range", ""));
        entries.Add((object)new HeaderField("if-unmodified-since", ""));
        entries.Add((object)new HeaderField("last-modified", ""));
        entries.Add((object)new HeaderField("link", ""));
        entries.Add((object)new HeaderField("location", ""));
        entries.Add((object)new HeaderField("max-forwards", ""));
        entries.Add((object)new HeaderField("proxy-authenticate", ""));
        entries.Add((object)new HeaderField("proxy-authorization", ""));
        entries.Add((object)new HeaderField("range", ""));
        entries.Add((object)new HeaderField("referer", ""));
        entries.Add((object)new HeaderField("refresh", ""));
        entries.Add((object)new HeaderField("retry-after", ""));
        entries.Add((object)new HeaderField("server", ""));
        entries.Add((object)new HeaderField("set-cookie", ""));
        entries.Add((object)new HeaderField("strict-transport-security", ""));
        entries.Add((object)new HeaderField("transfer-encoding", ""));
        entries.Add((object)new HeaderField("user-agent", ""));
        entries.Add((object)new HeaderField("vary", ""));
        entries.Add((object)new HeaderField("via", ""));
        entries.Add((object)new HeaderField("www-authenticate", ""));
    }

    public HeaderField GetEntry(int index)
    {
        return (HeaderField)entries[index];
    }

    /**
     * Removes entries until the size of the table is no larger than the
     * supplied target size. This is a no-op if the target size is not less
     * than the current size of the table.
     */
    public void Evict(int targetSize)
        {
            // Remove entries from the last entry downwards until
            // the current size is no larger than the target size
            while (size > targetSize) {
                // Because AddEntry inserts at 62, the last list element is the earliest added
                // entry still present.
                int lastIndex = entries.Count - 1;

                HeaderField entry = (HeaderField)entries[lastIndex];
                entries.Remove((object)entry);
                size -= (entry.GetName().Length + entry.GetValue().Length + 32);
            }
        }

        /// <summary>
        /// Inserting at 62 pushes earlier added entries to higher positions, so their indexes
        /// change with each addition.
        /// </summary>
        public void AddEntry(string name, string value) {
        // Inserts the supplied header field after the static entries.
        // Added entries start from index 62.
            entries.Insert(InsertIndex , (object)new HeaderField(name,value));

            size += (name.Length + value.Length + 32);
        }

        /// <summary>
        /// Compares name and value with string Equals; the search starts at 1, so the blank entry
        /// is never returned.
        /// </summary>
        public int FindEntry(HeaderField field)
        {
            // Returns the absolute index of the specific header field if it is
            // contained within the table
            for (int i = 1; i < entries.Count; i++) {
                if (((HeaderField)entries[i]).GetName().Equals(field.GetName()) &&
                    ((HeaderField)entries[i]).GetValue().Equals(field.GetValue())) {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// Static entries come first, so a name with a static entry returns that position before
        /// any added one.
        /// </summary>
        public int FindNameIndex(string name) {
            // Returns the absolute index of the first header in the table that
            // has the supplied header name (linear).
            int result = -1;
            for (int i = 1; i < entries.Count; i++) {
                if (((HeaderField)entries[i]).GetName().Equals(name) == true) {
                    result = i;
                    return result;
                }
            }
            return result;
        }
    }

/// <summary>
/// A binary tree node: zeroChild and oneChild are followed per bit, and parent allows walking back
/// up.
/// </summary>
internal class HuffmanNode2{

    public HuffmanNode2 zeroChild;
    public HuffmanNode2 oneChild;
    public HuffmanNode2 parent;

    /// <summary>
    /// The constructor leaves symbol at its default; callers set it directly.
    /// </summary>
    public char symbol;

    internal HuffmanNode2(HuffmanNode2 parentNode, HuffmanNode2 zero, HuffmanNode2 one){
        zeroChild = zero;
        oneChild = one;
        parent = parentNode;
    }
}
}
