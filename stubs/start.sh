#!/usr/bin/env bash
# Builds, starts the update-server stand-in over its sample folder on a loopback port,
# and starts the launcher with LAUNCHER_BASE_URL pointed at it.
set -e
cd "$(dirname "$0")/.."
dotnet build
port=${PORT:-8087}
python3 stubs/update-server/update_server.py "$port" stubs/update-server/files &
server=$!
trap 'kill $server' EXIT
sleep 1
LAUNCHER_BASE_URL="http://127.0.0.1:$port/" mono src/bin/Debug/net48/WelriRia.exe
