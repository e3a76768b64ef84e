#!/usr/bin/env bash
# Starts Program.exe as it runs for real: directly for the start failures, else through the host
# stand-in (run.sh). Prints a line per failed check and ends with 'N passed, N failed'.
cd "$(dirname "$0")/.."
B=$PWD/build MONO32=${MONO32:-/opt/mono-i386}
export MONO_CONFIG=$MONO32/config MONO_THREADS_SUSPEND=hybrid
pass=0 fail=0
check() { if [[ $out == *"$2"* ]]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1: no '$2'"; fi; }
helper() { rm -f $B/helper_err.txt; timeout 60 qemu-i386 $MONO32/usr/bin/mono-sgen $B/Program.exe "$@"; echo "exit $?"; }
host() { out=$(timeout 60 ./run.sh 2>&1); }

out=$(helper t$$ e$$ /nonexistent/plugin.so 999999999); check "missing plugin" "exit 3"
out=$(helper t$$ e$$ $B/libkernel32.so 999999999); check "no entry point" "exit 4"
out=$(helper bad/name e$$ $B/libplugin.so 999999999); check "bad mapping name" "exit 2"
out=$(helper a b; cat $B/helper_err.txt); check "too few arguments" "exit 1"; check "too few arguments" "IndexOutOfRange"
rm -f /dev/shm/?.t$$ /dev/shm/?.e$$_*

out=$(PLUGIN_PARAMS=12 PLUGIN_INPUTS=0 PLUGIN_OUTPUTS=6 ./run.sh </dev/null 2>&1)
check start "published: params=12 inputs=2 outputs=4 flags=1"; check start "params: 1 0.0625 0.125 0.1875 0.25 0.3125 0.375 0.4375"
check start "state 1"; check start "plugin: host version 2400"
out=$(PLUGIN_NO_EFFECT=1 ./run.sh </dev/null 2>&1); check "no effect" "helper ended: exit code 5"

host <<<$'init\ndispatch 8 3 7 0.5 -\ndispatch 4 0 0 0 Hello\ndispatch 5 0 0 0 -\nset 9 0.75\nget 9\ncmd 42'
check commands $'RES=1\nplugin: dispatch op=8 index=3 value=7 opt=0.5'; check commands "TEXT='Param 3'"
check commands "program name set to 'Hello'"; check commands $'RES=1\nTEXT=\'Hello\''
check commands "VALUE=0.75"; check commands $'RES=0\n'
host <<<$'rate 48000\nblock 128\nmains 1'
check settings "op=10 index=0 value=0 opt=48000"; check settings "op=11 index=0 value=128"; check settings "op=12 index=0 value=1 "
host <<<$'set 0 0.5\naudio 3 1 2 3 4 5 6\naudio 0\naudio 5000\ngetaudio 9 3 1 2 3 4 5 6'
check audio "AACK=1 RES=3 OUT=0.5,1 1.5,2 2.5,3"; check audio "AACK=2 RES=256"; check audio "AACK=3 RES=256"
check "audio beside a command" $'VALUE=0.5625\nAACK=4 RES=3 OUT=0.5,1 1.5,2 2.5,3'
out=$(PLUGIN_REPLACING=1 ./run.sh <<<$'set 0 0.5\naudio 2 1 2 3 4' 2>&1); check "replacing process" "OUT=0.5,1 1.5,2"
out=$(PLUGIN_INPUTS=6 PLUGIN_OUTPUTS=6 ./run.sh <<<$'audio 2 1 2 3 4' 2>&1); check "six channels" "AACK=1 RES=2 OUT=1,2 3,4"
host <<<$'quit'
check quit $'RES=1\n'; check quit $'op=12 index=0 value=0 opt=0 ptr=(nil)\nplugin: dispatch op=1 '; check quit "helper ended"

host <<<$'open\nopen\nclose\nopen'
check editor $'op=14 index=0 value=0 opt=0 ptr=0x1\nRES=1\nRES=1\nplugin: dispatch op=15'; check editor "RES=0"; check editor "ptr=0x2"
host <<<$'editreq\nopen'
check "edit request" "op=14 index=0 value=0 opt=0 ptr=0x1"; check "edit request" $'EDITREQ=0\n'
out="op=14 sent $(grep -c op=14 <<<"$out") times"; check "edit request" "op=14 sent 1 times"
host <<<$'open\ndispatch 59 27 0 0\nopen'
check "close box" $'op=59 index=27 value=0 opt=0 ptr=(nil)\nRES=1\nplugin: dispatch op=15'; check "close box" "ptr=0x2"
host <<<$'open\nquit'
check "quit with editor" $'op=15 index=0 value=0 opt=0 ptr=(nil)\nplugin: dispatch op=12 index=0 value=0'

exec 3< <(sleep 30)
./run.sh <&3 > /tmp/parent.$$ 2>&1 & hostpid=$!
for i in $(seq 600); do grep -q "state 1" /tmp/parent.$$ && break; sleep 0.1; done
hp=$(sed -n 's/^helper pid //p' /tmp/parent.$$); kill -9 $hostpid; wait $hostpid 2>/dev/null; sleep 1.5
state=$(awk '{print $3}' /proc/$hp/stat 2>/dev/null)
case "$state" in ""|Z|X) out="helper ended";; *) out="helper still running";; esac; check parent "helper ended"
rm -f /tmp/parent.$$ /dev/shm/?.kxhost.*
echo "$pass passed, $fail failed"
[ $fail = 0 ]
