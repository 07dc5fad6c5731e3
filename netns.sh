#!/usr/bin/env bash
# Makes the network namespace "bioupd" (loopback only) in which the program, the update server and
# the network units run, so no packet leaves this machine; updates.example points at 127.0.0.1.
# Also makes the log folder and installs the certificate templates beside the mono binary.
set -euo pipefail
NS=bioupd
ip netns list | cut -d" " -f1 | grep -qx "$NS" || ip netns add "$NS"
ip -n "$NS" link set lo up
mkdir -p "/etc/netns/$NS"
printf '127.0.0.1 localhost %s updates.example\n' "$(hostname)" > "/etc/netns/$NS/hosts"
mkdir -p /usr/share/TraceabilitySoftware
mkdir -p "$(dirname "$(readlink -f "$(command -v mono)")")/Plantillas"
cp "$(dirname "$0")"/src/Plantillas/*.dotx "$(dirname "$(readlink -f "$(command -v mono)")")/Plantillas/" 2>/dev/null || true
