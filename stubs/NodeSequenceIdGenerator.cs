// 替身: 代替外部包 Garretor.Distributed.ID 中供调用方传入的ID生成器.
using System.Threading;

namespace Garretor.Distributed.ID
{
    /// <summary>
    /// 按节点划分的序列ID生成器: 高位为节点ID, 低位为计数, 同一局域网内各节点的ID不重复
    /// </summary>
    public class NodeSequenceIdGenerator : IIDGenerator<long>
    {
        private readonly long _nodeBits;

        private long _sequence;

        /// <summary>
        /// 按节点划分的序列ID生成器
        /// </summary>
        /// <param name="nodeId">节点ID</param>
        public NodeSequenceIdGenerator(int nodeId)
        {
            _nodeBits = (long)nodeId << 32;
        }

        /// <summary>
        /// 生成下一个ID
        /// </summary>
        public long NextId() => _nodeBits | (uint)Interlocked.Increment(ref _sequence);
    }
}
