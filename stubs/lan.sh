#!/bin/bash
# 替身: 测试局域网, 代替局域网中的主机 (需要 root)。
# 命名空间 lanbus-hub 中的网桥 (关闭组播侦听) 连接主机 lanbus-1 .. lanbus-4, 地址 10.99.0.1 .. 10.99.0.4/24。
# 再次运行时先删除旧的命名空间; 流量只在这些命名空间之内。
set -e
for ns in lanbus-hub lanbus-1 lanbus-2 lanbus-3 lanbus-4; do
    ip netns del $ns 2>/dev/null || true
done
ip netns add lanbus-hub
ip -n lanbus-hub link add br0 type bridge mcast_snooping 0
ip -n lanbus-hub link set br0 up
for i in 1 2 3 4; do
    ns=lanbus-$i
    ip netns add $ns
    ip -n $ns link set lo up
    ip -n $ns link add eth0 type veth peer name port$i netns lanbus-hub
    ip -n lanbus-hub link set port$i master br0 up
    ip -n $ns addr add 10.99.0.$i/24 dev eth0
    ip -n $ns link set eth0 up
    ip -n $ns route add 224.0.0.0/4 dev eth0
done
