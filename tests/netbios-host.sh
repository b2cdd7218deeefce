#!/usr/bin/env bash
# A NetBIOS test host: Samba's nmbd in a network namespace of its own, at 10.237.0.2, reached from
# this machine over a veth pair (10.237.0.1). "up" makes it, "down" removes it.
set -eu
ns=ansnb
dir=/tmp/ansnb
down() {
  ip netns pids $ns 2>/dev/null | xargs -r kill 2>/dev/null || true
  ip netns del $ns 2>/dev/null || true
  ip link del ansnb0 2>/dev/null || true
}
down
[ "${1:-}" = down ] && exit 0
ip netns add $ns
ip link add ansnb0 type veth peer name ansnb1
ip link set ansnb1 netns $ns
ip addr add 10.237.0.1/24 dev ansnb0
ip link set ansnb0 up
ip netns exec $ns ip addr add 10.237.0.2/24 dev ansnb1
ip netns exec $ns ip link set ansnb1 up
ip netns exec $ns ip link set lo up
mkdir -p $dir
cat > $dir/smb.conf <<CONF
[global]
netbios name = NBHOST
workgroup = TESTGROUP
interfaces = ansnb1
bind interfaces only = yes
lock directory = $dir
state directory = $dir
cache directory = $dir
pid directory = $dir
private dir = $dir
log file = $dir/nmbd.log
CONF
ip netns exec $ns nmbd --daemon -s $dir/smb.conf
for i in $(seq 50); do
  nmblookup -A 10.237.0.2 2>/dev/null | grep -q NBHOST && exit 0
  sleep 0.2
done
echo "nmbd did not answer" >&2
exit 1
