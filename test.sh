#!/usr/bin/env bash
# Builds everything and runs all tests: starts PostgreSQL (scripts/db.sh), then dotnet test.
# The tests create their own databases on that server and start the 1C stand-in in-process.
set -euo pipefail
cd "$(dirname "$0")"
scripts/db.sh smr1c_test
log=$(mktemp)
status=0
dotnet test Integration.sln "$@" 2>&1 | tee "$log" || status=$?
summary=$(grep -E "^(Passed|Failed)!" "$log" | tail -1 || true)
failed=$(sed -nE 's/.*Failed: +([0-9]+).*/\1/p' <<<"$summary")
passed=$(sed -nE 's/.*Passed: +([0-9]+).*/\1/p' <<<"$summary")
echo "tests: ${passed:-0} passed, ${failed:-0} failed"
rm -f "$log"
exit $status
