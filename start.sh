#!/usr/bin/env bash
# Starts the app on the stand-in host, pointed at the API stand-in on 127.0.0.1. The API stand-in
# is started first unless it already runs, and keeps running after the app quits, so accounts
# outlive the app as they would on the service. Options go to a newly started API stand-in,
# e.g. ./start.sh --app-version 2.0.0
set -euo pipefail
cd "$(dirname "$0")"
port=${VPN_API_PORT:-5080}
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
dotnet build stubs/Host -p:AndroidStub=true -nologo -v q >/dev/null
if ! listening; then
    dotnet build stubs/ApiServer -nologo -v q >/dev/null
    dotnet stubs/ApiServer/bin/Debug/net10.0/ApiServer.dll --urls "http://127.0.0.1:$port" "$@" >&2 &
    echo "API 替身在 127.0.0.1:$port 运行（进程 $!，停止：kill $!）"
    until listening; do sleep 0.2; done
fi
VPN_API_URL="http://127.0.0.1:$port" dotnet stubs/Host/bin/Debug/net10.0/Host.dll
