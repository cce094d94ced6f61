#!/usr/bin/env bash
# Starts a private PostgreSQL cluster for ZendeVio (127.0.0.1 only) and loads schema.sql, views.sql and seed.sql
# into a new database. Usage: db/start.sh [--reset]   (--reset drops and recreates the database)
# Settings: ZV_PGDATA (default db/.pg), ZV_PGPORT (default 55432), ZV_DB (default zendevio).
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
pgdata="${ZV_PGDATA:-$here/.pg}"
port="${ZV_PGPORT:-55432}"
db="${ZV_DB:-zendevio}"
reset=0
[ "${1:-}" = "--reset" ] && reset=1

find_bin() {
    if command -v initdb >/dev/null 2>&1 && command -v pg_ctl >/dev/null 2>&1; then
        dirname "$(readlink -f "$(command -v pg_ctl)")"
        return
    fi
    ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -n 1
}
bin="$(find_bin)"
if [ -z "$bin" ] || [ ! -x "$bin/pg_ctl" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
    bin="$(find_bin)"
fi
command -v psql >/dev/null 2>&1 || PATH="$bin:$PATH"

# The server refuses to run as root: run it as the postgres user then.
as_owner() {
    if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

if [ ! -s "$pgdata/PG_VERSION" ]; then
    mkdir -p "$pgdata"
    [ "$(id -u)" = 0 ] && chown postgres:postgres "$pgdata"
    chmod 700 "$pgdata"
    pwfile="$(mktemp)"
    echo postgres > "$pwfile"
    chmod 644 "$pwfile"
    as_owner "$bin/initdb" -D "$pgdata" -U postgres --pwfile="$pwfile" -E UTF8 --locale=C.UTF-8 \
        --auth-local=trust --auth-host=scram-sha-256 >/dev/null
    rm -f "$pwfile"
fi

if ! as_owner "$bin/pg_ctl" -D "$pgdata" status >/dev/null 2>&1; then
    as_owner "$bin/pg_ctl" -D "$pgdata" -l "$pgdata/server.log" -w -t 60 \
        -o "-c listen_addresses=127.0.0.1 -c port=$port -c unix_socket_directories=''" start >/dev/null
fi

export PGHOST=127.0.0.1 PGPORT="$port" PGUSER=postgres PGPASSWORD=postgres
exists="$(psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'")"
if [ "$reset" = 1 ] && [ "$exists" = 1 ]; then
    psql -d postgres -q -c "DROP DATABASE \"$db\" WITH (FORCE)"
    exists=""
fi
if [ "$exists" != 1 ]; then
    psql -d postgres -q -c "CREATE DATABASE \"$db\" ENCODING 'UTF8'"
    if ! psql -d "$db" -q -v ON_ERROR_STOP=1 -1 -f "$here/schema.sql" -f "$here/views.sql" -f "$here/seed.sql" >/dev/null; then
        psql -d postgres -q -c "DROP DATABASE \"$db\" WITH (FORCE)"
        exit 1
    fi
fi

echo "Host=127.0.0.1;Port=$port;Database=$db;Username=postgres;Password=postgres"
