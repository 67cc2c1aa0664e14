#!/usr/bin/env bash
# Starts PostgreSQL when it isn't running (installs it where it is missing), sets the password for local TCP
# connections and (re)creates the database from the stand-in host's and the package's SQL files.
# Usage: scripts/db.sh [database]   (default smr1c; the connection string is BPMSOFT_DB, see README)
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
db=${1:-smr1c}
password=${PGPASSWORD:-postgres}
onec_url=${ONEC_URL:-http://127.0.0.1:8091/base/odata/standard.odata}

if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
if ! pg_isready -h 127.0.0.1 -q; then
	version=$(ls /usr/lib/postgresql | sort -n | tail -1)
	pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
	pg_ctlcluster "$version" main start
	for _ in $(seq 30); do pg_isready -h 127.0.0.1 -q && break; sleep 1; done
fi
export PGOPTIONS="-c client_min_messages=warning"
psql_su() { su postgres -c "psql -q -v ON_ERROR_STOP=1 $*" >/dev/null; }
psql_su "-c \"ALTER USER postgres PASSWORD '$password'\""
psql_su "-c 'DROP DATABASE IF EXISTS \"$db\" WITH (FORCE)' -c 'CREATE DATABASE \"$db\"'"
cat "$here/stubs/BPMSoft/host.sql" "$here/src/Integration.BpmCrm/sql/schema.sql" | su postgres -c "psql -q -v ON_ERROR_STOP=1 -d '$db'" >/dev/null
# The connection to the 1C stand-in that example/settings.json names.
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d '$db'" >/dev/null <<SQL
INSERT INTO "Smr1cConnection" ("Id", "WebServiceUrl", "Login", "Password")
VALUES ('5d2a4c0e-8f1b-4e6a-9c3d-1a2b3c4d5e6f', '$onec_url', 'odata', 'odata');
SQL
echo "database $db ready"
