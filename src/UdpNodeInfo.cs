namespace Garretor.LanBuses
{
    /// <summary>
    ///Udp节点信息
    /// </summary>
    public class UdpNodeInfo : NodeInfo
    {
        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; }
    }
}
