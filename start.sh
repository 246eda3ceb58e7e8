#!/usr/bin/env bash
# Compila, arranca el servidor y un host sustitutos (stubs/) en segundo plano y abre el visor conectado a ellos;
# los sustitutos se detienen al cerrar el visor. Otros argumentos pasan al visor.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
stub="dotnet stubs/RemoteSupport/bin/Debug/net10.0/RemoteSupport.dll"
$stub server --urls http://127.0.0.1:8080 &
server=$!
trap 'kill $server ${host:-} 2>/dev/null' EXIT
until curl -fs http://127.0.0.1:8080/api/remote-support/sessions >/dev/null; do sleep 0.5; done
$stub host --server ws://127.0.0.1:8080/remote-ws --pin 123456 --device PC-RECEPCION --client-code C042 \
    --client-name "Clínica Norte" --expires 2027-06-30 --clipboard "texto del host" \
    --downloads "${TMPDIR:-/tmp}/RemoteSupportHost/Downloads" &
host=$!
LD_LIBRARY_PATH="$PWD/stubs/user32" mono src/ClientHostAgent/bin/Debug/net48/RemoteViewer.exe \
    --server ws://127.0.0.1:8080/remote-ws --pin 123456 "$@"
