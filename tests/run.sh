#!/usr/bin/env bash
# Builds GreWorker and the WinDivert stand-in (stubs/WinDivert.c), then runs its jobs through the built program as a user would.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
gcc -shared -fPIC -pthread -o stubs/libWinDivert.dll.so stubs/WinDivert.c || exit 1
bin=src/bin/Debug/net10.0/GreWorker pass=0 fail=0 tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
export LD_LIBRARY_PATH=stubs; unset WINDIVERT_IN WINDIVERT_OUT
# inns: runs a command in a network namespace of its own, loopback up, IP forwarding set to the first argument.
inns(){ local f=$1; shift; unshare -n sh -c "ip link set lo up; sysctl -qw net.ipv4.ip_forward=$f; exec \"\$@\"" sh "$@"; }
# poll: retries a check for up to 10 s.
poll(){ for i in {1..100}; do "$@" && return; sleep 0.1; done; echo "  timed out: $*"; return 1; }
# fails: the program exits 1 and prints the message given first.
fails(){ local msg=$1 out; shift; out=$("$@" 2>&1 </dev/null); [ $? = 1 ] && grep -qxF "$msg" <<<"$out" || { echo "  expected '$msg', got: $out"; return 1; }; }

test_self_test(){ out=$($bin --self-test) && grep -q '^GRE packet tests passed:' <<<"$out"; }
test_start_checks(){
  fails 'Usage: GreWorker.exe LISTEN_IP TARGET_IP' $bin &&
  fails 'IPv4 is required.' $bin ::1 ::1 &&
  fails 'GRE listen IP must belong to this computer.' $bin 127.0.0.2 127.0.0.1 &&
  fails 'Enable IP forwarding on the LAN and WAN interfaces with Enable-GreRouting.ps1.' inns 0 $bin 127.0.0.1 127.0.0.2 &&
  fails 'Cannot open GRE driver; install GRE support and run as administrator/service.' inns 1 $bin 127.0.0.1 127.0.0.2
}
# GRE from peer 127.0.0.9 goes on to 127.0.0.2 and its reply back from 127.0.0.1; UDP is left alone, GRE to an unseen peer passes.
test_forwarding(){
  local pid fwd=4500001c000000003f2f7da87f0000097f0000022000080001020304
  : >$tmp/wire; mkfifo $tmp/stdin
  WINDIVERT_IN=$tmp/wire WINDIVERT_OUT=$tmp/sent inns 1 $bin 127.0.0.1 127.0.0.2 <$tmp/stdin >$tmp/out 2>&1 & pid=$!
  exec 3>$tmp/stdin
  printf '%s\n' $fwd 4500001c00000000402f7ca97f0000017f0000092000080001020304 4500001c00000000402f00007f0000027f00000a2000080001020304 >$tmp/expect
  poll grep -qxF '{"ready":true}' $tmp/out &&
  printf '%s\n' 4500001c00000000402f00007f0000097f0000012000080001020304 4500001c00000000401100007f0000097f0000012000080001020304 >>$tmp/wire &&
  poll grep -sqxF $fwd $tmp/sent &&
  printf '%s\n' 4500001c00000000402f00007f0000027f0000092000080001020304 4500001c00000000402f00007f0000027f00000a2000080001020304 >>$tmp/wire &&
  poll cmp -s $tmp/sent $tmp/expect &&
  poll grep -qxF '{"bytes":56,"packets":2,"connections":1}' $tmp/out; local ok=$?
  echo >&3; exec 3>&-; wait $pid && [ $ok = 0 ] || { cat $tmp/out $tmp/sent 2>/dev/null | sed 's/^/  /'; return 1; }
}

for t in $(compgen -A function test_); do
  if $t; then pass=$((pass+1)); echo "ok   $t"; else fail=$((fail+1)); echo "FAIL $t"; fi
done
echo "$pass passed, $fail failed"
[ $fail = 0 ]
