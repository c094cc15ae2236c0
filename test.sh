#!/usr/bin/env bash
# Builds everything and runs all tests: the stand-ins are built and started, then the tests run
# inside the client network namespace with the Windows stand-ins on PATH and LD_LIBRARY_PATH.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/LorvoVio.Tests
gcc -shared -fPIC -O2 -o stubs/win/wintun.dll stubs/win/wintun.c
gcc -shared -fPIC -O2 -o stubs/win/kernel32.dll stubs/win/wintun.c
bash stubs/vpn-server.sh
rm -rf /run/lorvovio-stub
ip netns exec lvcli env PATH="$PWD/stubs/win:$PATH" LD_LIBRARY_PATH="$PWD/stubs/win" \
  dotnet test tests/LorvoVio.Tests --no-build "$@"
