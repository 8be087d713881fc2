/*
 * A fixed-size byte buffer that is filled from the start in little-endian order, with Position
 * counting the bytes written so far. Buffer exposes only that written prefix. Dispose resets
 * Position and passes the packet to its release callback, which PacketPool supplies so that the
 * packet returns to the pool for reuse.
 */
using System;
using System.Buffers.Binary;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 发送数据包
    /// </summary>
    public class PacketSend : IDisposable
    {
        private readonly byte[] _buffer;

        private readonly Action<PacketSend> _release;

        /// <summary>
        /// 发送数据包
        /// </summary>
        /// <param name="size">缓冲区大小</param>
        /// <param name="release">释放时归还数据包的方法</param>
        public PacketSend(int size, Action<PacketSend> release = null)
        {
            _buffer = new byte[size];
            _release = release;
        }

        /// <summary>
        /// 写入位置, 即已写入的字节数
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// 二级头长度
        /// </summary>
        public int Header2Length { get; set; }

        /// <summary>
        /// 已写入的数据
        /// </summary>
        public ArraySegment<byte> Buffer => new ArraySegment<byte>(_buffer, 0, Position);

        /// <summary>
        /// 写入字节
        /// </summary>
        public void WriteByte(byte value) => _buffer[Position++] = value;

        /// <summary>
        /// 写入整数
        /// </summary>
        public void WriteInt(int value)
        {
            // Starting at Position 0, WriteInt(3) writes bytes 03 00 00 00 and moves Position to
            // 4; a write that does not fit throws before Position moves.
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(Position), value);
            Position += sizeof(int);
        }

        /// <summary>
        /// 写入长整数
        /// </summary>
        public void WriteLong(long value)
        {
            BinaryPrimitives.WriteInt64LittleEndian(_buffer.AsSpan(Position), value);
            Position += sizeof(long);
        }

        /// <summary>
        /// 写入字节数组
        /// </summary>
        public void WriteBytes(byte[] data)
        {
            // If data does not fit in the remaining buffer, CopyTo throws and Position stays
            // unchanged.
            data.CopyTo(_buffer, Position);
            Position += data.Length;
        }

        /// <summary>
        /// 清空并归还数据包
        /// </summary>
        public void Dispose()
        {
            // The reset comes before the release, so a packet taken from the pool again starts
            // empty; old bytes remain in the array, but Buffer shows none of them.
            Position = 0;
            _release?.Invoke(this);
        }
    }
}
