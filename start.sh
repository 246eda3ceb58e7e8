#!/usr/bin/env bash
# Compila y abre el visor; los argumentos pasan al visor (--server URL --pin PIN)
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
exec mono src/ClientHostAgent/bin/Debug/net48/RemoteViewer.exe "$@"
