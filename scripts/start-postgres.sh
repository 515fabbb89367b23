#!/usr/bin/env bash
# Installs PostgreSQL when absent, starts its cluster and gives the postgres user the password
# that src/Postgresql/Query.cs names.
set -euo pipefail
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls -d /usr/lib/postgresql/*/bin/postgres | cut -d/ -f5 | sort -n | tail -1)
if [ -z "$(pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main"')" ]; then
    pg_createcluster "$version" main
fi
pg_ctlcluster "$version" main start 2>/dev/null || pg_ctlcluster "$version" main status >/dev/null
password=$(sed -n 's/.*string pwd = "\(.*\)";.*/\1/p' "$(dirname "$0")/../src/Postgresql/Query.cs")
for _ in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
(cd / && su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD '$password';\"")
