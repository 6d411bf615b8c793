#!/usr/bin/env bash
# Makes the project's own local network for the server search, so that its broadcast never leaves
# it: two network namespaces joined by a veth pair, the program's side (LAN_APP, 10.77.0.1/24) and
# the media server's side (LAN_DMS, 10.77.0.2/24). Starts the discovery stand-in (stubs/dms) on the
# server's side, runs the given command on the program's side, and deletes both namespaces
# afterwards. Needs root.
set -u
here=$(cd "$(dirname "$0")" && pwd)
app=studio-app-$$ dms=studio-dms-$$
server=
cleanup() { kill $server 2>/dev/null; ip netns del $app 2>/dev/null; ip netns del $dms 2>/dev/null; }
trap cleanup EXIT
ip netns add $app && ip netns add $dms || exit 1
ip link add studio$$a type veth peer name studio$$d
ip link set studio$$a netns $app
ip link set studio$$d netns $dms
ip -n $app addr add "${LAN_APP:-10.77.0.1/24}" dev studio$$a
ip -n $dms addr add "${LAN_DMS:-10.77.0.2/24}" dev studio$$d
ip -n $app link set lo up; ip -n $app link set studio$$a up
ip -n $dms link set lo up; ip -n $dms link set studio$$d up
ip netns exec $dms dotnet "$here/dms/bin/Debug/net10.0/dms.dll" &
server=$!
echo "Servidor de medios (stand-in): pid $server en ${LAN_DMS:-10.77.0.2/24}"
STUDIO_LAN_DMS=${LAN_DMS:-10.77.0.2/24} STUDIO_LAN_DMS=${STUDIO_LAN_DMS%/*} ip netns exec $app "$@"
