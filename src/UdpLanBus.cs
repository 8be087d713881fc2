/*
 * Carries packets between configured nodes over one UDP socket, to one node or to a multicast
 * group, and confirms each delivery with a three-step exchange keyed by a generated message id.
 * The sender registers an unstarted task for the id and waits. The receiver answers each copy with
 * Response but passes only the first to OnNewData, caching the id. A Response makes the sender
 * reply ConfirmResponse and start its task, and ConfirmResponse clears the receiver's cache entry.
 * Start opens the socket and the receive loop, so it must run before sends; Stop ends both.
 */
using Garretor.Distributed.ID;
using Garretor.Net;
using Garretor.Retries;
using Garretor.TimeSetters;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Garretor.LanBuses
{
    /// <summary>
    /// 消息总线
    /// </summary>
    public class UdpLanBus : LanBusBase<Config, UdpNode, UdpNodeInfo>
    {
        /// <summary>
        /// UDP头长度
        /// </summary>
        private static readonly int _headerLength;

        /// <summary>
        /// 最大数据大小
        /// </summary>
        private static readonly int _maxDataSize = 0;

        /// <summary>
        /// SOCKET
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// 任意终端地址
        /// </summary>
        private readonly IPEndPoint _anyEndPoint = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// 组播终端
        /// </summary>
        private readonly IPEndPoint _multicastEndPoint;

        /// <summary>
        /// 日志实例
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Cancelled by Stop; the receive loop checks it before each receive and leaves once it is
        /// set.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource
            = new CancellationTokenSource();

        /// <summary>
        /// 响应任务列表
        /// </summary>
        private readonly ConcurrentDictionary<long, Task<bool>> _responseTasks = new ConcurrentDictionary<long, Task<bool>>();

        /// <summary>
        /// 消息缓存
        /// </summary>
        private readonly MemoryCache _msgCache = new MemoryCache("MsgCache");

        /// <summary>
        /// 组播发送锁, 组播回环是整个SOCKET的设置
        /// </summary>
        private readonly SemaphoreSlim _multicastLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 消息总线
        /// </summary>
        /// <param name="config">配置</param>
        /// <param name="logger">日志</param>
        public UdpLanBus(Config config,
            IIDGenerator<long> messageIdGenerator,
            ITimerSetter timerSetter,
            ILogger<UdpLanBus> logger = null) : base(config, messageIdGenerator, timerSetter, logger)
        {
            // Every Message send draws its id from this generator, and the receiver's duplicate
            // check relies on those ids.
            Check.NotNull(messageIdGenerator, nameof(messageIdGenerator));

            // Incoming packets are matched to nodes by IP alone, so two nodes sharing an IP could
            // not be told apart. Nodes with no IP set all group under a null key, so two or more
            // of them also fail here.
            if (config.Nodes.GroupBy(n => n.IP).Any(g => g.Count() > 1))
            {
                throw new Exception("UdpLanBus配置有误,Nodes中包含相同的IP,或者节点IP没有设置");
            }

            // First throws when no configured node is marked current. The address must belong to
            // this host because Start binds to it and joins the multicast group on it.
            var ip = config.Nodes.First(n => n.IsCurrent).IP;

            if (!IPAddressUtils.ExistsIPAddress(ip))
            {
                throw new Exception($"UdpLanBus配置有误,当前主机不存在IP地址\"{ip}\",请修改配置或者修改主机IP地址.");
            }

            // The socket binds to this endpoint, and its address is the interface used for
            // multicast membership.
            IPEndPoint = new IPEndPoint(IPAddress.Parse(ip), config.Port);

            // Copies each runtime node's IP from the configured entry with the same NodeId and
            // precomputes its endpoint; every node is addressed on the one Config.Port. First
            // throws if a node has no configured counterpart.
            Nodes.ForEach(node =>
            {
                node.IP = config.Nodes.First(n => n.NodeId == node.NodeId).IP;
                node.IPEndPoint = new IPEndPoint(IPAddress.Parse(node.IP), config.Port);
            });

            MulticastAddress = config.MulticastAddress;
            // Multicast sends go to this group on the same shared port that every node is
            // addressed on.
            _multicastEndPoint = new IPEndPoint(IPAddress.Parse(MulticastAddress), config.Port);
            _logger = logger;
        }

        /// <summary>
        /// Payload room per packet after the base header and this bus's header, set once by the
        /// static constructor.
        /// </summary>
        internal static int MaxDataSize => _maxDataSize;

        static UdpLanBus()
        {
            // Measured first, because the payload limit below depends on it.
            _headerLength = CalculateHeaderLength();
            // 65507 is the largest IPv4 UDP payload, 65535 minus the 20-byte IP and 8-byte UDP
            // headers. Subtracting the base header and this bus's header leaves the bytes a caller
            // may put in one datagram.
            _maxDataSize = Consts.UdpPackageSizeLimit - HeaderDefineLength - _headerLength;
        }

        /// <summary>
        /// 网络端口
        /// </summary>
        public IPEndPoint IPEndPoint { get; protected set; }

        /// <summary>
        /// 组播地址
        /// </summary>
        public string MulticastAddress { get; }

        /// <summary>
        /// Tells the base how many bytes this bus's own header takes, the size Packaging writes.
        /// </summary>
        protected override int Header2Length { get => _headerLength; }

        public override void Start()
        {
            // Created here rather than in the constructor, so the socket is null until Start runs.
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Joining the group on the current node's interface lets the socket receive multicast
            // packets as well as direct ones. Windows delivers both to a socket bound to the node's
            // own address; other systems deliver multicast only to one bound to the wildcard address.
            _socket.Bind(OperatingSystem.IsWindows() ? IPEndPoint : new IPEndPoint(IPAddress.Any, IPEndPoint.Port));
            // The second argument picks the local interface that joins the group: the current
            // node's address.
            var multicastOption = new MulticastOption(IPAddress.Parse(MulticastAddress), IPEndPoint.Address);
            _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, multicastOption);

            if (_logger is object) _logger.LogInformation(ToString() + ",配置成功!");

            // Left unawaited; the loop runs on its own long-running task and Start goes on to the
            // base start.
            ReceiveWork();

            base.Start();
        }

        /// <summary>
        /// 接收工作执行体
        /// </summary>
        private async Task ReceiveWork()
        {
            if (_logger is object) _logger.LogInformation($"{this}" + ",启动接收!");

            // StartNew with an async lambda returns an outer task that completes at the lambda's
            // first await, so awaiting it does not wait for the loop. The token only stops the
            // start if it is already cancelled.
            await Task.Factory.StartNew(async () =>
            {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Declared outside the try so the catch can return the packet to its pool.
                    PacketReceive<UdpNode> packetReceive = null;
                    try
                    {
                        // 接收数据，转换为数据包
                        packetReceive = PacketReceivePool.Get();
                        // _anyEndPoint only fixes the address family; the actual sender comes back
                        // in RemoteEndPoint.
                        var receiveResult = await _socket.ReceiveFromAsync(packetReceive.Buffer, SocketFlags.None, _anyEndPoint);
                        packetReceive.SetPacketLength(receiveResult.ReceivedBytes);

                        var ip = ((IPEndPoint)receiveResult.RemoteEndPoint).Address.ToString();

                        // Senders are identified by source address alone. A datagram from an
                        // address that no configured node has is dropped and its packet returned.
                        if (!Nodes.TryGetNodeByIP(ip, out var node))
                        {
                            if (_logger is object) _logger.LogWarning("收到未知来源的数据包,IP:" + ip);
                            (packetReceive as IDisposable).Dispose();

                            continue;
                        }

                        packetReceive.Node = node;
                        // Reads the bus header off the packet and leaves the payload in place for
                        // OnNewData.
                        var msgInfo = Unpacking(packetReceive);

                        switch (msgInfo.UdpPacketType)
                        {
                            case UdpPacketType.Message:
                                // Every copy is acknowledged, repeats included, because a repeat
                                // means the sender has not yet seen a Response and is still
                                // trying.
                                await SendResponseToAsync(packetReceive.Node, msgInfo.MessageId);
                                
                                // The cache is keyed by message id alone, not by sender, so a
                                // repeated id from any node counts as already delivered.
                                var msgCache = _msgCache.Get(msgInfo.MessageId.ToString());

                                if (msgCache == null)
                                {
                                    // The entry lives Timout times RetryTimes times 2
                                    // milliseconds, which is 400 ms with the defaults 100 and 2. A
                                    // ConfirmResponse removes it sooner.
                                    _msgCache.Set(msgInfo.MessageId.ToString(), msgInfo,
                                        new DateTimeOffset(DateTime.Now.AddMilliseconds(Config.Timout * Config.RetryTimes * 2)));
                                    // The handler runs on the thread pool so a slow consumer does
                                    // not stall receiving. The packet goes back to its pool only
                                    // after the handler ends, whether it returned or threw.
                                    _ = Task.Run(() => OnNewData(packetReceive)).ContinueWith(t =>
                                          {
                                              (packetReceive as IDisposable).Dispose();
                                              t.Dispose();
                                          });
                                }
                                else
                                {
                                    (packetReceive as IDisposable).Dispose();
                                }
                                break;
                            case UdpPacketType.Response:
                                // Every responder gets a ConfirmResponse so it can clear its cache
                                // entry. This includes late ones and, for a multicast send, the
                                // nodes that answer after the first.
                                await SendResponseConfirmToAsync(packetReceive.Node, msgInfo.MessageId);
                                (packetReceive as IDisposable).Dispose();

                                // Only the first Response for an id finds the entry. A multicast
                                // send therefore succeeds as soon as any single node answers.
                                if (_responseTasks.TryRemove(msgInfo.MessageId, out var responseTask))
                                {
                                    try
                                    {
                                        // Start can still race with the timeout's cancellation.
                                        // The exception is ignored because the waiting send has
                                        // then already counted the attempt as failed.
                                        if (!responseTask.IsCanceled)
                                        {
                                            responseTask.Start();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                break;
                            case UdpPacketType.ConfirmResponse:
                                // Ends duplicate suppression for this id early; any later copy
                                // carrying it would be delivered again.
                                _msgCache.Remove(msgInfo.MessageId.ToString());
                                (packetReceive as IDisposable).Dispose();
                                break;
                            // Packets of an unknown type are discarded.
                            default:
                                (packetReceive as IDisposable).Dispose();
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every path that hands the packet on or disposes it does so after its
                        // last throwing call, so here the packet is still ours to return.
                        (packetReceive as IDisposable)?.Dispose();
                        if (_logger is object) _logger.LogError(ex, $"{nameof(UdpLanBus)}/{nameof(ReceiveWork)}异常");
                    }
                }
            }, _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// 向指定终端发送数据
        /// 直接发送单包数据,尺寸限制在65507字节以内
        /// </summary>
        /// <param name="packet">数据包实例</param>
        /// <param name="remoteEP">终端</param>
        /// <returns>发送结果信息</returns>
        private async Task<bool> SendToAsync(PacketSend packet, long messageId, IPEndPoint remoteEP)
        {
            // Timout is in milliseconds; the token fires once that long passes without this
            // attempt's task being started.
            var cancellationTokenSource = new CancellationTokenSource(Config.Timout);

            // Never started here; the receive loop starts it when a Response arrives. A task built
            // with a token moves to Canceled if that token fires before it starts, and that is how
            // a timeout ends the wait.
            var taskResponse = new Task<bool>(() => true, cancellationTokenSource.Token);
            // Registered before sending, so a Response that arrives before the await below still
            // finds it.
            _responseTasks.TryAdd(messageId, taskResponse);

            // Maps both endings to a bool: started and run gives true, cancelled by the timeout
            // gives false, so awaiting it never throws for a timeout.
            var taskAfterResponse = taskResponse.ContinueWith(t => t.Status == TaskStatus.RanToCompletion ? t.Result : false);

            try
            {
                // 发送数据
                int sendCnt = await _socket.SendToAsync(packet.Buffer, SocketFlags.None, remoteEP);
                if (sendCnt >= 0)
                {
                    // 等待响应
                    var result = await taskAfterResponse;

                    if (!result)
                    {
                        Console.WriteLine("收不到响应");
                        // Drops the entry so a late Response for this attempt starts nothing, and
                        // a repeated attempt with the same id can register again.
                        _responseTasks.TryRemove(messageId, out _);
                    }

                    return result;
                }
                else
                {
                    _responseTasks.TryRemove(messageId, out _);
                    return false;
                }
            }
            catch
            {
                // The send failed, so no response will come: the entry goes, and the waiting task
                // is cancelled and its continuation awaited, so both can be disposed below and the
                // send's own error is the one thrown.
                _responseTasks.TryRemove(messageId, out _);
                cancellationTokenSource.Cancel();
                await taskAfterResponse;
                throw;
            }
            finally
            {
                taskResponse.Dispose();
                taskAfterResponse.Dispose();
                cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// 向远程终端发送响应
        /// </summary>
        /// <param name="tagNode">目标终端</param>
        /// <param name="messageId">消息ID</param>
        /// <returns>异步任务</returns>
        private async Task<bool> SendResponseToAsync(UdpNode tagNode, long messageId)
        {
            return await SendInternalCommandToAsync(tagNode, messageId, UdpPacketType.Response);
        }

        private async Task<bool> SendResponseConfirmToAsync(UdpNode tagNode, long messageId)
        {
            return await SendInternalCommandToAsync(tagNode, messageId, UdpPacketType.ConfirmResponse);
        }

        /// <summary>
        /// Builds and sends a header-only packet from the pool, which goes back when the using
        /// block ends. It registers no waiting task and is sent once, so the result reflects only
        /// the local send.
        /// </summary>
        private async Task<bool> SendInternalCommandToAsync(UdpNode tagNode, long messageId, UdpPacketType udpPacketType)
        {
            // 填充数据
            using (var packet = PacketSendPool.Get())
            {
                Packaging(packet, udpPacketType, messageId);

                // 发送数据
                int sendCnt = await _socket.SendToAsync(packet.Buffer, SocketFlags.None, tagNode.IPEndPoint);

                return sendCnt >= 0;
            }
        }

        /// <summary>
        /// 向目标终端发送数据
        /// </summary>
        /// <param name="packet">数据包实例</param>
        /// <param name="includeSender">是否包含自己</param>
        /// <returns>发送结果信息</returns>
        protected override async Task<bool> SendMethodAsync(PacketSend packet, bool includeSender = false)
        {
            // Loopback decides whether this host also receives its own multicast; it is a
            // socket-wide setting, so multicast sends take turns and each keeps its own setting
            // through its retries.
            await _multicastLock.WaitAsync();
            try
            {
                // True lets this host's own receive loop get the multicast packet as well.
                _socket.MulticastLoopback = includeSender;
                return await SendMethodAsync(packet, _multicastEndPoint);
            }
            finally
            {
                _multicastLock.Release();
            }
        }

        /// <summary>
        /// 向目标终端发送数据
        /// </summary>
        /// <param name="packet">数据包实例</param>
        /// <param name="tagNode">目标终端</param>
        /// <returns>发送结果信息</returns>
        protected override async Task<bool> SendToMethodAsync(PacketSend packet, UdpNode tagNode)
        {
            // Unicast sends take neither the lock nor the loopback setting, since they target one
            // node's endpoint.
            return await SendMethodAsync(packet, tagNode.IPEndPoint);
        }

        /// <summary>
        /// 向目标终端发送数据
        /// </summary>
        /// <param name="packet">数据包实例</param>
        /// <param name="tagEndPoint">目标终端</param>
        /// <returns>发送结果信息</returns>
        private async Task<bool> SendMethodAsync(PacketSend packet, IPEndPoint tagEndPoint)
        {
            // One id per logical send. It is drawn and written before the retries, so every
            // attempt carries the same id and the receiver can recognise repeats.
            var messageId = MessageIdGenerator.NextId();

            Packaging(packet, UdpPacketType.Message, messageId);

            // 发送
            return await Retry.ExecuteAsync(async () =>
            {
                return await SendToAsync(packet, messageId, tagEndPoint);
            }, result => result, Config.RetryTimes);
        }

        /// <summary>
        /// 数据打包
        /// </summary>
        /// <param name="packet">数据</param>
        /// <param name="udpPacketType">包类型</param>
        /// <param name="messageId">消息ID</param>
        private static void Packaging(PacketSend packet, UdpPacketType udpPacketType, long messageId)
        {
            // Written at the packet's current position, the type byte first and then the id;
            // Unpacking reads them back in this order.
            packet.WriteByte((byte)udpPacketType);
            packet.WriteLong(messageId);

            // Records this header's size on the packet, the same value Header2Length reports.
            packet.Header2Length = _headerLength;
        }

        /// <summary>
        /// 解包
        /// </summary>
        /// <param name="packet">数据</param>
        /// <returns></returns>
        private static UdpLanBusHeader Unpacking(PacketReceive<UdpNode> packet)
        {
            // The bus header sits just before the current read position, so stepping back by its
            // length reaches the type byte.
            packet.Seek(-_headerLength, SeekOrigin.Current);

            var packetType = (UdpPacketType)packet.ReadByte();
            var messageId = packet.ReadLong();

            // The reads consume the bytes Packaging wrote, whose count CalculateHeaderLength
            // measures, so this steps back to the header's start.
            packet.Seek(-_headerLength, SeekOrigin.Current);
            packet.Header2Length = _headerLength;

            return new UdpLanBusHeader
            {
                UdpPacketType = packetType,
                MessageId = messageId
            };
        }

        private static int CalculateHeaderLength()
        {
            // The header size is measured rather than written out: a fresh packet is packaged with
            // message id 0, and its position afterwards is the length. Type and id values do not
            // change the size, and the result follows any change to Packaging.
            PacketSend packet = new PacketSend(Consts.UdpPackageSizeLimit);

            Packaging(packet, UdpPacketType.Response, 0L);

            return packet.Position;
        }

        /// <summary>
        /// Payload bytes a caller may send in one packet, the same value as MaxDataSize.
        /// </summary>
        public override int GetMaxDataSize()
        {
            return MaxDataSize;
        }

        public override string ToString() => $"LanBus [IP]:{IPEndPoint.Address},[Port]:{IPEndPoint.Port}";

        public override void Stop()
        {
            // Cancelled first, so that when Close makes the pending receive throw, the loop logs
            // the error, sees the cancellation and exits instead of receiving again.
            _cancellationTokenSource.Cancel();
            _socket.Close();
        }
    }
}
