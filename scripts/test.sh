#!/bin/bash
# Builds the site, starts it with everything it needs, runs the tests against it, and stops it.
set -uo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
trap '"$ROOT/scripts/stop.sh"' EXIT
"$ROOT/scripts/start.sh" || { tail -50 "$ROOT/.run/fcgi.log"; exit 1; }
dotnet test "$ROOT/tests/InstaVibe.Tests" -nologo "$@"
