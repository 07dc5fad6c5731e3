#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, inside the "bioupd" namespace, on a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
bash netns.sh
Xvfb :97 -screen 0 1280x1024x24 >/dev/null 2>&1 &
XVFB=$!
trap 'kill $XVFB 2>/dev/null' EXIT
sleep 1
ip netns exec bioupd env DISPLAY=:97 MONO_IOMAP=all LD_PRELOAD="$PWD/out/ptyserial.so" \
  mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe out/tests/BioUpdate.Tests.dll -parallel none -noshadow -appdomains denied "$@"
