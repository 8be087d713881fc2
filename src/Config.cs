namespace Garretor.LanBuses
{
    /// <summary>
    /// 总线配置信息
    /// </summary>
    public class Config : ConfigBase<UdpNodeInfo>
    {
        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; } = 1024;

        /// <summary>
        /// 组播地址
        /// </summary>
        public string MulticastAddress { get; set; } = "239.239.239.239";

        /// <summary>
        /// 超时
        /// </summary>
        public int Timout { get; set; } = 100;

        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryTimes { get; set; } = 2;
    }
}
