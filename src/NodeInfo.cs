namespace Garretor.LanBuses
{
    /// <summary>
    /// 节点信息
    /// </summary>
    public class NodeInfo
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public int NodeId { get; set; }

        /// <summary>
        /// 是否为当前节点
        /// </summary>
        public bool IsCurrent { get; set; }
    }
}
