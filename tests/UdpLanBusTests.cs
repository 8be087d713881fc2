/*
 * Checks that the UdpLanBus constructor rejects two bad configurations: both nodes on the same IP,
 * and a current IP that no local network interface has. The test asserts only that the expected
 * reason appears in the message.
 */
using System;
using System.Collections.Generic;
using Garretor.Distributed.ID;
using Xunit;

namespace Garretor.LanBuses.Tests
{
    public class UdpLanBusTests
    {
        // 192.0.2.0/24 is a documentation range that no host here has; no traffic is sent.
        [Theory]
        [InlineData("127.0.0.1", "127.0.0.1", "相同的IP")]
        [InlineData("192.0.2.1", "192.0.2.2", "不存在IP地址\"192.0.2.1\"")]
        public void Constructor_RefusesBadConfig(string currentIP, string otherIP, string reason)
        {
            var config = new Config
            {
                Nodes = new List<UdpNodeInfo>
                {
                    new UdpNodeInfo { NodeId = 1, IP = currentIP, IsCurrent = true },
                    new UdpNodeInfo { NodeId = 2, IP = otherIP },
                }
            };

            // Assert.Throws requires exactly System.Exception; a derived exception type would fail
            // the test.
            var ex = Assert.Throws<Exception>(() => new UdpLanBus(config, new NodeSequenceIdGenerator(1), null));

            Assert.Contains(reason, ex.Message);
        }
    }
}
