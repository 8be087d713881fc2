using Garretor.Distributed.ID;
using Garretor.TimeSetters;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 消息总线基类
    /// 数据包: [数据长度(int)][数据][二级头]
    /// </summary>
    /// <typeparam name="TConfig">配置类型</typeparam>
    /// <typeparam name="TNode">节点类型</typeparam>
    /// <typeparam name="TNodeInfo">节点信息类型</typeparam>
    public abstract class LanBusBase<TConfig, TNode, TNodeInfo>
        where TConfig : ConfigBase<TNodeInfo>
        where TNode : NodeBase<TNode, TNodeInfo>, new()
        where TNodeInfo : NodeInfo
    {
        /// <summary>
        /// 基础头长度: 数据长度
        /// </summary>
        protected const int HeaderDefineLength = sizeof(int);

        /// <summary>
        /// 消息总线基类
        /// </summary>
        /// <param name="config">配置</param>
        /// <param name="messageIdGenerator">消息ID生成器</param>
        /// <param name="timerSetter">定时器设置</param>
        /// <param name="logger">日志</param>
        protected LanBusBase(TConfig config,
            IIDGenerator<long> messageIdGenerator,
            ITimerSetter timerSetter,
            ILogger logger = null)
        {
            Config = config;
            MessageIdGenerator = messageIdGenerator;
            Nodes.AddRange(config.Nodes.Select(n => new TNode { NodeId = n.NodeId }));
            PacketSendPool = new PacketPool<PacketSend>(release => new PacketSend(Consts.UdpPackageSizeLimit, release));
            PacketReceivePool = new PacketPool<PacketReceive<TNode>>(release => new PacketReceive<TNode>(Consts.UdpPackageSizeLimit, release));
        }

        /// <summary>
        /// 收到新数据, 参数为发送方节点和数据
        /// </summary>
        public event Action<TNode, byte[]> NewData;

        /// <summary>
        /// 配置
        /// </summary>
        public TConfig Config { get; }

        /// <summary>
        /// 节点列表, 含当前节点
        /// </summary>
        public NodeCollection<TNode> Nodes { get; } = new NodeCollection<TNode>();

        /// <summary>
        /// 消息ID生成器
        /// </summary>
        protected IIDGenerator<long> MessageIdGenerator { get; }

        /// <summary>
        /// 发送数据包池
        /// </summary>
        protected PacketPool<PacketSend> PacketSendPool { get; }

        /// <summary>
        /// 接收数据包池
        /// </summary>
        protected PacketPool<PacketReceive<TNode>> PacketReceivePool { get; }

        /// <summary>
        /// 二级头长度
        /// </summary>
        protected abstract int Header2Length { get; }

        /// <summary>
        /// 启动
        /// </summary>
        public virtual void Start()
        {
        }

        /// <summary>
        /// 停止
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// 最大数据大小
        /// </summary>
        public abstract int GetMaxDataSize();

        /// <summary>
        /// 向所有节点发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="includeSender">是否包含自己</param>
        /// <returns>是否收到响应</returns>
        public Task<bool> SendAsync(byte[] data, bool includeSender = false)
        {
            return SendAsync(data, packet => SendMethodAsync(packet, includeSender));
        }

        /// <summary>
        /// 向指定节点发送数据
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="node">目标节点</param>
        /// <returns>是否收到响应</returns>
        public Task<bool> SendToAsync(byte[] data, TNode node)
        {
            return SendAsync(data, packet => SendToMethodAsync(packet, node));
        }

        private async Task<bool> SendAsync(byte[] data, Func<PacketSend, Task<bool>> send)
        {
            using (var packet = PacketSendPool.Get())
            {
                packet.WriteInt(data.Length);
                packet.WriteBytes(data);

                return await send(packet);
            }
        }

        /// <summary>
        /// 向所有节点发送数据包
        /// </summary>
        protected abstract Task<bool> SendMethodAsync(PacketSend packet, bool includeSender = false);

        /// <summary>
        /// 向指定节点发送数据包
        /// </summary>
        protected abstract Task<bool> SendToMethodAsync(PacketSend packet, TNode tagNode);

        /// <summary>
        /// 读出数据, 触发NewData
        /// </summary>
        /// <param name="packet">收到的数据包</param>
        protected void OnNewData(PacketReceive<TNode> packet)
        {
            packet.Seek(0, SeekOrigin.Begin);
            var data = packet.ReadBytes(packet.ReadInt());

            NewData?.Invoke(packet.Node, data);
        }
    }
}
