#!/usr/bin/env bash
# Installs and starts what the service needs: Mono, PostgreSQL 15, the database cts and its schema.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for package in mono-complete postgresql; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
fi

# The server may be down, with the pid files of one that went down with the machine, or still starting: start it if none runs, and wait until it answers.
if ! pg_isready -q; then
    pgrep -x -r R,S,D postgres >/dev/null || rm -f /var/run/postgresql/.s.PGSQL.5432.lock
    pg_ctlcluster 15 main start || true
    for _ in $(seq 30); do pg_isready -q && break; sleep 1; done
fi

as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtAc "$1"; }
[ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname = 'cts'")" = 1 ] || as_postgres "CREATE ROLE cts LOGIN PASSWORD 'cts'"
[ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname = 'cts'")" = 1 ] || as_postgres "CREATE DATABASE cts OWNER cts"

PGPASSWORD=cts psql -h localhost -U cts -d cts -v ON_ERROR_STOP=1 -q -f src/SqlScripts/CTSImport.sql
