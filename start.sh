#!/usr/bin/env bash
# Starts the API stand-in on 127.0.0.1 and the app on the stand-in host, pointed at it.
# Options are passed on to the API stand-in, e.g. ./start.sh --app-version 2.0.0
set -euo pipefail
cd "$(dirname "$0")"
port=${VPN_API_PORT:-5080}
dotnet build stubs/Host -p:AndroidStub=true -nologo -v q >/dev/null
dotnet build stubs/ApiServer -nologo -v q >/dev/null
dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll --urls "http://127.0.0.1:$port" "$@" &
trap 'kill $!' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
VPN_API_URL="http://127.0.0.1:$port" dotnet stubs/Host/bin/Debug/net10.0/Host.dll
