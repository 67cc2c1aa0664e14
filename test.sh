#!/usr/bin/env bash
# Builds everything and runs all tests: starts PostgreSQL (scripts/db.sh), then dotnet test.
# The tests create their own databases on that server and start the 1C stand-in in-process.
set -euo pipefail
cd "$(dirname "$0")"
scripts/db.sh smr1c_test
dotnet test Integration.sln "$@"
