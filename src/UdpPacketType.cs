namespace Garretor.LanBuses
{
    /// <summary>
    /// UDP操作类型
    /// </summary>
    public enum UdpPacketType : byte
    {
        /// <summary>
        /// 响应
        /// </summary>
        Response,

        /// <summary>
        /// 确认收到响应
        /// </summary>
        ConfirmResponse,

        /// <summary>
        /// 消息
        /// </summary>
        Message,
    }
}
