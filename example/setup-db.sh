#!/usr/bin/env bash
# Starts this machine's PostgreSQL 15 if it is not answering, then (re)creates the database
# named in src/appsettings.json and applies src/schema.sql; the same for a second database, the
# first's name plus "_tenant", for a tenant that keeps its records in its own database.
set -euo pipefail
cd "$(dirname "$0")/.."
DB=$(python3 -c 'import json,re; s=json.load(open("src/appsettings.json"))["ConnectionStrings"]["Default"]; print(re.search(r"Database=([^;]+)", s).group(1))')
if ! pg_isready -h 127.0.0.1 -p 5432 -q; then
    pg_ctlcluster 15 main start
    for _ in $(seq 1 30); do pg_isready -h 127.0.0.1 -p 5432 -q && break; sleep 1; done
fi
psql_postgres() { su postgres -c "PGOPTIONS='-c client_min_messages=warning' psql -v ON_ERROR_STOP=1 -q $*"; }
psql_postgres "-c \"ALTER USER postgres PASSWORD 'postgres'\""
for db in "$DB" "${DB}_tenant"; do
    psql_postgres "-c 'DROP DATABASE IF EXISTS $db WITH (FORCE)'"
    psql_postgres "-c 'CREATE DATABASE $db'"
    PGPASSWORD=postgres psql -h 127.0.0.1 -U postgres -d "$db" -v ON_ERROR_STOP=1 -q -f src/schema.sql
done
