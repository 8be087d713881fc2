using System;
using System.Buffers.Binary;
using System.IO;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 接收数据包
    /// </summary>
    /// <typeparam name="TNode">节点类型</typeparam>
    public class PacketReceive<TNode> : IDisposable
    {
        private readonly Action<PacketReceive<TNode>> _release;

        private int _length;

        private int _position;

        /// <summary>
        /// 接收数据包
        /// </summary>
        /// <param name="size">缓冲区大小</param>
        /// <param name="release">释放时归还数据包的方法</param>
        public PacketReceive(int size, Action<PacketReceive<TNode>> release = null)
        {
            Buffer = new byte[size];
            _release = release;
        }

        /// <summary>
        /// 接收缓冲区
        /// </summary>
        public byte[] Buffer { get; }

        /// <summary>
        /// 发送方节点
        /// </summary>
        public TNode Node { get; set; }

        /// <summary>
        /// 二级头长度
        /// </summary>
        public int Header2Length { get; set; }

        /// <summary>
        /// 设置收到的数据包长度, 读取位置移到末尾
        /// </summary>
        /// <param name="length">长度</param>
        public void SetPacketLength(int length)
        {
            _length = length;
            _position = length;
        }

        /// <summary>
        /// 移动读取位置
        /// </summary>
        /// <param name="offset">偏移</param>
        /// <param name="origin">起点</param>
        public void Seek(int offset, SeekOrigin origin)
        {
            _position = offset + origin switch
            {
                SeekOrigin.Begin => 0,
                SeekOrigin.Current => _position,
                _ => _length
            };
        }

        /// <summary>
        /// 读取字节
        /// </summary>
        public byte ReadByte() => Buffer[_position++];

        /// <summary>
        /// 读取整数
        /// </summary>
        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(ReadSpan(sizeof(int)));

        /// <summary>
        /// 读取长整数
        /// </summary>
        public long ReadLong() => BinaryPrimitives.ReadInt64LittleEndian(ReadSpan(sizeof(long)));

        /// <summary>
        /// 读取字节数组
        /// </summary>
        /// <param name="count">字节数</param>
        public byte[] ReadBytes(int count) => ReadSpan(count).ToArray();

        private ReadOnlySpan<byte> ReadSpan(int count)
        {
            var span = Buffer.AsSpan(_position, count);
            _position += count;
            return span;
        }

        void IDisposable.Dispose()
        {
            _release?.Invoke(this);
        }
    }
}
