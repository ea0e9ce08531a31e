#!/usr/bin/env bash
# Starts the Vehicle Log API stand-in and the app in the host together; the API stops when the host does.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/VehicleLogApi >/dev/null
dotnet build stubs/MauiHost >/dev/null
dotnet run --no-build --project stubs/VehicleLogApi -- "$@" >/dev/null &
api=$!
trap 'kill $api 2>/dev/null' EXIT
for _ in $(seq 50); do curl -s -o /dev/null http://localhost:5015/ && break; sleep 0.2; done
dotnet run --no-build --project stubs/MauiHost
