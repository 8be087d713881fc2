namespace Garretor.LanBuses
{
    /// <summary>
    /// 监控头
    /// </summary>
    public struct UdpLanBusHeader
    {
        /// <summary>
        /// 协议类型
        /// </summary>
        public UdpPacketType UdpPacketType { get; set; }

        /// <summary>
        /// 消息Id
        /// </summary>
        public long MessageId { get; set; }
    }
}
