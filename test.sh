#!/usr/bin/env bash
# Installs what the machine lacks, builds everything and runs the tests under a virtual display.
set -e
cd "$(dirname "$0")"
./setup.sh
dotnet build CounterExplorer.slnx
export MONO_IOMAP=all
export XDG_CONFIG_HOME=$(mktemp -d)
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test tests/CounterExplorer.Tests.csproj --no-build "$@"
