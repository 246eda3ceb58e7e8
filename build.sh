#!/usr/bin/env bash
# Instala los paquetes de Debian que faltan y compila el visor, sus pruebas y los sustitutos (stubs/)
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth gcc curl"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c
dotnet build stubs/RemoteSupport -nologo -v quiet
dotnet build tests/ClientHostAgent.Tests -nologo -v quiet
