/*
 * Encodes and decodes HTTP header lists in the QPACK format, using one static table and separate
 * dynamic tables for the local encoder and for the decoder. EncodeFieldSection turns a flat
 * name/value list into a field-section prefix plus field lines, and sends any table insertions to
 * a separate encoder instruction buffer. DecodeFieldSection reverses this, relying on
 * ProcessEncoderInstructions to have filled the decoder table from the peer's encoder stream; both
 * decoding methods write their acknowledgements into a decoder instruction buffer. Until SetLimits
 * sets a decoder capacity, that capacity stays 0, so any dynamic capacity or nonzero Required
 * Insert Count from the peer is rejected.
 */
using System;
using System.Globalization;

namespace PdfSigning
{
    internal class QpackCodec
    {
        /** @brief QPACK_DECOMPRESSION_FAILED */
        public const int DecompressionFailedError = 0x200;

        /** @brief QPACK_ENCODER_STREAM_ERROR */
        public const int EncoderStreamError = 0x201;

        /** @brief QPACK_DECODER_STREAM_ERROR */
        public const int DecoderStreamError = 0x202;

        /// <summary>
        /// Used only to log the instructions that are sent and received.
        /// </summary>
        private Http3Session session;  //所属的HTTP/3对象
        private bool useHuffman;  //是否进行Huffman编码
        /// <summary>
        /// Upper bound for Set Dynamic Table Capacity instructions from the peer, and the base for
        /// maxEntries = capacity / 32 in Required Insert Count decoding.
        /// </summary>
        private long decoderMaxTableCapacity;   //解码器支持的最大表量
        private long decoderMaxBlockedStreams;  //解码器的最大阻塞流
        private long encoderMaxTableCapacity;  //编码器支持的最大表量
        private long encoderMaxBlockedStreams;  //编码器的最大阻塞流
        private DynamicTable staticTable = new DynamicTable(false);  //静态表
        private DynamicTable encoderTable = new DynamicTable(true);  //编码器的动态表
        /// <summary>
        /// Filled only by ProcessEncoderInstructions and read by DecodeFieldSection, so
        /// instructions have to be processed before any section that refers to them.
        /// </summary>
        private DynamicTable decoderTable = new DynamicTable(true);  //解码器的动态表

        /// <summary>
        /// QPACK编解码器的构造函数
        /// </summary>
        /// <param name="http3">HTTP/3对象</param>
        public QpackCodec(Http3Session http3) {
            session = http3;
        }

        /// <summary>
        /// 字段段的编码
        /// </summary>
        /// <param name="fieldList">字段段</param>
        /// <param name="encoderInstStream">QPACK编码器指令流</param>
        /// <param name="fieldSection">编码后的字段段</param>
        public void EncodeFieldSection(App.Core.ObjectList fieldList, TlsBuffer encoderInstStream, TlsBuffer fieldSection) {
            // Three separate buffers are needed because the pieces go to different places, and the
            // prefix can only be computed after every line has been chosen.
            TlsBuffer instructions = new TlsBuffer();  //编码指令
            TlsBuffer lines = new TlsBuffer();  //编码后的字段段
            TlsBuffer prefix = new TlsBuffer();  //插入段前缀

            // The insert count at the start serves as the Base for every line.
            long insertCount = encoderTable.GetInsertCount();  //插入增加数
            long maxIndex = 0;  //最大插入计数

            // fieldList is flat, with each name at an even position and its value right after it,
            // so it must have an even count.
            for (int i = 0; i < fieldList.Count; i += 2) {
                // Names are lowercased with the invariant culture before lookup; values are kept
                // as given, so value matching is case-sensitive.
                string name = ((string)fieldList[i]).ToLower(CultureInfo.InvariantCulture);  //头部名称
                string value = (string)fieldList[i + 1];  //头部值
                int staticIndex = -1;  //静态表引用
                int dynamicIndex = -1;  //动态表引用
                int staticNameIndex = -1;  //静态表名称引用
                int dynamicNameIndex = -1;  //动态表名称引用

                //尝试匹配静态表和动态表
                staticIndex = staticTable.FindExactEntry(name, value);  //尝试匹配静态表
                // An exact static match costs a single byte-coded line and no table state.
                // Example: (":method", "GET") is static index 17 and is written as the byte 0xD1
                // (0x80 | 0x40 | 17).
                if (staticIndex >= 0) {
                    WriteIndexedLine(lines, true, staticIndex, -1);
                    continue;
                } else {
                    //尝试匹配动态表
                    dynamicIndex = encoderTable.FindExactEntry(name, value);
                    if (dynamicIndex < 0) {
                        // Without an exact match, a name reference is sought: the static table
                        // first, and the dynamic table only when the static one lacks the name.
                        staticNameIndex = staticTable.FindNameEntry(name);  //尝试匹配静态表
                        if (staticNameIndex < 0) {
                            dynamicNameIndex = encoderTable.FindNameEntry(name);  //尝试匹配动态表
                        }
                        //头部未匹配且无引起任何阻塞，向编码器指令流添加指令
                        if (ShouldIndex(name, value) && encoderTable.CanInsert(name, value)) {
                            WriteInsertInstruction(instructions, staticNameIndex, dynamicNameIndex, name, value, useHuffman);
                            dynamicIndex = encoderTable.Insert(name, value);  //添加到动态表中
                        }
                    }
                    if (dynamicIndex < 0) {
                        //无匹配，名称可能存在于任一表中
                        if (dynamicNameIndex >= 0) {
                            WriteLiteralWithNameRef(lines, false, dynamicNameIndex, insertCount, value, useHuffman);
                            if (dynamicNameIndex > maxIndex) {
                                maxIndex = dynamicNameIndex;
                            }
                        } else if (staticNameIndex >= 0) {
                            // Example: (":path", "/a") refers to static entry 1 and becomes 0x51
                            // (0x40 | 0x10 | 1), followed by 0x02 and the two value bytes when
                            // Huffman coding is off.
                            WriteLiteralWithNameRef(lines, true, staticNameIndex, -1, value, useHuffman);
                        } else {
                            WriteLiteralWithLiteralName(lines, name, value, useHuffman);
                        }
                        continue;
                    } else {
                        //动态表存在匹配
                        if (dynamicIndex > maxIndex) {
                            maxIndex = dynamicIndex;
                        }
                        WriteIndexedLine(lines, false, dynamicIndex, insertCount);
                        continue;
                    }
                }
            }

            //无需动态表存在
            if (maxIndex == 0) {
                // No dynamic entry was referenced, so the prefix is two zero bytes: Required
                // Insert Count 0 with an 8-bit prefix, and delta Base 0 with a 7-bit prefix and
                // the sign bit clear.
                EncodeInteger(prefix, 0, 0L, 8);
                EncodeInteger(prefix, 0, 0L, 7);
            } else {
                //编码RIC
                long encodedInsertCount = (maxIndex / (2L * (encoderMaxTableCapacity / 32))) + 1;
                EncodeInteger(prefix, 0, encodedInsertCount, 8);
                //编码增量
                if (insertCount >= maxIndex) {
                    EncodeInteger(prefix, 0, insertCount - maxIndex, 7);
                } else {
                    EncodeInteger(prefix, 0x80, maxIndex - insertCount - 1, 7);
                }
            }

            //编码器指令写入编码器指令流
            encoderInstStream.WriteBytes(instructions.ToArray());
            //字段段前缀 首位是插入段前缀 紧接着是索引编码结果
            fieldSection.WriteBytes(prefix.ToArray());
            // The prefix must precede the lines, because a decoder needs the Base from it to
            // resolve dynamic references.
            fieldSection.WriteBytes(lines.ToArray());
        }

        /// <summary>
        /// QPACK解码
        /// </summary>
        /// <param name="fieldSection">待解码的字段段</param>
        /// <param name="fieldList">解码字段</param>
        /// <param name="streamId">流ID</param>
        /// <param name="decoderInstStream">QPACK解码器指令流</param>
        public void DecodeFieldSection(byte[] fieldSection, App.Core.ObjectList fieldList, long streamId, TlsBuffer decoderInstStream) {
            TlsBuffer stream = new TlsBuffer(fieldSection);
            long requiredInsertCount = 0;  //所需插入数

            //解码插入段前缀
            long encodedInsertCount = DecodeInteger(stream, 8);  //解码RIC
            // The Base sign is read from the top bit of the next byte before DecodeInteger
            // consumes that byte under a 7-bit mask.
            byte sign = (byte)((stream.GetByteAt(stream.GetPosition()) & 0x80) >> 7);  //解码Base的符号
            long deltaBase = DecodeInteger(stream, 7);  //解码Base增量
            // maxEntries is how many minimal 32-size entries fit in the decoder's capacity.
            // Required Insert Count arrives modulo 2 * maxEntries, which fullRange holds.
            long maxEntries = decoderMaxTableCapacity / 32;
            long fullRange = 2 * maxEntries;
            if (encodedInsertCount == 0) {
                requiredInsertCount = 0;
            } else {
                // With capacity 0, fullRange is 0, so any nonzero encoded value is rejected here
                // before any division by fullRange.
                if (encodedInsertCount > fullRange) {
                    throw new PdfException(DecompressionFailedError, "Failed to parse RequiredInsertCount");
                }

                long maxValue = decoderTable.GetInsertCount() + maxEntries;
                // Recovers the full count from the wrapped value. Example: capacity 4096 gives
                // maxEntries 128 and fullRange 256. With 300 inserts so far, maxValue is 428;
                // encoded 3 gives 256 + 2 = 258, while encoded 200 gives 455, which exceeds 428,
                // so 256 is taken off to give 199.
                requiredInsertCount = ((maxValue / fullRange) * fullRange) + encodedInsertCount - 1;
                if (requiredInsertCount > maxValue) {
                    // Taking fullRange off would bring the count to zero or below, so the prefix
                    // is rejected.
                    if (requiredInsertCount <= fullRange) {
                        throw new PdfException(DecompressionFailedError, "Failed to parse RequiredInsertCount");
                    }
                    requiredInsertCount -= fullRange;
                }

                if (requiredInsertCount == 0) {
                    throw new PdfException(DecompressionFailedError, "Failed to parse RequiredInsertCount");
                }
            }

            long baseIndex;
            // The Base is Required Insert Count plus the delta when the sign bit is clear, and
            // otherwise minus the delta minus 1; e.g. a count of 4 with sign 1 and delta 1 gives
            // Base 2.
            if (sign == 0) {
                baseIndex = requiredInsertCount + deltaBase;
            } else {
                baseIndex = requiredInsertCount - deltaBase - 1;
            }

            //将4个类型的字段解码编码指令段
            bool blocked = false;  //是否引用了动态表
            // Each pass decodes one field line. The top bits of its first byte, peeked without
            // advancing, choose one of the five forms.
            while (stream.GetRemaining() > 0) {
                string name = "";  //头部名称
                string value = "";  //头部值
                byte first = stream.GetByteAt(stream.GetPosition());

                if ((first & 0x80) == 0x80) {
                    //静态表和动态表的类型
                    bool isStatic = (first & 0x40) == 0x40;
                    long index = DecodeInteger(stream, 6);
                    // For a dynamic line the index is relative to the Base: absolute index = Base
                    // - index - 1, so with Base 2, index 0 is absolute entry 1.
                    HeaderField field = isStatic ? staticTable.GetEntry((int)index) : decoderTable.GetEntry((int)(baseIndex - index - 1));
                    name = field.GetName();
                    value = field.GetValue();
                    if (!isStatic) {
                        blocked = true;
                    }//动态表要设置阻塞列表
                } else if ((first & 0xF0) == 0x10) {
                    //后缀的动态表类型
                    long postBaseIndex = baseIndex + DecodeInteger(stream, 4);
                    HeaderField field = decoderTable.GetEntry((int)postBaseIndex);
                    name = field.GetName();
                    value = field.GetValue();
                    blocked = true;  //动态表需设置阻塞列表
                } else if ((first & 0xC0) == 0x40) {
                    //编码名称类型
                    bool isStatic = ((first & 0x10) == 0x10);
                    long nameIndex = DecodeInteger(stream, 4);
                    name = isStatic ? staticTable.GetEntry((int)nameIndex).GetName()
                            : decoderTable.GetEntry((int)nameIndex).GetName();
                    value = DecodeString(stream, 7);
                    if (!isStatic) {
                        blocked = true;  //动态表需设置阻塞列表
                    }
                } else if ((first & 0xF0) == 0x00) {
                    //后缀动态表名称类型
                    long postBaseNameIndex = baseIndex + DecodeInteger(stream, 3);
                    name = decoderTable.GetEntry((int)postBaseNameIndex).GetName();
                    value = DecodeString(stream, 7);
                    blocked = true;
                } else if ((first & 0xE0) == 0x20) {
                    //无名称类型
                    name = DecodeString(stream, 3);
                    value = DecodeString(stream, 7);
                } else {
                    throw new PdfException(DecoderStreamError, "Invalid field line representation: " + first);
                }

                //添加解码后的头
                fieldList.Add((object)name);
                fieldList.Add((object)value);
            }
            //发送解码器指令
            if (requiredInsertCount > 0) {
                // A Section Acknowledgement (flag 0x80, stream ID in a 7-bit prefix) is sent only
                // for sections that depended on the dynamic table; a Required Insert Count of 0
                // needs none.
                EncodeInteger(decoderInstStream, 0x80, streamId, 7);
                session.LogMessage(3, "[Decoder Instruction]: Section Acknowledgement", "Info");
            }
        }

        /// <summary>
        /// 设置最大表量和表最大阻塞流（编码器和解码器）
        /// </summary>
        /// <param name="isDecoder">是否为解码器</param>
        /// <param name="maxTableCapacity">支持的最大表量</param>
        /// <param name="maxBlockedStreams">最大阻塞流</param>
        public void SetLimits(bool isDecoder, long maxTableCapacity, long maxBlockedStreams) {
            // isDecoder selects which side's limits are set. The decoder values limit what the
            // peer may send, and the encoder capacity enters the prefix computation in
            // EncodeFieldSection.
            if (isDecoder) {
                decoderMaxTableCapacity = maxTableCapacity;
                decoderMaxBlockedStreams = maxBlockedStreams;
            } else {
                encoderMaxTableCapacity = maxTableCapacity;
                encoderMaxBlockedStreams = maxBlockedStreams;
            }
        }

        /// <summary>
        /// 解码器处理编码器指令
        /// </summary>
        /// <param name="encoderInstStream">编码器指令</param>
        /// <param name="decoderInstStream">解码器指令流</param>
        public void ProcessEncoderInstructions(PacketBuffer encoderInstStream, TlsBuffer decoderInstStream) {
            // Remembered so that the Insert Count Increment sent at the end covers only the
            // inserts made in this call.
            long previousInsertCount = decoderTable.GetInsertCount();

            //尝试将编码器的消息尽可能编译为字段
            while (encoderInstStream.GetRemaining() > 0) {
                byte first = encoderInstStream.GetByteAt(encoderInstStream.GetPosition());

                // The capacity pattern 001xxxxx is tested before the duplicate pattern 000xxxxx,
                // and both are kept apart from the 1xxxxxxx and 01xxxxxx insert forms.
                if ((first & 0xE0) == 0x20) {
                    //设置动态表量
                    long capacity = DecodeInteger(encoderInstStream, 5);
                    // A capacity above the advertised limit is an encoder stream error; a lower
                    // one may evict entries through SetCapacity.
                    if (capacity > decoderMaxTableCapacity) {
                        throw new PdfException(EncoderStreamError, "Dynamic Table Capacity(" + capacity + 
                            ") exceeds the Max Table Capacity(" + decoderMaxTableCapacity + ")");
                    }
                    session.LogMessage(3, "[Encoder Instruction]: Set Dynamic Table Capacity: " + decoderTable.GetCapacity() 
                        + " -> " + capacity, "Info");
                    decoderTable.SetCapacity(capacity);
                } else if ((first & 0x80) == 0x80) {
                    //已匹配静/动态字段名
                    bool isStatic = (first & 0x40) == 0x40;
                    int nameIndex = (int)DecodeInteger(encoderInstStream, 6);
                    // In a name reference, bit 0x40 selects the static table; the value follows as
                    // a string with a 7-bit prefix.
                    string name = isStatic ? staticTable.GetEntry(nameIndex).GetName() : decoderTable.GetEntry(nameIndex).GetName();
                    string value = DecodeString(encoderInstStream, 7);
                    InsertDecoderEntry(name, value);  //插入动态表
                    session.LogMessage(3, "[Encoder Instruction]: Insert With Name Reference: " 
                        + name + ":" + value, "Info");
                } else if ((first & 0xC0) == 0x40) {
                    //字面字段名
                    string name = DecodeString(encoderInstStream, 5);
                    string value = DecodeString(encoderInstStream, 7);
                    InsertDecoderEntry(name, value);  //插入动态表
                    session.LogMessage(3, "[Encoder Instruction]: Insert With Literal Name: " 
                        + name + ":" + value, "Info");
                } else if ((first & 0xE0) == 0x00) {
                    //重复已匹配的索引
                    int index = (int)DecodeInteger(encoderInstStream, 5);
                    // The duplicated field is appended again as the newest entry and raises the
                    // insert count like any other insert.
                    HeaderField field = ((HeaderField)decoderTable.GetEntry(index));
                    InsertDecoderEntry(field.GetName(), field.GetValue());
                    session.LogMessage(3, "[Encoder Instruction]: Duplicate: " 
                        + field.GetName() + ":" + field.GetValue(), "Info");
                } else {
                    throw new PdfException(EncoderStreamError, "Unknown Encoder instruction: " + first);
                }
            }

            //清除已处理的编码器指令
            encoderInstStream.RemoveRange(0, encoderInstStream.GetPosition());
            encoderInstStream.Rewind();
            // The decoder buffer is cleared first, so afterwards it holds only this call's
            // increment, or nothing when no insert happened.
            decoderInstStream.Reset();
            
            if (decoderTable.GetInsertCount() > previousInsertCount) {  //动态表有增量
                long increment = decoderTable.GetInsertCount() - previousInsertCount;
                // Example: three inserts in this call write the single byte 0x03, the 00 pattern
                // with increment 3 in a 6-bit prefix.
                EncodeInteger(decoderInstStream, 0x0, increment, 6);
                session.LogMessage(3, "[Decoder Instruction]: Insert Count Increment: " + increment, "Info");
            }
        }

        /// <summary>
        /// 处理解码器指令
        /// </summary>
        /// <param name="decoderInstStream">解码器指令流</param>
        public void ProcessDecoderInstructions(PacketBuffer decoderInstStream) {
        }

        private bool ShouldIndex(string name, string value) {
            return false;
        }

        private void InsertDecoderEntry(string name, string value) {
            // Uses the same size formula as DynamicTable.Insert; an entry larger than the whole
            // capacity is rejected before anything is evicted. Example: capacity 100 accepts ("a",
            // "b") at 34 but rejects a 1-character name with a 70-character value at 103.
            long entrySize = name.Length + value.Length + 32;
            if (entrySize > decoderTable.GetCapacity()) {
                throw new PdfException(EncoderStreamError, "Entry size(" + entrySize +
                    ") exceeds the Dynamic Table Capacity(" + decoderTable.GetCapacity() + ")");
            }
            decoderTable.Insert(name, value);
        }

        /// <summary>
        /// 向编码器指令流添加指令
        /// </summary>
        /// <param name="encoderInstStream">QPACK编码器指令流</param>
        /// <param name="staticNameIndex">静态表索引</param>
        /// <param name="dynamicNameIndex">动态表索引</param>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        /// <param name="huffman">是否进行Huffman编码</param>
        private void WriteInsertInstruction(TlsBuffer encoderInstStream, int staticNameIndex, int dynamicNameIndex, string name, string value, bool huffman) {
            // With a known name, this writes 1T plus the index in a 6-bit prefix, with T = 0x40
            // for the static table, and then the value. Otherwise it writes 01, then the name
            // string with a 5-bit length prefix, then the value.
            if (staticNameIndex >= 0 || dynamicNameIndex >= 0) {
                byte flags = 0x80;  //插入名引用
                if (staticNameIndex >= 0) {
                    flags |= 0x40;  //静态表
                }

                EncodeInteger(encoderInstStream, flags, (staticNameIndex >= 0) ? staticNameIndex : dynamicNameIndex, 6);
                encoderInstStream.WriteBytes(EncodeString(value, 7, huffman));
            } else {
                byte literalFlag = 0x40;  //插入字段段
                byte[] encodedName = EncodeString(name, 5, huffman);
                // EncodeString only ever sets 0x20 above a 5-bit prefix, so ORing in 0x40 is
                // enough to add the instruction pattern.
                encodedName[0] |= literalFlag;
                encoderInstStream.WriteBytes(encodedName);
                encoderInstStream.WriteBytes(EncodeString(value, 7, huffman));
            }
        }

        /// <summary>
        /// 写入索引字段行
        /// </summary>
        /// <param name="fieldSection">字段段</param>
        /// <param name="isStatic">是否为静态表</param>
        /// <param name="index">动态/静态表匹配索引</param>
        /// <param name="baseIndex">插入增量</param>
        private void WriteIndexedLine(TlsBuffer fieldSection, bool isStatic, int index, long baseIndex) {
            // baseIndex is the encoder's Base. A dynamic entry at or above it uses the post-base
            // form 0001, with index - Base in a 4-bit prefix.
            if (!(isStatic) && (index >= baseIndex)) {
                byte postBaseFlag = 0x10;
                EncodeInteger(fieldSection, postBaseFlag, index - baseIndex, 4);
            } else {
                byte indexedFlag = (byte)0x80;
                if ((isStatic)) {
                    indexedFlag |= 0x40;//静态表类型
                }
                EncodeInteger(fieldSection, indexedFlag, index, 6);//指向字段段名称的动态表或静态表匹配索引
            }
        }

        /// <summary>
        /// 写入引用名称的字面字段行
        /// </summary>
        /// <param name="fieldSection">字段段</param>
        /// <param name="isStatic">是否为静态表</param>
        /// <param name="index">动态/静态表匹配索引</param>
        /// <param name="baseIndex">插入增量</param>
        /// <param name="value">头部值</param>
        /// <param name="huffman">是否编码头部值</param>
        private void WriteLiteralWithNameRef(TlsBuffer fieldSection, bool isStatic, int index, long baseIndex, string value, bool huffman) {
            if (!(isStatic) && (index >= baseIndex)) {
                byte postBaseFlag = 0x8;  //头部名称存在动态表
                EncodeInteger(fieldSection, postBaseFlag, index - baseIndex, 3);
            } else {
                // Follows the pattern 01 N T plus the index in a 4-bit prefix: N stays clear, and
                // T = 0x10 marks the static table.
                byte nameRefFlag = 0x40;  //头部名称引用
                if ((isStatic)) {
                    nameRefFlag |= 0x10;
                }
                EncodeInteger(fieldSection, nameRefFlag, index, 4);
            }
            //编码值并发送
            fieldSection.WriteBytes(EncodeString(value, 7, huffman));
        }

        /// <summary>
        /// 写入字面名称的字段行
        /// </summary>
        /// <param name="fieldSection">字段段</param>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        /// <param name="huffman">是否进行Huffman编码</param>
        private void WriteLiteralWithLiteralName(TlsBuffer fieldSection, string name, string value, bool huffman) {
            byte[] encodedName = EncodeString(name, 3, huffman);
            // Follows the pattern 001 N H: bit 0x20 is ORed into the name's own length byte, whose
            // Huffman flag sits at 0x08. Example: the name "x-id" without Huffman coding starts
            // with 0x24.
            encodedName[0] |= 0x20;
            fieldSection.WriteBytes(encodedName);
            fieldSection.WriteBytes(EncodeString(value, 7, huffman));
        }

        /// <summary>
        /// 编码字符串
        /// </summary>
        /// <param name="data">头部</param>
        /// <param name="prefixLength">前缀长度</param>
        /// <param name="hcEncode">是否编码数据</param>
        /// <returns>返回编码数据</returns>
        private byte[] EncodeString(string data, int prefixLength, bool hcEncode) {
            TlsBuffer buffer = new TlsBuffer();
            // With Huffman coding, the length written is the encoded byte count and bit 1 <<
            // prefixLength is set; e.g. prefix 7 gives flag 0x80.
            if (hcEncode) {
                byte[] encoded = Huffman.Encode(data);
                EncodeInteger(buffer, (0x01 << prefixLength), encoded.Length, prefixLength);
                buffer.Write(encoded, 0, encoded.Length);
            } else {
                // Without Huffman coding, the length written is data.Length, the character count.
                EncodeInteger(buffer, 0, data.Length, prefixLength);
                buffer.WriteBytes(StringUtil.GetBytes(data));
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// 解码指令段
        /// </summary>
        /// <param name="stream">要解码的指令段</param>
        /// <param name="prefixLength">前缀长度</param>
        /// <returns>返回解码后的指令段</returns>
        private string DecodeString(TlsBuffer stream, int prefixLength) {
            // The H flag is read before DecodeInteger, which masks it off when it consumes the
            // byte.
            bool huffman = ((stream.GetByteAt(stream.GetPosition()) & (1 << prefixLength)) != 0);
            int length = (int)DecodeInteger(stream, prefixLength);
            byte[] data = stream.ReadBytes(length);
            return (!huffman) ? StringUtil.GetString(data) : Huffman.Decode(data);
        }

        /// <summary>
        /// 编码指令段（编码后的指令段直接写入目标数组）
        /// </summary>
        /// <param name="stream">目标数组</param>
        /// <param name="flags">标志</param>
        /// <param name="n">待编码的整数</param>
        /// <param name="prefixLength">前缀长度</param>
        private static void EncodeInteger(TlsBuffer stream, int flags, long n, int prefixLength) {
            // The position of the first byte is remembered so that flags can be ORed into it
            // afterwards; flags must lie above the prefix bits.
            int start = stream.GetPosition();
            int maxPrefix = (1 << prefixLength) - 1;

            // A value below 2^prefix - 1 fits in the first byte. An all-ones prefix signals that
            // 7-bit continuation bytes follow, least significant group first.
            if (n < maxPrefix) {
                stream.WriteByte((byte)(n & 0xFF));
            } else {
                stream.WriteByte((byte)((maxPrefix) & 0xFF));
                n -= maxPrefix;

                // Example with a 5-bit prefix and n = 1337: the first byte is 31, and the
                // remainder 1306 gives 154 (26 plus the 0x80 continuation bit) and then 10.
                while (n >= 0x80) {
                    stream.WriteByte((byte)((n % 0x80 + 0x80) & 0xFF));
                    n /= 0x80;
                }

                stream.WriteByte((byte)(n & 0xFF));
            }

            stream.SetByteAt(start, (byte)(stream.GetByteAt(start) | flags));
        }

        /// <summary>
        /// 解码指令段
        /// </summary>
        /// <param name="stream">指令流</param>
        /// <param name="prefixLength">前缀长度</param>
        /// <returns>返回解码后的数据</returns>
        private static long DecodeInteger(TlsBuffer stream, int prefixLength) {
            // Reverses EncodeInteger: the first byte's prefix bits are read with the flag bits
            // masked off.
            int maxPrefix = (1 << prefixLength) - 1;
            long result = ((stream.ReadByte() & 0xFF) & maxPrefix);  //指令段的第一个字节

            if (result < maxPrefix) {
                return result;
            }

            int shift = 0;
            int next;

            do {
                next = (stream.ReadByte() & 0xFF);
                // Each byte adds its low 7 bits times 128^k until a byte arrives without the 0x80
                // bit; 31, 154, 10 decode to 31 + 26 + 10 * 128 = 1337.
                result += (next & 0x7F) * (1 << shift);
                shift += 7;
            } while ((next & 0x80) == 0x80);

            return result;
        }

    }
}
