/*
 * Each test starts example node processes in separate network namespaces, types command lines into
 * one of them and waits for lines printed by the nodes. The sender prints True or False as the
 * send result, and receivers print "sender ID: text". Absence checks use Count only after the
 * expected lines have appeared. Disposing a node closes its input, which lets it stop its bus.
 */
using System.Threading;
using Xunit;

namespace Garretor.LanBuses.Tests
{
    /// <summary>
    /// The bus's jobs, run as users run it: example nodes in the test LAN (needs root and stubs/lan.sh).
    /// </summary>
    public class LanBusJobTests
    {
        [Fact]
        public void SendToAllOthers_OthersReceive_SenderDoesNot()
        {
            using var node1 = new LanNode(1);
            using var node2 = new LanNode(2);
            using var node3 = new LanNode(3);

            node1.Type("* hello");

            node1.WaitFor("True");
            node2.WaitFor("1: hello");
            node3.WaitFor("1: hello");
            // This zero count is read only after the sender has printed True and both other nodes
            // have printed the message.
            Assert.Equal(0, node1.Count("1: hello"));
        }

        [Fact]
        public void SendToAllIncludingSender_SenderReceivesToo()
        {
            using var node1 = new LanNode(1);
            using var node2 = new LanNode(2);

            node1.Type("+ hi");

            node1.WaitFor("True");
            node1.WaitFor("1: hi");
            node2.WaitFor("1: hi");
        }

        [Fact]
        public void SendToOneNode_OnlyThatNodeReceives()
        {
            using var node1 = new LanNode(1);
            using var node2 = new LanNode(2);
            using var node3 = new LanNode(3);

            node1.Type("3 only you");

            node1.WaitFor("True");
            node3.WaitFor("1: only you");
            Assert.Equal(0, node2.Count("1: only you"));
        }

        [Fact]
        public void SendToNodeThatDoesNotAnswer_FalseAfterRetries()
        {
            using var node1 = new LanNode(1);

            node1.Type("3 anyone");

            node1.WaitFor("False");
            // Node 3's address is configured, but no process runs there, so the test expects the
            // bus's no-response log line three times before False.
            Assert.Equal(3, node1.Count("收不到响应"));
        }

        [Fact]
        public void SendToUnreachableNode_ThrowsTheSocketError()
        {
            // 192.0.2.1 has no route in the test LAN, so the socket send fails at once.
            using var node1 = new LanNode(1, 1, "192.0.2.1");

            node1.Type("2 far");

            // The send's exception escapes .Result uncaught, and its inner exception appears on a
            // line starting with "--->"; LanNode trims lines, so leading spaces do not matter.
            node1.WaitFor("---> System.Net.Sockets.SocketException (101): Network is unreachable");
        }

        [Fact]
        public void Receive_DropsDatagramFromUnknownAddress()
        {
            using var node1 = new LanNode(1);
            // Node 4 knows nodes 1 to 4, but node 1 knows only nodes 1 to 3, so node 1 must treat
            // node 4's address as an unknown source.
            using var node4 = new LanNode(4, nodeCount: 4);

            node4.Type("1 who");

            node4.WaitFor("False");
            node1.WaitFor("收到未知来源的数据包,IP:" + LanNode.IP(4), 3);
            Assert.Equal(0, node1.Count("4: who"));
        }

        [Fact]
        public void Receive_DeliversResentMessageOnce()
        {
            using var node1 = new LanNode(1);
            // [data length 3]["dup"][Message][message id 7], sent twice from node 2's address.
            var datagram = @"\x03\0\0\0dup\x02\x07\0\0\0\0\0\0\0";
            // bash's /dev/udp redirection sends each printf as a single datagram from node 2's
            // namespace, so node 1 sees node 2's IP as the source.
            var send = $"for i in 1 2; do printf '{datagram}' > /dev/udp/{LanNode.IP(1)}/1024; done";
            using (var sender = LanNode.Run(2, new[] { "bash", "-c", send }))
            {
                sender.WaitForExit();
            }

            node1.WaitFor("2: dup");
            // The pause gives a second delivery time to appear before the count is checked.
            Thread.Sleep(300);
            Assert.Equal(1, node1.Count("2: dup"));
        }
    }
}
