using System.Net;

namespace Garretor.LanBuses
{
    /// <summary>
    /// Udp节点
    /// </summary>
    public class UdpNode : NodeBase<UdpNode, UdpNodeInfo>
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// IP终端
        /// </summary>
        internal IPEndPoint IPEndPoint { get; set; }
    }
}
