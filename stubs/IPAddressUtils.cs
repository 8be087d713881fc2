// 替身: 代替外部包 Garretor.Net 的 IP 地址工具, 只含总线调用的成员.
using System.Linq;
using System.Net.NetworkInformation;

namespace Garretor.Net
{
    /// <summary>
    /// IP地址工具
    /// </summary>
    public static class IPAddressUtils
    {
        /// <summary>
        /// 本机某个网卡是否有该IP地址
        /// </summary>
        /// <param name="ip">IP地址</param>
        public static bool ExistsIPAddress(string ip)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.ToString() == ip);
        }
    }
}
