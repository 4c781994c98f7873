#!/usr/bin/env bash
# Builds and starts ProyectoCarga with scripts/start.sh, runs the tests in tests/ against it, stops it
# and exits with the tests' result.
set -uo pipefail
cd "$(dirname "$0")/.."
scripts/start.sh &
start=$!
trap 'kill $start 2>/dev/null; wait $start' EXIT
until curl -sf -o /dev/null http://127.0.0.1:8080/ProyectoCarga/Documento/Subir; do
    kill -0 $start 2>/dev/null || exit 1
    sleep 1
done
dotnet test tests -nologo 2>&1 | tee run/test.log
result=${PIPESTATUS[0]}
sed -nE 's/.*Failed: *([0-9]+), Passed: *([0-9]+),.*/\2 passed, \1 failed/p' run/test.log | tail -1
exit $result
