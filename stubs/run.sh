#!/usr/bin/env bash
# Starts the stand-in shard host (stubs/ShardHost) and the launcher pointed at it on 127.0.0.1.
# Usage: bash stubs/run.sh [componentVersion] [launcherVersion] [launcherRequired]
set -e
cd "$(dirname "$0")/.."
port=${PORT:-8765}
dotnet build -v q -nologo stubs/ShardHost/ShardHost.csproj
dotnet build -v q -nologo src/TeldeVik.csproj
mono stubs/ShardHost/bin/Debug/net48/ShardHost.exe "$port" "${1:-1.0.0}" "${2:-1.0.0}" "${3:-false}" &
host=$!
trap 'kill $host' EXIT
sleep 2
NORLELOR_MANIFEST_URL=http://127.0.0.1:$port/launcher/manifest.json \
NORLELOR_PATCH_NOTES_URL=http://127.0.0.1:$port/notes/ \
NORLELOR_UO_MANIFEST_URL=http://127.0.0.1:$port/uo/uo-manifest.json \
  mono src/bin/Debug/net48/TeldeVik.exe
