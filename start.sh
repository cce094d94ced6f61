#!/usr/bin/env bash
# Starts the storefront (web, http://127.0.0.1:5080) or the back-office (admin, http://127.0.0.1:5090)
# with the local database (db/start.sh: schema, views and seed) and the stand-ins (stubs/start.sh).
set -euo pipefail
cd "$(dirname "$0")"
case "${1:-}" in
  web) project=004_ZendeVioWeb; url=http://127.0.0.1:5080 ;;
  admin) project=002_ZendeVioAdmin; url=http://127.0.0.1:5090 ;;
  *) echo "usage: $0 web|admin" >&2; exit 2 ;;
esac
bash db/start.sh
bash stubs/start.sh
exec dotnet run --project "$project" --urls "$url"
