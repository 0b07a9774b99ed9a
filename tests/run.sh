#!/usr/bin/env bash
# Builds GreWorker, then runs its jobs through the built program as a user would.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -nologo -v q >/dev/null || { echo "build failed"; exit 1; }
bin=src/bin/Debug/net10.0/GreWorker pass=0 fail=0
# fails: the program exits 1 and prints the message given first.
fails(){ local msg=$1 out; shift; out=$("$@" 2>&1 </dev/null); [ $? = 1 ] && grep -qxF "$msg" <<<"$out" || { echo "  expected '$msg', got: $out"; return 1; }; }

test_self_test(){ out=$($bin --self-test) && grep -q '^GRE packet tests passed:' <<<"$out"; }
test_start_checks(){
  fails 'Usage: GreWorker.exe LISTEN_IP TARGET_IP' $bin &&
  fails 'IPv4 is required.' $bin ::1 ::1 &&
  fails 'GRE listen IP must belong to this computer.' $bin 127.0.0.2 127.0.0.1
}

for t in $(compgen -A function test_); do
  if $t; then pass=$((pass+1)); echo "ok   $t"; else fail=$((fail+1)); echo "FAIL $t"; fi
done
echo "$pass passed, $fail failed"
[ $fail = 0 ]
