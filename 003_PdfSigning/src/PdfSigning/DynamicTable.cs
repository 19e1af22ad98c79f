/*
 * Keeps a list of QPACK header fields (name and value) that serves either as the fixed static
 * table or as a dynamic table. A static instance is filled once in the constructor and never
 * evicts, so a field's list position is its static index. A dynamic instance appends new fields at
 * the end and charges each one name length plus value length plus 32 against tableSize. It drops
 * the oldest entries whenever tableSize exceeds capacity. Absolute indexes from Insert and for
 * GetEntry count every insertion ever made, and droppedCount converts them to positions in the
 * shortened list.
 */
using System;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    /// QPACK表信息
    /// </summary>
    internal class DynamicTable
    {
        /// <summary>
        /// 是否为动态表
        /// </summary>
        private bool isDynamic;

        /// <summary>
        /// 最大条目数
        /// </summary>
        public long maxEntryCount = 0;

        /// <summary>
        /// 表量增加数
        /// </summary>
        private long insertCount = 0;

        /// <summary>
        /// 对于编码器的表，那么等于设置动态表大小的指令；
        /// 对于解码器的表，该表容量由编码器设置，可以通过大小更新指令来改变表的容量，也可以来自于HTTP/3 SETTINGS帧的参数，将缓存大小调整为零即禁用本端除静态表以外的动态表了。
        /// </summary>
        private long capacity = 0;

        /// <summary>
        /// 动态表的当前大小
        /// </summary>
        public long tableSize = 0;

        /// <summary>
        /// 已知接收的插入数
        /// </summary>
        public long KnownReceivedCount = 0;

        /// <summary>
        /// 已驱逐的条目数
        /// </summary>
        private long droppedCount = 0;

        /// <summary>
        /// 表条目
        /// </summary>
        private App.Core.ObjectList entries = new App.Core.ObjectList();

        /// <summary>
        /// HTTP/3QPACK表
        /// </summary>
        /// <param name="dynamic">是否为动态表</param>
        public DynamicTable(bool dynamic) {
            isDynamic = dynamic;
            //静态表进行初始化
            if (!isDynamic) {
                // Only the static table is prefilled; a dynamic table starts empty, with capacity
                // 0.
                InitStaticTable();
            }
        }

        /// <summary>
        /// 获取动态表最大容量
        /// </summary>
        public long GetCapacity() {
            return capacity;
        }

        /// <summary>
        /// 设置动态表最大容量
        /// </summary>
        /// <param name="value">动态表最大容量</param>
        public void SetCapacity(long value) {
            capacity = value;
            // Only a dynamic table reacts to a capacity change. Lowering capacity below tableSize
            // evicts the oldest entries at once, and a capacity of 0 empties the table, since
            // every entry costs at least 32.
            if (isDynamic) {
                EvictEntries();
            }
        }

        /// <summary>
        /// Removes entries from the front, oldest first, until tableSize fits capacity or none are
        /// left. Example: capacity 100 with entries of sizes 40, 50 and 60 (tableSize 150) drops
        /// the 40 (leaving 110, still too big) and then the 50 (leaving 60), keeps one entry and
        /// adds 2 to droppedCount.
        /// </summary>
        private void EvictEntries() {
            int evicted = 0;
            // evicted counts the entries removed so far and also points at the next oldest one,
            // because the list itself is not changed inside this loop.
            while (tableSize > capacity && evicted < entries.Count) {
                HeaderField oldest = (HeaderField)entries[evicted];
                // Uses the same size formula as Insert, so tableSize goes down by exactly what
                // that entry added.
                tableSize -= (oldest.GetName().Length + oldest.GetValue().Length + 32);
                evicted++;
            }
            if (evicted == 0) {
                return;
            }
            // The surviving entries are copied into a new list in their old order, so the newest
            // entry stays last.
            App.Core.ObjectList remaining = new App.Core.ObjectList();
            for (int i = evicted; i < entries.Count; i++) {
                remaining.Add(entries[i]);
            }
            entries = remaining;
            // droppedCount grows by the number removed, which keeps absolute index = droppedCount
            // + list position true for every remaining entry.
            droppedCount += evicted;
        }

        /// <summary>
        /// 获取表量增加数
        /// </summary>
        public long GetInsertCount() {
            // Counts every Insert since construction, including entries that were later evicted;
            // QpackCodec compares it before and after processing encoder instructions.
            return insertCount;
        }

        /// <summary>
        /// 返回与字段匹配的值
        /// </summary>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        /// <returns>返回匹配索引</returns>
        public int FindExactEntry(string name, string value) {
            //当头部名称和值都能匹配时就返回映射索引
            for (int i = 0; i < entries.Count; i++) {
                HeaderField entry = (HeaderField)entries[i];
                // Names match case-insensitively, but values must match exactly. The result is a
                // list position, which for the static table is the static index; e.g. (":METHOD",
                // "GET") returns 17.
                if (StringUtil.EqualsIgnoreCase(entry.GetName(), name) && entry.GetValue().Equals(value)) {
                    return i;
                }
            }
            // -1 means that no entry has both this name and this value.
            return -1;
        }

        /// <summary>
        /// 通过头部名称匹配列表中的值是否存在
        /// </summary>
        /// <param name="name">头部名称</param>
        /// <returns>返回匹配索引</returns>
        public int FindNameEntry(string name) {
            //当头部名称匹配时就返回映射索引
            for (int i = 0; i < entries.Count; i++) {
                // Returns the first entry with the name, so for a name repeated in the static
                // table, such as ":status", the result is the lowest index, 24.
                if (StringUtil.EqualsIgnoreCase(((HeaderField)entries[i]).GetName(), name)) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 通过索引返回匹配的值
        /// </summary>
        /// <param name="index">索引</param>
        /// <returns>返回QPACK条目的值</returns>
        public HeaderField GetEntry(int index) {
            // Converts an absolute index to a list position by subtracting droppedCount: after 3
            // evictions, absolute index 5 is list position 2. For the static table droppedCount
            // stays 0, so the index is used directly.
            return (HeaderField)entries[(int)(index - droppedCount)];
        }

        /// <summary>
        /// 返回是否可以插入新条目
        /// </summary>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        /// <returns>返回匹配结果</returns>
        public bool CanInsert(string name, string value) {
            // Returns false for every field, so the encoder in QpackCodec never adds fields to its
            // dynamic table.
            return false;  //不向动态表插入新条目
        }

        /// <summary>
        /// 将字段添加进列表里
        /// </summary>
        /// <param name="name">头部名称</param>
        /// <param name="value">头部值</param>
        /// <returns>返回条目下标</returns>
        public int Insert(string name, string value) {
            // The new field goes to the end of the list, where it is the newest entry and the last
            // to be evicted.
            entries.Add((object)new HeaderField(name, value));
            // Entry size is measured in string characters: inserting ("a", "bc") adds 1 + 2 + 32 =
            // 35.
            tableSize += (name.Length + value.Length + 32);  //条目大小
            // The count grows by one on every call, before eviction runs.
            insertCount++;  //表量增加数
            // Eviction runs after the add, so older entries make room for the new one. The new
            // entry is evicted as well only if it alone exceeds capacity, and InsertDecoderEntry
            // rules that out for the decoder table.
            if (isDynamic) {
                // The returned absolute index is droppedCount plus the new entry's list position:
                // with 2 entries dropped and 3 in the list, it is 4.
                EvictEntries();
            }
            //条目进表的下标，对于静态表就为静态表索引，对于动态表就为动态表的绝对索引
            return (int)(droppedCount + entries.Count - 1);
        }

        /// <summary>
        /// 初始化静态表
        /// </summary>
        private void InitStaticTable() {
            // Rebuilds the list from scratch with 99 entries, numbered 0 to 98 in the trailing
            // comments. Their order must not change, because these positions are the static
            // indexes that QpackCodec writes and reads.
            entries = new App.Core.ObjectList();

            // Entries with empty values mostly serve name references: FindExactEntry matches them
            // only for an empty value, and otherwise FindNameEntry finds the name.
            entries.Add((object)new HeaderField(":authority", ""));  //0
            entries.Add((object)new HeaderField(":path", "/"));  //1
            entries.Add((object)new HeaderField("age", "0"));  //2
            entries.Add((object)new HeaderField("content-disposition", ""));  //3
            entries.Add((object)new HeaderField("content-length", "0"));  //4
            entries.Add((object)new HeaderField("cookie", ""));  //5
            entries.Add((object)new HeaderField("date", ""));  //6
            entries.Add((object)new HeaderField("etag", ""));  //7
            entries.Add((object)new HeaderField("if-modified-since", ""));  //8
            entries.Add((object)new HeaderField("if-none-match", ""));  //9
            entries.Add((object)new HeaderField("last-modified", ""));  //10
            entries.Add((object)new HeaderField("link", ""));  //11
            entries.Add((object)new HeaderField("location", ""));  //12
            entries.Add((object)new HeaderField("referer", ""));  //13
            entries.Add((object)new HeaderField("set-cookie", ""));  //14
            // Entries with the same name sit next to each other, so FindNameEntry returns the
            // first of a group, e.g. 15 for ":method".
            entries.Add((object)new HeaderField(":method", "CONNECT"));  //15
            entries.Add((object)new HeaderField(":method", "DELETE"));  //16
            entries.Add((object)new HeaderField(":method", "GET"));  //17
            entries.Add((object)new HeaderField(":method", "HEAD"));  //18
            entries.Add((object)new HeaderField(":method", "OPTIONS"));  //19
            entries.Add((object)new HeaderField(":method", "POST"));  //20
            entries.Add((object)new HeaderField(":method", "PUT"));  //21
            entries.Add((object)new HeaderField(":scheme", "http"));  //22
            entries.Add((object)new HeaderField(":scheme", "https"));  //23
            entries.Add((object)new HeaderField(":status", "103"));  //24
            entries.Add((object)new HeaderField(":status", "200"));  //25
            entries.Add((object)new HeaderField(":status", "304"));  //26
            entries.Add((object)new HeaderField(":status", "404"));  //27
            entries.Add((object)new HeaderField(":status", "503"));  //28
            entries.Add((object)new HeaderField("accept", "*/*"));  //29
            entries.Add((object)new HeaderField("accept", "application/dns-message"));  //30
            entries.Add((object)new HeaderField("accept-encoding", "gzip, deflate, br"));  //31
            entries.Add((object)new HeaderField("accept-ranges", "bytes"));  //32
            entries.Add((object)new HeaderField("access-control-allow-headers", "cache-control"));  //33
            entries.Add((object)new HeaderField("access-control-allow-headers", "content-type"));  //34
            entries.Add((object)new HeaderField("access-control-allow-origin", "*"));  //35
            entries.Add((object)new HeaderField("cache-control", "max-age=0"));  //36
            entries.Add((object)new HeaderField("cache-control", "max-age=2592000"));  //37
            entries.Add((object)new HeaderField("cache-control", "max-age=604800"));  //38
            entries.Add((object)new HeaderField("cache-control", "no-cache"));  //39
            entries.Add((object)new HeaderField("cache-control", "no-store"));  //40
            entries.Add((object)new HeaderField("cache-control", "public, max-age=31536000"));  //41
            entries.Add((object)new HeaderField("content-encoding", "br"));  //42
            entries.Add((object)new HeaderField("content-encoding", "gzip"));  //43
            entries.Add((object)new HeaderField("content-type", "application/dns-message"));  //44
            entries.Add((object)new HeaderField("content-type", "application/javascript"));  //45
            entries.Add((object)new HeaderField("content-type", "application/json"));  //46
            entries.Add((object)new HeaderField("content-type", "application/x-www-form-urlencoded"));  //47
            entries.Add((object)new HeaderField("content-type", "image/gif"));  //48
            entries.Add((object)new HeaderField("content-type", "image/jpeg"));  //49
            entries.Add((object)new HeaderField("content-type", "image/png"));  //50
            entries.Add((object)new HeaderField("content-type", "text/css"));  //51
            entries.Add((object)new HeaderField("content-type", "text/html; charset=utf-8"));  //52
            entries.Add((object)new HeaderField("content-type", "text/plain"));  //53
            entries.Add((object)new HeaderField("content-type", "text/plain;charset=utf-8"));  //54
            entries.Add((object)new HeaderField("range", "bytes=0-"));  //55
            entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000"));  //56
            entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains"));  //57
            entries.Add((object)new HeaderField("strict-transport-security", "max-age=31536000;includesubdomains;preload"));  //58
            entries.Add((object)new HeaderField("vary", "accept-encoding"));  //59
            entries.Add((object)new HeaderField("vary", "origin"));  //60
            entries.Add((object)new HeaderField("x-content-type-options", "nosniff"));  //61
            entries.Add((object)new HeaderField("x-xss-protection", "1; mode=block"));  //62
            entries.Add((object)new HeaderField(":status", "100"));  //63
            entries.Add((object)new HeaderField(":status", "204"));  //64
            entries.Add((object)new HeaderField(":status", "206"));  //65
            entries.Add((object)new HeaderField(":status", "302"));  //66
            entries.Add((object)new HeaderField(":status", "400"));  //67
            entries.Add((object)new HeaderField(":status", "403"));  //68
            entries.Add((object)new HeaderField(":status", "421"));  //69
            entries.Add((object)new HeaderField(":status", "425"));  //70
            entries.Add((object)new HeaderField(":status", "500"));  //71
            entries.Add((object)new HeaderField("accept-language", ""));  //72
            entries.Add((object)new HeaderField("access-control-allow-credentials", "FALSE"));  //73
            entries.Add((object)new HeaderField("access-control-allow-credentials", "TRUE"));  //74
            entries.Add((object)new HeaderField("access-control-allow-headers", "*"));  //75
            entries.Add((object)new HeaderField("access-control-allow-methods", "get"));  //76
            entries.Add((object)new HeaderField("access-control-allow-methods", "get, post, options"));  //77
            entries.Add((object)new HeaderField("access-control-allow-methods", "options"));  //78
            entries.Add((object)new HeaderField("access-control-expose-headers", "content-length"));  //79
            entries.Add((object)new HeaderField("access-control-request-headers", "content-type"));  //80
            entries.Add((object)new HeaderField("access-control-request-method", "get"));  //81
            entries.Add((object)new HeaderField("access-control-request-method", "post"));  //82
            entries.Add((object)new HeaderField("alt-svc", "clear"));  //83
            entries.Add((object)new HeaderField("authorization", ""));  //84
            entries.Add((object)new HeaderField("content-security-policy",
                    "script-src 'none';object-src 'none';base-uri 'none'"));  //85
            entries.Add((object)new HeaderField("early-data", "1"));  //86
            entries.Add((object)new HeaderField("expect-ct", ""));  //87
            entries.Add((object)new HeaderField("forwarded", ""));  //88
            entries.Add((object)new HeaderField("if-range", ""));  //89
            entries.Add((object)new HeaderField("origin", ""));  //90
            entries.Add((object)new HeaderField("purpose", "prefetch"));  //91
            entries.Add((object)new HeaderField("server", ""));  //92
            entries.Add((object)new HeaderField("timing-allow-origin", "*"));  //93
            entries.Add((object)new HeaderField("upgrade-insecure-requests", "1"));  //94
            entries.Add((object)new HeaderField("user-agent", ""));  //95
            entries.Add((object)new HeaderField("x-forwarded-for", ""));  //96
            entries.Add((object)new HeaderField("x-frame-options", "deny"));  //97
            entries.Add((object)new HeaderField("x-frame-options", "sameorigin"));  //98
        }
    }
}
