/*
 * Finds the first node whose IP string equals the given one and reports whether any matched.
 */
using System.Linq;

namespace Garretor.LanBuses
{
    public static class NodeCollectionExtensions
    {
        public static bool TryGetNodeByIP(this NodeCollection<UdpNode> nodes, string ip, out UdpNode node)
        {
            node = nodes.FirstOrDefault(n => n.IP == ip);

            return !(node is null);
        }
    }
}
