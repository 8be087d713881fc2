/*
 * Runs one bus node from the command line: the first argument is this node's ID, and the remaining
 * arguments are node IPs, numbered from 1 in the order given, with the node whose number equals
 * the ID marked as current. Each typed line is sent, and the Boolean result is printed. Every
 * received message is printed as "sender ID: text". When standard input ends, the bus is stopped
 * and the process returns 0.
 */
using Garretor.Distributed.ID;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;

namespace Garretor.LanBuses.Examples
{
    /// <summary>
    /// 示例节点: LanBusNode 当前节点ID 节点1的IP 节点2的IP ...
    /// 输入 "* 文本" 发给其他所有节点, "+ 文本" 发给所有节点 (含自己), "N 文本" 发给节点N
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 启动节点, 输入结束时停止; 配置有误时打印总线的错误信息并返回1
        /// </summary>
        public static int Main(string[] args)
        {
            // With no arguments args[0] throws, and a non-numeric ID makes int.Parse throw;
            // neither case is caught.
            var currentNodeId = int.Parse(args[0]);
            // For example, arguments "2 A B C" give nodes 1, 2 and 3 with IPs A, B and C, and node
            // 2 is current.
            var config = new Config
            {
                Nodes = args.Skip(1).Select((ip, i) => new UdpNodeInfo
                {
                    NodeId = i + 1,
                    IP = ip,
                    IsCurrent = i + 1 == currentNodeId
                }).ToList()
            };

            using (var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole()))
            {
                UdpLanBus bus;
                try
                {
                    // Configuration problems surface as exceptions from this constructor; only
                    // their message is printed, and the exit code is 1.
                    bus = new UdpLanBus(config, new NodeSequenceIdGenerator(currentNodeId), null,
                        loggerFactory.CreateLogger<UdpLanBus>());
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }

                // The handler is attached before Start, so it is already in place when receiving
                // begins.
                bus.NewData += (node, data) => Console.WriteLine($"{node.NodeId}: {Encoding.UTF8.GetString(data)}");
                bus.Start();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // A limit of 2 keeps any spaces inside the text; a line with no space at all
                    // is skipped.
                    var parts = line.Split(' ', 2);
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    var data = Encoding.UTF8.GetBytes(parts[1]);
                    // .Result blocks until the send finishes; a target ID that matches no node
                    // makes First throw.
                    var result = parts[0] == "*" || parts[0] == "+"
                        ? bus.SendAsync(data, parts[0] == "+").Result
                        : bus.SendToAsync(data, bus.Nodes.First(n => n.NodeId.ToString() == parts[0])).Result;
                    Console.WriteLine(result);
                }

                bus.Stop();
            }

            return 0;
        }
    }
}
