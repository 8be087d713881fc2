using System.Collections.Generic;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 节点集合
    /// </summary>
    /// <typeparam name="TNode">节点类型</typeparam>
    public class NodeCollection<TNode> : List<TNode>
    {
    }
}
