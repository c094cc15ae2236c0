#!/usr/bin/env bash
# STAND-IN for the LorvoVio VPN server (not part of the product): the real WireGuard peer,
# wireguard-go with wg, in a network namespace "lvsrv", joined by a veth pair to a client
# namespace "lvcli" in which the tests and the service run. Both namespaces are re-created on
# every run. The server's public key, endpoint and tunnel address are written to
# /run/lorvovio-wg/server, one "name value" line each; a test adds its own client key as a peer
# with `ip netns exec lvsrv wg set wg0 peer <key> allowed-ips <ip>/32`, as the backend's connect does.
set -euo pipefail
SRV=lvsrv CLI=lvcli PORT=51820
STATE=/run/lorvovio-wg

pkill -f "wireguard-go wg0" 2>/dev/null || true
ip netns del "$SRV" 2>/dev/null || true
ip netns del "$CLI" 2>/dev/null || true
rm -rf "$STATE" /var/run/wireguard/wg0.sock
mkdir -p "$STATE"

ip netns add "$SRV"
ip netns add "$CLI"
ip link add lv-srv type veth peer name lv-cli
ip link set lv-srv netns "$SRV"
ip link set lv-cli netns "$CLI"
ip -n "$SRV" link set lo up
ip -n "$CLI" link set lo up
ip -n "$SRV" addr add 10.77.0.1/24 dev lv-srv
ip -n "$CLI" addr add 10.77.0.2/24 dev lv-cli
ip -n "$SRV" link set lv-srv up
ip -n "$CLI" link set lv-cli up
# The client's default gateway is the server side of the veth, as a home router would be.
ip -n "$CLI" route add default via 10.77.0.1

WG_I_PREFER_BUGGY_USERSPACE_TO_POLISHED_KMOD=1 ip netns exec "$SRV" wireguard-go wg0 > "$STATE/wireguard-go.log" 2>&1
umask 077
wg genkey > "$STATE/server.key"
chmod 600 "$STATE/server.key"
ip netns exec "$SRV" wg set wg0 private-key "$STATE/server.key" listen-port "$PORT"
ip -n "$SRV" addr add 10.78.0.1/24 dev wg0
ip -n "$SRV" link set wg0 up

printf 'pub %s\nendpoint 10.77.0.1:%s\ntunnel 10.78.0.1\nclient 10.78.0.2\n' \
  "$(wg pubkey < "$STATE/server.key")" "$PORT" > "$STATE/server"
cat "$STATE/server"
