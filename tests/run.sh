#!/usr/bin/env bash
# The test command: a fresh test database (schema, views, seed), the stand-ins, then every test.
set -euo pipefail
cd "$(dirname "$0")/.."
ZV_DB=zendevio_test bash db/start.sh --reset
bash stubs/start.sh
dotnet test ZendeVio.sln "$@"
