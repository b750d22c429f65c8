#!/usr/bin/env bash
# Builds everything (the SM4 stand-in too), starts the stand-ins that the tests need
# (the update server and chrony as the time server), runs all the tests, then stops the stand-ins.
set -euo pipefail
cd "$(dirname "$0")/.."

gcc -shared -fPIC -o stubs/GM_x86/libGM_x86.so stubs/GM_x86/gm_x86.c -lcrypto
dotnet build AutoUpdate.sln -c Release

work=$(mktemp -d)
port=${UPDATE_SERVER_PORT:-18765}
export MONO_REGISTRY_PATH=$work/registry UPDATE_SERVER_DIR=$work/server UPDATE_SERVER_URL=http://127.0.0.1:$port/
mkdir -p "$MONO_REGISTRY_PATH" "$UPDATE_SERVER_DIR"

mono stubs/UpdateServer/bin/Release/net48/UpdateServer.exe "$port" "$UPDATE_SERVER_DIR" &
server=$!
printf '%s\n' 'local stratum 8' 'allow 127.0.0.1' 'bindaddress 127.0.0.1' 'port 123' 'cmdport 0' \
    "pidfile $work/chronyd.pid" "driftfile $work/chrony.drift" > "$work/chrony.conf"
chronyd -x -f "$work/chrony.conf"
trap 'kill $server 2>/dev/null; kill "$(cat "$work/chronyd.pid")" 2>/dev/null; rm -rf "$work"' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done

dotnet test tests/AutoUpdate.Tests/AutoUpdate.Tests.csproj -c Release --no-build
