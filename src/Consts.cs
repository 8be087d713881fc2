namespace Garretor.LanBuses
{
    /// <summary>
    /// 参数
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// Udp监测包限制
        /// </summary>
        public const int UdpPackageSizeLimit = 65507;
    }
}
