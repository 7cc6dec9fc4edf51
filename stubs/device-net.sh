#!/usr/bin/env bash
# The device stand-in's own test host: network namespace modbusdev behind the veth pair veth-modbus
# (fd00:4d42::1 on this machine) / veth-dev (fd00:4d42::2 inside), and the built stand-in
# stubs/ModbusDevice listening at [fd00:4d42::2]:20000. Run as root after the build; running it again
# leaves the network as it is and restarts the stand-in with a fresh state.
set -eu
cd "$(dirname "$0")/.."
ip netns list | grep -qw modbusdev || ip netns add modbusdev
if ! ip link show veth-modbus >/dev/null 2>&1; then
  ip link add veth-modbus type veth peer name veth-dev netns modbusdev
  ip link set veth-modbus addrgenmode none
  ip -n modbusdev link set veth-dev addrgenmode none
  ip addr add fd00:4d42::1/64 dev veth-modbus nodad
  ip -n modbusdev addr add fd00:4d42::2/64 dev veth-dev nodad
  ip link set veth-modbus up
  ip -n modbusdev link set veth-dev up
fi
for pid in $(ip netns pids modbusdev); do kill "$pid"; done
while [ -n "$(ip netns pids modbusdev)" ]; do sleep 0.1; done
log=/tmp/modbusdevice.log
ip netns exec modbusdev mono stubs/ModbusDevice/bin/Debug/net48/ModbusDevice.exe fd00:4d42::2 20000 "$@" >"$log" 2>&1 &
for i in $(seq 100); do grep -q listening "$log" && exit 0; sleep 0.1; done
cat "$log"; exit 1
