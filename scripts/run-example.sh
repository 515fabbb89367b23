#!/usr/bin/env bash
# Starts PostgreSQL as the tests do, then the example on http://127.0.0.1:5000.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/start-postgres.sh
exec dotnet run --project example -- --urls http://127.0.0.1:5000
