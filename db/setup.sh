#!/usr/bin/env bash
# Starts the local PostgreSQL cluster, creates the role and the database of the module on
# localhost and applies the schema that ships with the main code. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
DB_NAME=${DB_NAME:-veldabex}
DB_USER=${DB_USER:-veldabex}
DB_PASSWORD=${DB_PASSWORD:-veldabex}

cluster=$(pg_lsclusters --no-header | awk 'NR==1 {print $1" "$2}')
if [ -z "$cluster" ]; then
    pg_createcluster 15 main
    cluster="15 main"
fi
pg_ctlcluster $cluster start >/dev/null 2>&1 || true

as_postgres() { if [ "$(id -u)" = 0 ]; then su postgres -c "$*"; else sudo -u postgres "$@"; fi; }
as_postgres "psql -v ON_ERROR_STOP=1 -q -c \"DO \\\$\\\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$DB_USER') THEN CREATE ROLE $DB_USER LOGIN PASSWORD '$DB_PASSWORD'; END IF; END \\\$\\\$;\""
if ! as_postgres "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$DB_NAME'\"" | grep -q 1; then
    as_postgres "createdb -O $DB_USER $DB_NAME"
fi
PGOPTIONS="--client-min-messages=warning" PGPASSWORD=$DB_PASSWORD psql -h 127.0.0.1 -U "$DB_USER" -d "$DB_NAME" -v ON_ERROR_STOP=1 -q -f "$here/../src/Veldabex/DataAccess/schema.sql"
echo "database $DB_NAME ready on 127.0.0.1"
