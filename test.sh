#!/usr/bin/env bash
# Builds Back end, starts it (./start.sh), runs the tests in tests/ against it, stops what it started,
# and exits with the tests' status.
set -uo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
cd "$ROOT"
# The tables the Evolution stand-in's lobby serves to the tests.
export EVOLUTION_LOBBY=${EVOLUTION_LOBBY:-$ROOT/tests/data/evolution-lobby.json}

dotnet build src/PriraLia.csproj -nologo -v q || exit 1
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q -o .run/bin/SqlServer || exit 1
dotnet build stubs/Services/Services.csproj -nologo -v q -o .run/bin/Services || exit 1
dotnet build tests/Tests.csproj -nologo -v q || exit 1

SKIP_BUILD=1 setsid ./start.sh >.run/start.log 2>&1 &
START=$!
stop() { kill -TERM "$START" 2>/dev/null; wait "$START" 2>/dev/null; }
trap stop EXIT

echo "test.sh: waiting for the site"
for i in $(seq 1 180); do
    code=$(curl -s -o /dev/null -w '%{http_code}' -m 60 -X POST -H 'Content-Type: application/json' -d '{}' http://127.0.0.1:8080/api/LandeTix/GetParams || true)
    [ "$code" = 200 ] && break
    if ! kill -0 "$START" 2>/dev/null; then cat .run/start.log; exit 1; fi
    sleep 1
done
[ "$code" = 200 ] || { echo "test.sh: the site did not answer"; cat .run/start.log; exit 1; }

dotnet test tests/Tests.csproj --no-build -nologo "$@"
