#!/usr/bin/env bash
# Runs a command inside the private LAN namespace "cydedor": a veth pair, 192.168.77.1/24 and
# 192.168.77.2/24, both ends up, and lo up. The namespace is made when missing; root is needed.
set -eu
ns=cydedor
if ! ip netns list | grep -qw "$ns"; then
  ip netns add "$ns"
  ip -n "$ns" link add lan0 type veth peer name lan1
  ip -n "$ns" addr add 192.168.77.1/24 dev lan0
  ip -n "$ns" addr add 192.168.77.2/24 dev lan1
  for dev in lo lan0 lan1; do ip -n "$ns" link set "$dev" up; done
fi
exec ip netns exec "$ns" "$@"
