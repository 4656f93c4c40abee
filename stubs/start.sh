#!/usr/bin/env bash
# Starts the program with the stand-ins it needs (see README): builds, starts the identity and
# document server stand-in, waits until it answers, runs the Electron host stand-in in the
# foreground and stops the server when the host ends. The stand-in xdg-open is first on PATH.
set -e
cd "$(dirname "$0")/.."
dotnet build GALDALIA.sln < /dev/null
[ -d stubs/electron-host/node_modules ] || (cd stubs/electron-host && npm ci --no-audit --no-fund)
export PATH="$PWD/stubs/xdg-open:$PATH"
dotnet stubs/cde-server/bin/Debug/net10.0/GALDALIA.CdeServer.Stub.dll &
SERVER=$!
trap 'kill $SERVER 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/5100) 2>/dev/null; do sleep 0.5; done
node stubs/electron-host/host.js
