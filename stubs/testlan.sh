#!/usr/bin/env bash
# Stand-in for a home LAN with an AOB system on it, made of network namespaces (needs root).
# Usage: stubs/testlan.sh CMD ARGS...  runs CMD inside the scanner's namespace, then tears the LAN down
# and exits with CMD's status.
#   scanner (aobscan): lo up (127.0.0.1/8), scan0 10.99.0.1/24 with default routes via 10.99.0.254
#                      and IPv6 fe80::1, scan1 10.98.0.1/16 with no gateway
#   LAN (aoblan):      10.99.0.254 the gateway, 10.99.0.2 the AOB device (serves stubs/aob),
#                      10.99.0.3 a web server with no /AOB, 10.99.0.4 answering ping only
set -u
here=$(cd "$(dirname "$0")" && pwd)
scan=aobscan lan=aoblan
pids=()

clear_lan() {
  for pid in "${pids[@]}" $(ip netns pids $lan 2>/dev/null); do kill "$pid" 2>/dev/null; done
  ip netns del $scan 2>/dev/null
  ip netns del $lan 2>/dev/null
}

clear_lan
trap clear_lan EXIT
trap 'exit 130' INT TERM
set -e
ip netns add $scan
ip netns add $lan
ip link add scan0 netns $scan type veth peer name lan0 netns $lan
ip link add scan1 netns $scan type veth peer name lan1 netns $lan
ip -n $scan link set lo up
ip -n $scan addr add 10.99.0.1/24 dev scan0
ip -n $scan addr add 10.98.0.1/16 dev scan1
ip -n $scan link set scan0 up
ip -n $scan link set scan1 up
ip -n $scan route add default via 10.99.0.254
ip -n $scan -6 route add default via fe80::1 dev scan0
for host in 254 2 3 4; do ip -n $lan addr add 10.99.0.$host/24 dev lan0; done
ip -n $lan link set lo up
ip -n $lan link set lan0 up
ip -n $lan link set lan1 up
ip netns exec $lan python3 -m http.server --bind 10.99.0.2 --directory "$here/aob" 80 >/dev/null 2>&1 &
pids+=($!)
ip netns exec $lan python3 -m http.server --bind 10.99.0.3 --directory "$here" 80 >/dev/null 2>&1 &
pids+=($!)
for host in 2 3; do
  for try in $(seq 50); do
    ip netns exec $scan bash -c "echo > /dev/tcp/10.99.0.$host/80" 2>/dev/null && break
    sleep 0.2
  done
done
set +e
ip netns exec $scan "$@"
exit $?
