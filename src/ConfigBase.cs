using System.Collections.Generic;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 总线配置基类
    /// </summary>
    /// <typeparam name="TNodeInfo">节点信息类型</typeparam>
    public class ConfigBase<TNodeInfo> where TNodeInfo : NodeInfo
    {
        /// <summary>
        /// 节点列表
        /// </summary>
        public List<TNodeInfo> Nodes { get; set; } = new List<TNodeInfo>();
    }
}
