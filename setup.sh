#!/usr/bin/env bash
# Installs the system packages the build, the program and the tests need (Debian, as root).
set -e
need=""
for c in mono xvfb-run socat gcc; do command -v $c >/dev/null || need=1; done
[ -e /usr/lib/mono/4.5/Facades/netstandard.dll ] || need=1
if [ -n "$need" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-complete libgdiplus xvfb xauth socat \
    fonts-dejavu-core gcc libc6-dev
fi
