namespace Garretor.LanBuses
{
    /// <summary>
    /// 运行时节点基类
    /// </summary>
    /// <typeparam name="TNode">节点类型</typeparam>
    /// <typeparam name="TNodeInfo">节点信息类型</typeparam>
    public abstract class NodeBase<TNode, TNodeInfo>
        where TNode : NodeBase<TNode, TNodeInfo>
        where TNodeInfo : NodeInfo
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public int NodeId { get; set; }
    }
}
