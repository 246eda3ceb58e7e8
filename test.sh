#!/usr/bin/env bash
# Compila todo y ejecuta las pruebas (una a una) con Mono bajo Xvfb
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
export LD_LIBRARY_PATH="$PWD/stubs/user32"
cd tests/ClientHostAgent.Tests/bin/Debug/net48
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    ClientHostAgent.Tests.dll -parallel none "$@"
