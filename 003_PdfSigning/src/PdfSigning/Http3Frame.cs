/*
 * Base class for the HTTP/3 frame classes: each frame is a type plus a payload byte array, and
 * subclasses map the payload to and from their own fields. Sending goes through WriteTo, which
 * first lets the subclass rebuild the payload and then writes the type and a length-prefixed
 * payload. Receiving goes through ReadFrame, which parses one whole frame from the front of a
 * buffer, picks the subclass by type, loads the payload so the subclass can decode it, and removes
 * the consumed bytes.
 */
using System;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    ///  该类为HTTP/3帧类的基类
    /// </summary>
    internal class Http3Frame
    {
        //常量
        /// <summary>
        /// DATA帧ID
        /// </summary>
        public const int DataFrameType = 0x0;

        /// <summary>
        /// HEADERS帧ID
        /// </summary>
        public const int HeadersFrameType = 0x1;

        /// <summary>
        /// CANCEL_PUSH帧ID
        /// </summary>
        public const int CancelPushFrameType = 0x3;

        /// <summary>
        /// SETTINGS帧ID
        /// </summary>
        public const int SettingsFrameType = 0x4;

        /// <summary>
        /// PUSH_PROMISE帧ID
        /// </summary>
        public const int PushPromiseFrameType = 0x5;

        /// <summary>
        /// GOAWAY帧ID
        /// </summary>
        public const int GoAwayFrameType = 0x7;

        /// <summary>
        /// MAX_PUSH_ID帧ID
        /// </summary>
        public const int MaxPushIdFrameType = 0xd;

        /// <summary>
        /// 帧类型
        /// </summary>
        protected internal long FrameType;

        /// <summary>
        /// 已根据帧类型反序列化的帧信息集合
        /// </summary>
        protected internal byte[] Payload2 = SecurityProviderBase.EmptyBytes;

        /// <summary>
        /// 获取帧类型
        /// </summary>
        public long GetFrameType() {
            return FrameType;
        }

        /// <summary>
        /// 序列化帧
        /// </summary>
        /// <param name="muxStream">序列化数据容器</param>
        public void WriteTo(PacketBuffer muxStream) {
            // This call must come first, because frames with fields (push IDs, settings) refresh
            // Payload2 only here; writing without it would send stale bytes.
            EncodePayload();
            muxStream.WriteVarInt(FrameType);
            muxStream.WriteLengthPrefixedBytes(Payload2);
        }

        /// <summary>
        /// 流数据转成帧对象
        /// </summary>
        /// <param name="bytes">帧数据</param>
        public void LoadPayload(byte[] bytes) {
            // An empty payload skips decoding and leaves the subclass fields at their defaults,
            // such as -1 for push IDs.
            Payload2 = StringUtil.CopyBytes(bytes);
            if (Payload2.Length != 0) {
                DecodePayload();
            }
        }

        /// <summary>
        /// The base versions do nothing, so frames that do not override them keep Payload2 exactly
        /// as it was set.
        /// </summary>
        protected internal virtual void EncodePayload() { }
        protected internal virtual void DecodePayload() { }

        /// <summary>
        /// 设置帧信息
        /// </summary>
        /// <param name="bytes">帧信息字节数组</param>
        protected internal void SetPayload(byte[] bytes) {
            // A null argument is stored as the shared empty array, so Payload2.Length can be read
            // without a null check.
            if (bytes == null) {
                Payload2 = SecurityProviderBase.EmptyBytes;
                return;
            }
            Payload2 = StringUtil.CopyBytes(bytes);
        }

        /// <summary>
        /// 读取一个帧
        /// </summary>
        /// <param name="muxStream">接收数据流</param>
        /// <returns>返回读取到的类</returns>
        public static Http3Frame ReadFrame(PacketBuffer muxStream) {
            // A frame needs at least one byte each for its type and its length, so fewer than two
            // bytes cannot hold one; null tells the caller to wait for more data.
            if (muxStream.GetLength() < 2) {
                return null;
            }
            int frameType = -1;  //帧类型
            int length = -1;  //帧长度
            int start = muxStream.GetPosition();
            Http3Frame frame = null;
            try {
                frameType = (int)muxStream.ReadVarInt();
                length = (int)muxStream.ReadVarInt();
            } catch (Exception) {
                // If reading either varint throws, the position goes back to start, so the same
                // bytes can be parsed again later.
                muxStream.SetPosition(start);
                return null;
            }
            // The payload has not fully arrived yet, so the position is rewound and null returned
            // rather than reading a partial frame.
            if (muxStream.GetRemaining() < length) {
                muxStream.SetPosition(start);
                return null;
            }

            switch (frameType) {
                case DataFrameType:
                    frame = new DataFrame2();  //帧类型0：DATA
                    break;
                case HeadersFrameType:
                    frame = new HeadersFrame();  //帧类型1：HEADER
                    break;
                case CancelPushFrameType:
                    frame = new CancelPushFrame();  //帧类型3：CANCEL_PUSH
                    break;
                case SettingsFrameType:
                    frame = new SettingsFrame2();  //帧类型4：SETTINGS
                    break;
                case PushPromiseFrameType:
                    frame = new PushPromiseFrame2();  //帧类型5：PUSH_PROMISE
                    break;
                case GoAwayFrameType:
                    frame = new GoAwayFrame2();  //帧类型7：GOAWAY
                    break;
                case MaxPushIdFrameType:
                    frame = new MaxPushIdFrame();  //帧类型13：MAX_PUSH_ID
                    break;
                default:
                    // An unknown type is skipped: its payload is read and dropped, the consumed
                    // bytes are removed, and parsing restarts on the next frame, so callers only
                    // receive the seven known types.
                    if (length > 0) {
                        muxStream.ReadBytes(length);  //未知帧类型，跳过帧
                    }
                    muxStream.RemoveRange(0, muxStream.GetPosition());
                    muxStream.Rewind();
                    return ReadFrame(muxStream);
            }
            // Consumed bytes are cut from the front and the position is reset to 0, so the buffer
            // then holds only unread data and the next call starts at a frame boundary.
            frame.LoadPayload(muxStream.ReadBytes(length));
            muxStream.RemoveRange(0, muxStream.GetPosition());
            muxStream.Rewind();
            return frame;
        }
    }
}
