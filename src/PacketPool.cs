using System;
using System.Collections.Concurrent;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 数据包池, 数据包释放时归还
    /// </summary>
    /// <typeparam name="TPacket">数据包类型</typeparam>
    public class PacketPool<TPacket>
    {
        private readonly ConcurrentBag<TPacket> _packets = new ConcurrentBag<TPacket>();

        private readonly Func<Action<TPacket>, TPacket> _create;

        /// <summary>
        /// 数据包池
        /// </summary>
        /// <param name="create">创建数据包, 参数为归还数据包的方法</param>
        public PacketPool(Func<Action<TPacket>, TPacket> create)
        {
            _create = create;
        }

        /// <summary>
        /// 取出数据包
        /// </summary>
        public TPacket Get() => _packets.TryTake(out var packet) ? packet : _create(_packets.Add);
    }
}
