#!/usr/bin/env bash
# Starts the proxy stand-in on 127.0.0.1 and the example host against it.
# Usage: bash examples/start.sh [CUSTOMER_ID] [TOKEN] [USER] [MODE] [FILES]
set -euo pipefail
cd "$(dirname "$0")/.."
porta=5080
dotnet build stubs/ProxyStandIn/ProxyStandIn.csproj -v q -nologo
dotnet build examples/HostExample/HostExample.csproj -v q -nologo
# The storage stand-in takes the uploads of the attached files.
bash stubs/storage-setup.sh
opcoes=(--storage-host belvilor-standin.s3.sa-east-1.amazonaws.com --storage-cert /var/lib/belvilor-standin/storage.pfx)
dotnet stubs/ProxyStandIn/bin/Debug/net10.0/ProxyStandIn.dll --urls "http://127.0.0.1:$porta" "${opcoes[@]}" &
servidor=$!
trap 'kill $servidor 2>/dev/null || true' EXIT
sleep 3
executar=(mono examples/HostExample/bin/Debug/net48/HostExample.exe "http://127.0.0.1:$porta" \
    "${1:-cliente-exemplo}" "${2:-token-exemplo}" "${3:-joao.silva}" "${4:-0}" "${5:-}")
export MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a "${executar[@]}"
else
    "${executar[@]}"
fi
