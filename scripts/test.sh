#!/usr/bin/env bash
# Builds everything, starts PostgreSQL and the SQL Server stand-in (stubs/SqlServer), runs all tests,
# then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/start-postgres.sh
dotnet build DataAccess.slnx
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 1; done
dotnet test DataAccess.slnx --no-build
