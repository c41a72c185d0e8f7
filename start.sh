#!/usr/bin/env bash
# Starts the program against the meter stand-in (stubs/MeterStandIn) on 127.0.0.1:8080.
#   ./start.sh              the program reaches the stand-in over TCP (connection settings: IP)
#   ./start.sh --com COM7   also links a pty named COM7 in the program's folder to the stand-in
set -e
cd "$(dirname "$0")"
./setup.sh
[ -e src/bin/Debug/net48/CounterExplorer.exe ] && [ -e stubs/MeterStandIn/bin/Debug/net48/MeterStandIn.exe ] || dotnet build CounterExplorer.slnx
bin=$PWD/src/bin/Debug/net48
pids=()
trap 'kill ${pids[@]} 2>/dev/null' EXIT
if ! (exec 3<>/dev/tcp/127.0.0.1/8080) 2>/dev/null; then
  mono stubs/MeterStandIn/bin/Debug/net48/MeterStandIn.exe --port 8080 & pids+=($!)
  sleep 1
fi
cd "$bin"
if [ "$1" = "--com" ]; then
  port=${2:-COM1}
  gcc -shared -fPIC -o libptyshim.so ../../../../stubs/PtyShim/ptyshim.c -ldl
  export LD_PRELOAD=$bin/libptyshim.so
  # socat ends when either side closes: keep the link up for the program's whole run.
  (while true; do socat pty,raw,echo=0,link=$port tcp:127.0.0.1:8080; sleep 0.5; done) & pids+=($!)
  sleep 1
fi
export MONO_IOMAP=all
if [ -z "$DISPLAY" ]; then
  xvfb-run -a -s "-screen 0 1280x1024x24" mono CounterExplorer.exe
else
  mono CounterExplorer.exe
fi
